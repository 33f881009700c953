/// <summary>Which system variable (CESType_SysVar) a part of an auto number shows (ES_IdPart.SysVar).</summary>
public enum CESEnum_IdSysVar
{
    UserId = 1,
    UserLogin = 2,
    UserName = 3,
    UserDispName = 4,
    DeptNo = 5,
    DeptName = 6,
    DeptDispName = 7,
    DeptFullName = 8,
    OrgNo = 9,
    OrgName = 10,
    OrgDispName = 11,
    OrgFullName = 12
}
