using System;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Xunit;

namespace PMModuleService.Tests
{
    public class J19_RevokeSuspendTests
    {
        /// <summary>
        /// 查出挂起信息，按（工序，产品）逐对撤销；全部撤销后提示没有可撤销的挂起
        /// </summary>
        [Fact]
        public void RevokeSuspensionPairByPair()
        {
            var u = J18Rows.User();
            var v = J18Rows.User(u);
            int line = J18Rows.Line(u);
            int p1 = J18Rows.Proc(u, line, "成检"), p2 = J18Rows.Proc(u, line, "包装");
            string b = J18Rows.Code();
            int id = J18Rows.Piece(u, b, inProc: p1);
            PMModuleLogic.SaveSuspendProduct(u, new[] { p1, p2 }, new[] { id }, "待定");

            var t = PMModuleLogic.GetSuspendProduct(u, b).Data.Tables[0];
            Assert.Equal(new[] { p1 + "", p2 + "" }, J18Rows.Col(t, "suspendprocedureid"));
            Assert.Equal(new[] { id + "", "包装", "待定", u.UserCode, "成检" },
                J18Rows.Vals(t.Rows[1], "groutingdailydetailid", "suspendprocedurename", "remarks", "createusercode", "procedurename"));

            Assert.Empty(PMModuleLogic.GetSuspendProduct(J18Rows.User(), b).Data.Tables[0].Rows);

            PMModuleLogic.DeleteSuspendProduct(v, new[] { p2 }, new[] { id });
            Assert.Equal(new[] { p1 + "" }, J18Rows.Col(PMModuleLogic.GetSuspendProduct(u, b).Data.Tables[0], "suspendprocedureid"));
            var revoked = TestDb.Query("SELECT SuspendProcedureID, RevokeUserID FROM TP_PM_ProductSuspendRecord WHERE RevokeTime IS NOT NULL AND GroutingDailyDetailID = " + id);
            Assert.Single(revoked.Rows);
            Assert.Equal(new[] { p2 + "", v.UserID + "" }, J18Rows.Vals(revoked.Rows[0], "SuspendProcedureID", "RevokeUserID"));

            PMModuleLogic.DeleteSuspendProduct(v, new[] { p1 }, new[] { id });
            var none = PMModuleLogic.GetSuspendProduct(u, b);
            Assert.Equal(0, none.Data.Tables[0].Rows.Count);
            Assert.Equal("此条码没有可撤销的挂起信息", none.Message);
        }
    }
}
