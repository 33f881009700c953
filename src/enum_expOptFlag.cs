/// <summary>
/// Four members numbered 0 to 3, so the default value is esRttsInThisRpt.
/// </summary>
public enum Enum_expOptFlag
{
	esRttsInThisRpt,
	esDataTable,
	esInput,
	esOther
}
