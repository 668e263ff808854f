/*
 * Checks the parameter builders SqlParameterManager, SQLiteParameterManager and SqlSession. Each
 * turns values into provider parameters, optionally maps empty, minimum, maximum or zero values to
 * DBNull, and keeps the parameters in a list that ToArray copies and Clear or Reset empties.
 * SqlSession also builds its SQL text from appended fragments. Stream parameters are given a
 * stream that sits at its end and yields at most two bytes per Read, and the builders must still
 * produce every byte.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using BRABENOR.DBUtility;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    public class ParameterBuilderTests
    {
        /// <summary>
        /// Gives at most two bytes a Read, as network and file streams may.
        /// </summary>
        private class ShortReadStream : MemoryStream
        {
            public ShortReadStream(byte[] data) : base(data)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 2));
            }

            /// <summary>
            /// The Span overload is capped too, so whichever Read a caller uses gets short reads.
            /// </summary>
            public override int Read(Span<byte> buffer)
            {
                return base.Read(buffer.Slice(0, Math.Min(buffer.Length, 2)));
            }
        }

        private static MemoryStream ReadStream()
        {
            MemoryStream stream = new ShortReadStream(new byte[] { 1, 2, 3 });
            // Position is left at the end of the three bytes, so a builder that read only from the
            // current position would get nothing; the tests expect 1, 2, 3.
            stream.Position = 3;
            return stream;
        }

        [Fact]
        public void SqlParameterManagerConversionRules()
        {
            SqlParameterManager manager = new SqlParameterManager();
            // By default an empty string is kept, but null becomes DBNull.
            Assert.Equal("", manager.AddParameter("@s", SqlDbType.NVarChar, "").Value);
            Assert.Equal(DBNull.Value, manager.AddParameter("@n", SqlDbType.NVarChar, null).Value);

            // With empty conversion on, "" and Guid.Empty become DBNull, but a single space is not
            // empty and is kept.
            manager.ConvertEmptyValuesToDbNull = true;
            manager.ConvertMaxValuesToDbNull = true;
            Assert.Equal(DBNull.Value, manager.AddParameter("@s", SqlDbType.NVarChar, "").Value);
            Assert.Equal(DBNull.Value, manager.AddParameter("@g", SqlDbType.UniqueIdentifier, Guid.Empty).Value);
            Assert.Equal(" ", manager.AddParameter("@s", SqlDbType.NVarChar, " ").Value);
            // Max conversion nulls int.MaxValue, while int.MinValue and DateTime.MinValue stay
            // until ConvertMinValuesToDbNull is also set.
            Assert.Equal(DBNull.Value, manager.AddParameter("@i", SqlDbType.Int, int.MaxValue).Value);
            Assert.Equal(int.MinValue, manager.AddParameter("@i", SqlDbType.Int, int.MinValue).Value);
            Assert.Equal(DateTime.MinValue, manager.AddParameter("@d", SqlDbType.DateTime, DateTime.MinValue).Value);
            manager.ConvertMinValuesToDbNull = true;
            // The DbType overload follows the same flags.
            Assert.Equal(DBNull.Value, manager.AddParameter("@d", DbType.DateTime, DateTime.MinValue, false).Value);

            // A zero decimal stays without the trailing true; with it even 0.00m becomes DBNull,
            // yet a TinyInt zero byte is kept.
            Assert.Equal(0m, manager.AddParameter("@m", SqlDbType.Decimal, 0m).Value);
            Assert.Equal(DBNull.Value, manager.AddParameter("@m", SqlDbType.Decimal, 0.00m, true).Value);
            Assert.Equal((byte)0, manager.AddParameter("@b", SqlDbType.TinyInt, (byte)0, true).Value);
        }

        [Fact]
        public void SqlParameterManagerStreamTextAndList()
        {
            SqlParameterManager manager = new SqlParameterManager();
            // The stream parameter holds the stream's whole content as bytes and is typed Image.
            SqlParameter stream = manager.AddStreamParameter("@img", ReadStream());
            Assert.Equal(new byte[] { 1, 2, 3 }, stream.Value);
            Assert.Equal(SqlDbType.Image, stream.SqlDbType);
            Assert.Equal(SqlDbType.Text, manager.AddTextParameter("@t", "x").SqlDbType);
            Assert.Equal(ParameterDirection.Output, manager.AddOutputParameter("@o", SqlDbType.Int).Direction);
            Assert.Equal(ParameterDirection.ReturnValue, manager.AddReturnValueParameter().Direction);

            // Parameters keeps insertion order.
            Assert.Equal("@img", manager.Parameters[0].ParameterName);
            SqlParameter[] array = manager.ToArray();
            Assert.Equal(4, array.Length);
            // ToArray returns a copy: Clear empties the manager while the earlier array still
            // holds 4.
            manager.Clear();
            Assert.Empty(manager.ToArray());
            Assert.Equal(4, array.Length);
            manager.AddParameter("@a", SqlDbType.Int, 1);
            // Reset also leaves the manager empty.
            manager.Reset();
            Assert.Empty(manager.ToArray());
        }

        [Fact]
        public void SQLiteParameterManagerConversionRules()
        {
            SQLiteParameterManager manager = new SQLiteParameterManager();
            // As for SQL Server, an empty string is kept until empty conversion is on.
            Assert.Equal("", manager.AddParameter("@s", DbType.String, "").Value);

            manager.ConvertEmptyValuesToDbNull = true;
            manager.ConvertMinValuesToDbNull = true;
            Assert.Equal(DBNull.Value, manager.AddParameter("@s", DbType.String, "").Value);
            Assert.Equal(DBNull.Value, manager.AddParameter("@g", DbType.Guid, Guid.Empty).Value);
            // The min flag nulls long.MinValue but not long.MaxValue; DateTime.MaxValue, here with
            // size 8, stays until the max flag is set.
            Assert.Equal(DBNull.Value, manager.AddParameter("@l", DbType.Int64, long.MinValue).Value);
            Assert.Equal(long.MaxValue, manager.AddParameter("@l", DbType.Int64, long.MaxValue).Value);
            Assert.Equal(DateTime.MaxValue, manager.AddParameter("@d", DbType.DateTime, DateTime.MaxValue, 8).Value);
            manager.ConvertMaxValuesToDbNull = true;
            Assert.Equal(DBNull.Value, manager.AddParameter("@d", DbType.DateTime, DateTime.MaxValue).Value);

            Assert.Equal(0.0, manager.AddParameter("@f", DbType.Double, 0.0).Value);
            // -0.0 equals zero, so the trailing true nulls it; a nonzero short stays 5.
            Assert.Equal(DBNull.Value, manager.AddParameter("@f", DbType.Double, -0.0, true).Value);
            Assert.Equal((short)5, manager.AddParameter("@h", DbType.Int16, (short)5, true).Value);
        }

        [Fact]
        public void SQLiteParameterManagerStreamTextAndList()
        {
            SQLiteParameterManager manager = new SQLiteParameterManager();
            DbParameter stream = manager.AddStreamParameter("@blob", ReadStream());
            Assert.Equal(new byte[] { 1, 2, 3 }, stream.Value);
            // Streams map to DbType.Binary and text to DbType.AnsiString.
            Assert.Equal(DbType.Binary, stream.DbType);
            Assert.Equal(DbType.AnsiString, manager.AddTextParameter("@t", "x").DbType);

            // The list holds the very object AddStreamParameter returned.
            Assert.Same(stream, manager.Parameters[0]);
            DbParameter[] array = manager.ToArray();
            manager.Clear();
            Assert.Empty(manager.ToArray());
            // The array taken before Clear still holds both parameters.
            Assert.Equal(2, array.Length);
            manager.AddParameter("@a", DbType.Int32, 1);
            manager.Reset();
            Assert.Empty(manager.ToArray());
        }

        [Fact]
        public void SqlSessionConversionRules()
        {
            SqlSession session = new SqlSession();
            // SqlSession keeps Guid.Empty by default and turns null into DBNull.
            Assert.Equal(Guid.Empty, session.AddParameter("@g", SqlDbType.UniqueIdentifier, Guid.Empty).Value);
            Assert.Equal(DBNull.Value, session.AddParameter("@n", SqlDbType.NVarChar, null, false).Value);

            session.ConvertEmptyValuesToDbNull = true;
            session.ConvertMaxValuesToDbNull = true;
            // A size argument, 10 here, does not stop the empty conversion.
            Assert.Equal(DBNull.Value, session.AddParameter("@s", SqlDbType.VarChar, "", 10).Value);
            Assert.Equal(DBNull.Value, session.AddParameter("@g", SqlDbType.UniqueIdentifier, Guid.Empty).Value);
            // short.MaxValue is nulled by the max flag; short.MinValue stays until the min flag,
            // and an InputOutput direction is still converted.
            Assert.Equal(DBNull.Value, session.AddParameter("@h", SqlDbType.SmallInt, short.MaxValue).Value);
            Assert.Equal(short.MinValue, session.AddParameter("@h", SqlDbType.SmallInt, short.MinValue).Value);
            session.ConvertMinValuesToDbNull = true;
            Assert.Equal(DBNull.Value, session.AddParameter("@h", SqlDbType.SmallInt, short.MinValue, ParameterDirection.InputOutput).Value);

            // A Real zero stays without the trailing true and becomes DBNull with it; the DbType
            // overload does the same for an Int32 zero.
            Assert.Equal(0f, session.AddParameter("@r", SqlDbType.Real, 0f).Value);
            Assert.Equal(DBNull.Value, session.AddParameter("@r", SqlDbType.Real, 0f, true).Value);
            Assert.Equal(DBNull.Value, session.AddParameter("@i", DbType.Int32, 0, true).Value);
        }

        [Fact]
        public void SqlSessionBuildsSqlAndParameters()
        {
            SqlSession session = new SqlSession();
            // Fragments are joined as given with no separator, so the trailing space here keeps
            // "item" and "where" apart.
            session.AppendSqlStatement("select * from item ");
            session.AppendSqlStatement("where id=@id");
            session.AddParameter("@id", SqlDbType.Int, 1);
            // An explicit VarBinary type still gets all three bytes.
            SqlParameter stream = session.AddStreamParameter("@img", ReadStream(), SqlDbType.VarBinary);
            Assert.Equal(new byte[] { 1, 2, 3 }, stream.Value);
            Assert.Equal(SqlDbType.Text, session.AddTextParameter("@t", "x").SqlDbType);
            Assert.Equal("select * from item where id=@id", session.Sql);

            SqlParameter[] array = session.ToArray();
            // Clear drops only the parameters: the copied array keeps 3 and Sql is unchanged.
            session.Clear();
            Assert.Equal(3, array.Length);
            Assert.Empty(session.SqlParameters);
            Assert.Equal("select * from item where id=@id", session.Sql);

            session.AddParameter("@id", SqlDbType.Int, 1);
            // Reset drops both the parameters and the SQL, leaving Sql an empty string.
            session.Reset();
            Assert.Empty(session.SqlParameters);
            Assert.Equal("", session.Sql);
        }
    }
}
