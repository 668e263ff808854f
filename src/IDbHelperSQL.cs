/*
 * Declares a public data-access contract over the System.Data interfaces: callers pass
 * IDbDataParameter values and get back IDataReader, DataSet, DataTable or plain objects. Most
 * operations come in two families. One takes only SQL text. The other takes an ITransactionSession
 * so the work shares that session's connection and transaction. BeginTrain creates the session,
 * and CommitTrain or RollBackTrain take it back. Some overloads add an int timeout argument.
 */
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;

namespace BRABENOR.DBUtility
{
    public interface IDbHelperSQL
    {
        string ConnectionString { get; set; }
        void SetConnectionString(string connString);
        bool TestConnection();
        //是否存在列
        bool ColumnExists(ITransactionSession session, string tableName, string columnName);
        /// <summary>
        /// UpdateMaxID and AddMaxID take the value as a string and are keyed by outletID, while
        /// GetMaxID reads through a session and returns a long.
        /// </summary>
        void UpdateMaxID(string FieldName, string TableName, string outletID, string value);
        void AddMaxID(string FieldName, string TableName, string outletID, string value);
        long GetMaxID(ITransactionSession session, string FieldName, string TableName);
        bool isLong(string num);
        /// <summary>
        /// Exists has a session-free form taking only SQL text and a session form that also takes
        /// parameters; TabExists always needs a session.
        /// </summary>
        bool Exists(string strSql);
        bool TabExists(ITransactionSession session, string TableName);
        bool Exists(ITransactionSession session, string strSql, params IDbDataParameter[] cmdParms);

        int ExecuteSql(string sql);
        int ExecuteSqlByTime(string sql, int timeout);
        int ExecuteSql(string sql, params IDbDataParameter[] cmdParms);
        int ExecuteSql(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms);
        int ExecuteSql(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms);

        object GetSingle(string sql);
        object GetSingle(string sql, int timeout);
        object GetSingle(string sql, IDbDataParameter[] cmdParms);
        object GetSingle(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms);
        object GetSingle(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms);

        IDataReader ExecuteReader(string sql);

        IDataReader ExecuteReader(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms);

        DataSet Query(string sql, int timeout);

        DataSet Query(ITransactionSession session, string sql, params IDbDataParameter[] cmdParms);
        DataSet Query(ITransactionSession session, string sql, int timeout, params IDbDataParameter[] cmdParms);

        long GetIdentity(ITransactionSession session);
        /// <summary>
        /// The two ExecuteSqlTranWithIndentity overloads accept the batch either as a
        /// List&lt;CommandInfo&gt; or as a Hashtable, and neither takes a session or returns a
        /// count.
        /// </summary>
        void ExecuteSqlTranWithIndentity(List<CommandInfo> SQLStringList);
        void ExecuteSqlTranWithIndentity(Hashtable SQLStringList);
        DataTable QuerySchemaOnly(string SQLString, params IDbDataParameter[] cmdParms);
        /// <summary>
        /// PrepareCommand is public and takes the command, connection, transaction, text and
        /// parameters together, so a command can be prepared outside the other members.
        /// </summary>
        void PrepareCommand(IDbCommand cmd, IDbConnection conn, IDbTransaction trans, string cmdText, IDbDataParameter[] cmdParms);
        IDataReader RunProcedure(string storedProcName, IDbDataParameter[] parameters);
        DataSet RunProcedure(string storedProcName, IDbDataParameter[] parameters, string tableName);
        DataSet RunProcedure(string storedProcName, IDbDataParameter[] parameters, string tableName, int Times);
        IDbCommand BuildQueryCommand(IDbConnection connection, string storedProcName,
                                         IDbDataParameter[] parameters);

        /// <summary>
        /// This RunProcedure overload returns an int and reports rows affected separately through
        /// an out parameter.
        /// </summary>
        int RunProcedure(string storedProcName, IDbDataParameter[] parameters,
                                       out int rowsAffected);

        IDbCommand BuildIntCommand(IDbConnection connection, string storedProcName,
                                       IDbDataParameter[] parameters);


        /// <summary>
        /// BeginTrain has a default form and one taking an IsolationLevel, and it returns the
        /// session that the session overloads accept.
        /// </summary>
        ITransactionSession BeginTrain();
        ITransactionSession BeginTrain(IsolationLevel isolationLevel);
        void CommitTrain(ITransactionSession session);
        void RollBackTrain(ITransactionSession session);
    }
}
