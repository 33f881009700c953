/*
 * Queues outgoing instant messages in the ESSystem tables ES_ImQ and ES_ImQ_bak, and offers
 * queueing, paged searching, text export, deletion, clearing and re-sending over them. Push writes
 * a row through MainTable and can add a second app-targeted copy when app accounts exist for the
 * message's AppId. GetAll and Delete(imIds, state) read or delete in ES_ImQ when the state is ok
 * and in ES_ImQ_bak otherwise. SendAgain moves selected ES_ImQ_bak rows back into ES_ImQ with a
 * fresh SendTime, and SendNow restamps SendTime on ES_ImQ rows. MainTable and SubTable carry
 * filters and values between calls, so each public method clears or resets them before setting its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ObraVan;
using System.IO;
using System.Collections.Concurrent;
using System.Reflection;

/// <summary>
/// Both tables are declared with matching columns in Init_, so the same field lists work against
/// either table.
/// </summary>
public class ESImQ : BOSet
{
    public ESImQ()
    {
        this.Init_();
    }

    /// <summary>
    /// Always connects to the ESSystem database, whatever is passed in otherDB and localDbKey.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem");
    }

    protected override void Init_()
    {
        // Builds an SQL CASE expression that turns the numeric SourceType codes 0 to 4 and 20 to
        // 22 into texts from em.gby, each passed through SqlHelper.gbp; any other code yields an
        // empty string. For example, a row with SourceType 21 shows the text from em.gby(63017).
        // The expression is handed to the SourceType field of both tables.
        string FldTypeChoice = "case SourceType when 0 then '" + SqlHelper.gbp(em.gby(63010)) + "'";
        FldTypeChoice += " when 1 then '" + SqlHelper.gbp(em.gby(63011)) + "'";
        FldTypeChoice += " when 2 then '" + SqlHelper.gbp(em.gby(63012)) + "'";
        FldTypeChoice += " when 3 then '" + SqlHelper.gbp(em.gby(63013)) + "'";
        FldTypeChoice += " when 4 then '" + SqlHelper.gbp(em.gby(63014)) + "'";
        FldTypeChoice += " when 20 then '" + SqlHelper.gbp(em.gby(63016)) + "'";
        FldTypeChoice += " when 21 then '" + SqlHelper.gbp(em.gby(63017)) + "'";
        FldTypeChoice += " when 22 then '" + SqlHelper.gbp(em.gby(63018)) + "'";
        FldTypeChoice += " else '' end";

        // The same kind of CASE expression for Target, covering only codes 0 and 1.
        string FldTarget = "case Target when 0 then '" + SqlHelper.gbp(em.gby(63008)) + "'";
        FldTarget += " when 1 then '" + SqlHelper.gbp(em.gby(63009)) + "'";
        FldTarget += " else '' end";

        this.SetMainTable("ES_ImQ", "ES_v_ImQ", "", "", "", "ESSystem");
        this.AddFldInMain("CreTime", ESDataTypes.cdtDateTime, GetDisplayName(Enum_DispName.ES_ImQ_CreTime));
        this.AddFldInMain("UserId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("TaskId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("AppId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("ImBody", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_ImBody));
        this.AddFldInMain("UserName", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_UserName), "", 300);
        this.AddFldInMain("UserLogin", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("SendTime", ESDataTypes.cdtDateTime, GetDisplayName(Enum_DispName.ES_ImQ_SendTime));
        this.AddFldInMain("SourceType", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_ImQ_SourceType), "", 0, false, CESEnum_SysId.none, false, FldTypeChoice);
        this.AddFldInMain("SourceId", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("State", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("ErrDesc", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_ErrDesc));
        this.AddFldInMain("Target", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_ImQ_Target), "", 0, false, CESEnum_SysId.none, false, FldTarget);
        this.AddFldInMain("FromDisp", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 300);
        // ImId is the column that Delete(imIds, state), SendAgain and SendNow filter on; its flag
        // arguments differ from those of the other fields.
        this.AddFldInMain("ImId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, true);

        // AppName is only put into GetAll's field list when no appId is given.
        this.AddFldInMain("AppName", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_AppName), "", 200, false, CESEnum_SysId.none, true);

        // The backup table is registered as a one-to-many sub table with save action none, and its
        // field list mirrors the main table.
        this.AddSubTable("ES_ImQ_bak", "ES_v_ImQ_bak", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
        this.AddFldInSub("ES_ImQ_bak", "CreTime", ESDataTypes.cdtDateTime, GetDisplayName(Enum_DispName.ES_ImQ_CreTime), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "UserId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "TaskId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "AppId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "ImBody", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_ImBody), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "UserName", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_UserName), "", 300, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "UserLogin", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "SendTime", ESDataTypes.cdtDateTime, GetDisplayName(Enum_DispName.ES_ImQ_SendTime), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "SourceType", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_ImQ_SourceType), "", 0, false, CESEnum_SysId.none, false, FldTypeChoice, true);
        this.AddFldInSub("ES_ImQ_bak", "SourceId", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "State", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "ErrDesc", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_ErrDesc), "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImQ_bak", "Target", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_ImQ_Target), "", 0, false, CESEnum_SysId.none, false, FldTarget, true);
        this.AddFldInSub("ES_ImQ_bak", "FromDisp", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 300, false, CESEnum_SysId.none, false, "", true);

        this.AddFldInSub("ES_ImQ_bak", "AppName", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_ImQ_AppName), "", 200, false, CESEnum_SysId.none, true, "", true);
        this.AddFldInSub("ES_ImQ_bak", "ImId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, true);

    }

    /// <summary>
    /// Writes one row built from im; with commit true it begins and commits its own transaction,
    /// otherwise it leaves transaction handling to the caller.
    /// </summary>
    public void Push(CESType_Im im, bool withApp = true, bool commit = false)
    {
        bool aTrans = false;
        try
        {
            if (commit)
                this.BeginTrans(ref aTrans);

            //---- 推送消息
            BOTable bo = this.MainTable;
            bo.SetFldValue("CreTime", im.CreTime);
            bo.SetFldValue("UserId", im.UserId);
            bo.SetFldValue("TaskId", im.TaskId);
            bo.SetFldValue("AppId", im.AppId);
            bo.SetFldValue("ImBody", im.ImBody);
            bo.SetFldValue("UserName", im.UserName);
            bo.SetFldValue("UserLogin", im.UserLogin);
            bo.SetFldValue("SendTime", im.SendTime);
            // GetHashCode on these enums gives their integer value, which is the code the CASE
            // expressions of Init_ map to text.
            bo.SetFldValue("SourceType", im.SourceType.GetHashCode());
            bo.SetFldValue("SourceId", im.SourceId);

            bo.SetFldValue("State", im.State.GetHashCode());
            bo.SetFldValue("ErrDesc", im.ErrDesc);
            bo.SetFldValue("Target", im.Target.GetHashCode());
            bo.SetFldValue("FromDisp", im.FromDisp);

            // The insert happens before the app check, so the original row is written even when an
            // app copy follows.
            bo.Add2DB();

            //---- 检查是否有app对接的用户
            if (withApp && this.st.loginInfo.feature >= 3)
            {
                // The app copy is only considered when withApp is true and the login feature level
                // is 3 or higher.
                List<WxApp_> wxApps = null;
                List<DingApp_> dingApps = null;

                WxAppRepository wxrepo = new WxAppRepository();
                wxrepo.Connect(this.st);

                wxApps = wxrepo.GetAll(im.AppId);
                if (wxApps.Count == 0)
                {
                    // DingAppRepository is only queried when WxAppRepository finds nothing for the
                    // AppId, so dingApps stays null otherwise; the test below allows for that.
                    DingAppRepository dgrepo = new DingAppRepository();
                    dgrepo.Connect(this.st);
                    dingApps = dgrepo.GetAll(im.AppId);
                }

                if ((wxApps != null && wxApps.Count > 0) || (dingApps != null && dingApps.Count > 0))
                {
                    // Changes Target on the caller's own im object and pushes it again with
                    // withApp false, so the nested call adds one more row and never recurses
                    // further.
                    im.Target = CESEnum_ImQTarget.app;
                    this.Push(im, false, commit);
                }
            }

            if (commit)
                this.CommitTrans(ref aTrans);
        }
        catch (Exception)
        {
        }
        finally
        {
            // aTrans stays false unless BeginTrans set it, and it reaches EndTrans on every exit
            // path.
            EndTrans(aTrans);
        }
    }

    //----------------------------------------------------------
    public bool Delete(int appId, string sourceIds)
    {
        bool aTrans = false;
        try
        {
            // Clears filters left by earlier calls so that only the SourceId list and AppId below
            // limit what is deleted.
            this.ClearFilter();
            this.MainTable.SetFilterIn("SourceId", sourceIds, false);
            this.MainTable.SetFilter("AppId", appId);
            this.BeginTrans(ref aTrans);
            // On failure the method returns false before CommitTrans, and EndTrans still runs in
            // finally.
            if (!this.Delete(true, true, true))
                return false;
            return this.CommitTrans(ref aTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESImQ.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(aTrans);
        }
    }
    //-----------------------------------------
    public IESRecordset GetAll(CESType_ImFilter filter, ref int rowCount,
        int appId = 0, int pageSize = 0, int pageNo = 0, string sortName = "", int sortType = 0)
    {
        //--- showFlds 是接口传输所需字段名，而不是数据表字段名
        BOTable bo;
        // The table follows the requested state: ok reads ES_ImQ, every other state reads
        // ES_ImQ_bak, and State is filtered on that table as well.
        if (filter.State == CESEnum_ImQSendState.ok)
            bo = this.MainTable;
        else
            bo = SubTable("ES_ImQ_bak");

        bo.SetFilter("State", filter.State.GetHashCode());

        // An appId of 0 means no AppId filter, so rows of all apps are listed.
        if (appId != 0)
            bo.SetFilter("AppId", appId);

        if (filter.Target != CESEnum_ImQTarget.all)
            bo.SetFilter("Target", filter.Target.GetHashCode());

        // Dates not after this date count as unset. With a start on day 1 and an end on day 5, the
        // filter is between day 1 and day 6, so times during day 5 are included.
        DateTime builtInDate = new DateTime(1900, 1, 1);
        if (filter.StartDate > builtInDate || filter.EndDate > builtInDate)
        {
            if (filter.StartDate > builtInDate)
            {
                // If EndDate is earlier than StartDate, the end is ignored and only the lower
                // bound is applied.
                if (filter.EndDate >= filter.StartDate)
                    bo.SetFilter("SendTime", filter.StartDate, "between", filter.EndDate.AddDays(1));
                else
                    bo.SetFilter("SendTime", filter.StartDate, ">=");
            }
            else
            {
                // Only EndDate is set here, so the upper bound again moves one day later to keep
                // the whole end day.
                bo.SetFilter("SendTime", filter.EndDate.AddDays(1), "<=");
            }
        }

        if (!string.IsNullOrEmpty(filter.Content))
            bo.SetFilter("ImBody", filter.Content, "like");

        // For state err and appId 0, the list becomes
        // AppName,ImId,CreTime,SendTime,UserName,SourceType,Target,ErrDesc,ImBody; ImBody is
        // always last.
        string showFlds = "ImId,CreTime,SendTime,UserName,SourceType,Target";
        if (filter.State == CESEnum_ImQSendState.err)
            showFlds += ",ErrDesc";
        if (appId == 0)
            showFlds = "AppName,"+showFlds;
        showFlds += ",ImBody";

        // The converted list replaces showFlds and is what GetRsOnePage selects.
        showFlds = bo.FldNames(EnumFldPrefix.none, true, true, false, false, showFlds, true, false, false, false, false, true);

        // When neither a sort name nor a sort type is given, the field named by em.gby(63000)
        // through GetFldRealname is used, sorted descending.
        if (string.IsNullOrEmpty(sortName) && sortType == 0)
        {
            sortName = DBHelper.GetFldRealname(em.gby(63000));
            sortType = 2;
        }

        string orderByFlds = sortName;
        // Sorting on the field named by em.gby(63002) uses ImBody cast to varchar instead of the
        // plain name.
        if (orderByFlds == em.gby(63002))
            orderByFlds = "cast(ImBody as varchar)";

        // Only sortType 2 adds desc; any other value leaves the ascending SQL default.
        if (sortType == 2)
            orderByFlds += " desc";

        int RowCntOnPage = 0;
        // pageNo and rowCount are passed by reference, so the caller's rowCount receives the count
        // that GetRsOnePage reports.
        IESRecordset rs = bo.GetRsOnePage(pageSize, ref pageNo, ref RowCntOnPage, ref rowCount, showFlds, orderByFlds);

        // A null recordset copies the table's error to this set, and the caller gets null.
        if (rs == null)
            this.SetErr(bo.ErrInfo);
        return rs;
    }

    public bool SaveIm2Txt(string vBakFile, int appId = 0)
    {
        // Values and filters of both tables are reset first, then the same AppId rule is set on
        // each; appId 0 selects every row whose AppId is above 0.
        BOTable bo = SubTable("ES_ImQ_bak");
        bo.ClearValuesAndFilter();
        this.MainTable.ClearValuesAndFilter();

        if (appId == 0)
        {
            bo.SetFilter("AppId", appId, ">");
            this.MainTable.SetFilter("AppId", appId, ">");
        }
        else
        {
            bo.SetFilter("AppId", appId);
            this.MainTable.SetFilter("AppId", appId);
        }

        IESRecordset rs = null;
        StreamWriter sw = null;
        try
        {
            string flds = "AppName,SendTime,UserName,ImBody,SourceType,Target,ErrDesc";
            // Both tables are read with one field list, so the header written for ES_ImQ also fits
            // ES_ImQ_bak.
            rs = this.MainTable.GetRs(false, flds);
            // Failures here and in the file writes end in the catch below, which records the error
            // with SetErr and returns false.
            if (rs == null)
                ThrowError(this.MainTable.ErrInfo);

            FileInfo bakFile = new FileInfo(vBakFile);
            // CreateText creates the file or overwrites an existing one.
            sw = bakFile.CreateText();

            // The output is a marker line, a header line and data lines for ES_ImQ, then the same
            // for ES_ImQ_bak.
            sw.WriteLine("---ES_ImQ---");
            //----写标题信息

            string txtLine;
            StringBuilder sbLine = new StringBuilder();
            // Each field name is followed by a tab, so the header line ends with a tab.
            for (int i = 0; i < rs.fieldCount; i++)
            {
                sbLine.Append(rs.get_fieldName(i) + "\t");
            }
            txtLine = sbLine.ToString();
            sw.WriteLine(txtLine);
            //----- 写数据
            for (int i = 0; i < rs.rowCount; i++)
            {
                // Setting Length to 0 empties the builder so it can be reused for each row.
                sbLine.Length = 0;
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldType(j) == ESDataTypes.cdtWideString)
                    {
                        sbLine.Append(rs.get_fieldsText(j, "") + "\t");
                    }
                    else if (rs.get_fieldType(j) == ESDataTypes.cdtDateTime)
                    {
                        sbLine.Append(((DateTime)rs.get_fields(j, Missing.Value)).ToString() + "\t");
                    }
                }

                sw.WriteLine(sbLine.ToString());
                // The loop counts with rowCount and moves the cursor forward one row per pass.
                rs.MoveNext();
            }




            rs = bo.GetRs(false, flds);
            if (rs == null)
                ThrowError(bo.ErrInfo);

            sw.WriteLine("---ES_ImQ_bak---");
            // The header text built for ES_ImQ is written again under the backup marker.
            sw.WriteLine(txtLine);
            //----- 写数据
            for (int i = 0; i < rs.rowCount; i++)
            {
                sbLine.Length = 0;
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldType(j) == ESDataTypes.cdtWideString)
                    {
                        sbLine.Append(rs.get_fieldsText(j, "") + "\t");
                    }
                    else if (rs.get_fieldType(j) == ESDataTypes.cdtDateTime)
                    {
                        sbLine.Append(((DateTime)rs.get_fields(j, Missing.Value)).ToString() + "\t");
                    }
                }

                sw.WriteLine(sbLine.ToString());
                rs.MoveNext();
            }

            sw.Flush();
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr(63015, ex.Message);
            return false;
        }
        finally
        {
            // Runs on success and failure alike; after a failure the file keeps whatever lines
            // were already written.
            if (rs != null)
                rs.Dispose();

            if (sw != null)
            {
                sw.Close();
                sw.Dispose();
            }
        }
    }



    public bool ClearIm(int appId = 0)
    {
        bool aTrans = false;
        try
        {
            // Resets values and filters of the whole set, including the backup table, before the
            // AppId filters below are set.
            this.ClearValuesAndFilter();

            BOTable bo = this.SubTable("ES_ImQ_bak");
            // appId 0 clears every row with AppId above 0 in both tables; otherwise only that
            // app's rows.
            if (appId == 0)
            {
                this.MainTable.SetFilter("AppId", appId, ">");
                bo.SetFilter("AppId", appId, ">");
            }
            else
            {
                this.MainTable.SetFilter("AppId", appId);
                bo.SetFilter("AppId", appId);
            }

            this.BeginTrans(ref aTrans);
            // Both deletes share the transaction begun above, and CommitTrans is only reached when
            // both succeed.
            if (!this.Delete(true, true, true))
                return false;

            if (!bo.Delete(true))
            {
                SetErr(bo.ErrInfo);
                return false;
            }

            return this.CommitTrans(ref aTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESImQ.ClearIm: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(aTrans);
        }
    }

    public bool SaveSearchImResult(CESType_ImFilter filter, string fileName, int appId = 0)
    {
        // The file is opened before the try block, so an exception from File.Open reaches the
        // caller instead of SetErr; FileShare.None keeps others from opening it while writing.
        FileStream fs = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
        StreamWriter sw = new StreamWriter(fs);
        try
        {
            int rowCount = 0;
            int i = 0;
            int j = 0;
            StringBuilder sb = new StringBuilder();
            // Uses GetAll with its default paging and sort; rowCount receives GetAll's reported
            // count and drives the row loop below.
            IESRecordset rs = this.GetAll(filter, ref rowCount, appId);
            //---- 写标题
            for (i = 0; i < rs.fieldCount; i++)
            {
                sb.Append(rs.get_fieldName(i) + "\t");
            }

            sw.WriteLine(sb.ToString());
            //---- 写数据行
            for (i = 0; i < rowCount; i++)
            {
                sb.Length = 0;
                for (j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldType(j) == ESDataTypes.cdtWideString)
                    {
                        sb.Append(rs.get_fieldsText(j, "") + "\t");
                    }
                    else if (rs.get_fieldType(j) == ESDataTypes.cdtDateTime)
                    {
                        sb.Append(((DateTime)rs.get_fields(j, Missing.Value)).ToString() + "\t");
                    }
                }

                sw.WriteLine(sb.ToString());
                rs.MoveNext();
            }

            sw.Flush();

            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex.Message);
            return false;
        }
        finally
        {
            // The writer is closed before the underlying stream.
            sw.Close();
            fs.Close();

            sw.Dispose();
            fs.Dispose();
        }

    }
    //-------------------------
    /// <summary>
    /// state: CESEnum_ImQSendState.ok、CESEnum_ImQSendState.err
    /// </summary>
    /// <param name="imIds"></param>
    /// <param name="state"></param>
    /// <returns></returns>
    public bool Delete(string imIds, int state)
    {
        // Table choice mirrors GetAll, so ids taken from a GetAll result for a state are deleted
        // from the same table.
        bool aTrans = false;
        try
        {
            this.ClearFilter();

            BOTable bo;
            // state is compared with the integer value of ok; any other number selects ES_ImQ_bak.
            if (state == CESEnum_ImQSendState.ok.GetHashCode())
            {
                bo = MainTable;
            }
            else
            {
                bo = this.SubTable("ES_ImQ_bak");
            }

            bo.SetFilterIn("ImId", imIds, false);

            this.BeginTrans(ref aTrans);
            if (!bo.Delete(true))
                return false;

            return this.CommitTrans(ref aTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESImQ.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(aTrans);
        }
    }

    //------------------ 重新推送
    protected CESType_Im _GetBO_SendBak(int index = 0)
    {
        // Reads the row at index from the rows already loaded into ES_ImQ_bak, so GetList must
        // have run first, as SendAgain does; integer columns are cast back to their enums.
        BOTable bo = this.SubTable("ES_ImQ_bak");
        CESType_Im im = new CESType_Im();

        //---- 消息发送列表
        im.ImId = bo.GetFldValue<int>("ImId", index);
        im.TaskId = bo.GetFldValue<int>("TaskId", index);
        im.CreTime = bo.GetFldValue<DateTime>("CreTime", index);
        im.SendTime = bo.GetFldValue<DateTime>("SendTime", index);
        im.AppId = bo.GetFldValue<int>("AppId", index);

        im.ImBody = bo.GetFldValue<string>("ImBody", index);
        im.UserId = bo.GetFldValue<int>("UserId", index);
        im.UserName = bo.GetFldValue<string>("UserName", index);
        im.SourceType = (CESEnum_ImQSourceType)bo.GetFldValue<int>("SourceType", index);
        im.SourceId = bo.GetFldValue<string>("SourceId", index);

        im.SendTime = bo.GetFldValue<DateTime>("SendTime", index);
        im.ErrDesc = bo.GetFldValue<string>("ErrDesc", index);
        im.Target = (CESEnum_ImQTarget)bo.GetFldValue<int>("Target", index);
        im.FromDisp = bo.GetFldValue<string>("FromDisp", index);

        return im;
    }

    public bool SendAgain(string ids)
    {
        // In one transaction, loads the selected ES_ImQ_bak rows, deletes them and inserts each
        // one into ES_ImQ.
        bool aTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref aTrans);

            BOTable bo = this.SubTable("ES_ImQ_bak");
            bo.SetFilterIn("ImId", ids, false);
            //---- 获取数据
            bool bSucc = bo.GetList(false, "");
            if (!bSucc)
                ThrowError(bo.ErrInfo);

            CESType_Im im = new CESType_Im();
            List<CESType_Im> ims = new List<CESType_Im>();
            for (int i = 0; i < bo.RecordNum; i++)
            {
                im = this._GetBO_SendBak(i);
                //----
                ims.Add(im);
            }

            //------ 删除数据重新插入
            bSucc = bo.Delete(true);
            if (!bSucc)
                ThrowError(bo.ErrInfo);

            foreach (CESType_Im item in ims)
            {
                // Parameter indexes run from 0 to 13 in order; ImId is not among them.
                cESParams Pars = new cESParams();
                Pars.SetDate(0, "CreTime", item.CreTime);
                Pars.SetInt(1, "UserId", item.UserId);
                Pars.SetInt(2, "TaskId", item.TaskId);
                Pars.SetInt(3, "AppId", item.AppId);
                Pars.SetText(4, "ImBody", item.ImBody);

                // SendTime is set to the current time instead of the stored one.
                Pars.SetDate(5, "SendTime", DateTime.Now);
                Pars.SetInt(6, "SourceType", item.SourceType.GetHashCode());
                Pars.SetText(7, "SourceId", item.SourceId);

                Pars.SetText(8, "UserName", item.UserName);
                Pars.SetText(9, "UserLogin", item.UserLogin);
                Pars.SetInt(10, "State", item.State.GetHashCode());
                Pars.SetText(11, "ErrDesc", item.ErrDesc);
                Pars.SetInt(12, "Target", item.Target.GetHashCode());
                Pars.SetText(13, "FromDisp", item.FromDisp);
                // The insert goes through m_oDba directly, not through MainTable.
                bSucc = this.m_oDba.InsertTable("ES_ImQ", Pars);
                // Stops at the first failed insert; ThrowError below then sends control to the
                // catch without reaching CommitTrans.
                if (!bSucc)
                    break;
            }

            if (!bSucc)
                ThrowError(this.MainTable.ErrInfo);

            return this.CommitTrans(ref aTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESImQ.SendAgain:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(aTrans);
        }
    }

    public bool SendNow(string ids)
    {
        bool aTrans = false;
        try
        {
            // Sets SendTime to the current time on every ES_ImQ row whose ImId is in ids, inside a
            // transaction.
            this.ClearValuesAndFilter();
            this.BeginTrans(ref aTrans);
            MainTable.SetFilterIn("ImId", ids, false);
            MainTable.SetFldValue("SendTime", System.DateTime.Now);
            // UpdateByFilter is given only SendTime, so no other column of the matching rows is
            // written.
            if (!MainTable.UpdateByFilter("SendTime"))
                ThrowError(MainTable.ErrInfo);

            return this.CommitTrans(ref aTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESImQ.SendNow:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(aTrans);
        }
    }
}
