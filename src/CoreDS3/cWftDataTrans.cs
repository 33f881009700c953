using System;

/// <summary>The data transfers of a task, keyed by the target field (RtfIdTo), which each transfer fills once.</summary>
[Serializable]
public class cWftDataTrans : BOList<CESType_wftDataTran>
{
    public new void Add(CESType_wftDataTran t) => Add(t.RtfIdTo.ToString(), t, t.RtfIdTo);
}
