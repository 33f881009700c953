using System;

/// <summary>
/// Who may follow a workflow's records on his own (ES_WfSelfAcl): by role (AuthBy 0, RoleId with
/// a department scope and departments) or by user; AuthName of ES_v_WfSelfAcl gives the role's or
/// the user's name.
/// </summary>
[Serializable]
public class CESType_WFSelfAci
{
    public int AuthBy;
    public int RoleId;
    public string RoleName = "";
    public int UserId;
    public string UserName = "";
    public int DeptScope;
    public string DeptIds = "";
}
