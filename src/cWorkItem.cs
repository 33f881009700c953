using System;

/// <summary>
/// A work item: one step of a record's process instance waiting for, or done by, its performers
/// (ES_WorkItem, with the task's settings from ES_WfTask, its links from ES_WiLink, its to-do users
/// from ES_v_Witodo and, for joint and multi-fill items, its ES_VirtualWi row). Filled by
/// cWorkItemRepo and created by the process engine (cProcInstRepo). The id lists are comma lists
/// kept in fields so that the repositories can append to them by reference.
/// </summary>
[Serializable]
public class cWorkItem : BOItem
{
    public string WiId = "";
    public string RcId = "";
    public string PiId = "";
    public int PId;
    public int TId;
    public string TName = "";
    public string RtId = "";
    public string RtName = "";
    public CESEnum_wiType WiType;
    public CESEnum_wiState State;
    public CESEnum_wiState1 State1;
    public string Desc = "";
    public string RemindText = "";
    /// <summary>1 for the first item of a process.</summary>
    public int First;

    public int CreBy;
    public string CreByName = "";
    public int CreBy_A;
    public string CreByName_A = "";
    public DateTime CreDate;
    public int ComBy;
    public string ComByName = "";
    public int ComBy_A;
    public string ComByName_A = "";
    public DateTime ComDate;
    public int CheckOutBy;
    public string CheckOutByName = "";
    public int RtnBy;
    public string RtnByName = "";
    public DateTime RtnTime;
    public DateTime DlDate;
    public DateTime RmdTime;
    public DateTime PrevLstComDate;

    // Settings of the item's task (ES_WfTask).
    public CESEnum_wftaskCoManner CoManner;
    public bool IfReadOnly;
    public bool LogoutAfterCommit;
    public bool SaveRetData;
    public bool BackData;
    public string SavePrompt = "";
    /// <summary>The task's CanReturn setting; 0 means the item cannot be sent back.</summary>
    public CESEnum_wfTaskReturnType ReturnType;

    public string PrevWiIds = "";
    public string NextWiIds = "";
    /// <summary>Items grouped under a joint or multi-fill item (ES_VWiGroup).</summary>
    public string SubWiIds = "";
    public int SubWiNum;
    public int SubWiComp;
    public string TodoUserIds = "";
    public string TodoUserNames = "";
    /// <summary>Users a notice about this item goes to.</summary>
    public string UserIds = "";
    public string MailTo = "";
    /// <summary>Users who handled the item (for merged data, all of them).</summary>
    public string HandledIds = "";
    /// <summary>Users newly given the item, who get a to-do notice.</summary>
    public string UpNewIds = "";
    /// <summary>The item this one was received from.</summary>
    public string ReceiveRtId = "";
    /// <summary>How many arrivals a joint item created in the current run has received.</summary>
    public int Bt_RelaReceiveRtId;
    /// <summary>Set when the current user completed the item or has it to do.</summary>
    public bool IsMine;

    public int NextCount => Count(NextWiIds);
    public int PrevCount => Count(PrevWiIds);
    public string StateDesc => State.ToString();
    public bool CanReturn => (int)ReturnType != 0;
    /// <summary>Joint and multi-fill items are virtual: they stand for a group of sub items (ES_VirtualWi).</summary>
    public bool IsVirtual => WiType == CESEnum_wiType.JointWi || WiType == CESEnum_wiType.MultiFillVWi;
    /// <summary>Transit items pass the record on without a performer's own step.</summary>
    public bool IsTransit => WiType == CESEnum_wiType.TransWi || WiType == CESEnum_wiType.ParallelTransWi;
    public bool IsJoin => WiType == CESEnum_wiType.JoinWi;

    // Names the process engine's undo code uses for the same members.
    // gqo: the items this one came from (an item undone takes back those listing it here); gqp: the items it led to.
    public ref string gqo => ref PrevWiIds;
    public ref string gqp => ref NextWiIds;
    public ref string gqr => ref TodoUserNames;
    public ref string gqs => ref UserIds;
    public bool gxz => IsTransit;
    public bool gya => IsVirtual;
    public bool gyc => IsJoin;

    private static int Count(string list) => string.IsNullOrEmpty(list) ? 0 : list.Split(',').Length;
}
