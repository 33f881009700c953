/*
 * Stores update rules (cRuleUpd) in a main rule table and two child tables: a one-to-one
 * ES_RuleUpd row with the destination table and execution condition, and one-to-many ES_URuleFill
 * rows with the field assignments. Init_ declares those tables, _GetBO and _GetBoSetManner read
 * loaded rows into an object, and _SetBO copies an object back into the same tables before the
 * base class saves them. Add and Update follow one order: prepare, build the rule spec, copy into
 * the tables, then save, log and commit in a transaction that EndTrans closes in every case.
 * RefreshSpec_ and FromXmlElement run whole batches or XML imports through Update or Add.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using ObraVan;
using ESBasic;

public partial class cRuleUpdRepo : cRuleBaseRepo
{
    public cRuleUpdRepo()
    {
    }

    #region 方法重写

    /// <summary>
    /// Declares the child tables and their fields on top of the main rule table that base.Init_
    /// sets up, so base.Init_ has to run first.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        //添加子表
        string tblName1 = "ES_RuleUpd"; string tblName2 = "ES_v_RuleUpd";
        string subKeyFld = ""; 
        BOSet.Enum_RelaType b = BOSet.Enum_RelaType.One2One; 
        // One2One means each rule has at most one ES_RuleUpd row; _SetBO always writes it at row
        // index 0.
        AddSubTable(tblName1, tblName2, subKeyFld, "", true, BOSet.Enum_SaveAction.add_upd, b, "", "");
      
        //字段从主表来。
        AddFldInSub("ES_RuleUpd", "RuleId", ObraVan.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_RuleUpd", "DtIdDest", ObraVan.ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // DtName, FldName and BaseType are the only fields declared with the ninth argument true;
        // _GetBO reads them, but _SetBO never writes them.
        AddFldInSub("ES_RuleUpd", "DtName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_RuleUpd", "ExecCond", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_RuleUpd", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
       
        //添加外键
        AddFk("ES_RuleUpd", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        //----------URuleFill----------
        tblName1 = "ES_URuleFill";
        tblName2 = "ES_v_URuleFill";
        subKeyFld = ""; 
        // One2Many lets a rule own any number of ES_URuleFill rows, one per SetManner entry.
        b = BOSet.Enum_RelaType.One2Many;
        AddSubTable(tblName1, tblName2, subKeyFld, "", true, BOSet.Enum_SaveAction.add_upd, b, "", "");

        AddFldInSub("ES_URuleFill", "RuleId", ObraVan.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_URuleFill", "FldIdDest", ObraVan.ESDataTypes.Integer, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Expr is declared with a length of 3000.
        AddFldInSub("ES_URuleFill", "Expr", ObraVan.ESDataTypes.String, "", "", 3000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_URuleFill", "IsUnique", ObraVan.ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_URuleFill", "Ord", ObraVan.ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddFldInSub("ES_URuleFill", "FldName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_URuleFill", "BaseType", ObraVan.ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
      
        AddFldInSub("ES_URuleFill", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
       
        //添加外键
        AddFk("ES_URuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    /// <summary>
    /// Builds a rule from main-table row rowIdx, then takes its child rows by matching RuleId. The
    /// child tables can hold rows for many rules after a list load, so every row is scanned rather
    /// than read by index.
    /// </summary>
    private cRuleUpd _GetBO(int rowIdx = 0)
    {
        cRuleUpd ru = new cRuleUpd();
        // Marked as stored so that FromXmlElement sends an object loaded this way to Update rather
        // than Add.
        ru.ExistsInDB = true;

        cRuleBase ruleB = (cRuleBase)ru;
        _GetBO0(ref ruleB, rowIdx);

        BOTable tbl = null;
        tbl = this.SubTable("ES_RuleUpd");

        //DtIdDest,ExecCond
        for (int i = 0; i < tbl.RecordNum; i++)
        { 
            if (tbl.GetFldValue<string>("RuleId", i) != ru.RuleId)
            {
                continue;
            }

            ru.DtIdDest = tbl.GetFldValue<int>("DtIdDest", i);
            ru.DtNameDest = tbl.GetFldValue<string>("DtName", i);
            ru.ExecCond = tbl.GetFldValue<string>("ExecCond", i);
            // Only the first ES_RuleUpd row that matches is used; if none matches, DtIdDest,
            // DtNameDest and ExecCond keep the values of a new object.
            break;
        }

        //SetManner
        _GetBoSetManner(ref ru);
        return ru;
    }

    /// <summary>
    /// Rebuilds ru.SetManner from every ES_URuleFill row whose RuleId equals ru.RuleId. Clearing
    /// first keeps assignments from an earlier load from mixing with these.
    /// </summary>
    private void _GetBoSetManner(ref cRuleUpd ru)
    {
        BOTable tbl = null;
        tbl = this.SubTable("ES_URuleFill");
        CESType_URuleFill f = null;
        ru.SetManner.Clear();
        for (int i = 0; i < tbl.RecordNum; i++)
        {
            if (tbl.GetFldValue<string>("RuleId", i) != ru.RuleId)
            {
                continue;
            }

            f = new CESType_URuleFill();
            f.FldIdDest = tbl.GetFldValue<int>("FldIdDest", i);
            f.Expr = tbl.GetFldValue<string>("Expr", i);
            // Only a stored 1 counts as unique; 0, 2 or any other value gives false.
            f.IsUnique = tbl.GetFldValue<int>("IsUnique", i) == 1;
            f.Ord = (CESEnum_OrdType)tbl.GetFldValue<int>("Ord", i);
            f.BaseType = (CESEnum_BaseType)tbl.GetFldValue<int>("BaseType", i);
            f.FldName = tbl.GetFldValue<string>("FldName", i);
            // Each assignment is added with both its field name and its destination field id.
            ru.SetManner.Add(f.FldName, f, f.FldIdDest);
        }
    }

    /// <summary>
    /// Copies a rule into the repository tables. ClearValues runs first so that rows from an
    /// earlier load or save are not saved along with this rule.
    /// </summary>
    private void _SetBO(cRuleUpd ru)
    {
        ClearValues();
        _SetBO0(ru);
      
        int oriIndex = 0;

        BOTable tbl = this.SubTable("ES_RuleUpd");
        // RuleId is written together with OriRuleId, the rule's original id, unlike the other
        // fields.
        tbl.SetFldValue("RuleId", ru.RuleId, ru.OriRuleId, oriIndex, null, Enum_FldValueState.normal, true, false);
        tbl.SetFldValue("DtIdDest", ru.DtIdDest, oriIndex, false, null, Enum_FldValueState.normal, true, false, true);
        tbl.SetFldValue("ExecCond", ru.ExecCond, oriIndex, false, null, Enum_FldValueState.normal, true, false, true);
    
        CESType_URuleFill f = null;

        // SetManner entry i goes to ES_URuleFill row i. With three assignments, rows 0, 1 and 2
        // are written, each with the rule's RuleId, destination field, expression, unique flag as
        // 1 or 0, and Ord as its integer value.
        for (int i = 0; i < ru.SetManner.Count; i++)
        {
            f = ru.SetManner.Item(i);
            
            tbl = this.SubTable("ES_URuleFill");

            tbl.SetFldValue("RuleId", ru.RuleId, ru.OriRuleId, i, null, Enum_FldValueState.normal, true, false);
            tbl.SetFldValue("FldIdDest", f.FldIdDest, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Expr", f.Expr, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("IsUnique", f.IsUnique ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("Ord", (int)f.Ord, i, false, null, Enum_FldValueState.normal, true, false, true);
                     
        }
    }

    #endregion

   

    #region Add Delete Update

    /// <summary>
    /// Inserts a new rule. When dba is passed, the repository joins that accessor's transaction, so
    /// several saves can be committed together.
    /// </summary>
    public bool Add(ref cRuleUpd x,IDBAccessor dba=null)
    {
        bool bTran = false;
        try
        {
            if (dba != null)
            {
                base.JoinTrans(dba);
            }
            
            x.ErrInfo.Reset();
            cRuleBase rb = x;
            // PrepareSave_ and _ProcessBdVars run before MakeRuleSpec, so the spec is built from
            // the prepared rule and its processed assignments.
            this.PrepareSave_(ref rb);

            this._ProcessBdVars((cRuleBase)x, x.SetManner);

            #region -- 把BD替换成实际的Spec --
            x.RuleSpec = x.MakeRuleSpec(m_oConnState);
            // Spec errors return before BeginTrans, so a rule whose spec cannot be built never
            // opens a transaction.
            if (x.ErrInfo.HasError())
            {
                base.SetErr(x.ErrInfo);
                return false;
            }
            #endregion

            this._SetBO(x);

            this.BeginTrans(ref bTran);
            // Every return false after BeginTrans still reaches the finally block, where EndTrans
            // gets the current bTran.
            if (!this.Add(false,"",true))
            {
                return false;
            }

            this.LogAction(35854, this.GetErrMsg(35855, new string[1]
            {
                x.RuleName
            }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false);

            bool ret = base.CommitTrans(ref bTran);
            if (ret)
            {
                //改的最近的时间
                x.RefreshUpdTime();
            }

            return ret;
        }
        catch (Exception ex)
        {
            base.SetErr("Error in RuleUpd.Add: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(bTran);
        }
    }

    /// <summary>
    /// Loads one rule by id; returns null when the read fails or finds no row, and the error stays
    /// on the repository.
    /// </summary>
    public cRuleUpd GetOne(string id)
    {
        this.ClearValuesAndFilter();
        base.MainTable.SetFilter("RuleId", id, "=",null);
        if (!base.GetOne(false, "", "", true, false))
        {
            return null;
        }
        return _GetBO();
    }

    /// <summary>
    /// Finds a rule by name within the given RtId; both filters must match.
    /// </summary>
    public cRuleUpd GetOne(string name, string rtId)
    {
        this.ClearValuesAndFilter();
        base.MainTable.SetFilter("RuleName", name, "=",null);
        base.MainTable.SetFilter("RtId", rtId, "=",null);
        if (!base.GetOne(false, "", "", true, false))
        {
            return null;
        }
        return _GetBO();
    }

    /// <summary>
    /// Deletes the rule selected by RuleId inside a transaction. Init_ declares both child foreign
    /// keys with Enum_DelAction.cascade as their first action.
    /// </summary>
    public bool Delete(string ruleId)
    {
        bool bTran = false;
        try
        {
            this.ClearValuesAndFilter();
            base.MainTable.SetFilter("RuleId", ruleId, "=",null);

            this.BeginTrans(ref bTran);
            if (!base.Delete(true, false, true))
            {
                return false;
            }

            this.LogAction(35852, this.GetErrMsg(35853, new string[1]
            {
                ruleId
            }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false);

            return this.CommitTrans(ref bTran);
        }
        catch (Exception ex)
        {
            base.SetErr("Error in cRuleQry.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(bTran);
        }
    }



    /// <summary>
    /// Saves changes to an existing rule in the same order as Add. replaceDtName and
    /// replaceFldNames are passed to MakeRuleSpec when a spec is rebuilt after table or field
    /// renames.
    /// </summary>
    public bool Update(ref cRuleUpd x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        bool bTran = false;
        try
        {
            if (dba != null)
            {
                base.JoinTrans(dba);
            }

            x.ErrInfo.Reset();
            cRuleBase rb = x;
            this.PrepareSave_(ref rb);

            this._ProcessBdVars((cRuleBase)x, x.SetManner);

            x.RuleSpec = x.MakeRuleSpec(m_oConnState, replaceDtName , replaceFldNames );

            if (x.ErrInfo.HasError())
            {
                // In the rename case, the rule is named in the error so a batch refresh shows
                // which rule failed; RtId R1 and name X append "(R1,X)".
                if (replaceDtName != "" || replaceFldNames != "")
                {
                    x.ErrInfo.AppendErrMsg("(" + x.RtId + "," + x.RuleName + ")");
                }
                base.SetErr(x.ErrInfo);
                return false;
            }

            this._SetBO(x);

            this.BeginTrans(ref bTran);
            if (!base.Update(false, "", false, ""))
            {
                return false;
            }

            this.LogAction(35854, this.GetErrMsg(35855, new string[1]
            {
                x.RuleName
            }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false);

            bool ret = base.CommitTrans(ref bTran);
            if (ret)
            {
                //改的最近的时间
                x.RefreshUpdTime();
            }
            return ret;
            
        }
        catch (Exception ex)
        {
            base.SetErr("Error in cRuleUpd.Update: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(bTran);
        }
    }

    //外部表名修改时，刷新规则定义 SQL。
    // The names the facade calls them by: the refresh after renames, and a rule's assignments.
    internal bool axa(string ids, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec_(ids, replaceDtName, replaceFldNames);
    /// <summary>
    /// Delegates to GetSetMannerFromDb.
    /// </summary>
    internal cURule_SetManner axb(string ruleId) => GetSetMannerFromDb(ruleId);

    /// <summary>
    /// Rebuilds the stored spec for a comma-separated list of rule ids. An empty or null list does
    /// nothing and counts as success.
    /// </summary>
    internal bool RefreshSpec_(string ruleIds, string tblNameOld = "", string fldNamesOld = "")
    {
        if (string.IsNullOrEmpty(ruleIds))
        {
            return true;
        }

        try
        {
            this.ClearValuesAndFilter();

            

           string[] parts = ruleIds.Split(',');
           // For "a,b,c", the filter starts as RuleId in (a) and AddValue2Filter adds b and c. A
           // second filter limits the result to RuleType 1.
           base.MainTable.SetFilter("RuleId", parts[0], "in",null);
            for (int i = 1; i < parts.Length; i++)
            {
                base.MainTable.AddValue2Filter("RuleId", parts[i]);
            }

            base.MainTable.SetFilter("RuleType", 1, "=",null);

            if (!GetList(true, false, "", false, "", "", false))
            {
                return false;
            }
            //先读，再写。 
            cRuleUpd rule = null;
            // Every rule is built before the first Update because Update calls _SetBO, which
            // clears and refills the same tables that _GetBO(i) reads from.
            List<cRuleUpd> list = new List<cRuleUpd>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                rule = _GetBO(i);
                list.Add(rule);
               
            }
            for (int i = 0; i < list.Count; i++)
            {
                rule = list[i];
                // The loop stops at the first rule that fails, and the rules after it are not
                // updated. Each Update starts its own transaction because no accessor is passed.
                if (!Update(ref rule, null, tblNameOld , fldNamesOld))
                {
                    return false;
                }
            }
            return true;
        }
        catch (System.Exception ex)
        {
            base.SetErr("Error in cRuleUpd.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }


    /// <summary>
    /// Reads only the ES_URuleFill rows of one rule and returns its assignments. A failed read
    /// raises an error through ThrowError instead of returning null.
    /// </summary>
    internal cURule_SetManner GetSetMannerFromDb(string ruleId)
    {
        BOTable tbl = this.SubTable("ES_URuleFill");
        tbl.ClearValuesAndFilter();
        tbl.SetFilter("RuleId", ruleId,"=",null);
        if (!tbl.GetList(false))
        {
            ThrowError(tbl.ErrInfo);
        }

        // The temporary rule only carries RuleId, which is all _GetBoSetManner needs to match
        // rows.
        cRuleUpd ru = new cRuleUpd();
        ru.RuleId = ruleId;
        _GetBoSetManner(ref ru);
        return ru.SetManner;
    }
    
    #endregion

    /// <summary>
    /// Loads the rules listed in the comma-separated ruleIds and returns null on any failure.
    /// </summary>
    public cRuleUpds GetList(string ruleIds, bool containDisabled = false)
    {
        try
        {
            this.ClearValuesAndFilter();
            base.MainTable.SetFilterIn("RuleId", ruleIds, false, ',');

            if (!containDisabled)
            {
                //加上这个限制后，不会在菜单中呈现
                base.MainTable.SetFilter("Op", 9.ToString(), "not like", null);

            }


            if (!base.GetList(true, false, "", false, "", "", false))
            {
                return null;
            }
            cRuleUpds rs = new cRuleUpds();
            for (int i = 0; i < base.MainTable.RecordNum; i++)
            {
                rs.Add(this._GetBO(i));
            }

            return rs;
        }
        catch (Exception ex)
        {
            base.SetErr(ex);
            return null;
        }
    }

    /// <summary>
    /// Creates or overwrites an update rule from an XML element. With ruleIdExist, the stored rule
    /// is loaded and its fields are replaced; it returns null if that rule is missing.
    /// </summary>
    internal cRuleBase FromXmlElement(System.Xml.XmlElement e, string rtId, string ruleIdExist = "")
    {
        cRuleUpd ru = new cRuleUpd();
        // When ruleIdExist is given, this object is replaced by the loaded rule, which keeps its
        // own RtId.
        ru.RtId = rtId;

        if (!String.IsNullOrEmpty(ruleIdExist))
        {
            ru = this.GetOne(ruleIdExist);
            if (ru == null)
            {
                return null;
            }
        }

        ru.RuleName = Pubfunc.getNodeAttr(e, "RuleName", "");
        ru.RuleType =(Enum_RuleType)Pubfunc.getNodeAttr(e, "RuleType", 0);
        ru.FilterCond = Pubfunc.getNodeAttr(e, "FilterCond", "");
        ru.ExecCond = Pubfunc.getNodeAttr(e, "ExecCond", "");
        ru.Op = Pubfunc.getNodeAttr(e, "Op", "");
        ru.AppOrder = Pubfunc.getNodeAttr(e, "AppOrder", 0);
        ru.DbType = (ObraVan.DBMSTypes)Pubfunc.getNodeAttr(e, "DBType", 0);
        // Flag attributes read as numbers: a missing attribute gives 0 and so false, and any value
        // other than 0 gives true.
        ru.AppHide = Pubfunc.getNodeAttr(e, "AppHide", 0) == 0 ? false : true;
        ru.AppMenu = Pubfunc.getNodeAttr(e, "AppMenu", 0) == 0 ? false : true;
        ru.AppVBA = Pubfunc.getNodeAttr(e, "AppVBA", 0) == 0 ? false : true;
        ru.UseIsNull = Pubfunc.getNodeAttr(e, "UseIsNull", 0) == 0 ? false : true;
        ru.UpdTmpCase = Pubfunc.getNodeAttr(e, "UpdTmpCase", 0) == 0 ? false : true;
        ru.UpdWfHisData = Pubfunc.getNodeAttr(e, "UpdWfHisData", 0) == 0 ? false : true;
        ru.NotTriggerWi = Pubfunc.getNodeAttr(e, "NotTriggerWi", 0) == 0 ? false : true;
        ru.RuleRemark = Pubfunc.getNodeAttr(e, "RuleRemark", "");
        ru.ReSave = Pubfunc.getNodeAttr(e, "ReSave", 0) == 0 ? false : true;
        ru.DtNameDest = Pubfunc.getNodeAttr(e, "DtNameDest", "");

        ESDBTableRepo tblRepo = new ESDBTableRepo();
        tblRepo.Connect(this.m_oDba);
        // The destination table is looked up by name to get DtIdDest and the field list; an
        // unknown name stops the import with the table repository's error.
        ESDBTable tbl = tblRepo.GetOne(ru.DtNameDest, true, false, false);
        if (tbl == null)
        {
            SetErr(tblRepo.ErrInfo);
            return null;
        }

        ru.DtIdDest = tbl.Id;

        //SetMners
        XmlElement eMan = (XmlElement)e.SelectSingleNode("Manners");
        // Assignments from the Manners element are resolved against the destination table's
        // fields.
        ru.SetManner.LoadFromXml(eMan, tbl.Fields);

        ru.MakeDesc();

        bool ok = false;
        // Rules loaded through GetOne are marked as stored and are updated; a new object goes to
        // Add.
        if (ru.ExistsInDB)
        {
            ok = Update(ref ru, null, "", "");
        }
        else
        {
            ok = Add(ref ru, null);
        }


        if (!ok)
        {
            return null;
        }

        return ru;
    }

}
