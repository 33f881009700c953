/// <summary>Structure of a request/response table of a web API (ES_WebApiTab.TabType): 0 a single item,
/// 1 an array of values, 2 an array of objects, 3 a flat table whose fields are JSON paths into the whole response.</summary>
public enum CESEnum_WebApiTabType
{
    Simple = 0,
    NonObjectArr = 1,
    ObjectArr = 2,
    TAB = 3
}
