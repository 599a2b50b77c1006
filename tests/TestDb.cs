/*
 * Gives every test unique IDs, a fresh account per user, and raw SQL access through the product's
 * Oracle data access layer. Writes run in one transaction per Exec call, reads open and close
 * their own connection, and the assembly attribute keeps tests serial because they share one
 * database.
 */
using System.Data;
using System.Threading;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Xunit;

// 所有测试共用一个数据库，不并行执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PMModuleService.Tests
{
    /// <summary>
    /// 测试数据的准备与确认（通过产品自己的数据访问层执行SQL）
    /// </summary>
    internal static class TestDb
    {
        /// <summary>
        /// The first NextID call returns 100001.
        /// </summary>
        private static int _lastID = 100000;

        /// <summary>
        /// 取得测试用的唯一ID（与序列生成的ID不重复）
        /// </summary>
        public static int NextID()
        {
            return Interlocked.Increment(ref _lastID);
        }

        /// <summary>
        /// 新的账套与用户（每个测试用自己的账套，互不影响）
        /// </summary>
        public static SUserInfo NewUser()
        {
            int id = NextID();
            // UserID and AccountID share one fresh ID, so every user gets an account of its own.
            return new SUserInfo { UserID = id, UserCode = "U" + id, AccountID = id };
        }

        /// <summary>
        /// 在一个事务内执行SQL
        /// </summary>
        public static void Exec(params string[] sqls)
        {
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                foreach (string sql in sqls)
                {
                    db.ExecuteNonQuery(sql, null);
                }
                // Commit comes only after every statement succeeds; an exception skips it and goes
                // straight to Disconnect.
                db.Commit();
            }
            finally
            {
                db.Disconnect();
            }
        }

        /// <summary>
        /// 执行查询
        /// </summary>
        public static DataTable Query(string sql)
        {
            IDBConnection db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                return db.GetSqlResultToDt(sql, null);
            }
            finally
            {
                // The connection is closed whether or not the query throws.
                db.Close();
            }
        }

        /// <summary>
        /// 执行查询，取得第一行第一列
        /// </summary>
        public static object Scalar(string sql)
        {
            IDBConnection db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // The raw first-column value is returned; callers compare or convert it
                // themselves.
                return db.GetSqlResultToObj(sql, null);
            }
            finally
            {
                db.Close();
            }
        }
    }
}
