/*
 * Manages workflow process instances: it starts new ones, loads one, builds the schedule view of a
 * running instance, and undoes work items. Start requests ids, fills one main-table row plus
 * matching ES_WorkItem and ES_WiTodo rows for each record id, then saves them all in a single Add
 * call. GetSchedule reads the work item, takes the state XML from grm and, when the workflow's
 * ShowAll is set, merges the task graph into it with wWorkitemS2. That merge runs a fixed
 * pipeline: link the transfer tasks, capture link descriptions, add link edges, then drop the
 * pseudo tasks (InTask, JointTask, TermTask, transTask) and reconnect their neighbours.
 * UndoWorkitem removes dependent work items through the recursive m_lGetRidOfWorkitem and then
 * resets the container item. The set's MainTable and SubTable buffers are shared between methods,
 * so most queries clear values and filters before they start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;


using System.Security.Cryptography;
using ObraVan;


    public partial class cProcInstRepo : BOSet1
    {
        /// <summary>
        /// Builds a cProcInst from record 0 of MainTable only. It assumes a query has already
        /// loaded at least one row, which GetOne checks before calling it. ExistsInDB is set so the
        /// object counts as loaded rather than new.
        /// </summary>
        private cProcInst ReadProcInst()
        {
            cProcInst oSet = new cProcInst();

            int iRec = 0;
            oSet.ExistsInDB = true;
            oSet.PiId = MainTable.GetFldValue<string>("piId", iRec, false);
            oSet.PId = MainTable.GetFldValue<int>("pId", iRec, false);
            oSet.InitDate = MainTable.GetFldValue<DateTime>("initDate", iRec, false);
            oSet.InitUser = MainTable.GetFldValue<int>("initUser", iRec, false);
            oSet.State = MainTable.GetFldValue<int>("state", iRec, false);


            return oSet;

        }

        private void SetStartValues(cWfTask oWfTask, string sRcId, string sPiId, string sWiId, int wftId,
           CESType_Operator oUser)
        {
            int iRec = MainTable.RecordNum;
            MainTable.SetFldValue("PiId", sPiId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            // PId takes the wftId parameter, which Start fills with oWft.PId. The task's own TId
            // goes into the work item's TId field below.
            MainTable.SetFldValue("PId", wftId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValueCurrentTime("InitDate", iRec);
            MainTable.SetFldValue("InitUser", oUser.UserId, iRec, false, null, Enum_FldValueState.normal, true, false, true);

            // The first work item is created open, already checked out to the starting user under
            // the current login session, and flagged IsFirst, which makes it the start node of the
            // new instance.
            BOTable oWiTable = SubTable("ES_WorkItem");
            oWiTable.SetFldValue("WiId", sWiId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("RcId", sRcId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("TId", oWfTask.TId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("PiId", sPiId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("WiType", (int)CESEnum_wiType.Workitem, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("State", (int)CESEnum_wiState.wiState_Open, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("CreBy", oUser.UserId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("CreByName", oUser.UserName, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("CreBy_A", oUser.AgentId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("CreByName_A", oUser.AgentName, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValueCurrentTime("CreDate", iRec);
            // DlDate is written with the isNull state, so no deadline is stored at all rather than
            // a default value.
            oWiTable.SetFldValue("DlDate", null, iRec, false, null, Enum_FldValueState.isNull, true, false, true);
            oWiTable.SetFldValue("CheckoutBy", oUser.UserId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("CheckoutByName", oUser.UserName, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("CheckoutBySesId", m_oConnState.loginInfo.sesId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("State1", (int)CESEnum_wiState1.wiState_Normal, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("IsFirst", (int)CESEnum_ProcFlage.First, iRec, false, null, Enum_FldValueState.normal, true, false, true);

            oWiTable = SubTable("ES_WiTodo");
            oWiTable.SetFldValue("WiId", sWiId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
            oWiTable.SetFldValue("UserId", oUser.UserId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// 启动新流程
        /// </summary>
        public bool Start(string rtId, string rcIds, ref string wiIds, ref string piIds,ref int wftId,ref string wftName, cRcOperators operators)
        {
            // Returns true only when the final Add succeeds. Any exception is turned into error
            // info through SetErr and a false result, so callers check the return value rather
            // than catching.
            bool bOK;

            try
            {
                cWorkflowRepo m_oWfrepo = new cWorkflowRepo();
                m_oWfrepo.Connect(m_oDba2Local);


                // The task found by gpu overwrites the caller's wftId and wftName through the ref
                // parameters. This happens before any record is built.
                cWfTask oWft = m_oWfrepo.gpu(rtId, wftId);


                wftId = oWft.TId;
                wftName = oWft.TName;

                // Each comma-separated record id gets one process instance and one work item. For
                // example, "R1,R2" gives iOps 2, so two PiIds and two WiIds are requested. Entries
                // at the same position in the three arrays belong together. If GetSysId_s returns
                // fewer ids than iOps, indexing the split arrays throws, and the general catch
                // reports the error.
                string[] sRcIds = rcIds.Split(',');
                int iOps = sRcIds.Length;

                // Ids are requested through m_oDba2Server, while the workflow was read through
                // m_oDba2Local.
                piIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdPiId, iOps);
                wiIds = DBHelper.GetSysId_s(m_oDba2Server, CESEnum_SysId.SysIdWiId, iOps);

                string[] sPiIds = piIds.Split(',');
                string[] sWiIds = wiIds.Split(',');

                // Clears the buffers first so that the single Add below saves only the rows built
                // in this call.
                ClearValues();

                CESType_Operator oUser = null;
                for (int i = 0; i < iOps; i++)
                {
                    oUser = operators.Item(sRcIds[i]).opUser;
                    SetStartValues(oWft, sRcIds[i], sPiIds[i], sWiIds[i], oWft.PId, oUser);

                }

                bOK = this.Add(true, "", false);
                if (bOK)
                {
                    int iMsg = 35521;
                    int wftNameMsg = 35522;
                    LogAction(iMsg, GetErrMsg(wftNameMsg, rtId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");
                }

            }
            catch (ESCustomedException e)
            {
                // Custom exceptions are passed to SetErr unchanged. Any other exception is wrapped
                // with a "ProcInst.Start" prefix instead.
                SetErr(e);
                bOK = false;
            }
            catch (Exception e)
            {
                SetErr("Error in ProcInst.Start: " + e.Message, CESEnum_ErrType.Customed, "");
                bOK = false;
            }

            return bOK;
        }

        public cProcInst GetOne(string wiId)
        {
            // Resets the whole set so that filters from an earlier query do not narrow this
            // lookup.
            ClearValuesAndFilter();

            BOTable oTbl = SubTable("ES_Workitem");
            oTbl.SetFilter("WiId", wiId);

            
            // A null result covers both a failed query and a work item whose instance row was not
            // found.
            if (!GetOne(false, "ES_Workitem", "", true)) {
                return null;
            }

            return MainTable.RecordNum == 0 ? null : ReadProcInst();
        }

        /// <summary>
        /// 获取相关信息
        /// </summary>
        /// <param name="piId">流程编号</param>
        /// <param name="startRcId">返回开始的项目编号</param>
        internal bool GetPiStartRcId(string piId, string rtId, ref string startWiId, ref string startRcId)
        {
            this.ClearValuesAndFilter();

            BOTable oTbl = SubTable("ES_v_WiList");

            oTbl.SetFilter("PiId", piId);
            oTbl.SetFilter("State", (int)CESEnum_wiState.wiState_Com);

            return true;
        }



        private void FindLastCompletedWi(string wiId, ref string startWiId)
        {
            // Clears the set, then reads only PiId, RtId, IsFirst and State of the given work item
            // from ES_Workitem. Both a query failure and an unknown id go to ThrowError.
            this.ClearValuesAndFilter();

            BOTable oTbl = SubTable("ES_Workitem");
            oTbl.SetFilter("WiId", wiId);
            if (!oTbl.GetOne("PiId,RtId,IsFirst,State"))
            {
                ThrowError(oTbl.ErrInfo);
            }

            if (oTbl.RecordNum == 0)
            {
                ThrowError(string.Format("The workitem '{0}' does not exist", wiId));
            }

            string piId = oTbl.GetFldText("PiId");
            string rtId = oTbl.GetFldText("RtId");

            // A work item whose IsFirst equals First is already the start node of its instance, so
            // the method returns without any further query.
            bool bAlreadyFirst = oTbl.GetFldValue<int>("IsFirst", 0, false) == (int)CESEnum_ProcFlage.First;
            int iState = oTbl.GetFldValue<int>("State", 0, false);
            if (bAlreadyFirst)
            {
                //本流程已经有发起节点
                return;
            }
            else
            {
                //此流程没有发起节点

                oTbl.ClearFilter();
                // ClearFilter drops the WiId filter set above. The table is then queried for
                // completed items of the same instance and RtId.
                oTbl.SetFilter("PiId", piId);
                oTbl.SetFilter("RtId", rtId);
                oTbl.SetFilter("State", (int)CESEnum_wiState.wiState_Com);

                // Results are ordered by ComDate descending, so the last record index holds the
                // earliest completion.
                if (!oTbl.GetList(false, "WiId", "ComDate desc"))
                {
                    ThrowError(oTbl.ErrInfo);
                }
                string oLastWi = oTbl.GetFldText("WiId", (oTbl.RecordNum - 1));

            }
        }

        internal void GetWorkitemInfo(string wiId, ref string rtId, ref string rcId, ref int tId, ref string taskName,
            ref CESEnum_wiState wiState, ref CESEnum_wiState1 wiState1, ref string piId, ref int pId)
        {
            // Reads one row from the ES_v_WiList view into the ref parameters. A query failure or
            // a missing row goes to ThrowError, so callers run it inside a try block, as
            // GetSchedule does.
            BOTable oTbl = SubTable("ES_v_WiList");
            // Only this sub-table's values and filters are cleared, so a WiId filter from an
            // earlier call cannot combine with the new one.
            oTbl.ClearValuesAndFilter();
            oTbl.SetFilter("WiId", wiId);
            if (!oTbl.GetOne("State,State1,RtId,RcId,TId,TaskName,PId,PiId,IsFirst"))
            {
                ThrowError(oTbl.ErrInfo);
            }

            if (oTbl.RecordNum == 0)
            {
                ThrowError(string.Format("The workitem '{0}' does not exist", wiId));
            }

            rtId = oTbl.GetFldText("RtId");
            rcId = oTbl.GetFldText("RcId");
            tId = oTbl.GetFldValue<int>("TId", 0, false);
            taskName = oTbl.GetFldText("TaskName");
            // The stored integers are cast directly to the enums with no range check. A value
            // outside the enum yields an unnamed enum value rather than an error.
            wiState = (CESEnum_wiState)oTbl.GetFldValue<int>("State", 0, false);
            wiState1 = (CESEnum_wiState1)oTbl.GetFldValue<int>("State1", 0, false);
            piId = oTbl.GetFldText("PiId");
            pId = oTbl.GetFldValue<int>("PId", 0, false);
        }

        /// <summary>
        /// Fills stateSpec and startWiId through grm, optionally merges the full task graph into
        /// stateSpec, and then collects link descriptions. Any exception along the way ends in
        /// SetErr with the "cProcInst.GetSchedule" prefix and a false result.
        /// </summary>
        public bool GetSchedule(string wiId,
           ref string stateSpec,
           ref string startWiId,
           ref Dictionary<string, string> linkDesc)
        {
            try
            {
                // These defaults are placeholders only; GetWorkitemInfo overwrites every one of
                // them or raises an error.
                string rtId = "";
                string rcId = "";
                int tId = 0;
                string wfTaskName = "";
                CESEnum_wiState wiState = CESEnum_wiState.wiState_Wait;
                CESEnum_wiState1 wiState1 = CESEnum_wiState1.wiState_Normal;
                string piId = "";
                int pId = 0;
                this.GetWorkitemInfo(wiId, ref rtId, ref rcId, ref tId,  ref wfTaskName, ref wiState, ref wiState1, ref piId, ref pId);

                BOTable oSelfAclTable;
                // Looks for the current login user in ES_v_WfSelfAclUser for this workflow's PId.
                // Only the existence of a row matters. The resulting bShowStarupWi is passed both
                // to grm and to the graph merge.
                oSelfAclTable = SubTable("ES_v_WfSelfAclUser");
                oSelfAclTable.ClearValuesAndFilter();
                oSelfAclTable.SetFilter("PId", pId);
                oSelfAclTable.SetFilter("UserId", m_oConnState.loginInfo.userId);
                if (!oSelfAclTable.GetOne("UserId")) ThrowError(oSelfAclTable.ErrInfo);
                bool bShowStarupWi = oSelfAclTable.RecordNum > 0;

                cWorkItemRepo oWirepo = new cWorkItemRepo();
                oWirepo.Connect(m_oConnState, "", "");

                if (!oWirepo.grm(piId, ref stateSpec, ref startWiId, bShowStarupWi))
                {
                    ThrowError(oWirepo.ErrInfo);
                }

                // A new dictionary replaces whatever the caller passed, so any entries it held are
                // dropped.
                linkDesc = new Dictionary<string, string>();

                //当设置了“允许查看流程全图”时，额外添加不能看到的节点的信息。

                cWorkflowRepo wfrepo=new cWorkflowRepo();
                wfrepo.Connect(this.st, "", "");

                cWorkflow wf=wfrepo.GetOne(pId, true);


                if (wf.ShowAll)
                {
                    wWorkitemS2(pId, piId, ref stateSpec, ref linkDesc,bShowStarupWi);
                }                  

                // The table variable is reused for the link-description view. Clearing its values
                // and filters removes the PId and UserId filters set earlier.
                oSelfAclTable = SubTable("ES_v_WiLinkDesc");
                oSelfAclTable.ClearValuesAndFilter();

                oSelfAclTable.SetFilter("PiId", piId);
                if (!oSelfAclTable.GetList())
                {
                    ThrowError(oSelfAclTable.ErrInfo);
                }
                // Keys have the form "PrevWiId:WiId", for example "W1:W2". If a key already
                // exists, either from wWorkitemS2 or from an earlier row, the first description is
                // kept and later ones are ignored.
                for (int i = 0; i < oSelfAclTable.RecordNum; i++)
                {
                    string sLinkName = string.Format("{0}:{1}", oSelfAclTable.GetFldText("PrevWiId", i), oSelfAclTable.GetFldText("WiId", i));
                    if (!linkDesc.ContainsKey(sLinkName))
                    {
                        linkDesc.Add(sLinkName, oSelfAclTable.GetFldText("LinkDesc", i));
                    }
                }
                return true;
            }

            catch (Exception e)
            {
                SetErr("Error in cProcInst.GetSchedule: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// 显示当前流程下所有节点
        /// </summary>
        /// <param name="wfId"></param>
        /// <param name="piId"></param>
        private void wWorkitemS2(int wfId, string piId, ref string stateSpec, ref Dictionary<string, string> linkDesc, bool isStarter = false)
        {
            // gsw returns comma-separated "TId:WiId" pairs, the format parsed below. When it
            // returns nothing, stateSpec is left exactly as grm produced it.
            cWorkItemRepo oWfRepo = new cWorkItemRepo();
            oWfRepo.Connect(this.st, "", "");
            string sCurWis = oWfRepo.gsw(piId);
            if (string.IsNullOrEmpty(sCurWis)) return;

         

            // The order of these four calls matters. Transfer-task edges are wired first. Link
            // descriptions are captured from the raw links. Link edges are then added. Only after
            // that are the pseudo tasks removed and their neighbours joined. Removing the pseudo
            // tasks earlier would lose the edges that pass through them.
            cWfTasks tasks = new cWfTasks();
            cWfLinks links = new cWfLinks();
            cWorkflowRepo wrepo = new cWorkflowRepo();
            wrepo.Connect(this.st, "", "");
            wrepo.gqm(ref tasks, ref links, wfId);
            m_wFindItemInTransAsTId(ref tasks);
            m_eGetLinkDesc(ref linkDesc, links, sCurWis);
            m_wAddLinkRelByTrans(ref tasks, links);
            m_WRemoveTransFromTasks(ref tasks);



            XmlDocument oXmlDoc = new XmlDocument();
            XmlElement oRootUlElem = null;
            XmlElement oLiElem = null;

            // stateSpec must be well-formed XML. LoadXml throws otherwise, and GetSchedule's catch
            // reports it. The root's children are "wi" elements whose attribute i holds the work
            // item id.
            oXmlDoc.LoadXml(stateSpec);
            oRootUlElem = oXmlDoc.DocumentElement;

            string[] sWis = sCurWis.Split(',');
            int iTId;
            string sWId;
            cWfTask oTask;
            string[] sCuts;
            string sWisDone = "";

            for (int i = 0; i < sWis.Length; i++)
            {
                // An entry "12:W5" gives iTId 12 and sWId "W5". An entry without a colon throws
                // IndexOutOfRange at the second Split.
                iTId = int.Parse(sWis[i].Split(':')[0]);
                sWId = sWis[i].Split(':')[1];
                // Only work items that already have a wi element in the state XML are considered.
                // Pairs with no matching element are skipped.
                oLiElem = (XmlElement)oRootUlElem.SelectSingleNode(string.Format("wi[@i='{0}']", sWId));
                if (oLiElem != null)
                {
                    if (tasks.ContainsId(iTId))
                    {
                        oTask = tasks.ItemById(iTId);
                        // A MultiFill task gets its next links only on a JoinWi element. Any other
                        // task type gets them on every matching element. GetAttribute returns an
                        // empty string when "type" is missing, and int.Parse then throws.
                        if ((oTask.Flag != CESEnum_wftaskCoManner.MultiFill || int.Parse(oLiElem.GetAttribute("type")) == (int)CESEnum_wiType.JoinWi))
                        {
                            oLiElem.SetAttribute("nextwi", oTask.NextTIds);
                            oLiElem.SetAttribute("NextCount", oTask.NextCount.ToString());

                            //添加可能会漏掉的旁支节点
                            if (!string.IsNullOrEmpty(oTask.NextTIds))
                            {
                                sCuts = oTask.NextTIds.Split(',');
                                for (int j = 0; j < sCuts.Length; j++)
                                {
                                    // Each successor task's PrevTIds is replaced by this element's
                                    // i value, which is a work item id. The element appended later
                                    // for that successor therefore points back to the real work
                                    // item.
                                    tasks.ItemById(int.Parse(sCuts[j])).PrevTIds = oLiElem.GetAttribute("i");
                                }
                                // Appends elements for the successor tasks and, recursively, for
                                // their successors. sWisDone is shared across the outer loop, so
                                // each task is appended at most once.
                                AddWisDone(tasks, oTask.NextTIds, ref oRootUlElem, ref sWisDone);
                            }
                        }                      
                    }                 
                }
            }

            if (isStarter)
            {
                // Only elements whose nextwi or prevwi contains a comma, meaning more than one
                // entry, are trimmed to ids that exist as wi elements.
                XmlNodeList nodes = oRootUlElem.SelectNodes("wi[contains(@nextwi,',') or contains(@prevwi,',')]");
                foreach (XmlElement item in nodes)
                {
                    string nextWis = item.GetAttribute("nextwi");
                    string prevWis = item.GetAttribute("prevwi");

                    string[] nextWisArr = nextWis.Split(',');
                    if (nextWisArr.Length > 1)
                    {
                        string leftWis="";
                        foreach (var nextWi in nextWisArr)
                        {
                            if (oRootUlElem.SelectSingleNode(string.Format("wi[@i='{0}']", nextWi)) != null)
                                Pubfunc.f_appItemToList(nextWi, ref leftWis, ",", false);
                        }

                        item.SetAttribute("nextwi", leftWis);
                        // For example, nextwi "5,7" with only wi[@i='5'] present becomes "5" with
                        // NextCount 1. If no id survives, leftWis is empty and Split still yields
                        // one element, so the count is written as "1".
                        item.SetAttribute("NextCount", leftWis.Split(',').Length.ToString());
                    }

                    string[] prevWisArr = prevWis.Split(',');
                    if (prevWisArr.Length > 1)
                    {
                        string leftWis = "";
                        foreach (var prevWi in prevWisArr)
                        {
                            if (oRootUlElem.SelectSingleNode(string.Format("wi[@i='{0}']", prevWi)) != null)
                                Pubfunc.f_appItemToList(prevWi, ref leftWis, ",", false);
                        }

                        item.SetAttribute("prevwi", leftWis);
                        item.SetAttribute("prevCount", leftWis.Split(',').Length.ToString());
                    }
                }

            }

            // The edited XML replaces stateSpec and is returned to GetSchedule through the ref
            // parameter.
            stateSpec = oRootUlElem.OuterXml;
        }

        /// <summary>
        /// 如果FindItem是放在短接上的，直接用这个FindItem的ID进行搜索并接下来的节点
        /// </summary>
        /// <param name="tasks"></param>
        private void m_wFindItemInTransAsTId(ref cWfTasks tasks)
        {
            // A transTask's TIdNew is treated as its target. A transTask 30 with TIdNew 12 appends
            // "12" to task 30's NextTIds and "30" to task 12's PrevTIds. The lists are fields
            // passed by ref, so they are edited in place.
            if (tasks.Count == 0) return;
            foreach (cWfTask item in tasks)
            {
                if (item.TType == CESEnum_wfTaskType.transTask)
                {
                    int iNext = item.TIdNew;
                    Pubfunc.f_appItemToList(iNext.ToString(), ref item.NextTIds, ",", false);
                    var oTargetTask = tasks.ItemById(item.TIdNew);
                    int iPrev = item.TId;
                    Pubfunc.f_appItemToList(iPrev.ToString(), ref oTargetTask.PrevTIds, ",", false);

                }
                else if (item.TType == CESEnum_wfTaskType.InTask)
                {
                    // For an InTask the direction is reversed: TIdNew is treated as the source. It
                    // is appended to the item's PrevTIds, and the item's TId is appended to the
                    // source task's NextTIds.
                    var oTargetTask = tasks.ItemById(item.TIdNew);
                    int iPrev = item.TIdNew;
                    Pubfunc.f_appItemToList(iPrev.ToString(), ref item.PrevTIds, ",", false);
                    Pubfunc.f_appItemToList(item.TId.ToString(), ref oTargetTask.NextTIds, ",", false);
                }
            }
        }

        /// <summary>
        /// Maps each task id to the second part of its first "TId:WiId" pair, then adds one entry
        /// per link. The key's left side is that work item id when the link's source task has a
        /// current work item, and the task id otherwise. For example, "12:W5" with a link 12→15
        /// gives the key "W5:15"; with no pair for 12 the key is "12:15".
        /// </summary>
        private void m_eGetLinkDesc(ref Dictionary<string, string> dict, cWfLinks links, string sCurWis)
        {
            cWfLink link = null;
            string[] SCurNowStepArr = sCurWis.Split(',');
            Dictionary<int, string> curStateSteps = new Dictionary<int, string>();
            foreach (var desc in SCurNowStepArr)
            {
                int iTId = int.Parse(desc.Split(':')[0]);
                string state = desc.Split(':')[1];
                if (!curStateSteps.ContainsKey(iTId))
                    curStateSteps.Add(iTId, state);
            }


            for (int i = 0; i < links.Count; i++)
            {
                link = links[i];
                if (!curStateSteps.ContainsKey(link.TId))
                {
                    dict.Add(string.Format("{0}:{1}", link.TId, link.TTId), link.LinkDesc);
                }
                else
                {
                    dict.Add(string.Format("{0}:{1}", curStateSteps[link.TId], link.TTId), link.LinkDesc);
                }               
            }
        }

        /// <summary>
        /// Adds each link as a next edge on its source and a prev edge on its target. A link is
        /// skipped unless both ends are present in tasks.
        /// </summary>
        private void m_wAddLinkRelByTrans(ref cWfTasks tasks, cWfLinks links)
        {
            int iPrev = 0;
            int iNext = 0;
            cWfTask oTask;
            cWfLink link;
            for (int i = 0; i < links.Count; i++)
            {
                link = links[i];
                iPrev = link.TId;
                iNext = link.TTId;
                if (tasks.ContainsId(iPrev) && tasks.ContainsId(iNext))
                {
                    oTask = tasks.ItemById(iPrev);
                    Pubfunc.f_appItemToList(iNext.ToString(), ref oTask.NextTIds, ",", false);
                    oTask = tasks.ItemById(iNext);
                    Pubfunc.f_appItemToList(iPrev.ToString(), ref oTask.PrevTIds, ",", false);
                }
            }
        }

        /// <summary>
        /// First computes, for every pseudo task, its nearest real predecessors and successors
        /// while the lists are still unchanged. Then it edits them and finally removes the pseudo
        /// tasks. For example, with A→T→B and T a transfer task, B.PrevTIds "T" becomes "A",
        /// A.NextTIds "T" becomes "B", and T is removed.
        /// </summary>
        private void m_WRemoveTransFromTasks(ref cWfTasks tasks)
        {
            string sParentPrevTIds = "";
            string sParentNextTIds = "";
            Dictionary<int, string> transPrevTIds = new Dictionary<int, string>();
            Dictionary<int, string> transNextTIds = new Dictionary<int, string>();
            for (int i = 0; i < tasks.Count; i++)
            {
                cWfTask oTask = tasks[i];
                if (oTask.TType == CESEnum_wfTaskType.InTask || oTask.TType == CESEnum_wfTaskType.JointTask || oTask.TType == CESEnum_wfTaskType.TermTask || oTask.TType == CESEnum_wfTaskType.transTask)
                {
                    sParentPrevTIds = GetRelTaskPrevTIds(tasks, oTask);
                    transPrevTIds.Add(oTask.TId, sParentPrevTIds);

                    sParentNextTIds = GetRelTaskNextTIds(tasks, oTask);
                    transNextTIds.Add(oTask.TId, sParentNextTIds);
                }
            }

            // Every task that lists a pseudo task as predecessor loses that id and gains the
            // pseudo task's real predecessors, merged as a set.
            foreach (var prevId in transPrevTIds.Keys)
            {
                foreach (cWfTask task in tasks)
                {
                    if (Pubfunc.f_itemExists(prevId.ToString(), task.PrevTIds, ","))
                    {
                        Pubfunc.f_removeItemFromList(prevId.ToString(), ref task.PrevTIds, ",");
                        Pubfunc.f_mergeSet(transPrevTIds[prevId], ref task.PrevTIds, ',');
                    }

                }
            }


            foreach (var nextId in transNextTIds.Keys)
            {
                foreach (cWfTask task in tasks)
                {
                    if (Pubfunc.f_itemExists(nextId.ToString(), task.NextTIds, ","))
                    {
                        Pubfunc.f_removeItemFromList(nextId.ToString(), ref task.NextTIds, ",");
                        Pubfunc.f_mergeSet(transNextTIds[nextId], ref task.NextTIds, ',');
                    }

                }
            }


            // Removal comes last so that the lookups in the two loops above still find the pseudo
            // tasks.
            foreach (var transId in transPrevTIds.Keys)
            {
                tasks.RemoveById(transId);
            }
        }

        /// <summary>
        /// Walks backward from the task. Real predecessors are collected, pseudo predecessors are
        /// expanded recursively, and ids absent from tasks are skipped. There is no visited set, so
        /// this needs the pseudo tasks not to form a predecessor cycle.
        /// </summary>
        private string GetRelTaskPrevTIds(cWfTasks tasks, cWfTask task)
        {
            string preIds = "";
            if (string.IsNullOrEmpty(task.PrevTIds))
                return "";
            string[] cutrrIds = task.PrevTIds.Split(',');
            int currId = 0;
            cWfTask oTask;
            foreach (var iCurr in cutrrIds)
            {
                currId = int.Parse(iCurr);
                if (tasks.ContainsId(currId))
                {
                    oTask = tasks.ItemById(currId);
                    if (oTask.TType != CESEnum_wfTaskType.InTask && oTask.TType != CESEnum_wfTaskType.JointTask && oTask.TType != CESEnum_wfTaskType.TermTask && oTask.TType != CESEnum_wfTaskType.transTask)
                    {
                        Pubfunc.f_appItemToList(oTask.TId.ToString(), ref preIds, ",", false);
                    }
                    else
                    {
                        Pubfunc.f_mergeSet(GetRelTaskPrevTIds(tasks, oTask), ref preIds, ',');
                    }
                }
            }

            return preIds;
        }

        /// <summary>
        /// Mirror of GetRelTaskPrevTIds for successors. It has the same recursion through pseudo
        /// tasks and the same need for no cycle among them.
        /// </summary>
        private string GetRelTaskNextTIds(cWfTasks tasks, cWfTask task)
        {

            string nextIds = "";
            if (string.IsNullOrEmpty(task.NextTIds))
                return "";
            string[] ctArr = task.NextTIds.Split(',');
            cWfTask oTask;
            int id;
            foreach (var iCurr in ctArr)
            {
                id = int.Parse(iCurr);
                if (tasks.ContainsId(id))
                {
                    oTask = tasks.ItemById(id);
                    if (oTask.TType != CESEnum_wfTaskType.InTask && oTask.TType != CESEnum_wfTaskType.JointTask && oTask.TType != CESEnum_wfTaskType.TermTask && oTask.TType != CESEnum_wfTaskType.transTask)
                    {
                        Pubfunc.f_appItemToList(oTask.TId.ToString(), ref nextIds, ",", false);
                    }
                    else
                    {
                        Pubfunc.f_mergeSet(GetRelTaskNextTIds(tasks, oTask), ref nextIds, ',');
                    }
                }
            }

            return nextIds;
        }



        /// <summary>
        /// Depth-first: each unseen, known task id gets a new wi element and is then followed
        /// through its NextTIds. The id is recorded in rWisDone before the recursive call, which
        /// stops the recursion on cycles in the task graph.
        /// </summary>
        private void AddWisDone(cWfTasks tasks, string ctxWis, ref XmlElement rootUl, ref string rWisDone)
        {
            if (string.IsNullOrEmpty(ctxWis)) return;

            string[] sCuts = ctxWis.Split(',');
            int iTId;
            cWfTask oTask;
            XmlElement oLiElem = null;

            int iItems = rootUl.ChildNodes.Count;
            Dictionary<string, int> dictOrder = new Dictionary<string, int>();
            for (int i = 0; i < sCuts.Length; i++)
            {
                iTId = int.Parse(sCuts[i]);

                if (!tasks.ContainsId(iTId)) continue;
                if (Pubfunc.f_itemExists(iTId.ToString(), rWisDone, ",")) continue;

                oTask = tasks.ItemById(iTId);


                oLiElem = (XmlElement)rootUl.OwnerDocument.CreateElement("wi");
                rootUl.AppendChild(oLiElem);
                // Count is the child count at entry plus the task's 1-based position in ctxWis.
                // With 4 existing children and ctxWis "7,8", task 7 gets 5 and task 8 gets 6, even
                // if recursion from task 7 appended more elements in between.
                oLiElem.SetAttribute("Count", (iItems + i + 1).ToString());
                dictOrder.Add(oTask.TId.ToString(), i + 1);


                oLiElem.SetAttribute("show", "1");
                oLiElem.SetAttribute("name", oTask.TName);
                oLiElem.SetAttribute("rtId", oTask.RtId);
                oLiElem.SetAttribute("state", oTask.TDesc);
                oLiElem.SetAttribute("type", ((int)oTask.TType).ToString());
                oLiElem.SetAttribute("comname", "");
                oLiElem.SetAttribute("comdate", "");
                oLiElem.SetAttribute("desc", oTask.TDesc);



                // Unlike the elements from grm, these carry the task id in attribute i, with s and
                // s1 set to "0" and empty completion fields. TDesc is used for both state and
                // desc.
                oLiElem.SetAttribute("i", (oTask.TId).ToString());
                oLiElem.SetAttribute("s", "0");
                oLiElem.SetAttribute("fg", ((int)oTask.Flag).ToString());
                oLiElem.SetAttribute("s1", "0");
                oLiElem.SetAttribute("rtn", "");
                oLiElem.SetAttribute("touser", "");
                oLiElem.SetAttribute("prevwi", oTask.PrevTIds);
                oLiElem.SetAttribute("nextwi", oTask.NextTIds);
                oLiElem.SetAttribute("NextCount", oTask.NextCount.ToString());
                oLiElem.SetAttribute("prevCount", oTask.PrevCount.ToString());

                oLiElem.SetAttribute("prevwiCount", "");

                Pubfunc.f_appItemToList(iTId.ToString(), ref rWisDone, ",", false);
                AddWisDone(tasks, oTask.NextTIds, ref rootUl, ref rWisDone);
                
            }
        }

        internal bool GetWiList(string rcId, ref cWorkItems wilist)
        {
            // The list is loaded through ghg.grq only when the caller passes it null or empty. A
            // list the caller already filled is checked as it is.
            if (wilist == null)
                wilist = new cWorkItems();
            if (wilist.Count == 0)
            {
                ghg.grq(rcId, ref wilist);
            }

            foreach (cWorkItem wi in wilist)
            {
                // Fails with message 35544 at the first item that is in Save state or Open, whose
                // WiId differs from rcId, and that has neither gxz nor gyc set.
                if (wi.WiId != rcId && (wi.State1 == CESEnum_wiState1.wiState_Save || wi.State == CESEnum_wiState.wiState_Open))
                {
                    if (!wi.gxz && !wi.gyc)
                    {
                        this.SetErr(35544);
                        return false;
                    }
                }
            }


            return true;
        }

        internal bool ResignStarter(string wiId)
        {
            // Loads a fresh list every time. The method returns true at the first item, other than
            // wiId itself and not gxz, that is completed or in Save state, and false if there is
            // none.
            cWorkItems wilist = new cWorkItems();
            ghg.grq(wiId, ref wilist);

            foreach (cWorkItem wi in wilist)
            {
                if (wi.WiId == wiId || wi.gxz)
                {
                    continue;
                }
                else
                {
                    if (wi.State == CESEnum_wiState.wiState_Com)
                    {
                        return true;
                    }

                    if (wi.State1 == CESEnum_wiState1.wiState_Save)
                    {
                        return true;
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// 删除指定节点及其之前的节点
        /// </summary>
        private void m_lGetRidOfWorkitem(string wiId, ref cWorkItems wilist, ref string rcIds, ref string sRemovedIds)
        {
            // Returns at once when wiId is already listed in rcIds.
            if (Pubfunc.f_itemExists(wiId, rcIds, ",")) return;


            // The item must be in wilist; the recursion below only visits ids it has checked with
            // ContainsKey.
            cWorkItem oWi = wilist.Item(wiId);
            string strPrevSubRc = "";

            string[] cutwis = null;
            cWorkItem oSubWi = null;

            // Items listed in gqp are handled first and recursively, so predecessors are removed
            // before this item. Those with gya are remembered in strPrevSubRc for the cleanup
            // below.
            if (!string.IsNullOrEmpty(oWi.gqp))
            {

                cutwis = oWi.gqp.Split(',');
                for (int i = 0; i < cutwis.Length; i++)
                {
                    if (!wilist.ContainsKey(cutwis[i])) continue;
                    oSubWi = wilist.Item(cutwis[i]);

                    if (oSubWi.gya)
                    {
                        Pubfunc.f_appItemToList(oSubWi.WiId, ref strPrevSubRc, ",", false);
                    }

                    m_lGetRidOfWorkitem(oSubWi.WiId, ref wilist, ref rcIds, ref sRemovedIds);
                }
            }
            else if (oWi.IfReadOnly && oWi.State == CESEnum_wiState.wiState_Com)
            {
                oWi.State = CESEnum_wiState.wiState_Wait;
            }

            // A gya item is passed to ghg.gry and kept in wilist. Read-only, non-gxz completed
            // items that list it in gqp are set back to Wait.
            if (oWi.gya)
            {
                ghg.gry(oWi);
                foreach (cWorkItem item in wilist)
                {
                    if (!item.gxz && item.IfReadOnly)
                    {
                        if (Pubfunc.f_itemExists(wiId, item.gqp, ",") && item.State == CESEnum_wiState.wiState_Com)
                                item.State = CESEnum_wiState.wiState_Wait;
                    }
                    
                }
            }
            else
            {
                //当前节点是子项

                string tmp = "";
                // Any other item must pass IfItemCanUndo before ghg.gsa is called. Otherwise its
                // message goes to ThrowError.
                if (!IfItemCanUndo(oWi, wilist, ref tmp))
                    this.ThrowError(tmp);

                //此处删除节点
                if (!ghg.gsa(oWi, ref rcIds))
                {
                    ThrowError(ghg.ErrInfo);
                }



                gio(oWi.RtId, oWi.WiId);

                // Each gya predecessor drops wiId from its gqo list and is then passed to ghg.gry.
                if (!string.IsNullOrEmpty(strPrevSubRc))
                {
                    string[] subRcIds = strPrevSubRc.Split(',');

                    foreach (var subRc in subRcIds)
                    {
                        cWorkItem oRc = wilist.Item(subRc);

                        Pubfunc.f_removeItemFromList(wiId, ref oRc.gqo, ",");
                        ghg.gry(oRc);
                    }
                }

                foreach (cWorkItem item in wilist)
                {
                    if (item.gxz || item.IfReadOnly)
                    {
                        if (Pubfunc.f_itemExists(wiId, item.gqp, ",") && item.State == CESEnum_wiState.wiState_Com)
                            item.State = CESEnum_wiState.wiState_Wait;
                    }
                }

                // An item with First above zero also triggers gip and ghh.qr for its RcId, and the
                // RcId is appended to sRemovedIds for the caller.
                if (oWi.First > 0)
                {
                    gio(oWi.RtId, oWi.WiId);
                    gip(oWi.RtId, oWi.RcId, "");
                    ghh.qr(oWi.RcId);
                    Pubfunc.f_appItemToList(oWi.RcId, ref sRemovedIds, ",", false);
                }

                // The item leaves wilist and every remaining gqp list, so later passes neither
                // look it up nor reset items because of it.
                wilist.Remove(wiId);

                foreach (cWorkItem item in wilist)
                {
                    Pubfunc.f_removeItemFromList(wiId, ref item.gqp, ",");
                }
            }
        }

        /// <summary>
        /// 鉴定指定ID的当前主题/项目是否能删除掉
        /// </summary>
        private bool IfItemCanUndo(cWorkItem oWi, cWorkItems wiList, ref string msg)
        {
            string[] nextwis;
            cWorkItem oNextWi;

            // A gya item can be undone unless a gqo entry that is still in the list has a state
            // ordered below wiState_Com. The checks after this apply only to other items and are
            // tried in order, with the first match allowing the undo.
            if (oWi.gya)
            {
                if (string.IsNullOrEmpty(oWi.gqo)) return true;
                nextwis = oWi.gqo.Split(',');
                oNextWi = null;
                for (int i = 0; i < nextwis.Length; i++)
                {
                    if (wiList.ContainsKey(nextwis[i]))
                    {
                        oNextWi = wiList.Item(nextwis[i]);
                        //下一节点尚未完成
                        if (oNextWi.State < CESEnum_wiState.wiState_Com)
                        {
                            msg = string.Format("中继项 {0}({1}) 有未完成的子项 {2}({3})，不能删除", oWi.Desc, oWi.WiId, oNextWi.Desc, oNextWi.WiId);
                            return false;
                        }
                    }
                }
                return true;
            }
            if (oWi.IfReadOnly)
                return true;
            if (oWi.State == CESEnum_wiState.wiState_Wait && oWi.State1 != CESEnum_wiState1.wiState_Save)
                return true;
            if (oWi.WiType == CESEnum_wiType.TransWi && oWi.State == CESEnum_wiState.wiState_Com)
                return true;
            if (oWi.State == CESEnum_wiState.wiState_No)
                return true;
            msg = string.Format("节点 {0}({1}) 的状态决定其不可被删除, {2},{3}", oWi.WiId, oWi.Desc, oWi.State, oWi.State1);
            return false;
        }

        internal bool UndoWorkitem(cWorkItem containerWi, ref cWorkItems wiList, ref string rcIds, ref string wiIds, bool special=false)
        {
            try
            {
                // The ids are collected before any removal starts, because m_lGetRidOfWorkitem
                // deletes entries from wiList, including ones reached through recursion.
                List<string> delIds = new List<string>();
                foreach (cWorkItem wi in wiList)
                {
                    if (Pubfunc.f_itemExists(containerWi.WiId, wi.gqo, ","))
                    {
                        delIds.Add(wi.WiId);
                    }
                }

                string piIds = "";
                cWorkItem delWi = null;
                foreach (var id in delIds)
                {
                    // An id may already be gone because an earlier recursive removal reached it,
                    // so it is skipped.
                    if (!wiList.ContainsKey(id)) continue;
                    delWi = wiList.Item(id);
                    if (delWi.gya)
                    {
                        Pubfunc.f_appItemToList(delWi.WiId, ref piIds, ",", false);
                    }

                    m_lGetRidOfWorkitem(id, ref wiList, ref rcIds, ref wiIds);
                }


                // ghg.grz runs for the instance, m_rProcessDone runs only when the container is
                // not the first item, and ghg.gsb then receives the list after all removals.
                this.ghg.grz(containerWi.PiId);

                if (containerWi.First == 0)
                {
                    this.m_rProcessDone(containerWi);
                }

                this.ghg.gsb(containerWi, ref wiList, special);

                // gya items are never removed from wiList by m_lGetRidOfWorkitem, so they can
                // still be looked up here to drop the container id from their gqo and pass them to
                // ghg.gry.
                if (!string.IsNullOrEmpty(piIds))
                {
                    string[] sCuts = piIds.Split(',');
                    for (int i = 0; i < sCuts.Length; i++)
                    {
                        cWorkItem wi = wiList.Item(sCuts[i]);
                        Pubfunc.f_removeItemFromList(containerWi.WiId, ref wi.gqo, ",");
                        this.ghg.gry(wi);
                    }
                }

               
                this.gir(containerWi.RcId, containerWi.WiId);

                // Undoing the first item also undoes the whole instance (see the comment below),
                // so gip and giq run with the container's RtId. Otherwise gil and gio run.
                if (containerWi.First != 0)
                {
                    //撤销的是第一个节点后也就撤销流程了
                    this.gip(containerWi.RtId, "", containerWi.WiId);
                    this.giq(containerWi.RtId, containerWi.TId, containerWi.WiId);
                }
                else
                {
                    this.gil(containerWi);

                    this.gio(containerWi.RtId, containerWi.WiId);


                }

                // Sets State to 0 for every ES_WfCase row of the instance. A null PiId becomes an
                // empty string, and single quotes are doubled inside the literal, so "a'b" is
                // written as 'a''b'.
                string strSQL = string.Format("update ES_WfCase set State=0 where State!=0 and piId = '{0}'", (containerWi.PiId ?? "").Replace("'", "''"));
                m_oDba.ExecSql(ref strSQL);


            }
            catch (Exception exp)
            {
                SetErr("Error in cProcInst.UndoWorkitem: " + exp.Message, CESEnum_ErrType.Customed, "");
                return false;
            }



            return true;
        }

        private void m_rProcessDone(cWorkItem firstWi)
        {
            // The tables from gim and the value nStart from gpy are used for every gis call and
            // the final qt call below.
            ESRtTables sRtId = this.gim(firstWi.RtId);
            cWorkflowRepo wfrepo = new cWorkflowRepo();
            wfrepo.Connect(this.m_oDba);
            string nStart = wfrepo.gpy(firstWi.TId);

            string sPrevActiveWi = "";
            // With BackData set, sPrevActiveWi becomes the latest completed item of the same RcId
            // with an earlier ComDate than firstWi. If none is earlier, it falls back to the
            // latest completed item overall.
            if (firstWi.BackData)
            {
                BOTable oTbl = SubTable("ES_WorkItem");

                oTbl.ClearValuesAndFilter();
                oTbl.SetFilter("RcId", firstWi.RcId);
                // Matches the Workitem type plus the values 1 and 2. The State filter with ">="
                // keeps completed and higher states.
                oTbl.SetFilterIn("WiType", ((int)CESEnum_wiType.Workitem).ToString() + ",1,2,");

                oTbl.SetFilter("State", (int)CESEnum_wiState.wiState_Com, ">=");
                if (!oTbl.GetList(false, "WiId", "ComDate desc", false, 1))
                {
                    ThrowError(oTbl.ErrInfo);
                }
                // If no completed item exists, the method returns before gis and qt run for any
                // table.
                if (oTbl.RecordNum == 0)
                {
                    //这种情况不应该出现，如果出现的话，直接返回
                    return;
                }
                sPrevActiveWi = oTbl.GetFldText("WiId");

                // Adds the ComDate condition to the filters still set from the first query.
                // Ordering by ComDate descending makes the first row the latest earlier
                // completion.
                oTbl.SetFilter("ComDate", firstWi.ComDate, "<");
                if (!oTbl.GetList(false, "WiId", "ComDate desc", false, 1))
                {
                    ThrowError(oTbl.ErrInfo);
                }
                if (oTbl.RecordNum > 0)
                {
                    sPrevActiveWi = oTbl.GetFldText("WiId");
                }

            }
            foreach (ESRtTable item in sRtId)
            {
                this.gis(item, firstWi.RcId, sPrevActiveWi, nStart);
            }

            // The case repository is attached to m_oDba through JoinTrans before qt runs for the
            // record id and nStart.
            cRepCaseRepo repCaseRepo = new cRepCaseRepo();
            repCaseRepo.JoinTrans(m_oDba);
            repCaseRepo.qt(firstWi.RcId, nStart);




        }
    }


