/// <summary>
/// Four members numbered 0 to 3, so the default value is Normal.
/// </summary>
public enum Enum_MbInventoryShowType
{
	Normal,
	Grid,
	Map,
	Adv
}
