/*
 * Hands out ClsOracleDB instances. CreateDBConnection builds one without a transaction, and
 * CreateDBTransaction builds one with a transaction. Both ignore the DataBaseType argument, and
 * the one-argument overload only forwards to the two-argument one.
 */
namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// 数据库访问对象的工厂
    /// </summary>
    public static class ClsDbFactory
    {
        /// <summary>
        /// 创建数据库连接（只读）
        /// </summary>
        public static IDBConnection CreateDBConnection(DataBaseType dataBaseType, string connectionString)
        {
            return new ClsOracleDB(connectionString, false);
        }

        /// <summary>
        /// 创建数据库连接（只读，Oracle）
        /// </summary>
        public static IDBConnection CreateDBConnection(string connectionString)
        {
            return CreateDBConnection(DataBaseType.Oracle, connectionString);
        }

        /// <summary>
        /// 创建数据库事务（读写）
        /// </summary>
        public static IDBTransaction CreateDBTransaction(DataBaseType dataBaseType, string connectionString)
        {
            // Nothing is opened here; the connection and the transaction start on first use.
            return new ClsOracleDB(connectionString, true);
        }
    }
}
