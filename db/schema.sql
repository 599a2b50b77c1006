-- db/schema.sql: the database of the PM (production management) module, for PostgreSQL 15.
-- Every table and column the SQL of src/ uses, the six sequences, and the product's routines
-- FUN_CMN_GetAccountDate, FUN_RPT_GetPrevProcedureIDAll and PRO_PM_ReplacedBarCode.
-- Loaded after stubs/oracle.sql (search_path oracompat, pg_catalog, public), so every object is
-- created in public explicitly. Names are unquoted (folded to lower case), as Oracle's are upper.
-- Types: Oracle DATE -> timestamp(0); ids -> int; flags that C# reads as strings -> char(1);
-- flags that the code also compares with numbers -> smallint. GDD.SReasonID (int) is
-- also set from an NVarchar2 bind: that relies on stubs/oracle.sql's varchar->integer assignment cast.

CREATE SEQUENCE public.SEQ_PC_ClassesSetting_ID;
CREATE SEQUENCE public.SEQ_PM_GroutingDaily_ID;
CREATE SEQUENCE public.SEQ_PM_GBChecked_ID;
CREATE SEQUENCE public.SEQ_PM_SemiRework_ID;
CREATE SEQUENCE public.SEQ_PM_SEMIREWORKDEFECT_ID;
CREATE SEQUENCE public.SEQ_PM_GroutingScrapProduct_ID;

-- OPTimeStamp is the optimistic lock: it changes on every UPDATE.
CREATE FUNCTION public.set_optimestamp() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  NEW.OPTimeStamp := greatest(clock_timestamp()::timestamp, OLD.OPTimeStamp + interval '1 microsecond');
  RETURN NEW;
END $$;

-- ---------------------------------------------------------------- master and system tables
-- The account set's business date (no such table appears in src/): one row per account.
-- AccountDate NULL = today; no row = no business date (FUN_CMN_GetAccountDate gives NULL).
CREATE TABLE public.TP_MST_Account (AccountID int PRIMARY KEY, AccountDate timestamp(0));

CREATE TABLE public.TP_MST_User (UserID int PRIMARY KEY, UserCode varchar, UserName varchar,
  OrganizationID int, AccountID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_MST_UserPurview (UserID int, PurviewType smallint, PurviewID int);
CREATE TABLE public.TP_MST_UserStaff (UserID int, StaffID int, UJobsID int);
CREATE TABLE public.TP_MST_UserRight (UserID int, FunctionCode varchar);
CREATE TABLE public.TP_MST_Goods (GoodsID int PRIMARY KEY, GoodsCode varchar, GoodsName varchar,
  GoodsTypeID int, LogoID int, PlateLimitNum numeric);
CREATE TABLE public.TP_MST_GoodsType (GoodsTypeID int PRIMARY KEY, GoodsTypeCode varchar, GoodsTypeName varchar);
CREATE TABLE public.TP_MST_GMouldType (GMouldTypeID int PRIMARY KEY, GMouldTypeName varchar,
  CanManyTimes char(1) DEFAULT '0', AccountID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_MST_Logo (LogoID int PRIMARY KEY, LogoCode varchar, LogoName varchar,
  IsDefault char(1) DEFAULT '0', DisplayNo int, AccountID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_MST_SystemSetting (SettingCode varchar, SettingValue varchar, AccountID int);
CREATE TABLE public.TP_MST_ScrapReason (ScrapReasonID int PRIMARY KEY, ScrapReason varchar,
  ScrapType char(1), DisplayNo int, Remarks varchar, AccountID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_MST_DataDictionary (DictionaryID int PRIMARY KEY, DictionaryType varchar,
  DictionaryValue varchar, AccountID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_MST_Organization (OrganizationID int PRIMARY KEY, OrganizationName varchar);
CREATE TABLE public.TP_MST_Jobs (JobsID int PRIMARY KEY, JobsName varchar);
CREATE TABLE public.TP_SYS_GMouldStatus (GMouldStatusID int PRIMARY KEY, GMouldStatusName varchar);
CREATE TABLE public.TP_SYS_GoodsLevelType (GoodsLevelTypeID int PRIMARY KEY, GoodsLevelTypeName varchar);
CREATE TABLE public.TP_SYS_ProcedureModelType (ProcedureModelTypeID int PRIMARY KEY, ProcedureModelTypeName varchar);
CREATE TABLE public.TP_SYS_AuditStatus (AuditStatusID int PRIMARY KEY, AuditStatusName varchar);
CREATE TABLE public.TP_HR_Staff (StaffID int PRIMARY KEY, StaffCode varchar, StaffName varchar,
  OrganizationID int, Jobs int, StaffStatus int);

-- ---------------------------------------------------------------- process configuration
CREATE TABLE public.TP_PC_ProductionLine (ProductionLineID int PRIMARY KEY, AccountID int,
  ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_PC_Procedure (ProcedureID int PRIMARY KEY, ProcedureCode varchar, ProcedureName varchar,
  ProductionLineID int, NodeType char(1), ModelType int, ProcedureModel char(1), IsSemiRework char(1) DEFAULT '0',
  DisplayNo int, AccountID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_PC_GroutingLine (GroutingLineID int PRIMARY KEY, GroutingLineCode varchar,
  GroutingLineName varchar, MouldQuantity int, GMouldTypeID int, GMouldStatus int,
  HighPressureFlag char(1) DEFAULT '0', LastGroutingDate timestamp(0), LastGroutingBatchNo int,
  UserID int, monitorid int, UserCount int, BuildingNo varchar, FloorNo varchar, Remarks varchar,
  AccountID int, ValueFlag char(1) DEFAULT '1', UpdateUserID int,
  OPTimeStamp timestamp(6) NOT NULL DEFAULT clock_timestamp());
CREATE TABLE public.TP_PC_GroutingLineDetail (GroutingLineDetailID int PRIMARY KEY, GroutingLineID int,
  GroutingMouldCode varchar, MouldID int, MouldCode varchar, GoodsID int, GMouldStatus int,
  GroutingCount int DEFAULT 0, ValueFlag char(1) DEFAULT '1', UpdateUserID int);
CREATE TABLE public.TP_PC_GroutingUser (GroutingLineID int, UserID int, Remarks varchar);
CREATE TABLE public.TP_PC_ClassesSetting (
  ClassesSettingID int PRIMARY KEY DEFAULT nextval('public.seq_pc_classessetting_id'),
  AccountDate timestamp(0), UserID int, UserCode varchar, OrganizationID int, AccountID int,
  ValueFlag smallint DEFAULT 1, CreateUserID int, UpdateUserID int);
CREATE TABLE public.TP_PC_ClassesDetail (ClassesSettingID int, AccountDate timestamp(0), UserID int,
  UserCode varchar, UOrganizationID int, UJobsID int, StaffID int, SOrganizationID int,
  SJobsID int, StaffStatus int, AccountID int, CreateUserID int, UpdateUserID int);

-- ---------------------------------------------------------------- production
CREATE TABLE public.TP_PM_GroutingDaily (
  GroutingDailyID int PRIMARY KEY DEFAULT nextval('public.seq_pm_groutingdaily_id'),
  GroutingLineID int, GroutingLineCode varchar, GroutingLineName varchar, GroutingDate timestamp(0),
  GroutingBatchNo int, UserID int, UserCode varchar, monitorid int, monitorcode varchar,
  MouldQuantity int, GMouldTypeID int, GMouldStatus int, CanManyTimes char(1),
  HighPressureFlag char(1), ClassesSettingID int, AccountID int, ValueFlag char(1) DEFAULT '1',
  CreateUserID int, UpdateUserID int, OPTimeStamp timestamp(6) NOT NULL DEFAULT clock_timestamp());
CREATE TABLE public.TP_PM_GroutingDailyDetail (
  GroutingDailyDetailID int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
  GroutingDailyID int, GroutingLineID int, GroutingLineCode varchar, GroutingLineName varchar,
  GroutingLineDetailID int, GroutingDate timestamp(0), GroutingBatchNo int, GroutingMouldCode varchar,
  MouldID int, MouldCode varchar, GMouldTypeID int, CanManyTimes char(1), UserID int, UserCode varchar,
  ClassesSettingID int, GoodsID int, GoodsCode varchar, GoodsName varchar, GMouldStatus int,
  GroutingCount int, GroutingFlag char(1), OnlyCode varchar, NoGroutingRreason int,
  SpecialRepairFlag char(1) DEFAULT '0', IsPublicBody char(1) DEFAULT '0',
  ScrapFlag char(1) DEFAULT '0', SReasonID int, ScrapReasonID int, ScrapReason varchar, ScrapType char(1),
  ScrapTime timestamp(0), ScrapUser int,
  DeliverFlag char(1) DEFAULT '0', DeliverTime timestamp(0), DeliverUserID int, DeliverUserCode varchar,
  LogoID int, BarCode varchar, Remarks varchar, AccountID int, ValueFlag char(1) DEFAULT '1',
  CreateUserID int, UpdateUserID int, CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_UsedBarCode (BarCode varchar, BarCodeStatus char(1), GroutingDailyDetailID int,
  AccountID int, CreateUserID int, CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_BarCodeRecord (BarCode varchar, NewBarCode varchar, FinalBarCode varchar,
  ProcedureID int, Remarks varchar, AccountID int, CreateUserID int,
  CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_InProduction (BarCode varchar, ProcedureID int, ProcedureTime timestamp(0),
  ProductionLineID int, ProductionDataID int, GoodsID int, GoodsCode varchar, UserID int,
  UserCode varchar, InScrapFlag char(1) DEFAULT '0', KilnCarID int, KilnCarName varchar,
  IsReworkFlag char(1) DEFAULT '0', SemiCheckID int, ReworkProcedureID int,
  GroutingDailyID int, GroutingDailyDetailID int, GroutingLineID int, GroutingLineDetailID int,
  GroutingLineCode varchar, GroutingMouldCode varchar, GroutingDate timestamp(0), GroutingUserID int,
  GroutingUserCode varchar);
CREATE TABLE public.TP_PM_ProductionData (ProductionDataID int PRIMARY KEY, BarCode varchar,
  ProcedureID int, ProcedureModel char(1), ModelType int, ProductionLineCode varchar, GoodsID int,
  GoodsCode varchar, GoodsName varchar, UserCode varchar, GroutingUserCode varchar, GroutingMouldCode varchar,
  GroutingDate timestamp(0), GroutingNum int, IsPublicBody char(1) DEFAULT '0',
  SpecialRepairFlag char(1) DEFAULT '0', LogoID int, OrganizationID int, AccountID int,
  ValueFlag char(1) DEFAULT '1', CreateUserID int,
  CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp),
  UpdateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_ProductionDataIn (ProductionDataID int, BarCode varchar, UserID int,
  UserCode varchar, UserName varchar, ProcedureID int, ProcedureCode varchar, ProcedureName varchar,
  ClassesSettingID int, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_PM_FinishedProduct (BarCode varchar, FHUserID int,
  CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_ScrapProduct (BarCode varchar, GoodsLevelTypeID int, AuditStatus int,
  AuditDate timestamp(0), RecyclingFlag char(1) DEFAULT '0', ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_PM_Defect (ProductionDefectID int PRIMARY KEY, BarCode varchar, DefectCode varchar,
  DefectName varchar, ValueFlag char(1) DEFAULT '1');
CREATE TABLE public.TP_PM_GroutingScrapProduct (
  ScrapProductID int PRIMARY KEY DEFAULT nextval('public.seq_pm_groutingscrapproduct_id'),
  BarCode varchar, GoodsID int, GoodsCode varchar, GoodsName varchar, GroutingDailyID int,
  GroutingDailyDetailID int, GroutingLineID int, GroutingLineCode varchar, GroutingLineName varchar,
  GroutingLineDetailID int, GMouldTypeID int, GroutingDate timestamp(0), GroutingMouldCode varchar,
  MouldCode varchar, GroutingUserID int, GroutingUserCode varchar, GroutingNum numeric,
  ScrapType char(1), ResponType char(1), ScrapDate timestamp(0), ScrapRreasonID int,
  ResponUserID int, ResponUserCode varchar, Remarks varchar, AuditStatus int, Auditor int,
  AuditDate timestamp(0), AuditOpinion varchar, AccountDate timestamp(0), AccountID int,
  BackOutFlag char(1) DEFAULT '0', BackOutTime timestamp(0), BackOutUserID int, BackOutUserCode varchar,
  ValueFlag smallint DEFAULT 1, CreateUserID int, UpdateUserID int,
  OPTimeStamp timestamp(6) NOT NULL DEFAULT clock_timestamp());
CREATE TABLE public.TP_PM_GroutingScrapResponsible (
  ResponsibleID int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
  ScrapProductID int, BarCode varchar, StaffID int, StaffStatus int, UserID int,
  UserCode varchar, UJobsID int, SJobsID int, AccountID int, CreateUserID int, UpdateUserID int);
CREATE TABLE public.TP_PM_GroutingChecked (
  GBCheckedID int PRIMARY KEY DEFAULT nextval('public.seq_pm_gbchecked_id'),
  GBCheckedNo varchar, GBCheckName varchar, AccountDate timestamp(0), Remarks varchar, AccountID int,
  ValueFlag smallint DEFAULT 1, CreateUserID int, UpdateUserID int,
  CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_GBCheckedUser (GBCheckedID int, UserID int, UserCode varchar);
CREATE TABLE public.TP_PM_GBCheckedDetail (GBCheckedID int, GBCheckedNo varchar, BarCode varchar,
  GBCheckedFlag smallint DEFAULT 0, CheckedDate timestamp(0), CheckedUserID int,
  GroutingDailyDetailID int, GroutingDailyID int, GroutingLineID int, GroutingLineCode varchar,
  GroutingLineName varchar, GroutingLineDetailID int, GroutingDate timestamp(0), GroutingMouldCode varchar,
  MouldCode varchar, GMouldTypeID int, CanManyTimes char(1), GroutingBatchNo int, UserID int,
  UserCode varchar, ClassesSettingID int, GoodsID int, GoodsCode varchar, GoodsName varchar,
  GMouldStatus int, GroutingCount int, GroutingFlag char(1), OnlyCode varchar, NoGroutingRreason int,
  SpecialRepairFlag char(1), ScrapFlag char(1), ScrapTime timestamp(0), ScrapUser int, IsPublicBody char(1),
  DeliverFlag char(1), DeliverTime timestamp(0), DeliverUserID int, DeliverUserCode varchar, LogoID int,
  Remarks varchar, AccountID int, ValueFlag smallint DEFAULT 1, CreateUserID int, UpdateUserID int);
CREATE TABLE public.TP_PM_InCheckedDetail (InCheckedID int, BarCode varchar, InCheckedFlag smallint DEFAULT 0,
  CheckedDate timestamp(0), CheckedUserID int, UpdateUserID int);
CREATE TABLE public.TP_PM_ProductSuspend (GroutingDailyDetailID int, SuspendProcedureID int,
  SuspendBatchNo varchar, Remarks varchar, AccountID int, CreateUserID int,
  CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_ProductSuspendRecord (GroutingDailyDetailID int, SuspendProcedureID int,
  SuspendBatchNo varchar, Remarks varchar, AccountID int, CreateUserID int,
  CreateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp), RevokeTime timestamp(0), RevokeUserID int);
CREATE TABLE public.TP_PM_QASpotCheck (GroutingDailyDetailID int, ProcedureID int, ProcedureName varchar,
  CheckTime timestamp(0), Remarks varchar, AccountID int, ValueFlag char(1) DEFAULT '1', CreateUserID int);
CREATE TABLE public.TP_PM_SemiRework (
  SemiReworkID int PRIMARY KEY DEFAULT nextval('public.seq_pm_semirework_id'),
  BarCode varchar, ProductionLineID int, ProcedureID int, ProcedureTime timestamp(0), GoodsID int,
  GoodsCode varchar, UserID int, UserCode varchar, ProductionDataID int, GroutingDailyID int,
  GroutingDailyDetailID int, GroutingLineID int, GroutingLineCode varchar, GroutingLineDetailID int,
  GroutingMouldCode varchar, GroutingDate timestamp(0), GroutingUserID int, GroutingUserCode varchar,
  SemiReworkUserID int, SemiReworkUserCode varchar, SemiReworkTime timestamp(0), ReworkProcedureID int,
  Remarks varchar, AccountID int, ValueFlag char(1) DEFAULT '1', CreateUserID int, UpdateUserID int,
  UpdateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp),
  BackOutFlag char(1) DEFAULT '0', BackOutTime timestamp(0), BackOutUserID int, BackOutUserCode varchar);
CREATE TABLE public.TP_PM_SemiReworkDefect (
  SemiReworkDefectID int PRIMARY KEY DEFAULT nextval('public.seq_pm_semireworkdefect_id'),
  SemiReworkID int, DefectID int, DefectCode varchar, DefectName varchar, DefectPositionID int,
  DefectPositionCode varchar, DefectPositionName varchar, DefectProductionDataID int, DefectProcedureID int,
  DefectUserID int, DefectUserCode varchar, ScrapResponFlag varchar, Remarks varchar, AccountID int,
  ValueFlag char(1) DEFAULT '1', CreateUserID int, UpdateUserID int,
  UpdateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));
CREATE TABLE public.TP_PM_SemiReworkRPS (SemiReworkDefectID int, SemiReworkID int, StaffID int,
  UserID int, UserCode varchar, UJobsID int, SJobsID int, AccountID int,
  ValueFlag char(1) DEFAULT '1', CreateUserID int, UpdateUserID int,
  UpdateTime timestamp(0) DEFAULT date_trunc('second', localtimestamp));

CREATE TRIGGER optimestamp BEFORE UPDATE ON public.TP_PC_GroutingLine FOR EACH ROW EXECUTE FUNCTION public.set_optimestamp();
CREATE TRIGGER optimestamp BEFORE UPDATE ON public.TP_PM_GroutingDaily FOR EACH ROW EXECUTE FUNCTION public.set_optimestamp();
CREATE TRIGGER optimestamp BEFORE UPDATE ON public.TP_PM_GroutingScrapProduct FOR EACH ROW EXECUTE FUNCTION public.set_optimestamp();

-- ---------------------------------------------------------------- routines

-- The account set's business date at midnight; NULL when the account has no TP_MST_Account row.
CREATE FUNCTION public.FUN_CMN_GetAccountDate(accountID int) RETURNS timestamp
LANGUAGE sql STABLE AS $$
  SELECT date_trunc('day', coalesce(a.AccountDate, localtimestamp))::timestamp(0)
    FROM public.TP_MST_Account a WHERE a.AccountID = $1
$$;

-- The procedure a product passed before the given production record: the ProcedureID of the
-- barcode's latest valid TP_PM_ProductionData row older than it; NULL when there is none.
CREATE FUNCTION public.FUN_RPT_GetPrevProcedureIDAll(productionDataID int, barcode varchar) RETURNS int
LANGUAGE sql STABLE AS $$
  SELECT pd.ProcedureID FROM public.TP_PM_ProductionData pd
   WHERE pd.BarCode = $2 AND pd.ProductionDataID < $1 AND pd.ValueFlag = '1'
   ORDER BY pd.ProductionDataID DESC LIMIT 1
$$;

-- Replaces a product's barcode (FPM0201, caller SetFPM0201Data). out_result is the code of the first
-- failed check, nothing written; or '0' once all pass. A code is known by a TP_PM_UsedBarCode,
-- valid TP_PM_GroutingDailyDetail (GDD) or TP_PM_BarCodeRecord row; GDD below is the old code's
-- valid row in the account. 1.1 old code unknown; 1.2 known only in other accounts; 1.3 it was
-- replaced (out_barcode = its current code); 1.4 a valid TP_PM_ProductionData row (out_barcode = the
-- latest one's procedure name); 1.5 in TP_PM_FinishedProduct; 1.6 GDD.ScrapFlag '1'; 1.7 GDD not
-- delivered; 2.1 new code known in another account; 2.2 new code used (UsedBarCode, GDD, InProduction);
-- 2.3 new code was replaced itself (out_barcode = its current code); 3.1 worker code given <> GDD.UserCode;
-- 3.2 no TP_MST_UserPurview type 6 on line -1 or GDD's; 3.3 no GDD or no valid TP_PM_GroutingDaily;
-- 3.4 goods code given <> GDD.GoodsCode; 3.5 no TP_PM_InProduction row. The caller commits.
CREATE PROCEDURE public.PRO_PM_ReplacedBarCode(in_barcode varchar, in_newbarcode varchar, in_remarks varchar,
  in_accountid int, in_createuserid int, OUT out_result varchar, OUT out_barcode varchar,
  in_groutingusercode varchar, in_goodscode varchar)
LANGUAGE plpgsql AS $$
DECLARE
  g public.TP_PM_GroutingDailyDetail%ROWTYPE;
  ip public.TP_PM_InProduction%ROWTYPE;
BEGIN
  out_barcode := NULL;
  IF NOT EXISTS (SELECT 1 FROM public.TP_PM_UsedBarCode WHERE BarCode = in_barcode
                 UNION ALL SELECT 1 FROM public.TP_PM_GroutingDailyDetail WHERE BarCode = in_barcode AND ValueFlag = '1'
                 UNION ALL SELECT 1 FROM public.TP_PM_BarCodeRecord WHERE BarCode = in_barcode) THEN
    out_result := '1.1'; RETURN;
  END IF;
  IF NOT EXISTS (SELECT 1 FROM public.TP_PM_UsedBarCode WHERE BarCode = in_barcode AND AccountID = in_accountid
                 UNION ALL SELECT 1 FROM public.TP_PM_GroutingDailyDetail WHERE BarCode = in_barcode AND ValueFlag = '1' AND AccountID = in_accountid
                 UNION ALL SELECT 1 FROM public.TP_PM_BarCodeRecord WHERE BarCode = in_barcode AND AccountID = in_accountid) THEN
    out_result := '1.2'; RETURN;
  END IF;
  SELECT FinalBarCode INTO out_barcode FROM public.TP_PM_BarCodeRecord WHERE BarCode = in_barcode
   ORDER BY CreateTime DESC LIMIT 1;
  IF FOUND THEN out_result := '1.3'; RETURN; END IF;
  SELECT coalesce(p.ProcedureName, pd.ProcedureID::varchar) INTO out_barcode
    FROM public.TP_PM_ProductionData pd LEFT JOIN public.TP_PC_Procedure p ON p.ProcedureID = pd.ProcedureID
   WHERE pd.BarCode = in_barcode AND pd.ValueFlag = '1' ORDER BY pd.ProductionDataID DESC LIMIT 1;
  IF FOUND THEN out_result := '1.4'; RETURN; END IF;
  IF EXISTS (SELECT 1 FROM public.TP_PM_FinishedProduct WHERE BarCode = in_barcode) THEN
    out_result := '1.5'; RETURN;
  END IF;
  SELECT * INTO g FROM public.TP_PM_GroutingDailyDetail
   WHERE BarCode = in_barcode AND ValueFlag = '1' AND AccountID = in_accountid
   ORDER BY GroutingDailyDetailID DESC LIMIT 1;
  IF g.ScrapFlag = '1' THEN out_result := '1.6'; RETURN; END IF;
  IF g.DeliverFlag IS DISTINCT FROM '1' AND g.GroutingDailyDetailID IS NOT NULL THEN
    out_result := '1.7'; RETURN;
  END IF;
  IF EXISTS (SELECT 1 FROM public.TP_PM_UsedBarCode WHERE BarCode = in_newbarcode AND AccountID <> in_accountid
             UNION ALL SELECT 1 FROM public.TP_PM_GroutingDailyDetail WHERE BarCode = in_newbarcode AND AccountID <> in_accountid
             UNION ALL SELECT 1 FROM public.TP_PM_BarCodeRecord WHERE BarCode = in_newbarcode AND AccountID <> in_accountid) THEN
    out_result := '2.1'; RETURN;
  END IF;
  -- a replaced old code stays in TP_PM_UsedBarCode; it is reported as 2.3, not 2.2
  IF NOT EXISTS (SELECT 1 FROM public.TP_PM_BarCodeRecord WHERE BarCode = in_newbarcode)
     AND EXISTS (SELECT 1 FROM public.TP_PM_UsedBarCode WHERE BarCode = in_newbarcode
                 UNION ALL SELECT 1 FROM public.TP_PM_GroutingDailyDetail WHERE BarCode = in_newbarcode
                 UNION ALL SELECT 1 FROM public.TP_PM_InProduction WHERE BarCode = in_newbarcode) THEN
    out_result := '2.2'; RETURN;
  END IF;
  SELECT FinalBarCode INTO out_barcode FROM public.TP_PM_BarCodeRecord WHERE BarCode = in_newbarcode
   ORDER BY CreateTime DESC LIMIT 1;
  IF FOUND THEN out_result := '2.3'; RETURN; END IF;
  IF g.GroutingDailyDetailID IS NOT NULL THEN
    IF coalesce(in_groutingusercode, '') <> '' AND in_groutingusercode IS DISTINCT FROM g.UserCode THEN
      out_result := '3.1'; RETURN;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM public.TP_MST_UserPurview WHERE UserID = in_createuserid AND PurviewType = 6
                   AND PurviewID IN (-1, g.GroutingLineID)) THEN
      out_result := '3.2'; RETURN;
    END IF;
  END IF;
  IF g.GroutingDailyDetailID IS NULL OR NOT EXISTS (SELECT 1 FROM public.TP_PM_GroutingDaily
       WHERE GroutingDailyID = g.GroutingDailyID AND ValueFlag = '1') THEN
    out_result := '3.3'; RETURN;
  END IF;
  IF coalesce(in_goodscode, '') <> '' AND in_goodscode IS DISTINCT FROM g.GoodsCode THEN
    out_result := '3.4'; RETURN;
  END IF;
  SELECT * INTO ip FROM public.TP_PM_InProduction WHERE BarCode = in_barcode LIMIT 1;
  IF NOT FOUND THEN out_result := '3.5'; RETURN; END IF;

  -- every check passed: record the replacement and move the barcode
  UPDATE public.TP_PM_BarCodeRecord SET FinalBarCode = in_newbarcode WHERE FinalBarCode = in_barcode;
  INSERT INTO public.TP_PM_BarCodeRecord (BarCode, NewBarCode, FinalBarCode, ProcedureID, Remarks, AccountID, CreateUserID)
  VALUES (in_barcode, in_newbarcode, in_newbarcode, ip.ProcedureID, in_remarks, in_accountid, in_createuserid);
  INSERT INTO public.TP_PM_UsedBarCode (BarCode, BarCodeStatus, GroutingDailyDetailID, AccountID, CreateUserID)
  VALUES (in_newbarcode, '1', g.GroutingDailyDetailID, in_accountid, in_createuserid);
  UPDATE public.TP_PM_GroutingDailyDetail SET BarCode = in_newbarcode, UpdateUserID = in_createuserid WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_InProduction SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_ProductionData SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_ProductionDataIn SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_Defect SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_SemiRework SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_GBCheckedDetail SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  UPDATE public.TP_PM_InCheckedDetail SET BarCode = in_newbarcode WHERE BarCode = in_barcode;
  out_result := '0';
END $$;
