/*
 * Exercises PMModuleLogic.ReverseGroutingScrapProduct on rows seeded by GroutingScrapRows. A
 * reversal clears the scrap fields on the grouting daily detail and stamps the back-out columns on
 * the scrap record. A second reversal of the same barcode is refused. The second test scraps,
 * reverses and scraps again. It then checks that only the new unreversed record is backed out,
 * while the earlier record keeps its back-out user and time.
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
    public class GroutingScrapReverseTests
    {
        [Fact]
        public void ReverseThenRefuse()
        {
            SUserInfo user = TestDb.NewUser();
            string barCode = GroutingScrapRows.Detail(user);
            int id = GroutingScrapRows.Save(user, barCode);

            ClientRequestEntity cre = new ClientRequestEntity();
            cre.Properties["BarCode"] = barCode;
            // The request carries only the barcode, and the same request object is reused for the
            // daily-detail lookup and for the second reversal.
            ServiceResultEntity sre = PMModuleLogic.ReverseGroutingScrapProduct(cre, user);
            Assert.Equal(ServiceResultStatus.Execute, sre.Status);
            Assert.Equal(2, sre.Result);
            DataRow d = PMModuleLogic.GetGroutingDailyDetail(cre, user).Data.Tables[0].Rows[0];
            Assert.Equal("0", d["ScrapFlag"]);
            Assert.True(d["SReasonID"] is DBNull && d["ScrapType"] is DBNull && d["ScrapTime"] is DBNull && d["ScrapUser"] is DBNull);
            // Reads the scrap record by the ID that Save returned, directly from the table rather
            // than through the service, to check the back-out audit columns.
            DataRow s = TestDb.Query("SELECT BackOutFlag, BackOutUserID, BackOutUserCode, BackOutTime FROM TP_PM_GroutingScrapProduct WHERE ScrapProductID = " + id).Rows[0];
            Assert.Equal("1", s["BackOutFlag"]);
            Assert.Equal(user.UserID, Convert.ToInt32(s["BackOutUserID"]));
            Assert.Equal(user.UserCode, s["BackOutUserCode"]);
            Assert.False(s["BackOutTime"] is DBNull);

            // 已撤销：不能再撤销
            sre = PMModuleLogic.ReverseGroutingScrapProduct(cre, user);
            // With the only scrap record for this barcode already backed out, the call returns
            // Other status and Result -99 instead of reversing again.
            Assert.Equal(-99, sre.Result);
            Assert.Equal(ServiceResultStatus.Other, sre.Status);
        }

        /// <summary>
        /// 撤销后再报损、再撤销：只撤销未撤销的记录，之前的撤销记录不变
        /// </summary>
        [Fact]
        public void ReverseAgainKeepsEarlierReversal()
        {
            SUserInfo user = TestDb.NewUser();
            string barCode = GroutingScrapRows.Detail(user);
            int first = GroutingScrapRows.Save(user, barCode);
            ClientRequestEntity cre = new ClientRequestEntity();
            cre.Properties["BarCode"] = barCode;
            PMModuleLogic.ReverseGroutingScrapProduct(cre, user);
            // Moves the first record's back-out time to a fixed past value, so the final assertion
            // can tell whether the second reversal rewrote it.
            TestDb.Exec("UPDATE TP_PM_GroutingScrapProduct SET BackOutTime = TO_DATE('2024-05-08','YYYY-MM-DD') WHERE ScrapProductID = " + first);
            // A second scrap record for the same barcode, not yet backed out.
            GroutingScrapRows.Save(user, barCode);

            // A different user in the same account does the second reversal, so BackOutUserID and
            // BackOutTime on the first record show whether that record was touched.
            SUserInfo other = new SUserInfo { UserID = TestDb.NextID(), UserCode = "R" + first, AccountID = user.AccountID };
            Assert.Equal(2, PMModuleLogic.ReverseGroutingScrapProduct(cre, other).Result);
            DataRow s = TestDb.Query("SELECT BackOutUserID, BackOutTime FROM TP_PM_GroutingScrapProduct WHERE ScrapProductID = " + first).Rows[0];
            Assert.Equal(user.UserID, Convert.ToInt32(s["BackOutUserID"]));
            // Unchanged back-out user and time mean the second reversal skipped the already
            // reversed record.
            Assert.Equal(new DateTime(2024, 5, 8), s["BackOutTime"]);
        }
    }
}
