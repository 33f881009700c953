/// <summary>ES_BO.ObjType of the objects ESSmCmdQryRepo stores: an SMS query command is CESEnum_objType.objSmsQry.</summary>
public enum Enum_ObjType
{
    SmCmdQry = (int)CESEnum_objType.objSmsQry
}
