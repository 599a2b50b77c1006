using System;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// 数据库连接设置
    /// </summary>
    public static class DataManager
    {
        /// <summary>
        /// 数据库连接字符串（默认取环境变量 LANLEVO_DB，宿主可以设置）
        /// </summary>
        public static string ConnectionString { get; set; } = Environment.GetEnvironmentVariable("LANLEVO_DB");
    }
}
