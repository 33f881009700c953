/// <summary>
/// Two members: Rt is 0 and the default value, and Qry is 1.
/// </summary>
public enum Enum_MbLinkType
{
	Rt,
	Qry
}
