// Stand-in for SQL Server: the stand-in's databases. master.mdf in the data folder is an SQLite file
// whose sysdatabases and sysaltfiles tables register every database; each database is an SQLite
// file at its mdf path that keeps its own name in standin_database.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace SqlServerStandIn
{
    public class Catalog
    {
        private readonly string _folder;
        private readonly object _lock = new object();

        public Catalog(string folder)
        {
            _folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(_folder);
            string master = Path.Combine(_folder, "master.mdf");
            using (SQLiteConnection connection = Connect(master, false, false))
            {
                Execute(connection,
                    "create table if not exists sysdatabases (dbid integer primary key, name text collate nocase unique not null, " +
                    "filename text, readonly integer default 0, offline integer default 0);" +
                    "create table if not exists sysaltfiles (dbid integer, fileid integer, name text, filename text);" +
                    "insert or ignore into sysdatabases (dbid, name, filename) values (1, 'master', @mdf)", "@mdf", master);
            }
        }

        public string Version
        {
            get { return typeof(Catalog).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// A connection to a database that is registered and online.
        /// </summary>
        public SQLiteConnection Open(string name)
        {
            object[] row = Require(name);
            if (Convert.ToInt64(row[3]) != 0)
            {
                throw new StandInException(942, "Database '" + name + "' cannot be opened because it is offline.");
            }
            return Connect((string)row[1], Convert.ToInt64(row[2]) != 0, true);
        }

        public void Create(string name, string mdf, string ldf)
        {
            lock (_lock)
            {
                NotRegistered(name);
                mdf = mdf ?? Path.Combine(_folder, name + ".mdf");
                ldf = ldf ?? Path.Combine(_folder, name + "_log.ldf");
                if (File.Exists(mdf))
                {
                    throw new StandInException(5170, "Cannot create file '" + mdf + "' because it already exists.");
                }
                using (SQLiteConnection database = Connect(mdf, false, false))
                {
                    Execute(database, "create table standin_database (name text); insert into standin_database values (@name)", "@name", name);
                }
                // The log file is written empty and only the mdf holds data, whereas SQL Server
                // writes an actual transaction log.
                File.WriteAllBytes(ldf, new byte[0]);
                Register(name, mdf, ldf);
            }
        }

        public void Attach(string name, string mdf, string ldf)
        {
            lock (_lock)
            {
                NotRegistered(name);
                if (!File.Exists(mdf))
                {
                    throw new StandInException(5120, "Unable to open the physical file \"" + mdf + "\".");
                }
                Register(name, mdf, ldf);
            }
        }

        public void Detach(string name)
        {
            lock (_lock)
            {
                Require(name);
                Unregister(name);
            }
        }

        public void Drop(string name)
        {
            lock (_lock)
            {
                Require(name);
                List<object[]> files = Master("select filename from sysaltfiles where dbid = (select dbid from sysdatabases where name = @name)", "@name", name);
                Unregister(name);
                foreach (object[] file in files)
                {
                    File.Delete((string)file[0]);
                }
            }
        }

        /// <summary>
        /// Copies the database into the backup file, with the list of its files.
        /// </summary>
        public void Backup(string name, string file)
        {
            List<object[]> files = Master("select filename from sysaltfiles where dbid = (select dbid from sysdatabases where name = @name) order by fileid", "@name", name);
            File.Delete(file);
            using (SQLiteConnection source = Open(name))
            using (SQLiteConnection target = Connect(file, false, false))
            {
                source.BackupDatabase(target, "main", "main", -1, null, 0);
                Execute(target, "create table standin_backup (LogicalName text, PhysicalName text, Type text);" +
                    "insert into standin_backup values (@name || '_data', @mdf, 'D'), (@name || '_Log', @ldf, 'L')",
                    "@name", name, "@mdf", files[0][0], "@ldf", files[1][0]);
            }
        }

        public List<object[]> FileList(string file)
        {
            using (SQLiteConnection backup = Connect(file, true, true))
            {
                return Rows(backup, "select LogicalName, PhysicalName, Type from standin_backup");
            }
        }

        /// <summary>
        /// Writes the backup's data to the mdf path and registers it under the name, replacing a
        /// database registered under it.
        /// </summary>
        public void Restore(string name, string file, string mdf, string ldf)
        {
            lock (_lock)
            {
                using (SQLiteConnection source = Connect(file, true, true))
                using (SQLiteConnection target = Connect(mdf, false, false))
                {
                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                    Execute(target, "drop table standin_backup; update standin_database set name = @name", "@name", name);
                }
                if (!File.Exists(ldf))
                {
                    File.WriteAllBytes(ldf, new byte[0]);
                }
                Unregister(name);
                Register(name, mdf, ldf);
            }
        }

        public void Shrink(string name)
        {
            using (SQLiteConnection database = Open(name))
            {
                Execute(database, "vacuum");
            }
        }

        /// <summary>
        /// sp_dboption's 'read only' and 'offline'.
        /// </summary>
        public void SetOption(string name, string option, string value)
        {
            // Only 'read only' and 'offline' are served and any other option throws 15242, whereas
            // sp_dboption on SQL Server also accepts further options such as 'single user'.
            string column = option.ToLowerInvariant() == "read only" ? "readonly" : option.ToLowerInvariant() == "offline" ? "offline" : null;
            if (column == null)
            {
                throw new StandInException(15242, "Option '" + option + "' is not served.");
            }
            Require(name);
            // Only "true" turns an option on, and any other value, including "on", turns it off.
            // sp_dboption on SQL Server takes TRUE or ON for on and FALSE or OFF for off.
            Master("update sysdatabases set " + column + " = @on where name = @name", "@on", value.ToLowerInvariant() == "true" ? 1 : 0, "@name", name);
        }

        /// <summary>
        /// The database name kept in a data file.
        /// </summary>
        public string NameInFile(string mdf)
        {
            using (SQLiteConnection database = Connect(mdf, true, true))
            {
                return (string)Rows(database, "select name from standin_database")[0][0];
            }
        }

        private object[] Require(string name)
        {
            List<object[]> rows = Master("select dbid, filename, readonly, offline from sysdatabases where name = @name", "@name", name);
            if (rows.Count == 0)
            {
                throw new StandInException(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            return rows[0];
        }

        private void NotRegistered(string name)
        {
            if (Master("select dbid from sysdatabases where name = @name", "@name", name).Count > 0)
            {
                throw new StandInException(1801, "Database '" + name + "' already exists. Choose a different database name.");
            }
        }

        private void Register(string name, string mdf, string ldf)
        {
            Master("insert into sysdatabases (name, filename) values (@name, @mdf);" +
                "insert into sysaltfiles select dbid, 1, name, @mdf from sysdatabases where name = @name;" +
                "insert into sysaltfiles select dbid, 2, name || '_log', @ldf from sysdatabases where name = @name",
                "@name", name, "@mdf", mdf, "@ldf", ldf);
        }

        private void Unregister(string name)
        {
            Master("delete from sysaltfiles where dbid = (select dbid from sysdatabases where name = @name);" +
                "delete from sysdatabases where name = @name", "@name", name);
        }

        private List<object[]> Master(string sql, params object[] namesAndValues)
        {
            using (SQLiteConnection master = Connect(Path.Combine(_folder, "master.mdf"), false, true))
            {
                return Rows(master, sql, namesAndValues);
            }
        }

        public static SQLiteConnection Connect(string file, bool readOnly, bool failIfMissing)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = file;
            builder.Pooling = false;
            builder.DefaultTimeout = 30;
            builder.ReadOnly = readOnly;
            builder.FailIfMissing = failIfMissing;
            SQLiteConnection connection = new SQLiteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        public static void Execute(SQLiteConnection connection, string sql, params object[] namesAndValues)
        {
            Rows(connection, sql, namesAndValues);
        }

        /// <summary>
        /// Runs the SQL with the @names bound and gives the rows of its last result.
        /// </summary>
        public static List<object[]> Rows(SQLiteConnection connection, string sql, params object[] namesAndValues)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
                List<object[]> rows = new List<object[]>();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        rows.Clear();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    while (reader.NextResult());
                }
                return rows;
            }
        }
    }
}
