/*
 * Maps a session table (ES_SesLog, read through the view ES_v_SesLog) and several per-application
 * tables onto a BOSet, so that login sessions can be created, read, listed, switched to act on
 * behalf of another user, and ended. Connect must run first: it sets the application database,
 * then runs Init_, which declares the main and sub tables against that database, and only then
 * links the tables to the data access layer. Reads go through ReadSession, which turns one
 * buffered main-table row into a CESType_Session. Terminate is the largest path. It releases or
 * deletes everything the ended sessions held, such as repository cases, work items, used ids and
 * template check-outs. It then logs the action, deletes the session rows and records login counts,
 * committing in several separate transactions.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using ObraVan;


/// <summary>
/// Repository for session rows and the per-application records tied to a session; every public
/// method works on the shared MainTable and SubTable buffers, so calls on one instance must not
/// overlap.
/// </summary>
public class ESSessionRepo : BOSet
{
    const int LangIdBase = 55500;

    /// <summary>
    /// Declares the table layout; it reads m_appDb, so it is only meaningful after Connect has set
    /// that field.
    /// </summary>
    protected override void Init_()  {
        // The main table is stored in ES_SesLog and read through ES_v_SesLog; the four empty
        // arguments are left at their defaults.
        SetMainTable("ES_SesLog", "ES_v_SesLog", "", "", "", "");

        //=====================
        AddFldInMain("SesId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("AppId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("Computer", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("Ip", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("BeginTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("UserId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",300);

        AddFldInMain("AgentId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AgentName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",300);
        AddFldInMain("LastActTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ModuName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("LoginType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        // AppName, AppAlias and Db use a longer argument list than the stored columns above. Db is
        // later used by GetList as the database for the user lookup.
        AddFldInMain("AppName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AppAlias", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);

        AddFldInMain("Db", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);




        // Every sub table is bound to m_appDb with Enum_SaveAction.none and a one-to-many
        // relation. Methods here read and write them explicitly through SubTable rather than
        // relying on a save of the whole set.
        AddSubTable("ES_User", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_User", "UserId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_User", "UserName", ESDataTypes.String);
        AddFldInSub("ES_User", "UserLogin", ESDataTypes.String);




        // ES_IdUsed holds ids taken by a session; Terminate moves some of its rows into ES_IdDel,
        // which declares the same TheId/StdId pair and date parts.
        AddSubTable("ES_IdUsed", "ES_v_IdUsed", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_IdUsed", "TheId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, true);
        AddFldInSub("ES_IdUsed", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_IdUsed", "SesId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdUsed", "RcId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdUsed", "WiId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_IdUsed", "State", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_IdUsed", "Prefix", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdUsed", "Prefix_1", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdUsed", "Ymd", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdUsed", "Yy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdUsed", "Mm", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdUsed", "Dd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Declares TheId plus StdId as the alternate key of ES_IdUsed.
        AddAk("ES_IdUsed", "TheId,StdId");



        AddSubTable("ES_IdDel", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_IdDel", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_IdDel", "TheId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, true);
        AddFldInSub("ES_IdDel", "Prefix", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdDel", "Prefix_1", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_IdDel", "Ymd", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdDel", "Yy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdDel", "Mm", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_IdDel", "Dd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInSub("ES_IdDel", "RcId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);



        // Repository cases carry the session that opened them (OpenBySesId), which Terminate uses
        // to find what an ending session still holds.
        AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_RepCase", "RcId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);

        AddFldInSub("ES_RepCase", "State", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

        AddFldInSub("ES_RepCase", "OpenBySesId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_RepCase", "OpenState", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RepCase", "OpenBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RepCase", "OpenByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",50);


        // Work items record the checking-out session in CheckoutBySesId, matched by Terminate
        // against the ended session ids.
        AddSubTable("ES_WorkItem", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_WorkItem", "WiId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_WorkItem", "PiId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);

        AddFldInSub("ES_WorkItem", "State", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_WorkItem", "CheckoutBySesId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_WorkItem", "CheckoutBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_WorkItem", "CheckoutByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",50);

        // Template rows use IfCheckout as a 0/1 flag together with the holder columns that
        // Terminate and RecalcTmpExpire clear.
        AddSubTable("ES_Tmp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_Tmp", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_Tmp", "IfCheckout", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_Tmp", "CheckOutBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_Tmp", "CheckOutByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",50);
        AddFldInSub("ES_Tmp", "CheckoutBySesId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_Tmp", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));




        // ES_WfCase and ES_WiTodo declare only their key column because Terminate only deletes
        // from them by filter.
        AddSubTable("ES_WfCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_WfCase", "PiId", ESDataTypes.String, "", "", 20, true);



        AddSubTable("ES_WiTodo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, m_appDb, "");
        AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.String, "", "", 20, true);


    }


    /// <summary>
    /// Maps stored LoginType codes 0 to 10 to display text for ReadSession; a code outside these
    /// keys makes the dictionary lookup throw KeyNotFoundException.
    /// </summary>
    private static Dictionary<int,string> LoginTypeDescs = new Dictionary<int,string> {
        {0,em.gby(55516,"")}
        ,{1,em.gby(55517,"")}
        ,{2,em.gby(55518,"")}
        ,{3,em.gby(55519,"")}
        ,{4,em.gby(55520,"")}
        ,{5,em.gby(55521,"")}
        ,{6,em.gby(55522,"")}
        ,{7,em.gby(55523,"")}
        ,{8,em.gby(55524,"")}
        ,{9,em.gby(55525,"")}
        ,{10,"WPS Addin"}
    };

    /// <summary>
    /// Copies row number series of the main table buffer into a new session object; series 0 is the
    /// first row, as used after GetOne.
    /// </summary>
    private CESType_Session ReadSession(int series = 0)    {
    	CESType_Session ss = new CESType_Session();    	
    	// Marks the object as loaded from storage, unlike one built by a caller for BeginOne.
    	ss.ExistsInDB = true;

        ss.Id = MainTable.GetFldValue<string>("SesId", series);
        ss.AppId = MainTable.GetFldValue<int>("AppId", series);
        ss.Computer = MainTable.GetFldValue<string>("Computer", series);
        ss.Ip = MainTable.GetFldValue<string>("Ip", series);

        ss.BeginTime = MainTable.GetFldValue<DateTime>("BeginTime", series);
        ss.UserLogin = MainTable.GetFldValue<string>("UserLogin", series);
        ss.UserId = MainTable.GetFldValue<int>("UserId", series);
        ss.UserName = MainTable.GetFldValue<string>("UserName", series);

        ss.AgentId = MainTable.GetFldValue<int>("AgentId", series);
        ss.AgentName = MainTable.GetFldValue<string>("AgentName", series);
        ss.LastActTime = MainTable.GetFldValue<DateTime>("LastActTime", series);
        ss.ModuName = MainTable.GetFldValue<string>("ModuName", series);
        ss.LoginType = (CESEnum_LoginType)MainTable.GetFldValue<int>("LoginType", series);
        // Relies on LoginType being one of the keys of LoginTypeDescs.
        ss.LoginTypeDesc = LoginTypeDescs[(int)ss.LoginType];
        ss.AppName = MainTable.GetFldValue<string>("AppName", series);
        ss.Db = MainTable.GetFldValue<string>("Db", series);
        ss.ServerName = MainTable.GetFldValue<string>("ServerName", series);

    	return ss;
    }


    /// <summary>
    /// Connects to the ESSystem database for the main table while keeping st.db as the application
    /// database for the sub tables.
    /// </summary>
    public void Connect(CESTypeConnState st)  {
        // m_appDb must be set before Init_, because Init_ passes it to every AddSubTable call.
        m_appDb = st.db;
        this.Connect(st, "ESSystem", "");
        // The table layout is declared only after the connection exists, and the tables are bound
        // to the data access layer last.
        this.Init_();
        this._ConnectTablesToDba();
    }


    /// <summary>
    /// Returns the session with the given id, or null when the read fails or finds no row.
    /// </summary>
    public CESType_Session GetOne(string sesId)  {
        // Clearing values and filters first keeps a filter left by an earlier call from narrowing
        // this lookup.
        this.MainTable.ClearValuesAndFilter();
        this.MainTable.SetFilter("SesId", sesId, "=");

        bool ret = this.GetOne(false, "", "", true, true);
        if (!ret) { return null; }
        // A successful read with zero rows means the id does not exist, which is also reported as
        // null.
        if (this.MainTable.RecordNum == 0) { return null; }


        CESType_Session ss = ReadSession();

        return ss;
    }


    /// <summary>
    /// Lists sessions, all of them when appId is 0, keyed by session id; returns null when the read
    /// fails.
    /// </summary>
    public ESSessions GetList(int appId = 0)
    {
        ESSessions ss = new ESSessions();


        // Only the filter is cleared here; the AppId filter is added only for a nonzero appId.
        MainTable.ClearFilter();
        if (appId != 0) {
            MainTable.SetFilter("AppId", appId, "=");
        }
        bool ret = this.GetList(true,false,"",false,"","", false,false);
        if (!ret) { return null; }

        int idx;
        CESType_Session s;
        for (idx = 0; idx < MainTable.RecordNum; idx++) {
            s = ReadSession(idx);
            // Adding by s.Id assumes session ids are unique within the result.
            ss.Add(s.Id, s);
        }

        // User details are added only for a single application. They are read from the database of
        // the first session in the list, on the assumption that every session of one application
        // shares it.
        if (appId != 0) {
            if (ss.Count > 0) {
                CESTypeConnState c = this.st;
                c.db = ss[0].Db;

                ESUserRepo u = new ESUserRepo();
                u.Connect(c);
                ESUsers us = u.GetList();
                for (int i = 0; i < ss.Count; i++) {
                    // Sessions whose UserId is not found among the users keep empty DeptFullName
                    // and RoleNames.
                    if (us.ContainsId(ss[i].UserId)) {
                        ss[i].DeptFullName = us.ItemById(ss[i].UserId).DeptFullName;
                        ss[i].RoleNames = us.ItemById(ss[i].UserId).RoleNames;
                    }
                }
            }
        }

        return ss;
    }


    /// <summary>
    /// Returns true only when exactly one row matches; a failed read or zero rows give false.
    /// </summary>
    public bool CheckSesIdExists(string sesId)  {
        this.MainTable.SetFilter("SesId", sesId, "=");

        bool ret = this.GetOne(true, "", "", true);
        if (!ret) {
            return false;
        }if (MainTable.RecordNum == 1) {
            return true;
        } else {
            return false;
        }

    }


    /// <summary>
    /// Switches a session so it acts as clientId, keeping the original user in the agent columns,
    /// which UnBehalf reads back; returns false with the error set when the client cannot be found
    /// or the update fails.
    /// </summary>
    public bool OnBehalf(string sesId,int clientId) {
        BOTable t = this.SubTable("ES_User");
        t.ClearFilter();
        t.SetFilter("UserId", clientId, "=");
        // The client's name and login come from ES_User in the application database, so the client
        // must exist there.
        bool ret = t.GetOne("", false);
        if (!ret) {
            SetErr(t.ErrInfo);
            return false;
        }
        string userName = t.GetFldText("UserName");
        string userLogin = t.GetFldText("UserLogin");

        bool t_b = false;
        try {
            MainTable.ClearValues();
            MainTable.SetFldValue("SesId",sesId, sesId);

            // UserId and UserName are passed with plainText state rather than as literal values.
            // The agent columns are therefore filled from the row's current user columns, while
            // the client values below replace those user columns.
            MainTable.SetFldValue("AgentId", "UserId", 0, false, null, Enum_FldValueState.plainText);
            MainTable.SetFldValue("AgentName", "UserName", 0, false, null, Enum_FldValueState.plainText);

            MainTable.SetFldValue("UserId", clientId);
            MainTable.SetFldValue("UserName", userName);
            MainTable.SetFldValue("UserLogin", userLogin);

            BeginTrans(ref t_b);
            // Update2DB writes only the five listed columns, so the other session columns keep
            // their stored values.
            ret = MainTable.Update2DB(-1,"", "AgentId,AgentName,UserId,UserName,UserLogin");
            if (!ret) {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref t_b);
        } finally {
            // EndTrans runs on every exit path, including the early return after a failed update
            // that skips CommitTrans.
            EndTrans(t_b);
        }

    }

    /// <summary>
    /// Reverses OnBehalf. It reads the stored AgentId, looks that user up in ES_User, makes them
    /// the session user again and clears the agent columns.
    /// </summary>
    public bool UnBehalf(string sesId) {
        bool ret;

        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("SesId", sesId, "=");


        // A failed read returns false without setting an error, unlike the user lookup below.
        ret = MainTable.GetOne("AgentId,AgentName");
        if (!ret) {
            return false;
        }

        // Row 0 is the single session row matched by the SesId filter.
        int agentId = MainTable.GetFldValue<int>("AgentId", 0);

        BOTable t = this.SubTable("ES_User");
        t.ClearFilter();
        t.SetFilter("UserId", agentId, "=");
        ret = t.GetOne("", false);
        if (!ret) {
            SetErr(t.ErrInfo);
            return false;
        }
        string userName = t.GetFldText("UserName");
        string userLogin = t.GetFldText("UserLogin");

        bool t_b = false;
        try {
            MainTable.ClearValues();
            MainTable.SetFldValue("SesId", sesId, sesId);

            // Setting the agent columns to null ends the on-behalf state, so a second UnBehalf
            // finds no agent to restore.
            MainTable.SetFldValue("AgentId", null);
            MainTable.SetFldValue("AgentName", null);

            MainTable.SetFldValue("UserId", agentId);
            MainTable.SetFldValue("UserName", userName);
            MainTable.SetFldValue("UserLogin", userLogin);

            BeginTrans(ref t_b);
            ret = MainTable.Update2DB(-1, "", "AgentId,AgentName,UserId,UserName,UserLogin");
            if (!ret) {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref t_b);
        } finally {
            EndTrans(t_b);
        }

    }



    /// <summary>
    /// Ends the sessions listed in sesIds, a comma-separated list, and frees what they hold. It
    /// returns the commit result of deleting the session rows, and false when any step throws. Each
    /// phase commits on its own, so a failure rolls back only the phase in progress.
    /// </summary>
    public bool Terminate(string sesIds, string mark = "") {
        // An empty or null list ends nothing and counts as success.
        if (string.IsNullOrEmpty(sesIds)) {
            return true;
        }
        bool atomB = false;
        try {
            bool useShareDoc = false;

            ESSysSettingRepo s = new ESSysSettingRepo();
            s.Connect(this.st);

            // Shared-document handling stays off when no setting is returned.
            ESShareDocSetting x = s.GetShareDocSetting();
            if (x != null) {
                useShareDoc = x.UseShareDoc;
            }

            BOTable t = null;
            string rcList = "";
            string rcList_all = "";
            string rcId = "";

            // shareInfo collects cases that still have another holder after check-in, so they stay
            // open with that holder instead of being closed.
            Dictionary<string, ESShareDocState> shareInfo = new Dictionary<string, ESShareDocState>();
            ESShareDocRepo sdR = new ESShareDocRepo();
            sdR.Connect(this.st, m_appDb);

            // Phase one: repository cases opened by any of the ended sessions.
            BeginTrans(ref atomB);

            t = this.SubTable("ES_RepCase");
            t.SetFilterIn("OpenBySesId", sesIds, false);
            if (!t.GetList(false, "RcId,State,OpenState,OpenBySesId", "", false)) {
                ThrowError(t.ErrInfo);
            }
            if (t.RecordNum > 0) {
                for (int i = 0; i < t.RecordNum; i++) {
                    rcId = t.GetFldValue<string>("RcId", i);
                    // Cases already marked for deletion go to rcList for deletion. All others go
                    // to rcList_all to be reset later. For example, R1 marked, R2 and R3 open give
                    // rcList "R1" and rcList_all "R2,R3".
                    if (t.GetFldValue<int>("State", i) == (int)ESEnRepoCaseState.DelMarkByDocIdDel) {
                        Pubfunc.f_appItemToList(rcId, ref rcList, ",");
                        continue;
                    }
                    Pubfunc.f_appItemToList(rcId, ref rcList_all, ",");
                    // With shared documents on, a case open by the session is checked in. A
                    // nonzero OpenBy in the result means another holder remains; in the example,
                    // if R2 returns holder 7, R2 later keeps OpenByMe with holder 7 while R3 is
                    // closed.
                    if (useShareDoc && t.GetFldValue<int>("OpenState", i) == (int)ESEnRepoCaseOpenState.OpenByMe) {
                        ESShareDocState v = sdR.CheckIn(rcId, t.GetFldValue<string>("OpenBySesId", i), sesIds);
                        if (v.OpenBy != 0) {
                            shareInfo.Add(rcId, v);
                        }
                    }
                }

                // Marked cases are deleted one RcId at a time with an equality filter.
                if (!string.IsNullOrEmpty(rcList)) {
                    foreach (string tmpRcId in rcList.Split(',')) {
                        t = this.SubTable("ES_RepCase");
                        t.ClearValuesAndFilter();
                        t.SetFilter("RcId", tmpRcId, "=");
                        if (!t.Delete(true)) {
                            ThrowError(t.ErrInfo);
                        }
                    }
                }
            }
            CommitTrans(ref atomB);

            BeginTrans(ref atomB);
            string wiList = "";
            string wiList_all = "";

            string piList = "";
            string wiId = "";

            t = this.SubTable("ES_WorkItem");
            t.ClearValuesAndFilter();
            t.SetFilterIn("CheckOutBySesId", sesIds, false);
            if (!t.GetList(false, "WiId,PiId,State", "", false)) {
                ThrowError(t.ErrInfo);
            }
            if (t.RecordNum > 0) {
                for (int i = 0; i < t.RecordNum; i++) {
                    wiId = t.GetFldValue<string>("WiId", i);
                    // A marked item adds both its WiId and its PiId, so its workflow case is
                    // removed with it; unmarked items go to wiList_all and are only released
                    // later.
                    if (t.GetFldValue<int>("State", i) == (int)ESEnCheckoutState.DelMarkByDocIdDel) {
                        Pubfunc.f_appItemToList(wiId, ref wiList, ",");
                        Pubfunc.f_appItemToList(t.GetFldValue<string>("PiId", i), ref piList, ",");
                        continue;
                    }
                    Pubfunc.f_appItemToList(wiId, ref wiList_all, ",");
                }

                if (!string.IsNullOrEmpty(wiList)) {
                    t = this.SubTable("ES_WiTodo");
                    t.ClearValuesAndFilter();
                    t.SetFilterIn("WiId", wiList, false);
                    if (!t.Delete(true)) {
                        ThrowError(t.ErrInfo);
                    }

                    t = this.SubTable("ES_WorkItem");
                    foreach (string tmpWiId in wiList.Split(',')) {
                        t.ClearValuesAndFilter();
                        t.SetFilterIn("WiId", tmpWiId, false);
                        if (!t.Delete(true)) {
                            ThrowError(t.ErrInfo);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(piList)) {
                    t = this.SubTable("ES_WfCase");
                    t.ClearValuesAndFilter();
                    t.SetFilterIn("PiId", piList, false);

                    if (!t.Delete(true)) {
                        ThrowError(t.ErrInfo);
                    }
                }
            }
            CommitTrans(ref atomB);

            // Phase three: ids used by the ended sessions.
            BeginTrans(ref atomB);
            this.ClearValuesAndFilter();

            t = this.SubTable("ES_IdUsed");
            t.SetFilterIn("SesId", sesIds, false);
            // Only rows in the GogoLogout state are moved into ES_IdDel; rows in DelMarkByUser are
            // updated to RetrieveGone further down.
            t.SetFilter("State", (int)ESEnSesState.GogoLogout);
            if (!t.GetList()) {
                ThrowError(t.ErrInfo);
            }
            if (t.RecordNum > 0) {
                // Each matching row is copied into the same index of the ES_IdDel buffer, and
                // Add2DB(-1) then inserts the whole buffer.
                BOTable t2 = this.SubTable("ES_IdDel");
                for (int i = 0; i < t.RecordNum; i++) {
                    t2.SetFldValue("TheId", t.GetFldValue<string>("TheId", i), i);
                    t2.SetFldValue("StdId", t.GetFldValue<int>("StdId", i), i);
                    t2.SetFldValue("Prefix", t.GetFldValue<string>("Prefix", i), i);
                    t2.SetFldValue("Prefix_1", t.GetFldValue<string>("Prefix_1", i), i);
                    t2.SetFldValue("Ymd", t.GetFldValue<DateTime>("Ymd", i), i);
                    t2.SetFldValue("yy", t.GetFldValue<int>("yy", i), i);
                    t2.SetFldValue("mm", t.GetFldValue<int>("mm", i), i);
                    t2.SetFldValue("dd", t.GetFldValue<int>("dd", i), i);
                }
                if (!t2.Add2DB(-1)) {
                    ThrowError(t2.ErrInfo);
                }
                int n = t.RecordNum;
                // Rows are deleted from the highest index down, so removing one does not shift the
                // index of a row still to be deleted.
                for (int i = n - 1; i >= 0; i--) {
                    if (!t.Delete(false, i)) {
                        ThrowError(t.ErrInfo);
                    }
                }
            }
            // The filter is rebuilt for the state update because the copy and delete above used
            // another state value.
            t.ClearValuesAndFilter();
            t.SetFilterIn("SesId", sesIds, false);
            t.SetFilter("State", (int)ESEnSesState.DelMarkByUser);
            t.SetFldValue("State", (int)ESEnSesState.RetrieveGone);
            if (!t.UpdateByFilter("State")) {
                ThrowError(t.ErrInfo);
            }

            CommitTrans(ref atomB);

            // Runs between transactions. Any RcIds returned by CheckInBySesIds are merged into
            // rcList_all, so those cases are also reset below, and the update stack is cleared
            // afterwards.
            if (useShareDoc) {
                string err = sdR.CheckInBySesIds(sesIds, ref shareInfo);

                if (!string.IsNullOrEmpty(err)) {
                    Pubfunc.f_mergeSet(err, ref rcList_all, ',');
                }

                sdR.ClearUpdStack();
            }

            BeginTrans(ref atomB);

            // Phase four: each collected case is either handed to its remaining shared holder or
            // marked closed with empty holder columns.
            if (!string.IsNullOrEmpty(rcList_all)) {
                t = this.SubTable("ES_RepCase");

                foreach (string tmpRcid in rcList_all.Split(',')) {
                    t.ClearValuesAndFilter();
                    t.SetFilter("RcId", tmpRcid);

                    if (useShareDoc && shareInfo.ContainsKey(tmpRcid)) {
                        ESShareDocState sh = shareInfo[tmpRcid];

                        t.SetFldValue("OpenState", (int)ESEnRepoCaseOpenState.OpenByMe);
                        t.SetFldValue("OpenBy",sh.OpenBy);
                        t.SetFldValue("OpenByName", sh.OpenByName);
                        t.SetFldValue("OpenBySesId", sh.SesId);
                    } else {
                        t.SetFldValue("OpenState", (int)ESEnRepoCaseOpenState.OpenedHasClosed);
                        t.SetFldValue("OpenBy", 0);
                        t.SetFldValue("OpenByName", "");
                        t.SetFldValue("OpenBySesId", "");
                    }
                    if (!t.UpdateByFilter("OpenState,OpenBy,OpenByName,OpenBySesId")) {
                        ThrowError(t.ErrInfo);
                    }
                }
                // The transaction is committed and reopened only when cases were updated, so the
                // work-item release below runs in a fresh one.
                CommitTrans(ref atomB);
                BeginTrans(ref atomB);
            }

            // Releases every non-marked work item of the ended sessions by resetting its state and
            // holder columns.
            if (!string.IsNullOrEmpty(wiList_all)) {
                t = this.SubTable("ES_WorkItem");

                foreach (string tmpWiId in wiList_all.Split(',')) {
                    t.ClearValuesAndFilter();
                    t.SetFilterIn("WiId", tmpWiId, false);
                    t.SetFldValue("state", (int)ESEnCheckoutState.NoCheckout);
                    t.SetFldValue("checkOutBy", 0);
                    t.SetFldValue("checkOutByName", "");
                    t.SetFldValue("checkOutBySesId", "");
                    if (!t.UpdateByFilter("state,checkOutBy,checkOutByName,checkOutBySesId")) {
                        ThrowError(t.ErrInfo);
                    }
                }
            }
            CommitTrans(ref atomB);

            // Phase five: template rows checked out by the ended sessions, released one RtId at a
            // time with the holder id and name written as null.
            BeginTrans(ref atomB);
            t = this.SubTable("ES_Tmp");
            t.ClearValuesAndFilter();
            t.SetFilter("IfCheckout", 1);
            t.SetFilterIn("checkoutBySesId", sesIds, false);
            t.GetList(false, "RtId");
            if (t.RecordNum > 0) {
                string rtIds = t.LinkFldValue("RtId", "", ",");

                foreach (string tmpRtid in rtIds.Split(',')) {
                    t.ClearValuesAndFilter();
                    t.SetFilterIn("RtId", tmpRtid, false);

                    t.SetFldValue("IfCheckout", (int)ESEnRepoTempCheckout.NoCheckout);
                    t.SetFldValue("CheckoutBy", null, 0, false, null, Enum_FldValueState.isNull);
                    t.SetFldValue("checkOutByName", "", 0, false, null, Enum_FldValueState.isNull);
                    t.SetFldValue("checkOutBySesId", "");

                    if (!t.UpdateByFilter("IfCheckout,checkOutBy,checkOutByName,checkOutBySesId")) {
                        ThrowError(t.ErrInfo);
                    }
                }
            }

            // Runs while the ended sessions' rows still exist, so it only catches templates whose
            // session row is already missing; the ones held by these sessions are released by the
            // loop above.
            RecalcTmpExpire(m_appDb);

            int langId = 55504;
            string log = "";

            // A list with more than one id, or an id other than the caller's own, counts as ending
            // other sessions. "S1,S2" takes this branch even if it includes the caller, while a
            // lone own id takes the branch selected by app number.
            if (sesIds.Split(',').Length > 1 || sesIds != this.m_oConnState.loginInfo.sesId) {
                langId = 55515;

                MainTable.ClearValuesAndFilter();
                MainTable.SetFilterIn("SesId", sesIds, false);
                if (!MainTable.GetList(false, "SesId,UserName,LoginType,LastActTime,BeginTime", "LastActTime")) {
                    ThrowError(MainTable.ErrInfo);
                }

                string aa = "";
                for (int i = 0; i < MainTable.RecordNum; i++) {
                    // Substring(3) drops the first three characters of the enum name, so login
                    // type names must be longer than three characters.
                    CESEnum_LoginType userSess = (CESEnum_LoginType)MainTable.GetFldValue<int>("LoginType", i);

                    // Each entry is "UserName, type, LastActTime, SesId, BeginTime"; entries are
                    // joined with ";\n" in LastActTime order.
                    aa = string.Format("{0}, {1}, {2}, {3}, {4}"
                        , MainTable.GetFldValue<string>("UserName", i)
                        , userSess.ToString().Substring(3)
                        , MainTable.GetFldValue<DateTime>("LastActTime", i)
                        , MainTable.GetFldValue<string>("SesId", i)
                        , MainTable.GetFldValue<DateTime>("BeginTime", i)
                        );

                    Pubfunc.f_appItemToList(aa, ref log, ";\n", true);
                }

            } else {
                // For a caller ending its own session, the message id depends on the calling
                // application; unlisted apps keep the initial value.
                switch ((CESEnum_AppNo)this.m_oConnState.loginInfo.appNo) {
                    case CESEnum_AppNo.AdminConsole:
                        langId = 55504;
                        break;
                    case CESEnum_AppNo.ExcelClient:
                        langId = 55509;
                        break;
                    case CESEnum_AppNo.Web:
                        langId = 55511;
                        break;
                    case CESEnum_AppNo.QzBI:
                        langId = 55526;
                        break;
                    default:
                        break;
                }
                log = GetErrMsg(1706) + "["
                    + m_oConnState.loginInfo.userName + "]" + GetErrMsg(langId)
                    + (langId == 55515 ? "-" + m_oConnState.loginInfo.appNo.ToString() : "");
            }
            // An optional mark is appended in square brackets after either kind of log text.
            if (!string.IsNullOrEmpty(mark)) {
                log += " [" + mark + "]";
            }

            // The log entry goes to the application database inside the same transaction as the
            // template release.
            this.LogAction(langId, log, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, m_appDb);

            CommitTrans(ref atomB);

            // Session rows are deleted only after all dependent records have been released and the
            // action logged.
            BeginTrans(ref atomB);
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("SesId", sesIds, false);
            if (!MainTable.Delete(true)) {
                ThrowError(MainTable.ErrInfo);
            }
            // The method's result is the commit of this deletion; the statistics phase below does
            // not change it.
            bool ret = CommitTrans(ref atomB);


            // Records the session counts left after the deletion: one row with AppId 0 for all
            // sessions, then one row per AppId.
            BeginTrans(ref atomB);
            {
                // CONVERT style 120 cut to nvarchar(10) yields the date as yyyy-mm-dd; NOLOCK
                // reads the counts without waiting on locks.
                string s1 = "INSERT ES_LoginStats(AppId, LogTime, LogDate, SesNumber) " +
                " SELECT 0, getdate(), CONVERT(nvarchar(10),GETDATE(),120), COUNT(*) FROM ES_SesLog WITH(NOLOCK)";
                int n = 0;
                this.dba.ExecSql(ref s1, null, null, false, n);

                s1 = "INSERT ES_LoginStats(AppId, LogTime, LogDate, SesNumber) " +
                    " SELECT AppId, getdate(), CONVERT(nvarchar(10),GETDATE(),120), COUNT(*) FROM ES_SesLog WITH(NOLOCK) group by AppId";
                this.dba.ExecSql(ref s1, null, null, false, n);
            }

            CommitTrans(ref atomB);

            return ret;


        } catch (Exception x1) {
            // Any ThrowError or other exception ends up here. The error is stored and only the
            // open transaction is rolled back, while earlier committed phases stay.
            const int langOk = 55502;
            SetErr(langOk, x1.Message);
            RollbackTrans(ref atomB);
            return false;
        } finally {
            EndTrans(atomB);
        }

    }


    /// <summary>
    /// Creates a session through the stored procedure ES_p_newSession and returns the text of the
    /// first field of its result, or an empty string with the error set when the call throws.
    /// </summary>
    public string BeginOne(CESType_Session ses) {

        // The nine placeholders match the nine parameters set below, in the same order.
        const string s = "ES_p_newSession ?,?,?,?,?,?,?,?,?";

        try {
            cESParams p = new cESParams();
            p.SetText("computer", ses.Computer);
            p.SetText("ip", ses.Ip);
            p.SetText("appDb", ses.Db);
            p.SetInt("userId", ses.UserId);
            p.SetInt("LoginType", (int)ses.LoginType);

            p.SetText("OpenId", ses.OpenId);
            p.SetText("AuthToken", ses.AuthToken);
            p.SetDate("AuthTokenExpire", ses.AuthTokenExpire);
            p.SetText("ServerName", ses.ServerName);

            IESRecordset rec;
            rec = rec = this.dba.ExecQuery(s, p);
            // Only field 0 of the first result row is read.
            return rec.get_fieldsText(0);

        } catch (Exception x1) {
            const int logMsg = 55501;
            SetErr(logMsg, x1.Message);
            return "";
        }

    }







    #region private

    /// <summary>
    /// Template check-outs expire with their session: releases those of database db whose
    /// session no longer exists.
    /// </summary>
    private void RecalcTmpExpire(string db)
    {
        // A nonempty db gives a three-part name such as db..ES_Tmp; an empty one uses ES_Tmp in
        // the connection's current database.
        string tmp = (string.IsNullOrEmpty(db) ? "" : db + "..") + "ES_Tmp";
        // ES_SesLog is always read from ESSystem, so template rows in any application database are
        // checked against the central session table.
        string sql = "update " + tmp + " set IfCheckout=0, CheckoutBy=null, CheckoutByName=null, CheckoutBySesId='' where IfCheckout=1"
            + " and not exists (select 1 from ESSystem..ES_SesLog s where s.SesId=" + tmp + ".CheckoutBySesId)";
        // A failed statement is raised with ThrowError, which Terminate's catch block turns into a
        // false result.
        if (!this.dba.ExecSql(ref sql)) ThrowError(this.dba.errDescription);
    }

    CESType_Session m_session = new CESType_Session();

    private enum RowIndex {
        Undefined = -1
    }

    /// <summary>
    /// Application database name used by Init_ for the sub tables and by Terminate for logging and
    /// template cleanup; Connect fills it from the connection state.
    /// </summary>
    private string m_appDb = "";



    #endregion

}
