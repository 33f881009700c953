/// <summary>
/// Three members numbered 0 to 2, so the default value is FormList.
/// </summary>
public enum Enum_ListApplyTo
{
	FormList,
	DetailList,
	StdList
}
