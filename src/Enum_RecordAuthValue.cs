/// <summary>
/// The rules that write a record's data on its own (insert and delete details, new and delete
/// cases), by their rule type numbers (Enum_RuleType): a workflow created for a template makes
/// the computed ones among them appending ones.
/// </summary>
public enum Enum_RecordAuthValue
{
    eAuRead = Enum_RuleType.eRuleNewCase,
    eAuEdit = Enum_RuleType.eRuleInsDetail,
    eAuDel = Enum_RuleType.eRuleDelDetail,
    eAuDataAuth = Enum_RuleType.eRuleDelCase
}
