/*
 * Works out which users should handle a workflow task, and sends notices when a work item is
 * created for them. GetTaskUsers first gathers context: the starter's or drafting user's
 * department and org, the operator's department and org, and department ids taken from org-valued
 * form fields. It then walks each authorization scope and sends it to one of several paths:
 * batched role queries built by AddRoleUserQuery, actor relations in GetAuthUser4ActorWfScope,
 * field lookups in GetAuthUserByFieldScope, or a fixed user list. f_createWorkItemEx allocates and
 * builds a work item and calls _CreateWi_Notice, which picks the recipients, fills the rule
 * agent's variable bag and sends each configured channel. User sets are passed throughout as
 * comma-separated id strings by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data.Common;
using ObraVan;
using ESBasic;
using ESBasic.Helpers;

    public partial class cProcInstRepo : BOSet1
    {
        /// <summary>
        /// 解析得到任务的所有处理人
        /// </summary>
        /// <param name="opUser">操作用户对象</param>
        /// <param name="en">用户任务</param>
        /// <param name="taskUsers">重新返回经过权限过滤的审核人列表(Id 为 userId,Tag 标识 是否是启动人)</param>
        internal string GetTaskUsers(CESType_Operator opUser, string rcId, cWfTask en, string piId, ref string taskUsers, es foundContext = null)
        {
            // Cleared first so that every early return leaves an empty list. Results leave only
            // through this ref parameter, because every return statement in the method gives an
            // empty string.
            taskUsers = "";

            // Start, joint and in-type tasks get no handler list here, and taskUsers stays empty.
            if (en.TType == CESEnum_wfTaskType.startTask || en.TType == CESEnum_wfTaskType.JointTask || en.TType == CESEnum_wfTaskType.InTask)
            {
                return "";//启动节点
            }
            // An Assign auth type also returns with taskUsers empty.
            if (en.Auth.AuthType == CESEnum_wfAuthType.Assign)
            {
                return "";//以前指派的，这时生成任务，不需要指派
            }

            //处理只能由发起人审核的节点
             bool ifOnlyStarter = false;
             bool ifOnlyOps = false;
             bool ifOnlyLastOp = false;
             // The three flags start false and are set by en.Auth.glx. ifOnlyStarter drives the
             // starter lookup below, and either of the other two drives the operator lookup.
             en.Auth.glx(ref ifOnlyStarter, ref ifOnlyOps, ref ifOnlyLastOp);


            // Reused for several unrelated lookups. Each use calls SubTable and sets its own
            // filter before reading.
            BOTable table = null;
            int deptId = 0;
            int orgId = 0;
            int starterid = 0;
            ESUserRepo userFinder;
            ESUser starterObj; 
             // starterid, deptId and orgId stay 0 unless this block runs. Those zeros are then
             // bound by the AsCreator role queries and used by the initiator actor.
             if (ifOnlyStarter)
             {
                 //如果是由启动人独立审核且只有没有后续处理人的任务，则由当前操作用户审核
                 //所有启动人为自己
                 //此时应从 ES_v_WfStarter 表中获取启动人的Id，部门Id，单位Id
                 table = SubTable("ES_v_WfStarter");
                 table.SetFilter("PiId", piId);
                 // A false result from GetOne is treated as an error. A zero RecordNum is normal
                 // and falls through to the operator fallback.
                 if (!table.GetOne("UserId,DeptId,OrgId"))
                 {
                     ThrowError(table.ErrInfo);
                 }

                 if (table.RecordNum > 0)
                 {
                     starterid = table.GetFldValue<int>("UserId",0,false);
                     deptId = table.GetFldValue<int>("DeptId", 0, false);
                     orgId = table.GetFldValue<int>("OrgId", 0, false);
                 }
                 else
                 {
                     // With no starter row for this instance, the current operator's own user
                     // record supplies the starter id, department and org. JoinTrans makes the
                     // repo run in this object's transaction.
                     userFinder = new ESUserRepo();
                     userFinder.JoinTrans(this);
                     starterObj = userFinder.GetOne(opUser.UserId);
                     starterid = starterObj.Id;
                     deptId = starterObj.DeptId;
                     orgId = starterObj.OrgId;
                 }

                 // When a context is passed, its UserId replaces the starter found above, but only
                 // if ES_v_WiUserInfo has a row for that user. Otherwise the earlier values are
                 // kept.
                 if (foundContext != null)//说明是起草环节
                 {

                     table = SubTable("ES_v_WiUserInfo");
                     table.SetFilter("UserId", foundContext.UserId);
                     if (!table.GetOne("DeptId,OrgId"))
                     {
                         ThrowError(table.ErrInfo);
                     }
                     if (table.RecordNum > 0)
                     {
                         starterid = foundContext.UserId;
                         deptId = table.GetFldValue<int>("DeptId", 0, false);
                         orgId = table.GetFldValue<int>("OrgId", 0, false);
                     }
                 }

             }


            
            // These stay 0 unless ifOnlyOps or ifOnlyLastOp is set and the operator has a row in
            // ES_v_WiUserInfo. With 0, the sameDept, sameOrg, SubDept and SuperDept queries bind 0
            // as their department or org id.
            int opUserId = 0;
            int opDeptId = 0;
            int opOrgId = 0;
            //处理只能由处理人审核
            if (ifOnlyOps||ifOnlyLastOp)
            {
                table = SubTable("ES_v_WiUserInfo");
                table.SetFilter("UserId", opUser.UserId);
                if (!table.GetOne("DeptId,OrgId"))
                {
                    ThrowError(table.ErrInfo);
                }
                if (table.RecordNum > 0)
                {
                    opUserId = opUser.UserId;
                    opDeptId = table.GetFldValue<int>("DeptId", 0, false);
                    opOrgId = table.GetFldValue<int>("OrgId", 0, false);
                }
            }

            string orgIds;
            BOTable orgOrgTb;



            // Null means no scope has been processed yet. Under LogicAnd it then holds the running
            // combined result of all scopes seen so far.
            string slice=null;
            bool existsOrgByField = false;
            // Comma-separated department ids derived from org-valued fields. Only roles with
            // DeptScope OrgByField use them.
            string dynamicIds = "";

            // The loop only needs to know whether any role uses OrgByField, so it stops at the
            // first match.
            foreach (CESType_wftRole wfRole in en.Auth.Roles)
            {
                if (wfRole.DeptScope == CESEnum_wfDeptScope.OrgByField)
                {
                    existsOrgByField = true;
                    break;
                }
            }

            //如果是根据字段范围确定的部门:如果没有指明directObj中的用户Id，则处理环节字段 ; 如果指明了directObj中的用户Id，则处理中是用的用户字段
            if (existsOrgByField)
            {
                // Each byField scope whose field means an org number or org full name overwrites
                // dynamicIds. When several such scopes exist, only the departments from the last
                // one are kept.
                foreach (CESType_wftAuthScope areaMean in en.Auth.Scopes)
                {
                    if (areaMean.ScopeType == CESEnum_wfScopeType.byField)
                    {
                        if (areaMean.RtfMeaning == CESEnum_wfMean.orgId || areaMean.RtfMeaning == CESEnum_wfMean.orgFullName)
                        {
                            orgIds = "";
                            // Without a context, the field values are read for record rcId through
                            // tblRepo.cpo on the local connection. Each non-null value is appended
                            // to orgIds.
                            if (foundContext == null)
                            {
                                ESRtTableRepo tblRepo = new ESRtTableRepo();
                                Dictionary<string, object> dynVarFlds = new Dictionary<string, object>();
                                tblRepo.cpo(en.RtId, areaMean.RtfIds, rcId, ref dynVarFlds, false, this.m_oDba2Local);
                                //换成具体的值
                                if (dynVarFlds.Count > 0)
                                {
                                    foreach (object fldValue in dynVarFlds.Values)
                                    {
                                        if (fldValue != null)
                                        {
                                            Pubfunc.f_appItemToList(fldValue.ToString(), ref orgIds, ",", false);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The context's OrgIds string is used unchanged as the list of org
                                // values.
                                orgIds = foundContext.OrgIds;
                            }

                            orgOrgTb = new BOTable();
                            orgOrgTb.Connect(m_oDba);
                            orgOrgTb.SetTableName("ES_v_DeptOrg_1");
                            orgOrgTb.AddField("DeptNo", ESDataTypes.String);
                            orgOrgTb.AddField("DeptFullName", ESDataTypes.String);
                            orgOrgTb.AddField("OrgNo", ESDataTypes.String);
                            orgOrgTb.AddField("OrgFullName", ESDataTypes.String);
                            orgOrgTb.AddField("DeptId", ESDataTypes.Integer);

                            // The field meaning picks the column to match: org numbers against
                            // OrgNo, full names against OrgFullName. Values are split on commas.
                            if (areaMean.RtfMeaning == CESEnum_wfMean.orgId)
                            {
                                orgOrgTb.SetFilterIn("OrgNo", orgIds, false, ',');
                            }
                            else if (areaMean.RtfMeaning == CESEnum_wfMean.orgFullName)
                            {
                                orgOrgTb.SetFilterIn("OrgFullName", orgIds, false, ',');
                            }

                            if (!orgOrgTb.GetList(false, "DeptId"))
                            {
                                ThrowError(orgOrgTb.ErrInfo);
                            }
                            // The DeptId values of the matched department rows become dynamicIds.
                            // AddRoleUserQuery later sanitizes them with ToSafeIdList.
                            dynamicIds = orgOrgTb.LinkFldValue("DeptId");
                        }
                    }
                }
            }

            

            // Under LogicAnd, taskUsers is reset before each scope, so each scope's list is built
            // on its own and then combined into slice with Pubfunc.f_setMixed. Without it, every
            // scope adds into the same taskUsers.
            bool blogicAnd = en.Auth.LogicAnd;
            foreach (CESType_wftAuthScope item in en.Auth.Scopes)
            {
                if (blogicAnd)
                {
                    taskUsers = "";
                }
                switch (item.ScopeType)
                {
                    case CESEnum_wfScopeType.job:
                        // All role queries for a job scope are queued in one batch and run
                        // together. Each role yields one recordset in rsList.
                        this.m_oDba.BeginQueryBatch();
                        foreach (CESType_wftRole wfRole in en.Auth.Roles)
                        {
                            // The AsCreator variants use the starter's department and org, and the
                            // other variants use the operator's. OrgByField uses dynamicIds.
                            AddRoleUserQuery(wfRole, en.RtId, deptId, orgId, opDeptId, opOrgId, dynamicIds);
                            
                        }
                        // A failed batch throws ESDBException with the connection's error text. It
                        // is not reported through ThrowError.
                        if (!this.m_oDba.ExecQueryBatch())
                        {
                            throw new ESBasic.ESDBException(this.m_oDba.errDescription);
                        }
                        if (this.m_oDba.rsListLengh > 0)
                        {
                            IESRecordset rs = null;
                            // Walks every recordset in the batch and appends each row's UserId. A
                            // null UserId reads as 0.
                            for (int i = 0; i < m_oDba.rsListLengh; i++)
                            {
                                rs = m_oDba.get_rsListItem(i);
                                while (!rs.eof)
                                {
                                    Pubfunc.f_appItemToList(rs.get_fieldsInt("UserId", 0).ToString(), ref taskUsers, ",", false);
                                    rs.MoveNext();
                                }
                            }

                            // Clears the batch results, so a later scope's batch does not read
                            // these recordsets again.
                            this.m_oDba.ClearRsList();
                        }

                        break;

                    case CESEnum_wfScopeType.Actor:
                        // Uses starterid and opUserId as filled above, so both can be 0 when their
                        // flags were not set.
                        GetAuthUser4ActorWfScope(item, starterid, opUserId, ref taskUsers, piId,foundContext);
                        break;

                    case CESEnum_wfScopeType.byField:
                        // With a context, its OrgIds string is passed as the field values, and the
                        // record is not read.
                        GetAuthUserByFieldScope(item, rcId, en.RtId, ref taskUsers, foundContext != null ? foundContext.OrgIds : null);
                        break;

                    case CESEnum_wfScopeType.User:
                        // A fixed list of user ids on the scope is merged straight into taskUsers.
                        Pubfunc.f_mergeSet(item.UserIds, ref taskUsers, ',');
                        break;
                }

                

                if (blogicAnd)
                {
                    // The first scope's list becomes the starting value of slice.
                    if (slice == null)
                    {
                        slice = taskUsers;
                    }
                    else
                    {
                        slice = Pubfunc.f_setMixed(slice, taskUsers, ',');
                    }
                    // Copies slice back, so taskUsers holds the combined result after each scope
                    // and at the end of the loop.
                    taskUsers = slice;
                }
            }

            // ExceptCom removes the operator from the final list, after all scopes have been
            // combined.
            if (en.Auth.ExceptCom)
            {
                Pubfunc.f_removeItemFromList(opUser.UserId.ToString(), ref taskUsers, ",");
            }

            if (!string.IsNullOrEmpty(taskUsers))
            {
                // Skipped when no scope produced a user, so f_getOpActor only runs on a non-empty
                // list.
                taskUsers = f_getOpActor(taskUsers);//根据他们的岗位找他们在的同级的岗位也有的人             
            }

            return "";
        }

        #region 岗位->人

        /// <summary>
        /// Issues one query for distinct user ids holding wfRole.RoleId, limited by the role's
        /// DeptScope. It must be called between BeginQueryBatch and ExecQueryBatch, as GetTaskUsers
        /// does. Every variant keeps rows whose BuiltInId is not 9, or is 9 with the given rtId.
        /// Parameters follow the order of the '?' marks: role id, rtId, then a department or org id
        /// where the variant has a third mark.
        /// </summary>
        private void AddRoleUserQuery(CESType_wftRole wfRole, string rtId, int starterDeptId, int starterOrgId, int lastOpDeptId, int lastOpOrgId, string dynamicIds)
        {
            string sql = "";
            ObraVan.cESParams prams=new cESParams();
            switch (wfRole.DeptScope)
            {
                case CESEnum_wfDeptScope.NoLimitDept:
                    // No department limit. Rows must have AccState below 2.
                    sql = "select distinct UserId from ES_v_WftUserRole where RoleId=? and (BuiltInId<>9 or (BuiltInId=9 and RtId=?)) and AccState<2";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    break;
                case CESEnum_wfDeptScope.AssignedDept:
                    // DeptIds are written into the SQL text after ToSafeIdList, so only integers
                    // and commas reach the statement.
                    sql = "select distinct userId from ES_v_wftUserRole where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (" + ToSafeIdList(wfRole.DeptIds) + ")";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    break;
                case CESEnum_wfDeptScope.sameDept:
                case CESEnum_wfDeptScope.sameDeptAsCreator:
                    sql = "select distinct userId from ES_v_wftUserRole where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId = ?";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    // sameDeptAsCreator binds the starter's department and sameDept binds the
                    // operator's. Both share the same SQL.
                    if (wfRole.DeptScope == CESEnum_wfDeptScope.sameDeptAsCreator)
                    {
                        DBHelper.SetCol(ref prams, "DeptId", starterDeptId, ESDataTypes.Integer);
                    }
                    else
                    {
                        DBHelper.SetCol(ref prams, "DeptId", lastOpDeptId, ESDataTypes.Integer);
                    }
                    break;
                case CESEnum_wfDeptScope.sameOrg:
                case CESEnum_wfDeptScope.sameOrgAsCreator:
                case CESEnum_wfDeptScope.equalOrg:
                case CESEnum_wfDeptScope.equalOrgAsCreator:
                    // The equal variants read departments from the ES_v_DeptOrg_1 view, and the
                    // same variants read ES_v_DeptOrg. For example, equalOrgAsCreator builds 'from
                    // ES_v_DeptOrg_1 where orgId=?' and binds the starter's org id.
                    bool isEqualOrg = (wfRole.DeptScope == CESEnum_wfDeptScope.equalOrg || wfRole.DeptScope == CESEnum_wfDeptScope.equalOrgAsCreator);
                    sql = "select distinct userId from ES_v_wftUserRole a where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (select deptId from ES_v_DeptOrg"+(isEqualOrg?"_1":"")+" where orgId=?)";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    // AsCreator variants bind the starter's org. The others bind the operator's
                    // org.
                    if (wfRole.DeptScope == CESEnum_wfDeptScope.sameOrgAsCreator || wfRole.DeptScope == CESEnum_wfDeptScope.equalOrgAsCreator)
                    {
                        DBHelper.SetCol(ref prams, "OrgId", starterOrgId, ESDataTypes.Integer);
                    }
                    else
                    {
                        DBHelper.SetCol(ref prams, "OrgId", lastOpOrgId, ESDataTypes.Integer);
                    }
                    break;
                case CESEnum_wfDeptScope.SubDept:
                    // Matches users in departments whose superId is the operator's department,
                    // which are its direct children in ES_Dept.
                    sql = "select distinct userId from ES_v_wftUserRole a where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (select deptId from ES_Dept where superId=?)";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    DBHelper.SetCol(ref prams, "SuperId", lastOpDeptId, ESDataTypes.Integer);
                    break;
                case CESEnum_wfDeptScope.SuperDept:
                    // Matches users in the department listed as superId of the operator's
                    // department.
                    sql = "select distinct userId from ES_v_wftUserRole a where roleId = ? and (builtinId <> 9 or (builtinId = 9 and rtId = ?)) and deptId In (select superId from ES_Dept where deptId=?)";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    DBHelper.SetCol(ref prams, "DeptId", lastOpDeptId, ESDataTypes.Integer);
                    break;
                case CESEnum_wfDeptScope.OrgByField:
                    sql = "select distinct UserId from ES_v_WftUserRole where RoleId=? and (BuiltInId<>9 or (BuiltInId=9 and RtId=?)) and AccState<2";
                    // Sanitizes the ids before they go into the SQL text. An empty result becomes
                    // "0" so the IN clause stays valid. For example, "12, x,15" gives "deptId In
                    // (12,15)", and "" gives "deptId In (0)".
                    dynamicIds = ToSafeIdList(dynamicIds);
                    if (string.IsNullOrEmpty(dynamicIds))
                    {
                        dynamicIds = "0";
                    }
                    sql +=" and deptId In ("+dynamicIds+")";
                    prams.Clear();
                    DBHelper.SetCol(ref prams, "Roled", wfRole.RoleId, ESDataTypes.Integer);
                    DBHelper.SetCol(ref prams, "RtId", rtId, ESDataTypes.String);
                    break;
            }

            // Runs while GetTaskUsers has the batch open. The rows are read later from the batch's
            // recordset list, not returned here.
            m_oDba.ExecQuery(sql,prams,null);
        }

        /// <summary>
        /// Keeps only the entries that parse as int after trimming, written back with int.ToString.
        /// For example, " 7, abc,08" gives "7,8". Null, empty or wholly invalid input gives an
        /// empty string.
        /// </summary>
        private static string ToSafeIdList(string ids)
        {
            List<string> safeIds = new List<string>();
            if (string.IsNullOrEmpty(ids))
            {
                return "";
            }
            foreach (string item in ids.Split(','))
            {
                int id;
                if (int.TryParse(item.Trim(), out id))
                {
                    safeIds.Add(id.ToString());
                }
            }
            return string.Join(",", safeIds.ToArray());
        }
        #endregion

        #region 规则：参与者

        /// <summary>
        /// 计算假如范围为Actor的情况下的处理人
        /// </summary>
        private void GetAuthUser4ActorWfScope(CESType_wftAuthScope wfa, int starterid, int opUserId, ref string foundUserIds, string piId,es foundContext=null)
        {
            // Guard: other scope types leave foundUserIds unchanged.
            if (wfa.ScopeType != CESEnum_wfScopeType.Actor)
            {
                return;
            }

            // An empty relation defaults to sameActor. The default is written back into the wfa
            // object itself, so the scope stays changed after this call.
            if (string.IsNullOrEmpty(wfa.Relation))
            {
                wfa.Relation = ((int)CESEnum_wftActorRelType.sameActor).ToString();
            }

            string targetActor = "";
            bool bIfAllAcotr = false;

            // Initiator targets starterid and sender targets opUserId. Other actor types leave
            // targetActor empty unless they are AllActor.
            switch (wfa.ActorType)
            {
                case CESEnum_wftActorType.initiator:
                    targetActor = starterid.ToString();
                    break;
                case CESEnum_wftActorType.sender:
                    targetActor = opUserId.ToString();
                    break;
                case CESEnum_wftActorType.AllActor:
                    bIfAllAcotr = true;
                    break;
            }

            if (bIfAllAcotr)
            {
                // Without a context, AllActor is the ComBy of this instance's work items with
                // State 2, with the current operator merged in as well.
                if (foundContext == null)
                {
                    BOTable itemTable = this.SubTable("ES_WorkItem");
                    itemTable.SetFilter("PiId", piId);
                    itemTable.SetFilter("State", 2);
                    if (!itemTable.GetList(true, "ComBy"))
                    {
                        ThrowError(itemTable.ErrInfo);
                    }
                    targetActor = itemTable.LinkFldValue("ComBy");
                    Pubfunc.f_mergeSet(opUserId.ToString(), ref targetActor, ',');
                }
                else
                {
                    // With a context, its AllActor list is used as-is.
                    targetActor = foundContext.AllActor;
                }
            }

            ESUserRepo pole = new ESUserRepo();
            pole.Connect(this.m_oDba);

            string Parent = "";

            // Relation holds comma-separated integer codes, and each code is applied in turn.
            // int.Parse throws on a code that is not numeric.
            string[] tmp1 = wfa.Relation.Split(',');
            foreach (string r1 in tmp1)
            {
                switch (int.Parse(r1))
                {
                    case (int)CESEnum_wftActorRelType.sameActor:
                        // Each case runs one ESUserRepo lookup on targetActor and merges the ids
                        // it returns into foundUserIds. AnyOne instead passes foundUserIds
                        // straight to f_getAny.
                        Pubfunc.f_mergeSet(targetActor, ref foundUserIds, ',');
                        break;
                    case (int)CESEnum_wftActorRelType.subActor:
                        Parent = pole.f_getParent(targetActor);
                        Pubfunc.f_mergeSet(Parent, ref foundUserIds, ',');
                        break;
                    case (int)CESEnum_wftActorRelType.superActor:
                        Parent = pole.f_getAll_subs(targetActor);
                        Pubfunc.f_mergeSet(Parent, ref foundUserIds, ',');
                        break;
                    case (int)CESEnum_wftActorRelType.AnyOne:
                        pole.f_getAny(targetActor, ref foundUserIds);
                        break;
                }
            }
        }

        #endregion

        #region 规则：字段定字

        /// <param name="foundUserIds">新找到的用户id列表，找到的添加到这上面，所以是ref。</param>
        private void GetAuthUserByFieldScope(CESType_wftAuthScope wfa, string cid, string rtId, ref string foundUserIds, string dynFoundUserNames=null)
        {
            // Guard: only byField scopes add users.
            if (wfa.ScopeType != CESEnum_wfScopeType.byField)
            {
                return ;
            }

            string foundNames = "";
            // Null means the values must be read from record cid. GetTaskUsers passes the
            // context's OrgIds here when a context exists.
            if (dynFoundUserNames == null)
            {
                //首先获取Rt中定义该变量所在的表所指向的RC数据库里的总账的值
                ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                Dictionary<string, object> dynVarFlds = new Dictionary<string, object>();
                rtTableRepo.cpo(rtId, wfa.RtfIds, cid, ref dynVarFlds, false, this.m_oDba2Local);

                // When the record has no values for these fields, the method returns and
                // foundUserIds is left untouched.
                if (dynVarFlds.Count == 0&&string.IsNullOrEmpty(dynFoundUserNames))
                {
                    return;
                }

                foreach (object fldValue in dynVarFlds.Values)
                {
                    if (fldValue != null)
                    {
                        Pubfunc.f_appItemToList(fldValue.ToString(), ref foundNames, ",", false);
                    }
                }
            }
            else
            {
                foundNames = dynFoundUserNames;
            }

            string ukValues = "";//人员Id如：login
            BOTable ts = new BOTable();
            ts.Connect(m_oDba);

            // The field's meaning decides how the values are turned into user ids. roleName
            // matches role names; every other meaning looks up the user view.
            switch (wfa.RtfMeaning)
            {
                case CESEnum_wfMean.roleName:
                    ts.SetTableName("ES_v_UserRole");
                    ts.AddField("RoleName", ESDataTypes.String);
                    ts.AddField("UserId", ESDataTypes.Integer);
                    ts.AddField("AccState", ESDataTypes.Integer);
                    ts.SetFilterIn("RoleName", foundNames);
                    // Only users with AccState below 2 are kept for role-name matches.
                    ts.SetFilter("AccState", 2,"<");
                    if (!ts.GetList(true, "UserId"))
                    {
                        ThrowError(ts.ErrInfo);
                    }
                    ukValues = ts.LinkFldValue("UserId");
                    break;
                default:
                    ts.SetTableName("ES_v_User1");
                    ts.AddField("UserId", ESDataTypes.Integer);
                    ts.AddField("UserName", ESDataTypes.String);
                    ts.AddField("UserLogin", ESDataTypes.String);
                    ts.AddField("DeptNo", ESDataTypes.String);
                    ts.AddField("DeptFullName", ESDataTypes.String);
                    ts.AddField("DeptId", ESDataTypes.Integer);

                    // Used only for org meanings. It adds role holders in the matched departments
                    // to the users found through ts.
                    BOTable tbRole = new BOTable();
                    tbRole.Connect(m_oDba);
                    tbRole.SetTableName("ES_v_UserRole_0");
                    tbRole.AddField("UserId", ESDataTypes.Integer);
                    tbRole.AddField("AccState", ESDataTypes.Integer);
                    tbRole.AddField("DeptNo", ESDataTypes.String);
                    tbRole.AddField("DeptFullName", ESDataTypes.String);
                    tbRole.AddField("RoleId", ESDataTypes.Integer);
                    tbRole.AddField("DeptScope", ESDataTypes.Integer);

                    BOTable tbOrg;
                    switch(wfa.RtfMeaning)
                    {
                        // Login, name, department number and department full name each filter
                        // ES_v_User1 on the matching column.
                        case CESEnum_wfMean.Login:
                            ts.SetFilterIn("UserLogin", foundNames);
                            break;
                        case CESEnum_wfMean.DistinctName:
                            ts.SetFilterIn("UserName", foundNames);
                            break;
                        case CESEnum_wfMean.deptId:
                            ts.SetFilterIn("DeptNo", foundNames);
                            break;
                        case CESEnum_wfMean.DeptFullName:
                            ts.SetFilterIn("DeptFullName", foundNames);
                            break;
                        // Org numbers or full names are first mapped to department numbers through
                        // ES_v_DeptOrg_1. The users and role rows are then both filtered on those
                        // departments.
                        case CESEnum_wfMean.orgId:
                        case CESEnum_wfMean.orgFullName:
                            tbOrg=new BOTable();
                            tbOrg.Connect(m_oDba);
                            tbOrg.SetTableName("ES_v_DeptOrg_1");
                            tbOrg.AddField("DeptNo", ESDataTypes.String);
                            tbOrg.AddField("OrgNo", ESDataTypes.String);
                            tbOrg.AddField("OrgFullName", ESDataTypes.String);
                            if (wfa.RtfMeaning == CESEnum_wfMean.orgId)
                            {
                                tbOrg.SetFilterIn("OrgNo", foundNames);
                            }
                            else
                            {
                                tbOrg.SetFilterIn("OrgFullName", foundNames);
                            }

                            if (!tbOrg.GetList(false, "DeptNo"))
                            {
                                ThrowError(ts.ErrInfo);
                            }
                            //得到这些部门同级的任何岗位的人

                            string orgDeptIds = tbOrg.LinkFldValue("DeptNo");

                            ts.SetFilterIn("DeptNo", orgDeptIds);
                            tbRole.SetFilterIn("DeptNo", orgDeptIds);
                            break;
                    }


                    // Collects the UserId of every user row matching the filter set above.
                    if (!ts.GetList(false, "UserId"))
                    {
                        ThrowError(ts.ErrInfo);
                    }
                    ukValues = ts.LinkFldValue("UserId");

                    // Org meanings also merge in the role holders in those departments whose
                    // DeptScope is 1 and whose AccState is below 2.
                    if (wfa.RtfMeaning == CESEnum_wfMean.orgId || wfa.RtfMeaning == CESEnum_wfMean.orgFullName)
                    {
                        tbRole.SetFilter("DeptScope", 1);
                        tbRole.SetFilter("AccState", 2, "<");
                        if (!tbRole.GetList(false, "UserId"))
                        {
                            ThrowError(tbRole.ErrInfo);
                        }
                        Pubfunc.f_mergeSet(tbRole.LinkFldValue("UserId"), ref ukValues, ',');
                    }
                    break;

            }
            // Adds to the caller's list rather than replacing it.
            Pubfunc.f_mergeSet(ukValues, ref foundUserIds, ',');
        }

        #endregion

        /// <summary>
        /// Allocates one work item id from the system id sequence and builds the item. It sends
        /// notices if any channel flag is set, then passes the item to ghg.gsi and returns the new
        /// id.
        /// </summary>
        private string f_createWorkItemEx(cWfTask en, CESType_Operator opUser, string ukValue, string rcId, string kk, string iDesc, string noticeKey = "", string dlu = "",
                                     DateTime dl = default(DateTime), DateTime gdl = default(DateTime))
        {
            
            string wiId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, 1);
            cWorkItem wi = CreateWi(opUser, en, wiId, rcId, iDesc, kk, ukValue, dl, gdl, dlu, false, "", false);
            
            if (en.IfSendSms || en.IfSendEmail || en.IfSendNews || en.IfSendWxAndDing)
            {
                // Runs before ghg.gsi and takes wi by ref, so any RemindText set during
                // notification is already on wi when gsi receives it.
                _CreateWi_Notice(opUser, en, ref wi, noticeKey, iDesc);
            }
            
            ghg.gsi(wi);
            return wiId;
        }

        #region 发送消息

        public void _CreateWi_Notice(CESType_Operator opUser, cWfTask wft,ref cWorkItem wi, string kk, string rcDesc, cRuleAgent ra=null, ESUsers users = null,IESRecordset rs=null, Dictionary<int,string> autoIds=null, CESEnum_ImQSourceType op=CESEnum_ImQSourceType.wfTodo)
        {
            // Returns early when no channel is enabled, because this method is public and can be
            // called directly.
            if (!wft.IfSendSms && !wft.IfSendEmail && !wft.IfSendNews && !wft.IfSendWxAndDing)
            {
                return;
            }

            ESUsers toUsers = users;
            // Without a preloaded set, the recipients are loaded by wi.UserIds, and a null result
            // is raised as an error. With a preloaded set, only its members whose ids appear in
            // wi.UserIds are kept.
            if (users == null)
            {
                ESUserRepo su = new ESUserRepo();
                su.Connect(this.m_oDba);
                toUsers = su.GetByIds(wi.UserIds);
                if (toUsers == null)
                {
                    ThrowError(su.ErrInfo);
                }
            }
            else
            {
                //users是当前环节的所有人，需要过滤出wi的用户
                //wi.UserIds可能有n多个，而users只有1个或2个，所以wi.UserIds更小。
                toUsers = new ESUsers();
                int[] newUserIds = Pubfunc.ToIntArray(wi.UserIds, ',');
                ESUser u = null;
                foreach (int newUserId in newUserIds)
                {
                   if( users.ContainsId(newUserId))
                   {
                       u = users.ItemById(newUserId);
                       // Adds each matching user to toUsers keyed by name. Ids in wi.UserIds that
                       // are not in users are skipped.
                       toUsers.Add(u.Name, u, 0);
                   }
                }
            }

            // No recipient means no notice on any channel.
            if(toUsers.Count==0)
            {
                return;
            }

            // The recipients' names, comma-joined, fill the userTodo template variable.
            string recevicerStr = "";
            foreach (ESUser user in toUsers)
            {
                Pubfunc.f_appItemToList(user.Name, ref recevicerStr, ",", false);
            }

            // A passed rule agent is reused. The variable bag is cleared each time, so values from
            // an earlier work item do not leak into this one.
            cRuleAgent currRa = ra;
            if (currRa == null)
            {
                currRa = new cRuleAgent();
                currRa.Connect(base.m_oConnState, "", this.m_sLocalDbKey);
                currRa.InitForApp(wft.RtId, opUser.UserId, wi.RcId, kk, wft.TName);
            }
            currRa.varBag.Clear();
            currRa.varBag.Add(RulePubFunc.cst_SysVar_tmpName, wft.RtName);
            currRa.varBag.Add(RulePubFunc.cst_SysVar_currentTask, wft.TName);
            currRa.varBag.Add(RulePubFunc.cst_SysVar_caseDesc, rcDesc);
            currRa.varBag.Add(RulePubFunc.cst_SysVar_CreBy, wi.CreByName);
            // A deadline not later than the fixed cutoff is treated as unset, and message 35543 is
            // shown in its place.
            currRa.varBag.Add(RulePubFunc.cst_SysVar_DlDate, wi.DlDate>new DateTime(1900,1,1)?wi.DlDate.ToString():GetErrMsg(35543));
            currRa.varBag.Add(RulePubFunc.cst_SysVar_userTodo, recevicerStr);
            currRa.varBag.Add(RulePubFunc.cst_SysVar_ComBy, opUser.UserName);

            #region 统一处理拿到其中一个内容中的变量值
            // mt and useThis are shared by all channels, and each gmf call overwrites them with
            // that channel's templates.
            string mt = "";
            string useThis="";
            string mailContent="";
            string colContent="";
            string smsContent="";
            

            #endregion


            //发送短信     
            if (wft.IfSendSms)
            {
                // Each channel needs both its flag and a matching entry in wft.Notices. aka
                // renders the template and falls back to the given default message.
                if (wft.Notices.ContainsId((int)CESEnum_wftNoticeType.sms))
                {
                    wft.Notices.gmf(CESEnum_wftNoticeType.sms, ref mt, ref useThis);

                    smsContent = currRa.aka(useThis, GetErrMsg(35550, wft.TName));

                    f_sendSms(wi.WiId, toUsers, smsContent);
                }

            }

            //发送邮件
            if (wft.IfSendEmail)
            {
                // Collects every recipient's non-empty email address into ToStr, which is the list
                // the mail is sent to.
                string ToStr = "";//email
                string FlwToStr = "";//email
                foreach (ESUser user in toUsers)
                {
                    if (!string.IsNullOrEmpty(user.Email))
                    {
                        Pubfunc.f_appItemToList(user.Email, ref ToStr, ",", false);

                        if (opUser.UserId != user.Id)
                        {
                            Pubfunc.f_appItemToList(user.Email, ref FlwToStr, ",", false);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(ToStr))
                {
                    if (wft.Notices.ContainsId((int)CESEnum_wftNoticeType.Todo))
                    {
                        wft.Notices.gmf(CESEnum_wftNoticeType.Todo, ref mt, ref useThis);

                        mailContent = currRa.aka(useThis, GetErrMsg(35551, wft.TName));
                        colContent = currRa.aka(mt, GetErrMsg(35552, wft.TName));
                        // When a recordset is given, merge placeholders in both texts are filled
                        // from it or from autoIds.
                        if (rs != null)//替换合并字段
                        {
                            f_ReplaceFieldsWithAutoIds(ref mailContent, rs, autoIds);
                            f_ReplaceFieldsWithAutoIds(ref colContent, rs, autoIds);
                        }
                        f_sendEmail(wi.WiId, ToStr, colContent, mailContent, wi.RcId);
                    }

                }
            }

            //发送新闻
            if (wft.IfSendNews)
            {
                if (wft.Notices.ContainsId((int)CESEnum_wftNoticeType.news))
                {
                    wft.Notices.gmf(CESEnum_wftNoticeType.news, ref mt, ref useThis);
                    // RemindText is written onto wi before sending. When a deadline reminder type
                    // is set, a second news item goes out with source wfDeadLine.
                    wi.RemindText = currRa.aka(useThis, GetErrMsg(35555, wft.TName));
                    f_sendNew(wi, toUsers, op);

                    if (wft.DLType.IfRemind != CESEnum_wfDeadLineRemindType.none)
                    {
                        f_sendNew(wi, toUsers, CESEnum_ImQSourceType.wfDeadLine);
                    }
                }
            }

            //发送微信
            if (wft.IfSendWxAndDing)
            {
                // WeChat/DingTalk also needs f_IfEnableDingChat to return true. It then sends the
                // same way as news, including the deadline copy.
                if (wft.Notices.ContainsId((int)CESEnum_wftNoticeType.wxAndding) && f_IfEnableDingChat())
                {
                    wft.Notices.gmf(CESEnum_wftNoticeType.wxAndding, ref mt, ref useThis);
                    wi.RemindText=currRa.aka(useThis, GetErrMsg(35558, wft.TName));
                    f_newWechat(wi, toUsers, op);

                    if (wft.DLType.IfRemind != CESEnum_wfDeadLineRemindType.none)
                    {
                        f_newWechat(wi, toUsers, CESEnum_ImQSourceType.wfDeadLine);
                    }
                }
            }
        }

        private void f_ReplaceFieldsWithAutoIds(ref string mailContent, IESRecordset rs,Dictionary<int,string> autoIds=null)
        {
            // Finds placeholders of the form <T, digits, any character, F, digits, >. Group 1 is
            // the field number.
            Regex re = new Regex(@"<T\d+.F(\d+)>");
            MatchCollection mc = re.Matches(mailContent);
            object kValue=null;
            string val="";
            foreach (Match ma in mc)
            {
                // For each match, a recordset column named F plus that number wins, and null
                // becomes an empty string. Otherwise autoIds supplies the text, and failing that
                // the placeholder is removed. For example, '<T3.F12>' with column F12 = 'abc'
                // becomes 'abc'.
                if (rs.TryGetFieldIndex("F" + ma.Groups[1].Value) > -1)
                {
                    kValue = rs.get_fields("F" + ma.Groups[1].Value);
                    val = kValue == null? "" : kValue.ToString();
                }
                else if (autoIds != null && autoIds.ContainsKey(int.Parse(ma.Groups[1].Value)))
                {
                    // string.Replace changes every copy of that placeholder at once. val is set to
                    // null so the replacement step below is skipped.
                    mailContent = mailContent.Replace(ma.Value, autoIds[int.Parse(ma.Groups[1].Value)]);
                    val = null;
                }
                else
                {
                    mailContent=mailContent.Replace(ma.Value,"");
                    val=null;
                }

                if (val != null)
                {
                    mailContent=mailContent.Replace(ma.Value,val);
                }
            }
        }
        #endregion
    }
