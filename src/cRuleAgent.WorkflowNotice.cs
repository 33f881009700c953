using System.Collections.Generic;
using ObraVan;

public partial class cRuleAgent
{
    /// <summary>
    /// The workflow's variables of a notice (template name, task, case description, creator,
    /// deadline, users to do, committer; keys the cst_SysVar_* names), filled by the workflow before
    /// a notice text is made with aka; they take precedence over the user's system variables.
    /// </summary>
    public Dictionary<string, object> m_oWfVars => m_oUserInfoForUty;
    public Dictionary<string, object> ahu => m_oUserInfoForUty;
    public Dictionary<string, object> varBag => m_oUserInfoForUty;

    /// <summary>
    /// A notice text with its variables (&lt;{vTask}&gt;...) and the current record's fields
    /// (&lt;T3.F17&gt;) put in (see GetIndexSpec_); a notice without text gets the default text
    /// dflt, which also names the notice in the error raised when the text cannot be made.
    /// </summary>
    public string aka(string spec, string dflt) => string.IsNullOrEmpty(spec) ? dflt : GetIndexSpec_(spec, dflt);

    /// <summary>The SQL and parameters of a rule spec (see _pszParseSpec_), as the callers outside the agent name it.</summary>
    internal void aip(string specXml, ref string sql, ref cESParams ps, bool isRequest = false, bool bak = false,
        bool distinctFromSelf = true, IDBAccessor dba = null, Enum_RuleType ruleType = Enum_RuleType.eRuleQry)
        => _pszParseSpec_(specXml, ref sql, ref ps, isRequest, bak, distinctFromSelf, dba, ruleType);
    internal void AppendItemIpart_(string specXml, ref string sql, ref cESParams ps, bool isRequest = false, bool bak = false,
        bool distinctFromSelf = true, IDBAccessor dba = null, Enum_RuleType ruleType = Enum_RuleType.eRuleQry)
        => _pszParseSpec_(specXml, ref sql, ref ps, isRequest, bak, distinctFromSelf, dba, ruleType);
}

public partial class cRuleAgent
{
    /// <summary>Checks the rules' form tables for a run on data that is not the server's (see CheckRulesRtts).</summary>
    internal void ajr(cRules rules, Enum_DataIn dataIn) => CheckRulesRtts(rules, dataIn);

    /// <summary>Runs one rule of a rule set on the record (see ApplyRule_); false with the error in ErrInfo.</summary>
    internal bool ajt(cRuleBase rule, Enum_DataIn dataIn, ref IESRecordset recordSet, ref string rootBackupSpec, bool isInTrans = false, bool isUsedForWr = false)
        => ApplyRule_(rule, dataIn, ref recordSet, ref rootBackupSpec, isInTrans, isUsedForWr);

    /// <summary>Undoes what a rule did to the record rcId (its rollback SQL), on dba and in its transaction (see ExecRollbackSql).</summary>
    internal void ajz(IDBAccessor dba, string specXml, string rcId, bool bak = true) => ExecRollbackSql(dba, specXml, rcId, bak);

    /// <summary>A formula text with the variables and the record's fields put in (see GetIndexSpec_).</summary>
    public string AnswerExecRuleAndGetString(string spec, string errTag) => GetIndexSpec_(spec, errTag);
}
