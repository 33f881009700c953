/*
 * Finds rules by key or by RuleName, checks for any non-empty ExecCondSpec, and adds rules keyed
 * by RuleId without replacing existing ones.
 */
using System;
using System.Collections.Generic;

public partial class cRules : BOList<cRuleBase> {

    public cRuleBase Item(string key)
    {
        if (ContainsKey(key))
        {
            return base.Item(key);
        }

        // If the key is not stored, the first rule whose RuleName equals it is returned, or null
        // if none matches.
        cRuleBase rval = null;
        foreach (cRuleBase item in this)
        {
            if (item.RuleName == key)
            {
                rval = item;
                break;
            }
        }
        return rval;
    }

    public bool HasExecCondSpec()
    {
        foreach (cRuleBase rule in this)
        {
            if (!String.IsNullOrEmpty(rule.ExecCondSpec))
            {
                return true;
            }
        }
        return false;
    }

    public void AddRange(IEnumerable<cRuleBase> collection)
    {
        foreach (cRuleBase rule in collection)
        {
            // A rule whose RuleId is already a key is skipped rather than replacing the stored
            // rule.
            if (!ContainsKey(rule.RuleId))
            {
                Add(rule.RuleId, rule, 0);
            }
        }
    }
}
