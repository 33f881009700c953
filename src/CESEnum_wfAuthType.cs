/// <summary>Whether a task's performers are assigned by its definition (ES_WftAuth.AuthType) or chosen freely.</summary>
public enum CESEnum_wfAuthType
{
    NoAuth = 0,
    Assign = 1
}
