/// <summary>
/// Internal value type holding two strings and a ClESRule.ESRuleSymbolType value.
/// </summary>
internal struct tySymbolDef
{
	public string Content;

	public ClESRule.ESRuleSymbolType SymbolType;

	public string Remark;
}
