/*
 * Supplies connection strings statically. As written, the property and GetConnectionString each
 * return a locally built string, and GetConnectionString does not read configName.
 */
using System.Data.SQLite;
using System.Data.Common;

namespace BRABENOR.DBUtility
{
    public class PubConstant
    {

        public static string ConnectionString
        {
            get
            {
                string _connectionString = "";

                return _connectionString;
            }
        }

        public static string GetConnectionString(string configName)
        {
            string connectionString = "";
            return connectionString;
        }
    }
}
