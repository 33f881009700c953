/*
 * Models workflow connection lines, per-task role and authorization-scope lists and deadline
 * settings, and moves them to and from XML. cWfLinks keys links by ShapeName and keeps removed
 * links in a separate dictionary keyed "TId,TTId". Export writes names rather than ids, and import
 * resolves them back: role names through ESRoles, department full names through ESDepts and field
 * names through ESRtTables.FindFld, dropping entries that cannot be resolved. Link import merges
 * into the existing list, updating links with a matching shape name in place and removing links
 * absent from the XML.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Xml;

/// <summary>
/// 流程连接线对象
/// </summary>
public class cWfLink
{
    public int PId;         //所属流程编号
    public int TId;         //源头任务编号
    public int TTId;        //目标任务编号
    public bool HasExp;     //启用条件表达式
    public bool Exist;      //连接线是否存在
    public CESEnum_wfJointType JointType;       //<会签统计类型>
    public int JointNum;                        //<会签时的数量>
    public CESEnum_wfJointNumType JointNumType; //<会签数量类型>

    /// <summary>
    /// 路径编号
    /// </summary>
    public int RouteId { get; internal set; }
    /// <summary>
    /// 退回来的目标路径编号
    /// </summary>
    public int RouteId_0 { get; internal set; }
 
    /// <summary>
    /// 图形名称
    /// </summary>
    public string ShapeName = "";

    /// <summary>
    /// 源头任务名称
    /// </summary>
    public string FromTaskName = "";
    /// <summary>
    /// 目标任务名称
    /// </summary>
    public string ToTaskName = "";
    /// <summary>
    /// 连接条件描述（用于显示）
    /// </summary>
    public string ExpDesc = "";
    /// <summary>
    /// 连接条件规格（详细规定连接条件，供发送者自动计算使用）
    /// <br/> (TokenType,Oparater,Value(,logic)) (TokenType,Oparater,Value(, logic)).
    /// <br/> HasExp 连接条件活动性：1 表达式启用(默认) 0 缺省，用户选择下一步骤
    /// </summary>
    public string ExpSpec = "";
    /// <summary>
    /// 连接规则描述
    /// </summary>
    internal string _ExpDesc = "";
    /// <summary>
    /// 工作步骤（连接线）的描述
    /// </summary>
    public string LinkDesc = "";
    /// <summary>
    /// 规则参数
    /// </summary>
    internal string _ruleArgs = "";
    /// <summary>The fields the link's expression reads (ES_WfLink.Rtfs), a comma list of RtfIds.</summary>
    internal string glg = "";
    /// <summary>The RtId of the link's workflow.</summary>
    internal string glh = "";

    /// <summary>
    /// Only display and countersign attributes are written; PId, TId, TTId, RouteId, ExpSpec and
    /// rule arguments are not, so they survive an import only when cWfLinks.FromXmlElement updates
    /// an existing link with the same shape name.
    /// </summary>
    internal XmlElement ToXmlElement(XmlDocument xmlDoc)
    {
        try
        {
            XmlElement node;
            node = xmlDoc.CreateElement("Link");
            node.SetAttribute("hasExp", HasExp ? "1" : "0");
            node.SetAttribute("expDesc", ExpDesc);
            node.SetAttribute("JointType", ((int)JointType).ToString());
            node.SetAttribute("JointNum", JointNum.ToString());
            node.SetAttribute("JointNumType", ((int)JointNumType).ToString());
            node.SetAttribute("FromTaskName", FromTaskName);
            node.SetAttribute("ToTaskName", ToTaskName);
            node.SetAttribute("shapeName", ShapeName);
            node.SetAttribute("LinkDesc", LinkDesc);
            return node;
        }
        catch (Exception e)
        {
            throw e;
        }
        
    }

    /// <summary>
    /// A missing attribute falls back to 0 or "", any nonzero hasExp means true, and fields absent
    /// from the XML keep their current values.
    /// </summary>
    internal void FromXmlElement(XmlElement elem)
    {
        HasExp = Pubfunc.getNodeAttr(elem, "hasExp", 0) != 0;
        ExpDesc = Pubfunc.getNodeAttr(elem, "expDesc", "");
        JointType = (CESEnum_wfJointType)Pubfunc.getNodeAttr(elem, "JointType", 0);
        JointNum = Pubfunc.getNodeAttr(elem, "JointNum", 0);
        JointNumType = (CESEnum_wfJointNumType)Pubfunc.getNodeAttr(elem, "JointNumType", 0);
        FromTaskName = Pubfunc.getNodeAttr(elem, "FromTaskName", "");
        ToTaskName = Pubfunc.getNodeAttr(elem, "ToTaskName", "");
        ShapeName = Pubfunc.getNodeAttr(elem, "shapeName", "");
        LinkDesc = Pubfunc.getNodeAttr(elem, "LinkDesc", "");
    }

}

public class cWfLinks : BOList<cWfLink>
{
	/// <summary>
	/// 已删除的连接线，key为 tid,ttid
	/// </summary>
    public Dictionary<string, cWfLink> Deleted
    {
        get { return glo; }
        
    }
    public void Add(cWfLink item)
    {
        // Links are keyed by ShapeName, the key that FromXmlElement uses to match XML elements to
        // existing links.
        this.Add(item.ShapeName, item, item.RouteId);
    }

    public int DelCount()
    {
        return glo.Count;
    }

    public void RemoveDel(string key)
    {
        glo.Remove(key);
    }

    /// <summary>
    /// Returns null for an unknown key instead of throwing.
    /// </summary>
    public cWfLink DelItem(string key)
    {
        cWfLink result = null;
        if (glo.ContainsKey(key))
        {
            result = glo[key];
        }
        return result;
    }

    public bool AddDelRoute(cWfLink r)
    {
        /*在删除从rcinfo中读入的route时，
        其中被删除的route并不需要保存在列表中，
        这样，保存时会出现错误：提供的key对于dictionary中存在的元素不存在。
        所以，将被删除的route存入另一个dictionary中 */
        string cst_DelKey = r.TId.ToString() + "," + r.TTId.ToString();
        // The key joins source and target task ids, for example TId 3 and TTId 7 give "3,7".
        // Dictionary.Add throws ArgumentException if that pair is already recorded.
        glo.Add(cst_DelKey, r);
        return true;
    }


    internal XmlElement ToXmlElement(XmlDocument xmlDoc)
    {
        try
        {
            XmlElement linksNode;
            linksNode = xmlDoc.CreateElement("Links");
            foreach (cWfLink link in this)
            {
                linksNode.AppendChild(link.ToXmlElement(xmlDoc));
            }
            return linksNode;
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    /// <summary>Reads the Links element of an imported workflow (see FromXmlElement).</summary>
    internal void glq(XmlElement elem) => FromXmlElement(elem);

    /// <summary>
    /// Each Link element updates the link with the same shapeName, or a new one. The existing link
    /// is removed, updated and added again, so fields that the XML does not carry are kept. A
    /// second pass then removes every link that has no Link element with its shapeName.
    /// </summary>
    internal void FromXmlElement(XmlElement elem)
    {
        string shapeName = "";
        cWfLink link = null;
        foreach (XmlElement linkNode in elem.ChildNodes)
        {
            shapeName = Pubfunc.getNodeAttr(linkNode, "shapeName", "");
            if (ContainsKey(shapeName))
            {
                link = Item(shapeName);
                Remove(shapeName);
            }
            else
            {
                link = new cWfLink();
            }
            link.FromXmlElement(linkNode);
            Add(link);
        }
        // Keys are collected first and removed afterwards, because removing inside the foreach
        // would change the list while it is being enumerated.
        List<string> keys = new List<string>();
        XmlNode nextNode = null;
        foreach (cWfLink link2 in this)
        {
            nextNode = elem.SelectSingleNode(String.Format("Link[@shapeName='{0}']", link2.ShapeName));
            if (nextNode == null)
            {
                keys.Add(link2.ShapeName);
            }
        }
        foreach (string key in keys)
        {
            this.Remove(key);
        }
    }

    private Dictionary<string, cWfLink> glo = new Dictionary<string, cWfLink>();        //已删除的route集合
}

/// <summary>
/// 限期时长类型
/// </summary>
public class CESType_wftDeadLine
{
    /// <summary>
    /// 指示是否需要预警提醒
    /// </summary>
    public CESEnum_wfdlType IfDeadLine;
    public CESEnum_wftimeUnit TdUnit;   //如果非空则不使用DlDate,将TdNum转换为小时,内部转换小时,分钟,秒等
    public int TdNum;
    public int DlDay;                   //DlDate某些特定值,DlWday中置.不用则为空(wtdtType为wtdtDate时)
    public int DlWk;                    //DlWday中置.不用则为空(wtdtType为wtdtDate时)
    public System.DateTime DlTime;      //时间为1/1/1。不用则为空(wtdtType为wtdtDate时)
    /// <summary>
    /// 如何进行提醒
    /// </summary>
    public CESEnum_wfrmdManner IfRemind;
    /// <summary>
    /// 提前提醒时长的单位
    /// </summary>
    public CESEnum_wftimeUnit RmdUnit;
    /// <summary>
    /// 提醒提前多长时间
    /// </summary>
    public int RmdNum;
    /// <summary>
    /// 再次提醒的单位
    /// </summary>
    public CESEnum_wftimeUnit ReUnit;
    /// <summary>
    /// 再次提醒的间隔
    /// </summary>
    public int ReNum;
    /// <summary>
    /// 是否发送邮件提醒
    /// </summary>
    public bool RemindWithMail;
    /// <summary>
    /// 是否自动到期提交（自动脱离工作项）
    /// </summary>
    public bool AutoCommit;

    /// <summary>
    /// true: 自动到期提交需要进行规则检查;false:直接提交
    /// </summary>
    public bool AutoCommitExecRuleQry;
    /// <summary>
    /// 计算时使用的表单内日期字段名，为被处理表单的日期类型字段
    /// </summary>
    public string DlFldName = "";
    /// <summary>
    /// 计算时使用的表单内DataTable名称
    /// </summary>
    public string DlDtName = "";
    /// <summary>
    /// 告警规则表单编号
    /// </summary>
    public int DlRtfId;
    /// <summary>
    /// 是否限制有效提醒时间范围
    /// </summary>
    public bool IfRmdTime;
    /// <summary>
    /// 提醒有效时间开始
    /// </summary>
    public DateTime RmdStartTime;
    /// <summary>
    /// 提醒有效时间结束
    /// </summary>
    public DateTime RmdEndTime;
}

/// <summary>
/// Export writes only RoleName, DeptScope and DeptNames, and cWftRoles.FromXmlElement rebuilds
/// RoleId and DeptIds from those names.
/// </summary>
public class CESType_wftRole
{
    public int RoleId;                          //工作岗位编号
    public CESEnum_wfDeptScope DeptScope;       //部门范围
    public string DeptIds = "";                 //指定部门范围的部门编号列表
    public string DeptNames = "";               //指定部门范围的部门名称列表
    public string RoleName = "";
}

public class cWftRoles : BOList<CESType_wftRole>
{
    public void Add(CESType_wftRole item)
    {
        // The key here is the RoleId as text, while FromXmlElement adds items under RoleName.
        this.Add(item.RoleId.ToString(), item, 0);
    }

    internal XmlElement ToXmlElement(XmlDocument xmlDoc)
    {
        try
        {
            XmlElement rolesNode = xmlDoc.CreateElement("Roles");
            // An empty list still gives an empty Roles element.
            if (Count == 0)
            {
                return rolesNode;
            }
            XmlElement node = null;
            foreach (CESType_wftRole role in this)
            {
                node = xmlDoc.CreateElement("Role");
                rolesNode.AppendChild(node);
                node.SetAttribute("RoleName", role.RoleName);
                node.SetAttribute("DeptScope", ((int)role.DeptScope).ToString());
                node.SetAttribute("DeptNames", role.DeptNames);
            }
            return rolesNode;
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    /// <summary>
    /// The list is cleared and rebuilt, and roles whose name is not in roles are dropped. Each
    /// matched name is appended to roleDisp, the form that cWftAuthScopes.FromXmlElement takes for
    /// job scopes.
    /// </summary>
    internal void FromXmlElement(XmlElement elem, ref string roleDisp, ESRoles roles,
        ESDepts depts)
    {
        this.Clear();
        CESType_wftRole role2 = null;
        string name = "";
        string strDeptNames = "";
        string[] deptArr = null;
        foreach (XmlElement node in elem.ChildNodes)
        {
            role2 = new CESType_wftRole();
            name = Pubfunc.getNodeAttr(node, "RoleName", "");
            if (roles.ContainsKey(name))
            {
                Pubfunc.f_appItemToList(name, ref roleDisp, ",", false);
                role2.RoleName = name;
                role2.RoleId = roles.Item(name).Id;
                strDeptNames = Pubfunc.getNodeAttr(node, "DeptNames", "");
                if (!string.IsNullOrEmpty(strDeptNames))
                {
                    deptArr = strDeptNames.Split(',');
                    // Each department name is matched against FullName in depts; the first match
                    // wins and unmatched names are dropped, keeping DeptIds and DeptNames aligned.
                    // Example: "Sales,Unknown" with only Sales present gives one id and DeptNames
                    // "Sales".
                    for (int i = 0; i < deptArr.Length; i++)
                    {
                        foreach (ESDept dept in depts)
                        {
                            if (dept.FullName == deptArr[i])
                            {
                                Pubfunc.f_appItemToList(dept.Id.ToString(),
                                    ref role2.DeptIds, ",", false);
                                Pubfunc.f_appItemToList(dept.FullName,
                                    ref role2.DeptNames, ",", false);
                                break;
                            }
                        }
                    }
                }
                role2.DeptScope = (CESEnum_wfDeptScope)Pubfunc.getNodeAttr(node,
                    "DeptScope", 0);
                // An assigned-department scope with no department resolved falls back to no limit
                // instead of keeping an empty department list.
                if (role2.DeptScope == CESEnum_wfDeptScope.AssignedDept 
                    && string.IsNullOrEmpty(role2.DeptIds))
                {
                    role2.DeptScope = CESEnum_wfDeptScope.NoLimitDept;
                }

                this.Add(role2.RoleName, role2, 0);
            }
        }
    }
}

public class CESType_wftAuthScope
{
    public CESEnum_wfScopeType ScopeType;   //授权范围类型
    public CESEnum_wfMean RtfMeaning;       //字段含义
    public CESEnum_wftActorType ActorType;  //工作岗位类型
    public string Relation = "";            //人员逻辑关系
    public string RtfIds = "";              //字段编号列表[","分割]
    public string RoleDisp = "";            //角色显示名称
    public string RtfNames = "";            //字段名称列表[","分割]
    public string UserIds = "";             //用户编号列表
}

public class cWftAuthScopes : BOList<CESType_wftAuthScope>
{
    public void Add(CESType_wftAuthScope item)
    {
        // The key is the numeric ScopeType.
        this.Add(((int)item.ScopeType).ToString(), item, 0);
    }

    internal XmlElement ToXmlElement(XmlDocument xmlDoc)
    {
        try
        {
            XmlElement authScopesNode = xmlDoc.CreateElement("AuthScopes");
            XmlElement node = null;
            foreach (CESType_wftAuthScope authScope in this)
            {
                node = xmlDoc.CreateElement("AuthScope");
                authScopesNode.AppendChild(node);
                node.SetAttribute("ScopeType", ((int)authScope.ScopeType).ToString());
                // Only the attributes of the scope's own type are written; a job scope writes just
                // ScopeType because import takes its roles from roleDisp.
                if (authScope.ScopeType == CESEnum_wfScopeType.byField)
                {
                    node.SetAttribute("rtfNames", authScope.RtfNames);
                    node.SetAttribute("rtfMeaning", ((int)authScope.RtfMeaning).ToString());
                }
                else if (authScope.ScopeType == CESEnum_wfScopeType.Actor)
                {
                    node.SetAttribute("ActorType", ((int)authScope.ActorType).ToString());
                    node.SetAttribute("relation", authScope.Relation);
                }
                else if (authScope.ScopeType == CESEnum_wfScopeType.User)
                {
                    node.SetAttribute("UserIds", authScope.UserIds);
                }
            }
            return authScopesNode;
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    /// <summary>
    /// The list is cleared and rebuilt, and an entry is added only when it has content. A job scope
    /// needs a non-empty roleDisp, and a byField scope needs at least one resolved field. Actor and
    /// User scopes are always added, and other types never are.
    /// </summary>
    internal void FromXmlElement(XmlElement elem, string roleDisp, ESRtTables rts)
    {
        this.Clear();
        CESType_wftAuthScope item = null;
        string[] rtfArr = null;
        string strRtfNames = "";
        bool ifAdd = false;
        string name1 = "";
        string name2 = "";
        ESRtField rtf;
        foreach (XmlElement node in elem.ChildNodes)
        {
            item = new CESType_wftAuthScope();
            item.ScopeType = (CESEnum_wfScopeType)Pubfunc.getNodeAttr(
                node, "ScopeType", 0);
            ifAdd = false;
            switch (item.ScopeType)
            {
                case CESEnum_wfScopeType.job:
                    if (!string.IsNullOrEmpty(roleDisp))
                    {
                        item.RoleDisp = roleDisp;
                        ifAdd = true;
                    }
                    break;
                case CESEnum_wfScopeType.Actor:
                    item.ActorType = (CESEnum_wftActorType)Pubfunc.getNodeAttr(node,
                        "ActorType", 0);
                    item.Relation = Pubfunc.getNodeAttr(node, "relation", "");
                    ifAdd = true;
                    break;
                case CESEnum_wfScopeType.byField:
                    // Takes either a DTName attribute with a single rtfName or an rtfNames list;
                    // both give "table.field" items. Example: DTName "Main" and rtfName "Amount"
                    // give "Main.Amount".
                    if (node.Attributes.GetNamedItem("DTName") != null)
                    {
                        strRtfNames = node.Attributes.GetNamedItem("DTName").Value + "." + Pubfunc.getNodeAttr(node, "rtfName", "");
                    }
                    else
                    {
                        strRtfNames = Pubfunc.getNodeAttr(node, "rtfNames", "");
                    }

                    if (!string.IsNullOrEmpty(strRtfNames))
                    {
                        rtfArr = strRtfNames.Split(',');
                        for (int i = 0; i < rtfArr.Length; i++)
                        {
                            // Each item is split at "." into name1 and name2 and looked up with
                            // FindFld. Unresolved fields are dropped, so RtfIds and RtfNames keep
                            // matching positions.
                            Pubfunc.SplitStr(rtfArr[i], ".", ref name1, ref name2);
                            rtf = rts.FindFld(name1, name2);
                            if (rtf != null)
                            {
                                Pubfunc.f_appItemToList(rtf.Id.ToString(), ref item.RtfIds, ",", false);
                                Pubfunc.f_appItemToList(rtfArr[i], ref item.RtfNames, ",", false);
                            }
                        }
                        // rtfMeaning is read only when the field list is non-empty.
                        item.RtfMeaning = (CESEnum_wfMean)Pubfunc.getNodeAttr(node,
                            "rtfMeaning", 0);
                    }
                    ifAdd = !string.IsNullOrEmpty(item.RtfIds);
                    break;
                case CESEnum_wfScopeType.User:
                    item.UserIds = Pubfunc.getNodeAttr(node, "UserIds", "");
                    ifAdd = true;
                    break;
            }
            if (ifAdd)
            {
                this.Add(item);
            }
        }
    }
}
