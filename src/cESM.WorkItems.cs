/*
 * Runs work-item, session and maintenance operations for cESM. The maintenance methods AutoCommit,
 * SetLocks, RevokeAgent and QryRefreshSch load every application through ESApplicationRepo, point
 * a connection state at each application's database and app id, and run one repository action per
 * application. A failure in one application is added to a single error text as "(db)message"
 * lines, and the loop goes on with the next application. The transactional methods CheckIn,
 * BackWorkItem, BatchBackWorkItem, RemoveWf and ReleaseWorkItem follow one pattern. It is
 * ClearErr, then BeginTrans with a ref flag, then ThrowError on a failed step so the catch records
 * the error, and EndTrans in finally. The SQL helpers bind values as '?' parameters and pass
 * object names through QuoteObjectName.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Xml;
using System.Net.Mail;
using Newtonsoft.Json;
using System.Data.Common;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Commits pending data-writer work items in every application database. For each application,
    /// a new cESM connects with the per-application state, and CommitDataWriterWorkItems fills
    /// sPushWis with the work-item ids to push. A failed commit is added to sErr and reported
    /// through NotifyTaskExecErr, but the push still runs. The method returns false if any
    /// application failed, with all messages joined, e.g. "(dbA)msg\n(dbB)msg\n".
    /// </summary>
    public bool AutoCommit()
    {
        ESApplicationRepo oEsAppRepo = new ESApplicationRepo();
        oEsAppRepo.Connect(this.st, "", "");
        // GetAll returns null on failure; the repository's error is then copied and no application
        // is processed.
        cESApplications esApps = oEsAppRepo.GetAll();
        if (esApps == null)
        {
            SetErr(oEsAppRepo.ErrInfo);
            return false;
        }

        // oTmpSt is reused across iterations, and only db and loginInfo.appId are overwritten for
        // each application; every other setting comes from this.st.
        CESTypeConnState oTmpSt = this.st;
        String sErr = "";
        String sPushWis = "";
        cESM oESM;
        foreach (cESApplication esApp in esApps)
        {
            try
            {
                oTmpSt.db = esApp.Db;
                oTmpSt.loginInfo.appId = esApp.AppId;
                // Reset on each pass so ids from the previous application are not pushed again.
                sPushWis = "";

                oESM = new cESM();
                oESM.Connect(oTmpSt, "", "");
                if (!oESM.CommitDataWriterWorkItems(ref sPushWis, true))
                {
                    sErr += "(" + oTmpSt.db + ")" + oESM.ErrDescription + "\n";
                    this.NotifyTaskExecErr(0, CESEnum_AutoTaskType.WfDeadline, oTmpSt.db, 1, oESM.ErrDescription);
                }

                // adm runs when there is no xr, or when xr has both FWSyscode and FWUrl set; if xr
                // has only one of them, the call is skipped.
                if (oESM.xr == null || (!string.IsNullOrEmpty(oESM.xr.FWSyscode) && !string.IsNullOrEmpty(oESM.xr.FWUrl)))
                    oESM.adm(sPushWis, sPushWis);

                if (sPushWis.Length > 0)
                {
                    // The message client takes server, port and proxy from this object's own
                    // connection state, not from the per-application state.
                    cSendMessage.Init(base.m_oConnState.server, base.m_oConnState.port, base.m_oConnState.proxy);
                    cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "", "", "", sPushWis, "");
                }
            }
            catch (Exception oex)
            {
                sErr += "(" + oTmpSt.db + ")" + oex.Message + "\n";
            }
        }
        // Reconnects this object with this.st once every application has been visited, so later
        // calls on it use that state.
        Connect(this.st, "", "");
        if (sErr.Length > 0)
        {
            this.SetErr(sErr, CESEnum_ErrType.Customed, "");
            return false;
        }
        else
            return true;
    }

    /// <summary>
    /// For each application, opens an accessor on that application's database, joins a cTmpRepo to
    /// it, and runs bbh, bbi and bbj in that order before committing. An exception in any of the
    /// three skips that database's commit and is recorded as "(db)message"; the other applications
    /// still run. Returns false if any database failed.
    /// </summary>
    public bool SetLocks()
    {
        ESApplicationRepo oEsAppRepo = new ESApplicationRepo();
        oEsAppRepo.Connect(this.st, "", "");
        cESApplications esApps = oEsAppRepo.GetAll();
        if (esApps == null)
        {
            this.SetErr(oEsAppRepo.ErrInfo);
            return false;
        }

        CESTypeConnState oTmpSt = this.st;
        String sErr = "";
        cTmpRepo oTmpRepo;
        IDBAccessor oDba;
        foreach (cESApplication esApp in esApps)
        {
            try
            {
                oTmpSt.db = esApp.Db;
                oTmpSt.loginInfo.appId = esApp.AppId;
                // A separate accessor is created per database, so each application commits or
                // fails on its own.
                oDba = DBHelper.CreateDba(oTmpSt, "");

                oTmpRepo = new cTmpRepo();
                oTmpRepo.JoinTrans(oDba);

                oTmpRepo.bbh();
                oTmpRepo.bbi();
                oTmpRepo.bbj();

                oDba.CommitTrans();
            }
            catch (Exception oex)
            {
                sErr += "(" + oTmpSt.db + ")" + oex.Message + "\n";
            }
        }

        if (sErr.Length > 0)
        {
            this.SetErr(sErr, CESEnum_ErrType.Customed, "");
            return false;
        }
        else
            return true;
    }

    /// <summary>
    /// Runs cxg on the notice repository for the current connection only, not per application, and
    /// copies the repository's error when it returns false.
    /// </summary>
    public bool SetNoticeState()
    {
        ESTmpNoticeRepo oEsTmpNoticeRepo = new ESTmpNoticeRepo();
        oEsTmpNoticeRepo.Connect(this.st, "", "");
        if (!oEsTmpNoticeRepo.cxg())
        {
            this.SetErr(oEsTmpNoticeRepo.ErrInfo);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Calls Revoke on the agent-setting repository of every application database. The method
    /// returns nothing, so callers see failures only in this object's error state, with one
    /// "(db)message" line per failed application. Only exceptions are recorded, because the value
    /// Revoke returns is not checked.
    /// </summary>
    public void RevokeAgent()
    {
        ESApplicationRepo oEsAppRepo = new ESApplicationRepo();
        oEsAppRepo.Connect(this.st, "", "");
        cESApplications esApps = oEsAppRepo.GetAll();
        if (esApps == null)
        {
            this.SetErr(oEsAppRepo.ErrInfo);
            return;
        }

        CESTypeConnState oTmpSt = this.st;
        String sErr = "";
        ESAgentSetRepo oAgentSetRepo;
        foreach (cESApplication esApp in esApps)
        {
            try
            {
                oTmpSt.db = esApp.Db;
                oTmpSt.loginInfo.appId = esApp.AppId;

                oAgentSetRepo = new ESAgentSetRepo();
                oAgentSetRepo.Connect(oTmpSt, "", "");
                oAgentSetRepo.Revoke();
            }
            catch (Exception oex)
            {
                sErr += "(" + oTmpSt.db + ")" + oex.Message + "\n";
            }
        }

        if (sErr.Length > 0)
        {
            this.SetErr(sErr, CESEnum_ErrType.Customed, "");
        }
    }

    /// <summary>
    /// Refreshes the schedule of every query in every application. ClearErr runs first, so an
    /// earlier error does not remain after a fully successful run. A null query list records that
    /// repository's error for the database and moves on; an empty list does nothing.
    /// </summary>
    public void QryRefreshSch()
    {
        this.ClearErr();

        ESApplicationRepo oEsAppRepo = new ESApplicationRepo();
        oEsAppRepo.Connect(this.st, "", "");
        cESApplications esApps = oEsAppRepo.GetAll();
        if(esApps == null)
        {
            this.SetErr(oEsAppRepo.ErrInfo);
            return;
        }

        CESTypeConnState oTmpSt = this.st;
        String sErr = "";
        ESQryRepo oQryRepo;
        cESQrys qrys;
        foreach (cESApplication esApp in esApps)
        {
            try
            {
                oTmpSt.db = esApp.Db;
                oTmpSt.loginInfo.appId = esApp.AppId;

                oQryRepo = new ESQryRepo();
                oQryRepo.Connect(oTmpSt, "", "");
                qrys = oQryRepo.GetAll(false, "", true);
                if(qrys == null)
                {
                    sErr += "(" + oTmpSt.db + ")" + oQryRepo.ErrDescription + "\n";
                }
                else if (qrys.Count > 0)
                {
                    foreach(cESQry qry in qrys)
                    {
                        // Reconnects with oTmpSt (a copy of this.st naming the application), so the
                        // refresh runs against the current application.
                        oQryRepo.Connect(oTmpSt, "", "");
                        oQryRepo.RefreshSch(qry);
                    }
                }
            }
            catch(Exception oex)
            {
                sErr += "(" + oTmpSt.db + ")" + oex.Message + "\n";
            }
        }

        if (sErr.Length > 0)
        {
            this.SetErr(sErr, CESEnum_ErrType.Customed, "");
        }
    }

    /// <summary>
    /// Ends a session through ESSessionRepo. If the ended session is the caller's own (sesId equals
    /// the login's sesId), it also sets xb.UserId to 0. A failed Terminate becomes an exception
    /// through ThrowError, and the method returns false with the message prefixed by its name.
    /// </summary>
    public bool TerminateSession(string sesId, string mark = "")
    {
        try
        {
            this.ClearErr();
            ESSessionRepo oEsSesRepo = new ESSessionRepo();
            oEsSesRepo.Connect(this.st);
            if (!oEsSesRepo.Terminate(sesId, mark))
            {
                this.ThrowError(oEsSesRepo.ErrInfo);
            }

            if (sesId == base.m_oConnState.loginInfo.sesId)
                this.xb.UserId = 0;

            try
            {
                // The IM notification is best effort: the session is already ended in the
                // database, so an error here is swallowed and the result stays true.
                cIMA.SendTerminateSessionMsg2ESImServer(this.st, sesId);
            }
            catch { }

            return true;
        }
        catch (Exception oex)
        {
            this.SetErr("Error in cESM.TerminateSession:" + oex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// Checks in report cases (rcIds) and work items (wiIds) in one transaction. An empty or null
    /// list leaves its repository untouched. With ignoreSesId, the ordered auto ids held for these
    /// ids under the current session are also freed through FreeOrdered. Any exception rolls back
    /// all steps together.
    /// </summary>
    public bool CheckIn(string rcIds, string wiIds, bool ignoreSesId = false, bool sameSesCheck = true)
    {
        bool bBeginTrans = false;

        this.ClearErr();
        try
        {
            // The flag passed by ref records whether this call began the transaction, and the same
            // flag is handed to CommitTrans, RollbackTrans and EndTrans.
            this.BeginTrans(ref bBeginTrans);

            cRepCaseRepo oCaseRepo;
            if (!string.IsNullOrEmpty(rcIds))
            {
                oCaseRepo = new cRepCaseRepo();
                // JoinTrans puts the repository on this object's transaction, so its changes
                // commit or roll back with the other steps.
                oCaseRepo.JoinTrans((BaseDBOperator)this);
                oCaseRepo.qw(rcIds, ignoreSesId);
            }

            cWorkItemRepo oWiRepo;
            if (!string.IsNullOrEmpty(wiIds))
            {
                oWiRepo = new cWorkItemRepo();
                oWiRepo.JoinTrans((BaseDBOperator)this);
                oWiRepo.gso(wiIds, ignoreSesId);
            }

            if(ignoreSesId)
            {
                ESStdAutoIdRepo oEsAutoIdRepo = new ESStdAutoIdRepo();
                oEsAutoIdRepo.JoinTrans(this);
                // FreeOrdered receives the raw rcIds and wiIds strings, even when one of them is
                // empty.
                if(!oEsAutoIdRepo.FreeOrdered(rcIds, wiIds, this.m_oConnState.loginInfo.sesId))
                {
                    this.ThrowError(oEsAutoIdRepo.ErrInfo);
                }
            }

            bool bRet = this.CommitTrans(ref bBeginTrans);
            return bRet;
        }
        catch (Exception oex)
        {
            this.SetErr("Error in cESM.CheckIn: " + oex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref bBeginTrans);
            return false;
        }
        finally
        {
            this.EndTrans(bBeginTrans);
        }
    }

    /// <summary>
    /// Executes a stored procedure with positional arguments. Each argument is turned into text
    /// with ToString and bound as a string parameter v0, v1, …, so procName "dbo.p" with two args
    /// gives "exec [dbo].[p] ?, ?". execType 0 runs it as a statement and then commits the
    /// accessor's transaction; any other value runs it as a query and returns the recordset in rs.
    /// A null argument throws on ToString, and the method returns false.
    /// </summary>
    public bool ExecProcedure(string procName, int execType, ref IESRecordset rs, params object[] args)
    {
        try
        {
            this.ClearErr();

            string sSql = "";
            ObraVan.cESParams oParams = new cESParams();

            // The procedure name is the only caller text placed into the SQL, and it goes through
            // QuoteObjectName; argument values are only bound as parameters.
            sSql = "exec " + QuoteObjectName(procName);
            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (i > 0)
                        sSql += ",";
                    sSql += " ?";
                    DBHelper.SetCol(ref oParams, "v" + i.ToString(), args[i].ToString(), ObraVan.ESDataTypes.esdtString);
                }
            }

            if (execType == 0)
            {
                this.m_oDba.ExecSql(ref sSql, oParams, null, false, null);

                this.m_oDba.CommitTrans();
            }
            else
            {
                rs = this.m_oDba.ExecQuery(sSql, oParams, null);
            }
            return true;
        }
        catch (Exception oex)
        {
            this.SetErr("Error in ExecProcedure: " + oex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// Calls a user-defined function found in sysobjects and returns its result in rs. The object
    /// type decides the SQL form: "FN" (scalar) gives "select dbo.[f](?,?)", and any other type
    /// gives "select * from dbo.[f](?,?)". Arguments are bound as objects, not as ToString text. A
    /// name not found in sysobjects throws, and the method returns false with that message.
    /// </summary>
    public bool getByDBFunction(string funcName, ref IESRecordset rs, params object[] args)
    {
        IESRecordset oRs = null;

        try
        {
            this.ClearErr();

            string sSql = "";
            cESParams oParams = new cESParams();

            sSql = "Select type from sysobjects where name = ?";
            DBHelper.SetCol(ref oParams, "name", funcName, ESDataTypes.esdtString);
            oRs = this.m_oDba.ExecQuery(sSql, oParams, null);
            if(oRs.eof)
            {
                this.ThrowError(string.Format("There is no user-defined function named {0}.", funcName));
            }

            string objType = oRs.get_fieldsText("type");
            string sPara = "";
            // Clears the lookup's "name" parameter so that only the function arguments are bound
            // to the second query.
            oParams.Clear();
            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (i > 0)
                        sPara += ",";
                    sPara = sPara + "?";
                    DBHelper.SetColObject(ref oParams, "v" + i.ToString(), args[i], ESDataTypes.esdtString);
                }
            }

            // Parentheses are always added, so a call with no arguments reads "dbo.[f]()".
            sPara = "(" + sPara + ")";
            if (objType == "FN")
            {
                sSql = "select dbo." + QuoteObjectName(funcName) + sPara;
            }
            else
            {
                sSql = "select * from dbo." + QuoteObjectName(funcName) + sPara;
            }
            rs = this.m_oDba.ExecQuery(sSql, oParams, null);
            return true;
        }
        catch(Exception oex)
        {
            this.SetErr("Error in cESM.getByDBFunction: " + oex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // using disposes the lookup recordset on every path, and C# allows a null oRs there.
            using (oRs) { }
        }
    }

    /// <summary>
    /// Bracket-quotes each dot-separated part of an object name. Each part is trimmed, one pair of
    /// outer brackets is removed, and every inner "]" is doubled. So " [sch].my]x " becomes
    /// "[sch].[my]]x]". An empty part stays empty, so "db..t" becomes "[db]..[t]".
    /// </summary>
    private static string QuoteObjectName(string name)
    {
        string[] parts = name.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
                part = part.Substring(1, part.Length - 2);
            parts[i] = part.Length == 0 ? "" : "[" + part.Replace("]", "]]") + "]";
        }
        return string.Join(".", parts);
    }

    /// <summary>
    /// Builds, and in most modes runs, a query for the report case of template linkRtId whose
    /// fields equal given values. arrPara has one column per field, for columns 0 to k. Row 0 holds
    /// the field id, row 1 the base type, row 2 the value, row 3 the match flag and row 4 the
    /// search flag. Row 5 receives "table.field" when the search flag is 1. linkSql is replaced
    /// only when at least one field has match flag 1.
    /// </summary>
    public bool GetLinkCaseRcId(ref string linkSql, ref object[,] arrPara, int k, string linkRtId, ref string rcId, ref bool hasWi, ref string wiId, ref int lstFiller, ref bool locked, int linkMode)
    {
        IESRecordset rs = null;

        try
        {
            this.ClearErr();

            CESType_FilterRtTable oRtTableFilter = new CESType_FilterRtTable();
            oRtTableFilter.RtId = linkRtId;
            oRtTableFilter.Style = 1;
            ESRtTableRepo oEsR3TableRepo = new ESRtTableRepo();
            oEsR3TableRepo.Connect(this.m_oDba);
            ESRtTables oTables = oEsR3TableRepo.GetAll(oRtTableFilter);
            if(null == oTables)
            {
                this.ThrowError(oEsR3TableRepo.ErrInfo);
            }

            string selCols = "";
            string fromTable = "";
            string sqlWhere = "";
            string strSchFld = "";
            int fldId = 0;
            ESRtField fldEx = null;
            ESRtTable tableNow = null;
            string alias = "";
            int isChg = 0;
            int isSch = 0;
            bool hasSch = false;
            object oFldValue = null;
            int type = 0;
            List<int> listTableIds = new List<int>();

            selCols = "ES_RepCase.rcId,ES_RepCase.wiId,ES_RepCase.lockstate,ES_RepCase.lstfiller";
            fromTable = "ES_RepCase";

            cESParams oParams = new cESParams();
            // k is the last column index and the bound is inclusive, so k = 2 processes three
            // fields.
            for (int i = 0; i <= k; i++)
            {
                // Ids and flags are parsed from ToString text, so a non-numeric entry throws and
                // the method returns false.
                fldId = int.Parse(arrPara[0, i].ToString());

                fldEx = oTables.FindFld(fldId);
                if(null == fldEx)
                {
                    this.ThrowError(string.Format("No field [{0}] defined on template {1}.", fldId, linkRtId));
                }

                tableNow = oTables.ItemById(fldEx.RttId);
                alias = string.Format("T{0}", tableNow.Id);
                strSchFld = string.Format("{0}.{1}", tableNow.Name, fldEx.Name);
                isChg = int.Parse(arrPara[3, i].ToString());
                if(1 == isChg)
                {
                    hasSch = true;

                    // listTableIds adds each table's join and rcId condition only once, even when
                    // several matched fields share that table.
                    if(!listTableIds.Contains(tableNow.Id))
                    {
                        listTableIds.Add(tableNow.Id);

                        Pubfunc.f_appItemToList(
                            string.Format("{0} as {1}", tableNow.RefName, alias),
                            ref fromTable, ",", false);

                        Pubfunc.f_appItemToList(
                            string.Format("ES_RepCase.rcId={0}.ExcelServerRcId", alias),
                            ref sqlWhere, " and ", false);
                    }

                    Pubfunc.f_appItemToList(
                            string.Format("{0}.{1}=?", alias, fldEx.RealName),
                            ref sqlWhere, " and ", false);

                    // Row 1 is unboxed directly, so it must hold a boxed int; any other boxed
                    // type, such as long, throws InvalidCastException.
                    type = (int)arrPara[1, i];

                    oFldValue = arrPara[2, i];

                    DBHelper.SetColObject(ref oParams, "p" + i.ToString(), oFldValue,
                            DBHelper.BaseType2DataType((CESEnum_BaseType)type),
                            false, null, false, -1);
                }

                isSch = int.Parse(arrPara[4, i].ToString());
                if(1 == isSch)
                {
                    arrPara[5, i] = strSchFld;
                }
            }

            if (hasSch)
            {
                // Example: matched fields on tables 5 and 7 give "from ES_RepCase,<ref5> as
                // T5,<ref7> as T7". The where part has each ExcelServerRcId join followed by that
                // table's "alias.column=?" conditions.
                linkSql = string.Format("select {0} from {1} where {2}", selCols, fromTable, sqlWhere);
            }

            // linkMode 2 only builds the SQL. Other modes run it, including a caller's linkSql
            // when no field matched, in which case no parameters are bound.
            if (2 != linkMode && !string.IsNullOrEmpty(linkSql))
            {
                rs = this.m_oDba.ExecQuery(linkSql, oParams, null);
                // No matching case is not an error: the output refs keep their incoming values and
                // the result is true.
                if (rs.eof)
                    return true;

                rcId = rs.get_fieldsText("rcId", "");
                wiId = rs.get_fieldsText("wiId", "");

                hasWi = !(string.IsNullOrEmpty(wiId));

                int lockState = rs.get_fieldsInt("lockstate");
                // Lock states 1 and 2 both count as locked; every other value does not.
                locked = ((lockState == 1) || (lockState == 2)) ? true : false;
                lstFiller = rs.get_fieldsInt("lstFiller");
            }
            return true;
        }
        catch(Exception oex)
        {
            this.SetErr("Error in cESM.GetLinkCaseId: " + oex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// Tells whether a user holds one template permission. The enum picks a column of
    /// ES_v_TmpAclUser, and max over the user's rows means a single granting row is enough; for
    /// eAciExport the SQL is "select max(export) from ES_v_TmpAclUser where rtId=? and userId=?".
    /// The result is true only when that max is above 0. An empty result, a max of 0 and a database
    /// error all give false, so false alone does not mean an error occurred.
    /// </summary>
    public bool GetTmpAcl_withUser(string rtId, int userId, Enum_TmpAcl aciType)
    {
        Dictionary<Enum_TmpAcl, string> oDict = new Dictionary<Enum_TmpAcl, string>();
        oDict.Add(Enum_TmpAcl.eAciR, "r");
        oDict.Add(Enum_TmpAcl.eAciC, "c");
        oDict.Add(Enum_TmpAcl.eAciU, "u");
        oDict.Add(Enum_TmpAcl.eAciD, "d");
        oDict.Add(Enum_TmpAcl.eAciDgn, "dgn");
        oDict.Add(Enum_TmpAcl.eAciExport, "export");
        oDict.Add(Enum_TmpAcl.eAciOper, "oper");
        oDict.Add(Enum_TmpAcl.eAciPrt, "prt");
        oDict.Add(Enum_TmpAcl.eAciSaveLocal, "saveLocal");
        oDict.Add(Enum_TmpAcl.eAciW, "w");
        oDict.Add(Enum_TmpAcl.eAciUnlock, "unlock");
        // The column name comes only from the fixed dictionary, never from caller text.
        string sSql = "select max({0}) from ES_v_TmpAclUser where rtId=? and userId=?";
        sSql = string.Format(sSql, oDict[aciType]);

        cESParams oParams = new cESParams();
        DBHelper.SetCol(ref oParams, "rtId", rtId, ESDataTypes.esdtString);
        DBHelper.SetCol(ref oParams, "userId", userId, ESDataTypes.esdtString);

        IESRecordset oRs = null;
        try
        {
            this.ClearErr();

            oRs = this.m_oDba.ExecQuery(sSql, oParams, null);
            if (oRs.eof)
                return false;

            bool bValid = oRs.get_fieldsInt(0) > 0;
            return bValid;
        }
        catch (Exception oex)
        {
            this.SetErr("Error in cESM.GetTmpAcl_withUser: " + oex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // Disposes the recordset whether the query succeeded, failed or returned nothing.
            using (oRs) { }
        }
    }

    /// <summary>
    /// Describes the workflow tasks after task wftId as XML for choosing handlers. xl.gja supplies
    /// the comma-separated next task ids together with the workflow. If there are none, the method
    /// returns true and leaves nextWfts unchanged. Each task not of type NoAuth becomes a Task
    /// element with "1"/"0" flags and comma lists of assigned users, roles and departments.
    /// nextWfts becomes the Tasks XML when a Task was added, and an empty string otherwise.
    /// </summary>
    public bool CheckNextWfts(string kk, string rtId, string rcId, string piId, int wftId, ref string nextWfts)
    {
        try
        {
            this.ClearErr();

            cWorkflow oWf = new cWorkflow();
            string sNextTids = "";
            xl.gja(kk, rtId, rcId, wftId, ref sNextTids, ref oWf, true);
            if (string.IsNullOrEmpty(sNextTids))
                return true;

            nextWfts = "";
            XmlDocument oDoc = new XmlDocument();
            XmlElement oEleTasks = oDoc.CreateElement("Tasks");
            XmlElement oEleTnext = null;

            string[] arrTs = sNextTids.Split(new char[] { ',' });
            cWfTask oWfTask = null;
            string sAssignedUsers = "";
            string sRoles = "";
            string sDeptIds = "";
            bool bAllUser = false;
            bool bAssignedInOther = false;
            for (int i = 0; i < arrTs.Length; i++)
            {
                // A non-numeric id makes int.Parse throw, and the method returns false.
                oWfTask = oWf.Tasks.ItemById(int.Parse(arrTs[i]));

                if (oWfTask.Auth.AuthType == CESEnum_wfAuthType.NoAuth)
                    continue;

                // Per-task values are reset so nothing carries over from the previous task.
                sAssignedUsers = "";
                sRoles = "";
                sDeptIds = "";
                bAllUser = false;
                bAssignedInOther = false;

                // Assign tasks are flagged AllUser and skip gjd, so their assigned-user list stays
                // empty.
                if (oWfTask.Auth.AuthType == CESEnum_wfAuthType.Assign)
                {
                    bAllUser = true;
                }
                else
                {
                    xl.gjd(this.xb, kk, oWfTask, piId, ref sAssignedUsers);
                }

                // AssignedInOther becomes true at the first Actor or byField scope, and the loop
                // stops there.
                foreach (CESType_wftAuthScope scope in oWfTask.Auth.Scopes)
                {
                    if (scope.ScopeType == CESEnum_wfScopeType.Actor || scope.ScopeType == CESEnum_wfScopeType.byField)
                    {
                        bAssignedInOther = true;
                        break;
                    }
                }

                // Runs for every included task, using either the users from gjd or the empty list
                // of an Assign task.
                CollectDeptsAndRoles(sAssignedUsers, ref sDeptIds, ref sRoles);

                oEleTnext = oDoc.CreateElement("Task");
                oEleTasks.AppendChild(oEleTnext);
                oEleTnext.SetAttribute("Id", oWfTask.TId.ToString());
                oEleTnext.SetAttribute("Name", oWfTask.TName);
                oEleTnext.SetAttribute("ExceptCom", oWfTask.Auth.ExceptCom ? "1" : "0");
                oEleTnext.SetAttribute("LogicAnd", oWfTask.Auth.LogicAnd ? "1" : "0");
                oEleTnext.SetAttribute("AssignedInOther", bAssignedInOther ? "1" : "0");
                oEleTnext.SetAttribute("AllUser", bAllUser ? "1" : "0");
                oEleTnext.SetAttribute("AssignedUsers", sAssignedUsers);
                oEleTnext.SetAttribute("Roles", sRoles);
                oEleTnext.SetAttribute("Depts", sDeptIds);
            }

            if (oEleTasks.HasChildNodes)
            {
                nextWfts = oEleTasks.OuterXml;
            }
            return true;
        }
        catch(Exception oex)
        {
            this.SetErr("Error in cESM.CheckNextWfts: " + oex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// Appends to roleIds the roles of the comma-separated users, and to deptIds every department
    /// on each user's department path. Roles come from ES_v_UserRole, and departments from DeptId
    /// and Path in the user table. A Path of "1.3.12" adds 1, 3 and 12, and empty segments are
    /// ignored. A user whose DeptId is already listed is skipped. A failed list read throws through
    /// ThrowError.
    /// </summary>
    private void CollectDeptsAndRoles(string userIds, ref string deptIds, ref string roleIds)
    {
        ESUserRepo oUserRepo = new ESUserRepo();
        oUserRepo.Connect(this.m_oDba);

        BOTable oTable = null;
        oTable = oUserRepo.SubTable("ES_v_UserRole");
        oTable.SetFilterIn("UserId", userIds, false, ',');
        if (!oTable.GetList(true, "RoleId", "", false, 0, false))
        {
            this.ThrowError(oTable.ErrInfo);
        }

        for (int i = 0; i < oTable.RecordNum; i++)
        {
            Pubfunc.f_appItemToList(oTable.GetFldText("RoleId", i), ref roleIds, ",", false);
        }

        oTable = oUserRepo.MainTable;
        oTable.SetFilterIn("UserId", userIds, false, ',');
        if (!oTable.GetList(false, "DeptId,Path", "", false, 0, false))
        {
            this.ThrowError(oTable.ErrInfo);
        }

        string sDeptId = "";
        string sPath = "";
        string[] arrPath = null;
        for (int i = 0; i < oTable.RecordNum; i++)
        {
            sDeptId = oTable.GetFldText("DeptId", i);
            if (Pubfunc.f_itemExists(sDeptId, deptIds, ","))
                continue;

            sPath = oTable.GetFldText("Path", i);
            arrPath = sPath.Split(new char[] { '.' });
            for (int j = 0; j < arrPath.Length; j++)
            {
                if (arrPath[j] != "")
                    Pubfunc.f_appItemToList(arrPath[j], ref deptIds, ",", false);
            }
        }
    }

    /// <summary>
    /// Opens a work-item repository on this object's connection state and returns what gst gives
    /// for tId, wiIds and userId. gst also fills rcId, and order is passed on unchanged.
    /// </summary>
    public string getNextWi(int tId, string wiIds, int userId, ref string rcId, int order = 1)
    {
        cWorkItemRepo oWiRepo = new cWorkItemRepo();
        oWiRepo.Connect(this.m_oConnState, "", "");
        return oWiRepo.gst(tId, wiIds, userId, ref rcId, order);
    }

    /// <summary>
    /// Returns a work item according to its task's return type. CanReturn is checked before the
    /// transaction begins. Inside the transaction, BackWorkItemTo moves the flow back, return data
    /// is saved when the task asks for it, the action is logged, and the auto ids of deleted items
    /// are freed. Handlers of the returned-to item are notified if its task sends any kind of
    /// message. The esopUntreadWi message and the adm call happen only after a successful commit.
    /// </summary>
    public bool BackWorkItem(string wiId, ref string delIds, string rcId, string rtId, string kk, ref string backWi, ref cSaveResult saveResult, bool inBatch = false)
    {
        bool bBeginTrans = false;

        bool bMgmtBackDone = false;
        ClearErr();
        this.abo();
        this.abp();

        try
        {
            cWorkItem cwi = xl.gki(wiId);
            if(!cwi.CanReturn)
            {
                this.ThrowError((int)CESEnum_ESErrors.ES_TASK_CANNOT_BACK, xl.ErrDescription);
            }

            // abn runs before the transaction begins, and its result decides whether byi and bxd
            // run after the commit.
            bMgmtBackDone = this.abn();

            this.BeginTrans(ref bBeginTrans);

            string backWiNewId = "";
            string kkNew = "";

            this.BackWorkItemTo(wiId, cwi.ReturnType, ref backWiNewId, ref delIds, ref kkNew, ref saveResult, kk);

            backWi = backWiNewId;

            // Save data change back.
            if (cwi.SaveRetData)
            {
                this.SaveReturnData(rtId, rcId, kk, backWiNewId, cwi.TId);
            }

            DBHelper.LogAction(this.m_oDba, this.m_oConnState,
                this.GetErrMsg((int)CESEnum_ESErrors.ES_INFORMATION_LOG),
                this.GetErrMsg((int)CESEnum_ESErrors.ES_CASEBOX_BACK_WI, wiId + ":" + cwi.Desc),
                rtId, rcId, wiId, CESEnum_LogType.UserOperation);

            // Runs only when the return removed work items; those ids are freed from the auto-id
            // table and also passed to abv.
            if (!string.IsNullOrEmpty(delIds))
            {
                ESStdAutoIdRepo oStaoRepo = new ESStdAutoIdRepo();
                oStaoRepo.JoinTrans(this);
                oStaoRepo.FreeUsed_(this.m_oDba, "", delIds);

                this.abv(delIds, this.m_oDba);
            }

            if(!string.IsNullOrEmpty(backWiNewId))
            {
                cwi = xl.gki(backWiNewId);

                cWorkflowRepo oWfRepo = new cWorkflowRepo();
                oWfRepo.Connect(this.m_oDba);
                cWfTask oWfTask = oWfRepo.GetOneTask(cwi.TId, true);
                if(oWfTask.IfSendSms || oWfTask.IfSendEmail || oWfTask.IfSendNews || oWfTask.IfSendWxAndDing)
                {
                    string sTemp = "";
                    IESRecordset rs = null;
                    // Handlers of the returned-to item are read from ES_WiTodo_Done and joined
                    // into a comma list in cwi.gqs, which is set before the notice is created.
                    string sql = " select UserId from ES_WiTodo_Done where WiId=?";
                    cESParams oParams = new cESParams();
                    DBHelper.SetCol(ref oParams, "WiId", backWiNewId, ESDataTypes.esdtString);
                    rs = this.m_oDba.ExecQuery(sql, oParams, null);
                    using(rs)
                    {
                        while (!rs.eof)
                        {
                            Pubfunc.f_appItemToList
                                (rs.get_fieldsInt("UserId").ToString(), ref sTemp, ",", false);
                            rs.MoveNext();
                        }
                    }
                    cwi.gqs = sTemp;

                    this.xl._CreateWi_Notice(this.xb, oWfTask,
                        ref cwi, kk, cwi.Desc, null, null,
                        null, null, CESEnum_ImQSourceType.wfBack);
                }
            }

            this.abr(this.xj);

            this.ya.bxa(kkNew, false, "", CESEnum_PicOrLink.none);

            bool bRes = this.CommitTrans(ref bBeginTrans);

            if (bRes)
            {
                if (bMgmtBackDone)
                {
                    this.ya.byi();
                    this.ya.bxd();
                }

                cIMA.SendMsgNotify(this.st, CESEnum_IMesop.esopUntreadWi);

                // adm runs only when dba is no longer in a transaction; BatchBackWorkItem, which
                // calls this method inside its own transaction, calls adm after its own commit.
                if(!this.dba.inTrans)
                    this.adm(backWiNewId, "", delIds + "," + backWiNewId);
            }
            return bRes;
        }
        catch(Exception oex)
        {
            this.SetErr("Error in cESM.BackWorkItem: " + oex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref bBeginTrans);
            return false;
        }
        finally
        {
            this.EndTrans(bBeginTrans);
        }
    }

    /// <summary>
    /// Gets the item to return to (sTargetWiId) and the other affected items (sOtherWiIds) from
    /// xl.giv. abt runs on each other item except the target, then on the target with its last flag
    /// true and kk. With backToStarter the method calls itself from the target, so the flow steps
    /// back one task per call until giv finds no target or fails, which throws.
    /// </summary>
    private void BackWorkItemTo( string wiId, CESEnum_wfTaskReturnType returnType, ref string backWiId, ref string delIds, ref string kkNew, ref cSaveResult saveResult, string kk = "" )
    {
        string sTargetWiId = "";
        cWorkItems oWis = new cWorkItems();
        string sOtherWiIds = "";
        if( !this.xl.giv( wiId, returnType, ref sTargetWiId, ref oWis, ref sOtherWiIds, delIds ) )
        {
            this.ThrowError( (int)CESEnum_ESErrors.ES_TASK_CANNOT_BACK, this.xl.ErrDescription );
        }

        if( !string.IsNullOrEmpty( sOtherWiIds ) )
        {
            string[] arrWiIds = sOtherWiIds.Split( new char[] { ',' } );
            foreach( string sOtherWiId in arrWiIds )
            {
                if( sOtherWiId == sTargetWiId )
                    continue;

                this.abt( sOtherWiId, ref delIds, ref kkNew, ref oWis, ref saveResult, true, true, false );
            }
        }

        // With no target there is nothing to return to, and backWiId keeps its incoming value.
        if( string.IsNullOrEmpty( sTargetWiId ) )
            return;

        this.abt( sTargetWiId, ref delIds, ref kkNew, ref oWis, ref saveResult, true, true, true, kk );

        if( returnType == CESEnum_wfTaskReturnType.backToStarter )
        {
            wiId = sTargetWiId;
            // Example: the first call finds W2 and the recursive call finds W1; the next call
            // finds none, so W1 is written back through sTargetWiId and backWiId ends as W1.
            this.BackWorkItemTo( wiId, returnType, ref sTargetWiId, ref delIds, ref kkNew, ref saveResult, kk );
        }

        backWiId = sTargetWiId;
    }

    /// <summary>
    /// Writes the case data back for the work item being returned to. It loads the template tables
    /// into xi. Depending on the flags from acj, it re-commits pictures and links through ya.bxj in
    /// the case directory xe.adw. Then it calls acm for each created table, passing the change XML
    /// that gqc returns for the task.
    /// </summary>
    private void SaveReturnData(string rtId, string rcId, string kk, string wiId, int tId = 0)
    {
        this.xi = this.aam(rtId);

        this.zw(rtId, tId);

        bool bOverCommitPic = false;
        bool bOverCommitLink = false;
        bool bOverCommitZip = false;
        this.acj(ref bOverCommitPic, ref bOverCommitLink, ref bOverCommitZip, true);

        string sCaseDir;
        if (bOverCommitPic || bOverCommitLink)
        {
            sCaseDir = this.xe.adw;
            if (bOverCommitPic)
            {
                this.ya.bxj(CESEnum_PicOrLink.ePic, kk,
                        rtId, rcId, sCaseDir, this.xi, false, false, true);
            }

            if (bOverCommitLink)
            {
                this.ya.bxj(CESEnum_PicOrLink.eLink, kk,
                        rtId, rcId, sCaseDir, this.xi, false, false, true);
            }
        }

        cWorkflowRepo oWfRepo = new cWorkflowRepo();
        oWfRepo.Connect(this.m_oDba);
        string sChangeXML = oWfRepo.gqc(tId, rtId);

        foreach (ESRtTable ertt in this.xi)
        {
            // Only tables marked Created are written back.
            if (!ertt.Created)
                continue;

            this.acm(ertt, kk, rcId, false, wiId, false, sChangeXML);
        }
    }

    /// <summary>
    /// Returns several work items of template rtId in one transaction. wiIds and rcIds are parallel
    /// comma lists, so rcIds needs at least as many entries as wiIds or indexing throws. datas is
    /// an XML list of Field elements with Id and v, and acv writes those values to every item. Each
    /// item is then returned with BackWorkItem and checked in, and a sync-queue entry is written. A
    /// failure stops the batch and returns false.
    /// </summary>
    public bool BatchBackWorkItem(string rtId, string wiIds, string datas, string rcIds, ref string delIds, ref cSaveResult saveResult, int userId = 0)
    {
        this.abo();
        this.abp();
        this.aai();

        ClearErr();

        // A userId of 0 means the current user from xb.
        int uid = userId;
        if (uid == 0)
        {
            uid = this.xb.UserId;
        }

        bool bBeginTrans = false;

        try
        {
            this.BeginTrans(ref bBeginTrans);

            string[] arrWiId = wiIds.Split(new char[] { ',' });
            string[] arrRcId = rcIds.Split(new char[] { ',' });

            cTmpRepo oTmpRepo = new cTmpRepo();
            oTmpRepo.Connect(this.m_oConnState, "", "");
            oTmpRepo.bbe(this.xf, rtId);

            cWorkItemRepo oWiRepo = new cWorkItemRepo();
            oWiRepo.Connect(this.m_oDba);
            // The task of the first work item is used for the whole batch; zq and every sync-queue
            // entry receive nTid.
            cWorkItem cwi = oWiRepo.gru(arrWiId[0]);
            if(null == cwi)
            {
                this.ThrowError(oWiRepo.ErrInfo);
            }

            int nTid = cwi.TId;

            this.zq(rtId, uid, nTid, false);

            xf.dcd();

            this.xi = this.aam(rtId);
            List<cm> oLockFlds = this.aac(rtId, xe.adw, true);

            Dictionary<int, string> dict = new Dictionary<int, string>();
            // It's value read from the record selected.
            if (!string.IsNullOrEmpty(datas))
            {
                XmlDocument oXmlDoc = new XmlDocument();
                oXmlDoc.LoadXml(datas);
                XmlElement oEleFields = oXmlDoc.DocumentElement;

                int nFldId = 0;
                string v = "";

                foreach (XmlElement oEleField in oEleFields.ChildNodes)
                {
                    nFldId = Pubfunc.getNodeAttr(oEleField, "Id", 0);
                    // When an Id repeats, only its first value is kept.
                    if (dict.ContainsKey(nFldId))
                        continue;

                    v = Pubfunc.getNodeAttr(oEleField, "v", "");
                    dict.Add(nFldId, v);

                    // Each field given in datas is removed from the lock list, one entry at most
                    // per field, so acv does not treat it as locked.
                    for (int i = oLockFlds.Count - 1; i >= 0; i--)
                    {
                        if (oLockFlds[i].chz == nFldId)
                        {
                            oLockFlds.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            string wiId = "";
            string rcId = "";
            string rcIdAsWiId = "";

            for (int i = 0; i < arrWiId.Length; i++)
            {
                wiId = arrWiId[i];
                rcIdAsWiId = wiId;
                rcId = arrRcId[i];

                this.acv(rcIdAsWiId, rtId, rcId, wiId, uid, dict, oLockFlds);
            }

            string sDelIds = "";
            string rcId0 = "";
            string delIds0 = "";
            for (int i = 0; i < arrWiId.Length; i++)
            {
                this.BackWorkItem(arrWiId[i], ref delIds0,
                    arrRcId[i], rtId, arrWiId[i], ref rcId0, ref saveResult, true);

                // Failure is detected through m_err's error number, not through the value
                // BackWorkItem returns.
                if (this.m_err.ErrNumber != 0)
                {
                    return false;
                }

                Pubfunc.f_appItemToList(delIds0, ref delIds);
                Pubfunc.f_appItemToList(rcId0, ref sDelIds);
                bool bSesRes = this.CheckIn(arrRcId[i], arrWiId[i]);
                if(!bSesRes)
                    return false;

                this.adj(CESEnum_SyncQueueOp.Bak, st.db, rtId, arrRcId[i], arrWiId[i],
                    datas, "", false, nTid);
            }

            bool bRes = this.CommitTrans(ref bBeginTrans);

            // adm is called once for the whole batch after CommitTrans, with the new item ids and
            // all deleted ids joined by a comma.
            this.adm(sDelIds, "", delIds + "," + sDelIds);
            return bRes;
        }
        catch (Exception oex)
        {
            this.SetErr("Error in cESM.BatchBackWorkItem: " + oex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref bBeginTrans);
            return false;
        }
        finally
        {
            this.EndTrans(bBeginTrans);

            // Dropping the temporary T<id> tables is best effort; errors are ignored so that
            // cleanup does not replace the method's result.
            try
            {
                foreach (ESRtTable ertt in this.xi)
                {
                    this.yc.DeleteTable("T" + ertt.Id.ToString(),
                        new cESParams(), null, null, null);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// 删除工作流
    /// </summary>
    /// <param name="rtId"></param>
    /// <returns></returns>
    public bool RemoveWf(string rtId)
    {
        bool bBeginTrans = false;

        ClearErr();
        try
        {
            cWorkflowRepo oWfRepo = new cWorkflowRepo();
            oWfRepo.JoinTrans(this);

            BeginTrans(ref bBeginTrans);

            bool bCountInfSet = false;
            // When gpp sets bCountInfSet, the template version of rtId is incremented in the same
            // transaction, so the removal and the version change commit together.
            if (!oWfRepo.gpp(rtId, ref bCountInfSet))
            {
                this.ThrowError(oWfRepo.ErrInfo);
            }

            if (bCountInfSet)
            {
                cTmpRepo oTmpRepo = new cTmpRepo();
                oTmpRepo.JoinTrans(this);
                oTmpRepo.IncrementVer(rtId);
            }

            bool bRes = this.CommitTrans(ref bBeginTrans);
            return bRes;
        }
        catch (Exception oex)
        {
            SetErr("Error in cESM.RemoveWf: " + oex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref bBeginTrans);
            return false;
        }
        finally
        {
            this.EndTrans(bBeginTrans);
        }
    }

    public bool ReleaseWorkItem(string wiId)
    {
        bool bBeginTrans = false;

        ClearErr();

        try
        {
            this.BeginTrans(ref bBeginTrans);

            // A false from gkj is turned into an exception so it reaches the catch, which stores
            // the exception as the error.
            if (!this.xl.gkj(wiId))
            {
                this.ThrowError(this.xl.ErrInfo);
            }

            return this.CommitTrans(ref bBeginTrans);
        }
        catch (Exception oex)
        {
            SetErr(oex);
            return false;
        }
        finally
        {
            this.EndTrans(bBeginTrans);
        }
    }

    public bool refreshTmpTable(string rtId, bool checkVersion = false)
    {
        try
        {
            this.ClearErr();
            if (checkVersion)
            {
                bool bExistInDc = false;
                int nVerOfTable = 0;
                // With checkVersion, dcv reports whether the template exists and its table
                // version, and dcw runs only when it exists, with that version. Without
                // checkVersion, dcw gets -1 and true. Errors are stored as the full exception
                // text.
                this.xf.dcv(rtId, ref bExistInDc, ref nVerOfTable, false);
                if (bExistInDc)
                {
                    this.xf.dcw(rtId, nVerOfTable, bExistInDc);
                }
            }
            else
            {
                this.xf.dcw(rtId, -1, true);
            }
            return true;
        }
        catch (Exception oex)
        {
            SetErr(oex.ToString(), CESEnum_ErrType.Customed, "");
            return false;
        }
    }
}
