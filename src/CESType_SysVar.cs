using System;

/// <summary>The system variables of the current user and moment that auto numbers are made from (DBHelper.GetSysVar).</summary>
public class CESType_SysVar
{
    public int UserId;
    public string UserLogin = "";
    public string UserName = "";
    public string UserDispName = "";
    public string DeptNo = "";
    public string DeptName = "";
    public string DeptDispName = "";
    public string DeptFullName = "";
    public string OrgNo = "";
    public string OrgName = "";
    public string OrgDispName = "";
    public string OrgFullName = "";
    public DateTime CurrentDate;
    public DateTime CurrentTime;
}
