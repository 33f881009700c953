/*
 * Maintains and queries rows that link objects to the things that reference them, through the
 * BOSet base with ES_DataRef as the main table and ES_v_DataRef as its view. SetDataRef_ rewrites
 * every link of one reference inside a transaction: it deletes the old rows, then adds one row per
 * comma-separated object id. CheckNoRef and GetRefList_ filter the same data by object ids, and
 * the remaining methods run raw SQL over the view through an IDBAccessor supplied by the caller.
 * The helpers share MainTable's row buffer and filters, so most entry points clear values or
 * filters first. Failures surface either as ESProgException or as SetErr plus a false or null
 * result.
 */
using ObraVan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;

internal class ESDataRef : BOSet
{
    /// <summary>
    /// The constructor calls Init_, so the field definitions exist before any method touches
    /// MainTable.
    /// </summary>
    public ESDataRef()
	{
        Init_();
    }
    protected override void Init_()
    {
        // Fields are registered with the types read back in GetRefList_. RefId and MainRefId are
        // strings of length 20 while ObjId is an integer, so object ids passed in as text must
        // parse as int.
        SetMainTable("ES_DataRef", "ES_v_DataRef", "", "", "", "");

        AddFldInMain("ObjType", ESDataTypes.otInt);
        AddFldInMain("ObjId", ESDataTypes.otInt);
        AddFldInMain("RefType", ESDataTypes.otInt);
        AddFldInMain("RefId", ESDataTypes.otString, "", "", 20);
        AddFldInMain("MainRefId", ESDataTypes.otString, "", "", 20);
        AddFldInMain("UpdTime", ESDataTypes.otDateTime, "", "", 0, false);
        #region 数据表
        // The sub table over ES_v_DataRef_1 repeats the key columns and is only read, by
        // CheckNoRef when isRefInTableForm is true.
        AddSubTable("ES_v_DataRef_1");
        AddFldInSub("ES_v_DataRef_1", "ObjType", ESDataTypes.otInt, "", "", 0, true, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_v_DataRef_1", "ObjId", ESDataTypes.otInt, "", "", 0, true, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_v_DataRef_1", "RefType", ESDataTypes.otInt, "", "", 0, true, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_v_DataRef_1", "RefId", ESDataTypes.otString, "", "", 20, true, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_v_DataRef_1", "MainRefId", ESDataTypes.otString, "", "", 20, true, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        #endregion
    }

    /// <summary>
    /// Fills the main table's row buffer with one row per comma-separated id, all sharing the same
    /// reference and object type. For example, objId "3,5" gives rows 0 and 1 with ObjId 3 and 5.
    /// The buffer is cleared first, so rows from an earlier call are not saved again, and an empty
    /// refId or objId leaves it empty.
    /// </summary>
    private void SetObjList(Enum_DataRef_RefType refType, string refId, Enum_DataRef_ObjType objType, string objId, string mainRefId="")
    {
        MainTable.ClearValues();
        if (string.IsNullOrEmpty(refId) || string.IsNullOrEmpty(objId))
            return;

        string[] objIds = objId.Split(',');
        for (int i = 0; i < objIds.Length; i++)
        {
            MainTable.SetFldValue("ObjType", (int)objType, i);
            // int.Parse throws on a blank or non-numeric token such as the middle one in "3,,5",
            // and the exception passes up to the caller.
            MainTable.SetFldValue("ObjId", int.Parse(objIds[i]), i);
            MainTable.SetFldValue("RefType", (int)refType, i);
            MainTable.SetFldValue("RefId", refId, i);
            MainTable.SetFldValue("MainRefId", mainRefId, i);
        }
    }
    /// <summary>
    /// Deletes every stored link of refType that matches refId and/or mainRefId; when both are
    /// given, both must match.
    /// </summary>
    private void DelObjList(Enum_DataRef_RefType refType, string refId, string mainRefId = "")
    {
        // With neither key the filter would be RefType alone, which would remove all links of that
        // type, so the call does nothing instead.
        if (string.IsNullOrEmpty(refId) && string.IsNullOrEmpty(mainRefId))
            return;

        // Filters left from earlier queries on MainTable are dropped so they cannot narrow or
        // widen the delete.
        MainTable.ClearFilter();
        MainTable.SetFilter("RefType", (int)refType);
        if (!string.IsNullOrEmpty(refId))
            MainTable.SetFilter("RefId", refId);
        if (!string.IsNullOrEmpty(mainRefId))
            MainTable.SetFilter("MainRefId", mainRefId);
        // A failed delete throws, so SetDataRef_ stops before adding rows on top of old ones.
        if (!Delete(true, false, true))
        {
            throw new ESProgException(MainTable.ErrDescription);
        }
    }
    /// <summary>
    /// Writes the rows built by SetObjList to the database; a failure throws with the table's error
    /// text.
    /// </summary>
    private void AddObjList(Enum_DataRef_RefType refType, string refId, Enum_DataRef_ObjType objType, string objId, string mainRefId = "")
    {
        if (string.IsNullOrEmpty(refId) || string.IsNullOrEmpty(objId))
            return;

        SetObjList(refType, refId, objType, objId,mainRefId);

        if (!MainTable.Add2DB(-1, "", false, -1))
        {
            throw new ESProgException(MainTable.ErrDescription); 
        }
    }

    /// <summary>
    /// 保存数据表关联关系
    /// </summary>
    /// <param name="refType"></param>
    /// <param name="refId"></param>
    /// <param name="dataTableRT"></param>
    /// <param name="dataTableRF"></param>
    /// <param name="dataTableDT"></param>
    /// <param name="dataTableDF"></param>
    /// <returns></returns>
    public bool SetDataRef_(Enum_DataRef_RefType refType, string refId, string dataTableRT = ""
        , string dataTableRF = "", string dataTableDT = "", string dataTableDF = "", string mainRefId="")
    {
        // boInt is passed by reference to BeginTrans and CommitTrans and then handed to EndTrans
        // in finally, which runs after both the commit and a caught error.
        bool boInt = false;
        try
        {
            BeginTrans(ref boInt);

            #region 清空
            // Old links are removed before new ones are added, so the result replaces what was
            // stored rather than merging with it. Example: refId "R1" with dataTableRT "3,5" and
            // the other lists empty leaves exactly two rows, ObjType eObjIsRT with ObjId 3 and 5.
            // If refId is empty but mainRefId is set, links are deleted by mainRefId and none are
            // added, because AddObjList returns on an empty refId.
            DelObjList(refType, refId, mainRefId);
            #endregion

            #region 追加
            // Each of the four lists is stored under its own ObjType, and empty lists are skipped.
            if (!string.IsNullOrEmpty(dataTableRT))
                AddObjList(refType, refId, Enum_DataRef_ObjType.eObjIsRT, dataTableRT, mainRefId);
            if (!string.IsNullOrEmpty(dataTableRF))
                AddObjList(refType, refId, Enum_DataRef_ObjType.eObjIsRF, dataTableRF, mainRefId);
            if (!string.IsNullOrEmpty(dataTableDT))
                AddObjList(refType, refId, Enum_DataRef_ObjType.eObjIsDT, dataTableDT, mainRefId);
            if (!string.IsNullOrEmpty(dataTableDF))
                AddObjList(refType, refId, Enum_DataRef_ObjType.eObjIsDF, dataTableDF, mainRefId);
            #endregion

            // The result is whatever CommitTrans reports.
            return CommitTrans(ref boInt);
        }
        catch (Exception exp)
        {
            // Any exception, including a parse error on an id or an ESProgException from a helper,
            // is recorded through SetErr and reported as false.
            SetErr("Error in ESDataRef.SetDataRef: " + exp.Message, CESEnum_ErrType.Customed
                , "");
            return false;
        }
        finally
        {
            EndTrans(boInt);
        }
    }

    /// <summary>
    /// 检查数据表是否被引用
    /// </summary>
    /// <param name="objType"></param>
    /// <param name="objId"></param>
    /// <param name="isRefInTableForm"></param>
    /// <returns>true无引用</returns>
    internal bool CheckNoRef(Enum_DataRef_ObjType objType, string objId, bool isRefInTableForm = false, bool excludeMenu=false)
    {
        // Returns true when no stored link points at any of the given objects. An empty id list
        // counts as unreferenced without querying.
        if (string.IsNullOrEmpty(objId))
            return true;

        // Both the row buffer and the filters are reset so earlier results or filters cannot
        // affect the count.
        ClearValuesAndFilter();
        BOTable table = null;
        // isRefInTableForm switches the query to the ES_v_DataRef_1 sub table; otherwise the main
        // table is searched.
        if (isRefInTableForm)
            table = SubTable("ES_v_DataRef_1");
        else
            table = MainTable;

        table.SetFilter("ObjType", (int)objType);
        string[] objIds = objId.Split(',');
        // The first id opens an "in" filter and the loop below appends the rest, so "3,5" matches
        // ObjId in (3, 5). A non-numeric id throws here and is not caught in this method.
        table.SetFilter("ObjId", int.Parse(objIds[0]), "in");
        if (excludeMenu)
        {
            // With excludeMenu, links whose RefType is 25 or 26 are left out of the count.
            table.SetFilter("RefType", 25, "not in");
            table.AddValue2Filter("RefType", 26);
        }
        for (int i = 1; i < objIds.Length; i++)
            table.AddValue2Filter("ObjId", int.Parse(objIds[i]));

        if (!table.GetList(false,"RefId", "", false, 0))
            throw new ESProgException(table.ErrDescription);
        // Only the number of rows matters; a failed query throws rather than returning false.
        return table.RecordNum==0;
    }
    #region GetDataRefList
    internal IDataRefList GetRefList_(Enum_DataRef_RefType refType, string strDataTableRT
        ,string strDataTableRF
        , string strDataTableDT
        , string strDataTableDF)
    {
        try
        {
            // Values are cleared once here, then GetList_ runs for each of the four id lists with
            // isOR true. A list that is empty skips its query.
            ClearValues();

            GetList_(refType, Enum_DataRef_ObjType.eObjIsDT, strDataTableRT, true);
            GetList_(refType, Enum_DataRef_ObjType.eObjIsDF, strDataTableRF, true);
            GetList_(refType, Enum_DataRef_ObjType.eObjIsRT, strDataTableDT, true);
            GetList_(refType, Enum_DataRef_ObjType.eObjIsRF, strDataTableDF, true);

            IDataRefList list = new IDataRefList();
            IDataRef item = null;
            // Each record's five columns are copied in record order. The enum casts take the
            // stored integers as they are, without range checks.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = new IDataRef();
                item.ObjType = (Enum_DataRef_ObjType)MainTable.GetFldValue<int>("ObjType", i);
                item.ObjId = MainTable.GetFldValue<int>("ObjId", i);
                item.RefType = (Enum_DataRef_RefType)MainTable.GetFldValue<int>("RefType", i);
                item.RefId = MainTable.GetFldValue<string>("RefId", i);
                item.MainRefId = MainTable.GetFldValue<string>("MainRefId", i);
                list.Add(item);
            }
            return list;
        }
        catch (Exception exp)
        {
            // An error from any GetList_ call is recorded through SetErr, and the method returns
            // null instead of a partial list.
            SetErr("Error in ESDataRef.GetRefList: " + exp.Message, CESEnum_ErrType.Customed
                , "");
            return null;
        }
    }

    /// <summary>
    /// Sets the RefType, ObjType and ObjId-in filters on MainTable and runs GetList. The ObjId
    /// filter is built the same way as in CheckNoRef, and a failed query throws ESProgException
    /// with the set's error text.
    /// </summary>
    private void GetList_(Enum_DataRef_RefType refType, Enum_DataRef_ObjType objType, string objId, bool isOR=true)
    {
        // An empty id list returns without changing filters or querying.
        if (string.IsNullOrEmpty(objId))
            return;

        MainTable.SetFilter("RefType", (int)refType);
        MainTable.SetFilter("ObjType", (int)objType);

        string[] objIds = objId.Split(',');
        MainTable.SetFilter("ObjId", int.Parse(objIds[0]), "in");

        for (int i = 1; i < objIds.Length; i++)
            MainTable.AddValue2Filter("ObjId", int.Parse(objIds[i]));

        if (!GetList(true, isOR))
            throw new ESProgException(ErrDescription); 
    }
    #endregion

    #region 业务相关操作
    /// <summary>
    /// Reduces a comma-separated id list to integers only, because GetUsedByInfo pastes the result
    /// into SQL text. Tokens are trimmed, kept only if int.TryParse accepts them, and rewritten
    /// from the parsed value, so " 3, x,07" becomes "3,7". Null or empty input gives an empty
    /// string.
    /// </summary>
    private static string ToIdList(string ids)
    {
        if (string.IsNullOrEmpty(ids))
            return "";
        List<string> list = new List<string>();
        foreach (string s in ids.Split(','))
        {
            int id;
            if (int.TryParse(s.Trim(), out id))
                list.Add(id.ToString());
        }
        return string.Join(",", list.ToArray());
    }

    internal IESRecordset GetUsedByInfo(IDBAccessor pDBAccessor, string objId,bool isRT)
    {
        string strSql = "";
        #region 组织查询
        string pStrOpTableName = "";
        string pStrLinkAlias = "";
        // objId is split at ":" into two id lists. The first is matched against the object type
        // chosen by isRT and the second against the other object type in the query.
        Pubfunc.SplitStr(objId, ":", ref pStrOpTableName, ref pStrLinkAlias);
        pStrOpTableName = ToIdList(pStrOpTableName);
        pStrLinkAlias = ToIdList(pStrLinkAlias);
        // The CASE turns each RefType into a label supplied as a parameter. The slots {0} to {3}
        // are filled by string.Format below with two object types and the two cleaned id lists.
        strSql = @"select distinct RtName,ObjName,RefType,RefTypeName= case RefType when 1 then ?
                           when 2 then ?
                           when 3 then ?
                           when 4 then ?
                           when 5 then ?
                           when 6 then ?
                           when 7 then ?
                           when 8 then ?
                           when 9 then ?
                           when 10 then ?
                           when 11 then ?
                           when 12 then ?
                           when 13 then ?
                           when 14 then ?
                           when 15 then ?
                           when 16 then ?
                           when 17 then ?
                           when 18 then ?
                           when 19 then ?
                           when 20 then ?
                           when 21 then ?
                           when 22 then ?
                           when 24 then ?
                           when 25 then ?
                           when 26 then ?
                           when 27 then ?
                           when 28 then ?
                           when 29 then ?
                           when 30 then ?
                           when 31 then ?
                           when 32 then ?
                           when 33 then ?
           end ,u.UserName ,RefId from ES_v_DataRef  left join ES_User u on ES_v_DataRef.CreUId = u.UserId  where ((objType={0} and objId in ({1})) or (objType={2} and objId in ({3}))) order by RefType";
        // isRT selects which pair of object types the two id lists are compared with.
        if (isRT)
            strSql = string.Format(strSql, (int)Enum_DataRef_ObjType.eObjIsRT, pStrOpTableName, (int)Enum_DataRef_ObjType.eObjIsMenu, pStrLinkAlias);
        else
            strSql = string.Format(strSql, (int)Enum_DataRef_ObjType.eObjIsRF, pStrOpTableName, 2, pStrLinkAlias);
        #endregion
        cESParams lParam = new cESParams();
        // The ? placeholders carry no names in the SQL, so values are matched by the order they
        // are added. The loop covers RefType 1 to 16 with message numbers 24118 to 24133, and the
        // lines after it add 17 to 33 in WHEN order. A new WHEN branch needs a value added at the
        // same position.
        for (int i = 1; i <= 16; i++)
            DBHelper.SetCol(ref lParam, "refType" + i.ToString(), GetErrMsg(24117 + i), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType17", GetErrMsg(24137), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType18", GetErrMsg(24138), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType19", GetErrMsg(24139), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType20", GetErrMsg(24140), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType21", GetErrMsg(24141), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType22", GetErrMsg(24142), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType24", GetErrMsg(24144), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType25", GetErrMsg(24145), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType26", GetErrMsg(24146), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType27", GetErrMsg(24147), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType28", GetErrMsg(24148), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType29", GetErrMsg(24150), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType30", GetErrMsg(24151), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType31", em.gby("24152","重存任务条件"), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType32", em.gby("24153", "定时数据初始化条件"), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType33", em.gby("R24154", "附加字段"), ESDataTypes.otString);
        // Rows are distinct and ordered by RefType. The user name comes through a left join, so
        // links without a matching ES_User row still appear, with a null name.
        IESRecordset recordSet = pDBAccessor.ExecQuery(strSql, lParam);
        return recordSet;
    }

    internal IESRecordset GetFormInfo(IDBAccessor pDBAccessor)
    {
        string strSql = "";
        #region 组织查询
        // Lists links with objType 1 whose object is a data table flagged IsView = 1, with its
        // table name and creator, sorted by table name. This CASE stops at RefType 22, so any
        // other type gets a null label.
        strSql = @"select distinct RtName,ObjName,RefType,RefTypeName= case RefType when 1 then ?
                           when 2 then ?
                           when 3 then ?
                           when 4 then ?
                           when 5 then ?
                           when 6 then ?
                           when 7 then ?
                           when 8 then ?
                           when 9 then ?
                           when 10 then ?
                           when 11 then ?
                           when 12 then ?
                           when 13 then ?
                           when 14 then ?
                           when 15 then ?
                           when 16 then ?
                           when 17 then ?
                           when 18 then ?
                           when 19 then ?
                           when 20 then ?
                           when 21 then ?
                           when 22 then ?
           end ,ES_User.UserName,ES_v_DataTable.DtName  from ES_v_DataRef  left join ES_User on ES_v_DataRef.CreUId = ES_User.UserId  left join ES_v_DataTable on ES_v_DataRef.objId = ES_v_DataTable.DtId  where objType=1 and ES_v_DataTable.IsView = 1  order by ES_v_DataTable.DtName ";
        #endregion
        cESParams lParam = new cESParams();
        // Only labels for RefType 1 to 22 are bound, matching the 22 placeholders in this query.
        for (int i = 1; i <= 16; i++)
            DBHelper.SetCol(ref lParam, "refType" + i.ToString(), GetErrMsg(24117 + i), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType17", GetErrMsg(24137), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType18", GetErrMsg(24138), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType19", GetErrMsg(24139), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType20", GetErrMsg(24140), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType21", GetErrMsg(24141), ESDataTypes.otString);
        DBHelper.SetCol(ref lParam, "refType22", GetErrMsg(24142), ESDataTypes.otString);
        IESRecordset recordSet = pDBAccessor.ExecQuery(strSql, lParam);
        return recordSet;
    }

    /// <summary>
    /// 查询 # 未添加视图#
    /// </summary>
    /// <param name="pDBAccessor"></param>
    /// <returns></returns>
    internal IESRecordset GetViewEmptyInfo(IDBAccessor pDBAccessor)
    {
        string strSql = "";
        #region 组织查询
        // Returns the views in ES_v_View that have no link with objType 1. The subquery placed
        // into {0} refers to the outer alias v, so NOT EXISTS is checked for each view row.
        strSql = @"select DtId,DtName,ClassFullName,UpdTime from ES_v_View v where not exists ({0}) order by v.DtId";
        string strSql0 = @"select distinct DtId from ES_v_DataRef  left join ES_v_DataTable on ES_v_DataRef.objId = ES_v_DataTable.DtId  where objType=1 and ES_v_DataTable.IsView = 1  and v.dtid = ES_v_DataTable.DtId ";
        strSql = string.Format(strSql, strSql0);
        #endregion
        // The query has no placeholders, so an empty parameter set is passed.
        cESParams lParam = new cESParams();
        IESRecordset recordSet = pDBAccessor.ExecQuery(strSql, lParam);
        return recordSet;
    }
    #endregion
}
