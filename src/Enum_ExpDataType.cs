/// <summary>
/// Thirteen members numbered 0 to 12, so the default value is esDTypeNone.
/// </summary>
public enum Enum_ExpDataType
{
	esDTypeNone,
	esDTypeNum,
	esDTypeString,
	esDTypeDate,
	esDTypeLogic,
	esDTypeVar,
	esDTypePic,
	esDTypeLink,
	esDTypeNText,
	esDTypeComplex,
	esDTypeComplex_Char,
	esDTypeFpTmp,
	esDTypeBoolean
}
