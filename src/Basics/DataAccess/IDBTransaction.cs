using System.Data;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// 数据库事务（读写访问）
    /// </summary>
    public interface IDBTransaction
    {
        /// <summary>
        /// 连接状态
        /// </summary>
        ConnectionState ConnState { get; }

        /// <summary>
        /// 打开连接并开始事务
        /// </summary>
        void Connect();

        /// <summary>
        /// 关闭连接（未提交的事务回滚）
        /// </summary>
        void Disconnect();

        /// <summary>
        /// 提交事务
        /// </summary>
        void Commit();

        /// <summary>
        /// 回滚事务
        /// </summary>
        void Rollback();

        /// <summary>
        /// 执行更新语句，返回影响行数
        /// </summary>
        int ExecuteNonQuery(string sql, IDataParameter[] parameters);

        /// <summary>
        /// 执行存储过程（输出参数写回参数数组）
        /// </summary>
        void ExecStoredProcedure(string procedureName, IDataParameter[] parameters);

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
        object GetSqlResultToObj(string sql, IDataParameter[] parameters = null);
    }
}
