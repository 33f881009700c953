/// <summary>
/// Kind of one part of an auto number or barcode (ES_IdPart.PartType, ES_RTF_IDBIND.PartType).
/// Bindings to a field of the same case are 5: the facade looks for PartType 5 to decide whether a
/// field change asks for a new number.
/// </summary>
public enum CESEnum_IdPartType
{
    FixText = 1,
    sysVar = 2,
    dateVar = 3,
    Num = 4,
    thisCaseVar = 5,
    nonCaseVar = 6
}
