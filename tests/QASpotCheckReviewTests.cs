/*
 * Tests the two spot-check listings, GetAllQASpotCheck and GetAllQASpotCheckForPC, over records
 * created with AutoSaveQASpotCheck and SaveQASpotCheck using SuspendQARows helpers. The first test
 * checks row content. There, the PC listing adds the piece's current procedure and a joined defect
 * list. The second test runs one table of filters through both methods and checks NoData when
 * nothing matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    public class QASpotCheckReviewTests
    {
        /// <summary>
        /// 自动抽检后查看记录；PC版另有当前工序与缺陷
        /// </summary>
        [Fact]
        public void ReviewSpotChecks()
        {
            var u = SuspendQARows.User();
            int p = SuspendQARows.Proc(u, SuspendQARows.Line(u), "成检");
            string b = SuspendQARows.Code();
            // The piece is at procedure p, so the automatic check records procedure 成检 with remark
            // 釉面.
            SuspendQARows.Piece(u, b, inProc: p);
            PMModuleLogic.AutoSaveQASpotCheck(u, b, "釉面");
            int d1 = TestDb.NextID(), d2 = TestDb.NextID(), d3 = TestDb.NextID();
            // defect builds a TP_PM_Defect row for barcode b with the given ID, code, name code+名
            // and ValueFlag.
            Func<int, string, string, string> defect = (id, code, flag) => "INSERT INTO TP_PM_Defect (ProductionDefectID, BarCode, DefectCode, DefectName, ValueFlag)"
                + $" VALUES ({id}, '{b}', '{code}', '{code}名', '{flag}')";
            // D2 is inserted before D1 and D3 has flag '0'. The expected PC value lists D1 then D2
            // and leaves D3 out.
            TestDb.Exec(defect(d2, "D2", "1"), defect(d1, "D1", "1"), defect(d3, "D3", "0"));

            var t = PMModuleLogic.GetAllQASpotCheck(u, SuspendQARows.Cre(new Hashtable { ["barcode"] = b })).Data.Tables[0];
            Assert.Single(t.Rows);
            // The same user code is both the check user and the grouting user, because u created
            // the piece and ran the check.
            Assert.Equal(new[] { b, u.UserCode, u.UserCode, "成检", "釉面" }, SuspendQARows.Vals(t.Rows[0], "barcode", "checkusercode", "groutingusercode", "procedurename", "remarks"));
            t = PMModuleLogic.GetAllQASpotCheckForPC(u, SuspendQARows.Cre(new Hashtable { ["barcode"] = b })).Data.Tables[0];
            Assert.Single(t.Rows);
            Assert.Equal(new[] { b, u.UserCode, u.UserCode, "成检", "釉面", "成检", "[D1]D1名,[D2]D2名" },
                SuspendQARows.Vals(t.Rows[0], "barcode", "checkusercode", "groutingusercode", "procedurename", "remarks", "currprocedurename", "ddefectcode"));
        }

        /// <summary>
        /// 两种查询逐个条件过滤（条码、产品、抽检人、备注、抽检时间起止），无结果时报数据不存在
        /// </summary>
        [Fact]
        public void ReviewFilters()
        {
            var u = SuspendQARows.User();
            var v = SuspendQARows.User(u);
            // All three barcodes share a unique prefix, and a barcode filter of just the prefix
            // matches b1 and b2.
            string prefix = SuspendQARows.Code("Q") + "-", b1 = prefix + "1", b2 = prefix + "2";
            int id1 = SuspendQARows.Piece(u, b1), id2 = SuspendQARows.Piece(u, b2);
            // Each save has its own remark, user and check time, so every filter case isolates one
            // record. The first check falls on an earlier day than the others.
            PMModuleLogic.SaveQASpotCheck(u, new Dictionary<string, object> { ["GroutingDailyDetailID"] = id1, ["Remarks"] = "甲" + prefix,
                ["ProcedureID"] = -4, ["ProcedureName"] = "损坯", ["CheckTime"] = new DateTime(2020, 1, 1, 10, 0, 0) });
            PMModuleLogic.SaveQASpotCheck(v, new Dictionary<string, object> { ["GroutingDailyDetailID"] = id2, ["Remarks"] = "乙" + prefix,
                ["ProcedureID"] = -4, ["ProcedureName"] = "损坯", ["CheckTime"] = new DateTime(2020, 1, 3, 10, 0, 0) });
            var w = SuspendQARows.User();
            // w's record shares the prefix and the check day with b2, but never appears in u's
            // results.
            PMModuleLogic.SaveQASpotCheck(w, new Dictionary<string, object> { ["GroutingDailyDetailID"] = SuspendQARows.Piece(w, prefix + "3"), ["Remarks"] = "丙" + prefix,
                ["ProcedureID"] = -4, ["ProcedureName"] = "损坯", ["CheckTime"] = new DateTime(2020, 1, 3, 10, 0, 0) });

            // Each case pairs filters with the barcodes expected in order. The prefix gives b1 and
            // b2, goods G+id2 gives b2, user v gives b2, the first remark gives b1, a begin
            // between the two check days leaves b2, and an end there leaves b1.
            var cases = new (Hashtable, string[])[]
            {
                (new Hashtable { ["barcode"] = prefix }, new[] { b1, b2 }),
                (new Hashtable { ["goodscode"] = "G" + id2 }, new[] { b2 }),
                (new Hashtable { ["usercode"] = v.UserCode }, new[] { b2 }),
                (new Hashtable { ["remarks"] = "甲" + prefix }, new[] { b1 }),
                (new Hashtable { ["barcode"] = prefix, ["checktimebegin"] = new DateTime(2020, 1, 2) }, new[] { b2 }),
                (new Hashtable { ["barcode"] = prefix, ["checktimeend"] = new DateTime(2020, 1, 2) }, new[] { b1 }),
            };
            // Both listing methods must agree on every case.
            foreach (var method in new Func<SUserInfo, ClientRequestEntity, ServiceResultEntity>[] { PMModuleLogic.GetAllQASpotCheck, PMModuleLogic.GetAllQASpotCheckForPC })
            {
                foreach (var (h, expected) in cases)
                {
                    Assert.Equal(expected, SuspendQARows.Col(method(u, SuspendQARows.Cre(h)).Data.Tables[0], "barcode"));
                }
                // A prefix with no pieces yields NoData status.
                Assert.Equal(ServiceResultStatus.NoData, method(u, SuspendQARows.Cre(new Hashtable { ["barcode"] = prefix + "9" })).Status);
            }
        }
    }
}
