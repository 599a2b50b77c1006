/*
 * Builds the read-only data for two grouting screens: the grouting plan and the grouting batch
 * registration. Each public method opens an Oracle connection and checks the requested grouting
 * date against a day-window system setting. It then selects grouting lines for the account that
 * are active, in scheduling status, granted to the user through purview type '6', and still able
 * to be grouted on that date under their mould type's repeat rule. The IDs of the matching lines
 * are packed into a comma-wrapped string that drives a second query, and the results go back as
 * DataTables inside a ServiceResultEntity. A private helper reads the highest class-setting ID for
 * a user and date within a caller's transaction.
 */
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CMNModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    public static partial class PMModuleLogic
    {
        #region 注浆管理

        #region FPM0102注浆计划制定
        /// <summary>
        ///  获取注浆管理下成型线信息
        /// </summary>
        /// <param name="user"></param>
        /// <param name="groutingDate">注浆日期</param>
        /// <param name="groutingIDs">注浆线ID,多个用逗号分隔</param>
        /// <returns></returns>
        public static ServiceResultEntity GetFPM0102_GroutingLine(SUserInfo user, DateTime? groutingDate, string groutingIDs)
        {
            // Declared outside the try so the finally block can close it after any early return or
            // exception.
            IDBConnection oracleCon = null;
            try
            {
                oracleCon = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                ServiceResultEntity serviceResult = new ServiceResultEntity();

                // 获取当前组织会计日期
                object accountDateObj = CMNModuleLogic.GetAccountDate(oracleCon, user);
                // Without an account date nothing else can be decided, so the method returns
                // DBDataException with no Data and runs no further queries.
                if (accountDateObj == null || accountDateObj == DBNull.Value)
                {
                    serviceResult.Status = ServiceResultStatus.DBDataException;
                    return serviceResult;
                }
                DateTime accountDate = Convert.ToDateTime(accountDateObj);
                // A missing grouting date falls back to the account date, and Result returns the
                // date actually used, including this default.
                if (!groutingDate.HasValue)  groutingDate = accountDate;
                serviceResult.Result = groutingDate;
                // 注浆日期范围
                string tempStr = oracleCon.GetSqlResultToStr("select ss.SETTINGVALUE from tp_mst_systemsetting ss where ss.SETTINGCODE = '" + SystemSettingKeys.S_PM_021
                                                             + "' and ss.AccountID = :AccountID",
                                                             new OracleParameter[] { new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input) });
                int groutingDay = 0;
                // The window check only applies when the setting parses as a positive integer. A
                // blank, non-numeric, zero or negative value skips the check entirely.
                if (!string.IsNullOrWhiteSpace(tempStr) && int.TryParse(tempStr, out groutingDay) && groutingDay > 0)
                {
                    // The window is groutingDay days ending today, counted by the server clock
                    // rather than the account date. For example, a setting of 3 gives AddDays(-2),
                    // which allows today and the two days before it.
                    DateTime minDate = DateTime.Now.Date.AddDays(1 - groutingDay);
                    DateTime maxDate = DateTime.Now.Date;
                    // The whole DateTime value is compared, so a date that carries a time of day
                    // on today's date counts as later than maxDate, which is midnight.
                    if ((groutingDate.HasValue && groutingDate.Value < minDate) ||
                        (groutingDate.HasValue && groutingDate.Value > maxDate))
                    {
                        // An out-of-range date is reported as Succeed with OtherStatus 1 and a
                        // message, and Data stays null. Callers must therefore look at OtherStatus
                        // to see that nothing was loaded.
                        serviceResult.Status = ServiceResultStatus.Succeed;
                        serviceResult.OtherStatus = 1;
                        serviceResult.Message = string.Format("允许注浆登记的日期范围【{0:yyyy-MM-dd}】-【{1:yyyy-MM-dd}】", minDate, maxDate);
                        return serviceResult;
                    }
                }

                // 根据注浆时间获取成型线
                StringBuilder sbSql = new StringBuilder();
                // The parameters are collected next to sbSql so that each condition appended later
                // adds its bind value in the same step.
                List<OracleParameter> lpSql = new List<OracleParameter>();

                // 获取注浆线（有可以注浆的模具）
                string commandText = "SELECT GL.GroutingLineID,"
                                   + "       GL.GroutingLineCode,"
                                   + "       GL.GroutingLineName,"
                                   + "       GL.MouldQuantity,"
                                   + "       GL.UserID,"
                                   + "       U.UserCode,"
                                   + "       GL.monitorid,"
                                   + "       mu.usercode monitorcode,"
                                   + "       decode(GMT.CanManyTimes, '" + DbFieldValue.SYSTEM_1 + "', decode(GL.LastGroutingDate, null, 1, :GroutingDate, NVL(GL.LastGroutingBatchNo, 1) + 1, 1), 1) GroutingBatchNo,"
                                   + "       GMT.CanManyTimes,"
                                   + "       GMT.GMouldTypeID,"
                                   + "       GMT.GMouldTypeName,"
                                   + "       GL.OPTimeStamp "
                                   + "  FROM TP_PC_GroutingLine GL"
                                   + " INNER JOIN TP_MST_User U"
                                   + "    ON U.UserID = GL.UserID "
                                   + "  left JOIN TP_MST_User mU"
                                   + "    ON mU.UserID = GL.monitorid "
                                   + "  LEFT JOIN TP_MST_GMouldType GMT"
                                   + "    ON GMT.GMouldTypeID = GL.GMouldTypeID "
                                   + " WHERE GL.AccountID = :AccountID"
                                   + "   AND GL.ValueFlag = '" + DbFieldValue.SYSTEM_1 + "'"
                                   + "   AND GL.GMouldStatus = '" + DbFieldValue.GMOULDSTATUS_GROUTINGSCHEDULING + "'"
                                    // 成型线权限
                                   + "   AND EXISTS (SELECT UP.PurviewID "
                                   + "                 FROM TP_MST_UserPurview UP"
                                   + "                WHERE UP.PurviewType = '6' "
                                   + "                  AND (UP.PurviewID = -1 OR UP.PurviewID = GL.GroutingLineID) "
                                   + "                  AND UP.UserId = :UPUserId)";
                // GroutingBatchNo is worked out per line. For repeatable mould types it is 1 when
                // the line was never grouted and 1 when the last grouting was on another date.
                // When the last grouting was on this date it is the last batch number plus one,
                // with a null batch counted as 1. For example, batch 2 already on this date gives
                // 3. Non-repeatable types always get 1. The purview check passes when the user
                // holds type '6' with PurviewID -1, meaning all lines, or with this line's ID.
                sbSql.Append(commandText);
                lpSql.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                lpSql.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));

                // 注浆时间要小于等于当前会计日期
                sbSql.Append("   AND :GroutingDate <= FUN_CMN_GetAccountDate(:AccountID)");
                // groutingDate cannot be null here because of the default above. .Date removes the
                // time part, so LastGroutingDate is compared against midnight. This one parameter
                // serves every :GroutingDate in the text: the batch-number column, the
                // account-date limit and the repeat rule.
                lpSql.Add(new OracleParameter(":GroutingDate", OracleDbType.Date, groutingDate.Value.Date, ParameterDirection.Input));

                // 模具类型，是否能多次注浆   最近一次注浆日期为空（没有注过浆）或者（模具类型允许多次注浆，且最近一次注浆日期小于等于注浆日期）或（模具类型不允许多次注浆 且 最近一次注浆日期小于本次注浆日期）
                sbSql.Append(" AND (GL.LastGroutingDate IS NULL OR (GMT.CanManyTimes = '" + DbFieldValue.SYSTEM_1 + "' AND GL.LastGroutingDate <= :GroutingDate) OR (GMT.CanManyTimes <> '" + DbFieldValue.SYSTEM_1 + "' AND GL.LastGroutingDate < :GroutingDate))");

                // 有可以注浆的模具
                sbSql.Append(" AND EXISTS (SELECT 1 FROM TP_PC_GroutingLineDetail GLD WHERE GL.GroutingLineID = GLD.GroutingLineID AND GLD.ValueFlag = '1' AND GLD.GMouldStatus=1)");

                // 注浆线
                if (!string.IsNullOrWhiteSpace(groutingIDs))
                {
                    groutingIDs = "," + groutingIDs + ",";
                    sbSql.Append(" AND INSTR(:GroutingLineIDs, ',' || GL.GroutingLineID || ',') > 0");
                    lpSql.Add(new OracleParameter(":GroutingLineIDs", OracleDbType.Varchar2, groutingIDs, ParameterDirection.Input));
                }
                else
                {//要先选中注浆线才能选择到注浆单元
                    // When no lines are chosen, only lines with exactly one user are offered.
                    sbSql.Append(" AND GL.UserCount = 1");
                }

                sbSql.Append(" ORDER BY GroutingLineCode");
                DataTable groutingLineDt = oracleCon.GetSqlResultToDt(sbSql.ToString(), lpSql.ToArray());
                // If no line qualifies, the method returns Succeed with OtherStatus 2 and a
                // message naming the date, and Data stays null.
                if (groutingLineDt == null || groutingLineDt.Rows.Count == 0)
                {
                    serviceResult.Status = ServiceResultStatus.Succeed;
                    serviceResult.OtherStatus = 2;
                    serviceResult.Message = string.Format("注浆日期({0})没有可注浆的成型线", groutingDate.Value.ToString("yyyy-MM-dd"));
                    return serviceResult;
                }
                serviceResult.Data = new DataSet();
                // The table is given a fixed name so callers can find it by name; the mould table
                // is added to the same DataSet later.
                groutingLineDt.TableName = "TP_PC_GroutingLine";
                serviceResult.Data.Tables.Add(groutingLineDt);

                // 注浆线对应的所有模具
                groutingIDs = ",";
                foreach (DataRow dr in groutingLineDt.Rows)
                {
                    groutingIDs += dr["GroutingLineID"] + ",";
                }

                // 获取注浆线明细
                string detailSql = "SELECT GLD.GroutingLineID,"
                                 + "       GL.GroutingLineCode,"
                                 + "       GL.GroutingLineName,"
                                 + "       GLD.GroutingLineDetailID,"
                                 + "       GLD.GroutingMouldCode,"
                                 + "       decode(GL.UserCount, 1, GL.UserID, NULL) GroutingUserID,"
                                 + "       decode(GL.UserCount, 1, U.UserCode, NULL) GroutingUserCode,"
                                 + "       decode(GMT.CanManyTimes, '" + DbFieldValue.SYSTEM_1 + "', decode(GL.LastGroutingDate, null, 1, :GroutingDate, NVL(GL.LastGroutingBatchNo, 1) + 1, 1), 1) GroutingBatchNo,"
                                 + "       GL.monitorid,"
                                 + "       mu.usercode monitorcode,"
                                 + "       GMT.GMouldTypeID,"
                                 + "       GMT.GMouldTypeName,"
                                 + "       MG.GoodsCode,"
                                 + "       MG.GoodsName,"
                                 + "       MG.LogoID,"
                                 + "       GLD.GMouldStatus,"
                                 + "       GMS.GMouldStatusName,"
                                 + "       CASE WHEN GLD.GMouldStatus = '" + DbFieldValue.GMOULDSTATUS_GROUTINGSCHEDULING + "' THEN '1'"
                                 + "            ELSE '0'"
                                 + "            END AS GroutingFlag"
                                 + "  FROM TP_PC_GroutingLine GL "
                                 + " left JOIN TP_MST_User mU"
                                 + "    ON mU.UserID = GL.monitorid "
                                 + " INNER JOIN TP_PC_GroutingLineDetail GLD"
                                 + "    ON GL.GroutingLineID = GLD.GroutingLineID "
                                 + " INNER JOIN TP_SYS_GMouldStatus GMS"
                                 + "    ON GMS.GMouldStatusID = GLD.GMouldStatus "
                                 + " INNER JOIN TP_MST_Goods MG"
                                 + "    ON MG.Goodsid = GLD.GoodsID "
                                 + " INNER JOIN TP_MST_User U"
                                 + "    ON U.Userid = GL.Userid "
                                 + "  LEFT JOIN TP_MST_GMouldType GMT"
                                 + "    ON GMT.GMouldTypeID = GL.GMouldTypeID "
                                 + " WHERE GL.AccountID = :AccountID"
                                 + "   AND GLD.ValueFlag = '" + DbFieldValue.SYSTEM_1 + "'"
                                 + "   AND GLD.GMouldStatus = '" + DbFieldValue.GMOULDSTATUS_GROUTINGSCHEDULING + "'"

                                 + "   AND INSTR(:GroutingLineIDs, ',' || GL.GroutingLineID || ',') > 0 ORDER BY GL.GroutingLineCode, GLD.GroutingMouldCode";
                // The list is rebuilt because the detail query binds a different set of
                // parameters: the user purview ID is not used there, and the new ID list is. The
                // detail query repeats the batch-number rule for each mould. It fills
                // GroutingUserID and GroutingUserCode only when the line has exactly one user.
                lpSql.Clear();
                lpSql.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                lpSql.Add(new OracleParameter(":GroutingLineIDs", OracleDbType.Varchar2, groutingIDs, ParameterDirection.Input));
                lpSql.Add(new OracleParameter(":GroutingDate", OracleDbType.Date, groutingDate.Value.Date, ParameterDirection.Input));
                DataTable groutingLineDetailDt = oracleCon.GetSqlResultToDt(detailSql, lpSql.ToArray());
                // If no mould qualifies, the method returns OtherStatus 3 with a message. At that
                // point Data already holds the line table.
                if (groutingLineDetailDt == null || groutingLineDetailDt.Rows.Count == 0)
                {
                    serviceResult.Status = ServiceResultStatus.Succeed;
                    serviceResult.OtherStatus = 3;
                    serviceResult.Message = string.Format("注浆日期({0})没有可注浆的模具", groutingDate.Value.ToString("yyyy-MM-dd"));
                    return serviceResult;
                }
                // The mould rows become the second named table, placed after the line table.
                groutingLineDetailDt.TableName = "TP_PC_GroutingLineDetail";
                serviceResult.Data.Tables.Add(groutingLineDetailDt);
                return serviceResult;
            }
            catch (Exception ex)
            {
                // The exception is rethrown to the caller, and the finally block still runs first.
                throw ex;
            }
            finally
            {
                // The connection is closed only when it is open, so a connection that failed to
                // open or was already closed is left alone.
                if (oracleCon != null && oracleCon.ConnState == ConnectionState.Open)
                {
                    oracleCon.Close();
                }
            }
        }
        #endregion

        #region FPM0104 注浆批次登记
        /// <summary>
        /// 获取注浆批次登记信息
        /// </summary>
        /// <param name="user"></param>
        /// <param name="se"></param>
        /// <returns></returns>
        public static ServiceResultEntity GetFPM0104SData(SUserInfo user, FPM0104_SE se)
        {
            IDBConnection oracleCon = null;
            try
            {
                // This method follows the same connection and result pattern as the plan query
                // above. It takes its date from se and does not read the account date first.
                oracleCon = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                ServiceResultEntity serviceResult = new ServiceResultEntity();

                // 1.注浆日期范围
                string tempStr = oracleCon.GetSqlResultToStr("select ss.SETTINGVALUE from tp_mst_systemsetting ss where ss.SETTINGCODE = '" + SystemSettingKeys.S_PM_021
                                                             + "' and ss.AccountID = :AccountID",
                                                             new OracleParameter[] { new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input) });
                int groutingDay = 0;
                // This is the same optional day-window rule, checked against se.GroutingDate.
                if (!string.IsNullOrWhiteSpace(tempStr) && int.TryParse(tempStr, out groutingDay) && groutingDay > 0)
                {
                    DateTime minDate = DateTime.Now.Date.AddDays(1 - groutingDay);
                    DateTime maxDate = DateTime.Now.Date;
                    if (se.GroutingDate < minDate || se.GroutingDate > maxDate)
                    {
                        serviceResult.Status = ServiceResultStatus.Succeed;
                        // An out-of-range date here is marked with OtherStatus -1, not the 1 used
                        // by the plan query. Status is still Succeed and Data stays null.
                        serviceResult.OtherStatus = -1;
                        serviceResult.Message = string.Format("允许注浆登记的日期范围【{0:yyyy-MM-dd}】-【{1:yyyy-MM-dd}】", minDate, maxDate);
                        return serviceResult;
                    }
                }

                // 2.获取注浆线（有可以注浆的模具）
                string commandText = "SELECT        GL.GroutingLineID,"
                                   + "       GL.GroutingLineCode,"
                                   + "       GL.GroutingLineName,"
                                   + "       GMS.GMouldStatusName,"
                                   + "       GMT.GMouldTypeName,"
                                   + "       GL.MouldQuantity,"
                                   + "       (select WM_CONCAT(DISTINCT TO_CHAR(gs.GoodsCode)) GoodsCode"
                                   + "          from tp_pc_groutinglinedetail gld"
                                   + "          left join tp_mst_goods gs"
                                   + "            on gs.goodsid = gld.goodsid"
                                   + "         where gld.groutinglineid = gl.groutinglineid"
                                   + "           AND gld.ValueFlag = '" + DbFieldValue.SYSTEM_1 + "'"
                                   + "           AND gld.GMouldStatus = '" + DbFieldValue.GMOULDSTATUS_GROUTINGSCHEDULING + "') GoodsCode,"
                                   + "       GL.UserCount,"
                                   + "       decode(GL.UserCount, 1, GL.UserID, NULL) GroutingUserID,"
                                   + "       decode(GL.UserCount, 1, U.UserCode, NULL) GroutingUserCode,"
                                   + "       GL.LastGroutingDate,"
                                   + "       GL.LastGroutingBatchNo,"
                                   + "       GL.monitorid,"
                                   + "       mu.usercode monitorcode,"
                                   + "       decode(GMT.CanManyTimes, '" + DbFieldValue.SYSTEM_1 + "', NULL, 1) GroutingNum,"
                                   + "       GMT.CanManyTimes"
                                   + "  FROM TP_PC_GroutingLine GL"
                                   + " INNER JOIN TP_SYS_GMouldStatus GMS"
                                   + "    ON GMS.GMouldStatusID = GL.GMouldStatus"
                                   + " INNER JOIN TP_MST_GMouldType GMT"
                                   + "    ON GMT.GMouldTypeID = GL.GMouldTypeID"
                                   + " INNER JOIN TP_MST_User U"
                                   + "    ON U.UserID = GL.UserID "
                        + " left JOIN TP_MST_User mU"
                                   + "    ON mU.UserID = GL.monitorid "
                                   + " WHERE GL.AccountID = :AccountID"
                                   + "   AND GL.ValueFlag = '" + DbFieldValue.SYSTEM_1 + "'"
                                   + "   AND GL.GMouldStatus = '" + DbFieldValue.GMOULDSTATUS_GROUTINGSCHEDULING + "'"

                                    // 成型线权限
                                   + "   AND EXISTS (SELECT UP.PurviewID "
                                   + "                 FROM TP_MST_UserPurview UP"
                                   + "                WHERE UP.PurviewType = '6' "
                                   + "                  AND (UP.PurviewID = -1 OR UP.PurviewID = GL.GroutingLineID) "
                                   + "                  AND UP.UserId = :UPUserId)";
                // Compared with the plan query, this one joins the mould type with INNER JOIN, so
                // lines without a mould type are left out. GoodsCode joins the distinct goods
                // codes of the line's active scheduling moulds with WM_CONCAT. GroutingNum is NULL
                // for repeatable types and 1 for the others.
                StringBuilder sbSql = new StringBuilder(commandText);
                List<OracleParameter> lpSql = new List<OracleParameter>();
                lpSql.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                lpSql.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));

                // 注浆时间要小于等于当前会计日期
                sbSql.Append("   AND :GroutingDate <= FUN_CMN_GetAccountDate(:AccountID)");
                // se.GroutingDate is bound as it is, without .Date, so any time part it carries is
                // part of the comparison with LastGroutingDate and the account date.
                lpSql.Add(new OracleParameter(":GroutingDate", OracleDbType.Date, se.GroutingDate, ParameterDirection.Input));

                // 模具类型，是否能多次注浆   最近一次注浆日期为空（没有注过浆）或者（模具类型允许多次注浆，且最近一次注浆日期小于等于注浆日期）或（模具类型不允许多次注浆 且 最近一次注浆日期小于本次注浆日期）
                sbSql.Append(" AND (GL.LastGroutingDate IS NULL OR (GMT.CanManyTimes = '" + DbFieldValue.SYSTEM_1 + "' AND GL.LastGroutingDate <= :GroutingDate) OR (GMT.CanManyTimes <> '" + DbFieldValue.SYSTEM_1 + "' AND GL.LastGroutingDate < :GroutingDate))");

                // 有可以注浆的模具
                sbSql.Append(" AND EXISTS (SELECT 1 FROM TP_PC_GroutingLineDetail GLD WHERE GL.GroutingLineID = GLD.GroutingLineID AND GLD.ValueFlag = '1' AND GLD.GMouldStatus=1)");

                #region 查询条件
                // Each filter is added only when its value is set. Text filters use INSTR(...) >
                // 0, which matches the value anywhere in the column; for example, "A1" matches
                // "LA12". The mould type filter is an exact match.
                if (se != null)
                {
                    if (!string.IsNullOrEmpty(se.GroutingLineCode))
                    {
                        sbSql.Append(" AND INSTR(GL.GroutingLineCode, :GroutingLineCode) > 0");
                        lpSql.Add(new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, se.GroutingLineCode, ParameterDirection.Input));
                    }
                    if (!string.IsNullOrEmpty(se.GroutingLineName))
                    {
                        sbSql.Append(" AND INSTR(GL.GroutingLineName, :GroutingLineName) > 0");
                        lpSql.Add(new OracleParameter(":GroutingLineName", OracleDbType.NVarchar2, se.GroutingLineName, ParameterDirection.Input));
                    }
                    if (!string.IsNullOrEmpty(se.GroutingUserCode))
                    {
                        sbSql.Append(" AND INSTR(U.UserCode, :GroutingUserCode) > 0");
                        lpSql.Add(new OracleParameter(":GroutingUserCode", OracleDbType.NVarchar2, se.GroutingUserCode, ParameterDirection.Input));
                    }
                    if (se.GMouldTypeID.HasValue)
                    {
                        sbSql.Append(" AND GL.GMouldTypeID = :GMouldTypeID");
                        lpSql.Add(new OracleParameter(":GMouldTypeID", OracleDbType.Int32, se.GMouldTypeID.Value, ParameterDirection.Input));
                    }
                    if (!string.IsNullOrEmpty(se.Remarks))
                    {
                        sbSql.Append(" AND INSTR(GL.Remarks, :Remarks) > 0");
                        lpSql.Add(new OracleParameter(":Remarks", OracleDbType.NVarchar2, se.Remarks, ParameterDirection.Input));
                    }
                }
                #endregion

                sbSql.Append(" ORDER BY GL.GroutingLineCode");
                DataTable groutingLineDt = oracleCon.GetSqlResultToDt(sbSql.ToString(), lpSql.ToArray());
                // When no line qualifies, this screen returns OperationFailedNoLock with no Data
                // and no message, unlike the plan query's OtherStatus codes.
                if (groutingLineDt == null || groutingLineDt.Rows.Count == 0)
                {
                    serviceResult.Status = ServiceResultStatus.OperationFailedNoLock;
                    return serviceResult;
                }
                serviceResult.Data = new DataSet();
                serviceResult.Data.Tables.Add(groutingLineDt);

                // 注浆线对应的所有模具
                string groutingLineIDs = ",";
                // The comma-wrapped ID list of the returned lines limits the grouting-user query,
                // using the same whole-ID INSTR match as above.
                foreach (DataRow dr in groutingLineDt.Rows)
                {
                    groutingLineIDs += dr["GroutingLineID"] + ",";
                }

                #region 注浆人
                // 获取注浆人信息
                string userCommandText = @"select gu.groutinglineid,
       gu.remarks,
       u.userid groutinguserid,
       u.usercode groutingusercode
  from TP_PC_GroutingUser gu
  left join tp_mst_user u
    on u.userid = gu.userid where
                                           INSTR(:GroutingLineIDs, ',' || gu.GroutingLineID || ',') > 0";
                // Only the ID list is bound here. A line can have several rows, one for each
                // linked user, and the LEFT JOIN keeps a row even when no user record matches,
                // leaving its user columns null.
                lpSql.Clear();
                lpSql.Add(new OracleParameter(":GroutingLineIDs", OracleDbType.Varchar2, groutingLineIDs, ParameterDirection.Input));
                DataTable groutingUserDt = oracleCon.GetSqlResultToDt(userCommandText, lpSql.ToArray());
                // The user table is added as the second table, after the line table.
                groutingUserDt.TableName = "TP_PC_GroutingUser";
                serviceResult.Data.Tables.Add(groutingUserDt);
                #endregion

                return serviceResult;
            }
            catch (Exception ex)
            {
                // The exception is rethrown to the caller, and the connection is still closed in
                // finally.
                throw ex;
            }
            finally
            {
                if (oracleCon != null && oracleCon.ConnState == ConnectionState.Open)
                {
                    oracleCon.Close();
                }
            }
        }

        /// <summary>
        /// Runs on the caller's transaction, so it also sees rows written earlier in that
        /// transaction. accountDate is compared by equality, so its time part must match the stored
        /// AccountDate exactly.
        /// </summary>
        private static int? getClassesSettingID(IDBTransaction oracleTrConn, int userID, DateTime accountDate)
        {
            String commandText = "select max(ClassesSettingID) as ClassesSettingID from TP_PC_ClassesSetting where ValueFlag = 1 and AccountDate=:accountDate and UserID = :userID";
            OracleParameter[] parms =
            {
                new OracleParameter(":accountDate", OracleDbType.Date, accountDate, ParameterDirection.Input),
                new OracleParameter(":userID", OracleDbType.Int32, userID, ParameterDirection.Input)
            };
            DataSet resultDs = oracleTrConn.GetSqlResultToDs(commandText, parms);
            // MAX always returns one row, even when nothing matches, and that row holds NULL. The
            // DBNull check turns that case into a null result instead of a conversion error.
            if (resultDs != null && resultDs.Tables[0].Rows.Count > 0 && resultDs.Tables[0].Rows[0]["ClassesSettingID"] != DBNull.Value)
            {
                return Convert.ToInt32(resultDs.Tables[0].Rows[0]["ClassesSettingID"]);
            }
            else return null;
        }
        #endregion

        #endregion
    }
}
