/*
 * Tests GetProductionData8, which lists production records for one procedure within a date range.
 * Data builds one production record insert with a fixed registration time, and Query wraps the
 * call with a one-day window. The test seeds three procedures, goods with type and logo, and an
 * in-production row. It then checks the joined columns, the previous procedure, visibility of
 * another user's records, the barcode filter and the empty result.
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
    public class ProductionData8Tests
    {
        /// <summary>
        /// 生产数据一件（2024-05-06 10:00 登记）
        /// </summary>
        private static string Data(SUserInfo user, int createUserID, string barCode, int procedureID, int goodsID)
        {
            // ProcedureModel is '1' and LogoID equals goodsID; the test passes the same g as
            // goods, goods type and logo ID so the joins line up.
            return "INSERT INTO TP_PM_ProductionData (ProductionDataID, BarCode, ProcedureID, ProcedureModel, GoodsID, GoodsCode, GoodsName,"
                + " UserCode, LogoID, AccountID, CreateUserID, CreateTime) VALUES (" + TestDb.NextID() + ", '" + barCode + "', " + procedureID
                + ", '1', " + goodsID + ", 'G1', '坐便器', 'W1', " + goodsID + ", " + user.AccountID + ", " + createUserID
                + ", TO_DATE('2024-05-06 10:00:00', 'YYYY-MM-DD HH24:MI:SS'))";
        }

        /// <summary>
        /// 按工序查询
        /// </summary>
        private static ServiceResultEntity Query(SUserInfo user, int procedureID, string barCode = null, int day = 6)
        {
            // A null BarCode means no barcode filter. EndDate is the day after BeginDate, so the
            // fixed record time falls inside only when day is the record's day, which is the
            // default 6.
            ClientRequestEntity cre = new ClientRequestEntity();
            cre.Properties["ProcedureID"] = procedureID;
            cre.Properties["BarCode"] = barCode;
            cre.Properties["BeginDate"] = new DateTime(2024, 5, day);
            cre.Properties["EndDate"] = new DateTime(2024, 5, day + 1);
            return PMModuleLogic.GetProductionData8(user, cre);
        }

        [Fact]
        public void CurrentAndPreviousProcedure()
        {
            SUserInfo user = TestDb.NewUser();
            // other is only a creator ID with no user row. x is registered by the caller at A and
            // then at B; y is registered by other at B.
            int other = TestDb.NextID(), pA = TestDb.NextID(), pB = TestDb.NextID(), pC = TestDb.NextID(), g = TestDb.NextID();
            string x = "X" + g, y = "Y" + g;
            TestDb.Exec("INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureName, AccountID) VALUES (" + pA + ", '成型', " + user.AccountID + ")",
                "INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureName, AccountID) VALUES (" + pB + ", '修坯', " + user.AccountID + ")",
                "INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureName, AccountID) VALUES (" + pC + ", '施釉', " + user.AccountID + ")",
                "INSERT INTO TP_MST_Goods (GoodsID, GoodsCode, GoodsName, GoodsTypeID) VALUES (" + g + ", 'G1', '坐便器', " + g + ")",
                "INSERT INTO TP_MST_GoodsType (GoodsTypeID, GoodsTypeCode, GoodsTypeName) VALUES (" + g + ", 'T1', '连体')",
                "INSERT INTO TP_MST_Logo (LogoID, LogoCode, LogoName) VALUES (" + g + ", 'L1', '蓝')",
                Data(user, user.UserID, x, pA, g), Data(user, user.UserID, x, pB, g), Data(user, other, y, pB, g),
                "INSERT INTO TP_PM_InProduction (BarCode, ProcedureID) VALUES ('" + x + "', " + pC + ")");

            // 自己登记的数据：当前工序与上一工序
            ServiceResultEntity sre = Query(user, pB);
            // Only x appears at B, because y was created by someone else and the caller has no
            // purview yet. The row carries the current procedure from TP_PM_InProduction, the
            // previous procedure A from x's earlier record, ProcedureModel '1' shown as its text
            // name, and the logo formatted as name[code].
            DataTable dt = sre.Data.Tables[0];
            Assert.Equal(1, dt.Rows.Count);
            Assert.Equal(x, dt.Rows[0]["BarCode"]);
            Assert.Equal("施釉", dt.Rows[0]["inprocedurename"]);
            Assert.Equal("成型", dt.Rows[0]["procedurename"]);
            Assert.Equal("计数模型", dt.Rows[0]["ProcedureModel"]);
            Assert.Equal("连体", dt.Rows[0]["GoodsTypeName"]);
            Assert.Equal("蓝[L1]", dt.Rows[0]["LogoCodeName"]);
            // x's record at A has no earlier record, so the previous procedure name is DBNull.
            Assert.True(Query(user, pA).Data.Tables[0].Rows[0]["procedurename"] is DBNull);

            // 有查看他人数据的权限时，他人登记的数据也显示；条码条件
            TestDb.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewType, PurviewID) VALUES (" + user.UserID + ", 4, " + other + ")");
            // After the purview row naming other, y's record is listed as well.
            Assert.Equal(2, Query(user, pB).Data.Tables[0].Rows.Count);
            // The barcode condition returns y's record.
            Assert.Equal(y, Query(user, pB, y).Data.Tables[0].Rows[0]["BarCode"]);

            // 日期范围外：没有数据
            sre = Query(user, pB, null, 7);
            // Day 7 moves the window past the fixed record time, giving NoData with an empty table
            // rather than null Data.
            Assert.Equal(ServiceResultStatus.NoData, sre.Status);
            Assert.Equal(0, sre.Data.Tables[0].Rows.Count);
        }
    }
}
