/*
 * Writes QA spot-check rows and reads them back for an account, and reads semi-rework records with
 * their defects, all through Oracle connections opened per call. Spot checks are inserted either
 * from caller-supplied values or, by barcode, from a lookup that works out the piece's current
 * stage before inserting in the same transaction. The two spot-check list queries add an optional
 * filter for each non-empty request property. GetSemiRework reuses its open connection for
 * GetSemiReworkDefect and merges both results into one DataSet. The last two methods answer yes/no
 * questions: whether a user holds one function right, and whether a barcode may take a
 * semi-rework.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// Inserts one spot-check row from the dictionary values plus the caller's account and user
        /// IDs, and returns a default result on success.
        /// </summary>
        public static ServiceResultEntity SaveQASpotCheck(SUserInfo user, Dictionary<String, Object> data)
        {
            // Null or empty input returns a default result without opening a database connection.
            if (data == null || data.Count == 0)
            {
                return new ServiceResultEntity();
            }
            IDBTransaction conn = null;
            String sql;
            IDataParameter[] sp;
            try
            {
                // Uses a transactional connection, so the insert only persists once Commit runs
                // below.
                conn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                sql = @"INSERT INTO TP_PM_QASpotCheck
  (GroutingDailyDetailID
  ,Remarks
  ,ProcedureID
  ,ProcedureName
  ,CheckTime
  ,AccountID
  ,CreateUserID)
VALUES
  (:GroutingDailyDetailID
  ,:Remarks
  ,:ProcedureID
  ,:ProcedureName
  ,:CheckTime
  ,:AccountID
  ,:CreateUserID)";
                // Parameters are listed in the same order as the placeholders in the SQL. The
                // dictionary must hold GroutingDailyDetailID, Remarks, ProcedureID, ProcedureName
                // and CheckTime; a missing key makes the Dictionary indexer throw
                // KeyNotFoundException before anything is written. AccountID and CreateUserID
                // always come from the user, never from the dictionary.
                sp = new OracleParameter[] {
                    new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, data["GroutingDailyDetailID"], ParameterDirection.Input),
                    new OracleParameter(":Remarks", OracleDbType.NVarchar2, data["Remarks"], ParameterDirection.Input),
                    new OracleParameter(":ProcedureID", OracleDbType.Int32, data["ProcedureID"], ParameterDirection.Input),
                    new OracleParameter(":ProcedureName", OracleDbType.NVarchar2, data["ProcedureName"], ParameterDirection.Input),
                    new OracleParameter(":CheckTime", OracleDbType.Date, data["CheckTime"], ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input)
                };
                conn.ExecuteNonQuery(sql, sp);
                conn.Commit();
                return new ServiceResultEntity();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is disconnected only when it is still open, which covers both the
                // success path and an exception thrown before or during the insert.
                if (null != conn && conn.ConnState == ConnectionState.Open)
                {
                    conn.Disconnect();
                }
            }
        }

        /// <summary>
        /// Looks up the barcode within the user's account, derives the piece's current stage, then
        /// inserts a spot check built from that lookup and the given remarks. On success it returns
        /// the lookup DataSet. An unknown barcode returns an Information status with a message and
        /// inserts nothing.
        /// </summary>
        public static ServiceResultEntity AutoSaveQASpotCheck(SUserInfo user, String barcode, String remarks)
        {
            IDBTransaction conn = null;
            String sql;
            IDataParameter[] sp;
            DataSet ds;
            ServiceResultEntity result;
            try
            {
                conn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                // The CASE branches are tested in order, and the first match wins. An undelivered
                // piece (deliverflag '0') gives -1. A finished-product row with FHUserID set gives
                // -3. Any other finished-product row gives -2. No in-production row gives -4.
                // Otherwise the real procedure ID and name from the in-production row are used.
                // For example, a delivered barcode in TP_PM_FinishedProduct with a null FHUserID
                // yields -2, even though it has no in-production row. CheckTime is the database's
                // sysdate, not the application server clock.
                sql = @"SELECT gdd.groutingdailydetailid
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
                sp = new OracleParameter[] {
                    new OracleParameter(":accountid", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":barcode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input)
                };
                ds = conn.GetSqlResultToDs(sql, sp);
                result = new ServiceResultEntity();
                // This return happens before Commit, so the transaction has no insert to keep; the
                // finally block then disconnects.
                if (null == ds || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.Information;
                    result.Message = "此条码为无效条码";
                    return result;
                }

                sql = @"INSERT INTO TP_PM_QASpotCheck
  (GroutingDailyDetailID
  ,Remarks
  ,ProcedureID
  ,ProcedureName
  ,CheckTime
  ,AccountID
  ,CreateUserID)
VALUES
  (:GroutingDailyDetailID
  ,:Remarks
  ,:ProcedureID
  ,:ProcedureName
  ,:CheckTime
  ,:AccountID
  ,:CreateUserID)";
                // Only the first row of the lookup is used, so if the joins returned several rows
                // for one barcode, the extra rows are ignored.
                sp = new OracleParameter[] {
                    new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, ds.Tables[0].Rows[0]["GroutingDailyDetailID"], ParameterDirection.Input),
                    new OracleParameter(":Remarks",  OracleDbType.NVarchar2, remarks, ParameterDirection.Input),
                    new OracleParameter(":ProcedureID", OracleDbType.Int32, ds.Tables[0].Rows[0]["ProcedureID"], ParameterDirection.Input),
                    new OracleParameter(":ProcedureName", OracleDbType.NVarchar2, ds.Tables[0].Rows[0]["ProcedureName"], ParameterDirection.Input),
                    new OracleParameter(":CheckTime", OracleDbType.Date, ds.Tables[0].Rows[0]["CheckTime"], ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input)
                };
                conn.ExecuteNonQuery(sql, sp);
                conn.Commit();
                // The lookup rows, including the derived ProcedureID and ProcedureName, are handed
                // back so the caller can show what was recorded.
                result.Data = ds;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (null != conn && conn.ConnState == ConnectionState.Open)
                {
                    conn.Disconnect();
                }
            }
        }

        /// <summary>
        /// Lists active spot checks for the user's account, with the pouring details of each piece
        /// and the code of the user who made the check. Optional filters are appended from the
        /// request properties.
        /// </summary>
        public static ServiceResultEntity GetAllQASpotCheck(SUserInfo user, ClientRequestEntity cre)
        {
            IDBConnection conn = null;
            String sql;
            List<OracleParameter> sp;
            DataSet ds;
            ServiceResultEntity result;
            try
            {
                conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                conn.Open();
                // The inner joins drop spot checks whose grouting detail or creating user no
                // longer matches. The query text ends with a newline, so each appended condition
                // starts on its own line.
                sql = @"select gdd.barcode
      ,gdd.goodscode
      ,gdd.GroutingDate
      ,gdd.usercode GroutingUserCode
      ,gdd.GroutingMouldCode
      ,u.usercode checkusercode
      ,qa.ProcedureName
      ,qa.checktime
      ,qa.remarks
  from TP_PM_QASPOTCHECK qa
 inner join tp_pm_groutingdailydetail gdd
    on qa.groutingdailydetailid = gdd.groutingdailydetailid
 inner join tp_mst_user u
    on u.userid = qa.createuserid
 where qa.valueflag = '1'
   and qa.accountid = :accountid
";
                sp = new List<OracleParameter>();
                sp.Add(new OracleParameter(":accountid", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                // Appending "" turns a null property into an empty string, so a missing or null
                // value skips this filter. instr(...) > 0 makes each text filter a substring match
                // rather than an exact match.
                if (!String.IsNullOrEmpty(cre.Properties["barcode"] + ""))
                {
                    sql += "   and instr(gdd.barcode, :barcode) > 0\n";
                    sp.Add(new OracleParameter(":barcode", OracleDbType.NVarchar2, cre.Properties["barcode"], ParameterDirection.Input));
                }
                if (!String.IsNullOrEmpty(cre.Properties["goodscode"] + ""))
                {
                    sql += "   and instr(gdd.goodscode, :goodscode) > 0\n";
                    sp.Add(new OracleParameter(":goodscode", OracleDbType.NVarchar2, cre.Properties["goodscode"], ParameterDirection.Input));
                }
                if (!String.IsNullOrEmpty(cre.Properties["usercode"] + ""))
                {
                    sql += "   and instr(u.usercode, :usercode) > 0\n";
                    sp.Add(new OracleParameter(":usercode", OracleDbType.NVarchar2, cre.Properties["usercode"], ParameterDirection.Input));
                }
                if (!String.IsNullOrEmpty(cre.Properties["remarks"] + ""))
                {
                    sql += "   and instr(qa.remarks, :remarks) > 0\n";
                    sp.Add(new OracleParameter(":remarks", OracleDbType.NVarchar2, cre.Properties["remarks"], ParameterDirection.Input));
                }
                // The date filters check only for null and form a half-open range. With begin 2
                // and end 3 of the same month, checks from the 2nd are included and checks at
                // midnight on the 3rd are not.
                if (null != cre.Properties["checktimebegin"])
                {
                    sql += "   and qa.checktime >= :checktimebegin\n";
                    sp.Add(new OracleParameter(":checktimebegin", OracleDbType.Date, cre.Properties["checktimebegin"], ParameterDirection.Input));
                }
                if (null != cre.Properties["checktimeend"])
                {
                    sql += "   and qa.checktime < :checktimeend\n";
                    sp.Add(new OracleParameter(":checktimeend", OracleDbType.Date, cre.Properties["checktimeend"], ParameterDirection.Input));
                }
                // Sorting by barcode and then time keeps repeated checks on one piece together and
                // in chronological order.
                sql += " ORDER BY gdd.barcode, qa.checktime ";
                ds = conn.GetSqlResultToDs(sql, sp.ToArray());
                result = new ServiceResultEntity();
                // An empty result still returns the DataSet in Data; only Status marks it as
                // NoData.
                if (null == ds || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.NoData;
                }
                result.Data = ds;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (null != conn && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Same filters, ordering and NoData handling as GetAllQASpotCheck, but each row also
        /// carries the piece's current procedure name and a summary of its defects.
        /// </summary>
        public static ServiceResultEntity GetAllQASpotCheckForPC(SUserInfo user, ClientRequestEntity cre)
        {
            IDBConnection conn = null;
            String sql;
            List<OracleParameter> sp;
            DataSet ds;
            ServiceResultEntity result;
            try
            {
                conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                conn.Open();
                // currprocedurename comes from left joins and is null when the barcode has no
                // in-production row. ddefectcode joins the active defects for the barcode as
                // "[code]name", comma-separated and ordered by productiondefectid. Defects A1
                // "crack" and B2 "chip" give "[A1]crack,[B2]chip", and a barcode with no defects
                // gives null.
                sql = @"select gdd.barcode
      ,gdd.goodscode
      ,gdd.GroutingDate
      ,gdd.usercode GroutingUserCode
      ,gdd.GroutingMouldCode
      ,u.usercode checkusercode
      ,qa.ProcedureName
      ,qa.checktime
      ,qa.remarks
      ,inpp.procedurename currprocedurename
      ,(select listagg('[' || to_char(dd.defectcode) || ']' ||
                       to_char(dd.defectname),
                       ',') WITHIN GROUP(ORDER BY dd.productiondefectid)
          from tp_pm_defect dd
         where dd.valueflag = '1'
           and dd.barcode = gdd.barcode) ddefectcode
  from TP_PM_QASPOTCHECK qa
 inner join tp_pm_groutingdailydetail gdd
    on qa.groutingdailydetailid = gdd.groutingdailydetailid
 inner join tp_mst_user u
    on u.userid = qa.createuserid
  left join tp_pm_inproduction inp
    on inp.barcode = gdd.barcode
  left join tp_pc_procedure inpp
    on inp.procedureid = inpp.procedureid
 where qa.valueflag = '1'
   and qa.accountid = :accountid
";
                sp = new List<OracleParameter>();
                sp.Add(new OracleParameter(":accountid", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                if (!String.IsNullOrEmpty(cre.Properties["barcode"] + ""))
                {
                    sql += "   and instr(gdd.barcode, :barcode) > 0\n";
                    sp.Add(new OracleParameter(":barcode", OracleDbType.NVarchar2, cre.Properties["barcode"], ParameterDirection.Input));
                }
                if (!String.IsNullOrEmpty(cre.Properties["goodscode"] + ""))
                {
                    sql += "   and instr(gdd.goodscode, :goodscode) > 0\n";
                    sp.Add(new OracleParameter(":goodscode", OracleDbType.NVarchar2, cre.Properties["goodscode"], ParameterDirection.Input));
                }
                if (!String.IsNullOrEmpty(cre.Properties["usercode"] + ""))
                {
                    sql += "   and instr(u.usercode, :usercode) > 0\n";
                    sp.Add(new OracleParameter(":usercode", OracleDbType.NVarchar2, cre.Properties["usercode"], ParameterDirection.Input));
                }
                if (!String.IsNullOrEmpty(cre.Properties["remarks"] + ""))
                {
                    sql += "   and instr(qa.remarks, :remarks) > 0\n";
                    sp.Add(new OracleParameter(":remarks", OracleDbType.NVarchar2, cre.Properties["remarks"], ParameterDirection.Input));
                }
                if (null != cre.Properties["checktimebegin"])
                {
                    sql += "   and qa.checktime >= :checktimebegin\n";
                    sp.Add(new OracleParameter(":checktimebegin", OracleDbType.Date, cre.Properties["checktimebegin"], ParameterDirection.Input));
                }
                if (null != cre.Properties["checktimeend"])
                {
                    sql += "   and qa.checktime < :checktimeend\n";
                    sp.Add(new OracleParameter(":checktimeend", OracleDbType.Date, cre.Properties["checktimeend"], ParameterDirection.Input));
                }
                sql += " ORDER BY gdd.barcode, qa.checktime ";
                ds = conn.GetSqlResultToDs(sql, sp.ToArray());
                result = new ServiceResultEntity();
                if (null == ds || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.NoData;
                }
                result.Data = ds;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (null != conn && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Returns every active semi-rework row for the account in a table named SemiRework. When
        /// the newest row has defects, they are added as a second table named SemiReworkDefect.
        /// </summary>
        public static ServiceResultEntity GetSemiRework(ClientRequestEntity cre, SUserInfo userInfo)
        {
            IDBConnection conn = null;
            try
            {
                conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                conn.Open();

                // The inner joins to tp_pc_procedure for both the procedure and the rework
                // procedure drop rows whose procedure IDs do not resolve. Sorting by SemiReworkID
                // descending puts the highest ID first.
                String sql = @"select sr.SemiReworkID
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
 inner join tp_pc_procedure rp
    on rp.procedureid = sr.reworkprocedureid where sr.accountID = :accountID   and sr.valueflag = '1' order by sr.SemiReworkID desc";

                IDataParameter[] parms =
                {
                    new OracleParameter(":accountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input),
                };

                ServiceResultEntity result = new ServiceResultEntity();

                DataSet ds = conn.GetSqlResultToDs(sql, parms);

                // No rows returns NoData with Data left unset, and the defect lookup is skipped.
                if (null == ds || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.NoData;
                    return result;
                }

                ds.Tables[0].TableName = "SemiRework";
                result.Data = ds;

                // Defects are fetched only for the first row, which is the highest SemiReworkID
                // because of the descending sort; other rows get no defect data.
                var semiReworkID = Convert.ToInt32(ds.Tables[0].Rows[0]["SemiReworkID"]);
                // The open connection is passed on to save opening a second one, but
                // GetSemiReworkDefect closes it in its finally block. So no query on conn can
                // follow this call, and the finally here finds it already closed.
                ServiceResultEntity semiReworkDefectResult = GetSemiReworkDefect(semiReworkID, userInfo, conn);

                // The defect table is merged only when it has rows. The caller therefore sees
                // either one table or two, and should look up tables by name.
                if (null != semiReworkDefectResult.Data && null != semiReworkDefectResult.Data.Tables && semiReworkDefectResult.Data.Tables.Count != 0 && semiReworkDefectResult.Data.Tables[0].Rows.Count != 0)
                {
                    semiReworkDefectResult.Data.Tables[0].TableName = "SemiReworkDefect";
                    result.Data.Merge(semiReworkDefectResult.Data.Tables[0]);
                }

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (null != conn && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Reads the active defect rows of one semi-rework record, ordered by DefectID, using the
        /// given connection or a new one when none is passed.
        /// </summary>
        public static ServiceResultEntity GetSemiReworkDefect(int semiReworkID, SUserInfo userInfo, IDBConnection conn = null)
        {
            try
            {
                // A caller-supplied connection is assumed to be open already; only a connection
                // created here is opened here.
                if (null == conn)
                {
                    conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                    conn.Open();
                }

                // The inner join on DefectProcedureID drops defects whose procedure does not
                // resolve to a tp_pc_procedure row.
                String sql = @"select srd.SemiReworkDefectID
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
      ,p.procedurename DefectProcedureName
      ,srd.DefectUserID
      ,srd.DefectUserCode
      ,srd.Remarks
  from TP_PM_SemiReworkDefect srd
 inner join tp_pc_procedure p
    on p.procedureid = srd.DefectProcedureID
 where srd.accountID = :accountID   and srd.valueflag = '1'   and srd.SemiReworkID = :SemiReworkID order by srd.DefectID";

                IDataParameter[] parms =
                {
                    new OracleParameter(":accountID",OracleDbType.Int32,userInfo.AccountID, ParameterDirection.Input),
                    new OracleParameter(":SemiReworkID",OracleDbType.Int32,semiReworkID, ParameterDirection.Input),
                };

                ServiceResultEntity result = new ServiceResultEntity();

                DataSet ds = conn.GetSqlResultToDs(sql, parms);
                // Unlike the list methods, this sets no NoData status, so callers must check the
                // row count themselves, as GetSemiRework does.
                result.Data = ds;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed even when the caller supplied it, which ends the
                // caller's use of that connection.
                if (null != conn && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 编辑 功能
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns>0：无；1：有</returns>
        public static int GetSemiReworkEditFuntion(SUserInfo userInfo)
        {
            // Created outside the try, so the finally block can use conn without a null check.
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // The function code is fixed in the SQL; the query only asks whether this user
                // holds that right, and it does not filter by account.
                string sql = "SELECT r.FunctionCode FROM TP_MST_UserRight R WHERE r.FunctionCode='06200104' AND R.UserID = :UserID";
                IDataParameter[] parms =
                {
                    new OracleParameter(":UserID",OracleDbType.Int32,userInfo.UserID, ParameterDirection.Input),
                };

                var ds = conn.GetSqlResultToDs(sql, parms);

                // Any matching row means the right is present (1). An empty result or null DataSet
                // gives 0.
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 检查条码是可以保存半检返工
        /// </summary>
        public static ServiceResultEntity CheckSemiReworkBarcode(string barcode)
        {
            // The barcode is looked up with no account filter.
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                ServiceResultEntity serviceResult = new ServiceResultEntity();
                // Reads the in-production state of the barcode: its scrap flag, kiln car, rework
                // flag and semi-check link.
                string str_sql = @"select
                                InScrapFlag,
                                KilnCarID,
                                KilnCarName,
                                IsReworkFlag,
                                SemiCheckID
                                from TP_PM_InProduction
                                where BarCode=:BarCode";
                OracleParameter[] op_params = new OracleParameter[] { 
                    new OracleParameter(":BarCode",OracleDbType.NVarchar2,barcode,ParameterDirection.Input)
                };
                DataSet ds_sql = conn.GetSqlResultToDs(str_sql, op_params);
                // A barcode with no in-production row falls through to the -1 result below.
                if (ds_sql != null && ds_sql.Tables[0].Rows.Count > 0)
                {
                    // The checks run in a fixed order, so the first blocking state wins. Pending
                    // scrap (-2) is reported before kiln-car placement (-3), which comes before an
                    // existing rework (-4). A piece that is both flagged for scrap and on a kiln
                    // car reports -2.
                    if (ds_sql.Tables[0].Rows[0]["InScrapFlag"].ToString() == "1")
                    {
                        serviceResult.Result = -2;
                        serviceResult.Message = "条码[" + barcode + "]已经报损待审批";
                        return serviceResult;
                    }
                    else if (!string.IsNullOrEmpty(ds_sql.Tables[0].Rows[0]["KilnCarID"].ToString()))
                    {
                        serviceResult.Result = -3;
                        serviceResult.Message = "条码[" + barcode + "]已经在窑车[" + ds_sql.Tables[0].Rows[0]["KilnCarName"].ToString() + "]";
                        return serviceResult;
                    }
                    else if (ds_sql.Tables[0].Rows[0]["IsReworkFlag"].ToString() == "1")
                    {
                        serviceResult.Result = -4;
                        serviceResult.Message = "条码[" + barcode + "]已半检返工";
                        return serviceResult;
                    }
                    else if (ds_sql.Tables[0].Rows[0]["IsReworkFlag"].ToString() == "2")//已打回返修
                    {
                        // For a piece sent back for repair (IsReworkFlag "2"), Result carries the
                        // SemiCheckID rather than a negative code, with the message set to the
                        // repair label, so the caller can tell this case apart by the message.
                        serviceResult.Result = Convert.ToInt32(ds_sql.Tables[0].Rows[0]["SemiCheckID"]);
                        serviceResult.Message = "返修";
                    }
                    else
                    {
                        // Any other flag value means no blocking state, so Result is set to the
                        // string "0" and no message is set.
                        serviceResult.Result = "0";
                    }
                }
                else
                {
                    // -1 means the barcode is not in the in-production table at all.
                    serviceResult.Result = -1;
                    serviceResult.Message = "条码[" + barcode + "]不在在产流程";
                }
                return serviceResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

    }
}
