/*
 * Applies a table's stored rules to case data and generates standard identifiers for field values.
 * ExecURules is the public method here: it prepares state, opens a transaction, stores the
 * caller's rules under the key GetRules looks up, runs the main ESExecRules overload and commits,
 * then sends follow-up notifications. The main ESExecRules checks each rule's execution condition,
 * asks the rule agent xg for the rule's recordset and hands it to a handler chosen by rule type.
 * ESGetTable, ESGetWordTable and GetRules keep loaded results in xh and xj, keyed by table id or
 * by table, op and workflow. NewStdIdsForField reads a field's rows with any bound values and
 * writes new identifiers back in one batch.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Runtime;
using ObraVan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Fills field dfld of dtable with new identifiers from the standard dfld.StdName for the rows
    /// of case kk, and returns true on every path that finishes. With onlyEmpty, only rows whose
    /// field is null or '' are touched. Without bound fields, one batch of ids is requested. With
    /// bound fields, each row's bound values are passed to the id repository before that row's id
    /// is drawn.
    /// </summary>
    private bool NewStdIdsForField(string kk, string rtId, string idScope, string idSubKey, ESRtTable dtable, ESRtField dfld, ESRtTables dallRts, bool onlyEmpty = false, int idStart = 0, Dictionary<string, Object> sysUserInfo = null)
    {
        if (dfld.FldStdList.Count == 0) return true;

        // Cross tables are stored per head mark, so the mark is appended to the table name: Id 12
        // with HeadMark 3 gives T12_3, and a plain table gives T12.
        string dt = string.Format("T{0}", dtable.Id);
        if (dtable.Style == CESEnum_TabStyle.cross)
        {
            dt += "_" + dfld.HeadMark.ToString();
        }
        // Single quotes are doubled so kk can sit inside the quoted SQL literals below, e.g. a'b
        // becomes a''b. A null kk becomes an empty string.
        string kkSql = (kk ?? "").Replace("'", "''");
        string fldnames = "";
        // Column 0 is the row id and column 1 is the id field; the loops below read them by these
        // positions, and any bound columns follow them.
        fldnames = string.Format("{0}._rowId_ as rowid,{0}.F{1}", dt, dfld.Id);
        string condi = string.Format("{0}.kk='{1}'", dt, kkSql);

        //只选空值的记录
        if (onlyEmpty)
        {
            condi += string.Format(" and ({0}.F{1} is null or {0}.F{1}='')", dt, dfld.Id);
        }

        string tabList = dt;

        ESRtField binFld = null;
        // Each thisCaseVar binding adds its source column to the select list. A column in another
        // physical table also adds that table and a matching kk condition, so the tables are
        // combined only through the shared kk. Other binding types add nothing to the query.
        if (dfld.HasBindFld)
        {
            /*
             * 直接绑定域
             */
            foreach (ESRtFldStd_BindTo bindF in dfld.FldIdBinds)
            {
                if (bindF.Type == CESEnum_IdPartType.thisCaseVar)
                {
                    // A binding with no source field id is reported as error 53117, together with
                    // the table and field names.
                    if (bindF.BindRtfId == 0)
                    {
                        ThrowError(53117, dtable.Name + "." + dfld.Name);
                    }
                    if (bindF.BindRttId == dtable.Id)
                    {
                        if (dtable.Style != CESEnum_TabStyle.cross)
                        {
                            Pubfunc.f_appItemToList(string.Format("{0}.F{1}", dt, bindF.BindRtfId), ref fldnames, ",", false);
                        }
                        else
                        {
                            binFld = dtable.Fields.ItemById(bindF.BindRtfId);
                            // On a cross table the bound field may belong to another head mark. In
                            // that case its own table is added, e.g. T12_4.F9 with the condition
                            // T12_4.kk='...'.
                            if (binFld.HeadMark == dfld.HeadMark)
                            {
                                Pubfunc.f_appItemToList(string.Format("{0}.F{1}", dt, bindF.BindRtfId), ref fldnames, ",", false);
                            }
                            else
                            {
                                Pubfunc.f_appItemToList(string.Format("T{0}_{1}.F{2}", dtable.Id, binFld.HeadMark, binFld.Id), ref fldnames, ",", false);
                                Pubfunc.f_appItemToList(string.Format("T{0}_{1}", dtable.Id, binFld.HeadMark), ref tabList);
                                Pubfunc.f_appItemToList(string.Format("T{0}_{1}.kk='{2}'", dtable.Id, binFld.HeadMark, kkSql), ref condi, " and ", false);
                            }
                        }
                    }
                    else
                    {
                        // Binding to another table, e.g. BindRttId 5 and BindRtfId 9, adds the
                        // column T5.F9, the table T5 and the condition T5.kk='...'.
                        Pubfunc.f_appItemToList(string.Format("T{0}.F{1}", bindF.BindRttId, bindF.BindRtfId), ref fldnames, ",", false);
                        Pubfunc.f_appItemToList(string.Format("T{0}", bindF.BindRttId), ref tabList);
                        Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'", bindF.BindRttId, kkSql), ref condi, " and ", false);
                    }
                }
            }
        }

        string sqlstr = "select " + fldnames + " from " + tabList + " where " + condi;
        cESParams cp = new cESParams();
        using (IESRecordset card = yc.ExecQuery(sqlstr, cp, null))
        {
            // No matching rows means nothing to number; the using block still disposes the
            // recordset.
            if (card.eof) return true;
            string fldname4ID = string.Format("F{0}", dfld.Id);
            // Changes are staged in bot under row index n and written to dt in one Update2DB call
            // after the loop.
            BOTable bot = new BOTable();
            bot.Connect(yc);
            bot.SetTableName(dt);
            bot.AddField("rowId", ESDataTypes.esInt);
            bot.AddField("mark", ESDataTypes.esInt);  //受影响列，值1
            bot.AddField(fldname4ID);

            //标准变化时，可能需要批量取标识
            int rowCount = card.rowCount;
            ESStdAutoIdRepo ar = new ESStdAutoIdRepo();
            ar.Connect(m_oConnState, "", "");
            if (sysUserInfo != null) ar.SysUserInfoByName = sysUserInfo;

            int newid = 0;
            int n = 0;

            if (!dfld.HasBindFld)
            {
                string doneIds = "";
                // All rowCount ids are requested in one call and come back as one tab-separated
                // string; the n-th id goes to the n-th row in recordset order. An empty reply
                // raises ar.ErrDescription.
                doneIds = ar.NewId(dfld.StdName, m_oConnState.loginInfo.sesId, idScope, idSubKey, rowCount, idStart);
                if (string.IsNullOrEmpty(doneIds)) ThrowError(ar.ErrDescription);
                string[] idary = doneIds.Split('\t');
                while (!card.eof)
                {
                    newid = card.get_fieldsInt(0);
                    bot.SetFldValue("rowId", newid, newid, n);
                    bot.SetFldValue("mark", 1, n);
                    bot.SetFldValue(fldname4ID, idary[n], n);
                    card.MoveNext();
                    n++;
                }
                bot.Update2DB(-1, "rowId", "mark," + fldname4ID);
                return true;
            }

            // From here each row is checked on its own. seq and noBindNoId come from the field's
            // first standard, which exists because of the Count check at the top.
            bool nodata = false;
            bool seq = dfld.FldStdList.Item(0).NewIdBindChg;
            bool noBindNoId = dfld.FldStdList.Item(0).NoBindNoId;
            bool b1 = false;
            string newId = "";
            string id = "";
            string oldid = "";
            bool f1 = true;
            while (!card.eof)
            {
                // The first pass reads the current row; every later pass moves first. After the
                // last MoveNext the loop ends at the eof position.
                if (f1)
                {
                    f1 = false;
                }
                else
                {
                    card.MoveNext();
                    if (card.eof) break;
                }
                // A row keeps its current id only when that id is non-empty, ar.dgu accepts it and
                // seq is set; otherwise the row gets a new id.
                id = card.get_fieldsText(1);
                b1 = id != "";
                if (b1)
                {
                    b1 = ar.dgu(idScope, dfld.StdId, id);
                }
                if (!b1 || !seq)
                {
                    nodata = false;
                    foreach (ESRtFldStd_BindTo b in dfld.FldIdBinds)
                    {
                        if (b.Type == CESEnum_IdPartType.thisCaseVar)
                        {
                            string fv = card.get_fields("F" + b.BindRtfId.ToString(), "").ToString();
                            if (string.IsNullOrEmpty(fv))
                            {
                                // With noBindNoId, an empty bound value stops the binding loop and
                                // the row receives no id.
                                if (noBindNoId)
                                {
                                    nodata = true;
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(fv))
                            {
                                //处理日期类型域编码
                                binFld = dallRts.FindFld(b.BindRtfId);
                                // Date fields are cut at the first space. pureDate keeps the part
                                // before it and pureTime the part after it, so a value 'D T' gives
                                // 'D' or 'T'. Other formats pass through unchanged.
                                if (binFld != null && binFld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                                {
                                    //转化为标准格式
                                    if (binFld.TimeFmt == CESEnum_TimeFmt.pureDate)
                                    {
                                        fv = fv.ToString().Split(' ')[0];
                                    }
                                    else if (binFld.TimeFmt == CESEnum_TimeFmt.pureTime)
                                    {
                                        fv = fv.ToString().Split(' ')[1];
                                    }
                                }
                            }
                            // Each binding's value, possibly empty, is passed to ar with its
                            // PartId before NewId is called, so the id can be built from this
                            // row's values.
                            ar.dgv(dfld.StdId, fv, b.PartId);
                        }
                    }

                    if (noBindNoId && nodata) //无绑定域和无标识号
                    {
                        // The skipped row is not staged and n does not advance. The move to the
                        // next row still happens at the loop head, because f1 is already false.
                        continue;
                    }
                    else
                    {
                        oldid = id;
                        // Here one id is requested per row, unlike the batch path, because each id
                        // depends on the bound values just passed to ar.
                        id = ar.NewId(dfld.StdName, m_oConnState.loginInfo.sesId, idScope, idSubKey, 1, idStart);
                        if (id == "") ThrowError(ar.ErrInfo);
                        newid = card.get_fieldsInt(0);
                        bot.SetFldValue("rowId", newid, newid, n);
                        bot.SetFldValue("mark", 1, n);
                        bot.SetFldValue(fldname4ID, id, n);
                        n++;
                        // The replaced id of each numbered row is collected, tab-separated, in
                        // newId for the dgw call after the write.
                        Pubfunc.f_appItemToList(oldid, ref newId, "\t");
                    }
                }
            }

            bot.Update2DB(-1, "rowId", "mark," + fldname4ID);
            // dgw runs only when at least one old id was collected. If it fails, ar.ErrInfo is
            // raised after bot has already written the new ids.
            if (!string.IsNullOrEmpty(newId) && !ar.dgw(dfld.StdId, newId))
            {
                ThrowError(ar.ErrInfo);
            }
            return true;
        }
    }

    /// <summary>
    /// Applies a caller-supplied rule set to case rcId of table rtId inside one transaction and
    /// returns whether the commit succeeded. On success, openIds, openWordFiles and reSaveRcIds
    /// receive the result lists. If an exception occurs, the message is recorded with SetErr and
    /// false is returned.
    /// </summary>
    public bool ExecURules(cRules rules, string rtId, string rcId, ref string openIds, ref string openWordFiles,
                ref string reSaveRcIds, string kk = "", int wftId = 0, string wftName = "", string fileName = "")
    {
        abo();
        abp();

        int userId = xb.UserId;

        xi = ESGetTable(rtId);

        EnsureRuleAgent();

        // The agent is initialised with the table set just loaded into xi, so ESGetTable must run
        // before this call.
        xg.InitForApp(rtId, userId, rcId, kk, wftName, xi, null, true);

        bool commit = false;
        bool b1 = false;
        ClearErr();
        abq();
        try
        {
            // The value from abn decides whether ya.byi and ya.bxd run after a successful commit.
            b1 = abn();

            BeginTrans(ref commit);

            string errStr;
            errStr = "";
            cSaveResult rs = new cSaveResult();

            //缓存这个规则
            string cacheKey = string.Format("{0}_{1}_{2}", rtId, 0.ToString(), wftId);
            if (xj.ContainsKey(cacheKey))
            {
                xj.Remove(cacheKey);
            }
            xj.Add(cacheKey, rules);

            // true is passed as onlyCollectXmlData, and the local database is the case data
            // source.
            ESExecRules(ref rs, rules, rtId, rcId, ref errStr, kk, userId, wftId, wftName, true, false, Enum_DataIn.eDataInLocalDB, fileName, false);

            abr(xj);

            bool b = CommitTrans(ref commit);
            if (b)
            {
                openIds = rs.OpenIds;
                openWordFiles = rs.OpenWordFiles;
                reSaveRcIds = rs.ReSaveRcIds;

                string rwIds = "";
                // Returns false if this step fails, even though the transaction has already been
                // committed. The rwIds it fills is later passed to adm.
                if (!CommitDataWriterWorkItems(ref rwIds)) return false;

                //规则应用成功
                foreach (cRuleBase d in rules)
                {
                    if (d.RuleType == Enum_RuleType.eRuleMessage)
                    {
                        xn = CESEnum_IMesop.esopRuleMessageApply;
                        break;
                    }
                }

                if (xn != 0)
                {
                    cIMA.SendMsgNotify(st, xn);
                }

                if (acg())
                {
                    // The save result's new normal work item ids are appended to rwIds before adm
                    // is called.
                    Pubfunc.f_appItemToList(rs.newNormalWiIds, ref rwIds);
                    adm(rwIds, rwIds);
                }

                if (b1)
                {
                    ya.byi();
                    ya.bxd();
                }
            }
            return b;
        }
        catch (Exception exc)
        {
            xz.aef();
            this.SetErr("Error in cESM.ExecURules: " + exc.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // Runs on every path with the commit flag set by BeginTrans and CommitTrans.
            EndTrans(commit);
        }
    }

    /// <summary>
    /// Creates the rule agent only once and joins it to this operator's transaction, so later calls
    /// reuse the same agent.
    /// </summary>
    private void EnsureRuleAgent()
    {
        if (xg == null)
        {
            xg = new cRuleAgent();
            xg.JoinTrans(this); //尽量共用BaseDBOperator对象
        }
    }

    /// <summary>
    /// Reorders the arguments and forwards to the main overload with reexecWebApiSucc set to false.
    /// </summary>
    private void ESExecRules(cRules rules, string rtId1, string rcId1, ref string errStr1, ref cSaveResult fo, string kk = "", int UserId = 0,
                             int wftId = 0, string wfName = "", bool onlyCollectXmlData = false,
                             bool commitInWI = false, Enum_DataIn ruleRTableFrom = Enum_DataIn.eDataInLocalDB,
                             string fileName = "")
    {
        ESExecRules(ref fo, rules, rtId1, rcId1, ref errStr1, kk, UserId,
                wftId, wfName, onlyCollectXmlData,
                commitInWI, ruleRTableFrom, fileName, false);
    }

    /// <summary>
    /// Runs each rule in order against case rcId1. Update, Web API writer and new-word rules that
    /// have an ExecCondSpec run only when a separate agent answers that condition true. New-word
    /// rules are also skipped for logins whose type is set and is not logESWeb. The remaining
    /// rules' recordsets go to the handler for their type, and re-save case ids are merged into fo.
    /// </summary>
    private void ESExecRules(ref cSaveResult fo, cRules rules, string rtId1, string rcId1, ref string errStr1, string kk = "", int UserId = 0,
                             int wftId = 0, string wfName = "", bool onlyCollectXmlData = false,
                             bool commitInWI = false, Enum_DataIn ruleRTableFrom = Enum_DataIn.eDataInLocalDB,
                             string fileName = "", bool reexecWebApiSucc = false)
    {
        if (rules == null) return;
        if (rules.Count == 0) return;

        EnsureRuleAgent();

        cRuleAgent rAgent = xg;

        if (string.IsNullOrEmpty(kk)) xi = ESGetTable(rtId1);

        // Condition checks need a kk. When none is given, a random kk is generated and prepared
        // through RefreshTmp and abx before the agent is initialised with it.
        if (string.IsNullOrEmpty(kk) && rules.HasExecCondSpec())
        {
            kk = Pubfunc.GetRndName();

            RefreshTmp(rtId1, true);
            abx(kk, rtId1, rcId1, "", false, false);
        }

        rAgent.InitForApp(rtId1, UserId, rcId1, kk, wfName, null, null, true);
        cRules rf = rules;

        //ruleRTableFrom决定了本次规则应用的情况数据来自哪个地方
        if (ruleRTableFrom != Enum_DataIn.eDataInServerDB)
        {
            rAgent.ajr(rf, ruleRTableFrom);
        }

        IESRecordset rs = null;

        try
        {
            cRuleBaseRepo brepo = new cRuleBaseRepo();
            brepo.Connect(st, "", "");
            brepo.aow(rules);

            string reSaveRcIds = "";

            foreach (cRuleBase iter in rules)
            {
                if (iter.RuleType == Enum_RuleType.eRuleUpd ||
                    iter.RuleType == Enum_RuleType.eRuleWebApiWriter ||
                    iter.RuleType == Enum_RuleType.eRuleNewWord)
                {
                    if (!string.IsNullOrEmpty(iter.ExecCondSpec))
                    {
                        // A new agent, connected with m_sLocalDbKey, evaluates each condition. A
                        // false answer skips only this rule.
                        cRuleAgent rAgent2 = new cRuleAgent();
                        rAgent2.Connect(st, "", m_sLocalDbKey);
                        rAgent2.InitForApp(rtId1, UserId, rcId1, kk, wfName, null, null, true);
                        if (!rAgent2.AnswerIsTrue(iter.ExecCondSpec, rtId1, rcId1, kk, wfName)) continue;
                    }
                }
                // Reset so that a rule which yields no recordset is not handled with the previous
                // rule's recordset.
                rs = null;

                if (iter.RuleType == Enum_RuleType.eRuleNewWord)
                {
                    //如果调用者是非ES数据库客户端的应用，则不创建word
                    if (m_oConnState.loginInfo.loginType != default(CESEnum_LoginType) &&
                        m_oConnState.loginInfo.loginType != CESEnum_LoginType.logESWeb)
                    {
                        continue;
                    }
                }

                // ajt may leave rs null; no type handler then runs for this rule.
                if (!rAgent.ajt(iter, ruleRTableFrom, ref rs, ref reSaveRcIds, commitInWI, onlyCollectXmlData))
                {
                    ThrowError(rAgent.ErrInfo);
                }

                if (rs != null)
                {
                    if (iter.RuleType == Enum_RuleType.eRuleDelCase)
                    {
                        DeleteRuleCases(ref rs, iter, ref errStr1, ref fo);
                    }
                    if (iter.RuleType == Enum_RuleType.eRuleNewCase)
                    {
                        aaw(ref fo, rs, iter, kk, UserId, rcId1, onlyCollectXmlData, reexecWebApiSucc);
                    }
                    if (iter.RuleType == Enum_RuleType.eRuleUpd || iter.RuleType == Enum_RuleType.eRuleInsDetail)
                    {
                        aaq(rs, iter, commitInWI, rcId1, kk, onlyCollectXmlData);
                    }
                    if (iter.RuleType == Enum_RuleType.eRuleMail)
                    {
                        aas(rs, iter, rcId1, kk, fileName);
                    }
                    if (iter.RuleType == Enum_RuleType.eRuleUser)
                    {
                        aav(rs, iter, rcId1, kk);
                    }
                    if (iter.RuleType == Enum_RuleType.eRuleNewWord)
                    {
                        aax(ref fo, rs, iter, kk, onlyCollectXmlData);
                    }
                    if (iter.RuleType == Enum_RuleType.eRuleWebApiWriter)
                    {
                        abe(rs, iter.RuleId, false, rcId1, ruleRTableFrom);
                    }

                    // After cases are added or removed, a non-null xi is fetched again through
                    // ESGetTable. The agent is then re-initialised with xi, or without a table set
                    // when xi is null.
                    if (iter.RuleType == Enum_RuleType.eRuleNewCase || iter.RuleType == Enum_RuleType.eRuleDelCase)
                    {
                        //如果因规则原因新增或删除了case，需要刷新当前表结构
                        if (xi != null) xi = ESGetTable(rtId1);
                        if (xi == null)
                        {
                            rAgent.InitForApp(rtId1, UserId, rcId1, kk, wfName, null, null, true);
                        }
                        else
                        {
                            rAgent.InitForApp(rtId1, UserId, rcId1, kk, wfName, xi, null, true);
                        }
                    }
                }
            }

            // Re-save ids gathered over all rules are merged into fo.ReSaveRcIds as a
            // comma-separated list.
            Pubfunc.f_mergeSet(reSaveRcIds, ref fo.ReSaveRcIds, ',');
        }
        finally
        {
            // The using statement disposes whatever recordset rs holds last and does nothing when
            // rs is null.
            using (rs) { };
        }
        return;
    }

    /// <summary>
    /// Runs sql, then reruns it against the _wi and _bak copies of tableName when those tables
    /// exist. For tableName T5, the copies run with every T5 in the text replaced by T5_wi or
    /// T5_bak. A null or empty sql does nothing.
    /// </summary>
    private void ExecSqlWithCopies(string sql, string tableName)
    {
        if (string.IsNullOrEmpty(sql)) return;

        m_oDba.ExecSql(ref sql, null, null, false, null);
        string copySql;
        if (DBHelper.CheckTableExists(m_oDba, tableName + "_wi"))
        {
            copySql = sql.Replace(tableName, tableName + "_wi");
            m_oDba.ExecSql(ref copySql, null, null, false, null);
        }
        if (DBHelper.CheckTableExists(m_oDba, tableName + "_bak"))
        {
            copySql = sql.Replace(tableName, tableName + "_bak");
            m_oDba.ExecSql(ref copySql, null, null, false, null);
        }
    }

    /// <summary>
    /// Convenience overload; the save result is created here and is not returned to the caller.
    /// </summary>
    private void ESExecRules(string rtId, string rcId, string kk = "", int userId = 0, int wftId = 0, string wfName = "",
                             bool withRules = false, bool fromCommandList = false, bool commitInWI = false, bool includeOp0 = false,
                             cRules rules = null, string fileName = "")
    {
        cSaveResult fo = new cSaveResult();
        ESExecRules(ref fo, rtId, rcId, kk, userId, wftId, wfName, withRules, fromCommandList, commitInWI, includeOp0, rules, fileName);
    }

    /// <summary>
    /// Chooses the op code and the case data source, gets the rules for rtId, op and wftId, and
    /// runs them. withRules uses the given rules with op 0 and the local database. fromCommandList
    /// uses op 3 with the server database when commitInWI is set; otherwise it uses op 1, or 0,1
    /// with includeOp0, from the command list. All other calls use op 2 with the server database.
    /// </summary>
    private void ESExecRules(ref cSaveResult fo, string rtId, string rcId, string kk = "", int userId = 0, int wftId = 0, string wfName = "",
                             bool withRules = false, bool fromCommandList = false, bool commitInWI = false, bool includeOp0 = false,
                             cRules rules = null, string fileName = "")
    {
        Enum_DataIn dataIn = Enum_DataIn.eDataInLocalDB;
        string op = "";
        if (withRules)
        {
            if (rules == null)
            {
                // withRules with a null or empty rule set is reported as error 37206.
                ThrowError(37206);
            }
            if (rules.Count == 0)
            {
                ThrowError(37206);
            }
            dataIn = Enum_DataIn.eDataInLocalDB;
            op = 0.ToString();
        }
        else if (fromCommandList)
        {
            if (commitInWI)
            {
                dataIn = Enum_DataIn.eDataInServerDB;
                op = 3.ToString();
            }
            else
            {
                dataIn = Enum_DataIn.eDataInCommandList;
                op = 1.ToString();
                if (includeOp0)
                {
                    op = 0.ToString() + "," + op;
                }
            }
        }
        else
        {
            dataIn = Enum_DataIn.eDataInServerDB;
            op = 2.ToString();
        }

        cRules execRules = null;
        // The key has the form rtId_op_wftId, e.g. R1_0,1_0 for op 0,1. Given rules replace any
        // entry under this key; otherwise GetRules supplies the rules.
        string cacheKey = string.Format("{0}_{1}_{2}", rtId, op, wftId);
        if (withRules)
        {
            execRules = rules;
            if (xj.ContainsKey(cacheKey))
            {
                xj.Remove(cacheKey);
            }
            xj.Add(cacheKey, execRules);
        }
        else
        {
            execRules = GetRules(rtId, op, wftId);
        }
        if (execRules.Count == 0) return;

        string errStr = "";
        // withRules is passed in the onlyCollectXmlData position, and reexecWebApiSucc is false.
        ESExecRules(ref fo, execRules, rtId, rcId, ref errStr, kk, userId, wftId, wfName, withRules, commitInWI, dataIn, fileName, false);
    }

    /// <summary>
    /// Deletes the cases and processes named by the rule's recordset. A row whose column 1 is empty
    /// adds its column 0 id to caseIds; every other row adds it to procIds. Each process is deleted
    /// by its own DeleteProc call, and all cases go to one CaseDelete call for rule.RtIdDest.
    /// </summary>
    private void DeleteRuleCases(ref IESRecordset rs, cRuleBase rule, ref string openIds, ref cSaveResult fo)
    {
        string tmp = "";
        cTmpRepo tmpRepo = new cTmpRepo();
        tmpRepo.Connect(m_oConnState, "", "");
        // tmp receives all three reference outputs of bbe and is not read afterwards.
        tmpRepo.bbe(xf, rule.RtIdDest, ref tmp, ref tmp, ref tmp, CESEnum_fileFormat.xls, true);

        string caseIds = "";
        string procIds = "";
        while (!rs.eof)
        {
            if (rs.get_fieldsText(1, "") == "")
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText(0, null), ref caseIds, ",", false);
            }
            else
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText(0, null), ref procIds, ",", false);
            }
            rs.MoveNext();
        }

        if (!string.IsNullOrEmpty(procIds))
        {
            string[] procAry = procIds.Split(',');
            for (int j = 0; j < procAry.Length; j++)
            {
                if (!DeleteProc(procAry[j], ref openIds, ref fo, true, rule.RuleName))
                {
                    ThrowError(ErrInfo);
                }
            }
        }

        if (!string.IsNullOrEmpty(caseIds) && !CaseDelete(caseIds, rule.RtIdDest, ref fo, true, rule.RuleName, true, true))
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Returns the table set for rtId from xh when present. Otherwise it runs cTmpRepo.bbe when
    /// xf.dcg(rtId) is false, loads the set through GetAll_Local on yc, stores it in xh and returns
    /// it. A null load raises repo.ErrInfo.
    /// </summary>
    private ESRtTables ESGetTable(string rtId)
    {
        if (xh.ContainsKey(rtId))
        {
            return xh[rtId];
        }
        if (!xf.dcg(rtId))
        {
            new cTmpRepo(m_oConnState, "", "").bbe(xf, rtId);
        }
        ESRtTableRepo repo = new ESRtTableRepo();
        ESRtTables tables = repo.GetAll_Local(rtId, yc, CESEnum_TabStyle.unknown, false, false);
        if (tables == null)
        {
            ThrowError(repo.ErrInfo);
        }
        xh.Add(rtId, tables);
        return tables;
    }

    /// <summary>
    /// Same lookup as ESGetTable, but runs ESTmpWordRepo.cyf before loading. Both methods share xh
    /// under the same rtId key, so whichever loads a table first serves later calls of both.
    /// </summary>
    private ESRtTables ESGetWordTable(string rtId)
    {
        if (xh.ContainsKey(rtId))
        {
            return xh[rtId];
        }
        ESTmpWordRepo tWserv = new ESTmpWordRepo();
        tWserv.Connect(st, "", "");
        tWserv.cyf(xf, rtId);
        ESRtTableRepo repo = new ESRtTableRepo();
        ESRtTables tables = repo.GetAll_Local(rtId, yc, CESEnum_TabStyle.unknown, false, false);
        if (tables == null)
        {
            ThrowError(repo.ErrInfo);
        }
        xh.Add(rtId, tables);
        return tables;
    }

    /// <summary>
    /// Returns the rules stored in xj under rtId_op_wftId. Otherwise it loads rules with
    /// SuperRuleType 2 for that table, op and workflow and stores them under the key. A null result
    /// raises repo.ErrInfo.
    /// </summary>
    private cRules GetRules(string rtId, string op, int wftId = 0)
    {
        string cacheKey = string.Format("{0}_{1}_{2}", rtId, op, wftId);
        if (xj.ContainsKey(cacheKey))
        {
            return xj[cacheKey];
        }
        CESType_FilterRule filter = new CESType_FilterRule();
        filter.rtIds = rtId;
        filter.Op = op;
        filter.wftId = wftId;
        filter.SuperRuleType = 2;
        cRuleBaseRepo repo = new cRuleBaseRepo();
        repo.Connect(m_oConnState, "", "");
        cRules rules = repo.GetAll(filter);
        if (rules == null)
        {
            ThrowError(repo.ErrInfo);
        }
        xj.Add(cacheKey, rules);
        return rules;
    }

    /// <summary>
    /// Loads rules the way GetRules does, but without reading or storing xj. filter.Op is set to 1
    /// only when onlyOp1 is set; otherwise it keeps whatever value the new filter starts with.
    /// </summary>
    private cRules LoadRules(string rtId, int wftId = 0, bool onlyOp1 = false)
    {
        CESType_FilterRule filter = new CESType_FilterRule();
        filter.rtIds = rtId;
        if (onlyOp1)
        {
            filter.Op = 1.ToString();
        }
        filter.wftId = wftId;
        filter.SuperRuleType = 2;
        cRuleBaseRepo repo = new cRuleBaseRepo();
        repo.Connect(m_oConnState, "", "");
        cRules rules = repo.GetAll(filter);
        if (rules == null)
        {
            ThrowError(repo.ErrInfo);
        }
        return rules;
    }
}
