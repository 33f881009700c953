/// <summary>
/// Five members numbered 0 to 4, so the default value is MainTabFldExpanded.
/// </summary>
public enum Enum_RangeShowType
{
	MainTabFldExpanded,
	MainTabFlds,
	DetailTabShowFlds,
	DetailTabExpanded,
	DetailTabShowList
}
