using System.Collections.Generic;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 半检返工实体
    /// </summary>
    public class SemiReworkEntity
    {
        /// <summary>半检返工ID</summary>
        public int SemiReworkID { get; set; }
        /// <summary>产品条码</summary>
        public string BarCode { get; set; }
        /// <summary>返工工序ID</summary>
        public int ReworkProcedureID { get; set; }
        /// <summary>备注</summary>
        public string Remarks { get; set; }
        /// <summary>缺陷</summary>
        public List<SemiReworkDefectEntity> SemiReworkDefects { get; set; } = new List<SemiReworkDefectEntity>();
    }

    /// <summary>
    /// 半检返工缺陷实体
    /// </summary>
    public class SemiReworkDefectEntity
    {
        /// <summary>缺陷ID</summary>
        public int DefectID { get; set; }
        /// <summary>缺陷编码</summary>
        public string DefectCode { get; set; }
        /// <summary>缺陷名称</summary>
        public string DefectName { get; set; }
        /// <summary>缺陷位置ID</summary>
        public int DefectPositionID { get; set; }
        /// <summary>缺陷位置编码</summary>
        public string DefectPositionCode { get; set; }
        /// <summary>缺陷位置名称</summary>
        public string DefectPositionName { get; set; }
        /// <summary>责任标识</summary>
        public string ScrapResponFlag { get; set; }
        /// <summary>缺陷生产数据ID</summary>
        public int DefectProductionDataID { get; set; }
        /// <summary>缺陷工序ID</summary>
        public int DefectProcedureID { get; set; }
        /// <summary>缺陷工号ID</summary>
        public int DefectUserID { get; set; }
        /// <summary>缺陷工号</summary>
        public string DefectUserCode { get; set; }
        /// <summary>备注</summary>
        public string Remarks { get; set; }
        /// <summary>有效标识</summary>
        public string ValueFlag { get; set; }
        /// <summary>责任人</summary>
        public List<SemiReworkRPSEntity> DefectResponsibles { get; set; } = new List<SemiReworkRPSEntity>();
    }

    /// <summary>
    /// 半检返工缺陷责任人实体
    /// </summary>
    public class SemiReworkRPSEntity
    {
        /// <summary>员工ID</summary>
        public int StaffID { get; set; }
        /// <summary>工号ID</summary>
        public int UserID { get; set; }
        /// <summary>工号</summary>
        public string UserCode { get; set; }
        /// <summary>工号工种ID</summary>
        public int UJobsID { get; set; }
        /// <summary>员工工种ID</summary>
        public int SJobsID { get; set; }
    }
}
