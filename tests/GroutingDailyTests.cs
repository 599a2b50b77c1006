/*
 * Tests the grouting batch list and the daily grouting entry and edit flow against a test
 * database. GroutingSeed makes a user with an account date and a forming line. Load fetches that
 * line's moulds through GetFPM0102_GroutingLine and adds the columns a client fills in.
 * SetFPM0102Data saves either a new daily, taking a date and returning the new ids as a string, or
 * an edited one, with a null date. GetFPM0101SData reads the result back. Other tests cover
 * refusals for the account date, missing shifts, a line or daily changed after reading, and the
 * edit date window from system settings.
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
    /// <summary>注浆批次登记（FPM0104）与注浆日报的登记、编辑（FPM0102）</summary>
    public class GroutingDailyTests
    {
        /// <summary>按画面的顺序取得成型线与模具，补上客户端填写的列，作为保存用的数据集</summary>
        private static DataSet Load(SUserInfo u, DateTime? date, string lineIDs)
        {
            ServiceResultEntity r = PMModuleLogic.GetFPM0102_GroutingLine(u, date, lineIDs);
            // OtherStatus 0 means the line can be chosen. CreateDaily_ThenQueryByIds expects 2
            // once the line has been grouted that day.
            Assert.Equal(0, r.OtherStatus);
            DataTable detail = r.Data.Tables[1];
            // The returned detail table has neither a reason nor a remark column, so both are
            // added here for the tests to fill before saving.
            detail.Columns.Add("NoGroutingRreason", typeof(int));
            detail.Columns.Add("Remarks", typeof(string));
            return r.Data;
        }

        /// <summary>新登记：批次登记一览 → 成型线与模具 → 保存 → 用返回的ID查询（注浆过磨管理）</summary>
        [Fact]
        public void CreateDaily_ThenQueryByIds()
        {
            SUserInfo u = GroutingSeed.User();
            // A code built from the user id keeps this line apart from lines created by other
            // tests.
            int line = GroutingSeed.Line(u, "A" + u.UserID);
            DateTime today = DateTime.Today;

            DataSet list = PMModuleLogic.GetFPM0104SData(u, new FPM0104_SE { GroutingDate = today }).Data;
            Assert.Equal(line, Convert.ToInt32(list.Tables[0].Rows[0]["GroutingLineID"]));
            Assert.Equal(1, list.Tables["TP_PC_GroutingUser"].Rows.Count);

            DataSet ds = Load(u, today, line.ToString());
            // The second mould is marked not grouted with a remark, while the first keeps flag
            // "1".
            ds.Tables[1].Rows[1]["GroutingFlag"] = "0";
            ds.Tables[1].Rows[1]["Remarks"] = "模具修理";
            ServiceResultEntity saved = PMModuleLogic.SetFPM0102Data(u, today, ds);
            Assert.Equal(ServiceResultStatus.Succeed, saved.Status);

            // The Result of a new save is the id string, which the string overload of
            // GetFPM0101SData uses as an id filter.
            DataTable rows = PMModuleLogic.GetFPM0101SData(u, (string)saved.Result).Data.Tables[0];
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal("1", rows.Rows[0]["GroutingFlag"]);
            // The grouted mould shows a count of 1 after a single save.
            Assert.Equal(1, Convert.ToInt32(rows.Rows[0]["GroutingCount"]));
            Assert.Equal("0", rows.Rows[1]["GroutingFlag"]);
            Assert.Equal("模具修理", rows.Rows[1]["Remarks"]);
            Assert.Equal(today, (DateTime)rows.Rows[0]["GroutingDate"]);
            // 当天自动生成班次
            Assert.Equal(1L, TestDb.Scalar("SELECT COUNT(*) FROM TP_PC_ClassesDetail WHERE AccountID = " + u.AccountID));
            // 不能多次注浆的模具类型：当天已注浆的成型线不再可选
            Assert.Equal(2, PMModuleLogic.GetFPM0102_GroutingLine(u, today, line.ToString()).OtherStatus);
        }

        /// <summary>编辑：新规初始化给出账务日期；取得日报 → 改为未注浆（附原因）→ 保存，注浆次数回退</summary>
        [Fact]
        public void EditDaily_UngroutMould()
        {
            SUserInfo u = GroutingSeed.User();
            int line = GroutingSeed.Line(u, "B" + u.UserID);
            // Adds a not-grouted reason for this account. The edit init offers it, and the query
            // later shows its text in place of the id.
            int reason = TestDb.NextID();
            TestDb.Exec(GroutingSeed.Ins("TP_MST_DataDictionary", "DictionaryID, DictionaryType, DictionaryValue, AccountID", reason, "未注浆原因", "缺浆", u.AccountID));
            DataSet ds = Load(u, null, line.ToString());
            // Loading with a null date and saving for today creates the daily that is edited
            // below.
            string ids = (string)PMModuleLogic.SetFPM0102Data(u, DateTime.Today, ds).Result;

            // An id of -1 asks for a new-entry init, whose Result is the account date that
            // GroutingSeed set to today.
            ServiceResultEntity init = PMModuleLogic.GetFPM0102IData(u, -1);
            Assert.Equal(DateTime.Today, Convert.ToDateTime(init.Result));
            Assert.Equal(1, init.Data.Tables["未注浆原因"].Rows.Count);

            // For an existing daily, Result 1 means the daily can be edited; OutsideDateWindow
            // shows 0 outside the window.
            ServiceResultEntity edit = PMModuleLogic.GetFPM0102IData(u, int.Parse(ids));
            Assert.Equal(1, edit.Result);
            // The first table is dropped before saving the edit with a null date.
            edit.Data.Tables.RemoveAt(0);
            DataRow m = edit.Data.Tables["TP_PM_GroutingDailyDetail"].Rows[0];
            m["GroutingFlag"] = "0";
            m["NoGroutingRreason"] = reason;
            m["Remarks"] = "改";
            Assert.Equal(ServiceResultStatus.Succeed, PMModuleLogic.SetFPM0102Data(u, null, edit.Data).Status);

            DataTable q = PMModuleLogic.GetFPM0101SData(u, ids).Data.Tables[0];
            Assert.Equal("0", q.Rows[0]["GroutingFlag"]);
            Assert.Equal("缺浆", q.Rows[0]["NoGroutingRreason"]);
            // Ungrouting rolls the mould's count back to 0, both on the detail row and on the line
            // detail row.
            Assert.Equal(0, Convert.ToInt32(q.Rows[0]["GroutingCount"]));
            Assert.Equal("1", q.Rows[1]["GroutingFlag"]);
            Assert.Equal(0, TestDb.Scalar("SELECT GroutingCount FROM TP_PC_GroutingLineDetail WHERE GroutingLineDetailID = " + m["GroutingLineDetailID"]));
        }

        /// <summary>保存时的拒绝：注浆日期大于账务日期、过去日期没有班次、成型线在读取后被修改、编辑中的日报被修改</summary>
        [Fact]
        public void Save_Refusals()
        {
            DateTime yesterday = DateTime.Today.AddDays(-1);
            // The account date is set to yesterday, so today lies past it.
            SUserInfo u = GroutingSeed.User(true, yesterday);
            string code = "C" + u.UserID;
            int line = GroutingSeed.Line(u, code);
            DataSet ds = Load(u, null, line.ToString());

            // A date later than the account date is refused with CheckException and OtherStatus 1.
            ServiceResultEntity r = PMModuleLogic.SetFPM0102Data(u, DateTime.Today, ds);
            Assert.Equal(ServiceResultStatus.CheckException, r.Status);
            Assert.Equal(1, r.OtherStatus);
            Assert.Contains("不能大于账务日期", r.Message);
            // Two days back has no shift configured, which gives OtherStatus 4. Only the current
            // day gets its shift generated automatically.
            r = PMModuleLogic.SetFPM0102Data(u, yesterday.AddDays(-1), ds);
            Assert.Equal(4, r.OtherStatus);
            Assert.Contains("没有配置班次", r.Message);

            // Changing the line after Load makes the loaded data stale. The refusal message ends
            // with the line code.
            TestDb.Exec("UPDATE TP_PC_GroutingLine SET Remarks = 'x' WHERE GroutingLineID = " + line);
            r = PMModuleLogic.SetFPM0102Data(u, yesterday, ds);
            Assert.Equal(ServiceResultStatus.CheckException, r.Status);
            Assert.Equal(1, r.OtherStatus);
            Assert.Contains("已被修改", r.Message);
            Assert.EndsWith(code, r.Message);

            ServiceResultEntity edit = PMModuleLogic.GetFPM0102IData(u, GroutingSeed.Daily(u, yesterday, "x"));
            edit.Data.Tables.RemoveAt(0);
            edit.Data.Tables[1].Rows[0]["Remarks"] = "改";
            // Changing UpdateUserID on the stored daily after it was loaded makes the edit save
            // report RecordIsDeleted.
            TestDb.Exec("UPDATE TP_PM_GroutingDaily SET UpdateUserID = 1 WHERE AccountID = " + u.AccountID);
            Assert.Equal(ServiceResultStatus.RecordIsDeleted, PMModuleLogic.SetFPM0102Data(u, null, edit.Data).Status);
        }

        /// <summary>账务日期未设定时，取得成型线、编辑初始化、保存都被拒绝</summary>
        [Fact]
        public void NoAccountDate_Refused()
        {
            // The user has no account date, so reading lines and the new-entry init are both
            // refused.
            SUserInfo u = GroutingSeed.User(false);
            int line = GroutingSeed.Line(u, "D" + u.UserID);
            Assert.Equal(ServiceResultStatus.DBDataException, PMModuleLogic.GetFPM0102_GroutingLine(u, null, line.ToString()).Status);
            Assert.Equal(ServiceResultStatus.FailedCauseInOutAccount, PMModuleLogic.GetFPM0102IData(u, -1).Status);
            // A temporary account row lets Load succeed. Deleting it before the save makes the
            // save hit the missing account date.
            TestDb.Exec(GroutingSeed.Ins("TP_MST_Account", "AccountID", u.AccountID));
            DataSet ds = Load(u, null, line.ToString());
            TestDb.Exec("DELETE FROM TP_MST_Account WHERE AccountID = " + u.AccountID);
            Assert.Equal(ServiceResultStatus.FailedCauseInOutAccount, PMModuleLogic.SetFPM0102Data(u, DateTime.Today, ds).Status);
        }

        /// <summary>日期范围（S_PM_021 登记、S_PM_022 编辑）之外：批次登记给出范围，编辑初始化为不可编辑</summary>
        [Fact]
        public void OutsideDateWindow()
        {
            SUserInfo u = GroutingSeed.User();
            GroutingSeed.Line(u, "E" + u.UserID);
            const string cols = "SettingCode, SettingValue, AccountID";
            // With these settings for the account, the batch list refuses yesterday (OtherStatus
            // -1, no data) and allows today. The edit init allows a daily from yesterday but
            // refuses one from two days back.
            TestDb.Exec(GroutingSeed.Ins("TP_MST_SystemSetting", cols, "S_PM_021", "1", u.AccountID), GroutingSeed.Ins("TP_MST_SystemSetting", cols, "S_PM_022", "2", u.AccountID));
            ServiceResultEntity r = PMModuleLogic.GetFPM0104SData(u, new FPM0104_SE { GroutingDate = DateTime.Today.AddDays(-1) });
            Assert.Equal(-1, r.OtherStatus);
            Assert.Null(r.Data);
            Assert.NotNull(PMModuleLogic.GetFPM0104SData(u, new FPM0104_SE { GroutingDate = DateTime.Today }).Data);

            Assert.Equal(1, PMModuleLogic.GetFPM0102IData(u, GroutingSeed.Daily(u, DateTime.Today.AddDays(-1), "x")).Result);
            r = PMModuleLogic.GetFPM0102IData(u, GroutingSeed.Daily(u, DateTime.Today.AddDays(-2), "x"));
            Assert.Equal(0, r.Result);
            Assert.StartsWith("允许注浆编辑的日期范围", r.Message);
        }
    }
}
