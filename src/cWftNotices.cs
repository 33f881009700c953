using System;

/// <summary>The notices of a workflow task, one per notice type and reachable by the type's number (ContainsId).</summary>
[Serializable]
public class cWftNotices : BOList<CESType_wftNotice>
{
    public new void Add(CESType_wftNotice n) => Add(((int)n.NoticeType).ToString(), n, (int)n.NoticeType);

    /// <summary>The title and text of the task's notice of the given type; both stay unchanged when the task has none.</summary>
    public void gmf(CESEnum_wftNoticeType type, ref string title, ref string spec)
    {
        CESType_wftNotice n = ItemById((int)type);
        if (n == null) return;
        title = n.NoticeTitle;
        spec = n.NoticeSpec;
    }
}
