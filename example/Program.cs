using System;
using System.Data;
using BRABENOR.DBUtility;

namespace BRABENOR.DBUtility.Example
{
    /// <summary>
    /// Writes two rows in one transaction, then reads them back.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <sqlite file>");
                return 1;
            }
            DbHelperSQLite db = new DbHelperSQLite();
            db.ConnectionString = "Data Source=" + args[0];
            db.ExecuteSql("create table if not exists note (id integer, text nvarchar(50))");

            using (ITransactionSession session = db.BeginTrain())
            {
                for (int id = 1; id <= 2; id++)
                {
                    SQLiteParameterManager parameters = new SQLiteParameterManager();
                    parameters.AddParameter("@id", DbType.Int32, id);
                    parameters.AddParameter("@text", DbType.String, "note " + id);
                    db.ExecuteSql(session, "insert into note (id, text) values (@id, @text)", parameters.ToArray());
                }
                db.CommitTrain(session);
            }

            DataSet ds = db.Query("select id, text from note order by id", 30);
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                Console.WriteLine(row["id"] + "\t" + row["text"]);
            }
            return 0;
        }
    }
}
