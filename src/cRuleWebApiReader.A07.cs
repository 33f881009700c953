public partial class cRuleWebApiReader
{
    /// <summary>The spec of a condition of the rule over its input tables (getSqlOfSatisfyCond_).</summary>
    private string _getSpec(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
        => getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
}
