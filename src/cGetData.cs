/*
 * Builds and runs paged SQL queries that read a template's record data for list, detail, to-do,
 * done and group-tree views, and marks to-do items as read. Init configures the inherited BOSet:
 * the main table gets the alias dt, every other template table becomes a sub table aliased
 * dt_<Id>, and ES_RepCase, ES_Workitem and ES_WfTask are added as rep, wi and wt. Their FldNames
 * output becomes the select list. _getFromPart assembles the shared select, from and where text,
 * covering the record filter, group filter, data filter and search text. Each public reader then
 * adds workflow joins, access subqueries from GetWhereForAllrcIdByUser_ and ordering before
 * calling SqlHelper paging. mRtts is shared state that _initRtts must set before _getFromPart, the
 * ordering code or the filter builders read it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using ObraVan;

/// <summary>
///  用于获取数据的类
/// </summary>
public class cGetData : BOSet
{
    /// <summary>
    /// Shared by _paxFlds2String and GetWhereForAllrcIdByUser_; each LoadXml replaces the previous
    /// content, so an element taken from one call is not meant to be used after the other call
    /// runs.
    /// </summary>
    XmlDocument mXmlDoc = new XmlDocument();
    //用于定义所有需要的表，包括不同于当前用户授权的表，以便能够与授权表和创建的临时表作外连接
    private ESRtTables mRtts = new ESRtTables();


    /*为了定义结果集所需要的字段(要包括所有必要的系统字段)，
     * 此处初始化主表和相关子表，把各自需要的字段：fieldlist
       (显示的和隐藏的)先取出来，然后调用FldNames获取所有字段
    */
    public void Init(ESRtTables ts, string tname, ref string joinType, ref string orderBy,
        ref string hiddenCols, ref string attchJoin, bool fromMobile = false)
    {

        // A null table set and an empty one are both reported through ThrowError with the same
        // message; an unknown tname is reported with its name.
        if (ts == null)
            ThrowError("No tables defined on th template.");
        if (ts.Count == 0)
            ThrowError("No tables defined on th template.");
        if (!ts.ContainsKey(tname))
            ThrowError(string.Format("Table {0} is not defined.", tname));

        // The main table is set up first because _subTable_Init and the loop below compare each
        // table with MainTable.TableName. The gvi value goes into joinType, which _getFromPart
        // puts into "inner {1} join ES_RepCase".
        ESRtTable t = ts.Item(tname);
        joinType = t.gvi;
        _mainTable_Init(t, ref orderBy, ref hiddenCols, ref attchJoin, fromMobile);

        // Sub tables from an earlier Init on this object are cleared before the current template's
        // tables are added. GetData and the other readers call Init again through _getFromPart on
        // every request.
        ClearSubTables();
        foreach (ESRtTable tt in ts)
        {
            if (tt.Name != MainTable.TableName)
                _subTable_Init(tt);
        }
        // The three workflow tables are added after the template tables. GetData and the to-do and
        // done readers call SubTable on these names for FldNames, and the hand-written joins use
        // the aliases rep, wi and wt set here.
        _AddSubTable_ES_RepCase();
        _AddSubTable_ES_WorkItem();
        _AddSubTable_ES_WfTask();
    }
    //ES_RepCase
    void _AddSubTable_ES_RepCase()
    {
        // The alias "rep" must match "ES_RepCase as rep" in _getFromPart. Field aliases such as
        // _lstFiller and _wiId become the result column names the callers read.
        this.AddSubTable("ES_RepCase", "", "", "rep", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RepCase", "LstFiller", ESDataTypes.esInt, "", "_lstFiller", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "LockState", ESDataTypes.esInt, "", "_lockState", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "LockDeleteState", ESDataTypes.esInt, "", "_lockDeleteState", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "NoticeState", ESDataTypes.esInt, "", "_noticeState", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "FillDate", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "LstFillDate", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "PrintTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RepCase", "WiId", ESDataTypes.esString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_RepCase", "RcId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_RepCase", "State", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        // Each added sub table is connected to this object's m_oDba, so its queries run on the
        // same database access object as the main query.
        this.SubTable("ES_RepCase").Connect(this.m_oDba);
    }
    //ES_WorkItem ...解决工作项数据的读取问题
    void _AddSubTable_ES_WorkItem()
    {
        this.AddSubTable("ES_Workitem", "", "", "wi", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_Workitem", "WiId", ESDataTypes.esString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_Workitem", "RcId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        // The column is an expression, not the stored value. When wi.isFirst is null or 0, it
        // yields 2 if wi.wiType is null and 0 otherwise; a non-zero isFirst is returned as stored.
        // Because GetData reaches wi through a left join, a record with no matching work item has
        // a null wiType and shows 2.
        this.AddFldInSub("ES_Workitem", "IsFirst", ESDataTypes.esInt, "", "_First", 0, false, CESEnum_SysId.none, false, "case when isNull(wi.isFirst,0) = 0 then case when wi.wiType is null then 2 else 0 end else isNull(wi.isFirst,0) end", true, "", false, false, false);
        this.AddFldInSub("ES_Workitem", "TId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_Workitem", "State", ESDataTypes.esInt, "", "_state", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_Workitem", "State1", ESDataTypes.esInt, "", "_state1", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_Workitem", "DlDate", ESDataTypes.esDateTime, "", "_dlDate", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_Workitem", "ComDate", ESDataTypes.esDateTime, "", "_comDate", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);

        // This relates ES_Workitem to the record through ExcelServerRcId and RcId, with the
        // cascade option passed as the first delete action.
        this.AddFk("ES_Workitem", "ExcelServerRcId", "RcId", Enum_DelAction.cascade, Enum_DelAction.none);
        this.SubTable("ES_Workitem").Connect(this.m_oDba);
    }

    //ES_WfTask ...获取当前工作流的配置信息
    void _AddSubTable_ES_WfTask()
    {
        this.AddSubTable("ES_WfTask", "", "", "wt", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_WfTask", "TId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        // Both print flags use isNull(...,0), so a work item with no matching task row reports 0
        // instead of null.
        this.AddFldInSub("ES_WfTask", "_dealPrt", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "isNull(wt.prtEnabled,0)", true, "", false, false, false);
        this.AddFldInSub("ES_WfTask", "_readPrt", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "isNull(wt.prtReadEnabled,0)", true, "", false, false, false);
        // The five-argument form relates ES_Workitem to ES_WfTask through TId on both sides.
        this.AddFk("ES_Workitem", "ES_WfTask", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);
        this.SubTable("ES_WfTask").Connect(this.m_oDba);
    }

    /// <summary>
    /// Names the main table after the template table and its RefName view with the alias "dt". The
    /// rest of the file relies on that alias in literal SQL such as "dt.ExcelServerRcId" and "{0}
    /// as dt". _setBOTable then fills in its fields, order and joins.
    /// </summary>
    void _mainTable_Init(ESRtTable t, ref string orderBy, ref string hiddenCols, ref string attchJoin, bool fromMobile = false)
    {
        MainTable.SetTableName(t.Name, t.RefName, "", "dt", "");
        BOTable tm = MainTable;
        // MainTable is copied into a local because _setBOTable takes the table by ref. The
        // connection is made only after all fields have been added.
        _setBOTable(t, ref tm, ref orderBy, ref hiddenCols, ref attchJoin, true, fromMobile);
        tm.Connect(this.m_oDba);
    }

    void _subTable_Init(ESRtTable t)
    {
        // Skips the main table and any name already in kp, so calling this twice for the same
        // template table adds it only once.
        if (t.Name == MainTable.TableName) return;
        if (this.kp.ContainsKey(t.Name)) return;

        string attJoin = "";
        // The sub table alias is "dt_" plus the template table Id, for example dt_7. _getFromPart
        // recognises sub tables for searching by this "dt_" prefix. The simple-style flag is
        // passed as the table's Style check.
        AddSubTable(t.Name, t.RefName, "", "dt_" + t.Id.ToString(), t.Style == CESEnum_TabStyle.simple, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        BOTable tm = this.kp[t.Name];

        // Sub tables skip the attached-field section because mainTbl is false. Their order,
        // hidden-column and join outputs are all written into the same local string, which is then
        // dropped, so sub tables add nothing to the caller's order or hidden list.
        _setBOTable(t, ref tm, ref attJoin, ref attJoin, ref attJoin);
        // Each sub table row is tied to its record by ExcelServerRcId on both sides.
        AddFk(t.Name, "ExcelServerRcId", "ExcelServerRcId", Enum_DelAction.cascade, Enum_DelAction.none);

        tm.Connect(this.m_oDba);
    }

    /// <summary>
    /// Adds the table's fields to tm in the workbench field order, adds the system columns, and
    /// builds orderBy from field OrdNo positions plus SysFldOrd entries. Names of hidden fields are
    /// appended to hiddenCols. For the main table only, it also builds left joins and expressions
    /// for attached fields into attJoin.
    /// </summary>
    void _setBOTable(ESRtTable t, ref BOTable tm, ref string orderBy, ref string hiddenCols, ref string attJoin, bool mainTbl = false, bool fromMobile = false)
    {
        bool u = false;
        string fldName = "";
        bool pfh = false;
        int maxSysOrd = 0;

        // hiddenFlds is a comma list of field ids. The template's hidden ids are merged with those
        // the user hid on the workbench, and the result decides hiding below.
        string hiddenFlds = t.HiddenFlds;
        if (!string.IsNullOrEmpty(t.HiddenFldsOnWorkbench))
        {
            Pubfunc.f_mergeSet(t.HiddenFldsOnWorkbench, ref hiddenFlds, ','); // 将当前表格用户隐藏的字段合并
        }
        // listOrd holds field ids in the user's workbench order and drives which columns are added
        // and in what order. An id missing from t.Fields may belong to an attached field.
        List<int> listOrd = t.OrdFieldsOnWorkbench(); //获取该表格自定义排序中涉及到的字段Ids

        if (mainTbl)
        {
            // j numbers the join groups, so the aliases come out as att1, att2, and so on in group
            // order.
            var j = 0;
            //加入附加字段
            foreach (var grp in t.AttchFields.Where(m => m.AttchType == CESEnum_AttchFldType.JoinFld).GroupBy(n => n.JoinCond))
            {
                // Join-type attached fields that share the same JoinCond text share one left join.
                // The first field of each group supplies the joined table (Dt) and the condition
                // XML.
                var f0 = grp.FirstOrDefault();
                j++;
                var joinAlias = "att" + j.ToString();
                //修改附加字段表达式中的表
                foreach (var f in grp)
                {
                    // Every field in the group has "[Dt]" in its expression replaced by "[attN]".
                    // Two groups that join the same table therefore refer to different aliases.
                    // For example, with j=2, "[Orders].[Qty]" becomes "[att2].[Qty]".
                    f.AttchExprSpec = f.AttchExprSpec.Replace("[" + f0.Dt + "]", "[" + joinAlias + "]");
                }
                var joinCode = string.Format(" left join {0} {1} on ", f0.Dt, joinAlias);
                var joinItems = new List<string>();
                var xmldoc = new XmlDocument();
                // JoinCond is XML whose child elements carry "left" and "right" attributes shaped
                // like table.column. Only the part after the first dot is used, on attN and on dt
                // respectively. For example, left="X.a" and right="Y.b" give "att1.[a] = dt.[b] ".
                // A value with no dot makes Split(...)[1] throw.
                xmldoc.LoadXml(f0.JoinCond);
                foreach (XmlElement je in xmldoc.DocumentElement.ChildNodes)
                {
                    joinItems.Add(string.Format("{0}.[{1}] = {2}.[{3}] ", joinAlias, je.GetAttribute("left").Split('.')[1], "dt", je.GetAttribute("right").Split('.')[1]));
                }
                joinCode += string.Join(" and ", joinItems);

                // Joins accumulate in attJoin with a trailing space. Callers place attJoin
                // directly after the ES_RepCase join in the from clause.
                attJoin = attJoin + joinCode + " ";
            }

            //把附加字段表达式中的别名修改为dt,以进行统一解析
            foreach (var f in t.AttchFields.Where(m => m.AttchType == CESEnum_AttchFldType.ComputeFld))
            {
                // Occurrences of the main table's view name in compute expressions are rewritten
                // to dt, so the expressions resolve against the alias the queries use.
                f.AttchExprSpec = f.AttchExprSpec.Replace(tm.ViewName, "dt");
                // Only expressions containing "{" are given user values. User info is fetched for
                // each such field, and every key found in the expression is replaced by its value
                // as a quoted literal with single quotes doubled, for example a'b becomes 'a''b'.
                if (f.AttchExprSpec.IndexOf("{") > -1)
                {
                    var dictUInfo = new Dictionary<string, object>(); // 用户信息的字典
                    RulePubFunc.f_getUserInfo(ref dictUInfo, this.m_oDba, st.loginInfo.userId, true, st.loginInfo.sesId);
                    foreach (string key in dictUInfo.Keys)
                    {
                        f.AttchExprSpec = f.AttchExprSpec.Replace(key, "'" + dictUInfo[key].ToString().Replace("'", "''") + "'");
                    }
                }
            }
        }

        foreach (int id in listOrd) // 遍历表格用户定义的表格中涉及到排序字段
        {
            // Ids not found in t.Fields are checked as attached fields on the main table only. On
            // sub tables they are simply skipped by the continue below.
            if (!t.Fields.ContainsId(id))
            {

                if (mainTbl)
                {
                    var cf = t.AttchFields.Find(a => a.Id == id);
                    if (cf != null)
                    {
                        // A hidden attached field is only named in hiddenCols and gets no column.
                        // A visible one is added as a string column computed from its expression.
                        // When Asterisk is set, the constant '******' replaces the expression.
                        pfh = Pubfunc.f_itemExists(cf.Id.ToString(), hiddenFlds, ",");
                        if (pfh)
                        {
                            Pubfunc.f_appItemToList(cf.Name, ref hiddenCols, ",");
                        }
                        else
                        {
                            tm.AddField(cf.Name, ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false,
                                cf.Asterisk ? string.Format("'{0}'", "******") : cf.AttchExprSpec,
                                "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, cf.DataEncrypt);
                        }
                    }
                }
                continue;
            }

            ESRtField f = t.Fields.ItemById(id);

            // Virtual fields are skipped entirely: they get no column, are not listed as hidden
            // and take no part in ordering.
            if (f.IsVirtual)
                continue;

            // The alias, when set, is the name reported in hiddenCols; otherwise the field name is
            // used.
            fldName = f.Alias == "" ? f.Name : f.Alias;   // 遍历到的字段名

            // maxSysOrd tracks the highest OrdNo only when the table uses data field order. It
            // later sizes the position array for ORDER BY.
            if (f.OrdNo > maxSysOrd && t.UseDataFieldOrder)
                maxSysOrd = f.OrdNo;

            // A field is hidden when the template marks it hidden or its id is in the merged list.
            // Hidden fields are still selected if they have an OrdNo, so that the ORDER BY built
            // below can refer to them.
            pfh = f.Hidden || Pubfunc.f_itemExists(f.Id.ToString(), hiddenFlds, ",");
            if (pfh)
            {
                Pubfunc.f_appItemToList(fldName, ref hiddenCols, ",");

                //被隐藏且不参与排序的字段不再加入
                if (f.OrdNo == 0)
                    continue;
            }
            // u is true only for fields that are not template-hidden, are flagged for finding, and
            // are neither link nor picture types. It is passed to AddField in the same argument
            // slot that _paxFlds2String fills with det.
            u = !f.Hidden && f.IsFindFld && f.BaseType != CESEnum_BaseType.esBaseTypeLink && f.BaseType != CESEnum_BaseType.esBaseTypePic;
            tm.AddField(f.Name, DBHelper.BaseType2DataType(f.BaseType, f.L, f.D), "", f.Alias, f.L, false,
                CESEnum_SysId.none, false, f.RealName, "", 0, u, true, "", 0, "", "", false, false, true, true, "",
                f.DataEncrypt && !f.DataDecrypt, f.DataEncrypt);
        }
        // The five system columns are added for every table. _rcId and _wiId identify the record
        // and work item. _rn and _cn are what GetData and the detail readers sort on for
        // non-simple and cross-style tables.
        tm.AddField("ExcelServerRtId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", true, false, true, true, "", false, false);
        tm.AddField("ExcelServerRcId", ESDataTypes.esString, "", "_rcId", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        tm.AddField("ExcelServerWiId", ESDataTypes.esString, "", "_wiId", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", true, false, true, true, "", false, false);
        tm.AddField("ExcelServerRn", ESDataTypes.esInt, "", "_rn", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        tm.AddField("ExcelServerCn", ESDataTypes.esInt, "", "_cn", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

        if (!string.IsNullOrEmpty(t.SysFldOrd))
        {
            // SysFldOrd is a comma list of "position:direction:column" entries. This first pass
            // only raises maxSysOrd. For example, "2:1:fillDate,4:0:printTime" makes it at least
            // 4.
            string[] fs = t.SysFldOrd.Split(',');
            string[] fi;
            foreach (string sysFldOrd in fs)
            {
                fi = sysFldOrd.Split(':');
                if (Int32.Parse(fi[0]) > maxSysOrd)
                {
                    maxSysOrd = Int32.Parse(fi[0]);
                }
            }
        }
        // orderBy is always reset, so a table with no ordered fields and no SysFldOrd returns an
        // empty order.
        orderBy = "";
        if (maxSysOrd == 0)
        {
            return;
        }
        // fldOrd is indexed by position minus one. Positions 1..maxSysOrd map to slots
        // 0..maxSysOrd-1.
        string[] fldOrd = new string[maxSysOrd];
        if (t.UseDataFieldOrder)
        {
            foreach (ESRtField f in t.Fields)
            {
                // Each field with an OrdNo takes its slot. Mobile queries alias columns as
                // [F<id>], so ordering refers to that name there; otherwise the alias or field
                // name is used. Only eOrderByAsc gives asc; any other type gives desc.
                if (f.OrdNo != 0 && f.OrdNo <= maxSysOrd)
                    fldOrd[f.OrdNo - 1] = "[" + (fromMobile ? "F" + f.Id : f.Alias == "" ? f.Name : f.Alias) + "]" + (f.OrdType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
        }
        if (!string.IsNullOrEmpty(t.SysFldOrd))
        {
            string[] fs = t.SysFldOrd.Split(',');
            string[] fi;
            foreach (string sysFldOrd in fs)
            {
                fi = sysFldOrd.Split(':');
                // System entries fill their slot after the data fields. When a field and a
                // SysFldOrd entry claim the same position, the system entry wins. Direction 1
                // means asc. For example, "2:1:fillDate" sets slot 1 to "[fillDate] asc".
                fldOrd[Int32.Parse(fi[0]) - 1] = "[" + fi[2] + "]" + (Int32.Parse(fi[1]) == 1 ? " asc" : " desc");
            }
        }

        // Empty slots are skipped and the rest are comma-joined in position order. For example,
        // slots ["[A] desc", empty, "[fillDate] asc"] give "[A] desc,[fillDate] asc".
        for (int i = 0; i < maxSysOrd; i++)
        {
            if (!string.IsNullOrEmpty(fldOrd[i]))
                Pubfunc.f_appItemToList(fldOrd[i], ref orderBy, ",");
        }
    }

    //获取数据集
    public IESRecordset GetData(string rtId, ESRtTables rtts, string tname, ref int rowCount, ref string hiddenCols, CESType_UserOption userOpt,
        int pageSize = 0, int pageNo = 0, int userId = 0, string grpFilter = "", string dataFilterXml = "", string showField = "", string likeStr = "", string sortName = "",
        CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string likeFlds = "", string rcIds = "", List<string> mbFlds = null, bool withProcState = false, bool showWithAsterisk = true)
    {
        // Main list reader. It loads the template tables, builds the base query through
        // _getFromPart, adds record and workflow columns and joins, applies access rules for the
        // login type or userId, merges the user's custom order, and pages through SqlHelper.
        // Mobile callers pass mbFlds to receive [F<id>] columns instead. Any exception is reported
        // through SetErr and the method returns null.
        try
        {
            // mRtts must be loaded before _getFromPart, because Init and the ordering code below
            // read it.
            _initRtts(rtts, rtId, userId, userOpt);

            string selectCols = "", fromDataTable = "", whereDataPart = "", orderBy = "", showTable = "", showFlds = "";
            string attchJoin_wi = "";
            bool forMobile = mbFlds != null;
            // The snapshot (_wi) from and where outputs both go into attchJoin_wi and are not used
            // afterwards, because this list reads the live tables only.
            _getFromPart(rtId, tname, ref selectCols, ref fromDataTable, ref whereDataPart, ref attchJoin_wi, ref attchJoin_wi, ref orderBy,
                ref hiddenCols, ref showTable, ref showFlds, showField, grpFilter, dataFilterXml, likeStr, "", "", likeFlds, false, forMobile, showWithAsterisk);

            selectCols += ",rep.WiId as _wiId";

            //子表的一些字段。。。
            string hiddenFld = "";
            BOTable tmpTable = null;

            // When the shown workflow columns come from ES_RepCase, hiddenFld is set to all that
            // table's field names minus showFlds and passed into FldNames. The same step is
            // repeated for ES_Workitem below.
            tmpTable = SubTable("ES_RepCase");
            hiddenFld = "";
            if (showTable == "ES_RepCase")
            {
                hiddenFld = tmpTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
                Pubfunc.f_setMinus(ref hiddenFld, showFlds, ',');
            }
            string wfRepFlds = tmpTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, hiddenFld, false, false, false, false, false, true);
            Pubfunc.f_appItemToList(wfRepFlds, ref selectCols, ",");

            tmpTable = SubTable("ES_Workitem");
            hiddenFld = "";
            if (showTable == "ES_Workitem")
            {
                hiddenFld = tmpTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
                Pubfunc.f_setMinus(ref hiddenFld, showFlds, ',');
            }
            string wfFlds = tmpTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, hiddenFld, false, false, false, false, false, true);
            Pubfunc.f_appItemToList(wfFlds, ref selectCols, ",");

            string wfFlds2 = this.SubTable("ES_WfTask").FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, false, false, true);
            Pubfunc.f_appItemToList(wfFlds2, ref selectCols, ",");
            // Joining on both RcId and WiId pairs a record only with the work item the record
            // currently points to. The left joins keep records that have no workflow. rep.State=1
            // restricts the list to records in state 1.
            fromDataTable += " left join ES_Workitem wi on rep.RcId=wi.RcId and rep.WiId=wi.WiId";
            fromDataTable += " left join ES_WfTask wt on wi.TId=wt.TId";
            whereDataPart += " and rep.State=1";

            if (!string.IsNullOrEmpty(rcIds)) //查看详情时按RcId加载数据
            {
                // The comma list is turned into quoted SQL literals with embedded quotes doubled.
                // For example, "a,b" becomes 'a','b' inside IN (...).
                rcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
                whereDataPart += string.Format(" and rep.RcId in ({0}) ", rcIds);
            }
            // 加载流程案例的数据
            if (withProcState)
            {
                // _procState comes from the work item's process case and defaults to 0 when no
                // case row matches.
                selectCols += ",isnull(wfc.state, 0) as _procState ";
                fromDataTable += " left join ES_WfCase wfc on wfc.piId = wi.piId ";
            }

            // 判断是否开启用户自定义排序， 根据开启状态进行排序
            string orderStr = mRtts.Item(tname).UseDataFieldOrder ?
                _getDtOrderStr(userOpt, tname, forMobile) : ""; //获取自定义的排序 
            // The user's custom order comes first. Each template order item is appended only when
            // its column text (before the first space) does not occur anywhere in orderStr. For
            // example, orderStr "dt.[Amt] Asc" with orderBy "[Amt] desc,[Date] asc" gives
            // "dt.[Amt] Asc,[Date] asc".
            if (!string.IsNullOrEmpty(orderStr))//if has user custom order
            {
                string[] tmpOrder;
                foreach (string strFldOrd in orderBy.Split(','))
                {
                    tmpOrder = strFldOrd.Split(' ');
                    if (orderStr.IndexOf(tmpOrder[0]) == -1)
                        Pubfunc.f_appItemToList(strFldOrd, ref orderStr, ",");
                }
                orderBy = orderStr;
            }


            // The mobile path replaces the whole select list with only the columns named in
            // mbFlds, each aliased [F<id>], plus the id and workflow columns. Other tables that
            // supply those fields are left-joined.
            if (forMobile)
            {
                // Maps the "sysVar." names a mobile client may request to record expressions and
                // aliases. Other sysVar names are ignored.
                var swfRepFlds = new Dictionary<string, string>();
                swfRepFlds.Add("sysVar.SysRcDesc", "rep.RcDesc as SysRcDesc");
                swfRepFlds.Add("sysVar.SysFillTime", "rep.FillDate as SysFillTime");
                swfRepFlds.Add("sysVar.SysFillDay", "convert(nvarchar(10), FillDate, 120) as SysFillDay");
                swfRepFlds.Add("sysVar.SysFillUser", "rep.fillUserName as SysFillUser");

                var exFlds = new List<string>();
                var exTbs = new List<string>();

                #region 先获取字段中orderby部分
                // Order columns shaped like [F12] become the id "12", which is appended to the
                // caller's mbFlds list so the ordered column is also selected. The caller's list
                // therefore grows.
                if (!string.IsNullOrEmpty(orderBy))
                {
                    string[] osts = orderBy.Split(',');
                    string _tmpf = "";
                    foreach (string p in osts)
                    {
                        _tmpf = p.Split(' ')[0];
                        if (_tmpf.StartsWith("[F") || _tmpf.EndsWith("]"))
                        {
                            _tmpf = _tmpf.Substring(2, _tmpf.Length - 3);
                            if (!mbFlds.Contains(_tmpf)) { mbFlds.Add(_tmpf); }
                        }
                    }
                }
                #endregion

                int _fldId = 0;
                foreach (string p in mbFlds) //前半部分包含实际显示的字段，后半部分包含额外返回的字段
                {
                    if (p.StartsWith("sysVar."))
                    {
                        if (swfRepFlds.ContainsKey(p))
                        {
                            exFlds.Add(swfRepFlds[p]);
                        }
                    }
                    else if (Int32.TryParse(p, out _fldId))
                    {
                        // A numeric entry is looked up first as a data field and then as an
                        // attached field. An attached field with Asterisk set returns the '******'
                        // literal when showWithAsterisk is true; otherwise its expression is
                        // selected.
                        ESRtField f = rtts.FindFld(_fldId);
                        if (f == null)
                        {
                            ESAttchField attFld = rtts.FindAttchFld(_fldId);
                            if (attFld != null)
                            {
                                if (attFld.Asterisk)
                                {
                                    if (showWithAsterisk)
                                    {
                                        exFlds.Add(string.Format("'{0}' as [F{1}]", "******", attFld.Id));
                                        continue;
                                    }
                                }
                                exFlds.Add(string.Format("{0} as [F{1}]", attFld.AttchExprSpec, attFld.Id));
                                continue;
                            }
                        }
                        if (f != null)
                        {
                            // Fields of the main table come from dt, and fields of other tables
                            // come from dt<DtId>. For example, DtId 7 gives "dt7.[Name] as [F12]".
                            string _dt = f.DtName == tname ? string.Empty : f.DtId.ToString();
                            // A field that is encrypted and not marked for decryption is sent as
                            // the literal '******' unless showWithAsterisk is false.
                            if (f.DataEncrypt && !f.DataDecrypt && showWithAsterisk != false)
                            {
                                exFlds.Add(string.Format("'{0}' as [F{1}]", "******", f.Id));
                            }
                            else
                            {
                                exFlds.Add(string.Format("dt{0}.[{1}] as [F{2}]", _dt, f.Name, f.Id));
                            }
                            if (f.DtName != tname && !exTbs.Contains(f.DtName))
                                exTbs.Add(f.DtName);
                        }
                    }

                }
                // The record id, work item id and workflow columns are always added after the
                // requested ones, so mobile results carry the same identifiers as desktop ones.
                exFlds.Add("dt.[ExcelServerRcId] as [_rcId]");
                exFlds.Add("rep.WiId as _wiId");
                if (!string.IsNullOrEmpty(wfRepFlds))
                {
                    exFlds.Add(wfRepFlds);
                }
                if (!string.IsNullOrEmpty(wfFlds))
                {
                    exFlds.Add(wfFlds);
                }
                if (!string.IsNullOrEmpty(wfFlds2))
                {
                    exFlds.Add(wfFlds2);
                }
                selectCols = string.Join(",", exFlds);
                foreach (string p in exTbs)
                {
                    ESRtTable reftb = rtts.Item(p);
                    // Each extra table is joined on its record id and on the row-number system
                    // field equal to 1. This keeps one row per record from a multi-row table and
                    // avoids multiplying list rows.
                    fromDataTable += string.Format(" left join {0} as dt{1} on dt{1}.{2} = rep.rcId and dt{1}.{3}=1",
                        reftb.RefName, reftb.DtId, DBPub.GetSysFldName(CESEnum_SysFld.sysRcId), DBPub.GetSysFldName(CESEnum_SysFld.sysRn));
                }
            }

            // These strings hold a second, complete query for simple-style tables. hdTmpOrderBy
            // holds that query's WHERE text. It is only used when GetOnePageForLargeRc is chosen
            // below.
            string hdTmpTable = "", hdTmpSelectCols = "", hdTmpOrderBy = "";

            if (st.loginInfo.loginType == CESEnum_LoginType.logWxMp)
            {
                // For a logWxMp login, every rights column is a constant and rows are limited to
                // those whose rep.OpenId equals the login's openId, with quotes doubled. A null
                // openId compares against an empty string.
                selectCols += ", 1 as _upd, 1 as _del, 1 as _exp, 0 as _prt, 0 as _lock, 0 as _unlock,1 as _canWatchWfProc"; //公众号不需要这些权限...
                whereDataPart += string.Format(" and rep.OpenId='{0}' ", (st.loginInfo.openId ?? "").Replace("'", "''"));
            }
            else if (userId != 0)//工作台中的表格
            {
                string attchWI = "";
                // The access subquery returns one row per readable RcId with its rights columns.
                // attchWI receives the OR-joined read conditions. Simple-style tables ask for the
                // paged variant with the <<sql>> placeholder.
                string aclSubQry = GetWhereForAllrcIdByUser_(this.mRtts, tname, userId, ref attchWI, mRtts.Item(tname).Style == CESEnum_TabStyle.simple);
                if (!string.IsNullOrEmpty(aclSubQry))
                {
                    if (mRtts.Item(tname).Style != CESEnum_TabStyle.simple)
                    {
                        // For non-simple tables the subquery is cross-joined as #t and matched on
                        // RcId. The rights columns (_upd, _del and the rest) are read from it
                        // directly.
                        fromDataTable = fromDataTable + ",(" + aclSubQry + ") as #t";
                        Pubfunc.f_appItemToList("rep.RcId=#t.RcId", ref whereDataPart, " and "); // 表联接的符合条件的数据
                        selectCols += ",#t.u as _upd,#t.d as _del,#t.e as _exp,#t.p as _prt,#t.lock as _lock,#t.unlock as _unlock,#t.wfProc as _canWatchWfProc";

                    }
                    else
                    {
                        // For simple-style tables the complete query with #t and its rights
                        // columns is kept for the large-record pager. The plain query below is
                        // filtered more cheaply instead.
                        hdTmpSelectCols = selectCols + ",#t.u as _upd,#t.d as _del,#t.e as _exp,#t.p as _prt,#t.lock as _lock,#t.unlock as _unlock,#t.wfProc as _canWatchWfProc";
                        hdTmpTable = fromDataTable + ",(" + aclSubQry + ") as #t";
                        hdTmpOrderBy = whereDataPart;
                        Pubfunc.f_appItemToList("rep.RcId=#t.RcId", ref hdTmpOrderBy, " and ");

                        // A single read condition (no " or ") is put inline, with ES_RepCase
                        // references renamed to the rep alias. For example, "=ES_RepCase.fillUser"
                        // becomes "=rep.fillUser".
                        if (!string.IsNullOrEmpty(attchWI) && !attchWI.Contains(" or "))
                        {
                            attchWI = attchWI.Replace("=ES_RepCase.", "=rep.");
                            whereDataPart = whereDataPart + " and (" + attchWI + ")";
                        }
                        else
                        {
                            // Otherwise the page placeholder join and its matching condition are
                            // removed from the paged template. When the subquery is the aggregated
                            // form, its select list is cut down to RcId alone. For example,
                            // "select a.RcId,max(a.u) as u,... from (...) a group by a.RcId"
                            // becomes "select a.RcId from (...) a group by a.RcId".
                            string tmpSql = aclSubQry;
                            tmpSql = tmpSql.Replace(", (<<sql>>) as #onepagedt1", "");
                            tmpSql = tmpSql.Replace("and ES_RepCase.RcId=#onepagedt1._rcId", "");

                            if (tmpSql.Contains(",max(a.u)"))
                            {
                                var idx = tmpSql.IndexOf(" from (");
                                if (idx > 0)
                                {
                                    tmpSql = "select a.RcId " + tmpSql.Substring(idx);
                                }
                            }

                            fromDataTable = fromDataTable + ",(" + tmpSql + ") as #t_SubQryRcId";
                            Pubfunc.f_appItemToList("rep.RcId=#t_SubQryRcId.RcId", ref whereDataPart, " and ");
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(sortName))
            {
                // An explicit sortName replaces the template and custom order completely, and is
                // quoted by _quoteSortName.
                orderBy = _quoteSortName(sortName) + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
            // _rcId desc is always the last key, so rows whose other sort keys are equal keep a
            // fixed order from page to page.
            Pubfunc.f_appItemToList("_rcId desc", ref orderBy, ","); //排序！
            ESRtTable t = mRtts.Item(tname);   // 获取表格的模版信息

            // Non-simple tables return several rows per record, so rows are kept in row order and,
            // for cross-style tables, column order within each record. Mobile results skip this.
            if (t.Style != CESEnum_TabStyle.simple && !forMobile)
            {
                orderBy += ", _rn asc";
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    orderBy += ",_cn asc";
                }
            }
            // sql is built from the final parts but is not passed to either pager below. The
            // pagers receive the separate parts instead.
            string sql = "select " + selectCols + " from " + fromDataTable;
            if (whereDataPart != "")
                sql += " where " + whereDataPart;
            sql += " order by " + orderBy;
            int pc = 0;
            cESParams np = new cESParams();
            IESRecordset rs;
            // The large-record pager is used only for simple-style tables where the access rules
            // produced hdTmpSelectCols. It receives both the plain parts and the complete #t
            // query.
            if (!string.IsNullOrEmpty(hdTmpSelectCols) && mRtts.Item(tname).Style == CESEnum_TabStyle.simple)
            {
                string _sql = "select " + hdTmpSelectCols + " from " + hdTmpTable;
                if (hdTmpOrderBy != "")
                {
                    _sql += " where " + hdTmpOrderBy;
                }
                _sql += " order by " + orderBy;

                rs = SqlHelper.GetOnePageForLargeRc(this.m_oDba, pageSize, ref pageNo,
                    ref pc, ref rowCount, selectCols, fromDataTable, whereDataPart, orderBy, np, false, st.dbMajorVersion, _sql);
            }
            else
            {
                rs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo,
                    ref pc, ref rowCount, selectCols, fromDataTable, whereDataPart, orderBy, np, st.dbMajorVersion, forMobile);
            }

            // When a page comes back, the recordset and the table's gvg value are passed to
            // DBHelper.DataDecryptSM4_rs before returning.
            if (rs != null)
            {
                DBHelper.DataDecryptSM4_rs(rs, t.gvg);
            }
            return rs;



        }
        catch (Exception ee)
        {
            // Failures are reported through SetErr and signalled by a null result, so callers must
            // check for null.
            SetErr("Error in GetData: " + ee.Message);
            return null;
        }
    }

    //把排序字段名作为带方括号的标识符
    private static string _quoteSortName(string sortName)
    {
        // Surrounding spaces are trimmed. One outer pair of brackets is removed and doubled "]]"
        // inside is undone, then every "]" is doubled again and the name is rebracketed. For
        // example, "Amt" gives "[Amt]", "[a]]b]" stays "[a]]b]", and "x]y" gives "[x]]y]".
        string name = sortName.Trim();
        if (name.Length >= 2 && name.StartsWith("[") && name.EndsWith("]"))
        {
            name = name.Substring(1, name.Length - 2).Replace("]]", "]");
        }
        return "[" + name.Replace("]", "]]") + "]";
    }

    //获取用户在工作台上对表格自定义的排序
    string _getDtOrderStr(CESType_UserOption userOpt, string tname, bool forMobile = false)
    {
        // DataOption is XML shaped like root/rtt[@id]/items with "id" and "ordType" attributes. An
        // empty option, a missing root or no rtt element for this table returns "". Malformed XML
        // makes LoadXml throw.
        if (string.IsNullOrEmpty(userOpt.DataOption))
        {
            return "";
        }
        ESRtTable t = this.mRtts.Item(tname);
        XmlDocument ucDoc = new XmlDocument();
        ucDoc.LoadXml(userOpt.DataOption);

        XmlNode _root = ucDoc.SelectSingleNode("root");     // 排序设置总xml
        if (_root == null)
        {
            return "";
        }
        // Only the rtt element whose id equals the template table's Id applies. Settings for other
        // tables in the same document are ignored.
        XmlNode _tmpRttNode = _root.SelectSingleNode(string.Format("rtt[@id='{0}']", t.Id));
        if (_tmpRttNode == null)
        {
            return "";
        }


        XmlNodeList sortFieldList = _tmpRttNode.ChildNodes;  // 用户自定义排序设置，分别排序 
        XmlElement eSortFld; // 数据表的单个排序字段
        int orderCnt, k;
        string strTmp = "";
        string dtfld = "";
        string retOrderBy = "";
        for (orderCnt = 0; orderCnt < sortFieldList.Count; orderCnt++)  // orderCnt为用户自定义排序字段数
        {
            eSortFld = (XmlElement)sortFieldList[orderCnt];     //遍历用户自定义的排序字段
            for (k = 0; k < t.Fields.Count; k++)        //遍历表格的所有可用字段
            {
                ESRtField tmpField = t.Fields[k];       //取出表格的一个可用字段
                int fldId = Pubfunc.getNodeAttr(eSortFld, "id", 0);
                if (fldId < 0)
                {
                    // Negative ids name system columns: -1 fillDate, -2 lstFillDate, -3 printTime.
                    // Any other negative id adds nothing. An ordType of 2 gives Desc and anything
                    // else Asc.
                    switch (fldId)
                    {
                        case -1:
                            strTmp = "[fillDate]";
                            break;
                        case -2:
                            strTmp = "[lstFillDate]";
                            break;
                        case -3:
                            strTmp = "[printTime]";
                            break;
                        default:
                            strTmp = "";
                            break;
                    }
                    if (!string.IsNullOrEmpty(strTmp))
                    {
                        strTmp += Pubfunc.getNodeAttr(eSortFld, "ordType", 0) == 2 ? " Desc" : " Asc";
                        Pubfunc.f_appItemToList(strTmp, ref retOrderBy, ",");
                    }
                    continue;
                }
                // Positive ids are matched against the table's fields by Id. Ids with no matching
                // field add nothing.
                if (fldId != tmpField.Id)   //通过用户自定义排序的字段ids与表格的可用字段ids，获取该字段的信息
                    continue;
                dtfld = tmpField.Name;      //获取用户自定义排序的字段名，数据库设计中的字段名，非实际可能建立的别名
                // Desktop order uses "dt." plus the bracketed field name, and mobile uses the bare
                // [F<id>] alias. For example, field 12 named Amt gives "dt.[Amt] Asc" or "[F12]
                // Asc".
                if (forMobile)
                {
                    dtfld = string.Format("F{0}", fldId); //移动端仅返回一个字段 Fid
                }
                if (!dtfld.StartsWith("["))
                {
                    dtfld = string.Format("[{0}]", dtfld);
                }
                strTmp = string.Format("{0}{1}", forMobile ? "" : "dt.", dtfld);
                strTmp += eSortFld.GetAttribute("ordType") == 2.ToString() ? " Desc" : " Asc";

                Pubfunc.f_appItemToList(strTmp, ref retOrderBy, ",");

            }
        }
        return retOrderBy;
    }

    /// <summary>
    /// Detail reader for specific records. With no wiId it reads by record id; with a wiId it reads
    /// the work item's data, choosing between live and snapshot rows. Errors go to SetErr and the
    /// method returns null.
    /// </summary>
    public IESRecordset GetData(ESRtTable dt, ref int rowCount, ref string hiddenCols,
        string rcIds, string wiId = "", int pageSize = 0, int pageNo = 0, string sortName = "",
        CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string dataFilterXml = "", string likeStr = "", string likeFlds = "", ESRtTables rtts = null)
    {
        try
        {
            IESRecordset rs;
            if (string.IsNullOrEmpty(wiId))
            {
                rs = _GetData_rc(dt, ref rowCount, ref hiddenCols, rcIds, pageSize, pageNo, sortName, sortType, dataFilterXml, likeStr, likeFlds);
            }
            else
            {
                rs = _GetDataDet_wi(dt, ref rowCount, ref hiddenCols, rcIds, wiId, pageSize, pageNo, sortName, sortType, dataFilterXml, likeStr, likeFlds);
            }
            if (rs != null)
            {
                DBHelper.DataDecryptSM4_rs(rs, dt.gvg);
            }
            return rs;
        }
        catch (Exception ee)
        {
            SetErr(ee.Message);
            return null;
        }
    }

    //以Rcid为对象取出所有所需字段并填入列表中
    IESRecordset _GetData_rc(ESRtTable t, ref int rowCount, ref string hiddenCols,
        string rcIds, int pageSize = 0, int pageNo = 0, string sortName = "",
         CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string dataFilterXml = "", string likeStr = "", string likeFlds = "")
    {
        cESParams np = new cESParams();

        try
        {
            //一、取字段
            string selectCols = "", fromDataTable = "", orderBy = "", attchJoin = "";
            // Init is not called on this path, so only the main table is rebuilt here. Attached
            // joins come back in attchJoin.
            _mainTable_Init(t, ref orderBy, ref hiddenCols, ref attchJoin);
            selectCols = MainTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, true);
            fromDataTable = string.Format(" {0} as dt ", MainTable.ViewName);
            // ES_RepCase is joined without an alias here, unlike the list queries that call it
            // rep.
            fromDataTable += "inner join ES_RepCase on dt.ExcelServerRcId = ES_RepCase.RcId ";
            fromDataTable += attchJoin;
            // One id is bound as a parameter. Several ids are inserted into the session temp table
            // #temp, one INSERT per id with quotes doubled and statements joined by ";", and
            // matched with exists. An empty rcIds splits into a single empty id and takes the
            // parameter branch.
            string[] rcIds2 = rcIds.Split(',');
            string npF = "", npS = "", fCols = "";
            if (rcIds2.Length == 1)
            {
                npF = "dt.ExcelServerRcId = ?";
                DBHelper.SetCol(ref np, "rcId", rcIds, ESDataTypes.esString, false, null, false);
            }
            else
            {
                string tmp = "CREATE TABLE #temp(Rcid nvarchar(30))";
                this.m_oDba.ExecSql(ref tmp, np, null);
                for (int i = 0; i < rcIds2.Length; i++)
                {
                    fCols = string.Format("Insert into #temp values ('{0}') ", rcIds2[i].Replace("'", "''"));
                    Pubfunc.f_appItemToList(fCols, ref npS, ";");
                }
                this.m_oDba.ExecSql(ref npS, np, null);
                npF = "exists (select Rcid from #temp where dt.ExcelServerRcId = Rcid ) ";
            }

            string condFilter = "", condFilter2 = "";
            if (!string.IsNullOrEmpty(dataFilterXml))
            {
                _GetDataFilter(dataFilterXml, t.Name, ref condFilter);
                if (!string.IsNullOrEmpty(condFilter))
                {
                    Pubfunc.f_appItemToList(condFilter, ref condFilter2, " and ", false);
                }
            }
            if (!string.IsNullOrEmpty(condFilter2))
            {
                Pubfunc.f_appItemToList(condFilter2, ref npF, " and ", false);
            }

            // The search condition applies to main table columns only. An empty likeStr adds
            // nothing.
            Pubfunc.f_appItemToList(_getLikeWhere(MainTable, likeStr, likeFlds), ref npF, " and ", false);

            npF = SqlHelper.MakeSql(npF, np, m_oDba.DBMSType);
            if (!string.IsNullOrEmpty(sortName))
            {
                orderBy = _quoteSortName(sortName) + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
            if (!string.IsNullOrEmpty(rcIds))
            {
                // The record id tie-break is added only when rcIds is not empty.
                Pubfunc.f_appItemToList("_rcId desc", ref orderBy, ",");
            }

            // Multi-row styles are ordered by row, and cross-style tables also by column, so a
            // record's rows come back in sheet order.
            if (t.Style != CESEnum_TabStyle.simple)
            {
                Pubfunc.f_appItemToList("_rn asc", ref orderBy, ",");
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    orderBy += ",_cn asc";
                }
            }
            int pc = 0;
            IESRecordset rs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo,
                    ref pc, ref rowCount, selectCols, fromDataTable, npF, orderBy, np, st.dbMajorVersion, false);
            np.Clear();
            return rs;
        }
        catch (Exception e)
        {
            SetErr("Error in _GetData_rc: " + e.Message);
            return null;
        }
        finally
        {
            // np is disposed in finally, whether paging succeeded or failed.
            np.Dispose();
        }
    }

    IESRecordset _GetDataDet_wi(ESRtTable t, ref int rowCount, ref string hiddenCols,
        string rcIds, string wiId, int pageSize = 0, int pageNo = 0, string sortName = "",
         CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string dataFilterXml = "", string likeStr = "", string likeFlds = "")
    {
        try
        {
            string fromDataTable = "", whereDataPart = "", orderBy = "", attchJoin = "";
            // The work item sub table is added directly rather than through Init. Its state,
            // sub-state and first flag decide which data source is read.
            _mainTable_Init(t, ref orderBy, ref hiddenCols, ref attchJoin);
            //wi只需要查出工作项状态，不需要其他字段
            _AddSubTable_ES_WorkItem();
            BOTable wiTable = SubTable("ES_Workitem");
            wiTable.ClearValuesAndFilter();
            wiTable.SetFilter("WiId", wiId, "=");
            // If GetOne fails, the table's ErrInfo is passed to ThrowError. When no row matches,
            // the defaults below (wait, normal, 0) keep the live view.
            if (!wiTable.GetOne("State,State1,IsFirst", false)) ThrowError(wiTable.ErrInfo);
            CESEnum_wiState wiState = CESEnum_wiState.wiState_Wait;
            CESEnum_wiState1 wiState1 = CESEnum_wiState1.wiState_Normal;
            int isFirst = 0;
            if (wiTable.RecordNum > 0)
            {
                wiState = (CESEnum_wiState)wiTable.GetFldValue<int>("State", 0);
                wiState1 = (CESEnum_wiState1)wiTable.GetFldValue<int>("State1", 0);
                isFirst = wiTable.GetFldValue<int>("IsFirst", 0);
            }

            // The {0} placeholder is filled with either the live view or the _wi snapshot table
            // once the work item state is known.
            fromDataTable = "{0} dt inner join ES_RepCase on dt.ExcelServerRcId = ES_RepCase.RcId inner join ES_Workitem wi on dt.ExcelServerRcId=wi.rcId";
            whereDataPart = "";

            string useDt = MainTable.ViewName;
            // Because && binds tighter than ||, the snapshot is used when the item is complete,
            // when State1 is Save, when isFirst is 1 with State1 Normal, or when State1 is Back
            // with a non-zero isFirst. Snapshot rows are then also matched on ExcelServerWiId. For
            // example, Back with isFirst 2 reads <Table>_wi.
            if (wiState == CESEnum_wiState.wiState_Com || wiState1 == CESEnum_wiState1.wiState_Save ||
                (isFirst == 1 && wiState1 == CESEnum_wiState1.wiState_Normal || wiState1 == CESEnum_wiState1.wiState_Back && isFirst != 0))
            {
                useDt = SqlHelper.AddSquareBrackets(MainTable.TableName + "_wi", ObraVan.DBMSTypes.MSSQL);
                fromDataTable += " and dt.ExcelServerWiId=wi.WiId";
            }
            fromDataTable = string.Format(fromDataTable, useDt);
            fromDataTable += attchJoin;
            whereDataPart = "wi.wiId=?";
            cESParams np = new cESParams();
            DBHelper.SetCol(ref np, "wiId", wiId, ESDataTypes.esString, false, null, false);
            string condFilter = "", condFilter2 = "";
            if (!string.IsNullOrEmpty(dataFilterXml))
            {
                // The existFilter output of _GetDataFilter is used here. That is the form written
                // against the _wi tables when the filter touches other tables.
                _GetDataFilter(dataFilterXml, t.Name, ref condFilter);
                if (!string.IsNullOrEmpty(condFilter))
                {
                    Pubfunc.f_appItemToList(condFilter, ref condFilter2, " and ", false);
                }
            }
            if (!string.IsNullOrEmpty(condFilter2))
            {
                Pubfunc.f_appItemToList(condFilter2, ref whereDataPart, " and ", false);
            }
            Pubfunc.f_appItemToList(_getLikeWhere(MainTable, likeStr, likeFlds), ref whereDataPart, " and ", false);

            if (!string.IsNullOrEmpty(sortName))
            {
                orderBy = _quoteSortName(sortName) + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
            if (t.Style != CESEnum_TabStyle.simple)
            {
                Pubfunc.f_appItemToList("_rn asc", ref orderBy, ",");
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    orderBy += ",_cn asc";
                }
            }
            int pc = 0;
            // This query selects only the main table's fields. Its order has no record id
            // tie-break, only the explicit sort and the row and column order.
            IESRecordset rs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo,
                    ref pc, ref rowCount, MainTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, true),
                    fromDataTable, whereDataPart, orderBy, np, st.dbMajorVersion, false);
            return rs;
        }
        catch (Exception en)
        {
            SetErr("Error in _GetDataDet_wi: " + en.Message);
            return null;
        }
    }

    public IESRecordset GetData_todo(string rtId, ESRtTables rtts, string tname, int wftId, ref int rowCount, ref string hiddenCols, CESType_UserOption userOpt,
       int pageSize = 0, int pageNo = 0, int userId = 0, string grpFilter = "", string dataFilterXml = "", string showField = "", string likeStr = "",
       string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string likeFlds = "", string rcIds = "", bool forGetWiTodo = true)
    {
        // Reads the user's to-do list as a union of two queries. One reads the _wi snapshot rows
        // of work items in the State1/IsFirst combinations listed in whereTable; the other reads
        // live rows of pending items that are not State1 1 or IsFirst 1. Both are limited to the
        // user's ES_WiTodo rows. Exceptions are rethrown instead of being turned into null.
        string selectCols = "", fromDataTable = "", whereDataPart = "", orderBy = "";
        string tmpHiddenCols = "", showTable = "", showFlds = "";
        string fromTable = "";
        string whereTable = "";
        string unionSql = "";
        try
        {
            _initRtts(rtts, rtId, userId, userOpt);
            // fromTable and whereTable receive the snapshot versions of the from and where parts.
            // forGetWiTodo turns on the 30000-row limit for searching sub tables.
            _getFromPart(rtId, tname, ref selectCols, ref fromDataTable, ref whereDataPart, ref fromTable, ref whereTable, ref orderBy,
                 ref tmpHiddenCols, ref showTable, ref showFlds, showField, grpFilter, dataFilterXml, likeStr, "", "", likeFlds, forGetWiTodo, false, true);
            Pubfunc.f_appItemToList(SubTable("ES_Workitem").FldNames(EnumFldPrefix.tableAlias, true, false, false, false, "isfirst,wiid,dldate,state1", false, false, false, false, false, true), ref selectCols, ",");
            Pubfunc.f_appItemToList(SubTable("ES_RepCase").FldNames(EnumFldPrefix.tableAlias, true, false, false, false, "", false, false, false, false, false, true), ref selectCols, ",");
            cESParams np = new cESParams();
            DBHelper.SetCol(ref np, "<rtId>", rtId, ESDataTypes.esString, false, null, false);
            DBHelper.SetCol(ref np, "<userId>", userId, ESDataTypes.esInt, false, null, false);
            // Rights come from the _acl derived table, not from per-record access rules: the
            // largest delete and watch-process flags among the user's ES_v_TmpAclUser rows for
            // this rtId, defaulting to 0.
            selectCols += ",_acl._del,_acl._canWatchWfProc,_todo.HaveRead as _read,wi.TId as _tId,wft.canReturn as _canReturn,wft.saveRetData as _saveRetData,wft.TodoUserCanDel as _todoUserCanDel";
            string aclStr = SqlHelper.MakeSql("(select isnull(max(d),0) as _del ,isnull(max(CanWatchWfProc),0) as _canWatchWfProc  from ES_v_TmpAclUser where rtId=<rtId> and userId=<userId>) as _acl,", np, this.m_oConnState.dbmsType);
            // The _acl text ends with a comma and is put in front of both from clauses, so it is
            // cross-joined ahead of the dt table.
            fromDataTable = fromDataTable.Insert(0, aclStr);
            fromTable = fromTable.Insert(0, aclStr);
            // The live branch keeps pending items (State 0, WiType at most 2) that are not State1
            // 1 and not IsFirst 1, belonging to this user's to-do rows.
            if (wftId != 0)
                whereDataPart += string.Format(" and wi.TId={0}", wftId);
            whereDataPart += " and wi.State=0 and wi.WiType<=2";
            whereDataPart += " and wi.State1<>1";
            whereDataPart += " and wi.IsFirst<>1";
            whereDataPart += string.Format(" and _todo.UserId={0}", userId);

            if (wftId != 0)
                whereTable += string.Format(" and wi.TId={0}", wftId);
            whereTable += " and wi.State=0 and wi.WiType<=2";
            // When st.dbMajorVersion is 852 or higher, task visibility is checked with subqueries
            // on ES_WfTask; otherwise the joined wft.OtherVisible column is used. Both forms
            // express the same State1/IsFirst combinations.
            if (st.dbMajorVersion >= 852)
            {
                whereTable += " and ((wi.State1=1 and ((wi.ComBy = _todo.UserId and wi.tId in (select tId from ES_WfTask where OtherVisible = 0)) or wi.tId in (select tId from ES_WfTask where OtherVisible = 1))) or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            else
            {
                whereTable += " and ((wi.State1=1 and ((wi.ComBy = _todo.UserId and wft.OtherVisible=0) or wft.OtherVisible=1)) or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            // Snapshot rows must belong to the same work item, not just the same record.
            whereTable += " and wi.wiId=dt.ExcelServerWiId";
            whereTable += string.Format(" and _todo.UserId={0}", userId);

            if (!string.IsNullOrEmpty(rcIds))
            {
                rcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
                whereDataPart += string.Format(" and rep.RcId in ({0}) ", rcIds);
                whereTable += string.Format(" and rep.RcId in ({0}) ", rcIds);
            }

            // Both branches get identical inner joins to the work item, the user's to-do row and
            // the task. A record with no pending to-do for the user therefore drops out of both.
            fromDataTable += " inner join ES_Workitem wi on rep.RcId=wi.RcId";
            fromDataTable += " inner join ES_WiTodo _todo on wi.WiId=_todo.WiId";
            fromDataTable += " inner join ES_WfTask wft on wft.tId=wi.tId";
            fromTable += " inner join ES_Workitem wi on rep.RcId=wi.RcId";
            fromTable += " inner join ES_WiTodo _todo on wi.WiId=_todo.WiId";
            fromTable += " inner join ES_WfTask wft on wft.tId=wi.tId";

            if (!string.IsNullOrEmpty(sortName))
            {
                orderBy = _quoteSortName(sortName) + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
            Pubfunc.f_appItemToList("_wiId desc", ref orderBy, ",");

            // The two selects are joined with union all inside a derived table named dt. The outer
            // page query selects "*" from it with an empty WHERE and a new, empty parameter set.
            unionSql = "({0} union all {1}) as dt";
            unionSql = string.Format(unionSql, SqlHelper.MakeSql(selectCols, fromTable, whereTable, "", false, false, 0, ObraVan.DBMSTypes.MSSQL),
                SqlHelper.MakeSql(selectCols, fromDataTable, whereDataPart, "", false, false, 0, ObraVan.DBMSTypes.MSSQL));

            int pc = 0;
            cESParams np1 = new cESParams();
            IESRecordset rs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo,
                    ref pc, ref rowCount, "*", unionSql, "", orderBy, np1, st.dbMajorVersion, false);
            if (rs != null)
            {
                DBHelper.DataDecryptSM4_rs(rs, mRtts.Item(tname).gvg);
            }
            return rs;
        }
        catch (Exception ee)
        {
            throw ee;
        }
    }

    public void SetRead_todo(string rtId, ESRtTables rtts, string tname, int wftId, CESType_UserOption userOpt,
       int userId = 0, string grpFilter = "", string dataFilterXml = "", string showField = "", string likeStr = "",
       string likeFlds = "", string lastWi = "")
    {
        string selectCols = "", fromDataTable = "", whereDataPart = "", orderBy = "", hiddenCols = "", showTable = "", showFlds = "";
        string updateTable = "", updateCondTable = "";
        try
        {
            // No user option is passed to _initRtts here. The transaction starts before the query
            // parts are built, and any failure rolls it back and rethrows.
            _initRtts(rtts, rtId, userId, null);
            this.m_oDba.BeginTrans();
            _getFromPart(rtId, tname, ref selectCols, ref fromDataTable, ref whereDataPart, ref updateTable, ref updateCondTable, ref orderBy,
                ref hiddenCols, ref showTable, ref showFlds, showField, grpFilter, dataFilterXml, likeStr, "", "", likeFlds, true, false, true);
            cESParams np = new cESParams();
            if (wftId != 0)
                whereDataPart += string.Format(" and wi.TId={0}", wftId);
            whereDataPart += " and wi.State=0 and wi.WiType<=2";
            whereDataPart += " and wi.State1<>1";
            whereDataPart += " and wi.IsFirst<>1";
            whereDataPart += string.Format(" and ES_WiTodo.UserId={0}", userId);

            if (wftId != 0)
                updateCondTable += string.Format(" and wi.TId={0}", wftId);
            updateCondTable += " and wi.State=0 and wi.WiType<=2";
            if (st.dbMajorVersion >= 852)
            {
                updateCondTable += " and ((wi.State1=1 and ((wi.ComBy = ES_WiTodo.UserId and wi.tId in (select tId from ES_WfTask where OtherVisible = 0)) or wi.tId in (select tId from ES_WfTask where OtherVisible = 1))) or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            else
            {
                updateCondTable += " and ((wi.State1=1 and ((wi.ComBy = ES_WiTodo.UserId and wft.OtherVisible=0) or wft.OtherVisible=1)) or (wi.State1=2 and wi.IsFirst!=0) or (wi.State1=0 and wi.IsFirst=1))";
            }
            updateCondTable += " and wi.wiId=dt.ExcelServerWiId";
            updateCondTable += string.Format(" and ES_WiTodo.UserId={0}", userId);

            // One UPDATE template, with {0} for the from part and {1} for the where part, is
            // formatted twice: once with the snapshot parts and once with the live parts. Both
            // statements are run in a single ExecSql. Only to-do rows with HaveRead 0 that join to
            // a matching work item are set to 1.
            string tmp = "update ES_WiTodo set HaveRead =1";
            tmp += " from {0} ";
            tmp += " inner join ES_Workitem wi on rep.RcId=wi.RcId ";
            tmp += " inner join ES_WfTask wft on wft.tId=wi.tId ";
            tmp += " where HaveRead = 0 and wi.WiId=ES_WiTodo.WiId ";
            tmp += " and {1}";

            // With lastWi, only work items created no later than that item are marked. The
            // condition is appended before formatting, so both UPDATE statements get it.
            if (!string.IsNullOrEmpty(lastWi))
            {
                DBHelper.SetCol(ref np, "<lastWi>", lastWi, ESDataTypes.esString, false, null, false);
                tmp += SqlHelper.MakeSql(" and CreDate <= (select CreDate from ES_WorkItem where WiId = <lastWi>)", np, m_oConnState.dbmsType);
            }
            tmp = string.Format(tmp, updateTable, updateCondTable) + ";" + string.Format(tmp, fromDataTable, whereDataPart) + ";";
            this.m_oDba.ExecSql(ref tmp, null, null);
            this.m_oDba.CommitTrans();

        }
        catch (Exception ee)
        {
            this.m_oDba.RollbackTrans();
            throw ee;
        }
    }

    public IESRecordset GetData_done(string rtId, ESRtTables rtts, string tname, int wftId, ref int rowCount, ref string hiddenCols, CESType_UserOption userOpt,
        int pageSize = 0, int pageNo = 0, int userId = 0, string grpFilter = "", string dataFilterXml = "", string showField = "", string likeStr = "",
        string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, string likeFlds = "", bool withProcState = false, string rcIds = "")
    {
        string selectCols = "", fromDataTable = "", whereDataPart = "", orderBy = "";
        string dtNa = "", tmpHiddenCols = "", showTable = "", showFlds = "";
        try
        {
            _initRtts(rtts, rtId, userId, userOpt);
            // The arguments are shifted on purpose: the live from and where go into dtNa and are
            // dropped, while fromDataTable and whereDataPart receive the _wi snapshot versions.
            // The done list therefore reads snapshot rows.
            _getFromPart(rtId, tname, ref selectCols, ref dtNa, ref dtNa, ref fromDataTable, ref whereDataPart, ref orderBy,
                 ref tmpHiddenCols, ref showTable, ref showFlds, showField, grpFilter, dataFilterXml, likeStr, "", "", likeFlds, false, false, true);
            Pubfunc.f_appItemToList(SubTable("ES_Workitem").FldNames(EnumFldPrefix.tableAlias, true, false, false, false, "isfirst,wiid,dldate,state1,comdate", false, false, false, false, false, true), ref selectCols, ",");
            Pubfunc.f_appItemToList(SubTable("ES_RepCase").FldNames(EnumFldPrefix.tableAlias, true, false, false, false, "", false, false, false, false, false, true), ref selectCols, ",");
            cESParams np = new cESParams();
            DBHelper.SetCol(ref np, "<rtId>", rtId, ESDataTypes.esString, false, null, false);
            DBHelper.SetCol(ref np, "<userId>", userId, ESDataTypes.esInt, false, null, false);
            // Delete and watch-process rights come from scalar subqueries over ES_v_TmpAclUser for
            // this rtId and user, each defaulting to 0.
            selectCols += SqlHelper.MakeSql(",isNull((select max(d) from ES_v_TmpAclUser where rtId=<rtId> and userId=<userId>),0) as _del", np, m_oConnState.dbmsType);
            selectCols += SqlHelper.MakeSql(",isNull((select max(CanWatchWfProc) from ES_v_TmpAclUser where rtId=<rtId> and userId=<userId>),0) as _canWatchWfProc", np, m_oConnState.dbmsType);
            if (wftId != 0)
                whereDataPart += string.Format(" and wi.TId={0}", wftId);
            whereDataPart += string.Format(" and wi.State={0} and wi.WiType<=2", 2);
            // Rows are limited to work items completed by this user, and each snapshot row must
            // belong to that same work item.
            whereDataPart += string.Format(" and wi.ComBy={0} and wi.wiId=dt.ExcelServerWiId", userId);

            if (!string.IsNullOrEmpty(rcIds))
            {
                rcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
                whereDataPart += string.Format(" and rep.RcId in ({0}) ", rcIds);
            }

            fromDataTable += " inner join ES_Workitem wi on rep.RcId=wi.RcId";
            if (withProcState)
            {
                selectCols += ",isnull(wfc.state,0) as _procState ";
                fromDataTable += " left join ES_WfCase wfc on wfc.piId = wi.piId ";
            }

            if (!string.IsNullOrEmpty(sortName))
            {
                orderBy = _quoteSortName(sortName) + (sortType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
            }
            // The done list ends its order with the completion date, newest first.
            Pubfunc.f_appItemToList("_comDate desc", ref orderBy, ",");

            int pc = 0;
            cESParams np1 = new cESParams();
            IESRecordset rs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo,
                    ref pc, ref rowCount, selectCols, fromDataTable, whereDataPart, orderBy, np1, st.dbMajorVersion, false);
            if (rs != null)
            {
                DBHelper.DataDecryptSM4_rs(rs, mRtts.Item(tname).gvg);
            }
            return rs;
        }
        catch (Exception ee)
        {
            throw ee;
        }
    }

    /// <summary>
    /// mRtts is replaced on every call. When the caller passes null, the tables are loaded for
    /// rtId, userId and userOpt through cESM.GetBenchTmpTable, and a failed load is reported
    /// through ThrowError with cESM's ErrInfo.
    /// </summary>
    void _initRtts(ESRtTables rtts, string rtId, int userId, CESType_UserOption userOpt)
    {
        this.mRtts = rtts;
        if (this.mRtts == null)
        {
            cESM esm = new cESM();
            esm.Connect(this.m_oConnState, "", this.m_sLocalDbKey);
            cUserTmpAcl uacl = new cUserTmpAcl();
            if (!esm.GetBenchTmpTable(ref this.mRtts,
                ref uacl, rtId, userId, userOpt))
                ThrowError(esm.ErrInfo);
        }
    }

    //拼凑sql语句的基本部分：字段、表数据与附加字段的连接、数据过滤和查找条件
    void _getFromPart(string rtId, string tname, ref string selectCols, ref string fromDataTable,
        ref string whereDataPart, ref string fromDataTable_wi, ref string whereDataPart_wi,
        ref string orderBy, ref string hiddenCols, ref string showTable, ref string showFlds,
        string showField = "", string grpFilter = "", string filter = "", string likeStr = "", string likeFrom = "", string likeTo = "", string likeFlds = "",
        bool forGetWiTodo = false, bool forMobile = false, bool showWithAsterisk = true)
    {
        string joinType = "";
        string mainOrderBy = "";
        string attchJoin = "";

        // Init reads mRtts, so _initRtts must run first. Init rebuilds the main and sub tables and
        // returns the join type, template order, hidden columns and attached joins.
        this.Init(this.mRtts, tname, ref joinType,
            ref mainOrderBy, ref hiddenCols, ref attchJoin, forMobile);
        orderBy = mainOrderBy;

        //用于展示的字段
        string toGetFlds = "";
        string hiddenFlds = "";
        // The show-field XML adds workflow columns to ES_RepCase or ES_Workitem. Columns the user
        // can read go into toGetFlds and later ones into hiddenFlds; both are reported back to the
        // caller through showFlds.
        _paxFlds2String(showField, ref showTable, ref toGetFlds, ref hiddenFlds);
        showFlds = toGetFlds;
        Pubfunc.f_appItemToList(hiddenFlds, ref showFlds, ",");

        // The same template gives the live from clause on the main view and the snapshot from
        // clause on "<TableName>_wi". Both include the attached joins.
        string fromTpl = "{0} as dt inner {1} join ES_RepCase as rep on dt.ExcelServerRcId=rep.RcId";
        fromTpl += attchJoin;
        fromDataTable = string.Format(fromTpl, MainTable.ViewName, joinType);
        fromDataTable_wi = string.Format(fromTpl, SqlHelper.AddSquareBrackets(this.MainTable.TableName + "_wi", ObraVan.DBMSTypes.MSSQL), joinType);

        string tableCols = "";
        BOTable showTbl = null;
        // Select order is: shown workflow columns, then the main table's columns, then hidden
        // workflow columns. showWithAsterisk is handed to the main table's FldNames call.
        if (toGetFlds != "")
        {
            tableCols = SubTable(showTable).FldNames(EnumFldPrefix.tableAlias, true, true, false, false, toGetFlds, false, false, false, false, false, true);
        }
        Pubfunc.f_appItemToList(MainTable.FldNames(EnumFldPrefix.tableAlias, true, true, false, false, "", false, false, false, true, false, showWithAsterisk), ref tableCols, ",");
        if (hiddenFlds != "")
        {
            Pubfunc.f_appItemToList(SubTable(showTable).FldNames(EnumFldPrefix.tableAlias, true, true, false, false, hiddenFlds, false, false, false, false, false, true), ref tableCols, ",");
        }
        selectCols = tableCols;

        string strWhere = "";
        string strDataCond = "";
        cESParams np = new cESParams();
        // Both where versions start with the record's template id, bound through <rtId>, and
        // HidState=0.
        strWhere = "rep.RtId=<rtId> and rep.HidState=0";
        DBHelper.SetCol(ref np, "<rtId>", rtId, ESDataTypes.esString, false, null, false);
        strWhere = SqlHelper.MakeSql(strWhere, np, m_oConnState.dbmsType);
        strDataCond = strWhere;

        string dataFilter = "";
        string existFilter = "";
        // The group filter XML becomes a condition item list and then a where clause, which is
        // added to both the live and the snapshot conditions.
        if (!string.IsNullOrEmpty(grpFilter))
        {
            CESType_DataFilterCond fltx = new CESType_DataFilterCond();
            fltx = _GrpFilterStr2Object(grpFilter); //字符串转对象
            dataFilter = RulePubFunc.Filter2WhereClause(m_oDba, fltx);
            if (!string.IsNullOrEmpty(dataFilter))
            {
                Pubfunc.f_appItemToList(dataFilter, ref strWhere, " and ");
            }
            if (!string.IsNullOrEmpty(dataFilter))
            {
                Pubfunc.f_appItemToList(dataFilter, ref strDataCond, " and ");
            }
        }
        if (!string.IsNullOrEmpty(filter))
        {
            // The live condition gets the returned clause and the snapshot condition gets
            // existFilter. The two differ only when the filter refers to other tables.
            dataFilter = _GetDataFilter(filter, tname, ref existFilter);
            if (!string.IsNullOrEmpty(dataFilter))
            {
                Pubfunc.f_appItemToList(dataFilter, ref strWhere, " and ");
            }
            if (!string.IsNullOrEmpty(existFilter))
            {
                Pubfunc.f_appItemToList(existFilter, ref strDataCond, " and ");
            }
        }
        //查找文本：主表、展示字段所在表及附加从表
        if (!string.IsNullOrEmpty(likeStr))
        {
            // The search matches when any searched table matches: the main table, the shown
            // workflow table, or any sub table. All are joined with " or ".
            string likeFilter = _getLikeWhere(MainTable, likeStr, likeFlds);
            if (showTable != "")
            {
                showTbl = SubTable(showTable);
                dataFilter = _getLikeWhere(showTbl, likeStr, "");
                if (!string.IsNullOrEmpty(dataFilter))
                {
                    Pubfunc.f_appItemToList(dataFilter, ref likeFilter, " or ", false);
                }
            }

            string koutms = "";
            string pt = "";
            bool likebred = true;
            string fillid = "";
            IESRecordset rsCnt = null;

            foreach (BOTable tBO in this.kp.Values)
            {
                // Sub tables are recognised by the "dt_" alias prefix given in _subTable_Init. The
                // workflow tables (rep, wi, wt) are not searched here.
                if (tBO.TableAlias.StartsWith("dt_"))
                {       // 附加从表
                    pt = _getLikeWhere(tBO, likeStr, likeFlds);

                    if (!string.IsNullOrEmpty(pt))
                    {
                        likebred = true;

                        // In to-do mode, a sub table whose GetIt property is false is counted
                        // first. At 30000 rows or more it is left out of the search.
                        if (forGetWiTodo && !m_hSubTableProp[tBO.TableName].GetIt)
                        {
                            koutms = "select count(1) from " + tBO.TableName;
                            rsCnt = this.m_oDba.ExecQuery(koutms, null, null);
                            //数据量过大时不再查找该表
                            if (rsCnt.get_fieldsInt(0, 0) >= 30000)
                            {
                                likebred = false;
                            }
                        }

                        if (likebred)
                        {
                            // Matching record ids are copied into a session temp table named after
                            // the alias, for example #dt_7. The main query then tests exists
                            // against it. All these SELECT INTO statements run together in one
                            // ExecSql below.
                            koutms = string.Format("select ExcelServerRCID into #{0} from {1} as {0} where {2}", tBO.TableAlias, tBO.ViewName, pt);
                            Pubfunc.f_appItemToList(koutms, ref fillid, ";");
                            dataFilter = string.Format("(exists (select 1 from #{0} as {0} where {0}.ExcelServerRCID={1}.ExcelServerRCID))", tBO.TableAlias, MainTable.TableAlias);
                            Pubfunc.f_appItemToList(dataFilter, ref likeFilter, " or ", false);
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(fillid))
            {
                this.m_oDba.ExecSql(ref fillid, null, null);
            }

            // The combined OR search is wrapped in parentheses and added with AND to both the live
            // and the snapshot conditions.
            if (likeFilter != "")
            {
                Pubfunc.f_appItemToList("(" + likeFilter + ")", ref strWhere, " and ");
                Pubfunc.f_appItemToList("(" + likeFilter + ")", ref strDataCond, " and ");
            }
        }

        whereDataPart = strWhere;
        whereDataPart_wi = strDataCond;
    }

    void _paxFlds2String(string fldXml, ref string tableName, ref string toGetFlds, ref string hiddenCols)
    {
        // A user with no stored list layout gets the default one: no record columns besides the table's.
        if (string.IsNullOrEmpty(fldXml)) return;
        // The root's "name" attribute picks the table: "report" means ES_RepCase and anything else
        // ES_Workitem. Each child gives a column name in "fldName" and a source column in its
        // text. Elements named "d" are skipped.
        mXmlDoc.LoadXml(fldXml);
        XmlElement root = mXmlDoc.DocumentElement;
        string fldName = "";
        string dtFlds = "";
        string showFld = "";

        string showTable = root.GetAttribute("name");

        BOTable tmpBOTable = null;

        if (showTable == "report")
        {
            tmpBOTable = SubTable("ES_RepCase");
        }
        else
        {
            tmpBOTable = SubTable("ES_Workitem");
        }

        string joinTable = tmpBOTable.TableAlias;
        string mainFlds = "";

        foreach (BOFld fld in MainTable.Flds.Values)
        {
            Pubfunc.f_appItemToList(fld.FldAlias.ToLower(), ref mainFlds, ",");
        }

        bool tof = false;
        ESDataTypes fldtype = ESDataTypes.esString;
        bool det = false;
        bool dh = true;
        bool s = false;

        foreach (XmlElement n in root.ChildNodes)
        {
            if (n.Name == "d")
                continue;

            fldName = n.GetAttribute("fldName");
            // Names are compared case-insensitively with the main table's field aliases, and a
            // clash gets the "ExcelServer_" prefix. For example, "Amt" when the main table has
            // "amt" becomes "ExcelServer_Amt".
            if (Pubfunc.f_itemExists(fldName.ToLower(), mainFlds, ","))
                fldName = "ExcelServer_" + fldName;

            showFld = n.InnerText; //FldName
            // A "datatable" marker is a separator, not a column. Every column after it goes to
            // hiddenCols instead of toGetFlds.
            if (showFld.ToLower() == "datatable")
            {
                dh = false;
                s = true;
                continue;
            }
            tof = true;
            det = false;
            fldtype = ESDataTypes.esString;
            dtFlds = joinTable + "." + showFld;
            // Some columns become computed expressions. Lock state is turned into message text
            // from GetErrMsg, creator name and date switch to the return values when RtnBy is not
            // 0, the work item description gets a status prefix, and print frequency counts the
            // record's ES_CasePrtLog rows.
            switch (showFld.ToLower())
            {
                case "lockstate":
                    dtFlds = "(case when {0}.lockState = 0 and {0}.lockdeletestate = 0 then N'' when {0}.lockState = 1 or {0}.lockState = 2 then N'{1}' when {0}.lockdeletestate = 1 or {0}.lockdeletestate = 2 then N'{2}' when {0}.lockState = 3 or {0}.lockState = 4 or {0}.lockdeletestate = 3 or {0}.lockdeletestate = 4 then N'{3}' else N'' end)";
                    dtFlds = string.Format(dtFlds, joinTable, GetErrMsg(23804), GetErrMsg(23810), GetErrMsg(23805));
                    fldtype = ESDataTypes.esInt;
                    break;
                case "printtime":
                case "lstfilldate":
                    fldtype = ESDataTypes.esDateTime;
                    break;
                case "crebyname":
                    dtFlds = "(case when {0}.RtnBy<>0 then {0}.RtnByName else {0}.creByName end)";
                    dtFlds = string.Format(dtFlds, joinTable);
                    break;
                case "credate":
                    dtFlds = "(case when {0}.RtnBy<>0 then {0}.RtnTime else {0}.CreDate end)";
                    dtFlds = string.Format(dtFlds, joinTable);
                    break;
                case "widesc":
                    dtFlds = "(case {0}.state1 when 2 then N'{1}' when 1 then N'{2}' else N'' end) +{0}.wiDesc"; //不这样处理，新增工作项上的描述就不会显示出来（筛选)
                    dtFlds = string.Format(dtFlds, joinTable, GetErrMsg(23806), GetErrMsg(23807));
                    det = true;
                    break;
                case "rcdesc":
                    det = true;
                    break;
                case "dldate":
                case "comdate":
                    fldtype = ESDataTypes.esDateTime;
                    break;
                case "printfrequency":
                    dtFlds = "(select count(*) from ES_CasePrtLog where ES_CasePrtLog.RcId = rep.RcId)";
                    break;
                default:
                    break;
            }


            // Each column is added to the chosen workflow table with its computed expression. det,
            // set only for the two description columns, goes into the same argument slot that
            // _setBOTable fills with u.
            tmpBOTable.AddField(fldName, fldtype, "", "", 0, false,
                CESEnum_SysId.none, false, dtFlds, "", 0, det, true, "", 0, "", "", false, false, true, true, "", false, false);

            if (dh)//can read...
            {
                Pubfunc.f_appItemToList(fldName, ref toGetFlds, ",");
            }
            if (s)
                Pubfunc.f_appItemToList(fldName, ref hiddenCols, ",");

        }

        // tableName is set only when at least one real column was found, so a list holding only
        // "d" elements or the marker leaves the caller's showTable empty.
        if (tof)
        {
            tableName = tmpBOTable.TableName;
        }

    }

    //把数据过滤条件转换为where子句，existFilter返回用于_wi表的条件
    string _GetDataFilter(string filter, string tname, ref string existFilter)
    {
        // Returns the live condition and puts the snapshot condition in existFilter. Both are
        // wrapped in parentheses, and existFilter is left untouched when that condition is empty.
        if (string.IsNullOrEmpty(filter))
        {
            return "";
        }

        string extable = "";
        CESType_DataFilterCond cond = _makeDataFilter(filter, tname, ref extable);
        string dbStr = "", wiStr = "";
        // When the filter only uses the main table and the workflow tables, the same clause serves
        // both live and snapshot queries.
        if (string.IsNullOrEmpty(extable))//only exists this table...
        {
            dbStr = RulePubFunc.Filter2WhereClause(m_oDba, cond);
            wiStr = dbStr;
        }
        else
        {
            string tName = "";
            string fromTables = "";
            string fromTables_wi = "";
            string joinCond = "";
            string[] eta = extable.Split(',');
            for (int jd = 0; jd < eta.Length; jd++)
            {
                string realName = eta[jd];
                // Each extra table takes its alias from the first condition that names that real
                // table. It appears as [Real] in the live form and as [Real_wi] in the snapshot
                // form, tied to dt by ExcelServerRcId.
                tName = cond.CondList.Find(c => c.TRealName == realName).TName;
                Pubfunc.f_appItemToList(string.Format("{0} as {1}", SqlHelper.AddSquareBrackets(realName, ObraVan.DBMSTypes.MSSQL), tName), ref fromTables, ",", false);
                Pubfunc.f_appItemToList(string.Format("{0} as {1}", SqlHelper.AddSquareBrackets(realName + "_wi", ObraVan.DBMSTypes.MSSQL), tName), ref fromTables_wi, ",", false);
                Pubfunc.f_appItemToList(string.Format("dt.ExcelServerRcId={0}.ExcelServerRcId", tName), ref joinCond, " and ", false);
            }

            // Conditions on other tables become an exists subquery. For example, one table T
            // aliased dt_5 gives "exists (select 1 from [T] as dt_5 where
            // dt.ExcelServerRcId=dt_5.ExcelServerRcId and (...) )". An empty clause becomes 1=1,
            // and any returned field-existence condition becomes a HAVING.
            string existTpl = "exists (select 1 from {0} where {1} and {2} {3})";
            string fldexistFilter = "";
            dbStr = RulePubFunc.Filter2WhereClause(m_oDba, cond, ref fldexistFilter);
            if (dbStr == "")
                dbStr = "1=1";
            if (fldexistFilter != "")
            {
                fldexistFilter = string.Format(" having ({0})", fldexistFilter);
            }
            wiStr = string.Format(existTpl, fromTables_wi, joinCond, dbStr, fldexistFilter);
            dbStr = string.Format(existTpl, fromTables, joinCond, dbStr, fldexistFilter);
        }
        if (dbStr != "")
        {
            dbStr = "(" + dbStr + ")";
        }
        if (wiStr != "")
        {
            existFilter = "(" + wiStr + ")";
        }
        return dbStr;

    }

    /// <summary>
    /// 将grpfilter字符串转换为对象
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public CESType_DataFilterCond _GrpFilterStr2Object(string filter)
    {
        // Reads child elements with attributes f (column), op (default "=") and v. Elements
        // without f are skipped. Every item is joined with "and", and a non-empty value is wrapped
        // in double quotes, for example v="abc" gives "\"abc\"".
        CESType_DataFilterCond ret = new CESType_DataFilterCond(); // 组装的数据条件结果
        if (string.IsNullOrEmpty(filter))
        {
            return ret;
        }
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(filter);
        XmlElement grpFilterEl = xmlDoc.DocumentElement;

        CESType_DataFilterCondItem tmpFilter = null; // 用于保存一个过滤条件
        string gridLevelColId = ""; // 过滤条件中使用的字段
        int fldId = 0; // 过滤条件中的字段Id
        ESRtField fldObj = null; // 过滤条件中的字段字段Obj
        foreach (XmlElement fd in grpFilterEl.ChildNodes) // 遍历每个树节点的过滤条件
        {
            gridLevelColId = Pubfunc.getNodeAttr(fd, "f", "");
            if (!string.IsNullOrEmpty(gridLevelColId))
            {
                tmpFilter = new CESType_DataFilterCondItem();
                // "rep.filldate" is matched case-sensitively, while "wi.comdate" is matched after
                // lower-casing. Any other f is parsed as a field id after its first character, for
                // example "F12" gives 12, and is looked up in mRtts against the main table alias.
                if (gridLevelColId.IndexOf("rep.filldate") > -1)
                {
                    tmpFilter.TName = "rep";
                    tmpFilter.FName = "filldate";
                    tmpFilter.BaseType = CESEnum_BaseType.esBaseTypeDate;
                }
                else if (gridLevelColId.ToLower().Contains("wi.comdate"))
                {
                    tmpFilter.TName = "wi";
                    tmpFilter.FName = "comDate";
                    tmpFilter.BaseType = CESEnum_BaseType.esBaseTypeDate;
                }
                else
                {
                    fldId = int.Parse(gridLevelColId.Substring(1));
                    fldObj = mRtts.FindFld(fldId);
                    tmpFilter.TName = MainTable.TableAlias;
                    tmpFilter.FName = fldObj.RealName;
                    tmpFilter.BaseType = fldObj.BaseType;
                }
                tmpFilter.op = Pubfunc.getNodeAttr(fd, "op", "=");
                tmpFilter.v = string.IsNullOrEmpty(Pubfunc.getNodeAttr(fd, "v", "")) ? ""
                    : string.Format("\"{0}\"", Pubfunc.getNodeAttr(fd, "v", "")); // 非空值用双引号括起来
                tmpFilter.Logic = "and";
                ret.CondList.Add(tmpFilter);
            }
        }
        return ret;
    }

    CESType_DataFilterCond _makeDataFilter(string fText, string tname, ref string extable)
    {
        CESType_DataFilterCond res = new CESType_DataFilterCond();
        if (string.IsNullOrEmpty(fText))
        {
            return res;
        }
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(fText);
        XmlElement xEl = xmlDoc.DocumentElement;

        // The root "op" attribute is the default logic for items without their own "logic"
        // attribute. An empty value falls back to "and".
        string andOr = xEl.GetAttribute("op");
        CESType_DataFilterCondItem tmpItem = null;
        string strRttid = "";
        string tName = "";
        string tRealName = "";
        string fldName = "";
        int rttid = 0;
        bool addtotables = false;
        int type = 0;
        bool isencrypt = false;
        foreach (XmlElement n in xEl.ChildNodes)
        {

            // Every element must carry a numeric rttId, even for types 1 and 2, because int.Parse
            // runs before the type is checked.
            rttid = int.Parse(Pubfunc.getNodeAttr(n, "rttId", ""));
            strRttid = Pubfunc.getNodeAttr(n, "rtfId", "");

            type = Pubfunc.getNodeAttr(n, "type", 0);
            isencrypt = false;
            // Type 1 names an ES_RepCase column and type 2 an ES_Workitem column directly through
            // rtfId. Type 0 resolves the template table and field by id and records whether the
            // field is encrypted.
            if (type > 0)
            {
                switch (type)
                {
                    case 1:
                        tRealName = "ES_RepCase";
                        fldName = strRttid;
                        break;
                    case 2:
                        tRealName = "ES_Workitem";
                        fldName = strRttid;
                        break;
                }
            }
            else
            {
                tRealName = mRtts.ItemById(rttid).RealName;
                fldName = mRtts.ItemById(rttid).Fields.ItemById(int.Parse(strRttid)).Name;
                isencrypt = mRtts.ItemById(rttid).Fields.ItemById(int.Parse(strRttid)).DataEncrypt;
            }
            // Only template fields from tables other than the main one are added to extable.
            // _GetDataFilter turns those tables into exists subqueries.
            addtotables = (type == 0 && tRealName != tname);
            if (tRealName == tname)
            {
                tName = MainTable.TableAlias;
            }
            else
            {
                if (!this.kp.ContainsKey(tRealName)) continue;   //不存在的字段必定是被授权过滤掉了
                tName = SubTable(tRealName).TableAlias;
            }

            if (addtotables)
            {
                Pubfunc.f_appItemToList(tRealName, ref extable, ",", false);
            }


            tmpItem = new CESType_DataFilterCondItem();
            tmpItem.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(n, "dataType", 0);
            tmpItem.op = Pubfunc.getNodeAttr(n, "op1", "=");
            tmpItem.TName = tName;
            tmpItem.FName = fldName;
            // For encrypted fields the value given for "=" and "like" is passed through
            // DBHelper.DataEncryptSM4 before comparison. Other operators keep the plain value.
            tmpItem.v = (tmpItem.op == "=" || tmpItem.op == "like") && isencrypt != false ? DBHelper.DataEncryptSM4(Pubfunc.getNodeAttr(n, "v1", "")) : Pubfunc.getNodeAttr(n, "v1", "");
            tmpItem.v1 = Pubfunc.getNodeAttr(n, "v2", "");
            tmpItem.DateValueType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(n, "itemData", 0);
            tmpItem.TRealName = tRealName;
            tmpItem.LeftBracket = Pubfunc.getNodeAttr(n, "leftBracket", "");
            tmpItem.RightBracket = Pubfunc.getNodeAttr(n, "rightBracket", "");
            tmpItem.Logic = Pubfunc.getNodeAttr(n, "logic", andOr == "" ? "and" : andOr);
            res.CondList.Add(tmpItem);

        }
        return res;
    }

    string _getFullHiddenFld(ESRtTable t)
    {
        string retHidden = "";
        for (int i = 0; i < t.Fields.Count; i++)
        {
            if (!t.Fields[i].Hidden && t.Fields[i].IsFindFld &&
                t.Fields[i].BaseType != CESEnum_BaseType.esBaseTypeLink &&
                t.Fields[i].BaseType != CESEnum_BaseType.esBaseTypePic)
            {
                Pubfunc.f_appItemToList(t.Fields[i].Name, ref retHidden, ",");
            }

        }

        return retHidden;
    }

    //把查找文本转换为对某表可查找字段的条件，多个词用空格分隔：模糊查找时词之间为and，精确查找(以=开头)时为or
    string _getLikeWhere(BOTable tbl, string likeStr, string likeFlds = "")
    {
        // Worked examples. "%ab c%" loses its outer % signs, is escaped and split into "ab" and
        // "c", and becomes "(cond(%ab%) and cond(%c%))". "=x y" becomes "(cond(=x) or cond(=y))".
        // "\"ab c\"" is searched as one phrase. An empty or all-space value returns "".
        if (string.IsNullOrEmpty(likeStr))
        {
            return "";
        }
        string res = "";
        string val = likeStr;
        bool useLike = true;
        if (val.StartsWith("="))
        {
            useLike = false;
            val = val.Substring(1);
        }
        if (useLike)
        {
            if (val.StartsWith("%") && val.EndsWith("%") && val != "%")
            {
                val = val.Substring(1, val.Length - 2);
            }
            // Like-mode text has "[", "%" and "_" bracketed, for example a_b becomes a[_]b, so
            // they match literally in SQL Server LIKE patterns. Exact-mode text is not escaped.
            val = val.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }
        bool quoted = false;
        if (val.StartsWith("\"") && val.EndsWith("\""))
        {
            quoted = true;
            val = val.Trim('"');
        }
        val = val.Trim();
        if (string.IsNullOrEmpty(val))
        {
            return "";
        }
        string[] words = val.Split(' ');
        // Quoted text and single words make one clause. Several words each make a clause, joined
        // with and in like mode or with or in exact mode.
        if (quoted || words.Length == 1)
        {
            val = useLike ? "%" + val + "%" : "=" + val;
            res = _getOneLikeClause(tbl, val, likeFlds);
        }
        else
        {
            string word;
            for (int i = 0; i < words.Length; i++)
            {
                word = words[i].Trim();
                if (string.IsNullOrEmpty(word))
                    continue;
                word = useLike ? "%" + word + "%" : "=" + word;
                Pubfunc.f_appItemToList(_getOneLikeClause(tbl, word, likeFlds), ref res, useLike ? " and " : " or ", false);
            }
            if (!string.IsNullOrEmpty(res))
            {
                res = "(" + res + ")";
            }
        }
        return res;
    }

    //针对一个查找值，在表的可查找字段上按字段类型构造条件，各字段之间为or
    string _getOneLikeClause(BOTable tbl, string likeVal, string likeFlds = "")
    {
        // Builds one OR group over the table's searchable columns for a single value. A leading
        // "=" means exact match, and a leading backslash before "=" or "\" is removed so that
        // character can be searched for.
        if (string.IsNullOrEmpty(likeVal))
        {
            return "";
        }
        bool useLike = true;
        if (likeVal.StartsWith("="))
        {
            useLike = false;
            likeVal = likeVal.Substring(1);
        }
        if (likeVal.StartsWith("\\=") || likeVal.StartsWith("\\\\"))
        {
            likeVal = likeVal.Substring(1);
        }
        // The list of searchable columns comes from FldNames. A table with none returns "".
        string flds = tbl.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, true, false, true, false, true);
        if (string.IsNullOrEmpty(flds))
        {
            return "";
        }
        cESParams np = new cESParams();
        string fldExpr = "";
        BOFld fld = null;
        string cond = "";
        string parName = "";
        int parCnt = 0;
        string fldKey = "";
        string fldShow;
        // The type checks run on the value without surrounding % signs. For example, "%12%" is
        // checked as "12", which counts as integer, number and text.
        string val = useLike ? likeVal.Trim('%') : likeVal;
        bool isDate = Pubfunc.IsDate(val);
        bool isNum = Pubfunc.IsNumeric(val);
        bool isInt = Pubfunc.IsInt(val);
        foreach (string f in flds.ToLower().Split(','))
        {
            fldKey = DBHelper._pureFldName(f);
            if (!tbl.Flds.ContainsKey(fldKey))
                continue;
            // When likeFlds is given, a column is searched only if "TableName.ShownName" occurs in
            // it as a substring, where ShownName is the alias or else the field name.
            if (!string.IsNullOrEmpty(likeFlds))
            {
                fldShow = string.IsNullOrEmpty(tbl.Flds[fldKey].FldAlias) ? tbl.Flds[fldKey].FldName : tbl.Flds[fldKey].FldAlias;
                if (!likeFlds.Contains(tbl.TableName + "." + fldShow))
                    continue;
            }
            fld = tbl.Flds[fldKey];
            //查找值与字段类型不符的不参与查找
            if (fld.DataType == ESDataTypes.esInt && !(isInt && val.Length <= fld.Len))
                continue;
            if (fld.DataType == ESDataTypes.esNumeric && !(isNum && val.Length <= fld.Len))
                continue;
            if (fld.DataType == ESDataTypes.esString && val.Length > fld.Len)
                continue;
            if (fld.DataType == ESDataTypes.esDateTime && !isDate)
                continue;

            // Parameters are numbered per call as <@COND_1>, <@COND_2> and so on, and are put into
            // the text by MakeSql below.
            parCnt++;
            parName = string.Format("<@COND_{0}>", parCnt);
            // A column whose expression is just its own name is written as alias.[name]. A
            // computed column uses its expression.
            fldExpr = DBHelper._pureFldName(fld.FldExpr) == fld.FldName ? tbl.TableAlias + ".[" + fld.FldName + "]" : fld.FldExpr;
            if (!string.IsNullOrEmpty(cond))
            {
                cond += " or ";
            }
            // Date and numeric columns compare by equality with the bare value, and encrypted text
            // compares by equality with the encrypted value. Other text uses like with the
            // %-wrapped value, or = in exact mode.
            if (fld.DataType == ESDataTypes.esDateTime || fld.DataType == ESDataTypes.esInt || fld.DataType == ESDataTypes.esNumeric)
            {
                cond += string.Format("{0} = {1}", fldExpr, parName);
                DBHelper.SetCol(ref np, parName, val, fld.DataType, false, null, false);
            }
            else if (fld.Encrypted)
            {
                cond += string.Format("{0} {1} {2}", fldExpr, "=", parName);
                DBHelper.SetCol(ref np, parName, DBHelper.DataEncryptSM4(val), ESDataTypes.esString, false, null, false);
            }
            else
            {
                cond += string.Format("{0} {1} {2}", fldExpr, useLike ? "like" : "=", parName);
                DBHelper.SetCol(ref np, parName, likeVal, ESDataTypes.esString, false, null, false);
            }
        }
        if (!string.IsNullOrEmpty(cond))
        {
            cond = "(" + SqlHelper.MakeSql(cond, np, m_oConnState.dbmsType) + ")";
        }
        return cond;
    }

    //按用户对模板的授权构造可读记录的子查询，whereDataPart返回对ES_RepCase的附加条件
    public string GetWhereForAllrcIdByUser_(ESRtTables rtts, string tname, int userId, ref string whereDataPart, bool forLargeRc = false)
    {
        // Turns the template's cmf rule XML into a query returning one row per readable RcId with
        // the rights columns u, d, e, p, lock, unlock and wfProc. whereDataPart receives the read
        // conditions joined with or. An empty cmf is reported as no read authority.
        if (!rtts.ContainsKey(tname))
            ThrowError("Error in GetWhereForAllrcIdByUser_: " + tname + " is not defined.");
        ESRtTable t = rtts.Item(tname);
        if (t.cmf == "")
            ThrowError(string.Format("User {0} has no authorities to read data from {1}", userId, tname));

        string cond = "";
        string aclSql = "";
        string oneSql = "";
        cRuleAgent ruleAgent = null;
        string sqlTpl = "";
        if (forLargeRc)
        {
            // The large-record template also joins the page placeholder (<<sql>>) as #onepagedt1,
            // which GetData removes when it needs only the record ids.
            sqlTpl = "select ES_RepCase.rcId,case {0} when 0 then 0 else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as u,case {3} when 0 then 0 else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as d,{4} as e,{5} as p,{6} as lock,{7} as unlock,{8} as wfProc from ES_RepCase, (<<sql>>) as #onepagedt1 where rtId=N'{9}' and state=1 and ES_RepCase.RcId=#onepagedt1._rcId";
        }
        else
        {
            sqlTpl = "select ES_RepCase.rcId,case {0} when 0 then 0 else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as u,case {3} when 0 then 0 else (case {1} when 0 then 1 else (case fillUser when {2} then 1 else 0 end) end) end as d,{4} as e,{5} as p,{6} as lock,{7} as unlock,{8} as wfProc from ES_RepCase where rtId=N'{9}' and state=1";
        }
        mXmlDoc.LoadXml(t.cmf);
        XmlElement root = mXmlDoc.DocumentElement;
        int upd = 0;
        int del = 0;
        int prt = 0;
        int exp = 0;
        int selfUpd = 0;
        CESEnum_TmpReadScope readScope = CESEnum_TmpReadScope.All;
        int sqlCnt = 0;
        string selfSql;
        foreach (XmlElement el in root.ChildNodes)
        {
            upd = Pubfunc.getNodeAttr(el, "u", 0);
            del = Pubfunc.getNodeAttr(el, "d", 0);
            prt = Pubfunc.getNodeAttr(el, "prt", 0);
            exp = Pubfunc.getNodeAttr(el, "export", 0);
            selfUpd = Pubfunc.getNodeAttr(el, "selfupd", 0);
            readScope = (CESEnum_TmpReadScope)Pubfunc.getNodeAttr(el, "readscope", 0);
            // u and d follow the same rule. A rule with the right set to 0 gives 0; otherwise,
            // with selfupd 0 it gives 1, and with selfupd set it gives 1 only on records filled by
            // this user. For example, u=1 and selfupd=1 for user 5 give 1 only where fillUser=5.
            // wfProc is 1 when rtts.coc is set.
            oneSql = string.Format(sqlTpl, upd, selfUpd, userId, del, exp, prt,
                Pubfunc.getNodeAttr(el, "lock", 0), Pubfunc.getNodeAttr(el, "unlock", 0), rtts.coc ? 1 : 0, t.RtId);
            // Data-based scopes are built by _getByDataWhere, which adds its own branches and
            // counts them. A single cRuleAgent is created and shared by all such rules.
            if (readScope == CESEnum_TmpReadScope.byData)
            {
                if (ruleAgent == null)
                {
                    ruleAgent = new cRuleAgent();
                    ruleAgent.Connect(m_oConnState, "", m_sLocalDbKey);
                    ruleAgent.InitForApp(t.RtId, userId, "", "", "", null, null, true);
                }
                _getByDataWhere(rtts, oneSql, Pubfunc.getNodeAttr(el, "byFlds", ""), userId, ruleAgent, Pubfunc.getNodeAttr(el, "expSpec", ""), ref aclSql, ref sqlCnt, ref cond);
                Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
            }
            else
            {
                switch (readScope)
                {
                    // The All scope adds " 1=1" to the conditions and leaves its branch
                    // unrestricted.
                    case CESEnum_TmpReadScope.All:
                        cond = " 1=1";
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        break;
                    case CESEnum_TmpReadScope.sameDept:
                        cond = string.Format(" exists(select 1 from ES_v_User where deptId=fillDept and userId={0})", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                    case CESEnum_TmpReadScope.sameOrg:
                        cond = string.Format(" exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and b.orgid = c.orgid and c.deptId = fillDept and a.userId = {0})", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                    case CESEnum_TmpReadScope.ownOrgAndSubDept:
                        cond = string.Format(" exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(N'.' + CAST(b.orgid as varchar) + N'.', (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                    case CESEnum_TmpReadScope.servingDeptAndSubDept:
                        cond = string.Format(" exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept union all select 1 from ES_Dept c where c.DeptId = fillDept and exists(select 1 from ES_v_UserRole_0 b  where b.UserId = {0} and c.Path like b.Path + N'%'))", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                    case CESEnum_TmpReadScope.servingDept:
                        cond = string.Format(" exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept)", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                    case CESEnum_TmpReadScope.servingOrg:
                        cond = string.Format(" exists (select 1 from ES_v_UserRole_0 b, ES_v_DeptOrg_1 d, ES_v_DeptOrg_1 e where b.UserId = {0} and b.deptId = d.DeptId and d.orgId = e.orgId and e.deptId = fillDept)", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                    // The Self scope keeps the unrestricted branch in selfSql, so the
                    // participation and subordinate options each add another union branch with
                    // their own condition instead of narrowing the fillUser branch.
                    case CESEnum_TmpReadScope.Self:
                        selfSql = oneSql;
                        cond = string.Format(" fillUser = {0}", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        //参与过流程的记录
                        if (Pubfunc.getNodeAttr(el, "partInProc", 0) == 1)
                        {
                            cond = string.Format(" exists (select 1 from ES_workItem a where a.rcId =ES_RepCase.rcId and a.ComBy = {0} and a.wiType <= 2)", userId);
                            Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                            Pubfunc.f_appItemToList(selfSql + " and " + cond, ref oneSql, " union all ", false);
                            sqlCnt++;
                        }
                        //下属填报的记录
                        if (Pubfunc.getNodeAttr(el, "fillBySub", 0) == 1)
                        {
                            // Subordinates are listed from ES_v_UserMgr for this manager. If the
                            // list query fails, an exists subquery is used; if it returns no rows,
                            // "fillUser in (0)" is used.
                            ESUserRepo userRepo = new ESUserRepo();
                            userRepo.Connect(m_oDba);
                            BOTable mgrTable = userRepo.SubTable("ES_v_UserMgr");
                            mgrTable.ClearFilter();
                            mgrTable.SetFilter("mgrId", userId, "=");
                            if (mgrTable.GetList(true, "", "", false, 0, false))
                            {
                                if (mgrTable.RecordNum > 0)
                                {
                                    cond = "fillUser in (" + mgrTable.LinkFldValue("UserId", "", ",") + ")";
                                }
                                else
                                {
                                    cond = "fillUser in (0)";
                                }
                            }
                            else
                            {
                                cond = string.Format(" exists (select 1 from ES_v_UserMgr where mgrId = {0} and userId = fillUser)", userId);
                            }
                            Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                            Pubfunc.f_appItemToList(selfSql + " and " + cond, ref oneSql, " union all ", false);
                            sqlCnt++;
                        }
                        break;
                    case CESEnum_TmpReadScope.sameRole:
                        cond = string.Format(" exists (select 1 from ES_UserRole ur, ES_UserRole ur1 where ur1.UserId = fillUser and ur.RoleId = ur1.RoleId and ur.UserId = {0}) ", userId);
                        Pubfunc.f_appItemToList(cond, ref whereDataPart, " or ", false);
                        oneSql = oneSql + " and " + cond;
                        break;
                }
                Pubfunc.f_appItemToList(oneSql, ref aclSql, " union all ", false);
                sqlCnt++;
            }
        }
        // With several branches the rights are combined per RcId by taking the largest value of
        // each flag. With one branch, " distinct " is inserted right after "select" (index 6) to
        // drop duplicate ids. With no rule elements aclSql stays empty and Insert(6, ...) throws.
        if (sqlCnt > 1)
        {
            aclSql = "select a.RcId,max(a.u) as u,max(a.d) as d,max(a.e) as e,max(a.p) as p,max(a.lock) as lock, max(a.unlock) as unlock,max(a.wfProc) as wfProc from (" + aclSql + ") a group by a.RcId";
        }
        else
        {
            aclSql = aclSql.Insert(6, " distinct ");
        }
        return aclSql;
    }

    //按数据授权(字段值为本人、本部门、本组织、下属或查询表达式)构造子查询与条件
    void _getByDataWhere(ESRtTables rtts, string baseSql, string byFlds, int userId, cRuleAgent ruleAgent, string expSpec,
        ref string aclSql, ref int sqlCnt, ref string cond)
    {
        // byFlds is a comma list of "fieldId:type" items, for example "12:0,15:3" gives two
        // branches. Each item appends one union branch to aclSql and one condition to cond, and
        // the conditions are joined with or.
        string oneSql = baseSql;
        ESRtField f = null;
        string qrySql = "";
        cESParams np = new cESParams();
        string[] items = byFlds.Split(',');
        int idx = 0;
        int fldId = 0;
        int byType = 0;
        string oneCond = "";
        string allCond = "";
        for (int i = 0; i < items.Length; i++)
        {
            oneSql = baseSql;
            idx = items[i].IndexOf(':');
            fldId = int.Parse(items[i].Substring(0, idx));
            byType = int.Parse(items[i].Substring(idx + 1));
            // Every type except 4 needs the field to exist in rtts; otherwise ThrowError(36200) is
            // called.
            if (byType != 4)
            {
                f = rtts.FindFld(fldId);
                if (f == null)
                    ThrowError(36200);
            }
            switch (byType)
            {
                // Type 0 matches the field to the user's name, type 1 to the user's department
                // full name, type 2 to the organisation full name of the user's department, and
                // type 3 to the name of any user this user manages.
                case 0:
                    oneCond = "exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId={2})";
                    oneSql = string.Format(oneSql + " and " + oneCond, f.DtName, f.RealName, userId);
                    oneCond = string.Format(oneCond, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(oneCond, ref allCond, " or ", false);
                    break;
                case 1:
                    oneCond = "exists (select 1 from {0} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.DeptFullName and u.UserId={2})";
                    oneSql = string.Format(oneSql + " and " + oneCond, f.DtName, f.RealName, userId);
                    oneCond = string.Format(oneCond, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(oneCond, ref allCond, " or ", false);
                    break;
                case 2:
                    oneCond = "exists (select 1 from {0} dt,ES_v_User u,ES_v_DeptOrg_1 d where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=d.OrgFullName and d.DeptId=u.DeptId and u.UserId={2})";
                    oneSql = string.Format(oneSql + " and " + oneCond, f.DtName, f.RealName, userId);
                    oneCond = string.Format(oneCond, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(oneCond, ref allCond, " or ", false);
                    break;
                case 3:
                    oneCond = "exists (select 1 from {0} dt,ES_v_User u,ES_v_UserMgr m where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{1}=u.UserName and u.UserId=m.UserId and m.MgrId={2})";
                    oneSql = string.Format(oneSql + " and " + oneCond, f.DtName, f.RealName, userId);
                    oneCond = string.Format(oneCond, f.DtName, f.RealName, userId);
                    Pubfunc.f_appItemToList(oneCond, ref allCond, " or ", false);
                    break;
                // Type 4 turns expSpec into a query through ruleAgent.aip and keeps records whose
                // id that query returns. An empty expSpec makes the method return at once.
                case 4:
                    if (expSpec == "")
                        return;
                    qrySql = "";
                    np.Clear();
                    ruleAgent.aip(expSpec, ref qrySql, ref np, false, false, true, null, Enum_RuleType.eRuleQry);
                    oneCond = "exists (select 1 from ({0}) a where a.ExcelServerRcId=ES_RepCase.RcId)";
                    oneSql = SqlHelper.MakeSql(string.Format(oneSql + " and " + oneCond, qrySql), np, m_oConnState.dbmsType);
                    oneCond = SqlHelper.MakeSql(string.Format(oneCond, qrySql), np, m_oConnState.dbmsType);
                    Pubfunc.f_appItemToList(oneCond, ref allCond, " or ", false);
                    break;
            }
            Pubfunc.f_appItemToList(oneSql, ref aclSql, " union all ", false);
            sqlCnt++;
        }
        cond = allCond;
    }

    //构造分组树的查询语句
    string _getGrpSql(ESRtTable t, int userId, string hiddenFlds, int withFlow, int tId, string filter = "", ESRtTables rtts = null)
    {
        // Builds the distinct values of the visible group fields, aliased F<id>, for the group
        // tree. Group fields whose id is in hiddenFlds are left out, and if none remain it returns
        // "". withFlow selects the data set: -1 all records, 0 records the user may read, 1 to-do
        // items, 2 done items. Any other value returns "".
        string selFlds = "";
        string ordFlds = "";
        foreach (ESRtField f in t.GrpFields)
        {
            if (!Pubfunc.f_itemExists(f.Id.ToString(), hiddenFlds, ","))
            {
                Pubfunc.f_appItemToList(string.Format("tt.{0} as F{1}", f.RealName, f.Id), ref selFlds, ",", false);
                // Each group field orders by its alias, descending when GrpOrdType is descending,
                // for example "F3,F8 desc".
                Pubfunc.f_appItemToList(string.Format("F{0}{1}", f.Id, f.GrpOrdType == CESEnum_OrdType.eOrderByDesc ? " desc" : ""), ref ordFlds, ",", false);
            }
        }
        if (string.IsNullOrEmpty(selFlds))
        {
            return "";
        }
        string fromPart = string.Format("{0} tt,ES_RepCase _rc", t.RefName);
        string wherePart = string.Format("tt.ExcelServerRcId=_rc.RcId and _rc.RtId='{0}'", t.RtId);
        string sql = "";
        switch (withFlow)
        {
            case -1:
                sql = string.Format("select distinct {0} from {1} where {2}", selFlds, fromPart, wherePart);
                if (!string.IsNullOrEmpty(ordFlds))
                {
                    sql = sql + " order by " + ordFlds;
                }
                break;
            case 0:
                {
                    // mRtts is replaced with the passed tables, or loaded when null, before the
                    // access rules are read.
                    _initRtts(rtts, t.RtId, userId, null);
                    string aclWhere = "";
                    string aclSql = GetWhereForAllrcIdByUser_(mRtts, t.Name, userId, ref aclWhere, false);
                    // A single read condition is placed inline against _rc. Otherwise the access
                    // subquery is cross-joined as #t_subQryRcId and matched on RcId, the same
                    // choice GetData makes.
                    if (!string.IsNullOrEmpty(aclWhere) && !aclWhere.Contains(" or "))
                    {
                        aclWhere = aclWhere.Replace("=ES_RepCase.", "=_rc.");
                        wherePart = wherePart + " and (" + aclWhere + ")";
                    }
                    else
                    {
                        fromPart += string.Format(",({0}) as #t_subQryRcId", aclSql);
                        Pubfunc.f_appItemToList("_rc.RcId=#t_subQryRcId.RcId", ref wherePart, " and ", false);
                    }
                    sql = string.Format("select distinct {0} from {1} where {2}", selFlds, fromPart, wherePart);
                    if (!string.IsNullOrEmpty(ordFlds))
                    {
                        sql = sql + " order by " + ordFlds;
                    }
                    break;
                }
            case 1:
                {
                    // To-do groups union snapshot rows of this task's work items that the user
                    // saved, with first items in the user's to-do, and live rows of pending items
                    // in the user's to-do. This union is not distinct.
                    string fromWi = string.Format("[{0}_wi] as tt, ES_WorkItem wi, ES_RepCase _rc", t.Name);
                    string whereWi = wherePart + " and wi.rcId=_rc.rcId and wi.tId={0} and ((wi.state={1} and wi.state1={2} and wi.comBy={3}) or (wi.state={1} and wi.state1={4} and wi.isFirst=1 and exists (select 1 from ES_Witodo a where a.wiId=wi.wiId and a.userId={3}))) and tt.ExcelServerWiId=wi.wiId";
                    whereWi = string.Format(whereWi, tId, 0, 1, userId, 0);
                    string fromTodo = string.Format("{0} as tt, ES_WorkItem wi, ES_RepCase _rc", t.RefName);
                    string whereTodo = wherePart + " and wi.rcId=_rc.rcId and wi.tId={0} and wi.state={1} and wi.state1<>{2} and tt.ExcelServerRcId=wi.rcId and exists (select 1 from ES_Witodo a where a.wiId=wi.wiId and a.userId={3})";
                    whereTodo = string.Format(whereTodo, tId, 0, 1, userId);
                    sql = string.Format("select {0} from {1} where {2} union all select {0} from {3} where {4}", selFlds, fromWi, whereWi, fromTodo, whereTodo);
                    if (!string.IsNullOrEmpty(ordFlds))
                    {
                        sql = sql + " order by " + ordFlds;
                    }
                    break;
                }
            case 2:
                fromPart = string.Format("[{0}_wi] as tt, ES_WorkItem wi, ES_RepCase _rc", t.Name);
                wherePart += " and wi.rcId=_rc.rcId and wi.tId={0} and wi.state={1} and tt.ExcelServerWiId=wi.wiId and wi.comBy={2}";
                wherePart = string.Format(wherePart, tId, 2, userId);
                if (!string.IsNullOrEmpty(filter))
                {
                    // The filter is "from,to" on the completion date, and either side may be
                    // empty. For example, ",X" only sets an upper bound. Quotes in each bound are
                    // doubled.
                    string[] dates = filter.Split(',');
                    if (dates.Length > 0 && dates[0] != "")
                    {
                        wherePart += string.Format(" and wi.comDate>='{0}'", dates[0].Replace("'", "''"));
                    }
                    if (dates.Length > 1 && dates[1] != "")
                    {
                        wherePart += string.Format(" and wi.comDate<='{0}'", dates[1].Replace("'", "''"));
                    }
                }
                sql = string.Format("select distinct {0} from {1} where {2}", selFlds, fromPart, wherePart);
                if (!string.IsNullOrEmpty(ordFlds))
                {
                    sql = sql + " order by " + ordFlds;
                }
                break;
        }
        return sql;
    }

    string _getGrpSql(ESRtTables rtts, int userId, string hiddenFlds, int withFlow, int tId, string filter = "")
    {
        // Uses the first table in the collection and passes no rtts, so the access branch
        // (withFlow 0) loads the tables again through _initRtts.
        ESRtTable t = rtts[0];
        return _getGrpSql(t, userId, hiddenFlds, withFlow, tId, filter, null);
    }

    public IESRecordset GetGrpTree(ESRtTable t, int userId, int withFlow = 0, int tId = 0, string filter = "", ESRtTables rtts = null)
    {
        try
        {
            // A table without group fields, or with every group field hidden, returns null without
            // querying. Errors are reported through SetErr and also return null.
            if (!t.HasGrp)
            {
                return null;
            }
            string hiddenFlds = t.HiddenFlds;
            string sql = _getGrpSql(t, userId, hiddenFlds, withFlow, tId, filter, rtts);
            if (string.IsNullOrEmpty(sql))
            {
                return null;
            }
            cESParams np = new cESParams();
            IESRecordset rs = m_oDba.CommitQuery(sql, np, null, false, null, false, false);
            return rs;
        }
        catch (Exception ee)
        {
            SetErr("Error in cGetData.GetGrpTree: " + ee.Message);
            return null;
        }
    }

    public IESRecordset GetGrpTree(ESRtTables rtts, int userId, int withFlow = 0, int tId = 0, string filter = "")
    {
        try
        {
            // Same flow as the other overload, but the table is taken as rtts[0] of the
            // collection.
            ESRtTable t = rtts[0];
            if (!t.HasGrp)
            {
                return null;
            }
            string hiddenFlds = t.HiddenFlds;
            string sql = _getGrpSql(rtts, userId, hiddenFlds, withFlow, tId, filter);
            if (string.IsNullOrEmpty(sql))
            {
                return null;
            }
            cESParams np = new cESParams();
            IESRecordset rs = m_oDba.CommitQuery(sql, np, null, false, null, false, false);
            return rs;
        }
        catch (Exception ee)
        {
            SetErr("Error in cGetData.GetGrpTree: " + ee.Message);
            return null;
        }
    }

    public IESRecordset GetRcData(string rcId)
    {
        // Returns every ES_RepCase column for one record, with the id bound as the first
        // positional parameter.
        string sql = "select * from ES_RepCase where rcId=?";
        cESParams np = new cESParams();
        np.SetText(0, "rcId", rcId, false, false, null);
        IESRecordset rs = m_oDba.ExecQuery(sql, np, null);
        return rs;
    }

    public IESRecordset GetWorkItemData(string rcId)
    {
        // Returns every ES_WorkItem row for one record, which can be several work items, with the
        // id bound as a parameter.
        string sql = "select * from ES_WorkItem where rcId=?";
        cESParams np = new cESParams();
        np.SetText(0, "rcId", rcId, false, false, null);
        IESRecordset rs = m_oDba.ExecQuery(sql, np, null);
        return rs;
    }
}
