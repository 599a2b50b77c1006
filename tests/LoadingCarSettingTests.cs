/*
 * Verifies GetFinishedLoadingCarSetting. Result is the goods' PlateLimitNum, and Data holds three
 * settings of the caller's account, not the fourth or another account's. An unknown GoodsID gives
 * a null Result.
 */
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    public class LoadingCarSettingTests
    {
        [Fact]
        public void SettingsAndPlateLimit()
        {
            SUserInfo u = TestDb.NewUser();
            int g = TestDb.NextID();
            // a closes each settings insert with the caller's AccountID. The extra S_PM_011 row
            // uses a new account ID and must not appear.
            string a = ", " + u.AccountID + ")";
            TestDb.Exec(
                "INSERT INTO TP_MST_SystemSetting (SettingCode, SettingValue, AccountID) VALUES ('S_PM_011', '1'" + a,
                "INSERT INTO TP_MST_SystemSetting (SettingCode, SettingValue, AccountID) VALUES ('S_PM_012', '2'" + a,
                "INSERT INTO TP_MST_SystemSetting (SettingCode, SettingValue, AccountID) VALUES ('S_PM_013', '3'" + a,
                "INSERT INTO TP_MST_SystemSetting (SettingCode, SettingValue, AccountID) VALUES ('S_PM_014', '4'" + a,
                "INSERT INTO TP_MST_SystemSetting (SettingCode, SettingValue, AccountID) VALUES ('S_PM_011', '9', " + TestDb.NextID() + ")",
                "INSERT INTO TP_MST_Goods (GoodsID, PlateLimitNum) VALUES (" + g + ", 12)");

            ServiceResultEntity r = PMModuleLogic.GetFinishedLoadingCarSetting(u, GBCheckRows.Cre("GoodsID", g));
            Assert.Equal(12m, r.Result);
            // S_PM_014 is seeded for this account but missing from the expected list, so only
            // S_PM_011 to S_PM_013 come back. Column names are read in lower case, and rows are
            // sorted because their order is not part of the check.
            Assert.Equal(new[] { "S_PM_011=1", "S_PM_012=2", "S_PM_013=3" },
                r.Data.Tables[0].Rows.Cast<DataRow>().Select(d => d["settingcode"] + "=" + d["settingvalue"]).OrderBy(s => s));
            // A GoodsID with no goods row gives a null Result.
            Assert.Null(PMModuleLogic.GetFinishedLoadingCarSetting(u, GBCheckRows.Cre("GoodsID", TestDb.NextID())).Result);
        }
    }
}
