#if A10 // cProcInstRepo compiles only whole (its 8 files); see the part's note for what its files still wait for.
using System;

public partial class cProcInstRepo : BOSet1
{
    /// <summary>What one run of the engine has created so far: the next tasks' names (gkv), their performers as a comma list (gkw) and as a "|" list per task (gky), and "rcId:wiId" of the items to open at once (gkx).</summary>
    internal class er
    {
        public string gkv = "";
        public string gkw = "";
        public string gkx = "";
        public string gky = "";
    }

    /// <summary>A record a transfer task created in a start or in-task of another workflow, kept under a random key (gko) until its next steps are routed: its work item (gkp), record (gkq), task (gkr), performers (gks) and the history items handed on (gkt).</summary>
    internal class eq
    {
        public string gko = "";
        public string gkp = "";
        public string gkq = "";
        public int gkr;
        public string gks = "";
        public string gkt = "";
    }

    /// <summary>The process as it is known while a task's performers are tested or worked out before the record is stored: the starter (gkz), every actor so far (gla) and the organisations a field names (glb).</summary>
    internal class es
    {
        public int gkz;
        public string gla = "";
        public string glb = "";
        public int UserId { get => gkz; set => gkz = value; }
        public string AllActor { get => gla; set => gla = value; }
        public string OrgIds { get => glb; set => glb = value; }
    }

    // The names the transfer code calls the routing steps by (cProcInstRepo.3.cs).
    private string gja(string data, string rtId, string rcId, int tId, cWorkflow wf, bool excludeCurUser = false) => GetNextTaskIds(data, rtId, rcId, tId, wf, excludeCurUser);
    private string gjc(CESType_Operator oAct, string rcId, string prevWiId, string piId, int nextTId, cWorkflow wf, string data = "", string nextUserInfo = "",
        string rcRtHistItems = "", cWfTask srcTask = null, bool notFirst = false) => CreateNextWorkItem(oAct, rcId, prevWiId, piId, nextTId, wf, data, nextUserInfo, rcRtHistItems, srcTask, notFirst);
}
#endif
