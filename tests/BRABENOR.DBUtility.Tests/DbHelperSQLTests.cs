using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using BRABENOR.DBUtility;
using BRABENOR.Member.Core;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    [Collection("stand-in")]
    public class DbHelperSQLTests
    {
        private readonly StandInFixture _standIn;
        private readonly DbHelperSQL _db;

        public DbHelperSQLTests(StandInFixture standIn)
        {
            _standIn = standIn;
            _db = new DbHelperSQL();
            _db.SetConnectionString(ConnectionString(standIn.CreateDatabase()));
            _db.ExecuteSql("create table item (id int, name nvarchar(50))");
            _db.ExecuteSql("create table parent (id int identity(1,1) primary key, name nvarchar(50))");
            _db.ExecuteSql("create table child (parentId int, name nvarchar(50))");
            // lastIDtable comes from a script copied next to the test assembly, so the file must
            // be deployed with the tests.
            _db.ExecuteSql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lastIDtable.sql")));
        }

        private string ConnectionString(string database)
        {
            return "Data Source=" + _standIn.Server + ";Initial Catalog=" + database + ";user id=sa;password=standin";
        }

        private long Count(string table)
        {
            return Convert.ToInt64(_db.GetSingle("select count(*) from " + table));
        }

        [Fact]
        public void TestConnectionTellsWhetherTheServerAnswers()
        {
            Assert.True(_db.TestConnection());
            DbHelperSQL nobody = new DbHelperSQL();
            nobody.ConnectionString = "Data Source=127.0.0.1," + StandInFixture.FreePort() + ";user id=sa;password=x;Connect Timeout=3";
            // Unlike DataBaseHelper.TestConnection, this helper reports a failed connection as
            // false instead of throwing.
            Assert.False(nobody.TestConnection());
            DbHelperSQL unknown = new DbHelperSQL();
            // With ConnectRetryCount set to 0, the client does not retry the refused login to the
            // unknown database, so the false answer comes quickly.
            unknown.ConnectionString = ConnectionString("nosuchdb") + ";ConnectRetryCount=0";
            Assert.False(unknown.TestConnection());
        }

        [Fact]
        public void StatementsAndReads()
        {
            // The three inserts pass their values in three ways: literals, a SqlParameterManager
            // array, and a SqlSession that carries both the SQL and its parameters.
            Assert.Equal(1, _db.ExecuteSql("insert into item values (1, 'one')"));
            SqlParameterManager manager = new SqlParameterManager();
            manager.AddParameter("@id", SqlDbType.Int, 2);
            manager.AddParameter("@name", SqlDbType.NVarChar, "two");
            Assert.Equal(1, _db.ExecuteSql("insert into item values (@id, @name)", manager.ToArray()));
            SqlSession sqlSession = new SqlSession();
            sqlSession.AppendSqlStatement("insert into item values (@id, @name)");
            sqlSession.AddParameter("@id", SqlDbType.Int, 3);
            sqlSession.AddParameter("@name", SqlDbType.VarChar, "three", 10);
            Assert.Equal(1, _db.ExecuteSql(sqlSession.Sql, sqlSession.ToArray()));
            // Updating every row reports all three rows, one from each of the inserts above.
            Assert.Equal(3, _db.ExecuteSqlByTime("update item set name = name", 30));

            Assert.Equal("two", _db.GetSingle("select name from item where id = 2"));
            Assert.Equal("two", _db.GetSingle("select name from item where id = 2", 30));
            Assert.Equal("three", _db.GetSingle("select name from item where id = @id", new IDbDataParameter[] { new SqlParameter("@id", 3) }));
            // A query that finds no row gives null, not DBNull.
            Assert.Null(_db.GetSingle("select name from item where id = 9"));
            // Exists treats a count above zero as true, so here one matching row gives true and
            // none gives false.
            Assert.True(_db.Exists("select count(*) from item where id = 1"));
            Assert.False(_db.Exists(null, "select count(*) from item where id = @id", new SqlParameter("@id", 9)));

            using (IDataReader reader = _db.ExecuteReader("select id, name from item order by id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("one", reader["name"]);
            }
            DataSet ds = _db.Query("select id, name from item order by id", 30);
            // Query names its result table "ds", so the table can be looked up by that name.
            Assert.Equal(3, ds.Tables["ds"].Rows.Count);
            Assert.Equal("two", _db.Query(null, "select name from item where id = @id", new SqlParameter("@id", 2)).Tables[0].Rows[0][0]);

            // A schema-only query returns the columns with their .NET types but no rows, even when
            // the where clause would match.
            DataTable schema = _db.QuerySchemaOnly("select id, name from item where id = @id", new SqlParameter("@id", 1));
            Assert.Equal("name", schema.Columns[1].ColumnName);
            Assert.Equal(typeof(string), schema.Columns[1].DataType);
            Assert.Equal(0, schema.Rows.Count);
            schema = _db.QuerySchemaOnly("select id, name from item");
            Assert.Equal(new[] { "id", "name" }, new[] { schema.Columns[0].ColumnName, schema.Columns[1].ColumnName });
            Assert.Equal(0, schema.Rows.Count);

            // The failing statement is wrapped in KADbException, and the server's SqlException is
            // kept as the inner exception.
            KADbException e = Assert.Throws<KADbException>(() => _db.ExecuteSql("insert into nothing values (@v)", new SqlParameter("@v", 7)));
            Assert.IsType<SqlException>(e.InnerException);
            Assert.Throws<KADbException>(() => _db.GetSingle("select x from nothing"));
            Assert.Throws<KADbException>(() => _db.Query("select x from nothing", -1));
            Assert.Throws<KADbException>(() => _db.ExecuteReader("select x from nothing"));
        }

        [Fact]
        public void ParametersOfEachTypeArriveWithTheirValues()
        {
            // Column v is declared without a type, so each case is stored as sent and read back in
            // the form the server returns.
            _db.ExecuteSql("create table vals (k int, v)");
            Guid guid = Guid.NewGuid();
            // At 5000 characters this text is longer than the 4000-character limit of a sized
            // nvarchar parameter.
            string longText = new string('x', 5000);
            object[][] cases =
            {
                new object[] { SqlDbType.NVarChar, "n" }, new object[] { SqlDbType.VarChar, "v" }, new object[] { SqlDbType.NChar, "c" },
                new object[] { SqlDbType.Char, "d" }, new object[] { SqlDbType.Text, "t" }, new object[] { SqlDbType.NText, "u" },
                new object[] { SqlDbType.NVarChar, longText }, new object[] { SqlDbType.Int, -5 }, new object[] { SqlDbType.BigInt, 1L << 40 },
                new object[] { SqlDbType.SmallInt, (short)-3 }, new object[] { SqlDbType.TinyInt, (byte)200 }, new object[] { SqlDbType.Bit, true },
                new object[] { SqlDbType.Decimal, 12.25m }, new object[] { SqlDbType.Money, -3.5m }, new object[] { SqlDbType.Float, 2.5 },
                new object[] { SqlDbType.Real, 1.5f }, new object[] { SqlDbType.DateTime, new DateTime(2020, 1, 2, 3, 4, 5) },
                new object[] { SqlDbType.UniqueIdentifier, guid }, new object[] { SqlDbType.VarBinary, new byte[] { 1, 2 } },
                new object[] { SqlDbType.Binary, new byte[] { 3 } }, new object[] { SqlDbType.Image, new byte[] { 4, 5 } },
            };
            // These are the read-back values: every integer type and bit as long, with tinyint 200
            // staying 200L rather than turning negative. Decimal, money, float and real come back
            // as double, the date as text with milliseconds, and the GUID as its string.
            object[] expected =
            {
                "n", "v", "c", "d", "t", "u", longText, -5L, 1L << 40, -3L, 200L, 1L, 12.25, -3.5, 2.5, 1.5,
                "2020-01-02 03:04:05.000", guid.ToString(), new byte[] { 1, 2 }, new byte[] { 3 }, new byte[] { 4, 5 },
            };
            for (int k = 0; k < cases.Length; k++)
            {
                SqlParameterManager manager = new SqlParameterManager();
                manager.AddParameter("@k", SqlDbType.Int, k);
                manager.AddParameter("@v", (SqlDbType)cases[k][0], cases[k][1]);
                _db.ExecuteSql("insert into vals values (@k, @v)", manager.ToArray());
                Assert.Equal(expected[k], _db.GetSingle("select v from vals where k = " + k));

                // Reset clears the manager so it can be reused for the null row of the same type.
                manager.Reset();
                manager.AddParameter("@k", SqlDbType.Int, -1);
                manager.AddParameter("@v", (SqlDbType)cases[k][0], DBNull.Value);
                _db.ExecuteSql("insert into vals values (@k, @v)", manager.ToArray());
            }
            // Every type must also carry DBNull as SQL NULL, giving one null row with k = -1 per
            // case.
            Assert.Equal(cases.Length, Convert.ToInt32(_db.GetSingle("select count(*) from vals where k = -1 and v is null")));
        }

        [Fact]
        public void CatalogLookups()
        {
            Assert.True(_db.ColumnExists(null, "item", "name"));
            Assert.False(_db.ColumnExists(null, "item", "price"));
            Assert.True(_db.TabExists(null, "item"));
            Assert.False(_db.TabExists(null, "nothing"));
        }

        [Fact]
        public void NextIds()
        {
            // GetMaxID gives the largest id plus one: 1 on an empty table, then 42 once 41 is
            // present.
            Assert.Equal(1, _db.GetMaxID(null, "id", "item"));
            _db.ExecuteSql("insert into item values (41, 'a')");
            Assert.Equal(42, _db.GetMaxID(null, "id", "item"));

            _db.UpdateMaxID("id", "item", "7", "42");
            _db.UpdateMaxID("id", "item", "7", "43");
            _db.AddMaxID("id", "item", "8", "1");
            // Two updates for outlet 7 leave one row holding the later value, and AddMaxID for
            // outlet 8 adds the second row.
            Assert.Equal("43", _db.GetSingle("select value from lastIDtable where OutletID = '7'"));
            Assert.Equal(2L, Count("lastIDtable"));
            // isLong accepts a negative integer but rejects a number with a fraction.
            Assert.True(_db.isLong("-12"));
            Assert.False(_db.isLong("1.5"));
        }

        [Fact]
        public void GetIdentityGivesTheLastInsertedIdentity()
        {
            _db.ExecuteSql("insert into parent (name) values ('a')");
            Assert.Equal(1, _db.GetIdentity(null));
            using (ITransactionSession session = _db.BeginTrain())
            {
                _db.ExecuteSql(session, "insert into parent (name) values ('b')");
                _db.ExecuteSql(session, "insert into item values (5, 'no identity')");
                // The insert into item has no identity column, so the last identity is still the
                // second parent row.
                Assert.Equal(2, _db.GetIdentity(session));
                _db.CommitTrain(session);
            }
        }

        [Fact]
        public void SessionsCommitAndRollBack()
        {
            ITransactionSession session = _db.BeginTrain();
            Assert.IsType<SQLTransactionSession>(session);
            Assert.True(session.IsTransactionStart);
            _db.ExecuteSql(session, "insert into item values (@id, 'kept')", 30, new SqlParameter("@id", 1));
            // Each session overload runs on the session's connection and transaction, so the
            // uncommitted row is visible to every read here.
            Assert.Equal("kept", _db.GetSingle(session, "select name from item where id = @id", new SqlParameter("@id", 1)));
            Assert.Equal("kept", _db.GetSingle(session, "select name from item", 30));
            Assert.True(_db.Exists(session, "select count(*) from item"));
            Assert.Equal(1, _db.Query(session, "select * from item", 30).Tables[0].Rows.Count);
            using (IDataReader reader = _db.ExecuteReader(session, "select id from item", 30))
            {
                Assert.True(reader.Read());
            }
            // Inside the transaction, the next id after the uncommitted row 1 is 2.
            Assert.Equal(2, _db.GetMaxID(session, "id", "item"));
            _db.CommitTrain(session);
            Assert.False(session.IsTransactionStart);
            session.Dispose();
            // Disposing the session closes the connection it owned.
            Assert.Equal(ConnectionState.Closed, session.Connection.State);

            using (ITransactionSession dropped = _db.BeginTrain(IsolationLevel.ReadCommitted))
            {
                _db.ExecuteSql(dropped, "insert into item values (2, 'dropped')");
                _db.RollBackTrain(dropped);
                Assert.False(dropped.IsTransactionStart);
            }
            // Only the committed row remains; the rolled-back insert of id 2 is gone.
            Assert.Equal(1L, Count("item"));
        }

        private static IDbDataParameter[] FamilyParameters(string name)
        {
            SqlParameterManager manager = new SqlParameterManager();
            manager.AddParameter("@name", SqlDbType.NVarChar, name);
            manager.AddOutputParameter("@id", SqlDbType.Int);
            // @parentId goes in as null and in/out, so the batch can fill it from an earlier
            // command's identity.
            manager.AddParameter("@parentId", SqlDbType.Int, null, ParameterDirection.InputOutput);
            return manager.ToArray();
        }

        [Fact]
        public void BatchCarriesTheIdentityIntoTheNextCommand()
        {
            List<CommandInfo> list = new List<CommandInfo>();
            // The first command's output @id is carried into the second command's @parentId, so
            // the child row gets the parent's identity 1.
            list.Add(new CommandInfo { CommandText = "insert into parent (name) values ('p'); select @id = @@IDENTITY", Parameters = new IDbDataParameter[] { new SqlParameter("@id", SqlDbType.Int) { Direction = ParameterDirection.Output } } });
            list.Add(new CommandInfo { CommandText = "insert into child values (@parentId, 'c')", Parameters = new IDbDataParameter[] { new SqlParameter("@parentId", SqlDbType.Int) { Direction = ParameterDirection.InputOutput } } });
            _db.ExecuteSqlTranWithIndentity(list);
            Assert.Equal(1L, _db.GetSingle("select parentId from child"));

            list.Add(new CommandInfo { CommandText = "insert into nothing values (1)", Parameters = new IDbDataParameter[0] });
            // The failing third command rolls back the whole batch, so the first two commands add
            // no second parent or child.
            Assert.Throws<SqlException>(() => _db.ExecuteSqlTranWithIndentity(list));
            Assert.Equal(1L, Count("parent"));
            Assert.Equal(1L, Count("child"));

            // Whichever command the table gives first, the other one's child row points at its parent.
            const string family = "insert into parent (name) values (@name); select @id = @@IDENTITY; insert into child values (@parentId, @name)";
            Hashtable table = new Hashtable();
            table.Add(family, FamilyParameters("first"));
            // The trailing space only makes the key different, because a Hashtable rejects
            // duplicate keys while the SQL text stays the same.
            table.Add(family + " ", FamilyParameters("second"));
            _db.ExecuteSqlTranWithIndentity(table);
            // Whichever command runs first has no earlier identity, and its child row is expected
            // with parentId 0.
            Assert.Equal(1L, _db.GetSingle("select count(*) from child where parentId = 0"));
            Assert.Equal(1L, _db.GetSingle("select count(*) from child c join parent p on p.id = c.parentId where c.name in ('first', 'second') and p.name <> c.name"));
        }

        [Fact]
        public void StoredProcedures()
        {
            _db.ExecuteSql("insert into item values (1, 'one'); insert into item values (2, 'two')");
            _db.ExecuteSql("create procedure getItems @min int as select id, name from item where id >= @min order by id");
            _db.ExecuteSql("create procedure addItem @id int, @name nvarchar(50) as insert into item values (@id, @name); return @id * 10");

            using (IDataReader reader = _db.RunProcedure("getItems", new IDbDataParameter[] { new SqlParameter("@min", 2) }))
            {
                Assert.True(reader.Read());
                Assert.Equal("two", reader["name"]);
                Assert.False(reader.Read());
            }
            Assert.Equal(2, _db.RunProcedure("getItems", new IDbDataParameter[] { new SqlParameter("@min", 1) }, "items").Tables["items"].Rows.Count);
            Assert.Equal(1, _db.RunProcedure("getItems", new IDbDataParameter[] { new SqlParameter("@min", 2) }, "items", 30).Tables[0].Rows.Count);

            int rowsAffected;
            // This overload returns the procedure's return value, 3 * 10 = 30, and gives back the
            // rows affected by the insert.
            Assert.Equal(30, _db.RunProcedure("addItem", new IDbDataParameter[] { new SqlParameter("@id", 3), new SqlParameter("@name", "three") }, out rowsAffected));
            Assert.Equal(1, rowsAffected);

            using (SqlConnection connection = new SqlConnection(_db.ConnectionString))
            {
                connection.Open();
                using (IDataReader reader = _db.BuildQueryCommand(connection, "getItems", new IDbDataParameter[] { new SqlParameter("@min", 3) }).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("three", reader["name"]);
                }
                IDbCommand command = _db.BuildIntCommand(connection, "addItem", new IDbDataParameter[] { new SqlParameter("@id", 4), new SqlParameter("@name", "four") });
                command.ExecuteNonQuery();
                // BuildIntCommand adds a parameter named ReturnValue, which holds the procedure's
                // return value once the command has run: 4 * 10 = 40.
                Assert.Equal(40, ((IDbDataParameter)command.Parameters["ReturnValue"]).Value);
            }
            // The procedure overloads pass the server's SqlException through without wrapping it.
            Assert.Throws<SqlException>(() => _db.RunProcedure("noSuchProcedure", new IDbDataParameter[0], "t"));
        }

        [Fact]
        public void SOBsOfAPoolWorkOnTheirOwnDatabases()
        {
            SOBPool pool = new SOBPool();
            // Each SOB gets its own new database, so the owner rows written below cannot meet.
            pool.Add(new SOB("a", ConnectionString(_standIn.CreateDatabase())));
            pool.Add(new SOB("b", ConnectionString(_standIn.CreateDatabase())));
            foreach (string name in new[] { "a", "b" })
            {
                pool[name].DbHelperSQL.ExecuteSql("create table owner (name nvarchar(10))");
                pool[name].DbHelperSQL.ExecuteSql("insert into owner values (@name)", new SqlParameter("@name", name));
            }
            Assert.Equal("a", pool["a"].DbHelperSQL.GetSingle("select name from owner"));
            Assert.Equal("b", pool["b"].DbHelperSQL.GetSingle("select name from owner"));
        }
    }
}
