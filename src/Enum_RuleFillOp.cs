/// <summary>
/// Five members numbered 0 to 4, so the default value is esFillOpSetVal.
/// </summary>
public enum Enum_RuleFillOp
{
	esFillOpSetVal,
	esFillOpSetOption,
	esFillOpSetFormula,
	esFillOpMatchWith,
	esFillOpEditOption
}
