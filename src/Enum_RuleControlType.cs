/// <summary>Codes of a rule's Op list (ES_Rules.Op) telling how the rule's rows reach the record: computed again each time, or appended. They follow the Enum_esRuleOp codes.</summary>
public enum Enum_RuleControlType
{
    eAppend = 10,
    eComputed = 11
}
