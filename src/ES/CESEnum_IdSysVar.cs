/// <summary>The system variable an auto-number part takes its text from (stored in ES_IdPart.SysVar).</summary>
public enum CESEnum_IdSysVar
{
    userId = 0,
    userLogin = 1,
    userName = 2,
    userDispName = 3,
    deptNo = 4,
    deptName = 5,
    deptDispName = 6,
    deptFullName = 7,
    orgNo = 8,
    orgName = 9,
    orgDispName = 10,
    orgFullName = 11
}
