using System;

/// <summary>A rule run at a workflow task (ES_WftRules), with the name, type and Op list of the rule (ES_Rules).</summary>
[Serializable]
public class CESType_wftRule
{
    public string RuleId = "";
    public string RuleName = "";
    public Enum_RuleType RuleType;
    public string RuleOp = "";
}
