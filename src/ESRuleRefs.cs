/// <summary>Rules referring to an object, keyed by RuleId.</summary>
public class ESRuleRefs : BOList<ESRuleRef>
{
}
