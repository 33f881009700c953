/// <summary>Kinds of object a menu item opens (ES_v_UserMenu.ObjType): a template is CESEnum_objType.objRt.</summary>
public enum enumMenuObjType
{
    Tmp = CESEnum_objType.objRt
}
