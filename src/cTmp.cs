/// <summary>
/// A template (ES_Tmp, with its properties ES_TmpProp, CAX properties ES_TMP_CAXPROP and sheets
/// ES_TmpSheet) as a business object. RtName and RtNo are the object's Name and No; the members
/// ending in _0 hold the values last loaded or stored.
/// </summary>
public class cTmp : cBO
{
    /// <summary>A template is a business object of kind objRt.</summary>
    public cTmp() { ObjType = CESEnum_objType.objRt; }

    public string RtId_0 = "";
    public string RtName { get => Name; set => Name = value; }
    public string RtNo { get => No; set => No = value; }
    public string No_0 { get => ty; set => ty = value; }
    public int State;
    public bool QryOnly;
    public string CheckOutBy = "";
    public CESEnum_ProtectType PrtType;
    public int Version;
    public int FileFormat;
    public bool IsCaxForm;
    public int OrdNum;
    public bool MbEnable;

    /// <summary>The summary (index) of a record: type, description and the field spec it is built from.</summary>
    public int IndexType;
    public string IndexDesc = "";
    public string IndexSpec = "";
    public bool HasNoticeExp;

    /// <summary>Records locked by an expression: the expression text, its parsed spec, the tables and join it reads, whether it depends on the date.</summary>
    public bool IfLockByExp;
    public string LockExpText = "", LockExpText_0 = "";
    public string LockExpSpec = "", LockExpSpec_0 = "";
    public bool LockExpDependDate;
    public string LockDts = "";
    public string LockJoinCond = "";

    /// <summary>Records protected from deletion by an expression (as for the lock).</summary>
    public bool IfLockDeleteByExp;
    public string LockDeleteExpText = "", LockDeleteExpText_0 = "";
    public string LockDeleteExpSpec = "", LockDeleteExpSpec_0 = "";
    public bool LockDeleteExpDependDate;
    public string LockDeleteDts = "";
    public string LockDeleteJoinCond = "";

    /// <summary>Records hidden by an expression (as for the lock).</summary>
    public bool IfHidByExp;
    public string HidExpText = "", HidExpText_0 = "";
    public string HidExpSpec = "", HidExpSpec_0 = "";
    public bool HidExpDependDate;
    public string HidDts = "";
    public string HidJoinCond = "";

    public cTmpProp Prop { get; } = new cTmpProp();
    public cTmpCaxProp CaxProp { get; } = new cTmpCaxProp();
    public cTmpSheets Sheets { get; } = new cTmpSheets();

    /// <summary>The lock, delete-lock and hide specs as last stored: a save re-applies a rule only when its spec differs.</summary>
    public string _sLockExpSpec => LockExpSpec_0;
    public string _sLockDeleteExpSpec => LockDeleteExpSpec_0;
    public string _sHidExpSpec => HidExpSpec_0;

    /// <summary>Marked stored: the template's id and rule expressions become the stored ones.</summary>
    internal override void OnLoadedFromDB()
    {
        RtId_0 = RtId;
        SetOldExp();
    }

    /// <summary>After a committed save: the current expressions become the stored ones.</summary>
    public void SetOldExp()
    {
        LockExpText_0 = LockExpText;
        LockExpSpec_0 = LockExpSpec;
        LockDeleteExpText_0 = LockDeleteExpText;
        LockDeleteExpSpec_0 = LockDeleteExpSpec;
        HidExpText_0 = HidExpText;
        HidExpSpec_0 = HidExpSpec;
    }
}
