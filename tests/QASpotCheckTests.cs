/*
 * Tests the spot-check entry points. CheckQASpotCheck resolves a barcode to its grouting detail
 * and current procedure, or to an off-line state. SaveQASpotCheck stores a record from a
 * dictionary of those fields. AutoSaveQASpotCheck does the lookup and the save in one call. The
 * tests cover a piece on a procedure, pieces off the line, and a barcode that belongs to another
 * user's data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Xunit;

namespace PMModuleService.Tests
{
    public class QASpotCheckTests
    {
        /// <summary>
        /// 扫码查状态后保存抽检，以及一步完成的自动抽检
        /// </summary>
        [Fact]
        public void RecordSpotCheck()
        {
            var u = TestDb.NewUser();
            int p = SuspendQARows.Proc(u, SuspendQARows.Line(u), "成检");
            string b = SuspendQARows.Code();
            int id = SuspendQARows.Piece(u, b, inProc: p);

            var c = PMModuleLogic.CheckQASpotCheck(u, b);
            Assert.Equal(ServiceResultStatus.Succeed, c.Status);
            var row = c.Data.Tables[0].Rows[0];
            // Vals returns strings, so IDs compare as id + "". Column names come back in lower
            // case.
            Assert.Equal(new[] { id + "", p + "", "成检" }, SuspendQARows.Vals(row, "groutingdailydetailid", "procedureid", "procedurename"));
            var data = new Dictionary<string, object> { ["Remarks"] = "M手工" };
            // The manual save copies the four fields from the lookup row, whose column names
            // DataRow resolves regardless of case, plus a remark.
            foreach (string k in new[] { "GroutingDailyDetailID", "ProcedureID", "ProcedureName", "CheckTime" })
            {
                data[k] = row[k];
            }
            PMModuleLogic.SaveQASpotCheck(u, data);

            // The automatic save returns the same lookup row, here showing procedure p.
            var a = PMModuleLogic.AutoSaveQASpotCheck(u, b, "A自动");
            Assert.Equal(p + "", Convert.ToString(a.Data.Tables[0].Rows[0]["procedureid"]));

            // Remarks start with A and M so ORDER BY Remarks fixes the order. Both records must
            // carry the same detail, procedure, procedure name and creator.
            var saved = TestDb.Query("SELECT * FROM TP_PM_QASpotCheck WHERE CheckTime IS NOT NULL AND AccountID = " + u.AccountID + " ORDER BY Remarks");
            Assert.Equal(new[] { "A自动", "M手工" }, SuspendQARows.Col(saved, "Remarks"));
            Assert.All(saved.Rows.Cast<DataRow>(), r => Assert.Equal(new[] { id + "", p + "", "成检", u.UserID + "" },
                SuspendQARows.Vals(r, "GroutingDailyDetailID", "ProcedureID", "ProcedureName", "CreateUserID")));
        }

        /// <summary>
        /// 不在工序上的产品：未交坯、成品交接、生产完成、损坯
        /// </summary>
        [Fact]
        public void SpotCheckStatesOffTheLine()
        {
            var u = TestDb.NewUser();
            string raw = SuspendQARows.Code(), handed = SuspendQARows.Code(), done = SuspendQARows.Code(), lost = SuspendQARows.Code();
            // raw is created with deliver "0". handed, done and lost differ only in the
            // finished-product rows inserted below.
            SuspendQARows.Piece(u, raw, deliver: "0");
            SuspendQARows.Piece(u, handed);
            SuspendQARows.Piece(u, done);
            SuspendQARows.Piece(u, lost);
            // handed has a finished-product row with FHUserID, done has one without it, and lost
            // has none.
            TestDb.Exec($"INSERT INTO TP_PM_FinishedProduct (BarCode, FHUserID) VALUES ('{handed}', {u.UserID})",
                $"INSERT INTO TP_PM_FinishedProduct (BarCode) VALUES ('{done}')");

            var got = new[] { raw, handed, done, lost }.Select(b => PMModuleLogic.CheckQASpotCheck(u, b).Data.Tables[0].Rows[0]);
            // The four pieces map, in order, to negative procedure IDs with names: -1, -3, -2 and
            // -4.
            Assert.Equal(new[] { "-1 未交坯", "-3 成品交接", "-2 生产完成", "-4 损坯" }, got.Select(r => r["procedureid"] + " " + r["procedurename"]));
        }

        /// <summary>
        /// 无效条码：检查报错，自动抽检提示且不保存；空数据不保存
        /// </summary>
        [Fact]
        public void SpotCheckUnknownBarcode()
        {
            var u = TestDb.NewUser();
            string b = SuspendQARows.Code();
            // The piece is created under a separate new user, so for u the barcode is unknown.
            SuspendQARows.Piece(TestDb.NewUser(), b);

            // The check call reports Other status and the automatic save reports Information, both
            // with the same message.
            var c = PMModuleLogic.CheckQASpotCheck(u, b);
            Assert.Equal(ServiceResultStatus.Other, c.Status);
            Assert.Equal("此条码为无效条码", c.Message);
            var a = PMModuleLogic.AutoSaveQASpotCheck(u, b, "x");
            Assert.Equal(ServiceResultStatus.Information, a.Status);
            Assert.Equal("此条码为无效条码", a.Message);
            // An empty dictionary stores nothing, and the count for u's account stays 0 after all
            // three calls.
            PMModuleLogic.SaveQASpotCheck(u, new Dictionary<string, object>());
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM TP_PM_QASpotCheck WHERE AccountID = " + u.AccountID)));
        }
    }
}
