/*
 * Runs administrative and query work against a SQL Server instance: it builds a connection string
 * aimed at master, executes statements, creates, drops, attaches, detaches, backs up, restores and
 * shrinks databases, sets database options, and reads results. SetConnectionString, or the
 * ConnectionString setter, must run before any other call, because every method opens a fresh
 * SqlConnection from ConnectionString. Most methods put the connection and command in the shared
 * Conn and Comm fields, run their command, and close the connection in a finally block; Query and
 * ExecuteReader use locals instead. The two-argument ExecSQL, Query and ExecuteReader first switch
 * context with a 'use [name]' statement on the same connection, and names or paths spliced into
 * SQL text pass through QuoteName or QuoteText.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// Every call reads the same ConnectionString and reassigns the Conn and Comm fields, so one
    /// instance carries one server's settings across all operations.
    /// </summary>
    public class DataBaseHelper : IDbManagerHelper
    {
        private bool _SSPI;
        /// <summary>
        /// SetConnectionString fills this and the server, user and password fields; setting any of
        /// these properties directly does not rebuild ConnectionString.
        /// </summary>
        public bool SSPI
        {
            set { _SSPI = value; }
            get { return _SSPI; }
        }
        private string _DbServer = "";
        public string DbServer
        {
            set { _DbServer = value; }
            get { return _DbServer; }
        }
        private string _DbName = "";
        public string DbName
        {
            set { _DbName = value; }
            get { return _DbName; }
        }
        private string _DbUsername = "";
        public string DbUsername
        {
            set { _DbUsername = value; }
            get { return _DbUsername; }
        }
        private string _DbPwd = "";
        public string DbPwd
        {
            set { _DbPwd = value; }
            get { return _DbPwd; }
        }
        private string _connectionString;
        /// <summary>
        /// Every method opens its connections from this value; it can be assigned directly, which
        /// leaves the individual settings properties as they were.
        /// </summary>
        public string ConnectionString
        {
            set { _connectionString = value; }
            get { return _connectionString; }
        }

        /// <summary>
        /// Each call that uses these replaces them with new objects and closes the connection
        /// before returning, so they hold nothing open between calls.
        /// </summary>
        private SqlConnection Conn;
        private SqlCommand Comm;

        /// <summary>
        /// Stores the four arguments and builds a connection string whose initial catalog is always
        /// master, so later calls start in master unless they switch. With SSPI true, User and Pass
        /// are stored but left out of the string and Windows authentication is used. Otherwise a
        /// SQL login is used with a 30-second connect timeout; for example SSPI false, Ip 'DBHOST',
        /// User 'sa', Pass '' gives 'user id=sa;initial catalog=master;data source=DBHOST;Connect
        /// Timeout=30'.
        /// </summary>
        public void SetConnectionString(bool SSPI, string Ip, string User, string Pass)
        {
            _SSPI = SSPI;
            _DbServer = Ip;
            _DbUsername = User;
            _DbPwd = Pass;
            if (SSPI)
            {
                _connectionString = "Integrated Security=SSPI;Data Source=" + Ip + ";Initial Catalog=master";
            }
            else
            {
                // An empty password drops the password key rather than sending an empty one; a
                // null password is not equal to "" and so takes the second branch.
                if (Pass == "")
                    _connectionString = "user id=" + User + ";initial catalog=master;data source=" + Ip +";Connect Timeout=30";
                else
                    _connectionString = "user id=" + User + ";password=" + Pass + ";initial catalog=master;data source=" + Ip +";Connect Timeout=30";
            }


        }
        /// <summary>
        /// Opens and closes one connection from ConnectionString; success returns true and any
        /// failure is rethrown, so this method never returns false.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using (Conn = new SqlConnection(ConnectionString))
                {
                    Conn.Open();
                    Conn.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {

                if (Conn != null)
                    Conn.Close();
                throw ex;
            }
        }

        /// <summary>
        /// 执行sql语句
        /// </summary>
        /// <param name="strSQL"></param>
        public void ExecSQL(string strSQL)
        {
            // Runs the statement in whatever database the connection starts in, which is master
            // for strings built by SetConnectionString; the batch may switch database itself, as
            // CreateDataBase's script does.
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                Comm.CommandText = strSQL;
                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Conn is null here only if no connection was ever created; a failed Open still
                // leaves a non-null Conn to close.
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 执行sql语句
        /// </summary>
        /// <param name="dbName">数据库名</param>
        /// <param name="strSQL">sql语句</param>
        public void ExecSQL(string dbName, string strSQL)
        {
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // The 'use' runs on the same open connection as the next statement, so the context
                // carries over and strSQL runs in dbName. QuoteName doubles ']' so that a name
                // such as a]b is sent as [a]]b].
                Comm.CommandText = "use [" + QuoteName(dbName) + "]";
                Comm.ExecuteNonQuery();
                Comm.CommandText = strSQL;
                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <param name="newDataBaseName">数据库名</param>
        /// <param name="newPath">路径</param>
        public void CreateDataBase(string newDataBaseName, string newPath)
        {
            // Both files share one base path made by plain concatenation, so newPath must end with
            // a directory separator: newPath 'D:\Data\' and name 'Shop' give D:\Data\Shop.mdf
            // (logical name Shop, size 10) and D:\Data\Shop.ldf (logical name Shop_log, size 5MB).
            string strSQL = "USE master;\r\n" +
                                "CREATE DATABASE [" + QuoteName(newDataBaseName) + "]\r\n" +
                                "ON \r\n" +
                                "( NAME = [" + QuoteName(newDataBaseName) + "],\r\n"+
                                "   FILENAME = '" + QuoteText(newPath + newDataBaseName) + ".mdf',\r\n" +
                                "   SIZE = 10 )\r\n" +
                                "LOG ON\r\n" +
                                "( NAME = '" + QuoteText(newDataBaseName) + "_log',\r\n" +
                                "   FILENAME = '" + QuoteText(newPath + newDataBaseName) + ".ldf',\r\n" +
                                "   SIZE = 5MB )";
            // The script begins with USE master, so the single-argument ExecSQL is enough here.
            ExecSQL(strSQL);
        }
        /// <summary>
        /// 删除数据库 
        /// </summary>
        /// <param name="dbName">数据库名</param>
        public void DeleteDataBase(string dbName)
        {
            String str = "drop database [" + QuoteName(dbName) + "]";
            // Runs from master, because SQL Server will not drop the database the connection is
            // currently using.
            ExecSQL( "Master", str);
        }
        /// <summary>
        /// 将mdf文件和jdl附加到sql2005中，
        /// 通过存储过程 sp_attach_db进行数据库附加
        /// </summary>
        /// <param name="dataBaseName">数据库名称，如果为空，系统尝试通过mdf文件来获取库名</param>
        /// <param name="dataBase_MDF_Address">mdf文件物理地址</param>
        /// <param name="dataBase_LDF_Address">ldf文件物理地址</param>
        public void AppendDataBase2(string dataBaseName, string dataBase_MDF_Address, string dataBase_LDF_Address)
        {
            try
            {
                // With no name given, the name recorded in the mdf file is tried; any failure
                // there is swallowed and the name stays as given, so an empty string reaches
                // sp_attach_db unchanged.
                if (dataBaseName == null || dataBaseName == "")
                {
                    try
                    {
                        dataBaseName = this.GetDbNameByMdfFile(dataBase_MDF_Address);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                Comm.CommandText = "sp_attach_db";
                SqlParameter pra = new SqlParameter("@dbname", SqlDbType.NVarChar);
                Comm.Parameters.Add(pra);
                // Only a null name is sent as DBNull; an empty string is sent as an empty NVarChar
                // value.
                if (dataBaseName == null)
                {
                    pra.Value = System.DBNull.Value;
                }
                else
                {
                    pra.Value = dataBaseName;
                }
                pra = new SqlParameter("@filename1", SqlDbType.NVarChar);
                Comm.Parameters.Add(pra);
                pra.Value = dataBase_MDF_Address;
                pra = new SqlParameter("@filename2", SqlDbType.NVarChar);
                Comm.Parameters.Add(pra);
                pra.Value = dataBase_LDF_Address;

                // With CommandType.StoredProcedure, the parameters are passed by name to
                // sp_attach_db as @dbname, @filename1 and @filename2.
                Comm.CommandType = CommandType.StoredProcedure;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 将mdf文件和jdl附加到sql2005中，
        /// </summary>
        /// <param name="dataBaseName">数据库名称，如果为空，系统尝试通过mdf文件来获取库名</param>
        /// <param name="dataBase_MDF_Address">mdf文件物理地址</param>
        /// <param name="dataBase_LDF_Address">ldf文件物理地址</param>
        public void AppendDataBase(string dataBaseName, string dataBase_MDF_Address, string dataBase_LDF_Address)
        {
            // Uses the same name lookup as AppendDataBase2, but here a name that is still empty is
            // rejected before any SQL is sent.
            if (dataBaseName == null || dataBaseName == "")
            {
                try
                {
                    dataBaseName = this.GetDbNameByMdfFile(dataBase_MDF_Address);
                }
                catch (System.Exception)
                {
                }
            }
            if (dataBaseName == null || dataBaseName == "")
            {
                throw new Exception("数据库名不能为空");
            }
            // Attaches through CREATE DATABASE ... FOR ATTACH run from master; each path goes into
            // an N'' literal with its quotes doubled, so D:\it's\a.mdf becomes N'D:\it''s\a.mdf'.
            string strSQL = "CREATE DATABASE [" + QuoteName(dataBaseName) + "] ON \r\n" +
                        "( FILENAME = N'" + QuoteText(dataBase_MDF_Address) + "' ),\r\n" +
                        "( FILENAME = N'" + QuoteText(dataBase_LDF_Address) + "' )\r\n" +
                        " FOR ATTACH\r\n";
            ExecSQL("master",strSQL);
        }

        /// <summary>
        /// 分离数据库
        /// </summary>
        /// <param name="dataBaseName">数据库名</param>
        public void DetachDataBase(string dataBaseName)
        {
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // Calls sp_detach_db with only the database name and makes no context switch, so
                // it runs in the connection's starting database.
                Comm.CommandText = "sp_detach_db";
                Comm.Parameters.Add(new SqlParameter("dbname", SqlDbType.NVarChar));
                Comm.Parameters["dbname"].Value = dataBaseName;

                Comm.CommandType = CommandType.StoredProcedure;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }
        /// <summary>
        /// 备份数据库
        /// </summary>
        /// <param name="dataBaseName">备份的数据库名</param>
        /// <param name="dataBaseOfBackupPath">路径</param>
        /// <param name="dataBaseOfBackupName">备份后的文件名</param>
        public void BackupDataBase(string dataBaseName, string dataBaseOfBackupPath, string dataBaseOfBackupName)
        {
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // The database name and target file are passed as parameters, not spliced into the
                // text, so no quoting is needed; the file is dataBaseOfBackupPath +
                // dataBaseOfBackupName, so the path must end with a separator.
                Comm.CommandText = "use master;backup database @dbname to disk = @backupname;";
                Comm.Parameters.Add(new SqlParameter("dbname", SqlDbType.NVarChar));
                Comm.Parameters["dbname"].Value = dataBaseName;
                Comm.Parameters.Add(new SqlParameter("backupname", SqlDbType.NVarChar));
                Comm.Parameters["backupname"].Value = dataBaseOfBackupPath + dataBaseOfBackupName;

                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// Works like the three-argument overload but takes the whole backup file path as one
        /// string.
        /// </summary>
        public void BackupDataBase(string dataBaseName,string backFileName)
        { 
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                Comm.CommandText = "use master;backup database @dbname to disk = @backupname;";
                Comm.Parameters.Add(new SqlParameter("dbname", SqlDbType.NVarChar));
                Comm.Parameters["dbname"].Value = dataBaseName;
                Comm.Parameters.Add(new SqlParameter("backupname", SqlDbType.NVarChar));
                Comm.Parameters["backupname"].Value = backFileName;

                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 恢复数据库
        /// </summary>
        /// <param name="dataBaseName">恢复后的数据库名</param>
        /// <param name="dataBaseOfBackupPath">备份文件的位置</param>
        /// <param name="dataBaseOfBackupName">备份文件名</param>
        /// <param name="logicalDataBaseName">源数据库名</param>
        /// <param name="dataBase_MDF_Address">新数据库的地址（MDF）</param>
        /// <param name="dataBase_LDF_Address">新数据库的地址（LDF）</param>
        public void RestoreDataBase(string dataBaseName, string dataBaseOfBackupPath, string dataBaseOfBackupName,
            string logicalDataBaseName, string dataBase_MDF_Address, string dataBase_LDF_Address)
        {
            try
            {
                // Path and file name are joined as they are, with no separator added.
                string BackupFile = dataBaseOfBackupPath + dataBaseOfBackupName;

                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // ExecuteNonQuery discards the result set from 'restore filelistonly'. The move
                // clauses expect the backup's logical files to be named <logical>_data and
                // <logical>_Log: logicalDataBaseName 'Shop' moves Shop_data to the MDF address and
                // Shop_Log to the LDF address. stats = 10 reports progress every ten percent, and
                // replace overwrites an existing database of that name.
                Comm.CommandText = "use master;" +
                    "restore filelistonly from disk = @BackupFile;" +
                    "restore database @DataBaseName from disk = @BackupFile with move '" + QuoteText(logicalDataBaseName) + "_data' to '" + QuoteText(dataBase_MDF_Address) +
                    "',move '" + QuoteText(logicalDataBaseName) + "_Log' to '" + QuoteText(dataBase_LDF_Address) + "',stats = 10, replace;";
                Comm.Parameters.Add(new SqlParameter("DataBaseName", SqlDbType.NVarChar));
                Comm.Parameters["DataBaseName"].Value = dataBaseName;
                Comm.Parameters.Add(new SqlParameter("BackupFile", SqlDbType.NVarChar));
                Comm.Parameters["BackupFile"].Value = BackupFile;

                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 恢复数据库
        /// </summary>
        /// <param name="dataBaseName">数据库名</param>
        /// <param name="bakFileName">备份物理路径</param>
        public void RestoreDataBase(string dataBaseName, string bakFileName)
        {
            try
            {

                // The target must already exist: its dbid in master's sysdatabases is used to find
                // its current files, and a missing name throws before any restore is tried.
                string strGetadd = "select * from sysdatabases where name='" + QuoteText(dataBaseName) + "'";
                DataSet dsp = Query("Master", strGetadd);

                if (dsp.Tables[0].Rows.Count == 0)
                    throw new Exception("数据库" + dataBaseName + " 不存在");
                int dbid = int.Parse(dsp.Tables[0].Rows[0]["dbid"].ToString());
                strGetadd = "select * from sysaltfiles where dbid=" + dbid;
                dsp = Query("Master", strGetadd);
                string mdfFile = "";
                string ldfFile = "";
                // Files are chosen by extension, ignoring case; if several rows match, the last
                // one wins, and a database with no .mdf or .ldf file leaves that path as an empty
                // string.
                foreach (DataRow dr in dsp.Tables[0].Rows)
                {
                    string fileName = dr["fileName"].ToString();
                    if (fileName.EndsWith(".mdf", true, System.Globalization.CultureInfo.CurrentCulture))
                    {
                        mdfFile = fileName;
                    }
                    if (fileName.EndsWith(".ldf", true, System.Globalization.CultureInfo.CurrentCulture))
                    {
                        ldfFile = fileName;
                    }
                }

                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // Restores over the existing database in place by moving <dataBaseName>_data and
                // <dataBaseName>_Log onto the paths found above, so it only fits backups whose
                // logical file names follow that pattern.
                Comm.CommandText = "use master;" +
                    "restore filelistonly from disk = @BackupFile;" +
                    "restore database @DataBaseName from disk = @BackupFile with move '" + QuoteText(dataBaseName) + 
                    "_data' to '" + QuoteText(mdfFile) +
                    "',move '" + QuoteText(dataBaseName) + "_Log' to '" + QuoteText(ldfFile) + "',stats = 10, replace;";
                Comm.Parameters.Add(new SqlParameter("DataBaseName", SqlDbType.NVarChar));
                Comm.Parameters["DataBaseName"].Value = dataBaseName;
                Comm.Parameters.Add(new SqlParameter("BackupFile", SqlDbType.NVarChar));
                Comm.Parameters["BackupFile"].Value = bakFileName;

                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 压缩数据库
        /// </summary>
        /// <param name="dataBaseName">数据库</param>
        /// <param name="percent">百分比</param>
        public void CompressDatabase(string dataBaseName, string percent)
        {
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // int.Parse turns percent into a number before it reaches the SQL, so text such as
                // '10%' throws a FormatException; '10' with database Shop gives DBCC
                // SHRINKDATABASE ([Shop],10), which aims to leave ten percent free space.
                Comm.CommandText = "DBCC SHRINKDATABASE ([" + QuoteName(dataBaseName) + "]," + int.Parse(percent) + ")";
                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 数据库设置为只读
        /// </summary>
        /// <param name="dataBaseName"></param>
        public void ReadOnlyDatabase(string dataBaseName)
        {
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // Runs sp_dboption from master with the database name in a quoted literal and the
                // 'read only' option set to TRUE.
                Comm.CommandText = "USE master; EXEC sp_dboption '" + QuoteText(dataBaseName) + "', 'read only', 'TRUE'";
                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 离线数据库
        /// </summary>
        /// <param name="dataBaseName"></param>
        public void OfflineDatabase(string dataBaseName)
        {
            try
            {
                Conn = new SqlConnection(ConnectionString);
                Conn.Open();
                Comm = new SqlCommand();
                Comm.Connection = Conn;
                // Works like ReadOnlyDatabase but sets the 'offline' option, so the database is
                // unavailable until it is brought back online.
                Comm.CommandText = "USE master; EXEC sp_dboption '" + QuoteText(dataBaseName) + "', 'offline', 'TRUE'";
                Comm.CommandType = CommandType.Text;
                Comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.Close();
            }
        }

        /// <summary>
        /// 按sql语句取得sql语川查询结果集
        /// </summary>
        /// <param name="strSQL">sql语句</param>
        /// <returns>结果集</returns>
        public SqlDataReader ExecuteReader(string dbName, string strSQL)
        {
            // Returns an open reader whose connection closes when the reader is closed
            // (CommandBehavior.CloseConnection), so the caller must close or dispose it, as
            // GetDBList does. On a SqlException the connection is closed before the exception is
            // rethrown.
            SqlConnection conn = new SqlConnection(ConnectionString);
            
            SqlCommand cmd = new SqlCommand(strSQL, conn);

            try
            {
                conn.Open();

                // The command is built with strSQL but first reused for the 'use' switch and then
                // given strSQL again, so both run on one connection in dbName.
                cmd.CommandText = "use [" + QuoteName(dbName) +"]";
                cmd.ExecuteNonQuery();
                cmd.CommandText = strSQL;
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException e)
            {
                conn.Close();
                throw e;
            }
        }

        /// <summary>
        /// 按sql语句取得sql语川查询结果集
        /// </summary>
        /// <param name="dbName">数据库名</param>
        /// <param name="SQLString">sql语句字符串</param>
        /// <returns>返回查询结果集DataSet</returns>
        public DataSet Query(string dbName, string SQLString)
        {
            // Results go into a table named 'ds', which callers read as Tables[0]. The adapter
            // shares the connection that is already open, so it leaves it open and the 'use'
            // context applies; the using block closes it afterwards. A SqlException is replaced by
            // a plain Exception that carries only its message.
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                DataSet ds = new DataSet();

                try
                {
                    // This local Comm hides the Comm field, so Query leaves the field untouched.
                    SqlCommand Comm = new System.Data.SqlClient.SqlCommand();
                    Comm.Connection = cnn;
                    cnn.Open();

                    Comm.CommandText = "use [" + QuoteName(dbName) +"]";
                    Comm.ExecuteNonQuery();

                    SqlDataAdapter adapter = new SqlDataAdapter(SQLString, cnn);
                    adapter.Fill(ds, "ds");
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
                return ds;
            }
        }

        /// <summary>
        /// 取的sqlserver里的数据库字典
        /// </summary>
        /// <returns></returns>
        public List<string> GetDBList()
        {
            string strSQL = "select name from sysdatabases";

            List<string> list = new List<string>();

            // Reads from master through ExecuteReader; closing the reader below also closes its
            // connection.
            SqlDataReader dr = ExecuteReader("master",strSQL);

            while (dr.Read())
            {
                list.Add(dr.GetString(0));
            }

            dr.Close();
            return list;
        }

        /// <summary>
        /// 取得sql的版本信息
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            try
            {
                // Any failure, including an empty result, gives an empty string instead of an
                // exception.
                string strSQL = "execute master..sp_msgetversion ";
                return Query("master",strSQL).Tables[0].Rows[0][0].ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 通过数据文件（.md .mdf）来获取数据库名
        /// </summary>
        /// <param name="mdfFile">mdf文件物理地址</param>
        /// <returns></returns>
        public string GetDbNameByMdfFile(string mdfFile)
        {
            // The result is read as property/value rows: the row whose property equals 'database
            // name', ignoring case, supplies the name, and "" is returned when no such row exists.
            // Errors from Query propagate here; AppendDataBase and AppendDataBase2 swallow them.
            string strSQL = "dbcc checkprimaryfile(N'" + QuoteText(mdfFile) + "', 2)";

            DataSet ds = Query("master",strSQL);

            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                if(dr["property"].ToString().ToLower() == "database name")
                {
                    return dr["value"].ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// Escapes a name for use inside [ ] by doubling ']', so a]b becomes a]]b; null is returned
        /// as null.
        /// </summary>
        private static string QuoteName(string name)
        {
            return name == null ? name : name.Replace("]", "]]");
        }

        /// <summary>
        /// Escapes text for a '...' literal by doubling single quotes, so it's becomes it''s; null
        /// is returned as null.
        /// </summary>
        private static string QuoteText(string text)
        {
            return text == null ? text : text.Replace("'", "''");
        }
    }
}
