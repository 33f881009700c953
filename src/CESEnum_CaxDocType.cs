/// <summary>
/// The CAD/Office document kind a CAX rule reads or writes (ES_CAXWriter.CaxDocType,
/// ES_RuleQry.CaxDocType); 0 means none, and in a filter every kind. Stored as its number.
/// </summary>
public enum CESEnum_CaxDocType
{
    None = 0,
    AutoCAD = 1,
    ProE = 2,
    SolidWorks = 3
}
