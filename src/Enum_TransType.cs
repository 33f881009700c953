/// <summary>
/// noTrans is 0, DirectReplace 1, Trans 2 and TransOnDBMS 4, which leaves 3 without a name.
/// </summary>
public enum Enum_TransType
{
	noTrans,
	DirectReplace,
	Trans,
	TransOnDBMS = 4
}
