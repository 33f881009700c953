/// <summary>
/// Kind of a referenced object (ES_DataRef.ObjType). Data tables are 1 (the SQL joins objType 1 on
/// ES_DataTable.DtId); a field's link aliases are listed as 2 beside its fields.
/// </summary>
public enum Enum_DataRef_ObjType
{
    eObjIsDT = 1,
    eObjIsDF = 2,
    eObjIsRT = 3,
    eObjIsRF = 4,
    eObjIsMenu = 5
}
