#if A10 // waits with cWfLinks.cs (its roles, scopes and links), which needs part A07's ESRtTables/ESRtField in the build
using System;

/// <summary>
/// Who performs a workflow task (ES_WftAuth with ES_WftRoles and ES_WftAuthScope): assigned by
/// the definition or not; the roles with their department scopes and the scopes (roles, actors,
/// fields, users), combined with "and" when LogicAnd; ExceptCom leaves out those who already
/// committed the record.
/// </summary>
[Serializable]
public class cWftAuth
{
    public CESEnum_wfAuthType AuthType;
    public bool ExceptCom;
    public bool LogicAnd;
    public cWftRoles Roles = new cWftRoles();
    public cWftAuthScopes Scopes = new cWftAuthScopes();
}
#endif
