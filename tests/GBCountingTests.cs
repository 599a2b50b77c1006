/*
 * Exercises the grouting-body count service against a test database. GBCheckRows helpers seed
 * daily detail rows and open a count with NewCheck. UpdateGBChecked then scans one barcode per
 * call, and GBCheckBarcodes marks many at once. Each test reads back per-barcode flags and the
 * GetUpdateGBCheckedInfo summary. Every test makes its own user and account, so counts from other
 * tests do not leak in. Delivered or scrapped rows are not part of a count, so scanning one
 * records a surplus (flag 2) rather than a check (flag 1).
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
    public class GBCountingTests
    {
        /// <summary>
        /// Scans a single barcode into count id as user u, packing CheckedID and Barcode into the
        /// request that GBCheckRows.Cre builds.
        /// </summary>
        private static ServiceResultEntity Scan(SUserInfo u, int id, string barcode)
        {
            return PMModuleLogic.UpdateGBChecked(u, GBCheckRows.Cre("CheckedID", id, "Barcode", barcode));
        }

        [Fact]
        public void ScanInsideAndOutsideThenProgress()
        {
            SUserInfo u = GBCheckRows.User();
            var u2 = new SUserInfo { UserID = TestDb.NextID(), UserCode = "U2", AccountID = u.AccountID };
            string b1 = GBCheckRows.Gdd(u), b2 = GBCheckRows.Gdd(u), b3 = GBCheckRows.Gdd(u);
            // Moves b3 to goods G3, so the per-goods table read at the end holds two distinct
            // goods codes.
            TestDb.Exec("UPDATE TP_PM_GroutingDailyDetail SET GoodsCode = 'G3' WHERE BarCode = '" + b3 + "'");
            // A fourth detail row that belongs to the count but is never scanned.
            GBCheckRows.Gdd(u);
            // Delivered rows fall outside the count, so this barcode is recorded as a surplus when
            // scanned.
            string outside = GBCheckRows.Gdd(u, ", DeliverFlag", ", '1'");
            int id = GBCheckRows.NewCheck(u);
            // The header row must carry the GBC number prefix and the remark that NewCheck stored.
            DataRow head = PMModuleLogic.GetGBCheckedList(u, null).Data.Tables[0].Rows[0];
            Assert.StartsWith("GBC", head["inCheckedNo"].ToString());
            Assert.Equal("备注", head["Remarks"]);

            ServiceResultEntity r = Scan(u, id, b1);
            Assert.Equal(ServiceResultStatus.Succeed, r.Status);
            Assert.Null(r.Message);
            // A normal scan sets flag 1 and records the scanning user and a check date.
            Assert.Equal(new[] { b1 }, GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 1 AND CheckedUserID = " + u.UserID + " AND CheckedDate IS NOT NULL"));
            Assert.Null(Scan(u, id, outside).Message);
            Assert.Equal(new[] { outside }, GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 2 AND CheckedUserID = " + u.UserID));
            Scan(u, id, b3);
            // The scan is made by a second user of the same account, so the summary can tell the
            // caller's scans from everyone's.
            Scan(u2, id, b2);

            DataSet info = PMModuleLogic.GetUpdateGBCheckedInfo(id, u);
            DataRow t1 = info.Tables["Table1"].Rows[0];
            // The figures fit the caller's scans over all scans: u scanned b1 and b3 (2), and u2's
            // scan of b2 makes 3.
            Assert.Equal("2/3", t1["CheckedCount"]);
            Assert.Equal("1/1", t1["OverageCount"]);
            Assert.Equal("3/4/5", t1["TCount"]);
            DataTable t2 = info.Tables["Table2"];
            // Sorting the view fixes the row order, so the index-based asserts below do not depend
            // on the order the query returns.
            t2.DefaultView.Sort = "goodscode";
            Assert.Equal(2, t2.Rows.Count);
            Assert.Equal("G1", t2.DefaultView[0]["goodscode"]);
            Assert.Equal(1m, Convert.ToDecimal(t2.DefaultView[0]["goodscount"]));
            Assert.Equal("G3", t2.DefaultView[1]["goodscode"]);
        }

        [Fact]
        public void ScanRefusals()
        {
            SUserInfo u = GBCheckRows.User();
            string b1 = GBCheckRows.Gdd(u);
            string outside = GBCheckRows.Gdd(u, ", ScrapFlag", ", '1'");
            int id = GBCheckRows.NewCheck(u);
            Scan(u, id, b1);
            Scan(u, id, outside);
            Action<ServiceResultEntity, string> refused = (r, msg) =>
            {
                Assert.Equal(ServiceResultStatus.Other, r.Status);
                Assert.Equal(-1, r.OtherStatus);
                Assert.Equal(msg, r.Message);
            };
            // Each refusal gives Status Other, OtherStatus -1 and a message. The four cases are an
            // unknown count id, an unknown barcode, a repeated check and a repeated surplus.
            refused(Scan(u, TestDb.NextID(), b1), "盘点单不存在");
            refused(Scan(u, id, "NOSUCH"), "条码【NOSUCH】为无效条码");
            refused(Scan(u, id, b1), "条码【" + b1 + "】已被盘点");
            refused(Scan(u, id, outside), "条码【" + outside + "】已被盘盈");
            // Refused scans add no rows, so only b1 and outside are recorded.
            Assert.Equal(2, GBCheckRows.Barcodes(id).Length);
        }

        [Fact]
        public void BulkMarkSelectedThenAll()
        {
            SUserInfo u = GBCheckRows.User();
            var u2 = new SUserInfo { UserID = TestDb.NextID(), AccountID = u.AccountID };
            string b1 = GBCheckRows.Gdd(u), b2 = GBCheckRows.Gdd(u), b3 = GBCheckRows.Gdd(u), b4 = GBCheckRows.Gdd(u);
            int other = GBCheckRows.NewCheck(u);
            int id = GBCheckRows.NewCheck(u);
            // b4 is checked by u2 before the bulk calls, to show that bulk marking leaves other
            // users' checks alone.
            Scan(u2, id, b4);

            // With a comma-separated Barcodes list, only those barcodes are marked for user u, and
            // b3 stays at flag 0.
            PMModuleLogic.GBCheckBarcodes(u, GBCheckRows.Cre("CheckedID", id, "Barcodes", b1 + "," + b2));
            Assert.Equal(new[] { b3 }, GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 0"));
            Assert.Equal(new[] { b1, b2 }, GBCheckRows.Barcodes(id, " AND CheckedUserID = " + u.UserID));

            // Without Barcodes, every still-unchecked row of this count is marked.
            PMModuleLogic.GBCheckBarcodes(u, GBCheckRows.Cre("CheckedID", id));
            Assert.Empty(GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 0"));
            // u now holds b1, b2 and b3 out of the four checked rows, hence 3/4.
            Assert.Equal("3/4", PMModuleLogic.GetUpdateGBCheckedInfo(id, u).Tables["Table1"].Rows[0]["CheckedCount"]);
            Assert.Equal(new[] { b4 }, GBCheckRows.Barcodes(id, " AND CheckedUserID = " + u2.UserID));
            // The earlier count covers the same four rows but stays untouched, so marking is
            // scoped by CheckedID.
            Assert.Equal(4, GBCheckRows.Barcodes(other, " AND GBCheckedFlag = 0").Length);
        }
    }
}
