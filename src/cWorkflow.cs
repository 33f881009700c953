using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The workflow of a template (ES_WorkFlow): its tasks, the links between them, who may follow
/// its records (SelfAcl) and its drawing (Graphic). PId_0 is the stored PId, so a save can find
/// the row. Tasks marked deleted (IfDel) stay in Tasks until the save that drops them is done.
/// </summary>
[Serializable]
public class cWorkflow : BOItem
{
    public int PId;
    public int PId_0;
    public string RtId = "";
    public string PName = "";
    public string PDesc = "";
    public bool ShowSelf;
    public bool ShowAll;
    public string Graphic = "";
    public cWfTasks Tasks = new cWfTasks();
    public cWfLinks Links = new cWfLinks();
    public List<CESType_WFSelfAci> SelfAcl = new List<CESType_WFSelfAci>();

    public int TaskCount => Tasks.Count;
    /// <summary>The tasks not marked deleted; a workflow without any is removed when saved.</summary>
    public int RealTaskCount => Tasks.Count(t => !t.IfDel);

    /// <summary>Once a save is committed: the object is stored, its ids are the stored ones, and deleted tasks and links are gone.</summary>
    public void AfterSaved()
    {
        ExistsInDB = true;
        PId_0 = PId;
        foreach (cWfTask t in Tasks.Where(t => t.IfDel).ToList()) Tasks.Remove(t.TName);
        foreach (cWfTask t in Tasks) t.TId_0 = t.TId;
        foreach (cWfLink l in Links)
        {
            l.RouteId_0 = l.RouteId;
            l.Exist = true;
        }
        Links.Deleted.Clear();
    }

    /// <summary>Whether a task of type ttype and manner flag (unknown: any) lies before (up) or after the task drawn as shapeName.</summary>
    public bool CheckRoute(string shapeName, bool up, ref string notexists, CESEnum_wfTaskType ttype, CESEnum_wftaskCoManner flag)
    {
        cWfTask start = Tasks.FirstOrDefault(t => t.ShapeName == shapeName && !t.IfDel);
        return start != null && CheckRoute(start.TId, up, ref notexists, ttype, flag);
    }

    /// <summary>
    /// Walks the links from task tid backwards (up) or forwards and tells whether a task of type
    /// ttype and manner flag (unknown: any) is reached. Where the walk leaves this workflow (a
    /// transfer task going forwards, an in-task going backwards) the task it leads to is added to
    /// notexists as "PId|TId", for the caller to follow.
    /// </summary>
    public bool CheckRoute(int tid, bool up, ref string notexists, CESEnum_wfTaskType ttype, CESEnum_wftaskCoManner flag)
    {
        var seen = new HashSet<int> { tid };
        var todo = new Queue<int>();
        todo.Enqueue(tid);
        while (todo.Count > 0)
        {
            int cur = todo.Dequeue();
            cWfTask t = Tasks.ItemById(cur);
            if (t == null || t.IfDel) continue;
            if (cur != tid && (ttype == CESEnum_wfTaskType.unknown || t.TType == ttype) && (flag == CESEnum_wftaskCoManner.unknown || t.Flag == flag))
                return true;
            if (!up && t.TType == CESEnum_wfTaskType.transTask && t.PIdNew != 0)
                Pubfunc.f_appItemToList(t.PIdNew + "|" + t.TIdNew, ref notexists);
            if (up && t.TType == CESEnum_wfTaskType.InTask && t.PIdFrom != 0)
                Pubfunc.f_appItemToList(t.PIdFrom + "|" + t.TIdFrom, ref notexists);
            foreach (cWfLink l in Links)
            {
                int next = up ? (l.TTId == cur ? l.TId : 0) : (l.TId == cur ? l.TTId : 0);
                if (next != 0 && seen.Add(next)) todo.Enqueue(next);
            }
        }
        return false;
    }
}
