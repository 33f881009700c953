/// <summary>First page of the mobile portal (ES_HomeInfo.MbFirstPage); the code names no page, it keeps the number.</summary>
public enum CESEnum_MbFirstPage
{
}
