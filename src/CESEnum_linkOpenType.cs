/// <summary>How a field link opens its target (ES_RtfLink.EditMode); the code names no mode, it keeps the number.</summary>
public enum CESEnum_linkOpenType
{
}
