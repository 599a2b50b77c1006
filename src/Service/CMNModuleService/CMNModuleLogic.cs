/*
 * Runs shared lookup queries for the service layer: the account date of the user's account, and
 * the lists of mould types and data-dictionary entries filtered by account and a validity flag.
 * The account-date method has one overload for IDBTransaction and one for IDBConnection, and both
 * use the same SQL text and parameter builder, so the date can be read inside or outside a write
 * transaction. Every query filters on user.AccountID, which the caller must set.
 */
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.CMNModuleService
{
    /// <summary>
    /// 公共模块的逻辑处理
    /// </summary>
    public static class CMNModuleLogic
    {
        #region 账务日期

        /// <summary>
        /// 取得账套的账务日期（未设定时为DBNull）
        /// </summary>
        /// <param name="conn">数据库事务</param>
        /// <param name="user">用户信息</param>
        /// <returns>账务日期</returns>
        public static object GetAccountDate(IDBTransaction conn, SUserInfo user)
        {
            // Reads through the caller's transaction, so it runs in the same session as that
            // transaction's other statements.
            return conn.GetSqlResultToObj(AccountDateSQL, AccountDateParameters(user));
        }

        /// <summary>
        /// 取得账套的账务日期（未设定时为DBNull）
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="user">用户信息</param>
        /// <returns>账务日期</returns>
        public static object GetAccountDate(IDBConnection conn, SUserInfo user)
        {
            return conn.GetSqlResultToObj(AccountDateSQL, AccountDateParameters(user));
        }

        /// <summary>
        /// DUAL always has exactly one row, so the result is the function's value or DBNull, never
        /// null.
        /// </summary>
        private const string AccountDateSQL = "SELECT FUN_CMN_GetAccountDate(:AccountID) FROM DUAL";

        private static IDataParameter[] AccountDateParameters(SUserInfo user)
        {
            // Built fresh on each call, so no parameter object is shared between commands.
            return new OracleParameter[]
            {
                new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input)
            };
        }

        #endregion

        #region 主数据

        /// <summary>
        /// 取得模具类型
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="user">用户信息</param>
        /// <param name="valueFlag">有效标识</param>
        /// <returns>模具类型一览</returns>
        public static DataTable GetTP_MST_GMouldType(IDBConnection conn, SUserInfo user, ValueFlag valueFlag)
        {
            // Rows come back ordered by GMouldTypeID, with CanManyTimes returned next to each
            // name.
            string sql = "SELECT GMT.GMouldTypeID, GMT.GMouldTypeName, GMT.CanManyTimes" +
                         "  FROM TP_MST_GMouldType GMT" +
                         " WHERE GMT.AccountID = :AccountID" +
                         "   AND GMT.ValueFlag = :ValueFlag" +
                         " ORDER BY GMT.GMouldTypeID";
            OracleParameter[] paras = new OracleParameter[]
            {
                new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                new OracleParameter(":ValueFlag", OracleDbType.Char, (int)valueFlag, ParameterDirection.Input)
            };
            return conn.GetSqlResultToDt(sql, paras);
        }

        /// <summary>
        /// 取得数据字典
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="user">用户信息</param>
        /// <param name="dictionaryType">字典类型</param>
        /// <param name="valueFlag">有效标识</param>
        /// <returns>数据字典一览</returns>
        public static DataTable GetTP_MST_DataDictionary(IDBConnection conn, SUserInfo user, DictionaryType dictionaryType, ValueFlag valueFlag)
        {
            string sql = "SELECT DD.DictionaryID, DD.DictionaryValue" +
                         "  FROM TP_MST_DataDictionary DD" +
                         " WHERE DD.AccountID = :AccountID" +
                         "   AND DD.DictionaryType = :DictionaryType" +
                         "   AND DD.ValueFlag = :ValueFlag" +
                         " ORDER BY DD.DictionaryID";
            OracleParameter[] paras = new OracleParameter[]
            {
                new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                new OracleParameter(":DictionaryType", OracleDbType.NVarchar2, dictionaryType.ToString(), ParameterDirection.Input),
                new OracleParameter(":ValueFlag", OracleDbType.Char, (int)valueFlag, ParameterDirection.Input)
            };
            // Returns an empty table, not null, when nothing matches.
            return conn.GetSqlResultToDt(sql, paras);
        }

        #endregion
    }
}
