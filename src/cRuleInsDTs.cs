/// <summary>The mail and user-import rules read by cRuleInsDTRepo.GetList.</summary>
public class cRuleInsDTs : BOList<cRuleInsDT>
{
}
