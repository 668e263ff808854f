// Stand-in for SQL Server: a small TDS server on 127.0.0.1 that keeps each database in an SQLite
// file. It serves only what DataBaseHelper and DbHelperSQL send, for tests and the example.
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public class Program
    {
        /// <summary>
        /// dotnet run --project stubs/SqlServerStandIn -- &lt;port&gt; [&lt;data folder&gt;]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <port> [<data folder>]");
                return 1;
            }
            string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "SqlServerStandIn");
            TdsServer server = new TdsServer(new Catalog(folder), int.Parse(args[0]));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ", data in " + folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
