/*
 * Exercises DbHelperSQLite against a SQLite file made new for each test in its own temporary
 * folder, holding an item table and the table built from lastIDtable.sql. xUnit builds a new
 * instance of the class for every test, so the constructor's schema setup runs before each test
 * and Dispose removes the folder after it. The tests cover single statements and reads, wrapping
 * of failures in KADbException, next-ID and lastIDtable upkeep, explicit transaction sessions, and
 * batches that must commit or roll back as one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using BRABENOR.DBUtility;
using BRABENOR.Member.Core;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    public class DbHelperSQLiteTests : IDisposable
    {
        private readonly string _folder;
        private readonly DbHelperSQLite _db;

        public DbHelperSQLiteTests()
        {
            // A GUID in N format gives each test its own folder, so tests running in parallel do
            // not share a database file.
            _folder = Path.Combine(Path.GetTempPath(), "dbutility-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            _db = new DbHelperSQLite();
            // The connection string must be set before the ExecuteSql calls below that build the
            // schema; System.Data.SQLite creates test.db on first open.
            _db.SetConnectionString("Data Source=" + Path.Combine(_folder, "test.db"));
            _db.ExecuteSql("create table item (id integer, name text)");
            // lastIDtable.sql is read from AppContext.BaseDirectory, so it has to be copied to the
            // test output folder; UpdateMaxID in NextIds writes to the table this script creates.
            _db.ExecuteSql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lastIDtable.sql")));
        }

        public void Dispose()
        {
            // The helper is pointed away from test.db before ClearAllPools closes pooled
            // connections that would otherwise keep the file open and make the recursive delete
            // fail.
            _db.ConnectionString = "Data Source=:memory:";
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }

        private long Count()
        {
            // count(*) comes back boxed, so Convert.ToInt64 reads it as a number.
            return Convert.ToInt64(_db.GetSingle("select count(*) from item"));
        }

        [Fact]
        public void TestConnectionTellsWhetherTheFileOpens()
        {
            // TestConnection reports failure as false instead of throwing: a file in a folder that
            // does not exist cannot be opened.
            Assert.True(_db.TestConnection());
            DbHelperSQLite missing = new DbHelperSQLite();
            missing.ConnectionString = "Data Source=" + Path.Combine(_folder, "no-such-folder", "x.db");
            Assert.False(missing.TestConnection());
            // A helper whose connection string was never set throws ArgumentException from
            // GetSingle, not KADbException.
            Assert.Throws<ArgumentException>(() => new DbHelperSQLite().GetSingle("select 1"));
        }

        [Fact]
        public void StatementsAndReads()
        {
            Assert.Equal(1, _db.ExecuteSql("insert into item values (1, 'one')"));
            // ExecuteSql returns the affected row count, 1 per insert here, and binds parameters
            // by their @ names.
            Assert.Equal(1, _db.ExecuteSql("insert into item values (@id, @name)",
                new SQLiteParameter("@id", 2), new SQLiteParameter("@name", "two")));
            Assert.Equal("two", _db.GetSingle("select name from item where id=@id", new IDbDataParameter[] { new SQLiteParameter("@id", 2) }));
            // GetSingle gives null, not DBNull, when the query returns no row.
            Assert.Null(_db.GetSingle("select name from item where id=3"));
            // Exists reads a count query and is true only for a nonzero count: id 1 counts 1, id 3
            // counts 0.
            Assert.True(_db.Exists("select count(*) from item where id=1"));
            Assert.False(_db.Exists("select count(*) from item where id=3"));

            using (IDataReader reader = _db.ExecuteReader("select name from item order by id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("one", reader.GetString(0));
            }

            // The filled table is named "ds", so the name and index 0 reach the same rows; order
            // by id puts "two" at row 1.
            DataSet ds = _db.Query("select id, name from item order by id", 30);
            Assert.Equal(2, ds.Tables["ds"].Rows.Count);
            Assert.Equal("two", ds.Tables[0].Rows[1]["name"]);

            // QuerySchemaOnly returns the query's columns in select order but no rows, although
            // item holds two.
            DataTable schema = _db.QuerySchemaOnly("select id, name from item");
            Assert.Equal(new[] { "id", "name" }, new[] { schema.Columns[0].ColumnName, schema.Columns[1].ColumnName });
            Assert.Equal(0, schema.Rows.Count);
        }

        [Fact]
        public void FailingStatementGivesKADbExceptionWithSqlAndParameters()
        {
            // The SQLite error is kept as InnerException, and the message carries the SQL text and
            // each parameter as name = value, here "@v = 7".
            KADbException e = Assert.Throws<KADbException>(() =>
                _db.ExecuteSql("insert into nothing values (@v)", new SQLiteParameter("@v", 7)));
            Assert.IsType<SQLiteException>(e.InnerException);
            Assert.Contains("insert into nothing", e.Message);
            Assert.Contains("@v = 7", e.Message);

            // GetSingle, Query and ExecuteReader wrap failures the same way; the -1 passed to
            // Query does not change that.
            Assert.Throws<KADbException>(() => _db.GetSingle("select x from nothing"));
            Assert.Throws<KADbException>(() => _db.Query("select x from nothing", -1));
            Assert.Throws<KADbException>(() => _db.ExecuteReader("select x from nothing"));
            // QuerySchemaOnly also fails on an unknown table, but the test only requires some
            // exception other than a bare SQLiteException.
            Exception schema = Assert.ThrowsAny<Exception>(() => _db.QuerySchemaOnly("select x from nothing"));
            Assert.IsNotType<SQLiteException>(schema);
        }

        [Fact]
        public void NextIds()
        {
            // GetMaxID gives the column's maximum plus one, and 1 for an empty table; null means
            // no session is used.
            Assert.Equal(1, _db.GetMaxID(null, "id", "item"));
            _db.ExecuteSql("insert into item values (41, 'a')");
            // With one row at id 41 the next ID is 41 + 1 = 42.
            Assert.Equal(42, _db.GetMaxID(null, "id", "item"));

            // Both calls name the same column, table and outlet "7"; the second overwrites "42"
            // with "43" instead of adding a row, so lastIDtable holds 1 row.
            _db.UpdateMaxID("id", "item", "7", "42");
            _db.UpdateMaxID("id", "item", "7", "43");
            Assert.Equal(1L, _db.GetSingle("select count(*) from lastIDtable"));
            Assert.Equal("43", _db.GetSingle("select value from lastIDtable where OutletID='7'"));

            // isLong accepts long.MaxValue but returns false for one past it, which overflows, and
            // for null.
            Assert.True(_db.isLong("9223372036854775807"));
            Assert.False(_db.isLong("9223372036854775808"));
            Assert.False(_db.isLong(null));
        }

        [Fact]
        public void SessionsCommitAndRollBack()
        {
            // Each call given the session runs inside its transaction, so it sees the insert
            // before it is committed.
            using (ITransactionSession session = _db.BeginTrain())
            {
                Assert.IsType<SQLiteTransactionSession>(session);
                Assert.True(session.IsTransactionStart);
                _db.ExecuteSql(session, "insert into item values (@id, 'kept')", new SQLiteParameter("@id", 1));
                Assert.Equal("kept", _db.GetSingle(session, "select name from item where id=1"));
                Assert.Equal(1, _db.Query(session, "select * from item").Tables[0].Rows.Count);
                Assert.True(_db.Exists(session, "select count(*) from item"));
                using (IDataReader reader = _db.ExecuteReader(session, "select id from item", 5))
                {
                    Assert.True(reader.Read());
                }
                // Inside the session GetMaxID sees the uncommitted row with id 1 and returns 2.
                Assert.Equal(2, _db.GetMaxID(session, "id", "item"));
                // Committing ends the transaction, which IsTransactionStart then reports as false.
                _db.CommitTrain(session);
                Assert.False(session.IsTransactionStart);
            }

            // The isolation level is passed to BeginTrain; this insert is rolled back, so after
            // both sessions only the committed row remains, a count of 1.
            using (ITransactionSession session = _db.BeginTrain(IsolationLevel.Serializable))
            {
                _db.ExecuteSql(session, "insert into item values (2, 'dropped')", 10);
                _db.RollBackTrain(session);
                Assert.False(session.IsTransactionStart);
            }
            Assert.Equal(1, Count());
        }

        [Fact]
        public void BatchRunsInOneTransaction()
        {
            List<CommandInfo> list = new List<CommandInfo>();
            // Each CommandInfo pairs SQL text with its parameters; an empty array means none.
            list.Add(new CommandInfo { CommandText = "insert into item values (1, 'a')", Parameters = new IDbDataParameter[0] });
            list.Add(new CommandInfo { CommandText = "insert into item values (@id, 'b')", Parameters = new IDbDataParameter[] { new SQLiteParameter("@id", 2) } });
            _db.ExecuteSqlTranWithIndentity(list);
            Assert.Equal(2, Count());

            // Rerunning the list with a failing third command must undo its first two inserts:
            // item has no key, so without rollback ids 1 and 2 would be added again and the count
            // would reach 4, yet it stays 2.
            list.Add(new CommandInfo { CommandText = "insert into nothing values (1)", Parameters = new IDbDataParameter[0] });
            Assert.ThrowsAny<Exception>(() => _db.ExecuteSqlTranWithIndentity(list));
            Assert.Equal(2, Count());

            // This overload takes SQL text as key and parameters as value. Hashtable order is not
            // defined, so the failing statement may run before or after the insert of id 3; either
            // way the count must stay 3.
            Hashtable table = new Hashtable();
            table.Add("insert into item values (3, 'c')", new IDbDataParameter[0]);
            _db.ExecuteSqlTranWithIndentity(table);
            Assert.Equal(3, Count());
            table.Add("insert into nothing values (1)", new IDbDataParameter[0]);
            Assert.ThrowsAny<Exception>(() => _db.ExecuteSqlTranWithIndentity(table));
            Assert.Equal(3, Count());
        }
    }
}
