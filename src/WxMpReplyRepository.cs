/*
 * Maps WeChat reply rules between the ES_WxReplyRule table, with its child ES_WxReplyRuleFill
 * rows, and WxMpReply objects, and runs a rule against incoming text. Init_ declares the columns,
 * the alternate keys and the one-to-many fill sub table. The Get methods filter the main table,
 * then HydrateObject_ copies each row and its matching fill rows into an object. Save goes the
 * other way: it stamps audit fields, builds the rule spec with MakeSpec_, writes the row through
 * SetOneRow_, checks uniqueness, then adds or updates inside a transaction. Execute feeds the
 * stored spec to a rule engine and fills ReplyContent placeholders from each result row.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using System.Text;

public class WxMpReplyRepository: BOSet
{
    public WxMpReplyRepository() : base()
    {
        // Init_ runs here so every instance has its table layout declared before Connect or any
        // query touches MainTable.
        Init_();
    }

    /// <summary>
    /// 连接对象
    /// </summary>
    /// <param name="st"></param>
    public WxMpReplyRepository(CESTypeConnState st) : this()
    {
        Connect(st);
    }

    /// <summary>
    /// 链接
    /// </summary>
    /// <param name="st"></param>
    public void Connect(CESTypeConnState st)
    {
        Connect(st, "", "");
    }

    protected override void Init_()
    {
        // The columns below must match those HydrateObject_ reads and SetOneRow_ writes, so a new
        // column needs a line in all three places; boolean properties are stored here as integers
        // 1 or 0.
        MainTable.SetTableName("ES_WxReplyRule", "", "", "", "");
        MainTable.AddField("Id", ESDataTypes.esInteger, "", "", 0, true, CESEnum_SysId.SysIdWxReplyRule, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("WxMpId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Name", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("ReplyType", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UseDesc", ESDataTypes.esString, "", "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("NeedInputKey", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("RuleKey", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("InputParams", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Dts", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Filter", ESDataTypes.esString, "", "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("CreUId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("CreUName", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("CreTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UpdUId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UpdUName", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true,  "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("OtherCanUpd", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UseIsNull", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("ReplyContent", ESDataTypes.esString, "", "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UsePersonalRegInfo", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Spec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("TopN", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

        // Within one account (WxMpId), both Name and RuleKey must be unique; CheckUnique and Save
        // rely on these keys when they reject a duplicate rule.
        MainTable.AddAk("WxMpId,Name");
        MainTable.AddAk("WxMpId,RuleKey");

        // Fill rows belong to a rule one-to-many; the foreign key below links the child RuleId to
        // the parent Id and is declared with a cascade delete action.
        AddSubTable("ES_WxReplyRuleFill", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_WxReplyRuleFill", "Id", ESDataTypes.esInteger, "", "", 0, true, CESEnum_SysId.SysIdWxReplyRuleFill, false, "", true, "", false, false, false);
        AddFldInSub("ES_WxReplyRuleFill", "RuleId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_WxReplyRuleFill", "Name", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_WxReplyRuleFill", "Expr", ESDataTypes.esString, "", "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_WxReplyRuleFill", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFk("ES_WxReplyRuleFill", "Id", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// Integer flags become true only when the stored value is exactly 1, so 0, 2 or any other
    /// value reads as false. The in* copies keep the loaded WxMpId, Name and RuleKey, so SetOneRow_
    /// can later pass the original and current values side by side.
    /// </summary>
    private WxMpReply HydrateObject_(int row =0)
    {
        var x = new WxMpReply();
        x.Id=x.inId=MainTable.GetFldValue<int>("Id",row);
        x.WxMpId = x.inWxMpId = MainTable.GetFldValue<int>("WxMpId", row);
        x.Name=x.inName=MainTable.GetFldValue<string>("Name",row);
        x.ReplyType=MainTable.GetFldValue<int>("ReplyType",row);
        x.UseDesc=MainTable.GetFldValue<string>("UseDesc",row);
        x.NeedInputKey=MainTable.GetFldValue<int>("NeedInputKey",row) == 1;
        x.RuleKey=x.inRuleKey=MainTable.GetFldValue<string>("RuleKey",row);
        x.InputParams=MainTable.GetFldValue<string>("InputParams",row);
        x.Dts=MainTable.GetFldValue<string>("Dts",row);
        x.Filter=MainTable.GetFldValue<string>("Filter",row);
        x.CreUId=MainTable.GetFldValue<int>("CreUId",row);
        x.CreUName=MainTable.GetFldValue<string>("CreUName",row);
        x.CreTime=MainTable.GetFldValue<DateTime>("CreTime",row);
        x.UpdUId=MainTable.GetFldValue<int>("UpdUId",row);
        x.UpdUName=MainTable.GetFldValue<string>("UpdUName",row);
        x.UpdTime=MainTable.GetFldValue<DateTime>("UpdTime",row);
        x.OtherCanUpd=MainTable.GetFldValue<int>("OtherCanUpd", row) == 1;
        x.UseIsNull=MainTable.GetFldValue<int>("UseIsNull",row) == 1;
        x.ReplyContent=MainTable.GetFldValue<string>("ReplyContent",row);
        x.UsePersonalRegInfo = MainTable.GetFldValue<int>("UsePersonalRegInfo", row) == 1;
        x.Spec=MainTable.GetFldValue<string>("Spec",row);
        x.TopN=MainTable.GetFldValue<int>("TopN",row);

        x.inName = x.Name;
        x.inRuleKey = x.RuleKey;
        x.inWxMpId = x.WxMpId;

        // Fills are attached after the scalar fields because the match uses x.Id, which must
        // already be loaded.
        HydrateSubTables_(x);
        return x;
    }

    /// <summary>
    /// The sub table is not filtered per rule here, so the RuleId comparison decides which fill
    /// rows belong to this rule. Example: rows with RuleId 7, 9, 7 give rule 7 two fills and rule 9
    /// one, in row order.
    /// </summary>
    private void HydrateSubTables_(WxMpReply x)
    {
        x.Fills = new List<WxMpReplyFill>();
        BOTable subtb = null;
        subtb = this.SubTable("ES_WxReplyRuleFill");
        for (int i = 0; i < subtb.RecordNum; i++)
        {
            if (x.Id == subtb.GetFldValue<int>("RuleId", i) )
                x.Fills.Add(new WxMpReplyFill
                {
                    Name = subtb.GetFldValue<string>("Name", i),
                    Expr = subtb.GetFldValue<string>("Expr", i)
                });
        }
    }

    /// <summary>
    /// Fill i goes into sub table row i, so row positions follow list order. RuleId comes from
    /// x.Id, which SetOneRow_ has already assigned for a new rule.
    /// </summary>
    private void SetSubTables_(WxMpReply x)
    {
        var c = x.Fills.Count;
        BOTable subtb = null;
        subtb = this.SubTable("ES_WxReplyRuleFill");
        for (int i = 0; i < c; i++)
        {
            subtb.SetFldValue("Name", x.Fills[i].Name, i);
            subtb.SetFldValue("Expr", x.Fills[i].Expr, i);
            subtb.SetFldValue("RuleId", x.Id, i);
        }
    }

    private void SetOneRow_(WxMpReply x, int row = 0)
    {
        // A zero Id marks an unsaved rule; a fresh system id is taken here so the fill rows
        // written later can carry it as RuleId.
        if (x.Id == 0)
        {
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWxReplyRule);
        };

        // Key columns pass the originally loaded value together with the new one; the other fields
        // use the overload without an original value.
        MainTable.SetFldValue("Id", x.Id, x.inId, row);
        MainTable.SetFldValue("WxMpId", x.WxMpId, x.inWxMpId, row);
        MainTable.SetFldValue("Name",x.Name, x.inName, row);
        MainTable.SetFldValue("ReplyType",x.ReplyType, row);
        MainTable.SetFldValue("UseDesc",x.UseDesc, row);
        MainTable.SetFldValue("NeedInputKey",x.NeedInputKey ? 1: 0, row);
        MainTable.SetFldValue("RuleKey", x.RuleKey, x.inRuleKey, row);
        MainTable.SetFldValue("InputParams",x.InputParams, row);
        MainTable.SetFldValue("Dts",x.Dts, row);
        MainTable.SetFldValue("Filter",x.Filter, row);
        MainTable.SetFldValue("CreUId",x.CreUId, row);
        MainTable.SetFldValue("CreUName",x.CreUName, row);
        MainTable.SetFldValue("CreTime", x.CreTime, row);
        MainTable.SetFldValue("UpdUId",x.UpdUId, row);
        MainTable.SetFldValue("UpdUName",x.UpdUName, row);
        MainTable.SetFldValue("UpdTime", x.UpdTime, row);
        MainTable.SetFldValue("OtherCanUpd", x.OtherCanUpd? 1: 0, row);
        MainTable.SetFldValue("UseIsNull",x.UseIsNull ? 1: 0, row);
        MainTable.SetFldValue("ReplyContent",x.ReplyContent, row);
        MainTable.SetFldValue("UsePersonalRegInfo", x.UsePersonalRegInfo ? 1 : 0, row);
        MainTable.SetFldValue("Spec",x.Spec, row);
        MainTable.SetFldValue("TopN",x.TopN, row);

        // A null or empty fill list leaves the sub table untouched.
        if (x.Fills != null && x.Fills.Count>0 )
            SetSubTables_(x);
    }

    /// <summary>
    /// Returns an empty list rather than null when the account has no rules or the query fails.
    /// ClearValuesAndFilter first drops any values or filter left on this repository by an earlier
    /// call.
    /// </summary>
    public List<WxMpReply> GetAll(int mpId)
    {
        var rtn = new List<WxMpReply>();
        ClearValuesAndFilter();
        MainTable.SetFilter("WxMpId", mpId);
        if (!GetList(true))
            return rtn;

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rtn.Add(HydrateObject_(i));
        }
        return rtn;
    }

    public WxMpReply GetOne(int id)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("Id", id);

        // Returns null when no row matches the Id.
        if (!GetOne(false))
            return null;

        var rtn = HydrateObject_();

        return rtn;
    }

    /// <summary>
    /// Looks up a rule by account and keyword; the (WxMpId, RuleKey) alternate key allows at most
    /// one match. Returns null when there is none.
    /// </summary>
    public WxMpReply GetOne(int mpId, string key)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("WxMpId", mpId);
        MainTable.SetFilter("RuleKey", key);

        if (!GetOne(false))
            return null;

        var rtn = HydrateObject_();

        return rtn;
    }

    /// <summary>
    /// Exceptions are caught and recorded through SetErr, so callers see false rather than a throw.
    /// EndTrans in the finally block runs on every path, including the early false return before
    /// commit.
    /// </summary>
    public bool Delete(int id)
    {
        bool bTransOpen = false;
        try
        {
            BeginTrans(ref bTransOpen);

            ClearValuesAndFilter();

            MainTable.SetFilter("Id", id);

            if (!Delete(true, true, true))
                return false;

            return CommitTrans(ref bTransOpen);
        }
        catch (Exception ex)
        {
            SetErr("Error in WxMpReplyRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTransOpen);
        }
    }

    /// <summary>
    /// Only the three alternate-key columns are loaded into row 0 before the table tests them. On
    /// failure msg receives the table's error text; otherwise msg keeps the value passed in.
    /// </summary>
    public bool CheckUnique(WxMpReply x,ref string msg)
    {
        ClearValues();
        MainTable.SetFldValue("WxMpId", x.WxMpId, 0);
        MainTable.SetFldValue("Name", x.Name, 0);
        MainTable.SetFldValue("RuleKey", x.RuleKey, 0);

        var result = MainTable.CheckUnique();
        if(!result)
            msg = MainTable.ErrDescription;
        return result;
    }

    /// <summary>
    /// Update stamps are set on every save, while creator fields are set only for new rules. The
    /// spec is built before anything is written, so a bad fill definition stops the save.
    /// </summary>
    public bool Save(WxMpReply x)
    {
        x.UpdUId = st.loginInfo.userId;
        x.UpdUName = st.loginInfo.userName;
        x.UpdTime = DateTime.Now;

        if (!MakeSpec_(x))
        {
            return false;
        }

        if (x.Id == 0)
        {
            x.CreUId = st.loginInfo.userId;
            x.CreUName = st.loginInfo.userName;
            x.CreTime = DateTime.Now;
        }
        // isNew must be read here, because SetOneRow_ below replaces a zero Id with a new system
        // id.
        bool isNew = x.Id == 0;

        ClearValuesAndFilter();

        SetOneRow_(x);

        // Uniqueness is checked outside the transaction, on the values SetOneRow_ has just placed
        // in the table.
        if (!MainTable.CheckUnique())
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }

        bool bTransOpen = false;
        try
        {
            BeginTrans(ref bTransOpen);

            if (isNew)
            {
                if (!Add(true, "", true))
                    return false;
            }
            else
            {
                //删除再新增
                var subtb = this.SubTable("ES_WxReplyRuleFill");
                // For an existing rule, fill rows filtered by its Id are deleted first; Update
                // then writes the rows SetOneRow_ loaded, so the saved fills follow x.Fills.
                subtb.SetFilter("RuleId", x.Id);
                subtb.Delete(true,0,-1);

                if (!Update(true))
                    return false;
            }

            return CommitTrans(ref bTransOpen);
        }
        catch (Exception ex)
        {
            SetErr("Error in WxMpReplyRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTransOpen);
        }
    }

    /// <summary>
    /// 生成规则spec
    /// </summary>
    /// <param name="it"></param>
    /// <returns></returns>
    public bool MakeSpec_(WxMpReply it)
    {
        string spec = "";
        #region
        try
        {
            // With no fills, Spec keeps whatever value it already had, and the save goes ahead.
            if(it.Fills.Count==0)
            {
                return true;
            }
            var newRule = new cRuleQry();
            // The rule's Name serves as both the id and the name of the generated query rule.
            newRule.RuleId = it.Name;
            newRule.RuleName = it.Name;
            newRule.RuleType =  Enum_RuleType.eRuleQrySimple;
            newRule.FilterCond = it.Filter;
            newRule.Dts = it.Dts;
            newRule.IsDistinct = false;
            // A TopN of 0 or less falls back to 5 result rows: TopN 0 gives 5, and TopN 12 gives
            // 12.
            newRule.TopN = it.TopN > 0 ? it.TopN : 5;

            var fs = newRule.FillManner;

            fs.Clear();
            // Fills with an empty Expr are skipped, and numbering continues without a gap. For
            // example, fills "a", "", "c" become entries 1 and 2, each a set-value fill of string
            // type.
            var fi = 0;
            foreach (var item in it.Fills)
            {
                if (!string.IsNullOrEmpty(item.Expr))
                {
                    fi++;
                    fs.Add(fi, item.Name, item.Expr, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, (short)(fi), false, CESEnum_BaseType.esBaseTypeString, 0);
                }
            }
            spec = newRule.GetSpec_(st);
            // Errors from the rule object show up in its ErrNumber rather than as an exception;
            // the spec is stored on the object only on success.
            if (newRule.ErrNumber != 0)
            {
                SetErr(newRule.ErrNumber, newRule.ErrDescription);
                return false;
            }
            it.Spec = spec;
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in WxMpReplyRepository.MakeSpec_: " + ex.Message, CESEnum_ErrType.Customed);
        }
        #endregion
        // Reached only after an exception has been recorded.
        return false;
    }

    public string Execute(WxMpReply it,string input)
    {
        cRuleAgent ruleEng = new cRuleAgent();
        ruleEng.Connect(st);
        // Input variables are set before the Spec check, so they are built even when the method
        // then returns ReplyContent directly. MakeInputVals pairs each space-separated parameter
        // name with the word at the same position in the input: InputParams "A B" with input "x"
        // gives "A:x,B:".
        if (!string.IsNullOrEmpty(it.InputParams))
        {
            ruleEng.InputVar = it.MakeInputVals(input);
        }
        var sb = new StringBuilder();
        // Without a spec, the static ReplyContent is returned as is, with no placeholder
        // replacement and no trailing newline.
        if (string.IsNullOrEmpty(it.Spec))
            return it.ReplyContent;

        var rd = ruleEng.ApplySimple(it.Spec);
        // Each result row produces one copy of ReplyContent, with every {Name} placeholder
        // replaced by that row's field of the same name and a newline added. Content "Hi {n}" with
        // rows n=A and n=B gives "Hi A\nHi B\n"; a placeholder with no matching fill stays
        // literal.
        while (!rd.eof)
        {
            string cc = it.ReplyContent;
            foreach (var item in it.Fills)
            {
                cc = cc.Replace("{" + item.Name + "}",rd.get_fields(item.Name).ToString());
            }
            sb.Append(cc + "\n");
            rd.MoveNext();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both overrides are empty; mapping goes through HydrateObject_ and SetOneRow_ instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
