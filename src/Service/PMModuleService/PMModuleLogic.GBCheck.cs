/*
 * Saves, disables and scans grouting inventory checks against an Oracle database. Each method
 * opens its own transaction from DataManager.ConnectionString, and on error rolls back and
 * rethrows. SaveGBChecked either edits an existing check's header and replaces its user list, or
 * creates a new one: a header with a sequence ID, its users, and a snapshot of matching grouting
 * daily detail rows as the barcodes expected in the check. UpdateGBChecked then marks a scanned
 * barcode in that snapshot as checked, or adds it as a surplus row when the snapshot lacks it.
 * DisableGBChecked soft-deletes a header by clearing its value flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Constant = Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using System.Data;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// 生产模块内部业务逻辑类
    /// </summary>
    public static partial class PMModuleLogic
    {
        #region 打胶盘点保存

        /// <summary>
        /// 打胶盘点保存
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <param name="cre"></param>
        /// <returns></returns>
        public static ServiceResultEntity SaveGBChecked(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            ServiceResultEntity sre = new ServiceResultEntity();
            // CheckedID chooses the branch below: a positive ID edits that check, and zero or less
            // creates a new one. Convert.ToInt32 turns a null property into 0, so a missing ID
            // also means create. CheckedName and Remarks are dereferenced with ToString, so they
            // must be present.
            int CheckedID = Convert.ToInt32(cre.Properties["CheckedID"]);
            string CheckedName = cre.Properties["CheckedName"].ToString();
            string Remarks = cre.Properties["Remarks"].ToString();
            int rowcnt = 0;
            string sql = null;
            OracleParameter[] oraParams = null;

            // The transaction is created before the try so the catch and finally blocks can test
            // its connection state. Every statement below runs on it, so nothing is kept unless
            // Commit is reached.
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                if (CheckedID > 0)
                {
                    #region 修改打胶盘点单
                    // Only the name, remarks and updating user change; the check number, account
                    // date and detail snapshot stay as they were at creation.
                    sql = @"UPDATE TP_PM_GroutingChecked gbc
   SET gbc.gbcheckname  = :gbcheckname
      ,gbc.remarks      = :remarks
      ,gbc.updateuserid = :updateuserid
 WHERE gbc.gbcheckedid = :gbcheckedid";
                    oraParams = new OracleParameter[] { 
                        new OracleParameter(":GBCheckedID" ,OracleDbType.Int32 ,CheckedID,ParameterDirection.Input),
                        new OracleParameter(":gbcheckname",OracleDbType.NVarchar2,CheckedName,ParameterDirection.Input),
                        new OracleParameter(":remarks",OracleDbType.NVarchar2,Remarks,ParameterDirection.Input),
                        new OracleParameter(":updateuserid",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input)
                    };
                    rowcnt += dbTran.ExecuteNonQuery(sql, oraParams);

                    
                    #region 修改打胶盘点单人员
                    // Users are replaced wholesale: all existing user rows for this check are
                    // deleted first, then the rows sent in cre.Data are inserted. An empty or
                    // missing table therefore leaves the check with no users.
                    sql = @"DELETE FROM Tp_Pm_Gbcheckeduser gbu
 WHERE gbu.gbcheckedid = :gbcheckedid";
                    oraParams = new OracleParameter[]{
                        new OracleParameter(":GBCheckedID" ,OracleDbType.Int32 ,CheckedID,ParameterDirection.Input)
                    };
                    rowcnt += dbTran.ExecuteNonQuery(sql, oraParams);
                    if (cre.Data != null && cre.Data.Tables.Count > 0)
                    {
                        sql = @"INSERT INTO Tp_Pm_Gbcheckeduser gbu
  (gbcheckedid, userid, usercode)
VALUES
  (:gbcheckedid, :userid, :usercode)";
                        // Rows whose UserID is DBNull are skipped, such as blank grid lines;
                        // UserCode is passed as it is and may be null.
                        foreach (DataRow dr in cre.Data.Tables[0].Rows)
                        {
                            if (dr["UserID"] == DBNull.Value)
                                continue;
                            oraParams = new OracleParameter[]{
                            new OracleParameter(":GBCheckedID" ,OracleDbType.Int32 ,CheckedID,ParameterDirection.Input),
                            new OracleParameter(":userid",OracleDbType.Int32,dr["UserID"],ParameterDirection.Input),
                            new OracleParameter(":usercode",OracleDbType.NVarchar2,dr["UserCode"],ParameterDirection.Input)
                        };
                            rowcnt += dbTran.ExecuteNonQuery(sql, oraParams);
                        }
                    }
                    #endregion

                    #endregion
                }
                else
                {

                    // The check number is "GBC" followed by the current local time to the second
                    // in yyyyMMddHHmmss form, so it sorts by creation time.
                    string vgbcheckno = string.Format("GBC{0}", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    // The account date comes from the shared CommonModuleLogic helper, read
                    // through the same transaction; it is nullable and is bound as a Date
                    // parameter.
                    DateTime? vaccountdate = Brisalin.LANLEVO.PRD.Service.CommonModuleLogic.CommonModuleLogic.GetAccountDate(dbTran, sUserInfo);


                    #region 创建打胶盘点单
                    // The new ID is drawn from the sequence first because the header, user and
                    // detail inserts that follow all need it. The scalar comes back as a string
                    // and is converted.
                    sql = "select SEQ_PM_GBChecked_ID.nextval from dual";
                    CheckedID = Convert.ToInt32(dbTran.GetSqlResultToStr(sql, null));
                    // On creation, UpdateUserID is filled from the same :CreateUserID value as
                    // CreateUserID.
                    sql = @"insert into TP_PM_GroutingChecked
                                (
                                    GBCheckedID,
                                    GBCheckedNo,
                                    AccountDate,
                                    Remarks,
                                    AccountID,
                                    CreateUserID,
                                    UpdateUserID,
                                    GBCHECKNAME
                                ) values
                                (   :GBCheckedID,
                                    :GBCheckedNo,
                                    :AccountDate,
                                    :Remarks,
                                    :AccountID,
                                    :CreateUserID,
                                    :CreateUserID,
                                    :GBCHECKNAME
                                )";
                    oraParams = new OracleParameter[]{
                        new OracleParameter(":GBCheckedID" ,OracleDbType.Int32 ,CheckedID,ParameterDirection.Input),
                        new OracleParameter(":GBCheckedNo" ,OracleDbType.NVarchar2 ,vgbcheckno,ParameterDirection.Input),
                        new OracleParameter(":AccountDate" ,OracleDbType.Date ,vaccountdate,ParameterDirection.Input),
                        new OracleParameter(":Remarks" ,OracleDbType.NVarchar2 ,Remarks,ParameterDirection.Input),
                        new OracleParameter(":AccountID" ,OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
                        new OracleParameter(":CreateUserID" ,OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                        new OracleParameter(":GBCHECKNAME" ,OracleDbType.NVarchar2,CheckedName,ParameterDirection.Input)
                    };
                    rowcnt += dbTran.ExecuteNonQuery(sql, oraParams);
                    

                    #region 创建打胶盘点单人员
                    // Same user insert as in the edit branch, but there is nothing to delete first
                    // because the header is new.
                    if (cre.Data != null && cre.Data.Tables.Count > 0)
                    {
                        sql = @"INSERT INTO Tp_Pm_Gbcheckeduser gbu
  (gbcheckedid, userid, usercode)
VALUES
  (:gbcheckedid, :userid, :usercode)";
                        foreach (DataRow dr in cre.Data.Tables[0].Rows)
                        {
                            if (dr["UserID"] == DBNull.Value)
                                continue;
                            oraParams = new OracleParameter[]{
                            new OracleParameter(":GBCheckedID" ,OracleDbType.Int32 ,CheckedID,ParameterDirection.Input),
                            new OracleParameter(":userid",OracleDbType.Int32,dr["UserID"],ParameterDirection.Input),
                            new OracleParameter(":usercode",OracleDbType.NVarchar2,dr["UserCode"],ParameterDirection.Input)
                        };
                            rowcnt += dbTran.ExecuteNonQuery(sql, oraParams);
                        }
                    }
                    #endregion

                    // vgpexp collects optional grouting-line filters and vgpParams holds their
                    // bind values. When neither building nor floor is given, vgpexp stays null and
                    // no join is added.
                    string vgpexp = null;
                    List<OracleParameter> vgpParams = new List<OracleParameter>();
                    // Appending "" turns a null property into an empty string, so null and empty
                    // both mean no building filter.
                    if (cre.Properties["BUILDINGNO"] + "" != "")
                    {
                        // Wrapping both sides in commas makes this an exact match against a comma
                        // list. With BUILDINGNO "A1,B2", building B2 is found in ",A1,B2," as
                        // ",B2,", while building B is not found.
                        vgpexp = @" instr(',' || :BUILDINGNO || ',', ',' || gl.buildingno || ',') > 0
";
                        vgpParams.Add(new OracleParameter(":BUILDINGNO", OracleDbType.NVarchar2, cre.Properties["BUILDINGNO"] + "", ParameterDirection.Input));
                    }
                    if (cre.Properties["FLOORNO"] + "" != "")
                    {
                        // " AND" joins the floor test to the building test only when both are
                        // present. With a floor filter alone, null plus the string yields just the
                        // floor test.
                        if (vgpexp != null)
                            vgpexp += " AND";
                        // Floor numbers are written into the SQL text rather than bound, so each
                        // comma-separated item is parsed as a decimal with the invariant culture
                        // and written back. This limits the text to numbers. Any non-numeric or
                        // empty item throws a FormatException, which rolls back the whole save,
                        // header included. Example: "3, 5" becomes "3,5", because
                        // NumberStyles.Number allows surrounding spaces, while "3," or "x" throws.
                        string vfloornos = string.Join(",", (cre.Properties["FLOORNO"] + "").Split(',')
                            .Select(s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)).ToArray());
                        // to_number converts the stored floor so it compares numerically with the
                        // literals; for example, a stored "03" matches 3.
                        vgpexp += " to_number(gl.floorno) IN (" + vfloornos + @")
";
                    }
                    if (vgpexp != null)
                    {
                        // The filters become an inner join to the matching grouting lines, so
                        // detail rows whose line fails the filter are left out of the snapshot.
                        // The trailing newline keeps the WHERE that follows on its own line.
                        vgpexp = @"INNER JOIN (SELECT gl.groutinglineid
              FROM tp_pc_groutingline gl
             WHERE " + vgpexp
+ @") gll
   ON gll.groutinglineid = gdd.groutinglineid
";
                    }
                    // Copies every open grouting daily detail row of the user's account into the
                    // check's detail: valid, with a barcode, not delivered and not scrapped. Each
                    // row is stamped with the new check ID and number and the current user. Each
                    // optional filter is written as ":p IS NULL OR ...", so a null parameter
                    // disables it. GoodsIDS is an exact match in a comma list, like the building
                    // filter, and GoodsTypeCode keeps codes that start with it (instr = 1). A null
                    // vgpexp concatenates as nothing.
                    sql = @"INSERT INTO TP_PM_GBCHECKEDDETAIL
  (GBCHECKEDID
  ,BARCODE
  ,GBCHECKEDNO
  ,GROUTINGDAILYDETAILID
  ,GROUTINGDAILYID
  ,GROUTINGLINEID
  ,GROUTINGLINECODE
  ,GROUTINGLINENAME
  ,GROUTINGLINEDETAILID
  ,GROUTINGDATE
  ,GROUTINGMOULDCODE
  ,MOULDCODE
  ,GMOULDTYPEID
  ,CANMANYTIMES
  ,GROUTINGBATCHNO
  ,USERID
  ,USERCODE
  ,CLASSESSETTINGID
  ,GOODSID
  ,GOODSCODE
  ,GOODSNAME
  ,GMOULDSTATUS
  ,GROUTINGCOUNT
  ,GROUTINGFLAG
  ,ONLYCODE
  ,NOGROUTINGRREASON
  ,SPECIALREPAIRFLAG
  ,SCRAPFLAG
  ,SCRAPTIME
  ,SCRAPUSER
  ,ISPUBLICBODY
  ,DELIVERFLAG
  ,DELIVERTIME
  ,DELIVERUSERID
  ,DELIVERUSERCODE
  ,LOGOID
  ,REMARKS
  ,ACCOUNTID
  ,VALUEFLAG
  ,CREATEUSERID
  ,UPDATEUSERID)
  SELECT :GBCHECKEDID
        ,gdd.BARCODE
        ,:GBCHECKEDNO
        ,gdd.GROUTINGDAILYDETAILID
        ,gdd.GROUTINGDAILYID
        ,gdd.GROUTINGLINEID
        ,gdd.GROUTINGLINECODE
        ,gdd.GROUTINGLINENAME
        ,gdd.GROUTINGLINEDETAILID
        ,gdd.GROUTINGDATE
        ,gdd.GROUTINGMOULDCODE
        ,gdd.MOULDCODE
        ,gdd.GMOULDTYPEID
        ,gdd.CANMANYTIMES
        ,gdd.GROUTINGBATCHNO
        ,gdd.USERID
        ,gdd.USERCODE
        ,gdd.CLASSESSETTINGID
        ,gdd.GOODSID
        ,gdd.GOODSCODE
        ,gdd.GOODSNAME
        ,gdd.GMOULDSTATUS
        ,gdd.GROUTINGCOUNT
        ,gdd.GROUTINGFLAG
        ,gdd.ONLYCODE
        ,gdd.NOGROUTINGRREASON
        ,gdd.SPECIALREPAIRFLAG
        ,gdd.SCRAPFLAG
        ,gdd.SCRAPTIME
        ,gdd.SCRAPUSER
        ,gdd.ISPUBLICBODY
        ,gdd.DELIVERFLAG
        ,gdd.DELIVERTIME
        ,gdd.DELIVERUSERID
        ,gdd.DELIVERUSERCODE
        ,gdd.LOGOID
        ,gdd.REMARKS
        ,gdd.ACCOUNTID
        ,'1'
        ,:CHECKEDUSERID
        ,:CHECKEDUSERID
 FROM tp_pm_groutingdailydetail gdd
 LEFT JOIN tp_mst_goods g
   ON g.goodsid = gdd.goodsid
 LEFT JOIN tp_mst_goodsType gt
   ON gt.goodstypeid = g.goodstypeid
" + vgpexp + @"WHERE gdd.valueflag = '1'
  AND gdd.accountid = :accountid
  AND gdd.barcode IS NOT NULL
  AND gdd.deliverflag = '0'
  AND gdd.scrapflag = '0'
  AND (:DateBegin IS NULL OR gdd.groutingdate >= :DateBegin)
  AND (:DateEnd IS NULL OR gdd.groutingdate <= :DateEnd)
  AND (:GoodsIDS IS NULL OR
      instr(',' || :GoodsIDS || ',', ',' || gdd.GoodsID || ',') > 0)
  AND (:GoodsTypeCode IS NULL OR
      instr(gt.goodstypecode, :GoodsTypeCode) = 1)";
                    // The goods ID list is read from the GoodsCodeList property. DateBegin and
                    // DateEnd are inclusive bounds on the grouting date.
                    oraParams = new OracleParameter[]{
                        new OracleParameter(":accountid" ,OracleDbType.Int32 ,sUserInfo.AccountID,ParameterDirection.Input),
                        new OracleParameter(":GBCHECKEDID" ,OracleDbType.Int32 ,CheckedID,ParameterDirection.Input),
                        new OracleParameter(":GBCHECKEDNO" ,OracleDbType.NVarchar2 ,vgbcheckno,ParameterDirection.Input),
                        new OracleParameter(":CHECKEDUSERID" ,OracleDbType.Int32 ,sUserInfo.UserID,ParameterDirection.Input),
                        new OracleParameter(":DateBegin" ,OracleDbType.Date ,cre.Properties["DateBegin"],ParameterDirection.Input),
                        new OracleParameter(":DateEnd" ,OracleDbType.Date ,cre.Properties["DateEnd"],ParameterDirection.Input),
                        new OracleParameter(":GoodsIDS" ,OracleDbType.NVarchar2 ,cre.Properties["GoodsCodeList"],ParameterDirection.Input),
                        new OracleParameter(":GoodsTypeCode" ,OracleDbType.NVarchar2 ,cre.Properties["GoodsTypeCode"],ParameterDirection.Input),
                    };
                    // The building parameter is appended only when the building filter was written
                    // into the SQL, so the parameters follow the placeholders actually present.
                    oraParams = oraParams.Concat(vgpParams).ToArray();
                    rowcnt += dbTran.ExecuteNonQuery(sql, oraParams);

                    #endregion
                }

                // One commit covers the header, users and snapshot together. The returned
                // ServiceResultEntity is a fresh one; this method sets no status or message on it.
                dbTran.Commit();
            }
            catch (Exception ex)
            {
                // On any failure the transaction is rolled back and disconnected if the connection
                // is still open, and the exception is rethrown to the caller.
                if (dbTran.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Closes the connection after a successful commit; the state check avoids a second
                // disconnect after the catch path.
                if (dbTran.ConnState == System.Data.ConnectionState.Open)
                    dbTran.Disconnect();
            }
            return sre;
        }

        #endregion

        /// <summary>
        /// Soft-deletes a check header by setting valueflag to '0'. The valueflag='1' condition
        /// makes a repeat call affect no rows. Succeed therefore means this call disabled the
        /// header, and Other means the ID did not exist or was already disabled. Detail and user
        /// rows are left untouched.
        /// </summary>
        public static ServiceResultEntity DisableGBChecked(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            ServiceResultEntity sre = new ServiceResultEntity();
            int CheckedID = Convert.ToInt32(cre.Properties["CheckedID"]);
            int rowcnt = 0;
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                string sql = "update TP_PM_GroutingChecked set valueflag='0', updateuserid=:updateuserid where GBCheckedID=:GBCheckedID and valueflag='1'";
                OracleParameter[] oraParams = { new OracleParameter(":GBCheckedID" ,OracleDbType.Int32,CheckedID,ParameterDirection.Input),
                                                  new OracleParameter(":updateuserid" ,OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input)};
                rowcnt = dbTran.ExecuteNonQuery(sql, oraParams);
                if (rowcnt > 0)
                {
                    sre.Status = Constant.ServiceResultStatus.Succeed;
                }
                else
                {
                    sre.Status = Constant.ServiceResultStatus.Other;
                }
                // Commit runs in both cases, even when zero rows changed. The connection is
                // disconnected right after; finally only disconnects again if the state still
                // reports Open.
                dbTran.Commit();
                dbTran.Disconnect();
            }
            catch (Exception ex)
            {
                if (dbTran.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (dbTran.ConnState == System.Data.ConnectionState.Open)
                    dbTran.Disconnect();
            }
            return sre;

        }



        /// <summary>
        /// Records one scanned barcode against a check. If the check's detail has the barcode with
        /// flag 0, it becomes 1 (checked) with the current time and user. Flag 1 or 2 refuses the
        /// scan. An absent barcode has its grouting daily detail row copied in with flag 2, as
        /// surplus. Failures return Status Other with OtherStatus -1 and, where set, a message.
        /// </summary>
        public static ServiceResultEntity UpdateGBChecked(SUserInfo sUserInfo, ClientRequestEntity cre)
        {
            ServiceResultEntity sre = new ServiceResultEntity();
            int CheckedID = Convert.ToInt32(cre.Properties["CheckedID"]);
            string Barcode = cre.Properties["Barcode"].ToString();
            int rowcnt = 0;
            string sql = null;
            OracleParameter[] oraParams = null;

            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                // Only live detail rows (Valueflag 1) of this check are looked up, and the first
                // row found decides the path.
                sql = "select GBCheckedFlag,CHECKEDUSERID from TP_PM_GBCheckedDetail where GBCheckedID=:GBCheckedID and BarCode=:BarCode and Valueflag=1";
                oraParams = new OracleParameter[]{
                    new OracleParameter(":GBCheckedID" ,OracleDbType.Int32,CheckedID,ParameterDirection.Input),
                    new OracleParameter(":BarCode" ,OracleDbType.NVarchar2,Barcode,ParameterDirection.Input)                
                };
                DataSet ds = dbTran.GetSqlResultToDs(sql, oraParams);
                // No row means the barcode was not in the snapshot taken when the check was
                // created, so it is handled as a surplus.
                if (ds != null && ds.Tables[0].Rows.Count == 0)
                {
                    //copy一条记录到检验单明细(盘盈)

                    //取得盘点号
                    sql = "select GBCheckedNo from tp_pm_groutingchecked where GBCheckedID=:GBCheckedID";
                    oraParams = new OracleParameter[]{
                        new OracleParameter(":GBCheckedID" ,OracleDbType.Int32,CheckedID,ParameterDirection.Input)
                    };
                    DataSet dsno = dbTran.GetSqlResultToDs(sql, oraParams);

                    // A missing header returns the message that the check does not exist. The
                    // return happens inside try, so finally still disconnects; nothing has been
                    // written yet on this path.
                    if (dsno == null || dsno.Tables.Count == 0 || dsno.Tables[0].Rows.Count == 0)
                    {
                        sre.Status = Constant.ServiceResultStatus.Other;
                        sre.OtherStatus = -1;
                        sre.Message = "盘点单不存在";
                        return sre;
                    }
                    string GBCheckedNo = dsno.Tables[0].Rows[0]["GBCheckedNo"].ToString();

                    // The barcode is looked up over all grouting daily detail rows, with no
                    // account, value, delivery or scrap filter. If several rows share it, the
                    // first one returned is the one copied.
                    sql = @"SELECT gdd.groutingdailydetailid
  FROM tp_pm_groutingdailydetail gdd
 WHERE gdd.barcode = :BarCode";
                    oraParams = new OracleParameter[]{
                        new OracleParameter(":BarCode" ,OracleDbType.NVarchar2,Barcode,ParameterDirection.Input)                
                    };
                    DataTable dtPKId = dbTran.GetSqlResultToDt(sql, oraParams);

                    // An unknown barcode is rejected with a message naming it.
                    if (dtPKId == null || dtPKId.Rows.Count == 0)
                    {
                        sre.Status = Constant.ServiceResultStatus.Other;
                        sre.OtherStatus = -1;
                        sre.Message = "条码【" + Barcode + "】为无效条码";
                        return sre;
                    }
                    // Unlike the snapshot insert in SaveGBChecked, this copy sets GBCHECKEDFLAG to
                    // '2', CHECKEDDATE to SYSDATE and CHECKEDUSERID to the scanning user.
                    sql = @"INSERT INTO TP_PM_GBCHECKEDDETAIL
  (GBCHECKEDID
  ,BARCODE
  ,GBCHECKEDNO
  ,GROUTINGDAILYDETAILID
  ,GROUTINGDAILYID
  ,GROUTINGLINEID
  ,GROUTINGLINECODE
  ,GROUTINGLINENAME
  ,GROUTINGLINEDETAILID
  ,GROUTINGDATE
  ,GROUTINGMOULDCODE
  ,MOULDCODE
  ,GMOULDTYPEID
  ,CANMANYTIMES
  ,GROUTINGBATCHNO
  ,USERID
  ,USERCODE
  ,CLASSESSETTINGID
  ,GOODSID
  ,GOODSCODE
  ,GOODSNAME
  ,GMOULDSTATUS
  ,GROUTINGCOUNT
  ,GROUTINGFLAG
  ,ONLYCODE
  ,NOGROUTINGRREASON
  ,SPECIALREPAIRFLAG
  ,SCRAPFLAG
  ,SCRAPTIME
  ,SCRAPUSER
  ,ISPUBLICBODY
  ,DELIVERFLAG
  ,DELIVERTIME
  ,DELIVERUSERID
  ,DELIVERUSERCODE
  ,LOGOID
  ,REMARKS
  ,GBCHECKEDFLAG
  ,CHECKEDDATE
  ,CHECKEDUSERID
  ,ACCOUNTID
  ,VALUEFLAG
  ,CREATEUSERID
  ,UPDATEUSERID)
  SELECT :GBCHECKEDID
        ,BARCODE
        ,:GBCHECKEDNO
        ,GROUTINGDAILYDETAILID
        ,GROUTINGDAILYID
        ,GROUTINGLINEID
        ,GROUTINGLINECODE
        ,GROUTINGLINENAME
        ,GROUTINGLINEDETAILID
        ,GROUTINGDATE
        ,GROUTINGMOULDCODE
        ,MOULDCODE
        ,GMOULDTYPEID
        ,CANMANYTIMES
        ,GROUTINGBATCHNO
        ,USERID
        ,USERCODE
        ,CLASSESSETTINGID
        ,GOODSID
        ,GOODSCODE
        ,GOODSNAME
        ,GMOULDSTATUS
        ,GROUTINGCOUNT
        ,GROUTINGFLAG
        ,ONLYCODE
        ,NOGROUTINGRREASON
        ,SPECIALREPAIRFLAG
        ,SCRAPFLAG
        ,SCRAPTIME
        ,SCRAPUSER
        ,ISPUBLICBODY
        ,DELIVERFLAG
        ,DELIVERTIME
        ,DELIVERUSERID
        ,DELIVERUSERCODE
        ,LOGOID
        ,REMARKS
        ,'2'
        ,SYSDATE
        ,:CHECKEDUSERID
        ,ACCOUNTID
        ,'1'
        ,:CHECKEDUSERID
        ,:CHECKEDUSERID
    FROM tp_pm_groutingdailydetail
   WHERE GROUTINGDAILYDETAILID = :GROUTINGDAILYDETAILID";
                    oraParams = new OracleParameter[]{
                        new OracleParameter(":GBCHECKEDID" ,OracleDbType.Int32,CheckedID,ParameterDirection.Input),
                        new OracleParameter(":GBCHECKEDNO" ,OracleDbType.NVarchar2,GBCheckedNo,ParameterDirection.Input),
                        new OracleParameter(":CHECKEDUSERID" ,OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                        new OracleParameter(":GROUTINGDAILYDETAILID" ,OracleDbType.Int32,dtPKId.Rows[0]["GROUTINGDAILYDETAILID"],ParameterDirection.Input)
                    };
                    rowcnt = dbTran.ExecuteNonQuery(sql, oraParams);
                }
                else
                {
                    // Flag 1 means the barcode was already checked, and flag 2 that it was already
                    // recorded as surplus. Both return a message naming the barcode and change
                    // nothing.
                    string chkflag = ds.Tables[0].Rows[0]["GBCheckedFlag"].ToString();
                    if (chkflag == "1")
                    {
                        sre.Status = Constant.ServiceResultStatus.Other;
                        sre.OtherStatus = -1;
                        sre.Message = "条码【" + Barcode + "】已被盘点";
                        return sre;
                    }
                    else if (chkflag == "2")
                    {
                        sre.Status = Constant.ServiceResultStatus.Other;
                        sre.OtherStatus = -1;
                        sre.Message = "条码【" + Barcode + "】已被盘盈";
                        return sre;
                    }

                    // The GBCheckedFlag = 0 condition limits the update to rows not yet checked. A
                    // row with any other flag, or one changed by another scan after the select
                    // above, updates nothing and leads to the rollback below.
                    sql = "update TP_PM_GBCheckedDetail set GBCheckedFlag=:GBCheckedFlag,CheckedDate=sysdate,CheckedUserID=:CheckedUserID,UpdateUserID=:UpdateUserID where GBCheckedID=:CheckedID and  BarCode=:BarCode and GBCheckedFlag=:whereGBCheckedFlag";
                    oraParams = new OracleParameter[]{
                    new OracleParameter(":CheckedUserID" ,OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                    new OracleParameter(":GBCheckedFlag" ,OracleDbType.Int32,1,ParameterDirection.Input),
                    new OracleParameter(":CheckedID" ,OracleDbType.Int32,CheckedID,ParameterDirection.Input),
                    new OracleParameter(":BarCode" ,OracleDbType.NVarchar2,Barcode,ParameterDirection.Input),
                    new OracleParameter(":whereGBCheckedFlag" ,OracleDbType.Int32,0,ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID" ,OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input)
                };
                    rowcnt = dbTran.ExecuteNonQuery(sql, oraParams);
                }
                // Zero affected rows from either the insert or the update counts as failure: the
                // transaction is rolled back and Other with OtherStatus -1 is returned, with no
                // message.
                if (rowcnt == 0)
                {
                    sre.Status = Constant.ServiceResultStatus.Other;
                    sre.OtherStatus = -1;
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                else
                {
                    dbTran.Commit();
                    dbTran.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (dbTran.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (dbTran.ConnState == System.Data.ConnectionState.Open)
                    dbTran.Disconnect();
            }
            // A successful scan returns the entity with its default status, since only the failure
            // paths set one.
            return sre;
        }
    }
}
