/// <summary>Column names of a template's rules (ES_Tmp), its access rows (HiddenFlds) and its place in the class tree (OrdPath, OrdNum of the class, TmpOrdNum of the template).</summary>
public static class EnumTmpInfo
{
    public const string OrdPath = "OrdPath";
    public const string OrdNum = "OrdNum";
    public const string TmpOrdNum = "TmpOrdNum";
    public const string HiddenFlds = "HiddenFlds";
    public const string IfLockByExp = "IfLockByExp";
    public const string LockExpSpec = "LockExpSpec";
    public const string LockDependDate = "LockDependDate";
    public const string IfLockDeleteByExp = "IfLockDeleteByExp";
    public const string LockDeleteExpSpec = "LockDeleteExpSpec";
    public const string LockDeleteDependDate = "LockDeleteDependDate";
    public const string ifLockDeleteByExp = IfLockDeleteByExp;
    public const string lockDeleteExpSpec = LockDeleteExpSpec;
    public const string lockDeleteDependDate = LockDeleteDependDate;
    public const string IfHidByExp = "IfHidByExp";
    public const string HidExpSpec = "HidExpSpec";
    public const string HidDependDate = "HidDependDate";
}
