/// <summary>
/// Operation an IM notice tells the clients about. esopNone and esopUnknown both mean that nothing
/// is pending: the facade resets to esopNone and sends only when the operation is not esopUnknown.
/// </summary>
public enum CESEnum_IMesop
{
    esopNone = 0,
    esopUnknown = esopNone,
    esopNotify = 1,
    esopSubmitWi = 2,
    esopDelWi = 3,
    esopUntreadWi = 4,
    esopFw = 5,
    esopRuleMessageApply = 6
}
