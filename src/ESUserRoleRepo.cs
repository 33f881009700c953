/*
 * Stores links between users and roles in ES_UserRole, with one ES_UserRole_Dept row per chosen
 * department and a joined view ES_v_UserRole_0 for reading. GetList filters the view by user or by
 * role, loads it sorted by UserId,RoleId, and ReadUserRoles folds adjacent rows of the same pair
 * into one ESUserRole. Save turns a list into table rows through FillFromList and then, in one
 * transaction, calls Delete under a user or role filter and Add. DeleteGlobalUserRoles calls
 * Delete under a UserId filter in its own transaction.
 */
using System;
using ObraVan;

    /// <summary>
    /// 用户角色关系对象类
    /// </summary>
    public class ESUserRoleRepo : BOSet
    {
        const int XSI = 1200;
        public ESUserRoleRepo()
        {
            // The table layout is set up here, so it exists before any load or save on a new
            // instance.
            Init_();
        }
        protected override void Init_()
        {
            SetMainTable("ES_UserRole");
            AddFldInMain("UserId", ESDataTypes.Int, "", "", 0, true);
            AddFldInMain("RoleId", ESDataTypes.Int, "", "", 0, true);
            AddFldInMain("DeptScope", ESDataTypes.Int, "", "", 0, false);
            AddFldInMain("DeptIds", ESDataTypes.String, "", "", 2000, false);
            // This view is added with Enum_SaveAction.none and is only read, by GetList and
            // ReadUserRoles; ES_UserRole_Dept, added with add_upd, is the sub table that
            // FillFromList fills.
            AddSubTable("ES_v_UserRole_0", "", "", "", false, Enum_SaveAction.none);
            AddFldInSub("ES_v_UserRole_0", "RoleId", ESDataTypes.Int);
            AddFldInSub("ES_v_UserRole_0", "UserId", ESDataTypes.Int);
            AddFldInSub("ES_v_UserRole_0", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.user_name));
            AddFldInSub("ES_v_UserRole_0", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.user_login));
            AddFldInSub("ES_v_UserRole_0", "DeptScope", ESDataTypes.Int);
            AddFldInSub("ES_v_UserRole_0", "DeptId", ESDataTypes.Int);
            AddFldInSub("ES_v_UserRole_0", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.userRole_deptName));
            AddFldInSub("ES_v_UserRole_0", "UserDeptId", ESDataTypes.Int);
            AddFldInSub("ES_v_UserRole_0", "RoleName", ESDataTypes.String, GetDisplayName(Enum_DispName.role_name));
            AddSubTable("ES_UserRole_Dept", "", "", "", false, Enum_SaveAction.add_upd);
            AddFldInSub("ES_UserRole_Dept", "UserId", ESDataTypes.Int);
            AddFldInSub("ES_UserRole_Dept", "RoleId", ESDataTypes.Int);
            AddFldInSub("ES_UserRole_Dept", "DeptScope", ESDataTypes.Int);
            AddFldInSub("ES_UserRole_Dept", "DeptId", ESDataTypes.Int);
            // Ties department rows to their main row on the pair UserId,RoleId, with
            // Enum_DelAction.cascade as the delete action.
            AddFk("ES_UserRole_Dept", "UserId,RoleId", "UserId,RoleId", Enum_DelAction.cascade);
        }
        /// <summary>
        /// These ids are passed to GetErrMsg to get the display text for scope 0 (all departments)
        /// and scope 2 (own department).
        /// </summary>
        enum MsgId { Undefined = -1, all_dept = 1232, my_dept = 1233 }
        /// <summary>
        /// Rows for one user and role must be adjacent, as GetList's sort on UserId,RoleId makes
        /// them; a pair seen again later becomes a second item. Returns null after SetErr on an
        /// exception, so callers can tell failure from an empty list.
        /// </summary>
        ESUserRoles ReadUserRoles()
        {
            ESUserRoles lisURs = new ESUserRoles();
            try
            {
                BOTable t1 = this.SubTable("ES_v_UserRole_0");
                ESUserRole ur = new ESUserRole();
                // roleId and uId1 start at 0, so the first row starts a new item unless both its
                // UserId and RoleId are 0.
                int roleId = 0;
                int rId = 0, uId = 0, uId1 = 0;
                for (int i = 0; i < t1.RecordNum; i++)
                {
                    uId = t1.GetFldValue<int>("UserId", i);
                    rId = t1.GetFldValue<int>("RoleId", i);
                    // Example: rows (user 5, role 2, dept 10), (5, 2, dept 11), (5, 3, ...) give
                    // two items; the first, if its DeptScope is 1, ends with DeptIds "10,11".
                    if (rId != roleId || uId != uId1)
                    {
                        ur = new ESUserRole();
                        ur.UserId = uId;
                        ur.RoleId = rId;
                        ur.UserName = t1.GetFldValue<string>("UserName", i);
                        ur.Login = t1.GetFldValue<string>("UserLogin", i);
                        ur.DeptScope = t1.GetFldValue<int>("DeptScope", i);
                        ur.UserDeptId = t1.GetFldValue<int>("UserDeptId", i);
                        ur.RoleName = t1.GetFldValue<string>("RoleName", i);
                        // Scope 0 has no ids, scope 1 takes them from the rows, scope 2 uses the
                        // user's own department; any other value leaves DeptIds and DeptNames as
                        // the new item holds them.
                        switch (ur.DeptScope)
                        {
                            case 0:
                                ur.DeptIds = "";
                                ur.DeptNames = GetErrMsg((int)MsgId.all_dept);
                                break;
                            case 1:
                                ur.DeptIds = t1.GetFldText("DeptId", i);
                                ur.DeptNames = ur.DeptNames = t1.GetFldValue<string>("DeptName", i);
                                break;
                            case 2:
                                ur.DeptIds = ur.UserDeptId.ToString();
                                ur.DeptNames = GetErrMsg((int)MsgId.my_dept);
                                break;
                        }
                        lisURs.Add(ur);
                        roleId = rId;
                        uId1 = uId;
                    }
                    else
                    {
                        // Only scope 1 collects more departments; for other scopes the extra rows
                        // of a pair add nothing.
                        if (ur.DeptScope == 1)
                        {
                            ur.DeptIds = ur.DeptIds + "," + t1.GetFldText("DeptId", i);
                            ur.DeptNames = ur.DeptNames + "," + t1.GetFldValue<string>("DeptName", i);
                        }
                    }
                }
                return lisURs;
            }
            catch (Exception e)
            {
                SetErr(e); return null;
            }
        }
        protected override void GetBO_()
        {
        }
        /// <summary>
        /// Rebuilds both writable tables from the list: one main row per item, and for scope 1 one
        /// department row per id in DeptIds that parses as an int.
        /// </summary>
        void FillFromList(ESUserRoles lisUrs)
        {
            // Both tables are cleared first because the main row index is taken from the loop
            // counter, which only lines up with the records when they start from an empty table.
            this.ClearValues();
            BOTable dept = this.SubTable("ES_UserRole_Dept");
            dept.ClearValues();
            for (int row = 0; row < lisUrs.Count; row++)
            {
                ESUserRole i = lisUrs.Item(row);
                this.MainTable.AddNewRecord();
                this.MainTable.SetFldValue("RoleId", i.RoleId, row);
                this.MainTable.SetFldValue("UserId", i.UserId, row);
                this.MainTable.SetFldValue("DeptScope", i.DeptScope, row);
                // DeptIds is stored only for scope 1; other scopes store an empty string.
                this.MainTable.SetFldValue("DeptIds", i.DeptScope == 1 ? i.DeptIds : "", row);
               
                if (i.DeptScope == 1 && !string.IsNullOrEmpty(i.DeptIds))
                {
                    int deptId = 0, idx = 0;
                    // Example: "3,,x,7" drops the empty entry, skips "x" because TryParse fails,
                    // and adds rows for 3 and 7.
                    foreach (string s in i.DeptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(s, out deptId))
                        {
                            // Department rows use the index from AddNewRecord, since their count
                            // differs from the number of items.
                            idx = dept.AddNewRecord();
                            dept.SetFldValue("UserId", i.UserId, idx);
                            dept.SetFldValue("RoleId", i.RoleId, idx);
                            dept.SetFldValue("DeptScope", i.DeptScope, idx);
                            dept.SetFldValue("DeptId", deptId, idx);
                        }
                    }
                }
            }
        }
        protected override void SetBO_()
        {
        }
        /// <summary>
        /// 根据用户id或角色id获取其所有的用户角色关系列表
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ESUserRoles GetList(int id, bool byUser = false, bool byRole = false)
        {
            ESUserRoles lisURs = new ESUserRoles();
            BOTable t = this.SubTable("ES_v_UserRole_0");
            // When byUser is false, id is used as a role id whatever byRole is.
            if (byUser)
                t.SetFilter("UserId", id);
            else
                t.SetFilter("RoleId", id);
            // The sort on UserId,RoleId is what ReadUserRoles needs to group rows.
            bool b = t.GetList(false, "", "UserId,RoleId");
            if (!b)
            {
                SetErr("Error in ESUserRoles.GetList: " + t.ErrDescription, CESEnum_ErrType.Customed);
                return null;
            }
            return ReadUserRoles();
        }
        /// <summary>
        /// 应用-用户角色保存方法
        /// </summary>
        /// <param name="id"> 如果是主界面点击保存不需要传值byRole为true，如果是点击编辑用户需要传递用户Id </param>
        /// <param name="xs">用户角色集合</param>
        /// <param name="byUser">是否通过角色选择人员，保存人员角色</param>
        /// <param name="byRole">是否通过人员选择角色，保存角色人员</param>
        /// <returns></returns>
        public bool Save(string id, ESUserRoles xs, bool byUser = false, bool byRole = false)
        {
            // Set by BeginTrans and handed to EndTrans in the finally block, which runs on every
            // return, including the failure returns before CommitTrans.
            bool startedTrans = false;
            try
            {
                string roleNames = "";
                // Joins UserName when byUser is set and RoleName otherwise, each with a leading
                // comma; Substring(1) then drops the first one, so A and B give "A,B".
                for (int i = 0; i < xs.Count; i++)
                {
                    roleNames = roleNames + "," + (byUser ? xs.Item(i).UserName : xs.Item(i).RoleName);
                }
                if (roleNames != "")
                    roleNames = roleNames.Substring(1);
                // The list is turned into table rows before the transaction starts, and those rows
                // replace whatever the tables held.
                this.FillFromList(xs);
                BeginTrans(ref startedTrans);
                // The old filter is cleared, then byUser filters on UserId and byRole on RoleId;
                // if both are set, both calls are made, and if neither is set, no filter is set
                // here.
                MainTable.ClearFilter();
                if (byUser)
                    MainTable.SetFilter("UserId", id);
                if (byRole)
                    MainTable.SetFilter("RoleId", id);
                // On a failed Delete or Add the method returns false with MainTable's error, and
                // CommitTrans is not reached.
                if (!Delete(false, true, true))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                if (!Add(true,"",false))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                return CommitTrans(ref startedTrans);
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                EndTrans(startedTrans);
            }
        }
        /// <summary>
        /// 删除直系应用上所有系统颁发的权限角色
        /// </summary>
        /// <param name="uId">用户id</param>
        /// <returns></returns>
        public bool DeleteGlobalUserRoles(string uId, IDBAccessor dba = null)
        {
            bool startedTrans = false;
            try
            {

                // The filter is set on MainTable without clearing any earlier one, unlike in Save.
                MainTable.SetFilter("UserId", uId);
                BeginTrans(ref startedTrans);
                // A failed Delete returns false before CommitTrans; the finally block still calls
                // EndTrans.
                if (!Delete(true, false, true))
                {
                    return false;
                }
                return CommitTrans(ref startedTrans);
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                EndTrans(startedTrans);
            }
        }
    }
