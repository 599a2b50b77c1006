/*
 * Tests SaveScrapKm, which applies scrap flags from a grouting daily's detail table.
 * GroutingDailyRows seeds a daily whose ID also serves as line, mould type and mould status, plus
 * details with a chosen barcode, grouting flag and deliver flag. Request builds the two-table
 * DataSet the service reads, header table first. It accepts the initial values so that only the
 * rows edited afterwards are modified. The tests cover scrap and undo, and then each refusal:
 * missing or empty tables, a stale timestamp, a detail from another account, and rows not grouted
 * or already delivered.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    /// <summary>
    /// 注浆数据的准备（报损、注浆条码明细、条码替换共用）
    /// </summary>
    internal static class GroutingDailyRows
    {
        /// <summary>
        /// 注浆日报（同ID的成型线、模具类型、模具状态）
        /// </summary>
        public static int Daily(SUserInfo u)
        {
            // One ID d is reused for mould type, mould status, daily and line, with line code L+d,
            // so details can point back using the same value.
            int d = TestDb.NextID();
            TestDb.Exec("INSERT INTO TP_MST_GMouldType (GMouldTypeID, GMouldTypeName, AccountID) VALUES (" + d + ", 'T" + d + "', " + u.AccountID + ")",
                "INSERT INTO TP_SYS_GMouldStatus (GMouldStatusID, GMouldStatusName) VALUES (" + d + ", 'S" + d + "')",
                "INSERT INTO TP_PM_GroutingDaily (GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingLineName, GroutingDate, GroutingBatchNo, UserID, UserCode, GMouldTypeID, AccountID)"
                + " VALUES (" + d + ", " + d + ", 'L" + d + "', 'N" + d + "', SYSDATE, 1, " + u.UserID + ", '" + u.UserCode + "', " + d + ", " + u.AccountID + ")");
            return d;
        }

        /// <summary>
        /// 注浆明细（模具M+ID，产品G+日报ID）
        /// </summary>
        public static int Detail(SUserInfo u, int d, string barCode, string groutingFlag = "1", string deliverFlag = "0")
        {
            // Mould code M+id makes each detail identifiable in messages such as 模具：M…未注浆. A null
            // barCode is written as NULL.
            int id = TestDb.NextID();
            TestDb.Exec("INSERT INTO TP_PM_GroutingDailyDetail (GroutingDailyDetailID, GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingLineName, GroutingDate, GroutingBatchNo,"
                + " GroutingMouldCode, UserCode, GoodsCode, GoodsName, GMouldStatus, GroutingCount, GroutingFlag, DeliverFlag, DeliverTime, BarCode, AccountID)"
                + " VALUES (" + id + ", " + d + ", " + d + ", 'L" + d + "', 'N" + d + "', SYSDATE, 1, 'M" + id + "', '" + u.UserCode + "', 'G" + d + "', 'GN" + d + "', " + d + ", 1, '"
                + groutingFlag + "', '" + deliverFlag + "', SYSDATE, " + (barCode == null ? "NULL" : "'" + barCode + "'") + ", " + u.AccountID + ")");
            return id;
        }
    }

    public class SaveScrapKmTests
    {
        /// <summary>
        /// 报损单：表头（日报ID、时间戳）与明细（改为指定的报损标识）
        /// </summary>
        private static ClientRequestEntity Request(int d, object ts, params (int id, string flag)[] rows)
        {
            // Table 0 is the header with the daily ID and the OPTimeStamp the caller read; table 1
            // holds the details.
            var ds = new DataSet();
            DataTable h = ds.Tables.Add();
            h.Columns.Add("GroutingDailyID", typeof(int));
            h.Columns.Add("OPTimeStamp", typeof(DateTime));
            h.Rows.Add(d, ts);
            DataTable t = ds.Tables.Add();
            t.Columns.Add("GroutingDailyDetailID", typeof(int));
            t.Columns.Add("ScrapFlag");
            t.Columns.Add("SReasonID", typeof(int));
            t.Columns.Add("Remarks");
            foreach (var r in rows)
            {
                // Every detail starts unscrapped, with no reason and no remark.
                t.Rows.Add(r.id, "0", DBNull.Value, null);
            }
            // AcceptChanges makes these the original values. Only rows edited below end up
            // Modified, and a row given a null flag stays Unchanged.
            ds.AcceptChanges();
            foreach (DataRow row in t.Rows)
            {
                // Array.Find picks the tuple for this detail ID; if IDs repeat, the first tuple
                // wins.
                string flag = Array.Find(rows, r => r.id == (int)row[0]).flag;
                // A non-null flag sets ScrapFlag, reason 7 and remark R+flag, so flag "1" gives
                // remark R1.
                if (flag != null)
                {
                    row["ScrapFlag"] = flag;
                    row["SReasonID"] = 7;
                    row["Remarks"] = "R" + flag;
                }
            }
            return new ClientRequestEntity { Data = ds };
        }

        private static object TimeStamp(int d)
        {
            // Reads the timestamp currently stored for the daily, which the service compares with
            // the header value.
            return TestDb.Scalar("SELECT OPTimeStamp FROM TP_PM_GroutingDaily WHERE GroutingDailyID = " + d);
        }

        private static DataRow Row(int id)
        {
            return TestDb.Query("SELECT ScrapFlag, ScrapTime, ScrapUser, SReasonID, Remarks FROM TP_PM_GroutingDailyDetail WHERE GroutingDailyDetailID = " + id).Rows[0];
        }

        [Fact]
        public void ScrapAndUndoScrap()
        {
            var u = TestDb.NewUser();
            int d = GroutingDailyRows.Daily(u);
            int a = GroutingDailyRows.Detail(u, d, "B" + d);
            // b has no barcode.
            int b = GroutingDailyRows.Detail(u, d, null);

            // a报损，b未修改（跳过）
            var r = PMModuleLogic.SaveScrapKm(Request(d, TimeStamp(d), (a, "1"), (b, null)), u);
            // Success leaves Result null. a gets a scrap time, the caller as scrap user, and the
            // request's reason and remark, while unchanged b keeps flag 0.
            Assert.Equal(ServiceResultStatus.Succeed, r.Status);
            Assert.Null(r.Result);
            DataRow ra = Row(a);
            Assert.Equal("1", ra["ScrapFlag"]);
            Assert.NotEqual(DBNull.Value, ra["ScrapTime"]);
            Assert.Equal(u.UserID, Convert.ToInt32(ra["ScrapUser"]));
            Assert.Equal(7, Convert.ToInt32(ra["SReasonID"]));
            Assert.Equal("R1", ra["Remarks"]);
            Assert.Equal("0", Row(b)["ScrapFlag"]);

            // 撤销报损：报损时间、报损人清空
            r = PMModuleLogic.SaveScrapKm(Request(d, TimeStamp(d), (a, "0")), u);
            // Setting the same row's flag back to 0 also clears ScrapTime and ScrapUser.
            Assert.Null(r.Result);
            ra = Row(a);
            Assert.Equal("0", ra["ScrapFlag"]);
            Assert.Equal(DBNull.Value, ra["ScrapTime"]);
            Assert.Equal(DBNull.Value, ra["ScrapUser"]);
        }

        [Fact]
        public void Refusals()
        {
            var u = TestDb.NewUser();
            int d = GroutingDailyRows.Daily(u);
            // ok is grouted and not delivered, notGrouted has GroutingFlag 0, and delivered has
            // DeliverFlag 1.
            int ok = GroutingDailyRows.Detail(u, d, null);
            int notGrouted = GroutingDailyRows.Detail(u, d, null, "0");
            int delivered = GroutingDailyRows.Detail(u, d, "B" + d, "1", "1");
            // The timestamp is read once and reused for every later request.
            object ts = TimeStamp(d);

            // 缺表、空表
            var r = PMModuleLogic.SaveScrapKm(new ClientRequestEntity { Data = new DataSet() }, u);
            // A DataSet without tables returns InvalidParam, and so does a request whose detail
            // table has no rows.
            Assert.Equal(ServiceResultStatus.InvalidParam, r.Status);
            var empty = Request(d, ts);
            r = PMModuleLogic.SaveScrapKm(empty, u);
            Assert.Equal(ServiceResultStatus.InvalidParam, r.Status);

            // 时间戳已变更
            r = PMModuleLogic.SaveScrapKm(Request(d, ((DateTime)ts).AddSeconds(-1), (ok, "1")), u);
            // A header timestamp one second earlier than the stored one returns Modified, and ok
            // stays unscrapped.
            Assert.Equal(ServiceResultStatus.Modified, r.Status);
            Assert.Equal("0", Row(ok)["ScrapFlag"]);

            // 明细不在本账套：不提交
            var other = TestDb.NewUser();
            // od belongs to another user's account but sits under the same daily ID.
            int od = GroutingDailyRows.Detail(other, d, null);
            r = PMModuleLogic.SaveScrapKm(Request(d, ts, (ok, "1"), (od, "1")), u);
            // A detail outside the caller's account rejects the whole request with -99, so ok,
            // listed first, is not scrapped either.
            Assert.Equal(-99, r.Result);
            Assert.Equal("0", Row(ok)["ScrapFlag"]);

            // 未注浆-100、已交坯-101：跳过该行，其他行提交
            r = PMModuleLogic.SaveScrapKm(Request(d, ts, (notGrouted, "1"), (ok, "1")), u);
            // A not-grouted row returns -100 with a message naming its mould. That row is skipped,
            // while ok in the same request is scrapped.
            Assert.Equal(-100, r.Result);
            Assert.Equal("模具：M" + notGrouted + "未注浆", r.Message);
            Assert.Equal("1", Row(ok)["ScrapFlag"]);
            Assert.Equal("0", Row(notGrouted)["ScrapFlag"]);
            // A delivered row returns -101 with its mould in the message and keeps flag 0.
            r = PMModuleLogic.SaveScrapKm(Request(d, ts, (delivered, "1")), u);
            Assert.Equal(-101, r.Result);
            Assert.Equal("模具：M" + delivered + "已经交坯", r.Message);
            Assert.Equal("0", Row(delivered)["ScrapFlag"]);
        }
    }
}
