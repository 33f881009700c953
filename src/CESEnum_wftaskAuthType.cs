/// <summary>
/// Performer assignments a task's ES_WftAuth.AuthType holds beyond CESEnum_wfAuthType (0 none, 1 assigned):
/// 2, the task is done by the user who sends the work on. The field is typed CESEnum_wfAuthType, so the value is one of it.
/// </summary>
public static class CESEnum_wftaskAuthType
{
    public const CESEnum_wfAuthType currentUser = (CESEnum_wfAuthType)2;
}
