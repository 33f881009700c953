using System;

/// <summary>
/// A field right of a workflow task (ES_WftFld): whether the field is editable or hidden at the
/// task, the value an automatic commit writes, whether the task deletes its data or clears it
/// when the work is sent back; the names and kinds come from ES_v_WftFld.
/// </summary>
[Serializable]
public class CESType_wftFld
{
    public int RtfId;
    public bool Editable;
    public bool Hidden;
    public string AutoCommitData = "";
    public bool DelData;
    public bool ClearAtBack;
    public bool IsVirtual;
    public string RtfName = "";
    public string DtName = "";
    public string FldAlias = "";
    public string TabAlias = "";
    public CESEnum_TabStyle Style;
    public CESEnum_BaseType BaseType;
    public int RttId;
}
