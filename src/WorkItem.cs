/*
 * A plain data holder for one work item. Every member is a private field behind a get/set property
 * with no checks or conversion, so any value, null strings included, is stored as given. Numeric
 * ids sit next to display text, as in CreBy with CreByName, ComBy with ComByName, and State with
 * StateDesc.
 */
using ObraVan;

public class WorkItem {
    private string _PiId;
    private string _PrevWi;
    private string _WiId;
    private string _TaskName;
    private string _WiDesc;
    /// <summary>
    /// State is a number and StateDesc a separate string, and setting one never updates the other,
    /// so whoever fills the object has to keep them matching.
    /// </summary>
    private int _State;
    /// <summary>
    /// ComDate and CreDate are strings rather than DateTime, so their format is whatever the filler
    /// supplies, and nothing here parses or checks it.
    /// </summary>
    private string _ComDate;
    private string _ComByName;
    private string _RcId;
    private int _CreBy;
    private string _CreByName;
    private string _CreDate;
    private int _UserId;
    private string _toDoUser;
    private int _ComBy;
    private string _StateDesc;
    private int _TId;
    private int _WiType;

    public string PiId {
        get { return _PiId; }
        set { _PiId = value; }
    }

    public string PrevWi {
        get { return _PrevWi; }
        set { _PrevWi = value; }
    }

    public string WiId {
        get { return _WiId; }
        set { _WiId = value; }
    }

    public string TaskName {
        get { return _TaskName; }
        set { _TaskName = value; }
    }

    public string WiDesc {
        get { return _WiDesc; }
        set { _WiDesc = value; }
    }

    public int State {
        get { return _State; }
        set { _State = value; }
    }

    public string ComDate {
        get { return _ComDate; }
        set { _ComDate = value; }
    }

    public string ComByName {
        get { return _ComByName; }
        set { _ComByName = value; }
    }

    public string RcId {
        get { return _RcId; }
        set { _RcId = value; }
    }

    public int CreBy {
        get { return _CreBy; }
        set { _CreBy = value; }
    }

    public string CreByName {
        get { return _CreByName; }
        set { _CreByName = value; }
    }

    public string CreDate {
        get { return _CreDate; }
        set { _CreDate = value; }
    }

    public int UserId {
        get { return _UserId; }
        set { _UserId = value; }
    }

    public string toDoUser {
        get { return _toDoUser; }
        set { _toDoUser = value; }
    }

    public int ComBy {
        get { return _ComBy; }
        set { _ComBy = value; }
    }

    public string StateDesc {
        get { return _StateDesc; }
        set { _StateDesc = value; }
    }

    public int TId {
        get { return _TId; }
        set { _TId = value; }
    }

    public int WiType {
        get { return _WiType; }
        set { _WiType = value; }
    }


}
