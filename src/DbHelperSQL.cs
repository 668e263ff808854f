/*
 * Runs SQL text and stored procedures against SQL Server through SqlClient. The overloads of
 * ExecuteSql, GetSingle, ExecuteReader and Query each funnel into one method that takes an
 * optional ITransactionSession. With null, the call opens its own connection from ConnectionString
 * and disposes it at the end. With a session, it runs on the session's connection and transaction,
 * which the caller starts with BeginTrain and ends with CommitTrain or RollBackTrain.
 * PrepareCommand is the shared step that opens the connection, attaches the transaction and binds
 * the parameters, and those four methods wrap a SqlException in KADbException with the SQL text
 * and parameter values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using BRABENOR.Member.Core;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// SQL Server 数据访问基础类. Without a session each call uses a connection of its own.
    /// </summary>
    public class DbHelperSQL : IDbHelperSQL
    {
        #region SqlConnection
        /// <summary>
        /// Read by each call that has no session, at the time of the call, so a new value affects
        /// later calls only. A session keeps the connection it opened in BeginTrain.
        /// </summary>
        private string _connectionString = PubConstant.ConnectionString;
        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }
        #endregion

        #region 构造函数
        public DbHelperSQL()
        {
        }
        #endregion

        #region 公用方法

        public void SetConnectionString(string connStr)
        {
            this.ConnectionString = connStr;
        }

        /// <summary>
        /// Any exception counts as failure, including a malformed connection string, which the
        /// SqlConnection constructor rejects inside the try.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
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
            // Both names are bound as parameters. An unknown table makes object_id give NULL,
            // which matches no id, so count(1) is 0 and the result is false. With a session, the
            // lookup runs inside its transaction and so sees columns added there.
            string sql = "select count(1) from syscolumns where [id]=object_id(@tableName) and [name]=@columnName";
            IDbDataParameter[] parms = new IDbDataParameter[] {
                new SqlParameter("@tableName", tableName),
                new SqlParameter("@columnName", columnName) };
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
        public void UpdateMaxID(string FieldName, string TableName, string outletID, string value)
        {
            // Two steps with no session, so each runs on its own connection. GetSingle gives null
            // both for no row and for a row whose value is NULL, so either case goes to AddMaxID
            // and inserts a row; otherwise the stored value is overwritten.
            string sql = "select value from lastIDtable where tableName=@TableName and fieldname=@FieldName and outletID=@OutletID ";
            IDbDataParameter[] parms = new IDbDataParameter[] {
                new SqlParameter("@TableName", TableName),
                new SqlParameter("@FieldName", FieldName),
                new SqlParameter("@OutletID", outletID) };
            object res = GetSingle(sql, parms);
            if (res == null)
            {
                AddMaxID(FieldName, TableName, outletID, value);
            }
            else
            {
                sql = "update lastIDtable set value=@Value where tableName=@TableName and FieldName=@FieldName and outletId=@OutletID";
                IDbDataParameter[] updateParms = new IDbDataParameter[] {
                    new SqlParameter("@Value", value),
                    new SqlParameter("@TableName", TableName),
                    new SqlParameter("@FieldName", FieldName),
                    new SqlParameter("@OutletID", outletID) };
                ExecuteSql(sql, updateParms);
            }
        }
        #endregion

        #region 增加最大ID
        /// <summary>
        /// Inserts without looking for an existing row; UpdateMaxID is the caller that checks
        /// first.
        /// </summary>
        public void AddMaxID(string FieldName, string TableName, string outletID, string value)
        {
            string sql = "insert into lastIDtable(OutletID,TableName,FieldName,value) values(@OutletID,@TableName,@FieldName,@Value)";
            IDbDataParameter[] parms = new IDbDataParameter[] {
                new SqlParameter("@OutletID", outletID),
                new SqlParameter("@TableName", TableName),
                new SqlParameter("@FieldName", FieldName),
                new SqlParameter("@Value", value) };
            ExecuteSql(sql, parms);
        }
        #endregion

        #region 得到最大ID
        /// <summary>
        /// 得到最大值
        /// </summary>
        /// <param name="FieldName">字段名称</param>
        /// <param name="TableName">数据标名</param>
        public long GetMaxID(ITransactionSession session, string FieldName, string TableName)
        {
            // FieldName and TableName are pasted into the SQL text, not bound.
            string strSql = "select max(" + FieldName + ")+1 from " + TableName;
            // max() over an empty table, or over only NULLs, is NULL, which GetSingle turns into
            // null, so the first ID is 1. With a stored maximum of 41 the result is 42. With a
            // session, the maximum is read inside its transaction.
            object res = GetSingle(session, strSql);
            if (res == null)
            {
                return 1;
            }
            // The value is parsed from its text, so a result that is not a whole number in long
            // range throws FormatException or OverflowException.
            return Int64.Parse(res.ToString());
        }
        #endregion

        /// <summary>
        /// True only when long.TryParse accepts the text: "-12" gives true, while "1.5", "", null
        /// and "99999999999999999999" give false.
        /// </summary>
        public bool isLong(string num)
        {
            long result;
            return long.TryParse(num, out result);
        }

        #region  执行简单SQL语句

        #region 是否存在记录
        /// <summary>
        /// 判断是否存在记录
        /// </summary>
        public bool Exists(string strSql)
        {
            // Runs with no session and no parameters.
            return Exists(null, strSql);
        }

        public bool TabExists(ITransactionSession session, string TableName)
        {
            // The bound name is wrapped in brackets inside object_id, so it is taken as one
            // identifier. "note" is looked up as [note], and "dbo.note" as a table named dbo.note
            // rather than note in schema dbo. IsUserTable = 1 leaves out views and system tables.
            string strSql = ("select count(*) from sysobjects where id = object_id(N'[' + @TableName + N']') and OBJECTPROPERTY(id, N'IsUserTable') = 1");
            return Exists(session, strSql, new SqlParameter("@TableName", TableName));
        }

        /// <summary>
        /// 判断是否存在记录: a missing row or NULL counts as 0, any other integer as found.
        /// </summary>
        public bool Exists(ITransactionSession session, string strSql, params IDbDataParameter[] cmdParms)
        {
            // The first value must read as an int. A count(*) of 3 gives true and 0 gives false,
            // and a missing row or NULL gives false. A value outside int range or with a decimal
            // part throws from int.Parse.
            object obj = GetSingle(session, strSql, cmdParms);
            if (obj == null)
            {
                return false;
            }
            return int.Parse(obj.ToString()) != 0;
        }
        #endregion

        #region 执行SQL语句,返回影响的记录数
        public int ExecuteSql(string sql)
        {
            return ExecuteSql(null, sql, -1, null);
        }

        /// <summary>
        /// A timeout of 0 or less is ignored by the main overload, so ExecuteSqlByTime(sql, 0)
        /// keeps SqlCommand's 30-second default rather than removing the limit. The other overloads
        /// pass -1 for the same effect.
        /// </summary>
        public int ExecuteSqlByTime(string sql, int timeout)
        {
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
        /// 执行SQL语句,返回影响的记录数
        /// </summary>
        public int ExecuteSql(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            // Without a session the statement runs on a connection of its own.
            SqlConnection connection = session == null ? new SqlConnection(_connectionString) : null;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    if (timeout > 0)
                    {
                        cmd.CommandTimeout = timeout;
                    }
                    // PrepareCommand opens the new connection. With a session, its open connection
                    // and transaction are used instead, so the statement commits or rolls back
                    // with the session.
                    PrepareCommand(cmd, connection ?? session.Connection, session == null ? null : session.Transaction, sql, cmdParms);
                    // The count of rows affected. SqlClient gives -1 for statements such as create
                    // table, or when the batch sets NOCOUNT ON.
                    int val = cmd.ExecuteNonQuery();
                    // Detaches the caller's parameter objects from this command. A SqlParameter
                    // can sit in only one parameter collection, so this lets the caller pass the
                    // same objects to a later command.
                    cmd.Parameters.Clear();
                    return val;
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is wrapped; other exceptions pass through unchanged.
                throw new KADbException(sql, cmdParms, e);
            }
            finally
            {
                // Only a connection this call created is disposed; a session's connection stays
                // open for the caller's next statements.
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
        #endregion

        #region 执行SQL语句,返回首行首列
        public object GetSingle(string sql)
        {
            return GetSingle(null, sql, -1, null);
        }

        public object GetSingle(string sql, int timeout)
        {
            return GetSingle(null, sql, timeout, null);
        }

        public object GetSingle(string sql, IDbDataParameter[] cmdParms)
        {
            return GetSingle(null, sql, -1, cmdParms);
        }

        public object GetSingle(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms)
        {
            return GetSingle(session, sql, -1, cmdParms);
        }

        /// <summary>
        /// 执行SQL语句,返回首行首列; no row and NULL both give null.
        /// </summary>
        public object GetSingle(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            SqlConnection connection = session == null ? new SqlConnection(_connectionString) : null;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    if (timeout > 0)
                    {
                        cmd.CommandTimeout = timeout;
                    }
                    PrepareCommand(cmd, connection ?? session.Connection, session == null ? null : session.Transaction, sql, cmdParms);
                    // First column of the first row; the rest of the result is discarded.
                    object obj = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    // No row gives null and a NULL value gives DBNull. Both become null here, so
                    // callers cannot tell them apart.
                    if ((Object.Equals(obj, null)) || (Object.Equals(obj, System.DBNull.Value)))
                    {
                        return null;
                    }
                    return obj;
                }
            }
            catch (SqlException e)
            {
                throw new KADbException(sql, cmdParms, e);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
        #endregion

        #region 执行查询语句,返回SqlDataReader
        public IDataReader ExecuteReader(string sql)
        {
            return ExecuteReader(null, sql, -1, null);
        }

        /// <summary>
        /// 执行查询语句,返回SqlDataReader. Without a session the reader owns its connection.
        /// </summary>
        public IDataReader ExecuteReader(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            SqlConnection connection = session == null ? new SqlConnection(_connectionString) : null;
            SqlCommand cmd = new SqlCommand();
            try
            {
                if (timeout > 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                PrepareCommand(cmd, connection ?? session.Connection, session == null ? null : session.Transaction, sql, cmdParms);
                // With its own connection, the reader gets CloseConnection, so closing the reader
                // closes the connection and the caller must close it. With a session, the
                // connection stays open, and SqlClient refuses other commands on it while this
                // reader is open unless the connection string enables MARS.
                SqlDataReader myReader = cmd.ExecuteReader(connection == null ? CommandBehavior.Default : CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return myReader;
            }
            catch (SqlException e)
            {
                // The connection is disposed here because no reader was returned to own it.
                if (connection != null)
                {
                    connection.Dispose();
                }
                throw new KADbException(sql, cmdParms, e);
            }
        }
        #endregion

        #region 执行查询语句,返回DataSet
        public DataSet Query(string sql, int timeout)
        {
            return Query(null, sql, timeout, null);
        }

        public DataSet Query(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms)
        {
            return Query(session, sql, -1, cmdParms);
        }

        /// <summary>
        /// 执行查询语句,返回DataSet; the table is named "ds".
        /// </summary>
        public DataSet Query(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms)
        {
            SqlConnection connection = session == null ? new SqlConnection(_connectionString) : null;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    if (timeout > 0)
                    {
                        cmd.CommandTimeout = timeout;
                    }
                    PrepareCommand(cmd, connection ?? session.Connection, session == null ? null : session.Transaction, sql, cmdParms);
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        DataSet ds = new DataSet();
                        // The first result table is named "ds" and a second result set would
                        // become "ds1", so callers such as GetIdentity read Tables[0].
                        da.Fill(ds, "ds");
                        cmd.Parameters.Clear();
                        return ds;
                    }
                }
            }
            catch (SqlException e)
            {
                throw new KADbException(sql, cmdParms, e);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
        #endregion

        /// <summary>
        /// The identity last inserted on the session's connection, or on a connection of its own.
        /// </summary>
        public long GetIdentity(ITransactionSession session)
        {
            // @@IDENTITY holds the last identity made on a connection in any scope, including by
            // triggers. It must therefore run on the session that did the insert to see that
            // insert's value.
            string sql = "SELECT @@IDENTITY AS ID";
            DataSet ds = Query(session, sql, new IDbDataParameter[] { });
            // No row, or a NULL identity, which DBNull turns into the empty string, throws
            // KAException.
            if (ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0]["ID"].ToString() == "")
            {
                throw new KAException("取编号出错");
            }
            return long.Parse(ds.Tables[0].Rows[0]["ID"].ToString());
        }

        #region 执行带有事务的SQL语句（支持取得插入资料的Identity）
        /// <summary>
        /// Runs the commands in one transaction. Each InputOutput parameter receives the value of the
        /// last Output parameter of an earlier command (0 at first); any failure rolls back the batch.
        /// </summary>
        public void ExecuteSqlTranWithIndentity(List<CommandInfo> SQLStringList)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (SqlTransaction trans = connection.BeginTransaction())
                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        // Carries the last Output value from one command to later ones; it is 0
                        // until a command sets it.
                        int identity = 0;
                        foreach (CommandInfo myDE in SQLStringList)
                        {
                            // Every InputOutput parameter is overwritten with the carried value
                            // before the command runs, whatever value the caller gave it.
                            foreach (IDbDataParameter q in myDE.Parameters)
                            {
                                if (q.Direction == ParameterDirection.InputOutput)
                                {
                                    q.Value = identity;
                                }
                            }
                            PrepareCommand(cmd, connection, trans, myDE.CommandText, myDE.Parameters);
                            cmd.ExecuteNonQuery();
                            // If a command has several Output parameters, the last one in its
                            // array wins. Example: command 1 inserts an order and sets @id Output
                            // to 57, so command 2's @orderId InputOutput is then sent as 57. A
                            // NULL or out-of-int-range output makes Convert.ToInt32 throw, which
                            // rolls the batch back.
                            foreach (IDbDataParameter q in myDE.Parameters)
                            {
                                if (q.Direction == ParameterDirection.Output)
                                {
                                    identity = Convert.ToInt32(q.Value);
                                }
                            }
                            // Clears the reused command so the next CommandInfo's parameters start
                            // fresh and these ones can be added elsewhere.
                            cmd.Parameters.Clear();
                        }
                        // Commits only after every command has run.
                        trans.Commit();
                    }
                    catch
                    {
                        // Any exception, including non-SQL ones, rolls back the whole batch;
                        // throw; rethrows it unwrapped with its stack.
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 执行带有一组SQL语句的事务: each key is the SQL text, each value its parameter array.
        /// </summary>
        public void ExecuteSqlTranWithIndentity(Hashtable SQLStringList)
        {
            // Hashtable does not keep insertion order, so the commands run, and pass identities
            // on, in an order the caller cannot fix. A SQL text can appear only once, as it is the
            // key, and a value that is not an IDbDataParameter[] throws InvalidCastException
            // before any SQL runs.
            List<CommandInfo> commands = new List<CommandInfo>();
            foreach (DictionaryEntry myDE in SQLStringList)
            {
                CommandInfo command = new CommandInfo();
                command.CommandText = myDE.Key.ToString();
                command.Parameters = (IDbDataParameter[])myDE.Value;
                commands.Add(command);
            }
            ExecuteSqlTranWithIndentity(commands);
        }
        #endregion

        public DataTable QuerySchemaOnly(string SQLString, params IDbDataParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand())
            {
                // PrepareCommand opens the connection outside the try, so a failure there is not
                // wrapped.
                PrepareCommand(cmd, connection, null, SQLString, cmdParms);
                DataTable dt = new DataTable();
                try
                {
                    // SchemaOnly gives column names and types without reading rows, so the result
                    // is an empty DataTable with that structure.
                    using (IDataReader dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                    {
                        // 构造DataTable的表结构
                        for (int n = 0; n < dr.FieldCount; ++n)
                        {
                            DataColumn d = new DataColumn();
                            // Trailing NUL characters are cut from each column name.
                            d.ColumnName = dr.GetName(n).TrimEnd(new char[] { '\0' });
                            d.DataType = dr.GetFieldType(n);
                            dt.Columns.Add(d);
                        }
                    }
                }
                catch (SqlException e)
                {
                    // Only the message is kept; the SqlException is not attached as the inner
                    // exception.
                    throw new Exception(e.Message);
                }
                return dt;
            }
        }

        /// <summary>
        /// Opens the connection only when it is not already open, so a session's connection is
        /// reused as it is.
        /// </summary>
        public void PrepareCommand(IDbCommand cmd, IDbConnection conn, IDbTransaction trans, string cmdText, IDbDataParameter[] cmdParms)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            // A null transaction leaves cmd.Transaction as it was.
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = CommandType.Text;
            if (cmdParms != null)
            {
                foreach (IDbDataParameter parameter in cmdParms)
                {
                    // Input values left null are sent as SQL NULL.
                    if ((parameter.Direction == ParameterDirection.InputOutput ||
                        parameter.Direction == ParameterDirection.Input) &&
                        (parameter.Value == null))
                    {
                        parameter.Value = DBNull.Value;
                    }
                    // The caller's objects are added, not copies, so the DBNull set above stays on
                    // them after the call.
                    cmd.Parameters.Add(parameter);
                }
            }
        }
        #endregion
        #endregion

        #region 存储过程操作
        /// <summary>
        /// 执行存储过程，返回SqlDataReader ( 注意：调用该方法后，一定要对SqlDataReader进行Close )
        /// </summary>
        public IDataReader RunProcedure(string storedProcName, IDbDataParameter[] parameters)
        {
            // The connection is handed to the reader, which closes it through CloseConnection, so
            // the caller must close the reader. On any failure before that, the connection is
            // disposed and the exception rethrown.
            SqlConnection connection = new SqlConnection(_connectionString);
            try
            {
                connection.Open();
                IDbCommand command = BuildQueryCommand(connection, storedProcName, parameters);
                // 0 removes the time limit for this call.
                command.CommandTimeout = 0;
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 执行存储过程，返回其返回值, with the rows affected in rowsAffected
        /// </summary>
        public int RunProcedure(string storedProcName, IDbDataParameter[] parameters, out int rowsAffected)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                IDbCommand command = BuildIntCommand(connection, storedProcName, parameters);
                // Rows affected by the procedure, or -1 under SET NOCOUNT ON.
                rowsAffected = command.ExecuteNonQuery();
                // BuildIntCommand added the ReturnValue parameter that is looked up here by name.
                return (int)((IDbDataParameter)command.Parameters["ReturnValue"]).Value;
            }
        }

        /// <summary>
        /// 执行存储过程，返回DataSet
        /// </summary>
        public DataSet RunProcedure(string storedProcName, IDbDataParameter[] parameters, string tableName)
        {
            // A timeout of 0 means no time limit here, unlike the SQL text methods, where 0 keeps
            // the default.
            return RunProcedure(storedProcName, parameters, tableName, 0);
        }

        /// <summary>
        /// 执行存储过程，返回DataSet, with Times as the command timeout
        /// </summary>
        public DataSet RunProcedure(string storedProcName, IDbDataParameter[] parameters, string tableName, int Times)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                DataSet dataSet = new DataSet();
                connection.Open();
                SqlDataAdapter sqlDA = new SqlDataAdapter();
                sqlDA.SelectCommand = (SqlCommand)BuildQueryCommand(connection, storedProcName, parameters);
                sqlDA.SelectCommand.CommandTimeout = Times;
                // Fills a table named tableName; further result sets become tableName1, tableName2
                // and so on.
                sqlDA.Fill(dataSet, tableName);
                return dataSet;
            }
        }

        /// <summary>
        /// 构建存储过程命令; null Input values are sent as DBNull.
        /// </summary>
        public IDbCommand BuildQueryCommand(IDbConnection connection, string storedProcName, IDbDataParameter[] parameters)
        {
            // The connection must be a SqlConnection, or the cast throws InvalidCastException.
            SqlCommand command = new SqlCommand(storedProcName, (SqlConnection)connection);
            command.CommandType = CommandType.StoredProcedure;
            // A null array throws NullReferenceException; null entries are skipped.
            foreach (IDbDataParameter parameter in parameters)
            {
                if (parameter != null)
                {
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
        /// 构建存储过程命令, with a ReturnValue parameter for the procedure's return value.
        /// </summary>
        public IDbCommand BuildIntCommand(IDbConnection connection, string storedProcName, IDbDataParameter[] parameters)
        {
            IDbCommand command = BuildQueryCommand(connection, storedProcName, parameters);
            // Added last, after the caller's parameters; RunProcedure reads it by the name
            // "ReturnValue".
            SqlParameter returnValue = new SqlParameter("ReturnValue", SqlDbType.Int);
            returnValue.Direction = ParameterDirection.ReturnValue;
            command.Parameters.Add(returnValue);
            return command;
        }
        #endregion

        #region 事务操作
        public ITransactionSession BeginTrain()
        {
            return BeginTrain(IsolationLevel.Unspecified);
        }

        /// <summary>
        /// Opens a connection of its own for the session; dispose the session to close it.
        /// </summary>
        public ITransactionSession BeginTrain(IsolationLevel isolationLevel)
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            // The session owns this connection, its transaction and a command already bound to
            // that transaction.
            connection.Open();
            SqlTransaction trans = connection.BeginTransaction(isolationLevel);
            SqlCommand command = connection.CreateCommand();
            command.Transaction = trans;
            return new SQLTransactionSession(connection, trans, command);
        }

        public void CommitTrain(ITransactionSession session)
        {
            // Commits but leaves the connection open; the session still has to be disposed, as the
            // example does with using.
            session.Transaction.Commit();
        }

        public void RollBackTrain(ITransactionSession session)
        {
            // Undoes every statement run with the session since BeginTrain.
            session.Transaction.Rollback();
        }
        #endregion
    }
}
