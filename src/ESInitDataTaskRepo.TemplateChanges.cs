public partial class ESInitDataTaskRepo
{
    /// <summary>Deletes the receive-data tasks of a deleted template (cTmpRepo.Delete).</summary>
    internal bool cgu(string rtId) => DeleteByRtId(rtId);

    /// <summary>Re-parses the conditions of the given templates/tasks (paired comma lists) after names changed.</summary>
    internal bool cgw(string rtIds, string taskIds, string fConds = "", string pConds = "") => RefreshSpec_(rtIds, taskIds, fConds, pConds);
}
