using System;

/// <summary>
/// A memo (ES_TmpRmd): a reminder on the data of template RtId, checked on the schedule of task
/// TaskId. TriggerType 0 reminds by the date in template field RtfId (RmdTimeType 0: on the day;
/// otherwise RmdTimeNum days, hours or minutes ahead by RmdTimeUnit), 1 by the condition
/// TriggerCond. It is run as a query (Spec) over the template's fields (GetFlds), and Title and
/// Body are the texts sent. The m_old* members hold id, name and task as stored.
/// </summary>
public class cTmpRmd : cESQry
{
    public int RmdId;
    internal int m_oldRmdId;
    /// <summary>The memo's name, which is also the name its notices show.</summary>
    public string RmdName { get => Name; set => Name = value; }
    internal string m_oldRmdName = "";
    internal int m_oldTaskId;
    public string RtId = "";
    public int TriggerType;
    public int RtfId;
    public string Cond = "";
    public string Expr = "";
    public string TriggerCond = "";
    public string TriggerExpr = "";
    public int RmdTimeType;
    public int RmdTimeNum;
    public int RmdTimeUnit;
    public DateTime RmdTimeVal;
    public string Title = "";
    public string Body = "";
    /// <summary>Whether the memo's task is enabled (ES_v_TmpRmd.Enable).</summary>
    public bool Enable;

    /// <summary>The fields the memo's query reads: every field of the template's tables, by template field id.</summary>
    public void GetFlds(CESTypeConnState st)
    {
        var repo = new ESRtTableRepo();
        repo.Connect(st);
        ESRtTables tables = repo.GetAll(new CESType_FilterRtTable { RtId = RtId });
        if (tables == null) throw new ESProgException(repo.ErrDescription, repo.ErrNumber);
        Flds.Clear();
        foreach (ESRtTable t in tables)
            foreach (ESRtField f in t.Fields)
                AddFld(new cESQryFld
                {
                    FldId = f.Id, FldName = f.Name, RealName = f.RealName, DtId = t.DtId, BaseType = f.BaseType, Alias = f.Alias,
                    OrdType = f.OrdType, Hidden = f.Hidden, SpecialBaseType = f.SpecialBaseType, DataFormat = f.DataFormat
                });
    }

    /// <summary>After a committed save: the current id, name and task become the stored ones.</summary>
    internal override void __n517a53d11601961337305597()
    {
        base.__n517a53d11601961337305597();
        m_oldRmdId = RmdId;
        m_oldRmdName = RmdName;
        m_oldTaskId = TaskId;
    }
}
