/*
 * Exceptions for database failures. The second constructor builds a message from the provider's
 * message, the SQL text and each parameter's name and value, and keeps the cause as the inner
 * exception.
 */
using System;
using System.Data;
using System.Text;

namespace BRABENOR.Member.Core
{
    /// <summary>
    /// 数据库异常, the message names the SQL text and its parameters.
    /// </summary>
    public class KADbException : Exception
    {
        public KADbException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps e as the inner exception.
        /// </summary>
        public KADbException(string sql, IDbDataParameter[] cmdParms, Exception e)
            : base(BuildMessage(sql, cmdParms, e), e)
        {
        }

        /// <summary>
        /// E.g. "Invalid object name 'note'.\r\nSQL: select id from note\r\n@id = 1". A null value
        /// appends nothing after " = ", and DBNull prints empty too.
        /// </summary>
        private static string BuildMessage(string sql, IDbDataParameter[] cmdParms, Exception e)
        {
            StringBuilder message = new StringBuilder();
            message.Append(e.Message).Append("\r\nSQL: ").Append(sql);
            if (cmdParms != null)
            {
                foreach (IDbDataParameter parameter in cmdParms)
                {
                    message.Append("\r\n").Append(parameter.ParameterName).Append(" = ").Append(parameter.Value);
                }
            }
            return message.ToString();
        }
    }
}
