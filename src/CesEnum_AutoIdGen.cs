/// <summary>
/// When an auto-number standard makes a number (ES_RTF_STD.AutoIdGen): never by itself, on every
/// save (import writes isGenAll ? 1 : 0), or when a bound field changes.
/// </summary>
public enum CesEnum_AutoIdGen
{
    None = 0,
    genificationAll = 1,
    FldChg = 2
}
