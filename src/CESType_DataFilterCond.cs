using System.Collections.Generic;
using System.Linq;

/// <summary>A data filter: its conditions in order. Conditions on record counts go to a having clause.</summary>
public class CESType_DataFilterCond
{
    public List<CESType_DataFilterCondItem> CondList = new List<CESType_DataFilterCondItem>();

    /// <summary>The plain conditions (those for the where clause).</summary>
    public List<CESType_DataFilterCondItem> CondList_NotWithCount => CondList.Where(c => !c.IsCount).ToList();

    /// <summary>The conditions on the number of records (those for the having clause).</summary>
    public List<CESType_DataFilterCondItem> CondList_OnlyCount => CondList.Where(c => c.IsCount).ToList();
}
