/// <summary>
/// Three members numbered 0 to 2, so the default value is Page.
/// </summary>
public enum MbMenuType
{
	Page,
	Outerlink,
	Res
}
