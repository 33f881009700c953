/// <summary>The actions outside systems call on this server's Web API; ES_WebApiRequestLog keeps their display name.</summary>
public enum CESEnum_WebApiAction
{
    getToken,
    getReportData,
    newCase,
    deleteCase,
    updateCase,
    newCaseByXl,
    getToDoList,
    getToDoListByLoginName,
    getCanNewCaseTmpListByLoginName,
    addUser,
    updateUser,
    deleteUser,
    disableUser,
    enableUser,
    getQryData,
    accountVerify
}
