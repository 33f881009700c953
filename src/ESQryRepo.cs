/*
 * Stores, loads and runs query definitions (cESQry) on the cBORepo sub-table machinery: Init_
 * declares the tables, the GetOne, GetOneBy and GetAll loaders set filters, load the tables and
 * turn the loaded rows into objects through the _GetBO_ helpers, and Save, CopyNew and RefreshSpec
 * go the other way through j_setBO_Qry and the transaction calls. GetData merges group filters,
 * data filters, keywords and row ids into one where clause and passes it, with the chosen
 * expression, to cRuleAgent.ApplySimple; GetTxtFile exports that result. QrySchedule runs a
 * scheduled query and pushes mail, SMS and IM notices built by CreateNotice into queues. The
 * auto-task repository and the cl instance are joined to this repository's connection by the
 * Connect and JoinTrans overrides, so their writes in Save fall between the same BeginTrans and
 * CommitTrans. The loaders start from ClearValuesAndFilter because the helpers read whatever rows
 * the shared sub tables hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObraVan;
using System.Data;
using System.Xml;
using Newtonsoft.Json.Linq;

public partial class ESQryRepo : cBORepo
{
    /// <summary>
    /// Hides the base Connect with new, so it runs only when called through an ESQryRepo reference.
    /// After the base connection is made, the auto-task repository joins this operator and the cl
    /// instance joins m_oDba, so the schedule and reference writes of Save use this connection.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        m_oAutoTaskRepo.JoinTrans((BaseDBOperator)this);
        m_oRelaRepo.JoinTrans(m_oDba);
    }
    /// <summary>
    /// Unlike the other entry points, the auto-task repository is connected to m_oDba rather than
    /// joined to this operator. The cl instance still joins m_oDba, which the base call has just
    /// set.
    /// </summary>
    public void Connect(IDBAccessor dba)
    {
        base.Connect(dba);
        m_oAutoTaskRepo.Connect(m_oDba);
        m_oRelaRepo.JoinTrans(m_oDba);
    }
    /// <summary>
    /// Same wiring as Connect for a local database: base first, because m_oDba is set by the base
    /// call, then the two helper repositories.
    /// </summary>
    public void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        m_oAutoTaskRepo.JoinTrans((BaseDBOperator)this);
        m_oRelaRepo.JoinTrans(m_oDba);
    }
    /// <summary>
    /// The base joins first so that m_oDba refers to the shared accessor before the cl instance
    /// joins it.
    /// </summary>
    public override void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        m_oAutoTaskRepo.JoinTrans((BaseDBOperator)this);
        m_oRelaRepo.JoinTrans(m_oDba);
    }
    /// <summary>
    /// Here both helpers join the outer operator x directly, not this repository, so all three
    /// share x's transaction.
    /// </summary>
    public override void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oAutoTaskRepo.JoinTrans(x);
        m_oRelaRepo.JoinTrans(x);
    }
    private cBO m_oBo = new cBO();
    /// <summary>
    /// Schedules of auto-reminding queries: Save creates, updates or deletes the task, Delete
    /// removes it, and j_getExtraInfo_Task and RefreshSch read and advance it.
    /// </summary>
    private ESAutoTaskRepo m_oAutoTaskRepo = new ESAutoTaskRepo();
    /// <summary>
    /// Receives the SetRef calls that Save makes for link fields and for the query itself.
    /// </summary>
    private cl m_oRelaRepo = new cl();

    public ESQryRepo()
    {
    }
    /// <summary>
    /// Declares the object's sub tables and the keys that tie them to ES_StdQry. The data-source
    /// columns declared on ES_StdQry with the trailing true (StdName, DsType, DtId, Alias, Filter,
    /// Expr, GrpExpr, UseIsNull, DtName) are read from it by _GetBO_Qry, but j_setBO_Qry writes
    /// those values into ES_FillStd instead. Fields, sub tabs, links and the user rights view are
    /// one-to-many tables keyed by StdId. The table and column names declared here are the strings
    /// the _GetBO_ and j_setBO_ helpers look up.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();
        AddSubTable("ES_StdQry", "ES_v_Qry", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_StdQry", "StdId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdQry", "ObjId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "ClassId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "HasGrp", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "QryNo", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_StdQry", "AutoRmd", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "TaskId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "RmdByIm", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "RmdByEmail", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "RmdBySm", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "RmdCon", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "IsDistinct", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "ImSpec", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "EmailTitle", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "EmailBody", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "SmSpec", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "UpdTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "ShowByFilter", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQry", "StdId", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "StdName", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "DsType", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "DtId", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "Alias", ESDataTypes.cText, "", "", 200, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "Filter", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "Expr", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "GrpExpr", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "UseIsNull", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdQry", "DtName", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        // ES_StdQry rows hang off the main table's ObjId with cascade delete; Delete filters
        // MainTable on ObjId and relies on these keys for the sub rows.
        AddFk("ES_StdQry", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        // QryNo, written from qry.No, is declared as the alternate key of ES_StdQry.
        AddAk("ES_StdQry", "QryNo");

        // Holds the data-source definition of a query; j_setBO_Qry writes it with a fixed StdType,
        // and RefreshSpec later rewrites only its Filter, Expr and GrpExpr columns.
        AddSubTable("ES_FillStd", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_FillStd", "StdId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_FillStd", "StdName", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
        AddFldInSub("ES_FillStd", "StdType", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "DsType", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "DtId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_FillStd", "Alias", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_FillStd", "Filter", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_FillStd", "Expr", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "CreUId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "CreUName", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
        AddFldInSub("ES_FillStd", "CreTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "UpdUId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "UpdUName", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
        AddFldInSub("ES_FillStd", "UpdTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime));
        AddFldInSub("ES_FillStd", "GrpExpr", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_FillStd", "UseIsNull", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // Ties ES_FillStd.StdId to ES_StdQry.StdId with cascade delete, so the definition row goes
        // with the query.
        AddFk("ES_StdQry", "ES_FillStd", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // One row per sub tab of a query; Num, also named as the last argument here, is written by
        // j_setBO_Qry as a running 1-based position.
        AddSubTable("ES_StdQrySubTab", "ES_v_StdQrySubTab", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        AddFldInSub("ES_StdQrySubTab", "StdId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdQrySubTab", "DtId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_StdQrySubTab", "Alias", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_StdQrySubTab", "LabelColor", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "Expr", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "JoinCond", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "Num", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "IsDistinct", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "UpdTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdQrySubTab", "DtName", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);

        AddFk("ES_StdQry", "ES_StdQrySubTab", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Fields of the main data table and of every sub tab share this table; _GetBO_Qry_Fld
        // separates them again by DtId. FldName, BaseType, RealName, DtId and SpecialBaseType are
        // declared with the trailing flag and are never written by j_setBO_Qry.
        AddSubTable("ES_StdFld", "ES_v_StdFld", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        AddFldInSub("ES_StdFld", "FldId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "StdId", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "GrpInList", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "HiddenInList", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "Num", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "IsFilter", ESDataTypes.cInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "DataFormat", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_StdFld", "Alias", ESDataTypes.cText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.cDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "FldName", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "BaseType", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "RealName", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "DtId", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "SpecialBaseType", ESDataTypes.cInt32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_StdFld", "LinkType", ESDataTypes.cInt32, "");
        AddFldInSub("ES_StdFld", "LinkOpSpec", ESDataTypes.cText, "");

        AddFk("ES_StdQry", "ES_StdFld", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);


        // Per-user rights on a query. Its save action is none and nothing in this repository
        // writes it; GetOne narrows it by UserId, and its Export and Prt columns feed bExport and
        // bPrint.
        AddSubTable("ES_v_QryAclUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_QryAclUser", "StdId", ESDataTypes.cInt32, "");
        AddFldInSub("ES_v_QryAclUser", "RoleId", ESDataTypes.cInt32, "");
        AddFldInSub("ES_v_QryAclUser", "UserId", ESDataTypes.cInt32, "");
        AddFldInSub("ES_v_QryAclUser", "R", ESDataTypes.cInt32, "");
        AddFldInSub("ES_v_QryAclUser", "Export", ESDataTypes.cInt32, "");
        AddFldInSub("ES_v_QryAclUser", "Prt", ESDataTypes.cInt32, "");

        AddFk("ES_StdQry", "ES_v_QryAclUser", "StdId", "StdId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);


        // Only QryId is declared; the key below maps it to StdId with cascade delete, and the save
        // action is none.
        AddSubTable("ES_MbQry", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MbQry", "QryId", ESDataTypes.cInt32, "", "", 0, true);

        AddFk("ES_StdQry", "ES_MbQry", "StdId", "QryId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Link definitions of query fields, identified by FldId, StdId and No; j_setBO_Qry numbers
        // No across the whole query rather than per field.
        AddSubTable("ES_QryFldLink", "ES_v_QryFldLink", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_QryFldLink", "FldId", ESDataTypes.cInt32, "", "", 0, true);
        AddFldInSub("ES_QryFldLink", "StdId", ESDataTypes.cInt32, "", "", 0, true);
        AddFldInSub("ES_QryFldLink", "No", ESDataTypes.cInt32, "", "", 0, true);
        AddFldInSub("ES_QryFldLink", "RtId", ESDataTypes.cText, "", "", 20, false);
        AddFldInSub("ES_QryFldLink", "Url", ESDataTypes.cText, "", "", 200, false);
        AddFldInSub("ES_QryFldLink", "Para", ESDataTypes.cText, "", "", 1000, false);
        AddFldInSub("ES_QryFldLink", "EditMode", ESDataTypes.cInt32, "");
        AddFldInSub("ES_QryFldLink", "LinkIgnoreFill", ESDataTypes.cInt32, "");
        AddFldInSub("ES_QryFldLink", "OpCond", ESDataTypes.cText, "");
        AddFldInSub("ES_QryFldLink", "CheckAuth", ESDataTypes.cInt32, "");
        AddFldInSub("ES_QryFldLink", "RtName", ESDataTypes.cText, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_QryFldLink", "UpdTime", ESDataTypes.cDateTime, "");

        AddFk("ES_StdQry", "ES_QryFldLink", "StdId", "StdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

    }

    #region GetBO_
    /// <summary>
    /// Builds the index-th loaded object: _GetBO0 fills the common cBO part from the main table,
    /// then the ES_StdQry row with the same ObjId supplies the query columns. If no row matches,
    /// the query-specific properties keep their defaults. The GetOne variants pass true for withFld
    /// even when they did not load ES_StdFld; they control fields by leaving that table out of the
    /// load instead.
    /// </summary>
    private cESQry _GetBO_Qry(int index = 0, bool withFld = true) 
    {
        cESQry qry = new cESQry();
        cBO bo = qry;
        _GetBO0(ref bo, index, true,true);
        BOTable t = SubTable("ES_StdQry");
        for (int i = 0; i < t.RecordNum; i++)
        {
            // After GetAll the rows of many objects sit in ES_StdQry at once, so each object picks
            // the row carrying its own ObjId rather than the row at its index. Should two rows
            // carry it, the later one wins.
            if (t.GetFldValue<int>("ObjId", i) != qry.ObjId)
                continue;

            qry.Id = t.GetFldValue<int>("StdId", i);

            // gur keeps the Id as loaded; j_setBO_Qry passes it next to Id when writing StdId, and
            // CopyNew sets both to 0.
            qry.gur = qry.Id;
            qry.Ds.DsType = t.GetFldValue<int>("DsType", i);
            qry.Ds.DtId = t.GetFldValue<int>("DtId", i);
            qry.Ds.DtFilter = t.GetFldValue<string>("Filter", i);
            qry.Ds.DtName = t.GetFldValue<string>("DtName", i);
            // Integer flags become booleans by != 0, so any nonzero stored value reads as true;
            // j_setBO_Qry writes them back as 1 or 0.
            qry.Ds.UseIsNull = t.GetFldValue<int>("UseIsNull", i) != 0;
            qry.Ds.Alias = t.GetFldValue<string>("Alias", i);
            qry.Spec = t.GetFldValue<string>("Expr", i);
            qry.GrpSpec = t.GetFldValue<string>("GrpExpr", i);

            qry.HasGrp = t.GetFldValue<int>("HasGrp", i) != 0;
            qry.AutoRmd = t.GetFldValue<int>("AutoRmd", i) != 0;
            qry.TaskId = t.GetFldValue<int>("TaskId", i);
            // bdb keeps the loaded TaskId; Save passes it to the task as Id_0, and
            // j_getExtraInfo_Task and CopyNew reset it together with TaskId.
            qry.bdb = qry.TaskId;
            qry.RmdByIm = t.GetFldValue<int>("RmdByIm", i) != 0;
            qry.RmdByMail = t.GetFldValue<int>("RmdByEmail", i) != 0;
            qry.RmdBySm = t.GetFldValue<int>("RmdBySm", i) != 0;
            qry.RmdCon = t.GetFldValue<int>("RmdCon", i);
            qry.Ds.IsDistinct = t.GetFldValue<int>("isDistinct", i) != 0;
            qry.ImSpec = t.GetFldValue<string>("ImSpec", i);
            qry.EmailTitle = t.GetFldValue<string>("EmailTitle", i);
            qry.EmailBody = t.GetFldValue<string>("EmailBody", i);
            qry.SmSpec = t.GetFldValue<string>("SmSpec", i);
            qry.ShowByFilter = t.GetFldValue<int>("ShowByFilter", i) != 0;
        }

        // Sub tabs are loaded first; the field pass then routes fields of other data tables to
        // AddSubTabFld by their DtId. The export and print flags are read last, from
        // ES_v_QryAclUser.
        _GetBO_Qry_SubTab(ref qry);
        if (withFld)
        {
            _GetBO_Qry_Fld(ref qry);
        }
        _GetBO_QryAcl(ref qry);
        _GetBO_QryPrint(ref qry);
        return qry;
    }
    /// <summary>
    /// Reads the ES_StdFld rows belonging to qry.Id, so qry.Id must already be set by _GetBO_Qry.
    /// Each field then gets its links: every ES_QryFldLink row is offered to
    /// j_getBO_Qry_Fld_QryLink, which keeps only rows with this StdId and FldId, so the work grows
    /// with fields times link rows.
    /// </summary>
    private void _GetBO_Qry_Fld(ref cESQry qry) 
    {
        BOTable tbQryFld = null;
        tbQryFld = SubTable("ES_StdFld");
        BOTable tbQryFldRef = SubTable("ES_QryFldLink");
        cESQryFld fld = null;
        for (int i = 0; i < tbQryFld.RecordNum; i++)
        {
            if (tbQryFld.GetFldValue<int>("StdId", i, false) != qry.Id)
                continue;

            fld = new cESQryFld();
            fld.FldId = tbQryFld.GetFldValue<int>("FldId", i, false);
            fld.OrdType = (CESEnum_OrdType)tbQryFld.GetFldValue<int>("OrdType", i, false);
            fld.IsGrp = tbQryFld.GetFldValue<int>("GrpInList", i, false) != 0;
            fld.Hidden = tbQryFld.GetFldValue<int>("HiddenInList", i, false) != 0;
            fld.IsFilter = tbQryFld.GetFldValue<int>("IsFilter", i, false) != 0;
            fld.Num = tbQryFld.GetFldValue<int>("Num", i, false);
            fld.FldName = tbQryFld.GetFldValue<string>("FldName", i, false);
            fld.BaseType = (CESEnum_BaseType)tbQryFld.GetFldValue<int>("BaseType", i, false);
            fld.RealName = tbQryFld.GetFldValue<string>("RealName", i, false);
            fld.DtId = tbQryFld.GetFldValue<int>("DtId", i, false);
            fld.DataFormat = tbQryFld.GetFldValue<string>("DataFormat", i, false);
            fld.Alias = tbQryFld.GetFldValue<string>("Alias", i, false);
            fld.StdId = tbQryFld.GetFldValue<int>("StdId", i, false);
            fld.OpCondSpecLinkRt = tbQryFld.GetFldValue<string>("LinkOpSpec", i, false);

            // fld is a new object each pass, so links never leak from one field to the next.
            for (int j = 0; j < tbQryFldRef.RecordNum; j++)
            {
                j_getBO_Qry_Fld_QryLink(ref fld, j);
            }

            fld.SpecialBaseType = (CESEnum_SpecialBaseType)tbQryFld.GetFldValue<int>("SpecialBaseType", i, false);
            fld.LinkType = (Enum_LinkType)tbQryFld.GetFldValue<int>("LinkType", i, false);

            // A field whose DtId equals the query's main data table becomes a main field; any
            // other goes to the sub tab with that DtId. Example: with Ds.DtId 10, a field of table
            // 10 goes through AddFld and a field of table 12 through AddSubTabFld(12, fld).
            if (fld.DtId == qry.Ds.DtId)
                qry.AddFld(fld);
            else
                qry.AddSubTabFld(fld.DtId, fld);
        }
    }

    /// <summary>
    /// One cESQrySubTab per ES_StdQrySubTab row of qry.Id, added in the order the rows are loaded.
    /// </summary>
    private void _GetBO_Qry_SubTab(ref cESQry qry) 
    {
        BOTable tbQrySt = null;
        tbQrySt = SubTable("ES_StdQrySubTab");
        cESQrySubTab st = null;
        for (int i = 0; i < tbQrySt.RecordNum; i++)
        {
            if (tbQrySt.GetFldValue<int>("StdId", i, false) != qry.Id)
                continue;

            st = new cESQrySubTab();
            st.StdId = tbQrySt.GetFldValue<int>("StdId", i, false);
            st.DtId = tbQrySt.GetFldValue<int>("DtId", i, false);
            st.Alias = tbQrySt.GetFldValue<string>("Alias", i, false);
            st.LabelColor = tbQrySt.GetFldValue<int>("LabelColor", i, false);
            st.Expr = tbQrySt.GetFldValue<string>("Expr", i, false);
            st.JoinCond = tbQrySt.GetFldValue<string>("JoinCond", i, false);
            st.Num = tbQrySt.GetFldValue<int>("Num", i, false);
            st.DtName = tbQrySt.GetFldValue<string>("DtName", i, false);
            st.IsDistinct = tbQrySt.GetFldValue<int>("IsDistinct", i, false) != 0;

            qry.AddSubTab(st);
        }
    }
    /// <summary>
    /// bExport starts false and turns true at the first loaded rights row of this query with a
    /// nonzero Export. Which rows are loaded depends on the caller: GetOne with a userId and isGrp
    /// false narrows them to that user.
    /// </summary>
    private void _GetBO_QryAcl(ref cESQry qry)
    {
        qry.bExport = false;
        BOTable tb = SubTable("ES_v_QryAclUser");
        for (int i = 0; i < tb.RecordNum; i++)
        {
            if (tb.GetFldValue<int>("StdId", i, false) == qry.Id && tb.GetFldValue<int>("Export", i, false) != 0)
            {
                qry.bExport = true;
                return;
            }
        }
    }
    /// <summary>
    /// Same scan as _GetBO_QryAcl, over the Prt column, setting bPrint.
    /// </summary>
    private void _GetBO_QryPrint(ref cESQry qry)
    {
        qry.bPrint = false;
        BOTable tb = SubTable("ES_v_QryAclUser");
        for (int i = 0; i < tb.RecordNum; i++)
        {
            if (tb.GetFldValue<int>("StdId", i, false) == qry.Id && tb.GetFldValue<int>("Prt", i, false) != 0)
            {
                qry.bPrint = true;
                return;
            }
        }
    }
    /// <summary>
    /// Copies the link at row index into fld.FldLinks only when that row's StdId and FldId both
    /// match the field, so fld.StdId and fld.FldId must be set before the call. Links are keyed by
    /// LinkRtId.
    /// </summary>
    private void j_getBO_Qry_Fld_QryLink(ref cESQryFld fld, int index = 0) 
    {
        BOTable t = SubTable("ES_QryFldLink");
        if (t.GetFldValue<int>("StdId", index, false) == fld.StdId && t.GetFldValue<int>("FldId", index, false) == fld.FldId)
        {
            cQryFldLink l = new cQryFldLink();
            l.CheckAuth = t.GetFldValue<int>("CheckAuth", index, false) != 0;
            l.OpCond = t.GetFldValue<string>("OpCond", index, false);
            l.LinkIgnoreFill = t.GetFldValue<int>("LinkIgnoreFill", index, false) != 0;
            l.LinkEditMode = (CESEnum_linkOpenType)t.GetFldValue<int>("EditMode", index, false);
            l.LinkPara = t.GetFldValue<string>("Para", index, false);
            l.LinkToUrl = t.GetFldValue<string>("Url", index, false);
            l.LinkRtId = t.GetFldValue<string>("RtId", index, false);
            l.LinkRtName = t.GetFldValue<string>("RtName", index, false);

            fld.FldLinks.Add(l.LinkRtId, l);
        }
    }
    #endregion

    #region SetBO_
    /// <summary>
    /// Writes qry into the sub-table buffers for Add or Update. The main table goes through _SetBO0
    /// after UpdateAuthDepts, ES_FillStd and ES_StdQry take row 0, and fields, links and sub tabs
    /// are appended after the rows the buffers already hold. Both callers run ClearValues first.
    /// </summary>
    private void j_setBO_Qry(cESQry qry) 
    {
        cBO bo = qry; 
        bo.UpdateAuthDepts(bo.DesignerIds, bo.DesignerNames);
        _SetBO0(ref bo);
        int index = 0;
        BOTable t = SubTable("ES_FillStd");

        // The data-source columns go to ES_FillStd, not ES_StdQry; _GetBO_Qry reads the same
        // values back through the ES_StdQry columns declared with the trailing flag.
        t.SetFldValue("StdId", qry.Id, qry.gur, index);
        t.SetFldValue("StdName", qry.Name, qry.Name_0, index);
        t.SetFldValue("StdType", 6, 6, index);
        t.SetFldValue("DsType", qry.Ds.DsType, index);
        t.SetFldValue("DtId", qry.Ds.DtId, index);
        t.SetFldValue("Alias", qry.Ds.Alias, index);
        t.SetFldValue("Filter", qry.Ds.DtFilter, index);
        t.SetFldValue("UseIsNull", qry.Ds.UseIsNull ? 1 : 0, index);
        t.SetFldValue("Expr", qry.Spec, index);
        t.SetFldValue("GrpExpr", qry.GrpSpec, index);

        // Same row index 0 as ES_FillStd; both tables are declared one-to-one with the query.
        t = SubTable("ES_StdQry");
        t.SetFldValue("StdId", qry.Id, qry.gur, index);
        t.SetFldValue("ObjId", qry.ObjId, index);
        t.SetFldValue("HasGrp", qry.HasGrp ? 1 : 0, index);
        t.SetFldValue("QryNo", qry.No, index);
        t.SetFldValue("AutoRmd", qry.AutoRmd?1:0, index);
        t.SetFldValue("TaskId", qry.TaskId, qry.bdb, index);
        t.SetFldValue("RmdByIm", qry.RmdByIm ? 1 : 0, index);
        t.SetFldValue("RmdByEmail", qry.RmdByMail ? 1 : 0, index);
        t.SetFldValue("RmdBySm", qry.RmdBySm ? 1 : 0, index);
        t.SetFldValue("RmdCon", qry.RmdCon, index);
        t.SetFldValue("IsDistinct", qry.Ds.IsDistinct ? 1 : 0, index);
        t.SetFldValue("ImSpec", qry.ImSpec, index);
        t.SetFldValue("EmailTitle", qry.EmailTitle, index);
        t.SetFldValue("EmailBody", qry.EmailBody, index);
        t.SetFldValue("SmSpec", qry.SmSpec, index);
        t.SetFldValue("ShowByFilter", qry.ShowByFilter?1:0, index);

        BOTable tbQryFld = null;
        tbQryFld = SubTable("ES_StdFld");
        BOTable tbQryFldRef = SubTable("ES_QryFldLink");
        // The counters start at the current row counts, so appended rows never overwrite rows
        // already in the buffers.
        int fldNo = tbQryFld.RecordNum;
        int fldRefNo = tbQryFldRef.RecordNum;

        //Qry Fld
        foreach (cESQryFld fld in qry.Flds)
        {
            tbQryFld.SetFldValue("FldId", fld.FldId, fldNo);
            tbQryFld.SetFldValue("StdId", qry.Id, fldNo);
            tbQryFld.SetFldValue("OrdType", (int)fld.OrdType, fldNo);
            tbQryFld.SetFldValue("GrpInList", fld.IsGrp ? 1 : 0, fldNo);
            tbQryFld.SetFldValue("HiddenInList", fld.Hidden ? 1 : 0, fldNo);
            tbQryFld.SetFldValue("IsFilter", fld.IsFilter ? 1 : 0, fldNo);
            // Num is 1-based and keeps running across main fields and then sub-tab fields.
            // Example: from empty buffers, 3 main fields and 2 sub-tab fields get Num 1, 2 and 3,
            // then 4 and 5.
            tbQryFld.SetFldValue("Num", fldNo + 1, fldNo);
            tbQryFld.SetFldValue("DataFormat", fld.DataFormat, fldNo);
            tbQryFld.SetFldValue("Alias", fld.Alias, fldNo);
            tbQryFld.SetFldValue("LinkType", fld.LinkType, fldNo);
            tbQryFld.SetFldValue("LinkOpSpec", fld.OpCondSpecLinkRt, fldNo);
            fldNo++;
            foreach (cQryFldLink l in fld.FldLinks)
            {
                tbQryFldRef.SetFldValue("FldId", fld.FldId, fldRefNo);
                tbQryFldRef.SetFldValue("StdId", qry.Id, fldRefNo);
                // No counts links over the whole query, not per field: a field with two links
                // followed by a field with one link gives No 1, 2 and 3.
                tbQryFldRef.SetFldValue("No", fldRefNo + 1, fldRefNo);
                tbQryFldRef.SetFldValue("RtId", l.LinkRtId, fldRefNo);
                tbQryFldRef.SetFldValue("Url", l.LinkToUrl, fldRefNo);
                tbQryFldRef.SetFldValue("Para", l.LinkPara, fldRefNo);
                tbQryFldRef.SetFldValue("EditMode", l.LinkEditMode, fldRefNo);
                tbQryFldRef.SetFldValue("LinkIgnoreFill", l.LinkIgnoreFill, fldRefNo);
                tbQryFldRef.SetFldValue("OpCond", l.OpCond, fldRefNo);
                tbQryFldRef.SetFldValue("CheckAuth", l.CheckAuth ? 1 : 0, fldRefNo);
                fldRefNo++;
            }
        }
        
        //SubTable
        BOTable tbSubTable = SubTable("ES_StdQrySubTab");
        // Sub tabs get their own 1-based Num sequence, independent of the field counter.
        int subTableNo = tbSubTable.RecordNum;

        foreach (cESQrySubTab subTable in qry.SubTabs)
        {
            tbSubTable.SetFldValue("StdId", qry.Id, subTableNo);
            tbSubTable.SetFldValue("DtId", subTable.DtId, subTableNo);
            tbSubTable.SetFldValue("Alias", subTable.Alias, subTableNo);
            // A LabelColor of 0 is stored as -1 and every other value as it is; _GetBO_Qry_SubTab
            // reads the stored value back unchanged, so a 0 reloads as -1.
            tbSubTable.SetFldValue("LabelColor", subTable.LabelColor == 0 ? -1 : subTable.LabelColor, subTableNo);
            tbSubTable.SetFldValue("Expr", subTable.Expr, subTableNo);
            tbSubTable.SetFldValue("JoinCond", subTable.JoinCond, subTableNo);
            tbSubTable.SetFldValue("Num", subTableNo + 1, subTableNo);
            tbSubTable.SetFldValue("IsDistinct", subTable.IsDistinct? 1 : 0, subTableNo);
            subTableNo++;

            // Sub-tab fields land in the same ES_StdFld buffer with the shared fldNo counter; the
            // DtId that _GetBO_Qry_Fld later uses to separate them is one of the columns not
            // written here.
            foreach (cESQryFld fld in subTable.Flds)
            {
                tbQryFld.SetFldValue("FldId", fld.FldId, fldNo);
                tbQryFld.SetFldValue("StdId", qry.Id, fldNo);
                tbQryFld.SetFldValue("OrdType", (int)fld.OrdType, fldNo);
                tbQryFld.SetFldValue("GrpInList", fld.IsGrp ? 1 : 0, fldNo);
                tbQryFld.SetFldValue("HiddenInList", fld.Hidden ? 1 : 0, fldNo);
                tbQryFld.SetFldValue("IsFilter", fld.IsFilter ? 1 : 0, fldNo);
                tbQryFld.SetFldValue("Num", fldNo + 1, fldNo);
                tbQryFld.SetFldValue("DataFormat", fld.DataFormat, fldNo);
                tbQryFld.SetFldValue("Alias", fld.Alias, fldNo);
                tbQryFld.SetFldValue("LinkType", fld.LinkType, fldNo);
                tbQryFld.SetFldValue("LinkOpSpec", fld.OpCondSpecLinkRt, fldNo);
                fldNo++;

                foreach (cQryFldLink link in fld.FldLinks)
                {
                    tbQryFldRef.SetFldValue("FldId", fld.FldId, fldRefNo);
                    tbQryFldRef.SetFldValue("StdId", qry.Id, fldRefNo);
                    tbQryFldRef.SetFldValue("No", fldRefNo + 1, fldRefNo);
                    tbQryFldRef.SetFldValue("RtId", link.LinkRtId, fldRefNo);
                    tbQryFldRef.SetFldValue("Url", link.LinkToUrl, fldRefNo);
                    tbQryFldRef.SetFldValue("Para", link.LinkPara, fldRefNo);
                    tbQryFldRef.SetFldValue("EditMode", link.LinkEditMode, fldRefNo);
                    tbQryFldRef.SetFldValue("LinkIgnoreFill", link.LinkIgnoreFill, fldRefNo);
                    tbQryFldRef.SetFldValue("OpCond", link.OpCond, fldRefNo);
                    tbQryFldRef.SetFldValue("CheckAuth", link.CheckAuth ? 1 : 0, fldRefNo);
                    fldRefNo++;
                }
            }
        }

    }
    #endregion

    #region Public


    /// <summary>
    /// Loads one query by StdId; returns null when nothing is found or on error, and errors are
    /// recorded through SetErr rather than thrown. The default sub tables are loaded with
    /// ES_DesignAcl and, when withFld is set, ES_StdFld. The schedule is attached after the object
    /// is built.
    /// </summary>
    public cESQry GetOne(int id, bool withFld = true, int userId = 0, bool isGrp = false)
    {
        try
        {
            cESQry qry = new cESQry();
            ClearValuesAndFilter();
            BOTable t = SubTable("ES_StdQry");
            t.SetFilter("StdId", id);
            string subTables = SubTablesToGet_() + ",ES_DesignAcl" + (withFld ? ",ES_StdFld" : "");
            // With a user given and isGrp false, the rights view is added to the load and narrowed
            // to that user, so bExport and bPrint report that user's rights.
            if (userId != 0 && !isGrp)
            {
                subTables = subTables + ",ES_v_QryAclUser";
                t = SubTable("ES_v_QryAclUser");
                t.SetFilter("UserId", userId);
            }
            if (!GetOne(false, subTables))
                return null;

            // The first loaded object is used; withFld is passed as true because the fields were
            // already excluded from the load when not wanted.
            qry = _GetBO_Qry(0, true);
            j_getExtraInfo_Task(ref qry);
            return qry;
        }
        catch (Exception ex) { SetErr("Error in cESQry.GetOne: " + ex.Message, CESEnum_ErrType.Customed); return null; }
    }

    /// <summary>
    /// 根据ObjId获取一个查询对象,并且可以选择是否包含Fld及QueryLink
    /// </summary>
    public cESQry GetOneByObjId(int objId, bool withFld = true)
    {
        try
        {
            cESQry qry = new cESQry();

            ClearValuesAndFilter();
            // Filters MainTable by ObjId rather than ES_StdQry by StdId. No schedule is attached
            // here, so Schedule stays unset and a TaskId whose task no longer exists is not
            // cleared.
            MainTable.SetFilter("ObjId", objId);

            string subTables = SubTablesToGet_() + ",ES_DesignAcl" + (withFld ? ",ES_StdFld" : "");

            if (!GetOne(false, subTables))
                return null;
            qry = _GetBO_Qry(0, true);
            return qry;
        }
        catch (Exception ex) { SetErr("Error in cESQry.GetOne: " + ex.Message, CESEnum_ErrType.Customed); return null; }
    }
    /// <summary>
    /// 根据taskId获取
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="withFld"></param>
    /// <returns></returns>
    public cESQry GetOneByTaskId(int taskId, bool withFld = true)
    {
        try
        {
            cESQry qry = new cESQry();

            ClearValuesAndFilter();
            BOTable t = SubTable("ES_StdQry");
            t.SetFilter("TaskId", taskId);

            // Neither ES_DesignAcl nor a user filter on the rights view is requested here, unlike
            // GetOne by id.
            string subTables = SubTablesToGet_() + (withFld ? ",ES_StdFld" : "");

            if (!GetOne(false, subTables))
                return null;
            qry = _GetBO_Qry(0, true);
            j_getExtraInfo_Task(ref qry);
            return qry;
        }
        catch (Exception ex) { SetErr("Error in cESQry.GetOneByTaskId: " + ex.Message, CESEnum_ErrType.Customed); return null; }
    }
    public cESQry GetOne(string name, bool withFld = true, int userId = 0, bool isGrp = false)
    {
        try
        {
            cESQry qry = new cESQry();

            ClearValuesAndFilter();
            BOTable t = SubTable("ES_StdQry");
            // Filters on StdName, a column that j_setBO_Qry fills through ES_FillStd; ES_DesignAcl
            // is not requested.
            t.SetFilter("StdName", name);
            string subTables = SubTablesToGet_() + (withFld ? ",ES_StdFld" : "");
            if (userId != 0 && !isGrp)
            {
                subTables = subTables + ",ES_v_QryAclUser";
                t = SubTable("ES_v_QryAclUser");
                t.SetFilter("UserId", userId);
            }
            if (!GetOne(false, subTables))
                return null;

            qry = _GetBO_Qry(0, true);
            j_getExtraInfo_Task(ref qry);
            return qry;
        }
        catch (Exception ex) { SetErr("Error in cESQry.GetOne: " + ex.Message, CESEnum_ErrType.Customed); return null; }
    }

    /// <summary>
    /// Runs only for queries with a TaskId. A null schedule is handed to ThrowError with the
    /// auto-task repository's error. When the schedule exists but ExistsInDB is false, TaskId and
    /// bdb are reset to 0 while Schedule is still attached.
    /// </summary>
    private void j_getExtraInfo_Task(ref cESQry qry) 
    {
        if (qry.TaskId != 0)
        {
            ESSchedule sche = m_oAutoTaskRepo.GetSche(qry.TaskId);
            if (sche == null)
                ThrowError(m_oAutoTaskRepo.ErrInfo);
            if (sche.ExistsInDB == false)
            {
                qry.TaskId = 0;
                qry.bdb = 0;
            }
            qry.Schedule = sche;
        }
    }

    public void RefreshSch()
    {

    }
    /// <summary>
    /// 刷新计划任务的下次执行时间
    /// </summary>
    public void RefreshSch(cESQry qry)
    {
        // Removes the outdated entry, stores the next time and commits on m_oDba directly; no
        // BeginTrans is issued here, and an exception only records the error.
        try
        {
            //删除上一条记录
            m_oAutoTaskRepo.DeleteOutDated(qry.TaskId);
            //设置停止任务的时间到最后一次发送了邮件的时间之后
            DateTime lastTime = m_oAutoTaskRepo.GetLastPTime(qry.TaskId);
            // The new end time is the schedule's next time after the last recorded run; if that is
            // already past, it is recomputed from now. Example: if the next time after the last
            // run is 09:00 and it is now 11:30, 09:00 is discarded and the next time after 11:30
            // is used.
            DateTime endTime = qry.Schedule.GetNextTime(lastTime);
            if (endTime < DateTime.Now)
                endTime = qry.Schedule.GetNextTime(DateTime.Now);
           
            //设置下一个发送时间
            m_oAutoTaskRepo.NewSche(qry.TaskId,endTime);
          
            //提交事务
            m_oDba.CommitTrans();
        }
        catch (Exception ex)
        {
            SetErr(ex);
        }
    }
    /// <summary>
    /// 保存
    /// </summary>
    public bool Save(ref cESQry x)
    {
        // b is passed by ref to BeginTrans and CommitTrans and then to EndTrans in finally, which
        // runs on every exit, including the early false returns.
        bool b = false;

        try
        {
            x.RefreshDesigner_(this.m_oConnState);
            // RefreshDesigner_ runs before the transaction is opened.
            BeginTrans(ref b);

            //计划任务            
            if (x.AutoRmd)
            {
                // With AutoRmd set, the query's schedule is saved as an auto task of type Qry; a
                // TaskId of 0 marks it as new. Only a newly created task's id is copied back to
                // x.TaskId, so j_setBO_Qry stores it.
                ESAutoTask task = new ESAutoTask();
                task.TaskType = CESEnum_AutoTaskType.Qry;
                task.Id = x.TaskId;
                task.Id_0 = x.bdb;
                task.Name = x.Name;
                task.Name_0 = x.Name_0;

                task.ExistsInDB = (task.Id == 0 ? false : true);
                task.Schedule = x.Schedule;

                //添加或修改计划
                if (!m_oAutoTaskRepo.Save(ref task, true))
                    this.ThrowError(m_oAutoTaskRepo.ErrInfo);

                if (x.TaskId == 0)
                    x.TaskId = task.Id;

            }
            else
            {
                // Without AutoRmd, an existing task is deleted and TaskId cleared; bdb keeps its
                // old value and is still passed next to TaskId by j_setBO_Qry.
                if (x.TaskId != 0)
                {
                    if (!m_oAutoTaskRepo.Delete(x.TaskId))
                        this.ThrowError(m_oAutoTaskRepo.ErrInfo);

                    x.TaskId = 0;
                }
            }

            //设置相关性
            ESType_RuleRelation relation = new ESType_RuleRelation();

            cESQryFld fld;
            for (int i = 0; i < x.FldCount(); i++)
            {
                fld = x.Fld(i);
                if (fld.FldLinks.Count != 0)
                {
                    // Each main field with links gets OpCondSpecLinkRt rebuilt from them, so
                    // j_setBO_Qry writes a fresh LinkOpSpec; the relation filled by that call is
                    // recorded against the field id. A failed SetRef returns false before any
                    // query row is written.
                    fld.OpCondSpecLinkRt = fld.FldLinks.j_getLinkRtSpec(st, fld, ref relation);

                    if (!m_oRelaRepo.SetRef(Enum_DataRef_RefType.eRefInOpCondRtLink, fld.FldId.ToString(), relation.RelaRtts, relation.RelaRtfs, relation.RelaDataTables, relation.RelaDataFields))
                    {
                        SetErr(this.ErrInfo);
                        return false;
                    }

                }
            }

            // Sub-tab fields go through the same rebuild, so LinkOpSpec is refreshed for fields of
            // every table in the query.
            cESQrySubTab subTab;
            for (int i = 0; i < x.SubTabCount(); i++)
            {

                subTab = x.SubTabs[i];
                for (int subIndex = 0; subIndex < subTab.Flds.Count; subIndex++)
                {
                    fld = subTab.Fld(subIndex);
                    if (fld.FldLinks.Count != 0)
                    {
                        fld.OpCondSpecLinkRt = fld.FldLinks.j_getLinkRtSpec(st, fld, ref relation);

                        if (!m_oRelaRepo.SetRef(Enum_DataRef_RefType.eRefInOpCondRtLink, fld.FldId.ToString(), relation.RelaRtts, relation.RelaRtfs, relation.RelaDataTables, relation.RelaDataFields))
                        {
                            SetErr(this.ErrInfo);
                            return false;
                        }

                    }
                }
            }

            //保存qry

            bool succ = false;
            // ExistsInDB chooses between Update and Add; CopyNew clears it to force the insert
            // path.
            if (x.ExistsInDB)
            {
                succ = j_Save_Update(ref x);
            }
            else
            {
                succ = j_Save_New(ref x);
            }

            if (!succ)
                return false;

            //产品化，将当前触及的单据信息加入到触及单据表中
            if (!m_oRelaRepo.SetRef(Enum_DataRef_RefType.eRefInQry, x.Id.ToString(), x.gus.RelaRtts, x.gus.RelaRtfs, x.gus.RelaDataTables, x.gus.RelaDataFields))
            {
                SetErr(this.ErrInfo);
                return false;
            }

            //若修改成功，则提交事务
            succ = CommitTrans(ref b);
            // Only after CommitTrans succeeds do the follow-up steps run: the call on x, the log
            // entry and the KPI refresh.
            if (succ)
            {
                x.__n517a53d11601961337305597();

                this.LogAction(54013, x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");


                // 视图查询变化时，将数据看板中使用它的项的ItemId改为未备份状态，以便其它用户需要时更新它。
                if (x.ExistsInDB)
                {
                    // For an existing query, every KPI that uses it has each item's ItemId set to
                    // 0 and is saved again. These saves run after CommitTrans has succeeded, so a
                    // false result from here comes after the query's own commit.
                    MbKpiRepository mbKpiRepo = new MbKpiRepository(st);
                    List<MbKpi> kpis = mbKpiRepo.GetAll(x.Id.ToString());
                    MbKpi kpi = null;
                    bool ok = false;
                    for (int i = 0; i < kpis.Count; i++)
                    {
                        kpi = kpis[i];
                        for (int j = 0; j < kpi.Items.Count; j++)
                        {
                            kpi.Items[j].ItemId = 0;
                        }

                        ok = mbKpiRepo.Save(ref kpi);
                        if (!ok)
                        {
                            SetErr(mbKpiRepo.ErrInfo);
                            return false;
                        }
                    }
                }


            }
            // At this point succ is false only when CommitTrans failed; every other failure path
            // has returned earlier.
            return succ;

        }
        catch (Exception ex)
        {
            SetErr("Error in ESQry.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }
    /// <summary>
    /// 保存新得查询对象
    /// </summary>
    /// <returns></returns>
    private bool j_Save_New(ref cESQry x)
    {
        // x.bdr runs first, with the same empty replacement arguments RefreshSpec passes by
        // default; an empty Spec afterwards is handed to ThrowError with x's own error info.
        x.bdr(this.m_oConnState, "", "");

        if (string.IsNullOrEmpty(x.Spec))
            ThrowError(x.ErrInfo);


        // CopyNew and fresh objects arrive with Id 0 and get a new system id before the buffers
        // are filled, so the StdId written to every row carries it.
        if (x.Id == 0)
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId, 1);
        x.ObjType = CESEnum_objType.objQry;

        //创建主对象数据表
        this.ClearValues();
        // ClearValues empties the buffers, so only this query's rows are present when Add runs.
        j_setBO_Qry(x);
        return this.Add(true, "", true);
    }
    /// <summary>
    /// 保存修改的查询对象
    /// </summary>
    /// <returns></returns>
    private bool j_Save_Update(ref cESQry x)
    {

        // Same preparation as j_Save_New, including id allocation when Id is 0, but it finishes
        // with Update instead of Add.
        x.bdr(this.m_oConnState, "", "");
        //检查字符串是否为空，若为空则退出
        if (string.IsNullOrEmpty(x.Spec))
            ThrowError(x.ErrInfo);

        if (x.Id == 0)
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId, 1);
        x.ObjType = CESEnum_objType.objQry;

        //创建主对象数据表
        this.ClearValues();
        j_setBO_Qry(x);

        return Update(true);
    }

    /// <summary>
    /// 修改构件对象的权限或是是否打印导出标志位
    /// </summary>
    public bool UpdateAcl(ref cESQry x)
    {
        try
        {
            // Delegates to the base UpdAcl through a cBO reference and logs the same action code
            // as Save on success.
            cBO _x = (cBO)x;
            bool succ = UpdAcl(ref _x);
            if (succ)
            {
                this.LogAction(54013, x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");
            }

            return succ;
        }
        catch (Exception ex) { this.SetErr("Error in ESQry.UpdateAcl: " + ex.Message, CESEnum_ErrType.Customed); return false; }
    }

    public bool CheckUnique(cESQry x, ref string msg)
    {
        // Fills MainTable with the name, number and object type and lets its CheckUnique decide;
        // on a clash msg receives the table's error description and the result is false. Name_0
        // and ty are passed as the second values for name and number.
        this.ClearValues();
        MainTable.SetFldValue("ObjName", x.Name, x.Name_0);
        MainTable.SetFldValue("ObjNo", x.No, x.ty);
        MainTable.SetFldValue("ObjType", (int)CESEnum_objType.objQry, (int)CESEnum_objType.objQry);

        if (!MainTable.CheckUnique())
        {
            msg = MainTable.ErrDescription;
            return false;
        }

        return true;

    }

    public bool CheckUnique(string name, string no, ref string msg)
    {
        this.ClearValues();
        // Same check for plain strings, with no second value for name or number.
        MainTable.SetFldValue("ObjName", name);
        MainTable.SetFldValue("ObjNo", no);
        MainTable.SetFldValue("ObjType", (int)CESEnum_objType.objQry, (int)CESEnum_objType.objQry);

        if (!MainTable.CheckUnique())
        {
            msg = MainTable.ErrDescription;
            return false;
        }

        return true;
    }

    /// <summary>
    /// 删除查询对象
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Delete(cESQry x)
    {

        // Filters on ObjId, then inside one transaction removes the task, the object with its
        // cascading sub tables and the MbFuncInfo entries keyed by the query Id, and logs the
        // deletion before committing.
        bool b = false;
        try
        {
            //清空filter
            this.ClearFilter();
            MainTable.SetFilter("ObjId", x.ObjId);

            //开启事务
            BeginTrans(ref b);

            //相关计划任务
            if (x.TaskId != 0)
            {
                if (!m_oAutoTaskRepo.Delete(x.TaskId))
                    ThrowError(m_oAutoTaskRepo.ErrInfo);
            }

            //删除对象
            if (!Delete(true, true, true))
                return false;


            //删除本菜单的功能入口
            MbFuncInfoRepository mbRepo = new MbFuncInfoRepository();
            // The menu repository joins this.dba, so its delete belongs to the same transaction as
            // the object delete.
            mbRepo.JoinTrans(this.dba);
            if (!mbRepo.Delete(x.Id.ToString()))
                ThrowError(mbRepo.ErrInfo);

            this.LogAction(54014, x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");

            //提交事务
            return this.CommitTrans(ref b);

        }
        catch (Exception ex) { this.SetErr("Error in ESQry.Delete: " + ex.Message, CESEnum_ErrType.Customed); return false; }
        finally
        {
            EndTrans(b);
        }
    }

    /// <summary>
    /// 获取查询结果
    /// </summary>
    /// <param name="qry"></param>
    /// <param name="totalRowCount">总行数</param>
    /// <param name="hiddenCols">本次查询的隐藏列名</param>
    /// <param name="pageSize">页面大小  pageSize=0则返回所有数据</param>
    /// <param name="pageNo">需要返回的分页号</param>
    /// <param name="dataFilter">数据过滤条件Json格式</param>
    /// <param name="grpCond">聚合条件,json对象格式</param>
    /// <param name="isGrp">是否聚合</param>
    /// <param name="sortName">排序字段名称</param>
    /// <param name="sortType">排序方式</param>
    /// <param name="keyword">模糊查询的字符串</param>
    /// <param name="userId">调用该函数用户的userid</param>
    /// <param name="dtId">子表id，为0返回主表数据</param>
    /// <param name="likeFlds">这些字段包含模糊查询关键字, 以","分隔, 例: table1.field1,table2.field2</param>
    /// <param name="rcId">行号,以,分隔后可以指定按rcId过滤,用于选择器选择</param>
    /// <returns></returns>
    public IESRecordset GetData(cESQry x, ref int totalRowCount, ref string hiddenCols, int pageSize = 0, int pageNo = 1, string dataFilter = "", string grpCond = "", bool isGrp = false, string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string keyword = "", int userId = 0, int dtId = 0, string likeFlds = "", string rcId = "")
    {

        // Parses the JSON strings into filter objects through the query itself, then builds and
        // runs the statement in __getData.
        CESType_DataFilterCond grpCond_o = new CESType_DataFilterCond();
        CESType_DataFilterCond dataFilter_o = new CESType_DataFilterCond();

        grpCond_o = x._GrpFilterStr2Object(grpCond);
        dataFilter_o = x._DataFilterStr2Object(dataFilter);
        return __getData(x, ref totalRowCount, ref hiddenCols, pageSize, pageNo, grpCond_o, dataFilter_o, isGrp, sortName, sortType, keyword, userId, dtId, likeFlds, rcId);
    }

    private IESRecordset __getData(cESQry x, ref int totalRowCount, ref string hiddenCols, int pageSize = 0, int pageNo = 1, CESType_DataFilterCond grpCond = null, CESType_DataFilterCond dataFilter = null, bool isGrp = false, string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string keyword = "", int userId = 0, int dtId = 0, string likeFlds = "", string rcId = "")
    {
        cRuleAgent ruleAgent = new cRuleAgent();

        // The connection state is reused; when userId is given it is written into
        // connState.loginInfo.userId before the agents connect, which is how _procVirtualQry runs
        // the query once per user.
        CESTypeConnState connState = m_oConnState;
        if (userId != 0)
        {
            connState.loginInfo.userId = userId;
        }

        ruleAgent.Connect(connState, "", m_sLocalDbKey);
        string dataFilterClose = "";
        // The pieces are AND-ed in this order: group condition, data filter, keywords, then row
        // ids.
        if (grpCond != null)
        {
            dataFilterClose = RulePubFunc.Filter2WhereClause(m_oDba, grpCond);
        }
        //过滤条件
        if (dataFilter != null)
        {
            // The data filter may name sub-table columns; _filter2WhereClause wraps such
            // conditions in an exists subquery.
            string gropFilterClose = _filter2WhereClause(x, dataFilter);
            if (!string.IsNullOrEmpty(gropFilterClose))
            {
                if (!string.IsNullOrEmpty(dataFilterClose))
                    dataFilterClose += " and ";

                dataFilterClose += gropFilterClose;
            }
        }

        //关键字查询
        if (!string.IsNullOrEmpty(keyword))
        {
            // For several words, any double quote makes the whole keyword lose its spaces and
            // quotes, and percent signs are removed; each remaining word becomes its own clause
            // through _keyword2Cls. Example: red car gives (clause for red or clause for car),
            // while "red car" in quotes gives one clause for redcar.
            if (keyword.Contains(" "))
            {
                if (keyword.Contains("\""))
                {
                    keyword = keyword.Replace(" ", "").Replace("\"", "");
                }

                string tmpWhere = "";
                string[] kws = keyword.Replace("%", "").Split(' ');
                foreach (string kw in kws)
                {
                    if (kw.Trim() != "")
                    {
                        string tmpWhere_ = _keyword2Cls(x, kw, likeFlds, dtId);

                        if (!string.IsNullOrEmpty(tmpWhere_))
                        {
                            if (!string.IsNullOrEmpty(tmpWhere))
                                tmpWhere += " or ";

                            tmpWhere += tmpWhere_;
                        }

                    }
                }
                // The keyword group is AND-ed with whatever filter was built before it. Words that
                // yield no clause add nothing to the filter.
                if (!string.IsNullOrEmpty(tmpWhere))
                {
                    if (!string.IsNullOrEmpty(dataFilterClose))
                        dataFilterClose += " and ";

                    dataFilterClose = dataFilterClose + "(" + tmpWhere + ")";
                }
            }
            else
            {
                // A single word goes to _keyword2Cls unchanged, percent signs included; that
                // method trims them itself for like searches.
                string tmpWhere = _keyword2Cls(x, keyword, likeFlds, dtId);

                if (!string.IsNullOrEmpty(tmpWhere))
                {
                    if (!string.IsNullOrEmpty(dataFilterClose))
                        dataFilterClose += " and ";

                    dataFilterClose += tmpWhere;
                }
            }
           

        }

        //按rcId过滤
        if (dtId != 0 && !string.IsNullOrEmpty(rcId))
        {
            if (!string.IsNullOrEmpty(dataFilterClose))
                dataFilterClose += " and ";

            // Row ids are compared as quoted text, with single quotes doubled, to the system
            // row-id column of the main data table; several ids are OR-ed inside parentheses.
            // Example: rcId 5,7 gives (rowid = '5' or rowid = '7') on that column. This only runs
            // when dtId is nonzero.
            string[] rcIds = rcId.Split(',');
            if (rcIds.Length == 1)
            {
                dataFilterClose += SqlHelper.AddSquareBrackets(x.Ds.DtName) + "." + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "= '" + rcId.Replace("'", "''") + "'";
            }
            else
            {
                string rcFld = SqlHelper.AddSquareBrackets(x.Ds.DtName) + "." + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId);
                string rcWhere = "";
                for (int i = 0; i < rcIds.Length; i++)
                {
                    Pubfunc.f_appItemToList(rcFld + "= '" + rcIds[i].Replace("'", "''") + "'", ref rcWhere, " or ", false);
                }
                dataFilterClose = dataFilterClose + "(" + rcWhere + ")";
            }
        }

        #region
        // Hidden columns are appended to whatever hiddenCols already holds, by alias when set and
        // otherwise by field name, taken from the sub tab's fields when dtId is given and from the
        // main fields otherwise.
        if (dtId != 0)
        {
            cESQrySubTab subTab = x.GetSubTabByDtId(dtId);

            foreach (cESQryFld fld in subTab.Flds)
            {
                if (fld.Hidden == true)
                {
                    Pubfunc.f_appItemToList(string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias, ref hiddenCols);
                }
            }
        }
        else
        {
            foreach (cESQryFld fld in x.Flds)
            {
                if (fld.Hidden == true)
                {
                    Pubfunc.f_appItemToList(string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias, ref hiddenCols);
                }
            }
        }
        #endregion

        string orderBy = "";
        // Without sortName there is no order by; only eOrderByDesc adds desc, so every other sort
        // type leaves the default ascending order.
        if (!string.IsNullOrEmpty(sortName))
        {
            orderBy = SqlHelper.AddSquareBrackets(sortName);
            if (sortType == CESEnum_OrdType.eOrderByDesc)
            {
                orderBy += " desc ";
            }
        }



        IESRecordset oRs = null;

        //这块可能要改，要求能兼容kpi的数据源
        cRuleAgent agent = new cRuleAgent();
        agent.Connect(connState, "", m_sLocalDbKey);

        
        // The expression follows the request: GrpSpec for grouped results, and the sub tab's Expr
        // when dtId is set, which takes precedence over isGrp.
        string spec = x.Spec;
        if (isGrp)
        {
            spec = x.GrpSpec;
        }
        if (dtId != 0)
        {
            spec = x.GetSubTabByDtId(dtId).Expr;
        }
        // pageSize and pageNo go to ApplySimple unchanged; a null recordset records the agent's
        // error and returns null.
        oRs = agent.ApplySimple(spec, ref totalRowCount, pageSize, pageNo, dataFilterClose, orderBy, "", "", false);
        if (oRs == null)
        {
            SetErr(agent.ErrInfo);
            return null;
        }
        return oRs;
    }

    /// <summary>
    /// 将关键字分词后转换为where约束条件
    /// </summary>
    /// <param name="x"></param>
    /// <param name="keyword"></param>
    /// <returns></returns>
    private string _keyword2Cls(cESQry x, string keyword, string likeFlds = "", int dtId = 0)
    {
        // A leading = asks for exact matches; otherwise percent signs are trimmed for a like
        // search. A keyword wrapped in double quotes is a phrase and stays whole. Example: =abc
        // gives one exact clause for abc, while %abc% and abc both give the like clause for %abc%.
        if (string.IsNullOrEmpty(keyword))
            return "";

        string whereClose = "";
        string kw = keyword;
        bool isLike = true;
        if (kw.StartsWith("="))
        {
            isLike = false;
            kw = kw.Substring(1);
        }
        if (isLike)
            kw = kw.Trim('%');

        bool isPhrase = false;
        if (kw.StartsWith("\"") && kw.EndsWith("\""))
        {
            isPhrase = true;
            kw = kw.Trim('"');
        }
        kw = kw.Trim();
        if (string.IsNullOrEmpty(kw))
            return "";

        string[] words = kw.Split(' ');
        // Phrase or single word: one clause, with % added around it for like, or = put back in
        // front for exact, because __keyword2LikeWhereClause reads that prefix again.
        if (isPhrase || words.Length == 1)
        {
            if (isLike)
                kw = "%" + kw + "%";
            else
                kw = "=" + kw;

            whereClose = __keyword2LikeWhereClause(x, kw, likeFlds, dtId);
        }
        else
        {
            // Several words: like clauses are AND-ed, so every word has to match some column,
            // while exact clauses are OR-ed. Example: a b yields (clause a and clause b); =a b
            // yields (clause =a or clause =b).
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i].Trim();
                if (string.IsNullOrEmpty(word))
                    continue;

                if (isLike)
                    word = "%" + word + "%";
                else
                    word = "=" + word;

                Pubfunc.f_appItemToList(__keyword2LikeWhereClause(x, word, likeFlds, dtId), ref whereClose, isLike ? " and " : " or ", false);
            }
            if (!string.IsNullOrEmpty(whereClose))
                whereClose = "(" + whereClose + ")";
        }

        return whereClose;
    }

    /// <summary>
    /// 通用的将输入的字符串转换为where约束条件
    /// </summary>
    /// <param name="x"></param>
    /// <param name="keyword"></param>
    /// <returns></returns>
    protected string __keyword2LikeWhereClause(cESQry x, string keyword, string likeFlds = "", int dtId = 0)
    {

        // Builds a parameterised condition over the searchable columns and substitutes the
        // parameters with MakeSql at the end. Main-table fields are OR-ed directly; each sub tab
        // adds its own OR group tied to the main row by its join, and the groups are OR-ed with
        // the main part.
        if (string.IsNullOrEmpty(keyword))
            return "";

        // keyword前加等号则关键字等于

        bool isLike = true;
        // A leading = marks an exact comparison. After it, a leading \= or \\ loses its backslash,
        // so an exact search for text that itself starts with = is written =\=. Example: =\=5
        // compares with =5.
        if (keyword.StartsWith("="))
        {
            isLike = false;
            keyword = keyword.Substring(1);
        }
        //还原之前的"="
        if (keyword.StartsWith(@"\=") || keyword.StartsWith(@"\\"))
            keyword = keyword.Substring(1);

        // keyword_ is the bare text used to test for dates and numbers and as their parameter
        // value; text columns get keyword with its percent signs. Example: %12% gives keyword_ 12,
        // so a numeric column is compared = 12 as a double while a text column gets like '%12%'.
        string keyword_ = keyword;
        if (isLike)
            keyword_ = keyword.Trim('%');


        bool isDate = Pubfunc.IsDate(keyword_);
        bool isNum = Pubfunc.IsNumeric(keyword_);

        cESParams op = new cESParams();
        int paraIndex = 0; string paraKey = "";

        string whereClose_ = "";
        string whereClose_2 = "";

        string whereSubFld = "";

        // tableName starts as the main data table and is reassigned to each sub tab inside the
        // sub-tab loop.
        string tableName = SqlHelper.AddSquareBrackets(x.Ds.DtName);
        //找到主表字符段添加or条件
        if (dtId == 0 || dtId == x.Ds.DtId)
        {
            // Main-table fields are searched only when dtId is 0 or names the main data table.
            for (int i = 0; i < x.Flds.Count; i++)
            {
                cESQryFld fld = x.Fld(i);
                CESEnum_BaseType baseType = fld.BaseType;

                // Skipped here: hidden fields, fields not marked IsFilter, link and picture
                // fields, fields outside likeFlds, date fields when the keyword is not a date and
                // numeric fields when it is not numeric.
                if (fld.Hidden == true || fld.IsFilter == false)
                    continue;

                if (baseType == CESEnum_BaseType.esBaseTypeLink || baseType == CESEnum_BaseType.esBaseTypePic)
                {
                    continue;
                }

                // likeFlds is tested as a substring for table.name, using the alias as name when
                // it is set.
                if (!string.IsNullOrEmpty(likeFlds))
                {
                    string name = string.IsNullOrEmpty(fld.Alias)?fld.FldName:fld.Alias;
                    if (!likeFlds.Contains(x.Ds.DtName + "." + name))
                        continue;
                }

                if (baseType == CESEnum_BaseType.esBaseTypeDate && !isDate)
                    continue;
                if (baseType == CESEnum_BaseType.esBaseTypeNum && !isNum)
                    continue;

                // Parameter keys run <@COND_1>, <@COND_2> and so on across main and sub-table
                // fields, so every placeholder in the shared op is distinct.
                paraIndex += 1;
                paraKey = string.Format("<@COND_{0}>", paraIndex);
                whereSubFld = tableName + "." + SqlHelper.AddSquareBrackets(fld.RealName);
                if (!string.IsNullOrEmpty(whereClose_))
                    whereClose_ += " or ";
                if (fld.BaseType == CESEnum_BaseType.esBaseTypeDate && isDate != false)
                {
                    whereClose_ += string.Format("{0} = {1}", whereSubFld, paraKey);
                    DBHelper.SetCol(ref op, paraKey, keyword_, ESDataTypes.cDateTime);
                    continue;
                }
                else if (fld.BaseType == CESEnum_BaseType.esBaseTypeNum && isNum != false)
                {
                    whereClose_ += string.Format("{0} = {1}", whereSubFld, paraKey);
                    DBHelper.SetCol(ref op, paraKey, keyword_, ESDataTypes.cDouble);
                    continue;
                }
                else
                {
                    whereClose_ += string.Format("{0} {1} {2}", whereSubFld, isLike ? "like" : "=", paraKey);
                    DBHelper.SetCol(ref op, paraKey, keyword, ESDataTypes.cText);
                }
            }

        }

        // With dtId 0 every sub tab is searched; otherwise only the sub tab whose DtId equals
        // dtId.
        foreach (cESQrySubTab subTableQry in x.SubTabs)
        {
            whereClose_2 = "";
            
            //当dtId不为0时根据参数过滤，为0则取所有的
            if (dtId != 0 && dtId != subTableQry.DtId)
                continue;

            //找关联关系
            string join = getSql_ParseJoin_(subTableQry.JoinCond);
            // Without a JoinCond the join is cut from the sub tab's Expr: the text after the last
            // " where " up to the last double quote. Example: an Expr ending in where
            // T1.Id=T2.PId"/> yields T1.Id=T2.PId with a leading space.
            if (string.IsNullOrEmpty(join))
            {
                if (subTableQry.Expr.Contains(" where "))
                {
                    join = subTableQry.Expr.Substring(subTableQry.Expr.LastIndexOf(" where ") + 6);
                    join = join.Substring(0, join.LastIndexOf("\""));
                }
            }
            foreach (cESQryFld fld in subTableQry.Flds)
            {
                CESEnum_BaseType baseType = fld.BaseType;

                if (fld.Hidden == true || fld.IsFilter == false)
                    continue;

                if (baseType == CESEnum_BaseType.esBaseTypeLink || baseType == CESEnum_BaseType.esBaseTypePic)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(likeFlds))
                {
                    string name = string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias;
                    if (!likeFlds.Contains(subTableQry.DtName + "." + name))
                        continue;
                }

                paraIndex += 1;
                paraKey = string.Format("<@COND_{0}>", paraIndex);
                if (!string.IsNullOrEmpty(whereClose_2))
                    whereClose_2 += " or ";

                tableName = SqlHelper.AddSquareBrackets(subTableQry.DtName);
                whereSubFld = tableName + "." + SqlHelper.AddSquareBrackets(fld.RealName);

                if (fld.BaseType == CESEnum_BaseType.esBaseTypeDate && isDate != false)
                {
                    whereClose_2 += string.Format("{0} = {1}", whereSubFld, paraKey);
                    DBHelper.SetCol(ref op, paraKey, keyword_, ESDataTypes.cDateTime);
                    continue;
                }
                else if (fld.BaseType == CESEnum_BaseType.esBaseTypeNum && isNum != false)
                {
                    whereClose_2 += string.Format("{0} = {1}", whereSubFld, paraKey);
                    DBHelper.SetCol(ref op, paraKey, keyword_, ESDataTypes.cDouble);
                    continue;
                }
                else
                {
                    whereClose_2 += string.Format("{0} {1} {2}", whereSubFld, isLike ? "like" : "=", paraKey);
                    DBHelper.SetCol(ref op, paraKey, keyword, ESDataTypes.cText);
                }

            }

            // A sub tab's group is (f1 or f2 ...) behind its join. With dtId 0 it is wrapped as
            // exists(select 1 from [Sub] where join and (...)), so a main row matches when one of
            // its sub rows does; with dtId set, __getData already runs the sub tab's own Expr, so
            // the group is added as it is.
            if (!string.IsNullOrEmpty(whereClose_2))
            {
                whereClose_2 = "(" + whereClose_2 + ")";
                if (!string.IsNullOrEmpty(join))
                    whereClose_2 = join + " and " + whereClose_2; //和关系

                if (!string.IsNullOrEmpty(whereClose_))
                    whereClose_ += " or "; //或关系

                if (dtId != 0)
                {
                    whereClose_ += whereClose_2;
                }
                else
                {
                    whereClose_ += "exists(select 1 from " + tableName + " where " + whereClose_2 + ")";
                }
            }
        }

        // MakeSql puts the parameter values into the text for the connection's database type; the
        // result is parenthesised so callers can AND it with other clauses.
        if (!string.IsNullOrEmpty(whereClose_))
        {
            whereClose_ = "(" + SqlHelper.MakeSql(whereClose_, op, m_oConnState.dbmsType) + ")";
        }

        return whereClose_;
    }

    /// <summary>
    /// 解析join的表达式
    /// </summary>
    /// <param name="joinSpec"></param>
    /// <returns></returns>
    protected string getSql_ParseJoin_(string joinSpec)
    {

        try
        {

            // JoinCond is XML whose root children each carry left, op and right attributes; each
            // child's three parts are joined without spaces and the children are AND-ed. Example:
            // children A.Id = B.AId and A.T = B.T give A.Id=B.AId and A.T=B.T. Every child of the
            // root must be an element; any failure is rethrown as ESProgException.
            if (string.IsNullOrEmpty(joinSpec))
                return "";

            string joinClose = "";
            string relClose = "";
            XmlDocument oxd = new XmlDocument();

            oxd.LoadXml(joinSpec);

            foreach (XmlElement elementItem in oxd.DocumentElement.ChildNodes)
            {
                relClose = j_getAttr_(elementItem, "left", "");
                relClose += elementItem.GetAttribute("op");
                relClose += j_getAttr_(elementItem, "right", "");

                if (!string.IsNullOrEmpty(joinClose))
                    joinClose += " and ";

                joinClose += relClose;

            }

            return joinClose;

        }
        catch (Exception ex) { throw new ESProgException("Error in ESQry.getSql_ParseJoin_: " + ex.Message); }
    }
    /// <summary>
    /// Returns defalt when the attribute is absent; getSql_ParseJoin_ passes an empty string for
    /// it.
    /// </summary>
    private string j_getAttr_(XmlElement ele, string attrName, string defalt)
    {
        string attrVal = defalt;
        if (ele.Attributes.GetNamedItem(attrName) != null)
            attrVal = ele.GetAttribute(attrName);

        return attrVal;
    }

    /// <summary>
    /// 将过滤条件转换为sql的where约束条件
    /// </summary>
    /// <param name="x"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    protected string _filter2WhereClause(cESQry x, CESType_DataFilterCond filter)
    {
        
        // The database's date and time are fetched once and passed to SqlHelper.gbr for every
        // condition.
        DateTime sysDate = DateTime.Today, sysTime = DateTime.Now;
        DBHelper.GetSysDate(this.m_oDba, ref sysDate, ref sysTime);
        string operand = "";
        int i = 0;
        int count = filter.CondList.Count;
        cESParams op = new cESParams();
        string whereClose = "";
        string lst_ = "";
        cESQrySubTab sbt = null;
        //存储表名和值
        string join = "";
        // dic records each referenced sub table's join once, and tabs collects the table names for
        // the from list.
        Dictionary<string, string> dic = new Dictionary<string, string>();
        string tabs = "";

        foreach (CESType_DataFilterCondItem f in filter.CondList)
        {
            // A condition on a table other than the main data table looks its sub tab up by name.
            if (f.TName != x.Ds.DtName)
            {
                sbt = x.GetSubTabByDtName(f.TName);
                if (!dic.ContainsKey(f.TName))
                {
                    join = getSql_ParseJoin_(sbt.JoinCond);
                    if (!string.IsNullOrEmpty(join))
                    { dic.Add(f.TName, join); }
                }
                Pubfunc.f_appItemToList(f.TName, ref tabs, ",", false);
            }
            // gbr receives the opposite of the condition's own logic: " or " when it is and, " and
            // " for anything else.
            operand = f.Logic == "and" ? " or " : " and ";
            
            //fld 
            lst_ = SqlHelper.gbr(f, ref op, operand, sysDate);
            // Brackets come from the condition items. Between items the item's own Logic is
            // written, defaulting to and, and nothing follows the last item. Example: A with Logic
            // or, then B, gives A or B.
            whereClose += f.LeftBracket;
            whereClose += lst_;
            whereClose += f.RightBracket;

            if (i != count - 1)
            {
                whereClose += " " + ((f.Logic == "") ? "and" : f.Logic) + " ";
            }
            i++;
        }
        // Once any condition names a sub table, the whole clause, main-table conditions included,
        // becomes exists (select 1 from tabs where (clause) and join1 and join2).
        if (!string.IsNullOrEmpty(tabs))
        {
            whereClose = "(" + whereClose + ")";
            foreach (string k in dic.Keys)
            {
                whereClose = string.Format("{0} and {1}", whereClose, dic[k]);
            }
            whereClose = string.Format("exists (select 1 from {0} where {1})", tabs, whereClose);
        }
        // An empty CondList builds no text and returns an empty string.
        if (string.IsNullOrEmpty(whereClose))
            return "";

        // MakeSql substitutes the parameters gathered by gbr for the accessor's database type, and
        // the result is parenthesised.
        whereClose = "(" + SqlHelper.MakeSql(whereClose, op, dba.DBMSType) + ")";
        return whereClose;
    }

    /// <summary>
    /// 拷贝查询，清理掉一些特殊属性
    /// </summary>
    /// <param name="x"></param>
    /// <param name="newName"></param>
    /// <param name="newNo"></param>
    /// <returns></returns>
    public bool CopyNew(ref cESQry x, string newName, string newNo = "")
    {
        try
        {
            // Turns x itself into an unsaved copy: ids, the task link and the name's second value
            // are cleared, each ACL item loses its AuthId, and ExistsInDB false sends Save down
            // the insert path, where j_Save_New allocates a new Id. The caller's object is the
            // copy afterwards.
            x.Id = 0;
            x.gur = 0;

            x.ObjId = 0;
            x.ObjId_0 = 0;
            x.TaskId = 0;
            x.bdb = 0;

            x.Name = newName;
            x.Name_0 = "";

            if (!string.IsNullOrEmpty(newNo))
                x.No = newNo;

            cBOAci oAci = null;
            for (int i = 0; i < x.Acl.Count; i++)
            {
                oAci = x.Acl.Item(i);
                oAci.AuthId = 0;
            }

            x.ExistsInDB = false;

            return this.Save(ref x);
        }
        catch (Exception ex) { this.SetErr("Error in ESQry.CopyNew: " + ex.Message, CESEnum_ErrType.Customed); return false; }
    }

    /// <summary>
    /// 刷新查询的表达式
    /// </summary>
    /// <returns></returns>
    /// <remarks></remarks>
    public bool RefreshSpec(ref cESQry x, string replaceDtName = "",string replaceFldNames ="")
    {
        bool b = false;

        try
        {
            // x.bdr is called with the replacement names, then only Filter, Expr and GrpExpr of
            // ES_FillStd and Expr and JoinCond of each sub tab are written, in one transaction; no
            // other column or table is touched.
            x.bdr(this.m_oConnState, replaceDtName, replaceFldNames);

            //处理表
            BOTable t = SubTable("ES_FillStd");
            t.ClearValues();
            t.SetFldValue("StdId", x.Id, x.Id);
            t.SetFldValue("Filter", x.Ds.DtFilter);
            t.SetFldValue("Expr", x.Spec);
            t.SetFldValue("GrpExpr", x.GrpSpec);

            this.BeginTrans(ref b);
            // The column list limits this update of ES_FillStd to Filter, Expr and GrpExpr; a
            // failure reports MainTable's error.
            if (!t.Update2DB(-1, "", "Filter,Expr,GrpExpr"))
                this.ThrowError(this.MainTable.ErrInfo);

            //subtab
            t = SubTable("ES_StdQrySubTab");
            t.ClearValues();
            int index = 0;
            foreach (cESQrySubTab qrySubTab in x.SubTabs)
            {
                t.SetFldValue("StdId", x.Id, x.Id, index);
                t.SetFldValue("DtId", qrySubTab.DtId, qrySubTab.DtId, index);
                t.SetFldValue("Expr", qrySubTab.Expr, index);
                t.SetFldValue("JoinCond", qrySubTab.JoinCond, index);

                index++;
            }

            // Here the second argument lists StdId,DtId, which the ES_FillStd update leaves empty;
            // only Expr and JoinCond are named, and a failure reports MainTable's error.
            if (!t.Update2DB(-1, "StdId,DtId", "Expr,JoinCond"))
                this.ThrowError(this.MainTable.ErrInfo);

            return this.CommitTrans(ref b);
        }
        catch (Exception ex) { this.SetErr("Error in cESQry.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed); return false; }
        finally {
            this.EndTrans(b); 
        }
    }

    /// <summary>
    /// 获取所有的查询信息
    /// </summary>
    /// <param name="withDetail">是否带详细信息</param>
    /// <param name="stdIds">过滤的id       ,分割</param>
    /// <returns></returns>
    public cESQrys GetAll(bool withDetail = false, string stdIds = "", bool onlyAutoRmd = false)
    {
        try
        {
            // Loads every query object, or those listed in stdIds, or only auto-reminding ones;
            // geAll is true only when neither filter applies. On an exception the error is
            // recorded and null returned.
            cESQrys xs = new cESQrys();

            this.ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", (int)CESEnum_objType.objQry);
            BOTable t = SubTable("ES_StdQry");

            bool geAll = string.IsNullOrEmpty(stdIds) && !onlyAutoRmd;
            if (!string.IsNullOrEmpty(stdIds))
                t.SetFilterIn("StdId", stdIds);
            if (onlyAutoRmd)
                t.SetFilter("AutoRmd", 1);

            string subTables = SubTablesToGet_() + (withDetail ? ",ES_StdFld" : "");

            if (!GetList(geAll, false, "", false, "", subTables))
                return null;

            cESQry x = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                // withDetail controls both whether ES_StdFld is loaded and whether _GetBO_Qry
                // reads fields; schedules are attached only to the onlyAutoRmd list.
                x = _GetBO_Qry(i, withDetail);
                if (onlyAutoRmd)
                {
                    j_getExtraInfo_Task(ref x);
                }
                xs.Add(x.Name, x, x.Id);
            }

            return xs;
        }
        catch (Exception ex)
        {
            this.SetErr(54007, 0, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 将查询导出文件
    /// </summary>
    /// <param name="par">导出的参数</param>
    /// <param name="folder">文件所在的路径，含结尾的\</param>
    /// <param name="exportAll"></param>
    /// <param name="fileType">导出的文件格式</param>
    /// <param name="fileName"> </param>
    /// <returns></returns>
    public bool GetTxtFile(
        string par,
        string folder,
        bool exportAll,
        int fileType,
        ref string fileName,
        ref IESRecordset rs,
        ref string hiddenFldNames,
        bool exportFile = true
        )
    {
        FileStream fs = null;
        StreamWriter sw = null;

        try
        {
            // par is a list of key|value pairs separated by semicolons, for example
            // viewId|12;iPageSize|50;CurrentPageIndex|2;keyword|abc. Pairs without a bar and
            // unknown keys are ignored; a non-numeric value for a numeric key throws, which the
            // catch turns into false.
            int viewId = 0, pageSize = 0, pageNo = 0, totalRecordCount = 0;

            string filter = "", grpFilter = "", orderByFld = "", keyword = "";
            CESEnum_OrdType orderBy = CESEnum_OrdType.eOrderByNone;

            string[] args = par.Split(';');
            string[] paraPair;

            foreach (string paraStr in args)
            {
                paraPair = paraStr.Split('|');
                if (paraPair.Length < 2)
                    continue;
                switch (paraPair[0])
                {
                    case "viewId": viewId = int.Parse(paraPair[1]); break;
                    case "iPageSize": pageSize = int.Parse(paraPair[1]); break;
                    case "CurrentPageIndex": pageNo = int.Parse(paraPair[1]); break;
                    case "sFilter": filter = paraPair[1]; break;
                    case "sGrpFilter": grpFilter = paraPair[1]; break;
                    case "OrdByFld": orderByFld = paraPair[1]; break;
                    case "ordBy": orderBy = (CESEnum_OrdType)int.Parse(paraPair[1]); break;
                    case "keyword": keyword = paraPair[1]; break;
                }
            }

            // exportAll asks for all rows: page size 0 and page 1.
            if (exportAll)
            {
                pageSize = 0;
                pageNo = 1;
            }

            // The query is loaded with fields and no user. Hidden fields are seeded into hidCols
            // by FldName, and GetData then appends each hidden field again by alias or name.
            cESQry x = GetOne(viewId, true, 0, false);
            string hidCols = "";
            for (int i = 0; i < x.Flds.Count; i++)
            {
                if (x.Flds[i].Hidden == true)
                {
                    Pubfunc.f_appItemToList(x.Flds[i].FldName, ref hidCols);
                }
            }
            IESRecordset oRs = GetData(x, ref totalRecordCount, ref hidCols, pageSize, pageNo, filter, grpFilter, false, orderByFld, orderBy, keyword);

            hiddenFldNames = hidCols;

            rs = oRs;


            string extStr = "";
            bool isXls = false;


            // Unknown file types fall through to .txt; the chosen extension is appended to
            // fileName.
            switch ((ENUM_EXPORT_FILETYPE)fileType)
            {
                case ENUM_EXPORT_FILETYPE.kXls:
                    isXls = true;
                    extStr = ".xls";
                    break;
                case ENUM_EXPORT_FILETYPE.kXlsx:
                    isXls = true;
                    extStr = ".xlsx";
                    break;

                case ENUM_EXPORT_FILETYPE.kTxt:
                default:
                    extStr = ".txt";
                    break;
            }

            fileName += extStr;

            //导出
            if (isXls)
            {
                // For Excel types no file is written here; the data goes back through rs and
                // hiddenFldNames. With exportFile, every row is walked to gather picture and link
                // values, the recordset is rewound, and those files are fetched into a new folder.
                if (exportFile)
                {
                    //导出带有附件的需要把附件存过去
                    string pics = "";
                    string links = "";

                    while (!oRs.eof)
                    {
                        for (int i = 0; i < oRs.fieldCount; i++)
                        {
                            string fldName = oRs.get_fieldName(i);
                            cESQryFld fld = x.Flds.Item(fldName);
                            if (fld != null)
                            {
                                if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                                {
                                    Pubfunc.f_appItemToList(oRs.fieldsText[fldName], ref pics, ",");
                                }
                                else if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                {
                                    Pubfunc.f_appItemToList(oRs.fieldsText[fldName], ref links, ",");
                                }
                            }
                        }
                        oRs.MoveNext();
                    }
                    oRs.MoveFirst();

                    // The folder name grows by _1 until it is unused: file, file_1, file_1_1 and
                    // so on.
                    string dirPath = folder + "file";

                    while (Directory.Exists(dirPath))
                    {
                        dirPath += "_1";
                    }

                    Directory.CreateDirectory(dirPath);

                    ESCasePic picRepo = new ESCasePic();
                    picRepo.Connect(st);

                    if (!string.IsNullOrEmpty(pics))
                        picRepo.GetPicsToLocal(pics, dirPath);

                    if (!string.IsNullOrEmpty(links))
                        picRepo.GetLinksToLocal(links, dirPath);
                }
                // Both Excel branches return true here, before the text writer is created.
                return true;
            }

            string fullPath = folder + fileName;
            // FileMode.CreateNew makes File.Open fail when the file already exists; the exception
            // is caught and the method returns false.
            fs = File.Open(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Write);
            sw = new StreamWriter(fs);


            if (!isXls)
            {
                sw.WriteLine(x.Name);
                sw.WriteLine("---------------------------------");
            }

            //输出表头和内容

            string tableHeadFilterStr = "";

            string tableHeadStr = "";
            // Hidden columns are left out of header and rows; their indexes go into
            // tableHeadFilterStr so the row loop skips the same positions. Every written cell,
            // including the last, is followed by a tab.
            int columnCount = oRs.fieldCount;
            for (int i = 0; i < columnCount; i++)
            {
                string title = oRs.get_fieldName(i);

                if (Pubfunc.f_itemExists(title, hidCols))
                {
                    Pubfunc.f_appItemToList(i.ToString(), ref tableHeadFilterStr);
                    continue;
                }
                tableHeadStr += title;

                if (i < columnCount)
                {
                    tableHeadStr += "\t";
                }
            }

            sw.WriteLine(tableHeadStr);
            //内容
            string content = "";

            for (int i = 0; i < oRs.rowCount; i++)
            {
                content = "";
                for (int j = 0; j < columnCount; j++)
                {
                    if (Pubfunc.f_itemExists(j.ToString(), tableHeadFilterStr))
                        continue;
                    string val = (oRs.get_fields(j) == null ? "" : oRs.get_fields(j).ToString());
                    // Date values have a fixed leading date text and a trailing 0:00:00 cut out
                    // before writing.
                    if (oRs.get_fieldType(j) == ESDataTypes.cDateTime)
                        val = val.Replace("1899/12/30 ", "").Replace(" 0:00:00", "");
                    // A numeric double whose text starts with a point gets a leading zero: .5 is
                    // written as 0.5.
                    if (Pubfunc.IsNumeric(val) && oRs.get_fieldType(j) == ESDataTypes.cDouble && val.Substring(0, 1) == ".")
                        val = "0" + val;
                    content += val;

                    if (j < columnCount)
                    {
                        content += "\t";
                    }
                }
                sw.WriteLine(content);
                oRs.MoveNext();
            }

            sw.Flush();

            return true;

        }
        catch (Exception ex) { SetErr(ex); return false; }
        finally
        {
            // The writer is closed before the stream, on every exit.
            if (sw != null)
                sw.Close();

            if (fs != null)
                fs.Close();
        }
    }

    /// <summary>
    /// 查看分布式任务引擎调度的计划任务是否满足条件
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="hasAutoRmd">1：有自动提醒，0:无自动提醒 </param>
    /// <returns></returns>
    public bool QrySchedule(int taskId, ref int hasAutoRmd, ref cESQry qry)
    {
        try
        {
            // Loads the query of the task. Queries whose Spec carries the parameter tested by
            // __IsQryMixSendMail are handled per user by _procVirtualQry; all others run once, and
            // the same notices go to every user listed in ES_v_QryAclUser for this StdId.
            // hasAutoRmd becomes 1 only when an IM message is queued.
            this.ClearErr();
            hasAutoRmd = 0;
            qry = null;
            cESQry x = this.GetOneByTaskId(taskId);

            if (x == null)
                return false;

            qry = x;

            if (__IsQryMixSendMail(x.Spec))
            {
                return _procVirtualQry(ref hasAutoRmd, x);
            }

            // The queues are connected with the state's db set to ESSystem, and the SMS and IM
            // repositories join the mail repository's accessor, so the single CommitTrans at the
            // end covers every queued message.
            ESMailQ mailRepo = new ESMailQ();
            mailRepo.Connect(m_oConnState);
            CESTypeConnState st = m_oConnState;
            st.db = "ESSystem";
            mailRepo.Connect(st);
            IDBAccessor dba = mailRepo.dba;
            mailRepo.JoinTrans(dba);

            ESSmsQ smRepo = new ESSmsQ();
            smRepo.Connect(st);
            smRepo.JoinTrans(dba);

            ESImQ imRepo = new ESImQ();
            imRepo.Connect(st);
            imRepo.JoinTrans(dba);

            string impl = "";

            //获取数据
            int totalRowCount = 0;
            // All rows with no filters, under the connected user; failure is detected through
            // m_err rather than a null check.
            IESRecordset oRs = this.GetData(x, ref totalRowCount, ref impl);
            if (m_err.HasError())
                return false;

            //处理整个数据表
            if (oRs.rowCount > 0)
            {
                // With no rows nothing is queued, but the commit and the true result still follow.
                string emailTitle_, emailBody_, imNotice_, smNotice_;
                emailTitle_ = "";
                emailBody_ = "";
                imNotice_ = "";
                smNotice_ = "";

                CreateNotice(x, oRs, ref imNotice_, ref emailTitle_, ref emailBody_, ref smNotice_);

                cESParams op = new cESParams();
                op.SetInt(0, "stdId", x.Id);

                string sql = "";
                // The ? placeholder is filled from op index 0 with the query Id.
                sql = "select a.userId,a.userName,a.MobilePhone,a.Email, a.UserLogin from ES_User a,ES_v_QryAclUser b where b.stdId = ? and a.userId = b.userId";
                oRs = m_oDba.ExecQuery(sql, op);

                //通知邮件
                string email;
                string mobilephone;
                int userId;
                string userName;
                string userLogin;

                // Mail is queued only for users with an address and SMS only for users with a
                // phone, while IM goes to every listed user when RmdByIm is set.
                while (!oRs.eof)
                {

                    mobilephone = oRs.fieldsText["MobilePhone"];
                    email = oRs.fieldsText["Email"];
                    userId = oRs.fieldsInt["UserId"];
                    userName = oRs.fieldsText["UserName"];
                    userLogin = oRs.fieldsText["UserLogin"];

                    //添加到队列
                    if (x.RmdByMail && email != "")
                    {
                        CESType_mail mail = new CESType_mail();
                        mail.AppId = this.m_oConnState.loginInfo.appId;
                        mail.Body = emailBody_;
                        mail.EmType = CESEnum_mailType.emQryRmd;
                        mail.MailTo = email;
                        mail.Subject = emailTitle_;
                        mail.State = CESEnum_mailState.mailWait;
                        mail.CreTime = DateTime.Now;
                        mailRepo.Push(mail, dba);
                    }

                    //添加到短信队列
                    if (x.RmdBySm && mobilephone != "")
                    {
                        CESType_SmSend sm = new CESType_SmSend();
                        sm.AppId = m_oConnState.loginInfo.appId;
                        sm.MobilePhone = mobilephone;
                        sm.UserId = userId;
                        sm.SmText = smNotice_;
                        sm.SmType = CESEnum_SmType.smQryRmd;
                        sm.State = CESEnum_SmState.smwait;
                        sm.RelaId = x.Id.ToString();
                        sm.Pri = 1;
                        sm.UserName = userName;
                        sm.CreTime = DateTime.Now;
                        smRepo.Push(sm);
                    }

                    //添加到及时通讯
                    if (x.RmdByIm)
                    {
                        CESType_Im im = new CESType_Im();
                        im.AppId = m_oConnState.loginInfo.appId;
                        im.ImBody = imNotice_;
                        im.TaskId = x.TaskId;
                        im.UserId = userId;
                        im.UserName = userName;
                        im.UserLogin = userLogin;
                        im.CreTime = DateTime.Now;
                        im.SendTime = DateTime.Now;
                        im.SourceType = CESEnum_ImQSourceType.autoCmd;
                        im.Target = CESEnum_ImQTarget.client;
                        im.FromDisp = "system";
                        imRepo.Push(im, true, false);
                        hasAutoRmd = 1;
                    }

                    oRs.MoveNext();
                }

            }

            // The commit runs on the queue accessor, not on m_oDba.
            dba.CommitTrans();
            return true;
        }
        catch (Exception ex) { hasAutoRmd = 0; this.SetErr(ex); }

        return false;

    }

    /// <summary>
    /// 处理数量兼发送邮件标识的接口查询
    /// </summary>
    /// <param name="hasAutoRmd"></param>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool _procVirtualQry(ref int hasAutoRmd, cESQry x)
    {
        try
        {
            // Same queues as QrySchedule, but the query runs once for each listed user with that
            // user's id, so each user's notices are built from the rows returned under that id.
            // Users with no rows or a failed run get nothing.
            hasAutoRmd = 0;
            cESParams op = new cESParams();

            ESMailQ mailRepo = new ESMailQ();
            CESTypeConnState st = m_oConnState;
            st.db = "ESSystem";
            mailRepo.Connect(st);
            IDBAccessor dba = mailRepo.dba;
            mailRepo.JoinTrans(dba);

            ESSmsQ smRepo = new ESSmsQ();
            smRepo.Connect(st);
            smRepo.JoinTrans(dba);

            ESImQ imRepo = new ESImQ();
            imRepo.Connect(st);
            imRepo.JoinTrans(dba);

            op.SetInt(0, "StdId", x.Id);
            string sql = "";
            sql = "select a.UserId,a.UserName,a.MobilePhone,a.Email";

            //获取ES_User的UserLogin
            sql += ",a.UserLogin";

            sql += " from ES_User a,ES_v_QryAclUser b";
            sql += " where b.StdId = ? and a.UserId = b.UserId ";

            IESRecordset oRs = m_oDba.ExecQuery(sql, op);

            string impl = "";

            //通知邮件
            string userEmail;
            string mobilePhone;
            int userId;
            string userName;
            int totalRowCount = 0;
            // One timestamp is shared by every IM message of this run.
            DateTime createTime = DateTime.Now; //指定，后面直接用
            string emailTitle_, emailBody_, imNotice_, smNotice_;

            string userLogin;

            while (!oRs.eof)
            {
                userId = oRs.fieldsInt["userId"];
                userName = oRs.fieldsText["userName"];
                mobilePhone = oRs.fieldsText["MobilePhone"];
                userEmail = oRs.fieldsText["Email"];

                //获取ES_User的UserLogin
                userLogin = oRs.fieldsText["UserLogin"];

                //根据userId获取结果集
                // An earlier user's failure is cleared first, so it does not skip this user too.
                this.ClearErr();
                // All rows with no filters, under this user's id, which __getData writes into the
                // login info. The error check below comes before the eof test, so a null recordset
                // from a failed run is never read.
                IESRecordset dataRs = this.GetData(x, ref totalRowCount, ref impl, 0, 1, "", "", false, "", CESEnum_OrdType.eOrderByNone, "", (int)userId);

                //处理整个数据表
                if (!m_err.HasError() && !dataRs.eof)
                {

                    emailTitle_ = "";
                    emailBody_ = "";
                    imNotice_ = "";
                    smNotice_ = "";

                    CreateNotice(x, dataRs, ref imNotice_, ref emailTitle_, ref emailBody_, ref smNotice_);

                    //添加到队列
                    if (x.RmdByMail && userEmail != "")
                    {
                        this.GetErrMsg(54011, x.Name);

                        CESType_mail mail = new CESType_mail();
                        mail.AppId = m_oConnState.loginInfo.appId;
                        mail.Body = emailBody_;
                        mail.EmType = CESEnum_mailType.emQryRmd;
                        mail.MailTo = userEmail;
                        mail.Subject = emailTitle_;
                        mail.State = CESEnum_mailState.mailWait;
                        mailRepo.Push(mail, dba);
                    }

                    //添加到短信队列
                    if (x.RmdBySm && mobilePhone != "")
                    {
                        CESType_SmSend sm = new CESType_SmSend();
                        sm.AppId = m_oConnState.loginInfo.appId;
                        sm.MobilePhone = mobilePhone;
                        sm.UserId = userId;
                        sm.SmText = smNotice_;
                        sm.SmType = CESEnum_SmType.smQryRmd;
                        sm.State = CESEnum_SmState.smwait;
                        sm.RelaId = x.Id.ToString();
                        sm.Pri = 1;
                        sm.UserName = userName;
                        sm.CreTime = DateTime.Now;
                        smRepo.Push(sm);
                    }

                    //添加到及时通讯
                    if (x.RmdByIm)
                    {
                        CESType_Im im = new CESType_Im();
                        im.AppId = m_oConnState.loginInfo.appId;
                        im.ImBody = imNotice_;
                        im.TaskId = x.TaskId;
                        im.UserId = userId;
                        im.UserName = userName;

                        im.UserLogin = userLogin;

                        im.CreTime = createTime;
                        im.SendTime = createTime;
                        im.SourceType = CESEnum_ImQSourceType.autoCmd;
                        im.Target = CESEnum_ImQTarget.client;
                        im.FromDisp = "system";
                        imRepo.Push(im, true, false);

                        hasAutoRmd = 1;
                    }
                }

                oRs.MoveNext();
            }

            // The commit runs once, after every user has been processed.
            dba.CommitTrans();

            return true;

        }
        catch (Exception ex)
        {
            // The error is stored in m_err; nothing is committed and the result is false.
            this.m_err.SetError(ex, -1, CESEnum_ErrType.Undefined);
        }

        return false;
    }

    /// <summary>
    /// 求邮件发送参数
    /// </summary>
    /// <param name="spec"></param>
    /// <returns></returns>
    static internal bool __IsQryMixSendMail(string spec)
    {

        // Parses spec as XML and reports whether any descendant param element has paramsymbol 5. A
        // spec that is empty or not XML throws inside the try and yields false.
        try
        {

            //检查是否包含发送邮件的plugIn标志位
            XmlDocument reldoc = new XmlDocument();
            reldoc.LoadXml(spec);
            XmlElement repnode = reldoc.DocumentElement;
            XmlNode node = repnode.SelectSingleNode(@".//param[@paramsymbol='" + 5 + "']");
            return node != null;
        }
        catch (Exception) { }

        return false;

    }

    #endregion

    #region 发送到离线队列
    /// <summary>
    /// 创建通知信息
    /// </summary>
    /// <param name="qry"></param>
    /// <param name="oRs"></param>
    /// <param name="imNotice"></param>
    /// <param name="emailTitle"></param>
    /// <param name="emailBody"></param>
    /// <param name="smNotice"></param>
    protected void CreateNotice(cESQry qry, IESRecordset oRs, ref string imNotice, ref string emailTitle, ref string emailBody, ref string smNotice)
    {
        // All four outputs are left untouched when the recordset is at eof or AutoRmd is off;
        // otherwise only the enabled channels are filled, and each formatter rewinds the recordset
        // when done.
        if (oRs.eof)
            return;

        if (!qry.AutoRmd)
            return;

        if (qry.RmdByIm)
            _formatImContent(qry, oRs, ref imNotice);

        if (qry.RmdByMail)
            _formatMailContent(qry, oRs, ref emailTitle, ref emailBody);

        if (qry.RmdBySm)
            _formatSmsContent(qry, oRs, ref smNotice);
    }

    private void _formatImContent(cESQry qry, IESRecordset oRs, ref string imNotice)
    {
        string defaultTitle_ = "";
        // ImSpec is the template, or the default news notice when it is empty; then come name and
        // row count, per-field placeholders and the detail table, in that order.
        string defaultContent_ = qry.ImSpec;

        if (string.IsNullOrEmpty(defaultContent_))
        {
            qry.DefaultNotice(CESEnum_RmdNoticeType.news, ref defaultTitle_, ref defaultContent_);
        }

        //替换信息
        j_repTmpNameSubForQryNotice(qry.Name, oRs.rowCount, ref defaultContent_);
        j_repStrForQryNotice(qry.Flds, oRs, ref defaultContent_);

        //替换详细信息
        j_repDetailForQryNotice(qry.Flds, oRs, ref defaultContent_);

        imNotice = defaultContent_;
        oRs.MoveFirst();
    }
    private void _formatMailContent(cESQry qry, IESRecordset oRs, ref string emailTitle, ref string emailBody)
    {
        string defaultTitle_ = qry.EmailTitle;
        string defaultContent_ = qry.EmailBody;

        // When either the title or the body is empty, DefaultNotice receives both by ref.
        if (string.IsNullOrEmpty(defaultTitle_) || string.IsNullOrEmpty(defaultContent_))
        {
            qry.DefaultNotice(CESEnum_RmdNoticeType.email, ref defaultTitle_, ref defaultContent_);
        }

        //替换信息
        j_repTmpNameSubForQryNotice(qry.Name, oRs.rowCount, ref defaultTitle_);
        // The title gets name, row count and field values but never the detail table; the body
        // gets all three.
        j_repStrForQryNotice(qry.Flds, oRs, ref defaultTitle_);

        j_repTmpNameSubForQryNotice(qry.Name, oRs.rowCount, ref defaultContent_);
        j_repStrForQryNotice(qry.Flds, oRs, ref defaultContent_);

        //替换详细信息
        j_repDetailForQryNotice(qry.Flds, oRs, ref defaultContent_);

        emailTitle = defaultTitle_;
        emailBody = defaultContent_;

        oRs.MoveFirst();
    }

    private void _formatSmsContent(cESQry qry, IESRecordset oRs, ref string smNotice)
    {
        string defaultTitle = "";
        // SmSpec is the template, or the default sms notice when it is empty; SMS text never gets
        // the detail table.
        string defaultContent = qry.SmSpec;

        if (string.IsNullOrEmpty(defaultContent))
        {
            qry.DefaultNotice(CESEnum_RmdNoticeType.sms, ref defaultTitle, ref defaultContent);
        }

        //替换信息
        j_repTmpNameSubForQryNotice(qry.Name, oRs.rowCount, ref defaultContent);
        j_repStrForQryNotice(qry.Flds, oRs, ref defaultContent);

        smNotice = defaultContent;
        oRs.MoveFirst();
    }

    /// <summary>
    /// 替换模板名字和行数
    /// </summary>
    /// <param name="title"></param>
    /// <param name="totalCount"></param>
    /// <param name="content"></param>
    private void j_repTmpNameSubForQryNotice(string title, int totalCount, ref string content)
    {
        // The cst_SysVar_tmpName and cst_SysVar_QryRowCnt variables, written in angle brackets,
        // become the query name and the row count. Example: a query named Stock with 3 rows turns
        // those two placeholders into Stock and 3.
        content = content.Replace("<" + RulePubFunc.cst_SysVar_tmpName + ">", title);
        content = content.Replace("<" + RulePubFunc.cst_SysVar_QryRowCnt + ">", totalCount.ToString());
    }

    /// <summary>
    /// 替换单条记录信息
    /// </summary>
    /// <param name="flds"></param>
    /// <param name="oRs"></param>
    /// <param name="content"></param>
    private void j_repStrForQryNotice(cESQryFlds flds, IESRecordset oRs, ref string content)
    {
        // Two phases: collect the dotted placeholders from the template, then fill each with that
        // column's values from every row, joined by commas.
        List<string> comments = new List<string>();

        int commentPosInt = 0;

        string detailStr = content;
        int beginPos = 0, endPos = 0;
        string kw = "";

        #region 获取要替换的字段信息
        // Only placeholders whose text contains a dot, such as <T.F12>, refer to columns. The part
        // after the dot, minus its first character, must be an integer field id. Anything else,
        // such as a mail address in angle brackets, is left in the text unchanged.
        beginPos = detailStr.IndexOf('<');
        while (beginPos >= 0)
        {
            endPos = detailStr.IndexOf('>', beginPos + 1);
            if (endPos < 0)
                break;

            // kw is the text between a < and the next >; scanning resumes after that >.
            kw = detailStr.Substring(beginPos + 1, endPos - beginPos - 1);

            commentPosInt = kw.IndexOf('.');
            if (commentPosInt > -1)
            {
                comments.Add(kw);
            }

            detailStr = detailStr.Substring(endPos + 1);
            beginPos = detailStr.IndexOf('<');

        }

        #endregion

        // Without a dotted placeholder the method returns before touching the recordset.
        if (comments.Count == 0)
            return;


        Dictionary<string, string> s2SReplace = new Dictionary<string, string>();

        while (!oRs.eof)
        {
            //查询后得到每一行的信息
            int fldId;
            cESQryFld fld;
            object fldVal;

            for (int i = 0; i < comments.Count; i++)
            {
                string tmpStr = comments[i];
                // The field id is the text after the first dot minus its first character. Example:
                // <T.F12> gives F12, then 12, which ItemById looks up; text that does not parse as
                // an integer is skipped.
                if (!int.TryParse(tmpStr.Split('.')[1].Substring(1), out fldId))
                    continue;

                fld = flds.ItemById(fldId);

                // A placeholder for a hidden column, or for a field not among the query's columns
                // (a sub-table's or a removed one), is left in the text unchanged.
                if (fld == null || fld.Hidden == true)
                    continue;

                // The value is read by alias when set, otherwise by field name, the same name
                // GetData uses for hidden columns.
                fldVal = oRs.get_fields(string.IsNullOrEmpty(fld.Alias) ? fld.FldName : fld.Alias);

                //根据类型处理字符串

                if (fld.BaseType == CESEnum_BaseType.esBaseTypeDate && fldVal != null)
                {
                    string dateStr = fldVal.ToString();
                    CESEnum_SpecialBaseType specType = fld.SpecialBaseType;
                    DateTime tmpDate;
                    // A dateortime field is decided per value: a value on the fixed date checked
                    // here is shown as time, a midnight value as date, and anything else whole.
                    if (specType == CESEnum_SpecialBaseType.dateortime && DateTime.TryParse(dateStr, out tmpDate))
                    {
                        if (tmpDate.Date == new DateTime(1900, 1, 1).Date)
                        {
                            specType = CESEnum_SpecialBaseType.time;
                        }
                        else if (tmpDate.Hour == 0 && tmpDate.Minute == 0 && tmpDate.Second == 0)
                        {
                            specType = CESEnum_SpecialBaseType.date;
                        }
                    }
                    // A date keeps the text before the first space, a time the text after it.
                    if (specType == CESEnum_SpecialBaseType.date)
                    {
                        fldVal = dateStr.Substring(0, dateStr.IndexOf(" "));
                    }
                    else if (specType == CESEnum_SpecialBaseType.time)
                    {
                        fldVal = dateStr.Substring(dateStr.IndexOf(" ") + 1);
                    }
                }

                if (fldVal == null)
                    fldVal = "";

                // Values from successive rows are appended with commas. Example: three rows
                // holding a, b and c give a,b,c for that placeholder.
                if (!s2SReplace.ContainsKey(comments[i]))
                {
                    s2SReplace.Add(comments[i], fldVal.ToString());
                }
                else
                {
                    s2SReplace[comments[i]] += "," + fldVal.ToString();
                }

            }
            oRs.MoveNext();
        }

        foreach (var item in s2SReplace.Keys)
        {
            content = content.Replace("<" + item + ">", s2SReplace[item]);
        }

        // The recordset is rewound for the next formatter.
        oRs.MoveFirst();
    }
    /// <summary>
    /// 处理数量所有字段的通知方式
    /// </summary>
    /// <param name="flds"></param>
    /// <param name="oRs"></param>
    /// <param name="content"></param>
    private void j_repDetailForQryNotice(cESQryFlds flds, IESRecordset oRs, ref string content)
    {
        // Runs only when the content mentions the detail variable; it builds a text table of all
        // rows, skipping the _rcid column in any case and fields hidden by FldName.
        if (!content.Contains(RulePubFunc.cst_SysVar_QryDataDetail))
            return;

        string hiddenFldNames = "";
        foreach (cESQryFld fld in flds)
        {
            if (fld.Hidden == true)
                Pubfunc.f_appItemToList(fld.FldName, ref hiddenFldNames);
        }

        // The first pass sizes the columns: c = -1 is the header, and each width is the largest
        // UTF-16 byte count, two per character, of the header or any value.
        int[] flen = new int[oRs.fieldCount];
        for (int c = -1; c < oRs.rowCount; c++)
        {
            for (int i = 0; i < oRs.fieldCount; i++)
            {
                if (oRs.get_fieldName(i).ToLower() == "_rcid")
                    continue;
                if (Pubfunc.f_itemExists(oRs.get_fieldName(i), hiddenFldNames))
                    continue;
                if (c == -1)
                {
                    flen[i] = Encoding.Unicode.GetByteCount(oRs.get_fieldName(i));
                }
                else if (Encoding.Unicode.GetByteCount(oRs.get_fields(i, "").ToString()) > flen[i])
                {
                    flen[i] = Encoding.Unicode.GetByteCount(oRs.get_fields(i, "").ToString());
                }
            }
            if (c > -1)
                oRs.MoveNext();
        }
        oRs.MoveFirst();

        string detailStr = "";
        for (int c = -1; c < oRs.rowCount; c++)
        {
            for (int i = 0; i < oRs.fieldCount; i++)
            {
                string fieldName = oRs.get_fieldName(i);
                if (fieldName.ToLower() == "_rcid")
                    continue;
                if (Pubfunc.f_itemExists(fieldName, hiddenFldNames))
                    continue;
                // PadRight counts characters, so each cell is padded to twice its widest character
                // length. Example: header Name is 4 characters and 8 bytes, so it is padded with
                // four spaces. Cells end with a tab and rows with a newline, header first.
                string val = (c == -1 ? fieldName : oRs.get_fields(i, "").ToString()).PadRight(flen[i]);
                detailStr += val + "\t";
            }
            detailStr += "\n";
            if (c > -1)
                oRs.MoveNext();
        }
        // The bracketed detail variable is replaced by the table and the recordset rewound.
        content = content.Replace("<" + RulePubFunc.cst_SysVar_QryDataDetail + ">", detailStr);
        oRs.MoveFirst();

    }
    #endregion

    #region 统一取相关的表达式
    /// <summary>
    /// 刷新链接表字段的表达式
    /// </summary>
    /// <param name="modifyContent">以,分隔的FldId</param>
    /// <param name="replaceContent">待修改的原来的值</param>
    internal void RefreshLinkTableSpec(string modifyContent, string replaceContent="",string replaceFldNames="")
    {
        // There is no catch: exceptions reach the caller after EndTrans in finally. modifyContent
        // is a comma list of FldIds, and int.Parse throws on anything else.
        bool b = false;

        try
        {
            // Replacement runs when either a table name or field names are given.
            bool needReplace = !string.IsNullOrEmpty(replaceContent) || !string.IsNullOrEmpty(replaceFldNames);

            //新获取下描述
            this.ClearValuesAndFilter();
            // Only ES_StdFld rows with LinkType 3 and a listed FldId are loaded, with the four
            // columns named.
            BOTable t = SubTable("ES_StdFld");
            t.SetFilter("LinkType", 3);

            // The first id starts the in filter; the rest are added to it.
            string[] lt = modifyContent.Split(',');
            t.SetFilter("FldId", int.Parse(lt[0]), "in");
            for (int i = 1; i < lt.Length; i++)
            {
                t.AddValue2Filter("FldId", int.Parse(lt[i]));
            }

            if (!t.GetList(false, "FldId,FldName,StdId,DtId"))
                this.ThrowError(this.ErrInfo);

            // Returns before BeginTrans, so no transaction is opened when nothing matches.
            if (t.RecordNum == 0)
                return;

            //保存相关性
            cl clRelaTableRepo = new cl();
            // A fresh cl instance joined to m_oDba receives the SetRef calls here, not
            // m_oRelaRepo.
            clRelaTableRepo.JoinTrans(m_oDba);

            int fldId = 0, stdId = 0, dtId = 0;

            // The link rows of the same ids are loaded with all columns, since OpCond is rewritten
            // and links are rebuilt from them.
            BOTable tLink = SubTable("ES_QryFldLink");
            tLink.SetFilter("FldId", int.Parse(lt[0]), "in");
            for (int i = 1; i < lt.Length; i++)
            {
                tLink.AddValue2Filter("FldId", int.Parse(lt[i]));
            }

            if (!tLink.GetList())
                this.ThrowError(tLink.ErrInfo);

            cQryFldLinks links = null;
            cESQryFld x = null;
            string fldName = "";
            string spec = "";
            string opCond = "";
            ESType_RuleRelation relation = new ESType_RuleRelation();
            BeginTrans(ref b);

            for (int i = 0; i < t.RecordNum; i++)
            {
                fldId = t.GetFldValue<int>("FldId", i);
                stdId = t.GetFldValue<int>("StdId", i);
                fldName = t.GetFldValue<string>("FldName", i);
                dtId = t.GetFldValue<int>("DtId", i);

                // The field carries only what j_getBO_Qry_Fld_QryLink and j_getLinkRtSpec use;
                // StdId must be set because link matching compares it.
                x = new cESQryFld();
                x.FldId = fldId;
                x.FldName = fldName;
                x.StdId = stdId;
                x.DtId = dtId;

                links = new cQryFldLinks();
                x.FldLinks = links;

                for (int j = 0; j < tLink.RecordNum; j++)
                {
                    if (tLink.GetFldValue<int>("FldId", j) == fldId)
                    {
                        opCond = tLink.GetFldText("OpCond", j);
                        j_getBO_Qry_Fld_QryLink(ref x, j);
                        // With replacement names, each matching link row's OpCond is rewritten by
                        // ReplaceNameInExpr in the tLink buffer, after that row was copied into x;
                        // j_getLinkRtSpec receives the replacement names as well.
                        if (needReplace)
                        {
                            opCond = RulePubFunc.ReplaceNameInExpr(opCond, replaceContent, replaceFldNames);
                            tLink.SetFldValue("OpCond", opCond, j);
                        }
                    }
                }

                spec = links.j_getLinkRtSpec(m_oConnState, x, ref relation, replaceContent, replaceFldNames);

                // The relation filled for this field is recorded under eRefInOpCond, keyed by the
                // field id.
                if (!clRelaTableRepo.SetRef(Enum_DataRef_RefType.eRefInOpCond, fldId.ToString(), relation.RelaRtts, relation.RelaRtfs, relation.RelaDataTables, relation.RelaDataFields))
                {
                    this.ThrowError(clRelaTableRepo.ErrInfo);
                }

                t.SetFldValue("LinkOpSpec", spec, i);
            }

            // Only LinkOpSpec in ES_StdFld and OpCond in ES_QryFldLink are written, then the
            // transaction is committed.
            if (!t.Update2DB(-1, "", "LinkOpSpec"))
                this.ThrowError(t.ErrInfo);

            if (!tLink.Update2DB(-1, "", "OpCond"))
                this.ThrowError(tLink.ErrInfo);

            CommitTrans(ref b);

        }
        finally
        {
            EndTrans(b);
        }

    }
    #endregion

    #region 其他函数




    /// <summary>
    /// 获取权限
    /// </summary>
    /// <param name="x"></param>
    /// <param name="fromQryName"></param>
    /// <returns></returns>
    public bool GetAcl(ref cESQry x, string fromQryName)
    {
        // Finds the query object named fromQryName and loads its ES_Acl and ES_AclDept rows. With
        // no match it returns true and leaves x unchanged.
        this.ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", (int)CESEnum_objType.objQry);
        MainTable.SetFilter("ObjName", fromQryName);

        if (!this.GetOne(true, "ES_Acl,ES_AclDept", "", true))
            return false;

        if (MainTable.RecordNum == 0)
            return true;

        int objId = MainTable.GetFldValue<int>("ObjId");
        // x.Acl is cleared and refilled from the found object, so the source's rights replace x's
        // rather than adding to them.
        x.Acl.Clear();

        cBO bo = x;
        _GetBO_Acl(ref bo, objId);
        return true;
    }

    /// <summary>
    /// 将某查询对象的权限拷贝给另一个查询对象
    /// </summary>
    /// <param name="fromQryName"></param>
    /// <param name="theQry"></param>
    /// <returns></returns>
    public bool CopyAuth(string fromQryName, ref cESQry theQry)
    {
        // Same name: nothing is done. Otherwise the source's rights replace theQry's in memory
        // only; nothing here writes to the database.
        if (fromQryName == theQry.Name)
            return true;

        //查找fromQryName的权限并添加到theQry中
        if (!GetAcl(ref theQry, fromQryName))
            return false;

        //清理与字段相关的权限设置
        cBOAci oAci = null;
        // Each copied entry loses its AuthId and every field-based setting, and a byData read
        // scope becomes All.
        for (int i = 0; i < theQry.Acl.Count; i++)
        {
            oAci = theQry.Acl.Item(i);
            oAci.AuthId = 0;
            oAci.AdvUpd.FillFlds = "";
            oAci.AdvUpd.HiddenFlds = "";
            oAci.AdvRead.ByFlds = "";
            oAci.AdvRead.ExpDesc = "";
            oAci.AdvRead.ExpSpec = "";
            oAci.AdvRead.ExpDts = "";
            oAci.AdvRead.ExpJoinCond = "";
            if (oAci.AdvRead.ReadScope == CESEnum_TmpReadScope.byData)
            {
                oAci.AdvRead.ReadScope = CESEnum_TmpReadScope.All;
            }
        }

        return true;
    }

    /// <summary>
    /// 拷贝权限信息给另一个查询
    /// </summary>
    /// <param name="theQry"></param>
    /// <param name="toQryNames">要拷贝的目标查询名</param>
    /// <returns></returns>
    public bool CopyAuth(ref cESQry theQry, string toQryNames)
    {

        // Finds the ObjIds of the queries named in toQryNames, copies theQry's rights into the
        // ES_Acl and ES_AclDept buffers for each, then writes both tables in one transaction.
        // Names without a match are skipped.
        this.ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", (int)CESEnum_objType.objQry);
        MainTable.SetFilterIn("ObjName", toQryNames);

        if (!MainTable.GetList(false, "ObjId"))
        {
            this.SetErr(MainTable.ErrInfo);
            return false;
        }

        int objId = 0;
        // The buffers are filled before the transaction opens; only the two UpdateSubTable calls
        // run inside it.
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            objId = MainTable.GetFldValue<int>("ObjId", i);
            _SetBO_CopyAcl(theQry.Acl, objId);
        }

        bool b = false;

        try
        {
            this.BeginTrans(ref b);

            // A failed update returns false, and EndTrans in finally receives b.
            if (!this.UpdateSubTable("ES_Acl", true))
                return false;

            if (!this.UpdateSubTable("ES_AclDept", true))
                return false;

            return this.CommitTrans(ref b);

        }
        catch (Exception ex) { this.SetErr("Error in ESQry.CopyAuth: " + ex.Message, CESEnum_ErrType.Customed); return false; }
        finally
        {
            this.EndTrans(b);
        }
    }
    #endregion
}
