namespace Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant
{
    /// <summary>
    /// 有效标识
    /// </summary>
    public enum ValueFlag
    {
        /// <summary>有效</summary>
        Valid = 1
    }

    /// <summary>
    /// 是否标识
    /// </summary>
    public enum FlagYN
    {
        /// <summary>否</summary>
        N = 0,
        /// <summary>是</summary>
        Y = 1
    }

    /// <summary>
    /// 盘点标识
    /// </summary>
    public enum InCheckedFlag
    {
        /// <summary>未盘点</summary>
        UnCheck = 0,
        /// <summary>已盘点（批量标记）</summary>
        InCheckedAbnormity = 1
    }

    /// <summary>
    /// 数据状态
    /// </summary>
    public enum ModelState
    {
        /// <summary>使用中</summary>
        Using = 1
    }

    /// <summary>
    /// 注浆标识
    /// </summary>
    public enum GroutingFlag
    {
        /// <summary>未注浆</summary>
        No = 0,
        /// <summary>注浆</summary>
        Yes = 1
    }

    /// <summary>
    /// 损坯标识
    /// </summary>
    public enum ScrapFlag
    {
        /// <summary>未损坯</summary>
        NotScrap = 0,
        /// <summary>损坯</summary>
        Scrap = 1
    }

    /// <summary>
    /// 审核状态
    /// </summary>
    public enum AuditStatus
    {
        /// <summary>保存（未审核）</summary>
        Saving = 0
    }

    /// <summary>
    /// 报损责任类型
    /// </summary>
    public enum ScrapResponType
    {
        /// <summary>给予</summary>
        Giving = 1
    }

    /// <summary>
    /// 用户权限类型
    /// </summary>
    public enum UserPurviewType
    {
        /// <summary>产线权限</summary>
        产线权限 = 6
    }

    /// <summary>
    /// 数据字典类型（名称即字典表中的类型值）
    /// </summary>
    public enum DictionaryType
    {
        /// <summary>未注浆原因</summary>
        未注浆原因 = 1
    }

    /// <summary>
    /// 系统设置项代码
    /// </summary>
    public static class SystemSettingKeys
    {
        /// <summary>S_PM_021</summary>
        public const string S_PM_021 = "S_PM_021";
    }

    /// <summary>
    /// 数据库字段值
    /// </summary>
    public static class DbFieldValue
    {
        /// <summary>有效</summary>
        public const string SYSTEM_1 = "1";

        /// <summary>模具状态：注浆排产</summary>
        public const string GMOULDSTATUS_GROUTINGSCHEDULING = "1";
    }
}
