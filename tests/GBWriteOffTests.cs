/*
 * Tests the result view and the write-off of a count. GetAllGBCheckDetail returns five tables, in
 * this order: the user table, unchecked rows with their current process state, checked rows,
 * surplus rows and written-off rows. SaveClearGBChecked writes off the unchecked rows of a count,
 * either all of them or a listed subset. It sets flag 3 on the written-off rows and scraps the
 * matching daily detail rows. Col and Gdd turn those tables and rows into values the asserts can
 * compare.
 */
using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Xunit;

namespace PMModuleService.Tests
{
    public class GBWriteOffTests
    {
        /// <summary>
        /// 盘点结果的“条码:列值”（按条码排序）
        /// </summary>
        private static string[] Col(DataTable dt, string col)
        {
            // Sorting by barcode makes the array comparison independent of query order. Each item
            // is "barcode:value", so an empty value leaves a trailing colon, as the none row
            // shows.
            return dt.Rows.Cast<DataRow>().OrderBy(r => r["BarCode"].ToString()).Select(r => r["BarCode"] + ":" + r[col]).ToArray();
        }

        private static DataRow Gdd(string barcode)
        {
            // Reads the daily detail row straight from the database, to check the scrap columns
            // that the write-off fills in.
            return TestDb.Query("SELECT * FROM TP_PM_GroutingDailyDetail WHERE BarCode = '" + barcode + "'").Rows[0];
        }

        [Fact]
        public void ResultListsAndWriteOffAll()
        {
            SUserInfo u = GBCheckRows.User();
            int p = TestDb.NextID(), lv = TestDb.NextID();
            string inp = GBCheckRows.Gdd(u), fin = GBCheckRows.Gdd(u), sp = GBCheckRows.Gdd(u), scr = GBCheckRows.Gdd(u), none = GBCheckRows.Gdd(u);
            string counted = GBCheckRows.Gdd(u), surplus = GBCheckRows.Gdd(u, ", DeliverFlag", ", '1'");
            int id = GBCheckRows.NewCheck(u);
            // Puts each future unchecked barcode in a different state: in production at a named
            // procedure, finished, an audited scrap with a level type, or flagged scrap. The
            // barcode none stays untouched.
            TestDb.Exec(
                "INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureName) VALUES (" + p + ", '施釉')",
                "INSERT INTO TP_PM_InProduction (BarCode, ProcedureID, ProcedureTime) VALUES ('" + inp + "', " + p + ", SYSDATE)",
                "INSERT INTO TP_PM_FinishedProduct (BarCode) VALUES ('" + fin + "')",
                "INSERT INTO TP_SYS_GoodsLevelType (GoodsLevelTypeID, GoodsLevelTypeName) VALUES (" + lv + ", '废品')",
                "INSERT INTO TP_PM_ScrapProduct (BarCode, GoodsLevelTypeID, AuditStatus, AuditDate) VALUES ('" + sp + "', " + lv + ", 1, SYSDATE)",
                "UPDATE TP_PM_GroutingDailyDetail SET ScrapFlag = '1', ScrapTime = SYSDATE WHERE BarCode = '" + scr + "'");
            PMModuleLogic.UpdateGBChecked(u, GBCheckRows.Cre("CheckedID", id, "Barcode", counted));
            PMModuleLogic.UpdateGBChecked(u, GBCheckRows.Cre("CheckedID", id, "Barcode", surplus));

            DataSet ds = PMModuleLogic.GetAllGBCheckDetail(u, GBCheckRows.Cre("CheckedID", id)).Data;
            Assert.Equal(5, ds.Tables.Count);
            Assert.Equal(u.UserCode, ds.Tables["UserTable"].Rows[0]["usercode"]);
            // The process name comes from the procedure, the finished state, the scrap level type
            // or the scrap flag, and is empty for a row in none of these states.
            Assert.Equal(new[] { inp + ":施釉", fin + ":生产完成", sp + ":废品", scr + ":成型损坯", none + ":" }.OrderBy(s => s),
                Col(ds.Tables[1], "procedurename"));
            Assert.NotEqual(DBNull.Value, ds.Tables[1].Select("BarCode = '" + inp + "'")[0]["PROCEDURETIME"]);
            Assert.Equal(new[] { counted + ":" + u.UserCode }, Col(ds.Tables[2], "CheckedUserCode"));
            Assert.Equal(new[] { surplus + ":" + u.UserCode }, Col(ds.Tables[3], "CheckedUserCode"));
            Assert.Empty(ds.Tables[4].Rows);
            // A user from another account sees no unchecked rows for this count.
            Assert.Empty(PMModuleLogic.GetAllGBCheckDetail(TestDb.NewUser(), GBCheckRows.Cre("CheckedID", id)).Data.Tables[1].Rows);

            // 全部盘亏报损：未盘点的注浆明细报损，盘点标识为3
            PMModuleLogic.SaveClearGBChecked(u, GBCheckRows.Cre("CheckedID", id));
            // After the write-off, all five unchecked rows have moved into the written-off table.
            ds = PMModuleLogic.GetAllGBCheckDetail(u, GBCheckRows.Cre("CheckedID", id)).Data;
            Assert.Empty(ds.Tables[1].Rows);
            Assert.Equal(5, ds.Tables[4].Rows.Count);
            // The never-found row is scrapped with reason id -2, scrap type "2" and the calling
            // user as scrap user. The counted row keeps ScrapFlag "0".
            DataRow g = Gdd(none);
            Assert.Equal("1", g["ScrapFlag"]);
            Assert.Equal("盘亏报损", g["ScrapReason"]);
            Assert.Equal(-2, g["ScrapReasonID"]);
            Assert.Equal("2", g["ScrapType"]);
            Assert.Equal(u.UserID, g["ScrapUser"]);
            Assert.Equal("0", Gdd(counted)["ScrapFlag"]);
            Assert.Equal(2, ds.Tables[2].Rows.Count + ds.Tables[3].Rows.Count);
        }

        [Fact]
        public void WriteOffSelected()
        {
            SUserInfo u = GBCheckRows.User();
            string b1 = GBCheckRows.Gdd(u), b2 = GBCheckRows.Gdd(u), b3 = GBCheckRows.Gdd(u);
            int id = GBCheckRows.NewCheck(u);
            // Created after NewCheck, so this row is not part of count id even though it is passed
            // in Barcodes below.
            string outside = GBCheckRows.Gdd(u);
            PMModuleLogic.UpdateGBChecked(u, GBCheckRows.Cre("CheckedID", id, "Barcode", b2));
            // b2 is already checked and outside has no row in this count, so only b1 and b3 are
            // written off and scrapped.
            PMModuleLogic.SaveClearGBChecked(u, GBCheckRows.Cre("CheckedID", id, "Barcodes", b1 + "," + b2 + "," + b3 + "," + outside));
            Assert.Equal(new[] { b1, b3 }, GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 3 AND CheckedUserID = " + u.UserID));
            Assert.Equal(new[] { b2 }, GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 1"));
            Assert.Equal("1", Gdd(b1)["ScrapFlag"]);
            Assert.Equal("0", Gdd(b2)["ScrapFlag"]);
            Assert.Equal("0", Gdd(outside)["ScrapFlag"]);
        }
    }
}
