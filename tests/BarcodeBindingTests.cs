/*
 * Tests barcode binding on a grouting daily report from end to end. GetFPM0105SData finds reports
 * that are not yet bound, GetFPM0103Data loads their details, and SetFPM0103Data saves the
 * changes. The tests then check the stored barcode status and the statuses returned when a save is
 * refused. Each test seeds its own user and daily report, so the assertions do not depend on rows
 * from other tests.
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
    /// <summary>注浆绑码查询（FPM0105）与注浆绑码（FPM0103）</summary>
    public class BarcodeBindingTests
    {
        /// <summary>新用户与成型报损原因</summary>
        private static SUserInfo User()
        {
            SUserInfo u = GroutingSeed.User();
            // A scrap reason of type "0" is seeded here because Refusals shows that GetFPM0103Data
            // returns Other with OtherStatus 3 once the account's scrap reasons are deleted.
            TestDb.Exec(GroutingSeed.Ins("TP_MST_ScrapReason", "ScrapReasonID, ScrapReason, ScrapType, AccountID", TestDb.NextID(), "开裂", "0", u.AccountID));
            return u;
        }

        private static string Status(string barCode)
        {
            // Returns null when TP_PM_UsedBarCode has no row for the barcode; Refusals uses this
            // to show that a barcode from a failed save was never recorded.
            return (string)TestDb.Scalar("SELECT BarCodeStatus FROM TP_PM_UsedBarCode WHERE BarCode = '" + barCode + "'");
        }

        /// <summary>查询未绑码的日报 → 取得明细 → 绑码、损坯 → 保存；再次读取后把已绑码的坯损坯</summary>
        [Fact]
        public void BindBarcode_ThenScrapIt()
        {
            SUserInfo u = User();
            int daily = GroutingSeed.Daily(u, DateTime.Today, null, null);
            FPM0104_SE se = new FPM0104_SE { GroutingDate = DateTime.Today };
            DataTable list = PMModuleLogic.GetFPM0105SData(u, se).Data.Tables[0];
            // The new report is listed because none of its detail rows has a barcode yet.
            Assert.Equal(daily, Convert.ToInt32(list.Rows[0]["GroutingDailyID"]));
            Assert.Equal("G1", list.Rows[0]["GoodsCode"]);

            ServiceResultEntity r = PMModuleLogic.GetFPM0103Data(u, daily);
            Assert.Equal(1, r.Result);
            string code = "BBA" + u.UserID;
            DataTable detail = r.Data.Tables["TP_PM_GroutingDailyDetail"];
            detail.Rows[0]["BarCode"] = code;
            // One save binds a barcode on the first row and scraps the second row, so both actions
            // are tested against the same report.
            detail.Rows[1]["ScrapFlag"] = "1";
            Assert.Equal(ServiceResultStatus.Succeed, PMModuleLogic.SetFPM0103Data(u, r.Data).Status);

            // After binding, the used barcode is stored with status "1"; scrapping the bound piece
            // later moves it to "2".
            Assert.Equal("1", Status(code));
            DataTable saved = PMModuleLogic.GetFPM0101SData(u, daily.ToString()).Data.Tables[0];
            Assert.Equal(code, saved.Rows[0]["BarCode"]);
            Assert.Equal("1", saved.Rows[1]["ScrapFlag"]);
            // Once a barcode is bound, the report drops out of the default search; setting
            // IsBarCodeScrapReasonUseFlag brings it back as one row.
            Assert.Equal(ServiceResultStatus.NoData, PMModuleLogic.GetFPM0105SData(u, se).Status);
            se.IsBarCodeScrapReasonUseFlag = true;
            Assert.Equal(1, PMModuleLogic.GetFPM0105SData(u, se).Data.Tables[0].Rows.Count);

            r = PMModuleLogic.GetFPM0103Data(u, daily);
            // On reload, the barcode bound earlier comes back in OBarCode of the first detail row,
            // and scrapping that row is what the second save does.
            Assert.Equal(code, r.Data.Tables[1].Rows[0]["OBarCode"]);
            r.Data.Tables[1].Rows[0]["ScrapFlag"] = "1";
            Assert.Equal(ServiceResultStatus.Succeed, PMModuleLogic.SetFPM0103Data(u, r.Data).Status);
            Assert.Equal("2", Status(code));
            // The scrapping user's ID is written to the detail row that carries the barcode.
            Assert.Equal(u.UserID, TestDb.Scalar("SELECT ScrapUser FROM TP_PM_GroutingDailyDetail WHERE BarCode = '" + code + "'"));
        }

        /// <summary>拒绝：条码已被使用、日报读取后被修改、ID无效、未配置成型报损原因</summary>
        [Fact]
        public void Refusals()
        {
            SUserInfo u = User();
            int daily = GroutingSeed.Daily(u, DateTime.Today, null, null);
            string used = "BBB" + u.UserID;
            // Registers the barcode as already used, so binding it has to fail.
            TestDb.Exec(GroutingSeed.Ins("TP_PM_UsedBarCode", "BarCode, BarCodeStatus, AccountID", used, "1", u.AccountID));

            ServiceResultEntity r = PMModuleLogic.GetFPM0103Data(u, daily);
            r.Data.Tables[1].Rows[0]["BarCode"] = used;
            r.Data.Tables[1].Rows[1]["BarCode"] = "BBC" + u.UserID;
            ServiceResultEntity s = PMModuleLogic.SetFPM0103Data(u, r.Data);
            // A used barcode gives Other with OtherStatus 1 and a message ending in a newline plus
            // that code; the second row's new barcode is not recorded either, so nothing from the
            // refused save is kept.
            Assert.Equal(ServiceResultStatus.Other, s.Status);
            Assert.Equal(1, s.OtherStatus);
            Assert.EndsWith(Environment.NewLine + used, s.Message);
            Assert.Null(Status("BBC" + u.UserID));

            r.Data.Tables[1].Rows[0]["BarCode"] = "BBD" + u.UserID;
            // Changing the report after it was loaded makes the next save report Modified instead
            // of writing over the change.
            TestDb.Exec("UPDATE TP_PM_GroutingDaily SET UpdateUserID = 1 WHERE GroutingDailyID = " + daily);
            Assert.Equal(ServiceResultStatus.Modified, PMModuleLogic.SetFPM0103Data(u, r.Data).Status);

            // ID 0 matches no report and gives NoData.
            Assert.Equal(ServiceResultStatus.NoData, PMModuleLogic.GetFPM0103Data(u, 0).Status);
            TestDb.Exec("DELETE FROM TP_MST_ScrapReason WHERE AccountID = " + u.AccountID);
            r = PMModuleLogic.GetFPM0103Data(u, daily);
            Assert.Equal(ServiceResultStatus.Other, r.Status);
            Assert.Equal(3, r.OtherStatus);
        }
    }
}
