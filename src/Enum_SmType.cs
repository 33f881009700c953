/// <summary>ES_SmQSend.SmType of a reply to an SMS query command; the other kinds are CESEnum_SmType (0 to 3).</summary>
public enum Enum_SmType
{
    SmQry = 4
}
