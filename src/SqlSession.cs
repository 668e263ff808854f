/*
 * Collects SQL text and a list of SqlParameter objects so a caller can build a statement step by
 * step and hand both to a command later. Text goes in through AppendSqlStatement and is read back
 * through Sql. Parameters go in through the AddParameter family and are read back through ToArray
 * or SqlParameters. Most value-taking overloads pass the value through PrepareSqlValue, which
 * reads three instance flags, so set those flags before adding the parameters they should affect.
 * Clear drops only the parameters, while Reset drops the text as well.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace BRABENOR.DBUtility
{
    public class SqlSession : ISqlSession
    {
        StringBuilder _sql;
        List<SqlParameter> _parameters = null;
        public SqlSession()
        {
            _sql = new StringBuilder();
            _parameters = new List<SqlParameter>();
        }

        /// <summary>
        /// Appends without adding a separator, so "SELECT *" followed by "FROM t" yields "SELECT
        /// *FROM t"; callers supply their own spacing.
        /// </summary>
        public void AppendSqlStatement(string sqlStatement)
        {
            _sql.Append(sqlStatement);
        }
        /// <summary>
        /// Leaves the accumulated SQL text in place; use Reset to empty both.
        /// </summary>
        public void Clear()
        {
            _parameters.Clear();
        }
        /// <summary>
        /// Calls PrepareSqlValue without the zero rule, so a numeric 0 stays 0 while null becomes
        /// DBNull.
        /// </summary>
        public SqlParameter AddParameter(string name, SqlDbType type, object value)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            p.SqlDbType = type;
            p.Value = PrepareSqlValue(value);
            _parameters.Add(p);
            return p;
        }
        /// <summary>
        /// 如果value为空自动设为DBNull.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="convertZeroToDBNull">如果value为0,设为DBNull.</param>
        /// <returns></returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value, bool convertZeroToDBNull)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            p.SqlDbType = type;
            // With convertZeroToDBNull true, a 0 of type Int16, Int32, Int64, Single, Double or
            // Decimal becomes DBNull; strings, dates and Guids ignore this argument.
            p.Value = PrepareSqlValue(value, convertZeroToDBNull);
            _parameters.Add(p);
            return p;
        }
        /// <summary>
        /// 如果value为空,设为DBNull.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="convertZeroToDBNull">如果value为0,设为DBNull.</param>
        /// <returns></returns>
        public SqlParameter AddParameter(string name, DbType type, object value, bool convertZeroToDBNull)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            // Sets DbType instead of SqlDbType, and SqlParameter derives its SqlDbType from it, so
            // a value from DbType_SQLite.GetSqlDbType can be passed here.
            p.DbType = type;
            p.Value = PrepareSqlValue(value, convertZeroToDBNull);
            _parameters.Add(p);
            return p;
        }
        public SqlParameter AddParameter(string name, SqlDbType type, object value, int size)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            p.SqlDbType = type;
            // Size limits the data sent for variable-length types such as NVarChar or VarBinary.
            p.Size = size;
            p.Value = PrepareSqlValue(value);
            _parameters.Add(p);
            return p;
        }
        public SqlParameter AddParameter(string name, SqlDbType type, object value, ParameterDirection direction)
        {
            SqlParameter p = new SqlParameter();
            // With Output or InputOutput, the server's value is read from this parameter's Value
            // after execution, which is why the object is returned.
            p.Direction = direction;
            p.ParameterName = name;
            p.SqlDbType = type;
            p.Value = PrepareSqlValue(value);
            _parameters.Add(p);
            return p;
        }
        /// <summary>
        /// 添加一个输入参数
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="size"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value, int size, ParameterDirection direction)
        {
            // The direction is taken from the argument, so this overload can add output parameters
            // as well as input ones.
            SqlParameter p = new SqlParameter();
            p.Direction = direction;
            p.ParameterName = name;
            p.SqlDbType = type;
            p.Size = size;
            p.Value = PrepareSqlValue(value);
            _parameters.Add(p);
            return p;
        }
        /// <summary>
        /// 添加一个parameter到ParameterList
        /// </summary>
        /// <param name="parameter"></param>
        public void AddParameter(SqlParameter parameter)
        {
            // Added as given: PrepareSqlValue is not applied, so neither the null handling nor the
            // conversion flags affect it.
            _parameters.Add(parameter);
        }
        public SqlParameter AddOutputParameter(string name, SqlDbType type)
        {
            // No Value is assigned; the caller reads Value from the returned object after the
            // command runs.
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Output;
            p.ParameterName = name;
            p.SqlDbType = type;
            _parameters.Add(p);
            return p;
        }
        public SqlParameter AddOutputParameter(string name, SqlDbType type, int size)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Output;
            p.ParameterName = name;
            p.SqlDbType = type;
            // Variable-length output types such as NVarChar need a nonzero Size to hold the
            // returned data.
            p.Size = size;
            _parameters.Add(p);
            return p;
        }
        public SqlParameter AddReturnValueParameter()
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.ReturnValue;
            // The name is fixed, so calling this twice puts two parameters with the same name in
            // the list.
            p.ParameterName = "@ReturnValue";
            p.SqlDbType = SqlDbType.Int;
            _parameters.Add(p);
            return p;
        }

        public SqlParameter AddStreamParameter(string name, Stream value)
        {
            // Defaults to Image, a binary type.
            return AddStreamParameter(name, value, SqlDbType.Image);
        }
        public SqlParameter AddStreamParameter(string name, Stream value, SqlDbType type)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            p.SqlDbType = type;
            // Rewinding to 0 sends the whole stream regardless of where the caller left it, and
            // requires a seekable stream; a null stream throws here.
            value.Position = 0;
            byte[] b = new byte[value.Length];
            // Reads until the buffer that was sized from Length is full.
            value.ReadExactly(b, 0, b.Length);
            // If the stream ends before Length bytes arrive, ReadExactly throws
            // EndOfStreamException and no parameter is added. The stream is left at its end. The
            // bytes skip PrepareSqlValue, so an empty stream becomes an empty array, not DBNull.
            p.Value = b;
            _parameters.Add(p);
            return p;
        }

        public SqlParameter AddTextParameter(string name, string value)
        {
            SqlParameter p = new SqlParameter();
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            // An empty string becomes DBNull only when ConvertEmptyValuesToDbNull is on.
            p.SqlDbType = System.Data.SqlDbType.Text;
            p.Value = PrepareSqlValue(value);
            _parameters.Add(p);
            return p;
        }

        //是否转换值为空参数
        object PrepareSqlValue(object value)
        {
            // The single-argument form never applies the zero rule.
            return PrepareSqlValue(value, false);
        }
        //转换值为空参数
        object PrepareSqlValue(object value, bool convertZeroToDBNull)
        {
            // A null value matches none of the type tests below and falls through to the last
            // else, which returns DBNull for it.
            if (value is string)
            {
                // Empty strings and Guid.Empty follow ConvertEmptyValuesToDbNull; whitespace-only
                // strings are kept as they are.
                if (ConvertEmptyValuesToDbNull && (string)value == string.Empty)
                {
                    return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Guid)
            {
                if (ConvertEmptyValuesToDbNull && (Guid)value == Guid.Empty)
                {
                    return DBNull.Value;
                }
                else
                    return value;
            }
            //我们这里讨论日期与数字，而且依据ms-help的定义，为了编程语言良好的接收，我们把
            //最大值与最小值都视为空,这里也可以考虑采用Nullable<实现在数据库里的空值为空时初始了DbNull.Value.
            else if (value is DateTime)
            {
                // && binds tighter than ||, so each flag guards only its own comparison: with only
                // ConvertMaxValuesToDbNull on, DateTime.MaxValue becomes DBNull while
                // DateTime.MinValue is returned unchanged.
                if (ConvertMinValuesToDbNull && (DateTime)value == DateTime.MinValue || ConvertMaxValuesToDbNull && (DateTime)value == DateTime.MaxValue)
                {
                    return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Int16)
            {
                // The tests match the exact boxed type, so a boxed Int32 never enters this Int16
                // branch; -32768 and 32767 become DBNull only when their flag is on.
                if (
                    ConvertMinValuesToDbNull && (Int16)value == Int16.MinValue ||
                    ConvertMaxValuesToDbNull && (Int16)value == Int16.MaxValue ||
                    convertZeroToDBNull && (Int16)value == 0)
                {
                    return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Int32)
            {
                if (
                    ConvertMinValuesToDbNull && (Int32)value == Int32.MinValue ||
                    ConvertMaxValuesToDbNull && (Int32)value == Int32.MaxValue ||
                    convertZeroToDBNull && (Int32)value==0)
                {
                        return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Int64)
            {
                if (
                    ConvertMinValuesToDbNull && (Int64)value == Int64.MinValue ||
                    ConvertMaxValuesToDbNull && (Int64)value == Int64.MaxValue ||
                    convertZeroToDBNull && (Int64)value == 0)
                {
                        return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Single)
            {
                // Single.MinValue is the most negative finite float, not the smallest positive
                // one, so only that exact extreme is converted.
                if (
                    ConvertMinValuesToDbNull && (Single)value == Single.MinValue ||
                    ConvertMaxValuesToDbNull && (Single)value == Single.MaxValue ||
                    convertZeroToDBNull && (Single)value == 0.0f)
                {
                        return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Double)
            {
                if (
                    ConvertMinValuesToDbNull && (Double)value == Double.MinValue ||
                    ConvertMaxValuesToDbNull && (Double)value == Double.MaxValue ||
                    convertZeroToDBNull && (Double)value == 0.0d)
                {
                        return DBNull.Value;
                }
                else
                    return value;
            }
            else if (value is Decimal)
            {
                if (
                    ConvertMinValuesToDbNull && (Decimal)value == Decimal.MinValue ||
                    ConvertMaxValuesToDbNull && (Decimal)value == Decimal.MaxValue ||
                    convertZeroToDBNull && (Decimal)value == 0)
                {
                        return DBNull.Value;
                }
                else
                    return value;
            }
            else
                return value ?? DBNull.Value;
        }


        //SQl语句参数转换相关属性
        protected bool _convertEmptyValuesToDbNull = false;
        /// <summary>
        /// Off by default; when on, empty strings and Guid.Empty become DBNull in PrepareSqlValue.
        /// </summary>
        public bool ConvertEmptyValuesToDbNull
        {
            get { return _convertEmptyValuesToDbNull; }
            set { _convertEmptyValuesToDbNull = value; }
        }
        protected bool _convertMinValuesToDbNull = false;
        /// <summary>
        /// Off by default; when on, DateTime.MinValue and the MinValue of Int16, Int32, Int64,
        /// Single, Double and Decimal become DBNull.
        /// </summary>
        public bool ConvertMinValuesToDbNull
        {
            get { return _convertMinValuesToDbNull; }
            set { _convertMinValuesToDbNull = value; }
        }
        protected bool _convertMaxValuesToDbNull = false;
        /// <summary>
        /// Off by default; when on, the MaxValue of DateTime and of the same six numeric types
        /// becomes DBNull.
        /// </summary>
        public bool ConvertMaxValuesToDbNull
        {
            get { return _convertMaxValuesToDbNull; }
            set { _convertMaxValuesToDbNull = value; }
        }

        //关闭连接相关
        protected bool _autoCloseConnection = true;

        public void Reset()
        {
            // Setting Length to 0 empties the builder but keeps its buffer for reuse.
            _sql.Length = 0;
            if (_parameters != null)
            {
                _parameters.Clear();
            }
        }

        public SqlParameter[] ToArray()
        {
            // Copies the list into a new array, so parameters added later do not appear in an
            // array already taken.
            return _parameters.ToArray();
        }

        /// <summary>
        /// 属性
        /// </summary>
        public string Sql
        {
            get
            {
                return _sql.ToString();
            }
        }
        public List<SqlParameter> SqlParameters
        {
            get
            {
                // Returns the live list, unlike ToArray, so changes made through it alter the
                // session's parameters.
                return _parameters;
            }
        }
    }
}
