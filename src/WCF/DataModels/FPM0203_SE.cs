using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 注浆条码替换记录查询（FPM0203）的搜索条件
    /// </summary>
    public class FPM0203_SE
    {
        /// <summary>替换日期（开始）</summary>
        public DateTime? DateBegin { get; set; }

        /// <summary>替换日期（结束）</summary>
        public DateTime? DateEnd { get; set; }

        /// <summary>成型线编码</summary>
        public string GroutingLineCode { get; set; }

        /// <summary>成型线名称</summary>
        public string GroutingLineName { get; set; }

        /// <summary>模具类型ID</summary>
        public int? GMouldTypeID { get; set; }

        /// <summary>注浆日期（开始）</summary>
        public DateTime? GroutingDateBegin { get; set; }

        /// <summary>注浆日期（结束）</summary>
        public DateTime? GroutingDateEnd { get; set; }

        /// <summary>注浆次数</summary>
        public int? GroutingBatchNo { get; set; }

        /// <summary>模具编码</summary>
        public string GroutingMouldCode { get; set; }

        /// <summary>产品编码</summary>
        public string GoodsCode { get; set; }

        /// <summary>产品名称</summary>
        public string GoodsName { get; set; }

        /// <summary>备注</summary>
        public string Remarks { get; set; }

        /// <summary>成型工号</summary>
        public string GroutingUserCode { get; set; }
    }
}
