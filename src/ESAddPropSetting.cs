/// <summary>
/// A custom property of users or departments: a field of ES_DataField (FldId, FldName, the real
/// column APFnn of ES_UserAddProp / ES_DeptAddProp) with its user or department settings.
/// The _0 values hold the stored id, name and column type, so a save can tell what changed.
/// </summary>
public class ESAddPropSetting : BOItem
{
    public int Id { get; set; }
    internal int Id_0 { get; set; }
    public string Name { get; set; } = "";
    internal string Name_0 { get; set; } = "";
    public int No { get; set; }
    public int DtId { get; set; }
    public string DtName { get; set; } = "";
    public string DataType { get; set; } = "";
    public CESEnum_BaseType BaseType { get; set; }
    /// <summary>The column type (e.g. nvarchar(50)); a change is applied to the real column on save.</summary>
    public string InnerType { get; set; } = "";
    internal string InnerType_0 { get; set; } = "";
    public bool IsIdentity { get; set; }
    public bool NotNull { get; set; }
    /// <summary>The real column in brackets, e.g. [APF03].</summary>
    public string RealName { get; set; } = "";
    public bool IsPk { get; set; }
    public string PicType { get; set; } = "";
    /// <summary>Length and decimals of the column.</summary>
    public int L { get; set; }
    public int D { get; set; }
    public string Expr { get; set; } = "";
    public string DefaultVal { get; set; } = "";
    public int StdId { get; set; }
    public string StdName { get; set; } = "";
    public bool PersonalCanUpd { get; set; }
    public bool ShowInList { get; set; }

    internal override void __n517a53d11601961337305597()
    {
        Id_0 = Id;
        Name_0 = Name;
        InnerType_0 = InnerType;
        ExistsInDB = true;
    }
}
