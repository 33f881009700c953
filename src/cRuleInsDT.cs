using System;
using System.Collections.Generic;
using System.Xml;
using ClESRule;

/// <summary>
/// A rule whose result rows are handed to the server instead of written by SQL: a mail rule
/// (eRuleMail, one queued mail per row, columns named after the destination table's fields, with
/// the form, PDF and picture/link fields attached as set) or a user rule (eRuleUser, one user
/// account per row, columns named after the fields of MakeRuleUserTable). Stored in ES_RuleInsDT
/// and ES_URuleFill (cRuleInsDTRepo); its spec is a select over the source tables Dts, read the
/// way a query rule's is.
/// </summary>
public class cRuleInsDT : cRuleBase
{
    public string Dts = "";
    /// <summary>The joins of the source tables: &lt;joins&gt;&lt;join left="T.F" right="U.G"/&gt;...</summary>
    public string JoinCond = "";
    /// <summary>Picture/link fields attached to each mail (ids, and "table.field" names for export).</summary>
    public string AttRtfIds = "", AttNames = "";
    /// <summary>The fields shown in a partial form attachment (ids and names).</summary>
    public string AttShowRtfIds = "", AttShowRtfNames = "";
    public bool AttForm, AttPdf;
    public string MsgTarget = "";
    /// <summary>User rule: existing accounts are updated (else left as they are).</summary>
    public bool UpdWhenExists;

    private readonly cURule_SetManner m_oSetManner = new cURule_SetManner();
    public cURule_SetManner SetManner => m_oSetManner;

    /// <summary>The columns a user rule can fill, in field id order (1, 2, ...): the ones the server's user import reads.</summary>
    private static readonly string[] s_userFlds = { "UserName", "DispName", "DeptFullName", "UserLogin", "WxAccount", "MobilePhone", "Email", "WxUserId", "DingUserId" };

    public cRuleInsDT()
    {
        RuleType = Enum_RuleType.eRuleMail;
    }

    /// <summary>The destination of a user rule: the user columns as a table (id 0, the fields numbered from 1).</summary>
    public ESDBTable MakeRuleUserTable()
    {
        var t = new ESDBTable { Name = em.gby("35870", "用户表") };
        for (int i = 0; i < s_userFlds.Length; i++)
            t.Fields.Add(i + 1, s_userFlds[i], s_userFlds[i], CESEnum_BaseType.esBaseTypeString, false, false);
        return t;
    }

    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        Init(st, Dts, RtId, replaceDtName, replaceFldNames);
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
    }

    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) return;
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);
        m_oSetManner._ReplaceNameInExpress(replaceDtName, replaceFldNames);
        RulePubFunc.ReplaceNameInJoinCondXml(ref JoinCond, replaceDtName, replaceFldNames);
        ChangDtNameWithNewOne_(ref Dts, replaceDtName, false);
        MakeDesc();
    }

    /// <summary>The rule's spec (see the class); "" with the error set when it does not compile.</summary>
    internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            _PreCompile(st, replaceDtName, replaceFldNames);
            _getRelaDts();
            ClearAllExpr_();
            m_oExp.FormDataIn = 1;
            var selects = new Dictionary<string, string>();
            var froms = new Dictionary<string, string>();
            var wheres = new List<string>();
            var havings = new List<string>();
            var groups = new List<string>();
            var orders = new List<string>();
            foreach (CESType_URuleFill f in m_oSetManner)
            {
                string sql = "";
                bool usesTables = false;
                XmlElement node = null;
                _ParseExpression(ref m_oAllExpr, f.Expr, f.BaseType, ref sql, ref usesTables, ref node, "");
                XmlElement fld = m_oXml.CreateElement("fld");
                fld.SetAttribute("fldName", f.FldName);
                fld.SetAttribute("finalSql", sql);
                fld.AppendChild(node);
                AppendExprNode(fld, "select");
                selects[_AddSquareBrackets(f.FldName)] = sql;
                if (f.Ord == CESEnum_OrdType.eOrderByAsc || f.Ord == CESEnum_OrdType.eOrderByDesc)
                    orders.Add(sql + (f.Ord == CESEnum_OrdType.eOrderByDesc ? " desc" : ""));
            }
            if (selects.Count == 0) throw new ESUserInputException(GetErrMsg(35815));
            if (RuleType == Enum_RuleType.eRuleMail)
            {
                // The server queues each row under its application and mail kind (cESM.AddMailQueue).
                if (!selects.ContainsKey(_AddSquareBrackets("AppId"))) selects[_AddSquareBrackets("AppId")] = st.loginInfo.appId.ToString();
                if (!selects.ContainsKey(_AddSquareBrackets("EmType"))) selects[_AddSquareBrackets("EmType")] = ((int)CESEnum_mailType.emUnknow).ToString();
            }
            if (!string.IsNullOrEmpty(FilterCond))
            {
                string where = "", having = "";
                _ParseExpression(ref m_oAllExpr, FilterCond, ESRuleDataType.esBool, ref where, ref having, "where");
                if (where != "") wheres.Add("(" + where + ")");
                if (having != "") havings.Add("(" + having + ")");
            }
            getSql_getFrom(ref froms, true);
            getSql_procSysVar_case(ref froms, ref wheres);
            getSql_getJoinRcId(ref wheres, froms);
            bool agg = false;
            getSql_getGroupBy(ref agg, ref groups);
            string join = _getSql_JoinCondSql(froms, wheres);
            string s = "select " + (DistinctFromSelf ? "distinct " : "") + Set2String_(selects, ",", true, " as ");
            if (froms.Count > 0) s += " from " + Set2String_(froms, ",", true);
            if (join != "") s += (froms.Count > 0 ? ", " : " from ") + join;
            if (wheres.Count > 0) s += " where " + Set2String_(wheres, " and ");
            if (groups.Count > 0) s += " group by " + Set2String_(groups, ",");
            if (havings.Count > 0) s += " having " + Set2String_(havings, " and ");
            if (orders.Count > 0) s += " order by " + Set2String_(orders, ",");
            return getSpec_(s, false).OuterXml;
        }
        catch (Exception e)
        {
            SetErr("Error in cRuleInsDT.GetSpec_: " + e.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }
    // The name its repository compiles it by.
    internal string arb(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => GetSpec_(st, replaceDtName, replaceFldNames);

    /// <summary>The readable text of the rule (trigger, condition, destination and assignments) in RuleDesc.</summary>
    public void MakeDesc()
    {
        string s = Environment.NewLine;
        string desc = _makeDesc_uruleTrigger();
        string where = "";
        if (!string.IsNullOrEmpty(FilterCond))
        {
            where = "<" + GetErrMsg(35808) + s + cstSpace + FilterCond + ">";
            desc += GetErrMsg(35810) + s + where;
        }
        else
            desc += GetErrMsg(35811);
        desc += s + GetErrMsg(35814, new string[] { "", DtNameDest });
        string fill = GetErrMsg(35815) + s + m_oSetManner.Desc;
        desc += s + fill;
        XmlElement ret = m_oXml.CreateElement("desc");
        ret.SetAttribute("txt", desc);
        _makeDesc_newRGBNode(ref ret, "[" + DtNameDest + "]", 255, 0, 0);
        if (where != "") _makeDesc_newRGBNode(ref ret, where, 0, 128, 0);
        _makeDesc_newRGBNode(ref ret, fill, 0, 0, 255);
        RuleDesc = ret.OuterXml;
    }
}
