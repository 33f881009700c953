/// <summary>
/// Kind of a business object (ES_Bo.ObjType). Templates are 1 (filters on ObjType 1) and mobile
/// menus 9 (filter on the literal 9); the user menu lets 4 through without an agent check and
/// checks 1 and 2 (objects with an rtId) against the agent.
/// </summary>
public enum CESEnum_objType
{
    objRt = 1,
    objWord = 2,
    objQry = 4,
    objSmsQry = 5,
    objBanner = 6,
    objMbMenu = 9
}
