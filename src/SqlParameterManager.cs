using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// This class manages the SqlParameters that are passed to stored procedures.
    /// </summary>
    public class SqlParameterManager
    {
        #region Private Properties
        protected SqlParameterCollection _parameterCollection;    
        private List<SqlParameter> _parameters;
        /// <summary>
        /// The three flags are read when a parameter is added, so changing them later does not
        /// alter values already stored in _parameters.
        /// </summary>
        protected bool _convertEmptyValuesToDbNull = false;
        protected bool _convertMinValuesToDbNull = false;
        protected bool _convertMaxValuesToDbNull = false;
        protected bool _autoCloseConnection = true;
        #endregion
        #region Init
        /// <summary>
        /// Creates an empty parameter manager.
        /// </summary>
        public SqlParameterManager()
        {            
            _parameters = new List<SqlParameter>();
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Clears out all of the parameters on the parameter manager.
        /// </summary>
        public void Clear()
        {
            _parameters.Clear();
        }

        /// <summary>
        /// Adds a parameter with the specified name, data type, and value.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="value">Parameter value.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Input;
            param.ParameterName = name;
            param.SqlDbType = type;
            // This overload never turns zero into DBNull; only the overloads that take
            // convertZeroToDBNull do.
            param.Value = PrepareSqlValue(value);
            _parameters.Add(param);
            return param;
        }
        /// <summary>
        /// Adds a parameter with the specified name, data type, value, and whether to convert a zero value to a DBNull.Value
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="value">Parameter value.</param>
        /// <param name="convertZeroToDBNull">Convert zero to a DBNUll.Value.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value, bool convertZeroToDBNull)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Input;
            param.ParameterName = name;
            param.SqlDbType = type;
            param.Value = PrepareSqlValue(value, convertZeroToDBNull);
            _parameters.Add(param);
            return param;
        }
        /// <summary>
        /// Adds a parameter with the specified name, data type, value, and whether to convert a zero value to a DBNull.Value
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="value">Parameter value.</param>
        /// <param name="convertZeroToDBNull">Convert zero to a DBNUll.Value.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddParameter(string name, DbType type, object value, bool convertZeroToDBNull)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Input;
            param.ParameterName = name;
            // Setting DbType also sets SqlDbType to the matching value, so this overload accepts
            // provider-neutral types.
            param.DbType = type;
            param.Value = PrepareSqlValue(value, convertZeroToDBNull);
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Adds a parameter with the specified name, data type, value and size.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="value">Parameter value.</param>
        /// <param name="size">Size of the value for the data type.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value, int size)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Input;
            param.ParameterName = name;
            param.SqlDbType = type;
            // For variable-length types Size caps the data sent, so a longer value is truncated to
            // it.
            param.Size = size;
            param.Value = PrepareSqlValue(value);
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        ///  Adds a parameter with the specified name, data type, value and paramater direction.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="value">Parameter value.</param>
        /// <param name="direction">Parameter direction..</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value, ParameterDirection direction)
        {
            SqlParameter param = new SqlParameter();
            // Direction is taken as given. For InputOutput the value still passes through
            // PrepareSqlValue.
            param.Direction = direction;
            param.ParameterName = name;
            param.SqlDbType = type;
            param.Value = PrepareSqlValue(value);
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Adds a parameter with the specified name, data type, value, size, and direction.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="value">Parameter value.</param>
        /// <param name="size">Size of the value for the data type.</param>
        /// <param name="direction">Parameter direction.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddParameter(string name, SqlDbType type, object value, int size, ParameterDirection direction)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = direction;
            param.ParameterName = name;
            param.SqlDbType = type;
            param.Size = size;
            param.Value = PrepareSqlValue(value);
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Adds an existing parameter created outside of the context of this class itself.
        /// </summary>
        /// <param name="parameter">The parameter to add.</param>
        public void AddParameter(SqlParameter parameter)
        {
            // Added as is; no flag conversion is applied to its Value.
            _parameters.Add(parameter);
        }

        /// <summary>
        /// Adds an output parameter that can be used to retrieve the output value from a stored procedure.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddOutputParameter(string name, SqlDbType type)
        {
            SqlParameter param = new SqlParameter();
            // No Value is set here. The server fills it after execution, and it is read back
            // through the returned parameter.
            param.Direction = ParameterDirection.Output;
            param.ParameterName = name;
            param.SqlDbType = type;
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Adds an output parameter that can be used to retrieve the output value from a stored procedure.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter data type.</param>
        /// <param name="size">Size of the value for the data type.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddOutputParameter(string name, SqlDbType type, int size)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Output;
            param.ParameterName = name;
            param.SqlDbType = type;
            param.Size = size;
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Adds a return value parameter to the param manager.
        /// </summary>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddReturnValueParameter()
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.ReturnValue;

            // The name is fixed, so adding two return value parameters gives two entries with the
            // same name.
            param.ParameterName = "@ReturnValue";
            param.SqlDbType = SqlDbType.Int;

            _parameters.Add(param);
            return param;
        }
        /// <summary>
        /// Adds a parameter of a stream, stored as an image data type.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Input Stream to store in a table.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddStreamParameter(string name, System.IO.Stream value)
        {
            return AddStreamParameter(name, value, SqlDbType.Image);
        }

        /// <summary>
        /// Adds a parameter of a stream with the specified binary data type.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Input Stream to store in a table.</param>
        /// <param name="type">Specify if it's an SqlDbType.Image or SqlDbType.Binary</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddStreamParameter(string name, System.IO.Stream value, SqlDbType type)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Input;
            param.ParameterName = name;
            param.SqlDbType = type;
            // Rewinds so the whole stream is copied whatever its current position. A stream that
            // cannot seek throws NotSupportedException here.
            value.Position = 0;
            byte[] inputBytes = new byte[value.Length];
            value.ReadExactly(inputBytes, 0, inputBytes.Length);
            // The bytes are stored as is; the conversion flags do not apply to streams.
            param.Value = inputBytes;
            _parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Adds a parameter of a string to upload SQL Server's "text" data type
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Input string to store in a "text" data type field.</param>
        /// <returns>The parameter that was added.</returns>
        public SqlParameter AddTextParameter(string name, string value)
        {
            SqlParameter param = new SqlParameter();
            param.Direction = ParameterDirection.Input;
            param.ParameterName = name;
            param.SqlDbType = SqlDbType.Text;
            // With ConvertEmptyValuesToDbNull set, an empty string is stored as DBNull instead of
            // empty text.
            param.Value = PrepareSqlValue(value);
            _parameters.Add(param);
            return param;
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Returns the value to store in a parameter. Empty, minimum, maximum or zero values
        /// are converted to DBNull.Value when the matching option is set; all other values are returned unchanged.
        /// </summary>
        /// <param name="value"></param>
        private object PrepareSqlValue(object value)
        {
            // Zero conversion is off on this path, while empty, min and max conversion still
            // follow the flags.
            return PrepareSqlValue(value, false);
        }
        private object PrepareSqlValue(object value, bool convertZeroToDBNull)
        {
            // A null value matches none of the type tests below and comes back as DBNull from
            // the last else.
            if (value is string)
            {
                if ((_convertEmptyValuesToDbNull) && ((string)value == string.Empty))
                    return System.DBNull.Value;
                else
                    return value;
            }

            // Guid.Empty counts as an empty value and is governed by the same flag as empty
            // strings.
            if (value is System.Guid)
            {
                if ((this._convertEmptyValuesToDbNull) && ((System.Guid)value == System.Guid.Empty))
                    return System.DBNull.Value;
                else
                    return value;
            }

            if (value is DateTime)
            {
                if ((_convertMinValuesToDbNull) && ((DateTime)value == DateTime.MinValue))
                    return DBNull.Value;
                else if ((_convertMaxValuesToDbNull) && ((DateTime)value == DateTime.MaxValue))
                    return DBNull.Value;
                else
                    return value;
            }

            // Each test matches only the exact boxed type. A boxed Byte, for instance, reaches
            // none of the branches and comes back unchanged.
            if (value is Int16)
            {
                // && binds tighter than ||, so each flag guards only its own comparison. For
                // example, with just the max flag set, 32767 becomes DBNull and -32768 does not.
                if ((_convertMinValuesToDbNull) && ((Int16)value == Int16.MinValue) || (_convertMaxValuesToDbNull) && ((Int16)value == Int16.MaxValue) || convertZeroToDBNull && ((Int16)value == 0))
                    return DBNull.Value;
                else
                    return value;
            }

            if (value is Int32)
            {
                if ((_convertMinValuesToDbNull) && ((Int32)value == Int32.MinValue) || (_convertMaxValuesToDbNull) && ((Int32)value == Int32.MaxValue) || convertZeroToDBNull && ((Int32)value == 0))
                    return DBNull.Value;
                else
                    return value;
            }

            if (value is Int64)
            {
                if ((_convertMinValuesToDbNull) && ((Int64)value == Int64.MinValue) || (_convertMaxValuesToDbNull) && ((Int64)value == Int64.MaxValue) || convertZeroToDBNull && ((Int64)value == 0))
                    return DBNull.Value;
                else
                    return value;
            }

            if (value is float)
            {
                // float.MinValue is the most negative float, not the smallest positive one. Both
                // 0.0 and -0.0 compare equal to 0.
                if ((_convertMinValuesToDbNull) && ((float)value == float.MinValue) || (_convertMaxValuesToDbNull) && ((float)value == float.MaxValue) || convertZeroToDBNull && ((float)value == 0))
                    return DBNull.Value;
                else
                    return value;
            }

            if (value is Double)
            {
                if ((_convertMinValuesToDbNull) && ((Double)value == Double.MinValue) || (_convertMaxValuesToDbNull) && ((Double)value == Double.MaxValue) || convertZeroToDBNull && ((Double)value == 0))
                    return DBNull.Value;
                else
                    return value;
            }

            if (value is Decimal)
            {
                // Decimal equality ignores scale, so 0.00m equals new Decimal(0) and becomes
                // DBNull when zero conversion is on.
                if ((_convertMinValuesToDbNull) && ((Decimal)value == Decimal.MinValue) || (_convertMaxValuesToDbNull) && ((Decimal)value == Decimal.MaxValue) || convertZeroToDBNull && ((Decimal)value == (new Decimal(0))))
                    return DBNull.Value;
                else
                    return value;
            }
            else
                return value ?? DBNull.Value;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets a value to convert empty values to a DBNull.Value.
        /// </summary>
        public bool ConvertEmptyValuesToDbNull
        {
            // Covers empty strings and Guid.Empty only; null always becomes DBNull.
            get { return _convertEmptyValuesToDbNull; }
            set { _convertEmptyValuesToDbNull = value; }
        }


        /// <summary>
        /// Gets or sets a value to convert MinValue values to a DBNull.Value
        /// </summary>
        public bool ConvertMinValuesToDbNull
        {
            // Applies to DateTime and the numeric types, not to strings or Guid.
            get { return _convertMinValuesToDbNull; }
            set { _convertMinValuesToDbNull = value; }
        }

        /// <summary>
        /// Gets or sets a value to convert MaxValue values to a DBNull.Value
        /// </summary>
        public bool ConvertMaxValuesToDbNull
        {
            // Applies to the same types as the min flag, DateTime.MaxValue included.
            get { return _convertMaxValuesToDbNull; }
            set { _convertMaxValuesToDbNull = value; }
        }

        /// <summary>
        /// A collection of SqlParameters.
        /// </summary>
        public SqlParameterCollection Parameters
        {
            get
            {
                // Copies: a SqlParameter joins one collection only, and ToArray's must stay free to
                // join a command.
                _parameterCollection = new SqlCommand().Parameters;
                foreach (SqlParameter param in _parameters)
                {
                    _parameterCollection.Add((SqlParameter)((ICloneable)param).Clone());
                }
                return _parameterCollection;
            }
        }

        #endregion
        #region Utility Methods
        /// <summary>
        /// Clears the existing parameters and drops the parameter collection.
        /// </summary>
        public void Reset()
        {
            // Clears the list in place; arrays returned by earlier ToArray calls keep their
            // contents.
            if (_parameters != null)
            {
                _parameters.Clear();
            }
            if (_parameterCollection != null)
            {
                _parameterCollection = null;
            }
        }

        /// <summary>
        /// Returns the parameters as an array.
        /// </summary>
        /// <returns>An array of SqlParameters</returns>
        public SqlParameter[] ToArray()
        {
            // Each call gives a new array holding the same SqlParameter objects. A SqlParameter
            // can belong to only one SqlParameterCollection at a time, so the array can back one
            // command until that command's parameters are cleared.
            return _parameters.ToArray();
        }
        #endregion
    }
}
