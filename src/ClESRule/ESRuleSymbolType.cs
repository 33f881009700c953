namespace ClESRule
{
    /// <summary>
    /// The kind of a symbol of the rule expression language (tySymbolDef.SymbolType). No caller
    /// names a kind, so none is declared; a default tySymbolDef holds 0.
    /// </summary>
    public enum ESRuleSymbolType
    {
    }
}
