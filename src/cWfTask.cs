using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// A task (step) of a workflow definition (ES_WfTask) with its deadline (ES_WftDeadline),
/// performers (ES_WftAuth and its scopes and roles), field rights (ES_WftFld), data transfer
/// (ES_WftDataTrans), joint conditions (ES_WftJointCond), rules (ES_WftRules) and notices
/// (ES_WftNotices). Filled and stored by cWorkflowRepo; the process engine reads it when it
/// routes work. TId_0 is the stored TId, so a renumbered task still finds its rows.
/// </summary>
[Serializable]
public class cWfTask : BOItem
{
    public int TId;
    public int TId_0;
    public int PId;
    public string RtId = "";
    public string RtName = "";
    public CESEnum_wfTaskType TType;
    public string TName = "";
    public string TDesc = "";
    public string ShapeName = "";
    public CESEnum_wftaskCoManner Flag;
    public bool IfReadOnly;
    public bool IfSendSms;
    public bool IfSendEmail;
    /// <summary>Stored in the CanReturn column.</summary>
    public CESEnum_wfTaskReturnType ReturnType;

    // A transfer task's target and an in-task's source share the PIdNew, RtIdNew and TIdNew columns.
    public int PIdNew;
    public string RtIdNew = "";
    public string RtNameNew = "";
    public int TIdNew;
    public string TNameNew = "";
    public int PIdFrom;
    public string RtIdFrom = "";
    public int TIdFrom;

    public bool IfJointData;
    public bool QuickOpen;
    public string SaveCaption = "";
    public string SavePrompt = "";
    /// <summary>Stored in the DelFlag column.</summary>
    public bool IfDel;
    /// <summary>Stored in the CommitByDataWriter column.</summary>
    public bool CommitByData;
    public bool CommitByDataExecRuleQry;
    public bool LogoutAfterCommit;
    public bool SaveRetData;
    public bool BackData;
    public bool NoTempSave;
    public bool PrtEnabled;
    public bool PrtReadEnabled;
    public bool CanBatchDealWi;
    public bool SubmitByMail;
    public bool OtherVisible;
    public int PrintTimes;
    public bool TodoUserCanDel;
    public bool SenderIsSelfAutoCommit;

    /// <summary>Comma lists of the tasks linked after and before this one (filled when a process is drawn).</summary>
    public string NextTIds = "";
    public string PrevTIds = "";
    public int NextCount => Count(NextTIds);
    public int PrevCount => Count(PrevTIds);

    public CESType_wftDeadLine DLType = new CESType_wftDeadLine();
    public cWftAuth Auth = new cWftAuth();
    public cWftFlds Flds = new cWftFlds();
    public cWftDataTrans DataTrans = new cWftDataTrans();
    public List<CESType_wftJointCond> JointConds = new List<CESType_wftJointCond>();
    public cWftRules Rules = new cWftRules();
    public cWftNotices Notices = new cWftNotices();

    /// <summary>News notices are sent when the task has a news notice.</summary>
    public bool IfSendNews => Notices.ContainsId((int)CESEnum_wftNoticeType.news);
    /// <summary>WeChat/DingTalk notices are sent when the task has such a notice.</summary>
    public bool IfSendWxAndDing => Notices.ContainsId((int)CESEnum_wftNoticeType.wxAndding);

    private static readonly Regex s_fldToken = new Regex(@"<T(\d+)\.F(\d+)>");

    /// <summary>
    /// The template tables and fields the notices refer to: the tokens &lt;T{RttId}.F{RtfId}&gt;
    /// of their titles and texts, as the references of type eRefInNoticeExp. The entry is there
    /// even without notices, so writing it clears references the task no longer has.
    /// </summary>
    public Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> GetNoticeRela()
    {
        var rela = new ESType_RuleRelation();
        foreach (CESType_wftNotice n in Notices)
        {
            foreach (Match m in s_fldToken.Matches((n.NoticeTitle ?? "") + " " + (n.NoticeSpec ?? "")))
            {
                Pubfunc.f_appItemToList(m.Groups[1].Value, ref rela.RelaRtts);
                Pubfunc.f_appItemToList(m.Groups[2].Value, ref rela.RelaRtfs);
            }
        }
        return new Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> { { Enum_DataRef_RefType.eRefInNoticeExp, rela } };
    }

    private static int Count(string list) => string.IsNullOrEmpty(list) ? 0 : list.Split(',').Length;
}
