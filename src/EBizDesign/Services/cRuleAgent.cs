namespace EBizDesign.Services
{
    /// <summary>
    /// The rule agent under the name the mobile KPIs call it by (MbKpiRepository.GetData runs a KPI's
    /// stored query through InitForApp and ApplySimple): the project's own rule agent.
    /// </summary>
    public class cRuleAgent : global::cRuleAgent
    {
    }
}
