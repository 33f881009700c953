/*
 * Merges an imported workflow's Task elements into this name-keyed collection. gns walks each
 * element, reuses or creates the task, overwrites its scalar settings and rebuilds its deadline,
 * performers, field rights, transfers, joint conditions, rules and notices. The helpers Children,
 * Fld and Tokens turn child lists and "table.field" names into ids of the relation's tables, and
 * ReadDeadLine and ReadAuth replace the task's deadline and performer objects. Tasks the XML does
 * not name are flagged at the end, not removed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// The tasks of a workflow, keyed by task name (links name their end tasks so) and reachable by
/// TId once it is known (AddId).
/// </summary>
[Serializable]
public class cWfTasks : BOList<cWfTask>
{
    /// <summary>
    /// Hides the base Add so that one call keys a task by its name and also registers its current
    /// TId.
    /// </summary>
    public new void Add(cWfTask t) => Add(t.TName, t, t.TId);

    /// <summary>
    /// Matches "&lt;Orders.Amount&gt;" as table "Orders" and field "Amount". The table part cannot
    /// hold a dot, so "&lt;A.b.c&gt;" gives table "A" and field "b.c". An existing "&lt;T3.F17&gt;"
    /// token also matches, with table "T3".
    /// </summary>
    private static readonly Regex s_fldName = new Regex(@"<([^<>.]+)\.([^<>]+)>");

    /// <summary>
    /// Reads the Task elements of an imported workflow (the Tasks element): a task of the same
    /// name is updated in place and keeps its ids, a new one is added, and a task the XML no longer
    /// names is marked deleted. Fields ("table.field"), rules, roles and departments are found by
    /// name in the relation's tables, its rules and the known roles and departments; names not
    /// found are dropped. Notice texts name fields as &lt;table.field&gt; and get their
    /// &lt;T{RttId}.F{RtfId}&gt; tokens back. With saveas the target template of a transfer keeps
    /// its imported name only (the caller resolves it otherwise).
    /// </summary>
    internal void gns(XmlElement tasksNode, string rtId, ESRoles roles, ESDepts depts, ESRtTables rts, cRules rules, bool saveas)
    {
        // Case-insensitive set of names read so far. The final pass also uses it to decide which
        // tasks are gone.
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (XmlNode n in tasksNode.ChildNodes)
        {
            // Text, comments and elements other than Task are ignored.
            if (!(n is XmlElement e) || e.Name != "Task") continue;
            string name = Pubfunc.getNodeAttr(e, "tName", "");
            // A Task without a name is skipped. A repeated name, in any letter case, is skipped
            // too, so the first element wins.
            if (name == "" || !named.Add(name)) continue;
            // An existing task is updated in place and keeps its ids. A new one starts with only
            // its name.
            cWfTask t = Item(name);
            if (t == null)
            {
                t = new cWfTask { TName = name };
                Add(t);
            }
            t.RtId = rtId;
            // Clears an earlier deletion mark, so a task the XML names again is restored.
            t.IfDel = false;
            // Each missing attribute reads as 0 or "", so an omitted flag turns false rather than
            // keeping the task's old value.
            t.TType = (CESEnum_wfTaskType)Pubfunc.getNodeAttr(e, "tType", 0);
            t.TDesc = Pubfunc.getNodeAttr(e, "tDesc", "");
            t.ShapeName = Pubfunc.getNodeAttr(e, "shapeName", "");
            t.Flag = (CESEnum_wftaskCoManner)Pubfunc.getNodeAttr(e, "flag", 0);
            t.IfReadOnly = Pubfunc.getNodeAttr(e, "ifReadOnly", 0) != 0;
            t.IfSendSms = Pubfunc.getNodeAttr(e, "ifSendSms", 0) != 0;
            t.IfSendEmail = Pubfunc.getNodeAttr(e, "ifSendEmail", 0) != 0;
            t.ReturnType = (CESEnum_wfTaskReturnType)Pubfunc.getNodeAttr(e, "returnType", 0);
            // Only the names of the transfer target are read here. The target's id fields are not
            // touched.
            t.RtNameNew = Pubfunc.getNodeAttr(e, "rtNameNew", "");
            t.TNameNew = Pubfunc.getNodeAttr(e, "tNameNew", "");
            t.IfJointData = Pubfunc.getNodeAttr(e, "ifJointData", 0) != 0;
            t.QuickOpen = Pubfunc.getNodeAttr(e, "quickOpen", 0) != 0;
            t.SaveCaption = Pubfunc.getNodeAttr(e, "saveCaption", "");
            t.SavePrompt = Pubfunc.getNodeAttr(e, "savePrompt", "");
            t.CommitByData = Pubfunc.getNodeAttr(e, "commitByData", 0) != 0;
            t.CommitByDataExecRuleQry = Pubfunc.getNodeAttr(e, "commitByDataExecRuleQry", 0) != 0;
            t.LogoutAfterCommit = Pubfunc.getNodeAttr(e, "logoutAfterCommit", 0) != 0;
            t.SaveRetData = Pubfunc.getNodeAttr(e, "saveRetData", 0) != 0;
            t.BackData = Pubfunc.getNodeAttr(e, "backData", 0) != 0;
            t.NoTempSave = Pubfunc.getNodeAttr(e, "noTempSave", 0) != 0;
            t.PrtEnabled = Pubfunc.getNodeAttr(e, "prtEnabled", 0) != 0;
            t.PrtReadEnabled = Pubfunc.getNodeAttr(e, "prtReadEnabled", 0) != 0;
            t.CanBatchDealWi = Pubfunc.getNodeAttr(e, "canBatchDealWi", 0) != 0;
            t.SubmitByMail = Pubfunc.getNodeAttr(e, "submitByMail", 0) != 0;
            t.OtherVisible = Pubfunc.getNodeAttr(e, "otherVisible", 0) != 0;
            t.PrintTimes = Pubfunc.getNodeAttr(e, "printTimes", 0);
            t.TodoUserCanDel = Pubfunc.getNodeAttr(e, "todoUserCanDel", 0) != 0;
            t.SenderIsSelfAutoCommit = Pubfunc.getNodeAttr(e, "senderIsSelfAutoCommit", 0) != 0;

            // Called even when the element is absent, in which case the task gets a default
            // deadline.
            ReadDeadLine(t, Pubfunc.getNode(e, "DeadLine"), rts);
            ReadAuth(t, Pubfunc.getNode(e, "Auth"), roles, depts, rts);
            // Each list is cleared before it is refilled, so entries the XML leaves out are
            // dropped from the task.
            t.Flds.Clear();
            foreach (XmlElement f in Children(e, "Flds"))
            {
                // The field is named "table.field". A name that does not resolve, or a null rts,
                // drops the entry.
                ESRtField rtf = Fld(rts, Pubfunc.getNodeAttr(f, "rtfName", ""));
                if (rtf == null) continue;
                t.Flds.Add(new CESType_wftFld
                {
                    RtfId = rtf.Id, RttId = rtf.RttId, DtName = rtf.DtName, RtfName = rtf.Name,
                    Editable = Pubfunc.getNodeAttr(f, "editable", 0) != 0, Hidden = Pubfunc.getNodeAttr(f, "hidden", 0) != 0,
                    AutoCommitData = Pubfunc.getNodeAttr(f, "autoCommitData", ""), DelData = Pubfunc.getNodeAttr(f, "delData", 0) != 0,
                    ClearAtBack = Pubfunc.getNodeAttr(f, "clearAtBack", 0) != 0
                });
            }
            t.DataTrans.Clear();
            foreach (XmlElement d in Children(e, "DataTrans"))
            {
                var tran = new CESType_wftDataTran
                {
                    DtName = Pubfunc.getNodeAttr(d, "dtName", ""), RtfNameTo = Pubfunc.getNodeAttr(d, "rtfNameTo", ""),
                    DtNameFrom = Pubfunc.getNodeAttr(d, "dtNameFrom", ""), RtfNameFrom = Pubfunc.getNodeAttr(d, "rtfNameFrom", ""),
                    IfIndex = Pubfunc.getNodeAttr(d, "ifIndex", 0)
                };
                // The source field is looked up by its table and field names.
                ESRtField from = rts?.FindFld(tran.DtNameFrom, tran.RtfNameFrom);
                // Without saveas, an unresolved source drops the transfer. With saveas, the
                // transfer is kept with RtfIdFrom 0.
                if (from == null && !saveas) continue;
                tran.RtfIdFrom = from?.Id ?? 0;
                t.DataTrans.Add(tran);
            }
            t.JointConds.Clear();
            foreach (XmlElement j in Children(e, "JointConds"))
            {
                ESRtField rtf = Fld(rts, Pubfunc.getNodeAttr(j, "rtfName", ""));
                if (rtf != null) t.JointConds.Add(new CESType_wftJointCond { RtfId = rtf.Id, RtfName = rtf.Name, DtName = rtf.DtName });
            }
            t.Rules.Clear();
            foreach (XmlElement r in Children(e, "Rules"))
            {
                // Rules are found by name among the relation's rules. The ContainsKey check keeps
                // a rule attached only once.
                cRuleBase rule = rules?.Item(Pubfunc.getNodeAttr(r, "ruleName", ""));
                if (rule != null && !t.Rules.ContainsKey(rule.RuleId))
                    t.Rules.Add(new CESType_wftRule { RuleId = rule.RuleId, RuleName = rule.RuleName, RuleType = rule.RuleType, RuleOp = rule.Op });
            }
            t.Notices.Clear();
            foreach (XmlElement x in Children(e, "Notices"))
            {
                var notice = new CESType_wftNotice { NoticeType = (CESEnum_wftNoticeType)Pubfunc.getNodeAttr(x, "noticeType", 0) };
                // Turns field names into the id tokens that cWfTask.GetNoticeRela later scans for.
                notice.NoticeTitle = Tokens(Pubfunc.getNodeAttr(x, "noticeTitle", ""), rts);
                notice.NoticeSpec = Tokens(Pubfunc.getNodeAttr(x, "noticeSpec", ""), rts);
                // Only one notice per type is kept. The first element of that type wins.
                if (!t.Notices.ContainsId((int)notice.NoticeType)) t.Notices.Add(notice);
            }
        }
        // Tasks missing from the XML are flagged, not removed, so their ids and stored rows stay
        // reachable.
        foreach (cWfTask t in this)
            if (!named.Contains(t.TName)) t.IfDel = true;
    }

    /// <summary>
    /// Yields the element children of the list element named by list. A missing list element yields
    /// nothing, so the caller's list stays empty.
    /// </summary>
    private static IEnumerable<XmlElement> Children(XmlElement task, string list)
    {
        XmlElement l = Pubfunc.getNode(task, list);
        if (l == null) yield break;
        foreach (XmlNode n in l.ChildNodes)
            if (n is XmlElement e) yield return e;
    }

    private static ESRtField Fld(ESRtTables rts, string fullName)
    {
        string dt = "", fld = "";
        // Returns null when rts is null or the name cannot be split at a dot. For example,
        // "Orders.Amount" looks up table "Orders" and field "Amount".
        if (rts == null || !Pubfunc.SplitStr(fullName, ".", ref dt, ref fld)) return null;
        return rts.FindFld(dt, fld);
    }

    /// <summary>&lt;table.field&gt; becomes &lt;T{RttId}.F{RtfId}&gt;; unknown names stay as written.</summary>
    private static string Tokens(string text, ESRtTables rts) => rts == null ? text :
        s_fldName.Replace(text, m => rts.FindFld(m.Groups[1].Value, m.Groups[2].Value) is ESRtField f ? "<T" + f.RttId + ".F" + f.Id + ">" : m.Value);

    private static void ReadDeadLine(cWfTask t, XmlElement e, ESRtTables rts)
    {
        // The new deadline is assigned before the null check, so an absent DeadLine element resets
        // the task's deadline instead of keeping the old one.
        var dl = new CESType_wftDeadLine();
        t.DLType = dl;
        if (e == null) return;
        dl.IfDeadLine = (CESEnum_wfdlType)Pubfunc.getNodeAttr(e, "ifDeadLine", 0);
        dl.TdUnit = (CESEnum_wftimeUnit)Pubfunc.getNodeAttr(e, "tdUnit", 0);
        dl.TdNum = Pubfunc.getNodeAttr(e, "tdNum", 0);
        dl.DlDay = Pubfunc.getNodeAttr(e, "dlDay", 0);
        dl.DlWk = Pubfunc.getNodeAttr(e, "dlWk", 0);
        // On a missing or unparsable value, TryParse leaves DlTime at DateTime.MinValue.
        DateTime.TryParse(Pubfunc.getNodeAttr(e, "dlTime", ""), out dl.DlTime);
        dl.IfRemind = (CESEnum_wfrmdManner)Pubfunc.getNodeAttr(e, "ifRemind", 0);
        dl.RmdUnit = (CESEnum_wftimeUnit)Pubfunc.getNodeAttr(e, "rmdUnit", 0);
        dl.RmdNum = Pubfunc.getNodeAttr(e, "rmdNum", 0);
        dl.ReUnit = (CESEnum_wftimeUnit)Pubfunc.getNodeAttr(e, "reUnit", 0);
        dl.ReNum = Pubfunc.getNodeAttr(e, "reNum", 0);
        dl.RemindWithMail = Pubfunc.getNodeAttr(e, "remindWithMail", 0) != 0;
        dl.AutoCommit = Pubfunc.getNodeAttr(e, "autoCommit", 0) != 0;
        dl.AutoCommitExecRuleQry = Pubfunc.getNodeAttr(e, "autoCommitExecRuleQry", 0) != 0;
        dl.IfRmdTime = Pubfunc.getNodeAttr(e, "ifRmdTime", 0) != 0;
        DateTime.TryParse(Pubfunc.getNodeAttr(e, "rmdStartTime", ""), out dl.RmdStartTime);
        DateTime.TryParse(Pubfunc.getNodeAttr(e, "rmdEndTime", ""), out dl.RmdEndTime);
        // The deadline field is optional. If it does not resolve, DlRtfId, DlDtName and DlFldName
        // keep their defaults.
        ESRtField f = Fld(rts, Pubfunc.getNodeAttr(e, "dlFldName", ""));
        if (f != null)
        {
            dl.DlRtfId = f.Id;
            dl.DlDtName = f.DtName;
            dl.DlFldName = f.Name;
        }
    }

    private static void ReadAuth(cWfTask t, XmlElement e, ESRoles roles, ESDepts depts, ESRtTables rts)
    {
        // Like the deadline, the performer settings are replaced even when the Auth element is
        // absent.
        var auth = new cWftAuth();
        t.Auth = auth;
        if (e == null) return;
        auth.AuthType = (CESEnum_wfAuthType)Pubfunc.getNodeAttr(e, "authType", 0);
        auth.ExceptCom = Pubfunc.getNodeAttr(e, "exceptCom", 0) != 0;
        auth.LogicAnd = Pubfunc.getNodeAttr(e, "logicAnd", 0) != 0;
        string roleDisp = "";
        XmlElement r = Pubfunc.getNode(e, "Roles");
        // Roles are read first because FromXmlElement fills roleDisp, which the scope reading
        // below takes. Without roles, or without departments, roleDisp stays "".
        if (r != null && roles != null && depts != null) auth.Roles.FromXmlElement(r, ref roleDisp, roles, depts);
        XmlElement s = Pubfunc.getNode(e, "AuthScopes");
        // Scopes are read only when both the element and the tables are present.
        if (s != null && rts != null) auth.Scopes.FromXmlElement(s, roleDisp, rts);
    }
}
