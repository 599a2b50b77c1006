using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 注浆批次登记（FPM0104、FPM0105）的搜索条件
    /// </summary>
    public class FPM0104_SE
    {
        /// <summary>注浆日期</summary>
        public DateTime GroutingDate { get; set; }

        /// <summary>成型线编码</summary>
        public string GroutingLineCode { get; set; }

        /// <summary>成型线名称</summary>
        public string GroutingLineName { get; set; }

        /// <summary>成型工号</summary>
        public string GroutingUserCode { get; set; }

        /// <summary>模具类型ID</summary>
        public int? GMouldTypeID { get; set; }

        /// <summary>注浆次数</summary>
        public int? GroutingBatchNo { get; set; }

        /// <summary>备注</summary>
        public string Remarks { get; set; }

        /// <summary>是否使用条码损坯原因</summary>
        public bool IsBarCodeScrapReasonUseFlag { get; set; }
    }
}
