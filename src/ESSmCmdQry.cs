using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;

/// <summary>
/// An SMS query command (ES_BO object of type SmCmdQry with its ES_SmQry and ES_SmCmd rows): a
/// message "Name#v1#v2..." runs the query over DataSrc (joined by JoinCond, filtered by Filter, the
/// values given as variables named after the parameters) and replies RtnSyntax once per result row,
/// each ${VName} replaced by that reply variable's column.
/// QryParams lists the parameters as &lt;ps&gt;&lt;p n="name" t="base type number"/&gt;...&lt;/ps&gt;,
/// FillManner the reply variables as &lt;vs&gt;&lt;v n="VName" t="expression"/&gt;...&lt;/vs&gt;.
/// </summary>
public class ESSmCmdQry : cBO
{
    /// <summary>CmdId; Id_0 is the id as loaded.</summary>
    public int Id;
    public int Id_0;
    public int AppId;
    public string CmdDesc = "";
    public string QryParams = "";
    public string RtnSyntax = "";
    public string DataSrc = "";
    public string JoinCond = "";
    public string Filter = "";
    public string FillManner = "";
    public string QryDesc = "";
    public string QrySpec = "";
    /// <summary>The reply (or error text) of the last test run (ESSmCmdQryRepo.Execute_Test).</summary>
    public string RtnVars = "";
    /// <summary>The templates, fields, data tables and data fields the compiled query reads.</summary>
    public ESType_RuleRelation RelaInfo = new ESType_RuleRelation();

    public ESSmCmdQry() => ObjType = CESEnum_objType.objSmsQry;

    internal override void OnLoadedFromDB() => Id_0 = Id;

    public int ParaCount => Paras().Count;
    public CESType_SmCmdPara Para(int i) => Paras()[i];
    public int VarCount => Vars().Count;
    public CESType_SmCmdVar Var(int i) => Vars()[i];

    private List<CESType_SmCmdPara> Paras()
    {
        var l = new List<CESType_SmCmdPara>();
        foreach (XmlElement e in Items(QryParams))
        {
            int.TryParse(e.GetAttribute("t"), out int t);
            l.Add(new CESType_SmCmdPara { PName = e.GetAttribute("n"), DType = t == 0 ? CESEnum_BaseType.esBaseTypeString : (CESEnum_BaseType)t });
        }
        return l;
    }

    private List<CESType_SmCmdVar> Vars()
    {
        var l = new List<CESType_SmCmdVar>();
        foreach (XmlElement e in Items(FillManner))
            l.Add(new CESType_SmCmdVar { VName = e.GetAttribute("n"), Text = e.GetAttribute("t") });
        return l;
    }

    private static IEnumerable<XmlElement> Items(string xml)
    {
        if (string.IsNullOrEmpty(xml)) yield break;
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(xml);
        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            if (n is XmlElement e) yield return e;
    }

    /// <summary>
    /// Compiles the query (QrySpec) from DataSrc, JoinCond, Filter and the reply variables, renaming
    /// tables replaceDtName and fields replaceFldNames in them (the renamed forms are kept), and
    /// collects what it reads in RelaInfo. Without reply variables nothing is queried: QrySpec is
    /// empty. Throws when the query cannot be compiled.
    /// </summary>
    public void Explain(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        RelaInfo = new ESType_RuleRelation();
        List<CESType_SmCmdVar> vars = Vars();
        if (vars.Count == 0)
        {
            QrySpec = "";
            return;
        }
        var r = new cRuleQry();
        r.RuleName = Name;
        r.RuleType = Enum_RuleType.eRuleQrySimple;
        r.Dts = DataSrc;
        r.FilterCond = Filter;
        r.JoinCond = JoinCond;
        for (int i = 0; i < vars.Count; i++)
            r.FillManner.Add(i + 1, vars[i].VName, vars[i].Text, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, i + 1, false, CESEnum_BaseType.esBaseTypeString);
        string spec = r.GetSpec_(st, replaceDtName, replaceFldNames);
        if (string.IsNullOrEmpty(spec))
            throw new ESProgException(r.ErrInfo.ErrDescription, r.ErrInfo.ErrNumber);

        DataSrc = r.Dts;
        Filter = r.FilterCond;
        JoinCond = r.JoinCond;
        var doc = new XmlDocument();
        XmlElement root = doc.CreateElement("vs");
        doc.AppendChild(root);
        for (int i = 0; i < vars.Count; i++)
        {
            XmlElement v = doc.CreateElement("v");
            v.SetAttribute("n", vars[i].VName);
            v.SetAttribute("t", r.FillManner.ItemById(i + 1)?.Expr ?? vars[i].Text);
            root.AppendChild(v);
        }
        FillManner = root.OuterXml;
        QrySpec = spec;
        RelaInfo = r.Rela;
    }
}
