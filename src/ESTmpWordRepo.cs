using System;
using ObraVan;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;

public partial class ESTmpWordRepo : cBORepo
{
    /// <summary>
    /// Kept on this repository's accessor: each Connect and JoinTrans overload hands it m_oDba, or
    /// the given operator, after the base call, so the dataRef.cbk calls in Delete run through the
    /// accessor this repository uses.
    /// </summary>
    cl dataRef = new cl();
    /// <summary>
    /// The base call runs first, and dataRef is then joined to m_oDba as it stands after that call;
    /// the other overloads below follow the same order.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        dataRef.JoinTrans(m_oDba);
    }
    public void Connect(ObraVan.IDBAccessor dba)
    {
        base.Connect(dba);
        dataRef.JoinTrans(m_oDba);
    }
    public void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        dataRef.JoinTrans(m_oDba);
    }
    /// <summary>
    /// Unlike the other overloads, this one passes the operator x itself to dataRef rather than
    /// m_oDba.
    /// </summary>
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        dataRef.JoinTrans(x);
    }

    /// <summary>
    /// Declares the sub-tables, fields, keys and links; every field name read or written by the
    /// Read, Write and FromXml methods below must match a name registered here. ES_TmpWord is the
    /// only sub-table declared One2One with the add_upd save action; the three others are One2Many
    /// with save action none.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        // 1, Tmp主表操作
        AddSubTable("ES_TmpWord", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);

        // String lengths given here bound the columns: 20 for RtId, 50 for RtNo, 100 for RtName
        // and 200 for each naming rule spec; 0 is passed for the int and date fields.
        AddFldInSub("ES_TmpWord", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_TmpWord", "objId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "RtNo", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_TmpWord", "RtName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInSub("ES_TmpWord", "ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "Ver", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "OrdNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "ExportFileType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "MailMerge", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "MergeRow", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "MergeCol", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "CustomSubTmp", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInSub("ES_TmpWord", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_TmpWord", "CreateNamingRuleSpec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_TmpWord", "ReCreateNamingRuleSpec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_TmpWord", "FileFormat", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        // ObjId links this row to the main table with cascade delete, and RtNo and RtName are each
        // declared as an alternate key; isUnique checks both of them before a save.
        AddFk("ES_TmpWord", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade);
        AddAk("ES_TmpWord", "RtNo");
        AddAk("ES_TmpWord", "RtName");

        // 2, 添加模板操作
        AddSubTable("ES_TmpAdd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);

        // ES_TmpAdd holds the template file as a blob, one row per RtId, linked to ES_TmpWord.RtId
        // with cascade delete.
        AddFldInSub("ES_TmpAdd", "RtId", ESDataTypes.String, "", "", 20, true);
        AddFldInSub("ES_TmpAdd", "TmpFile", ESDataTypes.Blob, "", "");
        AddFldInSub("ES_TmpAdd", "UpdTime", ESDataTypes.DateTime, "", "");
        AddFk("ES_TmpWord", "ES_TmpAdd", "RtId", "RtId", BOSet.Enum_DelAction.cascade);

        // 3, 参数
        AddSubTable("ES_WordParam", "ES_v_WordParam", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);

        // Rows of this sub-table are read from ES_v_WordParam, named as the second argument of its
        // AddSubTable call; ParamId is the field given the trailing true flag.
        AddFldInSub("ES_WordParam", "ParamId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_WordParam", "RtId", ESDataTypes.String, "", "", 20);
        AddFldInSub("ES_WordParam", "ParamName", ESDataTypes.String, "", "", 10);
        AddFldInSub("ES_WordParam", "ParamDesc", ESDataTypes.String, "", "", 100);
        AddFldInSub("ES_WordParam", "ParamType", ESDataTypes.Int, "", "", 0);
        AddFldInSub("ES_WordParam", "ParamNo", ESDataTypes.Int, "", "", 0);
        AddFldInSub("ES_WordParam", "MultiLine", ESDataTypes.Int, "", "", 0);
        AddFldInSub("ES_WordParam", "ListFill", ESDataTypes.String, "", "", 4000);
        AddFldInSub("ES_WordParam", "StdId", ESDataTypes.Int, "", "", 0);
        // StdName and StdType are the only fields here given the extra trailing arguments;
        // ReadParams reads them, but neither WriteParams nor FromXml_ParamStd sets them.
        AddFldInSub("ES_WordParam", "StdName", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WordParam", "StdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WordParam", "UpdTime", ESDataTypes.DateTime, "", "");

        AddFk("ES_TmpWord", "ES_WordParam", "RtId", "RtId", BOSet.Enum_DelAction.cascade);

        // 4, 关联模板
        AddSubTable("ES_WordSubTmpAdd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);

        // RtId and UserId are both flagged, so a template can hold one sub-template file per user;
        // ReadSubTmpFile, SaveSubTmp and DeleteSubTmp all match on both columns.
        AddFldInSub("ES_WordSubTmpAdd", "RtId", ESDataTypes.String, "", "", 20, true);
        AddFldInSub("ES_WordSubTmpAdd", "UserId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_WordSubTmpAdd", "TmpFile", ESDataTypes.Blob, "", "");

        AddFk("ES_TmpWord", "ES_WordSubTmpAdd", "RtId", "RtId", BOSet.Enum_DelAction.cascade);
    }
    /// <summary>
    /// GetBO_ and SetBO_ add nothing to the base behaviour; the ESTmpWord mapping is done by
    /// CreateTmpWord and WriteTmpWord instead.
    /// </summary>
    protected override void GetBO_()
    {
        base.GetBO_();
    }
    /// <summary>
    /// Builds an ESTmpWord from main-table row i and the sub-table rows already loaded by the
    /// caller; it runs no query of its own, so ReadTmpFile and ReadSubTmpFile only find data when
    /// the caller fetched ES_TmpAdd or ES_WordSubTmpAdd, as GetOneByName does when asked.
    /// </summary>
    ESTmpWord CreateTmpWord(int i = 0, bool withTmpFile = false,bool isWholebyObjId=true,bool getSubTmp = false)
    {
        ESTmpWord x = new ESTmpWord();
        cBO y = x;
        _GetBO0(ref y, i, isWholebyObjId, isWholebyObjId);

        // RtId is taken from the main table's RtId column and copied to RtId_0, which WriteTmpWord
        // and WriteTmpAdd pass alongside x.RtId when RtId is written back.
        x.RtId = MainTable.GetFldValue<string>("RtId", i);
        x.RtId_0 = x.RtId;
        // ReadTmpWordRow runs first because it can replace RtId from the ES_TmpWord row, and
        // ReadParams then matches parameter rows against that RtId.
        ReadTmpWordRow(ref x);
        ReadParams(ref x);    

        if (withTmpFile)
            ReadTmpFile(ref x);

        if (getSubTmp)
            ReadSubTmpFile(ref x);

        return x;
    }
    /// <summary>
    /// Scans the loaded ES_TmpWord rows for the first one whose ObjId equals x.ObjId and copies its
    /// columns; with no match x keeps what _GetBO0 and the constructor gave it. The RtNo and RtName
    /// read here are also stored in ty and Name_0, which WriteTmpWord passes alongside x.No and
    /// x.Name.
    /// </summary>
    void ReadTmpWordRow(ref ESTmpWord x)
    {
        BOTable dt = null;

        dt = SubTable("ES_TmpWord");
        for (int i = 0; i < dt.RecordNum; i++)
        {
            if (x.ObjId == dt.GetFldValue<int>("ObjId", i))
            {
                x.RtNo = dt.GetFldValue<string>("RtNo", i);
                x.ty = x.RtNo;
                x.RtName = dt.GetFldValue<string>("RtName", i);
                x.Name_0 = x.RtName;
                x.RtId = dt.GetFldValue<string>("RtId", i);
                x.ObjId = dt.GetFldValue<int>("objId", i);
                x.RtNo = dt.GetFldValue<string>("RtNo", i);
                x.RtName = dt.GetFldValue<string>("RtName", i);
                x.ClassId = dt.GetFldValue<int>("ClassId", i);
                x.Ver = dt.GetFldValue<int>("Ver", i);
                x.OrdNum = dt.GetFldValue<int>("OrdNum", i);
                x.ExportFileType = dt.GetFldValue<CESEnum_ExportFileType>("ExportFileType", i);
                // MailMerge and CustomSubTmp are stored as ints and become true only for the value
                // 1, so a stored 2 reads as false; WriteTmpWord writes them back as 1 or 0.
                x.MailMerge = dt.GetFldValue<int>("MailMerge", i) == 1;
                x.MergeRow = dt.GetFldValue<int>("MergeRow", i);
                x.MergeCol = dt.GetFldValue<int>("MergeCol", i);
                x.CustomSubTmp = dt.GetFldValue<int>("CustomSubTmp", i) == 1;
                x.NamingRule.CreateNamingRuleSpec = dt.GetFldValue<string>("CreateNamingRuleSpec", i);
                x.NamingRule.ReCreateNamingRuleSpec = dt.GetFldValue<string>("ReCreateNamingRuleSpec", i);
                x.FileFormat = dt.GetFldValue<CESEnum_fileFormatWord>("FileFormat", i);
                break;
            }
        }
    }
    /// <summary>
    /// Adds every loaded ES_WordParam row whose RtId equals x.RtId, in table order, and skips rows
    /// that belong to other templates; StdType is read as an int and cast to CESEnum_StdType.
    /// </summary>
    void ReadParams(ref ESTmpWord x)
    {
        BOTable dt = null;
        dt = SubTable("ES_WordParam");

        ESWordParam item = null;
        for (int i = 0; i < dt.RecordNum; i++)
        {
            if (x.RtId == dt.GetFldValue<string>("RtId", i))
            {
                item = new ESWordParam();
                item.ParamId = dt.GetFldValue<int>("ParamId", i);
                item.RtId = dt.GetFldValue<string>("RtId", i);
                item.ParamName = dt.GetFldValue<string>("ParamName", i);
                item.ParamDesc = dt.GetFldValue<string>("ParamDesc", i);
                item.ParamType = dt.GetFldValue<int>("ParamType", i);
                item.ParamNo = dt.GetFldValue<int>("ParamNo", i);
                item.StdId = dt.GetFldValue<int>("StdId", i);
                item.StdName = dt.GetFldValue<string>("StdName", i);
                item.StdType = (CESEnum_StdType)dt.GetFldValue<int>("StdType", i);
                item.MultiLine = dt.GetFldValue<int>("MultiLine", i) == 1;
                item.ListFill = dt.GetFldValue<string>("ListFill", i);
                x.AddParam(item);
            }
        }
    }
    /// <summary>
    /// Replaces x with a new collection and adds every loaded ES_WordParam row with no RtId check,
    /// keyed by ParamName and ParamId, so the caller must filter the table first; UpdateTmpWord
    /// filters it on RtId and loads only ParamName, ParamType and ParamId before calling this.
    /// </summary>
    void ReadParams(ref ESWordParams x)
    {
        x = new ESWordParams();

        BOTable dt = null;
        dt = SubTable("ES_WordParam");

        ESWordParam item = null;
        for (int i = 0; i < dt.RecordNum; i++)
        {
            item = new ESWordParam();
            item.ParamId = dt.GetFldValue<int>("ParamId", i);
            item.RtId = dt.GetFldValue<string>("RtId", i);
            item.ParamName = dt.GetFldValue<string>("ParamName", i);
            item.ParamDesc = dt.GetFldValue<string>("ParamDesc", i);
            item.ParamType = dt.GetFldValue<int>("ParamType", i);
            item.ParamNo = dt.GetFldValue<int>("ParamNo", i);
            item.StdId = dt.GetFldValue<int>("StdId", i);
            item.StdName = dt.GetFldValue<string>("StdName", i);
            item.StdType = (CESEnum_StdType)dt.GetFldValue<int>("StdType", i);
            item.MultiLine = dt.GetFldValue<int>("MultiLine", i) == 1;
            item.ListFill = dt.GetFldValue<string>("ListFill", i);
            x.Add(item.ParamName, item, item.ParamId);
        }
    }
    /// <summary>
    /// Sets x.TmpFile from GetFldSource on the TmpFile column when a loaded ES_TmpAdd row carries
    /// x.RtId; with no such row TmpFile is left as it was.
    /// </summary>
    void ReadTmpFile(ref ESTmpWord x)
    {
        BOTable dt = SubTable("ES_TmpAdd");
        for (int i = 0; i < dt.RecordNum; i++)
        {
            if (x.RtId == dt.GetFldValue<string>("RtId", i))
            {
                x.TmpFile = dt.GetFldSource("TmpFile", 0);
            }
        }
    }
    /// <summary>
    /// Picks the sub-template file whose row matches both x.RtId and st.loginInfo.userId; when no
    /// row matches, SubTmpFile is left unchanged.
    /// </summary>
    void ReadSubTmpFile(ref ESTmpWord x)
    {
        BOTable dt = null;
        dt = SubTable("ES_WordSubTmpAdd");
        for (int i = 0; i < dt.RecordNum; i++)
        {
            if (x.RtId == dt.GetFldValue<string>("RtId", i) && st.loginInfo.userId == dt.GetFldValue<int>("UserId", i))
            {
                x.SubTmpFile = dt.GetFldSource("TmpFile", i);
            }
        }
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }
    /// <summary>
    /// Fills row 0 of ES_TmpWord from x, then the ES_TmpAdd and ES_WordParam rows through
    /// WriteTmpAdd and WriteParams. It only stages values; AddTmpWord or UpdateTmpWord decides
    /// which sub-tables are then saved.
    /// </summary>
    void WriteTmpWord(ref ESTmpWord x, string fileName = "")
    {
        cBO bo = x;
        // A new template's designers (its creator) are added with it; an update leaves them as stored.
        _SetBO0(ref bo, false, !x.ExistsInDB);
        int iRow = 0;

        BOTable dt = SubTable("ES_TmpWord");
        // RtId, RtNo and RtName are each written with a second value, the one captured when the
        // object was read: RtId_0, ty and Name_0.
        dt.SetFldValue("RtId", x.RtId, x.RtId_0, iRow);
        dt.SetFldValue("ObjId", x.ObjId, iRow);
        dt.SetFldValue("RtNo", x.No, x.ty, iRow);
        dt.SetFldValue("RtName", x.Name, x.Name_0, iRow);
        dt.SetFldValue("ClassId", x.ClassId, iRow);

        // An existing template gets the plain-text expression Ver+1, so the database raises its
        // own stored value whatever x.Ver holds: a stored 3 becomes 4. A new template stores x.Ver
        // as given.
        if (x.ExistsInDB)
        {
            dt.SetFldValue("Ver", "Ver+1", iRow, false, null, Enum_FldValueState.plainText);
        }
        else
        {
            dt.SetFldValue("Ver", x.Ver, iRow);
        }
        dt.SetFldValue("OrdNum", x.OrdNum, iRow);
        dt.SetFldValue("ExportFileType", x.ExportFileType, iRow);
        dt.SetFldValue("MailMerge", x.MailMerge ? 1 : 0, iRow);
        dt.SetFldValue("MergeRow", x.MergeRow, iRow);
        dt.SetFldValue("MergeCol", x.MergeCol, iRow);
        dt.SetFldValue("CustomSubTmp", x.CustomSubTmp ? 1 : 0, iRow);
        dt.SetFldValue("CreateNamingRuleSpec", x.NamingRule.CreateNamingRuleSpec, iRow);
        dt.SetFldValue("ReCreateNamingRuleSpec", x.NamingRule.ReCreateNamingRuleSpec, iRow);
        dt.SetFldValue("FileFormat", x.FileFormat, iRow);

        WriteTmpAdd(x, fileName);

        WriteParams(x);
    }
    /// <summary>
    /// RtId is always staged in row 0, but the file is staged only when fileName is given, passed
    /// as the fifth argument with an empty value; UpdateTmpWord also saves ES_TmpAdd only in that
    /// case, so an update without a file keeps the stored blob.
    /// </summary>
    void WriteTmpAdd(ESTmpWord x, string fileName)
    {
        int iRow = 0;

        BOTable dt = SubTable("ES_TmpAdd");
        dt.SetFldValue("RtId", x.RtId, x.RtId_0, iRow);
        if(!string.IsNullOrEmpty(fileName))
        {
            dt.SetFldValue("TmpFile", "", iRow, false, fileName);
        }
    }
    /// <summary>
    /// Writes parameter i into row i, so row order follows x.Params; StdName and StdType are not
    /// written here.
    /// </summary>
    void WriteParams(ESTmpWord x)
    {
        BOTable dt = SubTable("ES_WordParam");

        ESWordParam item;
        for (int i = 0; i < x.Params.Count; i++)
        {
            item = x.Param(i);
            dt.SetFldValue("ParamId", item.ParamId, i);
            dt.SetFldValue("RtId", item.RtId, i);
            dt.SetFldValue("ParamName", item.ParamName, i);
            dt.SetFldValue("ParamDesc", item.ParamDesc, i);
            dt.SetFldValue("ParamType", item.ParamType, i);
            dt.SetFldValue("ParamNo", item.ParamNo, i);
            dt.SetFldValue("StdId", item.StdId, i);
            dt.SetFldValue("MultiLine", item.MultiLine ? 1 : 0, i);
            dt.SetFldValue("ListFill", item.ListFill, i);
        }
    }

    /// <summary>
    /// Sets a flag only to true and never to false, so the caller must start both at false. Each
    /// check loads a whole template through GetOne, which clears the current values and filters,
    /// and exceptRtId leaves out the template being edited so that it does not clash with itself.
    /// </summary>
    public void isUnique(string rtNo, string rtName, ref bool noIsUnique, ref bool nameIsUnique, string exceptRtId = "")
    {
        // no
        if (null == this.GetOne(rtNo, CESEnum_KeyName.esByNo, exceptRtId: exceptRtId))
        {
            noIsUnique = true;
        }

        // name
        if (null == this.GetOne(rtName, CESEnum_KeyName.esbyname, exceptRtId: exceptRtId))
        {
            nameIsUnique = true;
        }

    }
    /// <summary>
    /// Clears all values and filters, filters the main table on ObjType objWord and ObjName equal
    /// to rtName, loads the main row with the sub-tables named in ss, and builds the template from
    /// row 0. It returns null when the load fails or finds no row.
    /// </summary>
    public ESTmpWord GetOneByName(string rtName, bool withTmpFile = false, bool getMoreInfo2Export = false, bool getSubTmp = false)
    {
        ClearValuesAndFilter();

        // 1, filter
        MainTable.SetFilter("ObjType", (int)CESEnum_objType.objWord, "=");
        MainTable.SetFilter("ObjName", rtName, "=");

        // ss starts from SubTablesToGet_() and always adds ES_WordParam; with withTmpFile true and
        // getSubTmp false it ends in ",ES_WordParam,ES_TmpAdd".
        string ss = SubTablesToGet_()+",ES_WordParam";

        if (withTmpFile)
        {
            ss += ",ES_TmpAdd";
        }

        if (getSubTmp)
        {
            ss += ",ES_WordSubTmpAdd";
        }

        const string otherWheres = "";
        bool hasRetMain = true;
        bool ok = GetOne(false,ss, otherWheres,hasRetMain,false);
        if (!ok)
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        // Only row 0 is used, and isWholebyObjId is passed as true.
        ESTmpWord x = CreateTmpWord(0, withTmpFile,true,getSubTmp);
        if (getMoreInfo2Export)
        {
            GetMoreInfo2Export(ref x);
        }
        return x;
    }
    /// <summary>
    /// Queries ES_TmpWord alone, clearing only that sub-table, and returns the RtId of the first
    /// row whose RtName matches. An empty name or no match gives "", and a failed query goes to
    /// ThrowError.
    /// </summary>
    internal string SearchRtId_ByTmpName(string rtName)
    {
        if (string.IsNullOrEmpty(rtName))
        {
            return "";
        }
        BOTable dt = base.SubTable("ES_TmpWord");
        dt.ClearValuesAndFilter();
        dt.SetFilter("RtName", rtName, "=");
        if (!dt.GetOne("RtId"))
        {
            ThrowError(dt.ErrInfo);
        }

        if (dt.RecordNum == 0)
        {
            return "";
        }

        return dt.GetFldText("RtId", 0);

    }
    /// <summary>
    /// get more info to export
    /// </summary>
    /// <param name="x"></param>
    void GetMoreInfo2Export(ref ESTmpWord x)
    {
        // Collects the StdId of each parameter that has a StdName into one comma list per standard
        // type, loads each kind of standard at most once, then fills each parameter's cxj (and
        // ListFillDesc for lists) and turns the naming rule specs into readable descriptions.
        // Parameters with an empty StdName add no id, but the second loop still visits them.
        string ids = "", ids_list="",ids_tree = "";
        foreach (ESWordParam item in x.Params)
        {
            if (!string.IsNullOrEmpty(item.StdName))
            {
                switch (item.StdType)
                {
                    case CESEnum_StdType.stdDropdown:
                        Pubfunc.f_appItemToList(item.StdId.ToString(), ref ids, ",");
                        break;
                    case CESEnum_StdType.stdList:
                        Pubfunc.f_appItemToList(item.StdId.ToString(), ref ids_list, ",");
                        break;
                    case CESEnum_StdType.stdTree:
                        Pubfunc.f_appItemToList(item.StdId.ToString(), ref ids_tree, ",");
                        break;
                    default:
                        break;
                }
            }
        }

        // The three collections start out empty, so ContainsId in the second loop still works for
        // a kind that had no ids and was never fetched.
        ESStdDropdowns stdDropdowns = new ESStdDropdowns();
        ESStdTrees stdTrees = new ESStdTrees();
        ESStdLists stdLists = new ESStdLists();
        {
            {
                // One filter f is shared: its Ids are reset before the list and tree fetches,
                // while dropdowns are fetched from the ids string directly.
                CESType_FilterDropdown f = new CESType_FilterDropdown();
                if (!string.IsNullOrEmpty(ids))
                {
                    f.Ids = ids;
                    ESStdDropdownRepo stdDropdownRepo = new ESStdDropdownRepo();
                    ((BOSet)stdDropdownRepo).Connect(m_oDba);
                    stdDropdowns = stdDropdownRepo.GetAll(ids);
                    if (stdDropdowns == null)
                    {
                        ThrowError(stdDropdownRepo.ErrInfo);
                    }
                }
                if (!string.IsNullOrEmpty(ids_list))
                {
                    f.Ids = ids_list;
                    ESStdListRepo stdListRepo = new ESStdListRepo();
                    ((BOSet)stdListRepo).Connect(m_oDba);
                    stdLists = stdListRepo.GetAll(f, true);
                    if (stdLists == null)
                    {
                        ThrowError(stdListRepo.ErrInfo);
                    }

                    // List standards in group GrpOther add the nonzero TreeId of each of their
                    // list fields to ids_tree; this is why trees are fetched only after lists.
                    foreach (ESStdList stdList in stdLists)
                    {
                        if (stdList.GrpType == CESEnum_ListGrpType.GrpOther)
                        {
                            for (int i = 0; i < stdList.CountListFld; i++)
                            {
                                if (stdList.ListFld(i).TreeId != 0)
                                {
                                    Pubfunc.f_appItemToList(stdList.ListFld(i).TreeId.ToString(), ref ids_tree, ",");
                                }
                            }
                        }
                    }
                }
                {
                    if (!string.IsNullOrEmpty(ids_tree))
                    {
                        f.Ids = ids_tree;
                        ESStdTreeRepo stdTreeRepo = new ESStdTreeRepo();
                        ((BOSet)stdTreeRepo).Connect(m_oDba);
                        // ids_tree now holds tree ids from both tree-type parameters and list
                        // fields, and the resulting stdTrees is passed to diw for list parameters.
                        stdTrees = stdTreeRepo.GetAll(f, true);
                        if (stdTrees == null)
                        {
                            ThrowError(stdTreeRepo.ErrInfo);
                        }
                    }

                    foreach (ESWordParam item in x.Params)
                    {
                        switch (item.StdType)
                        {
                            case CESEnum_StdType.stdDropdown:
                                if (stdDropdowns.ContainsId(item.StdId))
                                {
                                    item.cxj = stdDropdowns.ItemById(item.StdId).dhs();
                                }
                                break;
                            case CESEnum_StdType.stdList:
                                if (stdLists.ContainsId(item.StdId))
                                {
                                    item.cxj = stdLists.ItemById(item.StdId).diw(stdTrees);
                                    // ListFillToDesc turns the stored id pairs into name pairs,
                                    // looking names up in the list standard and in all of
                                    // x.Params.
                                    item.ListFillDesc = ListFillToDesc(item.ListFill, stdLists.ItemById(item.StdId), x.Params);
                                }
                                break;
                            case CESEnum_StdType.stdTree:
                                if (stdTrees.ContainsId(item.StdId))
                                {
                                    item.cxj = stdTrees.ItemById(item.StdId).dka();
                                }
                                break;
                        }
                    }
                    {
                        // Runs only when either naming rule spec is set. It loads the template's
                        // tables with Style 1 and uses the first one, replacing each
                        // <T{RttId}.F{Id}> tag with <{DtName}.{Name}>: a field with RttId 3, Id
                        // 12, DtName Orders and Name Amount turns <T3.F12> into <Orders.Amount>.
                        // With no tables the Desc values are left unset.
                        if (!string.IsNullOrEmpty(x.NamingRule.CreateNamingRuleSpec) || !string.IsNullOrEmpty(x.NamingRule.ReCreateNamingRuleSpec))
                        {
                            CESType_FilterRtTable filter = new CESType_FilterRtTable();
                            filter.RtId = x.RtId;
                            filter.Style = 1;
                            ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                            rtTableRepo.Connect(m_oDba);
                            ESRtTables rtTables = rtTableRepo.GetAll(filter);
                            if (rtTables.Count > 0)
                            {
                                string create = x.NamingRule.CreateNamingRuleSpec;
                                string ReCreate = x.NamingRule.ReCreateNamingRuleSpec;
                                string sTag = "";
                                string sTagName = "";
                                var rtTable = rtTables.Item(0);
                                foreach (var field in rtTable.Fields)
                                {
                                    sTag = String.Format("<T{0}.F{1}>", field.RttId, field.Id);
                                    sTagName = String.Format("<{0}.{1}>", field.DtName, field.Name);
                                    create = create.Replace(sTag, sTagName);
                                    ReCreate = ReCreate.Replace(sTag, sTagName);
                                }
                                x.NamingRule.CreateNamingRuleDesc = create;
                                x.NamingRule.ReCreateNamingRuleDesc = ReCreate;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns a comma list of "fieldId-&gt;paramId" pairs into "fieldName-&gt;paramName" pairs. A
    /// side that cannot be resolved keeps its number, so "12-&gt;7", with list field 12 named Qty
    /// and no parameter 7, becomes "Qty-&gt;7". Both sides must be integers, or int.Parse throws
    /// FormatException. An empty definition gives "".
    /// </summary>
    string ListFillToDesc(string defineStr, ESStdList list, ESWordParams p)
    {
        if (string.IsNullOrEmpty(defineStr))
        {
            return "";
        }

        string fillStr = "";
        string[] aryDefine = defineStr.Split(',');
        string newFieldId = "";
        string newParamId = "";
        int iFillParamId = 0;

        for (int i = 0; i < aryDefine.Length; i++)
        {
            Pubfunc.SplitStr(aryDefine[i], "->", ref newFieldId, ref newParamId);
            int fieldId = int.Parse(newFieldId);

            if (list.ListFld((string)newFieldId) != null)
            {
                newFieldId = list.ListFld((string)newFieldId).FldName;
            }

            iFillParamId = int.Parse(newParamId);
            if (p.ContainsId(iFillParamId))
            {
                newParamId = p.ItemById(iFillParamId).ParamName;
            }

            Pubfunc.f_appItemToList(String.Format("{0}->{1}", newFieldId, newParamId), ref fillStr, ",");
        }

        return fillStr;
    }
    /// <summary>
    /// get one by ID or name
    /// </summary>
    /// <param name="rtIdOrName"></param>
    public ESTmpWord GetOne(string rtIdOrName,CESEnum_KeyName byWhat = CESEnum_KeyName.esById, bool withTmpFile = false,string exceptRtId = "", bool getMoreInfo2Export = false, bool getSubTmp = false)
    {
        ClearValuesAndFilter();
        string name = rtIdOrName;
        BOTable dt = SubTable("ES_TmpWord");
        // The exclusion filter is set before the key filter, so isUnique with exceptRtId "100.1"
        // asks whether any template other than 100.1 has the given number or name.
        if (!string.IsNullOrEmpty(exceptRtId))
            dt.SetFilter("RtId", exceptRtId, "<>");

        if (byWhat == CESEnum_KeyName.esById)
        {
            dt.SetFilter("RtId", rtIdOrName, "=");
            if (!dt.GetOne("RtName"))
            {
                SetErr(dt.ErrInfo);
                return null;
            }

            name = dt.GetFldText("RtName", 0);
        } 
        else if (byWhat == CESEnum_KeyName.esByNo)
        {
            dt.SetFilter("RtNo", rtIdOrName, "=");
            if (!dt.GetOne("RtName"))
            {
                SetErr(dt.ErrInfo);
                return null;
            }

            name = dt.GetFldText("RtName", 0);
        }
        else if (byWhat == CESEnum_KeyName.esbyname && !string.IsNullOrEmpty(exceptRtId))
        {
            dt.SetFilter("RtName", rtIdOrName, "=");
            if (!dt.GetOne("RtName"))
            {
                SetErr(dt.ErrInfo);
                return null;
            }
            name = dt.GetFldText("RtName", 0);
        }
        return GetOneByName(name, withTmpFile,getMoreInfo2Export,getSubTmp);
    }
    /// <summary>
    /// Loads every word template with its main-table list query and builds one ESTmpWord per row,
    /// passing isWholebyObjId false and reading no files; it returns null when the query fails.
    /// </summary>
    public ESTmpWords GetAll()
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("ObjType", (int)CESEnum_objType.objWord, "=");

        bool ok = GetList(true, false, "", true, "");
        if (!ok)
        {
            return null;
        }

        ESTmpWords xs = new ESTmpWords();
        ESTmpWord x = null;
        for(int i=0;i<MainTable.RecordNum;i++)
        {
            x = CreateTmpWord(i, false, false);
            xs.Add(x);
        }

        return xs;
    }
    /// <summary>
    /// Appends to rtIds and rtNames, keeping what they already hold, the templates found by three
    /// union queries, then adds the templates that depend on each view returned by GetDependViews.
    /// Any exception is turned into a Customed error and false, and the recordset is closed in
    /// finally either way.
    /// </summary>
    public bool GetDependTmps(ESTmpWord x,ref string rtIds, ref string rtNames)
    {
        ObraVan.IESRecordset rst = null;
        try
        {
            string SQL = "";
            //1, 当前报表是其他模板中中表表内容（模板类型是包含表内容栏位的关系）
            SQL += " select c.rtId,d.rtName from ES_Rules a,ES_RuleRel_DT b,ES_RTTS c";
            SQL += " ,ES_Tmp d";
            SQL += " where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId and c.rtId = d.rtId";
            SQL += " union ";

            //2，当前视图是其他模板中其他类型出值的标准的选项源视图
            SQL += " select d.rtId,e.rtName from es_tmpword a, es_wordParam b, es_fillstd c, es_rtts d";
            SQL += " , es_tmp e where a.rtId = ? and a.rtId = b.rtId and b.stdId = c.stdId ";
            SQL += " and c.dtId = d.DtId and d.rtId = e.rtId";
            SQL += " union ";

            //3, 当前视图是其他模板中选项源出值的标准的选项源视图
            SQL += "     select e.rtId,e.rtName from es_tmpword a,es_wordStd b,es_fillstd c,es_v_rtfs d";
            SQL += "     ,es_tmp e,es_rtts f";
            SQL += "     where a.rtId = ? and a.rtId = d.rtId and b.stdId = c.stdId";
            SQL += "     and b.FldId = d.FldId and c.dtId = f.dtId and e.rtId = f.RtId";

            ObraVan.cESParams ps = new ObraVan.cESParams();
            // The SQL has three ? placeholders, one per union part, bound by position; each of the
            // three parameters carries the same RtId, and the count must match the placeholders.
            DBHelper.SetCol(ref ps, "rtId1", x.RtId);
            DBHelper.SetCol(ref ps, "rtId2", x.RtId);
            DBHelper.SetCol(ref ps, "rtId3", x.RtId);
            rst = m_oDba.ExecQuery(SQL, ps);

            while (!rst.eof)
            {
                Pubfunc.f_appItemToList(rst.get_fieldsText("rtId"), ref rtIds, ",");
                Pubfunc.f_appItemToList(rst.get_fieldsText("rtName"), ref rtNames, ",");
                rst.MoveNext();
            }

            //4，如果字段的取值方法中用到了视图，则这个视图也算作依赖的 

            string viewIds = GetDependViews(x.RtId);
            if (!string.IsNullOrEmpty(viewIds))
            {
                // Each view id is parsed with int.Parse and passed to ESDBViewRepo.GetDependTmps,
                // which appends to the same two strings.
                string[] aryViewIds = viewIds.Split(',');
                ESDBViewRepo viewRepo = new ESDBViewRepo();
                viewRepo.Connect(st);
                for (int i = 0; i < aryViewIds.Length; i++)
                {
                    viewRepo.GetDependTmps(int.Parse(aryViewIds[i]), ref rtIds, ref rtNames);
                }
            }

            return true;
        }
        catch (System.Exception err)
        {
            SetErr("Error in ESTmpWord.GetDependTmps: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if(rst != null)
            {
                rst.Close();
            }
        }
    }
    /// <summary>
    /// Finds views tied to the template through rules, parameter standards and field standards,
    /// then walks each view's base views recursively. Ids are pushed onto a stack and popped into
    /// the result, so the chain view 10, based on view 20, based on view 30, is pushed as 10, 20,
    /// 30 and returned as "30,20,10". Duplicates are not removed here.
    /// </summary>
    public string GetDependViews(string rtId)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        sb.Append("select c.DtId from ES_Rules a,ES_RuleRel_DT b,ES_ViewTable c where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId");
        sb.Append(" union ");
        sb.Append("select ES_ViewTable.DtId from ES_FillStd join ES_ViewTable on ES_FillStd.DtId = ES_ViewTable.DtId where exists (select 1 from ES_TmpWord join ES_WordParam on ES_TmpWord.RtId = ES_WordParam.RtId and ES_FillStd.StdId = ES_WordParam.StdId and ES_TmpWord.RtId = ?)");
        sb.Append(" union ");
        sb.Append("select ES_ViewTable.DtId from ES_FillStd join ES_ViewTable on ES_FillStd.DtId = ES_ViewTable.DtId where exists (select 1 from ES_TmpWord join es_v_rtfs on ES_TmpWord.RtId = es_v_rtfs.RtId join es_wordStd on es_v_rtfs.FldId = es_wordStd.FldId and ES_FillStd.StdId = es_wordStd.StdId and ES_TmpWord.RtId = ?)");


        // As in GetDependTmps, three positional parameters with the same rtId fill the three ?
        // placeholders.
        ObraVan.cESParams ps = new ObraVan.cESParams();
        DBHelper.SetCol(ref ps, "rtId1", rtId);
        DBHelper.SetCol(ref ps, "rtId2", rtId);
        DBHelper.SetCol(ref ps, "rtId3", rtId);
        ObraVan.IESRecordset rst = m_oDba.ExecQuery(sb.ToString(), ps);

        string ret = string.Empty;
        Stack<int> nstack = new Stack<int>();
        while (!rst.eof)
        {
            nstack.Push(rst.get_fieldsInt(0));
            GetSecondDependView(rst.get_fieldsInt(0),nstack);
            rst.MoveNext();
        }
        while (nstack.Count > 0)
        {
            Pubfunc.f_appItemToList(nstack.Pop().ToString(), ref ret, ",");
        }
        

        return ret;
    }

    /// <summary>
    /// Pushes each view whose DtName appears in the BaseTables list of viewId, then recurses into
    /// it so that indirect bases follow on the stack.
    /// </summary>
    private void GetSecondDependView(int viewId,Stack<int> nstack)
    {
        // Wrapping both sides in commas matches whole names only: BaseTables "Ord,OrdItem" becomes
        // ",Ord,OrdItem,", which contains ",Ord," and ",OrdItem," but not ",Item,". Names
        // containing sys_ are left out.
        string strsql = string.Format("select DtId from ES_DataTable  dt where IsView = 1 and charIndex( ',' + DtName + ',',(select ',' + BaseTables + ',' from ES_ViewTable where DtId = '{0}')) > 0 and CharIndex('sys_',dtName) = 0", viewId);
        ObraVan.cESParams ps = new ObraVan.cESParams();
        ObraVan.IESRecordset rst = m_oDba.ExecQuery(strsql, ps);
        while (!rst.eof)
        {
            nstack.Push (rst.get_fieldsInt(0));
            GetSecondDependView(rst.get_fieldsInt(0),nstack);
            rst.MoveNext();
        }
    }

    /// <summary>
    /// Copies the TmpProp attributes and the wordParams node into x, then adds the template when
    /// x.RtId is empty or updates it otherwise, inside one transaction. Missing exportFileType and
    /// fileFormat attributes fall back to 0. x.__n517a53d11601961337305597 is called only after a
    /// successful commit.
    /// </summary>
    public bool FromXml(XmlElement tmpNode, ref ESTmpWord x,string fileName ="")
    {
        XmlElement node = (XmlElement)tmpNode.SelectSingleNode("TmpProp");
        x.Name = Pubfunc.getNodeAttr(node, "rtName");
        x.No = Pubfunc.getNodeAttr(node, "rtNo");

        x.ExportFileType = (CESEnum_ExportFileType)Pubfunc.getNodeAttr(
            node, "exportFileType", 0);

        x.ClassFullName = Pubfunc.getNodeAttr(node, "ClassFullName");

        x.MailMerge = Pubfunc.getNodeAttr(node, "MailMerge", 0) == 1;
        x.MergeRow = Pubfunc.getNodeAttr(node, "MergeRow", 0);
        x.MergeCol = Pubfunc.getNodeAttr(node, "MergeCol", 0);
        x.CustomSubTmp = Pubfunc.getNodeAttr(node, "CustomSubTmp", 0) == 1;
        x.FileFormat = (CESEnum_fileFormatWord)Pubfunc.getNodeAttr(
            node, "fileFormat", 0);

        x.LogoPath = Pubfunc.getNodeAttr(node, "LogoExportPath");
        if (!string.IsNullOrEmpty(x.LogoPath))
        {
            // The stored logo path is appended directly to the GetKKWkDir result; this code
            // inserts no separator between them.
            x.LogoPath = DBHelper.GetKKWkDir(m_oConnState) + x.LogoPath;
        }

        int classId = 0;
        // ClassId is set only when ClassFullName is present, through classRepo.cwn; otherwise x
        // keeps its ClassId.
        if (!string.IsNullOrEmpty(x.ClassFullName))
        {
            ESTmpClassRepo classRepo = new ESTmpClassRepo();
            classRepo.Connect(m_oConnState);
            classId = classRepo.cwn(x.ClassFullName);
            x.ClassId = classId;
        }

        XmlElement wordParamsNode = (XmlElement)tmpNode.SelectSingleNode("wordParams");
        x.Params.FromXml(wordParamsNode);

        bool InTrans = false;
        try
        {
            BeginTrans(ref InTrans);

            // Add or update is chosen by whether RtId is empty, where Save chooses by ExistsInDB.
            if (string.IsNullOrEmpty(x.RtId))
            {
                // 1,如果模板不存在，则添加
                if (!AddTmpWord(ref x, fileName))
                {
                    return false;
                }
            }
            else
            {
                if (!UpdateTmpWord(ref x, fileName))
                {
                    return false;
                }
            }

            bool ok = CommitTrans(ref InTrans);
            if (ok)
            {
                x.__n517a53d11601961337305597();
            }
            return ok;
        }
        catch (System.Exception err)
        {
            RollbackTrans(ref InTrans);
            SetErr("Error in ESTmpWordRepo.FromXml: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }
    /// <summary>
    /// Resolves the std node under each wordParams child to a standard id, through the dhz, djj or
    /// dko method of the matching repository, and stores it on the parameter of the same paramName;
    /// children without a name, a known parameter or a std node are skipped. The first id of 0
    /// makes the method return false before anything is written, and when no standard was resolved
    /// it returns true without touching the database.
    /// </summary>
    public bool FromXml_ParamStd(XmlElement tmpNode, ESTmpWord x)
    {
        bool hasStdGot = false;

        XmlElement wordParamsNode = (XmlElement)tmpNode.SelectSingleNode("wordParams");
        XmlNode stdNode;
        CESEnum_StdType type;
        int id = 0;
        string name = "";
        string paramName;
        ESStdList list = null;
        ESWordParam param = null;
        foreach (XmlElement userParamNode in wordParamsNode.ChildNodes)
        {
            paramName = Pubfunc.getNodeAttr(userParamNode, "paramName");
            if (string.IsNullOrEmpty(paramName))
            {
                continue;
            }
            param = x.Params.Item(paramName);
            if (param == null)
            {
                continue;
            }

            stdNode = userParamNode.SelectSingleNode("std");
            if (stdNode == null)
            {
                continue;
            }

            id = 0;
            // A StdType outside the three cases leaves id at 0, so such a node also ends the
            // method with false.
            type = (CESEnum_StdType)Pubfunc.getNodeAttr(stdNode, "StdType", 0);
            name = Pubfunc.getNodeAttr(stdNode, "Name");
            switch (type)
            {
                case CESEnum_StdType.stdDropdown:
                    ESStdDropdownRepo stdDropdownRepo = new ESStdDropdownRepo();
                    stdDropdownRepo.Connect(m_oConnState);
                    id = stdDropdownRepo.dhz((XmlElement)stdNode, name);
                    if (id == 0)
                    {
                        SetErr(stdDropdownRepo.ErrInfo);
                    }
                    break;
                case CESEnum_StdType.stdList:
                    ESStdListRepo stdListRepo = new ESStdListRepo();
                    stdListRepo.Connect(m_oConnState);
                    id = stdListRepo.djj((XmlElement)stdNode, name, ref list);
                    if (id == 0)
                    {
                        SetErr(stdListRepo.ErrInfo);
                    }
                    else
                    {
                        // ListFillDesc here holds "fieldName->paramName" pairs, the form
                        // ListFillToDesc produces, and they are turned back into ids of the list
                        // returned through ref by djj: with list field Qty of FldId 21 and
                        // parameter Count of ParamId 305, "Qty->Count" becomes "21->305".
                        string defineStr = param.ListFillDesc;
                        //前面的fieldId是新的fieldId
                        if (!string.IsNullOrEmpty(defineStr))
                        {
                            string fillStr = "";
                            string[] aryDefine = defineStr.Split(',');
                            string newFieldId = "";
                            string newParamId = "";
                            int iNewFillParamId = 0;
                            int iNewFillFieldId = 0;

                            for (int i = 0; i < aryDefine.Length; i++)
                            {
                                Pubfunc.SplitStr(aryDefine[i], "->", ref newFieldId, ref newParamId);
                                ESWordParam fillParam = x.Params.Item(newParamId);
                                iNewFillParamId = fillParam != null ? fillParam.ParamId : 0;
                                iNewFillFieldId = 0;
                                for (int j = 0; j < list.CountListFld; j++)
                                {
                                    if (list.ListFld(j).FldName == newFieldId)
                                    {
                                        iNewFillFieldId = list.ListFld(j).FldId;
                                        break;
                                    }
                                }

                                // A pair is kept only when both the field and the parameter were
                                // found; if none is kept, ListFill becomes "".
                                if (iNewFillParamId != 0 && iNewFillFieldId != 0)
                                {
                                    Pubfunc.f_appItemToList(String.Format("{0}->{1}",
                                        iNewFillFieldId.ToString(), iNewFillParamId.ToString()), ref fillStr, ",");
                                }
                            }

                            param.ListFill = fillStr;
                        }
                    }
                    break;
                case CESEnum_StdType.stdTree:
                    ESStdTreeRepo stdTreeRepo = new ESStdTreeRepo();
                    stdTreeRepo.Connect(m_oConnState);
                    id = stdTreeRepo.dko((XmlElement)stdNode, name);
                    if (id == 0)
                    {
                        SetErr(stdTreeRepo.ErrInfo);
                    }
                    break;
            }

            if (id == 0)
            {
                return false;
            }

            hasStdGot = true;
            param.StdId = id;
        }

        if (!hasStdGot)
        {
            return true;
        }

        bool InTrans = false;
        try
        {
            BeginTrans(ref InTrans);

            // Every parameter of x is written by row, not just those with a standard. Update2DB
            // names ParamId as the column to match and StdId and ListFill as the columns to write,
            // the same argument pattern used in FromXml_NamingRule, SaveSubTmp and TouchUpdInfo.
            BOTable dt = SubTable("ES_WordParam");
            dt.ClearValuesAndFilter();
            for (int i = 0; i < x.Params.Count; i++)
            {
                var p = x.Param(i);
                dt.SetFldValue("ParamId", p.ParamId, p.ParamId, i);
                dt.SetFldValue("StdId", p.StdId, i);
                dt.SetFldValue("ListFill", p.ListFill, i);
            }
            if (!dt.Update2DB(-1, "ParamId", "StdId,ListFill"))
            {
                ThrowError(dt.ErrInfo);
            }

            return CommitTrans(ref InTrans);
        }
        catch (System.Exception err)
        {
            RollbackTrans(ref InTrans);SetErr("Error in ESTmpWordRepo.FromXml_ParamStd: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }
    /// <summary>
    /// Reads the readable naming rules from TmpProp, gives them to x.NamingRule.cxi together with
    /// the template's Style 1 tables, and writes the two spec columns of the row matching x.RtId.
    /// When both rules are empty or no table is found it returns true without writing; the
    /// transaction begins only on the writing path, so InTrans stays false otherwise.
    /// </summary>
    public bool FromXml_NamingRule(XmlElement node, ESTmpWord x)
    {
        bool InTrans = false;
        try
        {
            XmlElement tmpPropNode = (XmlElement)node.SelectSingleNode("TmpProp");
            x.NamingRule.CreateNamingRuleDesc = Pubfunc.getNodeAttr(tmpPropNode, "CreateNamingRule");
            x.NamingRule.ReCreateNamingRuleDesc = Pubfunc.getNodeAttr(tmpPropNode, "ReCreateNamingRule");
            if (!string.IsNullOrEmpty(x.NamingRule.CreateNamingRuleDesc) || !string.IsNullOrEmpty(x.NamingRule.ReCreateNamingRuleDesc))
            {
                CESType_FilterRtTable filter = new CESType_FilterRtTable();
                filter.RtId = x.RtId;
                filter.Style = 1;
                ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                rtTableRepo.Connect(m_oDba);
                ESRtTables rtTables = rtTableRepo.GetAll(filter);
                if (rtTables.Count > 0)
                {
                    x.NamingRule.cxi(rtTables);
                    BeginTrans(ref InTrans);
                    BOTable dt = SubTable("ES_TmpWord");
                    dt.ClearValuesAndFilter();
                    dt.SetFilter("RtId", x.RtId, "=");
                    dt.SetFldValue("RtId", x.RtId, x.RtId);
                    dt.SetFldValue("CreateNamingRuleSpec", x.NamingRule.CreateNamingRuleSpec);
                    dt.SetFldValue("ReCreateNamingRuleSpec", x.NamingRule.ReCreateNamingRuleSpec);
                    if (!dt.Update2DB(-1, "RtId", "CreateNamingRuleSpec,ReCreateNamingRuleSpec"))
                    {
                        ThrowError(dt.ErrInfo);
                    }
                    bool ret = CommitTrans(ref InTrans);
                    return ret;
                }
            }
            return true;
        }
        catch (System.Exception err)
        {
            RollbackTrans(ref InTrans);SetErr("Error in ESTmpWordRepo.FromXml_NamingRule: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }
    /// <summary>
    /// When dba is given, the repository joins it and skips CommitTrans, leaving the commit to the
    /// caller who owns that accessor; without dba it commits its own transaction. RefreshDesigner_
    /// runs before the add or update, which is chosen by ExistsInDB, and
    /// x.__n517a53d11601961337305597 runs only when the result is true.
    /// </summary>
    public bool Save(ref ESTmpWord x, string fileName = "",ObraVan.IDBAccessor dba = null)
    {
        bool InTrans = false;
        try
        {
            if (dba != null)
                JoinTrans(dba);
            x.RefreshDesigner_(m_oConnState);

            BeginTrans(ref InTrans);
            bool ok = false;

            if (x.ExistsInDB)
            {
                ok = UpdateTmpWord(ref x, fileName);
            }
            else
            {
                ok = AddTmpWord(ref x, fileName);
            }

            if (!ok)
            {
                return false;
            }
			
            if (dba == null)
                ok = CommitTrans(ref InTrans);
            if (ok)
            {
                x.__n517a53d11601961337305597();
            }
            return ok;
        }
        catch (System.Exception err)
        {
			SetErr("Error in ESTmpWord.Save: " + err.Message, CESEnum_ErrType.Customed);
			return false;
        }
		finally
		{
			EndTrans(InTrans);
		}
    }
    /// <summary>
    /// Gives a template without an RtId a new one, made from the next SysIdTmpId value plus ".1",
    /// so 57 gives "57.1". Parameters with ParamId 0 get ids from SysIdWordParamId, and all
    /// parameters take the template's RtId. The login user is then added to DesignAcl with Dgn,
    /// Map, Qry and Rewrite all set.
    /// </summary>
    private bool AddTmpWord(ref ESTmpWord x, string fileName = "")
    {
        if (string.IsNullOrEmpty(x.RtId))
        {
            x.RtId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdTmpId) + ".1";
        }

        x.ObjType = CESEnum_objType.objWord;

        foreach (ESWordParam item in x.Params)
        {
            if (item.ParamId == 0)
            {
                item.ParamId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWordParamId);
            }
            item.RtId = x.RtId;
        }

        cBODesignAci aci = new cBODesignAci();
        aci.DesignerId = m_oConnState.loginInfo.userId;
        aci.DesignerName = m_oConnState.loginInfo.userName;
        aci.Dgn = true;
        aci.Map = true;
        aci.Qry = true;
        aci.Rewrite = true;
        x.DesignAcl.Add(aci);

        // Values are cleared before WriteTmpWord stages the rows; Add then saves ES_TmpAdd and
        // ES_WordParam along with the main data, the file row included whether or not fileName was
        // given.
        ClearValues();
        WriteTmpWord(ref x, fileName);

        return Add(true, "ES_TmpAdd,ES_WordParam", true);

    }
    /// <summary>
    /// Loads the stored parameters of x.RtId, gives new parameters ids, and collects an "old:new"
    /// pair for each existing parameter whose name or type changed, so that ReplaceParamRefs can
    /// rewrite the query rules that refer to it before the template itself is updated.
    /// </summary>
    private bool UpdateTmpWord(ref ESTmpWord x, string fileName = "")
    {
        ClearValues();
        BOTable dt = SubTable("ES_WordParam");
        dt.ClearValuesAndFilter();
        dt.SetFilter("RtId", x.RtId, "=");
        if (!dt.GetList(false, "ParamName,ParamType,ParamId"))
        {
            SetErr("Error in ESTmpWord._Update: " + dt.ErrDescription, CESEnum_ErrType.Customed);
            return false;
        }

        ESWordParams ps = null;
        ReadParams(ref ps);

        ESWordParam p;
        string sChange = "";
        string sOld = "", sNew = "";
        foreach (var item in x.Params)
        {
            if (item.ParamId == 0)
            {
                item.ParamId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWordParamId);
            }
            else
            {
                // A nonzero ParamId that is not among the stored rows is skipped by continue, so
                // its RtId is left as it came in.
                p = ps.ItemById(item.ParamId);
                if (p == null)
                {
                    continue;
                }

                if (p.ParamName != item.ParamName || p.ParamType != item.ParamType)
                {
                    //处理被引用的取值规则
                    sOld = p.ParamName;
                    // Each token is the parameter name plus a type tag, [S], [N] or [D]: renaming
                    // number parameter Amt to Total records "Amt[N]:Total[N]", and turning string
                    // parameter Due into a date records "Due[S]:Due[D]". Types outside these three
                    // get no tag.
                    switch (p.ParamType)
                    {
                        case (int)CESEnum_ParamType.StringParam:
                            sOld += "[S]";
                            break;
                        case (int)CESEnum_ParamType.NumberParam:
                            sOld += "[N]";
                            break;
                        case (int)CESEnum_ParamType.DateParam:
                            sOld += "[D]";
                            break;
                    }
                    sNew = item.ParamName;
                    switch (item.ParamType)
                    {
                        case (int)CESEnum_ParamType.StringParam:
                            sNew += "[S]";
                            break;
                        case (int)CESEnum_ParamType.NumberParam:
                            sNew += "[N]";
                            break;
                        case (int)CESEnum_ParamType.DateParam:
                            sNew += "[D]";
                            break;
                    }
                    // The pair is skipped when both tokens come out equal, for example when a
                    // parameter keeps its name and changes between two types that have no tag.
                    if (sOld != sNew)
                    {
                        Pubfunc.f_appItemToList(sOld + ":" + sNew, ref sChange, ",");
                    }
                }
            }
            item.RtId = x.RtId;
        }

        if (!string.IsNullOrEmpty(sChange))
        {
            ReplaceParamRefs(x.RtId, sChange);
        }


        WriteTmpWord(ref x, fileName);

        // ES_TmpAdd is saved only when a new file is given, so the stored template file survives
        // an update without one.
        string ssTable = "ES_TmpWord,ES_WordParam";
        if (!string.IsNullOrEmpty(fileName))
        {
            ssTable += ",ES_TmpAdd";
        }
        return Update(true, ssTable);
    }

    /// <summary>
    /// Inside one transaction, removes what refers to the template, through ruleRepo.aou, three
    /// dataRef.cbk calls and rttRepo.cpa, and then deletes the object found by its main-table
    /// ObjId. Any failing step goes to ThrowError, and the exception ends in a Customed error and
    /// false.
    /// </summary>
    public bool Delete(ESTmpWord x)
    {
        bool InTrans = false;

        try
        {
            BeginTrans(ref InTrans);

            cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
            ruleRepo.JoinTrans(m_oDba);
            if (!ruleRepo.aou(x.RtId))
            {
                ThrowError(ruleRepo.ErrInfo);
            }

            dataRef.cbk(Enum_DataRef_RefType.eRefInLockExp, x.RtId, "", "", "", "", "");
            dataRef.cbk(Enum_DataRef_RefType.eRefInLockDeleteExp, x.RtId, "", "", "", "", "");
            dataRef.cbk(Enum_DataRef_RefType.eRefInCustomQry, x.RtId, "", "", "", "", "");

            // Between提示删除
            ESRtTableRepo rttRepo = new ESRtTableRepo();
            rttRepo.JoinTrans(m_oDba);
            if( !rttRepo.cpa(x.RtId))
            {
                ThrowError(rttRepo.ErrInfo);
            }

            ClearFilter();
            MainTable.SetFilter("ObjId", x.ObjId, "=");

            bool ok = Delete(true, true, true);

            if (!ok)
            {
                return false;
            }
            return CommitTrans(ref InTrans);
        }
        catch (System.Exception err)
        {
            SetErr("Error in ESTmpWord.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }

    }
    /// <summary>
    /// Hands nos and picPath to ESCasePic, connected with this repository's connection state,
    /// passing true as the third argument.
    /// </summary>
    public Dictionary<string, string> GetPicsToLocal(string nos, string picPath)
    {
        ESCasePic casePic = new ESCasePic();
        casePic.Connect(m_oConnState);

        return casePic.GetPicsToLocal(nos, picPath,true);
    }

    /// <summary>
    /// x is a comma list of "old:new" pairs from UpdateTmpWord. Each query rule of the template
    /// gets a plain substring Replace in every fill item's Expr and in its FilterCond, then has its
    /// descriptions rebuilt and is saved through qryRepo, which is joined to this repository. Pairs
    /// are applied in list order, each to the text the previous pair left. When GetAll returns null
    /// nothing is changed.
    /// </summary>
    void ReplaceParamRefs(string rtId,string x)
    {
        if(string.IsNullOrEmpty(x))
        {
            return;
        }

        string[] aryOnePair = x.Split(',');
        cRuleQryRepo qryRepo = new cRuleQryRepo();
        qryRepo.JoinTrans(this);
        var qrys = qryRepo.GetAll(rtId, 0, false);
        if (qrys == null)
        {
            return;
        }

        cRuleQry qry;
        foreach (var item in qrys)
        {
            qry = (cRuleQry)item;

            foreach (var item2 in aryOnePair)
            {
                string[] ary = item2.Split(':');
                foreach (ESRuleQry_FillItem fill in qry.FillManner)
                {
                    fill.Expr = fill.Expr.Replace(ary[0],ary[1]);
                }
                qry.FilterCond = qry.FilterCond.Replace(ary[0], ary[1]);
            }

            qry.FillManner.MakeDesc();
            qry.MakeDesc();

            qryRepo.Update(ref qry);
        }
    }
    /// <summary>
    /// GetDesigners and SetDesigners pass x to the base class as a cBO, with objWord as the object
    /// type for the lookup by rtName.
    /// </summary>
    public void GetDesigners(ref ESTmpWord x,string rtName)
    {
        cBO obj = x;
        base.GetDesigners_(ref obj, rtName,CESEnum_objType.objWord);
    }
    public bool SetDesigners(ESTmpWord x)
    {
        cBO bo = x;
        return base.SetDesigners(bo);
    }

    /// <summary>
    /// Copies the Word file at path to a temporary file in the work directory, clearing detail data
    /// and checking bookmarks on the way, then stores it as the blob of the (rtId, userId) row:
    /// inserted when isNew, updated otherwise. A file without the required bookmarks is refused
    /// with a Customed error before any transaction starts.
    /// </summary>
    public bool SaveSubTmp(string rtId,int userId,string path,bool isNew)
    {
        bool InTrans = false;
        // 有临时文件时上传文件
        string Tmpfile = "";
        try
        {
            string s11 = "";
            var FileName = Pubfunc.GetPureFileName(path, ref s11);
            string sExt = Pubfunc.GetFileExtend(FileName, true);
            // A random 6-digit number goes between the name and its extension, so "Report.docx"
            // becomes something like "Report482913.docx" in the work directory.
            FileName = FileName.Replace(sExt, "") + Pubfunc.RandomNumber(6) + sExt;
            Tmpfile = Pubfunc.FileSpec(DBHelper.GetKKWkDir(m_oConnState), FileName);
            using (XmlWord objWord = new XmlWord(path))
            {
                if(!objWord.WordHasESBookmark())
                {
                    SetErr(em.gcb(53149), CESEnum_ErrType.Customed);
                    return false;
                }
                objWord.ClearTmpDetailData(Tmpfile);
                objWord.CheckBookMark(Tmpfile);
            }
            BeginTrans(ref InTrans);
            this.ClearValuesAndFilter();
            BOTable dt = base.SubTable("ES_WordSubTmpAdd");           
            // The blob is staged before the branch; the update branch sets it again after its
            // filters and key values.
            dt.SetFldBlob("TmpFile", Tmpfile);
            
            if (isNew)
            {
                dt.SetFldValue("RtId", rtId);
                dt.SetFldValue("UserId", userId);
                if (!dt.Add2DB())
                {
                    SetErr(dt.ErrInfo);
                    return false;
                }
            }
            else
            {
                dt.SetFilter("RtId", rtId, "=");
                dt.SetFilter("UserId", userId, "=");
                dt.SetFldValue("RtId", rtId, rtId);
                dt.SetFldValue("UserId", userId, userId);
                dt.SetFldBlob("TmpFile", Tmpfile);
                if (!dt.Update2DB(-1, "RtId,UserId", "TmpFile"))
                {
                    SetErr(dt.ErrInfo);
                    return false;
                }
            }
            return CommitTrans(ref InTrans);
        }
        catch (System.Exception err)
        {
            SetErr("Error in ESTmpWord.SaveSubTmp: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
            // The temporary copy is deleted whether the save succeeded or not, after EndTrans.
            if (System.IO.File.Exists(Tmpfile))
            {
                System.IO.File.Delete(Tmpfile);
            }
        }
    }

    /// <summary>
    /// Deletes the sub-template rows filtered on both rtId and userId inside its own transaction,
    /// returning false with the table's error when the delete fails.
    /// </summary>
    public bool DeleteSubTmp(string rtId,int userId)
    {
        bool InTrans = false;
        try
        {
            BeginTrans(ref InTrans);
            this.ClearFilter();
            BOTable dt = base.SubTable("ES_WordSubTmpAdd");
            dt.SetFilter("RtId", rtId);
            dt.SetFilter("UserId", userId);
            if (!dt.Delete())
            {
                SetErr(dt.ErrInfo);
                return false;
            }
            return CommitTrans(ref InTrans);
        }
        catch (System.Exception err)
        {
            SetErr("Error in ESTmpWord.DeleteSubTmp: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }

    /// <summary>
    /// Asks localdb.dcs about rtName; when that call fails nothing is done, and when it reports
    /// isDown, each table read by GetAll_Local from the local accessor is passed to rttRepo.cpm.
    /// </summary>
    internal void DownloadTmpName(LocalDB localdb,string rtName)
    {
        bool isDown = false;
        var otherDBDba = localdb.Dba;
        if(!localdb.dcs(rtName,ref isDown))
        {
            return;
        }
        if (isDown)
        {
            ESRtTableRepo rttRepo = new ESRtTableRepo();
            ESRtTables rtts = rttRepo.GetAll_Local(rtName, otherDBDba);
            if(rtts == null)
            {
                ThrowError(rttRepo.ErrInfo);
            }
            foreach (ESRtTable item in rtts)
            {
                rttRepo.cpm(item, otherDBDba);
            }
        }
    }

    /// <summary>
    /// Raises Ver in the database with the plain-text Ver+1 and then calls TouchUpdInfo, both
    /// before CommitTrans; a failure in either step returns false without committing. The values
    /// are staged before the transaction starts.
    /// </summary>
    public bool IncrementVer(string rtId)
    {
        ClearValues();
        BOTable dt = SubTable("ES_TmpWord");
        dt.SetFldValue("RtId", rtId, rtId);
        dt.SetFldValue("Ver", "Ver+1", 0, false, null, Enum_FldValueState.plainText);
        bool InTrans = false;

        try
        {
            BeginTrans(ref InTrans);
            if(!dt.Update2DB(-1, "", "Ver"))
            {
                SetErr(dt.ErrInfo);
                return false;
            }
            if(!TouchUpdInfo(rtId))
            {
                return false;
            }
            return CommitTrans(ref InTrans);
        }
        finally
        {
            EndTrans(InTrans);
        }
    }
    /// <summary>
    /// Finds the ObjId of rtId in ES_TmpWord and stamps the main-table row for that ObjId with the
    /// current time and st.loginInfo's user name and id, writing only those three columns.
    /// </summary>
    internal bool TouchUpdInfo(string rtId)
    {
        bool InTrans = false;
        try
        {
            ClearValues();
            BOTable dt = SubTable("ES_TmpWord");
            dt.SetFilter("RtId", rtId, "=");
            if (!dt.GetOne("ObjId"))
            {
                SetErr(dt.ErrInfo);
                return false;
            }
            int objId = dt.GetFldValue<int>("ObjId",0);
            BeginTrans(ref InTrans);
            // ObjId is given as both values, the same pattern as the other key updates here, and
            // Update2DB matches on it.
            MainTable.SetFldValue("ObjId", objId, objId);
            MainTable.SetFldValueCurrentTime("UpdTime");
            MainTable.SetFldValue("UpdUName", st.loginInfo.userName);
            MainTable.SetFldValue("UpdUId", st.loginInfo.userId);
            if(!MainTable.Update2DB(-1, "ObjId", "UpdTime,UpdUName,UpdUId"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref InTrans);
        }
        catch (System.Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }
    /// <summary>
    /// Returns an XML string with one userAuth element per ES_v_BOAclUser row for the template's
    /// ObjId and userId, each carrying the d and createWord columns. It returns "" when the
    /// template lookup fails or the user has no rows, while a failing ACL query goes to ThrowError.
    /// The root element is built from doc without being appended to it; OuterXml still serializes
    /// it.
    /// </summary>
    internal string GetUserWordAuth(string rtId, int userId)
    {
        BOTable dt = base.SubTable("ES_TmpWord");
        dt.ClearValuesAndFilter();
        dt.SetFilter("RtId", rtId,"=");
        if(!dt.GetOne("ObjId"))
        {
            return "";
        }
        int objId = dt.GetFldValue<int>("ObjId",0);

        dt = base.SubTable("ES_v_BOAclUser");
        dt.ClearValuesAndFilter();
        dt.SetFilter("ObjId", objId,"=");
        dt.SetFilter("UserId", userId,"=");
        if (!dt.GetList(false))
        {
            ThrowError(dt.ErrInfo);
        }
        if (dt.RecordNum == 0)
        {
            return "";
        }

        XmlDocument doc = new XmlDocument();
        XmlElement userAuths = doc.CreateElement("userAuths");

        XmlElement userAuth = null;
        for (int i = 0; i < dt.RecordNum; i++)
        {
            userAuth = doc.CreateElement("userAuth");
            userAuths.AppendChild(userAuth);
            userAuth.SetAttribute("d", dt.GetFldText("d", i));
            userAuth.SetAttribute("createWord", dt.GetFldText("createWord", i));
        }

        return userAuths.OuterXml;
    }

    /// <summary>
    /// Uses the ACL entries the caller placed on x, runs UpdAcl in its own transaction and returns
    /// the commit result.
    /// </summary>
    public bool SetAcl(ref ESTmpWord x)
    {
        bool InTrans = false;
        try
        {
            // UpdAcl rewrites the designers too: they are taken as stored, so only the ACLs change.
            x.DesignAcl.Clear();
            GetDesigners(ref x, x.RtName);
            cBO bo = x;

            // BeginTrans
            BeginTrans(ref InTrans);

            if (!UpdAcl(ref bo))
            {
                return false;
            }

            return CommitTrans(ref InTrans);
        }
        catch (System.Exception err)
        {
            SetErr("Error in ESTmpWord.SetAcl: " + err.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref InTrans);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }

    /// <summary>
    /// Replaces the stored template file of rtId with the file at fileName, writing only the
    /// TmpFile blob; an empty fileName returns true with nothing written. A ESCustomedException is
    /// passed to SetErr as it is, while other exceptions get a message with this method's name in
    /// front.
    /// </summary>
    public bool SaveFile(string rtId, string fileName, CESEnum_fileFormatWord fileFormat =CESEnum_fileFormatWord.docx)
    {
        ClearValues();
        if(string.IsNullOrEmpty(fileName))
        {
            return true;
        }
        bool InTrans = false;
        
        try
        {
            BeginTrans(ref InTrans);
            BOTable dt = base.SubTable("ES_TmpAdd");
            dt.ClearValues();
            dt.SetFldValue("RtId", rtId, rtId);
            dt.SetFldBlob("TmpFile", fileName);
            if(!dt.Update2DB(-1,"","TmpFile"))
            {
                ThrowError(dt.ErrInfo);
            }

            return CommitTrans(ref InTrans);
        }
        catch (ESCustomedException ex)
        {
            this.SetErr(ex);
            return false;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESTmpWord.SaveFile: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(InTrans);
        }
    }
    /// <summary>
    /// Thin wrapper around _DoGetTmpFile with no special download path; on success fileName holds
    /// the full path of the downloaded file.
    /// </summary>
    public bool GetTmpFile(string rtId,ref string fileName, ref string ext,CESEnum_fileFormatWord fileFormat = CESEnum_fileFormatWord.docx, bool tmpChanged = true)
    {
        try
        {
            ClearValues();
            if(!_DoGetTmpFile(rtId,ref fileName,"",ext))
            {
                return false;
            }
            return true;
        }
        catch (ESCustomedException ex)
        {
            this.SetErr(ex);
            return false;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESTmpWord.GetTmpFile: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    // 下载模板
    private bool _DoGetTmpFile(string rtId, ref string fileName, string specDownPath = "", string ext = "docx")
    {
        // An empty specDownPath falls back to the work directory. An empty fileName gives the work
        // directory joined with rtId and ext, so "57.1" and "docx" give "57.1.docx" there; a given
        // fileName is taken as a path without extension, so "out/tmpl" becomes "out/tmpl.docx".
        string workDir = specDownPath;
        if(string.IsNullOrEmpty(workDir))
        {
            workDir = DBHelper.GetKKWkDir(m_oConnState);
        }

        string downFilePath = "";
        if (string.IsNullOrEmpty(fileName))
            downFilePath = Pubfunc.FileSpec(workDir, rtId + "." + ext);
        else
            downFilePath = fileName + "." + ext;

        string filePath = "";
        var ext1 = Pubfunc.GetPureFileName(downFilePath, ref filePath);
        // The target directory is created when missing, before the blob is fetched into the work
        // directory, which guc is set to.
        if (!string.IsNullOrEmpty(filePath) && !System.IO.Directory.Exists(filePath))
        {
            System.IO.Directory.CreateDirectory(filePath);
        }

        BOTable dt = base.SubTable("ES_TmpAdd");
        dt.ClearValuesAndFilter();
        dt.SetFilter("RtId", rtId);
        dt.guc = workDir;
        if (!dt.GetOne("TmpFile",false))
        {
            ThrowError(dt.ErrInfo);
        }

        // GetFldSource gives the path of the fetched file; an empty path means no stored template
        // and sets error 52805 with rtId.
        string tmpFile = dt.GetFldSource("TmpFile", 0);
        if (string.IsNullOrEmpty(tmpFile))
        {
            this.SetErr(52805, rtId);
            return false;
        }

        // When the fetched file is not already at the target path, any existing file there is
        // deleted first so that File.Move does not fail on an existing destination.
        if (tmpFile != downFilePath)
        {
            if (System.IO.File.Exists(downFilePath))
            {
                System.IO.File.Delete(downFilePath);
            }
            System.IO.File.Move(tmpFile, downFilePath);
        }
        fileName = downFilePath;
        return true;
    }
}
