using System;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 注浆条码明细查询（FPM0202）的搜索条件
    /// </summary>
    public class FPM0202_SE
    {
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

        /// <summary>注浆日期（开始，PDA用文字）</summary>
        public string GroutingDateBeginPDA { get; set; }

        /// <summary>注浆日期（结束，PDA用文字）</summary>
        public string GroutingDateEndPDA { get; set; }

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

        /// <summary>产品条码</summary>
        public string BarCode { get; set; }

        /// <summary>交坯日期（开始）</summary>
        public DateTime? DeliverMudDateBegin { get; set; }

        /// <summary>交坯日期（结束）</summary>
        public DateTime? DeliverMudDateEnd { get; set; }

        /// <summary>交坯日期（开始，PDA用文字）</summary>
        public string DeliverMudDateBeginPDA { get; set; }

        /// <summary>交坯日期（结束，PDA用文字）</summary>
        public string DeliverMudDateEndPDA { get; set; }

        /// <summary>生产工号</summary>
        public string WorkUserCode { get; set; }
    }
}
