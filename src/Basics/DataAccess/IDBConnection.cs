using System.Data;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// 数据库连接（只读访问）
    /// </summary>
    public interface IDBConnection
    {
        /// <summary>
        /// 连接状态
        /// </summary>
        ConnectionState ConnState { get; }

        /// <summary>
        /// 打开连接
        /// </summary>
        void Open();

        /// <summary>
        /// 关闭连接
        /// </summary>
        void Close();

        /// <summary>
        /// 执行查询，返回DataSet
        /// </summary>
        DataSet GetSqlResultToDs(string sql, IDataParameter[] parameters);

        /// <summary>
        /// 执行查询，返回DataTable
        /// </summary>
        DataTable GetSqlResultToDt(string sql, IDataParameter[] parameters);

        /// <summary>
        /// 执行查询，返回第一行第一列的字符串
        /// </summary>
        string GetSqlResultToStr(string sql, IDataParameter[] parameters);

        /// <summary>
        /// 执行查询，返回第一行第一列（无数据时为null）
        /// </summary>
        object GetSqlResultToObj(string sql, IDataParameter[] parameters);
    }
}
