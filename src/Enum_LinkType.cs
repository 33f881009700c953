/// <summary>
/// Five members numbered 0 to 4, so the default value is enolink.
/// </summary>
public enum Enum_LinkType
{
	enolink,
	eLinkToRt,
	eLinkToURL,
	eLinkOptionalRt,
	eLinkToNetDisk
}
