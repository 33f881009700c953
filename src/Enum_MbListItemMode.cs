/// <summary>
/// BindTableFld is 0 and is the default mode.
/// </summary>
public enum Enum_MbListItemMode
{
	BindTableFld,
	BindSysVar,
	Const,
	Custom
}
