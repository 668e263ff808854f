namespace BRABENOR.DBUtility.SQLite
{
    /// <summary>
    /// This is a separate type from BRABENOR.DBUtility.EffentNextType despite having identical
    /// member names.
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
