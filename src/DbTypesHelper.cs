/*
 * Translates between SQL Server type names, SqlDbType values, TypeCode values and .NET type names
 * through static lookup switches, keeping no state. Two paths start from a type-name string.
 * GetSqlDbType(string) lowercases the name and falls back to Udt, and SqlDbTypeToCs then turns the
 * result into a name string. SqlTypeString2SqlType matches exactly and falls back to Variant, and
 * SqlType2CsharpType then turns the result into a Type whose Name gives the string. The two paths
 * give different results for binary and uniqueidentifier columns.
 */
using System;
using System.Data;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// Every member is static and the class holds no fields, so the methods can be called in any
    /// order.
    /// </summary>
    public class DbTypesHelper
    {
        /// <summary>
        /// Returns 25 SQL Server type names in alphabetical order. Each one has a case in
        /// GetSqlDbType(string) and in SqlTypeString2SqlType, so none of them falls to a fallback
        /// value. The array is built anew on each call, so a caller may change it without affecting
        /// later calls.
        /// </summary>
        public static string[] GetDbDataTypes()
        {
            string[] strs = {	"bigint",
					"binary",
					"bit",
					"char" ,
					"datetime" ,
					"decimal" ,
					"float" ,
					"image",
					"int" ,
					"money" ,
					"nchar" ,
					"ntext" ,
					"numeric" ,	
					"nvarchar",
					"real",
					"smalldatetime" ,
					"smallint" ,
					"smallmoney" ,
					"sql_variant" ,
					"text" ,
					"timestamp",
					"tinyint" ,
					"uniqueidentifier" ,
					"varbinary" ,
					"varchar" };
            return strs;
        }

        /// <summary>
        /// Returns seven type names spelled as in C# source, such as int, long and string. These
        /// differ from the names produced by SqlDbTypeToCs and SqlTypeString2CsharpTypeString, such
        /// as Int32 and Int64, so the two sets cannot be compared directly.
        /// </summary>
        public static string[] GetDataTypes()
        {
            string[] strs = {	"int",
					"long",
					"DateTime",
					"decimal",
					"string" ,
					"float" ,
					"double"};
            return strs;
        }

        //Return Database data type compatitable SqlDbType value
        //from TypeCode value
        public static SqlDbType GetSqlDbType(TypeCode type)
        {
            // Unsigned integers share a case with the signed type of the same width, so UInt32 and
            // Int32 both give Int. Double and Single both give Float.
            switch (type)
            {
                case TypeCode.Boolean:
                    return SqlDbType.Bit;
                case TypeCode.SByte:
                case TypeCode.Byte:
                    return SqlDbType.TinyInt;
                case TypeCode.Char:
                    return SqlDbType.Char;
                case TypeCode.DateTime:
                    return SqlDbType.DateTime;
                case TypeCode.Decimal:
                    return SqlDbType.Decimal;
                case TypeCode.Double:
                case TypeCode.Single:
                    return SqlDbType.Float;

                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return SqlDbType.SmallInt;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return SqlDbType.Int;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return SqlDbType.BigInt;
                // Non-primitive types such as byte arrays and Guid report TypeCode.Object, so they
                // are sent as Binary.
                case TypeCode.Object:
                    return SqlDbType.Binary;
                case TypeCode.String:
                    return SqlDbType.NVarChar;
                // Every TypeCode member has a case, so default is reached only by a value cast
                // from an out-of-range integer. DBNull, Empty and such values give Structured, and
                // SqlType2CsharpType returns null for Structured.
                case TypeCode.DBNull:
                case TypeCode.Empty:
                default:
                    return SqlDbType.Structured;
            }
        }

        /// <summary>
        /// Gets for given database data type equal SqlDbType.
        /// </summary>
        /// <param name="strDbType">Type of the STR db.</param>
        /// <returns></returns>
        public static SqlDbType GetSqlDbType(string strDbType)
        {
            // Lowercasing makes the match case-insensitive, so "NVarChar" and "nvarchar" both give
            // NVarChar. A null argument throws NullReferenceException at ToLower.
            switch (strDbType.ToLower())
            {
                case "bigint":
                    return SqlDbType.BigInt;
                case "binary":
                    return SqlDbType.Binary;
                case "bit":
                    return SqlDbType.Bit;
                case "char":
                    return SqlDbType.Char;
                case "datetime":
                    return SqlDbType.DateTime;
                case "decimal":
                    return SqlDbType.Decimal;
                case "float":
                    return SqlDbType.Float;
                case "image":
                    return SqlDbType.Image;
                case "int":
                    return SqlDbType.Int;
                case "money":
                    return SqlDbType.Money;
                case "nchar":
                    return SqlDbType.NChar;
                case "ntext":
                    return SqlDbType.NText;
                // numeric and decimal both give Decimal, and nothing in this class maps Decimal
                // back to the name numeric.
                case "numeric":
                    return SqlDbType.Decimal;
                case "nvarchar":
                    return SqlDbType.NVarChar;
                case "real":
                    return SqlDbType.Real;
                case "smalldatetime":
                    return SqlDbType.SmallDateTime;
                case "smallint":
                    return SqlDbType.SmallInt;
                case "smallmoney":
                    return SqlDbType.SmallMoney;
                case "sql_variant":
                    return SqlDbType.Variant;
                case "text":
                    return SqlDbType.Text;
                case "timestamp":
                    return SqlDbType.Timestamp;
                case "tinyint":
                    return SqlDbType.TinyInt;
                case "uniqueidentifier":
                    return SqlDbType.UniqueIdentifier;
                case "varbinary":
                    return SqlDbType.VarBinary;
                case "varchar":
                    return SqlDbType.VarChar;
                // Any name without a case, such as xml or geography, gives Udt here, which
                // SqlDbTypeToCs then turns into "UDF".
                default:
                    return SqlDbType.Udt;
            }
        }

        /// <summary>
        /// Converts for given database data type to C# data types (meeting the type collection compatibility).
        /// </summary>
        /// <param name="dbType">Type of the db.</param>
        /// <returns></returns>
        public static string SqlDbTypeToCs(SqlDbType dbType)
        {
            // Returns the framework spelling of the type name, such as Int32 rather than int.
            // Binary, Image, Timestamp and VarBinary give "Byte[]" and UniqueIdentifier gives
            // "Guid", whereas SqlType2CsharpType gives object for all five.
            switch (dbType)
            {
                case SqlDbType.BigInt:
                    return "Int64";
                case SqlDbType.Binary:
                    return "Byte[]";
                case SqlDbType.Bit:
                    return "Boolean";
                case SqlDbType.Char:
                    return "String";
                case SqlDbType.DateTime:
                    return "DateTime";
                case SqlDbType.Decimal:
                    return "Decimal";
                case SqlDbType.Float:
                    return "Double";
                case SqlDbType.Image:
                    return "Byte[]";
                case SqlDbType.Int:
                    return "Int32";
                case SqlDbType.Money:
                    return "Decimal";
                case SqlDbType.NChar:
                    return "String";
                case SqlDbType.NText:
                    return "String";
                case SqlDbType.NVarChar:
                    return "String";
                case SqlDbType.Real:
                    return "Single";
                case SqlDbType.SmallDateTime:
                    return "DateTime";
                case SqlDbType.SmallInt:
                    return "Int16";
                case SqlDbType.SmallMoney:
                    return "Decimal";
                case SqlDbType.Variant:
                    return "Object";
                case SqlDbType.Text:
                    return "String";
                case SqlDbType.Timestamp:
                    return "Byte[]";
                case SqlDbType.TinyInt:
                    return "Byte";
                case SqlDbType.UniqueIdentifier:
                    return "Guid";
                case SqlDbType.VarBinary:
                    return "Byte[]";
                case SqlDbType.VarChar:
                    return "String";
                // Reached for Udt, Xml, Structured and every other SqlDbType without a case, so
                // strDbTypeToCs("xml") returns "UDF".
                default:
                    return "UDF";
            }
        }

        /// <summary>
        /// Gets for given database type equal C# data type.
        /// </summary>
        /// <param name="dbType">Type of the db.</param>
        public static string strDbTypeToCs(string dbType)
        {
            // Chains the case-insensitive lookup with SqlDbTypeToCs. For example, "MONEY" gives
            // SqlDbType.Money and then "Decimal", while an unknown name gives Udt and then "UDF".
            // A null name throws inside GetSqlDbType.
            return SqlDbTypeToCs(GetSqlDbType(dbType));
        }

        //返回对应Sql数据类型的c#类型
        /// <summary>
        /// Converts the type of the SQL to csharp.
        /// </summary>
        /// <param name="sqlType">Type of the SQL.</param>
        /// <returns></returns>
        public static Type SqlType2CsharpType(SqlDbType sqlType)
        {
            // Returns a Type rather than a name. Binary, Image, Timestamp, VarBinary,
            // UniqueIdentifier, Udt, Variant and Xml all come back as typeof(object).
            switch (sqlType)
            {
                case SqlDbType.BigInt:
                    return typeof(Int64);
                case SqlDbType.Binary:
                    return typeof(object);
                case SqlDbType.Bit:
                    return typeof(Boolean);
                case SqlDbType.Char:
                    return typeof(String);
                case SqlDbType.DateTime:
                    return typeof(DateTime);
                case SqlDbType.Decimal:
                    return typeof(Decimal);
                case SqlDbType.Float:
                    return typeof(Double);
                case SqlDbType.Image:
                    return typeof(object);
                case SqlDbType.Int:
                    return typeof(Int32);
                case SqlDbType.Money:
                    return typeof(Decimal);
                case SqlDbType.NChar:
                    return typeof(string);
                case SqlDbType.NText:
                    return typeof(string);
                case SqlDbType.NVarChar:
                    return typeof(string);
                case SqlDbType.Real:
                    return typeof(Single);
                case SqlDbType.SmallDateTime:
                    return typeof(DateTime);
                case SqlDbType.SmallInt:
                    return typeof(Int16);
                case SqlDbType.SmallMoney:
                    return typeof(Decimal);
                case SqlDbType.Text:
                    return typeof(string);
                case SqlDbType.Timestamp:
                    return typeof(object);
                case SqlDbType.TinyInt:
                    return typeof(byte);
                case SqlDbType.Udt:
                    return typeof(object);
                case SqlDbType.UniqueIdentifier:
                    return typeof(object);
                case SqlDbType.VarBinary:
                    return typeof(object);
                case SqlDbType.VarChar:
                    return typeof(string);
                case SqlDbType.Variant:
                    return typeof(object);
                case SqlDbType.Xml:
                    return typeof(object);
                // Unlisted values, including the Structured that GetSqlDbType(TypeCode) can
                // return, give null, so a caller that reads Name on the result must check for null
                // first.
                default:
                    return null;
            }

        }

        /// <summary>
        /// Converts the type of the SQL type string to SQL.
        /// </summary>
        /// <param name="sqlTypeString">SQL type string.</param>
        /// <returns></returns>
        public static SqlDbType SqlTypeString2SqlType(string sqlTypeString)
        {
            // Variant is the starting value and is kept when no case matches, so an unknown name
            // and "sql_variant" give the same result.
            SqlDbType ret = SqlDbType.Variant;
            // The match is exact and case-sensitive, unlike GetSqlDbType(string), so "INT" gives
            // Variant rather than Int. A null string matches no case, so it also gives Variant
            // without throwing.
            switch (sqlTypeString)
            {
                case "int":
                    ret = SqlDbType.Int;
                    break;
                case "varchar":
                    ret = SqlDbType.VarChar;
                    break;
                case "bit":
                    ret = SqlDbType.Bit;
                    break;
                case "datetime":
                    ret = SqlDbType.DateTime;
                    break;
                case "decimal":
                    ret = SqlDbType.Decimal;
                    break;
                case "float":
                    ret = SqlDbType.Float;
                    break;
                case "image":
                    ret = SqlDbType.Image;
                    break;
                case "money":
                    ret = SqlDbType.Money;
                    break;
                case "ntext":
                    ret = SqlDbType.NText;
                    break;
                case "nvarchar":
                    ret = SqlDbType.NVarChar;
                    break;
                case "smalldatetime":
                    ret = SqlDbType.SmallDateTime;
                    break;
                case "smallint":
                    ret = SqlDbType.SmallInt;
                    break;
                case "text":
                    ret = SqlDbType.Text;
                    break;
                case "bigint":
                    ret = SqlDbType.BigInt;
                    break;
                case "binary":
                    ret = SqlDbType.Binary;
                    break;
                case "char":
                    ret = SqlDbType.Char;
                    break;
                case "nchar":
                    ret = SqlDbType.NChar;
                    break;
                case "numeric":
                    ret = SqlDbType.Decimal;
                    break;
                case "real":
                    ret = SqlDbType.Real;
                    break;
                case "smallmoney":
                    ret = SqlDbType.SmallMoney;
                    break;
                case "sql_variant":
                    ret = SqlDbType.Variant;
                    break;
                case "timestamp":
                    ret = SqlDbType.Timestamp;
                    break;
                case "tinyint":
                    ret = SqlDbType.TinyInt;
                    break;
                case "uniqueidentifier":
                    ret = SqlDbType.UniqueIdentifier;
                    break;
                case "varbinary":
                    ret = SqlDbType.VarBinary;
                    break;
                // xml is accepted here, although GetDbDataTypes does not list it and
                // GetSqlDbType(string) maps it to Udt.
                case "xml":
                    ret = SqlDbType.Xml;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Converts the type of the SQL type string to C# type
        /// </summary>
        /// <param name="sqlTypeString">SQL type string.</param>
        /// <returns></returns>
        public static Type SqlTypeString2CsharpType(string sqlTypeString)
        {
            // Every value SqlTypeString2SqlType can return has a case in SqlType2CsharpType, so
            // this never returns null. For example, "bigint" gives BigInt and then typeof(Int64).
            SqlDbType sqlType = SqlTypeString2SqlType(sqlTypeString);
            return SqlType2CsharpType(sqlType);
        }

        /// <summary>
        /// Converts the  SQL type string to C# type string
        /// </summary>
        /// <param name="sqlTypeString">SQL type string.</param>
        /// <returns></returns>
        public static string SqlTypeString2CsharpTypeString(string sqlTypeString)
        {
            Type type = SqlTypeString2CsharpType(sqlTypeString);
            // Name omits the namespace, so "bigint" gives "Int64", "nvarchar" gives "String" and
            // "varbinary" gives "Object", where SqlDbTypeToCs gives "Byte[]" for varbinary.
            return type.Name;
        }

    }
}
