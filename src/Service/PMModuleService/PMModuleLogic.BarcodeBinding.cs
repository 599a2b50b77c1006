/*
 * Serves the grouting barcode-binding screens in three steps: a search over one day's grouting
 * headers, a load of one header with its details and scrap reasons for editing, and a
 * transactional save of the edited details. The search and the load both read the account's
 * S_PM_023 setting as a window of days ending today. The search rejects a date outside that
 * window, while the load still returns the data but clears Result. All three limit headers to
 * lines the user holds a type '6' purview row for, and a purview of -1 matches any line. The save
 * expects the shape the load returns: table 0 is the header row with its OPTimeStamp, and table 1
 * holds the detail rows, with OBarCode keeping each row's stored barcode; only rows whose RowState
 * is Modified are written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Constant = Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// 生产管理模块业务逻辑
    /// </summary>
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// 获取注浆绑码查询数据
        /// </summary>
        /// <param name="user">登录用户</param>
        /// <param name="se">查询条件</param>
        /// <returns>注浆绑码数据</returns>
        public static ServiceResultEntity GetFPM0105SData(SUserInfo user, FPM0104_SE se)
        {
            // Declared outside the try so the finally block can close the connection whether the
            // method returns early or throws.
            IDBConnection dbConn = null;
            try
            {
                dbConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

                // On success Status is left at its default; each early exit below sets Status, and
                // where needed OtherStatus and Message.
                ServiceResultEntity result = new ServiceResultEntity();
                
                //校验注浆绑码日期范围
                var maxDateRangeStr = dbConn.GetSqlResultToStr("select ss.SETTINGVALUE from tp_mst_systemsetting ss where ss.SETTINGCODE = 'S_PM_023' and ss.AccountID = " + user.AccountID, null);
                // The window applies only when the setting parses as a positive integer; a
                // missing, non-numeric, zero or negative value turns the check off and any date is
                // accepted.
                int maxDateRange = 0;
                if (!string.IsNullOrWhiteSpace(maxDateRangeStr)
                    && int.TryParse(maxDateRangeStr, out maxDateRange)
                    && maxDateRange > 0)
                {
                    var dtEnd = DateTime.Now.Date;
                    // The window counts today as day one: with a setting of 3, dtBegin is today
                    // minus 2 days, so today and the two days before it are allowed.
                    var dtBegin = dtEnd.AddDays(1 - maxDateRange);
                    // dtBegin and dtEnd are midnight values, so a date carrying a time of day
                    // later than midnight today falls after dtEnd and is rejected.
                    if (se.GroutingDate < dtBegin || se.GroutingDate > dtEnd)
                    {
                        // OtherStatus -1 marks a rejection by the date window, and the message
                        // shows the allowed range as yyyy-MM-dd.
                        result.Status = Constant.ServiceResultStatus.Other;
                        result.OtherStatus = -1;
                        result.Message = string.Format("允许注浆绑码的日期范围【{0:yyyy-MM-dd}】-【{1:yyyy-MM-dd}】", dtBegin, dtEnd);
                        return result;
                    }
                }

                // Returns one row per header. Details are inner-joined and filtered to grouted,
                // unscrapped, valid rows, so a header with no such detail is left out.
                // WM_CONCAT(DISTINCT ...) folds the goods codes of the remaining details into one
                // comma-separated value.
                string sql = @"SELECT
        GD.GroutingDailyID,
       GD.GroutingLineCode,
       GD.GroutingLineName,
       GMS.GMouldStatusName,
       GMT.GMouldTypeName,
       GD.MouldQuantity,
       GD.GroutingBatchNo,
       GD.UserCode AS GroutingUserCode,
       WMSYS.WM_CONCAT(DISTINCT TO_CHAR(GDD.GoodsCode)) AS GoodsCode
  FROM TP_PM_GroutingDaily GD
 INNER JOIN TP_PM_GroutingDailyDetail GDD
    ON GDD.GroutingDailyID = GD.GroutingDailyID
 INNER JOIN TP_SYS_GMouldStatus GMS
    ON GMS.GMouldStatusID = GD.GMouldStatus
 INNER JOIN TP_MST_GMouldType GMT
    ON GMT.GMouldTypeID = GD.GMouldTypeID
 WHERE GD.AccountID = :AccountID
   AND GD.ValueFlag = '" + (int)Constant.ValueFlag.Valid + @"'
   AND EXISTS (SELECT UP.PurviewID
                 FROM TP_MST_UserPurview UP
                WHERE UP.PurviewType = '6'
                  AND (UP.PurviewID = -1 OR UP.PurviewID = GD.GroutingLineID)
                  AND UP.UserId = :UPUserId)
   AND GD.GroutingDate = :GroutingDate
   AND GDD.GroutingFlag = '" + ((int)Constant.FlagYN.Y) + @"'
   AND GDD.ScrapFlag = '" + ((int)Constant.FlagYN.N) + "'";

                //判断报损原因使用标识
                if (!se.IsBarCodeScrapReasonUseFlag)
                {
                    // When IsBarCodeScrapReasonUseFlag is false, details that already carry a
                    // barcode are excluded, so a header is listed only while it still has
                    // qualifying details without a barcode.
                    sql += "   AND (GDD.BARCODE IS NULL OR LENGTH(GDD.BARCODE) = 0)";
                }
                // Added after the optional barcode filter so the detail ValueFlag condition
                // applies in both cases; the leading spaces keep the SQL tokens apart.
                sql += "   AND GDD.ValueFlag = '" + ((int)Constant.ValueFlag.Valid) + @"'";

                // The fixed SQL is the starting text; optional filters are appended to it, and the
                // GROUP BY is added last, after every WHERE condition.
                StringBuilder sqlWhere = new StringBuilder(sql);
                List<OracleParameter> paramList = new List<OracleParameter>();

                //固定条件
                paramList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                paramList.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));
                // GroutingDate is always bound and matched by equality, so the search returns one
                // day's records, and the window check above has already limited which day may be
                // asked for.
                paramList.Add(new OracleParameter(":GroutingDate", OracleDbType.Date, se.GroutingDate, ParameterDirection.Input));

                //查询条件
                if (se != null)
                {
                    // The text filters use INSTR(...) > 0, a substring match anywhere in the
                    // column, and each is added only for a non-empty value.
                    if (!string.IsNullOrEmpty(se.GroutingLineCode))
                    {
                        sqlWhere.Append(" AND INSTR(GD.GroutingLineCode, :GroutingLineCode) > 0");
                        paramList.Add(new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, se.GroutingLineCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingLineName))
                    {
                        sqlWhere.Append(" AND INSTR(GD.GroutingLineName, :GroutingLineName) > 0");
                        paramList.Add(new OracleParameter(":GroutingLineName", OracleDbType.NVarchar2, se.GroutingLineName, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingUserCode))
                    {
                        // This filter matches the detail's UserCode, not the header UserCode that
                        // is returned as GroutingUserCode, so a header is kept when any of its
                        // qualifying details matches.
                        sqlWhere.Append(" AND INSTR(GDD.UserCode, :GroutingUserCode) > 0");
                        paramList.Add(new OracleParameter(":GroutingUserCode", OracleDbType.NVarchar2, se.GroutingUserCode, ParameterDirection.Input));
                    }

                    // Numeric filters use exact equality and are added only when the nullable
                    // value is set.
                    if (se.GroutingBatchNo.HasValue)
                    {
                        sqlWhere.Append(" AND GD.GroutingBatchNo = :GroutingBatchNo");
                        paramList.Add(new OracleParameter(":GroutingBatchNo", OracleDbType.Int32, se.GroutingBatchNo, ParameterDirection.Input));
                    }

                    if (se.GMouldTypeID.HasValue)
                    {
                        sqlWhere.Append(" AND GD.GMouldTypeID = :GMouldTypeID");
                        paramList.Add(new OracleParameter(":GMouldTypeID", OracleDbType.Int32, se.GMouldTypeID.Value, ParameterDirection.Input));
                    }

                    // Remarks is also matched on the detail rows, not on the header.
                    if (!string.IsNullOrEmpty(se.Remarks))
                    {
                        sqlWhere.Append(" AND INSTR(GDD.Remarks, :Remarks) > 0");
                        paramList.Add(new OracleParameter(":Remarks", OracleDbType.NVarchar2, se.Remarks, ParameterDirection.Input));
                    }
                }

                // The GROUP BY lists every non-aggregated column of the SELECT, which lets
                // WM_CONCAT collapse the detail rows; a column added to the SELECT must be added
                // here too.
                sql = sqlWhere.ToString() + @" GROUP BY
        GD.GroutingDailyID,
       GD.GroutingLineCode,
       GD.GroutingLineName,
       GMS.GMouldStatusName,
       GMT.GMouldTypeName,
       GD.MouldQuantity,
       GD.GroutingBatchNo,
       GD.UserCode ORDER BY GD.GroutingLineCode";
                //获取注浆记录
                DataTable dt = dbConn.GetSqlResultToDt(sql, paramList.ToArray());

                // An empty result is reported as NoData with no DataSet attached.
                if (dt == null || dt.Rows.Count == 0)
                {
                    result.Status = Constant.ServiceResultStatus.NoData;
                    return result;
                }

                //返回数据集
                result.Data = new DataSet();
                // The query result is returned as the only table of a new DataSet.
                result.Data.Tables.Add(dt);

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown to the caller rather than turned into a status.
                throw ex;
            }
            finally
            {
                // The connection is closed only while it is still open, which covers both normal
                // returns and thrown exceptions.
                if (dbConn != null && dbConn.ConnState == ConnectionState.Open)
                {
                    dbConn.Close();
                }
            }
        }

        /// <summary>
        /// 获取注浆绑码保存数据
        /// </summary>
        /// <param name="user">登录用户</param>
        /// <param name="groutingDailyID">注浆主键</param>
        /// <returns>注浆绑码数据</returns>
        public static ServiceResultEntity GetFPM0103Data(SUserInfo user, int groutingDailyID)
        {
            // Created before the id check so that an id below 1 returns NoData without opening a
            // connection.
            ServiceResultEntity result = new ServiceResultEntity();
            if (groutingDailyID < 1)
            {
                result.Status = Constant.ServiceResultStatus.NoData;
                return result;
            }
            IDBConnection dbConn = null;
            try
            {
                dbConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

                #region 获取注浆主表信息
                // Applies the same account, validity and line purview checks as the search, so a
                // header on a line the user has no purview for reads as missing. OPTimeStamp is
                // returned so the save can check it.
                string sql = @"SELECT GD.GroutingDailyID,
       GD.GroutingLineID,
       GD.GroutingLineCode,
       GD.GroutingLineName,
       GD.MouldQuantity,
       GD.GroutingDate,
       GD.OPTimeStamp
  FROM TP_PM_GroutingDaily GD
 WHERE GD.AccountID = :AccountID
   AND GD.ValueFlag = '" + (int)Constant.ValueFlag.Valid + @"'
   AND EXISTS (SELECT UP.PurviewID
                 FROM TP_MST_UserPurview UP
                WHERE UP.PurviewType = '6'
                  AND (UP.PurviewID = -1 OR UP.PurviewID = GD.GroutingLineID)
                  AND UP.UserId = :UPUserId)
   AND GD.GroutingDailyID = :GroutingDailyID";
                List<OracleParameter> paramList = new List<OracleParameter>();

                //固定条件
                paramList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                paramList.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));
                paramList.Add(new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingDailyID, ParameterDirection.Input));
                //获取注浆记录
                DataTable dt = dbConn.GetSqlResultToDt(sql, paramList.ToArray());

                // OtherStatus 1, 2 and 3 tell apart a missing header, missing details and missing
                // scrap reasons.
                if (dt == null || dt.Rows.Count == 0)
                {
                    result.Status = Constant.ServiceResultStatus.Other;
                    result.OtherStatus = 1;
                    result.Message = "没有可编辑的注浆信息";
                    return result;
                }
                // Tables are named after their source tables, but the save reads the header and
                // the details by position, 0 and 1, so the order in which they are added matters.
                dt.TableName = "TP_PM_GroutingDaily";
                //返回数据集
                result.Data = new DataSet();
                result.Data.Tables.Add(dt);
                #endregion

                #region 获取注浆明细数据
                // Returns all of the header's valid details, including ungrouted and scrapped
                // rows, ordered by mould code. BarCode and ScrapFlag are selected twice so that
                // OBarCode and OScrapFlag keep the stored values after the client edits the
                // originals. The save uses OBarCode to tell a first binding from an edit of a
                // bound row.
                sql = @"SELECT GDD.GroutingDailyID,
       GDD.GroutingDailyDetailID,
       GDD.GroutingLineID,
       GDD.GroutingLineDetailID,
       GDD.GroutingLineCode,
       GDD.GroutingLineName,
       GDD.GroutingDate,
       GDD.GroutingBatchNo,
       GDD.GroutingMouldCode,
       GDD.UserCode,
       GDD.GoodsCode,
       GDD.GoodsName,
       GMS.GMouldStatusName,
       GDD.GroutingFlag,
       GDD.LogoID,
       DD.DictionaryValue AS NoGroutingRreason,
       GDD.Remarks,
       GDD.ScrapFlag,
       GDD.DeliverFlag,
       GDD.SReasonID,
       GDD.SReasonID ScrapReasonID,
       SR.ScrapReason SReason,
       GDD.BarCode,
       GDD.BarCode AS OBarCode,
       GDD.ScrapFlag AS OScrapFlag
  FROM TP_PM_GroutingDailyDetail GDD
  LEFT JOIN TP_MST_ScrapReason SR
     ON GDD.SReasonID = SR.ScrapReasonID
 INNER JOIN TP_SYS_GMouldStatus GMS
    ON GMS.GMouldStatusID = GDD.GMouldStatus
  LEFT JOIN TP_MST_DataDictionary DD
    ON DD.DictionaryID = GDD.NoGroutingRreason
 WHERE GDD.AccountID = :AccountID
   AND GDD.ValueFlag = '" + (int)Constant.ValueFlag.Valid + @"'
   AND GDD.GroutingDailyID = :GroutingDailyID
 ORDER BY GDD.GroutingMouldCode";
                // The parameter list is reused for each query, so it is cleared before the next
                // statement's parameters are bound.
                paramList.Clear();
                //固定条件
                paramList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                paramList.Add(new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingDailyID, ParameterDirection.Input));
                //获取注浆明细记录
                DataTable dtGroutingDailyDetail = dbConn.GetSqlResultToDt(sql, paramList.ToArray());

                if (dtGroutingDailyDetail == null || dtGroutingDailyDetail.Rows.Count == 0)
                {
                    result.Status = Constant.ServiceResultStatus.Other;
                    result.OtherStatus = 2;
                    result.Message = "没有可编辑的注浆明细信息";
                    return result;
                }
                dtGroutingDailyDetail.TableName = "TP_PM_GroutingDailyDetail";
                //返回数据集
                result.Data.Tables.Add(dtGroutingDailyDetail);
                #endregion

                #region 获取成型报损原因
                // Loads only ScrapType '0' reasons in DisplayNo order, with no ValueFlag filter;
                // ValueFlag is returned as a column instead.
                sql = @"SELECT ScrapReasonID,ScrapReason,DisplayNo,ScrapType,Remarks,ValueFlag FROM TP_MST_ScrapReason 
 WHERE AccountID = :AccountID AND ScrapType ='0'
 Order By DisplayNo";
                paramList.Clear();
                //固定条件
                paramList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                //获取成型报损原因
                DataTable dtScrapReason = dbConn.GetSqlResultToDt(sql, paramList.ToArray());

                // If there is no scrap reason the load fails with OtherStatus 3, even though the
                // header and details were found and are already in the DataSet.
                if (dtScrapReason == null || dtScrapReason.Rows.Count == 0)
                {
                    result.Status = Constant.ServiceResultStatus.Other;
                    result.OtherStatus = 3;
                    result.Message = "没有获取到成型报损原因";
                    return result;
                }

                // Result starts at 1 and is reset to 0 below when the header's GroutingDate falls
                // outside the S_PM_023 window.
                result.Result = 1;

                var maxDateRangeStr = dbConn.GetSqlResultToStr("select ss.SETTINGVALUE from tp_mst_systemsetting ss where ss.SETTINGCODE = 'S_PM_023' and ss.AccountID = " + user.AccountID, null);
                int maxDateRange = 0;
                if (!string.IsNullOrWhiteSpace(maxDateRangeStr)
                    && int.TryParse(maxDateRangeStr, out maxDateRange)
                    && maxDateRange > 0)
                {
                    var dtEnd = DateTime.Now.Date;
                    var dtBegin = dtEnd.AddDays(1 - maxDateRange);
                    // Unlike the search, an out-of-window date does not stop the load: Status and
                    // the data are kept, Result becomes 0, and Message carries the allowed range.
                    // The cast needs a non-null GroutingDate in the header row.
                    var groutingDate = (DateTime)dt.Rows[0]["GroutingDate"];
                    if (groutingDate < dtBegin || groutingDate > dtEnd)
                    {
                        result.Result = 0;
                        result.Message = string.Format("允许注浆绑码的日期范围【{0:yyyy-MM-dd}】-【{1:yyyy-MM-dd}】", dtBegin, dtEnd);
                    }
                }

                // Added last, so the DataSet order is header, details, scrap reasons.
                dtScrapReason.TableName = "TP_MST_ScrapReason";
                //返回数据集
                result.Data.Tables.Add(dtScrapReason);
                #endregion
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dbConn != null && dbConn.ConnState == ConnectionState.Open)
                {
                    dbConn.Close();
                }
            }
        }

        /// <summary>
        /// 保存注浆绑码数据
        /// </summary>
        /// <param name="user">用户信息</param>
        /// <param name="groutingInfo">注浆信息</param>
        /// <returns>保存结果</returns>
        public static ServiceResultEntity SetFPM0103Data(SUserInfo user, DataSet groutingInfo)
        {
            // Declared outside the try so the catch can roll back and the finally can disconnect.
            IDBTransaction dbTran = null;
            try
            {
                ServiceResultEntity result = new ServiceResultEntity();
                // The DataSet must hold at least a header table and a detail table, each with a
                // row; otherwise InvalidParam is returned before any database work.
                if (groutingInfo == null
                    || groutingInfo.Tables.Count < 2
                    || groutingInfo.Tables[0].Rows.Count < 1 || groutingInfo.Tables[1].Rows.Count < 1)
                {
                    result.Status = Constant.ServiceResultStatus.InvalidParam;
                    return result;
                }
                dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                int iResult = 0;

                // Only the first header row is used; its GroutingDailyID and OPTimeStamp are the
                // values posted back from the load.
                DataRow groutingRow = groutingInfo.Tables[0].Rows[0];

                #region 效验数据版本
                // Version check: the header must still carry the posted OPTimeStamp, be valid and
                // belong to the account, and lie on a line the user has purview for. If the stored
                // timestamp differs or any other condition fails, no row comes back and Modified
                // is returned.
                string sql = @"SELECT GroutingDailyID
  FROM TP_PM_GroutingDaily
 WHERE GroutingDailyID = :GroutingDailyID
   AND OPTimeStamp = :OPTimeStamp
   AND AccountID = :AccountID
   AND EXISTS (SELECT UP.PurviewID
                 FROM TP_MST_UserPurview UP
                WHERE UP.PurviewType = '6'
                  AND (UP.PurviewID = -1 OR UP.PurviewID = TP_PM_GroutingDaily.GroutingLineID)
                  AND UP.UserId = :UPUserId)
   AND ValueFlag = '" + (int)Constant.ValueFlag.Valid + "'";
                OracleParameter[] paramList = new OracleParameter[]
                            {
                                new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingRow["GroutingDailyID"], ParameterDirection.Input),
                                new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, groutingRow["OPTimeStamp"], ParameterDirection.Input),
                                new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                            };

                object obj = dbTran.GetSqlResultToObj(sql, paramList);
                if (obj == null)
                {
                    result.Status = Constant.ServiceResultStatus.Modified;
                    return result;
                }
                #endregion

                #region 已使用条码验证

                // The list starts with a comma and each code is followed by one, e.g. ',A1,B2,'.
                // INSTR can then search for ',' || code || ',' and match whole codes only, so a
                // stored 'A' does not match inside ',A1,'.
                StringBuilder sbBarCode = new StringBuilder(",");

                foreach (DataRow dr in groutingInfo.Tables[1].Rows)
                {
                    // Collects only codes on rows that had no stored barcode (OBarCode null) and
                    // now carry one. Rows already bound are not checked against the used list.
                    // This scan covers every row, modified or not.
                    if ((dr["OBarCode"] == null || dr["OBarCode"] == DBNull.Value)
                        && dr["BarCode"] != null && dr["BarCode"] != DBNull.Value)
                    {
                        sbBarCode.Append(dr["BarCode"].ToString() + ",");
                    }
                }
                // Matches used-barcode rows regardless of AccountID.
                sql = @"SELECT UBC.BarCode FROM TP_PM_UsedBarCode UBC
 WHERE INSTR(:BarCodes, ',' || UBC.BarCode || ',') > 0";

                paramList = new OracleParameter[]
                            {
                                new OracleParameter(":BarCodes", OracleDbType.NVarchar2, sbBarCode.ToString(), ParameterDirection.Input),
                            };

                DataTable dtUsedBarCode = dbTran.GetSqlResultToDt(sql, paramList);
                if (dtUsedBarCode != null && dtUsedBarCode.Rows.Count > 0)
                {
                    // The builder is reused for the message: the used codes are joined with
                    // commas, without a leading comma, and the save stops with OtherStatus 1
                    // before any update.
                    sbBarCode.Clear();
                    foreach (DataRow dr in dtUsedBarCode.Rows)
                    {
                        if (sbBarCode.Length > 0)
                        {
                            sbBarCode.Append(",");
                        }
                        sbBarCode.Append(dr["BarCode"].ToString());
                    }
                    result.Status = Constant.ServiceResultStatus.Other;
                    result.OtherStatus = 1;
                    result.Message = "以下条码已被使用" + Environment.NewLine + sbBarCode.ToString();
                    return result;
                }

                #endregion

                #region 成型绑码主表
                // The header update stamps only UpdateUserID; its row count confirms the header
                // still exists before any detail is written.
                sql = @"UPDATE TP_PM_GroutingDaily SET UpdateUserID = :UpdateUserID WHERE GroutingDailyID = :GroutingDailyID";

                paramList = new OracleParameter[]
                            {
                                new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingRow["GroutingDailyID"], ParameterDirection.Input),
                                new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                            };
                iResult = dbTran.ExecuteNonQuery(sql, paramList);

                // Zero affected rows gives InvalidParam here and at every later write; these
                // returns leave without calling Commit.
                if (iResult <= 0)
                {
                    result.Status = Constant.ServiceResultStatus.InvalidParam;
                    return result;
                }
                #endregion

                #region 成型绑码明细
                string sql_NoScrap = @"UPDATE TP_PM_GroutingDailyDetail
   SET Remarks = :Remarks,
       UpdateUserID = :UpdateUserID, LogoID = :LogoID
 WHERE GroutingDailyDetailID = :GroutingDailyDetailID";
                // Used for rows that already had a barcode. The SET expressions read the row's
                // pre-update ScrapFlag. ScrapTime and ScrapUser get sysdate and the user only when
                // the flag turns from N to Y. They are cleared when the new flag is N and kept
                // when it stays Y.
                string sql_ScrapEdit = @"UPDATE TP_PM_GroutingDailyDetail
   SET ScrapFlag = :ScrapFlag, Remarks = :Remarks,
        ScrapTime = case when :ScrapFlag= '" + ((int)Constant.FlagYN.Y) + @"' and ScrapFlag = '" + ((int)Constant.FlagYN.N) + @"' then sysdate when :ScrapFlag= '" + ((int)Constant.FlagYN.N) + @"' then null else ScrapTime end,
        ScrapUser = case when :ScrapFlag= '" + ((int)Constant.FlagYN.Y) + @"' and ScrapFlag = '" + ((int)Constant.FlagYN.N) + @"' then :UpdateUserID when :ScrapFlag= '" + ((int)Constant.FlagYN.N) + @"' then null else ScrapUser end,
        UpdateUserID = :UpdateUserID, LogoID = :LogoID 
 WHERE GroutingDailyDetailID = :GroutingDailyDetailID
   AND GroutingDailyID = :GroutingDailyID";

                // Applies the same scrap time and user rules as sql_ScrapEdit. It is used for rows
                // with no stored barcode that are being scrapped or that still have no barcode.
                string sql_ScrapNew = @"UPDATE TP_PM_GroutingDailyDetail
   SET ScrapFlag = :ScrapFlag,
        ScrapTime = case when :ScrapFlag= '" + ((int)Constant.FlagYN.Y) + @"' and ScrapFlag = '" + ((int)Constant.FlagYN.N) + @"' then sysdate when :ScrapFlag= '" + ((int)Constant.FlagYN.N) + @"' then null else ScrapTime end,
        ScrapUser = case when :ScrapFlag= '" + ((int)Constant.FlagYN.Y) + @"' and ScrapFlag = '" + ((int)Constant.FlagYN.N) + @"' then :UpdateUserID when :ScrapFlag= '" + ((int)Constant.FlagYN.N) + @"' then null else ScrapUser end,
        Remarks = :Remarks,
       LogoID = :LogoID,
       UpdateUserID = :UpdateUserID
 WHERE GroutingDailyDetailID = :GroutingDailyDetailID
   AND GroutingDailyID = :GroutingDailyID";

                // Binds a new barcode and always writes ScrapFlag N; ScrapTime and ScrapUser are
                // not touched.
                string sql_BarCodeUpdate = @"UPDATE TP_PM_GroutingDailyDetail
   SET BarCode = :BarCode,
        ScrapFlag = '" + (int)Constant.FlagYN.N + @"', 
       Remarks = :Remarks,
       LogoID = :LogoID,
       UpdateUserID = :UpdateUserID
 WHERE GroutingDailyDetailID = :GroutingDailyDetailID
   AND GroutingDailyID = :GroutingDailyID";

                // Each detail is written with its own statements in the same transaction, and the
                // first write that affects no row ends the save.
                foreach (DataRow dr in groutingInfo.Tables[1].Rows)
                {
                    // Rows with any RowState other than Modified are skipped, so the posted
                    // DataSet must keep its change tracking; AcceptChanges between the edit and
                    // the save would make this loop write nothing.
                    if (dr.RowState != DataRowState.Modified) continue;

                    #region 实物绑码
                    // Only grouted details are written; a modified row that is not grouted is left
                    // as it is.
                    if (((int)Constant.FlagYN.Y).ToString() == dr["GroutingFlag"].ToString())
                    {
                        // Rows with DeliverFlag Y are never changed by the save.
                        if (((int)Constant.FlagYN.Y).ToString() == dr["DeliverFlag"].ToString())
                        {
                            continue;
                        }

                        //判断主表产生扫码历史
                        string obarCode = dr["OBarcode"].ToString();
                        // A stored original barcode means the row was bound before. Only its scrap
                        // flag, remarks and logo are updated, and the used-barcode status follows
                        // the new ScrapFlag. The barcode column is not rewritten in this branch.
                        if (!string.IsNullOrEmpty(obarCode))
                        {
                            paramList = new OracleParameter[]
                                {
                                    new OracleParameter(":LogoID", OracleDbType.Int32, dr["LogoID"], ParameterDirection.Input),
                                    new OracleParameter(":ScrapFlag", OracleDbType.Char, dr["ScrapFlag"], ParameterDirection.Input),
                                    new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingRow["GroutingDailyID"], ParameterDirection.Input),
                                    new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, dr["GroutingDailyDetailID"], ParameterDirection.Input),
                                    new OracleParameter(":Remarks", OracleDbType.NVarchar2, dr["Remarks"], ParameterDirection.Input),
                                    new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                };
                            iResult = dbTran.ExecuteNonQuery(sql_ScrapEdit, paramList);

                            if (iResult <= 0)
                            {
                                result.Status = Constant.ServiceResultStatus.InvalidParam;
                                return result;
                            }
                            string sql_UpdateBarCodeStatus = @"update TP_PM_UsedBarCode set BarCodeStatus=:BarCodeStatus where barcode=:barcode and AccountID=:AccountID";
                            // ScrapFlag '0' gives BarCodeStatus '1'; any other ScrapFlag gives
                            // '2'.
                            paramList = new OracleParameter[]
                                {
                                    new OracleParameter(":BarCodeStatus", OracleDbType.Char, dr["ScrapFlag"].ToString()=="0"?"1":"2", ParameterDirection.Input),
                                    new OracleParameter(":barcode", OracleDbType.NVarchar2, dr["BarCode"], ParameterDirection.Input),
                                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                };
                            // The used-barcode row is matched by the row's current BarCode and the
                            // account; if none matches, the save ends with InvalidParam.
                            iResult = dbTran.ExecuteNonQuery(sql_UpdateBarCodeStatus, paramList);
                            if (iResult <= 0)
                            {
                                result.Status = Constant.ServiceResultStatus.InvalidParam;
                                return result;
                            }
                        }
                        else
                        {
                            //判断明细表产生扫码历史
                            string barCode = dr["Barcode"].ToString();
                            // With no stored barcode, a scrapped row or a row that still has no
                            // barcode gets only its scrap fields, remarks and logo written. Any
                            // other row has its new barcode registered and then bound.
                            if (((int)Constant.FlagYN.Y).ToString() == dr["ScrapFlag"].ToString() || string.IsNullOrWhiteSpace(barCode))
                            {
                                paramList = new OracleParameter[]
                                {
                                    new OracleParameter(":LogoID", OracleDbType.Int32, dr["LogoID"], ParameterDirection.Input),
                                    new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, dr["GroutingDailyDetailID"], ParameterDirection.Input),
                                    new OracleParameter(":Remarks", OracleDbType.NVarchar2, dr["Remarks"], ParameterDirection.Input),
                                    new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                    new OracleParameter(":ScrapFlag", OracleDbType.Char, dr["ScrapFlag"], ParameterDirection.Input),
                                    new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingRow["GroutingDailyID"], ParameterDirection.Input),
                                };
                                iResult = dbTran.ExecuteNonQuery(sql_ScrapNew, paramList);

                                if (iResult <= 0)
                                {
                                    result.Status = Constant.ServiceResultStatus.InvalidParam;
                                    return result;
                                }
                                // A scrapped row that carries a barcode also has that barcode's
                                // used status updated, and this needs a TP_PM_UsedBarCode row for
                                // the code to exist already.
                                if (!string.IsNullOrEmpty(dr["BarCode"].ToString()))
                                {
                                    string sql_UpdateBarCodeStatus = @"update TP_PM_UsedBarCode set BarCodeStatus=:BarCodeStatus where barcode=:barcode and AccountID=:AccountID";
                                    paramList = new OracleParameter[]
                                {
                                    new OracleParameter(":BarCodeStatus", OracleDbType.Char, dr["ScrapFlag"].ToString()=="0"?"1":"2", ParameterDirection.Input),
                                    new OracleParameter(":barcode", OracleDbType.NVarchar2, dr["BarCode"], ParameterDirection.Input),
                                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                };
                                    iResult = dbTran.ExecuteNonQuery(sql_UpdateBarCodeStatus, paramList);
                                    if (iResult <= 0)
                                    {
                                        result.Status = Constant.ServiceResultStatus.InvalidParam;
                                        return result;
                                    }
                                }
                            }
                            else
                            {
                                // The code is registered in TP_PM_UsedBarCode and linked to the
                                // detail first; this row is what the used-barcode check of later
                                // saves finds.
                                sql = @"INSERT INTO TP_PM_UsedBarCode
  (BarCode, AccountID, CreateTime, CreateUserID,GroutingDailyDetailID,BarCodeStatus)
VALUES
  (:BarCode, :AccountID, sysdate, :CreateUserID,:GroutingDailyDetailID,:BarCodeStatus)";
                                paramList = new OracleParameter[]
                                {
                                    new OracleParameter(":BarCode", OracleDbType.NVarchar2, barCode, ParameterDirection.Input),
                                    new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                                    new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                    new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, dr["GroutingDailyDetailID"], ParameterDirection.Input),
                                    new OracleParameter(":BarCodeStatus", OracleDbType.Char, dr["ScrapFlag"].ToString() == "0"?"1":"2", ParameterDirection.Input),
                                };
                                iResult = dbTran.ExecuteNonQuery(sql, paramList);

                                if (iResult <= 0)
                                {
                                    result.Status = Constant.ServiceResultStatus.InvalidParam;
                                    return result;
                                }

                                // The detail is then given the barcode. In this branch ScrapFlag
                                // is not Y, and sql_BarCodeUpdate writes N whatever the row held.
                                paramList = new OracleParameter[]
                                    {
                                        new OracleParameter(":LogoID", OracleDbType.Int32, dr["LogoID"], ParameterDirection.Input),
                                        new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32, dr["GroutingDailyDetailID"], ParameterDirection.Input),
                                        new OracleParameter(":BarCode", OracleDbType.NVarchar2, dr["BarCode"], ParameterDirection.Input),
                                        new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingRow["GroutingDailyID"], ParameterDirection.Input),
                                        new OracleParameter(":Remarks", OracleDbType.NVarchar2, dr["Remarks"], ParameterDirection.Input),
                                        new OracleParameter(":UpdateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                                    };
                                iResult = dbTran.ExecuteNonQuery(sql_BarCodeUpdate, paramList);

                                if (iResult <= 0)
                                {
                                    result.Status = Constant.ServiceResultStatus.InvalidParam;
                                    return result;
                                }
                            }
                        }
                    }
                    #endregion
                }
                #endregion

                // Commit runs only after every modified row has been written; each early return
                // above leaves without it.
                dbTran.Commit();
                return result;
            }
            catch (Exception ex)
            {
                // Rollback runs only while the connection is still open, and the exception is then
                // rethrown.
                if (dbTran != null && dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                }
                throw ex;
            }
            finally
            {
                // Disconnect runs on every exit path, including the early returns that never
                // committed.
                if (dbTran != null && dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Disconnect();
                }
            }
        }
    }
}
