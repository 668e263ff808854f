/*
 * Carries SQL text together with a list of SqlParameter objects.
 */
using System.Data.SqlClient;
using System.Collections.Generic;

namespace BRABENOR.DBUtility
{
    public interface ISqlSession
    {
       string Sql { get; }

       List<SqlParameter> SqlParameters { get; }
    }
}
