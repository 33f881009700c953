using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// A query (ES_StdQry over ES_FillStd): the fields of its data table (Ds) and of its sub-tables,
/// the parsed query (Spec), that of its group values (GrpSpec) and of each sub-table (Expr), and
/// its reminder settings (AutoRmd, the channels, their texts, the schedule of task TaskId).
/// gur and bdb hold Id and TaskId as loaded; gus the tables and fields the queries read.
/// </summary>
public class cESQry : cBO
{
    private readonly cESQryFlds m_flds = new cESQryFlds();
    private readonly cESQrySubTabs m_subTabs = new cESQrySubTabs();
    private ESType_RuleRelation m_rela = new ESType_RuleRelation();

    public int Id { get; set; }
    public int gur;
    public CESType_StdDt Ds { get; } = new CESType_StdDt();
    public string Spec = "";
    public string GrpSpec = "";
    public bool HasGrp;
    public bool ShowByFilter;
    public bool bExport;
    public bool bPrint;

    public bool AutoRmd;
    public int TaskId;
    public int bdb;
    public ESSchedule Schedule;
    public bool RmdByIm;
    public bool RmdByMail;
    public bool RmdBySm;
    public int RmdCon;
    public string ImSpec = "";
    public string EmailTitle = "";
    public string EmailBody = "";
    public string SmSpec = "";

    public cESQryFlds Flds => m_flds;
    public cESQrySubTabs SubTabs => m_subTabs;
    public ESType_RuleRelation gus => m_rela;

    public void AddFld(cESQryFld f) => m_flds.Add(f.FldId.ToString(), f, f.FldId);
    public cESQryFld Fld(int i) => m_flds[i];
    public int FldCount() => m_flds.Count;

    public void AddSubTab(cESQrySubTab t) => m_subTabs.Add(t.DtName, t, t.DtId);
    public int SubTabCount() => m_subTabs.Count;
    public cESQrySubTab GetSubTabByDtId(int dtId) => m_subTabs.FirstOrDefault(t => t.DtId == dtId);
    public cESQrySubTab GetSubTabByDtName(string dtName) => m_subTabs.FirstOrDefault(t => string.Equals(t.DtName, dtName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a field to the sub-table of data table dtId (ignored when the query has no such sub-table).</summary>
    public void AddSubTabFld(int dtId, cESQryFld f)
    {
        cESQrySubTab t = GetSubTabByDtId(dtId);
        t?.Flds.Add(f.FldId.ToString(), f, f.FldId);
    }

    /// <summary>After a committed save: the current keys become the stored ones.</summary>
    internal override void __n517a53d11601961337305597()
    {
        base.__n517a53d11601961337305597();
        gur = Id;
        bdb = TaskId;
        ExistsInDB = true;
    }

    /// <summary>
    /// The default text of a reminder when none is set: the query's name as title and its name and
    /// the number of records found as content (the placeholders the notice fills in).
    /// </summary>
    public void DefaultNotice(cBORepo.CESEnum_RmdNoticeType type, ref string title, ref string content)
    {
        string name = "<" + RulePubFunc.cst_SysVar_tmpName + ">";
        string count = "<" + RulePubFunc.cst_SysVar_QryRowCnt + ">";
        title = name;
        content = name + ": " + count;
    }

    #region parsing
    /// <summary>
    /// Parses the query: Spec (the fields of the data table, its filter and distinct setting),
    /// GrpSpec (the distinct values of its group fields, when it groups) and the Expr of each
    /// sub-table (the sub-table's fields joined to the data table by its JoinCond), renaming tables
    /// replaceDtName and fields replaceFldNames. gus gets the tables and fields all of them read.
    /// Spec stays empty, with ErrInfo set, when the definition cannot be parsed.
    /// </summary>
    public void bdr(CESTypeConnState st, string replaceDtName, string replaceFldNames)
    {
        ErrInfo.Reset();
        var rela = new ESType_RuleRelation();
        try
        {
            Spec = Parse(st, Ds.DtName, Ds.DtFilter, Ds.IsDistinct, m_flds.Cast<cESQryFld>(), replaceDtName, replaceFldNames, rela);
            GrpSpec = HasGrp ? Parse(st, Ds.DtName, Ds.DtFilter, true, m_flds.Where(f => f.IsGrp), replaceDtName, replaceFldNames, rela) : "";
            foreach (cESQrySubTab t in m_subTabs)
            {
                // ESQryRepo takes a sub-table without JoinCond pairs as joined by its sql's where: the text
                // between " where " and the last quote, so the sql is the spec's last attribute.
                var spec = new XmlDocument();
                spec.LoadXml(Parse(st, Ds.DtName + "," + t.DtName, Ds.DtFilter, t.IsDistinct, t.Flds.Cast<cESQryFld>(), replaceDtName, replaceFldNames, rela, t.JoinCond));
                spec.DocumentElement.Attributes.Append(spec.DocumentElement.GetAttributeNode("sql"));
                t.Expr = spec.OuterXml;
            }
            m_rela = rela;
        }
        catch (Exception e)
        {
            Spec = "";
            SetErr(e);
        }
    }

    private string Parse(CESTypeConnState st, string dts, string filter, bool distinct, IEnumerable<cESQryFld> flds,
        string replaceDtName, string replaceFldNames, ESType_RuleRelation rela, string joinCond = "")
    {
        var r = new cRuleQry();
        r.JoinCond = joinCond ?? "";
        r.RuleName = Name;
        r.RuleType = Enum_RuleType.eRuleQrySimple;
        r.Dts = dts;
        r.FilterCond = filter ?? "";
        r.UseIsNull = Ds.UseIsNull;
        r.IsDistinct = distinct;
        r.FillManner.Clear();
        int i = 0;
        foreach (cESQryFld f in flds)
        {
            i++;
            string table = f.DtId == Ds.DtId || f.DtId == 0 ? Ds.DtName : (GetSubTabByDtId(f.DtId)?.DtName ?? Ds.DtName);
            r.FillManner.Add(f.FldId, string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, table + "." + f.FldName,
                Enum_RuleFillOp.esFillOpSetVal, f.OrdType, i, false, f.BaseType, 0);
        }
        string spec = r.GetSpec_(st, replaceDtName, replaceFldNames);
        if (string.IsNullOrEmpty(spec)) throw new ESProgException(r.ErrInfo.ErrDescription, r.ErrInfo.ErrNumber);
        // Item by item: each list holds several ids, and a table or field read by two parts is referred to once.
        foreach (string s in r.Rela.RelaDataTables.Split(',')) Pubfunc.f_appItemToList(s, ref rela.RelaDataTables);
        foreach (string s in r.Rela.RelaDataFields.Split(',')) Pubfunc.f_appItemToList(s, ref rela.RelaDataFields);
        foreach (string s in r.Rela.RelaRtts.Split(',')) Pubfunc.f_appItemToList(s, ref rela.RelaRtts);
        foreach (string s in r.Rela.RelaRtfs.Split(',')) Pubfunc.f_appItemToList(s, ref rela.RelaRtfs);
        return spec;
    }
    #endregion

    #region filters
    /// <summary>The field with this id among the data table's and the sub-tables' fields, with its table's name.</summary>
    private cESQryFld FindFld(int fldId, out string dtName)
    {
        dtName = Ds.DtName;
        cESQryFld f = m_flds.FirstOrDefault(x => x.FldId == fldId);
        if (f != null) return f;
        foreach (cESQrySubTab t in m_subTabs)
        {
            f = t.Flds.FirstOrDefault(x => x.FldId == fldId);
            if (f != null)
            {
                dtName = t.DtName;
                return f;
            }
        }
        return null;
    }

    private static int FldIdOf(string s)
    {
        s = (s ?? "").Trim();
        if (s.StartsWith("F", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
        return int.TryParse(s, out int id) ? id : 0;
    }

    /// <summary>
    /// The conditions a click on a group value makes: an XML whose children carry f (the field,
    /// "F" + its id), op and v; each becomes "field op v" (v quoted as one literal), joined by and.
    /// </summary>
    public CESType_DataFilterCond _GrpFilterStr2Object(string filter)
    {
        var ret = new CESType_DataFilterCond();
        if (string.IsNullOrEmpty(filter)) return ret;
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(filter);
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
            if (!(node is XmlElement e)) continue;
            cESQryFld f = FindFld(FldIdOf(Pubfunc.getNodeAttr(e, "f", "")), out string dtName);
            if (f == null) continue;
            string v = Pubfunc.getNodeAttr(e, "v", "");
            ret.CondList.Add(new CESType_DataFilterCondItem
            {
                TName = dtName,
                TRealName = dtName,
                FName = f.RealName,
                BaseType = f.BaseType,
                op = Pubfunc.getNodeAttr(e, "op", "="),
                v = string.IsNullOrEmpty(v) ? "" : "\"" + v + "\"",
                Logic = "and"
            });
        }
        return ret;
    }

    /// <summary>
    /// The conditions of a data filter: an XML whose root op is the default logic and whose children
    /// carry fldId (or rtfId), op1, v1, v2, dataType, itemData (the date range), leftBracket,
    /// rightBracket and logic.
    /// </summary>
    public CESType_DataFilterCond _DataFilterStr2Object(string filter)
    {
        var ret = new CESType_DataFilterCond();
        if (string.IsNullOrEmpty(filter)) return ret;
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(filter);
        string andOr = doc.DocumentElement.GetAttribute("op");
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
            if (!(node is XmlElement e)) continue;
            string id = Pubfunc.getNodeAttr(e, "fldId", "");
            if (id == "") id = Pubfunc.getNodeAttr(e, "rtfId", "");
            cESQryFld f = FindFld(FldIdOf(id), out string dtName);
            if (f == null) continue;
            ret.CondList.Add(new CESType_DataFilterCondItem
            {
                TName = dtName,
                TRealName = dtName,
                FName = f.RealName,
                BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(e, "dataType", (int)f.BaseType),
                op = Pubfunc.getNodeAttr(e, "op1", "="),
                v = Pubfunc.getNodeAttr(e, "v1", ""),
                v1 = Pubfunc.getNodeAttr(e, "v2", ""),
                DateValueType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(e, "itemData", 0),
                LeftBracket = Pubfunc.getNodeAttr(e, "leftBracket", ""),
                RightBracket = Pubfunc.getNodeAttr(e, "rightBracket", ""),
                Logic = Pubfunc.getNodeAttr(e, "logic", andOr == "" ? "and" : andOr)
            });
        }
        return ret;
    }
    #endregion
}
