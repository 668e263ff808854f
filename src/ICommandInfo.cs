/*
 * Declares an internal class that has no members or behaviour.
 */
using System.Data.SqlClient;


namespace BRABENOR.DBUtility
{
    class ICommandInfo
    {
    }
}
