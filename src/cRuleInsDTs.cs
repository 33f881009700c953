#if A11 // comes in with cRuleBase, which waits for part A07's ESRtTable(s)/ESRtTableRepo (and the rule files that use it)
/// <summary>The mail and user-import rules read by cRuleInsDTRepo.GetList.</summary>
public class cRuleInsDTs : BOList<cRuleInsDT>
{
}
#endif
