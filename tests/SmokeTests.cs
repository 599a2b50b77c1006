using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Xunit;

namespace PMModuleService.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void GetFPM0101IData()
        {
            var user = TestDb.NewUser();
            TestDb.Exec("INSERT INTO TP_MST_GMouldType (GMouldTypeID, GMouldTypeName, AccountID) VALUES (" + TestDb.NextID() + ", 'x', " + user.AccountID + ")");
            var r = PMModuleLogic.GetFPM0101IData(user);
            Assert.Equal(1, r.Data.Tables[0].Rows.Count);
        }
    }
}
