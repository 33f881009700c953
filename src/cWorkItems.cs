using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Work items keyed by WiId.</summary>
[Serializable]
public class cWorkItems : BOList<cWorkItem>
{
    /// <summary>Adds the items not held yet, keyed by WiId.</summary>
    public void AddRange(IEnumerable<cWorkItem> items)
    {
        foreach (cWorkItem wi in items)
            if (!ContainsKey(wi.WiId))
                Add(wi.WiId, wi);
    }

    /// <summary>Orders the items by creation time, then by WiId, so a process is listed in the order its steps arose.</summary>
    public void Sort()
    {
        var order = Enumerable.Range(0, m_items.Count)
            .OrderBy(i => m_items[i].CreDate).ThenBy(i => m_items[i].WiId, StringComparer.Ordinal).ToList();
        var items = order.Select(i => m_items[i]).ToList();
        var keys = order.Select(i => m_keys[i]).ToList();
        m_items.Clear(); m_items.AddRange(items);
        m_keys.Clear(); m_keys.AddRange(keys);
    }
}
