/*
 * Tests the queries of the grouting management screen. Count runs GetFPM0101SData with a filter
 * object and returns the row count, so each filter check fits on one line. InitAndQuery checks the
 * init data, the unfiltered result and the query by ids. Filters_AndNotFound checks each filter on
 * its own, the NoData status for empty results and the effect of a purview row. Every test seeds
 * its own user, so results hold only that account's rows.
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
    /// <summary>注浆过磨管理（FPM0101）的查询</summary>
    public class GroutingQueryTests
    {
        private static int Count(SUserInfo u, FPM0101_SE se)
        {
            ServiceResultEntity r = PMModuleLogic.GetFPM0101SData(u, se);
            // A NoData result carries a null Data, which is counted here as zero rows.
            return r.Data == null ? 0 : r.Data.Tables[0].Rows.Count;
        }

        /// <summary>初始化给出有效的模具类型；总查询与抽查查询返回本账套的注浆明细</summary>
        [Fact]
        public void InitAndQuery()
        {
            SUserInfo u = GroutingSeed.User();
            // As the counts below show, this seed yields two detail rows and the other seed one.
            int today = GroutingSeed.Daily(u, DateTime.Today, "GQA" + u.UserID, null);
            int yesterday = GroutingSeed.Daily(u, DateTime.Today.AddDays(-1), "GQB" + u.UserID);
            int logo = TestDb.NextID();
            // A disabled mould type (ValueFlag "0") and a logo share one new id, and the logo is
            // attached to yesterday's details.
            TestDb.Exec(GroutingSeed.Ins("TP_MST_GMouldType", "GMouldTypeID, GMouldTypeName, AccountID, ValueFlag", logo, "停用", u.AccountID, "0"),
                GroutingSeed.Ins("TP_MST_Logo", "LogoID, LogoCode, LogoName", logo, "LC", "商标"),
                "UPDATE TP_PM_GroutingDailyDetail SET LogoID = " + logo + " WHERE GroutingDailyID = " + yesterday);

            Assert.Equal(2, PMModuleLogic.GetFPM0101IData(u).Data.Tables[0].Rows.Count);

            // The cast picks the filter overload with no filter; the string overload takes daily
            // ids instead.
            DataTable all = PMModuleLogic.GetFPM0101SData(u, (FPM0101_SE)null).Data.Tables[0];
            Assert.Equal(3, all.Rows.Count);
            // Yesterday's daily comes first. The logo reads as name[code] and is null for rows
            // without a logo.
            Assert.Equal(yesterday, Convert.ToInt32(all.Rows[0]["GroutingDailyID"]));
            Assert.Equal("商标[LC]", all.Rows[0]["LogoNameCode"]);
            Assert.Equal(DBNull.Value, all.Rows[1]["LogoNameCode"]);
            Assert.Equal("操作员", all.Rows[0]["Createuser"]);

            DataTable byIds = PMModuleLogic.GetFPM0101SData(u, today.ToString()).Data.Tables[0];
            Assert.Equal(2, byIds.Rows.Count);
            Assert.Equal("GQA" + u.UserID, byIds.Rows[0]["BarCode"]);
        }

        /// <summary>查询条件：日期范围、条码有无、交坯时间（结束日含当天）；无结果为数据未找到</summary>
        [Fact]
        public void Filters_AndNotFound()
        {
            SUserInfo u = GroutingSeed.User();
            DateTime d = DateTime.Today;
            int today = GroutingSeed.Daily(u, d, "GQC" + u.UserID, null);
            GroutingSeed.Daily(u, d.AddDays(-1), "GQD" + u.UserID);
            // The delivery time is 23:30 today, and a filter with both begin and end set to today
            // still finds it, so the end bound covers the whole day.
            TestDb.Exec("UPDATE TP_PM_GroutingDailyDetail SET DeliverFlag = '1', DeliverTime = TO_DATE('" + d.ToString("yyyy-MM-dd")
                + " 23:30', 'YYYY-MM-DD HH24:MI') WHERE BarCode = 'GQC" + u.UserID + "'");

            Assert.Equal(2, Count(u, new FPM0101_SE { GroutingDateBegin = d }));
            Assert.Equal(1, Count(u, new FPM0101_SE { GroutingDateEnd = d.AddDays(-1) }));
            Assert.Equal(2, Count(u, new FPM0101_SE { BarCodeFlag = "1" }));
            Assert.Equal(1, Count(u, new FPM0101_SE { BarCodeFlag = "0" }));
            Assert.Equal(1, Count(u, new FPM0101_SE { DeliverTimeBegin = d, DeliverTimeEnd = d }));

            ServiceResultEntity r = PMModuleLogic.GetFPM0101SData(u, new FPM0101_SE { BarCode = "NONE" });
            Assert.Equal(ServiceResultStatus.NoData, r.Status);
            Assert.Null(r.Data);
            // An id that matches no daily also gives NoData.
            Assert.Equal(ServiceResultStatus.NoData, PMModuleLogic.GetFPM0101SData(u, "0").Status);

            // 只有某条成型线权限的用户只看到该线的记录
            SUserInfo other = new SUserInfo { UserID = TestDb.NextID(), AccountID = u.AccountID };
            TestDb.Exec(GroutingSeed.Ins("TP_MST_UserPurview", "UserID, PurviewType, PurviewID", other.UserID, 6, today));
            // The second user has one purview row of type 6 and sees 2 rows instead of 3.
            Assert.Equal(2, Count(other, null));
        }
    }
}
