namespace ESDAL {
    using ObraVan;

    /// <summary>
    /// 规则的容器
    /// </summary>
    public class cRuleUpds : BOList<cRuleUpd> {
    }
}
