/// <summary>
/// Txt is 0, Grp 1, then KPI to DashBoard are 3 to 10, which leaves 2 without a name.
/// </summary>
public enum MbRangeType
{
	Txt,
	Grp,
	KPI = 3,
	Todo,
	Recent,
	DataList,
	LoopPlay,
	Video,
	Audio,
	DashBoard
}
