// Stand-in for Oracle's client (ODP.NET): OracleConnection and OracleTransaction.
// Replaces the Oracle session with an Npgsql connection; the connection string is an Npgsql one (LANLEVO_DB).
using System;
using System.Data;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// 数据库连接（内部为 NpgsqlConnection）
    /// </summary>
    public class OracleConnection : IDisposable
    {
        private readonly NpgsqlConnection connection;

        /// <summary>
        /// 构造连接；会话时区取本机时区（如 Oracle 服务器与客户端同机）
        /// </summary>
        public OracleConnection(string connectionString)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(connectionString);
            if (string.IsNullOrEmpty(builder.Timezone))
            {
                builder.Timezone = LocalTimeZoneName();
            }
            this.connection = new NpgsqlConnection(builder.ConnectionString);
        }

        /// <summary>连接状态</summary>
        public ConnectionState State
        {
            get { return this.connection.State; }
        }

        /// <summary>内部连接</summary>
        internal NpgsqlConnection Inner
        {
            get { return this.connection; }
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        public void Open()
        {
            this.connection.Open();
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            this.connection.Close();
        }

        /// <summary>
        /// 开始事务
        /// </summary>
        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(this.connection.BeginTransaction());
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            this.connection.Dispose();
        }

        /// <summary>
        /// 本机时区的 PostgreSQL 名称（IANA 名；没有时用 POSIX 偏移）
        /// </summary>
        private static string LocalTimeZoneName()
        {
            TimeZoneInfo tz = TimeZoneInfo.Local;
            string iana;
            if (tz.HasIanaId)
            {
                return tz.Id;
            }
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out iana))
            {
                return iana;
            }
            TimeSpan off = tz.GetUtcOffset(DateTime.Now);
            return string.Format("<{0}{1:hhmm}>{2}{1:hh\\:mm}", off < TimeSpan.Zero ? "-" : "+", off, off < TimeSpan.Zero ? "+" : "-");
        }
    }

    /// <summary>
    /// 事务（内部为 NpgsqlTransaction）
    /// </summary>
    public class OracleTransaction : IDisposable
    {
        private readonly NpgsqlTransaction transaction;

        internal OracleTransaction(NpgsqlTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>内部事务</summary>
        internal NpgsqlTransaction Inner
        {
            get { return this.transaction; }
        }

        /// <summary>
        /// 提交
        /// </summary>
        public void Commit()
        {
            this.transaction.Commit();
        }

        /// <summary>
        /// 回滚
        /// </summary>
        public void Rollback()
        {
            this.transaction.Rollback();
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            this.transaction.Dispose();
        }
    }
}
