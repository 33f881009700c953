/// <summary>The columns of ES_MbFunc (and of its view ES_v_MbFunc: LinkUserName, QryOnly) as MbFuncInfoRepository names them.</summary>
public static class TN_ES_MbFunc
{
    /// <summary>
    /// Each value is the column name, spelled exactly like its constant, so code can name a column
    /// by constant instead of a literal. FuncId has the same text as TN_ES_v_Tmp.FuncId.
    /// </summary>
    public const string FuncId = "FuncId";
    public const string FuncNo = "FuncNo";
    public const string FuncName = "FuncName";
    public const string LinkType = "LinkType";
    public const string LinkId = "LinkId";
    public const string OpType = "OpType";
    public const string Version = "Version";
    public const string ListId = "ListId";
    public const string MpId = "MpId";
    public const string Icon = "Icon";
    public const string UpdTime = "UpdTime";
    public const string Enable = "Enable";
    public const string DirectFill = "DirectFill";
    public const string DirectFillName = "DirectFillName";
    public const string IsOuterLink = "IsOuterLink";
    public const string LinkUserId = "LinkUserId";
    /// <summary>
    /// LinkUserName and QryOnly are columns of the view ES_v_MbFunc, so they come back only from a
    /// query on that view, not on ES_MbFunc itself.
    /// </summary>
    public const string LinkUserName = "LinkUserName";
    public const string WaterMarkingUseType = "WaterMarkingUseType";
    public const string WaterMarkingUseRange = "WaterMarkingUseRange";
    public const string IconProp = "IconProp";
    public const string QryOnly = "QryOnly";
    public const string PrtCfg = "PrtCfg";
}
