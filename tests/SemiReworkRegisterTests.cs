/*
 * Holds the shared semi-rework fixture SemiReworkRows and the registration tests. Product seeds
 * one in-production barcode with everything the lookups need; Entity then builds a registration by
 * calling those same lookups in turn, and Add submits it and reads the new ID back from the
 * barcode check. The tests walk the registration flow step by step, then confirm that each refused
 * barcode leaves no semi-rework rows behind.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    /// <summary>
    /// 半检返工测试数据（返工登记、编辑、一览共用）
    /// </summary>
    internal static class SemiReworkRows
    {
        /// <summary>
        /// 在产条码：产线、当前工序id、返工工序rp、完成工号id及其员工、班次、生产数据（ID均为id）
        /// </summary>
        public static string Product(SUserInfo user, out int id, out int rp)
        {
            // id is reused as the key for the line, normal procedure, worker, staff, class setting
            // and production data, so lookups joining them all meet on one value.
            id = TestDb.NextID();
            // rp becomes a second procedure on the same line flagged IsSemiRework '1', the only
            // one the rework procedure lookup should return.
            rp = TestDb.NextID();
            int a = user.AccountID;
            string bc = "B" + id;
            // All statements run in one transaction; the user-staff link carries UJobsID 7 and the
            // staff's jobs 8, which the tests read back as UJobsID 7 and SJobsID 8.
            TestDb.Exec(
                $"INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureCode, ProcedureName, ProductionLineID, IsSemiRework, AccountID) VALUES ({id}, 'P{id}', '成型', {id}, '0', {a})",
                $"INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureCode, ProcedureName, ProductionLineID, IsSemiRework, AccountID) VALUES ({rp}, 'R{rp}', '修坯', {id}, '1', {a})",
                $"INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES ({id}, 'W{id}', '工人', {a})",
                $"INSERT INTO TP_HR_Staff (StaffID, StaffCode, StaffName, Jobs, StaffStatus) VALUES ({id}, 'S{id}', '员工', 8, 1)",
                $"INSERT INTO TP_MST_UserStaff (UserID, StaffID, UJobsID) VALUES ({id}, {id}, 7)",
                $"INSERT INTO TP_PC_ClassesDetail (ClassesSettingID, UserID, StaffID, StaffStatus, UJobsID, SJobsID, AccountID) VALUES ({id}, {id}, {id}, 1, 7, 8, {a})",
                $"INSERT INTO TP_PM_ProductionDataIn (ProductionDataID, BarCode, UserID, UserCode, UserName, ProcedureID, ProcedureCode, ProcedureName, ClassesSettingID) VALUES ({id}, '{bc}', {id}, 'W{id}', '工人', {id}, 'P{id}', '成型', {id})",
                $"INSERT INTO TP_PM_InProduction (BarCode, ProcedureID, ProcedureTime, ProductionLineID, ProductionDataID, GoodsID, GoodsCode, UserID, UserCode, GroutingUserCode) VALUES ('{bc}', {id}, SYSDATE, {id}, {id}, 1, 'G1', {id}, 'W{id}', 'GU')");
            return bc;
        }

        /// <summary>
        /// 按登记画面的顺序取已过工序、责任人，组成一个缺陷的返修登记
        /// </summary>
        public static SemiReworkEntity Entity(string barcode, int rp, string defectCode)
        {
            // The first passed-procedure row supplies the production data, procedure and worker
            // that the defect is blamed on.
            DataRow pass = PMModuleLogic.GetSemiReworkPassProcedure(barcode).Data.Tables[0].Rows[0];
            int pdID = Convert.ToInt32(pass["ProductionDataID"]);
            // The responsible staff is looked up by that production data ID; its jobs IDs go onto
            // the responsible-person entry.
            DataRow staff = PMModuleLogic.GetSemiReworkDefectStaffByProductionDataID(pdID).Data.Tables[0].Rows[0];
            var defect = new SemiReworkDefectEntity
            {
                DefectID = 1, DefectCode = defectCode, DefectName = "裂纹", DefectPositionID = 2, DefectPositionCode = "P2",
                DefectPositionName = "底部", ScrapResponFlag = "1", DefectProductionDataID = pdID,
                DefectProcedureID = Convert.ToInt32(pass["ProcedureID"]), DefectUserID = Convert.ToInt32(pass["UserID"]),
                DefectUserCode = pass["UserCode"].ToString(), ValueFlag = "1",
            };
            // Exactly one responsible person, the defect's own worker, is attached to the single
            // defect.
            defect.DefectResponsibles.Add(new SemiReworkRPSEntity
            {
                StaffID = Convert.ToInt32(staff["StaffID"]), UserID = defect.DefectUserID, UserCode = defect.DefectUserCode,
                UJobsID = Convert.ToInt32(staff["UJobsID"]), SJobsID = Convert.ToInt32(staff["SJobsID"]),
            });
            var e = new SemiReworkEntity { BarCode = barcode, ReworkProcedureID = rp, Remarks = "返修" };
            e.SemiReworkDefects.Add(defect);
            return e;
        }

        /// <summary>
        /// 登记并取得在产记录上的半检返修ID
        /// </summary>
        public static int Add(string barcode, int rp, SUserInfo user, string defectCode = "D1")
        {
            // Registration must return 1; otherwise the calling test fails here before any ID is
            // read.
            Assert.Equal(1, PMModuleLogic.AddSemiRework(Entity(barcode, rp, defectCode), user).Result);
            // After a successful registration the barcode check returns the new SemiReworkID as
            // its result.
            return Convert.ToInt32(PMModuleLogic.CheckSemiReworkBarcode(barcode).Result);
        }

        /// <summary>
        /// 唯一的一行
        /// </summary>
        public static DataRow One(DataTable t)
        {
            // Fails the test unless the table has exactly one row, so callers get the row count
            // checked for free.
            Assert.Equal(1, t.Rows.Count);
            return t.Rows[0];
        }

        /// <summary>
        /// 在产记录的返修状态：IsReworkFlag/ReworkProcedureID/SemiCheckID
        /// </summary>
        public static string InProduction(string barcode)
        {
            DataRow r = One(TestDb.Query($"SELECT IsReworkFlag, ReworkProcedureID, SemiCheckID FROM TP_PM_InProduction WHERE BarCode = '{barcode}'"));
            // ItemArray values are joined with "/" and DBNull becomes an empty string, so a
            // cleared record reads "0//".
            return string.Join("/", r.ItemArray);
        }
    }

    public class SemiReworkRegisterTests
    {
        /// <summary>
        /// 检查条码→返修工序→已过工序→责任人→登记，登记后条码转为编辑
        /// </summary>
        [Fact]
        public void RegisterRework()
        {
            var user = TestDb.NewUser();
            string bc = SemiReworkRows.Product(user, out int id, out int rp);
            // A barcode with no registration checks as 0.
            Assert.Equal(0, Convert.ToInt32(PMModuleLogic.CheckSemiReworkBarcode(bc).Result));

            DataTable procs = PMModuleLogic.GetSemiReworkProcedure(bc, user).Data.Tables[0];
            // Only rp, the procedure flagged for semi-rework on the product's line, is offered.
            Assert.Equal(rp, Convert.ToInt32(SemiReworkRows.One(procs)["ProcedureID"]));
            DataRow pass = SemiReworkRows.One(PMModuleLogic.GetSemiReworkPassProcedure(bc).Data.Tables[0]);
            Assert.Equal(new object[] { id, id, "W" + id, "成型" }, new[] { pass["ProductionDataID"], pass["ProcedureID"], pass["UserCode"], pass["ProcedureName"] });
            // Looking the staff up by production data ID and by user ID must give the same single
            // staff row.
            foreach (var staff in new[] { PMModuleLogic.GetSemiReworkDefectStaffByProductionDataID(id), PMModuleLogic.GetSemiReworkDefectStaffByUserID(id) })
            {
                DataRow s = SemiReworkRows.One(staff.Data.Tables[0]);
                Assert.Equal(new object[] { id, "S" + id, 7, 8 }, new[] { s["StaffID"], s["StaffCode"], s["UJobsID"], s["SJobsID"] });
            }

            Assert.Equal(1, PMModuleLogic.AddSemiRework(SemiReworkRows.Entity(bc, rp, "D1"), user).Result);
            var chk = PMModuleLogic.CheckSemiReworkBarcode(bc);
            Assert.Equal("返修", chk.Message);
            int srid = Convert.ToInt32(chk.Result);
            // Registration sets IsReworkFlag to 2 and points the in-production record at the
            // rework procedure and the new registration.
            Assert.Equal($"2/{rp}/{srid}", SemiReworkRows.InProduction(bc));

            DataSet ds = PMModuleLogic.GetSemiReworkByID(srid).Data;
            DataRow head = SemiReworkRows.One(ds.Tables["SemiRework"]);
            Assert.Equal(new object[] { bc, "成型", "修坯", user.UserCode, "W" + id, "返修" },
                new[] { head["BarCode"], head["ProcedureName"], head["ReworkProcedurename"], head["SemiReworkUserCode"], head["UserCode"], head["Remarks"] });
            DataRow def = SemiReworkRows.One(ds.Tables["SemiReworkDefect"]);
            Assert.Equal(new object[] { "D1", id, "P" + id, "工人" }, new[] { def["DefectCode"], def["DefectProductionDataID"], def["DefectProcedureCode"], def["DefectUserName"] });
            DataRow rps = SemiReworkRows.One(ds.Tables["SemiReworkRPS"]);
            // The responsible row links back to the defect through SemiReworkDefectID.
            Assert.Equal(new object[] { def["SemiReworkDefectID"], "S" + id, 7, 8 }, new[] { rps["SemiReworkDefectID"], rps["StaffCode"], rps["UJobsID"], rps["SJobsID"] });
        }

        /// <summary>
        /// 登记与检查的拒绝：数据错误、不在产、报损待审批、在窑车、已半检返工；拒绝时不写数据
        /// </summary>
        [Fact]
        public void RefusesBarcodesThatCannotBeReworked()
        {
            var user = TestDb.NewUser();
            string bc = SemiReworkRows.Product(user, out _, out int rp);
            SemiReworkEntity e = SemiReworkRows.Entity(bc, rp, "D1");

            // An entity carrying only a barcode and no defects is refused with -1.
            Assert.Equal(-1, PMModuleLogic.AddSemiRework(new SemiReworkEntity { BarCode = bc }, user).Result);
            string none = "X" + TestDb.NextID();
            var missing = SemiReworkRows.Entity(bc, rp, "D1");
            missing.BarCode = none;
            // A complete entity for an unknown barcode also gets -1, told apart by its message.
            var r = PMModuleLogic.AddSemiRework(missing, user);
            Assert.Equal(-1, r.Result);
            Assert.Contains("不在在产流程", r.Message);
            Assert.Equal(-1, PMModuleLogic.CheckSemiReworkBarcode(none).Result);

            // Each update builds on the last, so every step resets the earlier column to isolate
            // one cause: pending scrap -2, a kiln car -3, IsReworkFlag '1' -4; registration and
            // check must agree on each.
            foreach (var (set, code) in new[] { ("InScrapFlag = '1'", -2), ("InScrapFlag = '0', KilnCarID = 5, KilnCarName = 'K5'", -3), ("KilnCarID = NULL, IsReworkFlag = '1'", -4) })
            {
                TestDb.Exec($"UPDATE TP_PM_InProduction SET {set} WHERE BarCode = '{bc}'");
                Assert.Equal(code, PMModuleLogic.AddSemiRework(e, user).Result);
                Assert.Equal(code, PMModuleLogic.CheckSemiReworkBarcode(bc).Result);
            }
            Assert.Equal(0L, TestDb.Scalar($"SELECT COUNT(*) FROM TP_PM_SemiRework WHERE BarCode = '{bc}'"));
            // IsReworkFlag is left at '1' by the last loop step, and the other two columns stay
            // null.
            Assert.Equal("1//", SemiReworkRows.InProduction(bc));
        }
    }
}
