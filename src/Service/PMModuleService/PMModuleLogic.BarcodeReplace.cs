/*
 * Backs three screens of a production service: a grouting barcode detail search, a barcode
 * replacement action, and a search over barcode replacement records. Each search builds its SQL in
 * two parts: a private method returns a base query that ends inside an open WHERE clause, and the
 * public method appends "AND" filters and ordering. It then fills matching OracleParameters into a
 * list, runs the query, and wraps the resulting DataTable in a ServiceResultEntity. The
 * replacement action passes its inputs to the stored procedure PRO_PM_ReplacedBarCode inside a
 * transaction. It turns the procedure's result code into a status, a numeric sub-status and a
 * message.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.CommonModuleLogic;
using Brisalin.LANLEVO.PRD.WCF.DataModels;

using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    /// <summary>
    /// PM模块的公共逻辑处理接口实现类
    /// </summary>
    public static partial class PMModuleLogic
    {
        #region FPM0202 条码明细数据的逻辑处理

        /// <summary>
        /// 获取注浆条码明细查询的数据
        /// </summary>
        /// <param name="user">服务端内部用用户信息类</param>
        /// <param name="se">注浆条码明细查询界面的搜索条件</param>
        /// <returns>查询结果的ServiceResultEntity</returns>
        public static ServiceResultEntity GetFPM0202SData(SUserInfo user, FPM0202_SE se)
        {
            // Declared outside the try so the finally block can see it and close it after either a
            // normal return or a thrown exception.
            IDBConnection serDB = null;

            try
            {
                // Each call opens its own connection, which the finally block closes; nothing is
                // shared between calls.
                serDB = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

                //读取系统设置中，是否只显示有交坯信息的产品
                string deliverFlag = serDB.GetSqlResultToStr("select ss.SETTINGVALUE from tp_mst_systemsetting ss where ss.SETTINGCODE = 'S_PM_024' and ss.AccountID = :AccountID",
                    new OracleParameter[] { new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input) });
                // Any setting value other than "1" becomes "0", including a missing row or an
                // empty result, so the check further down only ever sees these two values.
                if (deliverFlag != "1")
                {
                    deliverFlag = "0";
                }

                List<OracleParameter> paraList = new List<OracleParameter>();
                // The base SQL ends inside the inner subquery right after its WHERE conditions, so
                // every "AND" appended here filters the inner rows before they are grouped.
                StringBuilder sqlSB = new StringBuilder(GetFPM0202SSQL());

                ///添加基本条件
                paraList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));

                ///添加搜索条件
                if (se != null)
                {
                    //交坯信息
                    if (deliverFlag == "0")
                    {
                        // This filter is added only when the setting is not "1" and a search
                        // object was passed. With a null search object, rows are not restricted by
                        // this flag.
                        sqlSB.Append(" AND GDD.deliverflag = '1'");
                    }

                    // Text fields use INSTR(...) > 0, which is a substring match: a search of "L1"
                    // also matches a line code such as "AL10". Empty or null inputs add no
                    // condition.
                    if (!string.IsNullOrEmpty(se.GroutingLineCode))
                    {
                        sqlSB.Append(" AND INSTR(GD.GroutingLineCode, :GroutingLineCode) > 0");
                        paraList.Add(new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, se.GroutingLineCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingLineName))
                    {
                        sqlSB.Append(" AND INSTR(GD.GroutingLineName, :GroutingLineName) > 0");
                        paraList.Add(new OracleParameter(":GroutingLineName", OracleDbType.NVarchar2, se.GroutingLineName, ParameterDirection.Input));
                    }

                    // Nullable numeric and date fields add a condition only when they have a
                    // value. Each one appends exactly one SQL fragment and one parameter of the
                    // same name.
                    if (se.GMouldTypeID.HasValue)
                    {
                        sqlSB.Append(" AND GD.GMouldTypeID = :GMouldTypeID");
                        paraList.Add(new OracleParameter(":GMouldTypeID", OracleDbType.Int32, se.GMouldTypeID.Value, ParameterDirection.Input));
                    }

                    // The grouting date bounds are inclusive on both ends and compare against the
                    // DateTime exactly as passed, with no day is added to the end value.
                    if (se.GroutingDateBegin.HasValue)
                    {
                        sqlSB.Append(" AND GD.GroutingDate >= :GroutingDateBegin");
                        paraList.Add(new OracleParameter(":GroutingDateBegin", OracleDbType.Date, se.GroutingDateBegin.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingDateEnd.HasValue)
                    {
                        sqlSB.Append(" AND GD.GroutingDate <= :GroutingDateEnd");
                        paraList.Add(new OracleParameter(":GroutingDateEnd", OracleDbType.Date, se.GroutingDateEnd.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingBatchNo.HasValue)
                    {
                        sqlSB.Append(" AND GD.GroutingBatchNo = :GroutingBatchNo");
                        paraList.Add(new OracleParameter(":GroutingBatchNo", OracleDbType.Int32, se.GroutingBatchNo, ParameterDirection.Input));
                    }

                    // The PDA variants carry dates as text, and Oracle parses them with TO_DATE. A
                    // string that does not match the 'yyyy-mm-dd hh24:mi:ss' format makes the
                    // query raise an error rather than being ignored.
                    if (!string.IsNullOrEmpty(se.GroutingDateBeginPDA))
                    {
                        sqlSB.Append(" AND GD.GroutingDate >= TO_DATE(:GroutingDateBeginPDA, 'yyyy-mm-dd hh24:mi:ss')");
                        paraList.Add(new OracleParameter(":GroutingDateBeginPDA", OracleDbType.Varchar2, se.GroutingDateBeginPDA, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingDateEndPDA))
                    {
                        sqlSB.Append(" AND GD.GroutingDate <= TO_DATE(:GroutingDateEndPDA, 'yyyy-mm-dd hh24:mi:ss')");
                        paraList.Add(new OracleParameter(":GroutingDateEndPDA", OracleDbType.Varchar2, se.GroutingDateEndPDA, ParameterDirection.Input));
                    }

                    // Mould code, goods code, goods name and remarks are matched against the
                    // detail row (GDD), not the daily header (GD).
                    if (!string.IsNullOrEmpty(se.GroutingMouldCode))
                    {
                        sqlSB.Append(" AND INSTR(GDD.GroutingMouldCode, :GroutingMouldCode) > 0");
                        paraList.Add(new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, se.GroutingMouldCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GoodsCode))
                    {
                        sqlSB.Append(" AND INSTR(GDD.GoodsCode, :GoodsCode) > 0");
                        paraList.Add(new OracleParameter(":GoodsCode", OracleDbType.NVarchar2, se.GoodsCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GoodsName))
                    {
                        sqlSB.Append(" AND INSTR(GDD.GoodsName, :GoodsName) > 0");
                        paraList.Add(new OracleParameter(":GoodsName", OracleDbType.NVarchar2, se.GoodsName, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.Remarks))
                    {
                        sqlSB.Append(" AND INSTR(GDD.Remarks, :Remarks) > 0");
                        paraList.Add(new OracleParameter(":Remarks", OracleDbType.NVarchar2, se.Remarks, ParameterDirection.Input));
                    }

                    // Unlike the other text filters, the grouting user code must match exactly,
                    // not as a substring.
                    if (!string.IsNullOrEmpty(se.GroutingUserCode))
                    {
                        sqlSB.Append(" AND GDD.UserCode = :GroutingUserCode");
                        paraList.Add(new OracleParameter(":GroutingUserCode", OracleDbType.NVarchar2, se.GroutingUserCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.BarCode))
                    {
                        sqlSB.Append(" AND INSTR(GDD.BarCode, :BarCode) > 0");
                        paraList.Add(new OracleParameter(":BarCode", OracleDbType.NVarchar2, se.BarCode, ParameterDirection.Input));
                    }

                    // The start of the delivery time range is inclusive and uses the DateTime
                    // value as passed.
                    if (se.DeliverMudDateBegin.HasValue)
                    {
                        sqlSB.Append(" AND GDD.DeliverTime >= :DMCreateTimeBegin");
                        paraList.Add(new OracleParameter(":DMCreateTimeBegin", OracleDbType.Date, se.DeliverMudDateBegin.Value, ParameterDirection.Input));
                    }

                    // The end date is pushed forward one day and compared with "<". An end day D
                    // therefore keeps every delivery up to the last moment of D and drops midnight
                    // of D+1. This works whatever time of day the end value holds.
                    if (se.DeliverMudDateEnd.HasValue)
                    {
                        sqlSB.Append(" AND GDD.DeliverTime < :DMCreateTimeEnd");
                        paraList.Add(new OracleParameter(":DMCreateTimeEnd", OracleDbType.Date, se.DeliverMudDateEnd.Value.AddDays(1), ParameterDirection.Input));
                    }

                    // The PDA bounds are text and are taken as given: the start is inclusive at
                    // the exact parsed time.
                    if (!string.IsNullOrEmpty(se.DeliverMudDateBeginPDA))
                    {
                        sqlSB.Append(" AND GDD.DeliverTime >= TO_DATE(:DeliverMudDateBeginPDA, 'yyyy-mm-dd hh24:mi:ss')");
                        paraList.Add(new OracleParameter(":DeliverMudDateBeginPDA", OracleDbType.Varchar2, se.DeliverMudDateBeginPDA, ParameterDirection.Input));
                    }

                    // This end bound is exclusive at the exact parsed time, and no day is added. A
                    // caller that wants the whole last day must pass the next day's midnight.
                    if (!string.IsNullOrEmpty(se.DeliverMudDateEndPDA))
                    {
                        sqlSB.Append(" AND GDD.DeliverTime < TO_DATE(:DeliverMudDateEndPDA, 'yyyy-mm-dd hh24:mi:ss')");
                        paraList.Add(new OracleParameter(":DeliverMudDateEndPDA", OracleDbType.Varchar2, se.DeliverMudDateEndPDA, ParameterDirection.Input));
                    }
                }

                // The GROUP BY must follow every inner filter and list each non-aggregated inner
                // column. The WorkUserCodes and BarCodeRecord subqueries are correlated on
                // GDD.BarCode, which is part of this list.
                sqlSB.Append(" GROUP BY GDD.GroutingLineCode, GDD.GroutingLineName, GDD.GroutingDate, GDD.GroutingBatchNo,");
                sqlSB.Append("GDD.DeliverTime, GDD.UserCode,");
                sqlSB.Append("        GDD.GoodsCode, GDD.GoodsName, GDD.GroutingMouldCode, GMS.GMouldStatusName,");
                sqlSB.Append(" GDD.GroutingCount,");
                sqlSB.Append("        GDD.Remarks, GMT.GMouldTypeName, GDD.BarCode, P.ProcedureName, IP.ProcedureTime, GDD.IsPublicBody");
                // This parenthesis closes the inner subquery opened in the base SQL. Anything
                // appended after it applies to the outer SELECT, which is the only place where the
                // WorkUserCodes alias exists.
                sqlSB.Append(" ) ");

                // The work user filter can only be an outer WHERE because WorkUserCodes is
                // computed inside the subquery. INSTR runs on the comma-joined list, so any user
                // code that appears as a substring of the list matches.
                if (se != null && !string.IsNullOrEmpty(se.WorkUserCode))
                {
                    sqlSB.Append(" WHERE INSTR(WorkUserCodes, :WorkUserCode) > 0");
                    paraList.Add(new OracleParameter(":WorkUserCode", OracleDbType.NVarchar2, se.WorkUserCode, ParameterDirection.Input));
                }

                // The sort uses the outer column names, without table aliases, because it runs on
                // the subquery's result set.
                sqlSB.Append(" ORDER BY GroutingDate, GroutingLineCode, GroutingBatchNo, GroutingMouldCode");

                // The parameter list has to hold exactly the placeholders that were appended. Each
                // "if" above adds both or neither, and :AccountID is always added for the base
                // WHERE.
                DataTable dt = serDB.GetSqlResultToDt(sqlSB.ToString(), paraList.ToArray());

                ServiceResultEntity validResult = new ServiceResultEntity();
                // An empty result is reported as DBDataException and leaves Data unset, so callers
                // must check Status before reading Data.
                if (dt == null || dt.Rows.Count == 0)
                {
                    validResult.Status = ServiceResultStatus.DBDataException;
                    return validResult;
                }

                // The single result table is wrapped in a new DataSet as its only table.
                validResult.Data = new DataSet();
                validResult.Data.Tables.Add(dt);
                return validResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed only when it is still open. This covers an exception
                // thrown before the connection was created, while serDB is still null.
                if (serDB != null && serDB.ConnState == ConnectionState.Open)
                {
                    serDB.Close();
                }
            }
        }

        /// <summary>
        /// 获取注浆条码明细查询SQL
        /// </summary>
        /// <returns>注浆条码明细查询SQL</returns>
        private static string GetFPM0202SSQL()
        {
            // The outer query selects from a grouped subquery over grouting daily headers and
            // details, joined to mould type and mould status. The LEFT JOINs to in-production data
            // and procedure keep barcodes with no current procedure, leaving those columns null.
            // It filters on the account and valid rows, and LENGTH(GDD.BarCode) > 0 drops details
            // whose barcode is null or empty. The string ends right after the last inner WHERE
            // condition so the caller can append "AND" filters. WorkUserCodes joins the user codes
            // of valid production data for the barcode in ProductionDataID order. BarCodeRecord
            // joins, in creation order, the barcodes recorded as replaced into this final barcode.
            string strSQL = "SELECT GroutingLineCode, GroutingLineName, GroutingDate,"
                          + "GroutingBatchNo, UserCode,"
                          + "        GoodsCode, GoodsName, GroutingMouldCode, GMouldStatusName,"
                          + "       GroutingCount, Remarks, GMouldTypeName, BarCode, ProcedureName, ProcedureTime,"
                          + "       IsPublicBody,"
                          + "       DMCreateTime,"
                          + "       WorkUserCodes,BarCodeRecord "
                          + " FROM (SELECT "
                          + "       GDD.GroutingLineCode,"
                          + "       GDD.GroutingLineName,"
                          + "       GDD.GroutingDate,"
                          + "       GDD.GroutingBatchNo,"
                          + "       GDD.UserCode,"

                          + "       GDD.GoodsCode,"
                          + "       GDD.GoodsName,"
                          + "       GDD.GroutingMouldCode,"
                          + "       GMS.GMouldStatusName,"
                          + "       GDD.GroutingCount,"

                          + "       GDD.Remarks,"
                          + "       GMT.GMouldTypeName,"
                          + "       GDD.BarCode,"
                          + "       P.ProcedureName,"
                          + "       IP.ProcedureTime,"
                          + "       GDD.IsPublicBody,"
                          + "       GDD.DeliverTime AS DMCreateTime,"
                          + "       (SELECT listagg(to_char(PDW.UserCode), ',')  within GROUP(ORDER BY PDW.ProductionDataID) FROM TP_PM_ProductionData PDW WHERE PDW.BarCode = GDD.BarCode AND PDW.ValueFlag = '" + (int)ValueFlag.Valid + "')  AS WorkUserCodes,"
                          + "       (SELECT listagg(to_char(BCR.BarCode), ',')  within GROUP(ORDER BY BCR.CREATETIME) FROM TP_PM_BarCodeRecord BCR WHERE BCR.FinalBarCode = GDD.BarCode)  AS BarCodeRecord "
                          + " FROM TP_PM_GroutingDaily GD INNER JOIN TP_PM_GroutingDailyDetail GDD"
                          + "    ON GD.GroutingDailyID = GDD.GroutingDailyID INNER JOIN TP_MST_GMouldType GMT"
                          + "    ON GD.GMouldTypeID = GMT.GMouldTypeID INNER JOIN TP_SYS_GMouldStatus GMS"
                          + "    ON GMS.GMouldStatusID = GDD.GMouldStatus"
                          + "  LEFT JOIN TP_PM_InProduction IP"
                          + "    ON IP.BarCode = GDD.BarCode"
                          + "  LEFT JOIN TP_PC_Procedure P"
                          + "    ON P.ProcedureID = IP.ProcedureID"
                          + "  WHERE GD.AccountID = :AccountID"
                          + "   AND GD.ValueFlag = '" + (int)ValueFlag.Valid + "'"
                          + "   AND LENGTH(GDD.BarCode) > 0";

            return strSQL;
        }

        #endregion

        #region FPM0201 条码替换的处理逻辑

        /// <summary>
        /// 条码替换
        /// </summary>
        /// <param name="user">服务端内部用用户信息类</param>
        /// <param name="barcode">原条码</param>
        /// <param name="newBarcode">新条码</param>
        /// <param name="remarks">备注</param>
        /// <param name="groutingUserCode">成型工号</param>
        /// <param name="goodsCode">产品编码</param>
        /// <returns>处理结果</returns>
        public static ServiceResultEntity SetFPM0201Data(SUserInfo user, string barcode, string newBarcode, string remarks, string groutingUserCode, string goodsCode)
        {
            // Declared before the try so the catch can roll back and the finally can disconnect
            // the same transaction.
            IDBTransaction serDB = null;
            try
            {
                ServiceResultEntity result = new ServiceResultEntity();

                // Blank barcodes or identical old and new barcodes are rejected with InvalidParam
                // before any connection is opened, so nothing needs rolling back here.
                if (string.IsNullOrWhiteSpace(barcode) || string.IsNullOrWhiteSpace(newBarcode) || barcode == newBarcode)
                {
                    result.Status = ServiceResultStatus.InvalidParam;
                    return result;
                }

                // The stored procedure's changes become permanent only through the Commit below,
                // or are undone by Rollback in the catch.
                serDB = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);

                // The code reads paras[5] (out_Result) and paras[6] (out_Barcode) by index after
                // the call. Inserting or reordering entries in front of them would make it read
                // the wrong parameters. The output sizes are 10 characters for the result code and
                // 50 for the returned barcode.
                OracleParameter[] paras = new OracleParameter[]
                {
                    new OracleParameter("in_BarCode", OracleDbType.NVarchar2, barcode, ParameterDirection.Input),
                    new OracleParameter("in_NewBarCode", OracleDbType.NVarchar2, newBarcode, ParameterDirection.Input),
                    new OracleParameter("in_Remarks", OracleDbType.NVarchar2, remarks, ParameterDirection.Input),
                    new OracleParameter("in_AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input),
                    new OracleParameter("in_CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input),
                    new OracleParameter("out_Result", OracleDbType.Varchar2, 10, null, ParameterDirection.Output),
                    new OracleParameter("out_Barcode", OracleDbType.NVarchar2, 50, null, ParameterDirection.Output),
                    new OracleParameter("in_GroutingUserCode", OracleDbType.Varchar2, groutingUserCode, ParameterDirection.Input),
					new OracleParameter("in_GoodsCode", OracleDbType.Varchar2, goodsCode, ParameterDirection.Input),
                };

                // The procedure does all checks and updates itself and reports the outcome only
                // through the two output parameters, not through an exception.
                serDB.ExecStoredProcedure("PRO_PM_ReplacedBarCode", paras);
                // The result code is a string such as "0" or "1.3" and is compared as text, not as
                // a number.
                string outResult = paras[5].Value.ToString();

                // "0" leaves the result as constructed. Any other code sets Status to Invalid. A
                // code not listed in the switch keeps Invalid but leaves OtherStatus and Message
                // unset.
                if (outResult != "0")
                {
                    result.Status = ServiceResultStatus.Invalid;

                    // Codes starting with 1 concern the original barcode, codes starting with 2
                    // the new barcode, and codes starting with 3 the operator and product checks.
                    // OtherStatus numbers do not follow the code order: "1.4" maps to 7 and "1.5"
                    // to 13, so callers must use the mapping as written here.
                    switch (outResult)
                    {
                        // Each case sets a numeric sub-status for the caller and a user-facing
                        // message, then breaks.
                        case "1.1":
                            result.OtherStatus = 1;
                            result.Message = "原产品条码不存在";
                            break;
                        case "1.2":
                            result.OtherStatus = 2;
                            result.Message = "原产品条码属于其他账套";
                            break;
                        case "1.3":
                            result.OtherStatus = 3;
                            // For this code the procedure returns, in out_Barcode, the barcode the
                            // original was already replaced with, and it is shown in the message.
                            result.Message = "原产品条码已被替换为（" + paras[6].Value.ToString() + ")";
                            break;
                        // For this code, out_Barcode is used to show the procedure the product has
                        // already passed through.
                        case "1.4":
                            result.OtherStatus = 7;
                            result.Message = "产品已经过工序（" + paras[6].Value.ToString() + ")";
                            break;
                        // Codes "1.5" to "1.7" map to 13 to 15, and these messages contain no
                        // value taken from out_Barcode.
                        case "1.5":
                            result.OtherStatus = 13;
                            result.Message = "产品已完成生产流程，不能替换";
                            break;
                        case "1.6":
                            result.OtherStatus = 14;
                            result.Message = "产品已成型报损，不能替换";
                            break;
                        case "1.7":
                            result.OtherStatus = 15;
                            result.Message = "产品未交坯，不能替换";
                            break;
                        // New barcode codes "2.1" to "2.3" map to sub-statuses 4 to 6. Code "2.3"
                        // again shows out_Barcode.
                        case "2.1":
                            result.OtherStatus = 4;
                            result.Message = "新产品条码属于其他账套";
                            break;
                        case "2.2":
                            result.OtherStatus = 5;
                            result.Message = "新产品条码已被使用";
                            break;
                        case "2.3":
                            result.OtherStatus = 6;
                            result.Message = "新产品条码已被替换为（" + paras[6].Value.ToString() + ")";
                            break;
                        // Codes "3.1" to "3.5" map to sub-statuses 8 to 12 and cover the operator
                        // code, line permission, grouting data, product code and in-production
                        // checks.
                        case "3.1":
                            result.OtherStatus = 8;
                            result.Message = "条码对应成型工号不正确";
                            break;
                        case "3.2":
                            result.OtherStatus = 9;
                            result.Message = "替换工号没有操作成型线权限";
                            break;
                        case "3.3":
                            result.OtherStatus = 10;
                            result.Message = "无注浆信息";
                            break;
                        case "3.4":
                            result.OtherStatus = 11;
                            result.Message = "产品编码与条码不一致";
                            break;
                        case "3.5":
                            result.OtherStatus = 12;
                            result.Message = "产品不是在产产品";
                            break;
                    }
                }

                // Commit runs for every result code, including the rejected ones, so whatever the
                // procedure wrote is kept in either case.
                serDB.Commit();

                return result;
            }
            catch (Exception ex)
            {
                // A rollback is attempted only while the connection is still open. An exception
                // before the transaction was created leaves serDB null and skips it.
                if (serDB != null && serDB.ConnState == ConnectionState.Open)
                {
                    serDB.Rollback();
                }

                throw ex;
            }
            finally
            {
                // Disconnects after commit, after rollback, or after an early exit, but only if
                // the connection is still open.
                if (serDB != null && serDB.ConnState == ConnectionState.Open)
                {
                    serDB.Disconnect();
                }
            }
        }

        #endregion

        #region FPM0203 注浆条码替换记录查询处理逻辑

        /// <summary>
        /// 获取注浆条码替换记录查询数据
        /// </summary>
        /// <param name="user">服务端内部用用户信息类</param>
        /// <param name="se">查询条件</param>
        /// <returns>查询结果</returns>
        public static ServiceResultEntity GetFPM0203SData(SUserInfo user, FPM0203_SE se)
        {
            // Declared outside the try so the finally block can close the connection however the
            // method exits.
            IDBConnection serDB = null;

            try
            {
                // Opens a plain connection because this search only reads.
                serDB = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

                // The base SQL already references :AccountID and uses :CreateUserID twice. Both
                // are added once, unconditionally, before any optional filter.
                List<OracleParameter> paraList = new List<OracleParameter>();
                StringBuilder sqlSB = new StringBuilder(GetFPM0203SSQL());

                ///添加基本条件
                paraList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));

                //成型工号归属权限判断
                paraList.Add(new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input));

                ///添加搜索条件
                if (se != null)
                {
                    // The record creation date range is inclusive at the start and compares
                    // against the DateTime as passed.
                    if (se.DateBegin.HasValue)
                    {
                        sqlSB.Append(" AND BCR.CreateTime >= :DateBegin");
                        paraList.Add(new OracleParameter(":DateBegin", OracleDbType.Date, se.DateBegin.Value, ParameterDirection.Input));
                    }
                    // As in the grouting search, one day is added to the end date and compared
                    // with "<", so the whole end day is included whatever its time part.
                    if (se.DateEnd.HasValue)
                    {
                        sqlSB.Append(" AND BCR.CreateTime < :DateEnd");
                        paraList.Add(new OracleParameter(":DateEnd", OracleDbType.Date, se.DateEnd.Value.AddDays(1), ParameterDirection.Input));
                    }
                    // These filters apply to the grouting data of the final barcode that the
                    // replacement record points to, through the join in the base SQL.
                    if (!string.IsNullOrEmpty(se.GroutingLineCode))
                    {
                        sqlSB.Append(" AND INSTR(GD.GroutingLineCode, :GroutingLineCode) > 0");
                        paraList.Add(new OracleParameter(":GroutingLineCode", OracleDbType.NVarchar2, se.GroutingLineCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingLineName))
                    {
                        sqlSB.Append(" AND INSTR(GD.GroutingLineName, :GroutingLineName) > 0");
                        paraList.Add(new OracleParameter(":GroutingLineName", OracleDbType.NVarchar2, se.GroutingLineName, ParameterDirection.Input));
                    }

                    if (se.GMouldTypeID.HasValue)
                    {
                        sqlSB.Append(" AND GD.GMouldTypeID = :GMouldTypeID");
                        paraList.Add(new OracleParameter(":GMouldTypeID", OracleDbType.Int32, se.GMouldTypeID.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingDateBegin.HasValue)
                    {
                        sqlSB.Append(" AND GD.GroutingDate >= :GroutingDateBegin");
                        paraList.Add(new OracleParameter(":GroutingDateBegin", OracleDbType.Date, se.GroutingDateBegin.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingDateEnd.HasValue)
                    {
                        sqlSB.Append(" AND GD.GroutingDate <= :GroutingDateEnd");
                        paraList.Add(new OracleParameter(":GroutingDateEnd", OracleDbType.Date, se.GroutingDateEnd.Value, ParameterDirection.Input));
                    }

                    if (se.GroutingBatchNo.HasValue)
                    {
                        sqlSB.Append(" AND GD.GroutingBatchNo = :GroutingBatchNo");
                        paraList.Add(new OracleParameter(":GroutingBatchNo", OracleDbType.Int32, se.GroutingBatchNo, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GroutingMouldCode))
                    {
                        sqlSB.Append(" AND INSTR(GDD.GroutingMouldCode, :GroutingMouldCode) > 0");
                        paraList.Add(new OracleParameter(":GroutingMouldCode", OracleDbType.NVarchar2, se.GroutingMouldCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GoodsCode))
                    {
                        sqlSB.Append(" AND INSTR(GDD.GoodsCode, :GoodsCode) > 0");
                        paraList.Add(new OracleParameter(":GoodsCode", OracleDbType.NVarchar2, se.GoodsCode, ParameterDirection.Input));
                    }

                    if (!string.IsNullOrEmpty(se.GoodsName))
                    {
                        sqlSB.Append(" AND INSTR(GDD.GoodsName, :GoodsName) > 0");
                        paraList.Add(new OracleParameter(":GoodsName", OracleDbType.NVarchar2, se.GoodsName, ParameterDirection.Input));
                    }

                    // Remarks are matched against the replacement record's own remark (BCR), not
                    // the grouting detail remark.
                    if (!string.IsNullOrEmpty(se.Remarks))
                    {
                        sqlSB.Append(" AND INSTR(BCR.Remarks, :Remarks) > 0");
                        paraList.Add(new OracleParameter(":Remarks", OracleDbType.NVarchar2, se.Remarks, ParameterDirection.Input));
                    }

                    // Here the grouting user code is a substring match, unlike the exact match in
                    // the grouting barcode detail search.
                    if (!string.IsNullOrEmpty(se.GroutingUserCode))
                    {
                        sqlSB.Append(" AND INSTR(GDD.UserCode, :GroutingUserCode) > 0");
                        paraList.Add(new OracleParameter(":GroutingUserCode", OracleDbType.NVarchar2, se.GroutingUserCode, ParameterDirection.Input));
                    }
                }

                // Sorting by creation time and then by barcode keeps replacements of the same
                // barcode in the order they were recorded.
                sqlSB.Append(" ORDER BY BCR.CreateTime, BCR.BarCode");

                DataTable dt = serDB.GetSqlResultToDt(sqlSB.ToString(), paraList.ToArray());

                ServiceResultEntity validResult = new ServiceResultEntity();
                // No matching rows gives DBDataException with Data unset, the same convention as
                // the other searches in this class.
                if (dt == null || dt.Rows.Count == 0)
                {
                    validResult.Status = ServiceResultStatus.DBDataException;
                    return validResult;
                }

                validResult.Data = new DataSet();
                validResult.Data.Tables.Add(dt);
                return validResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closes only an open connection, which also covers a failure in
                // CreateDBConnection while serDB is still null.
                if (serDB != null && serDB.ConnState == ConnectionState.Open)
                {
                    serDB.Close();
                }
            }
        }

        /// <summary>
        /// 获取注浆条码替换记录查询数据
        /// </summary>
        /// <param name="user">服务端内部用用户信息类</param>
        /// <param name="barcode">条码</param>
        /// <returns>查询结果</returns>
        public static ServiceResultEntity GetFPM0203SData(SUserInfo user, string barcode)
        {
            // This overload returns the replacement records of a single barcode. It shares the
            // base SQL and the creator permission rule with the search overload.
            IDBConnection serDB = null;

            try
            {
                serDB = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

                List<OracleParameter> paraList = new List<OracleParameter>();
                StringBuilder sqlSB = new StringBuilder(GetFPM0203SSQL());

                ///添加基本条件
                paraList.Add(new OracleParameter(":AccountID", OracleDbType.Int32, user.AccountID, ParameterDirection.Input));

                //成型工号归属权限判断
                paraList.Add(new OracleParameter(":CreateUserID", OracleDbType.Int32, user.UserID, ParameterDirection.Input));

                // This matches the barcode that was replaced (BCR.BarCode) exactly. It does not
                // match the new or final barcode, so looking up a replacement barcode here finds
                // only records where it was itself replaced later.
                sqlSB.Append(" AND BCR.BarCode = :BarCode");
                paraList.Add(new OracleParameter(":BarCode", OracleDbType.Varchar2, barcode, ParameterDirection.Input));

                // The ordering is kept identical to the search overload so both return records in
                // the same sequence.
                sqlSB.Append(" ORDER BY BCR.CreateTime, BCR.BarCode");

                DataTable dt = serDB.GetSqlResultToDt(sqlSB.ToString(), paraList.ToArray());

                ServiceResultEntity validResult = new ServiceResultEntity();
                // A barcode with no visible records, whether it was never replaced or belongs to
                // another creator without permission, returns DBDataException.
                if (dt == null || dt.Rows.Count == 0)
                {
                    validResult.Status = ServiceResultStatus.DBDataException;
                    return validResult;
                }

                validResult.Data = new DataSet();
                validResult.Data.Tables.Add(dt);
                return validResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (serDB != null && serDB.ConnState == ConnectionState.Open)
                {
                    serDB.Close();
                }
            }
        }


        /// <summary>
        /// 获取注浆条码替换记录查询SQL
        /// </summary>
        /// <returns>注浆条码替换记录查询SQL</returns>
        private static string GetFPM0203SSQL()
        {
            // Each replacement record is joined by its final barcode to the grouting detail, daily
            // header, mould type, mould status and creating user. The inner joins drop any record
            // that lacks one of these. The procedure join is a LEFT JOIN, so a record with no
            // procedure still appears with null procedure columns. A record is visible when the
            // current user created it or holds a purview row of type 4 whose PurviewID is -1 or
            // the creator's ID. A PurviewID of -1 therefore matches every creator. The string ends
            // inside the WHERE so callers can append "AND" conditions.
            string strSQL = @"SELECT BCR.BarCode,
                                     BCR.NewBarCode,
                                     BCR.CreateTime,
                                     U.UserName AS CreateUser,
                                     BCR.Remarks,
                                     P.ProcedureCode,
                                     P.ProcedureName,
                                     GDD.GroutingLineCode,
                                     GDD.GroutingLineName,
                                     GDD.GroutingDate,
                                     GDD.GroutingBatchNo,
                                     GDD.UserCode,
                                     GDD.GoodsCode,
                                     GDD.GoodsName,
                                     GDD.GroutingMouldCode,
                                     GMS.GMouldStatusName,
                                     GDD.GroutingCount,
                                     GMT.GMouldTypeName
                                FROM TP_PM_BarCodeRecord BCR INNER JOIN TP_PM_GroutingDailyDetail GDD
                                  ON GDD.BarCode = BCR.FinalBarCode INNER JOIN TP_PM_GroutingDaily GD
                                  ON GD.GroutingDailyID = GDD.GroutingDailyID INNER JOIN TP_MST_User U
                                  ON U.UserID = BCR.CreateUserID INNER JOIN TP_MST_GMouldType GMT
                                  ON GD.GMouldTypeID = GMT.GMouldTypeID INNER JOIN TP_SYS_GMouldStatus GMS
                                  ON GMS.GMouldStatusID = GDD.GMouldStatus
                                LEFT JOIN TP_PC_Procedure P
                                  ON P.ProcedureID = BCR.ProcedureID
                               WHERE BCR.AccountID = :AccountID
                                 AND (BCR.CreateUserID = :CreateUserID OR
                                       EXISTS (SELECT UP.PurviewID
                                        FROM TP_MST_UserPurview UP
                                       WHERE UP.PurviewType = '" + 4 + @"'
                                         AND (UP.PurviewID = -1 OR UP.PurviewID = BCR.CreateUserID)
                                         AND UP.UserId = :CreateUserID))";

            // The returned SQL has no ORDER BY, so each caller appends its own ordering after its
            // filters.
            return strSQL;
        }
        #endregion
    }
}
