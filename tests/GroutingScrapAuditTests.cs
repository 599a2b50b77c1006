/*
 * Tests the audit of a grouting scrap record. Audit builds the request with the scrap id, the
 * status and a fixed opinion. GroutingScrapRows saves one record per account.
 * AuditGroutingScrapProduct returns 1 on success. It returns -99 for a record that is already
 * audited or that belongs to another account.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    public class GroutingScrapAuditTests
    {
        /// <summary>
        /// 审核请求
        /// </summary>
        private static ClientRequestEntity Audit(int scrapProductID, int auditStatus)
        {
            // These three properties are the only input the audit call gets besides the user.
            ClientRequestEntity cre = new ClientRequestEntity();
            cre.Properties["ScrapProductID"] = scrapProductID;
            cre.Properties["AuditStatus"] = auditStatus;
            cre.Properties["AuditOpinion"] = "同意";
            return cre;
        }

        [Fact]
        public void AuditOnceThenRefuse()
        {
            SUserInfo user = TestDb.NewUser();
            // Save returns the new ScrapProductID, which the audit and query calls use.
            int id = GroutingScrapRows.Save(user, GroutingScrapRows.Detail(user));

            ServiceResultEntity sre = PMModuleLogic.AuditGroutingScrapProduct(Audit(id, 1), user);
            Assert.Equal(1, sre.Result);
            ClientRequestEntity q = new ClientRequestEntity();
            q.Properties["ScrapProductID"] = id;
            q.Properties["AuditStatus"] = 1;
            DataRow r = PMModuleLogic.GetGroutingScrapProduct(q, user).Data.Tables[0].Rows[0];
            Assert.Equal("同意", r["AuditOpinion"]);
            Assert.Equal("审核通过", r["AuditStatusName"]);
            Assert.Equal(user.UserID, Convert.ToInt32(TestDb.Scalar("SELECT Auditor FROM TP_PM_GroutingScrapProduct WHERE ScrapProductID = " + id)));
            // The audit stores the opinion, the calling user as auditor and an audit date, and
            // status 1 reads back as approved.
            Assert.False(r["AuditDate"] is DBNull);

            // 已审核、其他账套的报损单不能审核
            Assert.Equal(-99, PMModuleLogic.AuditGroutingScrapProduct(Audit(id, 1), user).Result);
            SUserInfo other = TestDb.NewUser();
            int id2 = GroutingScrapRows.Save(other, GroutingScrapRows.Detail(other));
            // The refused record from the other account keeps AuditStatus 0.
            Assert.Equal(-99, PMModuleLogic.AuditGroutingScrapProduct(Audit(id2, 1), user).Result);
            Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT AuditStatus FROM TP_PM_GroutingScrapProduct WHERE ScrapProductID = " + id2)));
        }
    }
}
