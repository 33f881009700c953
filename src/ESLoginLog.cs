/*
 * Records and queries user login events in the ES_LoginLog table and its ES_v_LoginLog view.
 * ESLoginLog holds one event. ESLoginLogRepo, built on BOSet, declares the table's fields in
 * Init_. Add copies an ESLoginLog into the main table through setModify_ and inserts it inside a
 * transaction. GetAll turns a CESType_FilterLoginLog into a SQL where clause and sort order and
 * fetches one page from the view, and SaveSearchLogResult writes that result to a tab-separated
 * file. ClearLog deletes the rows with a non-empty LogId, and SaveLog dumps the whole main table
 * to a UTF-8 text file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ObraVan;

/// <summary>
/// Carries the values of one login event; Add fills one and hands it to setModify_, which copies
/// most of its properties into the repository's main table.
/// </summary>
public class ESLoginLog
{
    private string loginId;
    public string LogId
    {
        get { return loginId; }
        set { loginId = value; }
    }

    /// <summary>
    /// setModify_ does not copy this value; it stamps OpTime with the current time instead.
    /// </summary>
    private DateTime opTime;
    public DateTime OpTime
    {
        get { return opTime; }
        set { opTime = value; }
    }

    private int userId;
    public int UserId
    {
        get { return userId; }
        set { userId = value; }
    }

    /// <summary>
    /// setModify_ never writes UserName, StateDesc or LoginTypeDesc; the repository reads them back
    /// from the ES_v_LoginLog view.
    /// </summary>
    private string userName;
    public string UserName
    {
        get { return userName; }
        set { userName = value; }
    }

    private string userLogin;
    public string UserLogin
    {
        get { return userLogin; }
        set { userLogin = value; }
    }

    private string computer;
    public string Computer
    {
        get { return computer; }
        set { computer = value; }
    }

    private string ip;
    public string Ip
    {
        get { return ip; }
        set { ip = value; }
    }

    /// <summary>
    /// Stored as an integer; its readable text comes back as StateDesc in queries.
    /// </summary>
    private int state;
    public int State
    {
        get { return state; }
        set { state = value; }
    }

    private string stateDesc;
    public string StateDesc
    {
        get { return stateDesc; }
        set { stateDesc = value; }
    }

    private string errMsg;
    public string ErrMsg
    {
        get { return errMsg; }
        set { errMsg = value; }
    }

    /// <summary>
    /// Written to the table as its integer value.
    /// </summary>
    private CESEnum_LoginType loginType;
    public CESEnum_LoginType LoginType
    {
        get { return loginType; }
        set { loginType = value; }
    }

    private string loginTypeDesc;
    public string LoginTypeDesc
    {
        get { return loginTypeDesc; }
        set { loginTypeDesc = value; }
    }

    public ESLoginLog()
    {

    }
}//end public class ESLoginLog


/// <summary>
/// EsLoginLog的过滤条件
/// </summary>
public class CESType_FilterLoginLog
{
    // 日志起始时间
    public DateTime startDate = (new DateTime(1900, 1, 1));
    // 日志截止时间
    public DateTime endDate = (new DateTime(1900, 1, 1));
    // like模糊查询字符串
    public string likeStr = "";
    // 日志用户ID列表，多个ID之间用逗号分隔
    public string userIds = "";
    // 日志用户人员集合ID列表，多个ID之间用逗号分隔
    public string deptIds = "";
}

/// <summary>
/// Keeps field values and filters in MainTable between calls, so each operation first clears values
/// or filters before it starts.
/// </summary>
public class ESLoginLogRepo : BOSet
{
    public ESLoginLogRepo()
        : base()
    {
        // The field definitions must exist before any other method touches MainTable.
        this.Init_();
    }

    protected override void Init_()
    {
        // Writes go to ES_LoginLog, while ES_v_LoginLog supplies the extra columns that queries
        // read.
        SetMainTable("ES_LoginLog", "ES_v_LoginLog", GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // LogId is tied to the SysIdLogId sequence, the same one Add draws new ids from.
        base.AddFldInMain("LogId", ESDataTypes.String, "", "", 0, true, CESEnum_SysId.SysIdLogId, false);

        base.AddFldInMain("OpTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_Log_OpTime));
        base.AddFldInMain("UserId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        base.AddFldInMain("UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_LoginLog_UserLogin), "", 50);
        base.AddFldInMain("Computer", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_Log_Computer), "", 50);
        base.AddFldInMain("Ip", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_Log_Ip), "", 100);//IP地址
        base.AddFldInMain("LoginType", ESDataTypes.Int);
        // The four fields passed true as the last argument (LoginTypeDesc, StateDesc, DeptId,
        // UserName) are never written by setModify_; GetAll reads or filters them through the
        // view.
        base.AddFldInMain("LoginTypeDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc), "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("State", ESDataTypes.Int);
        base.AddFldInMain("StateDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_LoginLog_StateDesc), "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("ErrMsg", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg), "", 500);

        base.AddFldInMain("DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UserName), "", 500, false, CESEnum_SysId.none, true);
    }

    /// <summary>
    /// Left empty; Add fills the main table directly through setModify_.
    /// </summary>
    protected override void GetBO_()
    {

    }

    protected override void SetBO_()
    {

    }

    /// <summary>
    /// Clears earlier values first, so each call describes exactly one new row at record vRecNo.
    /// </summary>
    private void setModify_(ESLoginLog vBo_Object, int vRecNo = 0)
    {
        this.ClearValues();
        // With the default vRecNo of 0, LogId here and the fields below all land on record 0.
        MainTable.SetFldValue("LogId", vBo_Object.LogId, 0);
        // The event time is taken when the row is built, and the object's OpTime is ignored.
        MainTable.SetFldValueCurrentTime("OpTime", vRecNo);
        MainTable.SetFldValue("UserId", vBo_Object.UserId, vRecNo);
        MainTable.SetFldValue("UserLogin", vBo_Object.UserLogin, vRecNo);
        MainTable.SetFldValue("Computer", vBo_Object.Computer, vRecNo);
        MainTable.SetFldValue("Ip", vBo_Object.Ip, vRecNo);
        MainTable.SetFldValue("LoginType", (int)vBo_Object.LoginType, vRecNo);
        MainTable.SetFldValue("State", vBo_Object.State, vRecNo);
        MainTable.SetFldValue("ErrMsg", vBo_Object.ErrMsg, vRecNo);
    }//end private void setModify_(ESLoginLog vBo_Object)

    /// <summary>
    /// 添加一级登录日志
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="userLogin"></param> 
    /// <param name="computer"></param> 
    /// <param name="ip"></param>
    /// <param name="loginType"></param>
    /// <param name="state"></param>
    /// <param name="errMsg"></param>
    public bool Add(int userId, string userLogin, string computer, string ip, CESEnum_LoginType loginType, int state, string errMsg = "")
    {
        // BeginTrans sets this flag and CommitTrans receives it by ref, so the finally block
        // passes EndTrans the current transaction state on every exit path, including the early
        // return and the catch.
        bool bTrans = false;

        try
        {
            // Draws one new id from the SysIdLogId sequence before the transaction begins.
            string loginId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLogId, 1);

            ESLoginLog cls = new ESLoginLog();
            cls.LogId = loginId;
            cls.UserId = userId;
            cls.UserLogin = userLogin;
            cls.Computer = computer;
            cls.Ip = ip;
            cls.LoginType = loginType;
            cls.State = state;
            cls.ErrMsg = errMsg;

            // MainTable is filled before the transaction opens; the insert itself happens in
            // Add(false).
            setModify_(cls);

            this.BeginTrans(ref bTrans);

            // Calls the base-class Add overload, not this method. On failure it returns without
            // committing, and the finally block ends the transaction.
            bool bRet = this.Add(false);
            if (!bRet)
            {
                return false;
            }

            bRet = this.CommitTrans(ref bTrans);

            return bRet;
        }
        catch (Exception ex)
        {
            // Exceptions are recorded on the repository rather than thrown, so callers must check
            // the false result.
            this.SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }

    }//end public bool Add(

    /// <summary>
    /// 将逗号分隔的ID列表整理为只含整数的列表
    /// </summary>
    private static string safeIdList_(string ids)
    {
        // Keeps only the pieces that parse as int after trimming and joins them with commas, so "
        // 3, x,5" becomes "3,5". If nothing parses it returns NULL, and the caller's "in (NULL)"
        // clause then matches no row instead of being empty.
        StringBuilder sb = new StringBuilder();
        foreach (string part in ids.Split(','))
        {
            int id;
            if (int.TryParse(part.Trim(), out id))
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                // Appends the parsed value rather than the raw text, so "007" is written as 7.
                sb.Append(id);
            }
        }
        return sb.Length > 0 ? sb.ToString() : "NULL";
    }

    /// <summary>
    /// 获取表中所有的行
    /// 前外提供一些查询过滤功能
    /// </summary>
    /// <param name="filter">filter是查询过滤的结构体</param>
    /// <param name="rowCount">行数</param>
    /// <param name="pageSize">每页行数</param>
    /// <param name="pageNo">页号</param>
    /// <param name="sortName">按某字段排序</param>
    /// <param name="sortType">按某方式排序</param> 
    /// <returns>IESRecordset的行集</returns>
    public ObraVan.IESRecordset GetAll(CESType_FilterLoginLog filter, ref int rowCount, int pageSize = 0, int pageNo = 0,
        string sortName = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone, bool useDisp = true)
    {
        ObraVan.IESRecordset rs = null;

        string fldNames = "";
        fldNames = "OpTime,UserName,UserLogin,LoginTypeDesc,Computer,Ip,StateDesc,ErrMsg";
        // Resolves the eight listed fields into the select list, using display names when useDisp
        // is true.
        fldNames = MainTable.FldNames(EnumFldPrefix.none, true, false, false, false, fldNames, useDisp, false);

        // The filter class defaults its dates to 1900-01-01 to mean "not set"; only later dates
        // count as set.
        DateTime cstDate1900 = new DateTime(1900, 1, 1);
        string fromTable = "ES_v_LoginLog";

        // In a custom format string ':' is replaced by the format info's time separator, so
        // pinning it keeps the SQL literal in HH:mm:ss form.
        System.Globalization.DateTimeFormatInfo fmt = new System.Globalization.DateTimeFormatInfo();
        fmt.TimeSeparator = ":";

        // 时间过滤
        string whereStr = "";
        // With a start date set, an end date that is not earlier gives a range up to one
        // millisecond before the next day; for an end date at midnight of day D, the bound prints
        // as D 23:59:59. Otherwise, including an unset end date, only the lower bound applies.
        if (filter.startDate > cstDate1900)
        {
            if (filter.endDate >= filter.startDate)
            {
                Pubfunc.f_appItemToList("OpTime between '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", fmt) + "' and '" + filter.endDate.AddDays(1).AddMilliseconds(-1).ToString("yyyy-MM-dd HH:mm:ss", fmt) + "'", ref whereStr, " and ", true);
            }
            else
            {
                Pubfunc.f_appItemToList("OpTime >= '" + filter.startDate.ToString("yyyy-MM-dd HH:mm:ss", fmt) + "'", ref whereStr, " and ", true);
            }
        }
        else if (filter.endDate > cstDate1900)
        {
            // With only an end date, rows before the start of the following day are kept, so the
            // whole end day is included.
            Pubfunc.f_appItemToList("OpTime < '" + filter.endDate.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", fmt) + "'", ref whereStr, " and ", true);
        }

        // 日志过滤
        if (!string.IsNullOrEmpty(filter.userIds))
        {
            // The sanitized list keeps only numbers; input with no valid number yields "in (NULL)"
            // and returns no rows.
            Pubfunc.f_appItemToList("UserId in (" + safeIdList_(filter.userIds) + ")", ref whereStr, " and ", true);
        }

        // like字符串过滤
        if (!string.IsNullOrEmpty(filter.likeStr))
        {
            // Doubling single quotes keeps the text inside the N'...' literal; a row matches if
            // the text appears anywhere in any of the seven columns.
            string likeStr = filter.likeStr.Replace("'", "''");
            string whereStrTemp = "";
            Pubfunc.f_appItemToList("UserName like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            Pubfunc.f_appItemToList("UserLogin like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            Pubfunc.f_appItemToList("LoginTypeDesc like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            Pubfunc.f_appItemToList("Computer like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            Pubfunc.f_appItemToList("Ip like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            Pubfunc.f_appItemToList("StateDesc like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            Pubfunc.f_appItemToList("ErrMsg like N'%" + likeStr + "%'", ref whereStrTemp, " or ", true);
            // The existing conditions are bracketed before the OR group is ANDed on, so the ORs
            // cannot bind to them; the dept filter below is then ANDed after both groups.
            if (!string.IsNullOrEmpty(whereStr))
            {
                whereStr = "(" + whereStr + ")";
                whereStr += " and (" + whereStrTemp + ")";
            }
            else
            {
                whereStr = "(" + whereStrTemp + ")";
            }
        }//end if (!string.IsNullOrEmpty(filter.likeStr))

        // 日志用户人员集合过滤
        if (!string.IsNullOrEmpty(filter.deptIds))
        {
            Pubfunc.f_appItemToList("DeptId in (" + safeIdList_(filter.deptIds) + ")", ref whereStr, " and ", true);
        }

        // Defaults to newest first by OpTime; useDisp picks the display name or the alias so the
        // sort column matches the select list.
        string sortFld = SqlHelper.AddSquareBrackets(MainTable.Flds["OpTime".ToLower()].FldNameDisp, DBMSTypes.SqlServer) + " desc";
        if (!useDisp)
        {
            sortFld = SqlHelper.AddSquareBrackets(MainTable.Flds["OpTime".ToLower()].FldAlias, DBMSTypes.SqlServer) + " desc";
        }
        // Field keys are lower case. An unknown sortName keeps the default sort, and a known one
        // sorts ascending unless sortType is eOrderByDesc.
        if (!string.IsNullOrEmpty(sortName) && MainTable.Flds.ContainsKey(sortName.ToLower()))
        {
            sortFld = SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldNameDisp, DBMSTypes.SqlServer);
            if (!useDisp)
            {
                sortFld = SqlHelper.AddSquareBrackets(MainTable.Flds[sortName.ToLower()].FldAlias, DBMSTypes.SqlServer);
            }
            if (sortType == CESEnum_OrdType.eOrderByDesc)
            {
                sortFld += " desc";
            }
        }

        int opRet = 0;
        // pageNo and rowCount come back by ref; SaveSearchLogResult loops over the returned
        // rowCount.
        rs = SqlHelper.GetOnePage(m_oDba, pageSize, ref pageNo, ref opRet, ref rowCount, fldNames, fromTable, whereStr, sortFld, null, st.dbMajorVersion, false, false);
        if (rs == null)
        {
            // A null recordset is not thrown; the database error text is stored and null is
            // returned.
            this.SetErr(m_oDba.errDescription);
        }
        return rs;
    }//end public ObraVan.IESRecordset GetAll(

    /// <summary>
    /// 清除日志
    /// </summary>
    /// <returns>
    /// true表示操作成功，false表示操作失败
    /// 调用过程此方法后，应检查ErrInfo是否有错误信息
    /// </returns>
    public bool ClearLog()
    {
        // Clearing first drops any filter left from an earlier call, so the LogId condition below
        // is the only one.
        this.ClearValuesAndFilter();
        // 清除时必须设置条件，否则会清除掉全部数据
        MainTable.SetFilter("LogId", "", "<>");
        bool bRet = this.Delete(true, true, true);

        if (bRet)
        {
            // An audit entry is written only after a successful delete.
            DBHelper.LogAction(st, em.GetText("R26705", "清除登录日志"), em.GetText("R26705", "清除登录日志"), "", "",
                                "", CESEnum_LogType.UserOperation);
        }

        return bRet;
    }//end public bool ClearLog()

    /// <summary>
    /// 将登录日志保存到指定文件
    /// 该方法不用来检测文件是否存在
    /// </summary>
    /// <param name="vBakFile">文件名（含路径）</param>
    public bool SaveLog(string vBakFile)
    {
        // Resets values and filters so that GetRs reads every row of the main table.
        ClearValuesAndFilter();
        IESRecordset ds = null;
        try
        {
            ds = MainTable.GetRs();
            if (ds == null)
            {
                ThrowError(MainTable.ErrInfo);
            }
            // An empty table returns true without creating or touching the file.
            if (ds.eof == true)
            {
                return true;
            }

            // 新建一个文本文件
            TextWriter objTextWriter = new StreamWriter(vBakFile, false, System.Text.Encoding.UTF8);
            // 写文件头
            StringBuilder sbLine = new StringBuilder();
            // Each header cell ends with a tab, so the header line has a trailing tab that data
            // rows lack.
            sbLine.Append(GetDisplayName(Enum_DispName.ES_Log_OpTime) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_User_UserName) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_LoginLog_UserLogin) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_Log_Computer) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_Log_Ip) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_LoginLog_StateDesc) + "\t");
            sbLine.Append(GetDisplayName(Enum_DispName.ES_LoginLog_ErrMsg) + "\t");

            objTextWriter.WriteLine(sbLine.ToString());

            string strTmp = "";
            while (ds.eof == false)
            {
                // OpTime is written with its raw value's ToString, so its format follows the
                // current culture; a null value becomes an empty cell.
                strTmp = ds.get_fields("OpTime") == null ? "" : (ds.get_fields("OpTime").ToString());
                strTmp += "\t";
                strTmp += ds.get_fieldsText("UserName");
                strTmp += "\t";
                strTmp += ds.get_fieldsText("UserLogin");
                strTmp += "\t";
                strTmp += ds.get_fieldsText("LoginTypeDesc");
                strTmp += "\t";
                strTmp += ds.get_fieldsText("Computer");
                strTmp += "\t";
                strTmp += ds.get_fieldsText("Ip");
                strTmp += "\t";
                strTmp += ds.get_fieldsText("StateDesc");
                strTmp += "\t";
                strTmp += ds.get_fieldsText("ErrMsg");

                objTextWriter.WriteLine(strTmp);
                ds.MoveNext();
            }// end while (ds.eof == false)

            objTextWriter.Close();

            return true;
        }//end try
        catch (Exception ex)
        {            
            // Any exception inside the try, including one from creating the file, is reported
            // under code 53702 and returns false.
            this.SetErr(53702, ex.Message);
            return false;
        }//end catch (Exception ex)
        finally
        {
            // The recordset is disposed whether the export returned early, finished or failed.
            if (ds != null)
            {
                ds.Dispose();
            }
        }//end finally       

    }//end public bool SaveLog(string vBakFile)

    /// <summary>
    /// Writes the rows that GetAll returns for the filter as tab-separated text, with a header line
    /// first.
    /// </summary>
    public bool SaveSearchLogResult(CESType_FilterLoginLog filter, string fileName)
    {
        // FileMode.Create replaces an existing file. This call is outside the try, so a failure to
        // open propagates to the caller instead of returning false.
        FileStream fStream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
        StreamWriter sWriter = new StreamWriter(fStream);
        try
        {
            int rowCount = 0;
            int rowNo = 0;
            int fieldNo = 0;
            StringBuilder tempStr = new StringBuilder();

            // The default pageSize of 0 is passed through to GetOnePage, and the row count it
            // reports drives the loop below.
            IESRecordset rs = this.GetAll(filter, ref rowCount);

            // Here rowNo counts columns; each header cell is the recordset's field name followed
            // by a tab.
            for (rowNo = 0; rowNo < rs.fieldCount; rowNo++)
            {
                tempStr.Append(rs.get_fieldName(rowNo) + "\t");
            }
            sWriter.WriteLine(tempStr.ToString());

            for (rowNo = 0; rowNo < rowCount; rowNo++)
            {
                tempStr.Length = 0;
                for (fieldNo = 0; fieldNo < rs.fieldCount; fieldNo++)
                {
                    // Only String and DateTime columns are written; a column of any other type is
                    // skipped and gets no tab.
                    if (rs.get_fieldType(fieldNo) == ESDataTypes.String)
                    {
                        tempStr.Append((rs.get_fieldsText(fieldNo)) + "\t");
                    }
                    else if (rs.get_fieldType(fieldNo) == ESDataTypes.DateTime)
                    {
                        tempStr.Append(rs.get_fields(fieldNo).ToString() + "\t");
                    }
                }
                sWriter.WriteLine(tempStr.ToString());


                rs.MoveNext();
            }

            sWriter.Flush();

            return true;
        }//end try
        catch (Exception ex)
        {
            this.SetErr(ex.Message);
            return false;
        }//end catch (Exception ex)
        finally
        {
            // The writer and the stream are closed in the finally block whether the export
            // succeeded or not.
            sWriter.Close();
            fStream.Close();
            sWriter.Dispose();
            fStream.Dispose();
        }//end finally
    }//end public bool SaveSearchLogResult()

}//end  public class ESLoginLogRepo : BOSet
