/*
 * Routes workflow work items over record data and keeps each process type's block tables in step
 * with per-work-item "_wi" copies. CreateInitialWorkItems is the main path. It finds or builds the
 * current work item and saves it. It then asks GetNextTaskIds which workflow links hold for the
 * submitted data, and calls CreateNextWorkItem for each next task; CreateNextWorkItem recurses
 * through joint tasks. CheckReturnToPrev and GetPrevWiId walk backward through ES_v_PrevWi to find
 * where a return lands. The ghi dictionary caches table definitions by type id until
 * ClearRtTablesCache empties it, and every SQL helper adds its parameters in the same order as the
 * "?" markers they fill.
 */
using ObraVan;
using System;
using System.Collections.Generic;

public partial class cProcInstRepo : BOSet1
{
    ///<summary>
    ///同步分块表的自增列。
    ///</summary>
    ///<param name="wi">变更的工作项。</param>
    private void SyncRtTableWiId(cWorkItem wi)
    {
        // GetRtTables supplies the table list, from the ghi cache when present, and reports an
        // error through ThrowError when the type has no tables.
        ESRtTables svtbs = GetRtTables(wi.RtId);

        string sql = "";
        ObraVan.cESParams os = new ObraVan.cESParams();
        // The one RcId parameter fills the single "?" and is reused unchanged for every table's
        // statement.
        DBHelper.SetCol(ref os, "RcId", wi.RcId, ESDataTypes.esdtText);

        foreach (ESRtTable rttb in svtbs)
        {
            // Points ExcelServerWiId on every row of this record at the WiId that
            // ES_v_LastDoneWiIdOfRc pairs with the record. The table name is formatted into the
            // text, while the RcId is bound as a parameter.
            sql = "update t set ExcelServerWiId=v.WiId from {0} t,ES_v_LastDoneWiIdOfRc v where t.ExcelServerRcId=? and t.ExcelServerRCID=v.RcId ";
            sql = string.Format(sql, rttb.RefName);
            this.m_oDba.ExecSql(ref sql, os, null, false, null);
        }
    }

    ///<summary>获取流程继承的表单</summary>
    ///<param name="rtId">流程类型ID</param>
    private ESRtTables GetRtTables(string rtId)
    {
        ESRtTables xname = null;

        // A cached entry is reused only when it is non-null and holds at least one table;
        // otherwise the definitions are loaded again from the database.
        if (ghi.ContainsKey(rtId) == true)
        {
            xname = this.ghi[rtId];

            if (xname != null && xname.Count > 0)
                return xname;
        }

        ESRtTableRepo oRtTableRepo = new ESRtTableRepo();
        // The repository works through this object's own database access, m_oDba.
        oRtTableRepo.Connect(this.m_oDba);

        xname = oRtTableRepo.GetAll(rtId, true, true, false, false);
        if (xname == null)
        {
            ThrowError(oRtTableRepo.ErrInfo);
        }

        // A type with zero block tables is reported as an error, so callers iterating the result
        // can expect at least one table.
        if (xname.Count == 0)
        {
            ThrowError("Error in cProcInst._GetRtts: no tables defined on " + rtId);
        }

        // Stores the loaded list so later calls for the same rtId skip the database until
        // ClearRtTablesCache runs.
        ghi.Add(rtId, xname);

        return xname;
    }

    ///<summary>流程类型更新后清理相关的流程类型缓存，以便重新按最新流程类型继续相关业务！</summary>
    internal void ClearRtTablesCache()
    {
        // Empties the cache for every type, not only the changed one, so each type reloads on its
        // next use.
        ghi.Clear();
    }

    ///<summary>删除自增列中的无用行</summary>
    ///<param name="rtId">流程类型ID</param>
    ///<param name="wiId">流程工作项ID</param>
    private void DeleteWiTableRows(string rtId, string wiId)
    {
        // An empty rtId means there is nothing to look up, so no table definitions are loaded and
        // nothing is deleted.
        if (string.IsNullOrEmpty(rtId))
            return;

        ESRtTables attrs = GetRtTables(rtId);

        BOTable oT = new BOTable();
        // One BOTable is reused for every block table and is joined to m_oDba, the same access the
        // other statements here use.
        oT.JoinTrans(m_oDba);

        foreach (ESRtTable curT in attrs)
        {
            // Targets the "_wi" companion of each table (Name + "_wi"), whereas DeleteRtTableRows
            // works on the main table through RefName.
            oT.SetTableName(curT.Name + "_wi", "", "", "", "");

            oT.AddField("ExcelServerRcId", ESDataTypes.esdtText);
            oT.AddField("ExcelServerWiId", ESDataTypes.esdtText);

            // Only rows stamped with this work item are removed; rows that other work items hold
            // for the same record stay.
            oT.SetFilter("ExcelServerWiId", wiId, "=", null);

            // A failed delete raises the table's ErrInfo through ThrowError before any later table
            // is processed.
            if (oT.Delete(true) == false)
                ThrowError(oT.ErrInfo);
        }
    }

    ///<summary>删除自增列中的无用行</summary>
    ///<param name="rtId">流程类型ID</param>
    ///<param name="rcId">全局编号</param>
    ///<param name="wiId">流程工作项ID</param>
    private void DeleteRtTableRows(string rtId, string rcId = "", string wiId = "")
    {
        if (string.IsNullOrEmpty(rtId))
            return;

        ESRtTables attrs = GetRtTables(rtId);

        BOTable oT = new BOTable();
        oT.JoinTrans(m_oDba);

        foreach (ESRtTable curT in attrs)
        {
            // Works on the main table of each block table, named by RefName.
            oT.SetTableName(curT.RefName, "", "", "", "");

            oT.AddField("ExcelServerRcId", ESDataTypes.esdtText);
            oT.AddField("ExcelServerWiId", ESDataTypes.esdtText);

            // rcId takes precedence. With both given, only the RcId filter is used. For example,
            // rcId "" with wiId "W1" deletes rows whose ExcelServerWiId is W1. With both empty, no
            // table has rows deleted.
            if (rcId != "")
            {
                oT.SetFilter("ExcelServerRcId", rcId, "=", null);

                if (oT.Delete(true) == false)
                    ThrowError(oT.ErrInfo);
            }
            else if (wiId != "")
            {
                oT.SetFilter("ExcelServerWiId", wiId, "=", null);

                if (oT.Delete(true) == false)
                    ThrowError(oT.ErrInfo);
            }
        }
    }

    ///<summary>将流程任务中工作项要求随行保存而隔离的数据写回主表记录中</summary>
    private void ClearInheritedFields(string rtId, int tId, string wiId)
    {
        ESRtTables oRtts = GetRtTables(rtId);

        cWorkflowRepo oWfR = new cWorkflowRepo();
        oWfR.Connect(this.m_oDba);

        // The result of gpy is treated as a comma-separated list of field Ids. An empty result
        // means no field of this task needs clearing.
        string wfFtIs = oWfR.gpy(tId);

        if (string.IsNullOrEmpty(wfFtIs))
            return;

        string colsN, sql;
        ObraVan.cESParams os = new ObraVan.cESParams();
        // The WiId parameter fills the single "?" of each UPDATE below and is shared by all
        // tables.
        DBHelper.SetCol(ref os, "WiId", wiId, ESDataTypes.esdtText);

        foreach (ESRtTable element in oRtts)
        {
            colsN = "";

            foreach (ESRtField rtf in element.Fields)
            {
                // Virtual fields are never put in the SET list.
                if (rtf.IsVirtual == true)
                    continue;

                // Example: with wfFtIs "3,7" and a table whose fields have Id 3 (RealName A) and
                // Id 5, colsN becomes "A=null", and only column A is nulled.
                if (Pubfunc.f_itemExists(rtf.Id.ToString(), wfFtIs, ",") == true)
                    Pubfunc.f_appItemToList(string.Format("{0}=null", rtf.RealName), ref colsN, ",");
            }

            // Tables with no listed field are skipped, so no statement is built with an empty SET
            // clause.
            if (string.IsNullOrEmpty(colsN) == false)
            {
                // Nulls the listed columns only in this work item's rows of the "_wi" table; the
                // main table is not touched.
                sql = "update [{0}_wi] set {1} where ExcelServerWiId=?";
                sql = string.Format(sql, element.Name, colsN);
                m_oDba.ExecSql(ref sql, os);
            }
        }
    }

    ///<summary>
    ///用最新工作项的数据刷新主表数据
    ///</summary>
    ///<param name="rcId">表数据ID</param>
    ///<param name="wiId">最新工作项，如果没有传空值</param>
    private void RefreshRepCase(string rcId, string wiId)
    {
        string sql = "";
        string wId = wiId;

        // Changes the ES_RepCase row only while its WiId still equals wiId. It copies in the WiId
        // that ES_v_LastDoneWiIdOfRc gives, along with that item's filler, substitute and
        // completion date. State becomes 0 when wi.IsFirst>0 and wi.State<2, and 1 otherwise. For
        // example, IsFirst 1 with State 1 gives 0, and IsFirst 0 gives 1.
        sql = "update rc set wiId=v.WiId ,State=case when wi.IsFirst>0 and wi.State<2 then 0 else 1 end ,LstFiller=wi.ComBy ,LstFillerName=wi.ComByName ,replacerId_lstFill=wi.ComBy_A ,replacerName_lstFill=wi.ComByName_A ,lstFillDate=wi.ComDate from ES_RepCase rc, ES_v_LastDoneWiIdOfRc v, ES_WorkItem wi where rc.RcId=? and rc.WiId=? and rc.RcId=v.RcId and v.WiId=wi.WiId";
        ObraVan.cESParams os = new ObraVan.cESParams();
        DBHelper.SetCol(ref os, "RcId", rcId, ESDataTypes.esdtText);
        DBHelper.SetCol(ref os, "WiId", wId, ESDataTypes.esdtText);
        m_oDba.ExecSql(ref sql, os);

        // Same update through ES_v_LastWiIdOfRc with the same parameters. Because it runs second,
        // it only matches if rc.WiId still equals wiId, meaning the first update found no row or
        // wrote back the same WiId.
        sql = "update rc set wiId=v.WiId ,State=case when wi.IsFirst>0 and wi.State<2 then 0 else 1 end ,LstFiller=wi.ComBy ,LstFillerName=wi.ComByName ,replacerId_lstFill=wi.ComBy_A ,replacerName_lstFill=wi.ComByName_A ,lstFillDate=wi.ComDate from ES_RepCase rc, ES_v_LastWiIdOfRc v, ES_WorkItem wi where rc.RcId=? and rc.WiId=? and rc.RcId=v.RcId and v.WiId=wi.WiId";
        m_oDba.ExecSql(ref sql, os);

    }

    ///<summary>
    ///同步分块表的数据
    ///</summary>
    ///<param name="rtt">同步表的定义</param>
    ///<param name="rcId">变更的RcId</param>
    ///<param name="wiId">完成的wiId</param>
    ///<param name="wftIs">如果不为空，则指需有关联字段要当作没有关联到工作流任务ID上一致处理</param>
    private void SyncRtTableData(ESRtTable rtt, string rcId, string wiId, string wftIs)
    {
        string colsN = "";
        string refTbCols = "";
        string exprToProc = "";
        string idColN = "";

        // One pass builds three parallel lists. colsN holds the target columns, refTbCols the
        // select list read from the "_wi" table, and exprToProc the "col=wi.col" assignments.
        foreach (ESRtField fld in rtt.Fields)
        {
            // The identity field is kept out of all three lists and becomes the key that pairs
            // main-table rows with "_wi" rows. If several fields are identity, the last one wins.
            if (fld.IsIdentity)
            {
                idColN = fld.RealName;
            }
            else if (fld.IsVirtual == false)
            {
                Pubfunc.f_appItemToList(fld.RealName.AddSquareBrackets(), ref colsN);

                // Fields listed in wftIs are copied as null. Example: field [Amt] with Id 4 and
                // wftIs "4" gives colsN [Amt], refTbCols null and exprToProc [Amt]=null. Without
                // the match, the last two would be [Amt] and [Amt]=wi.[Amt].
                if (Pubfunc.f_itemExists(fld.Id.ToString(), wftIs, ",") == true)
                {
                    Pubfunc.f_appItemToList("null", ref refTbCols, ",", true);
                    Pubfunc.f_appItemToList(string.Format("{0}=null", fld.RealName.AddSquareBrackets()), ref exprToProc);
                }
                else
                {
                    Pubfunc.f_appItemToList(fld.RealName.AddSquareBrackets(), ref refTbCols);
                    Pubfunc.f_appItemToList(string.Format("{0}=wi.{0}", fld.RealName.AddSquareBrackets()), ref exprToProc);
                }
            }
        }

        // The six ExcelServer bookkeeping columns are always carried across, in the same order in
        // all three lists, so column counts line up.
        colsN += string.Format(",{0}", "ExcelServerRcId");
        colsN += string.Format(",{0}", "ExcelServerWiId");
        colsN += string.Format(",{0}", "ExcelServerRn");
        colsN += string.Format(",{0}", "ExcelServerCn");
        colsN += string.Format(",{0}", "ExcelServerRtId");
        colsN += string.Format(",{0}", "ExcelServerRc1");

        refTbCols += string.Format(",{0}", "ExcelServerRcId");
        refTbCols += string.Format(",{0}", "ExcelServerWiId");
        refTbCols += string.Format(",{0}", "ExcelServerRn");
        refTbCols += string.Format(",{0}", "ExcelServerCn");
        refTbCols += string.Format(",{0}", "ExcelServerRtId");
        refTbCols += string.Format(",{0}", "ExcelServerRc1");

        exprToProc += string.Format(",{0}=wi.{0}", "ExcelServerRcId");
        exprToProc += string.Format(",{0}=wi.{0}", "ExcelServerWiId");
        exprToProc += string.Format(",{0}=wi.{0}", "ExcelServerRn");
        exprToProc += string.Format(",{0}=wi.{0}", "ExcelServerCn");
        exprToProc += string.Format(",{0}=wi.{0}", "ExcelServerRtId");
        exprToProc += string.Format(",{0}=wi.{0}", "ExcelServerRc1");

        // Removes the leading comma left when the table has no regular field, so the column list
        // never starts empty.
        colsN = colsN.Trim(',');
        refTbCols = refTbCols.Trim(',');

        string lastWiId = "";
        string lastId = "";

        // With no wiId, the source work item is whatever ES_v_LastDoneWiIdOfRc gives for the
        // record, and the subquery's "?" takes rcId. Otherwise the "?" takes wiId directly. Either
        // way, lastWiId holds exactly one "?" bound to lastId.
        if (string.IsNullOrEmpty(wiId))
        {
            lastWiId = "(select WiId from ES_v_LastDoneWiIdOfRc where RcId=?)";
            lastId = rcId;
        }
        else
        {
            lastWiId = "?";
            lastId = wiId;
        }

        string sql = "";
        ObraVan.cESParams os = null;

        // Without an identity column, rows cannot be paired, so the record's rows are replaced
        // wholesale: all are deleted, then all rows of the source work item are copied in.
        if (string.IsNullOrEmpty(idColN))
        {
            sql = "delete {0} where ExcelServerRcId=?";
            sql = string.Format(sql, rtt.RefName);
            os = new ObraVan.cESParams();
            DBHelper.SetCol(ref os, "RcId", rcId, ESDataTypes.esdtText);
            this.m_oDba.ExecSql(ref sql, os);

            sql = "insert into {0} ({1}) select {2} from [{3}_wi] where ExcelServerWiId={4}";
            sql = string.Format(sql, rtt.RefName, colsN, refTbCols, rtt.Name, lastWiId);
            os = new ObraVan.cESParams();
            DBHelper.SetCol(ref os, "WiId", lastId, ESDataTypes.esdtText);
            this.m_oDba.ExecSql(ref sql, os);
        }
        else
        {
            // With an identity column, the sync runs in three ordered steps. Main rows whose
            // identity value no longer exists in the source are deleted, matching rows are
            // updated, and missing ones are inserted. The parameters follow the "?" order: RcId,
            // then WiId.
            sql = "delete t from {0} t where t.ExcelServerRcId=? and not exists(select 1 from [{1}_wi] wi where wi.ExcelServerWiId={2} and wi.{3}=t.{3})";
            sql = string.Format(sql, rtt.RefName, rtt.Name, lastWiId, idColN);
            os = new ObraVan.cESParams();
            DBHelper.SetCol(ref os, "RcId", rcId, ESDataTypes.esdtText);
            DBHelper.SetCol(ref os, "WiId", lastId, ESDataTypes.esdtText);
            this.m_oDba.ExecSql(ref sql, os);

            // Overwrites each surviving row from the "_wi" row with the same identity value, using
            // exprToProc so wftIs columns become null.
            sql = "update t set {0} from {1} t,[{2}_wi] wi where t.ExcelServerRcId=? and wi.ExcelServerWiId={3} and t.{4}=wi.{4}";
            sql = string.Format(sql, exprToProc, rtt.RefName, rtt.Name, lastWiId, idColN);
            os = new ObraVan.cESParams();
            DBHelper.SetCol(ref os, "RcId", rcId, ESDataTypes.esdtText);
            DBHelper.SetCol(ref os, "WiId", lastId, ESDataTypes.esdtText);
            this.m_oDba.ExecSql(ref sql, os);

            // In T-SQL, "col=wi.col" in a select list is a column alias, so exprToProc also serves
            // as the insert's select list. The not exists check limits inserts to identity values
            // the update step did not reach. The parameters are bound WiId first, then RcId,
            // matching the marker order here.
            sql = "insert into {0} ({1}) select {2} from [{3}_wi] wi where ExcelServerWiId={4} and not exists (select 1 from {0} t where ExcelServerRcId=? and t.{5}=wi.{5})";
            sql = string.Format(sql, rtt.RefName, colsN, exprToProc, rtt.Name, lastWiId, idColN);
            os = new ObraVan.cESParams();
            DBHelper.SetCol(ref os, "WiId", lastId, ESDataTypes.esdtText);
            DBHelper.SetCol(ref os, "RcId", rcId, ESDataTypes.esdtText);
            this.m_oDba.ExecSql(ref sql, os);
        }


    }

    /// <summary>
    /// Copies the record's current main-table rows into the "_wi" table, stamping each copy with
    /// wiId, so the work item gets its own snapshot of the block data.
    /// </summary>
    private void CopyRtTableToWi(ESRtTable rtt, string rcId, string wiId)
    {
        string col = "";
        // Every field of the table is listed, virtual ones skipped, followed by the bookkeeping
        // columns except ExcelServerWiId. That column is filled from the first "?".
        for (int i = 0; i < rtt.Fields.Count; i++)
        {
            if (rtt.Fields.Item(i).IsVirtual == true)
                continue;

            if (col != "")
                col += ",";

            col += rtt.Fields.Item(i).RealName;
        }

        col += ",ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn,ExcelServerRc1";

        ObraVan.cESParams os = new ObraVan.cESParams();

        // The first "?" sits in the select list and stamps every copied row with wiId; the second
        // restricts the source rows to rcId. The parameters are added in that order.
        string sql = "insert into [{0}_wi]({1},ExcelServerWiId) select {1},? from {2} where ExcelServerRcId=?";
        sql = string.Format(sql, rtt.Name, col, rtt.RefName);
        DBHelper.SetCol(ref os, "wiId", wiId, ESDataTypes.esdtText);
        DBHelper.SetCol(ref os, "rcId", rcId, ESDataTypes.esdtText);
        m_oDba.ExecSql(ref sql, os);
    }

    ///<summary>更新ES_RepCase表状态为从工作项状态决定</summary>
    ///<param name="wiIds">wiIds</param>
    ///<param name="rcIdA2">rcIdA2</param>
    internal void GetReturnedWiIds(string wiIds, ref Dictionary<string, string> rcIdA2)
    {
        // Resets this object's values and filters before querying its ES_WorkItem subtable.
        this.ClearValuesAndFilter();

        BOTable oWIT = this.SubTable("ES_WorkItem");
        // The filter takes wiIds as a comma-separated list.
        oWIT.SetFilterIn("WiId", wiIds, false, ',');

        // Sorting by RcId keeps each record's rows adjacent, which the grouping loop below depends
        // on; within a record, the newest ComDate comes first.
        if (oWIT.GetList(false, "RcId,WiId,State,State1,IsFirst", "RcId,ComDate desc") == false)
            ThrowError(oWIT.ErrInfo);

        string rcId0, rcId1;
        string wiIds0 = "";

        rcId0 = "";
        for (int i = 0; i < oWIT.RecordNum; i++)
        {
            // A row qualifies when IsFirst is 2 or its State is wiState_Returned; all other rows
            // are ignored.
            if (oWIT.GetFldValue<Int32>("IsFirst", i) == 2 || oWIT.GetFldValue<Int32>("State", i) == (int)CESEnum_wiState.wiState_Returned)
            {
                rcId1 = oWIT.GetFldText("RcId", i);

                // A change of RcId closes the previous group. Example: qualifying rows (R1,W3),
                // (R1,W2), (R2,W5) give R1→"W3,W2" and R2→"W5".
                if (rcId1 != rcId0)
                {
                    if (rcId0 != "")
                    {
                        // Dictionary.Add throws on a duplicate key, so rcIdA2 must not already
                        // hold any of these RcIds when it is passed in.
                        rcIdA2.Add(rcId0, wiIds0);
                    }

                    rcId0 = rcId1;
                    wiIds0 = "";
                }

                Pubfunc.f_appItemToList(oWIT.GetFldText("WiId", i), ref wiIds0, ",");
            }
        }

        // Flushes the final group. When no row qualifies, rcId0 stays empty and nothing is added.
        if (rcId0 != "")
        {
            rcIdA2.Add(rcId0, wiIds0);
        }
    }

    ///<summary>
    ///判断当前工作项完成后流程任务是否能向前走，及输出上一工作项的ID
    ///</summary>
    ///<param name="wiId">工作项Id</param>
    ///<param name="returnType">驳回方式</param>
    ///<param name="outPrevWiId">返回上一处理项的ID</param>
    ///<param name="oWIA">变更状态的工作项的集合</param>
    ///<param name="multiFillWiIds">返回重新变为待执行的多人处理工作项ID</param>
    ///<param name="retComWiIds">驳回的评论对应的工作项ID</param>
    ///<returns>成功返回true，否则返回false</returns>
    internal bool CheckReturnToPrev(string wiId, CESEnum_wfTaskReturnType returnType, ref string outPrevWiId, ref cWorkItems oWIA, ref string multiFillWiIds, string retComWiIds)
    {
        //如果是起草任务，则返回上一流程的ID设置为空，以便进入TransSave
        bool isDrafTask = false;
        // isDrafTask turns true if the backward walk passes a TransWi item.
        string prevWiId = GetPrevWiId(wiId, ref isDrafTask);

        // With no previous item, or a draft walk combined with any return type other than
        // backToSender, outPrevWiId is cleared and the check succeeds without changing any work
        // items.
        if (string.IsNullOrEmpty(prevWiId) == true || (isDrafTask == true && returnType != CESEnum_wfTaskReturnType.backToSender))
        {
            outPrevWiId = "";

            return true;
        }
        else
        {
            // ghg.grq receives prevWiId and fills oWIA by ref; the code below then looks up the
            // current wiId in that collection.
            ghg.grq(prevWiId, ref oWIA);

            if (oWIA.ContainsKey(wiId))
            {
                // The current item goes back to waiting with the normal sub-state, ready to be
                // redone after the return.
                oWIA.Item(wiId).State = CESEnum_wiState.wiState_Wait;

                oWIA.Item(wiId).State1 = CESEnum_wiState1.wiState_Normal;

                //如果是多人处理项驳回的话，则把这个多人处理驳回的评论对应的工作项变成待执行状态
                if (string.IsNullOrEmpty(retComWiIds) == false)
                {
                    // retComWiIds is a comma list; every item in oWIA whose WiId appears in it is
                    // also reset to waiting/normal.
                    foreach (cWorkItem element in oWIA)
                    {
                        if (Pubfunc.ItemExists(element.WiId, retComWiIds, ",") == true)
                        {
                            oWIA.Item(element.WiId).State = CESEnum_wiState.wiState_Wait;

                            oWIA.Item(element.WiId).State1 = CESEnum_wiState1.wiState_Normal;
                        }
                    }
                }
            }

            // multiFillWiIds is reset first, then gathers each multi-fill item in oWIA that was
            // complete; each such item is switched back to waiting.
            multiFillWiIds = "";
            foreach (cWorkItem element in oWIA)
            {
                if (element.WiType == CESEnum_wiType.MultiFillWi && element.State == CESEnum_wiState.wiState_Com)
                {
                    Pubfunc.f_appItemToList(element.WiId, ref multiFillWiIds, ",");
                    //如果是多人处理的话
                    element.State = CESEnum_wiState.wiState_Wait;
                }
            }

            // The outcome depends on gif. outPrevWiId is written only on success and is left
            // unchanged when false is returned.
            if (gif(prevWiId, ref oWIA) == true)
            {
                outPrevWiId = prevWiId;
                return true;
            }

            return false;
        }
    }

    /// <summary>获取前一工作项</summary>
    /// <param name="wiId">当前工作项Id</param>
    /// <param name="isDrafTask">是否返回上一项是起草任务</param>
    private string GetPrevWiId(string wiId, ref bool isDrafTask)
    {
        // Reads ES_v_PrevWi rows whose NextWi is wiId and whose State is 2.
        BOTable oT = this.SubTable("ES_v_PrevWi");
        oT.ClearValuesAndFilter();

        oT.SetFilter("NextWi", wiId, "=");
        oT.SetFilter("State", 2, "=");
        if (oT.GetList(false, "WiId,WiType,State", "") == false)
            ThrowError(oT.ErrInfo);

        if (oT.RecordNum == 0)
            return "";

        CESEnum_wiType wiType = CESEnum_wiType.NormalWi;

        string PrevWiId = "";

        // LinkFldValue output is split on commas, so idA[i] and typeA[i] describe the same row as
        // long as no value contains a comma.
        string wiIds = oT.LinkFldValue("WiId");
        string wiTypes = oT.LinkFldValue("WiType");

        string[] idA; string[] typeA;

        idA = wiIds.Split(',');
        typeA = wiTypes.Split(',');

        for (int i = 0; i < idA.Length; i++)
        {
            PrevWiId = idA[i];
            // Int32.Parse throws FormatException if a WiType value is not numeric.
            wiType = (CESEnum_wiType)Int32.Parse(typeA[i]);

            // Normal, multi-fill and parallel items are returned at once. Any other type is
            // stepped over by recursing to its own predecessor, and the first non-empty result
            // wins. Example: current ← T (TransWi) ← A (NormalWi) sets isDrafTask and returns A.
            switch (wiType)
            {
                case CESEnum_wiType.NormalWi:
                case CESEnum_wiType.MultiFillWi:
                case CESEnum_wiType.ParallelWi:
                    return PrevWiId;
                default:
                    // isDrafTask is passed by ref, so once set it stays true through the whole
                    // recursion and back to the caller.
                    if (isDrafTask == false && wiType == CESEnum_wiType.TransWi)
                        isDrafTask = true;

                    PrevWiId = GetPrevWiId(PrevWiId, ref isDrafTask);

                    if (string.IsNullOrEmpty(PrevWiId) == false)
                        return PrevWiId;

                    break;
            }
        }

        // Reaching here means every candidate's recursion came back empty, so the empty string is
        // returned.
        return PrevWiId;
    }

    ///<summary>删除需要反锁当前编辑者的工作项</summary>
    ///<param name="wiId">当前工作项</param>
    private bool RemoveLockedWi(string wiId, string arg, ref string msg)
    {
        ghg.gru(wiId);

        return false;
    }

    ///<summary>创建初始工作项和相关流程任务</summary>
    ///<param name="oAct">操作者</param>
    ///<param name="rcId">全局编号</param>
    ///<param name="data">填报的数据</param>
    ///<param name="wiId">当前工作项ID</param>
    ///<param name="wiUpdated">返回工作项的保存结果</param>
    ///<param name="savePrompt">返回保存提示</param>
    ///<param name="starterUN">返回工作流发起人姓名</param>
    ///<param name="nextWiIds">返回下一处理任务生成的工作项ID</param>
    ///<param name="isFake">如果True，则仅仅初始完工作项，未必有工作流，也未必执行相关的工作流</param>
    ///<param name="rcRtHistItems">需记录进历史纪录表的数据项编号字符串</param>
    ///<param name="taskAssignedUsers">流程任务指定人处理的情况</param>
    ///<param name="startPiId">发起的流程实例ID，为空则定位已有的工作项</param>
    ///<param name="startTId">发起的流程任务ID</param>
    ///<param name="startRtId">发起的流程类型ID</param>
    internal void CreateInitialWorkItems(CESType_Operator oAct, string rcId, string data, string wiId, ref bool reserved, ref bool wiUpdated, ref string savePrompt, ref string starterUN, ref string nextWiIds, bool isFake = false, string rcRtHistItems = "", bool saveFlag = false, bool reserved1 = false, bool reserved2 = false, string taskAssignedUsers = "", string startPiId = "", int startTId = 0, string startRtId = "")
    {
        this.gkg();

        //定位当前工作项
        cWorkItem oCurWI = null;
        // An empty startPiId means the work item already exists and is loaded with ghg.gru.
        // Otherwise a new in-memory item is built for the process start, with First 2 and state
        // wiState_OnStartProc.
        if (string.IsNullOrEmpty(startPiId))
        {
            oCurWI = ghg.gru(wiId);
        }
        else
        {
            oCurWI = new cWorkItem();
            oCurWI.RtId = startRtId;
            oCurWI.RcId = rcId;
            oCurWI.PiId = startPiId;
            oCurWI.WiId = wiId;
            oCurWI.TId = startTId;
            oCurWI.State = CESEnum_wiState.wiState_OnStartProc;
            oCurWI.First = 2;
            oCurWI.WiType = CESEnum_wiType.NormalWi;
        }

        ghg.gsg(wiId, oAct, isFake, saveFlag, oCurWI.First, rcRtHistItems, false);

        cWorkflowRepo oRepo;
        cWfTask oWft;
        // In the isFake path nothing is routed. For a new instance, the start task's creator and
        // name are set, and a notice is sent only if at least one of the four send flags is on.
        // The method then returns.
        if (isFake == true)
        {
            if (string.IsNullOrEmpty(startPiId) == false)
            {
                oRepo = new cWorkflowRepo();
                oRepo.Connect(this.st, "", "");

                oWft = oRepo.GetOneTask(startTId, true);
                oCurWI.gqs = oAct.UserId.ToString();
                oCurWI.CreByName = oAct.UserName;
                oCurWI.TName = oWft.TName;
                if (oWft.IfSendSms || oWft.IfSendEmail || oWft.IfSendNews || oWft.IfSendWxAndDing)
                {
                    this._CreateWi_Notice(oAct, oWft, ref oCurWI, data, rcRtHistItems, null, null, null, null, CESEnum_ImQSourceType.wfTodo);
                }
            }

            return;
        }

        //设置当前工作项的流程任务ID
        cWorkflowRepo oW = new cWorkflowRepo();
        oW.Connect(this.st, "", "");
        cWfTask oWFT = oW.GetOneTask(oCurWI.TId, true);
        this.gke(oAct, oWFT, oCurWI, data, rcRtHistItems);
        // wiUpdated reports the result of ghg.gsv for the current item and the operator's UserId.
        wiUpdated = ghg.gsv(oCurWI, oAct.UserId);


        //确定流程类型ID、流程实例ID、流程实例下一步任务名称
        //流程实例ID在发起任务或流程实例重启时生成
        string rtId = oCurWI.RtId;
        string piId = oCurWI.PiId;
        string wfNextTIds = "";
        cWorkflow oWf = new cWorkflow();
        // For a multi-fill item, gsf decides whether routing continues. On false the method stops.
        // On success wiId is replaced by rcId2, which the next items then receive as their
        // previous work item.
        if (oCurWI.WiType == CESEnum_wiType.MultiFillWi)
        {
            string rcId2 = "";

            if (ghg.gsf(wiId, oAct, ref rcId2, ref wfNextTIds, ref oWf, rcId, data) == false)
                return;

            wiId = rcId2;
        }
        else
        {
            this.GetNextTaskIds(data, rtId, rcId, oCurWI.TId, ref wfNextTIds, ref oWf);
        }

        // With no next task, the instance is marked state 1 only if no work item of it still has
        // State<=1, and the save prompt is built before returning.
        if (string.IsNullOrEmpty(wfNextTIds))
        {
            this.UpdateProcInstState(piId, 1);

            // A caller value of "@" in savePrompt keeps the prompt from being overwritten.
            if (string.IsNullOrEmpty(oCurWI.SavePrompt) == false && savePrompt != "@")
            {
                savePrompt = this.gkb(oCurWI, this.ghq.gkv, this.ghq.gky);
            }

            return;
        }

        //排他工作项的待编辑的用户
        if (oCurWI.IfReadOnly && oCurWI.WiType == CESEnum_wiType.ParallelWi)
        {
            if (ghg.gsh(rcId, wfNextTIds) == true)
                return;
        }

        Dictionary<int, string> oTIdUserInfo = new Dictionary<int, string>();

        string[] oTIds = null;
        int oTId = 0;
        string oUserInfo = "";
        cWfTask oWft_ = null;

        int foo;
        string bar;
        bool isFirst;

        // taskAssignedUsers has the form "tId-userInfo|tId-userInfo", for example "12-5,7|15-9"
        // giving {12:"5,7", 15:"9"}. Entries with no '-' after the first character are ignored. A
        // repeated tId makes Dictionary.Add throw, and a non-numeric tId makes Int32.Parse throw.
        if (string.IsNullOrEmpty(taskAssignedUsers) == false)
        {
            oTIds = taskAssignedUsers.Split('|');

            foo = -1;
            for (int i = 0; i < oTIds.Length; i++)
            {
                foo = oTIds[i].IndexOf('-');

                if (foo > 0)
                {
                    oTId = Int32.Parse(oTIds[i].Substring(0, foo));
                    oUserInfo = oTIds[i].Substring(foo + 1);
                    oTIdUserInfo.Add(oTId, oUserInfo);
                }
            }
        }

        bar = "";
        isFirst = true;
        foreach (string t_tId in wfNextTIds.Split(','))
        {
            oTId = Int32.Parse(t_tId);

            oWft_ = oWf.Tasks.ItemById(oTId);

            oUserInfo = "";

            // Personnel is resolved only for start, process and trans tasks, and a pre-assigned
            // entry wins over gjd. Other task types get an empty oUserInfo, which
            // CreateNextWorkItem handles itself.
            if (oWft_.TType == CESEnum_wfTaskType.startTask || oWft_.TType == CESEnum_wfTaskType.ProcTask || oWft_.TType == CESEnum_wfTaskType.transTask)
            {
                if (oTIdUserInfo.ContainsKey(oTId))
                {
                    oUserInfo = oTIdUserInfo[oTId];
                }
                else
                {
                    this.gjd(oAct, data, oWft_, piId, ref oUserInfo, null);
                }
            }

            // notFirst is passed as !isFirst. isFirst becomes false only after a parallel start or
            // process task is created, so every later task in this loop gets notFirst true.
            bar = this.CreateNextWorkItem(oAct, rcId, wiId, piId, oTId, oWf, data, oUserInfo, rcRtHistItems, null, !isFirst);

            // nextWiIds is appended to without being reset, so any caller value stays at the
            // front.
            Pubfunc.f_appItemToList(bar, ref nextWiIds, ",");

            //如果是多人处理项，则删除工作项分组表中的残余记录
            this.DeleteCoSampleWiLinks(wiId, oTId);

            //当开始任务不是并行类型或非开始类型，则会创建单一工作项，此时不需要执行多次 gjd，即_ValidPersonnel函数和流程任务处理人经办人的赋值
            if (oWft_.TType == CESEnum_wfTaskType.startTask || oWft_.TType == CESEnum_wfTaskType.ProcTask)
            {
                if (oWft_.Flag == CESEnum_wftaskCoManner.parallel)
                {
                    isFirst = false;
                }
            }
        }


        if (string.IsNullOrEmpty(oCurWI.SavePrompt) == false && savePrompt != "@")
        {
            savePrompt = this.gkb(oCurWI, this.ghq.gkv, this.ghq.gky);
        }

        // starterUN is read from ghq.gkx after every next item has been created.
        starterUN = this.ghq.gkx;

    }


    ///<summary>删除自己不应看到的其协同样本的工作项</summary>
    ///<param name="prevWiId">上一工作项ID</param>
    ///<param name="tId">流程任务ID</param>
    private void DeleteCoSampleWiLinks(string prevWiId, int tId)
    {
        string sql = "";

        ObraVan.cESParams os = new ObraVan.cESParams();
        // Removes links from prevWiId to items of type value 3 that belong to a task other than
        // tId. Links to items of tId itself are kept.
        sql = "delete from es_wilink where prevWiId = ? and exists (select 1 from es_workitem wi where es_wilink.WiId = wi.wiId and wi.wiType = ? and wi.tId <> ?)";
        DBHelper.SetCol(ref os, "prevWiId", prevWiId, ESDataTypes.esdtText);
        DBHelper.SetCol(ref os, "wiType", 3, ESDataTypes.esdtInt);
        DBHelper.SetCol(ref os, "tId", tId, ESDataTypes.esdtInt);

        m_oDba.ExecSql(ref sql, os);


        // Reuses the same three parameters in the same order, so the first "?" here binds prevWiId
        // as SubWiId.
        sql = "delete from ES_VWiGroup where SubWiId = ? and exists (select 1 from es_workitem wi where ES_VWiGroup.WiId = wi.wiId and wi.wiType = ? and wi.tId <> ?)";

        m_oDba.ExecSql(ref sql, os);
    }

    /// <summary>获取下一流程任务及传递要求的人员/部门</summary>
    /// <param name="data">填报的数据</param>
    /// <param name="rtId">流程类型ID</param>
    /// <param name="rcId">全局编号</param>
    /// <param name="tId">当前流程任务ID</param>
    /// <param name="nextTIds">下一处理任务编号</param>
    /// <param name="wf">工作流</param>
    /// <param name="excludeCurUser">是否排除由当前用户处理的流程任务</param>
    internal void GetNextTaskIds(string data, string rtId, string rcId, int tId, ref string nextTIds, ref cWorkflow wf, bool excludeCurUser = false)
    {
        cWorkflowRepo oWFRepo = new cWorkflowRepo();
        oWFRepo.Connect(this.m_oDba2Local); //只查本地

        // gpx supplies the workflow for rtId and the current task; a null result raises the
        // repository's ErrInfo.
        wf = oWFRepo.gpx(rtId, tId);
        if (wf == null)
        {
            ThrowError(oWFRepo.ErrInfo);
        }

        nextTIds = this.GetNextTaskIds(data, rtId, rcId, tId, wf, excludeCurUser);
    }

    /// <summary>获取下一流程任务及传递要求的人员/部门</summary>
    /// <param name="data">填报的数据</param>
    /// <param name="rtId">流程类型ID</param>
    /// <param name="rcId">全局编号</param>
    /// <param name="tId">当前流程任务ID</param>
    /// <param name="wf">工作流</param>
    /// <param name="excludeCurUser">是否排除由当前用户处理的流程任务</param>
    private string GetNextTaskIds(string data, string rtId, string rcId, int tId, cWorkflow wf, bool excludeCurUser = false)
    {
        try
        {
            string ft_Ids_NextWft = "";
            cRuleAgent oRule = new cRuleAgent();
            oRule.Connect(this.m_oConnState, "", this.m_sLocalDbKey);
            cWfTask oT = null;

            // Every link in wf is tested. A link's target task is added when the link has no
            // expression or cRuleAgent evaluates the expression as true against the record data.
            foreach (cWfLink lk in wf.Links)
            {
                oT = wf.Tasks.ItemById(lk.TTId);

                // With excludeCurUser, targets whose authority type is currentUser are skipped
                // before any rule is evaluated.
                if (!excludeCurUser || oT.Auth.AuthType != CESEnum_wftaskAuthType.currentUser)
                {
                    if ((lk.HasExp == false) || oRule.AnswerIsTrue(lk.ExpSpec, rtId, rcId, data, lk.FromTaskName))
                    {
                        Pubfunc.f_appItemToList(oT.TId.ToString(), ref ft_Ids_NextWft, ",");
                    }
                }
            }
            return ft_Ids_NextWft;
        }
        catch (Exception ex)
        {
            ThrowError("Error in cWorkItem.CheckNextWfts: " + ex.Message);
            return "";
        }
    }

    /// <summary>传递单一工作项时更新流程实例状态</summary>
    private void UpdateProcInstState(string piId, int state)
    {
        string sql = "";
        ObraVan.cESParams os = new ObraVan.cESParams();
        // The state is written only when no ES_WorkItem of the instance has State<=1. Example: one
        // remaining item with State 1 leaves ES_WfCase unchanged.
        sql = "update ES_WfCase set State=? where PiId=? and not exists(select 1 from ES_WorkItem where PiId=ES_WfCase.PiId and State<=1)";
        DBHelper.SetCol(ref os, "State", state, ESDataTypes.esdtInt);
        DBHelper.SetCol(ref os, "PiId", piId, ESDataTypes.esdtText);
        m_oDba.ExecSql(ref sql, os);
    }

    /// <summary>生成下一个工作项</summary>
    /// <param name="oAct">操作者</param>
    /// <param name="rcId">全局编号</param>
    /// <param name="prevWiId">上一工作项编号</param>
    /// <param name="piId">工作实例编号</param>
    /// <param name="nextTId">下一任务ID编号</param>
    /// <param name="wf">工作流</param>
    /// <param name="data">填报的数据</param>
    /// <param name="nextUserInfo">下一处理人信息,第一个数是用户数（*表示不详确定，!表示取傻事的人）;第二个数是有否例外情况（1表示只取组织结构中的上级，整数代表相对组织结构的级差，负数代表组织结构的上几级部门）;其余为具体的用户或部门ID（用数字1ß表示上一步部门）;例为2!0,其中0代表特别的用户或部门ID，为0代表用上一步人</param>
    /// <param name="rcRtHistItems">需保存历史的数据</param>
    /// <param name="srcTask">汇合任务的来源流程任务</param>
    /// <param name="notFirst">不是第一个，则流程驳回时不会执行该流程任务前的流程任务</param>
    /// <returns>流程结束返回空，否则返回工作项ID</returns>
    private string CreateNextWorkItem(CESType_Operator oAct, string rcId, string prevWiId, string piId, int nextTId, cWorkflow wf, string data = "", string nextUserInfo = "", string rcRtHistItems = "", cWfTask srcTask = null, bool notFirst = false)
    {
        cWfTask oWftNext = wf.Tasks.ItemById(nextTId);
        // A TId of 0 means ItemById found no task with nextTId.
        if (oWftNext.TId == 0)
            ThrowError("The workflow definition is null.");

        // A terminal task ends routing: the instance state update is attempted and an empty WiId
        // is returned.
        if (oWftNext.TType == CESEnum_wfTaskType.TermTask)
        {
            this.UpdateProcInstState(piId, 1);
            return "";
        }

        string newPersonnel = nextUserInfo;
        // When no personnel is passed in, start, process and trans tasks resolve it through gjd. A
        // start task that still has none falls back to whoever completed the same task in this
        // instance, then to the logged-in user.
        if (string.IsNullOrEmpty(newPersonnel))
        {
            if (oWftNext.TType == CESEnum_wfTaskType.startTask || oWftNext.TType == CESEnum_wfTaskType.ProcTask || oWftNext.TType == CESEnum_wfTaskType.transTask)
            {
                this.gjd(oAct, data, oWftNext, piId, ref newPersonnel, null);

                if (string.IsNullOrEmpty(newPersonnel) && oWftNext.TType == CESEnum_wfTaskType.startTask)
                {
                    cWorkItem oWI = ghg.grv(piId, rcId, oWftNext.TId, CESEnum_wiState.wiState_Com);
                    if (oWI != null && oWI.ComBy != 0)
                    {
                        newPersonnel = oWI.ComBy.ToString();
                    }
                    else
                    {
                        newPersonnel = this.m_oConnState.loginInfo.userId.ToString();
                    }
                }

                if (string.IsNullOrEmpty(newPersonnel))
                {
                    // Still having no personnel after these fallbacks raises error 35513 with the
                    // task name.
                    ThrowError(35513, oWftNext.TName);
                }
            }

        }

        //确定超时时间期限
        DateTime lastErlyTime = new DateTime();
        DateTime lastDLTime = new DateTime();
        // Deadline times are computed by gkf only when the task has a deadline rule; otherwise
        // both stay at the default DateTime.
        if (oWftNext.DLType.IfDeadLine != CESEnum_wfdlType.judgeNothing)
        {
            this.gkf(oWftNext, ref lastErlyTime, ref lastDLTime, data);
        }

        string wiId = "";
        if (oWftNext.TType == CESEnum_wfTaskType.startTask || oWftNext.TType == CESEnum_wfTaskType.ProcTask)
        {
            // The task's co-manner picks the item creator. Any other Flag value leaves wiId empty
            // while still recording the task below.
            switch (oWftNext.Flag)
            {
                case CESEnum_wftaskCoManner.Exclusive:
                    wiId = this.gjh(oWftNext, oAct, newPersonnel, piId, prevWiId, rcId, data, rcRtHistItems, lastErlyTime, lastDLTime);
                    break;
                case CESEnum_wftaskCoManner.parallel:
                    wiId = this.gjp(oWftNext, oAct, newPersonnel, piId, prevWiId, rcId, data, rcRtHistItems, lastErlyTime, lastDLTime, notFirst);
                    break;
                case CESEnum_wftaskCoManner.MultiFill:
                    wiId = this.gjs(oWftNext, oAct, newPersonnel, piId, prevWiId, rcId, data, rcRtHistItems, lastErlyTime, lastDLTime);
                    break;
                default:
                    break;
            }

            // These ghq lists accumulate across every call in one routing pass. Task names go to
            // gkv, personnel to gkw with commas and to gky with pipes. CreateInitialWorkItems
            // passes gkv and gky to gkb to build the save prompt.
            Pubfunc.f_appItemToList(oWftNext.TName, ref this.ghq.gkv, ",");

            Pubfunc.f_appItemToList(newPersonnel, ref this.ghq.gkw, ",");

            Pubfunc.f_appItemToList(newPersonnel, ref this.ghq.gky, "|");
            return wiId;
        }

        if (oWftNext.TType == CESEnum_wfTaskType.JointTask)
        {
            string nextTIds = "";
            cWorkflow oWf2 = null;
            // gjt returns the WiId that the following tasks take as their previous item, and fills
            // nextTIds and oWf2. An empty value for either ends the branch with no new item.
            string strss = this.gjt(oWftNext, oAct, piId, prevWiId, ref nextTIds, ref oWf2, rcId, data, rcRtHistItems, srcTask);
            if (string.IsNullOrEmpty(strss))
                return ""; //end
            if (string.IsNullOrEmpty(nextTIds))
                return ""; //end

            int[] tIds = Pubfunc.ToIntArray(nextTIds, ',');

            string oCurUserInfo = "";
            bool isFirst = true;
            foreach (int tId in tIds)
            {
                // oCurUserInfo takes newPersonnel at the first start task met and keeps that value
                // for every later task in the loop.
                if (oWf2.Tasks.ItemById(tId).TType == CESEnum_wfTaskType.startTask)
                {
                    oCurUserInfo = newPersonnel;
                }

                // Each recursive call may create further items, and wiId ends up holding the
                // result of the last one.
                wiId = this.CreateNextWorkItem(oAct, rcId, strss, piId, tId, oWf2, data, oCurUserInfo, rcRtHistItems, null, !isFirst);

                if (oWf2.Tasks.ItemById(tId).TType == CESEnum_wfTaskType.startTask || oWf2.Tasks.ItemById(tId).TType == CESEnum_wfTaskType.ProcTask)
                {
                    if (oWf2.Tasks.ItemById(tId).Flag == CESEnum_wftaskCoManner.parallel)
                    {
                        isFirst = false;
                    }
                }
            }
        }

        if (oWftNext.TType == CESEnum_wfTaskType.transTask)
        {
            // For a trans task, cTmpRepo.bbe runs with ghm and the task's RtIdNew before gjx
            // creates the work item.
            new cTmpRepo(this.m_oConnState, "", "").bbe(this.ghm, oWftNext.RtIdNew);

            wiId = this.gjx(oWftNext, oAct, newPersonnel, piId, prevWiId, rcId, data, rcRtHistItems);
        }

        return wiId;
    }

    ///<summary>测试流程任务分配的人员</summary>
    public string TestTaskUser(cWfTask wft, int starterId, int senderId, string coms = "", string val = "")
    {
        // The test operator carries only the sender's UserId.
        CESType_Operator oAct = new CESType_Operator() { UserId = senderId };

        //将流程任务里的发起人替换成starterId
        Pubfunc.f_appItemToList(starterId.ToString(), ref coms);
        //末工作项的上一步处理人默认是送工作流的那个人，大致正确
        Pubfunc.f_appItemToList(senderId.ToString(), ref coms);

        string newPersonnel = "";
        // The es object hands starterId, the extended coms list and val to gjd through gkz, gla
        // and glb.
        this.gjd(oAct, "", wft, "", ref newPersonnel, new cProcInstRepo.es() { gkz = starterId, gla = coms, glb = val });

        // An empty personnel string means no user matched, and the test reports an empty name
        // list.
        if (string.IsNullOrEmpty(newPersonnel))
            return "";

        string userNames = "";
        ESUserRepo oEsUserRepo = new ESUserRepo();
        oEsUserRepo.JoinTrans(this);

        // The resolved personnel string is passed to ESUserRepo.GetList, and the matching users'
        // names are joined with commas.
        ESUsers users = oEsUserRepo.GetList("", 0, -1, "", false, newPersonnel, false, 0, false, true);
        foreach (ESUser usr in users)
            userNames += usr.Name + ",";

        return userNames.Trim(',');
    }
}
