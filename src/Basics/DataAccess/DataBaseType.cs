namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum DataBaseType
    {
        /// <summary>
        /// Oracle
        /// </summary>
        Oracle = 0,

        /// <summary>
        /// Oracle（旧写法）
        /// </summary>
        ORACLE = 0,

        /// <summary>
        /// Oracle（旧写法）
        /// </summary>
        OracleCoreOne = 0
    }
}
