/*
 * Tests the grouting barcode-detail query GetFPM0202SData. The first test checks the columns added
 * for each barcode: the current procedure, the production user codes, the replacement history,
 * mould status and type names, the creator code and the creation time. It also checks each search
 * condition and that another account sees none of these rows. The second test checks that the
 * aggregated lists are not multiplied when a barcode has several production and replacement rows.
 * All seeded IDs come from TestDb.NextID, and codes are built from the report ID, so runs do not
 * collide.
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
    public class FPM0202Tests
    {
        /// <summary>
        /// 注浆条码明细：在产工序、生产工号、替换记录
        /// </summary>
        [Fact]
        public void BarcodeDetails()
        {
            var u = TestDb.NewUser();
            int d = GroutingDailyRows.Daily(u);
            string b1 = "B" + d, b2 = "C" + d;
            GroutingDailyRows.Detail(u, d, b1, "1", "1");
            GroutingDailyRows.Detail(u, d, b2, "1", "1");
            GroutingDailyRows.Detail(u, d, null, "1", "1");
            int p = TestDb.NextID(), pa = TestDb.NextID(), pb = TestDb.NextID(), px = TestDb.NextID();
            // Seeds the following: setting S_PM_024; a procedure; an in-production row for b1; two
            // valid production records for b1 and one with ValueFlag '0'; and a replacement record
            // whose new and final barcode is b2.
            TestDb.Exec("INSERT INTO TP_MST_SystemSetting (SettingCode, SettingValue, AccountID) VALUES ('S_PM_024', '1', " + u.AccountID + ")",
                "INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureCode, ProcedureName, AccountID) VALUES (" + p + ", 'P" + p + "', 'PN" + p + "', " + u.AccountID + ")",
                "INSERT INTO TP_PM_InProduction (BarCode, ProcedureID, ProcedureTime) VALUES ('" + b1 + "', " + p + ", SYSDATE)",
                "INSERT INTO TP_PM_ProductionData (ProductionDataID, BarCode, ProcedureID, UserCode, AccountID) VALUES (" + pa + ", '" + b1 + "', " + p + ", 'WA" + d + "', " + u.AccountID + ")",
                "INSERT INTO TP_PM_ProductionData (ProductionDataID, BarCode, ProcedureID, UserCode, AccountID) VALUES (" + pb + ", '" + b1 + "', " + p + ", 'WB" + d + "', " + u.AccountID + ")",
                "INSERT INTO TP_PM_ProductionData (ProductionDataID, BarCode, ProcedureID, UserCode, AccountID, ValueFlag) VALUES (" + px + ", '" + b1 + "', " + p + ", 'WX" + d + "', " + u.AccountID + ", '0')",
                "INSERT INTO TP_PM_BarCodeRecord (BarCode, NewBarCode, FinalBarCode, AccountID) VALUES ('O" + d + "', '" + b2 + "', '" + b2 + "', " + u.AccountID + ")");

            var r = PMModuleLogic.GetFPM0202SData(u, new FPM0202_SE { GroutingLineCode = "L" + d });
            DataTable t = r.Data.Tables[0];
            // Three detail rows were added but only two come back; the row without a barcode is
            // not listed.
            Assert.Equal(2, t.Rows.Count);
            DataRow r1 = t.Select("BarCode = '" + b1 + "'")[0];
            Assert.Equal("PN" + p, r1["ProcedureName"]);
            // Only the two valid production records appear, joined by a comma with WA before WB;
            // WX is left out because its ValueFlag is '0'.
            Assert.Equal("WA" + d + ",WB" + d, r1["WorkUserCodes"]);
            Assert.Equal("S" + d, r1["GMouldStatusName"]);
            Assert.Equal("T" + d, r1["GMouldTypeName"]);
            Assert.Equal(u.UserCode, r1["UserCode"]);
            Assert.NotEqual(DBNull.Value, r1["DMCreateTime"]);
            DataRow r2 = t.Select("BarCode = '" + b2 + "'")[0];
            // b2 replaced O+d, so BarCodeRecord shows the earlier code; b2 has no in-production
            // row, so ProcedureName is DBNull.
            Assert.Equal("O" + d, r2["BarCodeRecord"]);
            Assert.Equal(DBNull.Value, r2["ProcedureName"]);

            // 条件：条码、生产工号、交坯日期（结束日含当天）、PDA注浆日期
            Assert.Equal(1, Count(u, new FPM0202_SE { BarCode = b2 }));
            Assert.Equal(1, Count(u, new FPM0202_SE { WorkUserCode = "WB" + d }));
            Assert.Equal(2, Count(u, new FPM0202_SE { DeliverMudDateEnd = DateTime.Today }));
            // The PDA begin date is passed as text in yyyy-MM-dd HH:mm:ss form; today at 00:00:00
            // still matches both barcoded rows.
            Assert.Equal(2, Count(u, new FPM0202_SE { GroutingDateBeginPDA = DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss") }));
            // A begin date of tomorrow excludes both of today's rows, so Count returns 0.
            Assert.Equal(0, Count(u, new FPM0202_SE { DeliverMudDateBegin = DateTime.Today.AddDays(1) }));
            // Searching by the invalid record's user code finds nothing, so invalid production
            // records are ignored by the filter as well as by WorkUserCodes.
            Assert.Equal(0, Count(u, new FPM0202_SE { WorkUserCode = "WX" + d }));

            // 其他账套看不到
            var r3 = PMModuleLogic.GetFPM0202SData(TestDb.NewUser(), new FPM0202_SE { BarCode = b1 });
            // A user from a new account searching for b1 gets DBDataException rather than b1's
            // row.
            Assert.Equal(ServiceResultStatus.DBDataException, r3.Status);
        }

        /// <summary>
        /// 两条生产记录、两次替换：各列表每条记录只列一次（同一工号两条生产记录仍列两次）
        /// </summary>
        [Fact]
        public void ListsDoNotRepeatAcrossJoins()
        {
            var u = TestDb.NewUser();
            int d = GroutingDailyRows.Daily(u);
            string b = "B" + d;
            GroutingDailyRows.Detail(u, d, b, "1", "1");
            // Seeds two production rows with the same user code and a replacement chain O+d to P+d
            // to b, in which both records carry b as FinalBarCode.
            TestDb.Exec("INSERT INTO TP_PM_ProductionData (ProductionDataID, BarCode, UserCode, AccountID) VALUES (" + TestDb.NextID() + ", '" + b + "', 'WA', " + u.AccountID + ")",
                "INSERT INTO TP_PM_ProductionData (ProductionDataID, BarCode, UserCode, AccountID) VALUES (" + TestDb.NextID() + ", '" + b + "', 'WA', " + u.AccountID + ")",
                "INSERT INTO TP_PM_BarCodeRecord (BarCode, NewBarCode, FinalBarCode, AccountID, CreateTime) VALUES ('O" + d + "', 'P" + d + "', '" + b + "', " + u.AccountID + ", TO_DATE('2024-05-06','YYYY-MM-DD'))",
                "INSERT INTO TP_PM_BarCodeRecord (BarCode, NewBarCode, FinalBarCode, AccountID, CreateTime) VALUES ('P" + d + "', '" + b + "', '" + b + "', " + u.AccountID + ", TO_DATE('2024-05-07','YYYY-MM-DD'))");

            DataRow row = PMModuleLogic.GetFPM0202SData(u, new FPM0202_SE { GroutingLineCode = "L" + d }).Data.Tables[0].Select("BarCode = '" + b + "'")[0];
            // Repeated values are kept (WA,WA), but neither list is multiplied by the other join;
            // otherwise 2 production rows times 2 replacement records would give four entries in
            // each list.
            Assert.Equal("WA,WA", row["WorkUserCodes"]);
            // The older replacement comes first: O+d, then P+d, which matches both insertion order
            // and CreateTime order.
            Assert.Equal("O" + d + ",P" + d, row["BarCodeRecord"]);
        }

        private static int Count(SUserInfo u, FPM0202_SE se)
        {
            var r = PMModuleLogic.GetFPM0202SData(u, se);
            // A search with no match may return null Data; this is counted as zero rows instead of
            // being dereferenced.
            return r.Data == null ? 0 : r.Data.Tables[0].Rows.Count;
        }
    }
}
