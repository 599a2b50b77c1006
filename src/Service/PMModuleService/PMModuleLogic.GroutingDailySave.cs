/*
 * Saves a daily grouting record inside one Oracle transaction, in one of two modes picked by
 * whether a grouting date is passed. With a date, it runs a chain of checks and then inserts new
 * records. The checks are the account date, line timestamps, line permissions, active user IDs and
 * class settings, creating class settings when needed. Those inserts are a header per line row and
 * a detail per mould row, with line and line-detail counters updated to match. Without a date, it
 * updates the existing detail rows the client marked as modified and adjusts mould grouting
 * counters when a flag flips. Every failed check returns a ServiceResultEntity before Commit, and
 * any exception rolls back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.CMNModuleService;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// Table 0 of groutingInfo holds one row per line and batch, and table 1 holds mould-level
        /// detail rows. In insert mode, result.Result returns the new daily IDs joined by commas;
        /// modify mode leaves Result unset.
        /// </summary>
        public static ServiceResultEntity SetFPM0102Data(SUserInfo user, DateTime? groutingDate, DataSet groutingInfo)
        {
            // Declared outside the try so that the catch and finally blocks can roll back and
            // disconnect whatever was opened.
            IDBTransaction conn = null;
            try
            {
                // Its Status is left at its default when no check fails, and that default value is
                // what the caller receives after Commit.
                ServiceResultEntity result = new ServiceResultEntity();

                // Input must have exactly two tables, each with at least one row. This is checked
                // before a connection exists, so a malformed DataSet costs no database round trip.
                if (groutingInfo == null || groutingInfo.Tables.Count != 2 || groutingInfo.Tables[0].Rows.Count < 1
                    || groutingInfo.Tables[1].Rows.Count < 1)
                {
                    result.Status = ServiceResultStatus.DBDataException;
                    return result;
                }

                // Every query and write below runs on this one transaction, and nothing is kept
                // until the Commit at the end of the try block.
                conn = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                // Shared by every insert and update below; any affected-row count of zero or less
                // ends the save with DBDataException.
                int cmdResult = 0;

                DataTable lineInfo = groutingInfo.Tables[0];
                DataTable detailInfo = groutingInfo.Tables[1];

                // A date means a new daily record is created; a null date means an existing record
                // is being edited, and the modify branch then uses the first line row's
                // GroutingDailyID.
                if (groutingDate.HasValue)
                {
                    // Time of day is dropped so comparisons and the Date parameters line up with
                    // the day-only account date.
                    groutingDate = groutingDate.Value.Date;
                    //检查出入账的情况
                    object accountDate = CMNModuleLogic.GetAccountDate(conn, user);
                    // With no account date available from CMNModuleLogic.GetAccountDate, nothing
                    // can be validated, so the save stops with FailedCauseInOutAccount.
                    if (accountDate == null || accountDate == DBNull.Value)
                    {
                        result.Status = ServiceResultStatus.FailedCauseInOutAccount;
                        return result;
                    }

                    DateTime account = Convert.ToDateTime(accountDate);
                    account = account.Date;

                    // A grouting date after the account date is rejected with OtherStatus 1. An
                    // equal date passes here and later takes the "not a past date" branch, while
                    // an earlier date takes the past-date branch.
                    if (groutingDate > account)
                    {
                        result.Status = ServiceResultStatus.CheckException;
                        result.OtherStatus = 1;
                        result.Message = string.Format("注浆日期({0})不能大于账务日期({1})", groutingDate.Value.ToString("yyyy-MM-dd"), account.ToString("yyyy-MM-dd"));
                        return result;
                    }

                    // Builds an optimistic-concurrency query that returns every active line whose
                    // stored OPTimeStamp no longer equals the one the client loaded. lineInfo has
                    // at least one row, so the parentheses are never empty.
                    StringBuilder sbLineSql = new StringBuilder("select GroutingLineCode from TP_PC_GroutingLine where valueflag = '1' and (");
                    List<OracleParameter> lineParams = new List<OracleParameter>();

                    // The index suffixes the parameter names so each row gets its own pair. Two
                    // rows give "(GroutingLineID = :GroutingLineID0 and OPTimeStamp <>
                    // :OPTimeStamp0) or (GroutingLineID = :GroutingLineID1 and OPTimeStamp <>
                    // :OPTimeStamp1)".
                    int index = 0;
                    foreach (DataRow row in lineInfo.Rows)
                    {
                        if (index > 0)
                        {
                            sbLineSql.AppendLine(" or ");
                        }
                        sbLineSql.AppendFormat(" (GroutingLineID = :GroutingLineID{0} and OPTimeStamp <> :OPTimeStamp{0})", index);
                        lineParams.Add(new OracleParameter(":GroutingLineID" + index, OracleDbType.Int32, row["GroutingLineID"], ParameterDirection.Input));
                        lineParams.Add(new OracleParameter(":OPTimeStamp" + index, OracleDbType.TimeStamp, row["OPTimeStamp"], ParameterDirection.Input));

                        index++;
                    }
                    sbLineSql.AppendLine(")");

                    DataTable dt = conn.GetSqlResultToDt(sbLineSql.ToString(), lineParams.ToArray());

                    // Any returned row means another save changed that line since the client read
                    // it, so the whole request is refused and no line is partly saved.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string lineCode = null;
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Joins the changed line codes with commas; the first code starts the
                            // list so there is no leading comma.
                            if (lineCode == null)
                            {
                                lineCode = dr["GroutingLineCode"].ToString();
                            }
                            else
                            {
                                lineCode = lineCode + "," + dr["GroutingLineCode"].ToString();
                            }
                        }

                        result.Status = ServiceResultStatus.CheckException;
                        result.OtherStatus = 1;
                        result.Message = "以下成形线数据已被修改，请重新选择成型线。" + Environment.NewLine + lineCode;

                        return result;
                    }

                    // These lists are parallel. userIDList[i] pairs with userCodeList[i], and
                    // lineIDList[i] with lineCodeList[i]. An ID is added only on first sight, so
                    // the code kept is the one from the first detail row carrying that ID.
                    List<string> userIDList = new List<string>();
                    List<string> userCodeList = new List<string>();
                    List<string> lineIDList = new List<string>();
                    List<string> lineCodeList = new List<string>();

                    foreach (DataRow row in detailInfo.Rows)
                    {
                        string userID = row["GroutingUserID"].ToString();

                        if (!userIDList.Contains(userID))
                        {
                            userIDList.Add(userID);
                            userCodeList.Add(row["GroutingUserCode"].ToString());
                        }

                        string lineID = row["GroutingLineID"].ToString();
                        if (!lineIDList.Contains(lineID))
                        {
                            lineIDList.Add(lineID);
                            lineCodeList.Add(row["GroutingLineCode"].ToString());
                        }
                    }

                    #region 成型线权限

                    string classesLineIDs = "," + string.Join(",", lineIDList) + ",";

                    string lineNoPurview = null;

                    // Reads the current user's type '6' purview rows that either name one of the
                    // submitted lines or carry the -1 value. The ascending sort puts a -1 row
                    // ahead of any non-negative ID so the check below sees it first.
                    string lineSql = @"SELECT UP.PurviewID
  FROM TP_MST_UserPurview UP
 WHERE UP.PurviewType = '6'
   AND (UP.PurviewID = -1 OR INSTR(:GroutingLineIDs, ',' || UP.PurviewID || ',') > 0)
   AND UP.UserId = :UPUserId Order by UP.PurviewID";

                    OracleParameter[] paramsArray = new OracleParameter[] {
                        new OracleParameter(":GroutingLineIDs", OracleDbType.Varchar2, classesLineIDs,ParameterDirection.Input),
                        new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID,ParameterDirection.Input)
                    };

                    DataTable checkResult = conn.GetSqlResultToDt(lineSql, paramsArray);

                    // No purview rows at all means every submitted line lacks permission, so all
                    // their codes are listed.
                    if (checkResult == null || checkResult.Rows.Count == 0)
                    {
                        lineNoPurview = string.Join(",", lineCodeList);
                    }
                    else if (("-1" == checkResult.Rows[0][0].ToString()))
                    {

                        // A -1 row in first place lets the user through for all lines without
                        // comparing IDs.
                        lineNoPurview = null;
                    }
                    else if (lineIDList.Count != checkResult.Rows.Count)
                    {
                        // When the row count equals the number of distinct lines, every line is
                        // taken as granted; otherwise each line ID is looked up and the missing
                        // ones are collected.
                        for (int i = 0; i < lineIDList.Count; i++)
                        {
                            DataRow[] rows = checkResult.Select("PurviewID = " + lineIDList[i]);

                            if (rows == null || rows.Length == 0)
                            {
                                // Starting from null, the first missing code is appended with +=
                                // (null plus a string gives just the string), and later codes get
                                // a comma in front.
                                if (lineNoPurview != null)
                                    lineNoPurview = lineNoPurview + "," + lineCodeList[i];
                                else
                                    lineNoPurview += lineCodeList[i];
                            }
                        }
                    }

                    // A non-null list means at least one line is missing permission; the message
                    // lists those codes with OtherStatus 1.
                    if (lineNoPurview != null)
                    {
                        result.Status = ServiceResultStatus.CheckException;
                        result.OtherStatus = 1;
                        result.Message = "当前用户没有以下成型线的操作权限。" + Environment.NewLine + lineNoPurview;
                        return result;
                    }

                    #endregion

                    #region 检查成型工号
                    string userStopCode = null;

                    // Returns the submitted grouting user IDs that exist in this account with
                    // ValueFlag equal to ModelState.Using. The enum value is concatenated into the
                    // SQL as a literal rather than bound.
                    string userSql = @"SELECT UserID
  FROM TP_MST_User
 WHERE AccountID = :AccountID
   AND ValueFlag = '" + (int)ModelState.Using + @"'
   AND INSTR(:UserIDs, ',' || UserID || ',') > 0";

                    // Uses the same comma wrapping as the line check so INSTR matches whole user
                    // IDs.
                    string userIDs = "," + string.Join(",", userIDList) + ",";

                    OracleParameter[] paramsArray11 = new OracleParameter[] {
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                        new OracleParameter(":UserIDs", OracleDbType.Varchar2, userIDs,ParameterDirection.Input)
                    };

                    DataTable userResult = conn.GetSqlResultToDt(userSql, paramsArray11);

                    userStopCode = null;

                    // Users not returned by the query are reported by code with OtherStatus 3. As
                    // with lines, matching counts skip the per-user lookup.
                    if (userResult == null || userResult.Rows.Count == 0)
                    {
                        userStopCode = string.Join(",", userCodeList);
                    }
                    else if (userIDList.Count != userResult.Rows.Count)
                    {
                        for (int i = 0; i < userIDList.Count; i++)
                        {
                            DataRow[] rows = userResult.Select("UserID = " + userIDList[i]);

                            if (rows == null || rows.Length == 0)
                            {
                                if (userStopCode != null)
                                    userStopCode = userStopCode + "," + userCodeList[i];
                                else
                                    userStopCode += userCodeList[i];
                            }
                        }
                    }

                    if (userStopCode != null)
                    {
                        result.Status = ServiceResultStatus.CheckException;
                        result.OtherStatus = 3;
                        result.Message = "以下成型工号已被停用，不能注浆。" + Environment.NewLine + userStopCode;
                        return result;
                    }

                    #endregion

                    #region 检查班次配置

                    // Finds, per submitted user, the highest ClassesSettingID recorded for the
                    // grouting date. The group by gives at most one row per user, so the row count
                    // can be compared with userIDList.Count.
                    string cSql = @"SELECT UserID, Max(ClassesSettingID) as ClassesSettingID
  FROM TP_PC_ClassesSetting CS
 WHERE CS.AccountID = :AccountID
   AND CS.ValueFlag = '" + (int)ModelState.Using + @"'
   AND CS.AccountDate = :AccountDate
   AND INSTR(:UserIDs, ',' || CS.UserID || ',') > 0 group by UserID";


                    OracleParameter[] paramsArray12 = new OracleParameter[] {
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                        new OracleParameter(":AccountDate", OracleDbType.Date, groutingDate.Value,ParameterDirection.Input),
                        new OracleParameter(":UserIDs", OracleDbType.Varchar2, userIDs,ParameterDirection.Input)
                    };

                    DataTable classesResult = conn.GetSqlResultToDt(cSql, paramsArray12);

                    // Maps user ID text to ClassesSettingID text. It is filled by whichever branch
                    // runs below, and the insert loop reads it using each line row's UserID.
                    Dictionary<string, string> classesIDMap = new Dictionary<string, string>();

                    #region 注浆日期是过去日期
                    // For an earlier date, missing class settings are not created; each user must
                    // already have one, or the save stops with OtherStatus 4.
                    if (groutingDate.Value < account)
                    {
                        userStopCode = null;

                        if (classesResult == null || classesResult.Rows.Count == 0)
                        {
                            userStopCode = string.Join(",", userCodeList);
                        }
                        else if (userIDList.Count != classesResult.Rows.Count)
                        {
                            for (int i = 0; i < userIDList.Count; i++)
                            {
                                DataRow[] rows = classesResult.Select("UserID = " + userIDList[i]);

                                if (rows == null || rows.Length == 0)
                                {
                                    if (userStopCode != null)
                                        userStopCode = userStopCode + "," + userCodeList[i];
                                    else
                                        userStopCode += userCodeList[i];
                                }
                            }
                        }
                        else
                        {
                            // Reached only when every user has exactly one setting row, so all of
                            // them go into the map.
                            foreach (DataRow row in classesResult.Rows)
                            {
                                classesIDMap.Add(row["UserID"].ToString(), row["ClassesSettingID"].ToString());
                            }
                        }

                        if (userStopCode != null)
                        {
                            result.Status = ServiceResultStatus.CheckException;
                            result.OtherStatus = 4;
                            result.Message = string.Format("以下成型工号在日期【{0}】没有配置班次，请确认后再注浆。", groutingDate.Value.ToString("yyyy-MM-dd"))
                                 + Environment.NewLine + userStopCode;
                            return result;
                        }

                    }
                    else
                    {
                        #region 注浆日期不是过去日期

                        // Since later dates were rejected earlier, this branch runs when the
                        // grouting date equals the account date. Users without a setting get one
                        // created here.
                        List<string> insertUserIDs = new List<string>();
                        List<string> insertUserCodes = new List<string>();

                        userStopCode = null;

                        // When counts match, this block is skipped, userStopCode stays null, and
                        // the else branch further down copies the existing settings into the map.
                        if (classesResult != null && userIDList.Count != classesResult.Rows.Count)
                        {
                            for (int i = 0; i < userIDList.Count; i++)
                            {
                                DataRow[] rows = classesResult.Select("UserID = " + userIDList[i]);

                                if (rows == null || rows.Length == 0)
                                {
                                    userStopCode = userStopCode + "," + userIDList[i];
                                    insertUserIDs.Add(userIDList[i]);
                                    insertUserCodes.Add(userCodeList[i]);
                                }
                                else
                                {
                                    // Users who already have a setting for the date keep it; only
                                    // the missing ones are added to insertUserIDs.
                                    classesIDMap.Add(rows[0]["UserID"].ToString(), rows[0]["ClassesSettingID"].ToString());
                                }
                            }

                            if (userStopCode != null) userStopCode = userStopCode + ",";
                        }

                        if (userStopCode != null)
                        {
                            // Returns the users from the ",id," list who have at least one row in
                            // TP_MST_UserStaff. DISTINCT collapses the repeats the join produces
                            // when a user has several staff links.
                            string staffSql = @"SELECT DISTINCT U.UserID, U.UserCode, U.OrganizationID
  FROM TP_MST_User U
 INNER JOIN TP_MST_UserStaff US
    ON U.UserID = US.UserID
 WHERE U.AccountID = :AccountID
   AND INSTR(:UserIDs, ',' || U.UserID || ',') > 0";

                            OracleParameter[] staff = new OracleParameter[] {
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                        new OracleParameter(":UserIDs", OracleDbType.Varchar2, userStopCode,ParameterDirection.Input)
                    };

                            DataTable staffResult = conn.GetSqlResultToDt(staffSql, staff);

                            // Reset so the variable can now hold the codes of users with no staff
                            // link.
                            userStopCode = null;

                            // Users missing from staffResult cannot have class details built from
                            // their staff links, so they are reported with OtherStatus 5 before
                            // anything is inserted.
                            if (staffResult == null || staffResult.Rows.Count == 0)
                            {
                                userStopCode = string.Join(",", insertUserCodes);
                            }
                            else
                            {
                                for (int i = 0; i < insertUserIDs.Count; i++)
                                {
                                    DataRow[] rows = staffResult.Select("UserID = " + insertUserIDs[i]);

                                    if (rows == null || rows.Length == 0)
                                    {
                                        if (userStopCode != null)
                                            userStopCode = userStopCode + "," + insertUserCodes[i];
                                        else
                                            userStopCode += insertUserCodes[i];
                                    }
                                }
                            }


                            if (userStopCode != null)
                            {
                                result.Status = ServiceResultStatus.CheckException;
                                result.OtherStatus = 5;
                                result.Message = "以下成型工号没有配置员工关联，请确认后再注浆。" + Environment.NewLine + userStopCode;
                                return result;
                            }

                            //需要配置班次
                            string nextValSql = "SELECT SEQ_PC_ClassesSetting_ID.Nextval FROM DUAL";

                            // The setting row records the acting user as both creator and updater
                            // through the single :CUserID parameter. Its AccountDate is the
                            // account date, which equals the grouting date in this branch.
                            string csSql = @"INSERT INTO TP_PC_ClassesSetting
    (ClassesSettingID, AccountDate, UserID, UserCode, OrganizationID, AccountID, CreateUserID, UpdateUserID)
  VALUES
    (:ClassesSettingID, :AccountDate, :UserID, :UserCode, :OrganizationID, :AccountID, :CUserID, :CUserID)";

                            // Copies one detail row per staff link of the user from
                            // TP_MST_UserStaff joined to TP_HR_Staff. A user whose links match no
                            // staff row inserts nothing, and the count check then fails the save.
                            string cdSql = @"INSERT INTO TP_PC_ClassesDetail
 (ClassesSettingID, AccountDate, UserID, UserCode, UOrganizationID, UJobsID, StaffID, SOrganizationID, SJobsID, StaffStatus, AccountID, CreateUserID, UpdateUserID)
 SELECT :ClassesSettingID, :AccountDate, :UserID, :UserCode, :UOrganizationID, US.UJobsID, S.StaffID, S.OrganizationID, S.Jobs, S.StaffStatus, :AccountID, :CUserID, :CUserID
   FROM TP_MST_UserStaff US
  INNER JOIN TP_HR_Staff S
     ON S.StaffID = US.StaffID
  WHERE US.UserID = :UserID";

                            // Runs once per user returned by the staff query. Each user takes its
                            // own sequence value, shared by the setting insert and its detail
                            // rows.
                            foreach (DataRow row in staffResult.Rows)
                            {
                                object classesSettingID = conn.GetSqlResultToObj(nextValSql, null);

                                OracleParameter[] insert = new OracleParameter[] {
                            new OracleParameter(":ClassesSettingID", OracleDbType.Int32, classesSettingID,ParameterDirection.Input),
                            new OracleParameter(":AccountDate", OracleDbType.Date, account,ParameterDirection.Input),
                            new OracleParameter(":UserID", OracleDbType.Int32, row["UserID"],ParameterDirection.Input),
                            new OracleParameter(":UserCode", OracleDbType.Varchar2, row["UserCode"],ParameterDirection.Input),
                            new OracleParameter(":OrganizationID", OracleDbType.Int32, row["OrganizationID"],ParameterDirection.Input),
                            new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                            new OracleParameter(":CUserID", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
                        };

                                cmdResult = conn.ExecuteNonQuery(csSql, insert);

                                if (cmdResult <= 0)
                                {
                                    result.Status = ServiceResultStatus.DBDataException;
                                    return result;
                                }

                                insert = new OracleParameter[] {
                            new OracleParameter(":ClassesSettingID", OracleDbType.Int32, classesSettingID,ParameterDirection.Input),
                            new OracleParameter(":AccountDate", OracleDbType.Date, account,ParameterDirection.Input),
                            new OracleParameter(":UserID", OracleDbType.Int32, row["UserID"],ParameterDirection.Input),
                            new OracleParameter(":UserCode", OracleDbType.Varchar2, row["UserCode"],ParameterDirection.Input),
                            new OracleParameter(":UOrganizationID", OracleDbType.Int32, row["OrganizationID"],ParameterDirection.Input),
                            new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                            new OracleParameter(":CUserID", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
                        };

                                cmdResult = conn.ExecuteNonQuery(cdSql, insert);

                                if (cmdResult <= 0)
                                {
                                    result.Status = ServiceResultStatus.DBDataException;
                                    return result;
                                }

                                // Registers the new setting for the insert loop. Dictionary.Add
                                // throws if the same UserID is already present, and the catch
                                // block then rolls back.
                                classesIDMap.Add(row["UserID"].ToString(), classesSettingID.ToString());
                            }
                        }
                        else
                        {
                            // Reached when every user already had a setting for the date, so all
                            // returned settings are mapped.
                            foreach (DataRow row in classesResult.Rows)
                            {
                                classesIDMap.Add(row["UserID"].ToString(), row["ClassesSettingID"].ToString());
                            }
                        }

                        #endregion

                    }

                    #endregion

                    #endregion

                    #region logo
                    // Picks the fallback logo for detail rows that carry none: the first active
                    // logo of the account, ordered by IsDefault descending and then DISPLAYNO. It
                    // stays null when the account has no active logo.
                    string logoSql = @"select t.LogoID from TP_MST_Logo t where t.AccountID = :AccountID and t.ValueFlag ='1' order by t.IsDefault desc, t.DISPLAYNO";

                    OracleParameter[] paramslogo = new OracleParameter[] {
                        new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input)
                    };

                    DataTable logoResult = conn.GetSqlResultToDt(logoSql, paramslogo);

                    object logoID = null;

                    if (logoResult != null && logoResult.Rows.Count > 0)
                    {
                        logoID = logoResult.Rows[0]["LogoID"];
                    }

                    #endregion

                    #region 插入/修改数据

                    // Every lineInfo row gets a fresh ID from this sequence before its header
                    // insert, and its detail rows reuse that ID.
                    string nextSql = "SELECT SEQ_PM_GroutingDaily_ID.Nextval FROM DUAL";

                    // Line code, name, mould quantity, mould type, mould status and high-pressure
                    // flag are copied from TP_PC_GroutingLine at save time. Because of the inner
                    // join, a line without a matching TP_MST_GMouldType row inserts zero rows, and
                    // the save fails.
                    string dailySql = @"INSERT INTO TP_PM_GroutingDaily
  (GroutingDailyID,
   GroutingLineID,
   GroutingLineCode,
   GroutingLineName,
   GroutingDate,
   UserID,
   UserCode,
   monitorid,
   monitorcode,
   MouldQuantity,
   GMouldTypeID,
   GMouldStatus,
   CanManyTimes,
   HighPressureFlag,
   AccountID,
   ClassesSettingID,
   GroutingBatchNo,
   CreateUserID,
   UpdateUserID)
  SELECT :GroutingDailyID,
         :GroutingLineID,
         GL.GroutingLineCode,
         GL.GroutingLineName,
         :GroutingDate,
         :UserID,
         :UserCode,
         :monitorid,
         :monitorcode,
         GL.MouldQuantity,
         GL.GMouldTypeID,
         GL.GMouldStatus,
         :CanManyTimes,
         GL.HighPressureFlag,
         :AccountID,
         :ClassesSettingID,
         :GroutingBatchNo,
         :CUserID,
         :CUserID
    FROM TP_PC_GroutingLine GL
   INNER JOIN TP_MST_GMouldType GMT
      ON GMT.GMouldTypeID = GL.GMouldTypeID
   WHERE GL.GroutingLineID = :GroutingLineID";

                    string detailSql = @"INSERT INTO TP_PM_GroutingDailyDetail
  (GroutingDailyID,
   GroutingLineID,
   GroutingLineCode,
   GroutingLineName,
   GroutingLineDetailID,
   GroutingDate,
   GroutingMouldCode,
   MouldID,
   MouldCode,
   UserID,
   UserCode,
   GoodsID,
   GoodsCode,
   GoodsName,
   GMouldStatus,
   GroutingCount,
   GroutingFlag,
   NoGroutingRreason,
   ScrapFlag,
   Remarks,
   AccountID,
   ClassesSettingID,
   GroutingBatchNo,
   LogoID,
   CreateUserID,
   GMouldTypeID,
   CanManyTimes,
   UpdateUserID)
  SELECT :GroutingDailyID,
         :GroutingLineID,
         GL.GroutingLineCode,
         GL.GroutingLineName,
         :GroutingLineDetailID,
         :GroutingDate,
         GLD.GroutingMouldCode,
         GLD.MouldID,
         GLD.MouldCode,
         :UserID,
         :UserCode,
         GLD.GoodsID,
         G.GoodsCode,
         G.GoodsName,
         GLD.GMouldStatus,
         CASE WHEN :GroutingFlag = '" + (int)GroutingFlag.Yes + @"'
             THEN GLD.GroutingCount + 1 
             ELSE GLD.GroutingCount END,
        :GroutingFlag,
         :NoGroutingRreason,
         :ScrapFlag,
         :Remarks,
         :AccountID,
         :ClassesSettingID,
         :GroutingBatchNo,
         :LogoID,
         :CUserID,
         :GMouldTypeID,
         :CanManyTimes,
         :CUserID
    FROM TP_PC_GroutingLine GL
   INNER JOIN TP_PC_GroutingLineDetail GLD
      ON GL.GroutingLineID = :GroutingLineID
     AND GLD.GroutingLineID = :GroutingLineID
     AND GLD.GroutingLineDetailID = :GroutingLineDetailID
   INNER JOIN TP_MST_Goods G
      ON G.GoodsID = GLD.GoodsID";

                    // Called only for detail rows flagged Yes, keeping the line-detail counter in
                    // step with the value just stored in the daily detail.
                    string updateDetailSql = @"UPDATE TP_PC_GroutingLineDetail
  SET GroutingCount = GroutingCount + 1,
      UpdateUserID = :UpdateUserID
WHERE GroutingLineDetailID = :GroutingLineDetailID";

                    // Records the grouting date and batch on the line. If several lineInfo rows
                    // share a line, the row processed last sets these values.
                    string updateLineSql = @"UPDATE TP_PC_GroutingLine
  SET LastGroutingDate = :LastGroutingDate,
      LastGroutingBatchNo = :LastGroutingBatchNo,
      UpdateUserID = :UpdateUserID
WHERE GroutingLineID = :GroutingLineID";

                    // The new daily IDs are joined with commas in lineInfo order and become
                    // result.Result.
                    string dailyIDs = null;
                    foreach (DataRow row in lineInfo.Rows)
                    {
                        object dailyID = conn.GetSqlResultToObj(nextSql, null);

                        if (dailyIDs == null)
                        {
                            dailyIDs = dailyID.ToString();
                        }
                        else
                        {
                            dailyIDs = dailyIDs + "," + dailyID.ToString(); ;
                        }

                        // The class setting is looked up by the line row's UserID, not by the
                        // detail rows' GroutingUserID. A UserID that is not in the map throws
                        // KeyNotFoundException, which the catch block turns into a rollback and
                        // rethrow.
                        int classesSettingID = Convert.ToInt32(classesIDMap[row["UserID"].ToString()]);

                        OracleParameter[] lineParam = new OracleParameter[] {
                            new OracleParameter(":ClassesSettingID", OracleDbType.Int32,classesSettingID,ParameterDirection.Input),
                            new OracleParameter(":GroutingBatchNo", OracleDbType.Int32,row["GroutingBatchNo"],ParameterDirection.Input),
                            new OracleParameter(":CanManyTimes", OracleDbType.Char,row["CanManyTimes"],ParameterDirection.Input),

                            new OracleParameter(":GroutingDailyID", OracleDbType.Int32,dailyID,ParameterDirection.Input),
                            new OracleParameter(":GroutingLineID", OracleDbType.Int32,row["GroutingLineID"],ParameterDirection.Input),
                            new OracleParameter(":GroutingDate", OracleDbType.Date, groutingDate.Value,ParameterDirection.Input),
                            new OracleParameter(":UserID", OracleDbType.Int32, row["UserID"],ParameterDirection.Input),
                            new OracleParameter(":UserCode", OracleDbType.Varchar2, row["UserCode"],ParameterDirection.Input),
                            new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                            new OracleParameter(":CUserID", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
                            new OracleParameter(":monitorid", OracleDbType.Int32,row["monitorid"],ParameterDirection.Input),
                            new OracleParameter(":monitorcode", OracleDbType.Varchar2, row["monitorcode"],ParameterDirection.Input)
                        };

                        cmdResult = conn.ExecuteNonQuery(dailySql, lineParam);

                        if (cmdResult <= 0)
                        {
                            result.Status = ServiceResultStatus.DBDataException;
                            return result;
                        }

                        //更新最后注浆日期
                        OracleParameter[] updateLineParam = new OracleParameter[] {
                            new OracleParameter(":LastGroutingDate", OracleDbType.Date,groutingDate.Value,ParameterDirection.Input),
                            new OracleParameter(":LastGroutingBatchNo", OracleDbType.Int32,row["GroutingBatchNo"],ParameterDirection.Input),
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input),
                            new OracleParameter(":GroutingLineID", OracleDbType.Int32,row["GroutingLineID"],ParameterDirection.Input)
                        };

                        cmdResult = conn.ExecuteNonQuery(updateLineSql, updateLineParam);

                        if (cmdResult <= 0)
                        {
                            result.Status = ServiceResultStatus.DBDataException;
                            return result;
                        }

                        //处理注浆明细
                        DataRow[] rows = detailInfo.Select("GroutingLineID = " + row["GroutingLineID"].ToString()
                            + " and GroutingBatchNo = " + row["GroutingBatchNo"].ToString());

                        // Details are tied to their header by line ID and batch number. Both
                        // values are concatenated into the DataTable filter, so numeric column
                        // values are needed for the expression to parse.
                        foreach (DataRow dRow in rows)
                        {
                            // A detail row without its own logo falls back to the account's first
                            // active logo, which may itself be null.
                            object rowLogoID = dRow["logoID"];

                            if (rowLogoID == null || rowLogoID == DBNull.Value)
                            {
                                rowLogoID = logoID;
                            }

                            // New details are always written as not scrapped. CanManyTimes is
                            // taken from the header row, not the detail row, so every detail under
                            // one header shares it.
                            OracleParameter[] detailParam = new OracleParameter[] {
                            new OracleParameter(":ClassesSettingID", OracleDbType.Int32,classesSettingID,ParameterDirection.Input),
                            new OracleParameter(":GroutingBatchNo", OracleDbType.Int32,dRow["GroutingBatchNo"],ParameterDirection.Input),
                            new OracleParameter(":LogoID", OracleDbType.Int32,rowLogoID,ParameterDirection.Input),

                            new OracleParameter(":GroutingDailyID", OracleDbType.Int32,dailyID,ParameterDirection.Input),
                            new OracleParameter(":GroutingLineID", OracleDbType.Int32,dRow["GroutingLineID"],ParameterDirection.Input),
                            new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,dRow["GroutingLineDetailID"],ParameterDirection.Input),
                            new OracleParameter(":GroutingDate", OracleDbType.Date, groutingDate.Value,ParameterDirection.Input),
                            new OracleParameter(":UserID", OracleDbType.Int32, dRow["GroutingUserID"],ParameterDirection.Input),
                            new OracleParameter(":UserCode", OracleDbType.Varchar2, dRow["GroutingUserCode"],ParameterDirection.Input),
                            new OracleParameter(":GroutingFlag", OracleDbType.Char, dRow["GroutingFlag"],ParameterDirection.Input),
                            new OracleParameter(":NoGroutingRreason", OracleDbType.Int32, dRow["NoGroutingRreason"],ParameterDirection.Input),
                            new OracleParameter(":ScrapFlag", OracleDbType.Char, (int)ScrapFlag.NotScrap,ParameterDirection.Input),
                            new OracleParameter(":Remarks", OracleDbType.NVarchar2, dRow["Remarks"],ParameterDirection.Input),
                            new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID,ParameterDirection.Input),
                            new OracleParameter(":CUserID", OracleDbType.Int32, user.UserID,ParameterDirection.Input),
                            new OracleParameter(":GMouldTypeID", OracleDbType.Int32,dRow["GMouldTypeID"],ParameterDirection.Input),
                            new OracleParameter(":CanManyTimes", OracleDbType.Char, row["CanManyTimes"],ParameterDirection.Input)
                        };

                            cmdResult = conn.ExecuteNonQuery(detailSql, detailParam);

                            if (cmdResult <= 0)
                            {
                                result.Status = ServiceResultStatus.DBDataException;
                                return result;
                            }

                            // The flag is compared as text against the integer value of
                            // GroutingFlag.Yes, matching how the SQL above compares it.
                            if (((int)GroutingFlag.Yes).ToString() == dRow["GroutingFlag"].ToString())
                            {
                                //只注浆时更新数量
                                OracleParameter[] updateDetailParam = new OracleParameter[] {
                                new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,dRow["GroutingLineDetailID"],ParameterDirection.Input),
                                new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                            };

                                cmdResult = conn.ExecuteNonQuery(updateDetailSql, updateDetailParam);

                                if (cmdResult <= 0)
                                {
                                    result.Status = ServiceResultStatus.DBDataException;
                                    return result;
                                }
                            }
                        }
                    }

                    result.Result = dailyIDs;
                    #endregion


                }
                else
                {
                    #region 修改模式
                    // Only the first line row is used in modify mode; it identifies the daily
                    // record being edited and the timestamp the client loaded.
                    DataRow header = lineInfo.Rows[0];

                    //检查TimeStampe
                    string chksql = @"SELECT GroutingDailyID
  FROM TP_PM_GroutingDaily
 WHERE GroutingDailyID = :GroutingDailyID
   AND OPTimeStamp = :OPTimeStamp
   AND ValueFlag = '"+(int)ModelState.Using+@"'";

                    // The record must still be active and carry the same OPTimeStamp the client
                    // read. A null result, whether from deletion, a deactivated flag or a newer
                    // timestamp, is reported as RecordIsDeleted.
                    OracleParameter[] paramsArray1 = new OracleParameter[] {
                    new OracleParameter(":GroutingDailyID", OracleDbType.Int32, header["GroutingDailyID"],ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, header["OPTimeStamp"],ParameterDirection.Input)
                };

                    object chk = conn.GetSqlResultToObj(chksql, paramsArray1);
                    if (chk == null)
                    {
                        result.Status = ServiceResultStatus.RecordIsDeleted;
                        return result;
                    }

                    //更新注浆日报
                    string updHeader = @"UPDATE TP_PM_GroutingDaily
   SET UpdateUserID = :UpdateUserID
WHERE GroutingDailyID = :GroutingDailyID";
                    OracleParameter[] paramsArray2 = new OracleParameter[] {
                    new OracleParameter(":GroutingDailyID", OracleDbType.Int32,header["GroutingDailyID"],ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                };

                    // Only UpdateUserID is written on the header; a zero count here means the row
                    // vanished after the check, and the save fails.
                    cmdResult = conn.ExecuteNonQuery(updHeader, paramsArray2);

                    if (cmdResult <= 0)
                    {
                        result.Status = ServiceResultStatus.DBDataException;
                        return result;
                    }
                    //处理注浆日报明细
                    //更新数量
                    string updLineSql1 = "UPDATE TP_PM_GroutingDailyDetail "
                               + "SET GroutingCount = CASE WHEN GroutingFlag <> :GroutingFlag AND GroutingFlag = '"+(int)GroutingFlag.Yes+@"' "
                               + "THEN GroutingCount - 1 "
                               + "WHEN GroutingFlag <> :GroutingFlag AND GroutingFlag = '"+(int)GroutingFlag.No+@"' "
                               + "THEN GroutingCount + 1 "
                               + "ELSE GroutingCount END, "
                               + "GroutingFlag = :GroutingFlag, "
                               + "NoGroutingRreason = :NoGroutingRreason, "
                               + "Remarks = :Remarks, "
                               + "LogoID = :LogoID, "
                               + "UpdateUserID = :UpdateUserID "
                               + "WHERE GroutingDailyDetailID = :GroutingDailyDetailID";

                    // Used for rows with a mould barcode or a scrap judgement: only remarks and
                    // logo can change.
                    string updLineSql2 = "UPDATE TP_PM_GroutingDailyDetail "
                              + "SET Remarks = :Remarks, "
                              + "LogoID = :LogoID, "
                              + "UpdateUserID = :UpdateUserID "
                              + "WHERE GroutingDailyDetailID = :GroutingDailyDetailID";

                    // Used for rows with DeliverFlag "1": only the remarks can change, and the
                    // logo is left untouched.
                    string updLineSql3 = "UPDATE TP_PM_GroutingDailyDetail "
                              + "SET Remarks = :Remarks, "
                              + "UpdateUserID = :UpdateUserID "
                              + "WHERE GroutingDailyDetailID = :GroutingDailyDetailID";

                    // Adjusts the mould's running count on the line detail in the opposite
                    // direction to the removed value. It adds one when the new flag is Yes and
                    // subtracts one when it is No, mirroring updLineSql1.
                    string updLineDetailSql = "UPDATE TP_PC_GroutingLineDetail "
                                            + "SET GroutingCount = CASE "
                                            + "WHEN :cGroutingFlag = '" + (int)GroutingFlag.Yes + @"' "
                                            + "THEN GroutingCount + 1 "
                                            + "WHEN :cGroutingFlag = '" + (int)GroutingFlag.No + @"' "
                                            + "THEN GroutingCount - 1 "
                                            + "ELSE GroutingCount END, "
                                            + "UpdateUserID = :UpdateUserID "
                                            + "WHERE GroutingLineDetailID = :GroutingLineDetailID /*AND :oGroutingFlag <> :cGroutingFlag*/";

                    foreach (DataRow row in detailInfo.Rows)
                    {
                        // Only rows the client edited are saved; unchanged, added and deleted rows
                        // are skipped, so DataRowState must survive the trip from the client.
                        if (row.RowState != DataRowState.Modified)
                            continue;
                        // Delivered rows are checked first and take precedence over the barcode
                        // and scrap rules below.
                        if ("1" == row["DeliverFlag"].ToString())
                        {
                            OracleParameter[] updLine2Param = new OracleParameter[] {
                            new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32,row["GroutingDailyDetailID"],ParameterDirection.Input),
                            new OracleParameter(":Remarks", OracleDbType.NVarchar2,row["Remarks"],ParameterDirection.Input),
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                        };

                            cmdResult = conn.ExecuteNonQuery(updLineSql3, updLine2Param);

                            if (cmdResult <= 0)
                            {
                                result.Status = ServiceResultStatus.DBDataException;
                                return result;
                            }
                            continue;
                        }
                        // && binds tighter than ||, so the condition reads as (barcode present and
                        // not blank) or scrap flag set. Either case blocks changes to the grouting
                        // flag, reason and count.
                        if (row["BarCode"] != DBNull.Value && !string.IsNullOrWhiteSpace(row["BarCode"].ToString())
                            || ((int)ScrapFlag.Scrap).ToString() == row["ScrapFlag"].ToString())
                        {
                            //有模具条码或有报废判定，则备注和照片能修改
                            OracleParameter[] updLine2Param = new OracleParameter[] {
                            new OracleParameter(":LogoID", OracleDbType.Int32,row["LogoID"],ParameterDirection.Input),
                            new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32,row["GroutingDailyDetailID"],ParameterDirection.Input),
                            new OracleParameter(":Remarks", OracleDbType.NVarchar2,row["Remarks"],ParameterDirection.Input),
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                        };

                            cmdResult = conn.ExecuteNonQuery(updLineSql2, updLine2Param);

                            if (cmdResult <= 0)
                            {
                                result.Status = ServiceResultStatus.DBDataException;
                                return result;
                            }
                            continue;
                           
                        }
                        
                        #region 注浆日报明细数据的修改

                        // Full edit: flag, no-grouting reason, remarks and logo, with the count
                        // adjusted inside the SQL against the stored flag.
                        OracleParameter[] updLine1Param = new OracleParameter[] {
                            new OracleParameter(":LogoID", OracleDbType.Int32,row["LogoID"],ParameterDirection.Input),
                            new OracleParameter(":GroutingDailyDetailID", OracleDbType.Int32,row["GroutingDailyDetailID"],ParameterDirection.Input),
                            new OracleParameter(":GroutingFlag", OracleDbType.Char,row["GroutingFlag"],ParameterDirection.Input),
                            new OracleParameter(":NoGroutingRreason", OracleDbType.Int32,row["NoGroutingRreason"],ParameterDirection.Input),
                            new OracleParameter(":Remarks", OracleDbType.NVarchar2,row["Remarks"],ParameterDirection.Input),
                            new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                        };

                        cmdResult = conn.ExecuteNonQuery(updLineSql1, updLine1Param);

                        if (cmdResult <= 0)
                        {
                            result.Status = ServiceResultStatus.DBDataException;
                            return result;
                        }


                        // The Original version is available because only Modified rows get this
                        // far. Comparing it with Current decides whether the line-detail counter
                        // must move.
                        string oldGroutingFlag = row["GroutingFlag", DataRowVersion.Original].ToString();
                        string curGroutingFlag = row["GroutingFlag", DataRowVersion.Current].ToString();
                        if (oldGroutingFlag != curGroutingFlag)
                        {
                            //注浆标记修改时更新数量
                            OracleParameter[] updLineDetailParam = new OracleParameter[] {
                                new OracleParameter(":GroutingLineDetailID", OracleDbType.Int32,row["GroutingLineDetailID"],ParameterDirection.Input),
                                new OracleParameter(":cGroutingFlag", OracleDbType.Char,curGroutingFlag,ParameterDirection.Input),
                                new OracleParameter(":UpdateUserID", OracleDbType.Int32,user.UserID,ParameterDirection.Input)
                            };

                            // Runs only on an actual flag change, so saving the same flag twice
                            // does not shift the mould count.
                            cmdResult = conn.ExecuteNonQuery(updLineDetailSql, updLineDetailParam);

                            if (cmdResult <= 0)
                            {
                                result.Status = ServiceResultStatus.DBDataException;
                                return result;
                            }
                        }
                        #endregion
                    }
                    #endregion
                }

                // Reached only when no check or write returned early; returns before this point
                // skip Commit.
                conn.Commit();

                return result;
            }
            catch (Exception e)
            {
                // Rollback is attempted only on an open connection, then the exception is passed
                // on to the caller.
                if (conn != null && conn.ConnState == ConnectionState.Open)
                {
                    conn.Rollback();
                }
                throw e;
            }
            finally
            {
                // Runs after early returns, the commit and exceptions alike, closing the
                // connection if it is still open.
                if (conn != null && conn.ConnState == ConnectionState.Open)
                {
                    conn.Disconnect();
                }
            }

        }
    }
}
