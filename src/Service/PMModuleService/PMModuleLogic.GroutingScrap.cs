/*
 * Records and audits scrap reports for a formed blank, identified by its barcode, running each
 * call's statements on one Oracle transaction. SaveGroutingScrapProduct first checks the blank's
 * grouting detail row. It then takes one of two paths. A zero ScrapProductID inserts a new scrap
 * record, inserts its responsible-staff rows and marks the detail row as scrapped. A nonzero
 * ScrapProductID updates that record, optionally replaces its responsible rows and refreshes the
 * scrap fields on the detail row. AuditGroutingScrapProduct writes audit fields only to a record
 * whose AuditStatus is still 0. Request values come from cre.Properties and cre.Data, and account
 * and user ids come from userInfo. On success both methods return the summed affected-row counts
 * in Result; on an exception they roll back and rethrow.
 */
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// 生产管理 业务逻辑类
    /// </summary>
    public static partial class PMModuleLogic
    {
        #region 成型 口坯成型报损
        /// <summary>
        /// 口坯成型报损
        /// </summary>
        /// <param name="cre"></param>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity SaveGroutingScrapProduct(ClientRequestEntity cre, SUserInfo userInfo)
        {
            // Status starts as Succeed. Each early exit below overrides it with Other, a negative
            // Result code and a message, and returns before anything is written.
            ServiceResultEntity sre = new ServiceResultEntity();
            sre.Status = ServiceResultStatus.Succeed;

            // Every statement in this method runs on this one transaction object, so the scrap
            // record, its responsible rows and the detail-row update commit or roll back together.
            IDBTransaction idt = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            string sql = string.Empty;
            // Sums the values returned by each ExecuteNonQuery and becomes Result on success. For
            // example, a new record with two responsible rows adds up as 1 insert + 2 inserts + 1
            // detail update = 4 when each statement touches one row per call.
            int iRows = 0;

            try
            {
                // Connecting inside the try means a connection failure also reaches the catch and
                // finally blocks below.
                idt.Connect();

                // The id picks the path: 0 creates a new scrap record, and any other value edits
                // that existing record. Convert.ToInt32 turns a null property into 0, so a null id
                // takes the create path; a non-numeric string throws into the catch.
                int iSPId = Convert.ToInt32(cre.Properties["ScrapProductID"]);

                #region 注浆完工检查
                // Looks up the blank's grouting detail row by barcode within the caller's account.
                // Only the first returned row's flags are examined by the checks below.
                sql = @"SELECT GroutingFlag,DeliverFlag,ScrapFlag
 FROM TP_PM_GroutingDailyDetail 
 WHERE AccountID = :AccountID
 AND BarCode = :BarCode
";
                OracleParameter[] opCheck = new OracleParameter[2] 
                        {
                            new OracleParameter(":AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input),
                             new OracleParameter(":Barcode", OracleDbType.NVarchar2,cre.Properties["BarCode"], ParameterDirection.Input)
                        };
                DataTable dtCheck = idt.GetSqlResultToDt(sql, opCheck);
                // No detail row means the blank was never entered in grouting, so the call stops
                // with -99.
                if (dtCheck.Rows.Count == 0)
                {
                    sre.Result = -99;
                    sre.Status = ServiceResultStatus.Other;
                    sre.Message = "未查询到该产品信息，请确认该产品是否已经进行注浆";
                    return sre;
                }
                // The flags are compared with string literals. A GroutingFlag of "0" means not yet
                // grouted and stops with -100.
                if ("0".Equals(dtCheck.Rows[0]["GroutingFlag"]))
                {
                    sre.Result = -100;
                    sre.Status = ServiceResultStatus.Other;
                    sre.Message = "该产品还未进行注浆";
                    return sre;
                }
                // A blank already handed over (DeliverFlag "1") cannot be scrapped; returns -101.
                if ("1".Equals(dtCheck.Rows[0]["DeliverFlag"]))
                {
                    sre.Result = -101;
                    sre.Status = ServiceResultStatus.Other;
                    sre.Message = "该产品已经交坯";
                    return sre;
                }
                // An already-scrapped blank is rejected only on the create path (-102). An edit of
                // an existing scrap record passes, since its blank is expected to carry the flag
                // already.
                if ("1".Equals(dtCheck.Rows[0]["ScrapFlag"]))
                {
                    if (iSPId == 0)
                    {
                        sre.Result = -102;
                        sre.Status = ServiceResultStatus.Other;
                        sre.Message = "该产品已经报损";
                        return sre;
                    }
                }
                #endregion

                // Auditor and AuditDate stay null, and are written as null, when the requested
                // status is Saving.
                int? _Auditor = null;
                DateTime? _AuditDate = null;
                // This is int.Equals(object), so it matches only when the property holds a boxed
                // int equal to Saving. Any other value or type is treated as not Saving, and the
                // current user and local time are stamped as auditor.
                if (!((int)AuditStatus.Saving).Equals(cre.Properties["AuditStatus"]))
                {
                    _Auditor = userInfo.UserID;
                    _AuditDate = DateTime.Now;
                }

                if (iSPId == 0)
                {
                    // The id is taken from the sequence before any insert, so the same value can
                    // key both the product row and every responsible row written below.
                    sql = "SELECT SEQ_PM_GroutingScrapProduct_ID.nextval FROM DUAL";
                    // The sequence value comes back as a string and is converted to int.
                    iSPId = Convert.ToInt32(idt.GetSqlResultToStr(sql, null));

                    // AccountDate is filled from the database's sysdate rather than a client
                    // value. Descriptive columns such as goods, line and mould are copied from the
                    // request as given.
                    sql = @"INSERT INTO TP_PM_GroutingScrapProduct
  (ScrapProductID
  ,BarCode
  ,GoodsID
  ,GoodsCode
  ,GoodsName
  ,GroutingDailyID
  ,GroutingDailyDetailID
  ,GroutingDate
  ,GroutingLineID
  ,GroutingLineCode
  ,GroutingLineName
  ,GMouldTypeID
  ,GroutingLineDetailID
  ,GroutingMouldCode
  ,MouldCode
  ,GroutingUserID
  ,GroutingUserCode
  ,GroutingNum
  ,ScrapType
  ,ResponType
  ,ScrapDate
  ,ScrapRreasonID
  ,ResponUserID
  ,ResponUserCode
  ,Remarks
  ,AuditStatus
  ,Auditor
  ,AuditDate
  ,AccountDate
  ,AccountID
  ,CreateUserID
  ,UpdateUserID)
VALUES
  (:ScrapProductID
  ,:BarCode
  ,:GoodsID
  ,:GoodsCode
  ,:GoodsName
  ,:GroutingDailyID
  ,:GroutingDailyDetailID
  ,:GroutingDate
  ,:GroutingLineID
  ,:GroutingLineCode
  ,:GroutingLineName
  ,:GMouldTypeID
  ,:GroutingLineDetailID
  ,:GroutingMouldCode
  ,:MouldCode
  ,:GroutingUserID
  ,:GroutingUserCode
  ,:GroutingNum
  ,:ScrapType
  ,:ResponType
  ,:ScrapDate
  ,:ScrapRreasonID
  ,:ResponUserID
  ,:ResponUserCode
  ,:Remarks
  ,:AuditStatus
  ,:Auditor
  ,:AuditDate
  ,sysdate
  ,:AccountID
  ,:CreateUserID
  ,:UpdateUserID)";

                    // ResponType is always bound to ScrapResponType.Giving rather than read from
                    // the request. GroutingDate and ScrapDate pass through Convert.ToDateTime, so
                    // a null becomes DateTime.MinValue and an unparsable string throws into the
                    // catch.
                    OracleParameter[] ops =
                        {
                            new OracleParameter(":ScrapProductID",OracleDbType.Int32,iSPId, ParameterDirection.Input),  
                            new OracleParameter(":Barcode",OracleDbType.NVarchar2,cre.Properties["BarCode"], ParameterDirection.Input),
                            new OracleParameter(":GoodsID",OracleDbType.Int32,cre.Properties["GoodsID"], ParameterDirection.Input), 
                            new OracleParameter(":GoodsCode",OracleDbType.NVarchar2,cre.Properties["GoodsCode"], ParameterDirection.Input),  
                            new OracleParameter(":GoodsName",OracleDbType.NVarchar2,cre.Properties["GoodsName"], ParameterDirection.Input),
                            new OracleParameter(":GroutingDailyID",OracleDbType.Int32,cre.Properties["GroutingDailyID"], ParameterDirection.Input), 
                            new OracleParameter(":GroutingDailyDetailID",OracleDbType.Int32,cre.Properties["GroutingDailyDetailID"], ParameterDirection.Input),  
                            new OracleParameter(":GroutingDate",OracleDbType.Date,Convert.ToDateTime(cre.Properties["GroutingDate"]),ParameterDirection.Input), 
                            new OracleParameter(":GroutingLineID",OracleDbType.Int32,cre.Properties["GroutingLineID"], ParameterDirection.Input),
                            new OracleParameter(":GroutingLineCode",OracleDbType.NVarchar2,cre.Properties["GroutingLineCode"], ParameterDirection.Input), 
                            new OracleParameter(":GroutingLineName",OracleDbType.NVarchar2,cre.Properties["GroutingLineName"], ParameterDirection.Input), 
                            new OracleParameter(":GMouldTypeID",OracleDbType.Int32,cre.Properties["GMouldTypeID"], ParameterDirection.Input),
                            new OracleParameter(":GroutingLineDetailID",OracleDbType.Int32,cre.Properties["GroutingLineDetailID"], ParameterDirection.Input), 
                            new OracleParameter(":GroutingMouldCode",OracleDbType.NVarchar2,cre.Properties["GroutingMouldCode"], ParameterDirection.Input),  
                            new OracleParameter(":MouldCode",OracleDbType.NVarchar2,cre.Properties["MouldCode"], ParameterDirection.Input),
                            new OracleParameter(":GroutingUserID",OracleDbType.Int32,cre.Properties["GroutingUserID"], ParameterDirection.Input), 
                            new OracleParameter(":GroutingUserCode",OracleDbType.NVarchar2,cre.Properties["GroutingUserCode"], ParameterDirection.Input), 
                            new OracleParameter(":GroutingNum",OracleDbType.Decimal,cre.Properties["GroutingNum"], ParameterDirection.Input),
                            new OracleParameter(":ScrapType",OracleDbType.Char,cre.Properties["ScrapType"], ParameterDirection.Input), 
                            new OracleParameter(":ResponType",OracleDbType.Char,(int)ScrapResponType.Giving, ParameterDirection.Input),  
                            new OracleParameter(":ScrapDate",OracleDbType.Date,Convert.ToDateTime(cre.Properties["ScrapDate"]),ParameterDirection.Input),
                            new OracleParameter(":ScrapRreasonID",OracleDbType.Int32,cre.Properties["ScrapRreasonID"], ParameterDirection.Input), 
                            new OracleParameter(":ResponUserID",OracleDbType.Int32,cre.Properties["ResponUserID"], ParameterDirection.Input),  
                            new OracleParameter(":ResponUserCode",OracleDbType.NVarchar2,cre.Properties["ResponUserCode"], ParameterDirection.Input),
                            new OracleParameter(":Remarks",OracleDbType.NVarchar2,cre.Properties["Remarks"], ParameterDirection.Input),  
                            new OracleParameter(":AuditStatus",OracleDbType.Int32,cre.Properties["AuditStatus"], ParameterDirection.Input),
                            new OracleParameter(":Auditor",OracleDbType.Int32,_Auditor, ParameterDirection.Input),  
                            new OracleParameter(":AuditDate",OracleDbType.Date,_AuditDate, ParameterDirection.Input), 
                            new OracleParameter(":AccountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input), 
                            new OracleParameter(":CreateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input),  
                            new OracleParameter(":UpdateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input)                          
                        };
                    // Inserts the scrap record; nothing else has been written yet at this point.
                    iRows = iRows + idt.ExecuteNonQuery(sql, ops);

                    #region 报损责任人登记
                    // Responsible staff are registered only when the request carries a first table
                    // with at least one row. Without one, the record is saved with no responsible
                    // rows.
                    if (cre.Data != null && cre.Data.Tables.Count > 0 && cre.Data.Tables[0].Rows.Count>0)
                    {
                        // One insert per staff row, all keyed by the new iSPId and the request
                        // barcode. The source columns are StaffID, StaffStatus, UserID, UserCode,
                        // UJobsId and Jobs, with Jobs stored as SJobsID.
                        foreach (DataRow dr in cre.Data.Tables[0].Rows)
                        {
                            sql = @"INSERT INTO TP_PM_GroutingScrapResponsible
  (
  ScrapProductID
  ,BarCode
  ,StaffID
  ,StaffStatus
  ,UserID
  ,UserCode
  ,UJobsID
  ,SJobsID
  ,AccountID
  ,CreateUserID
  ,UpdateUserID)
VALUES
  (
  :ScrapProductID
  ,:BarCode
  ,:StaffID
  ,:StaffStatus
  ,:UserID
  ,:UserCode
  ,:UJobsID
  ,:SJobsID
  ,:AccountID
  ,:CreateUserID
  ,:UpdateUserID)";

                            OracleParameter[] opResponsible =
                            {
                                new OracleParameter(":ScrapProductID",OracleDbType.Int32,iSPId, ParameterDirection.Input),  
                                new OracleParameter(":Barcode",OracleDbType.NVarchar2,cre.Properties["BarCode"], ParameterDirection.Input), 
                                new OracleParameter(":StaffID",OracleDbType.Int32,dr["StaffID"], ParameterDirection.Input),
                                new OracleParameter(":StaffStatus",OracleDbType.Int32,dr["StaffStatus"], ParameterDirection.Input),  
                                new OracleParameter(":UserID",OracleDbType.Int32,dr["UserID"], ParameterDirection.Input),
                                new OracleParameter(":UserCode",OracleDbType.NVarchar2,dr["UserCode"], ParameterDirection.Input), 
                                new OracleParameter(":UJobsID",OracleDbType.Int32,dr["UJobsId"], ParameterDirection.Input),  
                                new OracleParameter(":SJobsID",OracleDbType.Int32,dr["Jobs"], ParameterDirection.Input), 
                                new OracleParameter(":AccountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input), 
                                new OracleParameter(":CreateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input),  
                                new OracleParameter(":UpdateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input)  
                            };
                            iRows = iRows + idt.ExecuteNonQuery(sql, opResponsible);
                        }
                    }
                    #endregion

                    #region 从明细表更新报损标志
                    // Marks the grouting detail row as scrapped and copies the reason, type, scrap
                    // date and responsible user onto it. This is what makes a later create attempt
                    // on the same barcode fail the ScrapFlag check with -102.
                    sql = @"UPDATE TP_PM_GroutingDailyDetail
   SET ScrapFlag    = :ScrapFlag
      ,SReasonID    = :SReasonID
      ,ScrapType    = :ScrapType
      ,ScrapTime    = :ScrapTime
      ,ScrapUser    = :ScrapUser
      ,UpdateUserID = :UpdateUserID
 WHERE GroutingDailyDetailID = :GroutingDailyDetailID
   AND AccountID = :AccountID";

                    // ScrapUser receives ResponUserID, and ScrapTime is the same converted
                    // ScrapDate used for the record.
                    OracleParameter[] opDetailUpdate =
                    {
                         new OracleParameter(":ScrapFlag", OracleDbType.Char, (int)ScrapFlag.Scrap, ParameterDirection.Input),
                        new OracleParameter(":SReasonID", OracleDbType.NVarchar2, cre.Properties["ScrapRreasonID"], ParameterDirection.Input),
                        new OracleParameter(":AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input),
                         new OracleParameter(":ScrapType", OracleDbType.Char, cre.Properties["ScrapType"], ParameterDirection.Input),
                        new OracleParameter(":ScrapTime", OracleDbType.Date, Convert.ToDateTime(cre.Properties["ScrapDate"]), ParameterDirection.Input),
                        new OracleParameter(":ScrapUser", OracleDbType.Int32, cre.Properties["ResponUserID"], ParameterDirection.Input), 
                        new OracleParameter(":UpdateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingDailyDetailID",OracleDbType.Int32,cre.Properties["GroutingDailyDetailID"], ParameterDirection.Input)
                        
                    };
                    // Matches on GroutingDailyDetailID and account. If no detail row matches, it
                    // adds 0 to iRows and does not raise an error.
                    iRows = iRows + idt.ExecuteNonQuery(sql, opDetailUpdate);
                    #endregion
                }
                else
                {
                    // Edit path: only the scrap, responsibility, remark and audit columns are
                    // rewritten. Barcode, goods, grouting and mould columns keep their
                    // first-recorded values, and the WHERE on AccountID confines the change to the
                    // caller's account.
                    sql = @"UPDATE TP_PM_GroutingScrapProduct
   SET ScrapType      = :in_ScrapType
      ,ResponType     = :in_ResponType
      ,ScrapDate      = :in_ScrapDate
      ,ScrapRreasonID = :in_ScrapRreasonID
      ,ResponUserID   = :in_ResponUserID
      ,ResponUserCode = :in_ResponUserCode
      ,Remarks        = :in_Remarks
      ,AuditStatus    = :in_AuditStatus
      ,Auditor        = :in_Auditor
      ,AuditDate      = :in_AuditDate
      ,UpdateUserID   = :in_UpdateUserID
 WHERE ScrapProductID = :in_ScrapProductID
   AND AccountID = :in_AccountID";

                    // The audit values follow the same Saving rule as the create path, so saving
                    // an edit as Saving clears any Auditor and AuditDate previously stored.
                    OracleParameter[] op =
                    {
                        new OracleParameter(":in_ScrapProductID",OracleDbType.Int32,iSPId, ParameterDirection.Input), 
                        new OracleParameter(":in_ScrapType",OracleDbType.Char,cre.Properties["ScrapType"], ParameterDirection.Input), 
                        new OracleParameter(":in_ResponType",OracleDbType.Char,(int)ScrapResponType.Giving, ParameterDirection.Input),  
                        new OracleParameter(":in_ScrapDate",OracleDbType.Date,Convert.ToDateTime(cre.Properties["ScrapDate"]),ParameterDirection.Input),
                        new OracleParameter(":in_ScrapRreasonID",OracleDbType.Int32,cre.Properties["ScrapRreasonID"], ParameterDirection.Input), 
                        new OracleParameter(":in_ResponUserID",OracleDbType.Int32,cre.Properties["ResponUserID"], ParameterDirection.Input),  
                        new OracleParameter(":in_ResponUserCode",OracleDbType.NVarchar2,cre.Properties["ResponUserCode"], ParameterDirection.Input),
                        new OracleParameter(":in_Remarks",OracleDbType.NVarchar2,cre.Properties["Remarks"], ParameterDirection.Input),
                        new OracleParameter(":in_AccountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input),
                         new OracleParameter(":in_AuditStatus",OracleDbType.Int32,cre.Properties["AuditStatus"], ParameterDirection.Input),
                        new OracleParameter(":in_Auditor",OracleDbType.Int32,_Auditor, ParameterDirection.Input),  
                        new OracleParameter(":in_AuditDate",OracleDbType.Date,_AuditDate, ParameterDirection.Input),
                        new OracleParameter(":in_UpdateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input)  
                    };

                    // An id that does not exist in this account updates 0 rows. The method
                    // continues without error.
                    iRows = iRows + idt.ExecuteNonQuery(sql, op);

                    #region 报损责任人登记
                    // Responsible rows are replaced only when new ones are supplied. An empty or
                    // missing table leaves the existing responsible rows untouched.
                    if (cre.Data != null && cre.Data.Tables.Count > 0 && cre.Data.Tables[0].Rows.Count > 0)
                    {
                        // Deleting the record's existing responsible rows first keeps the
                        // re-inserts below from duplicating them.
                        sql = @"DELETE TP_PM_GroutingScrapResponsible
 WHERE ScrapProductID = :in_ScrapProductID
   AND AccountID = :in_AccountID";

                        OracleParameter[] opResponsibleDelete =
                        {new OracleParameter(":in_ScrapProductID",OracleDbType.Int32,iSPId, ParameterDirection.Input),
                         new OracleParameter(":in_AccountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input)};
                        
                        iRows = iRows + idt.ExecuteNonQuery(sql, opResponsibleDelete);
                        
                        // Re-inserts each supplied staff row under the existing iSPId, using the
                        // same column mapping as the create path.
                        foreach (DataRow dr in cre.Data.Tables[0].Rows)
                        {
                            sql = @"INSERT INTO TP_PM_GroutingScrapResponsible
  (
  ScrapProductID
  ,BarCode
  ,StaffID
  ,StaffStatus
  ,UserID
  ,UserCode
  ,UJobsID
  ,SJobsID
  ,AccountID
  ,CreateUserID
  ,UpdateUserID)
VALUES
  (
  :ScrapProductID
  ,:BarCode
  ,:StaffID
  ,:StaffStatus
  ,:UserID
  ,:UserCode
  ,:UJobsID
  ,:SJobsID
  ,:AccountID
  ,:CreateUserID
  ,:UpdateUserID)";

                            OracleParameter[] opResponsible =
                            {
                                new OracleParameter(":ScrapProductID",OracleDbType.Int32,iSPId, ParameterDirection.Input),  
                                new OracleParameter(":Barcode",OracleDbType.NVarchar2,cre.Properties["BarCode"], ParameterDirection.Input), 
                                new OracleParameter(":StaffID",OracleDbType.Int32,dr["StaffID"], ParameterDirection.Input),
                                new OracleParameter(":StaffStatus",OracleDbType.Int32,dr["StaffStatus"], ParameterDirection.Input),  
                                new OracleParameter(":UserID",OracleDbType.Int32,dr["UserID"], ParameterDirection.Input),
                                new OracleParameter(":UserCode",OracleDbType.NVarchar2,dr["UserCode"], ParameterDirection.Input), 
                                new OracleParameter(":UJobsID",OracleDbType.Int32,dr["UJobsId"], ParameterDirection.Input),  
                                new OracleParameter(":SJobsID",OracleDbType.Int32,dr["Jobs"], ParameterDirection.Input), 
                                new OracleParameter(":AccountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input), 
                                new OracleParameter(":CreateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input),  
                                new OracleParameter(":UpdateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input)  
                            };
                            iRows = iRows + idt.ExecuteNonQuery(sql, opResponsible);
                        }
                    }
                    #endregion

                    #region 从明细表更新报损标志
                    // Unlike the create path, ScrapFlag is not written here, so the detail row
                    // keeps whatever flag it already has. Only the reason, type, time and
                    // responsible user are refreshed.
                    sql = @"UPDATE TP_PM_GroutingDailyDetail
   SET SReasonID    = :SReasonID
      ,ScrapType    = :ScrapType
      ,ScrapTime    = :ScrapTime
      ,ScrapUser    = :ScrapUser
      ,UpdateUserID = :UpdateUserID
 WHERE GroutingDailyDetailID = :GroutingDailyDetailID
   AND AccountID = :AccountID";

                    OracleParameter[] opDetailUpdate =
                    {
                        new OracleParameter(":SReasonID", OracleDbType.Int32, cre.Properties["ScrapRreasonID"], ParameterDirection.Input),
                        new OracleParameter(":AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input),
                         new OracleParameter(":ScrapType", OracleDbType.Char, cre.Properties["ScrapType"], ParameterDirection.Input),
                        new OracleParameter(":ScrapTime", OracleDbType.Date, Convert.ToDateTime(cre.Properties["ScrapDate"]), ParameterDirection.Input),
                        new OracleParameter(":ScrapUser", OracleDbType.Int32, cre.Properties["ResponUserID"], ParameterDirection.Input), 
                        new OracleParameter(":UpdateUserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input),
                        new OracleParameter(":GroutingDailyDetailID",OracleDbType.Int32,cre.Properties["GroutingDailyDetailID"], ParameterDirection.Input)
                        
                    };
                    iRows = iRows + idt.ExecuteNonQuery(sql, opDetailUpdate);
                    #endregion
                }

                // Commits all statements from whichever path ran.
                idt.Commit();
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the connection is still open; the exception is
                // then rethrown to the caller.
                if (idt.ConnState == ConnectionState.Open)
                {
                    idt.Rollback();
                    idt.Disconnect();
                }

                // These fields are set before the rethrow, so the caller receives the exception
                // rather than this result object.
                sre.Result = -999;
                sre.Status = ServiceResultStatus.Other;
                sre.Message = "成型报损保存失败";
                throw ex;
            }
            finally
            {
                // Runs on every exit, including the early validation returns, which reach here
                // without any commit.
                if (idt.ConnState == ConnectionState.Open)
                    idt.Disconnect();
            }
            // On success, Result carries the summed row count instead of a status code.
            sre.Result = iRows;

            return sre;
        }

        /// <summary>
        /// 口坯成型报损审核
        /// </summary>
        /// <param name="cre"></param>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity AuditGroutingScrapProduct(ClientRequestEntity cre, SUserInfo userInfo)
        {
            // Same transaction pattern as the save method: connect, check, write, commit, and roll
            // back and rethrow on any exception.
            ServiceResultEntity sre = new ServiceResultEntity();
            IDBTransaction idt = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            string sql = string.Empty;
            int iRows = 0;
            try
            {
                idt.Connect();

                #region 检查
                // Only a record whose AuditStatus is still 0 in the caller's account qualifies. A
                // record already audited or in another account yields no row.
                sql = @"SELECT 1
 FROM TP_PM_GroutingScrapProduct 
 WHERE ScrapProductID = :in_ScrapProductID
   AND AuditStatus = 0
   AND AccountID = :in_AccountID";
                OracleParameter[] opCheck = new OracleParameter[2] 
                        {
                            new OracleParameter(":in_ScrapProductID", OracleDbType.Int32, cre.Properties["ScrapProductID"], ParameterDirection.Input),
                            new OracleParameter(":in_AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input)
                        };
                DataTable dtCheck = idt.GetSqlResultToDt(sql, opCheck);
                // No matching pending record returns -99 with nothing written. Status is not set
                // on this path.
                if (dtCheck.Rows.Count == 0)
                {
                    sre.Result = -99;
                    return sre;
                }
                #endregion

                #region 审核
                // AuditStatus and AuditOpinion come from the request. The auditor is always the
                // calling user, and the audit date is the local clock at the time of the call.
                sql = @"UPDATE TP_PM_GroutingScrapProduct
   SET AuditStatus  = :in_AuditStatus
      ,Auditor      = :in_Auditor
      ,AuditDate    = :in_AuditDate
      ,AuditOpinion = :in_AuditOpinion
 WHERE ScrapProductID = :in_ScrapProductID
   AND AccountID = :in_AccountID";

                // The record id and account id are the same values used by the check above, so the
                // update targets only the record just confirmed as pending.
                OracleParameter[] op =new OracleParameter[6]
                        {
                            new OracleParameter(":in_ScrapProductID", OracleDbType.Int32, cre.Properties["ScrapProductID"], ParameterDirection.Input),
                            new OracleParameter(":in_AuditStatus", OracleDbType.Int32, cre.Properties["AuditStatus"], ParameterDirection.Input),
                            new OracleParameter(":in_Auditor", OracleDbType.Int32, userInfo.UserID, ParameterDirection.Input),
                            new OracleParameter(":in_AuditDate", OracleDbType.Date, DateTime.Now, ParameterDirection.Input), 
                            new OracleParameter(":in_AuditOpinion", OracleDbType.NVarchar2, cre.Properties["AuditOpinion"], ParameterDirection.Input),
                            new OracleParameter(":in_AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input)
                        };

                // Typically adds 1 when the record is found by the preceding check.
                iRows = iRows + idt.ExecuteNonQuery(sql, op);
                #endregion

                // Commits the audit update.
                idt.Commit();
            }
            catch (Exception ex)
            {
                // Rollback only while the connection is still open; the exception is then rethrown
                // unchanged to the caller.
                if (idt.ConnState == ConnectionState.Open)
                {
                    idt.Rollback();
                    idt.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Runs on every exit, including the -99 early return, which never commits.
                if (idt.ConnState == ConnectionState.Open)
                    idt.Disconnect();
            }
            // On success, Result holds the number of rows the audit update affected.
            sre.Result = iRows;

            return sre;
        }
        #endregion

    }
}
