/// <summary>
/// The kinds of table a web-API fill names (CESType_RuleFillApi_Req.TabType, ESWebApiTab.TabType
/// hold them as CESEnum_WebApiTabType): eSelf is the single-item table, the request's own values.
/// </summary>
public static class Enum_RuleFillRtTabType
{
    public const CESEnum_WebApiTabType eSelf = CESEnum_WebApiTabType.Simple;
}
