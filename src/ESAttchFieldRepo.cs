/*
 * Stores and loads attached field definitions in the ES_AttchFld table, and reads their encryption
 * flags from the ES_DataField sub-table, which is keyed on Dt and AttchExpr. Before a field is
 * written, finitExprAndSetSpec_ checks its expression and any join condition with one shared
 * ClESRule expression object. It then stores the generated spec on the field and collects the
 * referenced data table and field ids into Rela. Save, Delete and UpdateFlds open a transaction,
 * join m_oRefMgr to it, write rows into MainTable through Setxxx_, and save a reference set per
 * field id. UpdateNameNos rewrites only the Name and No columns, and readers filter MainTable and
 * build objects row by row with Getxxx_.
 */
using System;
using System.Data;
using System.Collections.Generic;
using ObraVan;
using System.Xml;
using System.Linq;



public class ESAttchFieldRepo : BOSet {
    /// <summary>
    /// Created and connected on the first finitExprAndSetSpec_ call, then reused for every later
    /// expression on this repository.
    /// </summary>
    protected ClESRule.CESExpresstion m_oExp = null;
    /// <summary>
    /// Joined to this repository's transaction before each SaveRef, so reference rows commit or
    /// roll back together with the field rows.
    /// </summary>
    private DataRefMgr m_oRefMgr = new DataRefMgr();
    /// <summary>
    /// Collects referenced ids across finitExprAndSetSpec_ calls, so each save clears it first;
    /// otherwise one field would carry ids from the previous one.
    /// </summary>
    public ESType_RuleRelation Rela = new ESType_RuleRelation();

    public ESAttchFieldRepo() {
        Init_();
    }

    #region Init_
    protected override void Init_() {
        SetMainTable("ES_AttchFld", "", "", "", "No");

        AddFldInMain("Id", ESDataTypes.int_, "", "", 0, true);

        AddFldInMain("RtId", ESDataTypes.string_, "", "", 50);
        AddFldInMain("RttId", ESDataTypes.int_);
        AddFldInMain("Dt", ESDataTypes.string_, "", "", 500);
        AddFldInMain("JoinCond", ESDataTypes.string_, "", "", 2000);
        AddFldInMain("Name", ESDataTypes.string_, "", "", 100);
        AddFldInMain("AttchType", ESDataTypes.int_);
        AddFldInMain("AttchExpr", ESDataTypes.string_, "", "", 2000);
        AddFldInMain("AttchExprSpec", ESDataTypes.string_, "", "", 4000);
        AddFldInMain("No", ESDataTypes.int_);

        // The view is registered with Enum_SaveAction.none, so the sub-table is used to read the
        // encryption flags when fields are loaded.
        AddSubTable("ES_DataField", "ES_v_DataField", "", "", true, Enum_SaveAction.none,
            Enum_RelaType.One2One);
        AddFldInSub("ES_DataField", "DtName", ESDataTypes.string_, "", "", 0, false, CESEnum_SysId.none,
            true, "", true, "", false, false, false);
        AddFldInSub("ES_DataField", "FldFullName", ESDataTypes.string_, "", "", 0, false, CESEnum_SysId.none,
            true, "", true, "", false, false, false);
        AddFldInSub("ES_DataField", "DataEncrypt", ESDataTypes.int_, "", "", 0, false, CESEnum_SysId.none,
            false, "", true, "", false, false, false);
        AddFldInSub("ES_DataField", "DataDecrypt", ESDataTypes.int_, "", "", 0, false, CESEnum_SysId.none,
            false, "", true, "", false, false, false);
        // Links each attached field row to the data field row whose DtName and FldFullName equal
        // its Dt and AttchExpr.
        AddFk("ES_DataField", "Dt,AttchExpr", "DtName,FldFullName");
    }
    #endregion
    #region Getxxx_
    /// <summary>
    /// 一定是在取到值后调用。
    /// </summary>
    /// <param name="i_Idx"></param>
    /// <returns></returns>
    private ESAttchField Getxxx_(int i_Idx = 0) {
        ESAttchField x = new ESAttchField();
        // Marking the object as already stored makes a later Save take the Update path, unless its
        // Id is 0.
        x.ExistsInDB = true;
        x.Id = MainTable.GetFldValue<int>("Id", i_Idx, false);
        x.RtId = MainTable.GetFldValue<string>("RtId", i_Idx, false);
        x.RttId = MainTable.GetFldValue<int>("RttId", i_Idx, false);
        x.Dt = MainTable.GetFldValue<string>("Dt", i_Idx, false);
        x.JoinCond = MainTable.GetFldValue<string>("JoinCond", i_Idx, false);
        x.Name = MainTable.GetFldValue<string>("Name", i_Idx, false);
        // The column holds an int, so it is cast back to the enum here and cast to int again in
        // Setxxx_.
        x.AttchType = (CESEnum_AttchFldType)MainTable.GetFldValue<int>("AttchType", i_Idx, false);
        x.AttchExpr = MainTable.GetFldValue<string>("AttchExpr", i_Idx, false);
        x.AttchExprSpec = MainTable.GetFldValue<string>("AttchExprSpec", i_Idx, false);
        x.No = MainTable.GetFldValue<int>("No", i_Idx, false);
        // Flags come from the whole loaded sub-table, not from row i_Idx, so they match on the
        // expression text only.
        setDtFldEncryptInfo_(ref x);
        return x;
    }
    #endregion
    #region setDtFldEncryptInfo_
    /// <summary>
    /// Scans sub-table rows for the first one whose FldFullName equals AttchExpr and sets each flag
    /// true only when its column is 1; with no match, the flags keep their current values.
    /// </summary>
    void setDtFldEncryptInfo_(ref ESAttchField x) {
        BOTable sub = null;
        sub = SubTable("ES_DataField"); //数据字段的加解密信息是从ES_DataField中取的。多取一次
        for (int i = 0; i < sub.RecordNum; i++) {
            if (sub.GetFldValue<string>("FldFullName", i) != x.AttchExpr) {
                continue;
            }
            x.DataEncrypt = sub.GetFldValue<int>("DataEncrypt", i) == 1;
            x.DataDecrypt = sub.GetFldValue<int>("DataDecrypt", i) == 1;
            return;
        }
    }
    #endregion
    #region
    /// <summary>
    /// 将字段值写入MainTable的指定行
    /// </summary>
    /// <param name="x"></param>
    /// <param name="i_Idx"></param>
    void Setxxx_(ESAttchField x, int i_Idx = 0) {
        MainTable.SetFldValue("Id", x.Id, x.Id, i_Idx, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("RtId", x.RtId, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RttId", x.RttId, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Dt", x.Dt, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("JoinCond", x.JoinCond, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Name", x.Name, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AttchType", (int)x.AttchType, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AttchExpr", x.AttchExpr, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AttchExprSpec", x.AttchExprSpec, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("No", x.No, i_Idx, false, null, Enum_FldValueState.normal, true, false, true);

    }
    #endregion
    #region finitExprAndSetSpec_
    /// <summary>
    /// With o or n given, names in the expression and join condition are replaced first; when
    /// resetDataRefInfo is false, the method stops after storing the spec and leaves Rela
    /// untouched.
    /// </summary>
    void finitExprAndSetSpec_(ESAttchField a, string o = "", string n = "", bool resetDataRefInfo = true) {
        if (m_oExp == null) {
            m_oExp = new ClESRule.CESExpresstion();
            m_oExp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, st.isLocal != 0, st.isWeb
                , st.loginInfo.sesId);
        }

        string dts = a.Dt;
        string attchExpr, specXml, attchExprSpec, refIds;
        System.Xml.XmlDocument oDoc;
        string _joinCond;

        // For o = "A:B" this passes "A" to f_appItemToList with dts by ref; n has its part before
        // the first '.' passed in the same way.
        if (!String.IsNullOrEmpty(o))
            Pubfunc.f_appItemToList(o.Split(':')[0], ref dts);
        if (!String.IsNullOrEmpty(n))
            Pubfunc.f_appItemToList(n.Split('.')[0], ref dts);
        if (!String.IsNullOrEmpty(dts)) m_oExp.SetDts(dts);
        m_oExp.FormDataIn = 1;
        //则是拷贝过程中替换名字
        if (!String.IsNullOrEmpty(o) || !String.IsNullOrEmpty(n)) {
            a.AttchExpr = RulePubFunc.ReplaceNameInExpr(a.AttchExpr, o, n);
            if (a.AttchType == CESEnum_AttchFldType.JoinFld) {
                RulePubFunc.ChangDtNameWithNewOne_(ref a.Dt, o);
                RulePubFunc.ReplaceNameInJoinCondXml(ref a.JoinCond, o, n);
            }
            m_oExp.ReplaceDtOrDfNames(o, n); //因为影响到为封装数据源设的数据源/数据字段的过滤。
        }

        attchExpr = "";
        // Verify rewrites the expression into attchExpr, and that rewritten form, not the raw
        // text, is what GetSpec turns into the spec.
        if (!m_oExp.Verify(ClESRule.ESRuleDataType.AnyType, a.AttchExpr, ref attchExpr)) {
            throw new ESUserInputException(m_oExp.ErrDescription);
        }

        specXml = "";
        attchExprSpec = "";
        refIds = "";
        if (!m_oExp.GetSpec(attchExpr, ClESRule.ESRuleSqlSyntaxType.SqlServer2000, ref specXml, ref attchExprSpec, ref refIds))
            throw new ESUserInputException(m_oExp.ErrDescription);
        // Only the main expression's spec is stored on the field; the join-condition pass below
        // reuses the local variables without changing AttchExprSpec.
        a.AttchExprSpec = attchExprSpec;

        if (!resetDataRefInfo) return;

        oDoc = new XmlDocument();
        oDoc.LoadXml(specXml);

        // Every tag element carrying dtId or fldId adds that id to Rela's comma-separated table or
        // field list.
        foreach (XmlElement nd in oDoc.SelectNodes("//tag")) {
            if (nd.HasAttribute("dtId")) Pubfunc.f_appItemToList(nd.GetAttribute("dtId"), ref this.Rela.RelaDataTables, ",", false);
            if (nd.HasAttribute("fldId")) Pubfunc.f_appItemToList(nd.GetAttribute("fldId"), ref this.Rela.RelaDataFields, ",", false);
        }

        if (!String.IsNullOrEmpty(a.JoinCond)) {
            _joinCond = "";
            oDoc.LoadXml(a.JoinCond);
            // Each child of the root gives "left=right", and pairs are joined by the text of
            // LangRes string 6306; for two children (a,b) and (c,d) the result is "a=b", that
            // text, then "c=d".
            foreach (XmlElement nd in oDoc.DocumentElement.ChildNodes) {
                if (!String.IsNullOrEmpty(_joinCond)) _joinCond += " " + LangRes.GetStr(6306) + " ";
                _joinCond += nd.GetAttribute("left") + "=" + nd.GetAttribute("right");
            }

            // The rebuilt join text must check as a boolean expression, or the save is refused
            // with the checker's message.
            if (!m_oExp.Verify(ClESRule.ESRuleDataType.BoolType, _joinCond, ref attchExpr))
                throw new ESUserInputException(m_oExp.ErrDescription);

            if (!m_oExp.GetSpec(attchExpr, ClESRule.ESRuleSqlSyntaxType.SqlServer2000, ref specXml, ref attchExprSpec, ref refIds))
                throw new ESUserInputException(m_oExp.ErrDescription);

            oDoc.LoadXml(specXml);

            foreach (XmlElement nd in oDoc.SelectNodes("//tag")) {
                if (nd.HasAttribute("dtId")) Pubfunc.f_appItemToList(nd.GetAttribute("dtId"), ref this.Rela.RelaDataTables, ",", false);
                if (nd.HasAttribute("fldId")) Pubfunc.f_appItemToList(nd.GetAttribute("fldId"), ref this.Rela.RelaDataFields, ",", false);
            }
        }
    }
    #endregion
    #region Save and update
    /// <summary>
    /// 路由表字段用。路由表字段也调用第二个Save。
    /// </summary>
    /// <returns></returns>
    public bool Save(List<ESAttchField> flds) {
        bool bTran = false;
        try {
            BeginTrans(ref bTran);
            foreach (var fld in flds) {
                // The first field that fails returns false without committing, and EndTrans in
                // finally then receives bTran.
                if (!Save(fld)) return false;
            }
            return CommitTrans(ref bTran);
        }
        catch (Exception ex) {
            SetErr("Error in ESAttchFieldRepo.Save: " + ex.Message);
            return false;
        }
        finally {
            EndTrans(bTran);
        }
    }

    public bool Save(ESAttchField x) {
        bool bTran = false;
        try {
            ClearValues();

            // A field whose Id is already set but whose ExistsInDB is false is added under that
            // existing Id; a new id is drawn only when Id is 0.
            bool bNew = x.Id == 0 || !x.ExistsInDB;
            if (bNew)
                if (x.Id == 0) x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId);

            Rela.Clear();

            // The expression is checked before the transaction begins, so invalid input throws and
            // is caught as false without touching the database.
            finitExprAndSetSpec_(x);
            Setxxx_(x);

            BeginTrans(ref bTran);
            m_oRefMgr.JoinTrans(this);
            if (!m_oRefMgr.SaveRef(Enum_DataRef_RefType.eRefInAttchFld, 
                x.Id.ToString(), Rela.RelaRtts, Rela.RelaRtfs, Rela.RelaDataTables, Rela.RelaDataFields, ""))
                ThrowError(m_oRefMgr.ErrInfo);

            bool suc = false;
            if (bNew) suc = Add(true);
            else suc = Update(true);
            if (!suc) return false;

            suc = CommitTrans(ref bTran);
            // The object's changes are applied only after a successful commit, so a failed save
            // leaves it as it was.
            if (suc)  x.__applyChanges();
            return suc;
        }
        catch (Exception ex) {
            SetErr("Error in ESAttchFieldRepo.Save: " + ex.Message);
            return false;
        }
        finally {
            EndTrans(bTran);
        }
    }
    #endregion
    public bool Delete(int fldId) {
        bool bTran = false;
        try {
            BeginTrans(ref bTran);

            m_oRefMgr.JoinTrans(this);

            ClearValuesAndFilter();
            MainTable.SetFilter("Id", fldId);
            if (!Delete(true, true, true)) ThrowError(ErrInfo);

            // Empty lists are saved for the deleted id, so its reference set is rewritten with no
            // entries in the same transaction.
            if (!m_oRefMgr.SaveRef(Enum_DataRef_RefType.eRefInAttchFld, fldId.ToString(), "", "", "", "", ""))
                ThrowError(m_oRefMgr.ErrInfo);

            return CommitTrans(ref bTran);
        }
        catch (Exception ex) {
            SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ex.Message);
            return false;
        }
        finally {
            EndTrans(bTran);
        }
    }

    public bool UpdateNameNos(List<ESAttchField> flds) {
        bool bTran = false;
        try {
            BeginTrans(ref bTran);
            ClearValuesAndFilter();
            for (int i = 0; i < flds.Count; i++) {
                // Row i receives flds[i]; only the Name and No columns are then sent by Update2DB.
                Setxxx_(flds[i], i);
            }
            if (!MainTable.Update2DB(-1, "", "Name,No")) {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref bTran);
        }
        catch (Exception ex) {
            SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ex.Message);
            return false;
        }
        finally {
            EndTrans(bTran);
        }
    }

    /// <summary>
    /// 更新字段表达式中的数据表名。
    /// </summary>
    /// <param name="fldIds"></param>
    /// <param name="o">原旧的数据表名或数据表别名</param>
    /// <param name="n">新的数据表名，为空表示不修改</param>
    /// 
    /// <summary>The name the facade calls UpdateDtNames_ by.</summary>
    internal void bgd(string fldIds, string o, string n) => UpdateDtNames_(fldIds, o, n);
    /// <summary>
    /// Ids come comma-separated, and entries that are not integers or have no stored field are
    /// skipped. There is no transaction of its own, errors go to ThrowError, and references are not
    /// recomputed because resetDataRefInfo is false.
    /// </summary>
    internal void UpdateDtNames_(string fldIds, string o, string n) {
        int iTmp = 0;
        ESAttchField fld;
        foreach (var fldIdStr in fldIds.Split(',')) {
            if (!int.TryParse(fldIdStr, out iTmp)) continue;
            fld = GetOne(iTmp);
            if (fld == null) continue;

            finitExprAndSetSpec_(fld, o, n, false);

            Setxxx_(fld); //写入MainTable中当前行中的相关字段中。
            if (!Update(true)) ThrowError(ErrInfo);
        }
    }

    public bool UpdateFlds(List<ESAttchField> olds, List<ESAttchField> news) {
        bool bTran = false;
        try {
            BeginTrans(ref bTran);
            m_oRefMgr.JoinTrans(this);
           
            ClearValuesAndFilter();
            //删
            string ids = string.Join(",", olds.Where((b) => {
                return !news.Exists((m) => { return m.AttchExpr == b.AttchExpr; });
            }).Select((b) => { return b.Id; }));
            if (!String.IsNullOrEmpty(ids)) {
                ClearValuesAndFilter();
                MainTable.SetFilterIn("Id", ids);
                if (!MainTable.Delete(true, 0)) ThrowError(MainTable.ErrInfo);

                // Each deleted id gets an empty reference set, in the same way Delete writes one.
                foreach (var sFldId in ids.Split(',')) {
                    if (!m_oRefMgr.SaveRef(Enum_DataRef_RefType.eRefInAttchFld, sFldId, "", "", "", "", ""))
                        ThrowError(m_oRefMgr.ErrInfo);
                }
            }

            ClearValuesAndFilter();
            //改
            List<ESAttchField> upds = olds.Where((b) => {
                return news.Exists((m) => {
                    // A kept field is updated only when its Name, Dt or JoinCond differs; a change
                    // in other properties alone is not detected.
                    return m.AttchExpr == b.AttchExpr && (m.Name != b.Name || m.Dt != b.Dt || m.JoinCond != b.JoinCond);
                });
            }).ToList();
            if (upds.Count > 0) {
                ClearValuesAndFilter();
                ESAttchField o;
                for (int i = 0; i < upds.Count; i++) {
                    // Find returns the first match, so if news has duplicate expressions, the
                    // first one supplies the new values.
                    o = news.Find((b) => { return b.AttchExpr == upds[i].AttchExpr; });
                    upds[i].Name = o.Name;
                    upds[i].Dt = o.Dt;
                    upds[i].JoinCond = o.JoinCond;
                    Rela.Clear();
                    finitExprAndSetSpec_(upds[i]);
                    Setxxx_(upds[i], i);            //设置boTable中的字段初值
                    if (!m_oRefMgr.SaveRef(Enum_DataRef_RefType.eRefInAttchFld, 
                        upds[i].Id.ToString(), Rela.RelaRtts, Rela.RelaRtfs, Rela.RelaDataTables, Rela.RelaDataFields, ""))
                        ThrowError(m_oRefMgr.ErrInfo);
                }
                // Only Dt, JoinCond and Name are listed for the update.
                if (!MainTable.Update2DB(-1, "", "Dt,JoinCond,Name")) ThrowError(MainTable.ErrInfo);
            }

            ClearValuesAndFilter();
            //加
            List<ESAttchField> adds = news.Where((b) => {
                return !olds.Exists((m) => { return m.AttchExpr == b.AttchExpr; });
            }).ToList();
            if (adds.Count > 0) {
                for (int i = 0; i < adds.Count; i++) {
                    // Every added field gets a fresh id, whatever Id the incoming object carried.
                    adds[i].Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId);
                    Rela.Clear();
                    finitExprAndSetSpec_(adds[i]);
                    Setxxx_(adds[i], i);
                    if (!m_oRefMgr.SaveRef(Enum_DataRef_RefType.eRefInAttchFld, 
                        adds[i].Id.ToString(), Rela.RelaRtts, Rela.RelaRtfs, Rela.RelaDataTables, Rela.RelaDataFields, ""))
                        ThrowError(m_oRefMgr.ErrInfo);
                }
                if (!MainTable.Add2DB(-1)) ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref bTran);
        }
        catch (Exception ex) {
            SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ex.Message);
            return false;
        }
        finally {
            EndTrans(bTran);
        }
    }

    /// <summary>
    /// 在信息数据表列表中装载所有数据表的字报表信息。
    /// </summary>
    /// <param name="tabs"></param>
    /// <returns></returns>
    public bool GetAll(ESRtTables tabs) {
        // An empty list returns true at once, without querying.
        if (tabs.Count == 0) return true;
        ClearValuesAndFilter();
        // All fields are fetched by the first table's RtId and then split by RttId, so a table
        // with another RtId only gets fields stored under tabs[0].RtId.
        MainTable.SetFilter("RtId", tabs[0].RtId);
        if (!GetList(true)) return false;
        List<ESAttchField> fldsAll = new List<ESAttchField>();
        for (int i = 0; i < MainTable.RecordNum; i++) {
            fldsAll.Add(Getxxx_(i));
        }
        foreach (var tab in tabs) {
            tab.AttchFields.Clear();
            // Each table's list is replaced, not merged, so a table with no matching RttId ends up
            // empty.
            tab.AttchFields.AddRange(fldsAll.Where((b) => { return b.RttId == tab.Id; }));
        }
        return true;
    }

    /// <summary>
    /// 在路由表列表中装载指定路由表的字报表信息。
    /// </summary>
    /// <param name="tab"></param>
    /// <returns></returns>
    public bool GetAll(ESRtTable tab) {
        ClearValuesAndFilter();
        MainTable.SetFilter("RtId", tab.RtId);
        MainTable.SetFilter("RttId", tab.Id);

        if (!GetList(true)) return false;
        tab.AttchFields.Clear();
        for (int i = 0; i < MainTable.RecordNum; i++) {
            tab.AttchFields.Add(Getxxx_(i));
        }
        return true;
    }

    public ESAttchField GetOne(int fldId) {
        ClearValuesAndFilter();
        MainTable.SetFilter("Id", fldId);
        // Returns null when no row matches the id; otherwise the field is built from row 0.
        if (!GetOne(false, "", "", true)) return null;
        return Getxxx_(0);
    }
    #region
    /// <summary>
    /// Both overrides are empty because this repository maps rows to objects itself through Getxxx_
    /// and Setxxx_.
    /// </summary>
    protected override void SetBO_() {
    }

    protected override void GetBO_() {
    }
    #endregion
}
