/// <summary>
/// Four members numbered 0 to 3, so the default value is sys.
/// </summary>
public enum Enum_RangeFldTitlePos
{
	sys,
	top,
	left,
	hide
}
