/*
 * Reads and records semi-inspection rework (半检返工) for barcoded pieces in an Oracle database. The
 * read methods each open their own connection, run parameterized queries and return the rows as a
 * DataSet inside a ServiceResultEntity; callers use them to pick a rework procedure, earlier
 * production steps and responsible staff. AddSemiRework then saves the choice inside one
 * transaction: a head row, a row per defect and a row per responsible person. After that it points
 * the barcode's in-production row at the new record. Every method rethrows database errors to the
 * caller and closes its connection in a finally block when the connection is still open.
 */
using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// 半检返工
    /// </summary>
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// 获取半检返修记录
        /// </summary>
        /// <param name="semiReworkID"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetSemiReworkByID(int semiReworkID,string userCode="")
        {
            // Declared outside the try so the finally block can reach it; it is only assigned once
            // the factory call returns.
            IDBConnection dbHelper = null;
            try
            {
                dbHelper = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                dbHelper.Open();

                // The head query inner-joins the procedure table on the recorded procedure, so a
                // rework row whose procedure ID has no match is not returned. The rework procedure
                // is left-joined, so ReworkProcedurename is null when no rework procedure was
                // stored or it has no match.
                string sqlHead = @"select sr.SemiReworkID
      ,sr.BarCode
      ,sr.ProductionLineID
      ,sr.ProcedureID
      ,p.procedurename
      ,sr.ProcedureTime
      ,sr.GoodsID
      ,sr.GoodsCode
      ,sr.UserID --完成工号ID
      ,sr.UserCode
      ,sr.ProductionDataID
      ,sr.GroutingDailyID
      ,sr.GroutingDailyDetailID
      ,sr.GroutingLineID
      ,sr.GroutingLineCode
      ,sr.GroutingLineDetailID
      ,sr.GroutingDate
      ,sr.GroutingMouldCode
      ,sr.GroutingUserID
      ,sr.GroutingUserCode
      ,sr.SemiReworkUserID
      ,sr.SemiReworkUserCode
      ,sr.SemiReworkTime
      ,sr.ReworkProcedureID
      ,rp.procedurename ReworkProcedurename
      ,sr.BackOutFlag
      ,sr.BackOutTime
      ,sr.BackOutUserID
      ,sr.BackOutUserCode
      ,sr.Remarks
  from TP_PM_SemiRework sr
 inner join tp_pc_procedure p
    on p.procedureid = sr.procedureid
  left join tp_pc_procedure rp
    on rp.procedureid = sr.reworkprocedureid where sr.SemiReworkID = :SemiReworkID";

    // Defects are inner-joined to the user table on DefectUserID, so a defect whose user ID has no
    // match in tp_mst_user is left out of the result. The defect procedure is left-joined, so its
    // code and name may be null. Rows are ordered by their sequence ID, which AddSemiRework takes
    // in the order the defects were submitted.
    string sqlDefect = @"select srd.SemiReworkDefectID
      ,srd.SemiReworkID
      ,srd.DefectID
      ,srd.DefectCode
      ,srd.DefectName
      ,srd.DefectPositionID
      ,srd.DefectPositionCode
      ,srd.DefectPositionName
      ,srd.ScrapResponFlag
      ,srd.DefectProductionDataID
      ,srd.DefectProcedureID
      ,p.procedurecode DefectProcedureCode
      ,p.procedurename DefectProcedureName
      ,srd.DefectUserID
      ,du.username DefectUserName
      ,srd.DefectUserCode
      ,srd.Remarks
      ,srd.ValueFlag
  from TP_PM_SemiReworkDefect srd
  left join tp_pc_procedure p
    on p.procedureid = srd.DefectProcedureID
 inner join tp_mst_user du
    on du.userid = srd.DefectUserID
 where srd.SemiReworkID = :SemiReworkID order by srd.SemiReworkDefectID";

            // Only responsible-staff rows with valueflag '1' are returned; AddSemiRework always
            // writes '1'. Rows are grouped by defect and then ordered by staff code, so a caller
            // can match them to defects through SemiReworkDefectID.
            string sqlDefectResponsible = @"select t.SemiReworkDefectID
      ,t.StaffID
      ,t.SemiReworkID
      ,t.UserID
      ,t.UserCode
      ,t.UJobsID
      ,t.SJobsID
      ,s.staffcode
      ,s.staffname
  from TP_PM_SemiReworkRPS t
 inner join tp_hr_staff s
    on s.staffid = t.staffid
 where t.valueflag = '1'   and t.SemiReworkID = :SemiReworkID order by t.semireworkdefectid, s.staffcode";

                // The same single-parameter array is passed to all three queries, since each
                // filters on the same SemiReworkID.
                IDataParameter[] parms = new OracleParameter[] { new OracleParameter(":SemiReworkID", OracleDbType.Int32, semiReworkID, ParameterDirection.Input) };
                ServiceResultEntity entityRet = new ServiceResultEntity();
                // The three tables are renamed so callers can look them up by name in the returned
                // DataSet instead of relying on default names.
                DataTable dtHead = dbHelper.GetSqlResultToDt(sqlHead, parms);
                dtHead.TableName = "SemiRework";
                DataTable dtDefect = dbHelper.GetSqlResultToDt(sqlDefect, parms);
                dtDefect.TableName = "SemiReworkDefect";
                DataTable dtDefectResponsible = dbHelper.GetSqlResultToDt(sqlDefectResponsible, parms);
                dtDefectResponsible.TableName = "SemiReworkRPS";

                // The stored ValueFlag of each defect is replaced here, so callers see a computed
                // flag and not the saved one. A null userCode also takes this branch, because null
                // differs from "". With null, the code comparison never matches and every flag
                // becomes '0'.
                if (userCode != "")
                {
                    for (int i = 0; i < dtDefect.Rows.Count; i++)
                    {
                        // A defect keeps '1' only when the caller is the user who registered the
                        // rework and the saved flag is "1". For example, with userCode "A01", head
                        // SemiReworkUserCode "A01" and saved flags "1","0", the result is '1','0'.
                        // Any other caller gets '0','0'. The head row is read only when at least
                        // one defect row exists.
                        if (dtHead.Rows[0]["SemiReworkUserCode"].ToString() == userCode && dtDefect.Rows[i]["ValueFlag"].ToString() =="1")
                            dtDefect.Rows[i]["ValueFlag"] = '1';
                        else
                            dtDefect.Rows[i]["ValueFlag"] = '0';
                    }
                }
                else
                {
                    // With no user code given, every defect is flagged '0'.
                    for (int i = 0; i < dtDefect.Rows.Count; i++)
                    {
                        dtDefect.Rows[i]["ValueFlag"] = '0';
                    }
                }


                // Tables are added in the order head, defects, responsible staff, so index-based
                // access by callers depends on this order.
                entityRet.Data = new DataSet();
                entityRet.Data.Tables.Add(dtHead);
                entityRet.Data.Tables.Add(dtDefect);
                entityRet.Data.Tables.Add(dtDefectResponsible);

                return entityRet;
            }
            catch (Exception ex)
            {
                // The exception is passed on unchanged in type, so failures reach the caller as
                // exceptions and are never turned into a result code.
                throw ex;
            }
            finally
            {
                // Runs on success and on failure, and closes the connection only if it is still
                // open.
                if (dbHelper.ConnState == System.Data.ConnectionState.Open)
                {
                    dbHelper.Close();
                }
            }
        }

        /// <summary>
        /// 获取半检返修工序
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        public static ServiceResultEntity GetSemiReworkProcedure(string barcode,SUserInfo userInfo)
        {
            IDBConnection dbHelper = null;
            try
            {
                dbHelper = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                dbHelper.Open();

                // Lists the procedures on the same production line as the barcode's in-production
                // row that are flagged ISSEMIREWORK = '1'. A barcode that is not in production
                // gives an empty table. The userInfo argument does not take part in the query.
                string sql = @"select p.procedureid, p.procedurecode, p.procedurename
  from tp_pm_inproduction t
 inner join tp_pc_procedure p
    on p.productionlineid = t.productionlineid
   and p.ISSEMIREWORK = '1'
 where t.barcode = :barcode";
                IDataParameter[] parms = new OracleParameter[] { new OracleParameter(":barcode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input) };
                ServiceResultEntity entityRet = new ServiceResultEntity();
                // The query result is returned as a DataSet directly; no table name is set here.
                entityRet.Data = dbHelper.GetSqlResultToDs(sql, parms);
                return entityRet;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dbHelper.ConnState == System.Data.ConnectionState.Open)
                {
                    dbHelper.Close();
                }
            }
        }

        /// <summary>
        /// 获取半检返修工序
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        public static ServiceResultEntity GetSemiReworkPassProcedure(string barcode)
        {
            // The connection is created before the try block, so a failure in the factory call
            // reaches the caller without running the finally block.
            IDBConnection dbHelper = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbHelper.Open();
                
                // Returns every production-data-in step with valueflag '1' recorded for the
                // barcode, oldest first by ProductionDataID. A caller can offer these steps as the
                // place where a defect arose.
                string sql = @"select pin.Barcode
      ,pin.UserID
      ,pin.UserCode
      ,pin.UserName
      ,pin.ProcedureID
      ,pin.ProcedureCode
      ,pin.ProcedureName
      ,pin.ProductionDataID
  from TP_PM_ProductionDataIn pin
 where pin.valueflag = '1'
   and pin.barcode = :BarCode
 order by pin.ProductionDataID";
                OracleParameter[] parms = new OracleParameter[] { new OracleParameter(":BarCode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input) };

                ServiceResultEntity entityRet = new ServiceResultEntity();
                entityRet.Data = dbHelper.GetSqlResultToDs(sql, parms);
                return entityRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dbHelper.ConnState == System.Data.ConnectionState.Open)
                {
                    dbHelper.Close();
                }
            }
        }

        /// <summary>
        /// 获取半检返修缺陷责任人
        /// </summary>
        /// <param name="productionDataID"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetSemiReworkDefectStaffByProductionDataID(int productionDataID)
        {
            IDBConnection dbHelper = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbHelper.Open();

                // Starts from one production data row and lists the staff in the class setting
                // recorded on it. StaffID, UJobsID and SJobsID match the columns AddSemiRework
                // writes for each responsible person. Staff are sorted by code, and an unknown
                // productionDataID gives an empty table.
                string sql = @"select cd.StaffID
      ,s.StaffCode
      ,s.staffname
      ,cd.staffstatus
      ,cd.UJobsID
      ,cd.SJobsID
  from tp_pm_productiondatain pd
 inner join tp_pc_classesdetail cd
    on cd.classessettingid = pd.classessettingid
 inner join TP_HR_Staff s
    on s.staffid = cd.staffid
 where pd.productiondataid = :productionDataID
 order by s.StaffCode";
                OracleParameter[] parms = new OracleParameter[] { new OracleParameter(":productionDataID", OracleDbType.Int32, productionDataID, ParameterDirection.Input) };

                ServiceResultEntity entityRet = new ServiceResultEntity();
                entityRet.Data = dbHelper.GetSqlResultToDs(sql, parms);
                return entityRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dbHelper.ConnState == System.Data.ConnectionState.Open)
                {
                    dbHelper.Close();
                }
            }
        }
        /// <summary>
        /// 获取半检返修缺陷责任人用户
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetSemiReworkDefectStaffByUserID(int userid)
        {
            IDBConnection dbHelper = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbHelper.Open();

                // Finds the staff linked to one user through TP_MST_UserStaff. UJobsID comes from
                // the link row and SJobsID from the staff's own jobs column, giving the same
                // column set as GetSemiReworkDefectStaffByProductionDataID so callers can treat
                // both results alike.
                string sql = @"select s.StaffID
      ,s.StaffCode
      ,s.StaffName
      ,s.StaffStatus
      ,us.UJobsID
      ,s.jobs SJobsID
  from TP_MST_UserStaff us
 inner join TP_HR_Staff s
    on us.Staffid = s.Staffid
 where us.Userid = :userid";
                OracleParameter[] parms = new OracleParameter[] { new OracleParameter(":userid", OracleDbType.Int32, userid, ParameterDirection.Input) };

                ServiceResultEntity entityRet = new ServiceResultEntity();
                entityRet.Data = dbHelper.GetSqlResultToDs(sql, parms);
                return entityRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dbHelper.ConnState == System.Data.ConnectionState.Open)
                {
                    dbHelper.Close();
                }
            }
        }

        /// <summary>
        /// 保存半检返修
        /// </summary>
        /// <param name="entityobj">半检返修缺陷及责任人</param>
        /// <returns>1</returns>
        public static ServiceResultEntity AddSemiRework(SemiReworkEntity entityobj, SUserInfo sUserInfo)
        {
            // All statements below run on this one transaction object, so the head, defect and
            // responsible rows and the in-production update are committed together at the end.
            IDBTransaction dbHelper = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                ServiceResultEntity entityRet = new ServiceResultEntity();
                entityRet.Result = 1;
                // Input is checked before any database work. A null entity, a blank barcode, or a
                // null or empty defect list returns -1 without connecting.
                if (entityobj == null || String.IsNullOrWhiteSpace(entityobj.BarCode) || entityobj.SemiReworkDefects == null || entityobj.SemiReworkDefects.Count == 0)
                {
                    entityRet.Result = -1;
                    entityRet.Message = "数据错误";
                    return entityRet;
                }
                
                // Connects only after the input check passes, so rejected input never opens a
                // connection.
                dbHelper.Connect();
                string barcode = entityobj.BarCode;
                // FOR UPDATE locks the barcode's in-production row for the rest of the
                // transaction, so a second concurrent save of the same barcode waits here until
                // this one commits. The join to tp_mst_user supplies the USERCODE copied into the
                // head row. A row whose userid has no user match is treated as not found.
                string sql = @"select p.*,u.usercode from TP_PM_InProduction p inner join tp_mst_user u on u.userid=p.userid where p.BarCode=:BarCode for update";
                OracleParameter[] parms = new OracleParameter[] { new OracleParameter(":BarCode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input)};                
                DataTable dt = dbHelper.GetSqlResultToDt(sql, parms);

                // An empty result means the barcode has no in-production row, and -1 is returned.
                if(dt==null|| dt.Rows.Count==0)
                {
                    entityRet.Result = -1;
                    entityRet.Message = "条码[" + barcode + "]不在在产流程";
                    return entityRet;
                }
                DataRow dr = dt.Rows[0];
                // The checks run in a fixed order, and the first one that fails decides the code.
                // A barcode that is both awaiting scrap approval and on a kiln car returns -2.
                if (dr["InScrapFlag"].ToString() == "1")
                {
                    entityRet.Result = -2;
                    entityRet.Message = "条码[" + barcode + "]已经报损待审批";
                    return entityRet;                    
                }
                // Any non-empty KilnCarID means the piece is already loaded on a kiln car and
                // returns -3. The message shows KilnCarName from the same row.
                if (!String.IsNullOrEmpty(dr["KilnCarID"].ToString()))
                {
                    entityRet.Result = -3;
                    entityRet.Message = "条码[" + barcode + "]已经在窑车[" + dr["KilnCarName"].ToString() + "]";
                    return entityRet;                    
                }
                // Only the value "1" is rejected with -4. The update at the end of this method
                // writes "2" to the same column.
                if (dr["IsReworkFlag"].ToString() == "1")
                {
                    entityRet.Result =-4;
                    entityRet.Message = "条码[" + barcode + "]已半检返工";
                    return entityRet;                    
                }

                // The head ID is drawn from the sequence before the insert because the same value
                // is needed as the foreign key in every defect and responsible-staff row and in
                // the in-production update.
                sql = "select SEQ_PM_SemiRework_ID.nextval from dual";
                object semiReworkID = dbHelper.GetSqlResultToObj(sql);


                // Most head columns are copied from the locked in-production row, so the rework
                // record keeps the production and grouting context current at the time of the
                // save. The rework user comes from the session, SEMIREWORKTIME is the database's
                // sysdate, and VALUEFLAG is fixed to '1'.
                string headCMD = @"insert into tp_pm_semirework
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

                // The parameters follow the placeholder order of the insert, with no entries for
                // sysdate and the literal '1'. Keep the two lists aligned when adding or removing
                // a column.
                parms = new OracleParameter[] { 
                    new OracleParameter(":SEMIREWORKID",OracleDbType.Int32,semiReworkID,ParameterDirection.Input),
                    new OracleParameter(":BarCode",OracleDbType.NVarchar2,barcode,ParameterDirection.Input),
                    new OracleParameter(":PRODUCTIONLINEID",OracleDbType.Int32,dr["PRODUCTIONLINEID"],ParameterDirection.Input),
                    new OracleParameter(":PROCEDUREID",OracleDbType.Int32,dr["PROCEDUREID"],ParameterDirection.Input),
                    new OracleParameter(":PROCEDURETIME",OracleDbType.Date,dr["PROCEDURETIME"],ParameterDirection.Input),
                    new OracleParameter(":GOODSID",OracleDbType.Int32,dr["GOODSID"],ParameterDirection.Input),
                    new OracleParameter(":GOODSCODE",OracleDbType.NVarchar2,dr["GOODSCODE"],ParameterDirection.Input),
                    new OracleParameter(":USERID",OracleDbType.Int32,dr["USERID"],ParameterDirection.Input),
                    new OracleParameter(":USERCODE",OracleDbType.NVarchar2,dr["USERCODE"],ParameterDirection.Input),
                    new OracleParameter(":PRODUCTIONDATAID",OracleDbType.Int32,dr["PRODUCTIONDATAID"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGDAILYID",OracleDbType.Int32,dr["GROUTINGDAILYID"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGDAILYDETAILID",OracleDbType.Int32,dr["GROUTINGDAILYDETAILID"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGLINEID",OracleDbType.Int32,dr["GROUTINGLINEID"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGLINECODE",OracleDbType.NVarchar2,dr["GROUTINGLINECODE"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGLINEDETAILID",OracleDbType.Int32,dr["GROUTINGLINEDETAILID"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGDATE",OracleDbType.Date,dr["GROUTINGDATE"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGMOULDCODE",OracleDbType.NVarchar2,dr["GROUTINGMOULDCODE"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGUSERID",OracleDbType.Int32,dr["GROUTINGUSERID"],ParameterDirection.Input),
                    new OracleParameter(":GROUTINGUSERCODE",OracleDbType.NVarchar2,dr["GROUTINGUSERCODE"],ParameterDirection.Input),
                     new OracleParameter(":SEMIREWORKUSERID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                    new OracleParameter(":SEMIREWORKUSERCODE",OracleDbType.NVarchar2,sUserInfo.UserCode,ParameterDirection.Input),
                    new OracleParameter(":REWORKPROCEDUREID",OracleDbType.Int32,entityobj.ReworkProcedureID,ParameterDirection.Input),
                    new OracleParameter(":REMARKS",OracleDbType.NVarchar2,entityobj.Remarks,ParameterDirection.Input),
                    new OracleParameter(":ACCOUNTID",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
                    new OracleParameter(":CREATEUSERID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                    new OracleParameter(":UPDATEUSERID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                };
                // The head row is inserted before any defect row, so the defect rows can refer to
                // its SEMIREWORKID.
                dbHelper.ExecuteNonQuery(headCMD, parms);


                // Each defect is stored with the ValueFlag sent by the client. GetSemiReworkByID
                // later recomputes this flag for display instead of returning it as stored.
                string defectCMD = @"insert into TP_PM_SemiReworkDefect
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
                // Responsible-staff rows always get valueflag '1', which is the only value
                // GetSemiReworkByID reads back.
                string rpsCMD = @"insert into TP_PM_SemiReworkRPS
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

                // Each submitted defect gets its own sequence ID, an insert, and then inserts for
                // its own responsible people.
                foreach (var def in entityobj.SemiReworkDefects)
                {
                    // The defect ID is taken before the insert so the same value can be reused as
                    // the key of that defect's responsible-staff rows.
                    sql = "select SEQ_PM_SEMIREWORKDEFECT_ID.nextval from dual";
                    object semiReworkDefectID = dbHelper.GetSqlResultToObj(sql);


                    parms = new OracleParameter[] { 
                        new OracleParameter(":SEMIREWORKDEFECTID",OracleDbType.Int32,semiReworkDefectID,ParameterDirection.Input),
                        new OracleParameter(":SEMIREWORKID",OracleDbType.Int32,semiReworkID,ParameterDirection.Input),
                        new OracleParameter(":DEFECTID",OracleDbType.Int32,def.DefectID,ParameterDirection.Input),
                         new OracleParameter(":DEFECTCODE",OracleDbType.NVarchar2,def.DefectCode,ParameterDirection.Input),
                        new OracleParameter(":DEFECTNAME",OracleDbType.NVarchar2,def.DefectName,ParameterDirection.Input),
                        new OracleParameter(":DEFECTPOSITIONID",OracleDbType.Int32,def.DefectPositionID,ParameterDirection.Input),
                         new OracleParameter(":DEFECTPOSITIONCODE",OracleDbType.NVarchar2,def.DefectPositionCode,ParameterDirection.Input),
                        new OracleParameter(":DEFECTPOSITIONNAME",OracleDbType.NVarchar2,def.DefectPositionName,ParameterDirection.Input),
                        new OracleParameter(":SCRAPRESPONFLAG",OracleDbType.NVarchar2,def.ScrapResponFlag,ParameterDirection.Input),
                        new OracleParameter(":DEFECTPRODUCTIONDATAID",OracleDbType.Int32,def.DefectProductionDataID,ParameterDirection.Input),
                        new OracleParameter(":DEFECTPROCEDUREID",OracleDbType.Int32,def.DefectProcedureID,ParameterDirection.Input),
                        new OracleParameter(":DEFECTUSERID",OracleDbType.Int32,def.DefectUserID,ParameterDirection.Input),
                        new OracleParameter(":DEFECTUSERCODE",OracleDbType.NVarchar2,def.DefectUserCode,ParameterDirection.Input),
                        new OracleParameter(":REMARKS",OracleDbType.NVarchar2,def.Remarks,ParameterDirection.Input),
                        new OracleParameter(":ACCOUNTID",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
                        new OracleParameter(":VALUEFLAG",OracleDbType.Char,def.ValueFlag,ParameterDirection.Input),
                        new OracleParameter(":CREATEUSERID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                        new OracleParameter(":UPDATEUSERID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input)
                    };
                    dbHelper.ExecuteNonQuery(defectCMD, parms);

                    // Each responsible row carries both the defect ID and the head ID, so it can
                    // be read back by rework record and grouped by defect. A defect with an empty
                    // responsible list adds no rows here.
                    foreach (var rsp in def.DefectResponsibles)
                    {
                        parms = new OracleParameter[] { new OracleParameter(":semireworkdefectid",OracleDbType.Int32,semiReworkDefectID,ParameterDirection.Input),
                        new OracleParameter(":staffid",OracleDbType.Int32,rsp.StaffID,ParameterDirection.Input),
                        new OracleParameter(":semireworkid",OracleDbType.Int32,semiReworkID,ParameterDirection.Input),
                        new OracleParameter(":userid",OracleDbType.Int32,rsp.UserID,ParameterDirection.Input),
                         new OracleParameter(":usercode",OracleDbType.NVarchar2,rsp.UserCode,ParameterDirection.Input),
                        new OracleParameter(":ujobsid",OracleDbType.Int32,rsp.UJobsID,ParameterDirection.Input),
                        new OracleParameter(":sjobsid",OracleDbType.Int32,rsp.SJobsID,ParameterDirection.Input),
                        new OracleParameter(":accountid",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
                        new OracleParameter(":createuserid",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                        new OracleParameter(":updateuserid",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input)
                        };
                        dbHelper.ExecuteNonQuery(rpsCMD, parms);
                    }
                }

                // Updates the in-production row with the chosen rework procedure, sets
                // isreworkflag to '2' and stores the new head ID in semicheckid. The row is found
                // by barcode, and it is the row locked by the earlier select.
                string inpCmd = @"update tp_pm_inproduction inp
   set inp.reworkprocedureid = :pid
      ,inp.isreworkflag      = '2'
      ,inp.semicheckid       = :srid
 where inp.barcode = :barcode";
                parms = new OracleParameter[] { 
                    new OracleParameter(":pid",OracleDbType.Int32,entityobj.ReworkProcedureID,ParameterDirection.Input),
                    new OracleParameter(":srid",OracleDbType.Int32,semiReworkID,ParameterDirection.Input),
                    new OracleParameter(":barcode",OracleDbType.NVarchar2,barcode,ParameterDirection.Input)};

                dbHelper.ExecuteNonQuery(inpCmd, parms);
                // The commit makes all inserts and the update visible at once and releases the FOR
                // UPDATE lock. Result stays at 1 on this path.
                dbHelper.Commit();
                return entityRet;
            }
            catch (Exception ex)
            {
                // Any database error, including one in the middle of the inserts, is passed to the
                // caller. No commit runs on this path.
                throw ex;
            }
            finally
            {
                // Disconnects whenever the connection is open, which covers the early validation
                // returns after Connect as well as the success and error paths.
                if (dbHelper.ConnState == System.Data.ConnectionState.Open)
                {
                    dbHelper.Disconnect();
                }
            }
        }

    }
}
