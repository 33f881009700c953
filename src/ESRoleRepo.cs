/*
 * Maps a role between an ESRole object and a main table plus five sub-tables declared on the BOSet
 * base, and offers load, save, delete, uniqueness check, user listing, ACL reading and list
 * queries over them. Init_, run by the constructor, declares the schema that every other method
 * reads and writes by field name. Writing goes from ESRole through SetBO_Implement into the table
 * fields, then Add or Update inside a transaction. Reading goes from a filter through GetOne or
 * GetList into GetBO_Implement, which builds a fresh ESRole. The field m_oBO is the shared current
 * role: Save and CheckUnique replace it, GetBO_ refills it and MyObj exposes it.
 */
#region ?¨æ?

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ESBasic;
using ESBasic.ObjectManagement;

using ObraVan;


#endregion


public class ESRoleRepo : BOSet
    {
        /// <summary>
        /// Base for this class's numeric codes: BASE_CODE + 1 = 1201 is the not-found error set in
        /// _GetOne, and BASE_CODE + 7 = 1207 is attached to SuperRoleId; ErrCode below names both
        /// values.
        /// </summary>
        private const int BASE_CODE = 1200;

        #region ?¨å?é¨å?

        /// <summary>
        /// Declares the main table first, then the sub-tables, because AddFldInMain and AddFldInSub
        /// write into a table that must already be set. Every AddFk links a child table by RoleId,
        /// except ES_DMAuth, whose column is ROLE_ID. ES_UserMgr passes Enum_DelAction.restrict,
        /// and the two view-backed lists pass Enum_DelAction.none twice; the others use the
        /// default.
        /// </summary>
        protected override void Init_()
        {
            #region ???¨è¡?

            //Role
            this.SetMainTable("ES_Role", "ES_v_Role", this.GetDisplayName(Enum_DispName.ES_Role), "", "", "");

                this.AddFldInMain("RoleId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.role_id), "", 0, true);
                this.AddFldInMain("RoleName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.role_name), "", 50, false, CESEnum_SysId.none, false, "", "", 0, true);
                this.AddFldInMain("RoleDesc", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.role_desc), "", 500, false);
                this.AddFldInMain("BuiltIn", ObraVan.ESDataTypes.Int, "", "", 0, false);
                this.AddFldInMain("BuiltInId", ObraVan.ESDataTypes.Int, "", "", 0, false);
                this.AddFldInMain("CreUId", ObraVan.ESDataTypes.Int, "", "", 0);
                this.AddFldInMain("CreUName", ObraVan.ESDataTypes.Char, "", "", 50);
                this.AddFldInMain("CreTime", ObraVan.ESDataTypes.Datetime);
                this.AddFldInMain("UpdUId", ObraVan.ESDataTypes.Int, "", "", 0);
                this.AddFldInMain("UpdUName", ObraVan.ESDataTypes.Char, "", "", 50);
                this.AddFldInMain("UpdTime", ObraVan.ESDataTypes.Datetime);
                this.AddFldInMain("OtherCanUpd", ObraVan.ESDataTypes.Int, "", "", 0);
                this.AddFldInMain("CanAssign", ObraVan.ESDataTypes.Int, "", "", 0);
                this.AddFldInMain("HasSuper", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.role_hasSuper), "", 0);
                // Points SuperRoleId back at RoleId of this same table, so a role can name another
                // role as its super role, tagged with code 1207 (BASE_CODE + 7).
                this.AddFldInMain("SuperRoleId", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "RoleId", BASE_CODE + 7);
                // SuperRoleName, SuperDeptName, ClassFullName and Path pass true in the eighth
                // argument; SetBO_Implement never writes them, and GetBO_Implement only reads them
                // back after a load.
                this.AddFldInMain("SuperRoleName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.role_superRoleName), "", 50, false, CESEnum_SysId.none, true);
                this.AddFldInMain("SuperDeptType", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.role_superDeptType), "", 0);
                this.AddFldInMain("SuperDeptId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.role_superDeptId), "", 0);
                this.AddFldInMain("SuperDeptName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.role_superDeptName), "", 50, false, CESEnum_SysId.none, true);
                this.AddFldInMain("RoleSpec", ObraVan.ESDataTypes.Char, "roleSpec", "", 0);

                // Holds ESRole.RestrictDept; a value of 1 means the role's departments are listed
                // as ES_Job rows.
                this.AddFldInMain("DeptScope", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.role_deptScope), "", 0);

                this.AddFldInMain("ClassId", ObraVan.ESDataTypes.Int, "", "", 0);
                this.AddFldInMain("ClassFullName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.role_classFullName), "", 0, false, CESEnum_SysId.none, true);
                this.AddFldInMain("Path", ObraVan.ESDataTypes.Char, "", "", 0, false, CESEnum_SysId.none, true);

                // RoleName is the alternate key; the ESRoles collections built by GetList are also
                // keyed by Name and keep only the first record per name.
                this.MainTable.AddAk("RoleName");

            //ESDMAuth
                
            this.AddFk("ES_DMAuth", "RoleId", "ROLE_ID");

            //ES_NFSAuth
            this.AddFk("ES_NFSAuth", "RoleId", "RoleId");

            //ES_WftRole
            this.AddFk("ES_WftRoles", "RoleId", "RoleId");

            //ES_Acl
            this.AddFk("ES_Acl", "RoleId", "RoleId");

            //ES_OuterlinkAcl
            this.AddFk("ES_OuterlinkAcl", "RoleId", "RoleId");

            #endregion
            
            #region SubUsers

            // Unlike the other user tables, ES_UserMgr declares UserId as Char.
            this.AddSubTable("ES_UserMgr", "");
            this.AddFldInSub("ES_UserMgr", "UserId", ObraVan.ESDataTypes.Char);

            this.AddFk("ES_UserMgr", "RoleId", "RoleId", BOSet.Enum_DelAction.restrict);

            // ES_GrpRole gets only a foreign key, with no sub-table or fields.
            this.AddFk("ES_GrpRole", "RoleId", "RoleId");
            #endregion

            #region ???¨çå­è¡¨ ESRoleDept

            // One ES_Job row per department the role is restricted to, read through ES_v_Job.
            // DeptName, Path and DeptScope are only read; SetBO_Implement writes just RoleId and
            // DeptId.
            this.AddSubTable("ES_Job", "ES_v_Job", this.GetDisplayName(Enum_DispName.ES_Job), "", true, BOSet.Enum_SaveAction.add_upd);

                this.AddFldInSub("ES_Job", "RoleId", ObraVan.ESDataTypes.Int, "", "", 0, true);
                this.AddFldInSub("ES_Job", "DeptId", ObraVan.ESDataTypes.Int, "", "", 0, true);
                this.AddFldInSub("ES_Job", "DeptName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.dept_name), "", 0, false, CESEnum_SysId.none, true);
                // GetList_Implement matches Path against a dot-wrapped id, e.g. ".12." for
                // department 12, to find jobs under that department.
                this.AddFldInSub("ES_Job", "Path", ObraVan.ESDataTypes.Char, "", "", 0, false, CESEnum_SysId.none, true);
                this.AddFldInSub("ES_Job", "DeptScope", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);

                this.AddFk("ES_Job", "RoleId", "RoleId");
            #endregion

            #region SubUsers

            // A read-only user list with one row per user per department; GetRoleUsersFromSub
            // folds consecutive rows of the same user into one ESRoleUser.
            this.AddSubTable("ES_v_UserRole_0", "");
            this.AddFldInSub("ES_v_UserRole_0", "RoleId", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_UserRole_0", "UserId", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_UserRole_0", "UserName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.user_name));
            this.AddFldInSub("ES_v_UserRole_0", "UserLogin", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.user_login));
            this.AddFldInSub("ES_v_UserRole_0", "DeptScope", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_UserRole_0", "DeptId", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_UserRole_0", "DeptName", ObraVan.ESDataTypes.Char, this.GetDisplayName(Enum_DispName.userRole_deptName));
            this.AddFldInSub("ES_v_UserRole_0", "UserDeptId", ObraVan.ESDataTypes.Int);

            this.AddFk("ES_v_UserRole_0", "RoleId", "RoleId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);

            #endregion

            #region ???¨ç¨æ·è¡¨
            

            #region ESUserRole

            // One row per user holding the role, with the department list kept as a comma string
            // in DeptIds.
            this.AddSubTable("ES_UserRole", "", this.GetDisplayName(Enum_DispName.ES_UserRole), "", false, BOSet.Enum_SaveAction.add_upd);

                this.AddFldInSub("ES_UserRole", "RoleId", ObraVan.ESDataTypes.Int, "", "", 0, true);
                this.AddFldInSub("ES_UserRole", "UserId", ObraVan.ESDataTypes.Int, "", "", 0, true);
                this.AddFldInSub("ES_UserRole", "DeptScope", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_UserRole", "DeptIds", ObraVan.ESDataTypes.Char);
                this.AddFldInSub("ES_UserRole", "UpdTime", ObraVan.ESDataTypes.Datetime);

                this.AddFk("ES_UserRole", "RoleId", "RoleId");
            #endregion

            #region ESUserRole_Dept

            // The same assignments expanded to one row per user and department, built from each
            // user's DeptIds.
            this.AddSubTable("ES_UserRole_Dept", "", "", "", false, BOSet.Enum_SaveAction.add_upd);

                this.AddFldInSub("ES_UserRole_Dept", "UserId", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_UserRole_Dept", "RoleId", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_UserRole_Dept", "DeptScope", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_UserRole_Dept", "DeptId", ObraVan.ESDataTypes.Int);

                this.AddFk("ES_UserRole_Dept", "RoleId", "RoleId");

            #endregion

            #endregion

            #region ???¨æéè¡¨

            // One row per object and workflow name (TName); GetAcl folds rows sharing ObjType and
            // ObjName into one item.
            this.AddSubTable("ES_v_RoleAcl");

                this.AddFldInSub("ES_v_RoleAcl", "RoleId", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_v_RoleAcl", "ObjType", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_v_RoleAcl", "ObjId", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_v_RoleAcl", "ObjName", ObraVan.ESDataTypes.Char);
                this.AddFldInSub("ES_v_RoleAcl", "W", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_v_RoleAcl", "R", ObraVan.ESDataTypes.Int);
                this.AddFldInSub("ES_v_RoleAcl", "TName", ObraVan.ESDataTypes.Char);

                this.AddFk("ES_v_RoleAcl", "RoleId", "RoleId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);

            #endregion
        }

        /// <summary>
        /// A role that claims a super role must name one; SuperRoleId 0 means none. HasSuperRole
        /// true with SuperRoleId 0 returns false; any other combination returns true.
        /// </summary>
        private bool IsLegal(ESRole r)
        {
            if (r.HasSuperRole && r.SuperRoleId == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies an ESRole into main record recNO and rebuilds the ES_Job, ES_UserRole and
        /// ES_UserRole_Dept rows from scratch. ClearValues runs first so no field or row from a
        /// previously loaded role is saved with this one.
        /// </summary>
        private void SetBO_Implement(ESRole r, int recNO = 0)
        {
            this.ClearValues();
            // RoleId and RoleName are written with both the current value and the _0 value that
            // GetBO_Implement snapshots at load time.
            this.MainTable.SetFldValue("RoleId", r.Id, r.Id_0, recNO);
            this.MainTable.SetFldValue("RoleName", r.Name, r.Name_0, recNO);
            this.MainTable.SetFldValue("RoleDesc", r.Description, recNO);
            // Booleans are stored as 1 or 0; GetBO_Implement turns only 1 back into true.
            this.MainTable.SetFldValue("BuiltIn", r.BuiltIn ? 1 : 0, recNO);
            this.MainTable.SetFldValue("BuiltInId", r.BuiltInId, recNO);
            this.MainTable.SetFldValue("CanAssign", r.CanAssign ? 1 : 0, recNO);

            this.MainTable.SetFldValue("ClassId", r.ClassId, recNO);

            this.MainTable.SetFldValue("HasSuper", r.HasSuperRole ? 1 : 0, recNO);
            this.MainTable.SetFldValue("SuperRoleId", r.SuperRoleId, recNO);
            this.MainTable.SetFldValue("SuperDeptType", r.SuperDeptType, recNO);
            this.MainTable.SetFldValue("SuperDeptId", r.SuperDeptId, recNO);

            this.MainTable.SetFldValue("CreUId", r.CreUid, recNO);
            this.MainTable.SetFldValue("CreUName", r.CreUName, recNO);
            this.MainTable.SetFldValue("CreTime", r.CreTime, recNO);
            this.MainTable.SetFldValue("UpdUId", r.UpdUid, recNO);
            this.MainTable.SetFldValue("UpdUName", r.UpdUName, recNO);
            this.MainTable.SetFldValue("UpdTime", r.UpdTime, recNO);

            this.MainTable.SetFldValue("DeptScope", r.RestrictDept, recNO);

            #region SubJobs

            BOTable job = this.SubTable("ES_Job");
            job.ClearValues();
            // Job rows are written only for a restricted role with a non-empty id list. "3,7"
            // gives row 0 with DeptId 3 and row 1 with DeptId 7. A blank or non-numeric entry, as
            // in "3,,7", makes int.Parse throw, which Save's catch turns into SetErr and false.
            if (r.RestrictDept == 1 && r.RestrictDeptIds != "")
            {
                string[] deptArr = r.RestrictDeptIds.Split(',');

                for (int i = 0; i < deptArr.Length; i++)
                {
                    job.SetFldValue("RoleId", r.Id, i);
                    job.SetFldValue("DeptId", int.Parse(deptArr[i]), i);
                }
            }

            #endregion

            #region SubUsers

            BOTable dtUsers = this.SubTable("ES_UserRole");
            dtUsers.ClearValues();

            BOTable dtDept = this.SubTable("ES_UserRole_Dept");
            dtDept.ClearValues();
           

            // A null or empty Users list leaves both user tables empty after the clears above.
            if (r.Users != null && r.Users.Count > 0)
            {
                for (int i = 0; i < r.Users.Count; i++)
                {
                    var item = r.Users[i];

                    // Each user adds exactly one record, so the loop index i addresses the row
                    // just added.
                    dtUsers.AddNewRecord();
                    dtUsers.SetFldValue("RoleId", r.Id, i);
                    dtUsers.SetFldValue("UserId", item.UserId, i);
                    dtUsers.SetFldValue("DeptScope", item.DeptScope, i);
                    // DeptIds is kept only for DeptScope 1; for other scopes an empty string is
                    // stored.
                    dtUsers.SetFldValue("DeptIds", item.DeptScope == 1 ? item.DeptIds : "", i); 

                    if (item.DeptScope == 1 && !string.IsNullOrEmpty(item.DeptIds))
                    {
                        // Empty entries are dropped and non-numeric ones skipped. "4,,x,9" yields
                        // ES_UserRole_Dept rows for 4 and 9 only.
                        var arr = item.DeptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var did in arr)
                        {
                            int deptId;
                            if (int.TryParse(did, out deptId))
                            {
                                // This table can gain several rows per user, so the index returned
                                // by AddNewRecord is used instead of i.
                                int j = dtDept.AddNewRecord();
                                dtDept.SetFldValue("RoleId", r.Id, j);
                                dtDept.SetFldValue("UserId", item.UserId, j);
                                dtDept.SetFldValue("DeptScope", item.DeptScope, j);
                                dtDept.SetFldValue("DeptId", deptId, j);
                            }
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Writes the current m_oBO into record 0.
        /// </summary>
        protected override void SetBO_()
        {
            this.SetBO_Implement(this.m_oBO);
        }

        /// <summary>
        /// Builds a new ESRole from main record recNO. ExistsInDB is set to true so that a later
        /// Save of this object takes the Update path unless its Id is 0. Id_0 and Name_0 snapshot
        /// the loaded key values.
        /// </summary>
        private ESRole GetBO_Implement(int recNO = 0)
        {
            ESRole r = new ESRole();
            r.ExistsInDB = true;

            r.Id = this.MainTable.GetFldValue<int>("RoleId",recNO);
            r.Id_0 = r.Id;
            r.Name = this.MainTable.GetFldValue<string>("RoleName",recNO);
            r.Name_0 = r.Name;
            r.Description = this.MainTable.GetFldValue<string>("RoleDesc", recNO);
            r.BuiltIn = this.MainTable.GetFldValue<int>("BuiltIn", recNO) == 1;
            r.BuiltInId = this.MainTable.GetFldValue<int>("BuiltInId", recNO);
            r.ClassId = this.MainTable.GetFldValue<int>("ClassId", recNO);
            r.ClassFullName = this.MainTable.GetFldValue<string>("ClassFullName", recNO);
            r.Path = this.MainTable.GetFldValue<string>("Path", recNO);
            r.CanAssign = this.MainTable.GetFldValue<int>("CanAssign", recNO) == 1;
            r.CreUid = this.MainTable.GetFldValue<int>("CreUId", recNO);
            r.CreUName = this.MainTable.GetFldValue<string>("CreUName", recNO);
            r.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", recNO);
            r.UpdUid = this.MainTable.GetFldValue<int>("UpdUId", recNO);
            r.UpdUName = this.MainTable.GetFldValue<string>("UpdUName", recNO);
            r.UpdTime = this.MainTable.GetFldValue<DateTime>("UpdTime", recNO);

            r.HasSuperRole= this.MainTable.GetFldValue<int>("HasSuper", recNO) == 1;
            r.SuperRoleId = this.MainTable.GetFldValue<int>("SuperRoleId", recNO);
            r.SuperRoleName = this.MainTable.GetFldValue<string>("SuperRoleName", recNO);
            r.SuperDeptType = this.MainTable.GetFldValue<int>("SuperDeptType", recNO);
            r.SuperDeptId = this.MainTable.GetFldValue<int>("SuperDeptId", recNO);
            r.SuperDeptName = this.MainTable.GetFldValue<string>("SuperDeptName", recNO);

            r.RestrictDept = this.MainTable.GetFldValue<int>("DeptScope", recNO);
            // For a restricted role, joins every loaded ES_Job row, in table order, into parallel
            // comma lists. Rows (3, Sales) and (7, HR) give "3,7" and "Sales,HR". With no rows,
            // both are empty strings.
            if (r.RestrictDept == 1)
            {
                StringBuilder idsStr = new StringBuilder();
                StringBuilder deptNamesStr = new StringBuilder();

                BOTable job = this.SubTable("ES_Job");
                for (int i = 0; i < job.RecordNum; i++)
                {
                    if (i > 0)
                    {
                        idsStr.Append(",");
                        deptNamesStr.Append(",");
                    }
                    idsStr.Append(job.GetFldText("DeptId", i));
                    deptNamesStr.Append(job.GetFldValue<string>("DeptName",i));
                }

                r.RestrictDeptIds = idsStr.ToString();
                r.RestrictDeptNames = deptNamesStr.ToString();
            }

            #region Get Users

            // Uses whatever ES_v_UserRole_0 currently holds; if nothing was fetched, the result is
            // an empty collection.
            r.Users = this.GetRoleUsersFromSub();
            
            #endregion

            return r;
        }

        /// <summary>
        /// Replaces m_oBO with a fresh object built from record 0. An ESRole returned earlier is
        /// therefore not altered by a later load.
        /// </summary>
        protected override void GetBO_()
        {
            this.m_oBO = this.GetBO_Implement();
        }


        #endregion

       
        #region ?£å¸¸æ¹æ³?

        /// <summary>
        /// The same instance last passed to Save or CheckUnique, or last built by GetBO_.
        /// </summary>
        public ESRole MyObj
        {
            get
            {
                return this.m_oBO;
            }
        }


		#region ?¨æ?åé?
        /// <summary>
        /// Starts as an empty role, so MyObj is not null before any load.
        /// </summary>
        private ESRole m_oBO = new ESRole();
		#endregion
		

		#region ?å§å??¼æ??å§å??°æ?è¡¨ç»??


        /// <summary>
        /// Declares the schema up front, because every other method addresses tables and fields by
        /// name.
        /// </summary>
        public ESRoleRepo()
		{
            this.Init_();
		}


		#endregion
		

		#region ?¬å¼è¯»æ¹æ³?
        /// <summary>
        /// Expects the caller to have set the main-table filter. It returns null when the base
        /// GetOne fails, and also when it finds no record, setting error 1201 (BASE_CODE + 1) in
        /// that case.
        /// </summary>
        public ESRole _GetOne(bool withUsers = false)
        {
            bool succ = false;
            succ = this.GetOne();
            if (!succ)
            {
                return null;
            }

            if (this.MainTable.RecordNum == 0)
            {
                this.SetErr(BASE_CODE + 1);
                return null;
            }

            // Users are loaded only on request; without it, GetBO_ reads whatever the user
            // sub-table already holds.
            if (withUsers)
            {
                this.GetSubTableByPk("ES_v_UserRole_0",0);
            }

            this.GetBO_();

            return this.m_oBO;
        }

        public ESRole GetOne(int roleId, bool withUsers = false)
        {
            // Clears values left by earlier calls so the filter selects only this role.
            this.ClearValues();
            this.MainTable.SetFilter("RoleId", roleId, "=");
            return this._GetOne(withUsers);
        }

        public ESRole GetOne(string roleName, bool withUsers = false)
        {
            this.ClearValues();
            this.MainTable.SetFilter("RoleName", roleName, "=");
            return this._GetOne(withUsers);
        }


		#endregion


		#region ?¬å¼æ´æ¹æ¹æ³?
        /// <summary>
        /// The transaction order matters. An outer transaction is joined first, the add-or-update
        /// choice is made before m_oBO changes, and fields are written before BeginTrans. The save
        /// and the log entry then run, and MarkSaved is called only after a successful commit.
        /// EndTrans in finally runs on every path, including exceptions, which become SetErr and
        /// false.
        /// </summary>
        public bool Save(ESRole x, IDBAccessor dba = null)
        {
            bool bTrans = false;
            try
            {
                if (dba != null)
                {
                    this.JoinTrans(dba);
                }

                // Id 0 or ExistsInDB false means an add. Id 0 gets a new system id below. Id 5
                // with ExistsInDB false is added but keeps 5. Id 5 with ExistsInDB true is
                // updated.
                bool isAdd = (x.Id == 0 || !x.ExistsInDB);

                this.m_oBO = x;

                if (isAdd && this.m_oBO.Id == 0)
                {
                    int id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdRoleId);
                    this.m_oBO.Id = id;
                }
                // Runs before SetBO_ so any values it sets on the role reach the table fields.
                this.m_oBO.RefreshDesigner_(this.m_oConnState);

                this.SetBO_();

                this.BeginTrans(ref bTrans);

                bool succ = false;

                if (isAdd)
                {
                    succ = Add(false);
                }
                else
                {
                    succ = Update(false);
                }

                // A failed Add or Update returns before logging; the finally block still ends the
                // transaction without a commit.
                if (!succ)
                {
                    return false;
                }

                ESLogItem li = new ESLogItem("", "", CESEnum_AppNo.ExcelClient
                    , CESEnum_LogType.UserOperation, "");
                // FuncName takes message 1203 for an add and 1205 for an update.
                li.FuncName = isAdd ? this.GetErrMsg(1203) : this.GetErrMsg(1205);
                li.LogType = (int)CESEnum_LogType.UserOperation;
                li.OpDesc = isAdd ? em.gbz(1215, x.Name) : em.gbz(1216, x.Name);
                DBHelper.LogAction(li, this.m_oDba, this.m_oConnState);

                succ = this.CommitTrans(ref bTrans);
                if (succ)
                {
                    x.MarkSaved();
                }
                return succ;
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Deletes each id in a comma list one at a time and logs each success. It returns true
        /// even when some deletes fail; only the succeeded ids come back in IdsDeleted, e.g. "4,9"
        /// where 9 fails gives "4".
        /// </summary>
        public bool Delete_n(string IdsToDelete, ref string IdsDeleted)
        {
            IdsDeleted = "";
            int[] ids = Pubfunc.ToIntArray(IdsToDelete);
            StringBuilder sb = new StringBuilder();
            foreach (int id in ids)
            {
                // Loads the role before deleting it so its name is still available for the log
                // entry.
                var role = this.GetOne(id);
                if (this.Delete(id))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(id);

                    var li = new ESLogItem(this.GetErrMsg(1209), this.GetErrMsg(1217, role.Name),
                         CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                    DBHelper.LogAction(li, m_oDba, m_oConnState);
                }
            }

            IdsDeleted = sb.ToString();
            return true;
        }

        /// <summary>
        /// With roleId 0, deletes whatever the current main-table filter selects. Otherwise it
        /// filters on that id first. The commit happens only if the delete succeeded. There is no
        /// catch: exceptions propagate after the finally block ends the transaction.
        /// </summary>
        public bool Delete(int roleId = 0, IDBAccessor dba = null)
        {
            bool succ = false;
            if (dba != null)
            {
                this.JoinTrans(dba);
            }

            bool bTrans = false;
            try
            {
                this.BeginTrans(ref bTrans);
                if (roleId == 0)
                {
                    succ = Delete(false, true, true);
                    var li = new ESLogItem(this.GetErrMsg(1209), this.GetErrMsg(1209),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                    DBHelper.LogAction(li, m_oDba, m_oConnState);
                }
                else
                {
                    // Clears any earlier filter so only this id is targeted.
                    this.MainTable.ClearFilter();
                    this.MainTable.SetFilter("RoleId", roleId, "=");
                    succ = this.Delete(true, true, true);

                    // Looks the role up to name it in the log; when GetOne returns null, no entry
                    // is written.
                    var role = this.GetOne(roleId);
                    if (role != null)
                    {
                        var li = new ESLogItem(this.GetErrMsg(1209), this.GetErrMsg(1217, role.Name),
                         CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                        DBHelper.LogAction(li, m_oDba, m_oConnState);
                    }
                }

                if (!succ)
                {
                    return false;
                }

                succ = this.CommitTrans(ref bTrans);

                return succ;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Replaces m_oBO with x and writes it into the tables, so the uniqueness check sees x's
        /// values. On failure, the table's error is copied into m_err and msg; on success, msg is
        /// left unchanged.
        /// </summary>
        public bool CheckUnique(ESRole x, ref string msg)
        {
            this.m_oBO = x;
            this.SetBO_();
            bool succ = this.MainTable.CheckUnique();
            if (!succ)
            {
                this.m_err = this.MainTable.ErrInfo;
                msg = this.m_err.ErrDescription;
            }
            return succ;
        }


        #endregion


        #region Role User

        /// <summary>
        /// If record 0 already holds this role, its user rows are fetched by that record's key.
        /// Otherwise the main filter is reset to the id and the rows are fetched by filter. In both
        /// cases the rows are then folded by GetRoleUsersFromSub.
        /// </summary>
        public ESRoleUsers GetUsers(int roleId)
        {
            if (this.MainTable.RecordNum > 0 && roleId == this.MainTable.GetFldValue<int>("RoleId", 0))
            {
                this.GetSubTableByPk("ES_v_UserRole_0",0);
            }
            else
            {
                this.MainTable.ClearFilter();
                this.MainTable.SetFilter("RoleId", roleId, "=");
                this.GetSubTableByFilter("ES_v_UserRole_0");
            }

            return this.GetRoleUsersFromSub();
        }

        public ESRoleUsers GetUsers(string roleName)
        {
            // Same as the id overload, matching on RoleName with an exact, case-sensitive string
            // comparison.
            if (this.MainTable.RecordNum > 0 && roleName == this.MainTable.GetFldValue<string>("RoleName", 0))
            {
                this.GetSubTableByPk("ES_v_UserRole_0",0);
            }
            else
            {
                this.MainTable.ClearFilter();
                this.MainTable.SetFilter("RoleName", roleName, "=");
                this.GetSubTableByFilter("ES_v_UserRole_0");
            }

            return this.GetRoleUsersFromSub();
        }

        /// <summary>
        /// Folds the user rows into one ESRoleUser per run of equal UserId, so rows of one user
        /// must be adjacent. Rows (7, scope 1, dept 3, A), (7, 1, 5, B), (8, 0) give user 7 with
        /// "3,5" and "A,B", and user 8 with "" and message 1232. Any exception is recorded with
        /// SetErr and returns null.
        /// </summary>
        private ESRoleUsers GetRoleUsersFromSub()
        {
            ESRoleUsers users = new ESRoleUsers();
            try
            {
                BOTable t = this.SubTable("ES_v_UserRole_0");
                ESRoleUser u = new ESRoleUser();
                int oldId = 0;
                int newId=0;
                for (int i = 0; i < t.RecordNum; i++)
                {
                    newId = t.GetFldValue<int>("UserId", i);
                    if (newId != oldId)
                    {
                        u = new ESRoleUser();
                        u.UserId = newId;
                        u.UserName = t.GetFldValue<string>("UserName", i);
                        u.Login = t.GetFldValue<string>("UserLogin", i);
                        u.DeptScope = t.GetFldValue<int>("DeptScope", i);
                        u.UserDeptId = t.GetFldValue<int>("UserDeptId",i);
                        // Scope 0 uses message 1232 and scope 2 uses message 1233 with the user's
                        // own department. Scope 1 starts a list that later rows extend. Other
                        // scope values leave DeptIds and DeptNames unset.
                        switch (u.DeptScope)
                        {
                            case 0:
                                u.DeptIds = "";
                                u.DeptNames = this.GetErrMsg(1232);
                                break;

                            case 1:
                                u.DeptIds = t.GetFldText("DeptId", i);
                                u.DeptNames = t.GetFldValue<string>("DeptName", i);
                                break;

                            case 2:
                                u.DeptIds = u.UserDeptId.ToString();
                                u.DeptNames = this.GetErrMsg(1233);
                                break;

                        }
                        users.Add(u);
                        oldId = newId;
                    }
                    else
                    {
                        // Only scope 1 collects further departments; extra rows for other scopes
                        // are ignored.
                        if (u.DeptScope == 1)
                        {
                            u.DeptIds = u.DeptIds + "," + t.GetFldText("DeptId", i);
                            u.DeptNames = u.DeptNames + "," + t.GetFldValue<string>("DeptName", i);
                        }
                    }
                }

                return users;
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return null;
            }
        }
        #endregion


        #region Acl

        /// <summary>
        /// With roleId 0, the ACL rows are fetched by the key of the current main record. Otherwise
        /// the sub-table is filtered on roleId and listed directly. A failed fetch or an exception
        /// returns null.
        /// </summary>
        public ESRoleAcl GetAcl(int roleId = 0)
        {
            try
            {
                string subName = "ES_v_RoleAcl";
                BOTable tbl = this.SubTable(subName);
                tbl.ClearValues();
                bool succ = false;
                if (roleId == 0)
                {
                    succ = this.GetSubTableByPk(subName,0);
                }
                else
                {
                    tbl.SetFilter("RoleId", roleId, "=");
                    succ = tbl.GetList();
                }

                if (!succ)
                {
                    return null;
                }

                ESRoleAcl acl = new ESRoleAcl();

                ESRoleAclItem item;
                string key = "";
                string wftNames = "";
                string wftName = "";
                for (int i = 0; i < tbl.RecordNum; i++)
                {
                    item = new ESRoleAclItem();
                    // Rows are grouped by ObjType and ObjName, e.g. "1||Sheet", so several
                    // workflow rows for one object merge into one item.
                    key  = tbl.GetFldText("ObjType", i) + "||" + tbl.GetFldText("ObjName", i);

                    // A repeated key only appends a non-empty TName. Rows for one object with
                    // TName "", "Flow1" and "Flow2" end with WftNames "Flow1,Flow2".
                    if (acl.ContainsKey(key))
                    {
                        wftName = tbl.GetFldText("TName", i);
                        if (wftName != "")
                        {
                            item = acl.Item(key);
                            wftNames = item.WftNames;
                            if (wftNames != "")
                            {
                                wftNames +=",";
                            }
                            acl.Item(key).WftNames = wftNames + wftName;
                        }
                    }
                    else
                    {
                        

                        item.ObjId = tbl.GetFldValue<int>("ObjId", i);
                        item.ObjType = tbl.GetFldValue<int>("ObjType", i);
                        item.ObjName = tbl.GetFldText("ObjName", i);
                        // R and W count as granted when greater than 0, and are taken from the
                        // first row of each key only.
                        item.R = tbl.GetFldValue<int>("R", i) > 0;
                        item.W = tbl.GetFldValue<int>("W", i) > 0;
                        item.WftNames = tbl.GetFldText("TName", i);

                        acl.Add(key, item);
                    }
                }

                return acl;
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return null;
            }
        }

        #endregion
        

        #region ?å§å???°æ?è¡¨æ¹æ³?


        /// <summary>
        /// Adds filters before the base GetList. CanAssign must be 1 when canAssignOnly is set.
        /// When loginInfo.feature is 5 or less, rows with BuiltInId 13 are excluded. BuiltIn must
        /// be 0 when built-ins are not wanted. The job filter uses an exact DeptId, a Path like
        /// ".12." when sub-departments are included, or DeptScope 1 when no department is given.
        /// </summary>
        private bool GetList_Implement(bool canAssignOnly = false,int deptId=0,bool includeSubDept=false,bool includeBuildIn=true)
        {
            try
            {
                if (canAssignOnly)
                {
                    MainTable.SetFilter("CanAssign", 1);
                }

                if (this.m_oConnState.loginInfo.feature <= 5)
                {
                    MainTable.SetFilter("BuiltInId", 13, "<>");
                }

                if (!includeBuildIn)
                {
                    MainTable.SetFilter("BuiltIn", 0);
                }

                BOTable job = this.SubTable("ES_Job");
                if (deptId != 0)
                {
                    if (!includeSubDept)
                    {
                        job.SetFilter("DeptId", deptId);
                    }
                    else
                    {
                        job.SetFilter("Path","." + deptId.ToString() + ".","like");
                    }
                    
                }
                else
                {
                    job.SetFilter("DeptScope", 1);
                }

                return this.GetList(deptId==0, true);
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return false;
            }
        }

        /// <summary>
        /// An empty inDeptIds runs one unfiltered-by-department query; otherwise one query runs per
        /// id, stopping at the first failure. The result is built from the main-table records left
        /// after the last query, keyed by role name with the first record per name kept. A
        /// non-numeric id makes int.Parse throw, which returns null.
        /// </summary>
        public ESRoles GetList(bool canAssignOnly = false, string inDeptIds = "", bool includeSubDept = false ,bool includeBuildIn = true)
        {
            this.ClearValues();

            ESRoles roles = new ESRoles();

            bool succ = false;

            try
            {
                if (inDeptIds == "")
                {
                    succ = this.GetList_Implement(canAssignOnly, 0, false, includeBuildIn);
                }
                else
                {
                    string[] deptArr = inDeptIds.Split(',');
                    
                    for (int i = 0; i < deptArr.Length; i++)
                    {
                        succ = this.GetList_Implement(canAssignOnly, int.Parse(deptArr[i]), includeSubDept, includeBuildIn);
                        if (!succ)
                        {
                            break;
                        }
                    }
                }

                if (!succ)
                {
                    return null;
                }

                ESRole role;
                string key = "";
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    role = this.GetBO_Implement(i);
                    key = role.Name;

                    if (!roles.ContainsKey(key))
                    {
                        roles.Add(key, role);
                    }
                }

                return roles;
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return null;
            }
        }

        /// <summary>
        /// An empty string delegates to the full list. Otherwise the first id starts an "in" filter
        /// and the rest are added to it, so "3,8,12" selects roles 3, 8 and 12. The roles are keyed
        /// by name and also registered with their Id.
        /// </summary>
        public ESRoles GetList(string roleIds)
        {
            try
            {
                this.ClearFilter();
                if (roleIds == "")
                {
                    return this.GetList();
                }

                string[] idsArray = roleIds.Split(',');
                this.MainTable.SetFilter("RoleId", int.Parse(idsArray[0]), "in");
                for (int i = 1; i < idsArray.Length; i++)
                {
                    this.MainTable.AddValue2Filter("RoleId", int.Parse(idsArray[i]));
                }

                if (!this.GetList(true,false))
                {
                    return null;
                }

                ESRoles roles = new ESRoles();
                ESRole role;
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    role = this.GetBO_Implement(i);

                    if (!roles.ContainsKey(role.Name))
                    {
                        roles.Add(role.Name, role, role.Id);
                    }
                }

                return roles;
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return null;
            }
        }


        /// <summary>
        /// Returns the names from the comma list that are not among the roles loaded by the two
        /// queries: roles with DeptScope 0, and roles with DeptScope 1 that have an ES_Job row for
        /// deptId. An empty input, or a failure of either query, returns "".
        /// </summary>
        public string RolesNoJobInDept(string roleNames,int deptId)
        {
            if (roleNames == "")
            {
                return "";
            }

            this.ClearValuesAndFilter();

            #region ?å§ä¸å?ç½®è??²å??°æ?é??æ²¡æ??¨æ?é?é¨èä??¬æ°

            string[] nameArr = roleNames.Split(',');
            this.MainTable.SetFilter("RoleName", nameArr[0], "in");
            for (int i = 1; i < nameArr.Length; i++)
            {
                this.MainTable.AddValue2Filter("RoleName", nameArr[i]);
            }

            this.MainTable.SetFilter("DeptScope", 0);
            if (!this.GetList(true,false))
            {
                return "";
            }

            this.MainTable.SetFilter("DeptScope", 1);
            BOTable dt = this.SubTable("ES_Job");
            dt.SetFilter("DeptId", deptId);
            if (!this.GetList(false, true))
            {
                return "";
            }
            #endregion

            // Wraps the list and each name in commas so that only whole names match. For "A,B,C"
            // with B loaded, ",A,B,C," becomes ",A,C," and the result is "A,C". When every name is
            // removed, "," is left, and that becomes "".
            string s1 = "," + roleNames + ",";
            string s2 = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                s2 = "," + this.MainTable.GetFldText("RoleName", i) + ",";
                if (s1.IndexOf(s2) >= 0)
                {
                    s1 = s1.Replace(s2, ",");
                }
            }

            if (s1.Length == 1)
            {
                s1 = "";
            }
            else
            {
                s1 = s1.Substring(1, s1.Length - 2);
            }
            return s1;
        }

        /// <summary>Every role's id and name (the form ESUserRepo.ImportUsers calls).</summary>
        internal Dictionary<int, string> GetRoleNameMap() => _GetListSimple();

        /// <summary>
        /// Loads only RoleId and RoleName for every role, with the filter cleared. A repeated
        /// RoleId would make Dictionary.Add throw, and the catch returns null.
        /// </summary>
        internal Dictionary<int,string> _GetListSimple()
        {

            try
            {
                this.ClearFilter();

                Dictionary<int,string> dic = new Dictionary<int,string>();

                MainTable.GetList(false, "RoleId,RoleName");

                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    dic.Add(MainTable.GetFldValue<int>("RoleId",i),MainTable.GetFldValue<string>("RoleName",i));
                }

                return dic;
            }
            catch (Exception exp)
            {
                this.SetErr(exp);
                return null;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Names for codes this class passes as plain numbers: 1200, 1201 (BASE_CODE + 1), 1207
        /// (BASE_CODE + 7), and the 1232 and 1233 used in GetRoleUsersFromSub.
        /// </summary>
        private enum ErrCode : int
        {
            Undefined = -1,
            pk_in_maintable_must_set = 1200,
            role_not_found = 1201,
            can_not_delete_because_subrole_exists = 1207,
            all_dept = 1232,
            my_dept = 1233,
        }

}
