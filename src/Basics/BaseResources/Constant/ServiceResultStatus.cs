namespace Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant
{
    /// <summary>
    /// 服务处理结果状态
    /// </summary>
    public enum ServiceResultStatus
    {
        /// <summary>成功</summary>
        Succeed = 0,

        /// <summary>没有数据</summary>
        NoData = 1,

        /// <summary>参数错误</summary>
        InvalidParam = 2,

        /// <summary>数据库异常</summary>
        DBDataException = 3,

        /// <summary>数据已被修改</summary>
        Modified = 4,

        /// <summary>其他错误</summary>
        Other = 5,

        /// <summary>账务日期未设定</summary>
        FailedCauseInOutAccount = 6,

        /// <summary>数据校验不通过</summary>
        CheckException = 7,

        /// <summary>数据已被删除</summary>
        RecordIsDeleted = 8,

        /// <summary>校验结果无效</summary>
        Invalid = 9,

        /// <summary>提示信息</summary>
        Information = 10,

        /// <summary>操作失败（未取得锁）</summary>
        OperationFailedNoLock = 11,

        /// <summary>执行中</summary>
        Execute = 12
    }
}
