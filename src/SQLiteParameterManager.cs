using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Collections.Generic;

namespace BRABENOR.DBUtility
{ 
    /// <summary>
    /// Builds SQLiteParameter instances and keeps them in the order they were added. The conversion
    /// flags are read when a value is added, so changing a flag later does not alter parameters
    /// already held.
    /// </summary>
    public class SQLiteParameterManager
    {
        protected DbParameterCollection _parameterCollection;
        /// <summary>
        /// Duplicate names are not checked, so adding the same name twice keeps both parameters.
        /// </summary>
        private List<DbParameter> _parameters;

        /// <summary>
        /// All conversion flags start false, so values pass through unchanged until a caller turns
        /// a flag on.
        /// </summary>
        protected bool _convertEmptyValuesToDbNull = false;
        protected bool _convertMinValuesToDbNull = false;
        protected bool _convertMaxValuesToDbNull = false;
        protected bool _autoCloseConnection = true;

        /// <summary>
        /// Initialize a new instance of the SQLiteParameterManager class.
        /// </summary>
        public SQLiteParameterManager()
        {
            _parameters = new List<DbParameter>();
        }

        /// <summary>
        /// Removes all of the parameters and their associated values from the SQLiteParameterManager instance.
        /// </summary>
        public void Clear()
        {
            // Only the list is emptied. The conversion flags keep their current settings.
            _parameters.Clear();
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <return>SqlParameter</return>
        public DbParameter AddParameter(string name, DbType type, object value)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Input;
            parameter.ParameterName = name;
            parameter.DbType = type;
            // The value is converted now, using the flag settings in force at this call.
            parameter.Value = PrepareSqlValue(value);

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <param name="convertZeroToDBNull">Do we convert numeric zeroes to DBNull.</param>
        /// <return>DbParameter</return>
        public DbParameter AddParameter(string name, DbType type, object value, bool convertZeroToDBNull)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Input;
            parameter.ParameterName = name;
            parameter.DbType = type;
            // Zero conversion applies to this parameter only; there is no instance-wide zero flag.
            // Example: value 0 as Int32 with convertZeroToDBNull true stores DBNull.Value, while
            // the three-argument overload stores 0.
            parameter.Value = PrepareSqlValue(value, convertZeroToDBNull);

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <param name="size">Parameter size.</param>
        /// <return>DbParameter</return>
        public DbParameter AddParameter(string name, DbType type, object value, int size)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Input;
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Size = size;
            parameter.Value = PrepareSqlValue(value);

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <param name="direction">Parameter direction.</param>
        /// <return>DbParameter</return>
        public DbParameter AddParameter(string name, DbType type, object value, ParameterDirection direction)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = direction;
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = PrepareSqlValue(value);

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <param name="size">Parameter size.</param>
        /// <param name="direction">Parameter direction.</param>
        /// <return>DbParameter</return>
        public DbParameter AddParameter(string name, DbType type, object value, int size, ParameterDirection direction)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = direction;
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Size = size;
            parameter.Value = PrepareSqlValue(value);

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Adds an DbParameter to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="parameter">SQLiteParameter being added to the collection.</param>
        public void AddParameter(DbParameter parameter)
        {
            // The parameter is stored as given, and its Value does not pass through the conversion
            // flags.
            _parameters.Add(parameter);
        }

        /// <summary>
        /// Creates a new instance of an SQLiteParameter, with the properties set as ParameterDirection.Output and AddWithValue.DBNull,
        /// and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <return>DbParameter</return>
        public DbParameter AddOutputParameter(string name, DbType type)
        {
            // No Value is set, so the conversion flags play no part for output parameters.
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Output;
            parameter.ParameterName = name;
            parameter.DbType = type;

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an SQLiteParameter, and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="type">Parameter type.</param>
        /// <param name="size">Parameter size.</param>
        /// <return>DbParameter</return>
        public DbParameter AddOutputParameter(string name, DbType type, int size)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Output;
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Size = size;

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Create a parameter that can host the return value of a command.
        /// </summary>
        /// <return>DbParameter</return>
        public DbParameter AddReturnValueParameter()
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.ReturnValue;
            // The name and type are fixed, so calling this twice adds two parameters with the same
            // name.
            parameter.ParameterName = "@ReturnValue";
            parameter.DbType = DbType.Int32;

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <return>DbParameter</return>
        public DbParameter AddStreamParameter(string name, System.IO.Stream value)
        {
            return AddStreamParameter(name, value, DbType.Binary);
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <param name="type">Parameter type.</param>
        /// <return>DbParameter</return>
        public DbParameter AddStreamParameter(string name, System.IO.Stream value, DbType type)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Input;
            parameter.ParameterName = name;
            parameter.DbType = type;

            // The stream is rewound so the whole content is copied wherever the caller left the
            // position. The stream must therefore be seekable, and a null stream throws here.
            // Example: a 10-byte stream positioned at 10 still yields 10 bytes.
            value.Position = 0;
            byte[] bytes = new byte[value.Length];
            value.ReadExactly(bytes, 0, bytes.Length);

            // The bytes bypass PrepareSqlValue, so an empty stream gives an empty byte array and
            // never DBNull.
            parameter.Value = bytes;

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Creates a new instance of an DbParameter and adds it to the collection held by SQLiteParameterManager.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Value of the parameter to add to the command.</param>
        /// <return>DbParameter</return>
        public DbParameter AddTextParameter(string name, string value)
        {
            DbParameter parameter = new SQLiteParameter();
            parameter.Direction = ParameterDirection.Input;
            parameter.ParameterName = name;
            // Text is always typed AnsiString. A null value is stored as null, and an empty string
            // becomes DBNull only when ConvertEmptyValuesToDbNull is on.
            parameter.DbType = DbType.AnsiString;
            parameter.Value = PrepareSqlValue(value);

            _parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Prepare a sql value parameter.
        /// </summary>
        /// <param name="value">Incoming parameter from the calling method.</param>
        private object PrepareSqlValue(object value)
        {
            return PrepareSqlValue(value, false);
        }

        /// <summary>
        /// Prepare a sql value parameter.
        /// </summary>
        /// <param name="value">Incoming parameter from the calling method.</param>
        private object PrepareSqlValue(object value, bool convertZeroToDBNull)
        {
            if(value is string)
            {
                // The match is exact equality, so whitespace-only strings are kept.
                if(ConvertEmptyValuesToDbNull && ((string)value) == String.Empty)
                {
                    return DBNull.Value;
                }
                return value;
            }

            if(value is Guid)
            {
                if(ConvertEmptyValuesToDbNull && ((Guid)value) == Guid.Empty)
                {
                    return DBNull.Value;
                }
                return value;
            }

            if(value is DateTime)
            {
                // DateTime equality compares ticks only, so MinValue of any Kind matches.
                if((ConvertMinValuesToDbNull && ((DateTime)value) == DateTime.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((DateTime)value) == DateTime.MaxValue))
                {
                    return DBNull.Value;
                }
                return value;
            }

            // Any one true condition yields DBNull. Min and max come from instance flags, but zero
            // only from the argument passed to this call.
            if(value is Int16)
            {
                if((ConvertMinValuesToDbNull && ((Int16)value) == Int16.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((Int16)value) == Int16.MaxValue)
                   ||
                   (convertZeroToDBNull && ((Int16)value) == 0))
                {
                    return DBNull.Value;
                }
                return value;
            }

            if(value is Int32)
            {
                if((ConvertMinValuesToDbNull && ((Int32)value) == Int32.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((Int32)value) == Int32.MaxValue)
                   ||
                   (convertZeroToDBNull && ((Int32)value) == 0))
                {
                    return DBNull.Value;
                }
                return value;
            }

            if(value is Int64)
            {
                if((ConvertMinValuesToDbNull && ((Int64)value) == Int64.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((Int64)value) == Int64.MaxValue)
                   ||
                   (convertZeroToDBNull && ((Int64)value) == 0))
                {
                    return DBNull.Value;
                }
                return value;
            }

            if(value is Single)
            {
                // The comparisons are exact, so NaN never matches and is passed through. Negative
                // zero equals 0, so it also becomes DBNull when zero conversion is requested.
                if((ConvertMinValuesToDbNull && ((Single)value) == Single.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((Single)value) == Single.MaxValue)
                   ||
                   (convertZeroToDBNull && ((Single)value) == 0))
                {
                    return DBNull.Value;
                }
                return value;
            }

            if(value is Double)
            {
                if((ConvertMinValuesToDbNull && ((Double)value) == Double.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((Double)value) == Double.MaxValue)
                   ||
                   (convertZeroToDBNull && ((Double)value) == 0.0))
                {
                    return DBNull.Value;
                }
                return value;
            }

            // Decimal equality ignores scale, so 0.00m counts as zero.
            if(value is Decimal)
            {
                if((ConvertMinValuesToDbNull && ((Decimal)value) == Decimal.MinValue)
                   ||
                   (ConvertMaxValuesToDbNull && ((Decimal)value) == Decimal.MaxValue)
                   ||
                   (convertZeroToDBNull && ((Decimal)value) == 0))
                {
                    return DBNull.Value;
                }
                return value;
            }

            // Byte, unsigned integers, bool and DBNull reach this line unchanged. Example: (byte)0
            // with convertZeroToDBNull true stays 0.
            return value;
        }

        /// <summary>
        /// Do we convert empty values to DbNull.
        /// </summary>
        public bool ConvertEmptyValuesToDbNull
        {
            get 
            { 
                return _convertEmptyValuesToDbNull; 
            }
            set 
            { 
                _convertEmptyValuesToDbNull = value; 
            }
        }

        /// <summary>
        /// Do we convert MinValues to DbNull.
        /// </summary>
        public bool ConvertMinValuesToDbNull
        {
            get 
            { 
                return _convertMinValuesToDbNull; 
            }
            set 
            { 
                _convertMinValuesToDbNull = value; 
            }
        }

        /// <summary>
        /// Do we convert MaxValues to DbNull.
        /// </summary>
        public bool ConvertMaxValuesToDbNull
        {
            get 
            { 
                return _convertMaxValuesToDbNull; 
            }
            set 
            { 
                _convertMaxValuesToDbNull = value; 
            }
        }

        /// <summary>
        /// The parameters held by this instance of a SQLiteParameterManager class.
        /// </summary>
        public DbParameterCollection Parameters
        {
            get 
            { 
                _parameterCollection = new SQLiteCommand().Parameters;
                _parameterCollection.AddRange(_parameters.ToArray());
                return _parameterCollection; 
            }
        }

        /// <summary>
        /// Resets the values of this object to defaults.
        /// </summary>
        public void Reset()
        {
            if (_parameters != null)
            {
                _parameters.Clear();
            }

            if(_parameterCollection != null)
            {
                _parameterCollection = null;
            }
            _convertEmptyValuesToDbNull = false;
            _convertMinValuesToDbNull = false;
            _convertMaxValuesToDbNull = false;
        }


        /// <summary>
        /// Get all params as an array.
        /// </summary>
        public DbParameter[] ToArray()
        {
            // This returns a new array, so later Add or Clear calls do not change an array already
            // handed out. The parameter objects themselves are shared.
            return _parameters.ToArray();
        }
    }
}
