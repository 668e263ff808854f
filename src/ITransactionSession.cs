/*
 * Bundles a connection, transaction and command under one disposable object with its own commit
 * and rollback.
 */
using System;
using System.Data;

namespace BRABENOR.DBUtility
{
    public interface ITransactionSession : IDisposable
    {
        IDbConnection Connection { get; }
        IDbTransaction Transaction { get; }

        IDbCommand Command { get; }

        bool IsTransactionStart { get; }

        void CommitTrain();

        void RollBackTrain();
    }
}
