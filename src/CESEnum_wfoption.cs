/// <summary>What a receive-data task makes of an imported record's workflow (attribute wfOption of its XmlData para).</summary>
public enum CESEnum_wfoption
{
    none = 0,
    /// <summary>The record waits as the first step's draft, in the filler's to-do list.</summary>
    importAsFill = 1,
    /// <summary>The listed steps count as done; the steps after them wait.</summary>
    importAsComplete = 2
}
