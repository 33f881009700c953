/// <summary>
/// Three members numbered 0 to 2, so the default value is inherit.
/// </summary>
public enum Enum_ScenarioLayout
{
	inherit,
	leftright,
	updown
}
