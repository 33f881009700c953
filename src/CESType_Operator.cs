/// <summary>
/// Who performs a step: the user (with login, department and open id) and, when the user acts
/// for another, the agent (ES_RepCase Replacer*, ES_WorkItem *_A columns).
/// </summary>
public class CESType_Operator
{
    public int UserId;
    public string UserLogin = "";
    public string UserName = "";
    public int DeptId;
    public string DeptName = "";
    public int AgentId;
    public string AgentName = "";
    public string OpenId = "";
}
