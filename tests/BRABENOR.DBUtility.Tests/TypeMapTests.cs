/*
 * Pins the type-name and type-code lookups of DbTypesHelper and DbType_SQLite with xUnit facts.
 * Each fact calls the static lookup methods directly, so there is no database or shared state and
 * the facts can run in any order. Normal mappings are checked alongside the fallbacks the lookups
 * return for anything they do not map: Udt, Variant, Object, "UDF" or null.
 */
using System;
using System.Data;
using BRABENOR.DBUtility;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    public class TypeMapTests
    {
        [Fact]
        public void DbTypesHelperLookups()
        {
            // Every listed name must resolve to a real SqlDbType, because Udt is the fallback, as
            // the "xml" check below shows.
            foreach (string name in DbTypesHelper.GetDbDataTypes())
            {
                Assert.NotEqual(SqlDbType.Udt, DbTypesHelper.GetSqlDbType(name));
            }
            Assert.Equal(SqlDbType.NVarChar, DbTypesHelper.GetSqlDbType("NVarChar"));
            Assert.Equal(SqlDbType.Udt, DbTypesHelper.GetSqlDbType("xml"));
            // Object and DBNull are expected on Binary and Structured.
            Assert.Equal(SqlDbType.TinyInt, DbTypesHelper.GetSqlDbType(TypeCode.SByte));
            Assert.Equal(SqlDbType.Binary, DbTypesHelper.GetSqlDbType(TypeCode.Object));
            Assert.Equal(SqlDbType.Structured, DbTypesHelper.GetSqlDbType(TypeCode.DBNull));

            Assert.Equal("Decimal", DbTypesHelper.strDbTypeToCs("MONEY"));
            Assert.Equal("UDF", DbTypesHelper.strDbTypeToCs("xml"));
            Assert.Equal("Byte[]", DbTypesHelper.strDbTypeToCs("image"));
            Assert.Equal(typeof(Int64), DbTypesHelper.SqlType2CsharpType(SqlDbType.BigInt));
            // Null, not typeof(object), marks a SqlDbType without a C# type.
            Assert.Null(DbTypesHelper.SqlType2CsharpType(SqlDbType.Structured));

            // Matching here is case-sensitive: "int" maps to Int but "INT" falls back to Variant,
            // whereas strDbTypeToCs above accepts "MONEY".
            Assert.Equal(SqlDbType.Int, DbTypesHelper.SqlTypeString2SqlType("int"));
            Assert.Equal(SqlDbType.Variant, DbTypesHelper.SqlTypeString2SqlType("INT"));
            Assert.Equal(SqlDbType.Xml, DbTypesHelper.SqlTypeString2SqlType("xml"));
            Assert.Equal("String", DbTypesHelper.SqlTypeString2CsharpTypeString("nvarchar"));
            // A null type string yields "Object" rather than throwing.
            Assert.Equal("Object", DbTypesHelper.SqlTypeString2CsharpTypeString(null));
        }

        [Fact]
        public void DbTypeSQLiteLookups()
        {
            // Both classes are expected to return equal name and type lists.
            Assert.Equal(DbTypesHelper.GetDbDataTypes(), DbType_SQLite.GetDbDataTypes());
            Assert.Equal(DbTypesHelper.GetDataTypes(), DbType_SQLite.GetDataTypes());
            // UInt32 is expected on Int32, Single on Double, and Empty falls back to Object.
            Assert.Equal(DbType.Int32, DbType_SQLite.GetSqlDbType(TypeCode.UInt32));
            Assert.Equal(DbType.Double, DbType_SQLite.GetSqlDbType(TypeCode.Single));
            Assert.Equal(DbType.Object, DbType_SQLite.GetSqlDbType(TypeCode.Empty));

            Assert.Equal(DbType.String, DbType_SQLite.GetSqlDbType("NVarChar"));
            Assert.Equal(DbType.Currency, DbType_SQLite.GetSqlDbType("smallmoney"));
            // An unmapped name gives DbType.Object, but a null name throws NullReferenceException
            // instead of falling back.
            Assert.Equal(DbType.Object, DbType_SQLite.GetSqlDbType("geography"));
            Assert.Throws<NullReferenceException>(() => DbType_SQLite.GetSqlDbType((string)null));
            foreach (string name in DbType_SQLite.GetDbDataTypes())
            {
                Assert.NotEqual("UDF", DbType_SQLite.strDbTypeToCs(name));
            }
            Assert.Equal("String", DbType_SQLite.strDbTypeToCs("uniqueidentifier"));
            Assert.Equal("Byte", DbType_SQLite.strDbTypeToCs("tinyint"));
            Assert.Equal("Byte[]", DbType_SQLite.strDbTypeToCs("varbinary"));
            // DbType.Date has no C# mapping here, so "UDF" comes back.
            Assert.Equal("UDF", DbType_SQLite.DbTypeToCs(DbType.Date));

            Assert.Null(DbType_SQLite.SqlType2CsharpType(SqlDbType.Date));
            Assert.Equal(SqlDbType.Decimal, DbType_SQLite.SqlTypeString2SqlType("numeric"));
            Assert.Equal(SqlDbType.Variant, DbType_SQLite.SqlTypeString2SqlType("INT"));
            Assert.Equal("Int32", DbType_SQLite.SqlTypeString2CsharpTypeString("int"));
            Assert.Equal("Object", DbType_SQLite.SqlTypeString2CsharpTypeString("unknown"));
        }
    }
}
