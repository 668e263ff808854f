/*
 * Runs a TdsServer over a Catalog in a fresh temporary folder, listening on loopback, and hands
 * tests DataBaseHelper instances aimed at its port. As a collection fixture, one instance is built
 * for all tests in the collection and disposed after them. Dispose stops the server, clears
 * SqlClient's pools and removes the folder.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    /// <summary>
    /// Hosts the SQL Server stand-in on a free loopback port for the tests that need SQL Server.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        private readonly TdsServer _server;

        public StandInFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Catalog = new Catalog(Path.Combine(Folder, "data"));
            // Port 0 lets the server take a free port, which Port then reports.
            _server = new TdsServer(Catalog, 0);
            _server.Start();
        }

        public string Folder { get; private set; }

        public Catalog Catalog { get; private set; }

        public string Server
        {
            // SqlClient reads "host,port" as a TCP address with an explicit port.
            get { return "127.0.0.1," + _server.Port; }
        }

        public DataBaseHelper NewDataBaseHelper()
        {
            DataBaseHelper helper = new DataBaseHelper();
            helper.SetConnectionString(false, Server, "sa", "standin");
            return helper;
        }

        /// <summary>
        /// A fresh database's name, created in the test folder.
        /// </summary>
        public string CreateDatabase()
        {
            // Eight hex characters of a GUID keep database names apart across the tests sharing
            // this fixture.
            string name = "db" + Guid.NewGuid().ToString("N").Substring(0, 8);
            NewDataBaseHelper().CreateDataBase(name, Folder + Path.DirectorySeparatorChar);
            return name;
        }

        public static int FreePort()
        {
            // Binding port 0 makes the operating system assign a free port, which is read and then
            // released for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Stop();
            // Clearing SqlClient's pools keeps connections to the stopped server from being
            // reused.
            SqlConnection.ClearAllPools();
            try
            {
                // An IOException from the delete is swallowed, so disposal does not fail the run.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Test classes that name this collection share one StandInFixture, and xUnit does not run
    /// tests of the same collection in parallel.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
