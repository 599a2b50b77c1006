/*
 * Edits or backs out a semi-inspection rework registration for one barcode that is still in
 * production. EditSemiRework locks the in-production row and checks its state, then confirms the
 * caller registered the current record. It then marks that record, its defects and their
 * responsibility rows as invalid, and inserts a replacement under new sequence IDs, built from the
 * locked row plus the submitted defects. Finally it points the in-production row at the new ID.
 * CancelSemiRework runs the same state checks, flags the record as backed out and clears the
 * rework fields on the in-production row. Each call uses its own transaction, which is committed
 * only after its last write.
 */
using System;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// 生产模块
    /// </summary>
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// 修改半检返修登记单
        /// </summary>
        /// <param name="entityobj"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity EditSemiRework(SemiReworkEntity entityobj, SUserInfo sUserInfo)
        {
            // The transaction object is created before the try so that the finally block can reach
            // it. It is connected only after input validation passes, so a malformed request
            // returns without opening a connection.
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                //1.0 初始化返回
                ServiceResultEntity result = new ServiceResultEntity();
                // A result of 1 means success. Each rejection below replaces it with its own
                // negative code, from -1 to -7, and returns before anything is written.
                result.Result = 1;
                //2.0 数据验证
                if (entityobj == null || string .IsNullOrWhiteSpace (entityobj.BarCode )||entityobj .SemiReworkDefects ==null ||entityobj .SemiReworkDefects .Count ==0)
                {
                    // A null entity, a blank barcode, or a null or empty defect list all give -1
                    // without touching the database, so an edit must carry at least one defect.
                    result.Result = -1;
                    result.Message = "数据错误";
                    return result;
                }
                //3.0 连接数据库
                db.Connect();
                string barcode = entityobj.BarCode;
                /**3.1 验证条码：
                a)判断条码对应记录是否存在InProductionID为空；
                b)验证产品状态：
                1)验证InScrapFlag=0，不等于得话提示条码报损待审批
                a)验证KilnCarID为空，不为空得则继续提示条码已经在窑车KilnCarName；
                2)验证IsReworkFlag=1，是则提示条码已半检返工；
                3)验证IsReworkFlag=2，不等于则提示条码未半检返修；
                4)验证实体内的semicheckid与对应InProduction记录中得SemiCheckID一致，不一致则提示条码已重新登记半检返修，不可编辑
                **/
                string strSql = "select p.*,u.usercode from TP_PM_InProduction p inner join tp_mst_user u on u.userid=p.userid where p.BarCode=:BarCode for update";
                OracleParameter[] oracleParameters = new OracleParameter[] { new OracleParameter(":BarCode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input) };
                // The join adds the user code of the in-production row's user, which is copied
                // into the new record later. The "for update" locks the row, so a concurrent edit
                // or cancel of the same barcode waits until this transaction ends.
                DataTable resultDt = db.GetSqlResultToDt(strSql, oracleParameters);
                if (resultDt == null || resultDt.Rows .Count ==0)
                {
                    result.Result = -1;
                    result.Message = "条码[" + barcode + "]不在在产流程";
                    return result;
                }
                // Only the first returned row is used. Its columns are read by the checks below
                // and again by the insert of the replacement record.
                DataRow dr = resultDt.Rows[0];
                // Flags are compared as strings, so a DBNull column becomes "" and is treated as
                // "not 1". Only the exact value "1" rejects the request with -2.
                if (dr["InScrapFlag"].ToString() == "1")
                {
                    result.Result = -2;
                    result.Message = "条码[" + barcode + "]已经报损待审批";
                    return result;
                }
                // Any non-empty KilnCarID rejects with -3. KilnCarName is read from the same row
                // for the message.
                if (!string.IsNullOrEmpty(dr["KilnCarID"].ToString()))
                {
                    result.Result = -3;
                    result.Message = "条码[" + barcode + "]已经在窑车[" + dr["KilnCarName"].ToString() + "]";
                    return result;
                }
                // IsReworkFlag "1" is rejected with -4 here, before the more general test below,
                // so that state gets its own code.
                if (dr["IsReworkFlag"].ToString() == "1")
                {
                    result.Result = -4;
                    result.Message = "条码[" + barcode + "]已半检返工";
                    return result;
                }
                // Only "2" gets past this point. For example, "0" or a null flag (read as "")
                // gives -5.
                if (dr["IsReworkFlag"].ToString() != "2")
                {
                    result.Result = -5;
                    result.Message = "条码[" + barcode + "]未半检返修";
                    return result;
                }
                // The request must name the registration currently stored in SemiCheckID,
                // otherwise it gets -6. Because every edit replaces the record under a new ID, a
                // client holding an older ID is stopped here. A null SemiCheckID makes
                // Convert.ToInt32 throw, and that exception leaves the method.
                if (Convert .ToInt32(dr["SemiCheckID"]) != entityobj .SemiReworkID)
                {
                    result.Result = -6;
                    result.Message = "条码[" + barcode + "]已重新登记半检返修";
                    return result;
                }

                //4.0 验证登记人与记录中人员是否一致
                string registrantCount = db.GetSqlResultToStr(@"
                    SELECT
	                    count( SEMIREWORKID ) 
                    FROM
	                    TP_PM_SEMIREWORK 
                    WHERE
	                    SEMIREWORKID = :SemiReworkID 
	                    AND SEMIREWORKUSERCODE = :UserCode
                "
                        , new OracleParameter[] {
                            new OracleParameter(":SemiReworkID", OracleDbType .Int32 ,entityobj .SemiReworkID ,ParameterDirection.Input),
                            new OracleParameter(":UserCode", OracleDbType .NVarchar2 ,sUserInfo .UserCode ,ParameterDirection.Input)
                        });
                //4.1 存在
                if (registrantCount == "1")
                {
                    //a)删除原记录的缺陷责任信息
                    oracleParameters = new OracleParameter[] { 
                            new OracleParameter(":userid", OracleDbType .Int32 ,sUserInfo .UserID ,ParameterDirection.Input),
                            new OracleParameter(":SemiReworkID", OracleDbType .Int32 ,entityobj .SemiReworkID ,ParameterDirection.Input),
                        };
                    // This branch runs only when the count query returns exactly "1", meaning a
                    // TP_PM_SEMIREWORK row matches both the requested ID and the caller's user
                    // code. The old data is not deleted. Its responsibility, defect and header
                    // rows get valueflag '0' plus the update time and user.
                    strSql = @"update TP_PM_SemiReworkRPS
   set valueflag = '0', UpdateTime = sysdate, UpdateUserID = :userid
 where SemiReworkID = :SemiReworkID";
                    // The same two-parameter array, user ID then SemiReworkID, is reused for all
                    // three updates. It is listed in the order the placeholders appear.
                    db.ExecuteNonQuery(strSql, oracleParameters);
                    //b)删除原记录及其下属细节
                    strSql = @"update TP_PM_SemiReworkDefect
   set valueflag = '0', UpdateTime = sysdate, UpdateUserID = :userid
 where SemiReworkID = :SemiReworkID";
                    db.ExecuteNonQuery(strSql, oracleParameters);
                    strSql = @" update TP_PM_SemiRework
   set valueflag = '0', UpdateTime = sysdate, UpdateUserID = :userid
 where SemiReworkID = :SemiReworkID";
                    // The header row is flagged last. After this the old registration and all of
                    // its detail rows carry valueflag '0' under the old ID.
                    db.ExecuteNonQuery(strSql, oracleParameters);
                }
                else
                {
                    // Any count other than "1", including zero, gives -7. Nothing has been written
                    // yet on this path.
                    result.Result = -7;
                    result.Message = "条码[" + barcode + "]不是本人登记的半检返修，不可编辑";
                    return result;
                }
                //5.0 创建半检返修记录
                strSql = "select SEQ_PM_SemiRework_ID.nextval from dual";
                // The replacement record takes a new ID from the sequence instead of reusing the
                // old one. The in-production update at the end stores this new ID, which is what
                // makes check -6 reject the old ID afterwards.
                object semiReworkID = db.GetSqlResultToObj(strSql, null);
                strSql = @"insert into tp_pm_semirework
  (SEMIREWORKID
  ,BARCODE
  ,PRODUCTIONLINEID
  ,PROCEDUREID
  ,PROCEDURETIME
  ,GOODSID
  ,GOODSCODE
  ,USERID
  ,USERCODE
  ,PRODUCTIONDATAID
  ,GROUTINGDAILYID
  ,GROUTINGDAILYDETAILID
  ,GROUTINGLINEID
  ,GROUTINGLINECODE
  ,GROUTINGLINEDETAILID
  ,GROUTINGDATE
  ,GROUTINGMOULDCODE
  ,GROUTINGUSERID
  ,GROUTINGUSERCODE
  ,SEMIREWORKUSERID
  ,SEMIREWORKUSERCODE
  ,SEMIREWORKTIME
  ,REWORKPROCEDUREID
  ,REMARKS
  ,ACCOUNTID
  ,VALUEFLAG
  ,CREATEUSERID
  ,UPDATEUSERID)
values
  (:SEMIREWORKID
  ,:BARCODE
  ,:PRODUCTIONLINEID
  ,:PROCEDUREID
  ,:PROCEDURETIME
  ,:GOODSID
  ,:GOODSCODE
  ,:USERID
  ,:USERCODE
  ,:PRODUCTIONDATAID
  ,:GROUTINGDAILYID
  ,:GROUTINGDAILYDETAILID
  ,:GROUTINGLINEID
  ,:GROUTINGLINECODE
  ,:GROUTINGLINEDETAILID
  ,:GROUTINGDATE
  ,:GROUTINGMOULDCODE
  ,:GROUTINGUSERID
  ,:GROUTINGUSERCODE
  ,:SEMIREWORKUSERID
  ,:SEMIREWORKUSERCODE
  ,sysdate
  ,:REWORKPROCEDUREID
  ,:REMARKS
  ,:ACCOUNTID
  ,'1'
  ,:CREATEUSERID
  ,:UPDATEUSERID)
";
                // Production line, procedure, goods, user and all grouting values are copied from
                // the locked row dr. The rework user, rework procedure, remarks and account come
                // from the request and the caller. The SQL itself sets SEMIREWORKTIME to sysdate
                // and VALUEFLAG to '1'. The array lists the parameters in the same order as the
                // placeholders.
                oracleParameters = new OracleParameter[]{
                        new OracleParameter(":SEMIREWORKID", OracleDbType .Int32, semiReworkID ,ParameterDirection.Input),
                        new OracleParameter(":BarCode", OracleDbType .NVarchar2, barcode ,ParameterDirection.Input),
                        new OracleParameter(":PRODUCTIONLINEID", OracleDbType .Int32,dr["PRODUCTIONLINEID"] ,ParameterDirection.Input),
                        new OracleParameter(":PROCEDUREID", OracleDbType .Int32,dr["PROCEDUREID"] ,ParameterDirection.Input),
                        new OracleParameter(":PROCEDURETIME", OracleDbType .Date,dr["PROCEDURETIME"] ,ParameterDirection.Input),
                        new OracleParameter(":GOODSID", OracleDbType .Int32,dr["GOODSID"] ,ParameterDirection.Input),
                        new OracleParameter(":GOODSCODE", OracleDbType .NVarchar2,dr["GOODSCODE"] ,ParameterDirection.Input),
                        new OracleParameter(":USERID", OracleDbType .Int32,dr["USERID"] ,ParameterDirection.Input),
                        new OracleParameter(":USERCODE", OracleDbType .NVarchar2,dr["USERCODE"] ,ParameterDirection.Input),
                        new OracleParameter(":PRODUCTIONDATAID", OracleDbType .Int32,dr["PRODUCTIONDATAID"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGDAILYID", OracleDbType .Int32,dr["GROUTINGDAILYID"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGDAILYDETAILID", OracleDbType .Int32,dr["GROUTINGDAILYDETAILID"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGLINEID", OracleDbType .Int32,dr["GROUTINGLINEID"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGLINECODE", OracleDbType .NVarchar2,dr["GROUTINGLINECODE"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGLINEDETAILID", OracleDbType .Int32,dr["GROUTINGLINEDETAILID"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGDATE", OracleDbType .Date,dr["GROUTINGDATE"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGMOULDCODE", OracleDbType .NVarchar2,dr["GROUTINGMOULDCODE"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGUSERID", OracleDbType .Int32,dr["GROUTINGUSERID"] ,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGUSERCODE", OracleDbType .NVarchar2,dr["GROUTINGUSERCODE"] ,ParameterDirection.Input),
                        new OracleParameter(":SEMIREWORKUSERID", OracleDbType .Int32,sUserInfo .UserID ,ParameterDirection.Input),
                        new OracleParameter(":SEMIREWORKUSERCODE", OracleDbType .NVarchar2,sUserInfo .UserCode ,ParameterDirection.Input),
                        new OracleParameter(":REWORKPROCEDUREID", OracleDbType .Int32,entityobj .ReworkProcedureID ,ParameterDirection.Input),
                        new OracleParameter(":REMARKS", OracleDbType .NVarchar2,entityobj .Remarks ,ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID", OracleDbType .Int32 ,sUserInfo.AccountID,ParameterDirection.Input),
                        new OracleParameter(":CREATEUSERID", OracleDbType .Int32 ,sUserInfo.UserID,ParameterDirection.Input),
                        new OracleParameter(":UPDATEUSERID", OracleDbType .Int32 ,sUserInfo.UserID,ParameterDirection.Input)
                    };
                // The header must exist under semiReworkID before the defect and responsibility
                // rows that carry that ID are inserted below.
                db.ExecuteNonQuery(strSql, oracleParameters);
                //5.0 创建半检返修细节、缺陷责任信息
                strSql = @"insert into TP_PM_SemiReworkDefect
  (SEMIREWORKDEFECTID
  ,SEMIREWORKID
  ,DEFECTID
  ,DEFECTCODE
  ,DEFECTNAME
  ,DEFECTPOSITIONID
  ,DEFECTPOSITIONCODE
  ,DEFECTPOSITIONNAME
  ,SCRAPRESPONFLAG
  ,DEFECTPRODUCTIONDATAID
  ,DEFECTPROCEDUREID
  ,DEFECTUSERID
  ,DEFECTUSERCODE
  ,REMARKS
  ,ACCOUNTID
  ,VALUEFLAG
  ,CREATEUSERID
  ,UPDATEUSERID)
values
  (:SEMIREWORKDEFECTID
  ,:SEMIREWORKID
  ,:DEFECTID
  ,:DEFECTCODE
  ,:DEFECTNAME
  ,:DEFECTPOSITIONID
  ,:DEFECTPOSITIONCODE
  ,:DEFECTPOSITIONNAME
  ,:SCRAPRESPONFLAG
  ,:DEFECTPRODUCTIONDATAID
  ,:DEFECTPROCEDUREID
  ,:DEFECTUSERID
  ,:DEFECTUSERCODE
  ,:REMARKS
  ,:ACCOUNTID
  ,:VALUEFLAG
  ,:CREATEUSERID
  ,:UPDATEUSERID)";
                // The responsibility insert is prepared as a separate string because strSql must
                // keep the defect insert for every pass of the loop. Its valueflag is fixed to '1'
                // in SQL.
                string strSqlResp = @"insert into TP_PM_SemiReworkRPS
  (semireworkdefectid
  ,staffid
  ,semireworkid
  ,userid
  ,usercode
  ,ujobsid
  ,sjobsid
  ,accountid
  ,valueflag
  ,createuserid
  ,updateuserid)
values
  (:semireworkdefectid
  ,:staffid
  ,:semireworkid
  ,:userid
  ,:usercode
  ,:ujobsid
  ,:sjobsid
  ,:accountid
  ,'1'
  ,:createuserid
  ,:updateuserid)";
                // Each defect gets its own sequence ID, one defect insert, and then one
                // responsibility insert per responsible. For example, two defects with three and
                // one responsibles cost two sequence fetches, two defect inserts and four
                // responsibility inserts, all tied to the same semiReworkID.
                foreach (SemiReworkDefectEntity defect in entityobj.SemiReworkDefects)
                {
                    string strSqlSeq = "select SEQ_PM_SEMIREWORKDEFECT_ID.nextval from dual";
                    // The ID is fetched once per defect and bound both to the defect row and to
                    // every responsibility row under it, which links them.
                    object semiReworkDefectID = db.GetSqlResultToObj(strSqlSeq, null);
                    oracleParameters = new OracleParameter[]{
                                new OracleParameter(":SEMIREWORKDEFECTID", OracleDbType .Int32, semiReworkDefectID ,ParameterDirection.Input),
                                new OracleParameter(":SEMIREWORKID", OracleDbType .Int32, semiReworkID ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTID", OracleDbType .Int32,defect .DefectID ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTCODE", OracleDbType .NVarchar2,defect .DefectCode ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTNAME", OracleDbType .NVarchar2,defect .DefectName ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTPOSITIONID", OracleDbType .Int32,defect .DefectPositionID ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTPOSITIONCODE", OracleDbType .NVarchar2,defect .DefectPositionCode ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTPOSITIONNAME", OracleDbType .NVarchar2,defect .DefectPositionName ,ParameterDirection.Input),
                                new OracleParameter(":SCRAPRESPONFLAG", OracleDbType .NVarchar2,defect .ScrapResponFlag ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTPRODUCTIONDATAID", OracleDbType .Int32,defect .DefectProductionDataID ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTPROCEDUREID", OracleDbType .Int32,defect .DefectProcedureID ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTUSERID", OracleDbType .Int32,defect .DefectUserID ,ParameterDirection.Input),
                                new OracleParameter(":DEFECTUSERCODE", OracleDbType .NVarchar2,defect .DefectUserCode ,ParameterDirection.Input),
                                new OracleParameter(":REMARKS", OracleDbType .NVarchar2,defect .Remarks ,ParameterDirection.Input),
                                new OracleParameter(":ACCOUNTID", OracleDbType .Int32 ,sUserInfo.AccountID,ParameterDirection.Input),
                                new OracleParameter(":VALUEFLAG", OracleDbType .Char ,defect .ValueFlag,ParameterDirection.Input),
                                new OracleParameter(":CREATEUSERID", OracleDbType .Int32 ,sUserInfo.UserID,ParameterDirection.Input),
                                new OracleParameter(":UPDATEUSERID", OracleDbType .Int32 ,sUserInfo.UserID,ParameterDirection.Input)
                            };
                    // Unlike the header, the defect row's VALUEFLAG comes from the request's
                    // defect.ValueFlag rather than being fixed in SQL.
                    db.ExecuteNonQuery(strSql, oracleParameters);
                    // An empty DefectResponsibles list leaves the defect with no responsibility
                    // rows. A null list makes foreach throw, and that exception leaves the method
                    // before Commit.
                    foreach (SemiReworkRPSEntity defectResponsible in defect.DefectResponsibles)
                    {
                        oracleParameters = new OracleParameter[]{
                                    new OracleParameter(":semireworkdefectid", OracleDbType .Int32, semiReworkDefectID ,ParameterDirection.Input),
                                    new OracleParameter(":staffid", OracleDbType .Int32,defectResponsible .StaffID ,ParameterDirection.Input),
                                    new OracleParameter(":semireworkid", OracleDbType .Int32, semiReworkID ,ParameterDirection.Input),
                                    new OracleParameter(":userid", OracleDbType .Int32,defectResponsible .UserID ,ParameterDirection.Input),
                                    new OracleParameter(":usercode", OracleDbType .NVarchar2,defectResponsible.UserCode ,ParameterDirection.Input),
                                    new OracleParameter(":ujobsid", OracleDbType .Int32,defectResponsible .UJobsID ,ParameterDirection.Input),
                                    new OracleParameter(":sjobsid", OracleDbType .Int32,defectResponsible .SJobsID ,ParameterDirection.Input),
                                    new OracleParameter(":accountid", OracleDbType .Int32 ,sUserInfo.AccountID,ParameterDirection.Input),
                                    new OracleParameter(":createuserid", OracleDbType .Int32 ,sUserInfo.UserID,ParameterDirection.Input),
                                    new OracleParameter(":updateuserid", OracleDbType .Int32 ,sUserInfo.UserID,ParameterDirection.Input)
                                };
                        db.ExecuteNonQuery(strSqlResp, oracleParameters);
                    }
                }
                //6.0 修改inproduction
                strSql = @"update tp_pm_inproduction inp
   set inp.reworkprocedureid = :pid
      ,inp.isreworkflag      = '2'
      ,inp.semicheckid       = :srid
 where inp.barcode = :barcode";
                oracleParameters = new OracleParameter[]{
                        new OracleParameter(":pid", OracleDbType .Int32 ,entityobj .ReworkProcedureID ,ParameterDirection.Input),
                        new OracleParameter(":srid", OracleDbType .Int32 ,semiReworkID ,ParameterDirection.Input),
                        new OracleParameter(":barcode", OracleDbType .NVarchar2 ,barcode ,ParameterDirection.Input)
                    };
                // Flag "2" is kept and semicheckid is set to the new ID. This is how the -6 check
                // in a later edit or cancel tells the current registration from a superseded one.
                // The update matches by barcode, which is the row locked earlier.
                db.ExecuteNonQuery(strSql, oracleParameters);
                // Commit is reached only after every write has succeeded. Early returns and
                // exceptions skip it.
                db.Commit();
                return result;
            }
            catch (Exception ex)
            {
                // The exception is rethrown to the caller; the finally block still runs.
                throw ex;
            }
            finally
            {
                // Disconnecting only when the connection is open also covers the validation
                // return, where Connect was never called.
                if (db.ConnState == ConnectionState.Open)
                    db.Disconnect();
            }
        }
        /// <summary>
        /// 退出登记处于登记编辑状态
        /// </summary>
        /// <param name="entityobj"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity CancelSemiRework(SemiReworkEntity entityobj, SUserInfo sUserInfo)
        {
            // Same connection lifecycle as the edit: create before try, connect after validation,
            // commit at the end, disconnect in finally.
            IDBTransaction db = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                //初始化返回
                ServiceResultEntity result = new ServiceResultEntity();
                result.Result = 1;
                //1.0 数据验证
                if (entityobj == null || string.IsNullOrWhiteSpace(entityobj.BarCode) || entityobj.SemiReworkID < 1)
                {
                    result.Result = -1;
                    result.Message = "数据错误";
                    return result;
                }
                //2.0 连接数据库
                db.Connect();
                string barcode = entityobj.BarCode;
                /**3.1 验证条码：
                a)判断条码对应记录是否存在InProductionID为空；
                b)验证产品状态：
                1)验证InScrapFlag=0，不等于得话提示条码报损待审批
                2)验证KilnCarID为空，不为空得则继续提示条码已经在窑车KilnCarName；
                3)验证IsReworkFlag=1，是则提示条码已半检返工；
                4)验证IsReworkFlag=2，不等于则提示条码未半检返修；
                5)验证实体内的semicheckid与对应InProduction记录中得SemiCheckID一致，不一致则提示条码已重新登记半检返修，不可编辑
                **/
                string strSql = "select * from TP_PM_InProduction where BarCode=:BarCode for update";
                OracleParameter[] oracleParameters = new OracleParameter[] { new OracleParameter(":BarCode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input) };
                // This query has no user join, because nothing from the row is copied here. It
                // still locks the row with "for update".
                DataTable resultDt = db.GetSqlResultToDt(strSql, oracleParameters);
                if (resultDt == null || resultDt.Rows.Count == 0)
                {
                    result.Result = -1;
                    result.Message = "条码[" + barcode + "]不在在产流程";
                    return result;
                }
                DataRow dr = resultDt.Rows[0];
                // These checks and codes, -2 to -6, mirror the edit, so a barcode must be in the
                // same state to be edited or backed out.
                if (dr["InScrapFlag"].ToString() == "1")
                {
                    result.Result = -2;
                    result.Message = "条码[" + barcode + "]已经报损待审批";
                    return result;
                }
                if (!string.IsNullOrEmpty(dr["KilnCarID"].ToString()))
                {
                    result.Result = -3;
                    result.Message = "条码[" + barcode + "]已经在窑车[" + dr["KilnCarName"].ToString() + "]";
                    return result;
                }
                if (dr["IsReworkFlag"].ToString() == "1")
                {
                    result.Result = -4;
                    result.Message = "条码[" + barcode + "]已半检返工";
                    return result;
                }
                if (dr["IsReworkFlag"].ToString() != "2")
                {
                    result.Result = -5;
                    result.Message = "条码[" + barcode + "]未半检返修";
                    return result;
                }
                // After an edit the stored ID has moved on, so cancelling with the pre-edit ID
                // gives -6.
                if (Convert.ToInt32(dr["SemiCheckID"]) != entityobj.SemiReworkID)
                {
                    result.Result = -6;
                    result.Message = "条码[" + barcode + "]已重新登记半检返修";
                    return result;
                }
                //3.0 退出编辑
                oracleParameters = new OracleParameter[] { 
                            new OracleParameter(":userid", OracleDbType .Int32 ,sUserInfo .UserID ,ParameterDirection.Input),
                            new OracleParameter(":usercode", OracleDbType .NVarchar2,sUserInfo .UserCode ,ParameterDirection.Input),
                            new OracleParameter(":SemiReworkID", OracleDbType .Int32 ,entityobj .SemiReworkID ,ParameterDirection.Input),
                        };
                // The registration is not invalidated through valueflag. It is stamped with
                // BackOutFlag '1', the back-out time and the back-out user, and its defect and
                // responsibility rows are left unchanged.
                strSql = @"update TP_PM_SemiRework
   set BackOutFlag     = '1'
      ,BackOutTime     = sysdate
      ,BackOutUserID   = :userid
      ,BackOutUserCode = :usercode
      ,UpdateTime      = sysdate
      ,UpdateUserID    = :userid
 where SemiReworkID = :SemiReworkID";
                db.ExecuteNonQuery(strSql, oracleParameters);
                //4.0 修改inproduction
                strSql = @"update tp_pm_inproduction inp
   set inp.reworkprocedureid = null
      ,inp.isreworkflag      = '0'
      ,inp.semicheckid       = null
 where inp.barcode = :barcode";
                oracleParameters = new OracleParameter[]{
                        new OracleParameter(":barcode", OracleDbType .NVarchar2 ,barcode ,ParameterDirection.Input)
                    };
                // The barcode is reset to flag '0' with no rework procedure and no semicheckid. A
                // later edit or cancel on it then stops at -5, because the flag is no longer "2".
                db.ExecuteNonQuery(strSql, oracleParameters);
                // The back-out stamp and the in-production reset are committed together, or
                // neither is committed.
                db.Commit();
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (db.ConnState == ConnectionState.Open)
                    db.Disconnect();
            }
        }
        /// <summary>
        /// Takes only an ID and passes it to GetSemiReworkByID together with the caller's user
        /// code, so whatever filtering that method does by user applies to this PDA path as well.
        /// </summary>
        public static ServiceResultEntity GetSemiReworkForPDAEdit(int semiReworkID, SUserInfo sUserInfo)
        {
            return GetSemiReworkByID(semiReworkID, sUserInfo.UserCode);
        }

    }
}
