/// <summary>
/// The engine tests a deadline's reminder setting (CESType_wftDeadLine.IfRemind, a
/// CESEnum_wfrmdManner) against none under this name: no reminder is 0.
/// </summary>
public static class CESEnum_wfDeadLineRemindType
{
    public const CESEnum_wfrmdManner none = 0;
}
