/// <summary>An operation whose minimum interval is kept in ES_SysOpInterval (OpId); the code names none, it stores the number.</summary>
public enum CESEnum_SysOpInterval
{
}
