/*
 * Runs SQL against SQLite through one shared connection field: commands, scalar lookups, data
 * readers, DataSet queries and multi-statement transactions, with SQLiteException failures
 * rethrown as KADbException. Most public overloads fill in defaults and pass to one worker per
 * kind (ExecuteSql, GetSingle, ExecuteReader, Query), which takes an optional ITransactionSession.
 * With a null session the command runs on the conn field; with a session it runs on the session's
 * connection and transaction. PrepareCommand is the shared step that opens the connection, sets
 * the text and binds parameters. A typical transactional sequence is BeginTrain, then worker calls
 * that pass the returned session, then CommitTrain or RollBackTrain.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using BRABENOR.Member.Core;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// 数据访问抽象基础类
    /// </summary>
    public class DbHelperSQLite : IDbHelperSQL
    {
        #region SqlConnection
        /// <summary>
        /// The single connection used by every call made without a session, and also the connection
        /// BeginTrain wraps into sessions. It is created unopened; OpenConn opens it on first use
        /// and again whenever it has been closed.
        /// </summary>
        private SQLiteConnection conn = new SQLiteConnection(PubConstant.ConnectionString);
        /// <summary>
        /// Kept apart from conn so the setter can detect a real change and TestConnection can build
        /// its own probe connection without touching conn.
        /// </summary>
        private string _connectionString = PubConstant.ConnectionString;
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                // On a change, the old connection is closed and disposed before being replaced.
                // Any session made earlier by BeginTrain still holds that old connection object,
                // which is now closed.
                if (_connectionString != value)
                {
                    _connectionString = value;
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    // Assigning the same string keeps the existing connection.
                    conn = new SQLiteConnection(_connectionString);
                }
            }
        }
        #endregion

        #region 构造函数
        /// <summary>
        /// Nothing to set up here; both fields are already initialised from
        /// PubConstant.ConnectionString.
        /// </summary>
        public DbHelperSQLite()
        {
        }
        #endregion

        #region 公用方法

        public void SetConnectionString(string connStr)
        {
            // Goes through the property so the change check and connection rebuild in its setter
            // apply.
            this.ConnectionString = connStr;
        }

        /// <summary>
        /// Opens a separate throwaway connection from the current string and leaves conn as it is.
        /// Any exception, including a malformed connection string, gives false; the using block
        /// closes the probe in both cases.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region 是否存在字段
        /// <summary>
        /// 是否存在字段
        /// </summary>
        /// <param name="tableName">表名称</param>
        /// <param name="columnName">列名称</param>
        /// <returns>是否存在字段</returns>
        public bool ColumnExists(ITransactionSession session, string tableName, string columnName)
        {
            // Counts rows in syscolumns that match the table's object id and the column name. The
            // session is passed through so the check can run inside an open transaction.
            string sql = "select count(1) from syscolumns where [id]=object_id(@tableName) and [name]=@columnName";
            IDbDataParameter[] parms = new IDbDataParameter[] {
                new SQLiteParameter("@tableName", tableName),
                new SQLiteParameter("@columnName", columnName) };
            // GetSingle already turns both "no row" and SQL NULL into null. A result such as 1
            // gives true, 0 gives false.
            object res = GetSingle(session, sql, parms);
            if (res == null)
            {
                return false;
            }
            return Convert.ToInt32(res) > 0;
        }
        #endregion

        #region 更新最大ID

        /// <summary>
        /// 更新最大ID
        /// </summary>
        /// <param name="FieldName"></param>
        /// <param name="TableName"></param>
        /// <param name="outletID"></param>
        /// <param name="value"></param>
        public void UpdateMaxID(string FieldName, string TableName, string outletID, string value)
        {
            // Acts as an insert-or-update keyed on table, field and outlet. It reads the stored
            // value first, then calls AddMaxID when nothing comes back or updates the row
            // otherwise. A row whose value column is NULL also reads as null here, so that case
            // also goes to AddMaxID.
            string sql = "select value from lastIDtable where tableName=@TableName and fieldname=@FieldName and outletID=@OutletID ";
            IDbDataParameter[] parms = new IDbDataParameter[] {
                new SQLiteParameter("@TableName", TableName),
                new SQLiteParameter("@FieldName", FieldName),
                new SQLiteParameter("@OutletID", outletID) };
            // No session is passed, so this read and the write that follows run as separate
            // statements on conn.
            object res = GetSingle(sql, parms);
            if (res == null)
            {
                AddMaxID(FieldName, TableName, outletID, value);
            }
            else
            {
                sql = "update lastIDtable set value=@Value where tableName=@TableName and FieldName=@FieldName and outletId=@OutletID";
                IDbDataParameter[] updateParms = new IDbDataParameter[] {
                    new SQLiteParameter("@Value", value),
                    new SQLiteParameter("@TableName", TableName),
                    new SQLiteParameter("@FieldName", FieldName),
                    new SQLiteParameter("@OutletID", outletID) };
                ExecuteSql(sql, updateParms);
            }
        }
        #endregion

        #region 增加最大ID
        /// <summary>
        /// Inserts one lastIDtable row. The value is bound as the string the caller passed.
        /// </summary>
        public void AddMaxID(string FieldName, string TableName, string outletID, string value)
        {
            string sql = "insert into lastIDtable(OutletID,TableName,FieldName,value) values(@OutletID,@TableName,@FieldName,@Value)";
            IDbDataParameter[] parms = new IDbDataParameter[] {
                new SQLiteParameter("@OutletID", outletID),
                new SQLiteParameter("@TableName", TableName),
                new SQLiteParameter("@FieldName", FieldName),
                new SQLiteParameter("@Value", value) };
            ExecuteSql(sql, parms);

        }
        #endregion

        #region 得到最大ID
        /// <summary>
        /// 得到最大值
        /// </summary>
        /// <param name="FieldName">字段名称</param>
        /// <param name="TableName">数据标名</param>
        /// <returns></returns>
        public long GetMaxID(ITransactionSession session, string FieldName, string TableName)
        {
            // Table and column names cannot be bound as parameters, so they are placed into the
            // SQL text directly and must be plain identifiers. If the current maximum is 41, the
            // query returns 42. On an empty table max() is NULL and NULL+1 stays NULL, so
            // GetSingle gives null and the method returns 1.
            string strSql = "select max(" + FieldName + ")+1 from " + TableName;
            object res = GetSingle(session, strSql);
            if (res == null)
            {
                return 1;
            }
            else
            {
                // The scalar is parsed from its text form. A value that is not a whole number
                // throws a FormatException from Int64.Parse.
                return Int64.Parse(res.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Returns true only when long.Parse accepts the text. Null, empty text, "1.5" and values
        /// beyond the long range all throw and end up as false; "12" gives true.
        /// </summary>
        public bool isLong(string num)
        {
            try
            {
                long.Parse(num);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region  执行简单SQL语句

        #region 是否存在记录

        /// <summary>
        /// 判断是否存在记录
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public bool Exists(string strSql)
        {
            // Treats the first column of the first row as a count. Null or DBNull counts as 0,
            // which gives false; any other integer, including a negative one, gives true. Text
            // that is not an integer makes int.Parse throw.
            object obj = GetSingle(strSql);
            int cmdresult;
            if (object.Equals(obj, null) || object.Equals(obj, DBNull.Value))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Asks sysobjects for a user table whose id matches the bracketed name. The brackets are
        /// joined to the bound parameter inside the SQL itself. The count is read the same way as
        /// in Exists.
        /// </summary>
        public bool TabExists(ITransactionSession session, string TableName)
        {
            string strSql = ("select count(*) from sysobjects where id = object_id(N'[' + @TableName + N']') and OBJECTPROPERTY(id, N'IsUserTable') = 1");
            IDbDataParameter[] parms = new IDbDataParameter[] { new SQLiteParameter("@TableName", TableName) };
            object obj = GetSingle(session, strSql, parms);
            int cmdresult;
            if ((object.Equals(obj, null) || object.Equals(obj, DBNull.Value)))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 判断是否存在记录
        /// </summary>
        /// <param name="strSql"></param>
        /// <param name="cmdParms"></param>
        /// <returns></returns>
        public bool Exists(string strSql, params IDbDataParameter[] cmdParms)
        {
            // Same counting rule as the parameterless Exists, but with bound parameters and no
            // session.
            object obj = GetSingle(strSql, cmdParms);
            int cmdresult;
            if (object.Equals(obj, null) || object.Equals(obj, DBNull.Value))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Same as above, but runs on the session's connection and transaction, so it sees changes
        /// not yet committed in that transaction.
        /// </summary>
        public bool Exists(ITransactionSession session, string strSql, params IDbDataParameter[] cmdParms)
        {
            object obj = GetSingle(session, strSql, cmdParms);
            int cmdresult;
            if (object.Equals(obj, null) || object.Equals(obj, DBNull.Value))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region 执行SQL语句,返回影响的记录数

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int ExecuteSql(string sql)
        {
            // A timeout of -1 leaves the command's default timeout in place, because the worker
            // applies only positive values.
            return ExecuteSql(null, sql, -1, null);
        }


        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int ExecuteSqlByTime(string sql, int timeout)
        {
            // The timeout is given in seconds and is applied only when it is greater than zero.
            return ExecuteSql(null, sql, timeout, null);
        }

        public int ExecuteSql(string sql, params IDbDataParameter[] cmdParms)
        {
            return ExecuteSql(null, sql, -1, cmdParms);
        }


        public int ExecuteSql(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms)
        {
            return ExecuteSql(session, sql, -1, cmdParms);
        }


        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int ExecuteSql(ITransactionSession trans, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            // Both branches build the command the same way and differ only in the connection and
            // transaction handed to PrepareCommand. The connection is left open afterwards, so
            // later calls on conn reuse it.
            if (trans == null)
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    try
                    {
                        if (timeout > 0)
                        {
                            cmd.CommandTimeout = timeout;
                        }
                        PrepareCommand(cmd, conn, null, sql, cmdParms);
                        // ExecuteNonQuery returns the number of rows the statement changed.
                        int val = cmd.ExecuteNonQuery();
                        // Detaches the caller's parameter objects from this command so the same
                        // objects can be added to another command later.
                        cmd.Parameters.Clear();
                        return val;
                    }
                    catch (SQLiteException e)
                    {
                        // Only SQLiteException is wrapped, with the SQL text and parameters
                        // attached; any other exception passes through unchanged.
                        throw new KADbException(sql, cmdParms, e);
                    }
                }
            }
            else
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    try
                    {
                        if (timeout > 0)
                        {
                            cmd.CommandTimeout = timeout;
                        }
                        PrepareCommand(cmd, trans.Connection, trans.Transaction, sql, cmdParms);
                        int val = cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        return val;
                    }
                    catch (SQLiteException e)
                    {
                        throw new KADbException(sql, cmdParms, e);
                    }
                }
            }
        }
        #endregion

        #region 执行SQL语句,返回首行首列

        /// <summary>
        /// 执行SQL语句,返回首行首列
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object GetSingle(string sql)
        {
            // No session, default timeout and no parameters.
            return GetSingle(null, sql, -1, null);
        }

        /// <summary>
        /// 执行SQL语句,返回首行首列
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public object GetSingle(string sql, int timeout)
        {
            return GetSingle(null, sql, timeout, null);
        }


        /// <summary>
        /// 执行SQL语句,返回首行首列
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object GetSingle(string sql, IDbDataParameter[] cmdParms)
        {
            return GetSingle(null, sql, -1, cmdParms);
        }

        /// <summary>
        /// 执行SQL语句,返回首行首列
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object GetSingle(ITransactionSession session, string sql)
        {
            return GetSingle(session, sql, -1, null);
        }

        /// <summary>
        /// 执行SQL语句,返回首行首列
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object GetSingle(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms)
        {
            return GetSingle(session, sql, -1, cmdParms);
        }


        /// <summary>
        /// 执行SQL语句,返回首行首列
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object GetSingle(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            // ExecuteScalar yields the first column of the first row. A query with no rows gives
            // null and a SQL NULL gives DBNull; both come back as null, so callers test for one
            // value only.
            if (session == null)
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    try
                    {
                        if (timeout > 0)
                        {
                            cmd.CommandTimeout = timeout;
                        }
                        PrepareCommand(cmd, conn, null, sql, cmdParms);
                        object obj = cmd.ExecuteScalar();
                        cmd.Parameters.Clear();
                        if ((Object.Equals(obj, null)) || (Object.Equals(obj, System.DBNull.Value)))
                        {
                            return null;
                        }
                        else
                        {
                            return obj;
                        }
                    }
                    catch (SQLiteException e)
                    {
                        // In the no-session branch only SQLiteException is wrapped.
                        throw new KADbException(sql, cmdParms, e);
                    }
                }
            }
            else
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    try
                    {
                        if (timeout > 0)
                        {
                            cmd.CommandTimeout = timeout;
                        }
                        PrepareCommand(cmd, session.Connection, session.Transaction, sql, cmdParms);
                        object obj = cmd.ExecuteScalar();
                        cmd.Parameters.Clear();
                        if ((Object.Equals(obj, null)) || (Object.Equals(obj, System.DBNull.Value)))
                        {
                            return null;
                        }
                        else
                        {
                            return obj;
                        }
                    }
                    catch (Exception e)
                    {
                        // This branch wraps every exception type, not only SQLiteException.
                        throw new KADbException(sql, cmdParms, e);
                    }
                }
            }
        }
        #endregion

        #region 执行查询语句,返回SQLiteDataReader


        /// <summary>
        /// 执行查询语句,返回SQLiteDataReader
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public IDataReader ExecuteReader(string sql)
        {
            return ExecuteReader(null, sql, -1, null);
        }
        /// <summary>
        /// 执行查询语句,返回SQLiteDataReader
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public IDataReader ExecuteReader(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            // The reader is returned still open, and the caller must close it.
            if (session == null)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    if (timeout > 0)
                    {
                        cmd.CommandTimeout = timeout;
                    }
                    PrepareCommand(cmd, conn, null, sql, cmdParms);
                    // CloseConnection means that closing the reader also closes the shared conn.
                    // The next call then reopens it through PrepareCommand and OpenConn.
                    SQLiteDataReader myReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();
                    return myReader;
                }
                catch (SQLiteException e)
                {
                    throw new KADbException(sql, cmdParms, e);
                }
            }
            else
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    if (timeout > 0)
                    {
                        cmd.CommandTimeout = timeout;
                    }
                    PrepareCommand(cmd, session.Connection, session.Transaction, sql, cmdParms);
                    // This call has no CloseConnection flag, so closing the reader leaves the
                    // session's connection open for the rest of its transaction.
                    SQLiteDataReader myReader = cmd.ExecuteReader();
                    cmd.Parameters.Clear();
                    return myReader;
                }
                catch (SQLiteException e)
                {
                    throw new KADbException(sql, cmdParms, e);
                }
                finally
                {
                    cmd.Dispose();
                }	
            }
        }
        #endregion

        #region 执行查询语句,返回DataSet

        /// <summary>
        /// 执行查询语句,返回DataSet
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DataSet Query(string sql, int timeout)
        {
            // No session and no parameters; the timeout is applied only when it is positive.
            return Query(null, sql, timeout, null);
        }

        /// <summary>
        /// 执行查询语句,返回DataSet
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DataSet Query(ITransactionSession session, string sql)
        {
            // Passes an empty array rather than null; PrepareCommand accepts either and adds no
            // parameters.
            return Query(session, sql, -1, new IDbDataParameter[] { });
        }

        public DataSet Query(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms)
        {
            return Query(session, sql, -1, cmdParms);
        }
        /// <summary>
        /// 执行查询语句,返回DataSet
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DataSet Query(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            // The adapter fills a new DataSet. The first result set becomes table "ds", and
            // further result sets become "ds1", "ds2" and so on, following the DataAdapter naming
            // rule. Fill leaves an already open connection open.
            if (session == null)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                if (timeout > 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                // PrepareCommand is called outside the try block in this branch, so a failure
                // while opening or binding is not wrapped in KADbException.
                PrepareCommand(cmd, conn, null, sql, cmdParms);
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                {
                    try
                    {
                        DataSet ds = new DataSet();
                        da.Fill(ds, "ds");
                        cmd.Parameters.Clear();
                        return ds;
                    }
                    catch (SQLiteException e)
                    {
                        throw new KADbException(sql, cmdParms, e);
                    }
                }
            }
            else
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    if (timeout > 0)
                    {
                        cmd.CommandTimeout = timeout;
                    }
                    PrepareCommand(cmd, session.Connection, session.Transaction, sql, cmdParms);
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                    {
                        DataSet ds = new DataSet();
                        try
                        {
                            da.Fill(ds, "ds");
                            cmd.Parameters.Clear();
                        }
                        catch (SQLiteException e)
                        {
                            // Fill errors are wrapped here. The outer catch handles
                            // SQLiteException raised while the command is being prepared.
                            throw new KADbException(sql, cmdParms, e);
                        }
                        return ds;
                    }
                }
                catch (SQLiteException e)
                {
                    throw new KADbException(sql, cmdParms, e);
                }
                finally
                {
                    cmd.Dispose();
                }
            }
        }
        #endregion

        public long GetIdentity(ITransactionSession session)
        {
            string sql = "SELECT @@IDENTITY AS ID";
            IDbDataParameter[] parms = new IDbDataParameter[] { };
            DataSet ds = new DataSet();
            if (session == null)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                PrepareCommand(cmd, conn, null, sql, parms);

                using (DbDataAdapter da = new SQLiteDataAdapter(cmd))
                {
                    try
                    {
                        da.Fill(ds, "ds");
                        cmd.Parameters.Clear();
                    }
                    catch (SQLiteException e)
                    {
                        throw new KADbException(sql, parms, e);
                    }
                }
            }
            else
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    PrepareCommand(cmd, session.Connection, session.Transaction, sql, parms);
                    using (DbDataAdapter da = new SQLiteDataAdapter(cmd))
                    {
                        try
                        {
                            da.Fill(ds, "ds");
                            cmd.Parameters.Clear();
                        }
                        catch (SQLiteException e)
                        {
                            throw new KADbException(sql, parms, e);
                        }
                    }
                }
                catch (SQLiteException e)
                {
                    throw new KADbException(sql, parms, e);
                }
                finally
                {
                    cmd.Dispose();
                }
            }
            long maxid = 0;
            // If the query returns no rows, or the ID is empty, a KAException is thrown instead of
            // returning 0.
            if (ds.Tables[0].Rows.Count > 0)
            {
                // DBNull.ToString() gives an empty string, so a NULL ID is caught by this check.
                if (ds.Tables[0].Rows[0]["ID"].ToString() == "")
                {
                    throw new KAException("取编号出错");
                }
                maxid = long.Parse(ds.Tables[0].Rows[0]["ID"].ToString());
            }
            else
            {
                throw new KAException("取编号出错");
            }
            return maxid;
        }
        #endregion

        #region 执行带有事务的SQL语句（支持取得插入资料的Identity）
        /// <summary>
        /// Runs every CommandInfo in list order inside one transaction on conn, passing an identity
        /// value from command to command. The value starts at 0. Before each command, every
        /// InputOutput parameter is set to it; after the command, every Output parameter value
        /// becomes the new value. For example, if the first insert's Output parameter returns 17,
        /// the next command's InputOutput parameters are sent 17.
        /// </summary>
        public void ExecuteSqlTranWithIndentity(List<CommandInfo> SQLStringList)
        {
            OpenConn();
            using (SQLiteTransaction trans = conn.BeginTransaction())
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    int identity = 0;
                    //循环
                    foreach (CommandInfo myDE in SQLStringList)
                    {
                        string cmdText = myDE.CommandText;
                        IDbDataParameter[] cmdParms = myDE.Parameters;
                        foreach (IDbDataParameter q in cmdParms)
                        {
                            if (q.Direction == ParameterDirection.InputOutput)
                            {
                                q.Value = identity;
                            }
                        }
                        PrepareCommand(cmd, conn, trans, cmdText, cmdParms);
                        // One command object is reused for the whole loop. The Parameters.Clear at
                        // the end of each pass stops one command's parameters from carrying over
                        // into the next.
                        cmd.ExecuteNonQuery();

                        foreach (IDbDataParameter q in cmdParms)
                        {
                            if (q.Direction == ParameterDirection.Output)
                            {
                                // When a command has several Output parameters, the last one read
                                // wins. A DBNull or non-numeric value makes Convert.ToInt32 throw,
                                // which rolls back the whole batch.
                                identity = Convert.ToInt32(q.Value);
                            }
                        }
                        cmd.Parameters.Clear();

                    }
                    trans.Commit();
                }
                catch
                {
                    // Any failure, including a null Parameters array hitting the first foreach,
                    // undoes every statement already run and then rethrows the original exception.
                    trans.Rollback();
                    throw;
                }
                finally
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行带有一组SQL语句的事务。
        /// </summary>
        /// <param name="SQLStringList">Hashtable</param>
        public void ExecuteSqlTranWithIndentity(Hashtable SQLStringList)
        {
            // Same identity passing as the list overload, but each key is the SQL text and each
            // value must be an IDbDataParameter[]; any other value type throws
            // InvalidCastException and rolls back. Hashtable enumeration order is not defined, so
            // the order of commands, and with it which identity each one receives, is not
            // controlled here. Keys are unique, so the same SQL text cannot appear twice.
            OpenConn();
            using (SQLiteTransaction trans = conn.BeginTransaction())
            {
                SQLiteCommand cmd = new SQLiteCommand();
                try
                {
                    int identity = 0;
                    //循环
                    foreach (DictionaryEntry myDE in SQLStringList)
                    {
                        string cmdText = myDE.Key.ToString();
                        IDbDataParameter[] cmdParms = (IDbDataParameter[])myDE.Value;
                        foreach (IDbDataParameter q in cmdParms)
                        {
                            if (q.Direction == ParameterDirection.InputOutput)
                            {
                                q.Value = identity;
                            }
                        }
                        PrepareCommand(cmd, conn, trans, cmdText, cmdParms);
                        cmd.ExecuteNonQuery();

                        foreach (IDbDataParameter q in cmdParms)
                        {
                            if (q.Direction == ParameterDirection.Output)
                            {
                                identity = Convert.ToInt32(q.Value);
                            }
                        }
                        cmd.Parameters.Clear();

                    }
                    trans.Commit();
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
                finally
                {
                    cmd.Dispose();
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs the query with CommandBehavior.SchemaOnly and builds an empty DataTable with one
        /// column per result field, using the field's name and CLR type. No rows are read.
        /// </summary>
        public DataTable QuerySchemaOnly(string SQLString, params IDbDataParameter[] cmdParms)
        {
            DataTable dt = null;
            SQLiteCommand cmd = new SQLiteCommand();
            PrepareCommand(cmd, conn, null, SQLString, cmdParms);
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
            {
                try
                {
                    dt = new DataTable();
                    IDataReader dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                    // 构造DataTable的表结构
                    for (int n = 0; n < dr.FieldCount; ++n)
                    {
                        DataColumn d = new DataColumn();
                        // Trailing NUL characters are trimmed from reported column names so the
                        // DataTable column names contain no '\0'.
                        d.ColumnName = dr.GetName(n).TrimEnd(new char[] { '\0' });
                        d.DataType = dr.GetFieldType(n);
                        dt.Columns.Add(d);
                    }
                    dr.Close();
                    cmd.Dispose();
                }
                catch (SQLiteException e)
                {
                    // The SQLiteException is replaced by a plain Exception that carries only the
                    // message text, not the original exception.
                    throw new Exception(e.Message);
                }
                return dt;
            }
        }

        /// <summary>
        /// Binds text, parameters and an optional transaction to the command. When the given
        /// connection is not open, it calls OpenConn, which opens the conn field rather than the
        /// passed connection, so a session's connection must already be open. CommandType is always
        /// set to Text.
        /// </summary>
        public void PrepareCommand(IDbCommand cmd, IDbConnection conn, IDbTransaction trans, string cmdText, IDbDataParameter[] cmdParms)
        {
            if (conn.State != ConnectionState.Open)
                OpenConn();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = CommandType.Text;
            if (cmdParms != null)
            {
                foreach (IDbDataParameter parameter in cmdParms)
                {
                    // Input and InputOutput parameters with a null Value are changed to
                    // DBNull.Value so they are sent as SQL NULL; Output parameters are left as
                    // they are. The caller's parameter objects are changed in place, because they
                    // are added by reference.
                    if ((parameter.Direction == ParameterDirection.InputOutput ||
                        parameter.Direction == ParameterDirection.Input) &&
                        (parameter.Value == null))
                    {
                        parameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(parameter);
                }
            }
        }
        #endregion

        #region 存储过程操作

        /// <summary>
        /// 执行存储过程，返回SqlDataReader ( 注意：调用该方法后，一定要对SqlDataReader进行Close )
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <returns>SqlDataReader</returns>
        public IDataReader RunProcedure(string storedProcName, IDbDataParameter[] parameters)
        {
            // Runs the named command as a stored procedure and returns an open reader. Closing
            // that reader also closes conn because of CloseConnection. A timeout of 0 means no
            // time limit, following the ADO.NET CommandTimeout convention.
            OpenConn();
            // conn is typed SQLiteConnection, so this call uses the private BuildQueryCommand, not
            // the public IDbConnection overload that throws.
            SQLiteCommand command = BuildQueryCommand(conn, storedProcName, parameters);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = 0;
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
        /// <summary>
        /// 执行存储过程，返回影响的行数		
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <param name="rowsAffected">输出参数，返回影响的行数</param>
        /// <returns></returns>
        public int RunProcedure(string storedProcName, IDbDataParameter[] parameters, out int rowsAffected)
        {
            // This overload always throws and never assigns rowsAffected.
            throw new KADbException("不存在命令RunProcedure");
        }

        /// <summary>
        /// 执行存储过程，返回DataSet
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <param name="tableName">DataSet结果中的表名</param>
        /// <returns>DataSet</returns>
        public DataSet RunProcedure(string storedProcName, IDbDataParameter[] parameters, string tableName)
        {
            // Fills a DataSet with the given table name and then closes conn. The next call on
            // conn reopens it through OpenConn.
            DataSet dataSet = new DataSet();
            OpenConn();
            SQLiteDataAdapter sqlDA = new SQLiteDataAdapter();
            sqlDA.SelectCommand = BuildQueryCommand(conn, storedProcName, parameters);
            sqlDA.SelectCommand.CommandTimeout = 0;
            sqlDA.Fill(dataSet, tableName);
            conn.Close();
            return dataSet;
        }
        /// <summary>
        /// 执行存储过程，返回DataSet
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <param name="tableName">DataSet结果中的表名</param>
        /// <returns>DataSet</returns>
        public DataSet RunProcedure(string storedProcName, IDbDataParameter[] parameters, string tableName, int Times)
        {
            DataSet dataSet = new DataSet();
            OpenConn();
            SQLiteDataAdapter sqlDA = new SQLiteDataAdapter();
            sqlDA.SelectCommand = BuildQueryCommand(conn, storedProcName, parameters);
            // Same as the overload above, except Times sets the command timeout in seconds instead
            // of 0.
            sqlDA.SelectCommand.CommandTimeout = Times;
            sqlDA.Fill(dataSet, tableName);
            conn.Close();
            return dataSet;
        }




        /// <summary>
        /// Skips null entries in the parameter array, but a null array itself throws in the
        /// foreach. Applies the same null-to-DBNull rule as PrepareCommand.
        /// </summary>
        private SQLiteCommand BuildQueryCommand(SQLiteConnection connection, string storedProcName, IDbDataParameter[] parameters)
        {
            SQLiteCommand command = new SQLiteCommand(storedProcName, connection);
            command.CommandType = CommandType.StoredProcedure;
            foreach (IDbDataParameter parameter in parameters)
            {
                if (parameter != null)
                {
                    // 检查未分配值的输出参数,将其分配以DBNull.Value.
                    if ((parameter.Direction == ParameterDirection.InputOutput ||
                        parameter.Direction == ParameterDirection.Input) &&
                        (parameter.Value == null))
                    {
                        parameter.Value = DBNull.Value;
                    }
                    command.Parameters.Add(parameter);
                }
            }

            return command;
        }
        /// <summary>
        /// Opens conn only when it is Closed; a connection in any other state is left unchanged.
        /// </summary>
        private void OpenConn()
        {
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();

            }
        }
        private void CloseConn()
        {
        }

        #endregion

        #region 事务操作

        /// <summary>
        /// Opens conn and starts a transaction on it. The returned session wraps conn and that
        /// transaction, so work that passes the session shares the same connection as calls made
        /// without one.
        /// </summary>
        public ITransactionSession BeginTrain()
        {
            OpenConn();
            SQLiteTransaction trans = conn.BeginTransaction();
            ITransactionSession session = new SQLiteTransactionSession(conn, trans);
            return session;
        }

        /// <summary>
        /// The isolation level is passed straight to SQLiteConnection.BeginTransaction.
        /// </summary>
        public ITransactionSession BeginTrain(IsolationLevel isolationLevel)
        {
            OpenConn();
            SQLiteTransaction trans = conn.BeginTransaction(isolationLevel);
            ITransactionSession session = new SQLiteTransactionSession(conn, trans);
            return session;
        }

        /// <summary>
        /// Commits but neither disposes the transaction nor closes conn, so the connection stays
        /// open for later calls.
        /// </summary>
        public void CommitTrain(ITransactionSession session)
        {
            session.Transaction.Commit();
        }

        /// <summary>
        /// Undoes everything done through the session since BeginTrain; conn stays open.
        /// </summary>
        public void RollBackTrain(ITransactionSession session)
        {
            session.Transaction.Rollback();
        }

        #endregion

        /// <summary>
        /// Public interface member that always throws.
        /// </summary>
        public IDbCommand BuildIntCommand(IDbConnection connection, string storedProcName, IDbDataParameter[] parameters)
        {
            throw new KADbException("不支持命令BuildIntCommand");
        }

        /// <summary>
        /// Always throws. Internal callers pass a SQLiteConnection and so reach the private
        /// overload above instead.
        /// </summary>
        public IDbCommand BuildQueryCommand(IDbConnection connection, string storedProcName, IDbDataParameter[] parameters)
        {
            throw new KADbException("不支持命令BuildQueryCommand");
        }
    }
}
