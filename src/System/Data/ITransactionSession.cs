using System.Data;

namespace System.Data
{
    /// <summary>
    /// 表示一个事务会话接口
    /// </summary>
    public interface ITransactionSession
    {
        IDbConnection Connection { get; }
        IDbTransaction Transaction { get; }
        IDbCommand Command { get; }

        /// <summary>
        /// 提交一次事务
        /// </summary>
        void CommitTrain();
        /// <summary>
        /// 回滚一次事务
        /// </summary>
        void RollBackTrain();
        /// <summary>
        /// 释放此次会话的资源
        /// </summary>
        void Dispose();
    }
}
