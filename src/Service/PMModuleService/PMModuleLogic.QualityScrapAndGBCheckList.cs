/*
 * Marks grouting detail rows as scrapped or not scrapped, and serves read-only queries for
 * production data and grouting check sheets. SaveScrapKm does all its work in one transaction. It
 * first confirms that the grouting daily header still carries the client's timestamp, then updates
 * each modified detail row that passes its checks, gathers notices for rows it skips, and commits
 * once at the end. Each read method opens its own connection, runs parameterized Oracle queries
 * limited to the caller's account, and closes the connection in finally. Results go back as
 * DataSet tables that callers read by position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CMNModuleService;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Constant = Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    public static partial class PMModuleLogic
    {
        #region 质量报损

        /// <summary>
        /// 质量报损单保存(可批量)
        /// </summary>
        /// <param name="cre"></param>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity SaveScrapKm(ClientRequestEntity cre, SUserInfo userInfo)
        {
            // Stays null until the transaction is created, so the catch and finally blocks test
            // for null; an early return on bad input therefore skips rollback and disconnect.
            IDBTransaction dbTransaction = null;
            string sSql = string.Empty;

            //获取客户端值
            DataSet dsClient = cre.Data;
            try
            {
                var result = new ServiceResultEntity();

                // Table 0 must carry the grouting daily header and table 1 the detail rows, each
                // with at least one row. Otherwise the method returns InvalidParam before any
                // database access.
                if (dsClient == null || dsClient.Tables.Count < 2
                || dsClient.Tables[0].Rows.Count < 1
                || dsClient.Tables[1].Rows.Count < 1
                )
                {
                    result.Status = Constant.ServiceResultStatus.InvalidParam;
                    return result;
                }

                // 创建数据库访问对象
                dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                var ret = 0;

                // Only the first header row is checked; any further rows in table 0 are ignored.
                var groutingDailyRow = dsClient.Tables[0].Rows[0];

                //数据验证
                sSql = @"SELECT GroutingDailyID " +
                                   @"  FROM TP_PM_GroutingDaily WHERE GroutingDailyID = :GroutingDailyID " +
                                   @"   AND OPTimeStamp = :OPTimeStamp " +
                                   @"   AND ValueFlag = '" + (int)Constant.ValueFlag.Valid + @"'";

                // Optimistic concurrency check: the header must still exist, be valid and carry
                // the same OPTimeStamp the client loaded. If another save has changed the
                // timestamp, the query returns null and no detail row is touched.
                var groutingDailyID = dbTransaction.GetSqlResultToObj(sSql, new OracleParameter[]{
                    new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingDailyRow["GroutingDailyID"], ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, groutingDailyRow["OPTimeStamp"], ParameterDirection.Input)
                });
                if (groutingDailyID == null)
                {
                    // Modified tells the client its copy of the header is stale; Commit is not
                    // reached on this path, and finally still disconnects.
                    result.Status = Constant.ServiceResultStatus.Modified;
                    return result;
                }

                // Collects one notice per skipped row, joined with no separator. For example,
                // moulds A and B both ungrouted give "模具：A未注浆模具：B未注浆".
                string message = string.Empty;
                //主表数据（质量报损单）
                foreach (DataRow row in dsClient.Tables[1].Rows)
                {
                    //判断是否是修改操作
                    if (row.RowState != DataRowState.Modified)
                        continue;

                    #region ==校验==

                    // Only rows whose RowState is Modified reach this point. The lookup is limited
                    // to the caller's AccountID, so a detail ID from another account returns no
                    // row and is treated as missing.
                    sSql = @" SELECT GroutingFlag,DeliverFlag,ScrapFlag,GroutingMouldCode
 FROM TP_PM_GroutingDailyDetail 
 WHERE AccountID = :AccountID
 AND GroutingDailyDetailID = :GroutingDailyDetailID
";

                    OracleParameter[] oracleParametersJudge = {
                        new OracleParameter(":AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input),
                        new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, row["GroutingDailyDetailID"], ParameterDirection.Input),
                    };

                    var dtJudge = dbTransaction.GetSqlResultToDt(sSql, oracleParametersJudge);
                    // A missing detail row ends the whole call at once with Status Succeed and
                    // Result -99. Commit is never reached, so earlier updates in this loop are
                    // left uncommitted by this method.
                    if (dtJudge.Rows.Count == 0)
                    {
                        result.Status = Constant.ServiceResultStatus.Succeed;
                        result.Result = -99;
                        return result;
                    }
                    // A row that is not yet grouted or is already delivered is skipped with a
                    // notice rather than failing the batch. The grouting check wins when both
                    // apply. Result holds the code of the last skipped row. For example, with rows
                    // A (ungrouted), B (delivered) and C (valid), only C is updated, Result ends
                    // as -101 and the message names A and B.
                    if ("0".Equals(dtJudge.Rows[0]["GroutingFlag"]))
                    {
                        result.Result = -100;
                        message +=  "模具：" +  dtJudge.Rows[0]["GroutingMouldCode"] + "未注浆";

                    }
                    else if ("1".Equals(dtJudge.Rows[0]["DeliverFlag"]))
                    {
                        result.Result = -101;
                        message +=  "模具：" +  dtJudge.Rows[0]["GroutingMouldCode"] + "已经交坯";
                    }
                    else
                    {
                        #endregion

                        //创建参数集合
                        sSql = "UPDATE TP_PM_GroutingDailyDetail " +
                                 @"  SET ScrapFlag = :ScrapFlag,
        ScrapTime = case when :ScrapFlag= '1' and ScrapFlag = '0' then sysdate when :ScrapFlag= '0' then null else ScrapTime end,
        ScrapUser = case when :ScrapFlag= '1' and ScrapFlag = '0' then :UpdateUserID when :ScrapFlag= '0' then null else ScrapUser end,
        ScrapType = :ScrapType,
        SReasonID = :SReasonID,
        Remarks = :Remarks,
       UpdateUserID = :UpdateUserID" +
                                 " WHERE GroutingDailyDetailID = :GroutingDailyDetailID";

                        // The CASE expressions set ScrapTime and ScrapUser only when the flag
                        // changes from 0 to 1, clear them when the new flag is 0, and keep them
                        // when a scrapped row is saved as scrapped again. ScrapType is always
                        // written as "0". The UPDATE has no account filter of its own and relies
                        // on the account-limited check above.
                        OracleParameter[] oracleParameters = {
                                                             new OracleParameter(":ScrapFlag", OracleDbType.Char, row["ScrapFlag"], ParameterDirection.Input),
                                                             new OracleParameter(":ScrapType", OracleDbType.Char, "0", ParameterDirection.Input),
                                                             new OracleParameter(":SReasonID", OracleDbType.Int32, row["SReasonID"], ParameterDirection.Input),
                                                             new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, row["GroutingDailyDetailID"], ParameterDirection.Input),
                                                             new OracleParameter(":Remarks", OracleDbType.NVarchar2, row["Remarks"], ParameterDirection.Input),
                                                             new OracleParameter(":UpdateUserID", OracleDbType.Int32, userInfo.UserID, ParameterDirection.Input)
                                                         };

                        //执行更新
                        ret = dbTransaction.ExecuteNonQuery(sSql, oracleParameters);
                        // An update that affects no row aborts the call with InvalidParam and
                        // without committing.
                        if (ret <= 0)
                        {
                            result.Status = Constant.ServiceResultStatus.InvalidParam;
                            return result;
                        }
                    }
                    
                }
                // Message is left unset when every modified row was updated, so clients see text
                // only for skipped rows.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    result.Message = message;
                }
                // A single commit covers every row updated in the loop, including when some rows
                // were skipped with -100 or -101.
                dbTransaction.Commit();

                return result;
            }
            catch (Exception e)
            {
                // Rollback runs only while the connection is still open; the exception is then
                // rethrown to the caller.
                if (dbTransaction != null && dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                }
                throw e;
            }
            finally
            {
                //断开数据库连接
                if (dbTransaction != null && dbTransaction.ConnState == ConnectionState.Open)
                {
                    // Runs on every exit path, including the early returns above, whenever the
                    // transaction exists and its connection is open.
                    dbTransaction.Disconnect();
                }
            }
        }

        /// <summary>
        /// 按工序查询生产数据
        /// </summary>
        /// <param name="user"></param>
        /// <param name="cre"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetProductionData8(SUserInfo user, ClientRequestEntity cre)
        {
            // Declared outside try so that finally can close it; it stays null if creation fails.
            IDBConnection conn = null;

            try
            {
                conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                conn.Open();

                // Returns valid production rows for one procedure in the caller's account, with
                // lookup names joined in. inprocedurename is the barcode's current in-production
                // procedure, and procedurename comes from the database function
                // fun_rpt_getprevprocedureidall. A null text filter disables that filter;
                // otherwise it is a substring match through instr. An OrganizationID of 0 or null
                // disables the organization filter. CreateTime must lie in the half-open range
                // [begindate, enddate), so begin and end at two consecutive midnights cover
                // exactly one day. A row is shown when the caller created it, or when the caller
                // has a type-4 purview row whose PurviewID is -1 or the row's creator.
                string strSql = @"SELECT pd.CreateTime
      ,pd.UpdateTime
      ,pd.ProductionDataID
      ,pd.ProductionLineCode
      ,pd.BarCode
      ,pd.GoodsCode
      ,pd.GoodsName
      ,pd.UserCode
      ,pd.IsPublicBody
      ,decode(pd.ProcedureModel, '1', '计数模型', '检验模型') AS ProcedureModel
      ,pmt.ProcedureModelTypeName
      ,org.OrganizationName
      ,gt.GoodsTypeName
      ,u.usercode AS barusercode
      ,pd.GroutingUserCode
      ,pd.GroutingMouldCode
      ,pd.GroutingDate
      ,pd.GroutingNum
      ,u.username AS barusername
      ,REPLACE((l.Logoname || '[' || l.Logocode || ']'), '[]', '') AS LogoCodeName
      ,pd.SpecialRepairFlag
      ,pcp.procedurename inprocedurename
      ,(SELECT pp.procedurename
          FROM tp_pc_procedure pp
         WHERE pp.procedureid =
               fun_rpt_getprevprocedureidall(pd.productiondataid, pd.barcode)) procedurename
  FROM TP_PM_ProductionData pd
  LEFT JOIN tp_pm_inproduction inp
    ON inp.barcode = pd.barcode
  LEFT JOIN tp_pc_procedure pcp
    ON pcp.procedureid = inp.procedureid
  LEFT JOIN TP_SYS_ProcedureModelType pmt
    ON pd.ModelType = pmt.PROCEDUREMODELTYPEID
  LEFT JOIN TP_MST_ORGANIZATION org
    ON pd.OrganizationID = org.OrganizationID
  LEFT JOIN TP_MST_Goods g
    ON pd.GoodsID = g.GoodsID
  LEFT JOIN TP_MST_GoodsType gt
    ON g.GoodsTypeID = gt.GoodsTypeID
  LEFT JOIN TP_MST_USER u
    ON pd.Createuserid = u.userid
  LEFT JOIN TP_MST_Logo l
    ON pd.logoid = l.logoid
 WHERE pd.accountID = :accountID and pd.ValueFlag = '1'
   AND pd.ProcedureID = :procedureID
   AND (:barCode IS NULL OR :barCode IS NULL OR
       instr(pd.BarCode, :barCode) > 0)
   AND (:goodsCode IS NULL OR :goodsCode IS NULL OR
       instr(pd.goodsCode, :goodsCode) > 0)
   AND (:goodsName IS NULL OR :goodsName IS NULL OR
       instr(pd.goodsName, :goodsName) > 0)
   AND (:userCode IS NULL OR :userCode IS NULL OR
       instr(pd.userCode, :userCode) > 0)
   AND (:organizationID = 0 OR :organizationID IS NULL OR
       pd.organizationID = :organizationID)
   AND (pd.CreateTime >= :begindate AND pd.CreateTime < :enddate)
   AND (pd.CreateUserID = :currentUserID OR EXISTS
        (SELECT 1
           FROM TP_MST_UserPurview up
          WHERE up.PurviewType = 4
            AND (up.PurviewID = -1 OR up.PurviewID = pd.CreateUserID)
            AND up.UserId = :currentUserID))
   AND (:goodstypecode IS NULL OR :goodstypecode IS NULL OR
       instr(gt.goodstypecode, :goodstypecode) > 0)";
                // Values are taken directly from cre.Properties; null values turn the optional
                // filters off as described in the SQL.
                IDataParameter[] dataParameter ={
                                          new OracleParameter(":procedureID", OracleDbType.Int32,cre.Properties["ProcedureID"], ParameterDirection.Input),
                                          new OracleParameter(":barCode", OracleDbType.Varchar2, cre.Properties["BarCode"], ParameterDirection.Input),
                                          new OracleParameter(":goodsCode", OracleDbType.Varchar2, cre.Properties["GoodsCode"], ParameterDirection.Input),
                                          new OracleParameter(":goodsName", OracleDbType.Varchar2, cre.Properties["GoodsName"], ParameterDirection.Input),
                                          new OracleParameter(":userCode", OracleDbType.Varchar2, cre.Properties["UserCode"], ParameterDirection.Input),
                                          new OracleParameter(":organizationID", OracleDbType.Int32, cre.Properties["OrganizationID"], ParameterDirection.Input),
                                          new OracleParameter(":begindate", OracleDbType.Date, cre.Properties["BeginDate"], ParameterDirection.Input),
                                          new OracleParameter(":enddate", OracleDbType.Date, cre.Properties["EndDate"], ParameterDirection.Input),
                                          new OracleParameter(":accountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                          new OracleParameter(":currentUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                          new OracleParameter(":goodstypecode", OracleDbType.Varchar2, cre.Properties["GoodsTypeCode"], ParameterDirection.Input)
                                      };

                // Table 0 of the result is this query's table, and it is attached even when it has
                // no rows.
                DataTable dt = conn.GetSqlResultToDt(strSql, dataParameter);

                var result = new ServiceResultEntity();
                result.Data = new DataSet();
                result.Data.Tables.Add(dt);
                // An empty result is reported as NoData but still returns the empty table, so
                // clients can bind columns.
                if (dt == null || dt.Rows.Count == 0)
                {
                    result.Status = Constant.ServiceResultStatus.NoData;
                    return result;
                }

                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Closing only an open connection avoids acting on one that never opened or has
                // already closed.
                if (conn != null && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        #endregion
        /// <summary>
        /// 获取盘点单信息
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <param name="cre"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetGBCheckedList(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            var result = new ServiceResultEntity();

            // Created before try, so finally can use it without a null check; if creation throws,
            // there is nothing to close.
            var iConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                iConn.Open();

                // Lists the account's valid check sheets, newest ID first. The ID and number are
                // aliased as inCheckedID and inCheckedNo, and callers read those column names. The
                // cre argument is not read.
                string sqlStr = "select GBCheckedID inCheckedID,GBCheckedNo inCheckedNo,AccountDate,Remarks from TP_PM_GroutingChecked where accountid=:accountid and ValueFlag=1 order by GBCheckedID desc";
                var parameters = new List<OracleParameter>();
                parameters.Add(new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input));
                result.Data = iConn.GetSqlResultToDs(sqlStr, parameters.ToArray());

                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //断开数据库连接
                if (iConn.ConnState == ConnectionState.Open)
                {
                    iConn.Close();
                }
            }
        }

        /// <summary>
        /// 获取盘点表List
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <param name="cre"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetAllGBCheckList(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            var result = new ServiceResultEntity();

            var iConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                iConn.Open();

                // Each filter is optional and is ignored when its parameter is null. The date
                // bounds are both inclusive and are compared against the full createtime value.
                // The number, name and remarks filters are substring matches. The creator's code
                // and name are joined through LEFT JOIN, so sheets whose creator is missing from
                // the user table are still listed.
                string sqlStr = @"SELECT gbc.gbcheckedid
      ,gbc.gbcheckedno
      ,gbc.gbcheckname
      ,gbc.remarks
      ,gbc.createtime
      ,u.usercode      CreateUserCode
      ,u.username      CreateUserName
  FROM TP_PM_GroutingChecked gbc
  LEFT JOIN tp_mst_user u
    ON u.userid = gbc.createuserid
 WHERE gbc.valueflag = '1'
   AND gbc.accountid = :accountid
   AND (:datebegin IS NULL OR gbc.createtime >= :datebegin)
   AND (:dateend IS NULL OR gbc.createtime <= :dateend)
   AND (:gbcheckedno IS NULL OR  instr(gbc.gbcheckedno, :gbcheckedno) > 0)
   AND (:gbcheckname IS NULL OR   instr(gbc.gbcheckname, :gbcheckname) > 0)
   AND (:remarks IS NULL OR  instr(gbc.remarks, :remarks) > 0) ORDER BY gbcheckedid desc";

                // Values come from lower-case property keys, unlike the other methods in this
                // file, which use PascalCase keys.
                OracleParameter[] oracleParameters = {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
                    new OracleParameter(":datebegin", OracleDbType.Date, cre.Properties["datebegin"], ParameterDirection.Input),
                    new OracleParameter(":dateend", OracleDbType.Date, cre.Properties["dateend"], ParameterDirection.Input),
                    new OracleParameter(":gbcheckedno", OracleDbType.NVarchar2, cre.Properties["gbcheckedno"], ParameterDirection.Input),
                    new OracleParameter(":gbcheckname", OracleDbType.NVarchar2, cre.Properties["gbcheckname"], ParameterDirection.Input),
                    new OracleParameter(":remarks", OracleDbType.NVarchar2, cre.Properties["remarks"], ParameterDirection.Input)
                                         
                };

                // The whole result set becomes the response DataSet; an empty match gives an empty
                // table with no special status.
                result.Data = iConn.GetSqlResultToDs(sqlStr, oracleParameters);

                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //断开数据库连接
                if (iConn.ConnState == ConnectionState.Open)
                {
                    iConn.Close();
                }
            }
        }
        /// <summary>
        /// 盘点详细数据
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <param name="cre"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetAllGBCheckDetail(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            #region 初始化变量
            // CheckedID is converted before try; Convert.ToInt32 turns a null property into 0,
            // which matches no sheet and yields empty tables.
            var serviceResult = new ServiceResultEntity();
            //盘点表
            int checkedid = Convert.ToInt32(cre.Properties["CheckedID"]);
            #endregion
            IDBConnection iConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                serviceResult.Data = new DataSet();
                iConn.Open();
                //盘点人
                var sqlStr = @"SELECT gbu.gbcheckedid, u.userid, u.usercode, u.username
  FROM Tp_Pm_Gbcheckeduser gbu
  LEFT JOIN tp_mst_user u
    ON u.userid = gbu.userid
 WHERE gbu.gbcheckedid = :gbcheckedid
   AND EXISTS (SELECT 1
          FROM TP_PM_GroutingChecked gbc
         WHERE gbc.gbcheckedid = gbu.gbcheckedid
           AND gbc.accountid = :accountid)";

                var oracleParameters = new[] {
    
                //头结构
                new OracleParameter(":gbcheckedid", OracleDbType.Int32, checkedid, ParameterDirection.Input),
                new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
            };

                // Named UserTable; the four detail tables added later keep default names, so
                // clients read them by position.
                var dt1 = iConn.GetSqlResultToDt(sqlStr, oracleParameters);
                dt1.TableName = "UserTable";
                serviceResult.Data.Tables.Add(dt1);

                // Lists the sheet's detail rows for one check flag. Each row's current stage is
                // chosen in this order: grouting scrap first, then the in-production procedure,
                // then an audited, valid, non-recycled scrap product whose level type is not 9,
                // then finished product. The joins are chained so that finished product is joined
                // only when there is no in-production row, and scrap only when there is neither.
                // This gives each barcode at most one source. sel is a constant 0 column.
                sqlStr = @"SELECT 0 sel
      ,gbcd.GBCheckedID -- 盘点单ID
      ,gbcd.BarCode -- 产品条码
      ,gbcd.GBCheckedNo -- 盘点单号
      ,gbcd.GroutingLineCode -- 成型生产线编码
      ,gbcd.GroutingLineName -- 成型生产线名称
      ,gbcd.GroutingDate -- 注浆日期
      ,gbcd.GroutingMouldCode -- 注浆模具编号
      ,gbcd.GroutingBatchNo -- 注浆批次
      ,gbcd.UserCode -- 注浆工号编码
      ,gbcd.GoodsCode -- 产品编码
      ,gbcd.GoodsName -- 产品名称
      ,gbcd.GroutingCount -- 注浆次数
      ,gbcd.ScrapFlag -- 损坯标识
      ,gbcd.ScrapTime -- 损坯时间
      ,SUser.usercode   ScrapUsercode -- 损坯工号
      ,gbcd.IsPublicBody -- 公坯标识
      ,gbcd.DeliverFlag -- 交坯标识
      ,gbcd.DeliverTime -- 交坯时间
      ,gbcd.DeliverUserCode -- 交坯工号
      ,gbcd.Remarks -- 备注
      ,gbcd.GBCheckedFlag -- 盘点标识
      ,gbcd.CheckedDate -- 盘点时间
      ,CUser.usercode CheckedUserCode -- 盘点工号
      ,case when gdd.scrapflag = '1' then '成型损坯'
            when inp.barcode is not null then to_char(p.procedurename) 
            when sp.barcode is not null then to_char(glt.goodsleveltypename) 
            when fp.barcode is not null then '生产完成' else '' end procedurename -- 当前工序
      ,case when gdd.scrapflag = '1' then gdd.scraptime 
            when inp.barcode is not null then inp.PROCEDURETIME 
            when sp.barcode is not null then sp.auditdate 
            when fp.barcode is not null then fp.createtime else null end PROCEDURETIME -- 当前工序时间
  FROM tp_pm_gbcheckeddetail gbcd
 INNER JOIN tp_pm_groutingdailydetail gdd
    ON gdd.groutingdailydetailid = gbcd.groutingdailydetailid
  LEFT JOIN tp_mst_user SUser
    ON SUser.userid = gbcd.ScrapUser
  LEFT JOIN tp_mst_user CUser
    ON CUser.userid = gbcd.CheckedUserID
  LEFT JOIN  tp_pm_inproduction inp 
    ON inp.barcode = gdd.barcode
  LEFT JOIN tp_pm_finishedproduct fp 
    ON inp.barcode is null and fp.barcode = gdd.barcode
  LEFT JOIN  tp_pm_scrapproduct sp 
    ON inp.barcode is null and fp.barcode is null and sp.barcode = gdd.barcode
   AND sp.valueflag = '1'
   AND sp.auditstatus = 1
   AND sp.goodsleveltypeid <> 9
   AND sp.RECYCLINGFLAG = '0'
  LEFT JOIN  tp_sys_goodsleveltype glt 
    ON glt.goodsleveltypeid = sp.goodsleveltypeid
  LEFT JOIN  tp_pc_procedure p 
    ON p.procedureid = inp.procedureid
 WHERE gbcd.gbcheckedid = :gbcheckedid
   AND gbcd.gbcheckedflag = :gbcheckedflag
   AND EXISTS (SELECT 1
          FROM TP_PM_GroutingChecked gbc
         WHERE gbc.gbcheckedid = gbcd.gbcheckedid
           AND gbc.accountid = :accountid)";
                 // Reused for all four detail queries; the flag parameter must stay at index 0
                 // because later steps change only oracleParameters[0].
                 oracleParameters = new[] {
                //头结构
                new OracleParameter(":gbcheckedflag", OracleDbType.Int32, 0, ParameterDirection.Input),
                new OracleParameter(":gbcheckedid", OracleDbType.Int32, checkedid, ParameterDirection.Input),
                new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
            };


                // The result holds tables in a fixed order: Tables[0] is the users, and Tables[1]
                // to Tables[4] are the detail rows with gbcheckedflag 0, 1, 2 and 3.
                serviceResult.Data.Tables.Add(iConn.GetSqlResultToDt(sqlStr, oracleParameters));

                // The same SQL is run again with only the flag value changed; the sheet ID and
                // account parameters are unchanged.
                oracleParameters[0].Value = 1;
                serviceResult.Data.Tables.Add(iConn.GetSqlResultToDt(sqlStr, oracleParameters));

                oracleParameters[0].Value = 2;
                serviceResult.Data.Tables.Add(iConn.GetSqlResultToDt(sqlStr, oracleParameters));
                oracleParameters[0].Value = 3;
                serviceResult.Data.Tables.Add(iConn.GetSqlResultToDt(sqlStr, oracleParameters));
                return serviceResult;
            }
            catch (Exception e)
            {
                // Rethrown unchanged; the connection is still closed in finally.
                throw e;
            }
            finally
            {
                //断开数据库连接
                if (iConn.ConnState == ConnectionState.Open)
                {
                    iConn.Close();
                }
            }
        }

        /// <summary>
        /// 获取单条盘点单信息（修改、查看）
        /// </summary>
        /// <param name="sUserInfo">用户信息</param>
        /// <param name="cre">请求对象</param>
        /// <returns>响应对象</returns>
        public static ServiceResultEntity GetGBCheckedInfoForUpdate(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            #region 初始化变量
            var serviceResult = new ServiceResultEntity();
            //盘点表
            int checkedid = Convert.ToInt32(cre.Properties["CheckedID"]);
            #endregion
            IDBConnection iConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                iConn.Open();
                //盘点表
                var sqlStr = @"SELECT gbc.gbcheckedid, gbc.gbcheckedno, gbc.gbcheckname, gbc.remarks
  FROM TP_PM_GroutingChecked gbc
 WHERE gbc.gbcheckedid = :gbcheckedid
   AND gbc.accountid = :accountid";

                // Shared by both queries below, which bind the same two names.
                var oracleParameters = new[] {
                //头结构
                new OracleParameter(":gbcheckedid", OracleDbType.Int32, checkedid, ParameterDirection.Input),
                new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
            };
                // Tables[0] is the sheet header, limited to the caller's account; a sheet from
                // another account gives an empty header table.
                serviceResult.Data = iConn.GetSqlResultToDs(sqlStr, oracleParameters);
                //盘点人
                sqlStr = @"SELECT u.userid, u.usercode, u.username
  FROM Tp_Pm_Gbcheckeduser gbu
 INNER JOIN tp_mst_user u
    ON u.userid = gbu.userid
 WHERE gbu.gbcheckedid = :gbcheckedid
   AND EXISTS (SELECT 1
          FROM TP_PM_GroutingChecked gbc
         WHERE gbc.gbcheckedid = gbu.gbcheckedid
           AND gbc.accountid = :accountid) ORDER BY u.usercode";
                // Tables[1] is the sheet's users, ordered by code. The INNER JOIN drops user IDs
                // missing from tp_mst_user, whereas GetAllGBCheckDetail keeps them through a LEFT
                // JOIN. The EXISTS clause also empties this table when the sheet belongs to
                // another account.
                serviceResult.Data.Tables.Add(iConn.GetSqlResultToDt(sqlStr, oracleParameters));
                return serviceResult;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //断开数据库连接
                if (iConn.ConnState == ConnectionState.Open)
                {
                    iConn.Close();
                }
            }
        }
    }
}
