using System;

public partial class cRules
{
    /// <summary>Whether a rule of the set matches.</summary>
    public bool Exists(Predicate<cRuleBase> match) => Find(match) != null;
}
