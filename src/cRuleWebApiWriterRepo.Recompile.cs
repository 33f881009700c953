public partial class cRuleWebApiWriterRepo
{
    /// <summary>Recompiles the specs of the rules ruleIds after tables/fields were renamed (see RefreshSpec_).</summary>
    internal bool aza(string ruleIds, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec_(ruleIds, replaceDtName, replaceFldNames);
}
