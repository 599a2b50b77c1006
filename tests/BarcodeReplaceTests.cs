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
    public class BarcodeReplaceTests
    {
        /// <summary>
        /// 可替换的在产产品（已交坯，在工序P+日报ID），用户有全部成型线权限；返回日报ID，条码B+日报ID
        /// </summary>
        private static int Piece(SUserInfo u)
        {
            // The procedure ID reuses the daily ID so each test gets a unique procedure.
            // PurviewType 6 with PurviewID -1 gives rights on all grouting lines. The TP_MST_User
            // row is what makes CreateUser show as "UN" + user ID.
            int d = GroutingDailyRows.Daily(u);
            GroutingDailyRows.Detail(u, d, "B" + d, "1", "1");
            TestDb.Exec("INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureCode, ProcedureName, AccountID) VALUES (" + d + ", 'P" + d + "', 'PN" + d + "', " + u.AccountID + ")",
                "INSERT INTO TP_PM_InProduction (BarCode, ProcedureID, ProcedureTime) VALUES ('B" + d + "', " + d + ", SYSDATE)",
                "INSERT INTO TP_MST_UserPurview (UserID, PurviewType, PurviewID) VALUES (" + u.UserID + ", 6, -1)",
                "INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES (" + u.UserID + ", '" + u.UserCode + "', 'UN" + u.UserID + "', " + u.AccountID + ")");
            return d;
        }

        private static ServiceResultEntity Replace(SUserInfo u, string barcode, string newBarcode, string goodsCode = null)
        {
            // The remarks are "R" + new barcode, so the history query can pick out one replacement
            // by Remarks.
            return PMModuleLogic.SetFPM0201Data(u, barcode, newBarcode, "R" + newBarcode, u.UserCode, goodsCode);
        }

        [Fact]
        public void ReplaceAndHistory()
        {
            var u = TestDb.NewUser();
            int d = Piece(u);
            string b = "B" + d, n = "N" + d;

            var r = Replace(u, b, n, "G" + d);
            Assert.Equal(ServiceResultStatus.Succeed, r.Status);
            Assert.Equal(0, r.OtherStatus);

            r = PMModuleLogic.GetFPM0203SData(u, new FPM0203_SE { DateBegin = DateTime.Today, GroutingLineCode = "L" + d, Remarks = "R" + n });
            DataRow row = Assert.Single(r.Data.Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(b, row["BarCode"]);
            Assert.Equal(n, row["NewBarCode"]);
            Assert.Equal("UN" + u.UserID, row["CreateUser"]);
            Assert.Equal("PN" + d, row["ProcedureName"]);
            Assert.Equal("G" + d, row["GoodsCode"]);
            Assert.Equal("S" + d, row["GMouldStatusName"]);
            // A query with no matching records returns DBDataException, not NoData. The date-end
            // and permission checks below rely on this.
            Assert.Equal(ServiceResultStatus.DBDataException, PMModuleLogic.GetFPM0203SData(u, new FPM0203_SE { DateBegin = DateTime.Today.AddDays(1) }).Status);

            // 原条码再次替换：已被替换为新条码
            r = Replace(u, b, "X" + d);
            // A barcode that was already replaced is refused with OtherStatus 3, and the message
            // names its replacement.
            Assert.Equal(ServiceResultStatus.Invalid, r.Status);
            Assert.Equal(3, r.OtherStatus);
            Assert.Equal("原产品条码已被替换为（" + n + ")", r.Message);

            // 新条码再替换：原条码的记录仍可按原条码查到
            Assert.Equal(ServiceResultStatus.Succeed, Replace(u, n, "M" + d).Status);
            // After the chain B → N → M, a query by the original barcode still returns only the B
            // → N record. A query by line returns both records.
            r = PMModuleLogic.GetFPM0203SData(u, b);
            Assert.Equal(n, Assert.Single(r.Data.Tables[0].Rows.Cast<DataRow>())["NewBarCode"]);
            Assert.Equal(2, PMModuleLogic.GetFPM0203SData(u, new FPM0203_SE { GroutingLineCode = "L" + d }).Data.Tables[0].Rows.Count);

            // 其他用户：没有数据权限看不到，有替换人的权限（类型4）可以看到
            var v = new SUserInfo { UserID = TestDb.NextID(), UserCode = "V", AccountID = u.AccountID };
            Assert.Equal(ServiceResultStatus.DBDataException, PMModuleLogic.GetFPM0203SData(v, b).Status);
            // PurviewType 4 with the replacing user's ID as PurviewID lets another user see that
            // user's replacements.
            TestDb.Exec("INSERT INTO TP_MST_UserPurview (UserID, PurviewType, PurviewID) VALUES (" + v.UserID + ", 4, " + u.UserID + ")");
            Assert.Single(PMModuleLogic.GetFPM0203SData(v, b).Data.Tables[0].Rows.Cast<DataRow>());
        }

        /// <summary>
        /// 结束日期：次日零点的替换记录不在内
        /// </summary>
        [Fact]
        public void DateEndExcludesNextMidnight()
        {
            var u = TestDb.NewUser();
            int d = Piece(u);
            Assert.Equal(ServiceResultStatus.Succeed, Replace(u, "B" + d, "N" + d).Status);
            // This moves the record to midnight of the next day. DateEnd = today must cover the
            // whole of today but not that instant.
            TestDb.Exec("UPDATE TP_PM_BarCodeRecord SET CreateTime = TO_DATE('" + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "','YYYY-MM-DD') WHERE NewBarCode = 'N" + d + "'");

            var r = PMModuleLogic.GetFPM0203SData(u, new FPM0203_SE { GroutingLineCode = "L" + d, DateEnd = DateTime.Today });
            Assert.Equal(ServiceResultStatus.DBDataException, r.Status);
        }

        [Fact]
        public void Refusals()
        {
            var u = TestDb.NewUser();
            int d = Piece(u);
            string b = "B" + d;
            // "U" + d is bound to another detail row, so using it as the new barcode is refused
            // with OtherStatus 5.
            GroutingDailyRows.Detail(u, d, "U" + d, "1", "1");

            // 条码为空或相同
            Assert.Equal(ServiceResultStatus.InvalidParam, Replace(u, " ", "N" + d).Status);
            Assert.Equal(ServiceResultStatus.InvalidParam, Replace(u, b, "").Status);
            Assert.Equal(ServiceResultStatus.InvalidParam, Replace(u, b, b).Status);

            // 存储过程的拒绝：OtherStatus与消息
            var r = Replace(u, "Z" + d, "N" + d);
            Assert.Equal(ServiceResultStatus.Invalid, r.Status);
            Assert.Equal((1, "原产品条码不存在"), (r.OtherStatus, r.Message));
            r = Replace(u, b, "U" + d);
            Assert.Equal((5, "新产品条码已被使用"), (r.OtherStatus, r.Message));
            r = Replace(u, b, "N" + d, "G0");
            Assert.Equal((11, "产品编码与条码不一致"), (r.OtherStatus, r.Message));
            // Only the user ID differs from u, and this ID has no purview rows. The line-rights
            // check therefore follows the ID, not the user code.
            var v = new SUserInfo { UserID = TestDb.NextID(), UserCode = u.UserCode, AccountID = u.AccountID };
            r = Replace(v, b, "N" + d);
            Assert.Equal((9, "替换工号没有操作成型线权限"), (r.OtherStatus, r.Message));

            // 未替换
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM TP_PM_GroutingDailyDetail WHERE BarCode = '" + b + "'")));
        }
    }
}
