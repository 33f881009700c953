using System;

/// <summary>The rules of a task, keyed by RuleId (a rule is attached to a task once).</summary>
[Serializable]
public class cWftRules : BOList<CESType_wftRule>
{
    public new void Add(CESType_wftRule r) => Add(r.RuleId, r);
}
