/*
 * Declares an assembly-internal contract for SQL Server database administration: creating,
 * attaching, detaching, backing up, restoring and compressing databases, setting them read-only or
 * offline, running ad hoc SQL, listing databases and reading the version.
 */
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace BRABENOR.DBUtility
{
    interface IDbManagerHelper
    {  
        void CreateDataBase(string newDataBaseName, string newPath);

        void AppendDataBase(string dataBaseName, string dataBase_MDF_Address,
         string dataBase_LDF_Address);

        void DetachDataBase(string dataBaseName);

        void BackupDataBase(string dataBaseName,
            string dataBaseOfBackupPath, string dataBaseOfBackupName);

        void RestoreDataBase(string dataBaseName,
            string dataBaseOfBackupPath, string dataBaseOfBackupName,
            string logicalDataBaseName,
           string dataBase_MDF_Address,
            string dataBase_LDF_Address);

        void CompressDatabase(string dataBaseName,string percent);

        void ReadOnlyDatabase(string dataBaseName);

        void OfflineDatabase(string dataBaseName);


        void ExecSQL(string strSQL);

        /// <summary>
        /// ExecuteReader and Query take a database name alongside the SQL, and the reader is a
        /// concrete SqlDataReader rather than IDataReader.
        /// </summary>
        SqlDataReader ExecuteReader(string dbName,string strSQL);

       DataSet Query(string dbName, string SQLString);

        List<string> GetDBList();

        string GetVersion();
    }
}
