public partial class ESTmpWordNamingRule
{
    /// <summary>After an import: the rule descriptions become the stored specs for the template's tables (BuildSpecsFromDesc).</summary>
    internal void cxi(ESRtTables xLs) => BuildSpecsFromDesc(xLs);
}
