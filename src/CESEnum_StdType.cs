/// <summary>
/// Kind of a field standard (ES_FillStd.StdType, ES_Rtfs.StdType). The code writes 2 for auto
/// numbers, 3 for dropdowns, 6 for queries and 12 for form controls; 0 clears a field's standard.
/// stdNone and unknown mean "no type" in filters; stdNotQry is a filter for "every type but 6".
/// </summary>
public enum CESEnum_StdType
{
    stdNotQry = -1,
    unknown = 0,
    stdNone = unknown,
    stdSysvar = 1,
    stdAutoId = 2,
    stdDropdown = 3,
    stdTree = 4,
    stdList = 5,
    std2dBarcode = 7,
    stdSignature = 8,
    stdOCR = 9,
    stdDynamic = 10,
    stdInfoCollection = 11,
    stdFormControl = 12,
    eFormControlSource = stdFormControl
}
