using ObraVan;

/// <summary>
/// 智能分发方案
/// </summary>
public class ESAFPlans : BOList<ESAFPlan>
{
}
