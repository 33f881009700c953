/// <summary>State of an access token (ES_Token.State); the code names no state, it stores the number.</summary>
public enum ESEnum_TokenState
{
}
