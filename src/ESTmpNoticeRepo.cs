/*
 * Stores notice templates as ES_TmpNotice rows, turns each template's filter expression into a
 * Spec, and regenerates ES_Notice rows from the per-case states in ES_RepCase. Save writes several
 * things inside one transaction: the template row, the HasNoticeExp flag on the matching ES_Tmp
 * row, and, when the expression was reparsed, the reference rows through dataRef and a notice
 * refresh. Delete removes templates and their expression notices, then resets case states. Each
 * refresh path (after a template save, weekly by template, after a case save, by server time) runs
 * SQL built from the stored Spec and then calls RebuildNotices. MainTable, its sub tables and
 * dataRef are state shared by all methods, so most methods clear values and filters first, and
 * dataRef is re-joined to m_oDba after every connect.
 */
using System;
using ObraVan;

/// <summary>
/// 通知提示
/// </summary>
public class ESTmpNoticeRepo : BOSet
{
    /// <summary>
    /// Declared with new, so it replaces the base Connect only for calls made through an
    /// ESTmpNoticeRepo-typed reference. After the base call, dataRef is joined using m_oDba as the
    /// base left it.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        this.dataRef.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// Follows the same pattern as the other Connect: the base call comes first, then dataRef joins
    /// m_oDba.
    /// </summary>
    public new void Connect(IDBAccessor dba)
    {
        base.Connect(dba);
        this.dataRef.JoinTrans(this.m_oDba);
    }

    public new void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        this.dataRef.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// The base join comes first, then dataRef joins the resulting m_oDba, so both take part in the
    /// same outside transaction.
    /// </summary>
    public new void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        this.dataRef.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// Unlike the accessor overload, dataRef joins the operator x itself rather than m_oDba.
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        this.dataRef.JoinTrans(x);
    }

    #region 此区域代码远程调用 **********
    /// <summary>
    /// Joined to this object's accessor by every Connect and JoinTrans overload here; Save passes
    /// the parsed reference lists to its cbk method.
    /// </summary>
    private cl dataRef = new cl();

    /// <summary>
    /// 构造函数
    /// </summary>
    public ESTmpNoticeRepo() {
        // The table layout is registered at construction, so MainTable and the four sub tables
        // exist before any connect.
        Init_();
    }
    protected override void Init_()
    {
        // The main table ES_TmpNotice is read through the view ES_v_TmpNotice in the ESSystem
        // database; GetOne, Delete and CheckUnique work on the RtId and AppId pair.
        SetMainTable("ES_TmpNotice", "ES_v_TmpNotice", "", "", "", "ESSystem");
        this.AddFldInMain("RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("AppId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("Expr", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("Spec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ExpHasDate", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("HasEndTime", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

        this.AddFldInMain("ValidDays", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

        // Db is the only main field registered without a display name. GetNotices filters on it
        // and RefreshAllByServerTime switches connections by it, but WriteNotice never sets it.
        this.AddFldInMain("Db", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);

        //ES_Notice
        this.AddSubTable("ES_Notice", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        this.AddFldInSub("ES_Notice", "Id", ESDataTypes.String, "",  "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "AppId", ESDataTypes.Integer, "",  "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "RcId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "RtId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "Title", ESDataTypes.String, "",  "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "Content", ESDataTypes.String, "",  "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "NoticeType", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "ValidDays", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Notice", "CreTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        // ES_Notice rows are linked to a template through the pair AppId, RtId; ES_Tmp below links
        // by RtId alone.
        this.AddFk("ES_Notice", "AppId,RtId", "AppId,RtId", Enum_DelAction.none, Enum_DelAction.none);

        //ES_RepCase
        this.AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        this.AddFldInSub("ES_RepCase", "RcId", ESDataTypes.String, "",  "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_RepCase", "RtId", ESDataTypes.String, "",  "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false);
        // NoticeState and SetNStateInServer are the per-case status columns that the refresh
        // methods filter on and reset to 0.
        this.AddFldInSub("ES_RepCase", "NoticeState", ESDataTypes.Integer, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_RepCase", "SetNStateInServer", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);

        //ES_Tmp
        this.AddSubTable("ES_Tmp", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many);
        this.AddFldInSub("ES_Tmp", "RtId", ESDataTypes.String, "",  "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false);
        // WriteNotice sets this flag to 1 and Delete sets it back to 0.
        this.AddFldInSub("ES_Tmp", "HasNoticeExp", ESDataTypes.Integer, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Tmp", "RtName", ESDataTypes.String, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_Tmp", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFk("ES_Tmp", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);

        //ES_v_TmpNotice
        this.AddSubTable("ES_v_TmpNotice", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        this.AddFldInSub("ES_v_TmpNotice", "AppId", ESDataTypes.Integer, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "Expr", ESDataTypes.String, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "Spec", ESDataTypes.String, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "ExpHasDate", ESDataTypes.Integer, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "HasEndTime", ESDataTypes.Integer, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "ValIdDays", ESDataTypes.Integer, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "RtName", ESDataTypes.String, "",  "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        this.AddFldInSub("ES_v_TmpNotice", "ObjId", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
    }
    /// <summary>
    /// Maps row n of MainTable into a new ESTmpNotice. When no rows are loaded, the fresh object
    /// comes back untouched and ExistsInDB is not set to true.
    /// </summary>
    private ESTmpNotice ReadNotice(int n = 0) {
        ESTmpNotice notice = new ESTmpNotice();
        if (this.MainTable.RecordNum == 0)
        {
            return notice;
        }
        notice.ExistsInDB = true;
        notice.RtId = MainTable.GetFldValue<string>("RtId", n, false);
        notice.AppId = MainTable.GetFldValue<int>("AppId", n, false);
        notice.Expr = MainTable.GetFldValue<string>("Expr", n, false);
        // cwo keeps the expression as it was read, so Save can compare it with Expr and reparse
        // only when the text changed.
        notice.cwo = notice.Expr;
        notice.Spec = MainTable.GetFldValue<string>("Spec", n, false);
        // These flags are stored as integers: any nonzero value reads as true, and WriteNotice
        // writes back 1 or 0.
        notice.ExpHasSysDate = MainTable.GetFldValue<int>("ExpHasDate", n, false) != 0;
        notice.HasEndTime = MainTable.GetFldValue<int>("HasEndTime", n, false) != 0;
        notice.ValidDays = MainTable.GetFldValue<int>("ValidDays", n, false);
        notice.Db = MainTable.GetFldValue<string>("Db", n, false);
        // RtName is not a main-table field. It is found by scanning the loaded ES_Tmp rows and
        // taking the first row whose RtId matches; it stays unset when none matches.
        BOTable busTable = SubTable("ES_Tmp");
        for (int i = 0; i < busTable.RecordNum; i++)
        {
            if (busTable.GetFldValue<string>("RtId", i, false) == notice.RtId)
            {
                notice.RtName = busTable.GetFldValue<string>("RtName", i, false);
                break;
            }
        }
        return notice;
    }
    private void WriteNotice(ESTmpNotice x) {
        // ClearValues runs first so no field of an earlier record survives. Everything goes to row
        // 0, which Save then adds or updates.
        this.ClearValues();
        int n = 0;
        this.MainTable.SetFldValue("RtId", x.RtId, x.RtId, n, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("AppId", x.AppId, x.AppId, n, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("Expr", x.Expr, n, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Spec", x.Spec, n, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("ExpHasDate", x.ExpHasSysDate ? 1 : 0, n, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("HasEndTime", x.HasEndTime ? 1 : 0, n, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("ValidDays", x.ValidDays, n, false, null, Enum_FldValueState.normal, true, false, true);

        // The ES_Tmp row with the same RtId is marked HasNoticeExp = 1, and Save writes only that
        // column.
        BOTable busTable = SubTable("ES_Tmp");
        busTable.SetFldValue("RtId", x.RtId, x.RtId, n, null, Enum_FldValueState.normal, true, false);
        busTable.SetFldValue("HasNoticeExp", 1, n, false, null, Enum_FldValueState.normal, true, false, true);
    }
    /// <summary>
    /// 根据主键读取记录
    /// </summary>
    /// <param name="rtId"></param>
    /// <returns></returns>
    public ESTmpNotice GetOne(string rtId) {
        // Looks up the given RtId within the logged-in application's AppId. Returns null when
        // nothing matches; otherwise row 0 goes through ReadNotice.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RtId", rtId, "=");
        this.MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId, "=");
        if (!this.GetOne(false, "", "", true, false))
        {
            return null;
        }
        return ReadNotice(0);
    }
    /// <summary>
    /// 根据多个条件表id批量删除
    /// </summary>
    /// <param name="rtIds"></param>
    /// <returns></returns>
    public bool Delete(string rtIds)
    {
        // rtIds is a comma-separated list used in IN filters. In one transaction the method
        // deletes this app's templates, deletes their fromExp notices, clears HasNoticeExp on
        // their ES_Tmp rows, and then resets case states and rebuilds notices through
        // ClearNotices. IsCommit is shared by ref between BeginTrans, CommitTrans and EndTrans in
        // the finally block.
        bool IsCommit = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId, "=");
            MainTable.SetFilterIn("RtId", rtIds, false);
            BeginTrans(ref IsCommit);
            if (!Delete(true, true, true))
            {
                // A failed main delete returns here, before any sub table is touched; EndTrans in
                // the finally block still runs.
                return false;
            }
            BOTable busTable = SubTable("ES_Notice");
            busTable.SetFilter("AppId", m_oConnState.loginInfo.appId, "=");
            busTable.SetFilterIn("RtId", rtIds, false);
            // Only notices of type fromExp are removed; ES_Notice rows of other types for the same
            // templates stay.
            busTable.SetFilter("NoticeType", (int)CESEnum_TmpNoticeType.fromExp, "=");
            if (!busTable.Delete(true, 0, -1))
            {
                ThrowError(busTable.ErrInfo);
            }
            busTable = SubTable("ES_Tmp");
            // This update has no AppId filter, so HasNoticeExp is cleared for the listed RtIds
            // whatever their app.
            busTable.ClearValuesAndFilter();
            busTable.SetFilterIn("RtId", rtIds, false);
            busTable.SetFldValue("HasNoticeExp", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            if (!busTable.UpdateByFilter("HasNoticeExp", -1))
            {
                ThrowError(busTable.ErrInfo);
            }
            this.ClearNotices(rtIds);
            bool flag = CommitTrans(ref IsCommit);
            if (flag)
            {
                // 41507 serves both as the log code and as the key for its message text.
                LogAction(41507, GetErrMsg(41507));
            }
            return flag;
        }
        catch (Exception e)
        {
            // Exceptions raised in the try block are reported under code 41506, and the method
            // returns false.
            SetErr(41506, e.Message);
            return false;
        }
        finally
        {
            EndTrans(IsCommit);
        }
    }

    /// <summary>
    /// 保存条件定义
    /// </summary>
    public bool Save(ref ESTmpNotice x)
    {
        // ExistsInDB decides between insert and update. A new template gets the logged-in AppId;
        // an existing one keeps the AppId it was read with.
        bool isinsert = !x.ExistsInDB;
        if (isinsert)
        {
            x.AppId = m_oConnState.loginInfo.appId;
        }
        bool IsCommit = false;
        try
        {
            // 如果新增或文本串发生变化时，构造关系表对象，解析新的文本串
            ESType_RuleRelation rela = new ESType_RuleRelation();
            // Example: an existing template read with Expr "A" and saved unchanged skips parsing.
            // It keeps its stored Spec, writes no reference rows and runs no notice refresh.
            // Changing Expr to "B", or saving a new template, reparses and refreshes.
            bool refreshNeeded = isinsert || x.Expr != x.cwo;
            if (refreshNeeded)
            {
                ParseExpr(ref x, ref rela);
            }
            // WriteNotice runs before BeginTrans and only fills in-memory values; the database
            // writes below happen inside the transaction.
            WriteNotice(x);
            BeginTrans(ref IsCommit);
            if (isinsert)
            {
                if (!this.MainTable.Add2DB())
                {
                    ThrowError(MainTable.ErrInfo);
                }
            }
            else
            {
                if (!this.MainTable.Update2DB(-1, "", ""))
                {
                    ThrowError(MainTable.ErrInfo);
                }
            }
            BOTable busTable = SubTable("ES_Tmp");
            // Only the HasNoticeExp column of the ES_Tmp row is written.
            if (!busTable.Update2DB(-1, "", "HasNoticeExp"))
            {
                ThrowError(busTable.ErrInfo);
            }
            // Reference rows are written only when the expression was parsed; otherwise the stored
            // rows are kept.
            if (refreshNeeded && !dataRef.cbk(Enum_DataRef_RefType.eRefInNoticeExp, x.RtId, rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields, ""))
            {
                ThrowError(dataRef.ErrInfo);
            }
            if (refreshNeeded)
            {
                // Runs after the template row is written, because RebuildNotices joins
                // ESSystem..ES_TmpNotice to read ValidDays for the new notices.
                RefreshNoticesAfterSave(x);
            }
            bool flag = CommitTrans(ref IsCommit);
            if (flag)
            {
                // Runs only after a successful commit. The log code is 41503 for an insert and
                // 41505 for an update.
                x.__n517a53d11601961337305597();
                LogAction(isinsert ? 41503 : 41505, "");
            }
            return flag;
        }
        catch (Exception e)
        {

            // Insert failures use code 41502 and update failures use 41504.
            SetErr(isinsert ? 41502 : 41504, e.Message);
            return false;
        }
        finally
        {
            EndTrans(IsCommit);
        }
    }
    /// <summary>
    /// 得到公式对应的模板表达式表。
    /// </summary>
    /// <param name="x">模板id</param>
    /// <param name="Expr">表达式文本串</param>
    /// <param name="ExpHasSysDate"></param>
    /// <param name="rela">解析得到的引用关系</param>
    /// <param name="psName"></param>
    /// <param name="psValue"></param>
    /// <returns></returns>
    private string ParseExpr(string x, ref string Expr, ref bool ExpHasSysDate, ref ESType_RuleRelation rela, string psName = "", string psValue = "")
    {
        // Builds the Spec for template x by handing Expr to a cRuleChgFormState set up for notice
        // where-clauses, with UseIsNull off. An empty Spec counts as failure and raises
        // tmp.ErrInfo.
        string Spec = "";
        cRuleChgFormState tmp = new cRuleChgFormState();
        tmp.Usage = Enum_esExpUseFor.esNoticeWhere;
        tmp.RtId = x;
        tmp.FilterCond = Expr;
        tmp.UseIsNull = false;
        Spec = tmp.aqh(this.m_oConnState, psName, psValue);
        if (string.IsNullOrEmpty(Spec))
        {
            ThrowError(tmp.ErrInfo);
        }
        // Expr is replaced by tmp.FilterCond only when a name or value was passed, as ReparseExprs
        // does. Save passes neither, so the text the user wrote is kept.
        if (!string.IsNullOrEmpty(psName) || !string.IsNullOrEmpty(psValue))
        {
            Expr = tmp.FilterCond;
        }
        // rela receives tmp.Rela, which Save then passes on to dataRef.
        rela = tmp.Rela;
        return Spec;
    }
        private void ParseExpr(ref ESTmpNotice x, ref ESType_RuleRelation rela, string psName = "", string psValue = "")
    {
        // Writes both the Expr, possibly rewritten, and the new Spec back onto x.
        string Spec = this.ParseExpr(x.RtId, ref x.Expr, ref x.ExpHasSysDate, ref rela, psName, psValue);
        x.Spec = Spec;
    }

    /// <summary>
    /// 根据文本串重新解析，并更新数据库。文本串是下面的函数使用。
    /// </summary>
    /// <param name="x">模板id，多个以逗号分隔</param>
    /// <param name="psName"></param>
    /// <param name="psValue"></param>
    internal void ReparseExprs(string x, string psName, string psValue) {
        // x is a comma-separated RtId list, limited to the current app. Each row is reparsed with
        // psName and psValue, so its Expr may be rewritten as well as its Spec. All rows are then
        // saved in one Update2DB call restricted to the Expr and Spec columns. No transaction is
        // opened here.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId, "=");
        this.MainTable.SetFilterIn("RtId", x, false);
        if (!this.MainTable.GetList(false, "", "", false, 0, false)) {
            ThrowError(this.MainTable.ErrInfo);
        }
        string rtId = "";
        string expr = "";
        string spec = "";
        bool hasSysData = false;
        ESType_RuleRelation rela = new ESType_RuleRelation();
        for (int i = 0; i < this.MainTable.RecordNum; i++) {
            rtId = MainTable.GetFldValue<string>("RtId", i, false);
            expr = MainTable.GetFldValue<string>("Expr", i, false);
            spec = MainTable.GetFldValue<string>("Spec", i, false);
            spec = ParseExpr(rtId, ref expr, ref hasSysData, ref rela, psName,psValue);
            this.MainTable.SetFldValue("Expr", expr, i, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Spec", spec, i, false, null, Enum_FldValueState.normal, true, false, true);
        }
        if (!this.MainTable.Update2DB(-1, "", "Expr,Spec")) {
            ThrowError(this.MainTable.ErrInfo);
        }
    }
    /// <summary>
    /// 将表达式更新到数据库
    /// </summary>
    /// <param name="x"></param>
    private void RefreshNoticesAfterSave(ESTmpNotice x)
    {
        // For an existing template, its case states are reset first so its cases are evaluated
        // again; a new template skips the reset.
        if (x.ExistsInDB)
        {
            ResetNoticeState(x.RtId);
        }
        // With all = true and style 0, the SQL is restricted to this template's RtId and gets no
        // extra state condition.
        string sql = GetFinalSql(x.Spec, x.RtId, true, 0);
        cESParams paras = new cESParams();
        m_oDba.ExecSql(ref sql, paras, null, false, null);
        if (x.ExpHasSysDate)
        {
            MarkServerTimeRefresh(x.RtId, true);
        }
        // Rebuilds notices for the whole app, since rtId is left empty.
        RebuildNotices(x.AppId);
    }
    /// <summary>
    /// 保存病历后生成和按条件刷新消息
    /// </summary>
    private void RefreshNoticesAfterCaseSave(string rcId, string spec, bool expHasSysDate, int appId = 0) {
        // Cases of rcId in state 1 go back to state 0 with SetNStateInServer cleared. The style-5
        // SQL then evaluates them again while leaving states 2 and 4 out.
        BOTable busTable = SubTable("ES_RepCase");
        busTable.ClearValuesAndFilter();
        busTable.SetFilter("NoticeState", 1, "=");
        busTable.SetFilter("RcId", rcId, "=");
        busTable.SetFldValue("NoticeState", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        busTable.SetFldValue("SetNStateInServer", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (!busTable.UpdateByFilter("NoticeState,SetNStateInServer", -1)) {
            ThrowError("Error in ESTmpNotice._GenNoticeAfterCaseSave: " + busTable.ErrDescription);
        }
        // Here all = false, so the placeholder becomes this case id instead of a template id.
        string sql = GetFinalSql(spec, rcId, false, 5);
        cESParams paras = new cESParams();
        m_oDba.ExecSql(ref sql, paras, null, false, null);
        if (expHasSysDate) {
            MarkServerTimeRefresh(rcId, false);
        }
        // appId defaults to 0, and the rebuild SQL uses it as given in its AppId filters;
        // RefreshAfterCaseSave passes the login app.
        RebuildNotices(appId, "");
        }

    /// <summary>
    /// 更新ES_RepCase.SetNStateInServer为1
    /// </summary>
    /// <param name="x"></param>
    /// <param name="isRtId">是否根据ES_RepCase.RtId,否则根据ES_RepCase.RcId</param>
    private void MarkServerTimeRefresh(string x, bool isRtId = false)
    {
        // x holds one id or a comma-separated list, matched against RtId or RcId depending on
        // isRtId. Example: "r1" becomes an equality filter and "r1,r2" an IN filter. Only rows in
        // state noRefForNoCaseSave whose SetNStateInServer is still none move to hasBeenSet, so
        // rows already marked are left alone.
        BOTable busTable = SubTable("ES_RepCase");
        busTable.ClearValuesAndFilter();
        string fld = isRtId ? "RtId" : "RcId";
        bool hasOneRecord = x.IndexOf(',') < 0;
        if (hasOneRecord)
        {
            busTable.SetFilter(fld, x, "=");
        }
        else
        {
            busTable.SetFilterIn(fld, x, false);
        }
        busTable.SetFilter("NoticeState", (int)CESEnum_tmpNoticeState.noRefForNoCaseSave, "=");
        busTable.SetFilter("SetNStateInServer", (int)CESEnum_TmpNoticeSetStateInServer.none, "=");
        busTable.SetFldValue("SetNStateInServer", (int)CESEnum_TmpNoticeSetStateInServer.hasBeenSet, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (!busTable.UpdateByFilter("SetNStateInServer", -1))
        {
            ThrowError(busTable.ErrInfo);
        }
    }
    /// <summary>
    /// 病历新增模板后，生成和按星期刷新消息的函数
    /// </summary>
    private void RefreshNoticesByWeek(ESTmpNotice x)
    {
        // The sequence runs in three steps. First, cases whose SetNStateInServer is hasRefring get
        // NoticeState 0, and only that column is written. Next, the style-6 SQL evaluates cases
        // with SetNStateInServer = 2 again. Last, SetNStateInServer is cleared on the hasRefring
        // rows.
        ResetWeeklyRefreshState(x.RtId, true);
        string sql = GetFinalSql(x.Spec, x.RtId, true, 6);
        ObraVan.cESParams paras = new ObraVan.cESParams();
        this.m_oDba.ExecSql(ref sql, paras, null, false, new int?());
        //刷新函数还原状态
        ResetWeeklyRefreshState(x.RtId, false);
        if (x.ExpHasSysDate)
        {
            MarkServerTimeRefresh(x.RtId, true);
        }
        // The rebuild is limited to this template.
        RebuildNotices(x.AppId, x.RtId);
    }
    /// <summary>
    /// 有系统时间公式的提示，根据服务器时间刷新提示
    /// </summary>
    private void RefreshNoticesByServerTime(ESTmpNotice x)
    {
        // Style 4 evaluates again only the cases with NoticeState 0 and SetNStateInServer 1 for
        // this template, then rebuilds its notices. The caller supplies the connection and the
        // transaction.
        string sql = GetFinalSql(x.Spec, x.RtId, true, 4);
        ObraVan.cESParams paras = new ObraVan.cESParams();
        this.m_oDba.ExecSql(ref sql, paras, null, false, new int?());
        RebuildNotices(x.AppId, x.RtId);
    }

    /// <summary>
    /// 返回真实的执行SQL.
    /// </summary>
    /// <param name="Spec">规则表达式</param>
    /// <param name="rtIds">模板id或病历id，多个以逗号分隔</param>
    /// <param name="all">是否全部病历</param>
    /// <param name="style">刷新方式</param>
    /// <returns></returns>
    private string GetFinalSql(string Spec,string rtIds, bool all = false, int style = 0) {
        // getFinalSql_ turns the Spec into SQL, and any ".RcId=@rcId" text in it is replaced with
        // literal ids after their single quotes are doubled. Example: rtIds "a,b" with all = true
        // gives ".RtId in ('a','b')", while "a" with all = false gives ".RcId='a'".
        cRuleAgent agent = new cRuleAgent();
        agent.JoinTrans(m_oDba);
        string sql = agent.getFinalSql_(Spec, "", 0, "");
        rtIds = rtIds.Replace("'", "''");
        // A single id is quoted inside the format string below; a list is quoted here element by
        // element.
        bool onerca = rtIds.IndexOf(',') < 0;
        if (!onerca)
        {
            rtIds = "'" + rtIds.Replace(",", "','") + "'";
        }
        if (all)
        {
            if (onerca)
            {
                sql = sql.Replace(".RcId=@rcId", string.Format(".RtId='{0}'", rtIds));
            }
            else
            {
                sql = sql.Replace(".RcId=@rcId", string.Format(".RtId in ({0})", rtIds));
            }
        }
        else
        {
            if (onerca)
            {
                sql = sql.Replace(".RcId=@rcId", string.Format(".RcId='{0}'", rtIds));
            }
            else
            {
                sql = sql.Replace(".RcId=@rcId", string.Format(".RcId in ({0})", rtIds));
            }
        }
        // Styles 4, 5 and 6 append a state condition on the alias t_sysVar_Case, applied through
        // string.Format over the whole SQL. Any other style, such as 0, returns the SQL as built
        // above.
        switch (style)
        {
            case 4://根据服务端时间变化的刷新函数
                sql += " and {0}.NoticeState=0 and {0}.SetNStateInServer=1";
                sql = string.Format(sql, "t_sysVar_Case");
                break;
            case 5://病历单元提交后提示函数
                sql += " and {0}.NoticeState<>2 and {0}.NoticeState<>4";
                sql = string.Format(sql, "t_sysVar_Case");
                break;
            case 6://按星期刷新提示函数，需要把按时刷新状态为已处理的单元处理下
                sql += " and {0}.SetNStateInServer=2";
                sql = string.Format(sql, "t_sysVar_Case");
                break;
        }
        return sql;
    }
    /// <summary>
    /// Used by Delete: it resets the case states of the listed templates, then rebuilds notices for
    /// the whole logged-in app.
    /// </summary>
    private void ClearNotices(string x)
    {
        ResetNoticeState(x);
        RebuildNotices(m_oConnState.loginInfo.appId);
    }

    private void ResetNoticeState(string x)
    {
        // Every case of the listed templates whose state is not noFilter goes back to NoticeState
        // 0 and SetNStateInServer 0.
        BOTable busTable = SubTable("ES_RepCase");
        busTable.ClearFilter();
        busTable.SetFilterIn("RtId", x, false);
        busTable.SetFilter("NoticeState", (int)CESEnum_tmpNoticeState.noFilter, "<>");
        busTable.SetFldValue("NoticeState", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        busTable.SetFldValue("SetNStateInServer", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        busTable.UpdateByFilter("NoticeState,SetNStateInServer", -1);
    }
    private void ResetWeeklyRefreshState(string x, bool noticeStatChange = true)
    {
        // Both columns are set to 0 on row 0, but only one is written: NoticeState when
        // noticeStatChange is true, SetNStateInServer otherwise. Rows are picked by RtId list and
        // SetNStateInServer = hasRefring. Because the first call leaves SetNStateInServer
        // untouched, the second call still finds the same rows.
        BOTable busTable = SubTable("ES_RepCase");
        busTable.ClearFilter();
        busTable.SetFilterIn("RtId", x, false);
        busTable.SetFilter("SetNStateInServer", (int)CESEnum_TmpNoticeSetStateInServer.hasRefring, "=");
        busTable.SetFldValue("NoticeState", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        busTable.SetFldValue("SetNStateInServer", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (noticeStatChange)
        {
            busTable.UpdateByFilter("NoticeState", -1);
        }
        else
        {
            busTable.UpdateByFilter("SetNStateInServer", -1);
        }
    }

    private void RebuildNotices( int appId, string rtId = "")
    {
        ObraVan.cESParams paras = new ObraVan.cESParams();
        string sql = "";
        // Runs two statements. The first deletes this app's notices, optionally for one template
        // only, whose case is back at NoticeState 0. The second inserts a fromExp notice for each
        // case in the normal state that the app does not already have. A case already holding a
        // notice keeps the old row and its CreTime.
        if (string.IsNullOrEmpty(rtId))
        {
            sql = "delete n from ESSystem..ES_Notice n, ES_RepCase rc where n.AppId={0} and rc.NoticeState=0 and n.RcId=rc.RcId";
            sql = string.Format(sql, appId); 
        }
        else
        {
            sql = "delete n from ESSystem..ES_Notice n, ES_RepCase rc where n.AppId={0} and n.RtId='{1}' and rc.NoticeState=0 and n.RcId=rc.RcId";
            // Single quotes in rtId are doubled before it goes into the literal; appId is
            // formatted as a number.
            sql = string.Format(sql, appId, rtId.Replace("'", "''"));
        }
        this.m_oDba.ExecSql(ref sql, paras, null, false, new int?());
        // The case's RcId is used as both the notice Id and its RcId, and RcDesc fills Title and
        // Content. ValidDays comes from the template. CreTime is the expression that
        // SqlHelper.dbFuncSpec returns for dbfSysDateTime on this DBMS type.
        sql = "insert into ESSystem..ES_Notice (Id,Title,Content,NoticeType,RcId,RtId,ValidDays,CreTime,AppId) select RcId,RcDesc,RcDesc,{0},RcId,rc.RtId,x.ValidDays,{1},{2} from ES_RepCase rc, ESSystem..ES_TmpNotice x where x.AppId={2} and x.RtId=rc.RtId and rc.NoticeState={3} and not exists(select 1 from ESSystem..ES_Notice where RcId=rc.RcId and AppId={2})";
        sql = string.Format(sql, (int)CESEnum_TmpNoticeType.fromExp, SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oDba.DBMSType), appId, (int)CESEnum_tmpNoticeState.normal);
        this.m_oDba.ExecSql(ref sql, paras, null, false, new int?());
    }
    /// <summary>
    /// 当前对象是否唯一
    /// </summary>
    public bool CheckUnique(string rtId)
    {
        // Sets RtId and the login AppId on row 0 of a cleared MainTable and lets
        // MainTable.CheckUnique judge them. On false, its error is copied to this object.
        this.ClearValues();
        this.MainTable.SetFldValue("RtId", rtId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("AppId", m_oConnState.loginInfo.appId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        bool b = this.MainTable.CheckUnique(0, false);
        if (!b)
        {
            SetErr(MainTable.ErrInfo);
        }
        return b;
    }
    // The names the facade calls these by.
    internal void cwt(string rtIds, string psName, string psValue) => ReparseExprs(rtIds, psName, psValue);
    internal void cxg(string ids) => RefreshByTemplates(ids);
    internal void cxg(string ids, string rcId) => RefreshAfterCaseSave(ids, rcId);
    internal bool cxg() => RefreshAllByServerTime();
    /// <summary>
    /// 根据多个表达式ido病历时刷新提示
    /// </summary>
    internal void RefreshByTemplates(string ids) {
        // Empty ids do nothing. GetNotices also limits the list to the current connection's Db,
        // and a null list raises ErrInfo. Each template found is refreshed weekly, and no
        // transaction is opened here.
        if (string.IsNullOrEmpty(ids))
            return;
        ESTmpNotices ts = GetNotices(ids);
        if (ts == null)
        {
            ThrowError(ErrInfo);
        }
        if (ts.Count == 0)
            return;
        foreach (ESTmpNotice tn in ts) {
            this.RefreshNoticesByWeek(tn);
        }
    }
    /// <summary>
    /// 按时刷新的执行函数
    /// </summary>
    /// <returns></returns>
    internal bool RefreshAllByServerTime()
    {
        // Loads every template of every app and Db, then works Db by Db. Whenever a notice's Db
        // differs from the previous one, the open transaction is committed, the connection
        // switches and a new transaction begins. Example: Dbs A, A, B give connect A, two
        // refreshes, commit, then connect B, one refresh and the final commit.
        try
        {
            //查出所有按时刷新的表达式
            ESTmpNotices ts = GetNotices();
            if (ts == null)
            {
                return false;
            }
            // An empty template list counts as success.
            if (ts.Count == 0)
                return true;
            string db = "";
            CESTypeConnState st = this.st;
            foreach (ESTmpNotice tn in ts)
            {
                if (tn.Db != db)
                {
                    // Skipped for the first notice, when no transaction is open yet.
                    if (db != "")
                        this.m_oDba.CommitTrans();
                    db = tn.Db;
                    st.db = tn.Db;
                    // This calls the class's own Connect, so dataRef joins the new accessor too.
                    this.Connect(st);
                    this.m_oDba.BeginTrans();
                }
                this.RefreshNoticesByServerTime(tn);
            }
            this.m_oDba.CommitTrans();
            return true;
        }
        catch (Exception e)
        {
            this.SetErr(e);
            // Only the current Db's transaction is rolled back; earlier Dbs were already
            // committed.
            if (m_oDba.inTrans)
                m_oDba.RollbackTrans();
            return false;
        }
    }
    /// <summary>
    /// 病历保存后按条件刷新消息的执行函数
    /// </summary>
    /// <param name="ids">模板id</param>
    /// <param name="rcId"></param>
    internal void RefreshAfterCaseSave(string ids, string rcId)
    {
        // ids acts as a single RtId here, since GetOne filters on equality. A missing template
        // raises ErrInfo, and an empty Spec does nothing.
        ESTmpNotice tn = GetOne(ids);
        if (tn == null)
        {
            ThrowError(ErrInfo);
        }
        if (string.IsNullOrEmpty(tn.Spec))
            return;
        this.RefreshNoticesAfterCaseSave(rcId, tn.Spec, tn.ExpHasSysDate, this.m_oConnState.loginInfo.appId);
    }

    private ESTmpNotices GetNotices(string ids="")
    {
        // Without ids, all templates are loaded with no AppId or Db filter, and "Db" is passed to
        // GetList. With ids, only the listed RtIds in the current connection's Db are loaded. Each
        // row goes through ReadNotice, so ExistsInDB is true and cwo equals Expr. Returns null if
        // GetList fails.
        ClearValuesAndFilter();
        bool all = string.IsNullOrEmpty(ids);
        if (!all)
        {
            MainTable.SetFilterIn("RtId", ids, false);
            MainTable.SetFilter("Db", this.m_oConnState.db,"=");
        }
        if (!GetList(true, false, all ? "Db" : "", all))
            return null;
        ESTmpNotices rts = new ESTmpNotices();
        ESTmpNotice rt = null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rt = ReadNotice(i);
            rts.Add(rt);
        }
        return rts;
    }
    /// <summary>
    /// 取得所有条件表达式的定义
    /// </summary>
    /// <param name="userId">用户整数标识，0表示所有用户。</param>
    /// <returns></returns>
    public ESTmpNotices GetAllForDesigner(int userId)
    {
        // Reads the view directly. The ? placeholders take the added parameters in order, appId
        // first and userId second. userId 0 returns every template of the app; any other value
        // keeps only the objIds granted to that user in ES_DesignAcl.
        ObraVan.cESParams paras = new ObraVan.cESParams();
        string sql = "";
        sql = "select * from ES_v_TmpNotice where appId=?";
        DBHelper.SetCol(ref paras, "appId",this.m_oConnState.loginInfo.appId, ObraVan.ESDataTypes.Integer, false, null, false, -1);
        if (userId != 0)
        {
            sql += " and objId in (select objId from ES_DesignAcl where userId=?)";
            DBHelper.SetCol(ref paras, "userId", userId, ObraVan.ESDataTypes.Integer, false, null, false, -1);
        }
        ObraVan.IESRecordset rs = null;
        try
        {
            rs = this.m_oDba.ExecQuery(sql, paras, null);
            ESTmpNotices Notices = new ESTmpNotices();
            ESTmpNotice Notice = null;
            while (!rs.eof)
            {
                // Unlike ReadNotice, this code sets neither ExistsInDB, cwo nor Db, and entries
                // are keyed by RtId.
                Notice = new ESTmpNotice();
                Notice.RtId = rs.get_fieldsText("rtId","");
                Notice.RtName = rs.get_fieldsText("rtName","");
                Notice.AppId = rs.get_fieldsInt("appId");
                Notice.Expr = rs.get_fieldsText("expr","");
                Notice.Spec = rs.get_fieldsText("spec","");
                Notice.ExpHasSysDate = (rs.get_fieldsInt("expHasDate") != 0);
                Notice.HasEndTime = (rs.get_fieldsInt("hasEndTime") != 0);
                Notice.ValidDays = rs.get_fieldsInt("validDays");
                Notices.Add(Notice.RtId, Notice);
                rs.MoveNext();
            }
            return Notices;
        }
        catch (Exception ex)
        {
            // Failures give code 41508 and return null; rs is disposed in either case.
            SetErr(41508, ex.Message);
            return null;
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }
    #endregion

}
