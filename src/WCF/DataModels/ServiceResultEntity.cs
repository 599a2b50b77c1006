using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 服务处理结果
    /// </summary>
    public class ServiceResultEntity
    {
        /// <summary>
        /// 结果数据
        /// </summary>
        public DataSet Data { get; set; }

        /// <summary>
        /// 处理结果（件数、ID等）
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// 处理状态
        /// </summary>
        public ServiceResultStatus Status { get; set; }

        /// <summary>
        /// 其他状态
        /// </summary>
        public int OtherStatus { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }
    }
}
