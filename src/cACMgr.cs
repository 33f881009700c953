/*
 * Answers access-control questions for a user about templates, word templates and cases, and moves
 * design ownership from one user to another. UserCanNewCase resolves a template id from an id,
 * name or number, then reads the user's combined template rights through UserTmpAcl. checkOpenAuth
 * decides whether a case can be opened: for logWxMp logins it matches the case's OpenId; otherwise
 * it reads the user's template ACL rows, merges their hidden fields, and builds a union of scoped
 * existence queries from linkReadScopeSqlPara or buildReadScope_ByData, granting access when any
 * row comes back. HandOverDesign rewrites creator columns and design-ACL rows inside one
 * transaction. All methods share the accessor m_oDba and report failures through SetErr or
 * ThrowError.
 */
using System;
using System.Collections.Generic;

#region eApp namespaces

using ObraVan;

#endregion

public partial class cACMgr : BaseDBOperator
{
    /// <summary>
    /// Returns true only when the key resolves to a template id and the user's combined template
    /// rights include create. rtId is set as soon as it is resolved, even if the result is false,
    /// and userTmpAcl is replaced by UserTmpAcl. Exceptions are recorded through SetErr and turned
    /// into false rather than rethrown.
    /// </summary>
    public bool UserCanNewCase(CESEnum_KeyName keyType, string key, int userId, ref string rtId,
        ref cUserTmpAcl userTmpAcl)
    {
        string sql = "";
        var esParams = new cESParams();
        IESRecordset rs = null;

        try
        {
            // With esById the key is used as the id without a lookup, so whether it names a real
            // template is left to the rights returned by UserTmpAcl.
            if (keyType == CESEnum_KeyName.esById)
            {
                rtId = key;
            }
            else
            {
                switch (keyType)
                {
                    case CESEnum_KeyName.esbyname:
                        sql = "select rtId from ES_Tmp where rtName=?";
                        break;
                    case CESEnum_KeyName.esByNo:
                        sql = "select rtId from ES_Tmp where rtNo=?";
                        break;
                    default:
                        sql = "";
                        break;
                }

                // Key types other than name or number have no lookup query, so the method refuses.
                if (sql == "") return false;
                DBHelper.SetCol(ref esParams, "key", key, ESDataTypes.eDtString, false);
                rs = m_oDba.ExecQuery(sql, esParams, (string) null);
                // eof means no template has that name or number; when several rows match, only the
                // first row's rtId is used.
                if (rs.eof) return false;
                rtId = rs.get_fieldsText("rtId", "");
                if (string.IsNullOrEmpty(rtId)) return false;
            }

            // A failure inside UserTmpAcl, already recorded by SetErr, counts as no permission.
            if (!UserTmpAcl(userId, rtId, ref userTmpAcl)) return false;
            return userTmpAcl.create;
        }
        catch (Exception ex)
        {
            SetErr("Error in cAcMgr.UserCanNewCase: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            rs?.Dispose();
        }
    }

    /// <summary>
    /// Looks up a word template in ES_v_TmpWord to get its rtId and objId, then takes the largest
    /// CreateWord value among the user's rows for that object in ES_v_BoAclUser; creation is
    /// allowed only when that value is exactly 1. Unlike UserCanNewCase, esById also runs a query,
    /// so an unknown id is refused here. rtId is written even when the later check fails.
    /// </summary>
    public bool UserCanNewWord(CESEnum_KeyName keyType, string key, int userId, ref string rtId)
    {
        string sql = "";
        var esParams = new cESParams();
        IESRecordset rs = null;
        int objId = 0;

        try
        {
            switch (keyType)
            {
                case CESEnum_KeyName.esById:
                    sql = "select rtId,objId from ES_v_TmpWord where rtId=?";
                    break;
                case CESEnum_KeyName.esbyname:
                    sql = "select rtId,objId from ES_v_TmpWord where rtName=?";
                    break;
                case CESEnum_KeyName.esByNo:
                    sql = "select rtId,objId from ES_v_TmpWord where rtNo=?";
                    break;
                default:
                    sql = "";
                    break;
            }

            if (sql == "") return false;
            DBHelper.SetCol(ref esParams, "key", key, ESDataTypes.eDtString, false);
            rs = m_oDba.ExecQuery(sql, esParams, (string) null);
            if (rs.eof) return false;

            rtId = rs.get_fieldsText("rtId", "");
            objId = rs.get_fieldsInt("objId", 0);
            // Without both a template id and a non-zero object id there is nothing to check the
            // object ACL against.
            if (string.IsNullOrEmpty(rtId) || objId == 0) return false;
            // max() over all the user's rows means a single granting row is enough; for example
            // rows with CreateWord 0 and 1 give c = 1 and the method returns true.
            sql = "select max(CreateWord) as c ";
            sql += " from ES_v_BoAclUser ";
            sql += " where userId = ? and objId = ? ";
            // The parameter collection is reused, so it is cleared before the two positional
            // parameters are bound in the order of the ? marks: userId, then objId.
            esParams.Clear();
            DBHelper.SetCol(ref esParams, "userId", userId, ESDataTypes.eDtInteger, false);
            DBHelper.SetCol(ref esParams, "objId", objId, ESDataTypes.eDtInteger, false);
            rs = m_oDba.ExecQuery(sql, esParams, (string) null);
            if (rs.eof) return false;
            int c = rs.get_fieldsInt("c", 0);
            return c == 1;
        }
        catch (Exception ex)
        {
            SetErr("Error in cAcMgr.UserCanNewWord: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            rs?.Dispose();
        }
    }

    /// <summary>
    /// Checks whether the user may open case rcId by calling checkOpenAuth with an empty template
    /// id, so the template is taken from the case row itself; the rtId argument is not forwarded,
    /// and the hidden-field list computed there is discarded.
    /// </summary>
    public bool OpenAuthForRcIdByUser(string rcId, int userId, string rtId = "", bool readOnly = true)
    {
        try
        {
            string hiddenFlds = "";
            bool r = checkOpenAuth(ref hiddenFlds, "", rcId, userId, readOnly);
            return r;
        }
        catch (Exception ex)
        {
            SetErr("Error in cACMgr.OpenAuthForRcIdByUser: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Returns true when at least one of the user's ACL rows for the template grants read (and,
    /// when readOnly is false, also update) and that row's scope matches the active case.
    /// hiddenFlds receives the merged hidden-field list. rtTables may be supplied so byData scopes
    /// skip loading the template tables. Values are placed in the SQL text rather than bound, so
    /// every query here runs with empty parameters.
    /// </summary>
    internal bool checkOpenAuth(ref string hiddenFlds, string rtId, string rcId, int userId,
        bool readOnly = true, ESRtTables rtTables = null)
    {
        IESRecordset rs = null;
        try
        {
            string sqlAcl = "";
            var dbParams = new cESParams();

            // For logWxMp logins no user ACL is consulted: the case opens only for the openId
            // stored on it and only while its State is 1; a missing openId refuses at once.
            if (st.loginInfo.loginType == CESEnum_LoginType.logWxMp)
            {
                if (string.IsNullOrEmpty(st.loginInfo.openId)) return false;

                sqlAcl = "select 1 from ES_RepCase rc where rc.RcId='{0}' and rc.OpenId='{1}' and rc.State=1";
                // quoteSafe doubles single quotes so the values stay inside their '...' literals;
                // userId below is an int and is formatted directly.
                sqlAcl = string.Format(sqlAcl, quoteSafe(rcId), quoteSafe(st.loginInfo.openId));
                rs = m_oDba.ExecQuery(sqlAcl, null, null);
                return !rs.eof;
            }

            string rtUid;
            // Without rtId the template comes from the case: the case is joined to the ACL view by
            // RtId, the case must have State 1, and rtUid is read from the first ACL row.
            if (string.IsNullOrEmpty(rtId))
            {
                sqlAcl =
                    "select a.* from ES_v_TmpAclUser_rf a, ES_RepCase rc where rc.RcId='{0}' and rc.RtId=a.RtId and a.UserId={1} and rc.State=1";
                sqlAcl = string.Format(sqlAcl, quoteSafe(rcId), userId);
                rs = m_oDba.ExecQuery(sqlAcl, null, null);
                if (rs.eof) return false;
                rtUid = rs.get_fieldsText("RtId");
            }
            else
            {
                // With rtId given the case itself is not checked here; its existence and State are
                // checked later through sql_1.
                sqlAcl = "select a.* from ES_v_TmpAclUser_rf a where a.RtId='{0}' and a.UserId={1}";
                sqlAcl = string.Format(sqlAcl, quoteSafe(rtId), userId);
                rs = m_oDba.ExecQuery(sqlAcl, null, null);
                if (rs.eof) return false;
                rtUid = rtId;
            }

            // First pass merges HiddenFlds over all ACL rows. One row with an empty list clears
            // the result and stops the loop, so a row that hides nothing wins; otherwise the first
            // row's list seeds the value and each later list is combined with it through
            // f_setMixed.
            int i = 0;
            string vHiddenFlds = "";
            string hiddenFlds1 = "";
            while (!rs.eof)
            {
                hiddenFlds1 = rs.get_fieldsText("HiddenFlds", "");
                if (hiddenFlds1 == "")
                {
                    vHiddenFlds = "";
                    break;
                }

                if (i == 0)
                {
                    vHiddenFlds = hiddenFlds1;
                }
                else
                {
                    vHiddenFlds = Pubfunc.f_setMixed(hiddenFlds1, vHiddenFlds);
                }

                i++;
                rs.MoveNext();
            }

            hiddenFlds = vHiddenFlds;

            // The first pass consumed the recordset, or stopped part-way on break, so it is
            // rewound before the same rows are read again for read rights.
            rs.MoveFirst();

            // Each qualifying row starts from this base query, which requires the case to exist
            // with State 1; scope clauses are appended to a copy in sql.
            string sql_1 = "select RcId from ES_RepCase where RcId='{0}' and State=1";
            sql_1 = string.Format(sql_1, quoteSafe(rcId));
            string sql = "";
            sqlAcl = "";
            var readScope = CESEnum_TmpReadScope.All;
            var rtTables1 = rtTables;
            cRuleAgent ruleAgent = null;

            // Second pass: a row without R is skipped, and when readOnly is false a row without U
            // is skipped too. Each remaining row adds one scoped select to sqlAcl, so access is
            // granted if any single row's scope matches.
            while (!rs.eof)
            {
                if (rs.get_fieldsInt("R") == 0)
                {
                    rs.MoveNext();
                    continue;
                }

                if (!readOnly)
                {
                    if (rs.get_fieldsInt("U") == 0)
                    {
                        rs.MoveNext();
                        continue;
                    }
                }

                readScope = (CESEnum_TmpReadScope) rs.get_fieldsInt("ReadScope");
                sql = sql_1;
                if (!readOnly)
                {
                    // On an update check, SelfUpd = 1 limits that row to cases the user filled.
                    if (rs.get_fieldsInt("SelfUpd") == 1)
                    {
                        sql += $" and ES_RepCase.fillUser={userId} ";
                    }
                }

                if (readScope == CESEnum_TmpReadScope.byData)
                {
                    // The template tables and the rule agent are created lazily, at most once per
                    // call, and reused for every later byData row.
                    if (rtTables1 == null) rtTables1 = this.loadRtTables(rtUid);
                    if (ruleAgent == null)
                    {
                        ruleAgent = new cRuleAgent();
                        ruleAgent.Connect(m_oConnState, "", m_sLocalDbKey);
                        ruleAgent.InitForApp(rtUid, userId, "", "", "", null, null, true);
                    }

                    // buildReadScope_ByData appends its clauses to sqlAcl itself, joined with "
                    // union ".
                    buildReadScope_ByData(rtTables1, sql, rs.get_fieldsText("ByFlds", ""), userId, ruleAgent,
                        rs.get_fieldsText("ExpSpec", ""), ref sqlAcl);
                }
                else
                {
                    // The int flags go through Convert.ToBoolean, so any non-zero value counts as
                    // true.
                    linkReadScopeSqlPara(ref sql, readScope, userId,
                        Convert.ToBoolean(rs.get_fieldsInt("PartInProc")), Convert.ToBoolean(rs.get_fieldsInt("FillBySub")));
                    Pubfunc.f_appItemToList(sql, ref sqlAcl, " union all ", false);
                }

                rs.MoveNext();
            }

            // No row granted the needed rights, so there is nothing to run and access is refused.
            if (string.IsNullOrEmpty(sqlAcl)) return false;
            // The ACL recordset is released before rs is reused; the finally block disposes
            // whichever recordset is left.
            rs.Dispose();
            rs = null;
            rs = m_oDba.ExecQuery(sqlAcl, dbParams);
            return !rs.eof;
        }
        catch (Exception ex)
        {
            ThrowError("Error in cACMgr.OpenAuthForRcIdByUser: " + ex.Message);
            return false;
        }
        finally
        {
            rs?.Dispose();
        }
    }

    /// <summary>
    /// Doubles each single quote so a value can sit inside a '...' SQL literal; for example O'Neil
    /// becomes O''Neil. null is returned as null, which string.Format renders as an empty string.
    /// </summary>
    private static string quoteSafe(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Appends an exists clause for the given scope, comparing the case's fillDept or fillUser with
    /// the user; every {0} becomes userId. Scopes without a case here leave sql unchanged, so such
    /// a row admits any case that passes the base query. The whole sql goes through string.Format,
    /// so the text already in it must hold no other { or } characters.
    /// </summary>
    private void linkReadScopeSqlPara(ref string sql, CESEnum_TmpReadScope readScope, int userId, bool partInProc = false, bool fillBySub = false)
    {
        switch (readScope)
        {
            case CESEnum_TmpReadScope.sameDept:
                sql +=
                    " and exists(select 1 from ES_v_User where deptId=fillDept and userId={0})";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.sameOrg:
                sql +=
                    " and exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and b.orgid = c.orgid and c.deptId = fillDept and a.userId = {0})";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.ownOrgAndSubDept:
                // Matches when the user's org equals the org of the filling dept, or when the
                // user's org id appears as a ".id." segment in that dept's Path; for org 7 the
                // search text is ".7.".
                sql +=
                    " and exists (select 1 from ES_v_User a,ES_v_DeptOrg_1 b,ES_v_DeptOrg_1 c where a.deptId = b.deptId and (b.orgid = c.orgid or charindex(N'.' + CAST(b.orgid as nvarchar) + N'.', (select Path from ES_Dept where DeptId = c.deptId)) > 0) and c.deptId = fillDept and a.userId = {0})";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.servingDeptAndSubDept:
                // Unlike sameDept, these serving scopes use the departments from the user's roles
                // in ES_v_UserRole_0 rather than the user's own department.
                sql +=
                    " and exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and (b.deptId = fillDept or charindex(N'.' + CAST(b.deptId as nvarchar) + N'.', (select Path from ES_Dept where DeptId = fillDept)) > 0))";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.servingDept:
                sql +=
                    " and exists (select 1 from ES_v_UserRole_0 b where b.UserId = {0} and b.deptId = fillDept)";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.servingOrg:
                sql +=
                    " and exists (select 1 from ES_v_UserRole_0 b, ES_v_DeptOrg_1 d, ES_v_DeptOrg_1 e where b.UserId = {0} and b.deptId = d.DeptId and d.orgId = e.orgId and e.deptId = fillDept)";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.Self:
                // The opening parenthesis keeps the OR alternatives below grouped under the
                // preceding and; partInProc adds cases where the user has a work item with wiType
                // <= 2, and fillBySub adds cases filled by users whose manager is the user.
                sql += " and ( fillUser={0}";
                if (partInProc)
                {
                    sql += " or exists (select 1 from ES_workItem a where a.rcId = ES_RepCase.rcId and a.ComBy = {0} and a.wiType <= 2)";
                }

                if (fillBySub)
                {
                    sql += " or exists (select 1 from ES_v_UserMgr where mgrId = {0} and userId = fillUser)";
                }

                sql += " )";
                sql = string.Format(sql, userId);
                break;
            case CESEnum_TmpReadScope.sameRole:
                // Matches when the filler and the user share at least one role.
                sql +=
                    " and exists (select 1 from ES_UserRole ur, ES_UserRole ur1 where ur1.UserId = fillUser and ur.RoleId = ur1.RoleId and ur.UserId = {0}) ";
                sql = string.Format(sql, userId);
                break;
        }
    }

    /// <summary>
    /// byFlds is a comma list of fldId:type pairs, for example "12:0,15:3"; each pair builds one
    /// exists clause over the field's table dt, tied to the case by ExcelServerRcId, and adds it to
    /// existSql with " union ". Type 0 compares the field with the user's UserName, 1 with
    /// DeptFullName, 2 with the org full name of the user's dept, 3 with the name of a user the
    /// current user manages, 4 uses the rule expression expSpec. A pair without ':' or with
    /// non-numeric parts makes int.Parse or Substring throw.
    /// </summary>
    private void buildReadScope_ByData(ESRtTables rt, string sql, string byFlds, int userId, cRuleAgent expSpecAgent,
        string expSpec, ref string existSql)
    {
        string sqlC = "";
        ESRtField fld = null;
        string s = "";
        var p = new cESParams();

        string[] v = byFlds.Split(',');
        int fldId, byFldVarType;
        int pos;
        for (var i = 0; i <= v.Length-1; i++)
        {
            pos = v[i].IndexOf(':');
            fldId = int.Parse(v[i].Substring(0, pos));
            byFldVarType = int.Parse(v[i].Substring(pos + 1));
            // Type 4 needs no field, so the field lookup is skipped; a field id not found in the
            // template raises error 36200.
            if (byFldVarType != 4)
            {
                fld= rt.FindFld(fldId);
                if (fld == null) ThrowError(36200);
            }

            switch (byFldVarType)
            {
                case 0:
                    sqlC =
                        "{0} and exists (select 1 from {1} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{2}=u.UserName and u.UserId={3})";
                    sqlC = string.Format(sqlC, sql, fld.DtName, fld.RealName, userId);
                    break;
                case 1:
                    sqlC =
                        "{0} and exists (select 1 from {1} dt,ES_v_User u where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{2}=u.DeptFullName and u.UserId={3})";
                    sqlC = string.Format(sqlC, sql, fld.DtName, fld.RealName, userId);
                    break;
                case 2:
                    sqlC =
                        "{0} and exists (select 1 from {1} dt,ES_v_User u,ES_v_DeptOrg_1 d where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{2}=d.OrgFullName and d.DeptId=u.DeptId and u.UserId={3})";
                    sqlC = string.Format(sqlC, sql, fld.DtName, fld.RealName, userId);
                    break;
                case 3:
                    sqlC =
                        "{0} and exists (select 1 from {1} dt,ES_v_User u,ES_v_UserMgr m where dt.ExcelServerRcId=ES_RepCase.RcId and dt.{2}=u.UserName and u.UserId=m.UserId and m.MgrId={3})";
                    sqlC = string.Format(sqlC, sql, fld.DtName, fld.RealName, userId);
                    break;
                case 4:
                    // An empty expSpec returns at once, so this pair and any later pairs in byFlds
                    // add nothing.
                    if (expSpec == "") return;
                    s = "";
                    p.Clear();
                    // The rule agent expands expSpec into query text s and parameters p; MakeSql
                    // then combines them for the connection's database type, producing SQL text
                    // that checkOpenAuth can run with no parameters.
                    expSpecAgent.AppendItemIpart_(expSpec, ref s, ref p, false, false, true, null, Enum_RuleType.eRuleQry);
                    sqlC = "{0} and exists (select 1 from ({1}) a where a.ExcelServerRcId=ES_RepCase.RcId)";
                    sqlC = string.Format(sqlC, sql, s);
                    sqlC = SqlHelper.MakeSql(sqlC, p, m_oConnState.dbmsType);
                    break;
            }
            Pubfunc.f_appItemToList(sqlC, ref existSql, " union ", false);

        }
    }
    /// <summary>
    /// Loads all tables of template rtUid through ESRtTableRepo on the same accessor; a null result
    /// is reported through ThrowError with the repository's error text.
    /// </summary>
    private ESRtTables loadRtTables(string rtUid)
    {
        var repo = new ESRtTableRepo();
        repo.Connect(m_oDba);
        ESRtTables tables = repo.GetAll(rtUid, true, false, false, false);
        if ( tables == null ) ThrowError(repo.ErrInfo);
        return tables;
    }
    /// <summary>
    /// Replaces userTmpAcl with a new object, then takes the max of each right across all the
    /// user's ACL rows for the template, so one granting row is enough: prt values 0 and 1 give
    /// print true. Returns true even when no row is read, leaving the new object's defaults;
    /// returns false only on an exception, recorded through SetErr.
    /// </summary>
    public bool UserTmpAcl(int userId, string rtId, ref cUserTmpAcl userTmpAcl)
    {
        userTmpAcl = new cUserTmpAcl();
        string sql = "";
        var esParams = new cESParams();
        IESRecordset recordSet = null;

        try
        {
            // The aliases are the names read back below; 'create' is quoted because CREATE is an
            // SQL keyword.
            sql = "select max(export) as 'export',max(prt) as 'prt',max(saveLocal) as 'saveLocal',max(deleteDetails) as 'deleteDetails',max(relaDoc) as 'relaDoc' ";
            sql += ", max(C) as 'create' ";
            sql += ",max(Lock) as Lock, max(UnLock) as UnLock";
            sql += " from ES_v_TmpAclUser ";
            sql += " where userId = ? and rtId = ?";
            // Parameters are bound in the order of the ? marks: userId, then rtId.
            DBHelper.SetCol(ref esParams, "userId", userId, ESDataTypes.eDtInteger, false);
            DBHelper.SetCol(ref esParams, "rtId", rtId, ESDataTypes.eDtString, false);
            recordSet = m_oDba.ExecQuery(sql, esParams, (string) null);
            if (!recordSet.eof)
            {
                userTmpAcl.export = recordSet.get_fieldsInt("export", 0) > 0;
                userTmpAcl.print = recordSet.get_fieldsInt("prt", 0) > 0;
                userTmpAcl.saveLocal = recordSet.get_fieldsInt("saveLocal", 0) > 0;
                userTmpAcl.deleteDetail = recordSet.get_fieldsInt("deleteDetails", 0) > 0;
                userTmpAcl.relaDoc = recordSet.get_fieldsInt("relaDoc", 0) > 0;
                userTmpAcl.create = recordSet.get_fieldsInt("create", 0) > 0;
                userTmpAcl.canLock = recordSet.get_fieldsInt("Lock", 0) > 0;
                userTmpAcl.canUnLock = recordSet.get_fieldsInt("UnLock", 0) > 0;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cAcMgr.UserTmpAcl: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            recordSet?.Dispose();

        }
    }

    /// <summary>
    /// Keeps only comma-separated items that parse as long and writes them back in plain form, so
    /// the list can be placed inside IN (...); for example " 3, x,04" becomes "3,4". Null, empty or
    /// wholly unparseable input gives "".
    /// </summary>
    private static string safeIdList(string ids)
    {
        if (string.IsNullOrEmpty(ids)) return "";
        var list = new List<string>();
        foreach (string item in ids.Split(','))
        {
            long id;
            if (long.TryParse(item.Trim(), out id)) list.Add(id.ToString());
        }
        return string.Join(",", list.ToArray());
    }

    /// <summary>
    /// Moves creator ownership of selected design objects from fromUserId to toUserId in one
    /// transaction. handOverSpec is XML whose root attributes sRtIds, sStdIds, sDomainIds, sDtIds
    /// and sQryIds list the ids; with no spec only the recent-list delete can run. handOverBy true
    /// keeps the source user's design ACL rows and recent list; false removes them after copying.
    /// Returns true without changes when the repository returns fewer than two users.
    /// </summary>
    internal bool HandOverDesign(int fromUserId, int toUserId, bool handOverBy = false, string handOverSpec = "")
    {
        string sRtIds = "";
        string sStdIds = "";
        string sDomainIds = "";
        string sDtIds = "";
        string sQryIds = "";
        if (!string.IsNullOrEmpty(handOverSpec))
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(handOverSpec);
            System.Xml.XmlElement root = doc.DocumentElement;
            // Template ids are strings, so they only get quotes doubled; the other lists are
            // numeric and are filtered through safeIdList.
            sRtIds = quoteSafe(Pubfunc.getNodeAttr(root, "sRtIds", ""));
            sStdIds = safeIdList(Pubfunc.getNodeAttr(root, "sStdIds", ""));
            sDomainIds = safeIdList(Pubfunc.getNodeAttr(root, "sDomainIds", ""));
            sDtIds = safeIdList(Pubfunc.getNodeAttr(root, "sDtIds", ""));
            sQryIds = safeIdList(Pubfunc.getNodeAttr(root, "sQryIds", ""));
        }

        var userRepo = new ESUserRepo();
        userRepo.Connect(m_oDba);
        ESUsers users = userRepo.GetByIds($"{fromUserId},{toUserId}");
        if (users == null)
        {
            SetErr(userRepo.ErrInfo);
            return false;
        }

        if (users.Count < 2) return true;
        // toUser supplies the new creUName written by each ownership update.
        ESUser toUser = users.ItemById(toUserId);
        string sql = "";
        var dbParams = new cESParams();
        IESRecordset rs = null;
        bool inTran = false;
        string bos, boUids;
        int[] boss;

        try
        {
            bos = "";
            boUids = "";
            // Template and standard-query ids are first mapped to BO object ids: templates through
            // ES_Tmp and ES_TmpWord, queries through ES_StdQry; LinkFldValue joins the objId
            // values into a list for later IN clauses.
            if (!string.IsNullOrEmpty(sRtIds) || !string.IsNullOrEmpty(sQryIds))
            {
                if (!string.IsNullOrEmpty(sRtIds))
                {
                    sql = "select objId from ES_Tmp where rtId in ({0}) union select objId from ES_TmpWord where rtId in ({1})";
                    // Wraps each template id in quotes for the IN list: "a,b" becomes "'a','b'".
                    bos = "'" + sRtIds.Replace(",", "','") + "'";
                    sql = string.Format(sql, bos, bos);
                }

                if (!string.IsNullOrEmpty(sQryIds))
                {
                    if (!string.IsNullOrEmpty(sql))
                    {
                        sql = sql + " union ";
                    }

                    sql = sql + "select objId from ES_StdQry where stdId in ({0})";
                    sql = string.Format(sql, sQryIds);
                }

                rs = m_oDba.ExecQuery(sql, dbParams);
                boUids = DBHelper.LinkFldValue(rs, "objId");
            }

            // Every change below runs in one transaction; inTran records whether it is open so the
            // catch block can roll back and the finally block can end it.
            BeginTrans(ref inTran);
            boss = null;
            if (!string.IsNullOrEmpty(boUids))
            {
                // Only objects currently created by fromUserId change owner; parameters follow the
                // ? order: new id, new name, old id.
                sql = "update ES_BO set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and objId in ({0})";
                sql = string.Format(sql, boUids);
                dbParams.Clear();
                DBHelper.SetCol(ref dbParams, "creUId", toUserId, ESDataTypes.eDtInteger, false);
                DBHelper.SetCol(ref dbParams, "creUName", toUser.Name, ESDataTypes.eDtString, false);
                DBHelper.SetCol(ref dbParams, "creUId_old", fromUserId, ESDataTypes.eDtInteger, false);
                m_oDba.ExecSql(ref sql, dbParams);

                boss = Pubfunc.ToIntArray(boUids, ',');
                // For each object the source user's design rights are copied to the target: an
                // existing target row is updated from the source row, otherwise a copy is
                // inserted; a target gets nothing when the source has no row for that object.
                foreach (int objId in boss)
                {
                    sql = "update a set dgn=b.dgn,qry=b.qry,rewrite=b.rewrite,map=b.map,UpdTime=getdate() from ES_DesignAcl a,ES_DesignAcl b where a.objId={0} and a.objId=b.objId and a.userId=? and b.userId=?";
                    sql = string.Format(sql, objId);
                    dbParams.Clear();
                    DBHelper.SetCol(ref dbParams, "toUserId", toUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                    m_oDba.ExecSql(ref sql, dbParams);

                    sql = "insert into ES_DesignAcl(userId,objId,dgn,qry,rewrite,map,UpdTime)  select ?,objId,dgn,qry,rewrite,map,getdate() from ES_DesignAcl where objId={0} and userId=? and not exists(select 1 from ES_DesignAcl where objId={0} and userId=?)";
                    sql = string.Format(sql, objId);
                    dbParams.Clear();
                    DBHelper.SetCol(ref dbParams, "toUserId", toUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.SetCol(ref dbParams, "toUserId1", toUserId, ESDataTypes.eDtInteger, false);
                    m_oDba.ExecSql(ref sql, dbParams);
                }

                // Without handOverBy the source user's rows for these objects are removed;
                // InsertData2_d_ is called with the same filter before the delete runs.
                if (!handOverBy)
                {
                    sql = "delete from ES_DesignAcl where userId=? and objId in ({0})";
                    sql = string.Format(sql, boUids);
                    dbParams.Clear();
                    DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.InsertData2_d_(m_oDba, st, "", "ES_DesignAcl", "ES_DesignAcl",
                        $"userId={fromUserId} and objId in ({boUids})", dbParams);
                    m_oDba.ExecSql(ref sql, dbParams);
                }
            }

            // Standard, domain and data-table ownership follow the same pattern: only rows still
            // created by fromUserId move to the target.
            if (!string.IsNullOrEmpty(sStdIds))
            {
                sql = "update ES_FillStd set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and stdId in ({0})";
                sql = string.Format(sql, sStdIds);
                dbParams.Clear();
                DBHelper.SetCol(ref dbParams, "creUId", toUserId, ESDataTypes.eDtInteger, false);
                DBHelper.SetCol(ref dbParams, "creUName", toUser.Name, ESDataTypes.eDtString, false);
                DBHelper.SetCol(ref dbParams, "creUId_old", fromUserId, ESDataTypes.eDtInteger, false);
                m_oDba.ExecSql(ref sql, dbParams);
            }

            if (!string.IsNullOrEmpty(sDomainIds))
            {
                sql = "update ES_DataDomain set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and domainId in ({0})";
                sql = string.Format(sql, sDomainIds);
                dbParams.Clear();
                DBHelper.SetCol(ref dbParams, "creUId", toUserId, ESDataTypes.eDtInteger, false);
                DBHelper.SetCol(ref dbParams, "creUName", toUser.Name, ESDataTypes.eDtString, false);
                DBHelper.SetCol(ref dbParams, "creUId_old", fromUserId, ESDataTypes.eDtInteger, false);
                m_oDba.ExecSql(ref sql, dbParams);
            }

            if (!string.IsNullOrEmpty(sDtIds))
            {
                sql = "update ES_DataTable set creUId=?,creUName=?,UpdTime=getdate() where creUId=? and dtId in ({0})";
                sql = string.Format(sql, sDtIds);
                dbParams.Clear();
                DBHelper.SetCol(ref dbParams, "creUId", toUserId, ESDataTypes.eDtInteger, false);
                DBHelper.SetCol(ref dbParams, "creUName", toUser.Name, ESDataTypes.eDtString, false);
                DBHelper.SetCol(ref dbParams, "creUId_old", fromUserId, ESDataTypes.eDtInteger, false);
                m_oDba.ExecSql(ref sql, dbParams);

                // Data tables also get the copy-then-remove step, on ES_DtDesignAcl, whose rights
                // carry no dgn column.
                boUids = sDtIds;
                boss = Pubfunc.ToIntArray(boUids, ',');
                foreach (int dtId in boss)
                {
                    sql = "update a set qry=b.qry,rewrite=b.rewrite,map=b.map,UpdTime=getdate() from ES_DtDesignAcl a,ES_DtDesignAcl b where a.dtId={0} and a.dtId=b.dtId and a.userId=? and b.userId=?";
                    sql = string.Format(sql, dtId);
                    dbParams.Clear();
                    DBHelper.SetCol(ref dbParams, "toUserId", toUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                    m_oDba.ExecSql(ref sql, dbParams);

                    sql = "insert into ES_DtDesignAcl(userId,dtId,qry,rewrite,map,UpdTime)  select ?,dtId,qry,rewrite,map,getdate() from ES_DtDesignAcl where dtId={0} and userId=? and not exists(select 1 from ES_DtDesignAcl where dtId={0} and userId=?)";
                    sql = string.Format(sql, dtId);
                    dbParams.Clear();
                    DBHelper.SetCol(ref dbParams, "toUserId", toUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.SetCol(ref dbParams, "toUserId1", toUserId, ESDataTypes.eDtInteger, false);
                    m_oDba.ExecSql(ref sql, dbParams);
                }

                if (!handOverBy)
                {
                    sql = "delete from ES_DtDesignAcl where userId=? and dtId in ({0})";
                    sql = string.Format(sql, boUids);
                    dbParams.Clear();
                    DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                    DBHelper.InsertData2_d_(m_oDba, st, "", "ES_DtDesignAcl", "ES_DtDesignAcl",
                        $"userId={fromUserId} and dtId in ({boUids})", dbParams);
                    m_oDba.ExecSql(ref sql, dbParams);
                }
            }

            // The source user's recent list is cleared only on a full handover.
            if (!handOverBy)
            {
                sql = "delete from ES_URecent where userId=?";
                dbParams.Clear();
                DBHelper.SetCol(ref dbParams, "fromUserId", fromUserId, ESDataTypes.eDtInteger, false);
                m_oDba.ExecSql(ref sql, dbParams);
            }

            // The method's result is the result of the commit.
            return CommitTrans(ref inTran);
        }
        catch (Exception ex)
        {
            // Any failure is recorded and the transaction rolled back, so no partial handover
            // stays in place.
            SetErr("Error in cAcMgr.HandOverDesign: " + ex.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref inTran);
            return false;
        }
        finally
        {
            // EndTrans gets the final inTran state, after commit or rollback has updated it.
            this.EndTrans(inTran);
            rs?.Dispose();

        }
    }
}
