/*
 * Handles several jobs: it moves one user's work on a report template to another user, lists a
 * user's design permissions as XML, reports a user's pending to-dos, queues report-case data for
 * sync to sub-servers, and queues FW to-do notifications. HandoverJob runs in one transaction on
 * m_oDba. It first records what will move in the ES_Handover tables, then reassigns cases, work
 * items and to-do rows. The sync path reads settings cached in xq, filters each target through a
 * cRuleAgent that joins this object's transaction, and hands the items it builds to xo. The FW
 * path reads the FW setting cached in xr, adds an item to xt and then sends a notify carrying that
 * item's NotifyId; SendFWNotify calls xt.Notify on its own.
 */
#region using
using System;
using System.Xml;

using ObraVan;

using em = ESMultiLanguage_VSNET.cESBaseMultiLang;
using System.Linq;
#endregion


/// <summary>
/// 调度器
/// </summary>
public partial class cESM : BaseDBOperator
{
    //-------------------------------------------------------

    /// <summary>
    /// 工作移交
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="fromUserId"></param>
    /// <param name="toUserId"></param>
    /// <returns></returns>
    public bool HandoverJob(string rtId, int fromUserId, int toUserId)
    {
        // Errors are cleared first, so a later early return leaves no error text behind.
        this.ClearErr();

        ESUserRepo pUser = new ESUserRepo();
        pUser.Connect(this.m_oDba);

        // Both users are fetched in one call with the ids joined by a comma, e.g. 12 and 34 become
        // "12,34".
        ESUsers users = pUser.GetByIds(string.Format("{0},{1}", fromUserId, toUserId));

        // When fewer than two users come back, the method returns false without setting an error,
        // and nothing has been written yet.
        if (users.Count < 2)
        {
            return false;
        }

        ESUser fromUser = users.ItemById(fromUserId);
        ESUser toUser = users.ItemById(toUserId);

        bool bNewTrans = false;
        int innerId;
        string sSql;
        cESParams objParams;
        bool retVar;
        try
        {
            // The handover id is drawn before the transaction starts. It is reused as hId in every
            // ES_Handover insert below, which ties the header row to its case and work-item rows.
            innerId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdHandOverId);
            sSql = "";
            objParams = new cESParams();

            // bNewTrans is passed by reference to BeginTrans, then to CommitTrans and, in the
            // finally block, to EndTrans, so all three see the same flag.
            this.BeginTrans(ref bNewTrans);

            // Values are added in the same order as the ? markers. hTime comes from the database
            // clock, so it has no parameter.
            sSql = "insert into ES_HandoverJob(hId,fromUserId,fromUserName,toUserId,toUserName,rtId,hTime) values(?,?,?,?,?,?,getdate())";
            objParams.Clear();
            DBHelper.SetCol(ref objParams, "hId", innerId);
            DBHelper.SetCol(ref objParams, "fromUserId", fromUserId);
            DBHelper.SetCol(ref objParams, "fromUserName", fromUser.Name);
            DBHelper.SetCol(ref objParams, "toUserId", toUserId);
            DBHelper.SetCol(ref objParams, "toUserName", toUser.Name);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            m_oDba.ExecSql(ref sSql, objParams);

            //HandoverRc
            sSql = " insert into ES_HandoverRc ( hid , rcId ) ";
            // This snapshot of the cases the old user fills or last filled has to run before the
            // ES_RepCase updates below. Afterwards no row still matches fromUserId, and the record
            // of what was handed over would be empty.
            sSql += " select ? , rcId from ES_repCase where rtId = ? and ( fillUser = ? or lstFiller = ? ) ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "hId", innerId);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "fillUser", fromUserId);
            DBHelper.SetCol(ref objParams, "lstFiller", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            //ESRepCase
            sSql = " Update ES_RepCase ";
            // fillUser and lstFiller are moved in two separate updates because a case can match
            // one column without the other. Each update touches only rows whose column still holds
            // fromUserId, and the department fields come from the new user.
            sSql += " set fillUser = ?, fillUserName = ?, fillDept = ?, fillDeptName = ? ";
            sSql += " where rtId = ? and fillUser = ? ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "fillUser", toUserId);
            DBHelper.SetCol(ref objParams, "fillUserName", toUser.Name);
            DBHelper.SetCol(ref objParams, "fillDept", toUser.DeptId);
            DBHelper.SetCol(ref objParams, "fillDeptName", toUser.DeptName);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "fillUserOld", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            sSql = " Update ES_RepCase ";
            sSql += " set lstFiller = ?, lstFillerName = ? ";
            sSql += " where rtId = ? and lstfiller = ? ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "lstFiller", toUserId);
            DBHelper.SetCol(ref objParams, "lstFillerName", toUser.Name);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "lstfillerOld", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            //HandoverWi
            sSql = "insert into ES_handoverWi ( HId , wiId , creBy , comBy , todo )";
            sSql += " select ?,w.wiId,w.creBy,w.comBy,IsNull(t.userId,0)";
            sSql += " from ES_WorkItem w";
            sSql += " inner join ES_RepCase r on r.rtId = ? and w.rcId = r.rcId";
            sSql += " left join ES_Witodo t on t.wiId = w.wiId and t.userId = ?";
            sSql += " where w.creBy = ? or w.comBy = ?";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "hId", innerId);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "userId", fromUserId);
            DBHelper.SetCol(ref objParams, "creBy", fromUserId);
            DBHelper.SetCol(ref objParams, "comBy", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            //Workitems
            sSql = " Update w ";
            sSql += " set w.creBy = ?, w.crebyName = ? ";
            // creBy and comBy are moved separately, for the same reason as the case columns. The
            // join to ES_RepCase limits both updates to work items of cases under rtId.
            sSql += " from ES_workitem w , es_repcase r where w.rcid = r.rcid and r.rtId = ? and w.creBy = ? ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "creBy", toUserId);
            DBHelper.SetCol(ref objParams, "crebyName", toUser.Name);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "creByOld", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            sSql = " Update w ";
            sSql += " set w.comBy = ?, w.combyName = ? ";
            sSql += " from ES_workitem w , es_repcase r where w.rcid = r.rcid and r.rtId = ? and w.comBy = ? ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "comBy", toUserId);
            DBHelper.SetCol(ref objParams, "combyName", toUser.Name);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "comByOld", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            //Witodo  因为is2005 不支持update 有交叉，最相近替代的是delete 合并 
            //update userid
            sSql = "delete d from es_witodo d where d.userId = ? and exists (select 1 from  ( select d.wiId from es_witodo d , es_workitem w ,es_repcase r where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ) a";
            // Before reassigning, the old user's to-do rows are deleted for work items where the
            // new user already has one under this template, so the update below cannot leave two
            // rows for one user and item. Example: item W has rows for users 3 and 5, and the
            // handover goes from 3 to 5; the row for 3 is deleted, and the update then finds
            // nothing left for W.
            sSql += " where d.wiId = a.wiId)";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userIdOld", fromUserId);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "userIdNew", toUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            // Whatever to-do rows the old user still has under this template now point to the new
            // user.
            sSql = " Update d ";
            sSql += " set d.userId = ? ";
            sSql += " from ES_wiToDo d , ES_workitem w , es_repcase r  where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userIdNew", toUserId);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "userIdOld", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            // ES_wiToDo_Done gets the same delete-then-update pair, in the same order and for the
            // same reason.
            sSql = "delete d from ES_wiToDo_Done d where d.userId = ? and exists (select 1 from  ( select d.wiId from ES_wiToDo_Done d , es_workitem w ,es_repcase r where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ) a";
            sSql += " where d.wiId = a.wiId)";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userIdOld", fromUserId);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "userIdNew", toUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            sSql = " Update d ";
            sSql += " set d.userId = ? ";
            sSql += " from ES_wiToDo_Done d , ES_workitem w , es_repcase r  where d.wiid = w.wiid and w.rcid = r.rcid and r.rtId = ? and d.userId = ? ";

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userIdNew", toUserId);
            DBHelper.SetCol(ref objParams, "rtId", rtId);
            DBHelper.SetCol(ref objParams, "userIdOld", fromUserId);
            m_oDba.ExecSql(ref sSql, objParams);

            // The log entry is written on the same connection before the commit, with both user
            // names filled into message 53171.
            DBHelper.LogAction(this.m_oDba, this.m_oConnState, em.gby("R53170", "工作移交"), GetErrMsg(53171, new string[] { fromUser.Name, toUser.Name }), rtId);

            // The method returns the commit's result. An exception from any statement skips the
            // commit, sets the error text and returns false.
            retVar = this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESM.HandoverJob: " + ex.Message);
            retVar = false;
        }
        finally
        {
            // If GetSysId throws before BeginTrans runs, bNewTrans is still false when EndTrans
            // receives it.
            this.EndTrans(bNewTrans);
        }
        return retVar;

    }

    //-------------------------------------------------------
    /// <summary>
    /// 模板权限移交
    /// </summary>
    /// <param name="fromUserId"></param>
    /// <param name="toUserId"></param>
    /// <param name="bCopy"></param>
    /// <param name="selectIds"></param>
    /// <returns></returns>
    public bool HandOverDesign(int fromUserId, int toUserId, bool bCopy = false, string selectIds = "")
    {
        this.ClearErr();

        cACMgr acm = new cACMgr();
        acm.Connect(this.m_oConnState, "");

        // The whole transfer is delegated to a cACMgr connected to this object's connection state.
        // bCopy and selectIds pass through unchanged, and on failure the manager's error text
        // becomes this object's error.
        bool retVar = acm.HandOverDesign(fromUserId, toUserId, bCopy, selectIds);

        if (!retVar)
        {
            this.SetErr(acm.ErrInfo);
        }
        return retVar;
    }
    //-------------------------------------------------------
    /// <summary>
    /// 得到设计权限
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public string GetDesignAcl(int userId)
    {
        // The result is the outer XML of an itms element with one child per row from six queries,
        // in this order: tmp, word, std, dd, dt, qry. With no rows at all, it is an empty itms
        // element.
        XmlDocument doc = new XmlDocument();//작성할 XmlDocument
        XmlElement root = doc.CreateElement("itms");//itms 

        this.ClearErr();
        string sSql = "";
        cESParams objParams = new cESParams();
        IESRecordset rs = null;
        try
        {
            XmlElement nd;

            nd = null;

            objParams.Clear();
            // The two ? markers take the same user id: the first matches ACL rows held by the
            // user, the second matches templates the user created.
            DBHelper.SetCol(ref objParams, "userId", userId);
            DBHelper.SetCol(ref objParams, "userId1", userId);

            sSql = "";
            sSql += " select t.rtId , t.rtname , t.creuid , a.userId, a.Dgn , a.Qry , a.Rewrite , a.Map from es_tmp t , ES_DesignAcl a ";
            sSql += " Where t.objId = a.objId ";
            sSql += " And a.userId = ? ";
            sSql += " Union ";
            sSql += " select t.rtId , t.rtname , t.creuid , a.userId, a.Dgn , a.Qry , a.Rewrite , a.Map from es_tmp t , ES_DesignAcl a ";
            sSql += " Where t.objId = a.objId ";
            // For templates the user created that have no ACL row for their creator, the second
            // branch adds the ACL rows of every user on them. UNION drops only rows equal in all
            // selected columns, so one template can appear once per distinct ACL row.
            sSql += " And t.objId not in (select t.objId from ES_Tmp t, ES_DesignAcl a where t.objId = a.objId and a.userid=t.creuid) ";
            sSql += " And t.CreUId = ? ";
            rs = this.m_oDba.ExecQuery(sSql, objParams);

            while (!rs.eof)
            {
                nd = doc.CreateElement("tmp");
                root.AppendChild(nd);
                nd.SetAttribute("Id", rs.get_fieldsText("rtId", ""));
                nd.SetAttribute("name", rs.get_fieldsText("rtName", ""));
                // cre is 1 only when the row's template was created by the requested user. The
                // permission flags fall back to 0 when the field gives no value.
                nd.SetAttribute("cre", rs.get_fieldsInt("creUid", 0) == userId ? "1" : "0");
                nd.SetAttribute("dgn", rs.get_fieldsInt("dgn", 0).ToString());
                nd.SetAttribute("qry", rs.get_fieldsInt("qry", 0).ToString());
                nd.SetAttribute("rewrite", rs.get_fieldsInt("rewrite", 0).ToString());
                nd.SetAttribute("map", rs.get_fieldsInt("map", 0).ToString());

                rs.MoveNext();
            }

            //--------------------word

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userId", userId);

            sSql = "";
            // Word templates use only the user's own ACL rows and carry just cre and dgn.
            sSql += " select t.rtId , t.rtname , t.creuid , a.userId, a.Dgn , a.Qry , a.Rewrite , a.Map from es_tmpWord t , ES_DesignAcl a ";
            sSql += " Where t.objId = a.objId ";
            sSql += " And a.userId = ? ";

            rs = this.m_oDba.ExecQuery(sSql, objParams);

            while (!rs.eof)
            {
                nd = doc.CreateElement("word");
                root.AppendChild(nd);
                nd.SetAttribute("Id", rs.get_fieldsText("rtId", ""));
                nd.SetAttribute("name", rs.get_fieldsText("rtName", ""));
                nd.SetAttribute("cre", rs.get_fieldsInt("creUid", 0) == userId ? "1" : "0");
                nd.SetAttribute("dgn", rs.get_fieldsInt("dgn", 0).ToString());

                rs.MoveNext();
            }

            //--------------------单值

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userId", userId);

            sSql = "";
            // Fill standards of every type except 6 are listed only when the user created them, so
            // cre is fixed at 1. Type 6 rows are reported separately as qry further down.
            sSql += " select stdId , stdname from ES_FillStd where stdType <> 6 and creUid = ? ";

            rs = this.m_oDba.ExecQuery(sSql, objParams);

            while (!rs.eof)
            {
                nd = doc.CreateElement("std");
                root.AppendChild(nd);
                nd.SetAttribute("Id", rs.get_fields("stdId").ToString());
                nd.SetAttribute("name", rs.get_fieldsText("stdname", ""));
                nd.SetAttribute("cre", "1");

                rs.MoveNext();
            }
            //---------------------数据域

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userId", userId);

            sSql = "";
            // Data domains follow the same created-by-user rule, with cre fixed at 1.
            sSql += " select domainId, domainname from ES_DataDomain where creUid = ? ";

            rs = this.m_oDba.ExecQuery(sSql, objParams);

            while (!rs.eof)
            {
                nd = doc.CreateElement("dd");
                root.AppendChild(nd);
                nd.SetAttribute("Id", rs.get_fields("domainId").ToString());
                nd.SetAttribute("name", rs.get_fieldsText("domainname", ""));
                nd.SetAttribute("cre", "1");

                rs.MoveNext();
            }

            //---------------------数据集

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userId", userId);
            DBHelper.SetCol(ref objParams, "userId1", userId);

            sSql = "";
            sSql += " select t.dtId , t.dtname , t.creuid , a.Qry , a.Rewrite , a.Map from ES_DataTable t , ES_DtDesignAcl a ";
            sSql += " Where t.dtId = a.dtId ";
            sSql += " And a.userId = ? ";
            sSql += " Union ";
            sSql += " select t.dtId , t.dtname , t.creuid , a.Qry , a.Rewrite , a.Map from ES_DataTable t , ES_DtDesignAcl a ";
            sSql += " Where t.dtId = a.dtId ";
            // Here the second branch drops the creator's own ACL rows by comparing a.userId with
            // CreUId directly, and the rows come from ES_DtDesignAcl.
            sSql += " And a.userId <> t.CreUId ";
            sSql += " And t.CreUId = ? ";
            rs = this.m_oDba.ExecQuery(sSql, objParams);
            while (!rs.eof)
            {
                nd = doc.CreateElement("dt");
                root.AppendChild(nd);
                nd.SetAttribute("Id", rs.get_fields("dtId").ToString());
                nd.SetAttribute("name", rs.get_fieldsText("dtname", ""));
                nd.SetAttribute("cre", rs.get_fieldsInt("creUid", 0) == userId ? "1" : "0");
                nd.SetAttribute("qry", rs.get_fieldsInt("qry", 0).ToString());
                nd.SetAttribute("rewrite", rs.get_fieldsInt("rewrite", 0).ToString());
                nd.SetAttribute("map", rs.get_fieldsInt("map", 0).ToString());

                rs.MoveNext();
            }
            //--------------------查询

            objParams.Clear();
            DBHelper.SetCol(ref objParams, "userId", userId);
            DBHelper.SetCol(ref objParams, "userId1", userId);

            sSql = "";
            sSql += " select t.stdId , t.stdname , t.creuid , a.Dgn from ES_FillStd t , ES_DesignAcl a ,ES_StdQry q ";
            // Type 6 fill standards reach ES_DesignAcl through the objId in ES_StdQry, with the
            // same two-branch shape as the data-table query.
            sSql += " Where t.stdtype = 6 and t.stdId = q.stdId ";
            sSql += " And q.objId = a.objId ";
            sSql += " And a.userId = ? ";
            sSql += " Union ";
            sSql += " select t.stdId , t.stdname , t.creuid , a.Dgn from ES_FillStd t , ES_DesignAcl a ,ES_StdQry q ";
            sSql += " Where t.stdtype = 6 and t.stdId = q.stdId ";
            sSql += " And q.objId = a.objId ";
            sSql += " And a.userId <> t.CreUId ";
            sSql += " And t.CreUId = ? ";
            rs = this.m_oDba.ExecQuery(sSql, objParams);
            while (!rs.eof)
            {
                nd = doc.CreateElement("qry");
                root.AppendChild(nd);
                nd.SetAttribute("Id", rs.get_fields("stdId").ToString());
                nd.SetAttribute("name", rs.get_fieldsText("stdname", ""));
                nd.SetAttribute("cre", rs.get_fieldsInt("creUid", 0) == userId ? "1" : "0");
                nd.SetAttribute("dgn", rs.get_fieldsInt("dgn", 0).ToString());

                rs.MoveNext();
            }

            return root.OuterXml;
        }
        catch (Exception ex)
        {
            // Any failure sets the error and returns an empty string. A lookup that finds no rows
            // returns the empty itms element instead.
            this.SetErr("Error in cESM.GetDesignAcl: " + ex.Message);
            return "";
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    //-------------------------------------------------------
    /// <summary>
    /// 获得当前还有多少需要处理
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="lastTime"></param>
    /// <param name="notes"></param>
    /// <returns></returns>
    public int GetCurrentMsgNum(int userId, DateTime lastTime, ref string notes)
    {
        try
        {
            string sSql = "";
            // This selects open to-do work items for userId: state 0, DelFlag 0, wiType at most 2,
            // a to-do row for the user, and created strictly after lastTime, newest first.
            sSql = "select a.tName,a.wiDesc,a.creByName ";
            sSql += " from ES_v_WiList a";
            sSql += " where a.state = ? and a.DelFlag = ? and a.wiType <= ?";
            sSql += " and exists (select 1 from es_witodo b where a.wiId = b.wiId and b.userId = ?)";
            sSql += " and a.creDate>?";
            sSql += " order by a.credate desc ";
            cESParams objParams = new cESParams();
            // SetInt and SetDate take the marker position explicitly, so indexes 0 to 4 must
            // follow the order of the ? markers in the text.
            objParams.SetInt(0, "state", 0);
            objParams.SetInt(1, "DelFlag", 0);
            objParams.SetInt(2, "wiType", 2);
            objParams.SetInt(3, "userId", userId);
            objParams.SetDate(4, "creDate", lastTime);

            IESRecordset objRst = this.dba.ExecQuery(sSql, objParams);
            while (!objRst.eof)
            {
                string sCreName = "";
                // Each line starts with the creator name in brackets and a space, when one is
                // present, followed by wiDesc, or by tName when wiDesc is empty. Example: creator
                // A, empty wiDesc, tName T gives "[A] T".
                if (!string.IsNullOrEmpty(objRst.get_fieldsText("creByName", null)))
                {
                    sCreName = "[" + objRst.get_fieldsText("creByName", "") + "] ";
                }
                string wiDesc = objRst.get_fieldsText("wiDesc", "");
                if (!string.IsNullOrEmpty(wiDesc))
                {
                    sCreName += wiDesc;
                }
                else
                {
                    sCreName += objRst.get_fieldsText("tName", "");
                }
                // Lines are appended to whatever notes already holds, with Environment.NewLine as
                // the separator. notes is not cleared here.
                Pubfunc.f_appItemToList(sCreName, ref notes, Environment.NewLine);

                objRst.MoveNext();
            }

            // The returned number is rowCount after the loop. On any exception the error is set
            // and 0 is returned, and notes keeps any lines appended before the failure.
            return objRst.rowCount;
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return 0;
        }
    }

    /// <summary>
    /// 获取代办事项简洁信息
    /// </summary>
    /// <param name="wiId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public string GetToDoInfo(string wiId, int userId)
    {
        try
        {
            string sSql = "";
            // userId is written into the subquery text by string.Format before the other fragments
            // are appended; every other value goes through a ? marker. CanWatchWfProc is the
            // largest value over the template's ACL rows for that user, or 0 when there are none.
            sSql = "select a.rcId,a.wiId,a.tId,a.RtId,(select isnull(max(CanWatchWfProc),0) from ES_v_TmpAclUser where rtId = a.RtId and userId='{0}') As CanWatchWfProc";
            sSql = string.Format(sSql, userId);
            sSql += " from ES_v_WiList a";
            sSql += " where a.state = ? and a.DelFlag = ? and a.wiType <= ?";
            sSql += " and exists (select 1 from es_witodo b where a.wiId = b.wiId and b.userId = ?)";
            sSql += " and a.wiId= ? ";
            cESParams objParams = new cESParams();
            objParams.SetInt(0, "state", 0);
            objParams.SetInt(1, "DelFlag", 0);
            objParams.SetInt(2, "wiType", 2);
            objParams.SetInt(3, "userId", userId);
            objParams.SetText(4, "wiId", wiId);

            IESRecordset objRst = this.dba.ExecQuery(sSql, objParams);

            // An empty string means the work item is not an open to-do of this user. The catch
            // block also returns an empty string, after setting the error.
            if (objRst.eof) return "";

            // The five fields are joined with underscores. Example: rcId a, wiId b, CanWatchWfProc
            // 1, tId 4 and RtId c give "a_b_1_4_c".
            return string.Format("{0}_{1}_{2}_{3}_{4}",
                objRst.get_fieldsText("rcId", null),
                objRst.get_fieldsText("wiId", null),
                objRst.get_fieldsInt("CanWatchWfProc").ToString(),
                objRst.get_fieldsInt("tId").ToString(),
                objRst.get_fieldsText("RtId", null)

                );
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return "";
        }
    }


    #region 报表数据同步队列及相关



    #region 工厂技术库

    public bool UseNewVersionOfSaveForm(string rtId, int wftId, ref string errMsg)
    {
        errMsg = "";
        IESRecordset rs = null;
        try
        {
            return true;
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return false;
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    #endregion

    #region 报表数据同步队列

    public void RefreshTmp(string rtId, bool checkVersion = false)
    {
        // The template table is refreshed first. Then the template's tables are read through yc
        // and each one is saved to the database; a null list throws with the repository error
        // before the loop starts.
        this.refreshTmpTable(rtId, checkVersion);

        ESRtTableRepo new_repo = new ESRtTableRepo();
        ESRtTables new_items = new_repo.GetAll_Local(rtId, this.yc);
        if (new_items == null)
        {
            this.ThrowError(new_repo.ErrInfo);
        }


        foreach (ESRtTable new_item in new_items)
        {
            new_repo.SaveToDB(new_item, this.yc);
        }
    }

    /// <summary>
    /// 增加数据队列 for 报表
    /// </summary>
    /// <param name="op"></param>
    /// <param name="db"></param>
    /// <param name="rtId"></param>
    /// <param name="rcId"></param>
    /// <param name="wiId"></param>
    /// <param name="backData"></param>
    /// <param name="nextWfts"></param>
    /// <param name="undoNext"></param>
    /// <param name="wftId"></param>
    /// <param name="operate_address"></param>
    private void AddToSyncQueueForRepCase(CESEnum_SyncQueueOp op, string db, string rtId, string rcId = "", string wiId = "", string backData = "", string nextWfts = "", bool undoNext = false, int wftId = 0, string operate_address = "")
    {
        // Nothing is queued when the database has no sync-queue support or when this instance does
        // not need queue inserts.
        if (!DBHelper.CheckSupportSyncQueue(this.dba))
        {
            return;
        }

        if (!this.NeedInsertSyncQueue)
        {
            return;
        }


        // Sync settings are cached in xq, keyed by db. On a miss they load from xp: a load error
        // throws, and a db with no setting returns without being cached, so the next call looks it
        // up again.
        ESSyncSetting syncSetting = this.xq.Item(db);
        if (syncSetting == null)
        {
            syncSetting = this.xp.GetOne(db);
            if (this.xp.ErrNumber != 0)
            {
                this.ThrowError(this.xp.ErrInfo);
            }
            if (syncSetting == null)
            {
                return;
            }

            this.xq.Add(db, syncSetting, syncSetting.SyncId);
        }
        // Nothing is queued when sync is off for this db, or when this server is a local server
        // with no sub-servers.
        if (!syncSetting.UseSync)
        {
            return;
        }
        if (syncSetting.SyncRole == CESEnum_SyncRole.LocalServer && syncSetting.SubServers.Count == 0)
        {
            return;
        }

        ESSyncQueues items = new ESSyncQueues();
        ESSyncQueue item;
        string errmsg;
        int subServerId;


        int resultNum = 0;
        IESRecordset resultRs = null;
        cRuleAgent agent = new cRuleAgent();
        agent.Connect(this.st, "", this.m_sLocalDbKey);
        agent.JoinTrans(this);  // the filter reads the record as this save has just written it
        // A local server gets one pass per sub-server, using that sub-server's id. Any other role
        // gets a single pass with sub-server id 0.
        int imax = 1;
        if (syncSetting.SyncRole == CESEnum_SyncRole.LocalServer)
        {
            imax = syncSetting.SubServers.Count;
        }



        for (int i = 0; i < imax; i++)
        {

            if (syncSetting.SyncRole == CESEnum_SyncRole.LocalServer)
            {
                subServerId = syncSetting.SubServers.Item(i).SubServerId;
            }
            else
            {
                subServerId = 0;
            }
            // An empty rtId is filled from the case once, before the direction check and the
            // filter use it, and the filled value is reused for the later sub-servers in this loop.
            if (string.IsNullOrEmpty(rtId))
            {
                cRepCaseRepo RcepRepo = new cRepCaseRepo();
                RcepRepo.Connect(this.st, "", "");
                cRepCase repCase = RcepRepo.GetOne(rcId);
                if (repCase == null)
                {
                    this.ThrowError(RcepRepo.ErrInfo);
                }
                rtId = repCase.RtId;
            }
            errmsg = "";
            // A sub-server that fails CheckDirection gets no queue item. When the check passes and
            // errmsg stays empty, no filter is applied.
            if (syncSetting.CheckDirection(rtId, subServerId, ref errmsg))
            {
                // A non-empty text returned through errmsg is applied as a rule against this case
                // (no local data key: the filter's spec for data in the database, limited to the
                // record). The sub-server is skipped when the result has no row or its first column
                // is not positive.
                if (!string.IsNullOrEmpty(errmsg))
                {
                    agent.InitForApp(rtId, 1, rcId, "", "", null, null, true);
                    resultRs = agent.ApplySimple(errmsg, ref resultNum);
                    if (resultRs == null)
                    {
                        this.ThrowError(agent.ErrInfo);
                        return;
                    }
                    if (resultRs.eof || resultRs.get_fieldsInt(0) <= 0)
                    {
                        continue;
                    }
                }

                // Each pass that gets this far yields one WaitExport item; the items share the
                // same case data and differ only in SubServerId. Example: a local server has three
                // sub-servers, one fails the direction check and one filter returns 0, so one item
                // is queued.
                item = new ESSyncQueue();

                item.SubServerId = subServerId;
                item.Type = CESEnum_SyncQueueType.WaitExport;
                item.Op = op;
                item.DB = db;
                item.RtId = rtId;
                item.RcId = rcId;
                item.WiId = wiId;
                item.WftId = wftId;
                item.BackData = backData;
                item.NextWfts = nextWfts;
                item.UndoNext = undoNext;

                // While the queue is filled during an import, the instance's CreateBySubServerNo
                // is kept. Otherwise the setting's own sub-server number is stamped.
                if (this.SyncQueueImport)
                {
                    item.CreateBySubServerNo = this.CreateBySubServerNo;
                }
                else
                {
                    //从中间服务器传过来的记录，createBySubServerNo不会变。
                    item.CreateBySubServerNo = syncSetting.SubServerNo;
                }

                items.Add(item);
            }
        }

        // All items go to xo in a single Add call, and only when at least one was built.
        if (items.Count > 0)
        {
            this.xo.Add(items);
        }
    }

    public void SaveQueueData(string rtId, string rcId, string wiId, bool isNewCase, string backData, string nextWfts, int wftId, string wftName)
    {
        // The same random name goes to doSysIdTrans and CaseSave, so both work with one temporary
        // table name.
        string tempTable = Pubfunc.GetRndName();

        // 每一次保存前使数据集及QueryRef缓存失效
        cTmpRepo repo = new cTmpRepo();
        repo.Connect(this.m_oConnState, "", "");
        repo.ExecDelete(this.xf, rtId);

        // doSysIdTrans runs, and commits, before CaseSave is called.
        this.doSysIdTrans(tempTable, rtId, rcId, wiId, wftId);

        //----------------------

        string strErr = "";
        // All five ref error arguments share strErr. A failure is reported by throwing this
        // object's ErrInfo, not strErr.
        if (!this.CaseSave(tempTable, rtId, rcId, ref strErr, ref strErr, ref strErr, ref strErr, ref strErr, isNewCase, wiId, wftId, wftName, false, 1, nextWfts, false))
        {
            this.ThrowError(this.ErrInfo);
        }
    }

    private void doSysIdTrans(string tempTable, string rtId, string rcId, string wiId, int wftId)
    {
        // The steps run in a fixed order: ACL users for the template, clearing xf, the case insert
        // under tempTable, then pictures and links for rcId. The yc transaction is committed last,
        // and a failed commit throws with its error description.
        this.setRtAclUser(rtId, 1, wftId, false);
        this.xf.DeleteRecords();
        this.insertRepCaseTran(tempTable, rtId, rcId, wiId, false, false);
        this.ya.Db2Local_(CESEnum_PicOrLink.ePic, tempTable, rcId);
        this.ya.Db2Local_(CESEnum_PicOrLink.eLink, tempTable, rcId);
        if (!this.yc.CommitTrans())
        {
            this.ThrowError(this.yc.errDescription);
        }
    }

    #endregion





    private void getFWSettingInfo(ref string fwSysCode, ref string fwUrl)
    {
        // Any exception is swallowed, so the caller's ref values stay as passed; callers treat an
        // empty value as FW not configured.
        try
        {
            // The FW setting is loaded once into xr and reused. A null result is not stored, so
            // later calls try again, and the ref values are left unchanged.
            if (this.xr == null)
            {
                ESSysSettingRepo ssRepo = new ESSysSettingRepo();
                ssRepo.Connect(this.st, "", "");
                this.xr = ssRepo.GetFW();
                if (this.xr == null)
                {
                    return;
                }
            }
            fwSysCode = this.xr.FWSyscode;
            fwUrl = this.xr.FWUrl;
        }
        catch
        {
        }
    }

    private void doDeleteFW(string wiIds, string deleteWis)
    {
        // Returns early when there is nothing to send, or when either FW setting value is empty.
        if (string.IsNullOrEmpty(wiIds) && string.IsNullOrEmpty(deleteWis))
        {
            return;
        }
        string fwSysCode = "";
        string fwUrl = "";
        this.getFWSettingInfo(ref fwSysCode, ref fwUrl);
        if (string.IsNullOrEmpty(fwSysCode) || string.IsNullOrEmpty(fwUrl))
        {
            return;
        }

        string todoWis = "";
        string doneWis = "";

        string sSql = "select wi.wiId,wi.State";
        sSql += " from ES_WorkItem wi";
        sSql += " where wi.wiId in ({0})";
        // wiIds is a comma list turned into quoted SQL literals, with any single quote doubled:
        // a,b becomes 'a','b'.
        sSql = string.Format(sSql, "'" + wiIds.Replace("'", "''").Replace(",", "','") + "'");
        IESRecordset objRs = this.dba.ExecQuery(sSql, null);
        while (!objRs.eof)
        {
            // State 2 goes to the done list and states 0 and 1 go to the to-do list; any other
            // state is left out of both.
            if (objRs.get_fieldsInt("State", 0) == 2)
            {
                Pubfunc.f_appItemToList(objRs.get_fieldsText("wiId", null), ref doneWis);
            }
            else if (objRs.get_fieldsInt("State", 0) == 0 || objRs.get_fieldsInt("State", 0) == 1)
            {
                Pubfunc.f_appItemToList(objRs.get_fieldsText("wiId", null), ref todoWis);
            }
            objRs.MoveNext();
        }

        FW item = new FW();

        item.DB = this.st.db;

        item.TodoWis = todoWis;
        item.DoneWis = doneWis;
        item.DeleteWis = deleteWis;
        // The FW row is queued with SendState Wait, and a failed Add throws with xt's error.
        item.SendState = CESEnum_FWSendState.Wait;

        if (!this.xt.Add(ref item))
        {
            this.ThrowError(this.xt.ErrInfo);
        }

        // 发送Notify
        cMsgInfoNew msg = new cMsgInfoNew();
        // The notify body is item.NotifyId, read only after xt.Add has received the item by
        // reference.
        msg.MsgInfo.ESop = CESEnum_IMesop.esopFw;
        msg.MsgInfo.Body = item.NotifyId.ToString();
        cIMA.SendMsgNotify(this.st, msg);
    }

    private void doDeleteFW(string todoWis, string doneWis, string deleteWis)
    {
        // This follows the same flow as the other overload, but the caller has already split the
        // ids into to-do, done and deleted lists, so no state query runs.
        if (string.IsNullOrEmpty(todoWis) && string.IsNullOrEmpty(doneWis) && string.IsNullOrEmpty(deleteWis))
        {
            return;
        }
        string fwSysCode = "";
        string fwUrl = "";
        this.getFWSettingInfo(ref fwSysCode, ref fwUrl);
        if (string.IsNullOrEmpty(fwSysCode) || string.IsNullOrEmpty(fwUrl))
        {
            return;
        }

        FW item = new FW();

        item.DB = this.st.db;

        item.TodoWis = todoWis;
        item.DoneWis = doneWis;
        item.DeleteWis = deleteWis;
        item.SendState = CESEnum_FWSendState.Wait;

        if (!this.xt.Add(ref item))
        {
            this.ThrowError(this.xt.ErrInfo);
        }

        // 发送Notify
        cMsgInfoNew msg = new cMsgInfoNew();
        msg.MsgInfo.ESop = CESEnum_IMesop.esopFw;
        msg.MsgInfo.Body = item.NotifyId.ToString();
        cIMA.SendMsgNotify(this.st, msg);
    }

    /// <summary>
    /// 发送待办通知
    /// </summary>
    /// <returns></returns>
    public bool SendFWNotify()
    {
        this.ClearErr();

        // Sending is left to xt.Notify, and its error text is copied to this object on failure.
        bool retVar = this.xt.Notify();
        if (!retVar)
        {
            this.SetErr(this.xt.ErrInfo);
        }
        return retVar;
    }
    
    #endregion 报表数据同步队列及相关
}
