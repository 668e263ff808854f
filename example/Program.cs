/*
 * Command-line sample that picks SQL Server or SQLite from its one argument and makes sure a table
 * named note exists. It then inserts two rows in one transaction and prints every row of the
 * table, returning 1 on wrong usage and 0 after printing.
 */
using System;
using System.Data;
using BRABENOR.DBUtility;

namespace BRABENOR.DBUtility.Example
{
    /// <summary>
    /// Writes two rows in one transaction, then reads them back: in an SQLite file, or on SQL Server
    /// through a SOB taken from a SOBPool when given a connection string.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <sqlite file> | \"<SQL Server connection string>\"");
                return 1;
            }
            // An argument with "=" is taken as a connection string, e.g.
            // "Server=.;Database=test;Integrated Security=true"; any other is taken as an SQLite
            // file path such as "notes.db".
            bool sqlServer = args[0].Contains("=");
            IDbHelperSQL db;
            if (sqlServer)
            {
                SOBPool pool = new SOBPool();
                pool.Add(new SOB("example", args[0]));
                db = pool["example"].DbHelperSQL;
                // The SQL Server create table here has no "if not exists" clause, so the table is
                // looked up first.
                if (!db.TabExists(null, "note"))
                {
                    db.ExecuteSql("create table note (id int, text nvarchar(50))");
                }
            }
            else
            {
                db = new DbHelperSQLite();
                db.ConnectionString = "Data Source=" + args[0];
                db.ExecuteSql("create table if not exists note (id integer, text nvarchar(50))");
            }

            using (ITransactionSession session = db.BeginTrain())
            {
                for (int id = 1; id <= 2; id++)
                {
                    // Passing the session makes each insert run inside its transaction. The table
                    // is never emptied, so every run adds ids 1 and 2 again.
                    db.ExecuteSql(session, "insert into note (id, text) values (@id, @text)", Parameters(sqlServer, id));
                }
                db.CommitTrain(session);
            }

            // Runs after the commit, without a session, with a 30-second timeout.
            DataSet ds = db.Query("select id, text from note order by id", 30);
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                Console.WriteLine(row["id"] + "\t" + row["text"]);
            }
            return 0;
        }

        /// <summary>
        /// Each provider gets its own parameter type: SqlDbType for SQL Server, DbType for SQLite.
        /// </summary>
        private static IDbDataParameter[] Parameters(bool sqlServer, int id)
        {
            if (sqlServer)
            {
                SqlParameterManager parameters = new SqlParameterManager();
                parameters.AddParameter("@id", SqlDbType.Int, id);
                parameters.AddParameter("@text", SqlDbType.NVarChar, "note " + id);
                return parameters.ToArray();
            }
            SQLiteParameterManager sqliteParameters = new SQLiteParameterManager();
            sqliteParameters.AddParameter("@id", DbType.Int32, id);
            sqliteParameters.AddParameter("@text", DbType.String, "note " + id);
            return sqliteParameters.ToArray();
        }
    }
}
