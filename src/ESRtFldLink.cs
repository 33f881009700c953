/*
 * Holds a field's link setup: the target rule or URL, the parameters, the open mode and a
 * condition. ESRtFldLinks collects them and, for optional-rule links, builds one expression that
 * chooses the target rule; chx turns it into a spec through a simple query rule.
 */
using System;

/// <summary>
/// Link形式的内置人工外部数据获取配置信息
/// </summary>
public class ESRtFldLink
{
    internal string chw = "";
    /// <summary>LinkPara with its field ids written as table.field names (filled for an export).</summary>
    public ref string LinkParaDesc => ref chw;
    public CESEnum_linkOpenType LinkEditMode;
    public bool LinkIgnoreFill;
    public string LinkRtId = "";
    public string LinkRtName = "";
    public bool CheckAuth;
    /// <remarks>打开后，关闭当前报告</remarks>
    public bool CloseOriCase;

    public string LinkToUrl = "";
    public string LinkToUrlDesc = "";

    public string LinkPara = "";
    public string OpCond = "";
    public ESRtFldLink() { }
}

public class ESRtFldLinks : BOList<ESRtFldLink>
{
    public Enum_LinkType LinkType;

    public string OpCond()
    {
        // Only optional-rule link lists produce a condition; any other type, or an empty list,
        // gives "".
        if (LinkType != Enum_LinkType.eLinkOptionalRt || Count == 0)
            return "";

        string sOpCond = "";
        string LastOpCond = "";
        foreach (ESRtFldLink v in this)
        {
            // A link with no condition is the fallback and goes last; if several have none, the
            // last one wins. For example, (c1,R1) and ("",R2) give "c1,'R1'" plus ",'R2'", wrapped
            // in GetErrMsg(6450) and parentheses.
            if (string.IsNullOrEmpty(v.OpCond))
            { //必须唯一
                LastOpCond = v.LinkRtId;
                continue;
            }
            Pubfunc.f_appItemToList(v.OpCond + ",'"+v.LinkRtId+"'", ref sOpCond);
        }
        if(!string.IsNullOrEmpty(LastOpCond))
        {
            sOpCond += ",'" + LastOpCond+"'";
        }

        sOpCond = GetErrMsg(6450)+"(" + sOpCond + ")";
        return sOpCond;
    }

    internal string chx(CESTypeConnState st, string rtId, int fldId, ref ESType_RuleRelation rltRuleRela, string LocToSrv_Td = "", string LocToSrv_Base = "")
    {
        // With no condition there is nothing to describe, so it returns "" and leaves rltRuleRela
        // untouched.
        string condExp = OpCond();
        if (string.IsNullOrEmpty(condExp))
        {
            return "";
        }
        cRuleQry rs = new cRuleQry();
        rs.RuleType = Enum_RuleType.eRuleQrySimple;
        rs.RtId = rtId;
        rs.FillManner.Clear();
        // A single fill entry for the field, named "F" plus its Id, carries the condition so the
        // simple query rule can produce its spec.
        rs.FillManner.Add(fldId, "F"+fldId, condExp, Enum_RuleFillOp.esFillOpSetVal);
        string condspec = "";

        condspec = rs.GetSpec_(st, LocToSrv_Td, LocToSrv_Base);
        if (string.IsNullOrEmpty(condspec))
        {
            throw new Exception(rs.ErrDescription);
        }
        // Replaces the caller's relation rather than merging into it.
        rltRuleRela = rs.Rela;

        return condspec;
    }
}
