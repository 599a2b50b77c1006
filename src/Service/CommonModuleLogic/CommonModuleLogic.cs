/*
 * Wraps the shared account-date lookup so callers get a nullable DateTime instead of a raw
 * database value.
 */
using System;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.CMNModuleService;
using Brisalin.LANLEVO.PRD.Service.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.CommonModuleLogic
{
    /// <summary>
    /// 公共业务逻辑
    /// </summary>
    public static class CommonModuleLogic
    {
        /// <summary>
        /// 取得账套的账务日期
        /// </summary>
        /// <param name="conn">数据库事务</param>
        /// <param name="user">用户信息</param>
        /// <returns>账务日期（未设定时为null）</returns>
        public static DateTime? GetAccountDate(IDBTransaction conn, SUserInfo user)
        {
            object accountDate = CMNModuleLogic.GetAccountDate(conn, user);
            // A missing value (null) and a SQL NULL (DBNull.Value) both become null, so callers
            // can test HasValue instead of guarding the conversion; any other value goes through
            // Convert.ToDateTime.
            return accountDate == null || accountDate == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(accountDate);
        }
    }
}
