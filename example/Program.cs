/*
 * Seeds one user, the lookup rows and one delivered, in-production barcode A0001 in a single
 * transaction, then calls two PMModuleLogic service methods and prints each ServiceResultEntity.
 * The seed statements run through the ClsOracleDB built by ClsDbFactory.CreateDBTransaction, so
 * they share one transaction that Commit makes durable. The finally block disconnects either way,
 * which rolls the transaction back if an insert threw before Commit. The service calls run only
 * after seeding has finished, in the order shown, and each result is printed before the next call
 * starts.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;

namespace PMModuleService.Example
{
    /// <summary>
    /// 服务层调用PM模块的示例：条码替换（FPM0201），再查询其替换记录（FPM0203）
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // AccountID 1 matches the AccountID column of the seeded rows, and UserID 1 with
            // UserCode U001 matches the seeded user row, so the service calls work against this
            // data.
            SUserInfo user = new SUserInfo { UserID = 1, UserCode = "U001", AccountID = 1 };

            // 用户、模具类型、工序与一件已注浆、已交坯的在产品（条码 A0001）
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            // The factory ignores the DataBaseType argument and builds a transactional
            // ClsOracleDB, which opens its connection and begins the transaction only on the first
            // ExecuteNonQuery.
            try
            {
                // The statements go from the user and purview rows through the lookup rows and the
                // grouting daily header to its detail row, which carries barcode A0001 with both
                // flags set to '1', and end with the TP_PM_InProduction row that puts A0001 at
                // procedure 1.
                foreach (string sql in new string[]
                {
                    "INSERT INTO TP_MST_User (UserID, UserCode, UserName, AccountID) VALUES (1, 'U001', '张三', 1)",
                    "INSERT INTO TP_MST_UserPurview (UserID, PurviewType, PurviewID) VALUES (1, 6, -1)",
                    "INSERT INTO TP_MST_GMouldType (GMouldTypeID, GMouldTypeName, AccountID) VALUES (1, '普通模', 1)",
                    "INSERT INTO TP_SYS_GMouldStatus (GMouldStatusID, GMouldStatusName) VALUES (1, '正常')",
                    "INSERT INTO TP_PC_Procedure (ProcedureID, ProcedureCode, ProcedureName, AccountID) VALUES (1, 'P01', '交坯', 1)",
                    "INSERT INTO TP_PM_GroutingDaily (GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingLineName, GroutingDate, GroutingBatchNo, GMouldTypeID, AccountID)"
                        + " VALUES (1, 1, 'L01', '成型线1', SYSDATE, 1, 1, 1)",
                    "INSERT INTO TP_PM_GroutingDailyDetail (GroutingDailyID, GroutingLineID, GroutingLineCode, GroutingLineName, GroutingDate, GroutingBatchNo,"
                        + " GroutingMouldCode, UserID, UserCode, GoodsID, GoodsCode, GoodsName, GMouldStatus, GroutingCount, GroutingFlag, BarCode, DeliverFlag, AccountID)"
                        + " VALUES (1, 1, 'L01', '成型线1', SYSDATE, 1, 'M01', 1, 'U001', 1, 'G001', '坐便器', 1, 1, '1', 'A0001', '1', 1)",
                    "INSERT INTO TP_PM_InProduction (BarCode, ProcedureID, GoodsID, GoodsCode, GroutingDailyID, GroutingLineID) VALUES ('A0001', 1, 1, 'G001', 1, 1)"
                })
                {
                    // Null parameters are allowed because CreateCommand then adds none, so each
                    // statement runs as literal SQL inside the shared transaction.
                    db.ExecuteNonQuery(sql, null);
                }
                // Commit clears the pending transaction, so the Disconnect below closes the
                // connection without rolling anything back.
                db.Commit();
            }
            finally
            {
                // Runs on success and on failure; if an insert threw, the uncommitted rows are
                // rolled back here and the exception still propagates, so the service calls below
                // never run.
                db.Disconnect();
            }

            // Runs only after the seed rows are committed and db is disconnected, so the rows are
            // visible to whatever connection the service uses.
            Print("SetFPM0201Data A0001 -> B0001", PMModuleLogic.SetFPM0201Data(user, "A0001", "B0001", "条码破损", "U001", "G001"));
            Print("GetFPM0203SData A0001", PMModuleLogic.GetFPM0203SData(user, "A0001"));
        }

        /// <summary>
        /// 输出服务处理结果
        /// </summary>
        private static void Print(string title, ServiceResultEntity result)
        {
            // Status, OtherStatus and Message are printed even when Data is null; string
            // concatenation turns a null value into empty text.
            Console.WriteLine("== " + title + ": Status=" + result.Status + ", OtherStatus=" + result.OtherStatus + ", Message=" + result.Message);
            // A result without a DataSet stops after the header line.
            if (result.Data == null)
            {
                return;
            }
            // Each row prints on its own line as Column=value pairs; DBNull values print as empty
            // text because DBNull.ToString() returns an empty string.
            foreach (DataTable table in result.Data.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    foreach (DataColumn column in table.Columns)
                    {
                        Console.Write(column.ColumnName + "=" + row[column] + "  ");
                    }
                    Console.WriteLine();
                }
            }
        }
    }
}
