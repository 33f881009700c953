/// <summary>
/// Three members numbered 0 to 2, so the default value is titleDesc.
/// </summary>
public enum Enum_MbInventoryMultiFldArrange
{
	titleDesc,
	singleRow,
	multiLine
}
