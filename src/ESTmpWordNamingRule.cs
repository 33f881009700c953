/*
 * Holds a naming rule for created items and one for re-created items, each as a description and a
 * spec. BuildSpecsFromDesc rebuilds both specs from the descriptions by replacing table and field
 * names with ids. GetSpec_ returns the stored spec for a type, or the DefaultNotice pattern when
 * that spec is empty.
 */
using System;

/// <summary>
/// 临时变量命名规则对象
/// </summary>
public partial class ESTmpWordNamingRule
{

    #region 成员变量
    /// <summary>
    /// 临时创建命令规则表达式
    /// </summary>
    public string CreateNamingRuleSpec = "";
    /// <summary>
    /// 重建命名规则表达式
    /// </summary>
    public string ReCreateNamingRuleSpec = "";
    /// <summary>
    /// 临时创建命名规则描述
    /// </summary>
    public string CreateNamingRuleDesc = "";
    /// <summary>
    /// 重建命名规则描述
    /// </summary>
    public string ReCreateNamingRuleDesc = "";
    #endregion

    #region 构造函数
    /// <summary>
    /// 默认构造函数
    /// </summary>
    public ESTmpWordNamingRule()
    {
    }


    #endregion

    #region   成员函数

    /// <summary>
    /// 获取缺省方案
    /// </summary>
    /// <param name="type">命名规则类型</param>
    /// <returns>缺省方案</returns>
    public string DefaultNotice(CESEnum_TmpWordNamingRule type)
    {
        // Each default joins angle-bracket RulePubFunc tokens with hyphens. create uses
        // cst_SysVar_tmpName and cst_SysVar_currentDateTime, and reCreate adds cst_SysVar_RcId as
        // a third token. Any other type returns an empty string.
        string tmpNo = "";
        switch (type)
        {
            case CESEnum_TmpWordNamingRule.create:
                tmpNo = string.Format("<{0}>-<{1}>", RulePubFunc.cst_SysVar_tmpName, RulePubFunc.cst_SysVar_currentDateTime);
                break;
            case CESEnum_TmpWordNamingRule.reCreate:
                tmpNo = string.Format("<{0}>-<{1}>-<{2}>", RulePubFunc.cst_SysVar_tmpName, RulePubFunc.cst_SysVar_currentDateTime, RulePubFunc.cst_SysVar_RcId);
                break;
        }
        return tmpNo;
    }

	/// <summary>
	/// 获取对应的临时变量命名规则的规则表达式
	/// </summary>
	/// <param name="type">命名规则类型</param>
	/// <returns>命名规则表达式</returns>
    public string GetSpec_(CESEnum_TmpWordNamingRule type)
    {
        string spec = "";
        switch (type)
        {
            case CESEnum_TmpWordNamingRule.create:
                // A null or empty spec falls back to the default pattern.
                if (string.IsNullOrEmpty(CreateNamingRuleSpec))
                {
                    spec = DefaultNotice(type);
                }
                else
                {
                    spec = CreateNamingRuleSpec;
                }
                break;
            case CESEnum_TmpWordNamingRule.reCreate:
                if (string.IsNullOrEmpty(ReCreateNamingRuleSpec))
                {
                    spec = DefaultNotice(type);
                }
                else
                {
                    spec = ReCreateNamingRuleSpec;
                }
                break;
        }
        return spec;
    }


    /// <summary> 
    /// 将命名规则描述中的表名.字段名替换为表和字段的标识，生成命名规则表达式
    /// </summary>
    /// <param name="xLs">模板表集合</param>
    internal void BuildSpecsFromDesc(ESRtTables xLs)
    {
        // Reads the descriptions, not the current specs, so each call rebuilds both specs from
        // scratch. Example: a simple table named Case with Id 3 and a field Age with Id 7 turn
        // "<Case.Age>" into "<T3.F7>". Tokens of non-simple tables keep their names. An empty
        // description yields an empty spec, which GetSpec_ replaces with the default.
        string createSpec = CreateNamingRuleDesc;
        string reCreateSpec = ReCreateNamingRuleDesc;
        foreach (ESRtTable table in xLs)
        {
            if (table.Style == CESEnum_TabStyle.simple)
            {
                foreach (ESRtField field in table.Fields)
                {
                    createSpec = createSpec.Replace(string.Format("<{0}.{1}>", table.Name, field.Name), string.Format("<T{0}.F{1}>", table.Id, field.Id));
                    reCreateSpec = reCreateSpec.Replace(string.Format("<{0}.{1}>", table.Name, field.Name), string.Format("<T{0}.F{1}>", table.Id, field.Id));
                }
            }
        }
        CreateNamingRuleSpec = createSpec;
        ReCreateNamingRuleSpec = reCreateSpec;
    }
    #endregion
}
