/*
 * Reads grouting and mould-passing data for two screens: the list screen's initial mould types,
 * two list searches, and the edit screen's initial data. The two searches share the base query
 * from GetFPM0101SSQL, which ends inside its WHERE clause, so each caller appends " AND ..."
 * filters and then an ORDER BY. The edit loader returns the reason dictionary and account date,
 * and for an existing ID also the header and detail rows plus an editable-date verdict. Each
 * public method opens its own connection, runs parameterized Oracle SQL, wraps the tables in a
 * ServiceResultEntity and closes the connection in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Oracle.DataAccess.Client;

using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CMNModuleService;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>定义生产管理模块的逻辑类</summary>
    public static partial class PMModuleLogic
    {
        #region 注浆过磨管理

        #region FPM0101 注浆过磨管理

        #region GetFPM0101IData 获取界面初始化信息

        /// <summary>
        /// 获取界面初始化信息
        /// </summary>
        /// <param name="user">当前用户</param>
        /// <returns>界面初始化信息</returns>
        public static ServiceResultEntity GetFPM0101IData(SUserInfo user)
        {
            // Declared outside the try so the finally block can reach it; it stays null if
            // connection creation throws, which the null check in finally allows for.
            IDBConnection rDBConnection = null;

            try
            {
                rDBConnection = ClsDbFactory.CreateDBConnection(DataManager.ConnectionString);
                // 磨具种类
                DataTable rDtGMouldType = CMNModuleLogic.GetTP_MST_GMouldType(
                    rDBConnection, user, ValueFlag.Valid);

                // Unlike the search methods, there is no empty-result check here, so an empty
                // mould type table is still returned as the only table in Data.
                ServiceResultEntity rEntity = new ServiceResultEntity();
                rEntity.Data = new DataSet();
                rEntity.Data.Tables.Add(rDtGMouldType);

                return rEntity;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // 关掉数据库连线
                if (rDBConnection != null && rDBConnection.ConnState == ConnectionState.Open)
                {
                    // The connection is closed only when it reports Open, so a connection that
                    // never opened is left alone.
                    rDBConnection.Close();
                }
            }
        }

        #endregion GetFPM0101IData 获取界面初始化信息

        #region GetFPM0101SData 取得FPM0101抽查查询的结果

        /// <summary>
        /// 取得FPM0101抽查查询
        /// </summary>
        /// <param name="user">当前用户</param>
        /// <param name="ids">注浆主表ID（逗号分隔）</param>
        /// <returns>查询结果</returns>
        public static ServiceResultEntity GetFPM0101SData(SUserInfo user, string ids)
        {
            IDBConnection rDBConnection = null;

            try
            {
                rDBConnection = ClsDbFactory.CreateDBConnection(DataManager.ConnectionString);

                // Parameters are added in the same order their placeholders appear in the final
                // SQL text, so binding lines up whether it is done by name or by position.
                List<OracleParameter> rParams = new List<OracleParameter>();

                // 设置初始条件
                StringBuilder rSQL = new StringBuilder(GetFPM0101SSQL());
                // These two values bind the :AccountID and :UPUserId placeholders in the base
                // query, which limit rows to the user's account and to lines the user has purview
                // for.
                rParams.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                rParams.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));

                // 附加条件
                ids = "," + ids + ",";
                // The ID list was wrapped in commas on both ends so INSTR matches whole IDs only.
                // For example, "12,7" becomes ",12,7,"; ID 7 searches for ",7," and is found,
                // while ID 1 searches for ",1," and is not, even though "12" contains 1. A null or
                // empty ids value becomes ",," and matches no row.
                rSQL.Append(" AND INSTR(:GroutingDailyIDs, ',' || GD.GroutingDailyID || ',') > 0");
                rParams.Add(new OracleParameter(":GroutingDailyIDs", OracleDbType.Varchar2, ids, ParameterDirection.Input));

                // 设置排序
                rSQL.Append(" ORDER BY GDD.GroutingLineCode, GDD.GroutingDate" +
                       ", GDD.GroutingDailyID, GDD.GroutingMouldCode");

                // Rows are ordered by line, then date, then daily ID and mould code, so moulds of
                // one daily record stay together.
                DataTable Dt = rDBConnection.GetSqlResultToDt(rSQL.ToString(), rParams.ToArray());
                ServiceResultEntity rEntity = new ServiceResultEntity();

                // Null or zero rows give Status NoData with Data left unset, so callers must check
                // Status before reading Data.
                if (Dt == null || Dt.Rows.Count == 0)
                {
                    rEntity.Status = ServiceResultStatus.NoData;
                    return rEntity;
                }

                // The result table goes in as the only table of a new DataSet.
                rEntity.Data = new DataSet();
                rEntity.Data.Tables.Add(Dt);

                return rEntity;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // 关掉数据库连线
                if (rDBConnection != null && rDBConnection.ConnState == ConnectionState.Open)
                {
                    rDBConnection.Close();
                }
            }
        }

        #endregion GetFPM0101SData 取得FPM0101抽查查询的结果

        #region GetFPM0101SData 取得FPM0101总查询的结果

        /// <summary>
        /// 取得FPM0101总查询
        /// </summary>
        /// <param name="user">当前用户</param>
        /// <param name="se">查询条件</param>
        /// <returns>查询结果</returns>
        public static ServiceResultEntity GetFPM0101SData(SUserInfo user, FPM0101_SE se)
        {
            IDBConnection rDBConnection = null;

            try
            {
                rDBConnection = ClsDbFactory.CreateDBConnection(DataManager.ConnectionString);

                List<OracleParameter> rParams = new List<OracleParameter>();

                // 设置初始条件
                StringBuilder rSQL = new StringBuilder(GetFPM0101SSQL());
                rParams.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                rParams.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));

                // 附加条件
                // 调查条件
                if (se != null)
                {
                    // Each filter is appended only when its condition field is filled; when se is
                    // null, only the account and line-purview restrictions of the base query
                    // apply. INSTR(column, value) > 0 is a substring test, so code "A1" also
                    // matches "LA12".
                    if (!string.IsNullOrEmpty(se.GroutingLineCode))
                    {
                        rSQL.Append(" AND INSTR(GD.GroutingLineCode, :GroutingLineCode) > 0");
                        rParams.Add(new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, se.GroutingLineCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingLineName))
                    {
                        rSQL.Append(" AND INSTR(GD.GroutingLineName, :GroutingLineName) > 0");
                        rParams.Add(new OracleParameter(":GroutingLineName", OracleDbType.NVarchar2, se.GroutingLineName, ParameterDirection.Input));
                    }

                    // Nullable numeric conditions use exact equality rather than the substring
                    // test used for text fields.
                    if (se.GMouldTypeID != null)
                    {
                        rSQL.Append(" AND GD.GMouldTypeID = :GMouldTypeID");
                        rParams.Add(new OracleParameter(":GMouldTypeID", OracleDbType.Int32, se.GMouldTypeID.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingDateBegin != null)
                    {
                        // Both grouting date bounds compare directly and are inclusive, with no
                        // day shift, unlike the delivery time end bound below.
                        rSQL.Append(" AND GD.GroutingDate >= :GroutingDateBegin");
                        rParams.Add(new OracleParameter(":GroutingDateBegin", OracleDbType.Date, se.GroutingDateBegin.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingDateEnd != null)
                    {
                        rSQL.Append(" AND GD.GroutingDate <= :GroutingDateEnd");
                        rParams.Add(new OracleParameter(":GroutingDateEnd", OracleDbType.Date, se.GroutingDateEnd.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingBatchNo != null)
                    {
                        rSQL.Append(" AND GD.GroutingBatchNo = :GroutingBatchNo");
                        rParams.Add(new OracleParameter(":GroutingBatchNo", OracleDbType.Int32, se.GroutingBatchNo.Value, ParameterDirection.Input));
                    }

                    // From here on, filters apply to detail columns (GDD); the ones above apply to
                    // the daily header (GD).
                    if (!string.IsNullOrEmpty(se.GroutingMouldCode))
                    {
                        rSQL.Append(" AND INSTR(GDD.GroutingMouldCode, :GroutingMouldCode) > 0");
                        rParams.Add(new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, se.GroutingMouldCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GoodsCode))
                    {
                        rSQL.Append(" AND INSTR(GDD.GoodsCode, :GoodsCode) > 0");
                        rParams.Add(new OracleParameter(":GoodsCode", OracleDbType.NVarchar2, se.GoodsCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GoodsName))
                    {
                        rSQL.Append(" AND INSTR(GDD.GoodsName, :GoodsName) > 0");
                        rParams.Add(new OracleParameter(":GoodsName", OracleDbType.NVarchar2, se.GoodsName, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.Remarks))
                    {
                        rSQL.Append(" AND INSTR(GDD.Remarks, :Remarks) > 0");
                        rParams.Add(new OracleParameter(":Remarks", OracleDbType.NVarchar2, se.Remarks, ParameterDirection.Input));
                    }

                    // Flag conditions are single-character exact matches, bound as Char.
                    if (!string.IsNullOrEmpty(se.GroutingFlag))
                    {
                        rSQL.Append(" AND GDD.GroutingFlag = :GroutingFlag");
                        rParams.Add(new OracleParameter(":GroutingFlag", OracleDbType.Char, se.GroutingFlag, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.ScrapFlag))
                    {
                        rSQL.Append(" AND GDD.ScrapFlag = :ScrapFlag");
                        rParams.Add(new OracleParameter(":ScrapFlag", OracleDbType.Char, se.ScrapFlag, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingUserCode))
                    {
                        rSQL.Append(" AND INSTR(GDD.UserCode, :GroutingUserCode) > 0");
                        rParams.Add(new OracleParameter(":GroutingUserCode", OracleDbType.NVarchar2, se.GroutingUserCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.BarCode))
                    {
                        rSQL.Append(" AND INSTR(GDD.BarCode, :BarCode) > 0");
                        rParams.Add(new OracleParameter(":BarCode", OracleDbType.NVarchar2, se.BarCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.BarCodeFlag))
                    {
                        // BarCodeFlag "1" keeps rows with a barcode; any other non-empty value
                        // keeps rows without one. In Oracle an empty string is stored as NULL and
                        // LENGTH(NULL) is NULL, so the IS NULL test is the part that actually
                        // matches blank barcodes.
                        if ("1" == se.BarCodeFlag)
                        {
                            rSQL.Append(" AND LENGTH(GDD.BarCode) > 0");
                        }
                        else
                        {
                            rSQL.Append(" AND (GDD.BarCode IS NULL" +
                                       " OR LENGTH(GDD.BarCode) = 0)");
                        }
                    }

                    // The delivery start bound is inclusive of the exact time passed in.
                    if (se.DeliverTimeBegin != null)
                    {
                        rSQL.Append(" AND GDD.DeliverTime >= :DeliverTimeBegin");
                        rParams.Add(new OracleParameter(":DeliverTimeBegin", OracleDbType.Date, se.DeliverTimeBegin.Value, ParameterDirection.Input));
                    }

                    if (se.DeliverTimeEnd != null)
                    {
                        rSQL.Append(" AND GDD.DeliverTime < :DeliverTimeEnd");
                        // The end date is moved forward one day and compared with <, so the whole
                        // end day is included. If the end is day D at midnight, the bound becomes
                        // D+1 at midnight, a delivery at 23:59 on D passes, and one at 00:00 on
                        // D+1 does not.
                        rParams.Add(new OracleParameter(":DeliverTimeEnd", OracleDbType.Date, se.DeliverTimeEnd.Value.AddDays(1), ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.DeliverFlag))
                    {
                        rSQL.Append(" AND GDD.DeliverFlag = :DeliverFlag");
                        rParams.Add(new OracleParameter(":DeliverFlag", OracleDbType.Char, se.DeliverFlag, ParameterDirection.Input));
                    }
                }

                // 设置排序
                rSQL.Append(" ORDER BY GDD.GroutingDate, GDD.GroutingLineCode" +
                       ", GDD.GroutingDailyID, GDD.GroutingMouldCode");

                // This ordering starts with the date, while the ID-list search starts with the
                // line code.
                DataTable Dt = rDBConnection.GetSqlResultToDt(rSQL.ToString(), rParams.ToArray());
                ServiceResultEntity rEntity = new ServiceResultEntity();

                // Same empty handling as the ID-list search: Status NoData and no Data.
                if (Dt == null || Dt.Rows.Count == 0)
                {
                    rEntity.Status = ServiceResultStatus.NoData;
                    return rEntity;
                }

                rEntity.Data = new DataSet();
                rEntity.Data.Tables.Add(Dt);

                return rEntity;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // 关掉数据库连线
                if (rDBConnection != null && rDBConnection.ConnState == ConnectionState.Open)
                {
                    rDBConnection.Close();
                }
            }
        }

        #endregion GetFPM0101SData 取得FPM0101总查询的结果

        #region GetFPM0101SSQL 取得注浆过磨明细信息的SQL

        /// <summary>
        /// 取得注浆过磨明细信息的SQL
        /// </summary>
        /// <returns>SQL文</returns>
        private static string GetFPM0101SSQL()
        {
            // INNER joins drop detail rows that have no matching mould type, mould status or
            // creating user, while LEFT joins keep rows with no reason or logo. The decode yields
            // NULL when there is no logo, otherwise "LogoName[LogoCode]". The valid flag and
            // purview type are inlined as literals from enum values, so they add no placeholders.
            // In the EXISTS test, a purview row with PurviewID -1 grants every line; otherwise the
            // row must name this line. The string stops just after that EXISTS with no ORDER BY,
            // so callers can append more conditions.
            string rSQL =
                   "SELECT GDD.GroutingDailyDetailID" +
                   "      , GDD.GroutingDailyID" +
                   "      , GDD.GroutingLineDetailID" +
                   "      , GDD.GroutingLineID" +
                   "      , GDD.GroutingLineCode" +
                   "      , GDD.GroutingLineName" +
                   "      , GDD.GroutingDate" +
                   "      , GDD.GroutingBatchNo" +
                   "      , GDD.UserCode" +
                   "      , GDD.GoodsCode" +
                   "      , GDD.GoodsName" +
                   "      , GDD.GroutingMouldCode" +
                   "      , GMS.GMouldStatusName" +
                   "      , GDD.GroutingFlag" +
                   "      , decode(ML.LogoID,null,null,to_char( ML.LogoName || '[' || ML.LogoCode || ']')) LogoNameCode" +
                   "      , DD.DictionaryValue AS NoGroutingRreason" +
                   "      , GDD.GroutingCount" +
                   "      , GDD.ScrapFlag" +
                   "      , GDD.Remarks" +
                   "      , GMT.GMouldTypeName" +
                   "      , GDD.BarCode" +
                   "      , GDD.DeliverTime" +
                   "      , GDD.DeliverFlag" +
                   "      , GDD.CreateTime" +
                   "      , U.UserName AS Createuser" +
                   "  FROM TP_PM_GroutingDaily GD" +
                   " INNER JOIN TP_PM_GroutingDailyDetail GDD" +
                   "    ON GD.GroutingDailyID = GDD.GroutingDailyID" +
                   " INNER JOIN TP_MST_GMouldType GMT" +
                   "    ON GD.GMouldTypeID = GMT.GMouldTypeID" +
                   " INNER JOIN TP_SYS_GMouldStatus GMS" +
                   "    ON GMS.GMouldStatusID = GDD.GMouldStatus" +
                   " INNER JOIN TP_MST_User U" +
                   "    ON U.UserID = GDD.CreateUserID" +
                   "  LEFT JOIN TP_MST_DataDictionary DD" +
                   "    ON DD.DictionaryID = GDD.NoGroutingRreason" +
                   "  LEFT JOIN TP_MST_Logo ML" +
                   "    ON ML.LogoID = GDD.LogoID" +
                   " WHERE GD.AccountID = :AccountID" +
                   "   AND GD.ValueFlag = '" + ((int)ValueFlag.Valid).ToString() + "'" +
                   "   AND EXISTS (SELECT UP.PurviewID" +
                   "          FROM TP_MST_UserPurview UP" +
                   "         WHERE UP.PurviewType = '" + ((int)UserPurviewType.产线权限) + "'" +
                   "           AND (UP.PurviewID = -1 OR UP.PurviewID = GD.GroutingLineID)" +
                   "           AND UP.UserId = :UPUserId)";

            return rSQL;
        }

        #endregion GetFPM0101SSQL 取得注浆过磨明细信息的SQL

        #endregion FPM0101 注浆过磨管理

        #region FPM0102 注浆过磨数据编辑

        #region GetFPM0102IData 取得注浆过磨编辑初始化信息

        /// <summary>
        /// 获取过磨编辑初始化信息
        /// </summary>
        /// <param name="user">当前用户</param>
        /// <param name="groutingDailyID">注浆主表Id（新规：-1）</param>
        /// <returns>过磨编辑初始化信息</returns>
        public static ServiceResultEntity GetFPM0102IData(SUserInfo user, int groutingDailyID)
        {
            IDBConnection rDBConnection = null;

            try
            {
                rDBConnection = ClsDbFactory.CreateDBConnection(DataManager.ConnectionString);

                // A single result entity collects the dictionary, account date, header and detail
                // tables step by step, so early returns still carry whatever was already added.
                ServiceResultEntity rEntity = new ServiceResultEntity();

                // 数据字典
                DataTable rDtDictionary = CMNModuleLogic.GetTP_MST_DataDictionary(
                    rDBConnection, user, DictionaryType.未注浆原因, ValueFlag.Valid);
                // 系统账套日期
                object rObjAccountDate = CMNModuleLogic.GetAccountDate(
                    rDBConnection, user);

                // Without an account date the method stops with FailedCauseInOutAccount, before
                // any table is added to Data, even though the dictionary has already been read.
                if (rObjAccountDate == null || rObjAccountDate == DBNull.Value)
                {
                    rEntity.Status = ServiceResultStatus.FailedCauseInOutAccount;
                    return rEntity;
                }

                rEntity.Data = new DataSet();
                // The dictionary table is named after the enum member so the client can find it by
                // name instead of by position.
                rDtDictionary.TableName = DictionaryType.未注浆原因.ToString();
                rEntity.Data.Tables.Add(rDtDictionary);
                // Result holds the account date only on the new-record path (ID 0 or less, for
                // example -1). For an existing record, Result is later overwritten with 1 or 0,
                // and the account date is no longer returned.
                rEntity.Result = rObjAccountDate;

                // Only a positive ID loads existing data; any other value returns just the
                // dictionary and account date.
                if (groutingDailyID > 0)
                {
                    StringBuilder rSQL = new StringBuilder();
                    List<OracleParameter> rParams = new List<OracleParameter>();

                    // 注浆主表数据
                    rSQL.Append("SELECT GD.GroutingDailyID" +
                           "      , GD.GroutingLineID" +
                           "      , GD.GroutingLineCode" +
                           "      , GD.GroutingLineName" +
                           "      , GD.MouldQuantity" +
                           "      , GD.GroutingDate" +
                           "      , GD.OPTimeStamp" +
                           "  FROM TP_PM_GroutingDaily GD" +
                           " WHERE GD.AccountID = :AccountID" +
                           "   AND GD.ValueFlag = '" + ((int)ValueFlag.Valid).ToString() + "'" +
                           "   AND EXISTS (SELECT UP.PurviewID" +
                           "                 FROM TP_MST_UserPurview UP" +
                           "                WHERE UP.PurviewType = '" + ((int)UserPurviewType.产线权限) + "'" +
                           "                  AND (UP.PurviewID = -1 OR UP.PurviewID = GD.GroutingLineID)" +
                           "                  AND UP.UserId = :UPUserId)" +
                           "   AND GD.GroutingDailyID = :GroutingDailyID");
                    // Added in placeholder order: account, user for the purview check, then the
                    // daily ID.
                    rParams.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                    rParams.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, user.UserID, ParameterDirection.Input));
                    rParams.Add(new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingDailyID, ParameterDirection.Input));

                    DataTable rDtGrouting = rDBConnection.GetSqlResultToDt(
                        rSQL.ToString(), rParams.ToArray());

                    // OtherStatus 1 marks a missing or inaccessible header, as distinct from 2 for
                    // missing details. Data already contains the dictionary table at this point.
                    if (rDtGrouting == null || rDtGrouting.Rows.Count == 0)
                    {
                        rEntity.Status = ServiceResultStatus.NoData;
                        rEntity.OtherStatus = 1;
                        rEntity.Message = "没有可编辑的注浆信息";
                        return rEntity;
                    }

                    // Named table so the client can pick header and detail tables by name.
                    rDtGrouting.TableName = "TP_PM_GroutingDaily";

                    rEntity.Data.Tables.Add(rDtGrouting);

                    // 注浆过磨明细数据
                    rSQL.Clear();
                    // The detail query has no purview check because access was already proven by
                    // the header query; rows are ordered by mould code.
                    rSQL.Append("SELECT GDD.GroutingDailyID" +
                           "      , GDD.GroutingDailyDetailID" +
                           "      , GDD.GroutingLineID" +
                           "      , GDD.GroutingLineDetailID" +
                           "      , GDD.GroutingLineCode" +
                           "      , GDD.GroutingLineName" +
                           "      , GDD.GroutingDate" +
                           "      , GDD.GroutingBatchNo" +
                           "      , GDD.GroutingMouldCode" +
                           "      , GDD.UserCode as GroutingUserCode" +
                           "      , GDD.GoodsCode" +
                           "      , GDD.GoodsName" +
                           "      , GMS.GMouldStatusName" +
                           "      , GDD.GroutingFlag" +
                           "      , GDD.NoGroutingRreason" +
                           "      , GDD.Remarks" +
                           "      , GDD.ScrapFlag" +
                           "      , GDD.LogoID" +
                           "      , GDD.DeliverFlag" +
                           "      , GDD.BarCode" +
                           "  FROM TP_PM_GroutingDailyDetail GDD" +
                           " INNER JOIN TP_SYS_GMouldStatus GMS" +
                           "    ON GMS.GMouldStatusID = GDD.GMouldStatus" +
                           " WHERE GDD.AccountID = :AccountID" +
                           "   AND GDD.ValueFlag = '" + ((int)ValueFlag.Valid).ToString() + "'" +
                           "   AND GDD.GroutingDailyID = :GroutingDailyID" +
                           " ORDER BY GDD.GroutingMouldCode");
                    // The list must be cleared because the detail SQL has no :UPUserId; a leftover
                    // parameter would no longer line up with the placeholders.
                    rParams.Clear();
                    rParams.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));
                    rParams.Add(new OracleParameter(":GroutingDailyID", OracleDbType.Int32, groutingDailyID, ParameterDirection.Input));

                    DataTable rDtGroutingDetail = rDBConnection.GetSqlResultToDt(
                        rSQL.ToString(), rParams.ToArray());

                    if (rDtGroutingDetail == null || rDtGroutingDetail.Rows.Count == 0)
                    {
                        rEntity.Status = ServiceResultStatus.NoData;
                        // OtherStatus 2 means the header exists but has no valid detail rows.
                        rEntity.OtherStatus = 2;
                        rEntity.Message = "没有可编辑的注浆明细信息";
                        return rEntity;
                    }

                    rDtGroutingDetail.TableName = "TP_PM_GroutingDailyDetail";

                    rEntity.Data.Tables.Add(rDtGroutingDetail);
                    // 1 marks the record as editable unless the date window check below rejects
                    // it.
                    rEntity.Result = 1;

                    // 允许注浆编辑的天数取得
                    string s_PM_022 = rDBConnection.GetSqlResultToStr(
                        "select ss.SETTINGVALUE" +
                       " from tp_mst_systemsetting ss" +
                       " where ss.SETTINGCODE = 'S_PM_022'" +
                       " and ss.AccountID = :AccountID",
                       new OracleParameter[] { new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input) });
                    // When the setting is missing, blank, not an integer, or zero or less, no
                    // window applies and Result stays 1.
                    int s_Pm_default_day = 0;
                    if (!string.IsNullOrWhiteSpace(s_PM_022) && int.TryParse(s_PM_022, out s_Pm_default_day) && s_Pm_default_day > 0)
                    {
                        DateTime today = DateTime.Now.Date;
                        // The window covers the setting's number of days up to and including
                        // today. With a setting of 3 and today T, leftDay is T-2, so T-2, T-1 and
                        // T are allowed.
                        DateTime leftDay = today.AddDays(1 - s_Pm_default_day);
                        // The first header row is used because the query filters on a single daily
                        // ID, and the cast expects GroutingDate to be a non-null date.
                        DateTime groutingDate = (DateTime)rDtGrouting.Rows[0]["GroutingDate"];
                        // Dates before the window and dates after today are both rejected.
                        if (groutingDate < leftDay || groutingDate > today)
                        {
                            // Rejection only sets Result to 0 and a message showing the allowed
                            // range; Status and the loaded tables are left as they are, so the
                            // data is still returned.
                            rEntity.Result = 0;
                            rEntity.Message = string.Format("允许注浆编辑的日期范围【{0:yyyy-MM-dd}】-【{1:yyyy-MM-dd}】", leftDay, today);
                        }
                    }
                }

                // The new-record path and the existing-record path both end here with the entity
                // built above.
                return rEntity;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // 关掉数据库连线
                if (rDBConnection != null && rDBConnection.ConnState == ConnectionState.Open)
                {
                    rDBConnection.Close();
                }
            }
        }

        #endregion GetFPM0102IData 取得注浆过磨编辑初始化信息
        #endregion FPM0102 注浆过磨数据编辑

        #endregion 注浆过磨管理
    }
}
