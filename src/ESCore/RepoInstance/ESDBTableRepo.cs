/*
 * Stores and reads database table definitions. Init_ registers four sub-tables keyed to the main
 * table's DtId: template mappings, same-template table pairs, designer access flags and storage
 * figures. Read methods clear state, set filters on the main table and sub-tables, call the base
 * GetOne or GetList, and turn each main-table row into an ESDBTable through _GetBO, which also
 * attaches template id and name lists cached in cdt. Save, UpdateFlds and Delete run main-table
 * and field-repository writes inside one transaction, calling EndTrans in finally. Other helpers
 * parse table lists from XML, check Oracle link-server use, and build create-table SQL for "_wi"
 * and "_bak" copies.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;

namespace ESCore.RepoInstance
{
    /// <summary>
    /// 数据源[ESDBTable]数据包管理器(cES_DTRepo_ESDBTable)
    /// </summary>
    public partial class ESDBTableRepo : cPurDtRepo
    {
        /// <summary>
        /// Maps a DtId to a two-item list: item 0 holds the template ids and item 1 the template
        /// names, each entry prefixed by a comma. The map is rebuilt only when row 0 is read and
        /// reused for later rows, so rows must be read starting from 0.
        /// </summary>
        Dictionary<int, List<string>> cdt;

        public ESDBTableRepo()
            : base()
        {
            Init_();
        }

        /// <summary>
        /// Calls the base setup first, then registers the sub-tables. The names used here are the
        /// ones the lookup methods below pass to SubTable.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();

            //数据包管理器，包含的子表
            AddSubTable("ES_v_Rtts");

            AddFldInSub("ES_v_Rtts", "DtId", ESDataTypes.esInt);
            AddFldInSub("ES_v_Rtts", "RtId", ESDataTypes.esString);
            AddFldInSub("ES_v_Rtts", "RtName", ESDataTypes.esString);
            // Joins the sub-table's DtId to the main table's DtId, with both delete actions set to
            // none.
            AddFk("ES_v_Rtts", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            AddSubTable("ES_v_DtOnSameRt");

            AddFldInSub("ES_v_DtOnSameRt", "RtId", ESDataTypes.esString);
            AddFldInSub("ES_v_DtOnSameRt", "DtId1", ESDataTypes.esInt);
            AddFldInSub("ES_v_DtOnSameRt", "DtName1", ESDataTypes.esString);
            AddFldInSub("ES_v_DtOnSameRt", "State1", ESDataTypes.esInt);
            AddFldInSub("ES_v_DtOnSameRt", "DtId2", ESDataTypes.esInt);
            AddFldInSub("ES_v_DtOnSameRt", "DtName2", ESDataTypes.esString);
            AddFldInSub("ES_v_DtOnSameRt", "State2", ESDataTypes.esInt);
            // Joins on DtId1, so each row pairs this table with another table (DtId2, DtName2,
            // State2) under the same RtId.
            AddFk("ES_v_DtOnSameRt", "DtId", "DtId1", Enum_DelAction.none, Enum_DelAction.none);

            AddSubTable("ES_v_DtDesignAcl");

            AddFldInSub("ES_v_DtDesignAcl", "UserId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_v_DtDesignAcl", "DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            // The GetAllForDesigner_* methods filter the Qry, Rewrite and Map flags for the value
            // 1.
            AddFldInSub("ES_v_DtDesignAcl", "Qry", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_v_DtDesignAcl", "Rewrite", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_v_DtDesignAcl", "Map", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_v_DtDesignAcl", "Dgn", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_v_DtDesignAcl", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            // Declared with save action none; GetUserDBTableInfo reads it on its own.
            AddSubTable("ES_v_UserDBTableInfo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "DtName");

            AddFldInSub("ES_v_UserDBTableInfo", "DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_v_UserDBTableInfo", "DtName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_DtName));
            AddFldInSub("ES_v_UserDBTableInfo", "CreDate", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_CreDate));
            AddFldInSub("ES_v_UserDBTableInfo", "MapByRtNames", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_MapByRtNames));
            AddFldInSub("ES_v_UserDBTableInfo", "RowCount", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_RowCount));
            AddFldInSub("ES_v_UserDBTableInfo", "TotalKB", ESDataTypes.esFloat, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_TotalKB));
            AddFldInSub("ES_v_UserDBTableInfo", "TotalMB", ESDataTypes.esFloat, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_TotalMB));
            AddFldInSub("ES_v_UserDBTableInfo", "UsedKB", ESDataTypes.esFloat, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UsedKB));
            AddFldInSub("ES_v_UserDBTableInfo", "UsedMB", ESDataTypes.esFloat, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UsedMB));
            AddFldInSub("ES_v_UserDBTableInfo", "UnusedKB", ESDataTypes.esFloat, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UnusedKB));
            AddFldInSub("ES_v_UserDBTableInfo", "UnusedMB", ESDataTypes.esFloat, GetDisplayName(Enum_DispName.ES_v_UserDBTableInfo_UnusedMB));
            AddFk("ES_v_UserDBTableInfo", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);
        }

        /// <summary>
        /// Marks the object as existing because it is built from a loaded row. _GetBO0 fills the
        /// common columns of row rowNo, and _GetBO_Rts then adds the template lists.
        /// </summary>
        private ESDBTable _GetBO(int rowNo = 0)
        {
            ESDBTable res = new ESDBTable();
            res.ExistsInDB = true;
            // A ref argument must match the parameter type exactly, so the table is passed through
            // a variable of type cPureDt.
            cPureDt p = res;
            _GetBO0(ref p, rowNo);
            _GetBO_Rts(ref res, rowNo);

            return res;
        }

        private void _GetBO_Rts(ref ESDBTable bo, int rowNo)
        {
            List<string> values;
            // Rows are only scanned for row 0. Example: ES_v_Rtts rows (5,"A","X") and (5,"B","Y")
            // give cdt[5] = [",A,B", ",X,Y"]. Substring(1) below turns these into "A,B" and "X,Y".
            if (rowNo == 0)
            {
                BOTable dtRt = this.SubTable("ES_v_Rtts");

                int dtId = 0;

                cdt = new Dictionary<int, List<string>>();
                for (int i = 0; i < dtRt.RecordNum; i++)
                {
                    dtId = dtRt.GetFldValue<int>("DtId", i);

                    if (cdt.ContainsKey(dtId))
                    {
                        values = cdt[dtId];
                        values[0] += "," + dtRt.GetFldText("RtId", i);
                        values[1] += "," + dtRt.GetFldText("RtName", i);
                    }
                    else
                    {
                        values = new List<string>();
                        values.Add("," + dtRt.GetFldText("RtId", i));
                        values.Add("," + dtRt.GetFldText("RtName", i));
                        cdt.Add(dtId, values);
                    }

                }
            }

            // A table with no template rows keeps whatever MapByRtIds and MapByRtNames it already
            // had.
            if (this.cdt.ContainsKey(bo.Id))
            {
                values = cdt[bo.Id];
                bo.MapByRtIds = values[0].Substring(1);
                bo.MapByRtNames = values[1].Substring(1);
            }
        }

        /// <summary>
        /// Clears the values left from earlier calls so that only this object's data is written
        /// into row rowNo.
        /// </summary>
        private void _SetBO(ESDBTable bo, int rowNo = 0)
        {
            ClearValues();
            _SetBO0(bo, rowNo);
        }

        /// <summary>
        /// Clears values and filters from any earlier query before filtering on the id. The id is
        /// passed as text only so it can appear in the not-found error.
        /// </summary>
        public ESDBTable GetOne(int dtId, bool withFlds = true, bool withRts = false, bool withVirtual = false)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DtId", dtId);

            return _GetOne(withFlds, withRts, dtId.ToString(), withVirtual);
        }

        public ESDBTable GetOne(string name, bool withFlds = true, bool withRts = false, bool withVirtual = false)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DtName", name);

            return _GetOne(withFlds, withRts, name, withVirtual);
        }

        /// <summary>
        /// Builds the list of sub-tables to load. Example: withFlds and withRts give
        /// ",ES_DataField,ES_v_Rtts", which becomes "ES_DataField,ES_v_Rtts,ES_DtDesignAcl". If
        /// neither flag is set the list stays empty and ES_DtDesignAcl is not added.
        /// </summary>
        private ESDBTable _GetOne(bool withFlds = true, bool withRts = false, string cdn = "", bool withVirtual = false)
        {
            string subTabNames = "";
            if (withFlds)
                subTabNames += ",ES_DataField";
            if (withRts)
                subTabNames += ",ES_v_Rtts";

            // Virtual fields are filtered out only when fields are being loaded.
            if(withFlds && !withVirtual)
                this.SubTable("ES_DataField").SetFilter("IsVirtual", 0);

            if (!string.IsNullOrEmpty(subTabNames))
            {
                subTabNames = subTabNames.Substring(1);
                subTabNames += ",ES_DtDesignAcl";
            }

            bool res_bool;
            res_bool = this.GetOne(subTabNames:subTabNames);

            // A failed query returns null and keeps the base error. A query that succeeds but
            // finds no row sets error 24100 with the id or name.
            if (!res_bool)
                return null;
            if (this.MainTable.RecordNum == 0)
            {
                this.SetErr(24100, cdn);
                return null;
            }
            ESDBTable res = _GetBO();
            return res;
        }

        /// <summary>
        /// Reloads only the ES_DataField rows of x, ordered by FldNo, and replaces x's fields from
        /// them. It returns false with the sub-table's error if the query fails.
        /// </summary>
        public bool GetFlds_(ref ESDBTable x)
        {
            BOTable subTab = this.SubTable("ES_DataField");

            subTab.ClearValuesAndFilter();
            subTab.SetFilter("DtId", x.Id);
            if (!subTab.GetList(orderFlds: "FldNo"))
            {
                this.SetErr(subTab.ErrInfo);
                return false;
            }
            cPureDt p = x;   
            _GetBO_Flds(ref p);
            return true;
        }

        /// <summary>
        /// Assigns ids to new fields, saves the fields, deletes stored fields no longer in x, and
        /// may create the primary key. With commit false, the caller's transaction is used and
        /// nothing is committed here.
        /// </summary>
        public bool UpdateFlds(ref ESDBTable x, bool newOnly = false, bool commit = true)
        {
            bool res = false;

            try
            {
                int newCount = 0;
                // First pass only counts fields with Id 0, so that ids can be requested in a
                // single GetSysId call.
                for (int i = 0; i < x.Fields.Count; i++)
                    if (x.Fields[i].Id == 0)
                        newCount++;

                int fldId = 0;
                if (newCount > 0)
                {
                    // The returned value is used as the first id of a block. Example: three new
                    // fields and a return value of 100 give ids 100, 101 and 102 in field order.
                    fldId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdFldId, newCount);
                    for (int i = 0; i < x.Fields.Count; i++)
                    {
                        if (x.Fields[i].Id == 0)
                        {
                            x.Fields[i].Id = fldId;
                            x.Fields[i].DtId = x.Id;
                            x.Fields[i].DtName = x.Name;
                            fldId++;
                        }
                    }
                }

                // Runs after new ids are assigned and before any save. It lists ids of stored
                // fields that are absent from x.Fields, i.e. fields removed from the object.
                string exceptFldIds = _exceptFldIds(x);
                ESDBFieldRepo fieldRepo = new ESDBFieldRepo();
                // The field repository joins this transaction, so field saves and deletes commit
                // or roll back together with the table.
                fieldRepo.JoinTrans((BaseDBOperator)this);
                if (commit)
                    this.BeginTrans(ref res);

                ESDBField _f;
                string _pkStr = "";
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    _f = x.Fields[i];
                    // Collects the RealName of every key field. Example: ",A,B" becomes "A,B" once
                    // the leading comma is cut below.
                    if (_f.IsPk)
                        _pkStr += "," + _f.RealName;

                    // With newOnly set, fields already in the database are skipped. The second
                    // Save argument is true only when x.Created is set and DsId is 0.
                    if (!newOnly || !_f.ExistsInDB)
                        if (!fieldRepo.Save(ref _f, x.Created && x.DsId == 0, this.m_oDba))
                        {
                            this.SetErr(fieldRepo.ErrInfo);
                            return false;
                        }
                }

                if (!string.IsNullOrEmpty(_pkStr))
                     _pkStr = _pkStr.Substring(1);

                // Deletes the removed fields. Field-repository error 10120 is reported as 24103;
                // any other error is copied as it is.
                if (!string.IsNullOrEmpty(exceptFldIds) && !fieldRepo.Delete(x.Id, exceptFldIds))
                {
                    if (fieldRepo.ErrNumber == 10120) //被表间公式引用
                        SetErr(24103);
                    else
                        this.SetErr(fieldRepo.ErrInfo);
                    return false;
                }

                // The key is created only for created, non-view tables with DsId 0 that have at
                // least one key field. Its name is "pk_" plus the table id, e.g. "pk_42".
                if (x.Created && !x.IsView && x.DsId == 0 && !string.IsNullOrEmpty(_pkStr))
                    DBHelper.CreatePk(this.m_oDba, x.Name, "pk_" + x.Id.ToString(), _pkStr);

                // When commit is false this returns true and leaves the commit to the caller.
                bool committed = true;
                if (commit)
                    committed = this.CommitTrans(ref res);
                return committed;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally { this.EndTrans(res); }
        }

        /// <summary>
        /// Example: stored field ids 1, 2 and 3 with bo holding 1 and 3 give the filter FldId not
        /// in (1,3) and the result "2". If bo has no fields, only the DtId filter applies and every
        /// stored field id is returned.
        /// </summary>
        private string _exceptFldIds(ESDBTable bo)
        {
            BOTable field = this.SubTable("ES_DataField");

            field.ClearValuesAndFilter();
            field.SetFilter("DtId", bo.Id);
            if (bo.Fields.Count > 0)
            {
                field.SetFilter("FldId", bo.Fields[0].Id, "not in");
                for (int i = 1; i < bo.Fields.Count; i++)
                    field.AddValue2Filter("FldId", bo.Fields[i].Id);
            }

            // A failed query throws, and UpdateFlds' catch turns that into an error.
            if (!field.GetList(false, "FldId"))
                throw new ESDBException(field.ErrDescription);

            if (field.RecordNum == 0)
                return "";

            string res = field.GetFldText("FldId");
            for (int i = 1; i < field.RecordNum; i++)
                res += "," + field.GetFldText("FldId", i);
            return res;
        }

        /// <summary>
        /// 保存数据表
        /// </summary>
        /// <param name="x">数据表bo</param>
        /// <param name="withFlds">是否要同时保存字段</param>
        /// <param name="dba">数据库连接</param>
        public bool Save(ref ESDBTable x, bool withFlds = true, IDBAccessor dba = null)
        {
            // Builds res through BeginTrans. The finally block passes res to EndTrans on every
            // exit, including the early returns.
            bool res = false;
            try
            {
                if (dba != null)
                   this.JoinTrans(dba); //避免对同一个数据包管理器的嵌套调用
                
                // A table counts as new if it is not in the database or has Id 0. A new id is
                // drawn only when Id is 0, so a non-stored object with a preset Id keeps that Id.
                bool dtNew = !x.ExistsInDB || x.Id == 0;
                if (dtNew && x.Id == 0)
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, 1);
                
                // Writes the object into the main-table row before the transaction begins.
                _SetBO(x);
                bool modified = false;
                BeginTrans(ref res);

                // New tables are only added. withFlds is used on the update path only, so fields
                // are not written through UpdateFlds here.
                if (dtNew)
                    modified = Add(m_bAutoFillSysId:false);
                else
                {
                    modified = Update(m_bAutoFillSysId: false);
                    if (!modified)
                        return false;
                    // commit false makes UpdateFlds share this transaction instead of committing
                    // on its own.
                    if (withFlds)
                        modified = UpdateFlds(ref x, commit : false);
                }

                if (!modified)
                    return false;

                modified = CommitTrans(ref res);
                // CommitOne is called on the object only after the commit succeeds.
                if (modified)
                    x.CommitOne();
                return modified;
            }
            catch(Exception ex)
            {
                // Every exception becomes a custom-type error carrying the exception message.
                SetErr("Error in ESDBTable.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(res);
            }
        }

        /// <summary>
        /// Deletes all of the table's fields first (an empty except list), then the main row, in
        /// one transaction.
        /// </summary>
        public bool Delete(int id)
        {
            bool res = false;
            try
            {
                ESDBFieldRepo fieldRepo = new ESDBFieldRepo();
                fieldRepo.JoinTrans(m_oDba);

                BeginTrans(ref res);
                if (!fieldRepo.Delete(id, ""))
                {
                    if (fieldRepo.ErrNumber == 10120) //被表间公式引用
                        SetErr(24103);
                    else
                        this.SetErr(fieldRepo.ErrInfo);
                    return false;
                }

                MainTable.ClearFilter();
                MainTable.SetFilter("DtId", id);

                // When the row delete fails with 10120, the text between the first "[" and the
                // last "]" of the error is split by commas. Example: "...[a,9,b,c,d,e]" has "9" as
                // item 1, so the message is rebuilt from item 5 ("e") and item 3 ("c") as the
                // template and formula names. Other errors are left unchanged.
                if (!Delete(true, false,true))
                {
                    if (ErrNumber == 10120) //被表间公式引用
                    {
                        //取出表名
                        string firStr = ErrDescription.Substring(ErrDescription.IndexOf("[") + 1);
                        firStr = firStr.Remove(firStr.LastIndexOf("]"));
                        string[] strs = firStr.Split(',');
                        if (strs[1] == "9")
                        {
                            SetErr(10120, string.Format("模板[{0}]表间公式[{1}]引用", strs[5],strs[3]));
                        }
                    }
                    return false;
                }

                return CommitTrans(ref res);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(res);
            }
        }

        /// <summary>
        /// Lists tables sharing a template with dtName whose State2 is 1, limited to rtId when one
        /// is given. The DtName2 values are combined by LinkFldValue. No match returns dtName
        /// itself; a failure returns "" with the error set.
        /// </summary>
        public string GetRelaDtNames(string rtId, string dtName)
        {
            try
            {
                BOTable sameRt = this.SubTable("ES_v_DtOnSameRt");
                sameRt.ClearValuesAndFilter();
                if (!string.IsNullOrEmpty(rtId))
                    sameRt.SetFilter("RtId", rtId);
                sameRt.SetFilter("DtName1", dtName);
                sameRt.SetFilter("State2", 1);

                if(!sameRt.GetList(true, "DtName2"))
                {
                    this.SetErr(sameRt.ErrInfo);
                    return "";
                }

                if (sameRt.RecordNum == 0)
                    return dtName;

                return sameRt.LinkFldValue("DtName2");
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetRelaDtName: " + ex.Message, CESEnum_ErrType.Customed);
                return "";
            }
        }

        /// <summary>
        /// An empty name returns true. No matching template row returns false, and so does any
        /// template that has a workflow. Each RtId is checked through a new workflow repository on
        /// the same connection state.
        /// </summary>
        public bool AllTmpsNotHasWf(string dtName)
        {
            if (string.IsNullOrEmpty(dtName))
                return true;

            try
            {
                BOTable sameRt = this.SubTable("ES_v_DtOnSameRt");
                sameRt.ClearValuesAndFilter();
                sameRt.SetFilter("DtName1", dtName);
                sameRt.SetFilter("State2", 1);

                if (!sameRt.GetList(true, "RtId"))
                {
                    this.SetErr(sameRt.ErrInfo);
                    return false;
                }

                if (sameRt.RecordNum == 0)
                    return false;

                cWorkflowRepo wfr = new cWorkflowRepo();
                wfr.Connect(m_oConnState);
                for (int i = 0; i < sameRt.RecordNum; i++)
                    if (wfr.HasWorkflow(sameRt.GetFldValue<string>("RtId",i)))
                        return false;
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.AllTmpsNotHasWf: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public bool CheckDtExist(string dtName)
        {
            // Clears only the main table's values; its filters are left as they are.
            MainTable.ClearValues();
            MainTable.SetFldValue("DtName", dtName);
            return !this.MainTable.ne("DtName");
        }

        /// <summary>
        /// Each filter member adds one condition to the main table, except rtId, which filters the
        /// ES_v_Rtts sub-table. Returns null with the error set on failure.
        /// </summary>
        public ESDBTables GetAll(CESType_FilterTable filter, bool withFlds = true, bool withRts = false)
        {
            try
            {
                ESDBTables res = new ESDBTables();
                this.ClearValuesAndFilter();

                string flds = "";
                // simpleInfo limits the loaded columns to DtId and DtName.
                if(filter.simpleInfo)
                    flds = "DtId,DtName";

                if(filter.noView)
                    MainTable.SetFilter("IsView", 0);

                if (filter.createdOnly)
                    MainTable.SetFilter("State", 1);

                if (!string.IsNullOrEmpty(filter.fdsName))
                    MainTable.SetFilter("FDsName",filter.fdsName);

                if (!string.IsNullOrEmpty(filter.rtId))
                {
                    BOTable tab = this.SubTable("ES_v_Rtts");
                    tab.SetFilter("RtId", filter.rtId);
                }

                if (!string.IsNullOrEmpty(filter.dtNames))
                {
                    // Example: "a,b,c" becomes the filter DtName in (a, b, c). The dtIds list
                    // below is handled the same way.
                    string[] dtNames = filter.dtNames.Split(',');

                    MainTable.SetFilter("DtName", dtNames[0], "in");
                    for (int i = 1; i < dtNames.Length; i++)
                        this.MainTable.AddValue2Filter("DtName", dtNames[i]);
                }

                if (!string.IsNullOrEmpty(filter.dtIds))
                {
                    string[] dtIds = filter.dtIds.Split(',');

                    MainTable.SetFilter("DtId", dtIds[0], "in");
                    for (int i = 1; i < dtIds.Length; i++)
                        this.MainTable.AddValue2Filter("DtId", dtIds[i]);
                }

                if(filter.canMapOnly)
                    MainTable.SetFilter("IfCanMap", 1);
                
                // Type 1 means BuiltIn 0 and DsId 0, type 2 means BuiltIn 1, and type 3 means
                // BuiltIn 0 and DsId not 0. Any other value adds no condition.
                switch (filter.tableType)
                {
                    case 1:                    
                        MainTable.SetFilter("BuiltIn", 0);
                        MainTable.SetFilter("DsId", 0);
                        break;
                    case 2:
                        MainTable.SetFilter("BuiltIn", 1);
                        break;
                    case 3:
                        MainTable.SetFilter("BuiltIn", 0);
                        MainTable.SetFilter("DsId", 0, "<>");
                        break;
                }

                // Applied after the type switch, so a positive dsId is also set on DsId.
                if (filter.dsId > 0)
                    MainTable.SetFilter("DsId", filter.dsId);

                string subTabNames = "";
                if (withFlds)
                    subTabNames += ",ES_DataField";
                if (withRts)
                    subTabNames += ",ES_v_Rtts";
                if (!string.IsNullOrEmpty(subTabNames))
                    subTabNames = subTabNames.Substring(1);

                // The fourth argument is true only when no sub-table is requested.
                if (!GetList(false, false, "DtName", string.IsNullOrEmpty(subTabNames), flds, subTabNames))
                    return null;
                // Starts at row 0 so that _GetBO_Rts rebuilds cdt before later rows use it.
                // Results are keyed by table name.
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBTable dt = _GetBO(i);
                    res.Add(dt.Name, dt,dt.Id);
                }
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// A userId of 0 matches every access row with UserId above 0. Only tables whose Qry flag
        /// is 1 are returned.
        /// </summary>
        public ESDBTables GetAllForDesigner_Qry(int userId, bool withSysTable = true)
        {
            try
            {
                ESDBTables res = new ESDBTables();
                this.ClearValuesAndFilter();

                BOTable acl = this.SubTable("ES_v_DtDesignAcl");
                if(userId == 0)
                    acl.SetFilter("UserId", 0, ">");
                else
                    acl.SetFilter("UserId", userId);
                acl.SetFilter("Qry", 1);

                //显示用户表
                if(!GetList(false, false, noFlds:false, subTab:"ES_v_Rtts", onlySimpleFlds:true))
                    return null;

                // Clears the main filter and reads the BuiltIn tables with different GetList flags
                // from the first call. The loop below then reads all rows the main table holds.
                if (withSysTable)
                {
                    MainTable.ClearFilter();
                    MainTable.SetFilter("BuiltIn", 1);
                    if (!GetList(true, true, noFlds: true))
                        return null;
                }

                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBTable dt = _GetBO(i);
                    // Only the first row for each name is kept, and entries are added with 0 as
                    // the third argument.
                    if(!res.ContainsKey(dt.Name))
                        res.Add(dt.Name, dt, 0);
                }
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllForDesigner: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Same flow as the Qry variant but filters Rewrite. withFds false limits the result to
        /// tables with DsId 0, and no built-in tables are added.
        /// </summary>
        public ESDBTables GetAllForDesigner_Write(int userId, bool withFds = true)
        {
            try
            {
                ESDBTables res = new ESDBTables();
                this.ClearValuesAndFilter();

                BOTable acl = this.SubTable("ES_v_DtDesignAcl");
                if (userId == 0)
                    acl.SetFilter("UserId", 0, ">");
                else
                    acl.SetFilter("UserId", userId);
                acl.SetFilter("Rewrite", 1);

                if(!withFds)
                    MainTable.SetFilter("DsId", 0);

                if (!GetList(false, false, noFlds: false, subTab: "ES_v_Rtts", onlySimpleFlds: true))
                    return null;

                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBTable dt = _GetBO(i);
                    if (!res.ContainsKey(dt.Name))
                        res.Add(dt.Name, dt, 0);
                }
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllForDesigner: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Same as the Rewrite variant, but filters the Map flag instead.
        /// </summary>
        public ESDBTables GetAllForDesigner_Map(int userId, bool withFds = true)
        {
            try
            {
                ESDBTables res = new ESDBTables();
                this.ClearValuesAndFilter();

                BOTable acl = this.SubTable("ES_v_DtDesignAcl");
                if (userId == 0)
                    acl.SetFilter("UserId", 0, ">");
                else
                    acl.SetFilter("UserId", userId);
                acl.SetFilter("Map", 1);

                if (!withFds)
                    MainTable.SetFilter("DsId", 0);

                if (!GetList(false, false, noFlds: false, subTab: "ES_v_Rtts", onlySimpleFlds: true))
                    return null;

                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBTable dt = _GetBO(i);
                    if (!res.ContainsKey(dt.Name))
                        res.Add(dt.Name, dt, 0);
                }
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllForDesigner: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Returns the tables that have at least one ES_DataField row with BaseType 11, loaded
        /// without field lists.
        /// </summary>
        public ESDBTables GetHaveFpTmpTables()
        {
            try
            {
                ESDBTables res = new ESDBTables();
                this.ClearValuesAndFilter();

                BOTable flds = this.SubTable("ES_DataField");
                flds.SetFilter("BaseType", 11);

                if (!GetList(false, false, noFlds: true))
                    return null;

                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBTable dt = _GetBO(i);
                    res.Add(dt.Name, dt, 0);
                }
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetHaveFpTmpTables: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// True only if the list is non-empty and every table is in a link server, has an Oracle
        /// FdsDbmsType, and shares the DsId of the first table.
        /// </summary>
        public bool CheckCanUseOpenquery(ESDBTables dts)
        {
            //表数量为0时也是不能用
            if (dts.Count == 0)
                return false;

            ESDBTable _dt;
            int _fdsId = 0;

            //检查是不是每张表都支持远程访问,并且源数据库类型都是Oracle
            //检查是不是都来自同一个数据库连接
            for (int i = 0; i < dts.Count; i++)
            {
                _dt = dts.Item(i);

                if (!_dt.InLinkServer)
                    return false;
                if (!DBHelper.IsOracle(_dt.FdsDbmsType))
                    return false;

                if (i == 0)
                    _fdsId = _dt.DsId;
                else
                    if (_dt.DsId != _fdsId)
                        return false;

            }

            return true;
        }

        /// <summary>
        /// Reads tab elements under //dd/tabs into ESDBTable objects keyed by display name, or by
        /// real name when useRealNameAsKey is set. Any parse or conversion error returns null with
        /// the message set.
        /// </summary>
        public ESDBTables GetAllFromXml(string tablesXml, string tabNames = "", bool useRealNameAsKey = false)
        {
            try
            {
                ESDBTables res = new ESDBTables();

                XmlDocument xml = new XmlDocument();
                // With no resolver, external resources are not fetched while the text is loaded.
                xml.XmlResolver = null;
                xml.LoadXml(tablesXml);

                XmlNode tabs = xml.SelectSingleNode("//dd/tabs");

                //设定要读取的数据表名称
                string findStr = "";
                // With no names, "tab" selects the direct tab children of tabs. Example: "A,B"
                // gives "//tab[@name='A' or @name='B']", and that path searches the whole document
                // from its root.
                if (string.IsNullOrEmpty(tabNames))
                    findStr = "tab";
                else
                {
                    string[] gotTabNames = tabNames.Split(',');
                    for (int i = 0; i < gotTabNames.Length; i++)
                    {
                        if(i > 0)
                            findStr += " or ";
                        findStr += string.Format("@name='{0}'", gotTabNames[i]);
                    }
                    findStr = "//tab[" + findStr + "]";
                }

                XmlNodeList tbs = tabs.SelectNodes(findStr);
                ESDBTable newTb;
                ESDBField newFld;
                XmlNodeList flds;
                foreach (XmlElement tb in tbs)
                {
                    newTb = new ESDBTable();
                    newTb.RealName = tb.GetAttribute("name");
                    newTb.Name = tb.GetAttribute("dispName");

                    flds = tb.SelectNodes("flds/fld");
                    foreach (XmlElement fld in flds)
                    {
                        newFld = new ESDBField();
                        newFld.RealName = fld.GetAttribute("name");
                        newFld.Name = fld.GetAttribute("dispName");
                        newFld.DataType = fld.GetAttribute("dt");
                        // int.Parse throws on a missing or non-numeric dt attribute, which makes
                        // the whole call return null.
                        newFld.BaseType = _esDataType2BaseType(int.Parse(newFld.DataType));
                        newFld.IsPk = fld.GetAttribute("isPK") == "1";

                        // Fields are keyed by display name.
                        newTb.Fields.Add(newFld.Name, newFld, 0);
                    }

                    if(useRealNameAsKey)
                        res.Add(newTb.RealName, newTb, 0);
                    else
                        res.Add(newTb.Name, newTb, 0);
                }
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetAllFromXml: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Codes 1, 2, 3, 6 and 8 map to numeric, 4 maps to date, and every other code maps to
        /// string.
        /// </summary>
        private CESEnum_BaseType _esDataType2BaseType(int dType)
        {
            CESEnum_BaseType res = CESEnum_BaseType.esBaseTypeString;
            switch (dType)
            {
                case 1:
                case 2:
                case 3:
                case 6:
                case 8:
                    res = CESEnum_BaseType.esBaseTypeNum;
                    break;
                case 4:
                    res = CESEnum_BaseType.esBaseTypeDate;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Joins dba first, so the lookup and the create below run on the shared connection. The
        /// table is loaded with its fields, since GetOne loads them by default. An unknown name
        /// returns false with the lookup's error.
        /// </summary>
        internal bool CreateSpecialTable(string dtName, int mode, IDBAccessor dba = null)
        {
            if (dba != null)
               JoinTrans(dba); //避免对同一个数据包管理器的嵌套调用

            ESDBTable dt = GetOne(dtName);
            if (dt == null)
                return false;

            return CreateSpecialTable(dt, mode);
        }

        /// <summary>
        /// Mode 1 targets name+"_wi", mode 2 targets name+"_bak", and any other mode uses the
        /// table's own name. A target that already exists returns true without creating anything.
        /// </summary>
        internal bool CreateSpecialTable(ESDBTable dt, int mode, IDBAccessor dba = null)
        {
            bool trans = false;
            try
            {
                if (dba != null)
                    JoinTrans(dba); //避免对同一个数据包管理器的嵌套调用

                BeginTrans(ref trans);

                string destTabn = dt.Name;
                switch (mode)
                {
                    case 1:
                        destTabn += "_wi";
                        break;
                    case 2:
                        destTabn += "_bak";
                        break;
                }

                if (DBHelper.TableExists(m_oDba, destTabn))
                    return true;

                string sql = _generateSpecialSql(dt, mode);
                cESParams oParams = new cESParams();

                m_oDba.ExecSql(ref sql, oParams);

                // Adds two indexes on the new table: one on the record-id and work-item-id system
                // columns, and one on the work-item-id column alone.
                string idxFlds = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
                DBHelper.CreateIndex(m_oDba, destTabn, "idx1", idxFlds, false, false, true);


                DBHelper.CreateIndex(m_oDba, destTabn, "idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), false, false, true);

                return CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                // Any exception is reported as error 24112 with the exception message appended.
                SetErr(24112, (CESEnum_ErrType)(-1), "Error in ESDBTable.CreateSpecialTable: " + ex.Message);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// Builds the create statement from the non-virtual fields, using their Name, then adds the
        /// seven system columns. Example: fields A (int, key) and B (varchar(10)) in mode 1 give
        /// "create table [T_wi]([A] int null,[B] varchar(10) null,...system columns)".
        /// </summary>
        private string _generateSpecialSql(ESDBTable dt, int mode = 0)
        {
            string destTabn = dt.Name;
            string asCtype;
            ESDBField _f;
            string defSql;

            switch (mode)
            {
                case 1:
                    destTabn += "_wi";
                    break;                
                case 2:
                    destTabn += "_bak";
                    break;
            }

            defSql = "";
            _f = null;
            string strs = "";
            for (int i = 0; i < dt.Fields.Count; i++)
            {
                _f = dt.Fields[i];

                if (_f.IsVirtual)
                    continue;

                strs += ",";
                // Mode 0 keeps NOT NULL on key and identity columns. Other modes make every column
                // nullable and turn identity columns into plain int; for tables with DsId not 0,
                // this also covers types whose text contains "identity".
                if (mode == 0)
                    strs += string.Format("[{0}] {1} {2}", _f.Name, _f.InnerType, (_f.IsPk || _f.IsIdentity) ? "not null" : "null");
                else
                {
                    asCtype = _f.InnerType;
                    if ((_f.IsIdentity) || (dt.DsId != 0 && _f.InnerType.IndexOf("identity", StringComparison.OrdinalIgnoreCase) >= 0))
                        asCtype = "int";
                    
                    strs += string.Format("[{0}] {1} null", _f.Name, asCtype);
                }
            }

            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRn) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNum);
            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysCn) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNum);
            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRc1) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRtId) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeString, 20);
            strs += "," + SqlHelper.SysFldName(CESEnum_SysFld.sysChanged) + " " + DBHelper.TypeSpec(CESEnum_BaseType.esBaseTypeNum);
            strs += ")";

            // The closing ")" is already at the end of the column list, so Trim(',') only removes
            // the leading comma.
            return "create table [" + destTabn + "](" + strs.Trim(',');
        }

        /// <summary>
        /// Clears old errors, then returns the whole ES_v_UserDBTableInfo sub-table as a recordset.
        /// A null result copies the sub-table's error.
        /// </summary>
        public IESRecordset GetUserDBTableInfo()
        {
            this.ClearErr();
            try
            {
                BOTable tb = this.SubTable("ES_v_UserDBTableInfo");
                tb.ClearValuesAndFilter();
                IESRecordset res = tb.GetRs(false, "", "", 0, true);
                if (res == null)
                    this.SetErr(tb.ErrInfo);
                return res;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESDBTable.GetUserDBTableInfo: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
    }
}
