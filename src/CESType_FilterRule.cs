using System;

/// <summary>
/// Selects rules from ES_Rules (cRuleBaseRepo.GetAll and the GetAll of the rule repositories).
/// Every string member is a comma list; an empty list adds no condition. rtIds, Ids and Names
/// match RtId, RuleId and RuleName; Op values are matched with "like" against the rule's Op list;
/// RuleType holds rule type numbers (Enum_RuleType). SuperRuleType selects a family of rule types
/// (0 = no condition). wftId, when not 0, keeps the rules assigned to that workflow task
/// (ES_WftRules). Disabled rules are left out unless ContainDisabled is set.
/// </summary>
[Serializable]
public class CESType_FilterRule
{
    public string rtIds = "";
    public string Ids = "";
    public string Names = "";
    public string Op = "";
    public string RuleType = "";
    public int SuperRuleType;
    public int wftId;
    public bool ContainDisabled;
}
