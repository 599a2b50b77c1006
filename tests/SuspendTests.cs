/*
 * Holds SuspendQARows, the fixture shared by the suspend and QA tests, and the suspend tests
 * themselves. The fixture inserts users, production lines, procedures and grouted pieces straight
 * into the tables, each keyed by TestDb.NextID, and Cre turns a hashtable into request properties
 * for the query calls. The tests check which procedures are offered for suspension, which scanned
 * barcodes are accepted, and how saving a suspension for each procedure and piece pair writes
 * suspend rows and record rows, revoking a piece's earlier record when it is suspended again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Xunit;

namespace PMModuleService.Tests
{
    /// <summary>
    /// 挂起、撤销挂起、挂起记录、QA抽检、抽检记录共用的测试数据
    /// </summary>
    internal static class SuspendQARows
    {
        /// <summary>
        /// 用户（登记到用户表）；account为空时用新账套
        /// </summary>
        public static SUserInfo User(SUserInfo account = null)
        {
            // TestDb.NewUser gives a fresh account; passing account keeps the new user ID but
            // joins that account.
            var u = TestDb.NewUser();
            if (account != null)
            {
                u.AccountID = account.AccountID;
            }
            // Unlike TestDb.NewUser alone, the user is also inserted into TP_MST_User with its
            // code.
            TestDb.Exec($"INSERT INTO TP_MST_User (UserID, UserCode, AccountID) VALUES ({u.UserID}, '{u.UserCode}', {u.AccountID})");
            return u;
        }

        /// <summary>
        /// 生产线
        /// </summary>
        public static int Line(SUserInfo u, string valueFlag = "1")
        {
            int id = TestDb.NextID();
            // valueFlag "0" creates a disabled line, whose procedures are not offered for
            // suspension.
            TestDb.Exec($"INSERT INTO TP_PC_ProductionLine (ProductionLineID, AccountID, ValueFlag) VALUES ({id}, {u.AccountID}, '{valueFlag}')");
            return id;
        }

        /// <summary>
        /// 工序（默认：计件模型的普通工序）
        /// </summary>
        public static int Proc(SUserInfo u, int line, string name, string nodeType = "1", int modelType = 0, string model = "1")
        {
            int id = TestDb.NextID();
            // DisplayNo is the procedure's own ID, so display order follows creation order.
            TestDb.Exec("INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureName, ProductionLineID, NodeType, ModelType, ProcedureModel, DisplayNo, AccountID)"
                + $" VALUES ({id}, '{name}', {line}, '{nodeType}', {modelType}, '{model}', {id}, {u.AccountID})");
            return id;
        }

        /// <summary>
        /// 注浆产品，返回注浆明细ID；inProc非空时在产于该工序
        /// </summary>
        public static int Piece(SUserInfo u, string barcode, string deliver = "1", string scrap = "0", int? inProc = null)
        {
            int id = TestDb.NextID();
            // deliver "1" without inProc gives a delivered piece that is not in production, which
            // the barcode check refuses.
            var sqls = new List<string> { "INSERT INTO TP_PM_GroutingDailyDetail (GroutingDailyDetailID, BarCode, GroutingMouldCode, GroutingDate, GoodsCode, UserCode, DeliverFlag, ScrapFlag, AccountID)"
                + $" VALUES ({id}, '{barcode}', 'M{id}', SYSDATE, 'G{id}', '{u.UserCode}', '{deliver}', '{scrap}', {u.AccountID})" };
            if (inProc != null)
            {
                // The in-production row carries only the barcode and its current procedure.
                sqls.Add($"INSERT INTO TP_PM_InProduction (BarCode, ProcedureID) VALUES ('{barcode}', {inProc})");
            }
            TestDb.Exec(sqls.ToArray());
            return id;
        }

        /// <summary>
        /// 新条码
        /// </summary>
        public static string Code(string prefix = "B")
        {
            return prefix + TestDb.NextID();
        }

        /// <summary>
        /// 某列的值
        /// </summary>
        public static string[] Col(DataTable t, string col)
        {
            // Convert.ToString maps DBNull to an empty string, which is how a missing revoker
            // shows up as "".
            return t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[col])).ToArray();
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        public static ClientRequestEntity Cre(Hashtable h)
        {
            var cre = new ClientRequestEntity();
            // Keys and values are assigned as they are, so date filters stay DateTime values.
            foreach (DictionaryEntry e in h)
            {
                cre.Properties[e.Key] = e.Value;
            }
            return cre;
        }

        /// <summary>
        /// 一行中几列的值
        /// </summary>
        public static string[] Vals(DataRow r, params string[] cols)
        {
            return cols.Select(c => Convert.ToString(r[c])).ToArray();
        }
    }

    public class SuspendTests
    {
        /// <summary>
        /// 取挂起工序、扫码、按工序×产品保存挂起；再次挂起时旧记录被撤销
        /// </summary>
        [Fact]
        public void SuspendPiecesAtProcedures()
        {
            var u = SuspendQARows.User();
            int line = SuspendQARows.Line(u);
            int p1 = SuspendQARows.Proc(u, line, "成检"), p2 = SuspendQARows.Proc(u, line, "包装");
            // These three, plus the disabled line's procedure, set up what GetSuspendProcedure
            // must leave out: node type 3, model type 1 and procedure model 0.
            SuspendQARows.Proc(u, line, "终点", nodeType: "3");
            SuspendQARows.Proc(u, line, "窑炉", modelType: 1);
            SuspendQARows.Proc(u, line, "计数", model: "0");
            SuspendQARows.Proc(u, SuspendQARows.Line(u, "0"), "停用线");
            var procs = PMModuleLogic.GetSuspendProcedure(u).Data.Tables[0];
            // Only the two normal procedures on the active line remain, in creation order.
            Assert.Equal(new[] { p1 + "", p2 + "" }, SuspendQARows.Col(procs, "procedureid"));
            Assert.Equal("成检", procs.Rows[0]["procedurename"]);

            string b1 = SuspendQARows.Code(), b2 = SuspendQARows.Code();
            SuspendQARows.Piece(u, b1, inProc: p1);
            SuspendQARows.Piece(u, b2, deliver: "0");
            // Both the in-production piece and the undelivered one are accepted; each check
            // returns the grouting detail ID used for saving.
            int[] ids = new[] { b1, b2 }.Select(b =>
            {
                var r = PMModuleLogic.CheckSuspendBarcode(u, b);
                Assert.Equal(ServiceResultStatus.Succeed, r.Status);
                Assert.Equal(b, r.Data.Tables[0].Rows[0]["barcode"]);
                return Convert.ToInt32(r.Data.Tables[0].Rows[0]["groutingdailydetailid"]);
            }).ToArray();

            // Two procedures times two pieces gives four suspend rows and four records sharing one
            // batch number.
            PMModuleLogic.SaveSuspendProduct(u, new[] { p1, p2 }, ids, "待定");
            string acc = " WHERE AccountID = " + u.AccountID;
            Assert.Equal(4L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(DISTINCT GroutingDailyDetailID || '-' || SuspendProcedureID) FROM TP_PM_ProductSuspend" + acc)));
            var recs = TestDb.Query("SELECT SuspendBatchNo, Remarks, CreateUserID FROM TP_PM_ProductSuspendRecord" + acc);
            Assert.Equal(4, recs.Rows.Count);
            Assert.Single(SuspendQARows.Col(recs, "SuspendBatchNo").Distinct());
            Assert.All(recs.Rows.Cast<DataRow>(), r => Assert.Equal("待定", r["Remarks"]));

            // 再次挂起同一组：挂起表仍只一行，旧记录撤销
            PMModuleLogic.SaveSuspendProduct(u, new[] { p1 }, new[] { ids[0] }, "再挂");
            Assert.Equal(4L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM TP_PM_ProductSuspend" + acc)));
            var revoked = TestDb.Query("SELECT GroutingDailyDetailID, SuspendProcedureID, RevokeUserID FROM TP_PM_ProductSuspendRecord" + acc + " AND RevokeTime IS NOT NULL");
            Assert.Single(revoked.Rows);
            // The revoked record is the earlier one for the same piece and procedure, revoked by
            // the saving user.
            Assert.Equal(new[] { ids[0] + "", p1 + "", u.UserID + "" }, revoked.Rows[0].ItemArray.Select(Convert.ToString));
            // Four original records plus the new one make five.
            Assert.Equal(5L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM TP_PM_ProductSuspendRecord" + acc)));
        }

        /// <summary>
        /// 扫码拒绝：他账套条码视为无效，损坯与已交坯不在产的产品不可挂起
        /// </summary>
        [Fact]
        public void CheckSuspendBarcodeRefusals()
        {
            var u = TestDb.NewUser();
            string foreign = SuspendQARows.Code(), scrapped = SuspendQARows.Code(), gone = SuspendQARows.Code();
            // This piece belongs to another account, so u's scan treats it as an invalid barcode.
            SuspendQARows.Piece(TestDb.NewUser(), foreign);
            // Scrapped but with an in-production row, and still refused as not in production.
            SuspendQARows.Piece(u, scrapped, scrap: "1", inProc: TestDb.NextID());
            // Delivered by default and never put in production.
            SuspendQARows.Piece(u, gone);

            var r = PMModuleLogic.CheckSuspendBarcode(u, foreign);
            Assert.Equal(ServiceResultStatus.Other, r.Status);
            Assert.Equal("无效条码", r.Message);
            foreach (string b in new[] { scrapped, gone })
            {
                r = PMModuleLogic.CheckSuspendBarcode(u, b);
                Assert.Equal(ServiceResultStatus.Other, r.Status);
                Assert.Equal("此条码不是在产产品", r.Message);
            }
        }
    }
}
