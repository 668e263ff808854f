/*
 * Exception for business failures, carrying only a message.
 */
using System;

namespace BRABENOR.Member.Core
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class KAException : Exception
    {
        public KAException(string message)
            : base(message)
        {
        }
    }
}
