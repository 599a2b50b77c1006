/*
 * Builds raw Oracle SQL that seeds grouting data for several test classes and runs it through
 * TestDb. Ins renders one INSERT from a column list and values. User, Line and Daily use Ins to
 * create, respectively, a user with its purview and optional account row, a forming line with a
 * worker and two moulds, or a grouting daily with one detail per barcode. All IDs come from
 * TestDb.NextID, and Daily reuses its single new ID for the daily, its line and its mould type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.DataModels;

namespace PMModuleService.Tests
{
    /// <summary>注浆相关测试（注浆过磨查询、注浆日报、注浆绑码共用）的数据准备</summary>
    internal static class GroutingSeed
    {
        /// <summary>INSERT文（null为NULL，字符串加引号，日期用TO_DATE）</summary>
        public static string Ins(string table, string cols, params object[] vals)
        {
            // Values map by position onto cols. null becomes NULL, a string is put in single
            // quotes, a DateTime becomes TO_DATE cut to the minute, and anything else uses
            // ToString. For example, Ins("T", "A, B", 5, "x") gives INSERT INTO T (A, B) VALUES
            // (5, 'x').
            return "INSERT INTO " + table + " (" + cols + ") VALUES (" + string.Join(", ", vals.Select(v => v == null ? "NULL"
                : v is string ? "'" + v + "'" : v is DateTime ? "TO_DATE('" + ((DateTime)v).ToString("yyyy-MM-dd HH:mm") + "', 'YYYY-MM-DD HH24:MI')"
                : v.ToString())) + ")";
        }

        /// <summary>新用户：账套（账务日期，null为今天）、用户本身、全部成型线权限、模具状态</summary>
        public static SUserInfo User(bool withAccount = true, DateTime? accountDate = null)
        {
            SUserInfo u = TestDb.NewUser();
            // The NOT EXISTS guard adds mould status 1 only when it is absent, so repeated calls
            // across tests share one row.
            List<string> sqls = new List<string>
            {
                "INSERT INTO TP_SYS_GMouldStatus (GMouldStatusID, GMouldStatusName) SELECT 1, '注浆排产' FROM DUAL"
                    + " WHERE NOT EXISTS (SELECT 1 FROM TP_SYS_GMouldStatus WHERE GMouldStatusID = 1)",
                Ins("TP_MST_User", "UserID, UserCode, UserName, AccountID", u.UserID, u.UserCode, "操作员", u.AccountID),
                Ins("TP_MST_UserPurview", "UserID, PurviewType, PurviewID", u.UserID, 6, -1)
            };
            // With withAccount false, no account row is inserted for this AccountID.
            if (withAccount)
            {
                // A null accountDate is written as a NULL column value through Ins.
                sqls.Add(Ins("TP_MST_Account", "AccountID, AccountDate", u.AccountID, accountDate));
            }
            // The statements run in list order.
            TestDb.Exec(sqls.ToArray());
            return u;
        }

        /// <summary>成型线：模具类型、产品、成型工号（有员工关联）、两个可注浆的模具；返回成型线ID</summary>
        public static int Line(SUserInfo u, string code)
        {
            // Fresh IDs for the mould type, the goods, the worker user and the line.
            int a = u.AccountID, mt = TestDb.NextID(), g = TestDb.NextID(), w = TestDb.NextID(), l = TestDb.NextID();
            const string mould = "GroutingLineDetailID, GroutingLineID, GroutingMouldCode, GoodsID, GMouldStatus";
            // Worker w gets a user row, a staff link and a staff row under the same ID. It is the
            // line's UserID and its only TP_PC_GroutingUser entry. Both mould details use goods g
            // and are coded code-1 and code-2, matching MouldQuantity 2.
            TestDb.Exec(Ins("TP_MST_GMouldType", "GMouldTypeID, GMouldTypeName, AccountID", mt, "类型", a),
                Ins("TP_MST_Goods", "GoodsID, GoodsCode, GoodsName", g, "G" + g, "产品"),
                Ins("TP_MST_User", "UserID, UserCode, OrganizationID, AccountID", w, "W" + w, 7, a),
                Ins("TP_MST_UserStaff", "UserID, StaffID, UJobsID", w, w, 3),
                Ins("TP_HR_Staff", "StaffID, OrganizationID, Jobs, StaffStatus", w, 7, 3, 1),
                Ins("TP_PC_GroutingLine", "GroutingLineID, GroutingLineCode, GroutingLineName, MouldQuantity, GMouldTypeID, GMouldStatus, UserID, UserCount, AccountID",
                    l, code, "线" + code, 2, mt, 1, w, 1, a),
                Ins("TP_PC_GroutingUser", "GroutingLineID, UserID", l, w),
                Ins("TP_PC_GroutingLineDetail", mould, TestDb.NextID(), l, code + "-1", g, 1),
                Ins("TP_PC_GroutingLineDetail", mould, TestDb.NextID(), l, code + "-2", g, 1));
            return l;
        }

        /// <summary>直接登记一条注浆日报（每个条码/null一行明细，已注浆未损坯）；返回注浆日报ID（也作成型线ID）</summary>
        public static int Daily(SUserInfo u, DateTime date, params string[] barCodes)
        {
            // d is the daily ID, the line ID and the mould type ID, and L+d is the line code.
            int a = u.AccountID, d = TestDb.NextID();
            List<string> sqls = new List<string>
            {
                Ins("TP_MST_GMouldType", "GMouldTypeID, GMouldTypeName, AccountID", d, "类型", a),
                Ins("TP_PM_GroutingDaily", "GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingDate, GroutingBatchNo, GMouldTypeID, GMouldStatus, AccountID",
                    d, d, "L" + d, date, 1, d, 1, a)
            };
            // Each barcode gives one detail with mould code M plus its index and GroutingFlag '1'.
            // A null element writes a NULL barcode, and an empty array leaves the daily without
            // details.
            for (int i = 0; i < barCodes.Length; i++)
            {
                sqls.Add(Ins("TP_PM_GroutingDailyDetail", "GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingDate, GroutingMouldCode,"
                    + " GoodsCode, GMouldStatus, GroutingCount, GroutingFlag, BarCode, AccountID, CreateUserID",
                    d, d, "L" + d, date, "M" + i, "G1", 1, 1, "1", barCodes[i], a, u.UserID));
            }
            TestDb.Exec(sqls.ToArray());
            return d;
        }
    }
}
