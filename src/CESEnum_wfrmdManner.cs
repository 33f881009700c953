/// <summary>Whether and how often a deadline is reminded of (ES_WftDeadline.IfRemind); 0 is no reminder.</summary>
public enum CESEnum_wfrmdManner
{
    once = 1,
    repeatedly = 2
}
