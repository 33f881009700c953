namespace ESNfs
{
    public partial class ESDelTaskRepo
    {
        /// <summary>Removes a deleted template from the delete tasks (cTmpRepo.Delete): tasks with only its step go, others lose its steps.</summary>
        internal bool cgl(string rtId) => DeleteBySymDbKey(rtId);

        /// <summary>Re-parses the conditions of the steps of the given templates/tasks (paired comma lists) after names changed.</summary>
        internal bool cgn(string rtIds, string taskIds, string appName = "", string appVo = "") => RefreshSpec_(rtIds, taskIds, appName, appVo);
    }
}
