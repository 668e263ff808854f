using System.Data;

namespace BRABENOR.DBUtility
{
    /// <summary>
    /// One command of a batch: its SQL text and its parameters.
    /// </summary>
    public class CommandInfo
    {
        private string _commandText;
        public string CommandText
        {
            get { return _commandText; }
            set { _commandText = value; }
        }
        private IDbDataParameter[] _parameters;
        public IDbDataParameter[] Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }
    }
}
