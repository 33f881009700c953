/*
 * Stores database view definitions and keeps the matching SQL Server views in step with them. Each
 * view is a main data-table record plus one ES_ViewTable sub-row linked by DtId; SetBO_ writes an
 * ESDBView into both, and GetBO_ reads it back by matching the sub-row to the record's Id. Save
 * and RefreshSpec build or check the select statement, write the rows, then drop and re-create the
 * database view inside one transaction. Save and Delete also rebind or clear data references
 * through a second repository that shares this repository's accessor. Reads set filters on the
 * main and sub tables, fetch, and convert each loaded row. The file also declares delete-task
 * steps, a task holding an ordered list of them, and a list of such tasks.
 */
using ObraVan;
using Newtonsoft.Json;
using System;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Builds on cPurDtRepo's main-table handling, adding the ES_ViewTable sub-table and a
/// data-reference repository that must join the same transaction.
/// </summary>
public class ESDBViewRepo : cPurDtRepo
{
    protected override void Init_()
    {
        // The base schema is set up first so the main table exists before the sub-table is
        // attached to it.
        base.Init_();
        //ES_ViewTable
        this.AddSubTable("ES_ViewTable", "ES_v_View", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);
        this.AddFldInSub("ES_ViewTable", "DtId", ESDataTypes.esInt, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        this.AddFldInSub("ES_ViewTable", "DefineType", ESDataTypes.esInt, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        this.AddFldInSub("ES_ViewTable", "DefineData", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "SelectStmt", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "CreateStmt", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "ViewDesc", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        // BaseTables and JoinCond get explicit lengths of 500 and 1000; GetDependTmps matches
        // table names inside the BaseTables text.
        this.AddFldInSub("ES_ViewTable", "BaseTables", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_ViewTable", "JoinCond", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "", 1000);
        this.AddFldInSub("ES_ViewTable", "Filter", ESDataTypes.esVarchar, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "UseIsNull", ESDataTypes.esInt, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "ClassId", ESDataTypes.esInt, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "Remark", ESDataTypes.esVarchar, "", "", 2000, false);
        // Path and ClassFullName are read back in GetBO_ but SetBO_ never writes them.
        this.AddFldInSub("ES_ViewTable", "Path", ESDataTypes.esVarchar, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_ViewTable", "ClassFullName", ESDataTypes.esVarchar, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_ViewTable", "IsDistinct", ESDataTypes.esInt, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        // UpdTime is neither read nor written here; GetAllForDesigner only sorts by it.
        this.AddFldInSub("ES_ViewTable", "UpdTime", ESDataTypes.esDateTime, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_ViewTable", "NotAddRcIdRel", ESDataTypes.esInt, this.GetDisplayName(ObraVan.Enum_DispName.ES_HomeInfo_Id), "");
        // Links the sub-row's DtId to the main record's DtId with cascade as the first delete
        // action.
        this.AddFk("ES_ViewTable", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    /// <summary>
    /// _GetBO0 fills the main-table part for the given row. The sub-table is then scanned for the
    /// row whose DtId equals the loaded Id, because after a list fetch it can hold rows for many
    /// views. If none matches, the view-specific fields keep their defaults.
    /// </summary>
    private ESDBView GetBO_(int row = 0)
    {        
        ESDBView bo = new ESDBView();
        // Marks the object as loaded, so Save updates it rather than adding it unless its Id is 0.
        bo.ExistsInDB = true;
        // _GetBO0 takes a cPureDt by reference, so the view goes through a base-typed local.
        cPureDt dt = bo;
        this._GetBO0(ref dt, row);
        var t = this.SubTable("ES_ViewTable");
        
        {
            for (var i = 0; i < t.RecordNum; i++)
            {
                if (t.GetFldValue<int>("DtId", i) == bo.Id)
                {
                    bo.DefineType = (CESEnum_ViewDefineType)t.GetFldValue<int>("DefineType", i);
                    bo.DefineData = t.GetFldValue<string>("DefineData", i);
                    // Save writes an empty DefineData for every type except Union, so this parse
                    // only carries a definition for union views.
                    bo.UnionDefine = JsonConvert.DeserializeObject<UnionDefine>(bo.DefineData);
                    bo.SelectStmt = t.GetFldValue<string>("SelectStmt", i);
                    bo.CreateStmt = t.GetFldValue<string>("CreateStmt", i);
                    bo.Description = t.GetFldValue<string>("ViewDesc", i);
                    bo.BaseTables = t.GetFldValue<string>("BaseTables", i);
                    bo.JoinCond = t.GetFldValue<string>("JoinCond", i);
                    bo.Filter = t.GetFldValue<string>("Filter", i);
                    // Flags are stored as ints; any nonzero value reads as true.
                    bo.UseIsNull = t.GetFldValue<int>("UseIsNull", i) != 0;
                    bo.ClassId = t.GetFldValue<int>("ClassId", i);
                    bo.Path = t.GetFldValue<string>("Path", i);
                    bo.Remark = t.GetFldValue<string>("Remark", i);
                    bo.ClassFullName = t.GetFldValue<string>("ClassFullName", i);
                    bo.IsDistinct = t.GetFldValue<int>("IsDistinct", i) != 0;
                    bo.NotAddRcIdRel = t.GetFldValue<int>("NotAddRcIdRel", i) != 0;
                    
                    // The first matching sub-row wins.
                    break;
                }
            }
        }
        return bo;
    }

    /// <summary>
    /// Writes the view into the current row of the main table and the ES_ViewTable sub-table.
    /// Callers then Add or Update.
    /// </summary>
    private void SetBO_(ESDBView bo, int row = 0)
    {
        // The stored real name is forced to equal the view name.
        bo.RealName = bo.Name;
        // Clears values left by an earlier read or write so they are not saved with this object.
        this.ClearValues();
        this._SetBO0(bo, row);
        {
            var t = this.SubTable("ES_ViewTable");
            // DtId is given both the current Id and Id_0.
            t.SetFldValue("DtId", bo.Id, bo.Id_0);

            t.SetFldValue("DefineType", (int)bo.DefineType);
            t.SetFldValue("DefineData", bo.DefineData);
            t.SetFldValue("SelectStmt", bo.SelectStmt);
            t.SetFldValue("CreateStmt", bo.CreateStmt);
            t.SetFldValue("ViewDesc", bo.Description);
            t.SetFldValue("BaseTables", bo.BaseTables);
            t.SetFldValue("JoinCond", bo.JoinCond);
            t.SetFldValue("Filter", bo.Filter);
            t.SetFldValue("UseIsNull", bo.UseIsNull ? 1 : 0);
            t.SetFldValue("ClassId", bo.ClassId);
            t.SetFldValue("Remark", bo.Remark);
            t.SetFldValue("IsDistinct", bo.IsDistinct ? 1 : 0);
            t.SetFldValue("NotAddRcIdRel", bo.NotAddRcIdRel ? 1 : 0);
        }
    }
    /// <summary>
    /// Data-reference repository. Connect and both JoinTrans overloads hand it this repository's
    /// accessor, so its reference writes land in the same transaction as the view rows.
    /// </summary>
    private ESDataRefRepo repo_cl = new ESDataRefRepo();

    public ESDBViewRepo()
    {
        this.Init_();
    }

    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, "");
        // m_oDba only exists after the base connect, so the join must follow it.
        this.repo_cl.JoinTrans(this.m_oDba);
    }
    public new void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        this.repo_cl.JoinTrans(m_oDba);
    }
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        // This overload passes the operator itself rather than m_oDba.
        this.repo_cl.JoinTrans(x);
    }
    /// <summary>
    /// Returns null when no record has this id or the fetch fails. Exceptions are recorded with
    /// error 24201.
    /// </summary>
    public ESDBView GetOne(int id)
    {
        try
        {
            // The repository object is reused between calls, so earlier values and filters are
            // cleared before filtering on the id.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DtId", id);
            // A failed fetch returns null without a new error here, leaving whatever the fetch
            // recorded.
            if (!this.GetOne(false, "", "", true))
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            // Only row 0 is converted, even if the filter matched more.
            ESDBView bo = this.GetBO_();
            return bo;
        }
        catch (Exception exception)
        {
            this.SetErr(24201, CESEnum_ErrType.Customed, exception.Message);
            return null;
        }
    }
    /// <summary>
    /// 根据名称获取视图对象
    /// </summary>
    /// <param name="name">视图名称</param>
    /// <returns></returns>
    public ESDBView GetOne(string name)
    {
        try
        {
            this.ClearValuesAndFilter();
            // Same path as the id lookup, but matches on the main table's DtName column.
            this.MainTable.SetFilter("DtName", name);
            if (!this.GetOne(false, "", "", true))
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            ESDBView bo = this.GetBO_();
            return bo;
        }
        catch (Exception exception)
        {
            this.SetErr(24201, CESEnum_ErrType.Customed, exception.Message);
            return null;
        }
    }

    /// <summary>
    /// 保存数据视图
    /// </summary>
    /// <param name="x">数据视图</param>
    /// <param name="replaceDtName">替换的数据表名称</param>
    /// <param name="replaceFldNames">替换的字段名称</param>
    /// <returns></returns>
    public bool Save(ref ESDBView x, string replaceDtName = "", string replaceFldNames = "")
    {
        // Passed by reference to BeginTrans and CommitTrans, and read by EndTrans in the finally
        // block. Any early return or exception after BeginTrans therefore ends the transaction
        // with success false.
        bool success = false;
        try
        {
            // Collects the tables, fields and rules that GenSelectStmt finds. For DirectSql it
            // stays empty, so RemoveRefAndBind later receives empty relation lists.
            var ri = new ESType_RuleRelation();
            if (x.DefineType == CESEnum_ViewDefineType.DirectSql)
            {
                // A direct-SQL view must carry its own statement; an empty one fails with error
                // 24204.
                if (string.IsNullOrEmpty(x.SelectStmt))
                {
                    this.SetErr(24204, new string[0]);
                    return false;
                }
                // Runs the statement in a temporary view and rebuilds x.Fields from the result
                // columns. This happens before the transaction begins.
                if (!this._VerifySql(ref x))
                {
                    return false;
                }
            }
            else
            {
                // Other definition types generate SelectStmt from the definition, filling ri and
                // applying the name replacements.
                if (!x.GenSelectStmt(this.m_oConnState, ref ri, replaceDtName, replaceFldNames))
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }
            // Example: Name V1 with SelectStmt "select a from t" gives "create view [V1] as select
            // a from t".
            x.CreateStmt = string.Format("create view [{0}] as {1}", x.Name, x.SelectStmt);
            // Decided before _GenId, so the add-or-update choice follows the state the caller
            // passed in.
            bool isNew = (!x.ExistsInDB || x.Id == 0);
            cPureDt dt = x;
            this._GenId(ref dt);

            // When the view names a class, that class is imported through the data-reference
            // repository before any rows are written. Failure sets error 24103.
            string className = x.ImportToClass_();
            if (!string.IsNullOrEmpty(className))
            {
                this.repo_cl.JoinTrans(this.m_oDba);
                if (!this.repo_cl.ImportToClass(Enum_DataRef_ObjType.eObjIsDF, className, false, false))
                {
                    this.SetErr(24103, new string[0]);
                    return false;
                }
            }

            // Only union views keep DefineData, as the JSON of UnionDefine that GetBO_ parses
            // back.
            if (x.DefineType == CESEnum_ViewDefineType.Union)
            {
                x.DefineData = JsonConvert.SerializeObject(x.UnionDefine);
            }
            else
            {
                x.DefineData = "";
            }

            this.SetBO_(x);
            // Only steps from here to CommitTrans are transactional; the validation and temporary
            // view above are not.
            this.BeginTrans(ref success);
            bool b = false;
            if (isNew)
            {
                b = this.Add(false, "", true);
            }
            else
            {
                // Existing views are updated; "ES_DataField" is passed to the base Update.
                b = this.Update(false, "ES_DataField", false, "");
            }
            if (!b)
            {
                return false;
            }
            // Rebinds this view's references, keyed by its Id text under eRefInView, to the
            // relations gathered when the statement was built.
            if (!this.repo_cl.RemoveRefAndBind(Enum_DataRef_RefType.eRefInView, x.Id.ToString(), ri.RelaRtts, ri.RelaRtfs, ri.RelaDataTables, ri.RelaDataFields, ""))
            {
                this.SetErr(this.repo_cl.ErrInfo);
                return false;
            }
            // Name_0 holds the earlier name. Dropping that view keeps a renamed view from leaving
            // its old database view behind.
            if (!string.IsNullOrEmpty(x.Name_0))
            {
                this._DropView(x.Name_0);
            }
            // _CreateView drops any view with the current name first, so re-saving replaces it.
            this._CreateView(x.Name, x.CreateStmt);

            b = this.CommitTrans(ref success);
            // OnSaved runs only when this repository owns the transaction, not when it joined one
            // started elsewhere.
            if (b && !this.m_bInTransTriggerByOther)
            {
                x.OnSaved();
            }
            return b;
        }
        catch (Exception exception)
        {
            // Exceptions, including a failed create from _CreateView, are recorded with error
            // 24200 and return false.
            this.SetErr(24200, CESEnum_ErrType.Customed, exception.Message);
            return false;
        }
        finally
        {
            this.EndTrans(success);
        }
    }
    /// <summary>
    /// 创建数据库视图
    /// </summary>
    /// <param name="name"></param>
    /// <param name="stmt"></param>
    private void _CreateView(string name, string stmt)
    {
        // Dropping first lets the create succeed when a view of that name already exists.
        this._DropView(name);
        cESParams p = new cESParams();
        // On failure, ThrowError is called with the accessor's error text; Save and RefreshSpec
        // catch the result.
        if (!this.m_oDba.ExecSql(ref stmt, p, "", false, 0)) ThrowError(this.m_oDba.errDescription);
    }
    /// <summary>
    /// 删除数据库视图
    /// </summary>
    /// <param name="name"></param>
    private void _DropView(string name)
    {
        cESParams p = new cESParams();
        string stmt = "";
        // The existence check on sysobjects type V means a missing view is simply skipped.
        stmt = "if exists(select * from sysobjects where xType='V' and name=N'{0}')";
        stmt += " drop view [{1}]";
        // A null name counts as empty. Quotes are doubled for the N'' literal and ] is doubled for
        // the bracketed identifier, so a]b'c becomes 'a]b''c' and [a]]b'c].
        stmt = string.Format(stmt, (name ?? "").Replace("'", "''"), (name ?? "").Replace("]", "]]"));
        this.m_oDba.ExecSql(ref stmt, p, null);
    }
    /// <summary>
    /// 根据id删除数据库视图
    /// </summary>
    /// <param name="id"></param>
    private void _DropView(int id)
    {
        // Looks up the record's DtName by id, drops the view of that name, then writes a
        // user-operation log entry on the same accessor.
        this.MainTable.ClearValuesAndFilter();
        this.MainTable.SetFilter("DtId", id);
        if (!this.MainTable.GetOne("DtName", false))
        {
            // A failed lookup throws; the caller's catch records the message.
            throw new ESProgException("Error in ESDBView._DropView: " + this.MainTable.ErrDescription);
        }
        string name = MainTable.GetFldText("DtName");

        this._DropView(name);

        ESLogItem li = new ESLogItem(ESMsgs.GetText(59617),
            ESMsgs.Format(59618, name),
            CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
        DBHelper.LogAction(li, this.m_oDba, this.st);

    }
    /// <summary>
    /// 创建临时视图验证select语句，返回查询结果
    /// </summary>
    /// <param name="stmt"></param>
    /// <returns></returns>
    private IESRecordset _VerifySql(string stmt)
    {
        // Uses its own accessor, so creating and dropping the test view commit independently of
        // this repository's transaction.
        IDBAccessor dba = DBHelper.CreateDba(this.st, "");
        cESParams p = new cESParams();
        // The timestamp suffix separates test views made at different moments.
        string viewName = "ES_v_Test_" + Pubfunc.GetTimestamp(0);
        string createStmt = string.Format("create view [{0}] as {1}", viewName, stmt);
        try
        {
            dba.ExecSql(ref createStmt, p, "", false, 0);
            // Committed so the view exists before it is queried.
            dba.CommitTrans();
            // One row is enough to expose the column names and types. The caller owns the returned
            // recordset.
            IESRecordset rs = dba.ExecQuery(string.Format("select top 1 * from {0} as a", viewName), p, null);
            return rs;
        }
        catch (Exception ex)
        {
            // An invalid statement lands here: the error is recorded and null is returned.
            this.SetErr(ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
        finally
        {
            // Runs whether or not the create succeeded; the existence check makes the drop
            // harmless when no view was made.
            string dropStmt = "if exists(select * from sysobjects where xType='V' and name=N'{0}')";
            dropStmt += " drop view [{0}]";
            dropStmt = string.Format(dropStmt, viewName);
            dba.ExecSql(ref dropStmt, p, null);
            dba.CommitTrans();
        }
    }

    /// <summary>
    /// 删除数据视图
    /// </summary>
    /// <param name="id">视图id</param>
    /// <returns></returns>
    public bool Delete(int id)
    {
        // Same transaction flag handling as in Save.
        bool b = false;
        try
        {
            // Only filters are cleared, then the main table is filtered to the one id.
            this.ClearFilter();
            this.MainTable.SetFilter("DtId", id);
            this.BeginTrans(ref b);
            // The database view is dropped inside the transaction, then the rows are deleted, then
            // the references are cleared.
            this._DropView(id);
            if (!this.Delete(true, false, true))
            {
                return false;
            }
            // Passes empty relation lists where Save passes the generated ones.
            if (!this.repo_cl.RemoveRefAndBind(Enum_DataRef_RefType.eRefInView, id.ToString(), "", "", "", "", ""))
            {
                this.SetErr(this.repo_cl.ErrInfo);
                return false;
            }
            bool result = this.CommitTrans(ref b);
            return result;
        }
        catch (Exception exception)
        {
            // Exceptions, including a failed lookup in _DropView, are recorded with error 24206.
            this.SetErr(24206, CESEnum_ErrType.Customed, exception.Message);
            return false;
        }
        finally
        {
            this.EndTrans(b);
        }
    }
    /// <summary>
    /// 刷新数据视图的特殊记录，目前特殊表记录包括：字段，指标，属性；该方法必须和GenSelectStmt方法一起使用，优先调用Save方法，再调用该方法
    /// </summary>
    /// <param name="x">数据视图</param>
    /// <param name="replaceDtName">替换的数据表名称</param>
    /// <param name="replaceFldNames">替换的字段名称</param>
    /// <returns></returns>
    public bool RefreshSpec(ESDBView x, string replaceDtName = "", string replaceFldNames = "")
    {
        // Direct-SQL views have nothing to regenerate, so this returns true without touching
        // anything.
        if (x.DefineType == CESEnum_ViewDefineType.DirectSql)
        {
            return true;
        }

        bool success = false;
        try
        {
            // Rebuilds the statement like Save, but always updates, does not import a class, and
            // does not rebind references.
            var ri = new ESType_RuleRelation();
            if (!x.GenSelectStmt(this.m_oConnState, ref ri, replaceDtName, replaceFldNames))
            {
                this.SetErr(x.ErrInfo);
                return false;
            }
            x.CreateStmt = string.Format("create view [{0}] as {1}", x.Name, x.SelectStmt);
            if (x.DefineType == CESEnum_ViewDefineType.Union)
            {
                x.DefineData = JsonConvert.SerializeObject(x.UnionDefine);
            }
            else
            {
                x.DefineData = "";
            }
            // Here the transaction begins before SetBO_, the reverse of Save.
            this.BeginTrans(ref success);
            this.SetBO_(x);
            bool b = this.Update(false, "ES_DataField", false, "");
            if (!b)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(x.Name_0))
            {
                this._DropView(x.Name_0);
            }
            this._CreateView(x.Name, x.CreateStmt);

            b = this.CommitTrans(ref success);
            // OnSaved runs on every successful commit, with no check on who owns the transaction.
            if (b)
            {
                x.OnSaved();
            }
            return b;
        }
        catch (Exception exception)
        {
            this.SetErr("Error in ESDBView:RefreshSpec: " + exception.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(success);
        }
    }
    /// <summary>
    /// 验证数据视图【直接sql定义】的sql语句
    /// </summary>
    /// <param name="stmt"></param>
    /// <returns></returns>
    public bool VerifySelectSql(string stmt)
    {
        // True when the temporary view returned a recordset. using accepts a null reference, so
        // the failure path needs no separate branch.
        try
        {
            var rs = this._VerifySql(stmt);
            using (rs)
            {
                return rs != null;
            }
        }
        catch (Exception ex)
        {
            this.SetErr(24203, CESEnum_ErrType.Customed, ex.Message);
            return false;
        }
    }
    /// <summary>
    /// 验证视图和table语句是否可用
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool _VerifySql(ref ESDBView x)
    {
        // Only direct-SQL views are checked; every other type returns true at once.
        try
        {
            if (x.DefineType != CESEnum_ViewDefineType.DirectSql)
            {
                return true;
            }

            // A null result means _VerifySql(string) has already recorded the error.
            var rs = this._VerifySql(x.SelectStmt);
            if (rs == null)
            {
                return false;
            }
            using (rs)
            {
                string fname = "";
                ESDBField g = null;
                ESDBField f = null;
                var fs = new ESDBFields();
                // Builds a new field list in result-column order. Existing field objects are
                // reused by name so their settings survive, and unknown names get a fresh
                // ESDBField.
                for (var i = 0; i < rs.fieldCount; i++)
                {
                    fname = rs.get_fieldName(i);
                    if (x.Fields.ContainsKey(fname))
                    {
                        g = x.Fields[fname];
                    }
                    else
                    {
                        g = new ESDBField();
                        x.Fields.Add(fname, g, 0);
                    }
                    if (x.m_oFieldDict.ContainsKey(fname))
                    {
                        f = x.m_oFieldDict[fname];
                        // The Id from m_oFieldDict is used only when the field has none yet.
                        if (g.Id == 0)
                        {
                            g.Id = f.Id;
                        }
                    }

                    g.Name = fname;
                    // The base type comes from the column's database type as reported by the
                    // recordset.
                    g.BaseType = DBHelper.DataType2BaseType(rs.get_fieldType(i));
                    g.RealName = DBHelper.GetFldRealname(fname);
                    g.Expr = g.RealName;
                    // Numbering starts at 1, so the third column gets No 3.
                    g.No = i + 1;
                    fs.Add(fname, g, g.Id);
                }


                // Replacing the collection drops fields that no longer appear in the result.
                x.Fields = fs;

                return true;
            }
        }
        catch (Exception ex)
        {
            this.SetErr(24203, CESEnum_ErrType.Customed, ex.Message);
            return false;
        }
    }
    /// <summary>
    /// 复制数据视图对象
    /// </summary>
    /// <param name="x"></param>
    /// <param name="newName"></param>
    /// <returns>成功返回true，失败返回false</returns>
    public bool CopyNew(ref ESDBView x, string newName)
    {
        try
        {
            // Kept for the log message after the name changes.
            var oldName = x.Name;
            // Clearing ExistsInDB and Id makes Save take the add path. Blanking Name_0 stops Save
            // from dropping the source view.
            x.ExistsInDB = false;
            x.Name = newName;
            x.Name_0 = "";
            x.Id = 0;
            x.Id_0 = 0;
            // Field ids are zeroed so the fields are stored as new ones for the copy.
            for (var i = 0; i < x.Fields.Count; i++)
            {
                x.Fields[i].Id = 0;
                x.Fields[i].Id_0 = 0;
            }


            x.RefreshDesigner_(m_oConnState);


            var success = this.Save(ref x);

            // The log entry is written through a separately connected ESLogRepo, whether or not
            // Save succeeded.
            ESLogItem li = new ESLogItem(ESMsgs.GetText(53130),
                ESMsgs.Format(53131, oldName, newName),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            ESLogRepo repo_Log = new ESLogRepo();
            repo_Log.Connect(this.st, "", "");
            repo_Log.Add(li, null);
            return success;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.CopyNew: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// 根据数据视图获取数据视图数据
    /// </summary>
    /// <param name="viewName"></param>
    /// <param name="pageSize"></param>
    /// <param name="pageNo"></param>
    /// <param name="rowCount"></param>
    /// <param name="rs"></param>
    /// <returns></returns>
    public bool GetData(string viewName, int pageSize, int pageNo, ref int rowCount, ref IESRecordset rs, String filter = "")
    {

        try
        {
            // With a filter, cond becomes an OR of one condition per usable column, with
            // placeholders bound in p.
            string cond = "";
            cESParams p = new cESParams();
            if (!string.IsNullOrEmpty(filter))
            {
                // The view definition is loaded by name to learn its columns and their base types.
                var v = this.GetOne(viewName);
                for (var i = 0; i < v.Fields.Count; i++)
                {
                    var fld = v.Fields[i];
                    if (fld.BaseType == CESEnum_BaseType.esBaseTypeString)
                    {
                        // String columns use like with %filter%. With filter 12, a string column
                        // Name gets "Name like <Name>" bound to %12%.
                        Pubfunc.f_appItemToList(string.Format(" {0} like <{0}> ", fld.RealName), ref cond, " or ", false);
                        DBHelper.SetCol(ref p, "<" + fld.RealName + ">", "%" + filter + "%", ESDataTypes.esVarchar);
                    }
                    else if (fld.BaseType == CESEnum_BaseType.esBaseTypeNum && Pubfunc.IsNumeric(filter))
                    {
                        // Numeric columns are added only when the filter is numeric, as an
                        // equality bound as a double. A filter of abc skips them.
                        Pubfunc.f_appItemToList(string.Format(" {0} = <{0}> ", fld.RealName), ref cond, " or ", false);
                        DBHelper.SetCol(ref p, "<" + fld.RealName + ">", filter, ESDataTypes.esDouble);
                    }
                }
            }


            // The view name is bracketed in MSSql style.
            var stmt = "select * from " + SqlHelper.AddSquareBrackets(viewName, DBMSTypes.MSSql);

            if (!string.IsNullOrEmpty(cond))
            {
                stmt = stmt + " where " + cond;
            }
            // MakeSql merges the placeholders with the parameters for the connection's DBMS.
            stmt = SqlHelper.MakeSql(stmt, p, m_oConnState.dbmsType, "");
            // Fetches one page and sets rowCount by reference. A null result means the accessor's
            // error is copied.
            rs = SqlHelper.getPageData(this.m_oDba, stmt, pageSize, pageNo, ref rowCount, this.st.dbMajorVersion, false, false);
            if (rs == null)
            {
                this.SetErr(this.m_oDba.errDescription, this.m_oDba.errNumber, CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.GetData: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// 获取全部数据视图
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    public ESDBViews GetAll(string ids = "")
    {
        try
        {
            // ids is a comma list such as "3,7,9": the first value sets the DtId filter and the
            // rest are added to it. A non-numeric entry throws and ends in null.
            this.ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(ids))
            {
                var arr = ids.Split(',');
                this.MainTable.SetFilter("DtId", int.Parse(arr[0]));
                for (var i = 1; i < arr.Length; i++)
                {
                    MainTable.AddValue2Filter("DtId", int.Parse(arr[i]));
                }
            }
            var t = this.SubTable("ES_ViewTable");
            // Restricts the sub-table to rows with a positive DtId.
            t.SetFilter("DtId", 0, ">");
            if (!this.GetList(false, false, "", false, "", ""))
            {
                return null;
            }
            
            ESDBViews bos = new ESDBViews();
            ESDBView bo = null;
            // Each main row is converted by GetBO_, which finds its matching sub-row by Id.
            for (var i = 0; i < this.MainTable.RecordNum; i++)
            {
                bo = this.GetBO_(i);

                // Views are keyed by name and id.
                bos.Add(bo.Name, bo, bo.Id);
            }
            return bos;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// 获取设计中用到的数据视图
    /// </summary>
    /// <param name="userId">用户id</param>
    /// <returns></returns>
    public ESDBViews GetAllForDesigner(int userId = 0)
    {
        try
        {
            this.ClearValuesAndFilter();
            // The design-ACL sub-table is filtered to the user only when userId is nonzero; 0
            // applies no user filter.
            var t = this.SubTable("ES_DtDesignAcl");
            if (userId != 0)
            {
                t.SetFilter("UserId", userId);
            }
            t = this.SubTable("ES_ViewTable");
            t.SetFilter("DtId", 0, ">");
            // Names the sub-tables loaded with the main table. Results are ordered by UpdTime,
            // newest first.
            var tns = "ES_ViewTable,ES_DtDesignAcl";
            if (!this.GetList(false, false, "UpdTime desc", false, "", tns))
            {
                return null;
            }

            ESDBViews bos = new ESDBViews();
            ESDBView bo = null;
            for (var i = 0; i < this.MainTable.RecordNum; i++)
            {
                bo = this.GetBO_(i);
                bos.Add(bo.Name, bo, bo.Id);
            }
            return bos;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.GetAllForDesigner: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// 获取依赖该数据视图的规则模板ids和names
    /// </summary>
    /// <param name="dtId"></param>
    /// <param name="rtIds"></param>
    /// <param name="rtNames"></param>
    /// <returns></returns>
    public bool GetDependTmps(int dtId, ref string rtIds, ref string rtNames)
    {
        try
        {
            // Finds templates whose rule tables use any data table named in the view's BaseTables,
            // skipping names containing sys_. Both sides are wrapped in commas, so for BaseTables
            // "A,B" the table B matches ",B," inside ",A,B,".
            var stmt = string.Format("select tmp.RtId,tmp.RtName from es_rtts rtts join es_tmp tmp on rtts.rtId = tmp.rtId  where exists( select DtId from ES_DataTable  dt where charIndex( ',' + DtName + ',',(select ',' + BaseTables + ',' from ES_ViewTable where DtId = '{0}')) > 0 and CharIndex('sys_',dtName) = 0 and rtts.dtId = dt.dtId)", dtId);
            cESParams p = new cESParams();
            var rs = this.m_oDba.ExecQuery(stmt, p, null);
            while (!rs.eof)
            {
                // Values are appended to whatever rtIds and rtNames already hold.
                Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref rtIds, ",", false);
                Pubfunc.f_appItemToList(rs.get_fieldsText(1), ref rtNames, ",", false);
                rs.MoveNext();
            }
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.GetDependTmps: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// 根据xml元素将值赋给对象
    /// </summary>
    /// <param name="elem"></param>
    /// <param name="view"></param>
    /// <returns></returns>
    public bool FromXml(XmlElement elem, ESDBView view)
    {
        // GetAttribute returns an empty string for a missing attribute, so absent text fields
        // become empty.
        view.Name = elem.GetAttribute("Name");
        view.UseIsNull = elem.GetAttribute("UseIsNull") == "1" ? true : false;
        view.Description = elem.GetAttribute("Description");
        view.BaseTables = elem.GetAttribute("BaseTables");
        view.JoinCond = elem.GetAttribute("JoinCond");
        view.Filter = elem.GetAttribute("Filter");
        view.SelectStmt = elem.GetAttribute("SelectStmt");
        view.CreateStmt = elem.GetAttribute("CreateStmt");
        // An element with a DirectSql attribute maps "0" to Default and any other value to
        // DirectSql. Otherwise DefineType and DefineData are read, and a missing DefineType makes
        // int.Parse throw.
        if (elem.HasAttribute("DirectSql"))
        {
            view.DefineType = elem.GetAttribute("DirectSql") == "0" ? CESEnum_ViewDefineType.Default : CESEnum_ViewDefineType.DirectSql;
        }
        else
        {
            view.DefineType = (CESEnum_ViewDefineType)int.Parse(elem.GetAttribute("DefineType"));
            view.DefineData = elem.GetAttribute("DefineData");
            view.UnionDefine = JsonConvert.DeserializeObject<UnionDefine>(view.DefineData);
        }
        view.ClassFullName = elem.GetAttribute("ClassFullName");
        view.Remark = elem.GetAttribute("Remark");
        view.IsDistinct = elem.GetAttribute("IsDistinct") == "1";
        view.NotAddRcIdRel = elem.GetAttribute("NotAddRcIdRel") == "1";
        // The class id is resolved from the full name through a view-class repository on the same
        // connection state.
        if (!string.IsNullOrEmpty(view.ClassFullName))
        {
            ESViewClassRepo repo = new ESViewClassRepo();
            repo.Connect(this.m_oConnState);
            view.ClassId = repo.GetId(view.ClassFullName);
        }
        // A view not yet in the database gets an ACL entry granting the current user query,
        // rewrite and map rights.
        if (!view.ExistsInDB)
        {
            var aci = new CESType_DtDesignerACI();
            aci.UserId = m_oConnState.loginInfo.userId;
            aci.Qry = true;
            aci.Rewrite = true;
            aci.Map = true;
            view.Acl.Add(aci);
        }
        #region 根据xml元素将值赋给对象
        ESDBField g;
        // The first child element holds the fields, one child each. A field whose name is already
        // present is skipped, so the first one wins.
        var fs = (XmlElement)elem.FirstChild;
        for (int i = 0; i < fs.ChildNodes.Count;i++ )
        {
            g = new ESDBField();
            g.FromXmlInner((XmlElement)fs.ChildNodes[i]);
            if (!view.Fields.ContainsKey(g.Name))
            {
                view.Fields.Add(g);
            }            
        }
        #endregion

        // The filled view is persisted through Save, with its validation and view creation.
        return this.Save(ref view);
    }
}
/// <summary>
/// One step of a delete task.
/// </summary>
public class CESType_DelStep
{
    /// <summary>The delete task the step belongs to (ES_DelStep.TaskId).</summary>
    public int TaskId;
    public string RtId = "";
    public int StepNo = 0;
    public string CondExp = "";
    public string CondSpec = "";
    public Boolean HasCond = false;
    internal int CondSpecType = 0;
}
/// <summary>
/// Automatic task of the delete-data type, holding its steps in order.
/// </summary>
public class ESDelTask : ESAutoTask
{

    private List<CESType_DelStep> steps = new List<CESType_DelStep>();

    public ESDelTask()
    {
        this.TaskType = CESEnum_AutoTaskType.DelData;
    }

    /// <summary>
    /// Returns the live list, so steps added through it belong to the task.
    /// </summary>
    public List<CESType_DelStep> Steps
    {
        get
        {
            return this.steps;
        }
    }

    public int StepCount
    {
        get
        {
            return this.steps.Count;
        }
    }
    /// <summary>
    /// Returns null when i is at or past the count; a negative i reaches the list indexer, which
    /// throws.
    /// </summary>
    public CESType_DelStep Step(int i)
    {
        if (this.steps.Count > i)
        {
            return this.steps[i];
        }
        return null;
    }
}
/// <summary>
/// List of delete tasks.
/// </summary>
public class ESDelTasks : BOList<ESDelTask>
{
    public ESDelTasks() : base()
    {

    }
}
