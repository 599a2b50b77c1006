/*
 * Checks the semi-rework list for one account: after one barcode's registration is edited, the
 * superseded ID disappears, valid registrations come back newest first, and a registration made
 * under another account is not listed. The list's defect table holds only the newest row's
 * defects, and GetSemiReworkDefect returns nothing for an invalidated ID or for a caller from
 * another account.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    public class SemiReworkListTests
    {
        /// <summary>
        /// 一览：本账套有效的返修新的在前，附最新一条的缺陷；无返修时数据不存在
        /// </summary>
        [Fact]
        public void ListsValidReworksNewestFirst()
        {
            var user = TestDb.NewUser();
            // With no registrations in the fresh account the status is NoData rather than an empty
            // table.
            Assert.Equal(ServiceResultStatus.NoData, PMModuleLogic.GetSemiRework(new ClientRequestEntity(), user).Status);

            string bc1 = SemiReworkRows.Product(user, out _, out int rp1);
            string bc2 = SemiReworkRows.Product(user, out _, out int rp2);
            int old1 = SemiReworkRows.Add(bc1, rp1, user, "D1");
            int id2 = SemiReworkRows.Add(bc2, rp2, user, "D2");
            SemiReworkEntity e = SemiReworkRows.Entity(bc1, rp1, "D3");
            e.SemiReworkID = old1;
            PMModuleLogic.EditSemiRework(e, user);
            int new1 = Convert.ToInt32(PMModuleLogic.CheckSemiReworkBarcode(bc1).Result);
            var other = TestDb.NewUser();
            // other has its own account, so this registration must not appear in user's list.
            SemiReworkRows.Add(SemiReworkRows.Product(other, out _, out int rp3), rp3, other);

            DataSet ds = PMModuleLogic.GetSemiRework(new ClientRequestEntity(), user).Data;
            DataTable list = ds.Tables["SemiRework"];
            Assert.Equal(new object[] { new1, id2 }, new[] { list.Rows[0]["SemiReworkID"], list.Rows[1]["SemiReworkID"] });
            Assert.Equal(2, list.Rows.Count);
            Assert.Equal(new object[] { bc1, "成型", "修坯" }, new[] { list.Rows[0]["BarCode"], list.Rows[0]["ProcedureName"], list.Rows[0]["ReworkProcedurename"] });
            DataRow def = SemiReworkRows.One(ds.Tables["SemiReworkDefect"]);
            Assert.Equal(new object[] { new1, "D3", "成型" }, new[] { def["SemiReworkID"], def["DefectCode"], def["DefectProcedureName"] });

            DataRow def2 = SemiReworkRows.One(PMModuleLogic.GetSemiReworkDefect(id2, user).Data.Tables[0]);
            Assert.Equal("D2", def2["DefectCode"]);
            // old1 was replaced by new1 through the edit, so its defects no longer come back.
            Assert.Equal(0, PMModuleLogic.GetSemiReworkDefect(old1, user).Data.Tables[0].Rows.Count);
            Assert.Equal(0, PMModuleLogic.GetSemiReworkDefect(id2, other).Data.Tables[0].Rows.Count);
        }
    }
}
