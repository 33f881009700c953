using System;

/// <summary>A field of the record whose values a joint task merges (ES_WftJointCond; names from ES_v_WftJointCond).</summary>
[Serializable]
public class CESType_wftJointCond
{
    public int RtfId;
    public string RtfName = "";
    public string DtName = "";
}
