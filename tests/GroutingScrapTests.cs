using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    /// <summary>
    /// 口坯成型报损的测试数据（成型报损、审核、撤销共用）
    /// </summary>
    internal static class GroutingScrapRows
    {
        /// <summary>
        /// 注浆明细一件（返回条码）
        /// </summary>
        public static string Detail(SUserInfo user, string groutingFlag = "1", string deliverFlag = "0", string scrapFlag = "0")
        {
            // The same ID serves as both detail and daily ID, and the barcode is "B" plus that ID,
            // so each call gives a fresh barcode. The default flags (grouted, not delivered, not
            // scrapped) are the state Save accepts. The refusal test changes one flag at a time.
            int id = TestDb.NextID();
            // Audit statuses 0 and 1 are inserted only when absent, so repeated calls on the
            // shared database never hit a duplicate key.
            TestDb.Exec("INSERT INTO TP_PM_GroutingDailyDetail (GroutingDailyDetailID, GroutingDailyID, GroutingLineID, GroutingLineCode,"
                + " GroutingLineName, GroutingLineDetailID, GroutingDate, GroutingMouldCode, MouldCode, GMouldTypeID, UserID, UserCode,"
                + " GoodsID, GoodsCode, GoodsName, GroutingCount, GroutingFlag, DeliverFlag, ScrapFlag, BarCode, AccountID) VALUES ("
                + id + ", " + id + ", 7, 'L7', '七线', 70, TO_DATE('2024-05-06','YYYY-MM-DD'), 'M7-1', 'MC7', 3, " + user.UserID + ", '"
                + user.UserCode + "', 9, 'G9', '坐便器', 2, '" + groutingFlag + "', '" + deliverFlag + "', '" + scrapFlag + "', 'B" + id + "', "
                + user.AccountID + ")",
                "INSERT INTO TP_SYS_AuditStatus (AuditStatusID, AuditStatusName) SELECT 0, '保存' FROM DUAL"
                + " WHERE NOT EXISTS (SELECT 1 FROM TP_SYS_AuditStatus WHERE AuditStatusID = 0)",
                "INSERT INTO TP_SYS_AuditStatus (AuditStatusID, AuditStatusName) SELECT 1, '审核通过' FROM DUAL"
                + " WHERE NOT EXISTS (SELECT 1 FROM TP_SYS_AuditStatus WHERE AuditStatusID = 1)");
            return "B" + id;
        }

        /// <summary>
        /// 按注浆明细（GetGroutingDailyDetail的结果）组成报损请求
        /// </summary>
        public static ClientRequestEntity Request(SUserInfo user, string barCode, int scrapProductID = 0)
        {
            // The request is built from what GetGroutingDailyDetail returns for the barcode. For
            // an unknown barcode the table is empty and only the fixed values below are set, which
            // is how the -99 case is reached.
            ClientRequestEntity find = new ClientRequestEntity();
            find.Properties["BarCode"] = barCode;
            DataTable dt = PMModuleLogic.GetGroutingDailyDetail(find, user).Data.Tables[0];
            ClientRequestEntity cre = new ClientRequestEntity();
            if (dt.Rows.Count > 0)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    // Column names come back lower-case. Key restores the casing Save reads and
                    // leaves any other column as it is.
                    cre.Properties[Key(dc.ColumnName)] = dt.Rows[0][dc];
                }
            }
            // The fixed values are set after the copy, so they override any column of the same
            // name.
            cre.Properties["BarCode"] = barCode;
            cre.Properties["ScrapProductID"] = scrapProductID;
            cre.Properties["ScrapType"] = "1";
            // QueryFilters depends on this exact time. ScrapDateEnd "2024-05-07 08:00" still finds
            // this record, and ScrapDateStart "2024-05-08" leaves it out.
            cre.Properties["ScrapDate"] = new DateTime(2024, 5, 7, 8, 0, 0);
            // Keep this key spelled as it is. The edit test reads the value 6 back under the same
            // name and in SReasonID.
            cre.Properties["ScrapRreasonID"] = 5;
            cre.Properties["ResponUserID"] = user.UserID;
            cre.Properties["ResponUserCode"] = user.UserCode;
            cre.Properties["Remarks"] = "裂";
            // The record stays in the saving state, so the query shows AuditDate as DBNull.
            cre.Properties["AuditStatus"] = (int)AuditStatus.Saving;
            return cre;
        }

        /// <summary>
        /// 新建报损（返回ScrapProductID）
        /// </summary>
        public static int Save(SUserInfo user, string barCode)
        {
            // Asserting success here stops a broken setup at this point instead of at a later
            // query.
            Assert.Equal(ServiceResultStatus.Succeed, PMModuleLogic.SaveGroutingScrapProduct(Request(user, barCode), user).Status);
            // The lookup is by barcode, so it needs exactly one scrap record per barcode. A second
            // Save finds ScrapFlag already "1", which the refusal test shows is rejected with
            // -102.
            return Convert.ToInt32(TestDb.Scalar("SELECT ScrapProductID FROM TP_PM_GroutingScrapProduct WHERE BarCode = '" + barCode + "'"));
        }

        /// <summary>
        /// 查询结果的列名（小写）换成Save读取的属性名
        /// </summary>
        private static string Key(string column)
        {
            foreach (string k in new[] { "GroutingDailyID", "GroutingDailyDetailID", "GroutingDate", "GroutingLineID", "GroutingLineCode",
                "GroutingLineName", "GMouldTypeID", "GroutingLineDetailID", "GroutingMouldCode", "MouldCode", "GroutingUserID",
                "GroutingUserCode", "GroutingNum", "GoodsID", "GoodsCode", "GoodsName" })
            {
                // The match ignores case, e.g. "groutinglinecode" gives "GroutingLineCode".
                if (string.Equals(k, column, StringComparison.OrdinalIgnoreCase))
                {
                    return k;
                }
            }
            return column;
        }
    }

    public class GroutingScrapTests
    {
        /// <summary>
        /// 责任人一览（GetGroutingScrapProduct的员工表的列）
        /// </summary>
        private static DataSet Staff(int staffID, int userID, string userCode)
        {
            // This table goes in as cre.Data. Jobs 31 and 32 match the UserStaff and Staff rows
            // seeded in RegisterQueryAndEdit.
            DataTable dt = new DataTable();
            foreach (string c in new[] { "StaffID", "StaffStatus", "UserID", "UserCode", "UJobsId", "Jobs" })
            {
                // UserCode is the only string column; all the others are int.
                dt.Columns.Add(c, c == "UserCode" ? typeof(string) : typeof(int));
            }
            dt.Rows.Add(staffID, 1, userID, userCode, 31, 32);
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        [Fact]
        public void RegisterQueryAndEdit()
        {
            SUserInfo user = TestDb.NewUser();
            int staffA = TestDb.NextID(), staffB = TestDb.NextID();
            // Two staff rows are linked to the one user, so the staff query lists both and
            // UserSelected can mark just the chosen one.
            TestDb.Exec("INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES (" + user.UserID + ", '" + user.UserCode + "', '张三', " + user.AccountID + ")",
                "INSERT INTO TP_MST_UserStaff (UserID, StaffID, UJobsID) VALUES (" + user.UserID + ", " + staffA + ", 31)",
                "INSERT INTO TP_MST_UserStaff (UserID, StaffID, UJobsID) VALUES (" + user.UserID + ", " + staffB + ", 31)",
                "INSERT INTO TP_HR_Staff (StaffID, StaffCode, StaffName, Jobs, StaffStatus) VALUES (" + staffA + ", 'SA', '甲', 32, 1)",
                "INSERT INTO TP_HR_Staff (StaffID, StaffCode, StaffName, Jobs, StaffStatus) VALUES (" + staffB + ", 'SB', '乙', 32, 1)");
            string barCode = GroutingScrapRows.Detail(user);

            // 新建：报损单、责任人、注浆明细
            ClientRequestEntity cre = GroutingScrapRows.Request(user, barCode);
            // This shows Key worked: a lower-case column arrived under the casing Save reads.
            Assert.Equal("L7", cre.Properties["GroutingLineCode"]);
            cre.Data = Staff(staffA, user.UserID, user.UserCode);
            ServiceResultEntity sre = PMModuleLogic.SaveGroutingScrapProduct(cre, user);
            Assert.Equal(ServiceResultStatus.Succeed, sre.Status);
            // Save returns 3 for a new record and 4 for an edit (see below).
            Assert.Equal(3, sre.Result);
            DataRow d = TestDb.Query("SELECT ScrapFlag, SReasonID, ScrapType, ScrapTime, ScrapUser FROM TP_PM_GroutingDailyDetail WHERE BarCode = '" + barCode + "'").Rows[0];
            Assert.Equal("1", d["ScrapFlag"]);
            Assert.Equal(5, Convert.ToInt32(d["SReasonID"]));
            Assert.Equal(new DateTime(2024, 5, 7, 8, 0, 0), d["ScrapTime"]);
            Assert.Equal(user.UserID, Convert.ToInt32(d["ScrapUser"]));

            // 查询：报损单与责任人
            ClientRequestEntity q = new ClientRequestEntity();
            q.Properties["BarCode"] = barCode;
            DataTable list = PMModuleLogic.GetGroutingScrapProduct(q, user).Data.Tables[0];
            Assert.Equal(1, list.Rows.Count);
            // ScrapType "1" shows as 普通报损 and "0" as 开模报损.
            Assert.Equal("普通报损", list.Rows[0]["ScrapTypeName"]);
            Assert.Equal("L7", list.Rows[0]["GroutingLineCode"]);
            Assert.Equal(new DateTime(2024, 5, 6), list.Rows[0]["GroutingDate"]);
            Assert.Equal("1", Convert.ToString(list.Rows[0]["ResponType"]));
            Assert.Equal("张三", list.Rows[0]["ResponUserName"]);
            Assert.True(list.Rows[0]["AuditDate"] is DBNull);
            int id = Convert.ToInt32(list.Rows[0]["ScrapProductID"]);
            q.Properties["ScrapProductID"] = id;
            // IsSearchStaff "1" adds a second table listing every staff of the responsible user.
            q.Properties["IsSearchStaff"] = "1";
            DataSet ds = PMModuleLogic.GetGroutingScrapProduct(q, user).Data;
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(2, ds.Tables[1].Rows.Count);
            foreach (DataRow r in ds.Tables[1].Rows)
            {
                // Only staffA, the one sent with the save, is marked 1; staffB is listed with 0.
                Assert.Equal(Convert.ToInt32(r["StaffID"]) == staffA ? 1 : 0, Convert.ToInt32(r["UserSelected"]));
            }

            // 编辑：责任人换成乙，报损信息更新，审核状态以外的值
            cre = GroutingScrapRows.Request(user, barCode, id);
            // Passing the existing ScrapProductID makes Save update this record.
            cre.Properties["ScrapType"] = "0";
            cre.Properties["ScrapRreasonID"] = 6;
            cre.Properties["Remarks"] = "变形";
            cre.Data = Staff(staffB, user.UserID, user.UserCode);
            sre = PMModuleLogic.SaveGroutingScrapProduct(cre, user);
            Assert.Equal(ServiceResultStatus.Succeed, sre.Status);
            Assert.Equal(4, sre.Result);
            DataRow e = PMModuleLogic.GetGroutingScrapProduct(q, user).Data.Tables[0].Rows[0];
            Assert.Equal("开模报损", e["ScrapTypeName"]);
            Assert.Equal("变形", e["Remarks"]);
            Assert.Equal(6, Convert.ToInt32(e["ScrapRreasonID"]));
            Assert.Equal(staffB, Convert.ToInt32(TestDb.Scalar("SELECT StaffID FROM TP_PM_GroutingScrapResponsible WHERE ScrapProductID = " + id)));
            // The edit also rewrites the reason on the grouting detail row, not just on the scrap
            // record.
            Assert.Equal(6, Convert.ToInt32(TestDb.Scalar("SELECT SReasonID FROM TP_PM_GroutingDailyDetail WHERE BarCode = '" + barCode + "'")));
        }

        [Fact]
        public void SaveRefusesPiecesThatCannotBeScrapped()
        {
            SUserInfo user = TestDb.NewUser();
            // Each case breaks one precondition: unknown barcode -99, not grouted -100, already
            // delivered -101, already scrapped -102.
            var cases = new[]
            {
                (Bar: "NOSUCH" + TestDb.NextID(), Result: -99),
                (Bar: GroutingScrapRows.Detail(user, groutingFlag: "0"), Result: -100),
                (Bar: GroutingScrapRows.Detail(user, deliverFlag: "1"), Result: -101),
                (Bar: GroutingScrapRows.Detail(user, scrapFlag: "1"), Result: -102),
            };
            foreach (var c in cases)
            {
                ServiceResultEntity sre = PMModuleLogic.SaveGroutingScrapProduct(GroutingScrapRows.Request(user, c.Bar), user);
                Assert.Equal(c.Result, sre.Result);
                Assert.Equal(ServiceResultStatus.Other, sre.Status);
            }
            // None of the refused requests may leave a scrap record for this account.
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM TP_PM_GroutingScrapProduct WHERE AccountID = " + user.AccountID)));
        }

        [Fact]
        public void QueryFilters()
        {
            SUserInfo user = TestDb.NewUser();
            int reason = TestDb.NextID();
            // The filter value "裂"+reason is only part of this name, so the reason filter must
            // match on contained text. The ID in the name keeps the match unique.
            TestDb.Exec("INSERT INTO TP_MST_ScrapReason (ScrapReasonID, ScrapReason) VALUES (" + reason + ", '开裂" + reason + "')");
            string a = GroutingScrapRows.Detail(user), b = GroutingScrapRows.Detail(user);
            // a keeps the Request defaults: reason 5, remark "裂", 2024-05-07 08:00. b gets the new
            // reason, 2024-05-09 and "气泡".
            GroutingScrapRows.Save(user, a);
            ClientRequestEntity cre = GroutingScrapRows.Request(user, b);
            cre.Properties["ScrapRreasonID"] = reason;
            cre.Properties["ScrapDate"] = new DateTime(2024, 5, 9);
            cre.Properties["Remarks"] = "气泡";
            PMModuleLogic.SaveGroutingScrapProduct(cre, user);
            // Every filter must return exactly one of a or b. The end bound 2024-05-07 08:00
            // equals a's scrap time, so that bound includes its own minute.
            foreach ((string Key, string Value, string Bar) f in new[] { ("Rreason", "裂" + reason, b), ("Remarks", "气泡", b),
                ("ScrapDateStart", "2024-05-08", b), ("ScrapDateEnd", "2024-05-07 08:00", a) })
            {
                ClientRequestEntity q = new ClientRequestEntity();
                q.Properties[f.Key] = f.Value;
                DataTable dt = PMModuleLogic.GetGroutingScrapProduct(q, user).Data.Tables[0];
                Assert.Equal(f.Bar, Assert.Single(dt.Rows.Cast<DataRow>())["BarCode"]);
            }
        }
    }
}
