using System.Data.SqlClient;


namespace BRABENOR.DBUtility
{
    /// <summary>
    /// This has the same member names as BRABENOR.DBUtility.SQLite.EffentNextType but is a separate
    /// type, and values do not convert between the two.
    /// </summary>
    public enum EffentNextType
    {
        None,
        WhenHaveContine,
        WhenNoHaveContine,
        ExcuteEffectRows,
        SolicitationEvent
    }
}
