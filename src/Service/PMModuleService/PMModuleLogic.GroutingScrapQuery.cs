/*
 * Builds and runs a filtered query over grouting scrap product records for the caller's account,
 * and returns the rows in a ServiceResultEntity. The base SQL joins each scrap record to its audit
 * status, reason and several user rows. Every non-blank filter in the request properties then
 * appends an AND clause and a matching bound parameter before the ORDER BY is added. When
 * IsSearchStaff is set, a second query lists the staff linked to one scrap record's responsible
 * user and is appended to the same DataSet. The connection is opened at the start and closed in
 * the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.WCF.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.PMModuleService
{
    public static partial class PMModuleLogic
    {
        /// <summary>
        /// 浇注报废查询
        /// </summary>
        public static ServiceResultEntity GetGroutingScrapProduct(ClientRequestEntity cre, Service.DataModels.SUserInfo userInfo)
        {
            // The connection is created outside the try so that the finally block can always reach
            // it to close it.
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);

            try
            {
                ServiceResultEntity sre = new ServiceResultEntity();

                conn.Open();

                // Only rows with ValueFlag = 1 in the caller's account are returned. The CASE maps
                // ScrapType '0', '1' and '2' to fixed labels, and any other value, including NULL,
                // to a fourth label. The INNER JOIN on audit status drops records whose
                // AuditStatus has no matching status row, while the LEFT JOINs keep records with
                // no auditor, creator, responsible user, reason or back-out user.
                string strSql = @"SELECT sp.BarCode
      ,sp.ScrapProductID
      ,sp.GoodsID
      ,sp.Goodscode
      ,sp.Goodsname
      ,sp.GroutingDailyID
      ,sp.Groutingdailydetailid
      ,sp.GroutingDate
      ,sp.GroutingLineID
      ,sp.Groutinglinecode
      ,sp.Groutinglinename
      ,sp.GMouldTypeID
      ,sp.Groutingmouldcode
      ,sp.Mouldcode
      ,sp.Groutinguserid
      ,sp.Groutingusercode
      ,sp.Groutingnum
      ,sp.Scraptype
      , CASE
          WHEN sp.ScrapType = '0' THEN
           '开模报损'
          WHEN sp.ScrapType = '1' THEN
           '普通报损'
          WHEN sp.ScrapType = '2' THEN
           '盘点报损'
          ELSE
           '自动报损'
        END ScrapTypeName
      ,sp.ResponType
      ,sp.ScrapDate
      ,sp.ScrapRreasonID
      ,msr.ScrapReason
      ,userInfo.UserName AS UName
      ,userInfo.UserCode AS UCode
      ,status.AuditStatusName
      ,createuser.usercode AS createuser
      ,responUser.UserName AS ResponUserName
      ,sp.ResponUserCode
      ,sp.ResponUserID
      ,sp.BackOutFlag
      ,sp.BackOutTime
      ,sp.BackOutUserID
      ,sp.BackOutUserCode
      ,backOutUser.UserName AS BackOutUserName
      ,sp.Remarks
      ,sp.AuditStatus
      ,sp.AuditDate
      ,sp.Auditopinion
      ,sp.Accountdate
      ,sp.OPTimeStamp
  FROM TP_PM_GroutingScrapProduct sp
 INNER JOIN TP_SYS_AuditStatus status
    ON sp.AuditStatus = status.AuditStatusID
  LEFT JOIN TP_MST_USER userInfo
    ON sp.Auditor = userInfo.UserId
  LEFT JOIN TP_MST_USER createuser
    ON sp.createuserid = createuser.UserId
  LEFT JOIN TP_MST_USER responUser
    ON sp.ResponUserID = responUser.UserId
  LEFT JOIN TP_MST_ScrapReason msr
    ON sp.ScrapRreasonID = msr.ScrapReasonID
  LEFT JOIN TP_MST_USER backOutUser
    ON sp.BackOutUserID = backOutUser.UserId
 WHERE sp.ValueFlag = 1
   AND sp.AccountID = :in_AccountID";

                // Parameters are added in the same order their placeholders are appended to the
                // SQL text, so the list and the text stay aligned.
                List<OracleParameter> pl = new List<OracleParameter>();
                pl.Add(new OracleParameter(":in_AccountID", OracleDbType.Int32, userInfo.AccountID, ParameterDirection.Input));

                // Convert.ToString turns a null property into an empty string, so a missing value,
                // an empty value and a whitespace-only value all skip this filter.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["ScrapProductID"])))
                {
                    strSql += @"
   AND sp.ScrapProductID = :in_ScrapProductID";
                    // The raw property value is bound as Int32 without conversion, so it must be
                    // something the Oracle provider can read as an integer.
                    pl.Add(new OracleParameter(":in_ScrapProductID", OracleDbType.Int32, cre.Properties["ScrapProductID"], ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["GoodsCode"])))
                {
                    // INSTR(...) > 0 is a substring match. For example, a code filter of "A1"
                    // matches "XA12", but a row whose GoodsCode is NULL never matches.
                    strSql += @"
   AND INSTR(sp.GoodsCode, :in_GoodsCode) > 0";
                    pl.Add(new OracleParameter(":in_GoodsCode", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["GoodsCode"]), ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["GoodsName"])))
                {
                    strSql += @"
   AND INSTR(sp.GoodsName, :in_GoodsName) > 0";
                    pl.Add(new OracleParameter(":in_GoodsName", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["GoodsName"]), ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["BarCode"])))
                {
                    strSql += @"
   AND INSTR(sp.BarCode, :in_BarCode) > 0";
                    pl.Add(new OracleParameter(":in_BarCode", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["BarCode"]), ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["GroutingUserCode"])))
                {
                    strSql += @"
   AND INSTR(sp.GroutingUserCode, :in_GroutingUserCode) > 0";
                    pl.Add(new OracleParameter(":in_GroutingUserCode", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["GroutingUserCode"]), ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["ResponUserCode"])))
                {
                    strSql += @"
   AND INSTR(sp.ResponUserCode, :in_ResponUserCode) > 0";
                    pl.Add(new OracleParameter(":in_ResponUserCode", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["ResponUserCode"]), ParameterDirection.Input));
                }

                // The request key is "Rreason", but the filter is applied to the reason text from
                // the joined reason table, not to the stored reason ID.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["Rreason"])))
                {
                    strSql += @"
   AND INSTR(msr.ScrapReason, :in_ScrapRreason) > 0";
                    pl.Add(new OracleParameter(":in_ScrapRreason", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["Rreason"]), ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["Remarks"])))
                {
                    strSql += @"
   AND INSTR(sp.Remarks, :in_Remarks) > 0";
                    pl.Add(new OracleParameter(":in_Remarks", OracleDbType.NVarchar2, Convert.ToString(cre.Properties["Remarks"]), ParameterDirection.Input));
                }

                // This is an exact match on the numeric status ID, unlike the substring filters
                // above.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["AuditStatus"])))
                {
                    strSql += @"
   AND sp.AuditStatus = :in_AuditStatus";
                    pl.Add(new OracleParameter(":in_AuditStatus", OracleDbType.Int32, cre.Properties["AuditStatus"], ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["ScrapDateStart"])))
                {
                    strSql += @"
   AND sp.ScrapDate >= :in_ScrapDateStart";
                    // Convert.ToDateTime throws on text it cannot parse, and the exception leaves
                    // through the catch block. Both date bounds are inclusive.
                    pl.Add(new OracleParameter(":in_ScrapDateStart", OracleDbType.Date, Convert.ToDateTime(cre.Properties["ScrapDateStart"]), ParameterDirection.Input));
                }

                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["ScrapDateEnd"])))
                {
                    strSql += @"
   AND sp.ScrapDate <= :in_ScrapDateEnd";
                    pl.Add(new OracleParameter(":in_ScrapDateEnd", OracleDbType.Date, Convert.ToDateTime(cre.Properties["ScrapDateEnd"]), ParameterDirection.Input));
                }

                // ORDER BY must be appended after every optional AND clause so the WHERE
                // conditions stay in front of it.
                strSql += @"
 ORDER BY sp.BarCode ";

                DataSet ds = conn.GetSqlResultToDs(strSql, pl.ToArray());

                // Any non-blank value for IsSearchStaff turns on the staff lookup. The lookup is
                // keyed on the same ScrapProductID property used as a filter above.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(cre.Properties["IsSearchStaff"])))
                {
                    // For the scrap record's responsible user, this returns each linked staff row
                    // along with its own job and the user-level job. UserSelected is 1 when a
                    // responsible entry exists for that staff member on this scrap product, and 0
                    // otherwise. The INNER JOINs return no rows when the user has no staff link.
                    string strSqlStaff = @"SELECT Mu.userid
      ,Staff.Staffid
      ,Staff.Staffname
      ,Staff.Organizationid
      ,Staff.Jobs
      ,Staff.Staffstatus
      ,Staff.Staffcode
      ,Jobs.Jobsname
      ,Mu.UserCode
      ,TUserJobs.Jobsname AS UJobsName
      ,TUserJobs.JobsId AS UJobsId
      , CASE
          WHEN PPG.ResponsibleID IS NULL THEN
           0
          ELSE
           1
        END UserSelected
  FROM TP_PM_GroutingScrapProduct PGS
 INNER JOIN TP_MST_User Mu
    ON PGS.ResponUserID = Mu.Userid
 INNER JOIN TP_MST_UserStaff Mus
    ON Mu.Userid = Mus.Userid
 INNER JOIN TP_HR_Staff Staff
    ON Mus.StaffID = Staff.Staffid
  LEFT JOIN TP_MST_Jobs Jobs
    ON Staff.Jobs = Jobs.Jobsid
  LEFT JOIN TP_MST_Jobs TUserJobs
    ON TUserJobs.Jobsid = Mus.Ujobsid
  LEFT JOIN TP_PM_GroutingScrapResponsible PPG
    ON Staff.Staffid = PPG.Staffid
   AND PPG.ScrapProductID = :in_ScrapProductID
 WHERE PGS.ScrapProductID = :in_ScrapProductID";

                    OracleParameter[] opu = new OracleParameter[] {
                        new OracleParameter(":in_ScrapProductID", OracleDbType.Int32, cre.Properties["ScrapProductID"], ParameterDirection.Input)
                    };

                    // The staff query runs on the same open connection before it is closed.
                    DataTable dtStaff = conn.GetSqlResultToDt(strSqlStaff, opu);
                    // The staff table is attached only when the main query returned a DataSet. It
                    // is added after the tables of the first query, so callers find it at the last
                    // index.
                    if (ds != null)
                    {
                        ds.Tables.Add(dtStaff);
                    }
                }

                sre.Data = ds;

                return sre;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown to the caller, and the finally block still runs before
                // it propagates.
                throw ex;
            }
            finally
            {
                // The connection is closed only when it reports itself open, which covers a
                // failure inside conn.Open as well.
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
    }
}
