/*
 * Serves users from several angles, all going through the repository's shared MainTable and
 * sub-tables. It gathers fingerprint templates for a match scope, loads users by id, and queues an
 * SMS verification code. It validates spreadsheet rows for bulk import in a session temp table,
 * and counts each user's filled, done and to-do items before deletion. It copies users and
 * passwords across the application databases listed by ESApplicationRepo and lists or deletes IM
 * contacts and contact groups. Most query methods first clear the shared filter state, and the
 * cross-database writers run inside BeginTrans/CommitTrans with EndTrans in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObraVan;
using System.Data;
using System.IO;
using System.Web;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using ESBasic;

    public partial class ESUserRepo : BOSet
    {
        #region 公有方法

        /// <summary>
        /// 检核2-FA
        /// </summary>
        /// <param name="scopeOfFpMatch"></param>
        /// <param name="rtnTypeOnFpMatched"></param>
        /// <param name="fldMeanInfpMatch"></param>
        /// <param name="currUserOnly"></param>
        /// <param name="wiId"></param>
        /// <param name="extentValue1"></param>
        /// <param name="extentValue2"></param>
        /// <param name="exUserProp"></param>
        /// <param name="exFpTpl"></param>
        /// <returns></returns>
        internal bool CheckFpDb(CESEnum_ScopeOfFpMatch scopeOfFpMatch, CESEnum_RtnTypeOnFpMatched rtnTypeOnFpMatched, CESEnum_FldMeanForFpMatch fldMeanInfpMatch
                 ,bool currUserOnly, string wiId,string extentValue1, string extentValue2, 
                 ref string exUserProp,ref string exFpTpl)
        {
            // Drops values and filters left on the repository by earlier calls, so only the
            // filters set below decide which users are read.
            this.ClearValuesAndFilter();
            // Every scope starts from users whose fpGathered flag is 1; a scope case only narrows
            // this set further.
            this.MainTable.SetFilter("fpGathered", 1);              //必须已采集指纹信息
            BOTable table = null;
            // When the scope filter has to go on a sub-table (ES_WiTodo or ES_v_UserRole) instead
            // of MainTable, onMainTable becomes false; it is handed to ListData below together
            // with that filter.
            bool onMainTable = true;
            // If scopeOfFpMatch matches none of these cases, only the fpGathered filter applies,
            // so every user with gathered fingerprints is a candidate.
            switch (scopeOfFpMatch)
            {
                case CESEnum_ScopeOfFpMatch.kUserOnThisSession:     //限制为当前登录用户
                    this.MainTable.SetFilter("UserId", this.m_oConnState.loginInfo.userId);
                    break;
                case CESEnum_ScopeOfFpMatch.kUsersCanLoginWithFp:   //所有允许指纹登录的用户
                    this.MainTable.SetFilter("FpEnabled", 1);
                    break;
                case CESEnum_ScopeOfFpMatch.kUsersThisWiTodo:       //当前用户待办的处理人
                    // With currUserOnly set, the to-do scope shrinks to the logged-in user and
                    // wiId is not used.
                    if (currUserOnly)
                    {
                        this.MainTable.SetFilter("UserId", this.m_oConnState.loginInfo.userId);
                    }
                    else
                    {
                        // Otherwise the users come from the to-do rows of work item wiId.
                        table = this.SubTable("ES_WiTodo");
                        table.SetFilter("WiId", wiId);
                        onMainTable = false;

                    }
                    break;
                case CESEnum_ScopeOfFpMatch.kUsersInFldScope:
                    // extentValue1 is compared with the column that fldMeanInfpMatch selects: user
                    // name or login on MainTable, or department number, department full name or
                    // role name on the ES_v_UserRole view.
                    switch (fldMeanInfpMatch )
                    {

                        case CESEnum_FldMeanForFpMatch.kMatchUserName :
                                this.MainTable.SetFilter("UserName", extentValue1);
                                break;
                        case CESEnum_FldMeanForFpMatch.kMatchUserLogin:
                                this.MainTable.SetFilter("UserLogin", extentValue1);
                                break;
                        case CESEnum_FldMeanForFpMatch.kMatchDeptNo :
                                table = this.SubTable("ES_v_UserRole");
                                table.SetFilter("DeptNo", extentValue1);
                                onMainTable = false;
                                break;
                        case CESEnum_FldMeanForFpMatch.kMatchDeptFullName :
                                table = this.SubTable("ES_v_UserRole");
                                table.SetFilter("DeptFullName", extentValue1);
                                onMainTable = false;
                                break;
                        case CESEnum_FldMeanForFpMatch.kMatchRoleName:
                                table = this.SubTable("ES_v_UserRole");
                                table.SetFilter("RoleName", extentValue1);
                                onMainTable = false;
                                break;
                        // An unknown field meaning adds no filter, which leaves the scope at all
                        // users with gathered fingerprints.
                        default :
                                break;
                    }
                    break;
            }

            string returnFldName = "";
            // Chooses which user column is reported beside each template. kRtnConst reports
            // UserId.
            switch (rtnTypeOnFpMatched)
            {
                case CESEnum_RtnTypeOnFpMatched.kRtnUserName:
                    returnFldName = "UserName";
                    break;
                case CESEnum_RtnTypeOnFpMatched.kRtnUserLogin:
                    returnFldName = "UserLogin";
                    break;
                case CESEnum_RtnTypeOnFpMatched.kRtnConst:
                    returnFldName = "UserId";
                    break;
            }
            // For kRtnUserLogin this gives "UserLogin,fpTemplate1,fpTemplate2".
            string cols = returnFldName + ",fpTemplate1,fpTemplate2";
            // On a failed listing the method returns false and leaves the caller's ref strings as
            // they were.
            if (!this.ListData(false, onMainTable, false, false, "", cols,  false))
            {
                return false;
            }

            // Each user supplies up to two templates. A user value is appended only together with
            // a non-empty template, and both go onto whatever the caller's ref strings already
            // hold, separated by commas.
            string oneTemplate = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                oneTemplate = this.MainTable.GetFldText("fpTemplate1", i);
                if (!string.IsNullOrEmpty(oneTemplate))
                {
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText(returnFldName , i), ref exUserProp, ",", true);
                    Pubfunc.f_appItemToList(oneTemplate, ref exFpTpl, ",", true );

                }
                oneTemplate = this.MainTable.GetFldText("fpTemplate2", i);
                if (!string.IsNullOrEmpty(oneTemplate))
                {
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText(returnFldName, i), ref exUserProp, ",", true);
                    Pubfunc.f_appItemToList(oneTemplate, ref exFpTpl, ",", true);

                }

            }

            return true;
        }

        /// <summary>
        /// 取得一组用户，
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        internal ESUsers GetUsers(string userIds)
        {
            // Clears leftover filters so that only the id list below selects rows.
            this.ClearValuesAndFilter();

            // userIds is a comma-separated id list such as "3,7,12"; each item becomes one value
            // of an IN filter on UserId.
            this.MainTable.SetFilterIn("UserId", userIds, false, ',');
            // Only these eight columns are loaded. A failed query is raised through ThrowError
            // instead of returning an empty set.
            if (!this.MainTable.GetList(false, "UserId,UserName,DeptId,DeptName,UserLogin,RoleNames,DeptNo,LinkId", "", false, 0, false))
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            ESUsers esus = new ESUsers();
            ESUser esu = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                // Builds one ESUser from row i. The four false flags are passed through to
                // GetUserFromTable unchanged.
                esu = this.GetUserFromTable(i, false, false, false, false);
                // Each user is keyed by name and carries its Id as the second key.
                esus.Add(esu.Name, esu, esu.Id);
            }

            return esus;

        }

        /// <summary>
        /// 返回{UserId,UserLogin}
        /// </summary>
        /// <returns></returns>
        internal Dictionary<int, string> GetUserNames()
        {
            Dictionary<int, string> dic = new Dictionary<int, string>();
            // Reads the ES_v_UserRs view through a shared sub-table, whose filter is cleared first
            // so an earlier caller's filter cannot narrow the map.
            BOTable table = this.SubTable("ES_v_UserRs");
            table.ClearFilter();
            IESRecordset rs = table.GetRs(false, "UserId,UserLogin", "", 0, false, false, false);
            // A null recordset is reported through SetErr and a null return, so callers can tell a
            // failure apart from an empty dictionary.
            if (rs == null)
            {
                this.SetErr(table.ErrInfo);
                return null;
            }
            // The using block disposes the recordset even if reading a field throws.
            using (rs)
            {
                while (!rs.eof)
                {
                    // Only the first UserLogin seen for a UserId is kept. Later rows with the same
                    // id are skipped, because Dictionary.Add would otherwise throw on the repeated
                    // key; a null UserId reads as key 0.
                    if (!dic.ContainsKey(rs.get_fieldsInt("UserId", 0)))
                    {
                        dic.Add(rs.get_fieldsInt("UserId", 0), rs.get_fieldsText("UserLogin", ""));
                    }
                    rs.MoveNext();
                }
            }

            return dic;
        }

        /// <summary>
        /// 106-短信登录
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="verCode"></param>
        /// <param name="validPeriod">验证码有效期 分钟</param>
        public void SendVerCode(string userInfo, string verCode, int validPeriod)
        {
            // userInfo must be "name,id,mobile", for example "name,12,mobile" gives userId 12.
            // Fewer than three parts throws IndexOutOfRangeException, and a non-numeric id makes
            // int.Parse throw FormatException.
            string[] ary = userInfo.Split(',');
            string userName = ary[0];
            int userId = int.Parse(ary[1]);
            string userMobile = ary[2];

            // The system options supply LoginTitle, which becomes the title inside the SMS text.
            ESSysSettingRepo sysSettingRepo = new ESSysSettingRepo();
            sysSettingRepo.Connect(this.m_oConnState, "", "");
            cESSysSetting sysOption = sysSettingRepo.GetOption(false);

            //取得短信模板并push发送
            ESSmsSettingRepo ss = new ESSmsSettingRepo();
            ss.Connect(this.st, "", "");
            // An empty LoginTitle falls back to a resource message. An empty result from
            // MakeSmsTxt counts as failure and raises the template repository's error.
            string smsTxt = ss.MakeSmsTxt(0, string.IsNullOrEmpty(sysOption.LoginTitle) ? GetErrMsg(21216) : sysOption.LoginTitle, verCode, validPeriod, this.st.loginInfo.appName);//取得短信模板
            if (string.IsNullOrEmpty(smsTxt))
            {
                this.ThrowError(ss.ErrInfo);

            }
            // Builds a verification message in the smwait state, addressed to the parsed user and
            // mobile and stamped with the local time.
            CESType_SmSend smSend = new CESType_SmSend();
            smSend.AppId = this.m_oConnState.loginInfo.appId;
            smSend.MobilePhone = userMobile;
            smSend.Pri = 6;
            smSend.UserId = userId;
            smSend.SmText = smsTxt;
            smSend.SmType = CESEnum_SmType.smVerify;
            smSend.State = CESEnum_SmState.smwait;
            smSend.UserName = userName;
            smSend.CreTime = DateTime.Now;

            ESSmsQ smq = new ESSmsQ();
            smq.Connect(this.m_oConnState, "", "");

            // A failed Push is raised as an error, so a normal return means the message was
            // queued.
            if (!smq.Push(smSend))
            {
                this.ThrowError(smq.ErrInfo);
            }

        }

        /// <summary>
        /// 将一段特定格式的字符串数据解析为DataTable。会自动创建辅助字段displayOrder、id，用于排序、表示用户重复。
        /// 特别地，两个表示true的符号一个true就是true
        /// 中文（文本）	  是（文本）	√
        /// 英文（text）	True（文本）	true(文本) t(文本) 1(整型) y(文本) yes(文本)
        /// 特殊符号           ○	×
        /// 
        /// hasDeptNo,hasDeptName:相应的字段必须存在,不存在则无法进行查重操作。
        /// maxCols：表示写入DataTable中，最大为多少列
        /// 需考虑字段数据类型，如果是int，则1个空格都不能有，如果是文本就不能有行尾空格
        /// </summary>
        /// <returns></returns>
        public IESRecordset checkInitDataByPage(bool hasDeptNo, bool hasDeptName, int maxCols,object[,] arrCol,
            object[,] arrV, int allColsNum = 14)
        {
            // Role names are always checked here. In CheckInitData this also adds the
            // roleNameNotExists column and skips the in-batch duplicate checks on F5 and F7.
            return this.CheckInitData(hasDeptNo, hasDeptName, true, arrCol, arrV, allColsNum);
        }
          /// <summary>
        /// 用于ESUserHandler.checkInitDataByPage()
        /// 将一段特定格式的字符串数据解析为DataTable。会自动创建辅助字段displayOrder、id，用于排序、表示用户重复。
        /// 特别地，两个表示true的符号一个true就是true
        /// 中文（文本）	  是（文本）	√
        /// 英文（text）	True（文本）	true(文本) t(文本) 1(整型) y(文本) yes(文本)
        /// 特殊符号           ○	×
        /// 
        /// hasDeptNo,hasDeptName:相应的字段必须存在,不存在则无法进行查重操作。
        /// maxCols：表示写入DataTable中，最大为多少列
        /// 需考虑字段数据类型，如果是int，则1个空格都不能有，如果是文本就不能有行尾空格
        /// </summary>
        /// <returns></returns>
        private IESRecordset CheckInitData(bool hasDeptNo, bool hasDeptName, bool isCheckRoleName, object[,] arrCol, object[,] arrV, int allColsNum = 14)
        {
            //提取所有字符放到#InitUsers中
            int i, j;
            string sql = "";
            cESParams parameters = new cESParams();


            // The leading '#' makes this a SQL Server session temp table. It has to be created,
            // filled, updated and read on this same m_oDba connection, which every step below
            // uses.
            string tbName = "#InitUsers";
            BOTable temp = new BOTable();
            temp.SetTableName(tbName, "", "", "", "");
            // Id is left out of the insert column list further down. The duplicate checks compare
            // Id values to decide which of two equal rows came first.
            temp.AddField("Id", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, true, true, true, "", false, false);//做下标
            // F1 to F{allColsNum} hold raw cell text. The SQL below reads F1 as department number,
            // F2 as department name, F5 as user name, F7 as login and F12 as role names.
            for (i = 1; i <= allColsNum; i++)
            {
                temp.AddField(string.Format("F{0}", i), ESDataTypes.ntChar, "", "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);//这个表内的一些的字段的有效性交由GetIndexTable或者后续上层代码来做检测比较好
            }
            // The columns from roleIds to PwdLegal hold lookup results and flags that the UPDATE
            // statements below fill, and the caller reads them from the returned recordset.
            temp.AddField("roleIds", ESDataTypes.ntChar, "", "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("deptId", ESDataTypes.ntInt, "", "", 15, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("roleNameExists", ESDataTypes.ntChar, "", "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("nameExist", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("loginExist", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("nameDuplicate", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("loginDuplicate", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("roleDeptExists", ESDataTypes.ntChar, "", "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            temp.AddField("PwdLegal", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            if (isCheckRoleName)
            {
                // This column exists only when role names are checked, matching the extra SET
                // clause added to the role update.
                temp.AddField("roleNameNotExists", ESDataTypes.ntInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            }

            //待导入表格
            temp.JoinTrans(this.m_oDba);
            // The temp table joins the connection's transaction before it is created. The method
            // then returns with this transaction still open, and no commit happens here.
            this.m_oDba.BeginTrans();

            if (!temp.Create(false))
            {
                this.ThrowError(temp.ErrInfo);
            }

            //创建索引
            DBHelper.CreateIndex(this.m_oDba, temp.TableName, "idx_Id", "Id");
            DBHelper.CreateIndex(this.m_oDba, temp.TableName, "idx_F5", "F5");
            DBHelper.CreateIndex(this.m_oDba, temp.TableName, "idx_F7", "F7");

            // The row count of arrV's first dimension sets how many import rows are written.
            int roleNum = arrV.GetLength(0);

            string fieldName = "";
            int iOrder = 0;
            // Each arrCol row maps a source column index ([i,0]) to a target F number ([i,1]); a
            // null or zero target leaves that source column unimported. For example, {3, 5} copies
            // arrV[j,3] into F5 for every row j.
            for (i = 0; i < arrCol.GetLength(0); i++)
            {
                if (arrCol[i, 1] != null)
                {
                    iOrder = (int)arrCol[i, 1];
                    if (iOrder != 0)
                    {
                        fieldName = string.Format("F{0}", iOrder);
                        // j runs from 1 to GetLength(0), so arrV must have a lower bound of 1 in
                        // its first dimension, since a zero-based array throws at the last j.
                        // Source row j lands in temp row j-1.
                        for (j = 1; j <= roleNum; j++)
                        {
                            temp.SetFldValue(fieldName, arrV[j, (int)arrCol[i, 0]], j - 1);
                        }
                    }
                }
            }

            // Every field except Id is written, which also sends the empty result columns in their
            // initial state.
            string cols = temp.FldNames();
            Pubfunc.f_removeItemFromList("Id", ref cols);
            if (!temp.Add2DB(-1, cols, true, -1, false, true))
            {
                this.ThrowError(temp.ErrInfo);
            }

            //按维度检查
            if (hasDeptNo)
            {
                // Rows with a department number that is found in ES_Dept get the canonical number,
                // name and deptId.
                sql = "update a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from " + tbName + " a,ES_Dept b where a.F1 <> '' and b.deptNo = a.F1";
                this.m_oDba.ExecSql(ref sql, parameters);
            }

            if (hasDeptName)
            {
                // Rows still without a deptId are matched by full name first and then by short
                // name. Because the second update also requires deptId = 0, a full-name match
                // wins, and "Sales" reaches the short-name match only when no full name equals it.
                sql = "update a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from " + tbName + " a,ES_Dept b where a.deptId = 0 and a.F2 <> '' and b.FullName = a.F2";
                this.m_oDba.ExecSql(ref sql, parameters);
                sql = "update a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from " + tbName + " a,ES_Dept b where a.deptId = 0 and a.F2 <> '' and b.deptName = a.F2";
                this.m_oDba.ExecSql(ref sql, parameters);
            }

            //角色存在性判断
            sql = "update a set a.roleIds = dbo.fJoinRoleIds(a.F12),a.roleNameExists = dbo.fJoinRoleNames(a.F12)";
            if (isCheckRoleName)
            {
                sql += ",a.roleNameNotExists = dbo.fCheckRoleNameNotExists(a.F12)";
            }
            sql += " from " + tbName + " a where a.F12 <> ''";
            this.m_oDba.ExecSql(ref sql, parameters);
            //角色是否属于维度判断
            sql = "update a set a.roleDeptExists = dbo.fCheckRoles(a.deptId,a.roleNameExists) from " + tbName + " a where a.deptId > 0 and a.roleIds <> ''";
            this.m_oDba.ExecSql(ref sql, parameters);
            //用户重复
            if (!isCheckRoleName)
            {
                // Only later rows are flagged: if rows with Id 3 and Id 8 share an F5, only Id 8
                // gets nameDuplicate = 1, and the first occurrence stays clean.
                sql = "update a set a.nameDuplicate = 1 from " + tbName + " a where a.F5 <> '' and exists (select 1 from " + tbName + " b where b.Id < a.Id and b.F5 = a.F5)";
                this.m_oDba.ExecSql(ref sql, parameters);

                sql = "update a set a.loginDuplicate = 1 from " + tbName + " a where a.F7 <> '' and exists (select 1 from " + tbName + " b where b.Id < a.Id and b.F7 = a.F7)";
                this.m_oDba.ExecSql(ref sql, parameters);
            }

            //用户登录名已存在
            sql = "update a set a.nameExist = 1 from " + tbName + " a where a.F5 <> '' and exists (select 1 from ES_User b where b.userName = a.F5)";
            this.m_oDba.ExecSql(ref sql, parameters);

            sql = "update a set a.loginExist = 1 from " + tbName + " a where a.F7 <> '' and exists (select 1 from ES_User b where b.userLogin = a.F7)";
            this.m_oDba.ExecSql(ref sql, parameters);

            IESRecordset rsInit = null;
            // Returns every column of every temp row, so the caller decides what each flag means.
            sql = string.Format("select * from {0}", tbName);
            rsInit = this.m_oDba.CommitQuery(sql, parameters, null, false, null, false, false);

            return rsInit;

        }

        /// <summary>
        /// 删除用户前，取得用户的填报数、已办数、待办数提示
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public string GetMessageBeforeDelete(string userIds)
        {
            // An empty id list gives an empty message without touching the database.
            if (string.IsNullOrEmpty(userIds))
            {
                return "";
            }
            IESRecordset rs = null;
            string msg = "";
            try
            {
                cESParams parameters = new cESParams();
                int fillNum = 0;
                int doneNum = 0;
                int todoNum = 0;
                string userName;
                // Each batch query gives one row per user with the number of filled reports, the
                // summed done count, the to-do count and the name. The isnull calls turn users
                // with no matching rows into zeros, and the same id list fills all four {0} slots.
                string sqlPattern = "select isnull(t1.cnt,0),isnull(t2.cnt,0),isnull(t3.cnt,0),u.UserName";
                sqlPattern += " from ES_User u";
                sqlPattern += " left join (select count(1) cnt,FillUser uId from ES_RepCase where FillUser in ({0}) group by FillUser) t1 on u.UserId = t1.uId";
                sqlPattern += " left join (select sum(num) cnt,ComBy uId from ES_v_MbDoneNum where ComBy in ({0}) group by ComBy) t2 on u.UserId = t2.uId";
                sqlPattern += " left join (select count(1) cnt,UserId uId from ES_v_MbTodoNum where UserId in ({0}) group by UserId) t3 on u.UserId = t3.uId";
                sqlPattern += " where u.UserId in ({0})";
                List<string> batchIds = new List<string>();
                string[] ary = userIds.Split(',');
                string sql = "";
                int oneId;
                for (int i = 0; i < ary.Length; i++)
                {
                    // Items that do not parse as integers are dropped, so only numeric ids reach
                    // the SQL text.
                    if (int.TryParse(ary[i].Trim(), out oneId))
                    {
                        batchIds.Add(oneId.ToString());
                    }
                    //每2000个用户查询一次
                    if (batchIds.Count == 0 || (batchIds.Count < 2000 && i < ary.Length - 1))
                    {
                        continue;
                    }
                    sql = string.Format(sqlPattern, string.Join(",", batchIds.ToArray()));
                    rs = this.m_oDba.ExecQuery(sql, parameters);
                    // A batch that returns no rows ends the method at once with an empty string.
                    if (rs.eof || rs.rowCount == 0)
                    {
                        return "";
                    }
                    while (!rs.eof)
                    {
                        fillNum = rs.get_fieldsInt(0, 0);
                        doneNum = rs.get_fieldsInt(1, 0);
                        todoNum = rs.get_fieldsInt(2, 0);
                        userName = rs.get_fieldsText(3, "");
                        // Only users with at least one non-zero count add a line, built from a
                        // resource message filled with the name and the three counts.
                        if (fillNum != 0 || doneNum != 0 || todoNum != 0)
                        {
                            Pubfunc.f_appItemToList(this.GetErrMsg(21219, new string[] { userName, fillNum.ToString(), doneNum.ToString(), todoNum.ToString() }), ref msg, ",", false);
                        }
                        rs.MoveNext();
                    }
                    batchIds.Clear();
                }
                if (!string.IsNullOrEmpty(msg))
                {
                    // A closing resource text is appended only when at least one user was listed.
                    msg += this.ResMgr.GetString("R21220", "");
                }
                return msg;
            }
            finally
            {
                // Disposes the recordset of the last batch that ran.
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// 方法：GetUserAuth
        /// 功能：根据用户信息，获取用户权限信息
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <returns> 返回用户对象数据集</returns>
        public ESUser GetUserAuth(int  userId)
        {
            try
            {
                ESUser l_ESUser=new ESUser();
                // Permissions are read from the ES_v_BoAclUser_0 view, with the sub-table
                // connected to this repository's connection state before the filter is set.
                BOTable table = this.SubTable("ES_v_BoAclUser_0");
                table.Connect(this.m_oConnState);
                table.SetFilter("UserId", userId);
                table.GetList();
                // FillUserAuth gets the new user and 0; its result is what the caller receives.
                this.FillUserAuth(ref l_ESUser, 0);
                return l_ESUser;
            }
            catch (Exception err)
            {
                // Any exception is turned into an error text and a null return.
                this.SetErr("Error in ESUserRepo.GetUserAuth: " + err.Message);
                return null;
            }
        }

        /// <summary>
        /// 将当前用户库的用户信息追加到其他库
        /// </summary>
        /// <param name="maindb"></param>
        /// <returns></returns>
        public bool SynchronousUserToOtherdb(string maindb)
        {
            // hasTrans is set by BeginTrans and passed to EndTrans in finally, so the early
            // returns and the error path all end the transaction there.
            bool hasTrans = false;
            try
            {
                //开启事务
                this.BeginTrans(ref hasTrans);
                ESApplicationRepo appRepo = new ESApplicationRepo();
                // The application database list is read from the ESSystem database. With no
                // databases there is nothing to sync, and the method returns true without
                // committing.
                appRepo.Connect(this.m_oConnState, "ESSystem", "");
                string appDBs = appRepo.GetAllAppDb();
                if (string.IsNullOrEmpty(appDBs))
                {
                    return true;
                }
                // Loads the full user list of every application database, keyed by database name.
                // A name listed twice makes Dictionary.Add throw, which ends in the catch with
                // false.
                string[] ary = appDBs.Split(',');
                Dictionary<string, ESUsers> dicUsers = new Dictionary<string, ESUsers>();
                for (int i = 0; i < ary.Length; i++)
                {
                    ESUserRepo usrRepo = new ESUserRepo();
                    usrRepo.Connect(this.m_oConnState, ary[i], "");
                    ESUsers usrs = usrRepo.GetList("", 0, -1, "", false, "", false, 0, true, true);
                    if (usrs == null)
                    {
                        this.SetErr(usrRepo.ErrDescription);
                        return false;
                    }
                    dicUsers.Add(ary[i], usrs);
                }

                //形成数据集之间的差异
                foreach (KeyValuePair<string, ESUsers> kvpLeft in dicUsers)
                {
                    ESUsers leftUsers = kvpLeft.Value;
                    foreach (KeyValuePair<string, ESUsers> kvpRight in dicUsers)
                    {
                        if (kvpRight.Key == kvpLeft.Key)
                        {
                            continue;
                        }
                        ESUsers rightUsers = kvpRight.Value;
                        ESUserRepo usrRepo = new ESUserRepo();
                        usrRepo.Connect(this.m_oConnState, kvpRight.Key, "");
                        ESUser usr;
                        foreach (ESUser leftUser in leftUsers)
                        {
                            usr = rightUsers.Item(leftUser.Name);
                            // A user is copied only when the target has neither the same name nor
                            // the same login.
                            if (usr == null && !rightUsers.ExistLogin(leftUser.Login))
                            {
                                usr = leftUser;
                                // Id and the department and role fields are cleared before saving,
                                // because those ids refer to rows of the source database.
                                usr.Id = 0;
                                usr.DeptId = 0;
                                usr.DeptName = "";
                                usr.DeptNo = "";
                                usr.DeptPath = "";
                                usr.RoleNames = "";
                                // A failed save throws, which skips the commit and returns false
                                // through the catch.
                                if (!usrRepo.Save(ref usr, false, false, false, null, null))
                                {
                                    throw new Exception(usrRepo.ErrDescription);
                                }
                                // The copied user is added to the target's in-memory list, so a
                                // later source database with the same name does not copy it again.
                                rightUsers.Add(usr.Name, usr, 0);
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(maindb))
                {
                    // When maindb is given, every other database takes the main database's
                    // password for users that match on both name and login, and PwdDate and
                    // UpdTime are reset to the server time.
                    foreach (KeyValuePair<string, ESUsers> kvpLeft in dicUsers)
                    {
                        if (kvpLeft.Key == maindb)
                        {
                            continue;
                        }
                        //同名 同登录名，密码强制为主库的密码。
                        string sql = "update [" + kvpLeft.Key.Replace("]", "]]") + "]..ES_User set UserPwd = b.UserPwd, PwdDate = GETDATE(), UpdTime = GETDATE() ";
                        sql += "from ["+kvpLeft.Key.Replace("]", "]]") + "]..ES_User a, ["+maindb.Replace("]", "]]")+"]..ES_User b ";
                        sql += "where a.UserName = b.UserName and a.UserLogin = b.UserLogin";
                        this.m_oDba.ExecSql(ref sql);
                    }
                }
                //提交事务
                return this.CommitTrans(ref hasTrans);
            }
            catch (Exception err)
            {
                this.SetErr("Error in ESUserRepo.SynchronousUserToOtherdb: " + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(hasTrans);
            }
        }

        /// <summary>
        /// 将其他库的用户追加到本库
        /// </summary>
        /// <param name="db">其他库的名称</param>
        /// <returns></returns>
        public bool SynchronousUserToThisdb(string db)
        {
            bool hasTrans = false;
            try
            {
                //开启事务
                this.BeginTrans(ref hasTrans);
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "", "");
                string appDBs = appRepo.GetAllAppDb();
                if (string.IsNullOrEmpty(appDBs))
                {
                    return true;
                }
                string[] ary = appDBs.Split(',');
                ESUsers tpes = null;
                ESUserRepo usrRepo = new ESUserRepo();
                // The source is the first database in the application list, and db is only the
                // target that users are saved into.
                usrRepo.Connect(this.m_oConnState, ary[0], "");
                tpes = usrRepo.GetList("", 0, -1, "", false, "", false, 0, true, true);
                if (tpes == null)
                {
                    this.SetErr(usrRepo.ErrDescription);
                    return false;
                }
                usrRepo = new ESUserRepo();
                usrRepo.Connect(this.m_oConnState, db, "");
                ESUser usrTmp = null;
                foreach (ESUser usr in tpes)
                {
                    usrTmp = usr;
                    // Built-in users keep their Id, department and roles. All other users have
                    // them cleared before saving into db.
                    if (!usr.BuiltIn)
                    {
                        usrTmp.Id = 0;
                        usrTmp.DeptId = 0;
                        usrTmp.DeptName = "";
                        usrTmp.DeptNo = "";
                        usrTmp.DeptPath = "";
                        usrTmp.RoleNames = "";
                    }
                    usrRepo.Save(ref usrTmp, false, false, false, null, null);
                }
                //提交事务
                return this.CommitTrans(ref hasTrans);
            }
            catch (Exception err)
            {
                this.SetErr("Error in ESUserRepo.SynchronousUserToThisdb: " + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(hasTrans);
            }
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// 从其他库中删除相同的数据(UserName,UserLogin)
        /// </summary>
        /// <param name="delUserIds"></param>
        private void DeleteUsersFromOtherDbs(string delUserIds)
        {
            bool hasTrans = false;
            try
            {
                // The transaction starts before the guard checks, so each early return still
                // passes through EndTrans in finally.
                this.BeginTrans(ref hasTrans);
                if (string.IsNullOrEmpty(delUserIds))
                {
                    return;
                }
                // Deleting from other databases happens only when consolidated accounting is on.
                if (!this.IsConsolidatedAccount())
                {
                    return;
                }
                // Names and logins are read with whatever filter is currently set on MainTable.
                // delUserIds is checked above only for being empty.
                if (!this.MainTable.GetList(false, "UserName,UserLogin"))
                {
                    return;
                }
                int num = this.MainTable.RecordNum;
                if (num == 0)
                {
                    return;
                }
                string userNames = "";
                string userLogins = "";
                for (int i = 0; i < num; i++)
                {
                    // Builds comma-separated name and login lists that are used to match users in
                    // each other database.
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText("UserName", i), ref userNames);
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText("UserLogin", i), ref userLogins);
                }
                if (string.IsNullOrEmpty(userNames) || string.IsNullOrEmpty(userLogins))
                {
                    return;
                }
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "ESSystem", "");
                string appDBs = appRepo.GetAllAppDb();

                if (string.IsNullOrEmpty(appDBs))
                {
                    return;
                }
                string sql = "";
                cESParams parameters = null;
                IESRecordset rs = null;
                string[] ary = appDBs.Split(',');
                ESUserRepo esuRepo = null;
                string strTemp = "";
                string duplicateUserId = "";
                for (int i = 0; i < ary.Length; i++)
                {
                    // The database this repository is connected to is skipped.
                    if (ary[i] != this.m_oConnState.db)
                    {
                        duplicateUserId = "";
                        //取得重复用户Id
                        sql = "select userId from [" + ary[i] + "]..ES_User ";
                        // Builds the IN lists by doubling single quotes and turning commas into
                        // "','". For example, the list "a,b'c" becomes ('a','b''c'), and a name
                        // that itself contains a comma is split into two items.
                        sql += "where UserName in ('" + userNames.Replace("'", "''").Replace(",", "','") + "') or UserLogin in ('" + userLogins.Replace("'", "''").Replace(",", "','") + "')";
                        parameters = new cESParams();
                        rs = m_oDba.ExecQuery(sql, parameters);
                        if (rs.eof || rs.rowCount == 0)
                        {
                            continue;
                        }
                        while (!rs.eof)
                        {
                            // Collects the ids of matching users in that database, which are then
                            // deleted through a repository connected to it.
                            Pubfunc.f_appItemToList(rs.get_fieldsInt("userId").ToString(), ref duplicateUserId);
                            rs.MoveNext();
                        }
                        //删除相同的数据
                        esuRepo = new ESUserRepo();
                        esuRepo.Connect(this.m_oConnState, ary[i], "");
                        // strTemp is passed for both ref outputs, so whatever Delete_n reports
                        // there is discarded.
                        esuRepo.Delete_n(duplicateUserId, ref strTemp, ref strTemp, false);
                    }
                }
                this.CommitTrans(ref hasTrans);
            }
            catch (Exception)
            {
            }
            finally
            {
                this.EndTrans(hasTrans);
            }
        }

        /// <summary>
        /// 从其他库中更新数据
        /// </summary>
        private void SyncUserToOtherDbs(ESUser esUser, bool bIsBuiltin,bool bCheckOpt = true, bool syncByName = false)
        {
            bool hasTrans = false;
            try
            {
                this.BeginTrans(ref hasTrans);
                // With bCheckOpt false, the sync runs even when consolidated accounting is off.
                if (bCheckOpt && !this.IsConsolidatedAccount())
                {
                    return;
                }

                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "ESSystem", "");
                string appDBs = appRepo.GetAllAppDb();

                if (string.IsNullOrEmpty(appDBs))
                {
                    return;
                }

                ESUser tmpObj = null;

                ESUserRepo esuRepo = null;
                string[] ary = appDBs.Split(',');
                for (int i = 0; i < ary.Length; i++)
                {
                    if (ary[i] != this.m_oConnState.db)
                    {
                        esuRepo = new ESUserRepo();
                        esuRepo.Connect(this.m_oConnState, ary[i], "");
                        // A built-in user is saved into each other database with Id, department
                        // and role fields cleared.
                        if (bIsBuiltin)
                        {
                            tmpObj = esUser;
                            tmpObj.Id = 0;
                            tmpObj.DeptId = 0;
                            tmpObj.DeptName = "";
                            tmpObj.DeptNo = "";
                            tmpObj.DeptPath = "";
                            tmpObj.RoleNames = "";
                        }
                        else
                        {
                            // Other users are looked up in the target by esUser.OldName.
                            // syncByName copies only the password fields and sets UpdTime to
                            // DateTime.MinValue; otherwise name, login, password and the two
                            // external account ids are copied too.
                            tmpObj = esuRepo.GetOne(esUser.OldName, CESEnum_KeyName.esbyname);
                            if (syncByName)
                            {
                                tmpObj.Pwd = esUser.Pwd;
                                tmpObj.PwdDate = esUser.PwdDate;
                                tmpObj.PwdSalt = esUser.PwdSalt;
                                tmpObj.UpdTime = DateTime.MinValue;
                            }
                            else
                            {
                                tmpObj.Name = esUser.Name;
                                tmpObj.Login = esUser.Login;
                                tmpObj.Pwd = esUser.Pwd;
                                tmpObj.PwdDate = esUser.PwdDate;
                                tmpObj.PwdSalt = esUser.PwdSalt;
                                tmpObj.WxUserId = esUser.WxUserId; //保存企业微信账号
                                tmpObj.DingUserId = esUser.DingUserId; //保存钉钉账号
                            }
                        }
                        // The save result is not checked, and any exception ends the loop through
                        // the silent catch below.
                        esuRepo.Save(ref tmpObj, false, false, false, null, null);
                    }
                }

                this.CommitTrans(ref hasTrans);
            }
            catch (Exception)
            {
            }
            finally
            {
                this.EndTrans(hasTrans);
            }
        }

        /// <summary>
        /// 取得系统选项后 返回合并核算是否开启
        /// </summary>
        /// <returns></returns>
        private bool IsConsolidatedAccount()
        {
            ESSysSettingRepo sysRepo = new ESSysSettingRepo();
            // Options are read from the ESSystem database. Missing options count as consolidated
            // accounting being off.
            sysRepo.Connect(this.m_oConnState, "ESSystem", "");
            cESSysSetting sysOption = sysRepo.GetOption(false);
            if (sysOption == null)
            {
                return false;
            }

            return sysOption.ConsolidatedAccount;
        }

        /// <summary>
        /// 保存数字签章
        /// </summary>
        /// <param name="users"></param>
        /// <returns></returns>
        private bool SaveSignatures(ESUsers users)
        {
            int seq = 0;
            ESSignatureRepo repo;

            try
            {
                repo = new ESSignatureRepo();
                // The signature repository joins this connection's transaction, so its writes
                // commit or roll back with the surrounding work.
                repo.JoinTrans(this.m_oDba);

                foreach (ESUser u in users)
                {
                    foreach (ESSignature sig in u.Signatures)
                    {
                        // Each signature takes its owner's current Id, so users must already have
                        // their ids when this runs. seq is passed by reference across all saves.
                        sig.UserId = u.Id;
                        if (!repo.Save(sig, ref seq))
                        {
                            // A failed save and any other exception both end in the catch, which
                            // records the error and returns false.
                            this.ThrowError(repo.ErrInfo);
                        }
                    }
                }

                return true;
            }
            catch (System.Exception e)
            {
                this.SetErr(e);
                return false;
            }
        }

        /// <summary>
        /// 20230908 用户聊天
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ImUserContacts GetImUserContact(int userId, string contactIds = "")
        {
            this.ClearErr();
            ImUserContacts objs = new ImUserContacts();
            try
            {
                // Loads the user's contact rows into the ES_ImUserContact sub-table, which
                // FillImUserContacts then reads.
                BOTable table = this.SubTable("ES_ImUserContact");
                table.ClearValuesAndFilter();
                table.SetFilter("UserId", userId);
                if (!string.IsNullOrEmpty(contactIds))
                {
                    // contactIds is an optional comma-separated list that narrows the contacts. An
                    // empty value returns all of the user's contacts.
                    table.SetFilterIn("contactId", contactIds, false, ',');
                }
                if (!table.GetList())
                {
                    this.SetErr(table.ErrDescription);
                    return null;
                }
                // An error returns null, while a user without contacts gets an empty collection.
                this.FillImUserContacts(ref objs);

                return objs;
            }
            catch (Exception err)
            {
                this.SetErr(err);
                return null;
            }

        }

        /// <summary>
        /// Reads the rows currently loaded in the ES_ImUserContact sub-table, so it relies on a
        /// GetList call made just before. Each contact is added under its alias as the key, with
        /// ContactId as the second key.
        /// </summary>
        private void FillImUserContacts(ref ImUserContacts objs)
        {
            BOTable table = this.SubTable("ES_ImUserContact");
            ImUserContact obj;
            for (int i = 0; i < table.RecordNum; i++)
            {
                obj = new ImUserContact();
                obj.UserId = table.GetFldValue<int>("UserId", i);
                obj.ContactId = table.GetFldValue<int>("contactId", i);
                obj.Alias = table.GetFldValue<string>("alias", i);
                obj.GrpName = table.GetFldValue<string>("grpName", i);
                objs.Add(obj.Alias, obj, obj.ContactId);
            }
        }

        /// <summary>
        /// 20230908 联系人通讯组
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public List<string> GetImContactGrp(int userId)
        {
            // Returns null on failure and an empty list when the user has no groups.
            this.ClearErr();
            List<string> grps = new List<string>();
            try
            {
                BOTable table = this.SubTable("ES_ImContactGrp");
                table.ClearValuesAndFilter();
                table.SetFilter("UserId", userId);
                if (!table.GetList())
                {
                    this.SetErr(table.ErrDescription);
                    return null;
                }

                for (int i = 0; i < table.RecordNum; i++)
                {
                    // Group names are returned in the order the rows were loaded.
                    grps.Add(table.GetFldValue<string>("grpName", i));
                }

                return grps;
            }
            catch (Exception err)
            {
                this.SetErr(err);
                return null;
            }
        }

        /// <summary>
        /// 20230919 删除聊天好友
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="contactId">联系人Id</param>
        /// <returns></returns>
        public bool DelImContact(int userId, int contactId)
        {
            bool isOk = false;
            try
            {
                // isOk is the transaction flag that BeginTrans sets and EndTrans gets back in
                // finally.
                this.BeginTrans(ref isOk);
                BOTable table = this.SubTable("ES_ImUserContact");
                table.ClearValuesAndFilter();
                // The contact link is stored once for each direction. For userId 5 and contactId
                // 9, the row (5,9) is deleted here and (9,5) below.
                table.SetFilter("UserId", userId);
                table.SetFilter("contactId", contactId);
                bool deleted = table.Delete();
                if (!deleted)
                {
                    this.SetErr(table.ErrInfo);
                    // If the first delete fails, the method returns false without running the
                    // second delete or the commit.
                    return false;
                }
                table.ClearValuesAndFilter();
                table.SetFilter("UserId", contactId);
                table.SetFilter("contactId", userId);
                deleted = table.Delete();
                if (!deleted)
                {
                    this.SetErr(table.ErrInfo);
                    return false;
                }
                // Both deletes are committed together, so a failure on the reverse row leaves
                // neither one committed.
                return this.CommitTrans(ref isOk);
            }
            catch (Exception err)
            {
                this.SetErr("Error in User.DelImContact: " + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(isOk);
            }
        }

        /// <summary>
        /// 20230919 删除联系人通讯组
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="grpName">通讯组名称</param>
        /// <returns></returns>
        public bool DelImContactGrp(int userId, string grpName)
        {
            bool isOk = false;
            try
            {
                this.BeginTrans(ref isOk);
                BOTable table = this.SubTable("ES_ImContactGrp");
                table.ClearValuesAndFilter();
                // Deletes the user's group row by name inside its own transaction. The commit runs
                // only when Delete reports success.
                table.SetFilter("UserId", userId);
                table.SetFilter("grpName", grpName);
                bool deleted = table.Delete();
                if (!deleted)
                {
                    this.SetErr(table.ErrInfo);
                    return false;
                }

                return this.CommitTrans(ref isOk);
            }
            catch (Exception err)
            {
                this.SetErr("Error in User.DelImContactGrp: " + err.Message);
                return false;
            }
            finally
            {
                this.EndTrans(isOk);
            }
        }
        #endregion 私有方法

    }
