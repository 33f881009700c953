using System;

/// <summary>The field rights of a task, keyed by RtfId.</summary>
[Serializable]
public class cWftFlds : BOList<CESType_wftFld>
{
    public new void Add(CESType_wftFld f) => Add(f.RtfId.ToString(), f, f.RtfId);
}
