/// <summary>Kinds of business object (ES_BO.ObjType) the template repository reads by; a template is CESEnum_objType.objRt.</summary>
public enum CESEnum_ObjType
{
    esTmp = CESEnum_objType.objRt
}
