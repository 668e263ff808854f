using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using BRABENOR.DBUtility;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    [Collection("stand-in")]
    public class DataBaseHelperTests
    {
        private readonly StandInFixture _standIn;
        private readonly DataBaseHelper _helper;

        public DataBaseHelperTests(StandInFixture standIn)
        {
            _standIn = standIn;
            _helper = standIn.NewDataBaseHelper();
        }

        private string Mdf(string db)
        {
            return Path.Combine(_standIn.Folder, db + ".mdf");
        }

        private string Ldf(string db)
        {
            return Path.Combine(_standIn.Folder, db + ".ldf");
        }

        private List<string> Names(string db)
        {
            List<string> names = new List<string>();
            foreach (DataRow row in _helper.Query(db, "select name from item order by name").Tables[0].Rows)
            {
                names.Add((string)row["name"]);
            }
            return names;
        }

        /// <summary>
        /// The name is pasted into the SQL literally, so callers pass plain words without quotes.
        /// </summary>
        private string CreateWithItem(string name)
        {
            string db = _standIn.CreateDatabase();
            _helper.ExecSQL(db, "create table item (id int, name nvarchar(50)); insert into item values (1, '" + name + "')");
            return db;
        }

        [Fact]
        public void Connecting()
        {
            Assert.True(_helper.TestConnection());

            DataBaseHelper nobody = new DataBaseHelper();
            // FreePort gives a port with nothing listening on it, and the 3-second connect timeout
            // keeps the expected SqlException quick.
            nobody.SetConnectionString(false, "127.0.0.1," + StandInFixture.FreePort(), "sa", "standin");
            nobody.ConnectionString += ";Connect Timeout=3";
            Assert.Throws<SqlException>(() => nobody.TestConnection());

            DataBaseHelper malformed = new DataBaseHelper();
            // An unknown keyword is rejected while the connection string is parsed, before any
            // server is contacted, so this throws ArgumentException rather than SqlException.
            malformed.ConnectionString = "no such key=1";
            Assert.Throws<ArgumentException>(() => malformed.TestConnection());
        }

        [Fact]
        public void DatabaseLife()
        {
            string db = CreateWithItem("one");
            Assert.Contains(db, _helper.GetDBList());
            Assert.True(File.Exists(Mdf(db)));
            Assert.True(File.Exists(Ldf(db)));

            Assert.Equal(new[] { "one" }, Names(db));
            using (SqlDataReader reader = _helper.ExecuteReader(db, "select id, name from item"))
            {
                Assert.True(reader.Read());
                Assert.Equal(1L, reader.GetInt64(0));
            }

            _helper.DeleteDataBase(db);
            Assert.DoesNotContain(db, _helper.GetDBList());
            Assert.False(File.Exists(Mdf(db)));
            // Once the database is deleted, a later statement against it must fail at the server.
            Assert.Throws<SqlException>(() => _helper.ExecSQL(db, "select 1"));
        }

        [Fact]
        public void DetachAndAttach()
        {
            string db = CreateWithItem("kept");
            _helper.DetachDataBase(db);
            Assert.DoesNotContain(db, _helper.GetDBList());
            Assert.True(File.Exists(Mdf(db)));

            // The database name is recovered from its detached .mdf file alone, and it matches the
            // name the database had before.
            Assert.Equal(db, _helper.GetDbNameByMdfFile(Mdf(db)));
            // An empty name here and null in AppendDataBase2 below both still attach under the
            // original name, as the following Names reads show.
            _helper.AppendDataBase("", Mdf(db), Ldf(db));
            Assert.Equal(new[] { "kept" }, Names(db));

            _helper.DetachDataBase(db);
            _helper.AppendDataBase2(null, Mdf(db), Ldf(db));
            Assert.Equal(new[] { "kept" }, Names(db));
            // Assert.Throws checks the exact type, so this needs a plain Exception for the missing
            // file, not a subclass.
            Assert.Throws<Exception>(() => _helper.AppendDataBase("", Path.Combine(_standIn.Folder, "none.mdf"), ""));
        }

        [Fact]
        public void BackupAndRestore()
        {
            string db = CreateWithItem("before");
            // The folder is given with a trailing separator for the folder-plus-file overloads,
            // while the second backup and restore pass one full path.
            string folder = _standIn.Folder + Path.DirectorySeparatorChar;
            _helper.BackupDataBase(db, folder, db + "-1.bak");
            _helper.BackupDataBase(db, folder + db + "-2.bak");

            _helper.ExecSQL(db, "update item set name = 'after'");
            // The update to 'after' must be undone by restoring the first backup over the same
            // database and files.
            _helper.RestoreDataBase(db, folder, db + "-1.bak", db, Mdf(db), Ldf(db));
            Assert.Equal(new[] { "before" }, Names(db));

            _helper.ExecSQL(db, "delete from item");
            _helper.RestoreDataBase(db, folder + db + "-2.bak");
            Assert.Equal(new[] { "before" }, Names(db));
        }

        [Fact]
        public void CompressReadOnlyAndOffline()
        {
            string db = CreateWithItem("x");
            _helper.CompressDatabase(db, "10");
            // The percentage is parsed as a number, so text that is not numeric fails with
            // FormatException.
            Assert.Throws<FormatException>(() => _helper.CompressDatabase(db, "ten"));

            _helper.ReadOnlyDatabase(db);
            Assert.Equal(new[] { "x" }, Names(db));
            // A read-only database still answers the select above but refuses the insert.
            Assert.Throws<SqlException>(() => _helper.ExecSQL(db, "insert into item values (2, 'y')"));

            _helper.OfflineDatabase(db);
            Assert.Throws<Exception>(() => _helper.Query(db, "select name from item"));
        }

        [Fact]
        public void GetVersionGivesTheServersVersion()
        {
            // GetVersion must report exactly the version string the fixture's catalog holds.
            Assert.Equal(_standIn.Catalog.Version, _helper.GetVersion());
        }
    }
}
