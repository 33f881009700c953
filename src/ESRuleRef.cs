/// <summary>A rule that refers to an object (the RefId of an ES_DataRef link of a rule expression).</summary>
public class ESRuleRef
{
    public string RuleId = "";
}
