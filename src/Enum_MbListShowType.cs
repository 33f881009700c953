/// <summary>
/// Three members numbered 0 to 2, so the default value is Normal.
/// </summary>
public enum Enum_MbListShowType
{
	Normal,
	Map,
	LoopPic
}
