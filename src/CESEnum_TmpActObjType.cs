/// <summary>The kind of object a template action hangs on (ES_TmpAction.ObjType): a field, or else a sheet cell.</summary>
public enum CESEnum_TmpActObjType
{
    Cell = 0,
    Fld = 1
}
