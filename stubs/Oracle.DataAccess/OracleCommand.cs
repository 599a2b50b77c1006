// Stand-in for Oracle's client (ODP.NET): OracleCommand and OracleDataAdapter.
// Replaces Oracle's execution: binds :name placeholders by name, sends the rewritten SQL through Npgsql,
// calls stored procedures with CALL and reads results back the way Oracle hands them ('' as NULL, CHAR trimmed).
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// 数据库命令
    /// </summary>
    public class OracleCommand : IDisposable
    {
        private readonly OracleParameterCollection parameters = new OracleParameterCollection();

        /// <summary>
        /// 构造命令
        /// </summary>
        public OracleCommand(string commandText, OracleConnection connection)
        {
            this.CommandText = commandText;
            this.Connection = connection;
            this.CommandType = CommandType.Text;
        }

        /// <summary>SQL 文本或存储过程名</summary>
        public string CommandText { get; set; }

        /// <summary>Text 或 StoredProcedure</summary>
        public CommandType CommandType { get; set; }

        /// <summary>按名字绑定（否则按出现顺序）</summary>
        public bool BindByName { get; set; }

        /// <summary>事务</summary>
        public OracleTransaction Transaction { get; set; }

        /// <summary>连接</summary>
        public OracleConnection Connection { get; set; }

        /// <summary>参数</summary>
        public OracleParameterCollection Parameters
        {
            get { return this.parameters; }
        }

        /// <summary>
        /// 执行，返回影响的行数
        /// </summary>
        public int ExecuteNonQuery()
        {
            using (NpgsqlCommand cmd = this.CreateCommand())
            {
                if (this.CommandType != CommandType.StoredProcedure)
                {
                    return cmd.ExecuteNonQuery();
                }
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        foreach (OracleParameter p in this.parameters.Items)
                        {
                            bool output = p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput;
                            int i = output ? reader.GetOrdinal(p.BareName) : -1;
                            if (i >= 0)
                            {
                                p.Value = ReadValue(reader, i);
                            }
                        }
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// 第一行第一列；没有行时为 null，值为 NULL 时为 DBNull
        /// </summary>
        public object ExecuteScalar()
        {
            using (NpgsqlCommand cmd = this.CreateCommand())
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                return reader.Read() && reader.FieldCount > 0 ? ReadValue(reader, 0) : null;
            }
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// 把查询结果填进表，返回行数
        /// </summary>
        internal int Fill(DataTable table)
        {
            using (NpgsqlCommand cmd = this.CreateCommand())
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                string[] cols = new string[reader.FieldCount];
                for (int i = 0; i < cols.Length; i++)
                {
                    cols[i] = reader.GetName(i);
                    for (int n = 1; Array.IndexOf(cols, cols[i], 0, i) >= 0; n++)
                    {
                        cols[i] = reader.GetName(i) + n;
                    }
                    if (!table.Columns.Contains(cols[i]))
                    {
                        table.Columns.Add(cols[i], reader.GetFieldType(i));
                    }
                }
                int count = 0;
                table.BeginLoadData();
                while (reader.Read())
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < cols.Length; i++)
                    {
                        row[cols[i]] = ReadValue(reader, i);
                    }
                    table.Rows.Add(row);
                    row.AcceptChanges();
                    count++;
                }
                table.EndLoadData();
                return count;
            }
        }

        /// <summary>
        /// 生成 Npgsql 命令：改写 SQL，按名字（不区分大小写）绑定参数并转换类型
        /// </summary>
        private NpgsqlCommand CreateCommand()
        {
            List<OracleParameter> bound = new List<OracleParameter>();
            string sql;
            if (this.CommandType == CommandType.StoredProcedure)
            {
                StringBuilder sb = new StringBuilder("CALL ").Append(this.CommandText).Append('(');
                foreach (OracleParameter p in this.parameters.Items)
                {
                    // ReturnValue parameters are left out of the CALL and never receive a value in
                    // this stub, unlike ODP.NET, which fills them with a function's return value.
                    if (p.Direction == ParameterDirection.ReturnValue)
                    {
                        continue;
                    }
                    sb.Append(sb[sb.Length - 1] == '(' ? string.Empty : ", ").Append(p.BareName.ToLowerInvariant()).Append(" => ");
                    if (p.Direction == ParameterDirection.Output)
                    {
                        sb.Append("NULL");
                    }
                    else
                    {
                        bound.Add(p);
                        sb.Append('$').Append(bound.Count);
                    }
                }
                sql = sb.Append(')').ToString();
            }
            else
            {
                List<string> names = new List<string>();
                sql = OracleSql.Translate(this.CommandText, names, this.BindByName);
                for (int i = 0; i < names.Count; i++)
                {
                    string name = names[i];
                    OracleParameter p = !this.BindByName ? (i < this.parameters.Items.Count ? this.parameters.Items[i] : null)
                        : this.parameters.Items.Find(q => string.Equals(q.BareName, name, StringComparison.OrdinalIgnoreCase));
                    if (p == null)
                    {
                        // A placeholder with no matching parameter throws
                        // InvalidOperationException in this stub, unlike ODP.NET, which raises an
                        // OracleException carrying ORA-01008.
                        throw new InvalidOperationException("ORA-01008: not all variables bound (:" + names[i] + ")");
                    }
                    bound.Add(p);
                }
            }
            NpgsqlCommand cmd = new NpgsqlCommand(sql, this.Connection.Inner);
            if (this.Transaction != null)
            {
                cmd.Transaction = this.Transaction.Inner;
            }
            foreach (OracleParameter p in bound)
            {
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = p.NpgsqlType, Value = p.CoercedValue() });
            }
            return cmd;
        }

        /// <summary>
        /// 按 Oracle 的方式读值：NULL 与 '' 为 DBNull，CHAR(n) 去掉尾部空格
        /// </summary>
        private static object ReadValue(NpgsqlDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            object v = reader.GetValue(i);
            string s = v as string;
            if (s != null)
            {
                string type = reader.GetDataTypeName(i);
                if (type == "bpchar" || (type.StartsWith("character", StringComparison.Ordinal) && !type.StartsWith("character varying", StringComparison.Ordinal)))
                {
                    s = s.TrimEnd(' ');
                }
                return s.Length == 0 ? (object)DBNull.Value : s;
            }
            if (v is DateTime && ((DateTime)v).Kind == DateTimeKind.Utc)
            {
                return DateTime.SpecifyKind(((DateTime)v).ToLocalTime(), DateTimeKind.Unspecified);
            }
            return v;
        }
    }

    /// <summary>
    /// 数据适配器（只支持查询填充）
    /// </summary>
    public class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand selectCommand;

        /// <summary>
        /// 构造适配器
        /// </summary>
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        /// <summary>
        /// 填充数据集（表名为 "Table"，与 ADO.NET 相同）
        /// </summary>
        public int Fill(DataSet dataSet)
        {
            DataTable table = dataSet.Tables.Contains("Table") ? dataSet.Tables["Table"] : dataSet.Tables.Add("Table");
            return this.Fill(table);
        }

        /// <summary>
        /// 填充数据表
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            return this.selectCommand.Fill(dataTable);
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
        }
    }
}
