/*
 * Runs stock-count operations against Oracle tables. It writes off production rows that are still
 * pending in a count, moves pending count-detail rows to a new check flag, summarises one count's
 * progress for the current user, and reads loading settings. The three write methods share one
 * shape. Each reads CheckedID and an optional comma-separated Barcodes property from the request,
 * then either updates every pending row of the count at once or loops over the barcodes one at a
 * time. All of this happens inside a single transaction that is committed at the end, or rolled
 * back and rethrown on any error. The read methods open a plain connection, fill a DataSet or
 * ServiceResultEntity, and close the connection in finally.
 */
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Constant = Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.CMNModuleService;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;

using Oracle.DataAccess.Client;

using System;
using System.Data;
using System.Linq;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
  /// <summary>
  /// 拣货业务逻辑
  /// </summary>
  public static partial class PMModuleLogic
  {
    #region 拣货盘亏

    /// <summary>
    /// 修改拣货盘点-全部/选择
    /// </summary>
    /// <param name="sUserInfo">登录用户信息</param>
    /// <param name="cre">客户端请求实体</param>
    /// <returns>ServiceResultEntity 服务返回实体</returns>
    public static ServiceResultEntity SaveClearGBChecked(SUserInfo sUserInfo, ClientRequestEntity cre)
    {
      ServiceResultEntity sre = new ServiceResultEntity();
      // A null CheckedID converts to 0. A non-numeric one throws here, before any database object
      // is created.
      int checkedID = Convert.ToInt32(cre.Properties["CheckedID"]);
      string barCodes = null;
      // A null Barcodes property selects the all-rows branch below. Any non-null value, even an
      // empty string, takes the per-barcode branch.
      if (cre.Properties["Barcodes"] != null)
      {
        barCodes = cre.Properties["Barcodes"].ToString();
      }
      // Accumulates the affected-row counts of every statement executed below.
      int resultCount = 0;
      //create db and transaction object
      IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
      string oraSqlstr = null;
      OracleParameter[] oraParam = null;
      try
      {
        // Both branches run the same two statements, in the same order. The per-barcode branch
        // only adds a barcode filter to each.
        if (barCodes == null)
        {
          #region 全部盘点
          // Writes off every production-detail row that is neither scrapped nor delivered and
          // whose barcode still has a detail row with flag '0' in this count. It stamps the
          // current user and time. This must run before the next statement, which moves those
          // detail rows off flag '0'; after that, the EXISTS test here would match nothing.
          oraSqlstr = @"UPDATE tp_pm_groutingdailydetail gdd
   SET gdd.scrapflag     = '1'
      ,gdd.scraptime     = SYSDATE
      ,gdd.scrapuser     = :UserID
      ,gdd.scrapreasonid = -2
      ,gdd.scrapreason   = '盘亏报损'
      ,gdd.ScrapType     = 2
 WHERE gdd.scrapflag = '0'
   AND gdd.deliverflag = '0'
   AND exists (select 1 from tp_pm_gbcheckeddetail gbcd where gbcd.GBCheckedID = :CheckedID and gbcd.gbcheckedflag = '0' and gbcd.barcode = gdd.barcode)";

          oraParam = new OracleParameter[]{
                new OracleParameter(":CheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
                ,new OracleParameter(":UserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
                };

          resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);

          // Sets the count's remaining flag-'0' detail rows to '3' and stamps the check date,
          // checking user and updating user. Rows already at any other flag are left as they are,
          // so a repeated call changes nothing.
          oraSqlstr = @"UPDATE tp_pm_gbcheckeddetail gdd
   SET gdd.gbcheckedflag   = '3'
      ,gdd.CheckedDate   = SYSDATE
      ,gdd.CheckedUserID = :UserID
      ,gdd.UpdateUserID = :UserID
 WHERE gdd.gbcheckedflag = '0'
   AND gdd.GBCheckedID = :CheckedID";

          oraParam = new OracleParameter[]{
                new OracleParameter(":UserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
                ,new OracleParameter(":CheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
                };

          resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);
          #endregion
        }
        else
        {
          #region 选择盘点
          // Example: "A1,B2" gives two passes, each running the write-off and then the detail
          // update for that one barcode. A repeated barcode updates nothing on its second pass,
          // because its detail row has already left flag '0'. An empty entry from a trailing comma
          // is still sent as a barcode value.
          string[] p_barCodes = barCodes.Split(',');
          foreach (string item in p_barCodes)
          {
            // Same write-off as in the all-rows branch, narrowed to this barcode. It still
            // requires a flag-'0' detail row for that barcode in this count.
            oraSqlstr = @"UPDATE tp_pm_groutingdailydetail gdd
   SET gdd.scrapflag     = '1'
      ,gdd.scraptime     = SYSDATE
      ,gdd.scrapuser     = :UserID
      ,gdd.scrapreasonid = -2
      ,gdd.scrapreason   = '盘亏报损'
      ,gdd.ScrapType     = 2
 WHERE gdd.scrapflag = '0'
   AND gdd.deliverflag = '0'
   AND gdd.barcode = :barcode
   AND exists (select 1 from tp_pm_gbcheckeddetail gbcd where gbcd.GBCheckedID = :CheckedID and gbcd.gbcheckedflag = '0' and gbcd.barcode = gdd.barcode)";

            oraParam = new OracleParameter[]{
              new OracleParameter(":barcode",OracleDbType.Varchar2,item,ParameterDirection.Input)
                ,new OracleParameter(":UserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
                ,new OracleParameter(":CheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
                };

            // Runs inside the same transaction as the previous barcodes, so nothing is visible to
            // other sessions until the commit.
            resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);

            // Must follow the write-off for the same barcode, so that the EXISTS test above still
            // saw the flag-'0' row.
            oraSqlstr = @"UPDATE tp_pm_gbcheckeddetail gdd
   SET gdd.gbcheckedflag   = '3'
      ,gdd.CheckedDate   = SYSDATE
      ,gdd.CheckedUserID = :UserID
      ,gdd.UpdateUserID = :UserID
 WHERE gdd.gbcheckedflag = '0'
   AND gdd.GBCheckedID = :CheckedID
   AND gdd.barcode = :barcode";

            oraParam = new OracleParameter[]{
              new OracleParameter(":barcode",OracleDbType.Varchar2,item,ParameterDirection.Input)
                ,new OracleParameter(":UserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
                    ,new OracleParameter(":CheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
                };

            resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);
          }
          #endregion
        }
        // Commits every statement of either branch together. A failure on any barcode therefore
        // leaves none of the earlier ones applied.
        dbTransaction.Commit();
      }
      catch (Exception ex)
      {
        // Rolls back and disconnects only while the connection is still open. The exception is
        // then rethrown to the caller.
        if (dbTransaction.ConnState == ConnectionState.Open)
        {
          dbTransaction.Rollback();
          dbTransaction.Disconnect();
        }
        throw ex;
      }
      finally
      {
        // Also runs after a successful commit, releasing the connection.
        if (dbTransaction.ConnState == ConnectionState.Open) dbTransaction.Disconnect();
      }
      return sre;
    }

    /// <summary>
    /// 获取拣货盘点信息
    /// </summary>
    /// <param name="checkedID">盘点ID</param>
    /// <param name="sUserInfo">登录用户信息</param>
    /// <returns>DataSet 返回结果集</returns>
    public static DataSet GetUpdateGBCheckedInfo(int checkedID, SUserInfo sUserInfo)
    {
      IDBConnection oCon = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
      try
      {
        oCon.Open();
        // Builds one row of slash-joined counts over this count's detail rows with valueflag '1'.
        // Flag-'1' rows feed CheckedCount and flag-'2' rows feed OverageCount, each shown as this
        // user's count then the total. TCount shows the user's sum, the overall sum, then all
        // rows. Example: 10 rows, 4 at flag '1' (3 by this user) and 1 at flag '2' by this user
        // give "3/4", "1/1" and "4/5/10". With no matching rows, the GROUP BY yields no row and
        // Table1 is empty.
        string oraSqlstr = @"SELECT to_char(checked.UserCheckedCount) || '/' ||
                                   to_char(checked.CheckedCount) CheckedCount
                                  ,to_char(checked.UserOverageCount) || '/' ||
                                   to_char(checked.OverageCount) OverageCount
                                  ,to_char(checked.UserCheckedCount + checked.UserOverageCount) || '/' ||
                                   to_char(checked.CheckedCount + checked.OverageCount) || '/' ||
                                   to_char(TCount) TCount
                              FROM (SELECT icd.GBcheckedid
                                          , SUM(CASE
                                                  WHEN icd.checkeduserid = :userid AND icd.GBCheckedFlag = '1' THEN
                                                   1
                                                  ELSE
                                                   0
                                                END) UserCheckedCount
                                          , SUM(CASE
                                                  WHEN icd.checkeduserid = :userid AND icd.GBCheckedFlag = '2' THEN
                                                   1
                                                  ELSE
                                                   0
                                                END) UserOverageCount
                                          , SUM(CASE
                                                  WHEN icd.GBCheckedFlag = '1' THEN
                                                   1
                                                  ELSE
                                                   0
                                                END) CheckedCount
                                          , SUM(CASE
                                                  WHEN icd.GBCheckedFlag = '2' THEN
                                                   1
                                                  ELSE
                                                   0
                                                END) OverageCount
                                          ,COUNT(icd.GBcheckedid) TCount
                                      FROM tp_pm_GBcheckeddetail icd
                                     WHERE icd.GBcheckedid = :GBcheckedid
                                       AND icd.valueflag = '1' GROUP BY icd.GBcheckedid) checked";
        // The same array also serves the second query below, which uses the same two parameter
        // names.
        OracleParameter[] oraParam = new OracleParameter[]{
                new OracleParameter(":GBcheckedid",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
                ,new OracleParameter(":userid",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
                };
        DataSet retDs = oCon.GetSqlResultToDs(oraSqlstr, oraParam);
        // Named so callers can find both result tables by name.
        retDs.Tables[0].TableName = "Table1";
        // For each goods code, counts the flag-'1' rows this user checked in this count. Goods
        // with no such rows do not appear.
        oraSqlstr = @"SELECT icd.goodscode, COUNT(icd.goodscode) goodscount
                                FROM tp_pm_GBcheckeddetail icd
                                WHERE icd.GBcheckedid = :GBcheckedid
                                AND icd.checkeduserid = :userid
                                AND icd.GBCheckedFlag = '1'
                                AND icd.valueflag = '1'
                                GROUP BY icd.goodscode";
        DataTable retDt = oCon.GetSqlResultToDt(oraSqlstr, oraParam);
        retDt.TableName = "Table2";
        retDs.Tables.Add(retDt);
        return retDs;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        // Closes only an opened connection, so a failure in Open itself skips the close.
        if (oCon.ConnState == ConnectionState.Open)
        {
          oCon.Close();
        }
      }
    }

    /// <summary>
    /// 拣货盘点-全部/选择
    /// </summary>
    /// <param name="sUserInfo">登录用户信息</param>
    /// <param name="cre">客户端请求实体</param>
    /// <returns>ServiceResultEntity 服务返回实体</returns>
    public static ServiceResultEntity GBCheckBarcodes(SUserInfo sUserInfo, ClientRequestEntity cre)
    {
      ServiceResultEntity sre = new ServiceResultEntity();
      int checkedID = Convert.ToInt32(cre.Properties["CheckedID"]);
      string barCodes = null;
      if (cre.Properties["Barcodes"] != null)
      {
        barCodes = cre.Properties["Barcodes"].ToString();
      }
      int resultCount = 0;
      //create db and transaction object
      IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
      try
      {
        string oraSqlstr = null;
        OracleParameter[] oraParam = null;
        // A null Barcodes updates every row of the count still at UnCheck. Otherwise each
        // comma-separated barcode is updated on its own, and a barcode not at UnCheck in this
        // count updates zero rows.
        if (barCodes == null)
        {
          #region 全部盘点
          // Moves rows from UnCheck to InCheckedAbnormity using the InCheckedFlag constants, and
          // stamps the check date, checking user and updating user. Rows already at another flag
          // are untouched, so a repeat call changes nothing.
          oraSqlstr = @"update TP_PM_GBCheckedDetail set GBCheckedFlag=:GBCheckedFlag,CheckedDate=sysdate,CheckedUserID=:CheckedUserID,UpdateUserID=:UpdateUserID where GBCheckedID=:GBCheckedID and GBCheckedFlag=:whereGBCheckedFlag";
          oraParam = new OracleParameter[]{
              new OracleParameter(":CheckedUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              ,new OracleParameter(":GBCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.InCheckedAbnormity,ParameterDirection.Input)
              ,new OracleParameter(":GBCheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
              ,new OracleParameter(":whereGBCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.UnCheck,ParameterDirection.Input)
                ,new OracleParameter(":UpdateUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              };
          resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);
          #endregion
        }
        else
        {
          #region 选择盘点
          string[] p_barCodes = barCodes.Split(',');
          foreach (string item in p_barCodes)
          {
            // Same change for one barcode. A duplicate barcode in the list matches nothing the
            // second time, because its flag is no longer UnCheck.
            oraSqlstr = @"update TP_PM_GBCheckedDetail set GBCheckedFlag=:GBCheckedFlag,CheckedDate=sysdate,CheckedUserID=:CheckedUserID,UpdateUserID=:UpdateUserID where GBCheckedID=:GBCheckedID and  BarCode=:BarCode and GBCheckedFlag=:whereGBCheckedFlag";
            oraParam = new OracleParameter[]{
              new OracleParameter(":CheckedUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              ,new OracleParameter(":GBCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.InCheckedAbnormity,ParameterDirection.Input)
              ,new OracleParameter(":GBCheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
              ,new OracleParameter(":BarCode",OracleDbType.Varchar2,item,ParameterDirection.Input)
              ,new OracleParameter(":whereGBCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.UnCheck,ParameterDirection.Input)
                ,new OracleParameter(":UpdateUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              };
            resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);
          }
          #endregion
        }
        // One commit covers all barcodes, so the whole list is either applied or, on error, rolled
        // back together.
        dbTransaction.Commit();
      }
      catch (Exception ex)
      {
        if (dbTransaction.ConnState == ConnectionState.Open)
        {
          dbTransaction.Rollback();
          dbTransaction.Disconnect();
        }
        throw ex;
      }
      finally
      {
        if (dbTransaction.ConnState == ConnectionState.Open) dbTransaction.Disconnect();
      }
      return sre;
    }

    /// <summary>
    /// 盘点-全部/选择
    /// </summary>
    /// <param name="sUserInfo">登录用户信息</param>
    /// <param name="cre">客户端请求实体</param>
    /// <returns>ServiceResultEntity 服务返回实体</returns>
    public static ServiceResultEntity CheckBarcodes(SUserInfo sUserInfo, ClientRequestEntity cre)
    {
      ServiceResultEntity sre = new ServiceResultEntity();
      int checkedID = Convert.ToInt32(cre.Properties["CheckedID"]);
      string barCodes = null;
      if (cre.Properties["Barcodes"] != null)
      {
        barCodes = cre.Properties["Barcodes"].ToString();
      }
      int resultCount = 0;
      //create db and transaction object
      IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
      try
      {
        string oraSqlstr = null;
        OracleParameter[] oraParam = null;
        // Same two branches and transaction handling as GBCheckBarcodes. The update targets
        // TP_PM_InCheckedDetail and matches on InCheckedID and InCheckedFlag.
        if (barCodes == null)
        {
          #region 全部盘点
          oraSqlstr = @"update TP_PM_InCheckedDetail set InCheckedFlag=:InCheckedFlag,CheckedDate=sysdate,CheckedUserID=:CheckedUserID,UpdateUserID=:UpdateUserID where InCheckedID=:InCheckedID and InCheckedFlag=:whereInCheckedFlag";
          oraParam = new OracleParameter[]{
              new OracleParameter(":CheckedUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              ,new OracleParameter(":InCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.InCheckedAbnormity,ParameterDirection.Input)
              ,new OracleParameter(":InCheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
              ,new OracleParameter(":whereInCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.UnCheck,ParameterDirection.Input)
                ,new OracleParameter(":UpdateUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              };
          resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);
          #endregion
        }
        else
        {
          #region 选择盘点
          string[] p_barCodes = barCodes.Split(',');
          // Each barcode gets its own statement and parameter array. A barcode with no UnCheck row
          // in this count adds zero to the running total.
          foreach (string item in p_barCodes)
          {
            oraSqlstr = @"update TP_PM_InCheckedDetail set InCheckedFlag=:InCheckedFlag,CheckedDate=sysdate,CheckedUserID=:CheckedUserID,UpdateUserID=:UpdateUserID where InCheckedID=:InCheckedID and  BarCode=:BarCode and InCheckedFlag=:whereInCheckedFlag";
            oraParam = new OracleParameter[]{
              new OracleParameter(":CheckedUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              ,new OracleParameter(":InCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.InCheckedAbnormity,ParameterDirection.Input)
              ,new OracleParameter(":InCheckedID",OracleDbType.Decimal,checkedID,ParameterDirection.Input)
              ,new OracleParameter(":BarCode",OracleDbType.Varchar2,item,ParameterDirection.Input)
              ,new OracleParameter(":whereInCheckedFlag",OracleDbType.Decimal,Constant.InCheckedFlag.UnCheck,ParameterDirection.Input)
                ,new OracleParameter(":UpdateUserID",OracleDbType.Decimal,sUserInfo.UserID,ParameterDirection.Input)
              };
            resultCount += dbTransaction.ExecuteNonQuery(oraSqlstr, oraParam);
          }
          #endregion
        }
        // Commits every per-barcode update at once; any exception before this point leaves the
        // table unchanged.
        dbTransaction.Commit();
      }
      catch (Exception ex)
      {
        if (dbTransaction.ConnState == ConnectionState.Open)
        {
          dbTransaction.Rollback();
          dbTransaction.Disconnect();
        }
        throw ex;
      }
      finally
      {
        if (dbTransaction.ConnState == ConnectionState.Open) dbTransaction.Disconnect();
      }
      return sre;
    }

    #endregion

    /// <summary>
    /// 完货：获取 SystemSetting和PlateLimtNum
    /// </summary>
    /// <param name="user">当前登录人用户信息</param>
    /// <param name="cre">客户端请求实体</param>
    /// <returns>ServiceResultEntity 服务返回实体</returns>
    public static ServiceResultEntity GetFinishedLoadingCarSetting(SUserInfo user, ClientRequestEntity cre)
    {
      // Declared outside the try so that finally can reach it. The null check there covers a
      // failure inside CreateDBConnection.
      IDBConnection dbconn = null;
      try
      {
        dbconn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
        dbconn.Open();

        // Returns one row per listed setting code that exists for the user's account. A code with
        // no row is simply absent from the table, not filled with a default.
        string strSql = @"SELECT sss.settingcode, sss.settingvalue
  FROM tp_mst_systemsetting sss
 WHERE sss.accountid = :accountID
   AND sss.settingcode IN ('S_PM_011', 'S_PM_012', 'S_PM_013')";

        OracleParameter[] sqlparam = new OracleParameter[] 
          {
            new OracleParameter(":accountID", OracleDbType.Decimal, user.AccountID, System.Data.ParameterDirection.Input)
          };
        DataTable dt_SysSetting = dbconn.GetSqlResultToDt(strSql, sqlparam);

        strSql = @"SELECT g.PLATELIMITNUM
  FROM tp_mst_goods g
 WHERE g.goodsid = :goodsID";

        OracleParameter[] goodsParam = new OracleParameter[]
          {
            new OracleParameter(":goodsID", OracleDbType.Decimal, cre.Properties["GoodsID"], System.Data.ParameterDirection.Input)
          };
        // The scalar result is also written back into the request's properties, so the caller's
        // request object carries PLATELIMITNUM after the call.
        cre.Properties["PLATELIMITNUM"] = dbconn.GetSqlResultToObj(strSql, goodsParam);

        ServiceResultEntity sre = new ServiceResultEntity();
        sre.Data = new DataSet();
        // The settings table is returned in Data and the plate limit in Result.
        sre.Data.Tables.Add(dt_SysSetting);
        sre.Result = cre.Properties["PLATELIMITNUM"];
        return sre;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        // Closes only a connection that was created and opened, whether the method returned or
        // threw.
        if (dbconn != null && dbconn.ConnState == System.Data.ConnectionState.Open)
        {
          dbconn.Close();
        }
      }
    }

  }

}
