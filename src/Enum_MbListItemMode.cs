/// <summary>
/// BindTableFld is 0 and is the default mode.
/// </summary>
public enum Enum_MbListItemMode
{
	BindTableFld,
	BindSysVar,
	Const,
	Custom,
	/// <summary>The default mode under the name MbListRepository reads it by: an item bound to a table field.</summary>
	Default = BindTableFld
}
