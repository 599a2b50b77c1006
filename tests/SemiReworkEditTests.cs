/*
 * Exercises semi-rework editing, viewing and cancelling through PMModuleLogic against the shared
 * test database. Each test builds its own account and in-production barcode with SemiReworkRows,
 * registers a rework, then drives the edit and cancel calls, checking their integer results and
 * the rows left in TP_PM_InProduction and the three semi-rework tables. An edit invalidates the
 * old registration and creates a new ID, so later calls must use the ID returned by
 * CheckSemiReworkBarcode, not the original one.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    public class SemiReworkEditTests
    {
        /// <summary>
        /// 编辑按钮：只有持有功能权限06200104的用户可编辑
        /// </summary>
        [Fact]
        public void EditRightGatesEditing()
        {
            var user = TestDb.NewUser();
            // Only a different function code is granted first, so the 0 result shows that holding
            // some other right is not enough.
            TestDb.Exec($"INSERT INTO TP_MST_UserRight (UserID, FunctionCode) VALUES ({user.UserID}, '06200103')");
            Assert.Equal(0, PMModuleLogic.GetSemiReworkEditFuntion(user));
            TestDb.Exec($"INSERT INTO TP_MST_UserRight (UserID, FunctionCode) VALUES ({user.UserID}, '06200104')");
            Assert.Equal(1, PMModuleLogic.GetSemiReworkEditFuntion(user));
        }

        /// <summary>
        /// PDA取得登记→修改（旧记录失效、在产指向新记录）→退出登记（撤销、在产恢复）
        /// </summary>
        [Fact]
        public void ViewEditAndCancelRework()
        {
            var user = TestDb.NewUser();
            // id keys the product's procedure, worker, staff and production data; rp is the rework
            // procedure.
            string bc = SemiReworkRows.Product(user, out int id, out int rp);
            int srid = SemiReworkRows.Add(bc, rp, user);

            DataSet view = PMModuleLogic.GetSemiReworkForPDAEdit(srid, user).Data;
            Assert.Equal(bc, SemiReworkRows.One(view.Tables["SemiRework"])["BarCode"]);
            Assert.Equal("1", SemiReworkRows.One(view.Tables["SemiReworkDefect"])["ValueFlag"].ToString());
            Assert.Equal("S" + id, SemiReworkRows.One(view.Tables["SemiReworkRPS"])["StaffCode"]);

            SemiReworkEntity e = SemiReworkRows.Entity(bc, rp, "D2");
            e.SemiReworkID = srid;
            e.Remarks = "改";
            Assert.Equal(1, PMModuleLogic.EditSemiRework(e, user).Result);
            // After an edit the barcode check returns the replacement registration's ID, which
            // must differ from srid.
            int nid = Convert.ToInt32(PMModuleLogic.CheckSemiReworkBarcode(bc).Result);
            Assert.NotEqual(srid, nid);
            // IsReworkFlag 2, then the rework procedure and the new ID: if rp were 100003 and nid
            // 42 this would read "2/100003/42".
            Assert.Equal($"2/{rp}/{nid}", SemiReworkRows.InProduction(bc));
            foreach (string t in new[] { "TP_PM_SemiRework", "TP_PM_SemiReworkDefect", "TP_PM_SemiReworkRPS" })
            {
                // Every old row in the header, defect and responsible-person tables must have left
                // ValueFlag '1'.
                Assert.Equal(0L, TestDb.Scalar($"SELECT COUNT(*) FROM {t} WHERE SemiReworkID = {srid} AND ValueFlag = '1'"));
            }
            DataSet edited = PMModuleLogic.GetSemiReworkByID(nid).Data;
            Assert.Equal("改", SemiReworkRows.One(edited.Tables["SemiRework"])["Remarks"]);
            Assert.Equal("D2", SemiReworkRows.One(edited.Tables["SemiReworkDefect"])["DefectCode"]);
            Assert.Equal("S" + id, SemiReworkRows.One(edited.Tables["SemiReworkRPS"])["StaffCode"]);

            Assert.Equal(1, PMModuleLogic.CancelSemiRework(new SemiReworkEntity { BarCode = bc, SemiReworkID = nid }, user).Result);
            // Cancelling clears the rework state; the two null columns join as empty strings,
            // giving "0//".
            Assert.Equal("0//", SemiReworkRows.InProduction(bc));
            DataRow head = SemiReworkRows.One(PMModuleLogic.GetSemiReworkByID(nid).Data.Tables["SemiRework"]);
            Assert.Equal(new object[] { "1", user.UserID, user.UserCode }, new[] { head["BackOutFlag"].ToString(), head["BackOutUserID"], head["BackOutUserCode"] });
            Assert.Equal(0, Convert.ToInt32(PMModuleLogic.CheckSemiReworkBarcode(bc).Result));
        }

        /// <summary>
        /// 修改与退出的拒绝：数据错误/不在产、未登记返修、已重新登记、报损待审批、在窑车、已半检返工
        /// </summary>
        [Fact]
        public void RefusesEditAndCancel()
        {
            var user = TestDb.NewUser();
            string bc = SemiReworkRows.Product(user, out _, out int rp);
            SemiReworkEntity e = SemiReworkRows.Entity(bc, rp, "D1");
            // edit reuses the single entity e, overwriting its SemiReworkID on each call.
            Func<int, object> edit = srid => { e.SemiReworkID = srid; return PMModuleLogic.EditSemiRework(e, user).Result; };
            // cancel reads e.BarCode only when invoked, so the barcode change near the end of the
            // test applies to it as well.
            Func<int, object> cancel = srid => PMModuleLogic.CancelSemiRework(new SemiReworkEntity { BarCode = e.BarCode, SemiReworkID = srid }, user).Result;

            Assert.Equal(-1, PMModuleLogic.EditSemiRework(new SemiReworkEntity { BarCode = bc, SemiReworkID = 1 }, user).Result);
            Assert.Equal(-1, cancel(0));
            // Before any registration exists, both calls with ID 1 return -5, and the count below
            // confirms nothing was written.
            Assert.Equal(-5, edit(1));
            Assert.Equal(-5, cancel(1));
            Assert.Equal(0L, TestDb.Scalar($"SELECT COUNT(*) FROM TP_PM_SemiRework WHERE BarCode = '{bc}'"));

            int srid = SemiReworkRows.Add(bc, rp, user);
            var other = TestDb.NewUser();
            other.AccountID = user.AccountID;
            e.SemiReworkID = srid;
            // A different user in the same account gets -7, and the registration stays editable by
            // its owner.
            Assert.Equal(-7, PMModuleLogic.EditSemiRework(e, other).Result);
            Assert.Equal(1, edit(srid));
            // srid was superseded by the edit just above, so editing or cancelling it again
            // returns -6.
            Assert.Equal(-6, edit(srid));
            Assert.Equal(-6, cancel(srid));
            Assert.Equal(1L, TestDb.Scalar($"SELECT COUNT(*) FROM TP_PM_SemiRework WHERE BarCode = '{bc}' AND ValueFlag = '1' AND BackOutFlag = '0'"));

            int nid = Convert.ToInt32(PMModuleLogic.CheckSemiReworkBarcode(bc).Result);
            // Updates accumulate, so each step resets the column set before it: InScrapFlag '1'
            // gives -2, then a kiln car gives -3, then IsReworkFlag '1' gives -4.
            foreach (var (set, code) in new[] { ("InScrapFlag = '1'", -2), ("InScrapFlag = '0', KilnCarID = 5", -3), ("KilnCarID = NULL, IsReworkFlag = '1'", -4) })
            {
                TestDb.Exec($"UPDATE TP_PM_InProduction SET {set} WHERE BarCode = '{bc}'");
                Assert.Equal(code, edit(nid));
                Assert.Equal(code, cancel(nid));
            }
            // A barcode that was never put in production makes both calls return -1.
            e.BarCode = "X" + TestDb.NextID();
            Assert.Equal(-1, edit(nid));
            Assert.Equal(-1, cancel(nid));
        }
    }
}
