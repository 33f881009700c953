/*
 * Maps operation groups between cTmpOpGroup objects and two tables: ES_Tmp_OpGroup holds one row
 * per group, and ES_Tmp_OpGroupRules holds that group's rule rows. Init_ declares both tables,
 * their columns and the key that links them. Each read method filters the main table, fetches
 * rows, then ReadOpGroup turns each main row and its matching rule rows into one object. Writes go
 * the other way through WriteOpGroup and WriteRule, inside a transaction. Public methods first
 * call ClearValuesAndFilter, catch exceptions, record them through SetErr and report failure as
 * null or false; FromXml and ToXml refer to rules by RuleName rather than RuleId.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml;
using ObraVan;
using ESBasic;
using Newtonsoft.Json;
#endregion
public class cTmpOpGroupRepo : BOSet
{
    public cTmpOpGroupRepo()
    {
        Init_();
    }

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st);
    }

    #region 业务处理定义区

    /// <summary>
    /// Declares the table layout that every read and write here relies on: OpGroupId is the key of
    /// the main table, and the column names given here must match the strings used in ReadOpGroup,
    /// WriteOpGroup and the filters.
    /// </summary>
    protected override void Init_()
    {
        const string tableName = "ES_Tmp_OpGroup";
        SetMainTable(tableName, tableName);
        string fldName = "OpGroupId";
        var type = ESDataTypes.Int;
        var bKey = true;
        AddFldInMain(fldName, type, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            bKey);
        fldName = "OpGroupName";
        var len = 50;
        AddFldInMain(fldName, ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", len);
        AddFldInMain("RunType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        fldName = "FormOp";
        len = 15;
        AddFldInMain(fldName, ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", len);
        fldName = "RtId";
        len = 20;
        AddFldInMain(fldName, ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", len);
        AddFldInMain("CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0);
        AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("CreUName", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0);
        AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UpdUName", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

        // 从表ES_Tmp_OpGroupRules
        AddSubTable("ES_Tmp_OpGroupRules", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "",
            "OrdNo");
        AddFldInSub("ES_Tmp_OpGroupRules", "OpGroupId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Tmp_OpGroupRules", "RuleId", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20);
        AddFldInSub("ES_Tmp_OpGroupRules", "RuleType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Tmp_OpGroupRules", "OrdNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_Tmp_OpGroupRules", "UpdTime", ESDataTypes.DateTime,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Links rule rows to their group through OpGroupId with cascade delete, so deleting a
        // group through Delete also removes its rule rows.
        AddFk("ES_Tmp_OpGroupRules", "OpGroupId", "OpGroupId", Enum_DelAction.cascade);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Builds one group from main-table row index of the last fetch, so callers must fetch first;
    /// the default index 0 suits GetOne, which expects a single row.
    /// </summary>
    private cTmpOpGroup ReadOpGroup(int index = 0)
    {
        var r = new cTmpOpGroup();

        r.OpGroupId = MainTable.GetFldValue<int>("OpGroupId", index);
        // bcm and bcn keep the key and name as read; WriteOpGroup passes bcm next to the new id,
        // and CheckUnique compares the current name against bcn.
        r.bcm = r.OpGroupId;
        // Marks the object as loaded, so a later Save on it takes the update path instead of
        // inserting.
        r.ExistsInDB = true;

        r.OpGroupName = MainTable.GetFldValue<string>("OpGroupName", index);
        r.bcn = r.OpGroupName;

        r.RunType = MainTable.GetFldValue<int>("RunType", index);
        r.FormOp = MainTable.GetFldValue<string>("FormOp", index);
        r.RtId = MainTable.GetFldValue<string>("RtId", index);
        r.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        r.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        r.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        r.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        r.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        r.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        ReadRules(ref r);

        return r;
    }

    /// <summary>
    /// Scans every fetched sub-table row and keeps only those whose OpGroupId equals the group's,
    /// because one GetList can load rules for many groups. The key joins the int id and the string
    /// RuleId, so group 12 with rule "R5" gets key "12R5".
    /// </summary>
    private void ReadRules(ref cTmpOpGroup x)
    {
        var sub = SubTable("ES_Tmp_OpGroupRules");
        for (var i = 0; i < sub.RecordNum; i++)
        {
            var id = sub.GetFldValue<int>("OpGroupId", i);
            if (id == x.OpGroupId)
            {
                var r = new cTmpOpGroupRule();
                r.OpGroupId = sub.GetFldValue<int>("OpGroupId", i);
                r.RuleId = sub.GetFldValue<string>("RuleId", i);
                r.RuleType = sub.GetFldValue<int>("RuleType", i);
                r.OrdNo = sub.GetFldValue<int>("OrdNo", i);
                r.UpdTime = sub.GetFldValue<DateTime>("UpdTime", i);
                x.Rules.Add(r.OpGroupId + r.RuleId, r);
            }
        }
    }

    /// <summary>
    /// Copies the object into main row index and its rules into sub rows 0..Count-1, in the order
    /// of the Rules collection; every field except OpGroupId is passed with valChanged set.
    /// </summary>
    private void WriteOpGroup(cTmpOpGroup tmpOpGroup, int index = 0)
    {
        MainTable.SetFldValue("OpGroupId", tmpOpGroup.OpGroupId, tmpOpGroup.bcm, index);
        MainTable.SetFldValue("OpGroupName", tmpOpGroup.OpGroupName, index, valChanged: true);
        MainTable.SetFldValue("RunType", tmpOpGroup.RunType, index, valChanged: true);
        MainTable.SetFldValue("FormOp", tmpOpGroup.FormOp, index, valChanged: true);
        MainTable.SetFldValue("RtId", tmpOpGroup.RtId, index, valChanged: true);
        MainTable.SetFldValue("CreTime", tmpOpGroup.CreTime, index, valChanged: true);
        MainTable.SetFldValue("CreUId", tmpOpGroup.CreUid, index, valChanged: true);
        MainTable.SetFldValue("CreUName", tmpOpGroup.CreUName, index, valChanged: true);
        MainTable.SetFldValue("UpdTime", tmpOpGroup.UpdTime, index, valChanged: true);
        MainTable.SetFldValue("UpdUId", tmpOpGroup.UpdUid, index, valChanged: true);
        MainTable.SetFldValue("UpdUName", tmpOpGroup.UpdUName, index, valChanged: true);
        for (var i = 0; i < tmpOpGroup.Rules.Count; i++)
        {
            // Stamps the parent id on each rule before writing, which matters on insert, where
            // InsertNew assigns the id just before this call.
            tmpOpGroup.Rules[i].OpGroupId = tmpOpGroup.OpGroupId;
            WriteRule(tmpOpGroup.Rules[i], i);
        }
    }

    private void WriteRule(cTmpOpGroupRule opGroupRule, int index = 0)
    {
        var sub = SubTable("ES_Tmp_OpGroupRules");
        sub.SetFldValue("OpGroupId", opGroupRule.OpGroupId, index, valChanged: true);
        sub.SetFldValue("RuleId", opGroupRule.RuleId, index, valChanged: true);
        sub.SetFldValue("RuleType", opGroupRule.RuleType, index, valChanged: true);
        sub.SetFldValue("OrdNo", opGroupRule.OrdNo, index, valChanged: true);
        sub.SetFldValue("UpdTime", opGroupRule.UpdTime, index, valChanged: true);
    }

    #endregion

    #region API

    /// <summary>
    /// Returns all groups with the given RtId. When wftId is non-zero, it keeps only groups whose
    /// every rule appears among the rules returned for that RtId and wftId. A group with no rules
    /// always passes that check.
    /// </summary>
    public List<cTmpOpGroup> GetAll(string rtId, int wftId = 0)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);
            var getOk = GetList(true);
            if (!getOk)
                ThrowError(ErrInfo);

            var r = new List<cTmpOpGroup>();
            for (var i = 0; i < MainTable.RecordNum; i++)
            {
                r.Add(ReadOpGroup(i));
            }
            // With wftId 0 the filter step is skipped and every group for the RtId is returned.
            if (wftId != 0)
            {
                var ruleBaseRepo = new cRuleBaseRepo();
                ruleBaseRepo.Connect(dba);

                var filter = new CESType_FilterRule();
                filter.rtIds = rtId;
                filter.wftId = wftId;

                var rules = ruleBaseRepo.GetAll(filter);

                // Walks backwards so RemoveAt does not shift groups not yet visited. For groups A,
                // B, C where B holds an unknown rule, the loop checks C, removes B, then checks A.
                // The break stops scanning a group once it is removed.
                for (var i = r.Count - 1; i >= 0; i--)
                {
                    foreach (var item in r[i].Rules)
                    {
                        if (!rules.Exists(x => x.RuleId == item.RuleId))
                        {
                            r.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            return r;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.GetAll:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Loads a single group by id; on a fetch failure it returns null with the error recorded
    /// instead of throwing.
    /// </summary>
    public cTmpOpGroup GetOne(int opGroupId)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("OpGroupId", opGroupId);
            var getOk = GetOne();
            if (!getOk)
                ThrowError(ErrInfo);
            return ReadOpGroup();
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Chooses insert or update from ExistsInDB. The cTrans flag goes to BeginTrans and CommitTrans
    /// by ref and is then handed to EndTrans in finally, so the transaction is closed whether the
    /// commit succeeds or an exception is caught.
    /// </summary>
    public bool Save(ref cTmpOpGroup tmpOpGroup)
    {
        var cTrans = false;
        try
        {
            ClearValuesAndFilter();
            // BeginTrans -> 带入联动删除时，开启事务
            BeginTrans(ref cTrans);
            if (!tmpOpGroup.ExistsInDB)
            {
                InsertNew(tmpOpGroup);
            }
            else
            {
                UpdateExisting(tmpOpGroup);
            }
            return CommitTrans(ref cTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(cTrans);
        }
    }

    /// <summary>
    /// Takes a new id from DBHelper.GetSysId before writing, so both the main row and, through
    /// WriteOpGroup, every rule row carry it. A failed Add throws, which Save turns into a false
    /// result.
    /// </summary>
    private void InsertNew(cTmpOpGroup tmpOpGroup)
    {
        var sysId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdOpGroupId);
        tmpOpGroup.OpGroupId = sysId;
        WriteOpGroup(tmpOpGroup);
        if (!Add())
        {
            ThrowError(ErrInfo);
        }
        // Called only after Add succeeds.
        tmpOpGroup.__n517a53d11601961337305597();
    }

    /// <summary>
    /// Writes over the already-loaded object by its existing OpGroupId; a failed Update throws into
    /// Save's handler.
    /// </summary>
    private void UpdateExisting(cTmpOpGroup tmpOpGroup)
    {
        WriteOpGroup(tmpOpGroup);
        if (!Update())
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Looks for another row with the same OpGroupName in the same RtId, and only when the name
    /// differs from bcn, the name as read. An unchanged name returns true without a query. A match
    /// sets the error "OpGroupName exist" and returns false.
    /// </summary>
    public bool CheckUnique(cTmpOpGroup tmpOpGroup)
    {
        try
        {
            if (tmpOpGroup.OpGroupName != tmpOpGroup.bcn)
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("OpGroupName", tmpOpGroup.OpGroupName);
                MainTable.SetFilter("RtId", tmpOpGroup.RtId);
                var getOk = MainTable.GetOne();
                if (!getOk)
                    ThrowError(MainTable.ErrInfo);
                if (MainTable.RecordNum != 0)
                    ThrowError("OpGroupName exist");
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Deletes the group matching opGroupId inside a transaction; a false CommitTrans result is
    /// passed through as false, and EndTrans in finally receives the cTrans flag.
    /// </summary>
    public bool Delete(int opGroupId)
    {
        var cTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref cTrans);

            MainTable.SetFilter("OpGroupId", opGroupId);
            var delOk = Delete(true, false, true);
            if (!delOk)
            {
                ThrowError(ErrInfo);
            }
            delOk = CommitTrans(ref cTrans);
            if (!delOk) return false;

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.Delete:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(cTrans);
        }
    }

    /// <summary>
    /// Imports groups for one RtId from the child elements of opGroupsNode. An empty rtId, or a
    /// null result from the rule lookup, returns false before anything is saved.
    /// </summary>
    public bool FromXml(XmlElement opGroupsNode, string rtId)
    {
        if (string.IsNullOrEmpty(rtId))
        {
            return false;
        }

        var repo = new cRuleBaseRepo();
        repo.Connect(st);

        var filter = new CESType_FilterRule();
        filter.rtIds = rtId;

        var rules = repo.GetAll(filter);
        if (rules == null)
        {
            return false;
        }

        var opGroups = GetAll(rtId);

        foreach (XmlElement opGroupNode in opGroupsNode.ChildNodes)
        {
            var name = Pubfunc.getNodeAttr(opGroupNode, "OpGroupName", "");
            // Matches by OpGroupName, so a node with the name of an existing group updates that
            // group, and any other name creates a new one. For example, node "A" updates the
            // loaded group "A", while node "Z" is inserted.
            var opGroup = opGroups.Find(x => x.OpGroupName == name);
            if (opGroup == null)
            {
                opGroup = new cTmpOpGroup();
            }
            opGroup.OpGroupName = name;
            opGroup.RunType = Pubfunc.getNodeAttr(opGroupNode, "RunType", 0);
            opGroup.FormOp = Pubfunc.getNodeAttr(opGroupNode, "FormOp", "");
            opGroup.RtId = rtId;
            opGroup.RefreshDesigner_(st);
            // Replaces rather than merges the group's rules with those listed in the XML.
            opGroup.Rules.Clear();
            foreach (XmlElement ruleNode in opGroupNode.ChildNodes)
            {
                var ruleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
                var rule = rules.Find(x => x.RuleName == ruleName);
                if (rule == null)
                {
                    // A rule element whose RuleName matches no rule for this RtId is skipped, so
                    // the group is saved without it.
                    continue;
                }
                var opRule = new cTmpOpGroupRule();
                opRule.RuleId = rule.RuleId;
                opRule.RuleType = Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
                opRule.OrdNo = Pubfunc.getNodeAttr(ruleNode, "OrdNo", 0);
                opRule.UpdTime = DateTime.Now;
                opGroup.Rules.Add(opRule);
            }
            // Each group is saved as soon as it is built; the first failure returns false and
            // leaves later nodes unprocessed.
            if (!Save(ref opGroup))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Exports the groups of rtId as an OpGroups element with one OpGroup child per group and a
    /// Rule child per rule. Rule names are looked up in the supplied rules collection by RuleId,
    /// and an empty string is returned when there are no groups.
    /// </summary>
    public string ToXml(cRules rules, string rtId)
    {
        var opGroups = GetAll(rtId);
        if (opGroups.Count == 0)
        {
            return "";
        }

        cRuleBase rule = null;
        XmlElement ruleNode = null;

        XmlDocument doc = new XmlDocument();
        XmlElement ret = doc.CreateElement("OpGroups");
        foreach (var opGroup in opGroups)
        {
            var opGroupNode = doc.CreateElement("OpGroup");
            ret.AppendChild(opGroupNode);
            opGroupNode.SetAttribute("OpGroupName", opGroup.OpGroupName);
            opGroupNode.SetAttribute("RunType", opGroup.RunType.ToString());
            opGroupNode.SetAttribute("FormOp", opGroup.FormOp);

            foreach (var opRule in opGroup.Rules)
            {
                rule = rules.Item(opRule.RuleId);

                ruleNode = doc.CreateElement("Rule");
                opGroupNode.AppendChild(ruleNode);
                ruleNode.SetAttribute("RuleName", rule.RuleName);
                ruleNode.SetAttribute("RuleType", opRule.RuleType.ToString());
                ruleNode.SetAttribute("OrdNo", opRule.OrdNo.ToString());
            }
        }

        // Returns the root's OuterXml without appending it to the document; that is the shape
        // FromXml reads back, with child elements under the root.
        return ret.OuterXml;
    }

    #endregion
}
