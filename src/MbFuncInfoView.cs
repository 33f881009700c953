/// <summary>The views of a user's mobile functions (all he may use, ES_v_WxFunc; recently used, ES_v_WxFuncRecent; the rights on business objects, ES_v_BOAclUser) and their columns.</summary>
public static class MbFuncInfoView
{
    public const string ES_v_WxFunc = "ES_v_WxFunc";
    public const string ES_v_WxFuncRecent = "ES_v_WxFuncRecent";
    public const string ES_v_BoAclUser = "ES_v_BOAclUser";
    public const string FuncId = "FuncId";
    public const string OrdNum = "OrdNum";
    public const string UserId = "UserId";
    public const string ObjType = "ObjType";
    public const string ObjId = "ObjId";
    public const string ObjName = "ObjName";
    public const string RtId = "RtId";
    public const string QryId = "QryId";
    public const string QryOnly = "QryOnly";
    public const string FuncNo = "FuncNo";
    public const string FuncName = "FuncName";
    public const string Icon = "Icon";
    public const string IconProp = "IconProp";
    public const string DirectFill = "DirectFill";
    public const string DirectFillName = "DirectFillName";
}
