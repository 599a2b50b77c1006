/*
 * Tests suspension by procedure. SaveSuspendProduct suspends detail IDs at several procedures, and
 * GetSuspendProduct lists the active suspensions for a barcode. DeleteSuspendProduct revokes the
 * given procedure and detail pairs and leaves the record with a revoke user and time.
 */
using System;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Xunit;

namespace PMModuleService.Tests
{
    public class RevokeSuspendTests
    {
        /// <summary>
        /// 查出挂起信息，按（工序，产品）逐对撤销；全部撤销后提示没有可撤销的挂起
        /// </summary>
        [Fact]
        public void RevokeSuspensionPairByPair()
        {
            var u = SuspendQARows.User();
            var v = SuspendQARows.User(u);
            int line = SuspendQARows.Line(u);
            int p1 = SuspendQARows.Proc(u, line, "成检"), p2 = SuspendQARows.Proc(u, line, "包装");
            string b = SuspendQARows.Code();
            int id = SuspendQARows.Piece(u, b, inProc: p1);
            // One detail is suspended at p1 and p2 with the same remark.
            PMModuleLogic.SaveSuspendProduct(u, new[] { p1, p2 }, new[] { id }, "待定");

            var t = PMModuleLogic.GetSuspendProduct(u, b).Data.Tables[0];
            // Rows come back ordered p1 then p2. In the second row the suspended procedure name is
            // 包装, while procedurename is the piece's current 成检.
            Assert.Equal(new[] { p1 + "", p2 + "" }, SuspendQARows.Col(t, "suspendprocedureid"));
            Assert.Equal(new[] { id + "", "包装", "待定", u.UserCode, "成检" },
                SuspendQARows.Vals(t.Rows[1], "groutingdailydetailid", "suspendprocedurename", "remarks", "createusercode", "procedurename"));

            // A fresh user not built from u sees no rows for b.
            Assert.Empty(PMModuleLogic.GetSuspendProduct(SuspendQARows.User(), b).Data.Tables[0].Rows);

            // v revokes only p2. That record gets RevokeTime and RevokeUserID v, and p1 stays
            // listed.
            PMModuleLogic.DeleteSuspendProduct(v, new[] { p2 }, new[] { id });
            Assert.Equal(new[] { p1 + "" }, SuspendQARows.Col(PMModuleLogic.GetSuspendProduct(u, b).Data.Tables[0], "suspendprocedureid"));
            var revoked = TestDb.Query("SELECT SuspendProcedureID, RevokeUserID FROM TP_PM_ProductSuspendRecord WHERE RevokeTime IS NOT NULL AND GroutingDailyDetailID = " + id);
            Assert.Single(revoked.Rows);
            Assert.Equal(new[] { p2 + "", v.UserID + "" }, SuspendQARows.Vals(revoked.Rows[0], "SuspendProcedureID", "RevokeUserID"));

            // After the last revoke, the listing returns an empty table with a message.
            PMModuleLogic.DeleteSuspendProduct(v, new[] { p1 }, new[] { id });
            var none = PMModuleLogic.GetSuspendProduct(u, b);
            Assert.Equal(0, none.Data.Tables[0].Rows.Count);
            Assert.Equal("此条码没有可撤销的挂起信息", none.Message);
        }
    }
}
