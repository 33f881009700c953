/*
 * Writes, counts, pages, clears and exports rows of the ES_WebApiRequestLog table.
 * m_dicWebActionName turns each CESEnum_WebApiAction into the text stored in ActionName. AddLog
 * and GetLogCnt both go through it, so counts match rows only when both sides resolve to the same
 * text. GetAll builds a WHERE clause from a CESType_FilterWebApiRequestLog plus a sort clause,
 * then fetches one page. ClearLog deletes rows and records that it did so, and SaveLog writes
 * every row to a tab-separated UTF-8 file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObraVan;

/// <summary>
/// Both dates default to 1900-01-01, and GetAll treats a date as set only when it is later than
/// that. An empty likeStr means no text search.
/// </summary>
public class CESType_FilterWebApiRequestLog
{
    /// <summary>
    /// 日期不晚于1900-01-01时忽略日期条件
    /// </summary>
    public DateTime startDate = new DateTime(1900, 1, 1);
    /// <summary>
    /// GetAll treats endDate as a whole day and extends it to the end of that day.
    /// </summary>
    public DateTime endDate = new DateTime(1900, 1, 1);
    public string likeStr = "";
}

/// <summary>
/// Holds the same seven values that Init_ declares as columns of ES_WebApiRequestLog.
/// </summary>
public class ESWebApiRequestLog
{
    /// <summary>
    /// 备注
    /// </summary>
    public string Hint { get; set; }
    /// <summary>
    /// 请求api后的错误码
    /// </summary>
    public int ErrCode { get; set; }
    /// <summary>
    /// 请求api后的错误内容
    /// </summary>
    public string ErrMsg { get; set; }
    /// <summary>
    /// 请求api的名称
    /// </summary>
    public string ActionName { get; set; }
    /// <summary>
    /// 请求时间
    /// </summary>
    public DateTime RequestTime { get; set; }
    /// <summary>
    /// 使用WebApi的应用程序的唯一编码
    /// </summary>
    public string AppKey { get; set; }
    /// <summary>
    /// 请求来源的IP地址
    /// </summary>
    public string FromIp { get; set; }
}

public class ESWebApiRequestLogRepo : BOSet
{
    protected override void Init_()
    {
        // Defines the table's columns; their lengths, such as 500 for ErrMsg, are limits that
        // AddLog has to respect.
        this.SetMainTable("ES_WebApiRequestLog", "", "", "", "RequestTime", "");
        this.AddFldInMain("Hint", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ErrCode", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ErrCode), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ErrMsg", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ActionName", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ActionName), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("RequestTime", ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_RequestTime), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("AppKey", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FromIp", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_FromIp), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // Hint is the alternate key; AddLog inserts without checking it first.
        this.MainTable.AddAk("Hint");
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Looking up an action that has no entry throws KeyNotFoundException. AddLog catches it and
    /// returns false; GetLogCnt does not catch it.
    /// </summary>
    private Dictionary<CESEnum_WebApiAction, string> m_dicWebActionName = new Dictionary<CESEnum_WebApiAction,string> 
    { 
        {CESEnum_WebApiAction.getToken,em.gby("R85833", "获取access_token")},
        {CESEnum_WebApiAction.getReportData,em.gby("R85834", "获取模板数据")},
        
        {CESEnum_WebApiAction.newCase,em.gby("R85836", "批量新建表单")},
        {CESEnum_WebApiAction.deleteCase,em.gby("R85837", "批量删除表单")},
        {CESEnum_WebApiAction.updateCase,em.gby("R85838", "批量修改表单")},
        {CESEnum_WebApiAction.newCaseByXl,em.gby("R85839", "新建表单")},
        {CESEnum_WebApiAction.getToDoList,em.gby("R85840", "查询待办列表")},
        {CESEnum_WebApiAction.getToDoListByLoginName,em.gby("R85841", "按登录名查询待办事项列表")},
        {CESEnum_WebApiAction.getCanNewCaseTmpListByLoginName,em.gby("R85842", "查询某用户可新建表单的模板名称列表")},
        
        {CESEnum_WebApiAction.addUser,em.gby("R85843", "添加用户")},
        {CESEnum_WebApiAction.updateUser,em.gby("R85844", "更新用户")},
        {CESEnum_WebApiAction.deleteUser,em.gby("R85845", "删除用户")},
        {CESEnum_WebApiAction.disableUser,em.gby("R85846", "停用用户")},
        {CESEnum_WebApiAction.enableUser,em.gby("R85847", "启用用户")},
        
        {CESEnum_WebApiAction.getQryData,em.gby("R85848", "获取自定义查询数据")},
        {CESEnum_WebApiAction.accountVerify,em.gby("R85849", "用户验证")}
    };

    public ESWebApiRequestLogRepo()
    {
        Init_();
    }

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // Public wrapper that passes the same arguments to the base Connect.
        base.Connect(st, otherDB, localDbKey);
    }

    public void JoinTrans(IDBAccessor dba)
    {
        // Lets this repository work inside another accessor's or operator's transaction through
        // the base JoinTrans.
        base.JoinTrans(dba);
    }

    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
    }

    /// <summary>
    /// 获取WebApi请求成功的统计日志
    /// </summary>
    /// <param name="appKey"></param>
    /// <param name="action"></param>
    /// <param name="startTime"></param>
    /// <param name="endTime"></param>
    /// <returns></returns>
    public int GetLogCnt(string appKey, CESEnum_WebApiAction action, DateTime startTime, DateTime endTime)
    {
        //防止gettodaystr在不同的日期分隔符时，在where条件中查询不正确
        System.Globalization.DateTimeFormatInfo dateFormat = new System.Globalization.DateTimeFormatInfo();
        // In a custom format, ':' is replaced by the culture's time separator, so fixing it to ':'
        // keeps the SQL text the same whatever the thread culture.
        dateFormat.TimeSeparator = ":";

        // Counts only successful rows (ErrCode 0) for one app and one action. BETWEEN includes
        // both bounds.
        string strSql = "select count(1) from ES_WebApiRequestLog where AppKey = ? and ErrCode = 0 and ActionName = ? and RequestTime between '{0}' and '{1}'";
        strSql = string.Format(strSql, startTime.ToString("yyyy-MM-dd HH:mm:ss", dateFormat), endTime.ToString("yyyy-MM-dd HH:mm:ss", dateFormat));
        cESParams parms = new cESParams();
        DBHelper.SetCol(ref parms, "AppKey", appKey, ESDataTypes.Str, false, null, false, -1);
        DBHelper.SetCol(ref parms, "ActionName", m_dicWebActionName[action], ESDataTypes.Str, false, null, false, -1);
        IESRecordset oRs = this.dba.ExecQuery(strSql, parms);
        // The single count value is read as an int from the first column.
        return oRs.get_fieldsInt(0);
    }

    /// <summary>
    /// 获取WebApi请求日志
    /// </summary>
    public IESRecordset GetAll(CESType_FilterWebApiRequestLog filter, ref int rowCount, int pageSize = 0, int pageNo = 0, string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, bool useDisp = true)
    {
        // Builds the column list, the WHERE clause and the ORDER BY, then asks
        // SqlHelper.GetOnePage for one page. pageNo and rowCount are passed by reference to that
        // call.
        IESRecordset oRs = new IESRecordset();
        string QueryColumn = "";

        string Table = "";
        // This must equal the default in CESType_FilterWebApiRequestLog, or unset dates would be
        // treated as real limits.
        DateTime nullDate = new DateTime(1900, 1, 1);//这个初始化值，与实体类定义的要一样
        string strWhere = "";
        System.Globalization.DateTimeFormatInfo dateFormat = new System.Globalization.DateTimeFormatInfo();
        dateFormat.TimeSeparator = ":";
        
        // Selects the seven listed columns, under display names when useDisp is true.
        QueryColumn = this.MainTable.FldNames(EnumFldPrefix.NoPrefix, true, false, false, false, "RequestTime,ActionName,ErrCode,ErrMsg,Hint,AppKey,FromIp", useDisp, false, false, false, false, true);

        Table = "ES_WebApiRequestLog";//主表
        strWhere = "";
        //请求时间
        if (filter.startDate > nullDate)
        {
            // With both dates set, the upper bound is endDate plus one day minus 1 ms. From
            // midnight that is 23:59:59.999, written as 23:59:59 because the format stops at
            // seconds. If endDate is earlier than startDate, only the lower bound is used.
            if (filter.endDate >= filter.startDate)
            {
                Pubfunc.f_appItemToList("RequestTime between '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", dateFormat) + "' and '" + filter.endDate.AddDays(1).AddMilliseconds(-1).ToString("yyyy-MM-dd HH:mm:ss", dateFormat) + "'", ref strWhere, " and ", true);
            }
            else
            {
                Pubfunc.f_appItemToList("RequestTime >= '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", dateFormat) + "'", ref strWhere, " and ", true);
            }
        }
        else if (filter.endDate > nullDate)
        {
            // With only an end date, rows are kept before midnight of the following day.
            Pubfunc.f_appItemToList("RequestTime < '" + filter.endDate.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", dateFormat) + "'", ref strWhere, " and ", true);
        }

        if (!string.IsNullOrEmpty(filter.likeStr))
        {
            string strTemp = "";
            // Single quotes are doubled so the text stays inside the N'…' literals below.
            string likeStr = filter.likeStr.Replace("'", "''");
            // The search text may match any of six columns, ErrCode included, so the conditions
            // are joined with OR.
            Pubfunc.f_appItemToList("ActionName like N'%" + likeStr + "%'", ref strTemp, " or ", true);
            Pubfunc.f_appItemToList("ErrCode like N'%" + likeStr + "%'", ref strTemp, " or ", true);
            Pubfunc.f_appItemToList("ErrMsg like N'%" + likeStr + "%'", ref strTemp, " or ", true);
            Pubfunc.f_appItemToList("Hint like N'%" + likeStr + "%'", ref strTemp, " or ", true);
            Pubfunc.f_appItemToList("AppKey like N'%" + likeStr + "%'", ref strTemp, " or ", true);
            Pubfunc.f_appItemToList("FromIp like N'%" + likeStr + "%'", ref strTemp, " or ", true);

            // The date part is wrapped in parentheses and combined with the parenthesized OR group
            // by AND.
            if (!string.IsNullOrEmpty(strWhere))
            {
                strWhere = "(" + strWhere + ")";
                strWhere = strWhere + " and (" + strTemp + ")";
            }
            else
            {
                strWhere = "(" + strTemp + ")";
            }
        }

        //排序
        string strOrder = SqlHelper.AddSquareBrackets(this.MainTable.Flds["RequestTime".ToLower()].FldNameDisp, default(DBMSTypes)) + " desc";
        // The default order is newest first. It uses the alias instead of the display name when
        // useDisp is false, matching the names QueryColumn produces.
        if (!useDisp)
        {
            strOrder = SqlHelper.AddSquareBrackets(this.MainTable.Flds["RequestTime".ToLower()].FldAlias, default(DBMSTypes)) + " desc";
        }
        // A sortName is used only when it names a known field, matched in lower case. Otherwise
        // the default order stays. The order is ascending unless eOrderByDesc is given.
        if (!string.IsNullOrEmpty(sortName) && this.MainTable.Flds.ContainsKey(sortName.ToLower()))
        {
            strOrder = SqlHelper.AddSquareBrackets(this.MainTable.Flds[sortName.ToLower()].FldNameDisp, default(DBMSTypes));
            if (!useDisp)
            {
                strOrder = SqlHelper.AddSquareBrackets(this.MainTable.Flds[sortName.ToLower()].FldAlias, default(DBMSTypes));
            }
            if (sortType == CESEnum_OrdType.eOrderByDesc)
            {
                strOrder += " desc";
            }
        }

        int vRecordsAffected = 0;
        oRs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref vRecordsAffected, ref rowCount, QueryColumn, Table, strWhere, strOrder, null, st.dbMajorVersion, false, false);
        // A null page means GetOnePage failed, and the accessor's error text is copied before null
        // is returned.
        if (oRs == null)
        {
            this.SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed, "");
        }

        return oRs;
    }

    public bool AddLog(string hint, int errCode, string errMsg, CESEnum_WebApiAction action, DateTime requestTime, string appKey, string fromIp)
    {
        // Earlier errors are cleared so that a false result reflects only this call.
        ClearErr();

        try
        {
            string sqlexec = "insert into ES_WebApiRequestLog(Hint,ErrCode,ErrMsg,ActionName,RequestTime,AppKey,FromIp) values (?,?,?,?,?,?,?)";

            cESParams parms = new cESParams();
            DBHelper.SetCol(ref parms, "Hint", hint, ESDataTypes.Str, false, null, false, -1);
            DBHelper.SetCol(ref parms, "ErrCode", errCode, ESDataTypes.Int, false, null, false, -1);
            // Trimmed to 500 characters to fit the ErrMsg column. A null errMsg throws here and
            // ends up as false.
            DBHelper.SetCol(ref parms, "ErrMsg", (errMsg.Length > 500 ? errMsg.Substring(0, 500) : errMsg), ESDataTypes.Str, false, null, false, -1);
            DBHelper.SetCol(ref parms, "ActionName", m_dicWebActionName[action], ESDataTypes.Str, false, null, false, -1);
            DBHelper.SetCol(ref parms, "RequestTime", requestTime, ESDataTypes.DateTime, false, null, false, -1);
            DBHelper.SetCol(ref parms, "AppKey", appKey, ESDataTypes.Str, false, null, false, -1);
            DBHelper.SetCol(ref parms, "FromIp", fromIp, ESDataTypes.Str, false, null, false, -1);

            // The insert runs on this.dba, and its CommitTrans is called directly afterwards.
            this.dba.ExecSql(ref sqlexec, parms);

            bool blnRet = this.dba.CommitTrans();

            if (!blnRet)
            {
                this.SetErr(this.dba.errDescription, CESEnum_ErrType.Customed, "");
            }

            return blnRet;
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// 清除所有日志
    /// </summary>
    public bool ClearLog()
    {
        // The filter removes only rows whose Hint is not empty. After a successful delete, an
        // operation log entry is written through DBHelper.LogAction.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("Hint", "", "<>");

        bool blnRet = this.Delete(true, true, true);
        if (blnRet)
        {
            //下面是记录清除日志的日志
            DBHelper.LogAction(this.st, em.gby("R85835", "清除WebApi请求日志"), em.gby("R85835", "清除WebApi请求日志"), "", "", "", CESEnum_LogType.UserOperation);
        }
        return blnRet;
    }

    /// <summary>
    /// 保存log记录到指定文件中
    /// </summary>
    /// <param name="vBakFile"></param>
    /// <returns></returns>
    public bool SaveLog(string vBakFile)
    {
        this.ClearValuesAndFilter();
        IESRecordset oRs = null;
        try
        {
            // Reads every row. A null recordset is passed to ThrowError with the table's error
            // information.
            oRs = this.MainTable.GetRs(false);
            if (oRs == null)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            // With no rows the method returns true, and no file is created or changed.
            if (oRs.eof)
            {
                return true;
            }

            // false means an existing file is overwritten; the text is written as UTF-8.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(vBakFile, false, System.Text.Encoding.UTF8);
            StringBuilder sbout = new StringBuilder();
            // The header has seven column titles, each followed by a tab, so it ends with a tab
            // that data lines do not have.
            sbout.Append(this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_RequestTime) + "\t");
            sbout.Append(this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ActionName) + "\t");
            sbout.Append(this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_ErrCode) + "\t");
            sbout.Append(this.GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg) + "\t");
            sbout.Append("Hint\t");
            sbout.Append("AppKey\t");
            sbout.Append(this.GetDisplayName(Enum_DispName.ES_WebApiRequestLog_FromIp) + "\t");
            sw.WriteLine(sbout.ToString());

            string strLine = "";
            while (!oRs.eof)
            {
                // RequestTime is read as a raw value and turned into text with ToString, so its
                // format follows the local culture; a null becomes an empty string.
                strLine = (oRs.get_fields("RequestTime") ?? "").ToString();//datetime类型的值会因本地语言配置不同而不相同，所以先用控制台读出来
                strLine += "\t";
                strLine += oRs.get_fieldsText("ActionName");
                strLine += "\t";
                strLine += oRs.get_fieldsInt("ErrCode").ToString();
                strLine += "\t";
                strLine += oRs.get_fieldsText("ErrMsg");
                strLine += "\t";
                strLine += oRs.get_fieldsText("Hint");
                strLine += "\t";
                strLine += oRs.get_fieldsText("AppKey");
                strLine += "\t";
                strLine += oRs.get_fieldsText("FromIp");

                sw.WriteLine(strLine);
                oRs.MoveNext();
            }

            sw.Close();
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr(53702, ex.Message);
            return false;
        }
        finally
        {
            // The using block disposes the recordset on every exit path, including returns and
            // exceptions; a null oRs is allowed there.
            using (oRs) { }
        }
    }
}
