/*
 * Checks PMModuleLogic.CheckBarcodes on in-production check details. With a Barcodes list it marks
 * only those barcodes of the given check. Without a list it marks the remaining rows of that
 * check, leaving other checks alone. Rows flattens each detail to barcode:flag:user so whole sets
 * compare in one assertion.
 */
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Xunit;

namespace PMModuleService.Tests
{
    public class InCheckedTests
    {
        /// <summary>
        /// 在产盘点明细的“条码:标识:盘点人”（按条码排序）
        /// </summary>
        private static string[] Rows(int checkedID)
        {
            // A row inserted without flag or user reads back as flag 0 and an empty user, for
            // example A2:0:.
            return TestDb.Query("SELECT BarCode, InCheckedFlag, CheckedUserID FROM TP_PM_InCheckedDetail WHERE InCheckedID = " + checkedID + " ORDER BY BarCode")
                .Rows.Cast<DataRow>().Select(r => r["BarCode"] + ":" + r["InCheckedFlag"] + ":" + r["CheckedUserID"]).ToArray();
        }

        [Fact]
        public void MarkSelectedThenAll()
        {
            SUserInfo u = TestDb.NewUser();
            int id = TestDb.NextID(), other = TestDb.NextID();
            // A4 already carries flag 2 by user 7, and another check also has an A1; both are
            // there to show they are left untouched.
            TestDb.Exec(
                "INSERT INTO TP_PM_InCheckedDetail (InCheckedID, BarCode) VALUES (" + id + ", 'A1')",
                "INSERT INTO TP_PM_InCheckedDetail (InCheckedID, BarCode) VALUES (" + id + ", 'A2')",
                "INSERT INTO TP_PM_InCheckedDetail (InCheckedID, BarCode) VALUES (" + id + ", 'A3')",
                "INSERT INTO TP_PM_InCheckedDetail (InCheckedID, BarCode, InCheckedFlag, CheckedUserID) VALUES (" + id + ", 'A4', 2, 7)",
                "INSERT INTO TP_PM_InCheckedDetail (InCheckedID, BarCode) VALUES (" + other + ", 'A1')");

            // Marks A1 and A3 of this check with flag 1 and the caller's UserID; m is that
            // expected suffix.
            PMModuleLogic.CheckBarcodes(u, GBCheckRows.Cre("CheckedID", id, "Barcodes", "A1,A3"));
            string m = ":1:" + u.UserID;
            Assert.Equal(new[] { "A1" + m, "A2:0:", "A3" + m, "A4:2:7" }, Rows(id));

            // Without Barcodes, A2 is now marked too, while A4 keeps its earlier flag and user.
            PMModuleLogic.CheckBarcodes(u, GBCheckRows.Cre("CheckedID", id));
            Assert.Equal(new[] { "A1" + m, "A2" + m, "A3" + m, "A4:2:7" }, Rows(id));
            // The same barcode under another check ID stays unmarked.
            Assert.Equal(new[] { "A1:0:" }, Rows(other));
        }
    }
}
