using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// A list standard: the records of a data table (Ds) shown as a list with the columns ListFld,
/// filtered by Ds.DtFilter. ExpSpec is the parsed query of the list, GrpSpec that of its group
/// values (distinct values of the group columns); gvw holds the tables and fields they read.
/// </summary>
public class ESStdList : StdBase
{
    private readonly List<CESType_ListFld> m_listFlds = new List<CESType_ListFld>();
    private readonly CESType_StdDt m_ds = new CESType_StdDt();
    private ESType_RuleRelation m_rela = new ESType_RuleRelation();

    public ESStdList()
    {
        StdType = CESEnum_StdType.stdList;
    }

    public CESType_StdDt Ds => m_ds;
    public new string DtName { get => m_ds.DtName; set => m_ds.DtName = value; }
    public string ExpSpec = "";
    public string GrpSpec = "";
    public CESEnum_ListGrpType GrpType;
    public bool Distinct;
    public bool ShowByFilter;
    public bool NoPage;
    public bool RepeatSel;
    public int PageSize;
    public CESEnum_StdListQryType QryType;
    public bool ThumbShowInGrid;
    public bool MouseEnterShowPic;
    /// <summary>The tables, fields, templates and template fields the list's queries read.</summary>
    public ESType_RuleRelation gvw => m_rela;

    public int CountListFld => m_listFlds.Count;
    public void AddListFld(CESType_ListFld f) => m_listFlds.Add(f);
    public CESType_ListFld ListFld(int i) => m_listFlds[i];

    /// <summary>The column of the field with this id (given as text), else the one of that field name; null when none.</summary>
    public CESType_ListFld ListFld(string fldIdOrName)
    {
        if (int.TryParse(fldIdOrName, out int id)) return m_listFlds.Find(f => f.FldId == id);
        return m_listFlds.Find(f => string.Equals(f.FldName, fldIdOrName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>After a committed save: the current id and name become the stored ones.</summary>
    public void UpdateKeysBackUp() => __n517a53d11601961337305597();
    /// <summary>The list as an std element, with the elements of the trees its columns use (see ToXml).</summary>
    public string ToXml_Std(ESStdTrees trees) => ToXml(trees);
    internal string diw(ESStdTrees trees) => ToXml(trees);

    /// <summary>One condition of a data filter (XML) as SQL, with its values added to param.</summary>
    public string f_SubNode_Esdf2Sql(XmlElement node, ref cESParams param, string opLogic, DateTime curDate) =>
        ConvertExpCode2Condition(node, ref param, opLogic, curDate);

    /// <summary>
    /// Parses the list into ExpSpec (all columns) and, when it groups, GrpSpec (the distinct values
    /// of the group columns), within template rtId; relaFilter (a relation filter) is added to the
    /// list's own filter; replaceDtName/replaceFldNames rename tables and fields while parsing.
    /// gvw gets the tables and fields both read.
    /// </summary>
    public void diu(CESTypeConnState st, string rtId, string relaFilter, string replaceDtName, string replaceFldNames)
    {
        var rela = new ESType_RuleRelation();
        ExpSpec = BuildSpec(st, false, rtId, relaFilter, replaceDtName, replaceFldNames, rela);
        GrpSpec = GrpType == CESEnum_ListGrpType.GrpNone ? "" : BuildSpec(st, true, rtId, relaFilter, replaceDtName, replaceFldNames, rela);
        m_rela = rela;
    }

    private string BuildSpec(CESTypeConnState st, bool grpOnly, string rtId, string relaFilter, string replaceDtName, string replaceFldNames, ESType_RuleRelation rela)
    {
        var r = new cRuleQry();
        if (!string.IsNullOrEmpty(rtId)) r.RtId = rtId;
        r.RuleName = Name;
        r.RuleType = Enum_RuleType.eRuleQrySimple;
        r.FilterCond = Ds.DtFilter;
        if (!string.IsNullOrEmpty(relaFilter))
        {
            if (!string.IsNullOrEmpty(r.FilterCond)) r.FilterCond += " " + GetErrMsg(6306) + " ";
            r.FilterCond += "(" + relaFilter + ")";
        }
        r.Dts = Ds.DtName;
        r.UseIsNull = Ds.UseIsNull;
        r.IsDistinct = grpOnly || Distinct;
        r.FillManner.Clear();
        for (int i = 0; i < m_listFlds.Count; i++)
        {
            CESType_ListFld lf = m_listFlds[i];
            if (grpOnly && !lf.IsGrp) continue;
            r.FillManner.Add(lf.FldId, lf.DispName, Ds.DtName + "." + lf.FldName, Enum_RuleFillOp.esFillOpSetVal,
                lf.OrdType, i, false, CESEnum_BaseType.esBaseTypeString, 0);
        }
        string spec = r.GetSpec_(st, replaceDtName, replaceFldNames);
        if (string.IsNullOrEmpty(spec)) throw new ESProgException(r.ErrInfo.ErrDescription, r.ErrInfo.ErrNumber);
        Pubfunc.f_appItemToList(r.Rela.RelaDataTables, ref rela.RelaDataTables);
        Pubfunc.f_appItemToList(r.Rela.RelaDataFields, ref rela.RelaDataFields);
        Pubfunc.f_appItemToList(r.Rela.RelaRtts, ref rela.RelaRtts);
        Pubfunc.f_appItemToList(r.Rela.RelaRtfs, ref rela.RelaRtfs);
        return spec;
    }

    /// <summary>
    /// Before the list is parsed and saved: applies a rename of its data table (tableNamePair
    /// "old:new") and of fields (fldPairs "table.old:new,..."), takes the columns' field names
    /// from the data table where they are missing, then parses the list (diu) for template rtId
    /// with the relation filter relaFilter.
    /// </summary>
    public void RefreshMissingSpecFlds(CESTypeConnState st, string rtId, string relaFilter, string tableNamePair = "", string fldPairs = "")
    {
        if (!string.IsNullOrEmpty(tableNamePair) || !string.IsNullOrEmpty(fldPairs))
        {
            if (!string.IsNullOrEmpty(Ds.DtFilter)) Ds.DtFilter = RulePubFunc.ReplaceNameInExpr(Ds.DtFilter, tableNamePair, fldPairs);
            if (!string.IsNullOrEmpty(relaFilter)) relaFilter = RulePubFunc.ReplaceNameInExpr(relaFilter, tableNamePair, fldPairs);
            foreach (string pair in (tableNamePair ?? "").Split(','))
            {
                string[] names = pair.Split(':');
                if (names.Length >= 2 && string.Equals(names[0], Ds.DtName, StringComparison.OrdinalIgnoreCase)) Ds.DtName = names[names.Length - 1];
            }
            foreach (string item in (fldPairs ?? "").Split(','))
            {
                if (item.IndexOf(':') < 0 || item.IndexOf('.') < 0) continue;
                string t = "", oldFld = "", newFld = "";
                RulePubFunc.ParseChangdFldName(item, ref t, ref oldFld, ref newFld);
                if (newFld.Contains(".")) newFld = newFld.Substring(newFld.IndexOf('.') + 1);
                if (!string.Equals(t, Ds.DtName, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (CESType_ListFld lf in m_listFlds)
                    if (string.Equals(lf.FldName, oldFld, StringComparison.OrdinalIgnoreCase)) lf.FldName = newFld;
            }
        }
        if (m_listFlds.Exists(f => string.IsNullOrEmpty(f.FldName) || string.IsNullOrEmpty(f.RealName)))
        {
            var repo = new ESDBTableRepo();
            repo.Connect(st);
            ESDBTable dt = Ds.DtId != 0 ? repo.GetOne(Ds.DtId, true, false, true) : repo.GetOne(Ds.DtName, true, false, true);
            if (dt != null)
            {
                if (Ds.DtId == 0) Ds.DtId = dt.Id;
                foreach (CESType_ListFld lf in m_listFlds)
                {
                    ESDBField f = dt.Fields.ItemById(lf.FldId);
                    if (f == null) continue;
                    if (string.IsNullOrEmpty(lf.FldName)) lf.FldName = f.Name;
                    if (string.IsNullOrEmpty(lf.RealName)) lf.RealName = f.RealName;
                    lf.BaseType = (int)f.BaseType;
                }
            }
        }
        diu(st, rtId, relaFilter, "", "");
    }

    /// <summary>The list as an std element, the form ESStdListRepo.StdList_Import reads; a column grouped by a tree carries that tree's element.</summary>
    public string ToXml(ESStdTrees trees)
    {
        var doc = new XmlDocument { XmlResolver = null };
        XmlElement e = doc.CreateElement("std");
        e.SetAttribute("StdType", ((int)CESEnum_StdType.stdList).ToString());
        e.SetAttribute("Name", Name);
        e.SetAttribute("otherCanDesign", OtherCanDesign ? "1" : "0");
        e.SetAttribute("BuiltIn", BuiltIn ? "1" : "0");
        e.SetAttribute("BuiltInId", BuiltInId.ToString());
        e.SetAttribute("DTName", Ds.DtName);
        e.SetAttribute("dsType", Ds.DsType.ToString());
        e.SetAttribute("dtFilter", Ds.DtFilter);
        e.SetAttribute("useIsNull", Ds.UseIsNull ? "1" : "0");
        e.SetAttribute("Distinct", Distinct ? "1" : "0");
        e.SetAttribute("hasGrp", ((int)GrpType).ToString());
        e.SetAttribute("showByFilter", ShowByFilter ? "1" : "0");
        e.SetAttribute("NoPage", NoPage ? "1" : "0");
        e.SetAttribute("RepeatSel", RepeatSel ? "1" : "0");
        e.SetAttribute("PageSize", PageSize.ToString());
        e.SetAttribute("QryType", ((int)QryType).ToString());
        e.SetAttribute("ThumbShowInGrid", ThumbShowInGrid ? "1" : "0");
        e.SetAttribute("MouseEnterShowPic", MouseEnterShowPic ? "1" : "0");
        e.SetAttribute("classFullName", ClassFullName ?? "");
        XmlElement flds = doc.CreateElement("ListFlds");
        foreach (CESType_ListFld lf in m_listFlds)
        {
            XmlElement f = doc.CreateElement("ListFld");
            f.SetAttribute("FldName", lf.FldName);
            f.SetAttribute("dispName", lf.DispName);
            f.SetAttribute("Hidden", lf.Hidden ? "1" : "0");
            f.SetAttribute("isGrp", lf.IsGrp ? "1" : "0");
            f.SetAttribute("isReturnText", lf.IsReturnText ? "1" : "0");
            f.SetAttribute("OrdType", ((int)lf.OrdType).ToString());
            f.SetAttribute("dispTotal", lf.DispTotal ? "1" : "0");
            ESStdTree tree = lf.TreeId == 0 || trees == null ? null : trees.ItemById(lf.TreeId);
            if (tree != null)
            {
                f.SetAttribute("TreeName", tree.Name);
                f.SetAttribute("TreeFldId", lf.TreeFldId.ToString());
                f.AppendChild(tree.CreateStdXmlElm(doc));
            }
            flds.AppendChild(f);
        }
        e.AppendChild(flds);
        return e.OuterXml;
    }
}
