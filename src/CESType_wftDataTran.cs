using System;

/// <summary>
/// A data transfer of a transfer task (ES_WftDataTrans): the field RtfIdTo of the target template
/// is filled from the field RtfIdFrom of this one; IfIndex marks the fields that identify the
/// record in the target. Names, real names and table styles come from ES_v_WftDataTrans.
/// </summary>
[Serializable]
public class CESType_wftDataTran
{
    public int RtfIdTo;
    public int RtfIdFrom;
    public int IfIndex;
    public string DtName = "";
    public string RtfNameTo = "";
    public string DtNameFrom = "";
    public string RtfNameFrom = "";
    public int RttIdTo;
    public int RttIdFrom;
    public string RefName_From = "";
    public string RefName_To = "";
    public string FldRealName_From = "";
    public string FldRealName_To = "";
    public CESEnum_TabStyle Style_From;
    public CESEnum_TabStyle Style_To;
}
