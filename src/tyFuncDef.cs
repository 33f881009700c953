/// <summary>
/// Mutable value type with four public string fields, each null by default.
/// </summary>
public struct tyFuncDef
{
	public string Content;

	public string FuncType;

	public string Syntax;

	public string Remark;
}
