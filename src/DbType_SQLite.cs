/*
 * Maps database column type names and .NET type descriptions onto each other through static switch
 * lookups that keep no state. Two chains are built from these pieces. strDbTypeToCs turns a type
 * name into a DbType and then into a C# type name. SqlTypeString2CsharpTypeString turns it into a
 * SqlDbType, then a Type, then that Type's Name. The two chains can disagree for one input:
 * "uniqueidentifier" yields "String" through the first and "Object" through the second.
 * GetDbDataTypes lists the 25 names that GetSqlDbType(string) matches by an explicit case.
 */
using System;
using System.Data;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// All members are static and the class has no fields, so calls need no instance and no
    /// particular order.
    /// </summary>
    public class DbType_SQLite
    {
        /// <summary>
        /// 得到所有数据库数据类型，相当于列出列
        /// </summary>
        /// <returns></returns>
        public static string[] GetDbDataTypes()
        {
            // A new array is built on every call, so a caller that edits the result does not
            // change what later calls return; each entry has a matching case in both
            // GetSqlDbType(string) and SqlTypeString2SqlType.
            string[] dbDataTypes = new string[25];
            dbDataTypes[0] = "bigint";
            dbDataTypes[1] = "binary";
            dbDataTypes[2] = "bit";
            dbDataTypes[3] = "char";
            dbDataTypes[4] = "datetime";
            dbDataTypes[5] = "decimal";
            dbDataTypes[6] = "float";
            dbDataTypes[7] = "image";
            dbDataTypes[8] = "int";
            dbDataTypes[9] = "money";
            dbDataTypes[10] = "nchar";
            dbDataTypes[11] = "ntext";
            dbDataTypes[12] = "numeric";
            dbDataTypes[13] = "nvarchar";
            dbDataTypes[14] = "real";
            dbDataTypes[15] = "smalldatetime";
            dbDataTypes[16] = "smallint";
            dbDataTypes[17] = "smallmoney";
            dbDataTypes[18] = "sql_variant";
            dbDataTypes[19] = "text";
            dbDataTypes[20] = "timestamp";
            dbDataTypes[21] = "tinyint";
            dbDataTypes[22] = "uniqueidentifier";
            dbDataTypes[23] = "varbinary";
            dbDataTypes[24] = "varchar";
            return dbDataTypes;
        }
        public static string[] GetDataTypes()
        {
            // Holds seven C# type names as written in source, mixing keywords such as int with
            // framework names such as DateTime; like GetDbDataTypes it allocates a fresh array
            // each time.
            string[] dataTypes = new string[7];
            dataTypes[0] = "int";
            dataTypes[1] = "long";
            dataTypes[2] = "DateTime";
            dataTypes[3] = "decimal";
            dataTypes[4] = "string";
            dataTypes[5] = "float";
            dataTypes[6] = "double";
            return dataTypes;
        }
        /// <summary>
        /// 系统类型转数据库类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static DbType GetSqlDbType(TypeCode type)
        {
            // Unsigned integers map to the signed DbType of the same width, for example UInt16 to
            // Int16 and UInt64 to Int64, while Single and Double both become Double.
            switch (type)
            {
                case TypeCode.Boolean://boolean => bit
                    return System.Data.DbType.Boolean;
                case TypeCode.Byte://byte => binary
                    return System.Data.DbType.Byte;
                case TypeCode.SByte://sbyte 
                    return System.Data.DbType.SByte;
                case TypeCode.Char://char => nchar
                    return System.Data.DbType.StringFixedLength;
                case TypeCode.DateTime://datetime
                    return DbType.DateTime;
                case TypeCode.Decimal://decimal = >money/numeric(numeric)
                    return DbType.Decimal;
                case TypeCode.Double://double
                case TypeCode.Single://single = >real/float
                    return DbType.Double;
                case TypeCode.Int16://small int
                case TypeCode.UInt16:
                    return DbType.Int16;
                case TypeCode.UInt32:
                case TypeCode.Int32://integer
                    return DbType.Int32;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return DbType.Int64;
                // TypeCode.Object covers every reference type other than string and every
                // non-primitive struct such as Guid, and all of them map to Binary.
                case TypeCode.Object://object => blob (sql中的binary large object)
                    return DbType.Binary;
                case TypeCode.String://string
                    return DbType.String;
                // Empty, DBNull and any code not listed above all give Object, which DbTypeToCs
                // later names "Object".
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    return DbType.Object;
                default:
                    return DbType.Object;
            }
          
        }

        /// <summary>
        /// 数据库类型字符串转系统类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static DbType GetSqlDbType(string strDbType)
        {
            // ToLower makes the match case-insensitive, so "NVarChar" and "nvarchar" both give
            // String; a null argument throws NullReferenceException here before any case is tried.
            switch (strDbType.ToLower())
            {
                case "bigint":
                    return DbType.Int64;
                case "binary":
                    return DbType.Binary;
                case "bit":
                    return DbType.Boolean;
                // char and text map to the Ansi (non-Unicode) DbType variants, while nchar, ntext
                // and nvarchar map to the Unicode ones.
                case "char":
                    return DbType.AnsiStringFixedLength;
                case "datetime":
                    return DbType.DateTime;
                case "decimal":
                    return DbType.Decimal;
                case "float":
                    return DbType.Double;
                case "image":
                    return DbType.Binary;
                case "int":
                    return DbType.Int32;
                // money and smallmoney become Currency, which DbTypeToCs turns into "Decimal", the
                // same C# name produced for decimal and numeric.
                case "money":
                    return DbType.Currency;
                case "nchar":
                    return DbType.StringFixedLength;
                case "ntext":
                    return DbType.String;
                case "numeric":
                    return DbType.Decimal;
                case "nvarchar":
                    return DbType.String;
                case "real":
                    return DbType.Single;
                case "smalldatetime":
                    return DbType.DateTime;
                case "smallint":
                    return DbType.Int16;
                case "smallmoney":
                    return DbType.Currency;
                case "sql_variant":
                    return DbType.Object;
                case "text":
                    return DbType.AnsiString;
                // timestamp is treated as binary data, not as a date, so it reaches C# as
                // "Byte[]".
                case "timestamp":
                    return DbType.Binary;
                case "tinyint":
                    return DbType.Byte;
                case "uniqueidentifier":
                    return DbType.Guid;
                case "varbinary":
                    return DbType.Binary;
                case "varchar":
                    return DbType.AnsiString;
                // Any name without a case gives Object, and so "Object" through strDbTypeToCs.
                default:
                    return DbType.Object;
            }
        }

        /// <summary>
        /// 数据库类型到c#类型转换
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns></returns>
        public static string DbTypeToCs(DbType dbType)
        {
            // Returns framework type names rather than C# keywords, for example "Int32" rather
            // than "int". Guid is named "String", and any DbType without a case, such as SByte
            // from GetSqlDbType(TypeCode), gives "UDF".
            switch (dbType)
            {
                case DbType.Int64: return "Int64";
                case DbType.Binary: return "Byte[]";
                case DbType.Boolean: return "Boolean";
                case DbType.AnsiStringFixedLength: return "String";
                case DbType.DateTime: return "DateTime";
                case DbType.Decimal: return "Decimal";
                case DbType.Double: return "Double";
                case DbType.Int32: return "Int32";
                case DbType.Currency: return "Decimal";
                case DbType.StringFixedLength: return "String";
                case DbType.String: return "String";
                case DbType.Single: return "Single";
                case DbType.Int16: return "Int16";
                case DbType.Object: return "Object";
                case DbType.AnsiString: return "String";
                case DbType.Byte: return "Byte";
                case DbType.Guid: return "String";
                default: return "UDF";
            }
        }

        /// <summary>
        /// 数据库类型字符串到cs类型字符串转换
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns></returns>
        public static string strDbTypeToCs(string dbType)
        {
            // Worked example: "TINYINT" lower-cases to "tinyint", becomes DbType.Byte and then
            // "Byte"; an unknown name ends as "Object", and a null name throws inside
            // GetSqlDbType.
            return DbTypeToCs(GetSqlDbType(dbType));
        }

        /// <summary>
        /// SqlDbType转换成c#类型
        /// </summary>
        /// <param name="sqlType"></param>
        /// <returns></returns>
        public static Type SqlType2CsharpType(SqlDbType sqlType)
        {
            // Binary-like types such as Image, VarBinary and Timestamp give typeof(Object) rather
            // than byte[], and UniqueIdentifier gives Object rather than Guid. Any SqlDbType
            // without a case, for example Date or DateTime2, returns null.
            switch (sqlType)
            {
                case SqlDbType.BigInt: return typeof(Int64);
                case SqlDbType.Binary: return typeof(Object);
                case SqlDbType.Bit: return typeof(bool);
                case SqlDbType.Char: return typeof(string);
                case SqlDbType.DateTime: return typeof(DateTime);
                case SqlDbType.Decimal: return typeof(decimal);
                case SqlDbType.Float: return typeof(double);
                case SqlDbType.Image: return typeof(Object);
                case SqlDbType.Int: return typeof(int);
                case SqlDbType.Money: return typeof(decimal);
                case SqlDbType.NChar: return typeof(string);
                case SqlDbType.NText: return typeof(string);
                case SqlDbType.NVarChar: return typeof(string);
                case SqlDbType.Real: return typeof(float);
                case SqlDbType.SmallDateTime: return typeof(DateTime);
                case SqlDbType.SmallInt: return typeof(Int16);
                case SqlDbType.SmallMoney: return typeof(decimal);
                case SqlDbType.Text: return typeof(string);
                case SqlDbType.Timestamp: return typeof(Object);
                case SqlDbType.TinyInt: return typeof(byte);
                case SqlDbType.Udt: return typeof(Object);
                case SqlDbType.UniqueIdentifier: return typeof(Object);
                case SqlDbType.VarBinary: return typeof(Object);
                case SqlDbType.VarChar: return typeof(string);
                case SqlDbType.Variant: return typeof(Object);
                case SqlDbType.Xml: return typeof(Object);
                default: return null;
            }
        }

        /// <summary>
        /// 数据库中提出类型字符串,然后转换成SqlDbType
        /// </summary>
        /// <param name="sqlTypeString"></param>
        /// <returns></returns>
        public static SqlDbType SqlTypeString2SqlType(string sqlTypeString)
        {
            // Variant is the fallback for any name without a case. Unlike GetSqlDbType(string),
            // this match is case-sensitive, so "INT" also ends as Variant, and a null string
            // matches no case and likewise returns Variant.
            SqlDbType type = SqlDbType.Variant;
            switch (sqlTypeString)
            {
                case "int": type = SqlDbType.Int; break;
                case "varchar": type = SqlDbType.VarChar; break;
                case "bit": type = SqlDbType.Bit; break;
                case "datetime": type = SqlDbType.DateTime; break;
                case "decimal": type = SqlDbType.Decimal; break;
                case "float": type = SqlDbType.Float; break;
                case "image": type = SqlDbType.Image; break;
                case "money": type = SqlDbType.Money; break;
                case "ntext": type = SqlDbType.NText; break;
                case "nvarchar": type = SqlDbType.NVarChar; break;
                case "smalldatetime": type = SqlDbType.SmallDateTime; break;
                case "smallint": type = SqlDbType.SmallInt; break;
                case "text": type = SqlDbType.Text; break;
                case "bigint": type = SqlDbType.BigInt; break;
                case "binary": type = SqlDbType.Binary; break;
                case "char": type = SqlDbType.Char; break;
                case "nchar": type = SqlDbType.NChar; break;
                // numeric has no SqlDbType of its own and shares Decimal with decimal.
                case "numeric": type = SqlDbType.Decimal; break;
                case "real": type = SqlDbType.Real; break;
                case "smallmoney": type = SqlDbType.SmallMoney; break;
                case "sql_variant": type = SqlDbType.Variant; break;
                case "timestamp": type = SqlDbType.Timestamp; break;
                case "tinyint": type = SqlDbType.TinyInt; break;
                case "uniqueidentifier": type = SqlDbType.UniqueIdentifier; break;
                case "varbinary": type = SqlDbType.VarBinary; break;
                // xml is the one name accepted here that GetDbDataTypes does not list.
                case "xml": type = SqlDbType.Xml; break;
            }
            return type;
        }

        /// <summary>
        /// 所有的数据类型都能转换为object类型,所以以下方法不用setstring()
        /// </summary>
        /// <param name="sqlTypeString"></param>
        /// <returns></returns>
        public static Type SqlTypeString2CsharpType(string sqlTypeString)
        {
            // Every SqlDbType that SqlTypeString2SqlType can return has a case in
            // SqlType2CsharpType, so this path yields a non-null Type for any input string.
            SqlDbType sqltype = SqlTypeString2SqlType(sqlTypeString);
            return SqlType2CsharpType(sqltype);
        }

        /// <summary>
        /// 数据库中提出类型字符串,然后转换成c#类型字符串
        /// </summary>
        /// <param name="sqlTypeString"></param>
        /// <returns></returns>
        public static string SqlTypeString2CsharpTypeString(string sqlTypeString)
        {
            Type type = SqlTypeString2CsharpType(sqlTypeString);
            // Name is the framework name: "datetime" gives "DateTime", "int" gives "Int32", and
            // unknown names give "Object".
            return type.Name;
        }
    }
}
