/// <summary>The Op code a rule filter asks for (CESType_FilterRule.Op): filterExecT is Enum_esRuleOp.eFill_Auto, the query rules run when work items are dealt with.</summary>
public enum CESEnum_FilterTag
{
    filterExecT = (int)Enum_esRuleOp.eFill_Auto,
}
