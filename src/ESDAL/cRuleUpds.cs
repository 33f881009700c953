namespace ESDAL {
    using ObraVan;
    using ClExp;
    using ESRuleExpParse;
    using ClESRule;

    /// <summary>
    /// 规则的容器
    /// </summary>
    public class cRuleUpds : BOList<cRuleUpd> {
    }
}
