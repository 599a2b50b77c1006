/*
 * Holds service operations over an Oracle production database: reversing a forming-scrap entry,
 * reading grouting daily detail rows, managing product suspensions per procedure, and reporting
 * where a barcode currently stands. Each method opens its own connection or transaction through
 * ClsDbFactory and closes it in a finally block. Queries are limited to the caller's AccountID.
 * Results come back in a ServiceResultEntity, either as a DataSet in Data or as a Status and
 * Message. The suspension methods share two tables: TP_PM_ProductSuspend holds the current
 * suspension for each detail and procedure pair, and TP_PM_ProductSuspendRecord keeps the history,
 * which saving and revoking both update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// 生产管理模块
    /// </summary>
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// Undoes the active scrap entry for the barcode in cre.Properties["BarCode"]. One
        /// transaction flags the scrap rows as backed out, with time and user, and clears the scrap
        /// fields on the daily detail rows. Result is -99 with Status Other when no active entry
        /// exists. Otherwise it is the total rows touched by both updates; for example, 1 scrap row
        /// plus 1 detail row gives 2.
        /// </summary>
        public static ServiceResultEntity ReverseGroutingScrapProduct(ClientRequestEntity cre, SUserInfo userInfo)
        {
            ServiceResultEntity result = new ServiceResultEntity();
            // Status starts as Execute and keeps that value on the success path. Only the no-row
            // branch and the failure branch change it.
            result.Status = ServiceResultStatus.Execute;
            //先查询出指定的成型损坯
            string sqlquerygs = @"SELECT BackOutFlag
 FROM TP_PM_GroutingScrapProduct 
 WHERE BackOutFlag = '0'
 AND BarCode = :in_BarCode
";

            string sql = string.Empty;
            int affectedRows = 0;

            var dbtrans = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // The transaction is connected before the lookup because the query, both updates
                // and the commit all run through this one object.
                dbtrans.Connect();

                var oparams = new OracleParameter[]{
                    new OracleParameter(":in_BarCode",OracleDbType.NVarchar2,cre.Properties["BarCode"],ParameterDirection.Input)
                };
                var gsSource = dbtrans.GetSqlResultToDt(sqlquerygs, oparams);

                // Only rows with BackOutFlag '0' are found, so a barcode that was never scrapped
                // and one already reversed both end here. Returning inside try still runs the
                // finally, which disconnects.
                if (gsSource.Rows.Count == 0)
                {
                    result.Result = -99;
                    result.Status = ServiceResultStatus.Other;
                    result.Message = "此产品没有损坯或已被撤销，不能撤销";

                    return result;
                }

                //修改成型损坯信息表
                sql = @"UPDATE TP_PM_GroutingScrapProduct
   SET BackOutFlag     = :in_BackOutFlag
      ,BackOutTime     = :in_BackOutTime
      ,BackOutUserID   = :in_BackOutUserID
      ,BackOutUserCode = :in_BackOutUserCode
 WHERE BackOutFlag = '0' AND BarCode = :in_BarCode";
                // The WHERE repeats BackOutFlag = '0', so only the still-active rows found above
                // are switched to 1. Rows reversed earlier keep their original back-out time and
                // user.
                oparams = new OracleParameter[]{
                    new OracleParameter(":in_BarCode",OracleDbType.NVarchar2,cre.Properties["BarCode"],ParameterDirection.Input)
                    ,new OracleParameter(":in_BackOutFlag",OracleDbType.Int32, 1, ParameterDirection.Input)
                    ,new OracleParameter(":in_BackOutTime",OracleDbType.Date, DateTime.Now, ParameterDirection.Input)
                    ,new OracleParameter(":in_BackOutUserID",OracleDbType.Int32, userInfo.UserID, ParameterDirection.Input)
                    ,new OracleParameter(":in_BackOutUserCode",OracleDbType.NVarchar2, userInfo.UserCode, ParameterDirection.Input)
                };
                affectedRows += dbtrans.ExecuteNonQuery(sql, oparams);

                //修改每日注浆信息
                sql = @"UPDATE TP_PM_GroutingDailyDetail
   SET ScrapFlag = :in_ScrapFlag
      ,SReasonID = NULL
      ,ScrapType = NULL
      ,ScrapTime = NULL
      ,ScrapUser = NULL
 WHERE BarCode = :in_BarCode";
                // This update has no flag condition. Every daily detail row with this barcode gets
                // ScrapFlag '0', and its reason, type, time and user are set to NULL.
                oparams = new OracleParameter[]{
                    new OracleParameter(":in_BarCode",OracleDbType.NVarchar2,cre.Properties["BarCode"],ParameterDirection.Input)
                    ,new OracleParameter(":in_ScrapFlag",OracleDbType.Char, "0", ParameterDirection.Input)
                };
                affectedRows += dbtrans.ExecuteNonQuery(sql, oparams);

                // Both updates become visible together. If either one throws, the catch rolls both
                // back.
                dbtrans.Commit();
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the connection is open. The exception is then
                // rethrown, so the caller gets the exception and not this result object.
                if (dbtrans.ConnState == ConnectionState.Open)
                {
                    dbtrans.Rollback();//事务回滚
                    dbtrans.Disconnect();//关闭连接
                }

                result.Status = ServiceResultStatus.Other;
                result.Message = "撤销成型报损失败";

                throw ex;
            }
            finally
            {
                if (dbtrans.ConnState == ConnectionState.Open) dbtrans.Disconnect();
            }

            // On success, Result holds the summed affected-row count of both updates.
            result.Result = affectedRows;
            return result;
        }

        /// <summary>
        /// 获取注浆明细数据
        /// </summary>
        /// <param name="cre">参数</param>
        /// <param name="userInfo">用户信息</param>
        /// <returns>注浆明细数据集</returns>
        public static ServiceResultEntity GetGroutingDailyDetail(ClientRequestEntity cre, SUserInfo userInfo)
        {
            // Returns in Data the daily detail rows of the user's account, narrowed to one barcode
            // when a barcode is supplied. A few columns are renamed: UserID becomes
            // GroutingUserID, UserCode becomes GroutingUserCode and GroutingCount becomes
            // GroutingNum. Status and Message are left at their defaults.
            var db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                var result = new ServiceResultEntity();
                db.Open();

                string sql = @"SELECT PGD.GroutingDailyDetailID
      ,PGD.GroutingDailyID
      ,PGD.GroutingLineID
      ,PGD.GroutingLineCode
      ,PGD.GroutingLineName
      ,PGD.GroutingLineDetailID
      ,PGD.GroutingDate
      ,PGD.GroutingMouldCode
      ,PGD.MouldCode
      ,PGD.GMouldTypeID
      ,PGD.CanManyTimes
      ,PGD.GroutingBatchNo
      ,PGD.UserID GroutingUserID
      ,PGD.UserCode GroutingUserCode
      ,PGD.ClassesSettingID
      ,PGD.GoodsID
      ,PGD.GoodsCode
      ,PGD.GoodsName
      ,PGD.GMouldStatus
      ,PGD.GroutingCount GroutingNum
      ,PGD.GroutingFlag
      ,PGD.BarCode
      ,PGD.OnlyCode
      ,PGD.NoGroutingRreason
      ,PGD.SpecialRepairFlag
      ,PGD.ScrapFlag
      ,PGD.SReasonID
      ,PGD.ScrapType
      ,PGD.ScrapTime
      ,PGD.ScrapUser
      ,PGD.IsPublicBody
      ,PGD.DeliverFlag
  FROM TP_PM_GroutingDailyDetail PGD
 WHERE PGD.AccountID = :in_AccountID";

                var parameter = new List<OracleParameter>();
                parameter.Add(new OracleParameter(":in_AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input));

                // Convert.ToString turns null into an empty string. A null, empty or whitespace
                // barcode therefore drops the filter and returns every detail row of the account.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["BarCode"])))
                {
                    // The spaces around the appended clause keep it separate from the text of the
                    // base query.
                    sql += " AND PGD.BarCode = :in_BarCode ";
                    parameter.Add(
                        new OracleParameter(":in_BarCode", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["BarCode"]), ParameterDirection.Input)
                        );
                }

                DataSet ds = db.GetSqlResultToDs(sql, parameter.ToArray());
                result.Data = ds;

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed on both the success path and the exception path.
                if (db.ConnState == ConnectionState.Open)
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// 获取挂起工序
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetSuspendProcedure(SUserInfo user)
        {
            // Lists the procedure ids and names that can be chosen as suspension points. It keeps
            // only active procedures on active production lines of the user's account, with
            // NODETYPE other than '3', a model type in the listed set and PROCEDUREMODEL '1'. Rows
            // are ordered by production line, then by display number within the line.
            IDBConnection db = null;
            try
            {
                db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                db.Open();
 
                string sql = @"SELECT p.procedureid, p.procedurename
  FROM tp_pc_procedure p
 INNER JOIN tp_pc_productionline line
    ON line.productionlineid = p.productionlineid
 WHERE line.valueflag = '1'
   AND p.valueflag = '1'
   AND p.NODETYPE <> '3'
   AND p.modeltype IN (0, 4, 5, 9)
   AND p.PROCEDUREMODEL = '1'
   AND p.accountid = :accountid
   AND line.accountid = :accountid
 ORDER BY line.productionlineid, p.displayno";

                IDataParameter[] parameter = new OracleParameter[]{
                    new OracleParameter(":accountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input)
                };
                var dataset = db.GetSqlResultToDs(sql, parameter);

                ServiceResultEntity result = new ServiceResultEntity();
                result.Data = dataset;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // db is checked for null because it is created inside try. If creation throws, db
                // is still null when finally runs.
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// 查询挂起产品
        /// </summary>
        /// <param name="user"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public static ServiceResultEntity CheckSuspendBarcode(SUserInfo user, string barcode)
        {
            // Checks whether a barcode may be suspended. Status Other with "无效条码" means the
            // account has no daily detail row for it. Status Other with "此条码不是在产产品" means it is
            // scrapped or not found in production. Otherwise Data holds the rows with the current
            // procedure attached.
            IDBConnection db = null;
            try
            {
                db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                db.Open();

                // The left joins keep the detail row even when the barcode has no in-production
                // entry; procedureid and procedurename then come back null. SEL is a constant
                // column set to 1 on every row.
                string sql = @"SELECT 1 AS SEL, gdd.groutingdailydetailid
      ,gdd.barcode
      ,gdd.groutingmouldcode
      ,gdd.groutingdate
      ,gdd.goodscode
      ,gdd.usercode
      ,gdd.scrapflag
      ,gdd.deliverflag
      ,inp.procedureid
      ,p.procedurename
  FROM tp_pm_groutingdailydetail gdd
  LEFT JOIN tp_pm_inproduction inp
    ON inp.barcode = gdd.barcode
  LEFT JOIN tp_pc_procedure p
    ON p.procedureid = inp.procedureid
 WHERE gdd.accountid = :accountid
   AND gdd.barcode = :barcode";
                IDataParameter[] parameter = new OracleParameter[]{
                    new OracleParameter(":accountID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                    new OracleParameter(":barcode",OracleDbType.NVarchar2,barcode,ParameterDirection.Input)
                };
                var dataset = db.GetSqlResultToDs(sql, parameter);

                ServiceResultEntity result = new ServiceResultEntity();
                if (dataset == null || dataset.Tables.Count == 0 || dataset.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.Other;
                    result.Message = "无效条码";
                    return result;
                }
                else
                {
                    // Only the first returned row is examined.
                    var row = dataset.Tables[0].Rows[0];
                    // && binds tighter than ||, so the test reads: scrapflag '1', OR (deliverflag
                    // '1' AND no procedure). Convert.ToString of a DB null gives "". A scrapped
                    // row is always rejected. A delivered row with no in-production procedure is
                    // rejected. A row with deliverflag '0' and scrapflag '0' passes even though no
                    // procedure was joined.
                    if (Convert.ToString(row["scrapflag"]) == "1" ||
                        Convert.ToString(row["deliverflag"]) == "1" && Convert.ToString(row["procedureid"]) == "")
                    {
                        result.Status = ServiceResultStatus.Other;
                        result.Message = "此条码不是在产产品";
                        return result;
                    }
                }

                result.Data = dataset;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// 保存挂起信息
        /// </summary>
        /// <param name="user"></param>
        /// <param name="procedureids"></param>
        /// <param name="groutingdailydetailids"></param>
        /// <param name="remarks"></param>
        /// <returns></returns>
        public static ServiceResultEntity SaveSuspendProduct(SUserInfo user, int[] procedureids, int[] groutingdailydetailids, string remarks)
        {
            // Suspends every listed detail at every listed procedure, replacing any existing
            // suspension for the same pair. For each pair it deletes the current row, marks open
            // history rows as revoked by this user, then inserts a new current row and a new
            // history row. For example, 2 procedures and 3 detail ids give 6 pairs and 24
            // statements. If either array is empty, nothing is written and the empty transaction
            // is committed.
            IDBTransaction db = null;
            try
            {
                db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                // One GUID string is shared by every row written in this call, so the rows can be
                // grouped as one batch.
                var batchno = Guid.NewGuid().ToString();

                var deletesql = @"DELETE FROM TP_PM_ProductSuspend ps
 WHERE ps.groutingdailydetailid = :groutingdailydetailid
   AND ps.suspendprocedureid = :suspendprocedureid";
                // Only history rows with a null RevokeUserID are updated, so rows revoked earlier
                // keep their original revoke time and user. RevokeTime comes from the database
                // clock (sysdate).
                var revokesql = @"update TP_PM_ProductSuspendRecord r set RevokeTime=sysdate, RevokeUserID=:revokeuserid WHERE RevokeUserID is null and r.groutingdailydetailid = :groutingdailydetailid
   AND r.suspendprocedureid = :suspendprocedureid";
                var insertsql = @"INSERT INTO TP_PM_PRODUCTSUSPEND
  (GROUTINGDAILYDETAILID
  ,SUSPENDPROCEDUREID
  ,REMARKS
  ,SUSPENDBATCHNO
  ,ACCOUNTID
  ,CREATEUSERID)
VALUES
  (:GROUTINGDAILYDETAILID
  ,:SUSPENDPROCEDUREID
  ,:REMARKS
  ,:SUSPENDBATCHNO
  ,:ACCOUNTID
  ,:CREATEUSERID)";
                var insertrecordsql = @"INSERT INTO TP_PM_PRODUCTSUSPENDRecord
  (GROUTINGDAILYDETAILID
  ,SUSPENDPROCEDUREID
  ,REMARKS
  ,SUSPENDBATCHNO
  ,ACCOUNTID
  ,CREATEUSERID)
VALUES
  (:GROUTINGDAILYDETAILID
  ,:SUSPENDPROCEDUREID
  ,:REMARKS
  ,:SUSPENDBATCHNO
  ,:ACCOUNTID
  ,:CREATEUSERID)";

                // The nested loops form the full cross product of procedures and detail ids. This
                // differs from DeleteSuspendProduct, which pairs the arrays by index.
                foreach (var procedureid in procedureids)
                {
                    foreach (var groutingdailydetailid in groutingdailydetailids)
                    {
                        IDataParameter[] checkparameter = new OracleParameter[]{
                            new OracleParameter(":groutingdailydetailid",OracleDbType.Int32,groutingdailydetailid,ParameterDirection.Input),
                            new OracleParameter(":suspendprocedureid",OracleDbType.Int32,procedureid,ParameterDirection.Input)
                        };
                        IDataParameter[] revokeparameter = new OracleParameter[]{
                            new OracleParameter(":revokeuserid",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                            new OracleParameter(":groutingdailydetailid",OracleDbType.Int32,groutingdailydetailid,ParameterDirection.Input),
                            new OracleParameter(":suspendprocedureid",OracleDbType.Int32,procedureid,ParameterDirection.Input)
                        };
                        // Delete and revoke run before the inserts. After each pair, the current
                        // table holds exactly one row for that pair, and the history holds exactly
                        // one unrevoked row for it.
                        db.ExecuteNonQuery(deletesql, checkparameter);
                        db.ExecuteNonQuery(revokesql, revokeparameter);

                        // The same parameter array feeds both inserts, because the current table
                        // and the history table take identical columns in the same order.
                        IDataParameter[] parameter = new OracleParameter[]{
                            new OracleParameter(":GROUTINGDAILYDETAILID",OracleDbType.Int32,groutingdailydetailid,ParameterDirection.Input),
                            new OracleParameter(":SUSPENDPROCEDUREID",OracleDbType.Int32,procedureid,ParameterDirection.Input),
                            new OracleParameter(":REMARKS",OracleDbType.NVarchar2,remarks,ParameterDirection.Input),
                            new OracleParameter(":SUSPENDBATCHNO",OracleDbType.Varchar2,batchno,ParameterDirection.Input),
                            new OracleParameter(":ACCOUNTID",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                            new OracleParameter(":CREATEUSERID",OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                        };
                        db.ExecuteNonQuery(insertsql, parameter);


                        db.ExecuteNonQuery(insertrecordsql, parameter);
                    }
                }

                // One commit covers every pair. An exception anywhere skips the commit and reaches
                // the rethrow, and the finally disconnects a still-open transaction.
                db.Commit();
                db.Disconnect();
                return new ServiceResultEntity();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Disconnect();
                }
            }
        }

        /// <summary>
        /// 查询挂起产品
        /// </summary>
        /// <param name="user"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetSuspendProduct(SUserInfo user, string barcode)
        {
            // Lists the current suspensions of a barcode in the user's account. Each row carries
            // its suspend procedure, remarks, creator, creation time and a computed description of
            // where the product is now. Rows are ordered by the suspend procedure's display
            // number. When none exist, Message is set but Status stays at its default, and Data
            // still holds the empty DataSet.
            IDBConnection db = null;
            try
            {
                db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                db.Open();

                // The CASE order sets priority: scrapped at forming, then not yet delivered
                // ('注浆'), then the in-production procedure name, then the grade name from an
                // audited scrap record, then finished, else empty. The join conditions follow the
                // same chain. The finished table is searched only when no in-production row
                // exists, and scrap records only when neither exists, so a delivered product fills
                // at most one of these three sources. SEL is a constant 0 here.
                string sql = @"SELECT 0 AS SEL, gdd.barcode
      ,gdd.groutingmouldcode
      ,gdd.groutingdate
      ,gdd.goodscode
      ,gdd.usercode
      ,ps.groutingdailydetailid
      ,ps.suspendprocedureid
      ,sp.procedurename suspendprocedurename
      ,ps.remarks
      ,ps.Createtime
      ,u.usercode CREATEUSERCode
      ,case when gdd.scrapflag = '1' then '成型损坯'
            when gdd.deliverflag = '0' then '注浆' 
            when inp.barcode is not null then to_char(p.procedurename)
            when spp.barcode is not null then to_char(glt.goodsleveltypename) 
            when fp.barcode is not null then '生产完成'
            else '' end procedurename -- 当前工序
  FROM TP_PM_ProductSuspend ps
 INNER JOIN tp_pm_groutingdailydetail gdd
    ON gdd.groutingdailydetailid = ps.groutingdailydetailid
 INNER JOIN tp_pc_procedure sp
    ON ps.suspendprocedureid = sp.procedureid
 INNER JOIN tp_mst_user u
    ON u.userid = ps.CREATEUSERID
  LEFT JOIN  tp_pm_inproduction inp 
    ON gdd.deliverflag = '1' and inp.barcode = gdd.barcode
  LEFT JOIN  tp_pc_procedure p 
    ON p.procedureid = inp.procedureid
  LEFT JOIN tp_pm_finishedproduct fp 
    ON gdd.deliverflag = '1' and inp.barcode is null and fp.barcode = gdd.barcode
  LEFT JOIN  tp_pm_scrapproduct spp 
    ON gdd.deliverflag = '1' and inp.barcode is null and fp.barcode is null and spp.barcode = gdd.barcode
   AND spp.valueflag = '1'
   AND spp.auditstatus = 1
   AND spp.goodsleveltypeid <> 9
   AND spp.RECYCLINGFLAG = '0'
  LEFT JOIN  tp_sys_goodsleveltype glt 
    ON glt.goodsleveltypeid = spp.goodsleveltypeid
 WHERE gdd.barcode = :barcode
   AND ps.accountid = :accountid
 ORDER BY sp.displayno";
                IDataParameter[] parameter = new OracleParameter[]{
                    new OracleParameter(":accountid",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                    new OracleParameter(":barcode",OracleDbType.NVarchar2,barcode,ParameterDirection.Input)
                };
                var dataset = db.GetSqlResultToDs(sql, parameter);

                ServiceResultEntity result = new ServiceResultEntity();
                result.Data = dataset;
                // An empty result is not an error here. Only a message is added, and the DataSet
                // is still returned.
                if (dataset == null || dataset.Tables.Count == 0 || dataset.Tables[0].Rows.Count == 0)
                {
                    result.Message = "此条码没有可撤销的挂起信息";
                    return result;
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// 撤销挂起信息（直接从挂起表删除）
        /// </summary>
        /// <param name="user"></param>
        /// <param name="procedureids"></param>
        /// <param name="groutingdailydetailids"></param>
        /// <returns></returns>
        public static ServiceResultEntity DeleteSuspendProduct(SUserInfo user, int[] procedureids, int[] groutingdailydetailids)
        {
            // Revokes specific suspensions. procedureids[i] is paired with
            // groutingdailydetailids[i], so procedureids {5,7} with detail ids {100,200} revoke
            // only (100,5) and (200,7). The loop runs procedureids.Length times, so
            // groutingdailydetailids must be at least that long. Current rows are deleted, and
            // history rows stay, marked with revoke time and user.
            IDBTransaction db = null;
            try
            {
                db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
                var deletesql = @"DELETE FROM TP_PM_ProductSuspend ps
 WHERE ps.groutingdailydetailid = :groutingdailydetailid
   AND ps.suspendprocedureid = :suspendprocedureid";
                var revokesql = @"update TP_PM_ProductSuspendRecord r set RevokeTime=sysdate, RevokeUserID=:revokeuserid WHERE RevokeUserID is null and r.groutingdailydetailid = :groutingdailydetailid
   AND r.suspendprocedureid = :suspendprocedureid";

                // Each index builds fresh parameter arrays because the delete and the revoke bind
                // different pairs on every pass.
                for (int i = 0; i < procedureids.Length; i++)
                {
                    IDataParameter[] checkparameter = new OracleParameter[]{
                            new OracleParameter(":groutingdailydetailid",OracleDbType.Int32,groutingdailydetailids[i],ParameterDirection.Input),
                            new OracleParameter(":suspendprocedureid",OracleDbType.Int32,procedureids[i],ParameterDirection.Input)
                        };
                    IDataParameter[] revokeparameter = new OracleParameter[]{
                            new OracleParameter(":revokeuserid",OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                            new OracleParameter(":groutingdailydetailid",OracleDbType.Int32,groutingdailydetailids[i],ParameterDirection.Input),
                            new OracleParameter(":suspendprocedureid",OracleDbType.Int32,procedureids[i],ParameterDirection.Input)
                        };
                    db.ExecuteNonQuery(deletesql, checkparameter);
                    db.ExecuteNonQuery(revokesql, revokeparameter);
                }

                // All pairs are committed together. A failure on any index leaves nothing
                // committed by this call.
                db.Commit();
                db.Disconnect();
                return new ServiceResultEntity();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Disconnect();
                }
            }
        }

        /// <summary>
        /// 查询挂起记录
        /// </summary>
        /// <param name="user"></param>
        /// <param name="cre"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetAllSuspendProduct(SUserInfo user, ClientRequestEntity cre)
        {
            // Searches the suspension history, including revoked entries. It uses the same
            // current-position CASE as GetSuspendProduct and adds the revoke time as 'yyyy-mm-dd
            // hh24:mi:ss' text plus the revoker's code. The revoker join is a left join, so
            // unrevoked rows show nulls there. Rows are ordered by barcode, then by procedure
            // display number.
            IDBConnection db = null;
            try
            {
                db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                db.Open();

                // Every filter except account is optional: a null bound value makes its IS NULL
                // branch true and turns that filter off. Barcode and remarks match as substrings
                // through INSTR, so "123" matches barcode "A12345". Both date bounds are
                // inclusive.
                string sql = @"SELECT GDD.BARCODE,
       GDD.GROUTINGMOULDCODE,
       GDD.GROUTINGDATE,
       GDD.GOODSCODE,
       GDD.USERCODE GROUTINGUSERCODE,
       PSR.GROUTINGDAILYDETAILID,
       PSR.SUSPENDPROCEDUREID,
       SP.PROCEDURENAME SUSPENDPROCEDURENAME,
       PSR.REMARKS,
       PSR.CREATETIME,
       U.USERCODE CREATEUSERCODE,
       CASE
         WHEN GDD.SCRAPFLAG = '1' THEN
          '成型损坯'
         WHEN GDD.DELIVERFLAG = '0' THEN
          '注浆'
         WHEN INP.BARCODE IS NOT NULL THEN
          TO_CHAR(P.PROCEDURENAME)
         WHEN SPP.BARCODE IS NOT NULL THEN
          TO_CHAR(GLT.GOODSLEVELTYPENAME)
         WHEN FP.BARCODE IS NOT NULL THEN
          '生产完成'
         ELSE
          ''
       END PROCEDURENAME,
       TO_CHAR(PSR.REVOKETIME, 'yyyy-mm-dd hh24:mi:ss') AS REVOKETIME,
       REVOKEUSER.USERCODE REVOKEUSERCODE
  FROM TP_PM_PRODUCTSUSPENDRECORD PSR
 INNER JOIN TP_PC_PROCEDURE SP
    ON PSR.SUSPENDPROCEDUREID = SP.PROCEDUREID
 INNER JOIN TP_MST_USER U
    ON U.USERID = PSR.CREATEUSERID
 INNER JOIN TP_PM_GROUTINGDAILYDETAIL GDD
    ON GDD.GROUTINGDAILYDETAILID = PSR.GROUTINGDAILYDETAILID
  LEFT JOIN TP_PM_INPRODUCTION INP
    ON GDD.DELIVERFLAG = '1'
   AND INP.BARCODE = GDD.BARCODE
  LEFT JOIN TP_PC_PROCEDURE P
    ON P.PROCEDUREID = INP.PROCEDUREID
  LEFT JOIN TP_PM_FINISHEDPRODUCT FP
    ON GDD.DELIVERFLAG = '1'
   AND INP.BARCODE IS NULL
   AND FP.BARCODE = GDD.BARCODE
  LEFT JOIN TP_PM_SCRAPPRODUCT SPP
    ON GDD.DELIVERFLAG = '1'
   AND INP.BARCODE IS NULL
   AND FP.BARCODE IS NULL
   AND SPP.BARCODE = GDD.BARCODE
   AND SPP.VALUEFLAG = '1'
   AND SPP.AUDITSTATUS = 1
   AND SPP.GOODSLEVELTYPEID <> 9
   AND SPP.RECYCLINGFLAG = '0'
  LEFT JOIN TP_SYS_GOODSLEVELTYPE GLT
    ON GLT.GOODSLEVELTYPEID = SPP.GOODSLEVELTYPEID
  LEFT JOIN TP_MST_USER REVOKEUSER
    ON PSR.REVOKEUSERID = REVOKEUSER.USERID
 WHERE (:barcode IS NULL OR INSTR(GDD.BARCODE, :barcode) > 0)
   AND (:remarks IS NULL OR INSTR(PSR.REMARKS, :remarks) > 0)
   AND (:datefrom IS NULL OR PSR.CREATETIME >= :datefrom)
   AND (:dateend is null or psr.createtime <= :dateend)
   AND PSR.ACCOUNTID = :accountid
 ORDER BY GDD.BARCODE, SP.DISPLAYNO";
                // Values come from cre.Properties under lowercase keys, unlike the "BarCode" key
                // read by the grouting methods. A null value leaves the matching filter off.
                IDataParameter[] parameter = new OracleParameter[]{
                    new OracleParameter(":accountid",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                    new OracleParameter(":barcode",OracleDbType.NVarchar2,cre.Properties["barcode"],ParameterDirection.Input),
                    new OracleParameter(":remarks",OracleDbType.NVarchar2,cre.Properties["remarks"],ParameterDirection.Input),
                    new OracleParameter(":datefrom",OracleDbType.Date,cre.Properties["datefrom"],ParameterDirection.Input),
                    new OracleParameter(":dateend",OracleDbType.Date,cre.Properties["dateend"],ParameterDirection.Input)
                };
                var dataset = db.GetSqlResultToDs(sql, parameter);

                ServiceResultEntity result = new ServiceResultEntity();
                // Status becomes NoData for an empty result, but the DataSet is still placed in
                // Data.
                if (dataset == null || dataset.Tables.Count == 0 || dataset.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.NoData;
                }
                result.Data = dataset;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// 检查产品状态
        /// </summary>
        /// <param name="user"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public static ServiceResultEntity CheckQASpotCheck(SUserInfo user, string barcode)
        {
            // Reports the current state of a barcode. The state is returned as a code in
            // procedureid and a label in procedurename, plus the database time as CheckTime. When
            // the account has no detail row for the barcode, it returns Status Other with
            // "此条码为无效条码".
            IDBConnection db = null;
            try
            {
                db = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                db.Open();

                // The CASE branches run in order: not delivered gives -1; finished with FHUserID
                // set gives -3; finished otherwise gives -2; no in-production row gives -4;
                // anything else gives the real procedure id. For example, a delivered barcode with
                // a finished row but null FHUserID yields -2 '生产完成'. A delivered barcode missing
                // from both tables yields -4 labelled '损坯'.
                string sql = @"SELECT gdd.groutingdailydetailid
      ,gdd.barcode
      ,gdd.groutingmouldcode
      ,gdd.groutingdate
      ,gdd.goodscode
      ,gdd.usercode
      ,case when gdd.deliverflag='0' then -1 
            when fp.FHUserID is not null then -3 
            when fp.barcode is not null then -2 
            when inp.barcode is null then -4 
            else inp.procedureid end procedureid 
      ,case when gdd.deliverflag='0' then '未交坯' 
            when fp.FHUserID is not null then '成品交接' 
            when fp.barcode is not null then '生产完成' 
            when inp.barcode is null then '损坯' 
            else to_char(p.procedurename) end procedurename 
      ,sysdate CheckTime 
  FROM tp_pm_groutingdailydetail gdd
  LEFT JOIN tp_pm_inproduction inp
    ON inp.barcode = gdd.barcode
  LEFT JOIN tp_pc_procedure p
    ON p.procedureid = inp.procedureid
  LEFT JOIN TP_PM_FinishedProduct fp
    ON fp.barcode = gdd.barcode
 WHERE gdd.accountid = :accountid
   AND gdd.barcode = :barcode";
                IDataParameter[] parameter = new OracleParameter[]{
                    new OracleParameter(":accountid",OracleDbType.Int32,user.AccountID,ParameterDirection.Input),
                    new OracleParameter(":barcode",OracleDbType.NVarchar2,barcode,ParameterDirection.Input)
                };
                var dataset = db.GetSqlResultToDs(sql, parameter);

                ServiceResultEntity result = new ServiceResultEntity();
                // Any returned row counts as valid, whatever state code it carries. Only a barcode
                // unknown to this account is refused.
                if (dataset == null || dataset.Tables.Count == 0 || dataset.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.Other;
                    result.Message = "此条码为无效条码";
                    return result;
                }

                result.Data = dataset;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db != null && db.ConnState == ConnectionState.Open)
                {
                    db.Close();
                }
            }
        }
    }
}
