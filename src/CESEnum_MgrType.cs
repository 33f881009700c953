/// <summary>How a report designer's managed scope is given (ES_UserMgr.MgrType): by role and department, or by one user.</summary>
public enum CESEnum_MgrType
{
    specificRD = 1,
    specificUser = 2,
}
