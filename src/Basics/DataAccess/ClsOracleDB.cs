/*
 * Wraps one OracleConnection and, when built for transactions, one OracleTransaction, and returns
 * SQL text and stored-procedure results as a DataSet, a DataTable, a scalar or a row count. Every
 * execute method goes through CreateCommand, which calls Open first, so the connection and
 * transaction are created lazily and the same transaction is attached to every command until
 * Commit or Rollback clears it. After that, the next command's Open begins a fresh transaction on
 * the still-open connection. Close and Disconnect roll back whatever is pending and close the
 * connection but keep the object, so a later call can reopen it.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// Oracle数据库访问（IDBConnection：只读；IDBTransaction：事务内读写）
    /// 未调用Open/Connect时，第一次访问时自动打开连接。
    /// </summary>
    public class ClsOracleDB : IDBConnection, IDBTransaction
    {
        #region 成员变量

        private readonly string _connectionString;
        /// <summary>
        /// True for instances from CreateDBTransaction; only then does Open begin a transaction.
        /// </summary>
        private readonly bool _useTransaction;
        private OracleConnection _connection;
        /// <summary>
        /// Non-null only between Open and the next Commit, Rollback or Close; CreateCommand
        /// attaches whatever it holds, which is null in read-only mode.
        /// </summary>
        private OracleTransaction _transaction;

        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="useTransaction">是否在事务内执行</param>
        public ClsOracleDB(string connectionString, bool useTransaction)
        {
            _connectionString = connectionString;
            _useTransaction = useTransaction;
        }

        #endregion

        #region 连接与事务

        /// <summary>
        /// 连接状态
        /// </summary>
        public ConnectionState ConnState
        {
            // Reports Closed before the first Open, since the connection object is created only
            // then.
            get { return _connection == null ? ConnectionState.Closed : _connection.State; }
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        public void Open()
        {
            if (_connection == null)
            {
                _connection = new OracleConnection(_connectionString);
            }
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
            // Checked on every Open, so once Commit or Rollback has cleared the transaction, the
            // next command starts a new one; a read-only instance never begins one.
            if (_useTransaction && _transaction == null)
            {
                _transaction = _connection.BeginTransaction();
            }
        }

        /// <summary>
        /// 关闭连接（未提交的事务回滚）
        /// </summary>
        public void Close()
        {
            try
            {
                if (_transaction != null)
                {
                    // Pending work is rolled back, not committed, so callers must call Commit
                    // before Disconnect to keep their changes.
                    _transaction.Rollback();
                }
            }
            finally
            {
                // Cleared in finally so that a failing Rollback still leaves no stale transaction
                // and the connection still gets closed.
                _transaction = null;
                if (_connection != null)
                {
                    _connection.Close();
                }
            }
        }

        /// <summary>
        /// 打开连接并开始事务
        /// </summary>
        public void Connect()
        {
            Open();
        }

        /// <summary>
        /// 关闭连接（未提交的事务回滚）
        /// </summary>
        public void Disconnect()
        {
            Close();
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            if (_transaction != null)
            {
                _transaction.Commit();
                // Clearing the field lets the next Open begin a new transaction; calling Commit
                // with nothing pending does nothing.
                _transaction = null;
            }
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public void Rollback()
        {
            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction = null;
            }
        }

        #endregion

        #region 执行SQL

        /// <summary>
        /// 执行查询，返回DataSet
        /// </summary>
        public DataSet GetSqlResultToDs(string sql, IDataParameter[] parameters)
        {
            DataSet ds = new DataSet();
            using (OracleCommand command = CreateCommand(sql, parameters))
            using (OracleDataAdapter adapter = new OracleDataAdapter(command))
            {
                // The adapter fills a table named "Table" in the new DataSet.
                adapter.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// 执行查询，返回DataTable
        /// </summary>
        public DataTable GetSqlResultToDt(string sql, IDataParameter[] parameters)
        {
            DataTable dt = new DataTable();
            using (OracleCommand command = CreateCommand(sql, parameters))
            using (OracleDataAdapter adapter = new OracleDataAdapter(command))
            {
                adapter.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// 执行查询，返回第一行第一列的字符串（无数据时为null）
        /// </summary>
        public string GetSqlResultToStr(string sql, IDataParameter[] parameters)
        {
            object value = GetSqlResultToObj(sql, parameters);
            // A query with no rows gives null, while a NULL column value comes back as DBNull and
            // becomes an empty string through ToString.
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// 执行查询，返回第一行第一列（无数据时为null）
        /// </summary>
        public object GetSqlResultToObj(string sql, IDataParameter[] parameters = null)
        {
            using (OracleCommand command = CreateCommand(sql, parameters))
            {
                // Returns null when the query yields no rows.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// 执行更新语句，返回影响行数
        /// </summary>
        public int ExecuteNonQuery(string sql, IDataParameter[] parameters)
        {
            using (OracleCommand command = CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行存储过程（输出参数写回参数数组）
        /// </summary>
        public void ExecStoredProcedure(string procedureName, IDataParameter[] parameters)
        {
            using (OracleCommand command = CreateCommand(procedureName, parameters))
            {
                // The procedure name is used as the command text, and the command type is switched
                // after creation; output values land in the caller's own parameter objects because
                // the command holds references to them.
                command.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 创建按名称绑定参数的命令（参数数组由调用方重复使用，命令只引用其中的参数）
        /// </summary>
        private OracleCommand CreateCommand(string sql, IDataParameter[] parameters)
        {
            // Opening here is why no execute method needs an explicit Open or Connect call first.
            Open();
            OracleCommand command = new OracleCommand(sql, _connection);
            // Placeholders are matched to parameters by name, so the order of the parameter array
            // does not matter.
            command.BindByName = true;
            command.Transaction = _transaction;
            if (parameters != null)
            {
                foreach (IDataParameter parameter in parameters)
                {
                    // Each parameter must be an OracleParameter; any other IDataParameter throws
                    // InvalidCastException here.
                    command.Parameters.Add((OracleParameter)parameter);
                }
            }
            return command;
        }

        #endregion
    }
}
