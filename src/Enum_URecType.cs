/// <summary>
/// Six members numbered 1 to 6, so zero, the default, has no name.
/// </summary>
public enum Enum_URecType
{
	eRecTmpOpen = 1,
	eRecTmpCopyAuthFm,
	eRecTmpNewCase,
	eRecTmpLink,
	eRecQryOpen,
	eRecAppDesign
}
