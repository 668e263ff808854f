/*
 * Bundles a SQLite connection and a transaction supplied by the caller under a new GUID string,
 * and exposes them through ITransactionSession. Commit, rollback and Dispose all act on the
 * transaction alone.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace BRABENOR.DBUtility
{
   public class SQLiteTransactionSession : ITransactionSession, IDisposable
    {
        private string _guid;
        private SQLiteConnection _connection;
        private SQLiteTransaction _transaction;
        private SQLiteCommand _command;
        public SQLiteTransactionSession(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            // A new GUID per instance lets two sessions on the same connection be told apart by
            // their Guid property.
            _guid = System.Guid.NewGuid().ToString();
            _connection = connection;
            _transaction = transaction;
        }
        #region ITransactionSession Members
        public System.Data.IDbConnection Connection
        {
            get { return _connection; }
        }

        public System.Data.IDbTransaction Transaction
        {
            get { return _transaction; }
        }

        public System.Data.IDbCommand Command {
            get { return _command; }
        }

        /// <summary>
        /// True until the transaction is committed or rolled back.
        /// </summary>
        public bool IsTransactionStart {
            get { return _transaction.Connection != null; }
        }

        #endregion

        #region IDisposable Members
        public void CommitTrain() {
            Transaction.Commit();
        }
        public void RollBackTrain() {
            Transaction.Rollback();
        }

        public string Guid {
            get { return _guid; }
        }

        /// <summary>
        /// Only the transaction is disposed; the connection passed in is not closed here and
        /// remains the caller's to close.
        /// </summary>
        public void Dispose() {
            _transaction.Dispose();
        }
        #endregion
    }
}
