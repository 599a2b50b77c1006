/*
 * Checks the suspension history query: one account's records show the revoking user and time and
 * the current procedure, and can be narrowed by barcode, remarks and date range. Two users share
 * an account, while a third user in a separate account suspends a barcode with the same prefix
 * that must not appear.
 */
using System;
using System.Collections;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    public class SuspendHistoryTests
    {
        /// <summary>
        /// 挂起记录：撤销人与撤销时间、当前工序，逐个条件过滤
        /// </summary>
        [Fact]
        public void SuspensionHistoryWithFilters()
        {
            var u = SuspendQARows.User();
            // v shares u's account, so v's revoke of u's suspension shows up in u's history.
            var v = SuspendQARows.User(u);
            int p = SuspendQARows.Proc(u, SuspendQARows.Line(u), "成检");
            string prefix = SuspendQARows.Code("S") + "-", b1 = prefix + "1", b2 = prefix + "2";
            // b1 is in production at p; b2 is undelivered and not in production.
            int id1 = SuspendQARows.Piece(u, b1, inProc: p), id2 = SuspendQARows.Piece(u, b2, deliver: "0");
            PMModuleLogic.SaveSuspendProduct(u, new[] { p }, new[] { id1 }, "甲" + prefix);
            PMModuleLogic.SaveSuspendProduct(u, new[] { p }, new[] { id2 }, "乙" + prefix);
            PMModuleLogic.DeleteSuspendProduct(v, new[] { p }, new[] { id1 });
            var w = SuspendQARows.User();
            PMModuleLogic.SaveSuspendProduct(w, new[] { SuspendQARows.Proc(w, SuspendQARows.Line(w), "成检") }, new[] { SuspendQARows.Piece(w, prefix + "3", deliver: "0") }, "丙" + prefix);

            Func<Hashtable, ServiceResultEntity> get = h => PMModuleLogic.GetAllSuspendProduct(u, SuspendQARows.Cre(h));
            var t = get(new Hashtable { ["barcode"] = prefix }).Data.Tables[0];
            Assert.Equal(new[] { b1, b2 }, SuspendQARows.Col(t, "barcode"));
            // b1 shows its in-production procedure; b2, not in production, shows "注浆".
            Assert.Equal(new[] { "成检", "注浆" }, SuspendQARows.Col(t, "procedurename"));
            // Only b1 was revoked, so b2's revoker is empty.
            Assert.Equal(new[] { v.UserCode, "" }, SuspendQARows.Col(t, "revokeusercode"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)t.Rows[0]["revoketime"]);
            Assert.Equal(u.UserCode, t.Rows[1]["createusercode"]);

            Assert.Equal(new[] { b2 }, SuspendQARows.Col(get(new Hashtable { ["remarks"] = "乙" + prefix }).Data.Tables[0], "barcode"));
            Assert.Equal(2, get(new Hashtable { ["barcode"] = prefix, ["datefrom"] = DateTime.Today.AddDays(-1), ["dateend"] = DateTime.Today.AddDays(1) }).Data.Tables[0].Rows.Count);
            // A date window that leaves out today returns NoData from either side.
            Assert.Equal(ServiceResultStatus.NoData, get(new Hashtable { ["barcode"] = prefix, ["datefrom"] = DateTime.Today.AddDays(1) }).Status);
            Assert.Equal(ServiceResultStatus.NoData, get(new Hashtable { ["barcode"] = prefix, ["dateend"] = DateTime.Today.AddDays(-1) }).Status);
        }
    }
}
