/*
 * Tests inventory check sheets. GBCheckRows seeds accounts, users, request entities and grouting
 * detail rows. GBCheckTests then calls SaveGBChecked, GetAllGBCheckList, GetGBCheckedList,
 * GetGBCheckedInfoForUpdate and DisableGBChecked to cover creating, editing and disabling a sheet,
 * choosing which pieces it takes, and filtering the list. Request parameters are passed as
 * key/value pairs in ClientRequestEntity.Properties, and the checking users as the first table of
 * Data. Each test starts from a fresh account, so assertions such as Single, Empty and exact
 * barcode arrays see only that test's rows.
 */
using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    /// <summary>
    /// 打胶盘点的测试数据（盘点单、盘点计数、盘点核销共用）
    /// </summary>
    internal static class GBCheckRows
    {
        /// <summary>
        /// 新账套（有账务日期）与登录用户
        /// </summary>
        public static SUserInfo User()
        {
            SUserInfo u = TestDb.NewUser();
            // CreateEditDisable expects today's AccountDate for an account that has this row and
            // DBNull for an account that does not.
            TestDb.Exec("INSERT INTO TP_MST_Account (AccountID) VALUES (" + u.AccountID + ")");
            Staff(u);
            return u;
        }

        /// <summary>
        /// 用户主数据
        /// </summary>
        public static void Staff(SUserInfo u)
        {
            // Tests read CreateUserCode and the checkers' usercode back for these users, so every
            // user a test refers to is seeded here.
            TestDb.Exec("INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES (" + u.UserID + ", '" + u.UserCode + "', 'N" + u.UserID + "', " + u.AccountID + ")");
        }

        /// <summary>
        /// 请求实体（键、值交替）
        /// </summary>
        public static ClientRequestEntity Cre(params object[] kv)
        {
            var cre = new ClientRequestEntity();
            // kv must have an even length and is read as key, value pairs; if a key repeats, the
            // later value wins because the Hashtable indexer overwrites it.
            for (int i = 0; i < kv.Length; i += 2)
            {
                cre.Properties[kv[i]] = kv[i + 1];
            }
            return cre;
        }

        /// <summary>
        /// 注浆明细（有条码、未交坯、未损坯），返回条码；cols/vals以逗号开头追加列
        /// </summary>
        public static string Gdd(SUserInfo u, string cols = "", string vals = "")
        {
            int id = TestDb.NextID();
            // cols and vals are spliced in after AccountID, so each must start with a comma, for
            // example cols ", GoodsID" with vals ", 5". The barcode is B plus the new ID, so every
            // row gets its own code.
            TestDb.Exec("INSERT INTO TP_PM_GroutingDailyDetail (GroutingDailyDetailID, BarCode, GoodsCode, GroutingDate, AccountID" + cols
                + ") VALUES (" + id + ", 'B" + id + "', 'G1', TO_DATE('2024-01-10', 'yyyy-mm-dd'), " + u.AccountID + vals + ")");
            return "B" + id;
        }

        /// <summary>
        /// 盘点人员表
        /// </summary>
        public static DataSet Users(params SUserInfo[] users)
        {
            var dt = new DataTable();
            dt.Columns.Add("UserID", typeof(int));
            dt.Columns.Add("UserCode", typeof(string));
            foreach (SUserInfo s in users)
            {
                // A null entry adds a row with DBNull UserID and null UserCode; CreateEditDisable
                // passes one and expects only the real user back as a checker.
                dt.Rows.Add(s == null ? (object)DBNull.Value : s.UserID, s?.UserCode);
            }
            var ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// 创建盘点单，返回盘点ID（盘点单一览的最新一条）
        /// </summary>
        public static int NewCheck(SUserInfo u, params object[] kv)
        {
            // The defaults come first (CheckedID 0 means a new sheet), so a key repeated in kv,
            // such as CheckedName, replaces its default.
            var cre = Cre(new object[] { "CheckedID", 0, "CheckedName", "盘点", "Remarks", "备注" }.Concat(kv).ToArray());
            cre.Data = Users(u);
            PMModuleLogic.SaveGBChecked(u, cre);
            // Takes the first row of GetGBCheckedList as the sheet just created.
            return Convert.ToInt32(PMModuleLogic.GetGBCheckedList(u, null).Data.Tables[0].Rows[0]["inCheckedID"]);
        }

        /// <summary>
        /// 盘点明细的条码（按条码排序）
        /// </summary>
        public static string[] Barcodes(int checkedID, string where = "")
        {
            // where is appended as it is, so it must begin with " AND".
            return TestDb.Query("SELECT BarCode FROM TP_PM_GBCheckedDetail WHERE GBCheckedID = " + checkedID + where + " ORDER BY BarCode")
                .Rows.Cast<DataRow>().Select(r => r["BarCode"].ToString()).ToArray();
        }
    }

    public class GBCheckTests
    {
        [Fact]
        public void CreateEditDisable()
        {
            SUserInfo u = GBCheckRows.User();
            var s2 = TestDb.NewUser();
            // s2 shares u's account so it can be picked as a checker on u's sheet.
            s2.AccountID = u.AccountID;
            GBCheckRows.Staff(s2);
            string b1 = GBCheckRows.Gdd(u);
            var cre = GBCheckRows.Cre("CheckedID", 0, "CheckedName", "N1", "Remarks", "R1");
            cre.Data = GBCheckRows.Users(u, null);
            Assert.NotNull(PMModuleLogic.SaveGBChecked(u, cre));

            DataTable list = PMModuleLogic.GetAllGBCheckList(u, GBCheckRows.Cre()).Data.Tables[0];
            Assert.Single(list.Rows);
            int id = Convert.ToInt32(list.Rows[0]["gbcheckedid"]);
            // Sheet numbers start with GBC; ListFilters relies on this prefix.
            Assert.StartsWith("GBC", list.Rows[0]["gbcheckedno"].ToString());
            Assert.Equal("N1", list.Rows[0]["gbcheckname"]);
            Assert.Equal(u.UserCode, list.Rows[0]["CreateUserCode"]);
            Assert.Equal(DateTime.Today, PMModuleLogic.GetGBCheckedList(u, null).Data.Tables[0].Rows[0]["AccountDate"]);
            // Creating the sheet copies the account's barcoded piece into a detail row that is
            // marked unchecked (GBCheckedFlag 0) and valid.
            Assert.Equal(new[] { b1 }, GBCheckRows.Barcodes(id, " AND GBCheckedFlag = 0 AND ValueFlag = 1"));

            var info = PMModuleLogic.GetGBCheckedInfoForUpdate(u, GBCheckRows.Cre("CheckedID", id)).Data;
            Assert.Equal("R1", info.Tables[0].Rows[0]["remarks"]);
            // The null checker row is not stored; only u comes back.
            Assert.Equal(new object[] { u.UserCode }, info.Tables[1].Rows.Cast<DataRow>().Select(r => r["usercode"]).ToArray());

            // 修改：名称、备注、盘点人员
            cre = GBCheckRows.Cre("CheckedID", id, "CheckedName", "N2", "Remarks", "R2");
            cre.Data = GBCheckRows.Users(s2);
            PMModuleLogic.SaveGBChecked(u, cre);
            info = PMModuleLogic.GetGBCheckedInfoForUpdate(u, GBCheckRows.Cre("CheckedID", id)).Data;
            Assert.Equal("N2", info.Tables[0].Rows[0]["gbcheckname"]);
            Assert.Equal("R2", info.Tables[0].Rows[0]["remarks"]);
            Assert.Equal(new object[] { s2.UserCode }, info.Tables[1].Rows.Cast<DataRow>().Select(r => r["usercode"]).ToArray());
            // Editing replaces the name, remarks and checkers but leaves the detail barcodes
            // unchanged.
            Assert.Equal(new[] { b1 }, GBCheckRows.Barcodes(id));

            // 作废：再次作废、不存在的盘点单为Other
            Assert.Equal(ServiceResultStatus.Succeed, PMModuleLogic.DisableGBChecked(u, GBCheckRows.Cre("CheckedID", id)).Status);
            // A disabled sheet no longer appears in GetAllGBCheckList.
            Assert.Empty(PMModuleLogic.GetAllGBCheckList(u, GBCheckRows.Cre()).Data.Tables[0].Rows);
            Assert.Equal(ServiceResultStatus.Other, PMModuleLogic.DisableGBChecked(u, GBCheckRows.Cre("CheckedID", id)).Status);
            Assert.Equal(ServiceResultStatus.Other, PMModuleLogic.DisableGBChecked(u, GBCheckRows.Cre("CheckedID", TestDb.NextID())).Status);

            // 账务日期未设定的账套：盘点单照常创建，账务日期为空
            SUserInfo n = TestDb.NewUser();
            GBCheckRows.Staff(n);
            string b2 = GBCheckRows.Gdd(n);
            // The account has no TP_MST_Account row, yet the sheet still takes that account's own
            // piece b2 and nothing from other accounts.
            Assert.Equal(new[] { b2 }, GBCheckRows.Barcodes(GBCheckRows.NewCheck(n)));
            Assert.Equal(DBNull.Value, PMModuleLogic.GetGBCheckedList(n, null).Data.Tables[0].Rows[0]["AccountDate"]);
        }

        [Fact]
        public void CreateTakesOnlyMatchingGroutedPieces()
        {
            SUserInfo u = GBCheckRows.User();
            int g1 = TestDb.NextID(), g2 = TestDb.NextID(), g3 = TestDb.NextID(), l1 = TestDb.NextID(), l2 = TestDb.NextID(), l3 = TestDb.NextID();
            // Goods g1 and g2 share type T01 and g3 has type XT0; line l1 is building A, floor
            // '02', l2 is building B, and l3 is building A, floor 3.
            TestDb.Exec(
                "INSERT INTO TP_MST_GoodsType (GoodsTypeID, GoodsTypeCode) VALUES (" + g1 + ", 'T01')",
                "INSERT INTO TP_MST_GoodsType (GoodsTypeID, GoodsTypeCode) VALUES (" + g3 + ", 'XT0')",
                "INSERT INTO TP_MST_Goods (GoodsID, GoodsTypeID) VALUES (" + g1 + ", " + g1 + ")",
                "INSERT INTO TP_MST_Goods (GoodsID, GoodsTypeID) VALUES (" + g2 + ", " + g1 + ")",
                "INSERT INTO TP_MST_Goods (GoodsID, GoodsTypeID) VALUES (" + g3 + ", " + g3 + ")",
                "INSERT INTO TP_PC_GroutingLine (GroutingLineID, BuildingNo, FloorNo) VALUES (" + l1 + ", 'A', '02')",
                "INSERT INTO TP_PC_GroutingLine (GroutingLineID, BuildingNo, FloorNo) VALUES (" + l2 + ", 'B', '2')",
                "INSERT INTO TP_PC_GroutingLine (GroutingLineID, BuildingNo, FloorNo) VALUES (" + l3 + ", 'A', '3')");
            string c = ", GoodsID, GroutingLineID";
            // Only this piece passes every condition given to NewCheck below.
            string ok = GBCheckRows.Gdd(u, c, ", " + g1 + ", " + l1);
            GBCheckRows.Gdd(u, c, ", " + g1 + ", " + l2);
            GBCheckRows.Gdd(u, c, ", " + g1 + ", " + l3);
            GBCheckRows.Gdd(u, c, ", " + g2 + ", " + l1);
            GBCheckRows.Gdd(u, c, ", " + g3 + ", " + l1);
            // Each pass adds an otherwise matching piece, then moves its grouting date before or
            // after the requested range.
            foreach (string d in new[] { "2024-01-01", "2024-01-21" })
            {
                TestDb.Exec("UPDATE TP_PM_GroutingDailyDetail SET GroutingDate = TO_DATE('" + d + "', 'yyyy-mm-dd') WHERE BarCode = '" + GBCheckRows.Gdd(u, c, ", " + g1 + ", " + l1) + "'");
            }
            // Pieces that are delivered, scrapped or invalid are seeded so that each of them must
            // be left out.
            GBCheckRows.Gdd(u, c + ", DeliverFlag", ", " + g1 + ", " + l1 + ", '1'");
            GBCheckRows.Gdd(u, c + ", ScrapFlag", ", " + g1 + ", " + l1 + ", '1'");
            GBCheckRows.Gdd(u, c + ", ValueFlag", ", " + g1 + ", " + l1 + ", '0'");
            // A piece whose barcode is cleared must not be taken.
            TestDb.Exec("UPDATE TP_PM_GroutingDailyDetail SET BarCode = NULL WHERE BarCode = '" + GBCheckRows.Gdd(u, c, ", " + g1 + ", " + l1) + "'");
            // The same piece in another account must not be taken.
            GBCheckRows.Gdd(TestDb.NewUser(), c, ", " + g1 + ", " + l1);

            // BUILDINGNO and FLOORNO take comma lists: l1 (A, '02') is accepted for floor 2, l2
            // fails on building and l3 fails on floor. GoodsCodeList holds goods IDs, so g2 is
            // out. GoodsTypeCode T0 matches T01 but not XT0, which leaves only ok.
            int id = GBCheckRows.NewCheck(u, "BUILDINGNO", "A,C", "FLOORNO", "2,5", "DateBegin", new DateTime(2024, 1, 5),
                "DateEnd", new DateTime(2024, 1, 20), "GoodsCodeList", g1 + "," + g3, "GoodsTypeCode", "T0");
            Assert.Equal(new[] { ok }, GBCheckRows.Barcodes(id));
        }

        [Fact]
        public void ListFilters()
        {
            SUserInfo u = GBCheckRows.User();
            // Two sheets in one account, with distinct names and remarks for the filters below.
            GBCheckRows.NewCheck(u, "CheckedName", "甲一", "Remarks", "xy");
            GBCheckRows.NewCheck(u, "CheckedName", "乙二", "Remarks", "zz");
            Func<object[], int> count = kv => PMModuleLogic.GetAllGBCheckList(u, GBCheckRows.Cre(kv)).Data.Tables[0].Rows.Count;
            // GBC matches both sheet numbers, and a range from today to tomorrow contains both
            // creation times.
            Assert.Equal(2, count(new object[] { "gbcheckedno", "GBC", "datebegin", DateTime.Today, "dateend", DateTime.Today.AddDays(1) }));
            // Name and remarks match on part of the text: 甲 finds 甲一 and y finds xy, one sheet
            // each.
            Assert.Equal(1, count(new object[] { "gbcheckname", "甲" }));
            Assert.Equal(1, count(new object[] { "remarks", "y" }));
            Assert.Equal(0, count(new object[] { "gbcheckedno", "X" }));
            // A begin date of tomorrow or an end date of yesterday excludes both of today's
            // sheets.
            Assert.Equal(0, count(new object[] { "datebegin", DateTime.Today.AddDays(1) }));
            Assert.Equal(0, count(new object[] { "dateend", DateTime.Today.AddDays(-1) }));
        }
    }
}
