using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A data view: a data table whose records a database view gives. Its select statement is
/// made from its definition (Default: the fields' expressions over BaseTables joined by JoinCond
/// and filtered by Filter; Union: the union of other tables; DirectSql: SelectStmt as written).
/// CreateStmt creates the view.
/// </summary>
public class ESDBView : cPureDt
{
    public CESEnum_ViewDefineType DefineType;
    public string DefineData = "";
    public UnionDefine UnionDefine = new UnionDefine();
    public string SelectStmt = "";
    public string CreateStmt = "";
    public string Description = "";
    /// <summary>Comma list of the names of the data tables the view reads.</summary>
    public string BaseTables = "";
    public string JoinCond = "";
    public string Filter = "";
    public bool UseIsNull;
    public bool IsDistinct;
    /// <summary>When false, records of base tables that are records of forms are related by ExcelServerRcId.</summary>
    public bool NotAddRcIdRel;
    public int ClassId;
    public string ClassFullName = "";
    public string Path = "";
    public string Remark = "";
    /// <summary>The fields as last stored, by name (keeps their ids when a direct SQL view is checked again).</summary>
    internal Dictionary<string, ESDBField> m_oFieldDict = new Dictionary<string, ESDBField>(StringComparer.OrdinalIgnoreCase);

    public ESDBView()
    {
        IsView = true;
    }

    /// <summary>
    /// Makes SelectStmt from the definition (renaming tables replaceDtName and fields
    /// replaceFldNames); ri gets the tables and fields it reads. False with ErrInfo set when the
    /// definition cannot be parsed.
    /// </summary>
    public bool GenSelectStmt(CESTypeConnState st, ref ESType_RuleRelation ri, string replaceDtName, string replaceFldNames)
    {
        try
        {
            ErrInfo.Reset();
            switch (DefineType)
            {
                case CESEnum_ViewDefineType.DirectSql:
                    return !string.IsNullOrEmpty(SelectStmt);
                case CESEnum_ViewDefineType.Union:
                    return GenUnion(ref ri);
            }
            var r = new cRuleQry();
            r.RuleName = Name;
            r.RuleType = Enum_RuleType.eRuleQrySimple;
            r.Dts = BaseTables;
            string cond = JoinCond ?? "";
            if (!NotAddRcIdRel)
            {
                string[] dts = (BaseTables ?? "").Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray();
                for (int i = 1; i < dts.Length; i++)
                {
                    if (cond != "") cond += " " + GetErrMsg(6306) + " ";
                    cond += string.Format("[{0}].[ExcelServerRcId]=[{1}].[ExcelServerRcId]", dts[0], dts[i]);
                }
            }
            if (!string.IsNullOrEmpty(Filter))
                cond = cond == "" ? Filter : "(" + cond + ") " + GetErrMsg(6306) + " (" + Filter + ")";
            r.FilterCond = cond;
            r.UseIsNull = UseIsNull;
            r.IsDistinct = IsDistinct;
            r.FillManner.Clear();
            int i2 = 0;
            foreach (ESDBField f in Fields)
            {
                i2++;
                r.FillManner.Add(f.Id, f.Name, string.IsNullOrEmpty(f.Expr) ? f.Name : f.Expr, Enum_RuleFillOp.esFillOpSetVal,
                    CESEnum_OrdType.eOrderByNone, i2, false, f.BaseType, 0);
            }
            string spec = r.GetSpec_(st, replaceDtName, replaceFldNames);
            if (string.IsNullOrEmpty(spec))
            {
                ErrInfo.SetError(r.ErrInfo.ErrNumber, r.ErrInfo.ErrDescription);
                return false;
            }
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(spec);
            SelectStmt = doc.DocumentElement.GetAttribute("sql");
            ri = r.Rela;
            foreach (ESDBField f in Fields) f.RealName = f.Name;
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    /// <summary>The union of the tables in UnionDefine, each giving the view's fields by name.</summary>
    private bool GenUnion(ref ESType_RuleRelation ri)
    {
        if (UnionDefine == null || UnionDefine.Tables.Count == 0 || Fields.Count == 0)
        {
            SetErr(24204);
            return false;
        }
        string cols = string.Join(",", Fields.Select(f => SqlHelper.AddSquareBrackets(f.Name)));
        var parts = UnionDefine.Tables.Select(t => string.Format("select {0} from {1}", cols, SqlHelper.AddSquareBrackets(t)));
        SelectStmt = string.Join(UnionDefine.UnionAll ? " union all " : " union ", parts);
        ri = new ESType_RuleRelation();
        foreach (string t in UnionDefine.Tables) Pubfunc.f_appItemToList(t, ref ri.RelaDataTables, ",");
        foreach (ESDBField f in Fields) f.RealName = f.Name;
        return true;
    }

    /// <summary>The class the view is filed under when it is not yet known by id ("" when none is needed).</summary>
    public string ImportToClass_() => ClassId == 0 && !string.IsNullOrEmpty(ClassFullName) ? ClassFullName : "";

    /// <summary>After a committed save: the current ids and names (and fields) become the stored ones.</summary>
    public void OnSaved()
    {
        base.__n517a53d11601961337305597();
        m_oFieldDict.Clear();
        foreach (ESDBField f in Fields) m_oFieldDict[f.Name] = f;
    }

    internal override void __n517a53d11601961337305597() => OnSaved();
}
