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

    /// <summary>
    /// Whose data choosing the performers needs: the starter's (a role scope relative to the
    /// creator, or an actor scope on the initiator), the sender's department (a role scope
    /// relative to the sender's department or organisation) or the sender himself (an actor scope
    /// on the sender or on all actors). Only sets flags, never clears them.
    /// </summary>
    internal void glx(ref bool onlyStarter, ref bool onlyOps, ref bool onlyLastOp)
    {
        foreach (CESType_wftRole r in Roles)
        {
            switch (r.DeptScope)
            {
                case CESEnum_wfDeptScope.sameDeptAsCreator:
                case CESEnum_wfDeptScope.sameOrgAsCreator:
                case CESEnum_wfDeptScope.equalOrgAsCreator:
                    onlyStarter = true;
                    break;
                case CESEnum_wfDeptScope.sameDept:
                case CESEnum_wfDeptScope.SubDept:
                case CESEnum_wfDeptScope.SuperDept:
                case CESEnum_wfDeptScope.sameOrg:
                case CESEnum_wfDeptScope.equalOrg:
                    onlyOps = true;
                    break;
            }
        }
        foreach (CESType_wftAuthScope s in Scopes)
        {
            if (s.ScopeType != CESEnum_wfScopeType.Actor) continue;
            if (s.ActorType == CESEnum_wftActorType.initiator) onlyStarter = true;
            else onlyLastOp = true;
        }
    }
}
