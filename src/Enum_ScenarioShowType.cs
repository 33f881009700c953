/// <summary>
/// Three members numbered 0 to 2, so the default value is page.
/// </summary>
public enum Enum_ScenarioShowType
{
	page,
	tab,
	normal
}
