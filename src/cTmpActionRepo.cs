/*
 * Stores the actions attached to a template, one ES_TmpAction row per action, keyed by RtId. Save
 * replaces every row for an RtId in one transaction, and GetList reads them back. ToXml and
 * FromXml export and import the actions; on export, ids that only have meaning in the current
 * database (field ids, template ids, rule ids, operation group ids) become names, and on import
 * those names are resolved back to ids. Each lookup list is loaded at most once per call, and any
 * action whose reference cannot be resolved is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;
using ESCore;


public class cTmpActionRepo:BOSet
{
    public cTmpActionRepo() {
        Init_();
    }
    
    #region 模板
    protected override void GetBO_()
    {
        throw new NotImplementedException();
    }

    protected override void SetBO_()
    {
        throw new NotImplementedException();
    }

    protected override void Init_()
    {
        SetMainTable("ES_TmpAction", "", "", "", "", "");
        AddFldInMain("RtId", ESDataTypes.Text, "", "", 20, false);
        AddFldInMain("SheetName", ESDataTypes.Text, "", "", 256, false);
        AddFldInMain("ObjId", ESDataTypes.Number, "", "", 0, false);
        AddFldInMain("ObjType", ESDataTypes.Number, "", "", 0, false);
        AddFldInMain("Type", ESDataTypes.Number, "", "", 0, false);
        AddFldInMain("Target", ESDataTypes.Text, "", "", 500);
        AddFldInMain("JumpType", ESDataTypes.Number, "", "", 0, false);
        AddFldInMain("TriggerLink", ESDataTypes.Number, "", "", 0, false);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, "", "", 0);
    }
    #endregion 模板

    /// <summary>
    /// Maps each loaded row to a TmpAction; TriggerLink is stored as 1 for true and 0 for false.
    /// </summary>
    List<TmpAction> mGetMainTableActs() {
        List <TmpAction> acts= new List<TmpAction>();
        TmpAction act = null;
        for (int i=0; i < MainTable.RecordNum; i++) {
            act = new TmpAction(); 
            act.SheetName = MainTable.GetFldValue<string>("SheetName",i);
            act.ObjId = MainTable.GetFldValue<int>("ObjId",i);
            act.ObjType = (CESEnum_TmpActObjType)MainTable.GetFldValue<int>("ObjType",i);
            act.Type = (CESEnum_TmpActType)MainTable.GetFldValue<int>("Type",i);
            act.Target=MainTable.GetFldValue<string>("Target",i);
            act.JumpType = (CESEnum_TmpActJumpType)MainTable.GetFldValue<int>("JumpType", i);
            act.TriggerLink = (MainTable.GetFldValue<int>("TriggerLink", i) == 1);
            acts.Add(act);
        }
        return acts;
    }

    /// <summary>
    /// Writes action i into row i, stamping every row with the same rtId.
    /// </summary>
    void mSetMainTableActs(string rtId,List<TmpAction> acts) {
        TmpAction act=null;
        for(int i=0;i<acts.Count;i++) {
            act=acts[i];
            MainTable.SetFldValue("RtId", rtId, i);
            MainTable.SetFldValue("SheetName", act.SheetName, i);
            MainTable.SetFldValue("ObjId", act.ObjId, i);
            MainTable.SetFldValue("ObjType", (int)act.ObjType, i);
            MainTable.SetFldValue("Type", (int)act.Type, i);
            MainTable.SetFldValue("Target", act.Target, i);
            MainTable.SetFldValue("JumpType", (int)act.JumpType, i);
            MainTable.SetFldValue("TriggerLink", (act.TriggerLink ? 1 : 0), i);
        }
    }

    /// <summary>
    /// Returns null both when the base GetList fails and when an exception is caught; an RtId with
    /// no actions gives an empty list.
    /// </summary>
    public List<TmpAction> GetList(string rtId) {
        ClearValues();

        try {
            MainTable.SetFilter("RtId", rtId, "=");

            if (!GetList(true, false))
                return null;

            List<TmpAction> acts = mGetMainTableActs();

            return acts;
        }
        catch (Exception ex) {
            SetErr("Error in cTmpActionRepo.GetActions: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    public bool Save(string rtId,List<TmpAction> acts) {
        ClearValues();
        bool blTrans = false;
        try {
            BeginTrans(ref blTrans);
            
            // Every stored action of this RtId is deleted before the new list is added, so the
            // list passed in replaces the stored one instead of merging with it.
            MainTable.SetFilter("RtId", rtId, "=");
            Delete(true, true, true);

            mSetMainTableActs(rtId, acts);
            if (!Add())
                ThrowError(MainTable.ErrInfo);

            return CommitTrans(ref blTrans);
        }
        catch (Exception ex) {
            SetErr("Error in cTmpActionRepo.SaveAction: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally {
            EndTrans(blTrans);
        }
    }

    //生成"<TmpAction><Item/>...<Item/></TmpAction>"的xml节点
    public string ToXml(string rtId) {
        // GetList returns null on failure; that case, like an empty list, yields null instead of
        // an empty element.
        List<TmpAction> acts = GetList(rtId);
        if (acts == null || acts.Count == 0)
            return null;

        // Items are built on a detached XmlElement; its OuterXml is returned as a string without
        // the element being added to the document.
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        System.Xml.XmlElement xmlActions = doc.CreateElement("TmpAction");

        List<ESRtField> flds = null;
        cTmpRepo rcTmpRepo = null;
        cRules rcRuleRepo = null;
        List<cTmpOpGroup> rcOpGrpRepo = null;

        foreach (TmpAction act in acts) {
            System.Xml.XmlElement xmlAction = doc.CreateElement("Item");

            xmlAction.SetAttribute("ObjType", ((int)act.ObjType).ToString());
            xmlAction.SetAttribute("Type", ((int)act.Type).ToString());
            xmlAction.SetAttribute("Trigger", ((int)act.Trigger).ToString());
            xmlAction.SetAttribute("SheetName", act.SheetName);

            if (act.ObjType == CESEnum_TmpActObjType.Fld) {
                //字段. 此处存储ObjName而不是ObjId, 因为其他库的字段ID与本库中的字段ID刚好重合的可能性很大
                if (flds == null) {
                    // The fields of all tables for this RtId are loaded once and shared with the
                    // Link branch below.
                    ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                    rtTableRepo.Connect(st);
                    ESRtTables rtTables = rtTableRepo.GetRtTablesOnRt(rtId, true);
                    flds = new List<ESRtField>();
                    foreach (ESRtTable rtTable in rtTables)
                        flds.AddRange(rtTable.Fields.ToList());
                }
                // An action whose field id is not among these fields is left out of the XML
                // entirely.
                ESRtField fld = flds.Find(b=>b.Id==act.ObjId);
                if (fld == null)
                    continue;
                xmlAction.SetAttribute("ObjName", fld.FullName); 
            }
            else {
                xmlAction.SetAttribute("ObjId", act.ObjId.ToString());
            }

            xmlAction.SetAttribute("SheetName", act.SheetName);

            if (act.Type == CESEnum_TmpActType.NewCase) {
                if (rcTmpRepo == null) {
                    rcTmpRepo=new cTmpRepo();
                    rcTmpRepo.Connect(st);
                }
                // For NewCase, Target holds a template id; it is looked up by id and replaced with
                // that template's RtName.
                cTmp rTmp = rcTmpRepo.GetOne(act.Target, CESEnum_KeyName.esById, false, false);
                if (rTmp == null) //IWItemEditor_2014019开发的数据库中未指定被用来生成案件的模板导入到IWItemEditor_20140120会出现这种情况
                    continue;

                act.Target = rTmp.RtName;
            }
            else if (act.Type == CESEnum_TmpActType.Rule) {
                if (rcRuleRepo == null) {
                    cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
                    ruleRepo.Connect(st);
                    // Rules are loaded once, limited to this RtId, and indexed by rule id.
                    rcRuleRepo = ruleRepo.GetAll(new CESType_FilterRule() { rtIds = rtId });
                }
                if (!rcRuleRepo.ContainsKey(act.Target))
                    continue;

                act.Target = rcRuleRepo.Item(act.Target).RuleName;
            }
            else if (act.Type == CESEnum_TmpActType.OpGrp) {
                if (rcOpGrpRepo == null) {
                    cTmpOpGroupRepo tmp = new cTmpOpGroupRepo();
                    tmp.Connect(st);
                    // Operation groups of this RtId are loaded once; Target is compared with the
                    // group id as text.
                    rcOpGrpRepo = tmp.GetAll(rtId, 0);
                }
                cTmpOpGroup rOpGrp = rcOpGrpRepo.Find(b=>b.OpGroupId.ToString()==act.Target);
                if (rOpGrp == null)
                    continue;
                act.Target = rOpGrp.OpGroupName;
            }
            else if (act.Type == CESEnum_TmpActType.Link) {
                if (act.JumpType == CESEnum_TmpActJumpType.ToField) {
                    if (flds == null) {
                        ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                        rtTableRepo.Connect(st);
                        ESRtTables rtTables = rtTableRepo.GetRtTablesOnRt(rtId, true);
                        flds = new List<ESRtField>();
                        foreach (ESRtTable rtTable in rtTables)
                            flds.AddRange(rtTable.Fields.ToList());
                    }
                    // For a jump to a field, Target holds a numeric field id; a non-numeric Target
                    // makes int.Parse throw, and ToXml has no catch. The field's full name goes
                    // into TargetFieldName, while Target keeps the id.
                    ESRtField fld = flds.Find(b=>b.Id == int.Parse(act.Target));
                    if (fld == null)
                        continue;
                    xmlAction.SetAttribute("TargetFieldName", fld.FullName);
                }
            }
            // Target holds the name written by the branches above, or the stored value for other
            // action types.
            xmlAction.SetAttribute("Target", act.Target);
            
            xmlActions.AppendChild(xmlAction);
        }

        return xmlActions.OuterXml;
    }

    //从"<TmpAction><Item/>...<Item/></TmpAction>"的xml节点取数据删除再插入
    public bool FromXml(System.Xml.XmlElement node, string rtId) {
        List<TmpAction> acts = new List<TmpAction>();

        List<ESRtField> flds = null;
        cTmpRepo rcTmpRepo = null;
        cRules rcRuleRepo = null;
        List<cTmpOpGroup> rcOpGrpRepo = null;

        System.Xml.XmlElement xmlAction;
        // Only direct Item children of the node are read.
        foreach (System.Xml.XmlElement item in node.SelectNodes("./Item")) {
            xmlAction = item;
            cRuleBase rRule = null;
            cTmpOpGroup rOpGrp = null;

            TmpAction act = new TmpAction();
            // A missing or non-numeric ObjType, Type or Trigger attribute makes int.Parse throw,
            // and FromXml has no catch.
            act.ObjType = (CESEnum_TmpActObjType)int.Parse(xmlAction.GetAttribute("ObjType"));
            act.Type = (CESEnum_TmpActType)int.Parse(xmlAction.GetAttribute("Type"));
            act.Trigger = (CESEnum_TmpActTrigger)int.Parse(xmlAction.GetAttribute("Trigger"));
            act.SheetName = xmlAction.GetAttribute("SheetName");

            if (act.ObjType == CESEnum_TmpActObjType.Fld) {
                if (flds == null) {
                    ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                    rtTableRepo.Connect(st);
                    ESRtTables rtTables = rtTableRepo.GetRtTablesOnRt(rtId, true);
                    flds = new List<ESRtField>();
                    foreach (ESRtTable rtTable in rtTables)
                        flds.AddRange(rtTable.Fields.ToList());
                }
                // The field is matched by full name among this RtId's tables, which turns the
                // exported name back into a local id.
                ESRtField fld = flds.Find(b=>b.FullName==xmlAction.GetAttribute("ObjName"));
                if (fld == null)
                    continue;
                act.ObjId = fld.Id;
            }
            else {
                act.ObjId = int.Parse(xmlAction.GetAttribute("ObjId"));
            }
            
            act.Target = xmlAction.GetAttribute("Target");
            if (act.Type == CESEnum_TmpActType.NewCase) {
                //生成新案件. 此处用Target存储Name而不是ID
                if (rcTmpRepo == null) {
                    rcTmpRepo = new cTmpRepo();
                    rcTmpRepo.Connect(st);
                }
                // The template name from the XML is resolved to that template's RtId.
                cTmp tmp = rcTmpRepo.GetOneByName(act.Target, false, false);
                if (tmp == null)
                    continue;
                act.Target = tmp.RtId;
            }
            else if (act.Type == CESEnum_TmpActType.Rule) {
                if (rcRuleRepo == null) {
                    cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
                    ruleRepo.Connect(st);
                    rcRuleRepo = ruleRepo.GetAll(new CESType_FilterRule() { rtIds = rtId });
                }
                // Find returns the first rule with this name, so duplicate names resolve to the
                // first one loaded.
                rRule = rcRuleRepo.Find(b=>b.RuleName == act.Target);
                if (rRule == null)
                    continue;

                act.Target = rRule.RuleId;
            }
            else if (act.Type == CESEnum_TmpActType.OpGrp) {
                if (rcOpGrpRepo == null) {
                    cTmpOpGroupRepo tmp = new cTmpOpGroupRepo();
                    tmp.Connect(st);
                    rcOpGrpRepo = tmp.GetAll(rtId, 0);
                }
                // Names are matched exactly; the group id is stored back as text, as ToXml
                // expects.
                rOpGrp = rcOpGrpRepo.Find(b=>b.OpGroupName==act.Target);
                if (rOpGrp == null)
                    continue;

                act.Target = rOpGrp.OpGroupId.ToString();

            }
            else if (act.Type == CESEnum_TmpActType.Link) {
                if (act.JumpType == CESEnum_TmpActJumpType.ToField) {
                    if (flds == null) {
                        ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                        rtTableRepo.Connect(st);
                        ESRtTables rtTables = rtTableRepo.GetRtTablesOnRt(rtId, true);
                        flds = new List<ESRtField>();
                        foreach (ESRtTable rtTable in rtTables)
                            flds.AddRange(rtTable.Fields.ToList());
                    }
                    // The exported TargetFieldName is resolved back to a local field id, which
                    // becomes the Target.
                    ESRtField fld = flds.Find(b=>b.FullName==xmlAction.GetAttribute("TargetFieldName"));
                    if (fld == null)
                        continue;
                    act.Target = fld.Id.ToString();
                }
            }

            acts.Add(act);
        }
        
        // Items that failed to resolve were skipped, so Save replaces the RtId's stored actions
        // with only the surviving ones.
        return Save(rtId, acts);
    }
}
