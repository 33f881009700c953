/// <summary>
/// Five members numbered 0 to 4, so the default value is isField.
/// </summary>
public enum Enum_MbInventoryItemAdvShowType
{
	isField,
	isSplitLine,
	isTextTile,
	isChart,
	isSysVar
}
