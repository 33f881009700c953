/*
 * Turns the records chosen by a task's data-transfer rules into new cases, work items and row data
 * for the task of the next template, and returns the ids of the work items it created. gjx drives
 * the transfer: it reads the source records, groups them into cases, fills one row per table and
 * case through gjy (server tables) or gka (local staging tables), saves the tables and marks the
 * reserved ids as used. gjy also issues standard auto ids and copies picture and link attachments
 * through ghl, which gjz creates on first use. gkf computes deadline and reminder times, gkb fills
 * the placeholders of a save prompt, gkc and gkd look up users from id lists, and gke emails done
 * notices. gjx appends next-task names, operators and quick-open entries to the ghq lists, which
 * gkg clears.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.DirectoryServices;

using ObraVan;
using System.Web;

    public partial class cProcInstRepo : BOSet1
    {
        /// <summary>
        /// Returns a comma list of the work item ids created for the next step. It returns an empty
        /// string when sRcOpers is empty or when the transfer query finds no rows. The route work
        /// items are passed to ghg.gsi before the query runs, so that call has already happened on
        /// the empty-result return. Server rows go through m_oDba2Server and staged rows through
        /// m_oDba2Local. Table saves run after all records are read.
        /// </summary>
        private string gjx(
            cWfTask oTask,
            CESType_Operator oHandler,
            string sRcOpers,//多个操作员以逗号分隔
            string sLstDeskNodeId,
            string sPreWiId,
            string sRcId,
            string sLocalRcId = "",
            string sCaseDesc = ""
            )
        {
            if (string.IsNullOrEmpty(sRcOpers))
            {
                return "";
            }
            ObraVan.IESRecordset oIfExecRecs = null;
            string[] asWiIds;
            string[] asRouterUsers;
            string sNextWiId;
            // Number of route work items. It stays 1 unless the task is parallel.
            int iWiNum = 1;
            cWorkItem oRouterWi = null;
            ESUser oUser = null;
            ESUsers oUsers = null;
            ESUserRepo oUserRepo = null;
            CESEnum_wfMean oRtoEnum = CESEnum_wfMean.DistinctName;
            string sRtoFldsOper = "";
            string sRtoIds = "";

            string[] fldIds = null;
            try
            {
                // A non-parallel task keeps the whole comma list as a single entry, so one work
                // item and one case carry all operators together. For example, "4,9" stays one
                // element and iWiNum stays 1.
                asRouterUsers = new string[] { sRcOpers };
                int i, j;
                if (oTask.Flag == CESEnum_wftaskCoManner.parallel)
                {
                    //如果是并行执行的时候，会存在一种取字段计算下一个操作用户的情况 首先找到该选择方式
                    asRouterUsers = sRcOpers.Split(',');
                    // In parallel mode each operator gets its own route work item and, unless
                    // routed by field, its own copy of each case. For example, "4,9" gives iWiNum
                    // 2.
                    iWiNum = asRouterUsers.Length;
                    foreach (CESType_wftAuthScope oScope in oTask.Auth.Scopes)
                    {
                        // Only the first byField scope is used; the break below ends the search.
                        // Its field ids are translated through DataTrans from source field to
                        // target field, so sRtoFldsOper names the query columns ("F" plus id) that
                        // hold the routing value. oUsers is loaded only here, and while it stays
                        // null no routing by field happens later.
                        if (oScope.ScopeType == CESEnum_wfScopeType.byField)
                        {
                            oUserRepo = new ESUserRepo();
                            oUserRepo.Connect(m_oConnState, "", "");
                            oUsers = oUserRepo.eak(sRcOpers);
                            sRtoIds = oScope.RtfIds;
                            oRtoEnum = oScope.RtfMeaning;
                            fldIds = sRtoIds.Split(',');
                            for (j = 0; j < fldIds.Length; j++)
                            {
                                foreach (CESType_wftDataTran oDataTran in oTask.DataTrans)
                                {
                                    if (oDataTran.RtfIdFrom.ToString() == fldIds[j])
                                    {
                                        Pubfunc.f_appItemToList("F" + oDataTran.RtfIdTo.ToString(), ref sRtoFldsOper);
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }

                // Reserves iWiNum ids in one call. After the split on commas, asWiIds[i] belongs
                // to asRouterUsers[i].
                sNextWiId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, iWiNum);
                asWiIds = sNextWiId.Split(',');
                for (i = 0; i < iWiNum; i++)
                {
                    // Creates one route work item for oTask per reserved id. Index i lines up with
                    // asRouterUsers, and the cases below link back to these items through
                    // asWiIds[iUserIdx].
                    oRouterWi = gjo(oHandler, oTask, asWiIds[i], sLstDeskNodeId, sRcId, sPreWiId, "", default(DateTime), default(DateTime), "", false, "", false);
                    ghg.gsi(oRouterWi);
                }

                // A task without transfer rules throws here, after the route work items were
                // already created, instead of building a query.
                if (oTask.DataTrans.Count == 0)
                {
                    ThrowError(string.Format("工作流定义错误，任务 {0} 未定义数据传递规则，无法传递到下一步。", oTask.TName));
                }

                // An empty sLocalRcId means the source records are read from the server by sRcId.
                // Otherwise the query built from sLocalRcId runs against the local store.
                bool bIfDataInLocal = string.IsNullOrEmpty(sLocalRcId);
                string sRortRawSql = "";

                ObraVan.cESParams oParams = new ObraVan.cESParams();

                if (bIfDataInLocal)
                {
                    sRortRawSql = oTask.DataTrans.gmm(sRcId);
                    oIfExecRecs = m_oDba2Server.ExecQuery(sRortRawSql,  oParams);
                }
                else
                {
                    sRortRawSql = oTask.DataTrans.gml(sLocalRcId);
                    oIfExecRecs = m_oDba2Local.ExecQuery(sRortRawSql,  oParams);
                }
                // With no source rows the method returns empty: no case is created and no ids are
                // marked as used.
                if (oIfExecRecs.eof)
                {
                    return "";
                }

                #region 下一个工单正式提交
                //先求出下一模板的实体对象--------------------------------------------------
                cWorkflowRepo oWfRepo = new cWorkflowRepo();
                oWfRepo.Connect(m_oDba2Local);
                // The next step is task TIdNew of template RtIdNew. Its deadline settings and its
                // type drive the rest of the transfer.
                cWorkflow oWf = oWfRepo.gpx(oTask.RtIdNew, oTask.TIdNew);
                cWfTask oNextTask = oWf.Tasks.ItemById(oTask.TIdNew);

                DateTime dtDlDate = DateTime.MinValue;

                DateTime dtRmdTime = DateTime.MinValue;
                // Deadlines of type fldtime are skipped here because they depend on the new case's
                // own field value. They are computed per case, after the staged row is saved
                // locally.
                if (oNextTask.DLType.IfDeadLine != CESEnum_wfdlType.judgeNothing && oNextTask.DLType.IfDeadLine != CESEnum_wfdlType.fldtime)
                {
                    gkf(oNextTask, ref dtDlDate, ref dtRmdTime, sLocalRcId);
                }

                // Input and start tasks count as step 0. Their rows are also staged in local
                // tables under a random key. For input tasks, routing continues from that staged
                // data after the loop.
                bool bIfStep0 = oNextTask.TType == CESEnum_wfTaskType.InTask || oNextTask.TType == CESEnum_wfTaskType.startTask;

                if (!bIfStep0)
                {
                    // For other next tasks, the task name is added to a comma list and the
                    // operators to both a comma list and a '|' list. The '|' list keeps each
                    // call's operator group apart, matching gkb, which splits next users on '|'
                    // and masks on ','.
                    Pubfunc.f_appItemToList(oNextTask.TName, ref ghq.gkv);
                    Pubfunc.f_appItemToList(sRcOpers, ref ghq.gkw);
                    Pubfunc.f_appItemToList(sRcOpers, ref ghq.gky, "|");
                }

                bool bCopyToLocal = bIfStep0;
                ESRtTables oNextTables = gim(oTask.RtIdNew);
                ESRtTable oRtTable = null;
                BOTable oDataTable = null;
                BOTable oWiTable = null;
                // The first table of the next template supplies the template name shown for the
                // next task.
                oNextTask.RtName = oNextTables.Item(0).RtName;
                bool bAllSimple = true;
                int iMainTableId = 0;
                // gmn returns the key field list and sets iMainTableId. Records whose key values
                // match their predecessor's become part of the same case.
                string sKeyFlds = oTask.DataTrans.gmn(ref iMainTableId);
                string sLastKey = "";
                string sCurKey = "";
                string sNewRcId = "";
                string sNewWiId = "";
                cRepCase oNewCase = null;
                cWorkItem oNewWi = null;
                int iNewNum = 0;
                string sNewRcIds = "";
                string[] asNewRcIds = null;
                string[] asNewWiIds = null;
                string sAllRcIds = "";
                string sAllWiIds = "";
                // For each table the transfer touches, a data table and a "_wi" table are prepared
                // and bound to the server transaction. In step 0 a local staging table is prepared
                // as well. Every dictionary is keyed by table id so the loops below pick matching
                // sets.
                List<int> tableIds = oTask.DataTrans.gxs;
                Dictionary<int, BOTable> oDataTables = new Dictionary<int, BOTable>();
                Dictionary<int, BOTable> oWiTables = new Dictionary<int, BOTable>();
                Dictionary<int, BOTable> oLocalTables = new Dictionary<int, BOTable>();
                Dictionary<string, eq> oTmpCases = new Dictionary<string, eq>();
                BOTable oLocalTable = null;
                foreach (int iTableId in tableIds)
                {
                    oRtTable = oNextTables.ItemById(iTableId);
                    // A single non-simple (detail) table is enough to turn on grouping by key.
                    if (oRtTable.Style != CESEnum_TabStyle.simple)
                    {
                        bAllSimple = false;
                    }
                    oDataTable = oRtTable.cnn("", false);
                    oDataTable.JoinTrans(m_oDba2Server);
                    oDataTables.Add(iTableId, oDataTable);
                    oWiTable = oRtTable.cnn("_wi", false);
                    oWiTable.JoinTrans(m_oDba2Server);
                    oWiTables.Add(iTableId, oWiTable);
                    if (bCopyToLocal)
                    {
                        oLocalTable = oRtTable.cnk();
                        oLocalTable.JoinTrans(m_oDba2Local);
                        oLocalTables.Add(iTableId, oLocalTable);
                    }
                }

                string sTmpKey = "";
                string sRetWiIds = "";
                Dictionary<int, string> oAutoIds = null;
                string sRouteValue = "";
                int iUserIdx = -1;
                // sCaseDesc is rebuilt for every case, so the caller's value is kept here as the
                // fallback.
                string sDefaultDesc = sCaseDesc;
                // One pass over the records. A new case starts when the key differs from the
                // previous record's key, or on every record when all tables are simple. Otherwise
                // the record only adds detail rows to the current case. Only neighbouring records
                // are compared: keys A,A,B give two cases, the second A record adding a detail row
                // to the first case, while A,B,A give three cases.
                while (!oIfExecRecs.eof)
                {
                    sCurKey = DBHelper.RecAbstract(oIfExecRecs, sKeyFlds, true, ",");
                    if (sCurKey != sLastKey || bAllSimple)
                    {
                        iUserIdx = -1;
                        if (oUsers != null)
                        {
                            // Routing by field compares the value in the mapped columns with each
                            // operator's name or login, depending on the scope's meaning. The
                            // first match wins, and any other meaning never matches.
                            sRouteValue = DBHelper.RecAbstract(oIfExecRecs, sRtoFldsOper, false, "");
                            if (!string.IsNullOrEmpty(sRouteValue))
                            {
                                for (i = 0; i < asRouterUsers.Length; i++)
                                {
                                    // Every operator entry must parse as an integer here; a
                                    // non-numeric entry throws.
                                    oUser = oUsers.ItemById(int.Parse(asRouterUsers[i]));
                                    switch (oRtoEnum)
                                    {
                                        case CESEnum_wfMean.DistinctName:
                                            if (oUser.Name == sRouteValue)
                                            {
                                                iUserIdx = i;
                                            }
                                            break;
                                        case CESEnum_wfMean.Login:
                                            if (oUser.Login == sRouteValue)
                                            {
                                                iUserIdx = i;
                                            }
                                            break;
                                    }
                                    if (iUserIdx != -1)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        // A routed record yields a single case for the matched operator; an
                        // unrouted one yields one case per route work item. For example, with
                        // operators 4,9 and a route value matching 9, iNewNum is 1 and iUserIdx is
                        // 1. With no match, iNewNum is 2.
                        iNewNum = iWiNum;
                        if (iUserIdx != -1)
                        {
                            iNewNum = 1;
                        }
                        // Case ids and work item ids are reserved in batches of iNewNum. They are
                        // collected in sAllRcIds and sAllWiIds so that MarkUsed can confirm all of
                        // them after the saves.
                        sNewRcIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdRcId, iNewNum);
                        sNextWiId = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdWiId, iNewNum);
                        asNewRcIds = sNewRcIds.Split(',');
                        asNewWiIds = sNextWiId.Split(',');
                        Pubfunc.f_appItemToList(sNewRcIds, ref sAllRcIds);
                        Pubfunc.f_appItemToList(sNextWiId, ref sAllWiIds);
                        sCaseDesc = "";
                        // Transfer rules flagged IfIndex 1 build the case description from the
                        // record's target columns, as a comma list.
                        foreach (CESType_wftDataTran oDataTran in oTask.DataTrans)
                        {
                            if (oDataTran.IfIndex == 1)
                            {
                                Pubfunc.f_appItemToList(DBHelper.RecAbstract(oIfExecRecs, "F" + oDataTran.RtfIdTo, false, ","), ref sCaseDesc);
                            }
                        }
                        if (string.IsNullOrEmpty(sCaseDesc))
                        {
                            sCaseDesc = sDefaultDesc;
                        }
                        for (j = 0; j < iNewNum; j++)
                        {
                            // When no operator was routed, case j goes to operator j. The index is
                            // reset to -1 at the end of each pass so the next j is taken.
                            if (iUserIdx == -1)
                            {
                                iUserIdx = j;
                            }
                            sNewRcId = asNewRcIds[j];
                            sNewWiId = asNewWiIds[j];
                            oNewCase = new cRepCase();
                            oNewCase.Id = sNewRcId;
                            // The case points to the route work item of its operator.
                            oNewCase.WiId = asWiIds[iUserIdx];
                            oNewCase.RtId = oTask.RtIdNew;
                            oNewCase.Filler = oHandler;
                            oNewCase.LstFiller = oHandler;
                            oNewCase.State = 0;
                            oNewCase.Desc = sCaseDesc;
                            ghh.qn(ref oNewCase, false, 0, "");
                            // The new work item belongs to the next task and to the new case. It
                            // follows its operator's route work item, is assigned that operator
                            // entry and carries the deadline computed earlier.
                            oNewWi = gjo(oHandler, oNextTask, sNewWiId, sLstDeskNodeId, sNewRcId, asWiIds[iUserIdx], asRouterUsers[iUserIdx], dtDlDate, dtRmdTime, sCaseDesc, false, "", true);
                            oRtTable = oNextTables.ItemById(iMainTableId);
                            oDataTable = oDataTables[iMainTableId];
                            if (bIfStep0)
                            {
                                // The random key marks the staged local rows and the oTmpCases
                                // entry that the step routing after the loop reads.
                                sTmpKey = Pubfunc.GetRndName();
                                eq oTmpCase = new eq();
                                oTmpCase.gko = sTmpKey;
                                oTmpCase.gkp = sNewWiId;
                                oTmpCase.gkq = sNewRcId;
                                oTmpCase.gkr = oNextTask.TId;
                                oTmpCase.gks = asRouterUsers[iUserIdx];
                                oTmpCases.Add(sTmpKey, oTmpCase);
                                if (bCopyToLocal)
                                {
                                    oLocalTable = oLocalTables[iMainTableId];
                                    gka(oIfExecRecs, oLocalTable, oTask, oRtTable, sTmpKey);
                                    // Saved at once, not with the other tables at the end, because
                                    // gkf below reads the fldtime deadline field back from the
                                    // local store by sTmpKey.
                                    oLocalTable.Add2DB(-1, "", true, -1, false, true);
                                    if (oNextTask.DLType.IfDeadLine == CESEnum_wfdlType.fldtime)
                                    {
                                        dtDlDate = DateTime.MinValue;
                                        dtRmdTime = DateTime.MinValue;
                                        gkf(oNextTask, ref dtDlDate, ref dtRmdTime, sTmpKey);
                                        oNewWi.DlDate = dtDlDate;
                                        oNewWi.RmdTime = dtRmdTime;
                                    }
                                }
                            }
                            if (oTask.IfSendSms || oTask.IfSendEmail || oTask.IfSendNews || oTask.IfSendWxAndDing)
                            {
                                // Notices set on the current task are created before the work item
                                // reaches ghg.gsi. The item is passed by reference, so the call
                                // may replace it.
                                _CreateWi_Notice(oHandler, oTask, ref oNewWi, sLocalRcId, sCaseDesc, null, null, null, null, CESEnum_ImQSourceType.wfTodo);
                            }
                            ghg.gsi(oNewWi);
                            try
                            {
                                // An error while filling the main row is rethrown with the
                                // template name in front of its message.
                                gjy(oIfExecRecs, oDataTable, sRcId, sNewRcId, sNewWiId, oTask, oRtTable, oHandler, ref oAutoIds, sLocalRcId, false, oNextTask.Flds);
                            }
                            catch (System.Exception oErr)
                            {
                                throw new ESProgException(string.Format("模板 \"{0}\": {1}", oRtTable.RtName, oErr.Message));
                            }
                            // Only normal and start tasks return their work item ids here. For
                            // input tasks, the returned ids come from the step routing after the
                            // loop.
                            if (oNextTask.TType == CESEnum_wfTaskType.normalTask || oNextTask.TType == CESEnum_wfTaskType.startTask)
                            {
                                Pubfunc.f_appItemToList(sNewWiId, ref sRetWiIds);
                                // Quick open applies when the handler's user id is in this case's
                                // operator list. The entry has the form rcId:wiId.
                                if (oTask.QuickOpen && Pubfunc.f_itemExists(oHandler.UserId.ToString(), asRouterUsers[iUserIdx], ","))
                                {
                                    Pubfunc.f_appItemToList(sNewRcId + ":" + sNewWiId, ref ghq.gkx);
                                }
                                if (oNextTask.IfSendSms || oNextTask.IfSendEmail || oNextTask.IfSendNews || oNextTask.IfSendWxAndDing)
                                {
                                    // Step-0 notices read field values through the staging key,
                                    // other notices through sLocalRcId. Both also receive the
                                    // record and the auto ids just issued for the main data row.
                                    if (bIfStep0)
                                    {
                                        _CreateWi_Notice(oHandler, oNextTask, ref oNewWi, sTmpKey, sCaseDesc, null, null, oIfExecRecs, oAutoIds, CESEnum_ImQSourceType.wfTodo);
                                    }
                                    else
                                    {
                                        _CreateWi_Notice(oHandler, oNextTask, ref oNewWi, sLocalRcId, sCaseDesc, null, null, oIfExecRecs, oAutoIds, CESEnum_ImQSourceType.wfTodo);
                                    }
                                }
                            }
                            // The work item table is filled after the data table because gjy
                            // copies the auto ids stored in oAutoIds for the data row into it,
                            // then clears them.
                            oWiTable = oWiTables[iMainTableId];
                            gjy(oIfExecRecs, oWiTable, sRcId, sNewRcId, sNewWiId, oTask, oRtTable, oHandler, ref oAutoIds, sLocalRcId, true, oNextTask.Flds);
                            // Other simple tables get one row per case, filled in the same order:
                            // data table first, then work item table.
                            foreach (int iSubTableId in oDataTables.Keys)
                            {
                                oRtTable = oNextTables.ItemById(iSubTableId);
                                if (oRtTable.Style == CESEnum_TabStyle.simple && oRtTable.Id != iMainTableId)
                                {
                                    oDataTable = oDataTables[iSubTableId];
                                    gjy(oIfExecRecs, oDataTable, sRcId, sNewRcId, sNewWiId, oTask, oRtTable, oHandler, ref oAutoIds, sLocalRcId, false, oNextTask.Flds);
                                    oWiTable = oWiTables[iSubTableId];
                                    gjy(oIfExecRecs, oWiTable, sRcId, sNewRcId, sNewWiId, oTask, oRtTable, oHandler, ref oAutoIds, sLocalRcId, true, oNextTask.Flds);
                                    if (bCopyToLocal)
                                    {
                                        oLocalTable = oLocalTables[iSubTableId];
                                        gka(oIfExecRecs, oLocalTable, oTask, oRtTable, sTmpKey);
                                    }
                                }
                            }
                            iUserIdx = -1;
                        }
                    }
                    // Every record, including the one that started a case, adds one row to each
                    // detail table. These rows are tied to the case and work item ids most
                    // recently assigned above.
                    foreach (int iDetailTableId in oDataTables.Keys)
                    {
                        oRtTable = oNextTables.ItemById(iDetailTableId);
                        if (oRtTable.Style != CESEnum_TabStyle.simple)
                        {
                            oDataTable = oDataTables[iDetailTableId];
                            gjy(oIfExecRecs, oDataTable, sRcId, sNewRcId, sNewWiId, oTask, oRtTable, oHandler, ref oAutoIds, sLocalRcId, false, oNextTask.Flds);
                            oWiTable = oWiTables[iDetailTableId];
                            gjy(oIfExecRecs, oWiTable, sRcId, sNewRcId, sNewWiId, oTask, oRtTable, oHandler, ref oAutoIds, sLocalRcId, true, oNextTask.Flds);
                            if (bCopyToLocal)
                            {
                                oLocalTable = oLocalTables[iDetailTableId];
                                gka(oIfExecRecs, oLocalTable, oTask, oRtTable, sTmpKey);
                            }
                        }
                    }
                    sLastKey = sCurKey;
                    oIfExecRecs.MoveNext();
                }

                // Because of the short-circuit, data tables are written only when the next task is
                // an input task. Work item tables are written for every table id.
                foreach (int iSaveTableId in oDataTables.Keys)
                {
                    oDataTable = oDataTables[iSaveTableId];
                    if (oNextTask.TType == CESEnum_wfTaskType.InTask && !oDataTable.Add2DB(-1, "", true, -1, false, true))
                    {
                        ThrowError(oDataTable.ErrInfo);
                    }
                    oWiTable = oWiTables[iSaveTableId];
                    if (!oWiTable.Add2DB(-1, "", true, -1, false, true))
                    {
                        ThrowError(oWiTable.ErrInfo);
                    }
                    // The local staging table for iSaveTableId is saved as well; the main table's was
                    // saved per case above.
                    if (bCopyToLocal)
                    {
                        oLocalTable = oLocalTables[iSaveTableId];
                    }
                    if (bCopyToLocal && iSaveTableId != iMainTableId && !oLocalTable.Add2DB(-1, "", true, -1, false, true))
                    {
                        ThrowError(oLocalTable.ErrInfo);
                    }
                }

                // Marks the reserved case ids and work item ids as used within this transaction,
                // after the saves above succeeded.
                ESStdAutoIdRepo oStdAutoIdRepo = new ESStdAutoIdRepo();
                oStdAutoIdRepo.JoinTrans(this);
                if (!oStdAutoIdRepo.MarkUsed(sAllRcIds, sAllWiIds))
                {
                    ThrowError(oStdAutoIdRepo.ErrInfo);
                }

                if (oNextTask.TType != CESEnum_wfTaskType.InTask)
                {
                    return sRetWiIds;
                }

                string sNextTaskIds = "";
                string[] asNextTaskIds = null;
                bool bNoParallelStep = true;
                cWfTask oStepTask;
                foreach (eq oTmpCase in oTmpCases.Values)
                {
                    // gja picks the next task ids for a staged case from its key, template, case
                    // id and task id. An empty result means that case creates nothing further.
                    sNextTaskIds = gja(oTmpCase.gko, oTask.RtIdNew, oTmpCase.gkq, oTmpCase.gkr, oWf, false);
                    if (!string.IsNullOrEmpty(sNextTaskIds))
                    {
                        asNextTaskIds = sNextTaskIds.Split(',');
                        // bNoParallelStep is reset for each case. Once a parallel normal or start
                        // task has been created, the following gjc calls for that case get true as
                        // their last argument.
                        bNoParallelStep = true;
                        for (i = 0; i < asNextTaskIds.Length; i++)
                        {
                            sNextWiId = gjc(oHandler, oTmpCase.gkq, oTmpCase.gkp, sLstDeskNodeId, int.Parse(asNextTaskIds[i]), oWf, oTmpCase.gko, oTmpCase.gks, oTmpCase.gkt, oNextTask, !bNoParallelStep);
                            oStepTask = oWf.Tasks.ItemById(int.Parse(asNextTaskIds[i]));
                            if (oStepTask.TType == CESEnum_wfTaskType.startTask || oStepTask.TType == CESEnum_wfTaskType.normalTask)
                            {
                                if (oStepTask.Flag == CESEnum_wftaskCoManner.parallel)
                                {
                                    bNoParallelStep = false;
                                }
                            }
                            // Quick open here checks the handler against the operator list stored
                            // with the staged case.
                            if (oTask.QuickOpen && Pubfunc.f_itemExists(oHandler.UserId.ToString(), oTmpCase.gks, ","))
                            {
                                Pubfunc.f_appItemToList(oTmpCase.gkq + ":" + sNextWiId, ref ghq.gkx);
                            }
                            Pubfunc.f_appItemToList(sNextWiId, ref sRetWiIds);
                        }
                    }
                }
                return sRetWiIds;
                #endregion
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The using block disposes the recordset on every exit. If the query never ran,
                // the variable is null and using skips Dispose.
                using (oIfExecRecs) { }
            }
        }

        /// <summary>
        /// Appends one row, at index RecordNum, to oTable from the current record. It writes the
        /// transferred field values, then auto ids for auto-id fields that were not transferred,
        /// then the system columns. Detail tables with no transferred fields get no row. oAutoIds
        /// carries ids from a data-table call to the next work-item-table call. For example, a data
        /// row that issues "A001" for field 12 leads the "_wi" call to write "A001" into field 12
        /// and then set oAutoIds to null.
        /// </summary>
        private void gjy(
            ObraVan.IESRecordset oRecs,
            BOTable oTable,
            string sSrcRcId,
            string sRcId,
            string sWiId,
            cWfTask oTask,
            ESRtTable oRtTable,
            CESType_Operator oHandler,
            ref Dictionary<int, string> oAutoIds,
            string sLocalRcId = "",
            bool bIsWiTable = false,
            cWftFlds oFlds = null
            )
        {
            int iRow = oTable.RecordNum;
            ESRtField oField = null;
            List<int> fieldIds = oTask.DataTrans.gmo(oRtTable.Id);
            if (fieldIds.Count == 0 && oRtTable.Style != CESEnum_TabStyle.simple)
            {
                return;
            }
            object oValue = null;
            bool bIsNull = false;
            List<string> donePics = new List<string>();
            string sPicValue = "";
            foreach (int iFieldId in fieldIds)
            {
                oField = oRtTable.Fields.ItemById(iFieldId);
                // Source columns are named "F" plus the field id. A null value is written with the
                // isNull state.
                oValue = oRecs.get_fields("F" + iFieldId.ToString(), System.Reflection.Missing.Value);
                bIsNull = oValue == null;
                try
                {
                    oTable.SetFldValue(oField.RealName, oValue, iRow, false, null, bIsNull ? Enum_FldValueState.isNull : Enum_FldValueState.normal, true, false, true);
                }
                catch (System.Exception ex)
                {
                    throw new ESProgException(string.Format("表 \"{0}\": {1}", oTable.TableName, ex.Message));
                }
                // Attachments are copied only for non-empty picture or link values in data tables.
                // Work item rows just keep the value.
                if (bIsNull || oValue.ToString() == "")
                {
                    continue;
                }
                if (oField.BaseType != CESEnum_BaseType.esBaseTypePic && oField.BaseType != CESEnum_BaseType.esBaseTypeLink)
                {
                    continue;
                }
                if (bIsWiTable)
                {
                    continue;
                }
                sPicValue = oValue.ToString();
                // donePics lives only for this call, so each value is copied once per row fill for
                // case sRcId.
                if (!donePics.Contains(sRcId + "-" + sPicValue))
                {
                    gjz();
                    if (oField.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        ghl.bxx(sSrcRcId, sRcId, oTask.RtIdNew, sLocalRcId, CESEnum_PicOrLink.ePic, sPicValue, iFieldId);
                    }
                    if (oField.BaseType == CESEnum_BaseType.esBaseTypeLink)
                    {
                        ghl.bxx(sSrcRcId, sRcId, oTask.RtIdNew, sLocalRcId, CESEnum_PicOrLink.eLink, sPicValue, iFieldId);
                    }
                    donePics.Add(sRcId + "-" + sPicValue);
                }
            }

            List<int> autoFieldIds = oRtTable.gvj;
            ESStdAutoId oStdAutoId = null;
            string sNewId = "";
            bool bNoBindNoId;
            string sBindValue;
            bool bBindMissing = false;
            // Work item tables are recognised when the lower-cased name ends in "_wi" or, in
            // bracketed form, "_wi]". The bIsWiTable argument plays no part in the auto-id
            // handling.
            bool bWiTable = oTable.TableName.ToLower().EndsWith("_wi") || oTable.TableName.ToLower().EndsWith("_wi]");
            foreach (int iFieldId in autoFieldIds)
            {
                // Fields already filled by transfer get no auto id, and neither do fields outside
                // oFlds when oFlds is given.
                if (fieldIds.Contains(iFieldId))
                {
                    continue;
                }
                if (oFlds != null && !oFlds.ContainsId(iFieldId))
                {
                    continue;
                }
                // A work item row copies the id issued for the data row instead of drawing a new
                // one.
                if (bWiTable && oAutoIds != null && oAutoIds.ContainsKey(iFieldId))
                {
                    oField = oRtTable.Fields.ItemById(iFieldId);
                    oTable.SetFldValue(oField.RealName, oAutoIds[iFieldId], iRow, false, null, Enum_FldValueState.normal, true, false, true);
                    continue;
                }
                // ghj is created on first need and joined to this object's transaction.
                if (ghj == null)
                {
                    ghj = new ESStdAutoIdRepo();
                    ghj.JoinTrans(this);
                }
                oField = oRtTable.Fields.ItemById(iFieldId);
                // Auto-id definitions are cached in ghk by StdId, so each definition is fetched
                // from ghj once.
                if (ghk.ContainsId(oField.StdId))
                {
                    oStdAutoId = ghk.ItemById(oField.StdId);
                }
                else
                {
                    oStdAutoId = ghj.GetOne(oField.StdId);
                    if (oStdAutoId == null)
                    {
                        ThrowError(ghj.ErrInfo);
                    }
                    ghk.Add(oStdAutoId.Name, oStdAutoId, oField.StdId);
                }
                bNoBindNoId = oField.FldStdList.Item(0).NoBindNoId;
                bBindMissing = false;
                // Only thisCaseVar binding parts read values from the record, and each value goes
                // to ghj.dgv with its part id. A binding counts as missing when its column is
                // absent or its value is empty.
                foreach (ESRtFldStd_BindTo oBind in oField.FldIdBinds)
                {
                    if (oBind.Type != CESEnum_IdPartType.thisCaseVar)
                    {
                        continue;
                    }
                    if (oRecs.TryGetFieldIndex("F" + oBind.BindRtfId) < 0)
                    {
                        bBindMissing = true;
                    }
                    else
                    {
                        sBindValue = oRecs.get_fields("F" + oBind.BindRtfId, "").ToString();
                        ghj.dgv(oField.StdId, sBindValue, oBind.PartId);
                        if (string.IsNullOrEmpty(sBindValue))
                        {
                            bBindMissing = true;
                        }
                    }
                }
                // An id is skipped only when NoBindNoId is set and a binding is missing. For
                // example, NoBindNoId true with an empty bound column leaves the field without an
                // id.
                if (!bNoBindNoId || !bBindMissing)
                {
                    sNewId = ghj.NewId(oStdAutoId.Name, m_oConnState.loginInfo.sesId, sRcId, sWiId, 1, oHandler.UserId);
                    oTable.SetFldValue(oField.RealName, sNewId, iRow, false, null, Enum_FldValueState.normal, true, false, true);
                    if (!bWiTable)
                    {
                        if (oAutoIds == null)
                        {
                            oAutoIds = new Dictionary<int, string>();
                        }
                        // Only ids issued for data tables are kept. Dictionary.Add throws if the
                        // field id is already present.
                        oAutoIds.Add(iFieldId, sNewId);
                    }
                }
            }
            // Writes the system columns: template id, case id, work item id, a 1-based row number
            // (iRow 0 gives 1) and Cn 0.
            oTable.SetFldValue("ExcelServerRtId", oRtTable.RtId, iRow, false, null, Enum_FldValueState.normal, true, false, true);
            oTable.SetFldValue("ExcelServerRcId", sRcId, iRow, false, null, Enum_FldValueState.normal, true, false, true);
            oTable.SetFldValue("ExcelServerWiId", sWiId, iRow, false, null, Enum_FldValueState.normal, true, false, true);
            oTable.SetFldValue("ExcelServerRn", iRow + 1, iRow, false, null, Enum_FldValueState.normal, true, false, true);
            oTable.SetFldValue("ExcelServerCn", 0, iRow, false, null, Enum_FldValueState.normal, true, false, true);
            // Clearing the ids after a work item row ends the sharing, so the next case issues
            // fresh ids.
            if (bWiTable)
            {
                oAutoIds = null;
            }
        }

        /// <summary>
        /// Creates ghl on first use, joins it to this object's transaction and calls bxh once.
        /// Later calls do nothing.
        /// </summary>
        private void gjz()
        {
            if (ghl == null)
            {
                ghl = new ESCasePic();
                ghl.JoinTrans(this);
                ghl.bxh();
            }
        }

        /// <summary>
        /// Appends one row to a local staging table. Transferred values are written under their raw
        /// column names ("F" plus id), not the field's RealName. Unlike gjy, it issues no auto ids
        /// and copies no attachments.
        /// </summary>
        private void gka(ObraVan.IESRecordset oRecs, BOTable oTable, cWfTask oTask, ESRtTable oRtTable, string sTmpKey)
        {
            int iRow = oTable.RecordNum;
            List<int> fieldIds = oTask.DataTrans.gmo(oRtTable.Id);
            if (fieldIds.Count == 0 && oRtTable.Style != CESEnum_TabStyle.simple)
            {
                return;
            }
            object oValue = null;
            bool bIsNull = false;
            string sFldName = "";
            foreach (int iFieldId in fieldIds)
            {
                sFldName = "F" + iFieldId.ToString();
                oValue = oRecs.get_fields(sFldName, System.Reflection.Missing.Value);
                bIsNull = oValue == null;
                oTable.SetFldValue(sFldName, oValue, iRow, false, null, bIsNull ? Enum_FldValueState.isNull : Enum_FldValueState.normal, true, false, true);
            }
            // The key and row number are written to the row that received the field values.
            oTable.SetFldValue("kk", sTmpKey, iRow, false, null, Enum_FldValueState.normal, true, false, true);
            oTable.SetFldValue("rn", iRow + 1, iRow, false, null, Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// Returns oWi.SavePrompt with its placeholders filled. {vLastMask} comes from ghg.gsk for
        /// this work item and {vCurMask} is the task name. {vNextMask} and {vNextUser} come from
        /// sNextMasks, a comma list, and sNextUsers, '|'-separated groups of comma-separated user
        /// ids that gkc turns into names.
        /// </summary>
        private string gkb(cWorkItem oWi, string sNextMasks, string sNextUsers)
        {
            string sPrompt = oWi.SavePrompt;
            if (sPrompt.IndexOf("{vLastMask}") >= 0)
            {
                sPrompt = sPrompt.Replace("{vLastMask}", ghg.gsk(oWi.WiId));
            }
            if (sPrompt.IndexOf("{vCurMask}") >= 0)
            {
                sPrompt = sPrompt.Replace("{vCurMask}", oWi.TName);
            }
            try
            {
                if (sPrompt.IndexOf("{vNextMask}") >= 0)
                {
                    if (sPrompt.IndexOf("{vNextUser}") >= 0)
                    {
                        string sLine = "";
                        string sLines = "";
                        string[] asMasks = sNextMasks.Split(',');
                        string[] asUsers = sNextUsers.Split('|');
                        // With several masks and {vNextUser}, the prompt is copied once per mask:
                        // the i-th mask is paired with the i-th user group and the lines are
                        // joined by CRLF. For example, masks "A,B" and users "4|7,9" give two
                        // lines, A with user 4's name and B with the names of 7 and 9.
                        if (asMasks.Length > 1)
                        {
                            for (int i = 0; i < asMasks.Length; i++)
                            {
                                sLine = sPrompt;
                                sLine = sLine.Replace("{vNextMask}", asMasks[i]);
                                sLine = sLine.Replace("{vNextUser}", gkc(asUsers[i]));
                                Pubfunc.f_appItemToList(sLine, ref sLines, "\r\n");
                            }
                            sPrompt = sLines;
                        }
                        else
                        {
                            sPrompt = sPrompt.Replace("{vNextMask}", sNextMasks);
                            sPrompt = sPrompt.Replace("{vNextUser}", gkc(sNextUsers));
                        }
                    }
                    else
                    {
                        sPrompt = sPrompt.Replace("{vNextMask}", sNextMasks);
                    }
                }
                else if (sPrompt.IndexOf("{vNextUser}") >= 0 && !string.IsNullOrEmpty(sNextUsers))
                {
                    // Without {vNextMask}, all user groups merge into one comma list before the
                    // names are looked up.
                    sPrompt = sPrompt.Replace("{vNextUser}", gkc(sNextUsers.Replace("|", ",")));
                }
            }
            catch (System.Exception)
            {
            }
            // An exception in the next-mask part is discarded, and the prompt returns as far as it
            // was filled. For example, three masks with two user groups fail on the third group,
            // and the prompt keeps its {vNextMask} and {vNextUser} text.
            return sPrompt;
        }

        /// <summary>
        /// Adds one integer parameter for each comma entry that parses after trimming, named
        /// UserId0, UserId1 and so on, and returns matching "?" marks. For example, "5, x,7" adds 5
        /// and 7 and returns "?,?". Input with no valid entry returns an empty string.
        /// </summary>
        private string BuildUserIdParams(string sUserIds, ObraVan.cESParams oParams)
        {
            string sMarks = "";
            int iIdx = 0;
            int iUserId;
            foreach (string sUserId in sUserIds.Split(','))
            {
                if (!int.TryParse(sUserId.Trim(), out iUserId))
                {
                    continue;
                }
                oParams.SetInt(iIdx, "UserId" + iIdx.ToString(), iUserId, false, null);
                sMarks = sMarks == "" ? "?" : sMarks + ",?";
                iIdx++;
            }
            return sMarks;
        }

        /// <summary>
        /// Returns the comma-joined names of the listed users whose AccState is below 2. Empty
        /// input, or input with no parseable id, returns an empty string without a query, because
        /// the in list needs at least one mark.
        /// </summary>
        private string gkc(string sUserIds)
        {
            if (string.IsNullOrEmpty(sUserIds))
            {
                return "";
            }
            ObraVan.cESParams oParams = new ObraVan.cESParams();
            string sMarks = BuildUserIdParams(sUserIds, oParams);
            if (sMarks == "")
            {
                return "";
            }
            string sSql = "select UserName from ES_User where UserId in ({0}) and AccState < 2";
            // Only the generated "?" marks are formatted into the SQL text; the ids travel as
            // parameters.
            sSql = string.Format(sSql, sMarks);
            ObraVan.IESRecordset oRecs = null;
            try
            {
                oRecs = m_oDba2Server.ExecQuery(sSql, oParams);
                return DBHelper.LinkFldValue(oRecs, 0, ",");
            }
            finally
            {
                using (oRecs) { }
            }
        }

        /// <summary>
        /// Uses the same filter as gkc but returns user ids. The result is the input ids without
        /// unparseable entries and without users whose AccState is 2 or more.
        /// </summary>
        private string gkd(string sUserIds)
        {
            if (string.IsNullOrEmpty(sUserIds))
            {
                return "";
            }
            ObraVan.cESParams oParams = new ObraVan.cESParams();
            string sMarks = BuildUserIdParams(sUserIds, oParams);
            if (sMarks == "")
            {
                return "";
            }
            string sSql = "select UserId from ES_User where UserId in ({0}) and AccState < 2";
            sSql = string.Format(sSql, sMarks);
            ObraVan.IESRecordset oRecs = null;
            try
            {
                oRecs = m_oDba2Server.ExecQuery(sSql, oParams);
                return DBHelper.LinkFldValue(oRecs, 0, ",");
            }
            finally
            {
                using (oRecs) { }
            }
        }

        /// <summary>
        /// Emails the done notice for work item oWi to its other to-do users: the ES_Witodo users
        /// of this work item with AccState below 2, excluding the handler. Nothing is sent when
        /// there is no such user, when email is off or notice 3 is missing on the task, or when
        /// none of the users has an email address. Subject and body are rendered from the task's
        /// done templates by the rule agent and passed to gjl.
        /// </summary>
        private void gke(CESType_Operator oHandler, cWfTask oTask, cWorkItem oWi, string sLocalRcId, string sCaseDesc)
        {
            string sSql = "select a.* from ES_Witodo a,ES_User b  where a.WiId = ? and b.userId = a.userId and b.accState < 2 and a.userId <> ? order by a.wiId,a.userId";
            ObraVan.cESParams oParams = new ObraVan.cESParams();
            oParams.SetText(0, "WiId", oWi.WiId, false, false, null);
            oParams.SetInt(1, "userId", oHandler.UserId, false, null);
            ObraVan.IESRecordset oRecs = m_oDba.ExecQuery(sSql, oParams);
            if (oRecs.rowCount == 0)
            {
                return;
            }
            string sUserIds = "";
            // Reads rowCount rows, moving forward after each one.
            for (int i = 0; i < oRecs.rowCount; i++)
            {
                Pubfunc.f_appItemToList(oRecs.get_fieldsInt("userId", 0).ToString(), ref sUserIds);
                oRecs.MoveNext();
            }
            ESUserRepo oUserRepo = new ESUserRepo();
            oUserRepo.Connect(m_oDba);
            ESUsers oUsers = oUserRepo.eai(sUserIds);
            // A null user list means the repository failed and is raised as an error; an empty
            // list just ends the method.
            if (oUsers == null)
            {
                ThrowError(oUserRepo.ErrInfo);
            }
            if (oUsers.Count == 0)
            {
                return;
            }
            string sUserNames = "";
            foreach (ESUser oUser in oUsers)
            {
                Pubfunc.f_appItemToList(oUser.Name, ref sUserNames);
            }

            cRuleAgent oRuleAgent = new cRuleAgent();
            oRuleAgent.Connect(m_oConnState, "", m_sLocalDbKey);
            oRuleAgent.InitForApp(oTask.RtId, oHandler.UserId, oWi.RcId, sLocalRcId, oTask.TName, null, null, true);
            // The variable map is cleared before the seven notice variables below are added.
            oRuleAgent.ahu.Clear();
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_tmpName, oTask.RtName);
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_currentTask, oTask.TName);
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_caseDesc, sCaseDesc);
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_CreBy, oWi.CreByName);
            // A deadline on or before 1900-01-01 counts as unset, which includes
            // DateTime.MinValue. A message text from GetErrMsg is shown in its place.
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_DlDate, oWi.DlDate > new DateTime(1900, 1, 1) ? oWi.DlDate.ToString() : GetErrMsg(35543, new string[0]));
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_userTodo, sUserNames);
            oRuleAgent.ahu.Add(RulePubFunc.cst_SysVar_ComBy, oHandler.UserName);

            string sSubjectTpl = "";
            string sBodyTpl = "";
            string sSubject = "";
            string sBody = "";
            string sEmails;
            if (oTask.IfSendEmail && oTask.Notices.ContainsId(3))
            {
                sEmails = "";
                foreach (ESUser oUser in oUsers)
                {
                    if (!string.IsNullOrEmpty(oUser.Email))
                    {
                        Pubfunc.f_appItemToList(oUser.Email, ref sEmails);
                    }
                }
                if (string.IsNullOrEmpty(sEmails))
                {
                    return;
                }
                oTask.Notices.gmf(CESEnum_wftNoticeType.done, ref sSubjectTpl, ref sBodyTpl);
                sBody = oRuleAgent.aka(sBodyTpl, em.gbz(35553, new string[] { oTask.TName }));
                sSubject = oRuleAgent.aka(sSubjectTpl, em.gbz(35554, new string[] { oTask.TName }));
                gjl(oWi.WiId, sEmails, sSubject, sBody, oWi.RcId);
            }
        }

        /// <summary>
        /// Sets dtDlDate and, when reminders are on, dtRmdTime according to oTask's deadline type.
        /// judgeNothing leaves both values untouched. fldtime reads the deadline from field DlRtfId
        /// of the local record sLocalRcId; a missing or null value also returns early, so no
        /// reminder is computed.
        /// </summary>
        private void gkf(cWfTask oTask, ref DateTime dtDlDate, ref DateTime dtRmdTime, string sLocalRcId = "")
        {
            if (oTask.DLType.IfDeadLine == CESEnum_wfdlType.judgeNothing)
            {
                return;
            }
            if (oTask.DLType.IfDeadLine == CESEnum_wfdlType.fldtime)
            {
                Dictionary<string, object> fldValues = new Dictionary<string, object>();
                ESRtTableRepo oRtTableRepo = new ESRtTableRepo();
                oRtTableRepo.cpo(oTask.RtId, oTask.DLType.DlRtfId.ToString(), sLocalRcId, ref fldValues, false, m_oDba2Local);
                string sFldName = "F" + oTask.DLType.DlRtfId.ToString();
                if (!fldValues.ContainsKey(sFldName) || fldValues[sFldName] == null)
                {
                    return;
                }
                dtDlDate = Convert.ToDateTime(fldValues[sFldName]);
            }
            else if (oTask.DLType.IfDeadLine == CESEnum_wfdlType.timePoint)
            {
                dtDlDate = oTask.DLType.DlTime;
            }
            else
            {
                // Relative deadlines start from the server's date and time. Interval adds to the
                // current time; the other types add to the server's date and then take the time of
                // day from DlTime. For example, tuDay with TdNum 2 and DlTime 17:30 gives two days
                // later at 17:30, while Interval with 3 hours from 09:15 gives 12:15.
                DateTime dtToday = default(DateTime);
                DateTime dtNow = DateTime.Now;
                DBHelper.GetSysDate(m_oDba, ref dtToday, ref dtNow);
                DateTime dtBase = oTask.DLType.IfDeadLine == CESEnum_wfdlType.Interval ? dtNow : dtToday;
                // A unit not handled below leaves the end at the current time.
                DateTime dtEnd = dtNow;
                switch (oTask.DLType.TdUnit)
                {
                    case CESEnum_wftimeUnit.tuMinute:
                        dtEnd = dtBase.AddMinutes(oTask.DLType.TdNum);
                        break;
                    case CESEnum_wftimeUnit.tuHour:
                        dtEnd = dtBase.AddHours(oTask.DLType.TdNum);
                        break;
                    case CESEnum_wftimeUnit.tuDay:
                        dtEnd = dtBase.AddDays(oTask.DLType.TdNum);
                        break;
                    case CESEnum_wftimeUnit.tuWeek:
                        dtEnd = dtBase.AddDays(oTask.DLType.TdNum * 7);
                        break;
                    case CESEnum_wftimeUnit.tuMonth:
                        dtEnd = dtBase.AddMonths(oTask.DLType.TdNum);
                        break;
                }
                if (oTask.DLType.IfDeadLine == CESEnum_wfdlType.Interval)
                {
                    dtDlDate = dtEnd;
                }
                else
                {
                    dtDlDate = new DateTime(dtEnd.Year, dtEnd.Month, dtEnd.Day, oTask.DLType.DlTime.Hour, oTask.DLType.DlTime.Minute, oTask.DLType.DlTime.Second);
                }
            }
            if (oTask.DLType.IfRemind == 0)
            {
                return;
            }
            // The reminder lies RmdNum units before the deadline; a unit not handled below leaves
            // dtRmdTime as passed in. A reminder already in the past moves forward to now, by the
            // local clock.
            switch (oTask.DLType.RmdUnit)
            {
                case CESEnum_wftimeUnit.tuMinute:
                    dtRmdTime = dtDlDate.AddMinutes(-1 * oTask.DLType.RmdNum);
                    break;
                case CESEnum_wftimeUnit.tuHour:
                    dtRmdTime = dtDlDate.AddHours(-1 * oTask.DLType.RmdNum);
                    break;
                case CESEnum_wftimeUnit.tuDay:
                    dtRmdTime = dtDlDate.AddDays(-1 * oTask.DLType.RmdNum);
                    break;
                case CESEnum_wftimeUnit.tuWeek:
                    dtRmdTime = dtDlDate.AddDays(-1 * oTask.DLType.RmdNum * 7);
                    break;
                case CESEnum_wftimeUnit.tuMonth:
                    dtRmdTime = dtDlDate.AddMonths(-1 * oTask.DLType.RmdNum);
                    break;
            }
            if (dtRmdTime < DateTime.Now)
            {
                dtRmdTime = DateTime.Now;
            }
            // A reminder window keeps the time inside a daily range. Before the start it moves to
            // that day's start; after the end it moves to the next day's start. For example, with
            // a window of 08:00 to 18:00, 06:30 becomes 08:00 the same day and 19:00 becomes 08:00
            // the next day.
            if (oTask.DLType.IfRmdTime)
            {
                DateTime dtRmdStart = new DateTime(dtRmdTime.Year, dtRmdTime.Month, dtRmdTime.Day, oTask.DLType.RmdStartTime.Hour, oTask.DLType.RmdStartTime.Minute, oTask.DLType.RmdStartTime.Second);
                DateTime dtRmdEnd = new DateTime(dtRmdTime.Year, dtRmdTime.Month, dtRmdTime.Day, oTask.DLType.RmdEndTime.Hour, oTask.DLType.RmdEndTime.Minute, oTask.DLType.RmdEndTime.Second);
                if (dtRmdTime.CompareTo(dtRmdStart) < 0)
                {
                    dtRmdTime = dtRmdStart;
                    return;
                }
                if (dtRmdTime.CompareTo(dtRmdEnd) > 0)
                {
                    dtRmdTime = dtRmdStart.AddDays(1);
                }
            }
        }

        /// <summary>
        /// Clears all five ghq fields. gjx appends to four of them (gkv, gkw, gkx and gky), and
        /// without this reset their entries would keep adding up across transfers.
        /// </summary>
        private void gkg()
        {
            ghq.gku = "";
            ghq.gkv = "";
            ghq.gkw = "";
            ghq.gkx = "";
            ghq.gky = "";
        }
    }
