/// <summary>Kinds of business object (ES_BO.ObjType) the template repository filters on; a template is CESEnum_objType.objRt.</summary>
public enum EnumReferObjType
{
    Rtt = CESEnum_objType.objRt
}
