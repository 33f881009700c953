/// <summary>
/// Five members 0 to 4; the member named Default is 4, while default is Readonly.
/// </summary>
public enum Enum_ScenarioType
{
	Readonly,
	FillRc,
	WorkFlow,
	PrintStyle,
	Default
}
