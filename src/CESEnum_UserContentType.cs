/// <summary>Content type of a home-page navigation area (ES_HomeInfo.PrimaryContentType/AssistantContentType); the code names no type, it keeps the number.</summary>
public enum CESEnum_UserContentType
{
}
