/*
 * Bundles a SqlConnection, its SqlTransaction and a SqlCommand, so callers run commands inside the
 * transaction, then commit or roll back, then release everything. The caller creates the three
 * objects and hands them over, and Dispose releases all of them, so CommitTrain or RollBackTrain
 * has to come before Dispose.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace BRABENOR.DBUtility
{
    public class SQLTransactionSession : ITransactionSession, IDisposable
    {
        private SqlConnection _connection;
        private SqlTransaction _transaction;
        private SqlCommand _command;

        /// <summary>
        /// 使用一个连接对象,一个事务对象以及一个命令对象构造事务会话
        /// </summary>
        /// <param name="connection">连接对象</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="command">命令对象</param>
        public SQLTransactionSession(SqlConnection connection, SqlTransaction transaction, SqlCommand command)
        {
            this._connection = connection;
            this._transaction = transaction;
            this._command = command;
        }

        public IDbConnection Connection
        {
            get { return this._connection; }
        }

        public IDbTransaction Transaction
        {
            get { return this._transaction; }
        }

        public IDbCommand Command
        {
            get { return this._command; }
        }

        /// <summary>
        /// True until the transaction is committed or rolled back.
        /// </summary>
        public bool IsTransactionStart
        {
            // SqlTransaction clears its Connection once it has been committed or rolled back, and
            // this check reads that.
            get { return this._transaction.Connection != null; }
        }

        /// <summary>
        /// 提交一次事务
        /// </summary>
        public void CommitTrain()
        {
            this.Transaction.Commit();
        }
        /// <summary>
        /// 回滚一次事务
        /// </summary>
        public void RollBackTrain()
        {
            this.Transaction.Rollback();
        }

        /// <summary>
        /// 释放此次会话占用的所有资源
        /// </summary>
        public void Dispose()
        {
            // The command and the transaction are disposed first, and only then is the connection
            // they depend on closed and disposed.
            this._command.Dispose();
            this._transaction.Dispose();

            this._connection.Close();
            this._connection.Dispose();
        }
    }
}
