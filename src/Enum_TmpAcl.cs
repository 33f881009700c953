/// <summary>
/// Eleven members numbered 3 to 13, so 0 to 2, including the default, have no name.
/// </summary>
public enum Enum_TmpAcl
{
	eAciC = 3,
	eAciU,
	eAciD,
	eAciR,
	eAciPrt,
	eAciSaveLocal,
	eAciExport,
	eAciW,
	eAciOper,
	eAciDgn,
	eAciUnlock
}
