/// <summary>
/// Four members numbered 0 to 3; the letter codes exist only as member names.
/// </summary>
public enum Enum_SqlObjectType
{
	P,
	FN,
	TF,
	IF
}
