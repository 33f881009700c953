/// <summary>How a view is defined (ES_ViewTable.DefineType); the old DirectSql attribute "0"/"1" reads as Default/DirectSql.</summary>
public enum CESEnum_ViewDefineType
{
    Default = 0,
    DirectSql = 1,
    Union = 2
}
