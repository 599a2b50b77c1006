// Stand-in for Oracle's client (ODP.NET): OracleDbType, OracleParameter and OracleParameterCollection.
// Replaces Oracle.DataAccess.Client's parameter types; values are coerced here as Oracle would convert them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using NpgsqlTypes;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// Oracle 的参数类型（仅本产品用到的值）
    /// </summary>
    public enum OracleDbType
    {
        Char,
        Date,
        Decimal,
        Int32,
        NVarchar2,
        TimeStamp,
        Varchar2
    }

    /// <summary>
    /// Oracle 命令参数
    /// </summary>
    public class OracleParameter : IDataParameter
    {
        /// <summary>
        /// 构造参数
        /// </summary>
        public OracleParameter(string parameterName, OracleDbType type, object obj, ParameterDirection direction)
            : this(parameterName, type, 0, obj, direction)
        {
        }

        /// <summary>
        /// 构造参数（带长度）
        /// </summary>
        public OracleParameter(string parameterName, OracleDbType type, int size, object obj, ParameterDirection direction)
        {
            this.ParameterName = parameterName;
            this.OracleDbType = type;
            // Nothing in this stub reads Size, whereas ODP.NET uses it to size the buffers for
            // output values.
            this.Size = size;
            this.Value = obj;
            this.Direction = direction;
        }

        /// <summary>参数名（可带前导 ':'）</summary>
        public string ParameterName { get; set; }

        /// <summary>Oracle 类型</summary>
        public OracleDbType OracleDbType { get; set; }

        /// <summary>值</summary>
        public object Value { get; set; }

        /// <summary>方向</summary>
        public ParameterDirection Direction { get; set; }

        /// <summary>长度</summary>
        public int Size { get; set; }

        /// <summary>DbType（未使用）</summary>
        public DbType DbType { get; set; }

        /// <summary>可空</summary>
        public bool IsNullable { get; set; } = true;

        /// <summary>源列（未使用）</summary>
        public string SourceColumn { get; set; }

        /// <summary>源版本（未使用）</summary>
        public DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        /// <summary>
        /// 去掉前导 ':' 的名字
        /// </summary>
        internal string BareName
        {
            get { return (this.ParameterName ?? string.Empty).TrimStart(':'); }
        }

        /// <summary>
        /// 对应的 Npgsql 类型（值为 NULL 时也要明确类型）
        /// </summary>
        internal NpgsqlDbType NpgsqlType
        {
            get
            {
                switch (this.OracleDbType)
                {
                    case OracleDbType.Int32:
                        return NpgsqlDbType.Integer;
                    case OracleDbType.Decimal:
                        return NpgsqlDbType.Numeric;
                    case OracleDbType.Date:
                    case OracleDbType.TimeStamp:
                        return NpgsqlDbType.Timestamp;
                    default:
                        return NpgsqlDbType.Varchar;
                }
            }
        }

        /// <summary>
        /// 按声明的类型转换值（如 Oracle 所做）：'' 与 null 为 DBNull，枚举取其数值，Date 截到整秒
        /// </summary>
        internal object CoercedValue()
        {
            object v = this.Value;
            if (v == null || v is DBNull)
            {
                return DBNull.Value;
            }
            if (v is Enum)
            {
                v = Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string s = v as string;
            switch (this.OracleDbType)
            {
                case OracleDbType.Int32:
                    if (s != null)
                    {
                        return s.Trim().Length == 0 ? (object)DBNull.Value : Convert.ToInt32(decimal.Parse(s.Trim(), NumberStyles.Float, inv));
                    }
                    return Convert.ToInt32(v, inv);
                case OracleDbType.Decimal:
                    if (s != null)
                    {
                        return s.Trim().Length == 0 ? (object)DBNull.Value : decimal.Parse(s.Trim(), NumberStyles.Float, inv);
                    }
                    return Convert.ToDecimal(v, inv);
                case OracleDbType.Date:
                case OracleDbType.TimeStamp:
                    if (s != null && s.Trim().Length == 0)
                    {
                        return DBNull.Value;
                    }
                    DateTime d = v is DateTimeOffset ? ((DateTimeOffset)v).LocalDateTime : Convert.ToDateTime(v, inv);
                    if (d.Kind == DateTimeKind.Utc)
                    {
                        d = d.ToLocalTime();
                    }
                    if (this.OracleDbType == OracleDbType.Date)
                    {
                        d = d.AddTicks(-(d.Ticks % TimeSpan.TicksPerSecond));
                    }
                    return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
                default:
                    s = Convert.ToString(v, inv);
                    return string.IsNullOrEmpty(s) ? (object)DBNull.Value : s;
            }
        }
    }

    /// <summary>
    /// 命令的参数集合（只保存引用，调用方可在多个命令间重用参数数组）
    /// </summary>
    public class OracleParameterCollection
    {
        /// <summary>参数（内部）</summary>
        internal readonly List<OracleParameter> Items = new List<OracleParameter>();

        /// <summary>
        /// 添加参数
        /// </summary>
        public OracleParameter Add(OracleParameter parameter)
        {
            this.Items.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// 添加多个参数
        /// </summary>
        public void AddRange(IEnumerable<OracleParameter> parameters)
        {
            if (parameters != null)
            {
                this.Items.AddRange(parameters);
            }
        }
    }
}
