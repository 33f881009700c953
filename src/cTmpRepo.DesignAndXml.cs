/*
 * Moves template records between the ES_Tmp family of tables, files in a work directory and XML.
 * CheckIn and CheckOut set or clear the checkout columns in ES_Tmp. GetTmpFile and CheckOut copy
 * the stored workbook from ES_TmpAdd to disk through _xfmGetFile. _delete removes a template and
 * its workflows, rules, references and task rows. FromXml and FromXml_WaterMarking rebuild
 * properties and the watermark from an export node, and the two _xfmWaterMarking overloads convert
 * watermark text between readable <table.field> names and <Tn.Fn> ids. Most writing methods follow
 * one pattern: BeginTrans sets a flag, CommitTrans uses it, and a finally passes it to EndTrans,
 * with helper repositories attached through JoinTrans before they write.
 */
using System;
using System.Xml;
using ObraVan;

#region cbotmprepo

/// <summary>
/// cTmpRepo
/// </summary>
public partial class cTmpRepo : cBORepo
{
    /// <summary>
    /// Read again on every access rather than stored, so it always returns the current value of
    /// azz; _delete calls cbk on it once per reference kind.
    /// </summary>
    private cl m_oDataRef => azz;

    /// <summary>The spec of an access expression fitted to the database (see _getDts).</summary>
    private string _GetSpecFitDb(string rtId, ref string filterCond, ref ESType_RuleRelation rela, string paraVal1 = "", string paraVal2 = "", string dts = "", string joinCond = "")
        => _getDts(rtId, ref filterCond, ref rela, paraVal1, paraVal2, dts, joinCond);

    /// <summary>The custom watermark of a template as the designer reads it: field ids in its text shown as names.</summary>
    private void _GetImage(string rtId, ref ESWaterMarking x) => _xfmWaterMarking(rtId, ref x);

    #region 基本方法

    /// <summary>
    /// 获取表达式对应的Dts链
    /// </summary>
    /// <param name="rtId">表达式所属模板</param>
    /// <param name="filterCond">过滤条件,当带参数值时返回预处理后的过滤条件</param>
    /// <param name="rela">返回使用到的关系</param>
    /// <param name="paraVal1">将替换对应w1参数的值</param>
    /// <param name="paraVal2">将替换对应w2参数的值</param>
    /// <param name="dts">指定Dts</param>
    /// <param name="joinCond">联合条件</param>
    /// <returns>Dts链字符串。</returns>
    /// <remarks>
    /// <para>结果为空时抛出异常。</para>
    /// </remarks>
    private string _getDts(string rtId,
        ref string filterCond,
        ref ESType_RuleRelation rela,
        string paraVal1 = "",
        string paraVal2 = "",
        string dts = "",
        string joinCond = "")
    {
        string ret = "";
        // A new cRuleSelectRcId is built on each call and carries the template, filter, Dts and
        // join condition. awh computes the chain from them. Afterwards the object's FilterCond and
        // Rela hold what is copied back to the caller.
        cRuleSelectRcId oDts = new cRuleSelectRcId();
        oDts.RtId = rtId;
        oDts.FilterCond = filterCond;
        oDts.Dts = dts;
        oDts.JoinCond = joinCond;
        ret = oDts.awh(m_oConnState, paraVal1, paraVal2, true);
        // An empty chain counts as failure and is raised with the selector's ErrInfo, so, as the
        // remarks state, the method throws rather than return an empty string.
        if (string.IsNullOrEmpty(ret))
        {
            ThrowError(oDts.ErrInfo);
        }
        // filterCond is written back only when at least one parameter value was given, because
        // only then does the selector hold a preprocessed form of it. With both values empty the
        // caller's string is left as it was.
        if (!string.IsNullOrEmpty(paraVal1) || !string.IsNullOrEmpty(paraVal2))
        {
            filterCond = oDts.FilterCond;
        }
        // rela, unlike filterCond, is overwritten on every call that gets this far.
        rela = oDts.Rela;
        return ret;
    }

    #endregion

    #region Designer
    /// <inheritdoc/>
    public void GetDesigners(ref cTmp x, string rtName)
    {
        // A ref parameter of type cBO cannot take a ref cTmp directly, so the reference is copied
        // to a cBO local. Changes made through it reach the same object as x, but if GetDesigners_
        // reassigns cbo, x does not see the new object.
        cBO cbo = x;
        GetDesigners_(ref cbo, rtName, CESEnum_objType.objRt);
    }

    /// <inheritdoc/>
    public bool SetDesigners(cTmp x)
    {
        cBO cbo = x;
        return base.SetDesigners(cbo);
    }

    #endregion
    #region Checkin/out
    /// <summary>
    /// 签入
    /// </summary>
    /// <param name="rtId">模板Id</param>
    /// <returns></returns>
    public bool CheckIn(string rtId)
    {
        bool b = false;
        try
        {
            // RtId gets rtId in both value positions and the four checkout columns are reset to 0
            // or empty. The column list given to Update2DB limits the write to those four. The row
            // is not read first, so this does not check who holds the checkout.
            BOTable oBO = SubTable("ES_Tmp");
            oBO.ClearValues();
            oBO.SetFldValue("RtId", rtId, rtId, 0, null, Enum_FldValueState.normal, true, false);
            oBO.SetFldValue("IfCheckout",0,0,false,null,Enum_FldValueState.normal,true,false,true);
            oBO.SetFldValue("CheckoutBy", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("CheckoutByName", "", 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("CheckoutBySesId", "", 0, false, null, Enum_FldValueState.normal, true, false, true);
            // The transaction starts only after the values are staged. On the early return false,
            // the finally still calls EndTrans with the flag BeginTrans set, even though
            // CommitTrans never ran.
            BeginTrans(ref b);
            if(!oBO.Update2DB(-1,"","IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId"))
            {
                SetErr( oBO.ErrInfo);
                return false;
            }
            return CommitTrans(ref b);
        }
        catch (Exception e)
        {
            // Any exception, including one from BeginTrans or Update2DB, is reported under 52806
            // with its message.
            SetErr(52806, new string[] { e.Message });
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }
    /// <summary>
    /// 签出,并获取模板excel文件
    /// </summary>
    /// <param name="rtId">模板Id</param>
    /// <param name="rtName">若成功，返回模板名称，否则模板为空</param>
    /// <param name="getFile">是否提取文件</param>
    /// <param name="workDir">工作临时目录</param>
    /// <param name="fileName">若成功，返回文件路径，否则文件为空，文件名的后缀根据文件格式来指定</param>
    /// <param name="fileFormat">若成功，返回模板文件格式</param>
    /// <returns></returns>
    public bool CheckOut(string rtId, ref string rtName, bool getFile, string workDir, ref string fileName, ref int fileFormat)
    {
        bool b = false;
        try
        {
            // The row is read and checked before any transaction begins, using the same field list
            // as _xfm. A missing row (52800) or a nonzero IfCheckout (52813, naming the current
            // holder) stops the checkout.
            BOTable oBO = SubTable("ES_Tmp");
            oBO.ClearValuesAndFilter();
            oBO.SetFilter("RtId", rtId, "=", null);
            string flds = "RtId,IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId,RtName,FileFormat";
            if (!oBO.GetOne(flds,false))
            {
                ThrowError(oBO.ErrInfo);
            }
            if (oBO.RecordNum == 0)
            {
                ThrowError(52800, new string[0]);
            }
            if (oBO.GetFldValue<int >("IfCheckout",0) != 0)
            {
                string s = oBO.GetFldText("CheckoutByName", 0);
                ThrowError(52813, new string[] { s });
            }
            // rtName and fileFormat are written to the caller's ref parameters here, before the
            // file and update steps, so they hold the template's values even if a later step
            // fails.
            rtName = oBO.GetFldText("RtName", 0);
            fileFormat = oBO.GetFldValue<int>("FileFormat", 0);

            // The file is fetched outside the transaction and before the row is marked, so if
            // _xfmGetFile returns false the method returns false with IfCheckout still 0. The
            // extension comes from the stored format; for example, a FileFormat that casts to xlsx
            // gives a .xlsx file.
            if (getFile)
            {
                if (!_xfmGetFile(rtId, ref fileName, workDir, _fileExt((CESEnum_fileFormat)fileFormat))) return false;
            }
            BeginTrans(ref b);

            // The checkout columns record the user id, user name and session id from
            // m_oConnState.loginInfo. Update2DB below writes only these four columns.
            oBO.SetFldValue("IfCheckout", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("CheckoutBy", m_oConnState.loginInfo.userId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("CheckoutByName", m_oConnState.loginInfo.userName, 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("CheckoutBySesId", m_oConnState.loginInfo.sesId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            if (!oBO.Update2DB(-1, "", "IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId"))
            {
                ThrowError( oBO.ErrInfo);
            }
            // 更新个人最近使用记录
            ESUserRepo boUser = new ESUserRepo();
            // boUser is joined to this repository with JoinTrans before it writes. A false from
            // SaveURecent is raised the same way as a failed update, so the checkout is not
            // committed without the recent-use entry.
            boUser.JoinTrans(this );
            if (!boUser.SaveURecent(m_oConnState.loginInfo.userId, Enum_URecType.eRecTmpOpen, rtId, 10))
            {
                ThrowError( boUser.ErrInfo);
            }
            return CommitTrans(ref b);
        }
        catch (Exception e)
        {
            // Exceptions raised inside the try, whatever their own code, end up here and are
            // reported as 52814 carrying the original message.
            SetErr(52814, new string[] { e.Message });
            return false;
        }
        finally
        {
            EndTrans(b);
        }

    }
    /// <summary>
    /// 获取模板名称和文件格式
    /// </summary>
    /// <param name="rtId">模板Id</param>
    /// <param name="rtName">函数执行成功时，返回模板名</param>
    /// <param name="fileFormat">以enum 形式返回的文件格式</param>
    /// <remarks><para>模板已签出时抛出异常.</para></remarks>
    private void _xfm(string rtId, ref string rtName, ref CESEnum_fileFormat fileFormat)
    {
        // Does the same read and checks as the start of CheckOut but changes nothing. GetTmpFile
        // calls it, so per the remarks a checked-out template makes GetTmpFile fail.
        BOTable oBO = SubTable("ES_Tmp");
        oBO.ClearValuesAndFilter();
        oBO.SetFilter("RtId", rtId, "=", null);
        string flds = "RtId,IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId,RtName,FileFormat";
        if (!oBO.GetOne(flds,false))
        {
            ThrowError(oBO.ErrInfo);
        }
        if (oBO.RecordNum == 0)
        {
            ThrowError(52800, new string[0]);
        }
        if (oBO.GetFldValue<int>("IfCheckout",0) != 0)
        {
            string s = oBO.GetFldText("CheckoutByName", 0);
            ThrowError(52813, new string[] { s });
        }
        rtName = oBO.GetFldText("RtName", 0);
        // The stored integer is cast straight to CESEnum_fileFormat; _fileExt turns any value
        // other than xlsx, xlsm or xlsb into "xls".
        fileFormat = (CESEnum_fileFormat)oBO.GetFldValue<int >("FileFormat",0 );
    }
    /// <summary>
    /// 提取临时文件
    /// </summary>
    /// <param name="rtId">模板</param>
    /// <param name="fileName">若成功,返回临时文件全路径,若失败,则返回参数值</param>
    /// <param name="ext">文件后缀,若为空则返回模板文件格式对应的后缀</param>
    /// <param name="xlsDftFileFormat">
    /// <para>为xls时要求模板格式也为xls,否则返回失败.</para>
    /// </param>
    /// <param name="tmpChanged">是否需要更新临时文件,为false且临时文件已经存在时,则不再重新生成.</param>
    public bool GetTmpFile(string rtId,
        ref string fileName,
        ref string ext,
        CESEnum_fileFormat xlsDftFileFormat = CESEnum_fileFormat.xls,
        bool tmpChanged = true)
    {
        try
        {
            string rtName = "";
            CESEnum_fileFormat fmt = CESEnum_fileFormat.xls;
            // A missing or checked-out template fails here, and the catch blocks below turn that
            // into a false return.
            _xfm(rtId, ref rtName, ref fmt);

            // With the default xlsDftFileFormat of xls, the template must itself be stored as xls
            // or error 52815 names it. Passing any other value skips this check.
            if (xlsDftFileFormat == CESEnum_fileFormat.xls && fmt != CESEnum_fileFormat.xls)
            {
                SetErr(52815, new string[] { rtName });
                return false;
            }
            // ext is a ref parameter. When it is empty on entry it is filled from the stored
            // format and the caller sees it; for example, a template stored as xlsm gives "xlsm".
            if (string.IsNullOrEmpty(ext))
            {
                ext = _fileExt(fmt);
            }

            // An existing file is reused only when tmpChanged is false and a file named rtId.ext
            // already exists in the GetKKWkDir directory. For rtId "R1" and ext "xlsx" that file
            // is R1.xlsx there. In every other case the file is fetched again.
            bool update = tmpChanged;
            string fl = Pubfunc.FileSpec(DBHelper.GetKKWkDir(m_oConnState), rtId + "." + ext);

            if (!update)
            {
                update = !System.IO.File.Exists(fl);
            }

            if (update)
            {
                // The caller's fileName is passed on unchanged. If it is not empty, _xfmGetFile
                // uses it as the path without extension, so the result can lie outside the
                // directory checked above.
                if (!_xfmGetFile(rtId, ref fileName, "", ext)) return false;
            }
            else
            {
                fileName = fl;
            }
            return true;
        }
        catch (ESCustomedException oErr)
        {
            SetErr(oErr);
            return false;
        }
        catch (Exception e)
        {
            // Other exceptions become a custom error text prefixed with the method's name.
            SetErr("Error in cTmp.GetTmpFile: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 从数据库中将模板直接获取到指定目录下
    /// </summary>
    /// <param name="rtId">模板Id</param>
    /// <param name="fileName">函数执行成功时，返回该文件全路径名；传入非空时作为文件名(不含后缀)</param>
    /// <param name="workDir">结果文件存放路径，如果为空，则自动获取</param>
    /// <param name="ext">需要提取的模板后缀名,默认xls</param>
    private bool _xfmGetFile(string rtId, ref string fileName, string workDir = "", string ext = "xls")
    {
        // fl is the directory handed to the BOTable for the extract, and fn is the final path. An
        // empty fileName gives FileSpec(fl, rtId.ext). A non-empty one gives fileName.ext and
        // ignores workDir; for example, "C:\out\a" with "xlsx" gives "C:\out\a.xlsx".
        string fl = ((string.IsNullOrEmpty(workDir))
            ? DBHelper.GetKKWkDir(m_oConnState) : workDir);
        string fn = "";
        if (string.IsNullOrEmpty(fileName))
        {
            fn = Pubfunc.FileSpec(fl, rtId + "." + ext);
        }
        else
        {
            fn = fileName + "." + ext;
        }
        string sDir = "";
        // sDir, as filled by GetPureFileName, is created when it does not exist so the move below
        // has a destination folder.
        Pubfunc.GetPureFileName(fn, ref sDir);
        if (!string.IsNullOrEmpty(sDir) && !System.IO.Directory.Exists(sDir))
            System.IO.Directory.CreateDirectory(sDir);

        BOTable oBO = SubTable("ES_TmpAdd");
        oBO.ClearValuesAndFilter();
        oBO.SetFilter("RtId", rtId, "=", null);
        // fl is also created when absent and assigned to oBO.guc before GetOne reads TmpFile.
        if (!System.IO.Directory.Exists(fl))
            System.IO.Directory.CreateDirectory(fl);
        oBO.guc = fl;

        if (!oBO.GetOne("TmpFile",false))
        {
            ThrowError(oBO.ErrInfo);
        }
        // GetFldSource gives the path of the extracted file. An empty path is reported as 52805
        // with a false return rather than an exception.
        string s = oBO.GetFldSource("TmpFile", 0);
        if (string.IsNullOrEmpty(s))
        {
            SetErr(52805, new string[] { rtId });
            return false;
        }
        // When the extracted path differs from fn, the file is moved there. An existing fn is
        // deleted first because File.Move(string, string) throws if the destination exists. When
        // the paths match, nothing is moved.
        if (s != fn)
        {
            if (System.IO.File.Exists(fn))
                System.IO.File.Delete(fn);

            System.IO.File.Move(s, fn);
        }
        fileName = fn;
        return true;
    }
    /// <summary>
    /// 获取模板文件格式对应的扩展名
    /// </summary>
    /// <param name="fmt">模板文件格式</param>
    /// <returns>扩展名字符串</returns>
    private string _fileExt(CESEnum_fileFormat fmt = CESEnum_fileFormat.xls)
    {
        // Starts from "xls", so xls and any value not listed below, including the default
        // parameter, give "xls".
        string r = "xls";
        switch (fmt)
        {
            case CESEnum_fileFormat.xlsx:
                r = "xlsx";
                break;
            case CESEnum_fileFormat.xlsm:
                r = "xlsm";
                break;
            case CESEnum_fileFormat.xlsb:
                r = "xlsb";
                break;
            default:
                break;
        }
        return r;
    }
    #endregion
    #region Delete
    /// <summary>
    /// 删除自定义模板
    /// </summary>
    /// <param name="objId">模板对象Id</param>
    /// <param name="rtId">模板Id</param>
    /// <param name="objName">模板名</param>
    /// <param name="tryDeleteInvalidRef">如果未成功删除，则删除失效的引用后重试</param>
    /// <remarks>
    /// <para>如果有使用到该模板的单据,则删除失败</para>
    /// </remarks>
    private bool _delete(int objId, string rtId, string objName, bool tryDeleteInvalidRef = false)
    {
        bool b = false;
        try
        {
            // All dependents are removed inside one transaction, in a fixed order, before the
            // template's own row. The order is workflows, then rbRepo.aou, then four cbk calls,
            // then rtTableRepo.cpa, then the delete, resave and init-data task repositories. Each
            // failing repository's ErrInfo is raised through ThrowError.
            BeginTrans(ref b);
            cWorkflowRepo wfRepo = new cWorkflowRepo();
            wfRepo.JoinTrans(this);
            if (!wfRepo.Delete(rtId))
            {
                ThrowError( wfRepo.ErrInfo);
            }
            cRuleBaseRepo rbRepo = new cRuleBaseRepo();
            rbRepo.JoinTrans(this);
            if (!rbRepo.aou(rtId))
            {
                ThrowError( rbRepo.ErrInfo);
            }
            // cbk is called on m_oDataRef with rtId for eRefInLockExp, eRefInLockDeleteExp,
            // eRefInHidExp and eRefInCustomQry. For the last kind, rtId goes in the seventh
            // argument after five empty strings.
            m_oDataRef.cbk(Enum_DataRef_RefType.eRefInLockExp, rtId);
            m_oDataRef.cbk(Enum_DataRef_RefType.eRefInLockDeleteExp, rtId);
            m_oDataRef.cbk(Enum_DataRef_RefType.eRefInHidExp, rtId);
            m_oDataRef.cbk(Enum_DataRef_RefType.eRefInCustomQry, "", "", "", "", "", rtId);
            ESRtTableRepo rtTableRepo = new ESRtTableRepo();
            rtTableRepo.JoinTrans(m_oDba);
            if (!rtTableRepo.cpa(rtId))
            {
                ThrowError(rtTableRepo.ErrInfo);
            }
            ESDelTaskRepo deltaskRepo = new ESDelTaskRepo();
            deltaskRepo.JoinTrans(this);
            if (!deltaskRepo.cgl(rtId))
            {
                ThrowError(deltaskRepo.ErrInfo);
            }
            ESResaveTaskRepo resaveTaskRepo = new ESResaveTaskRepo();
            resaveTaskRepo.JoinTrans(this);
            if (!resaveTaskRepo.chs(rtId))
            {
                ThrowError(resaveTaskRepo.ErrInfo);
            }
            ESInitDataTaskRepo initTaskRepo = new ESInitDataTaskRepo();
            initTaskRepo.JoinTrans(this);
            if (!initTaskRepo.cgu(rtId))
            {
                ThrowError(initTaskRepo.ErrInfo);
            }
            // The repository filter is cleared and reset to this ObjId so Delete targets only this
            // template's object row. A false from Delete returns before CommitTrans.
            ClearFilter();
            MainTable.SetFilter("ObjId", objId, "=", null);
            if (!Delete(true, true, true)) return false;
            // After the template's rows are gone, every ES_Rtfs row with LinkType 1 or 3 that has
            // no ES_RtfLink row is reset to LinkType 0 with a new UpdTime. This applies to all
            // such rows, not only those of this template.
            string sRtf2Clr = "update ES_Rtfs set LinkType=0,UpdTime=getdate() where (LinkType=1 or LinkType=3) and RtfId not in (select RtfId from ES_RtfLink)";
            m_oDba.ExecSql(ref sRtf2Clr);
            // The action is logged, with objName in the message, only when CommitTrans succeeds.
            bool c = CommitTrans(ref b);
            if (c)
            {
                LogAction(em.gby("R52816", "删除模板")
                    , em.gbz(em.gby("R52843", "删除模板 @ - @"), new string[] { objName, em.gby("R53161", "执行完毕") })
                    , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            }
            return c;
        }
        catch (ESCustomedException e)
        {
            // When tryDeleteInvalidRef is set and the message contains "24103", the delete is
            // retried once. DeleteInvalidRef runs with st, then _delete is called again with the
            // flag false, so a second failure is reported instead of retried.
            if (tryDeleteInvalidRef && e.Message.Contains("24103"))
            {
                EndTrans(b);
                // b is set to false after EndTrans, so this call's finally passes false rather
                // than the flag of the transaction already ended.
                b = false;
                DBHelper.DeleteInvalidRef(st);
                // The failed attempt's transaction is ended above, so the recursive call opens
                // its own transaction scope and the retry does not depend on the state of the
                // failed attempt.
                return _delete(objId, rtId, objName, false);
            }
            // Without the retry flag or the matching text, the custom error is kept as it is.
            SetErr(e);
            return false;
        }
        catch (Exception e)
        {
            // Other exceptions are wrapped in a custom error text prefixed with the method's name.
            SetErr("Error in cTmp.Delete: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }
    /// <summary>
    /// 删除指定自定义模板
    /// </summary>
    /// <param name="rtId">模板Id</param>
    /// <remarks>
    /// <para>如果有使用到该模板的单据,则删除失败</para>
    /// </remarks>
    public bool Delete(string rtId)
    {
        // Looks up the object row with this RtId and ObjType 1 to get the ObjId and ObjName that
        // _delete needs.
        ClearValuesAndFilter();
        MainTable.SetFilter("RtId", rtId, "=", null);
        MainTable.SetFilter("ObjType", 1, "=", null);
        if (!MainTable.GetOne("ObjId,ObjName",false))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }
        // No matching row counts as success, so deleting a template that is already gone returns
        // true.
        if (MainTable.RecordNum == 0) return true;
        int objId = MainTable.GetFldValue<int>("ObjId",0);
        string objName = MainTable.GetFldValue<string>("ObjName", 0);
        
        // Public deletes always allow the single invalid-reference retry in _delete.
        return _delete(objId, rtId, objName, true);
    }
    #endregion
    #region FromXml
    /// <summary>
    /// 根据字符描述创建一个模板
    /// </summary>
    /// <param name="s">字符描述</param>
    /// <param name="tmpFolder">附属数据所在目录</param>
    /// <param name="x">返回本方法创建的对象</param>
    /// <returns></returns>
    public bool FromSXml(string s,string tmpFolder , ref cTmp x )
    {
        // LoadXml throws XmlException on malformed text. Nothing here catches it, so it reaches
        // the caller instead of becoming a false return.
        XmlDocument oDom = new XmlDocument();
        oDom.LoadXml(s);
        return FromXml(oDom.DocumentElement, tmpFolder, ref x);
    }
    /// <summary>
    /// 用一个系统外格式的节点创建一个模板
    /// </summary>
    /// <param name="tmpNode">节点</param>
    /// <param name="tmpFolder">附属数据所在目录</param>
    /// <param name="x">返回本方法创建的对象</param>
    /// <returns></returns>
    public bool FromXml(XmlElement tmpNode, string tmpFolder, ref cTmp x)
    {
        // Attributes are copied onto x before any transaction. Each flag attribute is compared
        // with 1, so any other number reads as false, and absent attributes take the given
        // default. Most defaults are 0, but fileFormat defaults to 1, and ExportSysCol defaults to
        // 1, so a node without ExportSysCol turns it on.
        x.Name = Pubfunc.getNodeAttr(tmpNode, "rtName", "");
        x.No = Pubfunc.getNodeAttr(tmpNode, "rtNo", "");
        x.QryOnly = Pubfunc.getNodeAttr(tmpNode, "QryOnly", 0) == 1;
        x.FileFormat = Pubfunc.getNodeAttr(tmpNode, "fileFormat", 1);
        x.ClassId = Pubfunc.getNodeAttr(tmpNode, "classId", 0);
        x.LockDts = Pubfunc.getNodeAttr(tmpNode, "LockDts", "");
        x.LockDeleteDts = Pubfunc.getNodeAttr(tmpNode, "LockDeleteDts", "");
        x.HidDts = Pubfunc.getNodeAttr(tmpNode, "HidDts", "");
        x.Prop.SelLockedCell = Pubfunc.getNodeAttr(tmpNode, "SelLockedCell", 0) == 1;
        x.Prop.LockFormula = Pubfunc.getNodeAttr(tmpNode, "LockFormula", 0) == 1;
        x.Prop.NoPaste = Pubfunc.getNodeAttr(tmpNode, "NoPaste", 0) == 1;
        x.Prop.PasteVOnly = Pubfunc.getNodeAttr(tmpNode, "PasteVOnly", 0) == 1;
        x.Prop.CheckValid = Pubfunc.getNodeAttr(tmpNode, "CheckValid", 0) == 1;
        x.Prop.CheckDataType = Pubfunc.getNodeAttr(tmpNode, "CheckDataType", 0) == 1;
        x.Prop.SaveFile = Pubfunc.getNodeAttr(tmpNode, "saveFile", 0) == 1;
        x.Prop.PopWinOnSave = Pubfunc.getNodeAttr(tmpNode, "PopWinOnSave", 0) == 1;
        x.Prop.PromptNext = Pubfunc.getNodeAttr(tmpNode, "PromptNext", 0) == 1;
        x.Prop.PromptNextSilent = Pubfunc.getNodeAttr(tmpNode, "PromptNextSilent", 0) == 1;
        // Enumerated attributes such as PromptPrint, protectType, ExportFileType and
        // TimingSaveIntervalUnit are cast directly from the integer in the node.
        x.Prop.PromptPrint = (CESEnum_PromptPrint)Pubfunc.getNodeAttr(tmpNode, "PromptPrint", 0);
        x.Prop.WebFillable = Pubfunc.getNodeAttr(tmpNode, "WebFillable", 0) == 1;
        x.Prop.CanDownload = Pubfunc.getNodeAttr(tmpNode, "canDownLoad", 0) == 1;
        x.Prop.MakeWeb = Pubfunc.getNodeAttr(tmpNode, "makeWeb", 0) == 1;
        x.Prop.ProtectType = (CESEnum_ProtectType)Pubfunc.getNodeAttr(tmpNode, "protectType", 0);
        x.Prop.ProtectPwd = Pubfunc.getNodeAttr(tmpNode, "protectPwd", "");
        x.Prop.NoSaveNoPrint = Pubfunc.getNodeAttr(tmpNode, "noSaveNoPrint", 0) == 1;
        x.ClassFullName = Pubfunc.getNodeAttr(tmpNode, "ClassFullName", "");
        x.Prop.QrySaveLocal = Pubfunc.getNodeAttr(tmpNode, "qrySaveLocal", 0) == 1;
        x.Prop.QryClosePromptSave = Pubfunc.getNodeAttr(tmpNode, "qryClosePromptSave", 0) == 1;
        x.Prop.LocalUnprotect = Pubfunc.getNodeAttr(tmpNode, "localUnprotect", 0) == 1;
        x.Prop.SetFormat = Pubfunc.getNodeAttr(tmpNode, "setFormat", 0) == 1;
        x.Prop.MakeThumbnail = Pubfunc.getNodeAttr(tmpNode, "makeThumbnail", 0) == 1;
        x.Prop.IgnoreFile = Pubfunc.getNodeAttr(tmpNode, "ignoreFile", 0) == 1;
        x.Prop.PopMsgBoxOnClose = Pubfunc.getNodeAttr(tmpNode, "PopMsgBoxOnClose", 0) == 1;

        x.Prop.ProtectOnOpen = Pubfunc.getNodeAttr(tmpNode, "ProtectOnOpen", 0) == 1;
        x.Prop.DisableExlEventWhenGetFinger = Pubfunc.getNodeAttr(tmpNode, "DisableExlEventWhenGetFinger", 0) == 1;
        x.Prop.CalculationFormula = Pubfunc.getNodeAttr(tmpNode, "CalculationFormula", 0) == 1;
        x.Prop.CalculationFormulaUpd = Pubfunc.getNodeAttr(tmpNode, "CalculationFormulaUpd", 0) == 1;
        x.Prop.ExportFileType = (CESEnum_ExportFileType)Pubfunc.getNodeAttr(tmpNode, "ExportFileType", 0);
        x.Prop.TimingSave = Pubfunc.getNodeAttr(tmpNode, "TimingSave",0) == 1;
        x.Prop.TimingSaveInterval = Pubfunc.getNodeAttr(tmpNode, "TimingSaveInterval", 0);
        x.Prop.TimingSaveIntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(tmpNode, "TimingSaveIntervalUnit", 0);
        x.Prop.InheritNFS = Pubfunc.getNodeAttr(tmpNode, "InheritNFS", 0) == 1;
        x.Prop.SaveFileInNFS = Pubfunc.getNodeAttr(tmpNode, "SaveFileInNFS", 0) == 1;
        x.Prop.UseWfPrintRead = Pubfunc.getNodeAttr(tmpNode, "UseWfPrintRead", 0) == 1;
        x.Prop.PrintTimes = Pubfunc.getNodeAttr(tmpNode, "PrintTimes", 0);
        x.Prop.ProtectOnExport = Pubfunc.getNodeAttr(tmpNode, "ProtectOnExport", 0) == 1;
        x.Prop.ProtectOnExportChg = Pubfunc.getNodeAttr(tmpNode, "ProtectOnExportChg", 0) == 1;
        x.Prop.AllowSysCol = Pubfunc.getNodeAttr(tmpNode, "AllowSysCol", 0) == 1;
        x.Prop.MergeLink = Pubfunc.getNodeAttr(tmpNode, "MergeLink", 0) == 1;
        x.Prop.RuleCycle = Pubfunc.getNodeAttr(tmpNode, "RuleCycle", 0) == 1;
        x.Prop.ForbiddenCopyNew = Pubfunc.getNodeAttr(tmpNode, "ForbiddenCopyNew", 0) == 1;
        x.Prop.ExportSysCol = Pubfunc.getNodeAttr(tmpNode, "ExportSysCol", 1) == 1;
        x.Prop.EnableShareDoc = Pubfunc.getNodeAttr(tmpNode, "EnableShareDoc", 0) == 1;
        x.Prop.LockSyncData = Pubfunc.getNodeAttr(tmpNode, "LockSyncData", 0) == 1;
        x.Prop.ThumbShowInGrid = Pubfunc.getNodeAttr(tmpNode, "ThumbShowInGrid", 0) == 1;
        x.Prop.MouseEnterShowPic = Pubfunc.getNodeAttr(tmpNode, "MouseEnterShowPic", 0) == 1;
        x.Prop.RelDocSelfDel = Pubfunc.getNodeAttr(tmpNode, "RelDocSelfDel", 0) == 1;
        x.Prop.RelDocAdminDel = Pubfunc.getNodeAttr(tmpNode, "RelDocAdminDel", 0) == 1;
        x.Prop.PasteKeepFormula = Pubfunc.getNodeAttr(tmpNode, "PasteKeepFormula", 0) == 1;
        x.IsCaxForm = Pubfunc.getNodeAttr(tmpNode, "IsCaxForm", 0) == 1;//是否来自卡思
        x.CaxProp.BindDocType = Pubfunc.getNodeAttr(tmpNode, "BindDocType", "");//绑定本地文件类型
        x.CaxProp.DocMatch = Pubfunc.getNodeAttr(tmpNode, "DocMatch", 0);
        x.LogoPath = Pubfunc.getNodeAttr(tmpNode, "LogoExportPath", "");
        // A non-empty logo path is prefixed with tmpFolder by plain string concatenation, so
        // tmpFolder needs a trailing separator. For example, "C:\imp\" and "logo.png" give
        // "C:\imp\logo.png".
        if (!string.IsNullOrEmpty(x.LogoPath)) x.LogoPath = tmpFolder + x.LogoPath;
        x.Prop.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)Pubfunc.getNodeAttr(tmpNode, "WaterMarkingUseType", 0);
        int intClass = 0;
        // A non-empty ClassFullName overrides the classId attribute: the value cwn returns for
        // that name on a newly connected ESTmpClassRepo replaces x.ClassId. This runs outside the
        // try below, so its exceptions are not converted.
        if (!string.IsNullOrEmpty(x.ClassFullName))
        {
            ESTmpClassRepo bdRepo = new ESTmpClassRepo();
            bdRepo.Connect(m_oConnState,"");
            intClass = bdRepo.cwn(x.ClassFullName);
            x.ClassId = intClass;
        }

        bool b = false;
        try
        {
            BeginTrans(ref b);
            // updateDts is captured before Add runs, as Add takes x by reference. A template
            // without RtId is added and UpdateProp gets false as its last argument. An existing
            // RtId skips Add, and UpdateProp gets true.
            bool updateDts = string.IsNullOrEmpty(x.RtId);
            if (string.IsNullOrEmpty(x.RtId) && !Add(ref x, "")) return false;
            if (!UpdateProp(ref x, false, true, !updateDts)) return false;
            bool ret = CommitTrans(ref b);
            return ret;
        }
        catch (Exception e)
        {
            // A failure is rolled back with RollbackTrans and still passes through EndTrans in the
            // finally.
            RollbackTrans(ref b);
            SetErr("Error in cTmpRepo.FromXml: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }
    /// <summary>
    /// 据XML导入水印属性
    /// </summary>
    /// <param name="tmpNode"></param>
    /// <param name="x"></param>
    /// <param name="rtts"></param>
    /// <returns></returns>
    public bool FromXml_WaterMarking(XmlElement tmpNode, ref cTmp x, ESRtTables rtts)
    {
        // The path starts at tmpNode's parent, so the watermark is read from a TmpProp element
        // beside tmpNode. When that element is absent there is nothing to import, and the method
        // reports success.
        XmlNode tmpProp = tmpNode.SelectSingleNode("../TmpProp/WaterMarking");
        if (tmpProp == null) return true; /* 如果无则不导入 */
        XmlDocument tmpPropDom = new XmlDocument();
        // The element's inner text is itself an XML document, parsed separately and loaded into
        // x.Prop.ESWaterMarking.
        tmpPropDom.LoadXml(tmpProp.InnerText);
        x.Prop.ESWaterMarking.FromXml(tmpPropDom.DocumentElement);
        // The imported watermark is bound to x's RtId and marked for export use. Its readable
        // references are then converted to ids against rtts before UpdateProp stores it.
        x.Prop.ESWaterMarking.RtId = x.RtId;
        x.Prop.ESWaterMarking.UseFor = CESEnum_WaterMarkingUseFor.Export;
        _xfmWaterMarking(ref x.Prop.ESWaterMarking, rtts);
        bool b = false;
        try
        {
            BeginTrans(ref b);
            if (!UpdateProp(ref x, false, false, true)) return false;
            bool ret = CommitTrans(ref b);
            return ret;
        }
        catch (Exception e)
        {
            RollbackTrans(ref b);
            SetErr("Error in cTmpRepo.FromXml_WaterMarking: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }
    /// <summary>
    /// Converts readable field references in WordDesc into id form and stores the result in Word,
    /// the reverse of the overload that takes a template id. Only tables of simple style are
    /// searched. A readable reference is the table alias (or the name when the alias is empty), a
    /// dot, and the field alias (or name), in angle brackets. For example, table alias "Order" with
    /// Id 3 and field name "Qty" with Id 7 turn "&lt;Order.Qty&gt;" into "&lt;T3.F7&gt;".
    /// </summary>
    private void _xfmWaterMarking(ref ESWaterMarking x, ESRtTables rtts)
    {
        try
        {
            // An empty WordDesc leaves Word as it was.
            if (string.IsNullOrEmpty(x.WaterMarking.WordDesc))
            {
                return;
            }
            // Word is rebuilt from WordDesc, so its earlier value is discarded, and references
            // that match no field stay in readable form.
            x.WaterMarking.Word = x.WaterMarking.WordDesc;
            string sRepalceDesc;
            string sRepalceSpec;
            foreach (ESRtTable tmpTab in rtts)
            {
                if (tmpTab.Style != CESEnum_TabStyle.simple) continue;
                foreach (ESRtField tmpFld in tmpTab.Fields)
                { 
                    sRepalceDesc = (string.IsNullOrEmpty(tmpTab.Alias) ? tmpTab.Name : tmpTab.Alias) + "." +
    (string.IsNullOrEmpty(tmpFld.Alias) ? tmpFld.Name : tmpFld.Alias);
                    sRepalceSpec = "T" + tmpTab.Id + ".F" + tmpFld.Id;
                     // The angle brackets make each replacement match whole references only, so
                     // "<Order.Q>" is not found inside "<Order.Qty>", nor "<T3.F1>" inside
                     // "<T3.F17>".
                     sRepalceDesc = "<" + sRepalceDesc + ">";
                     sRepalceSpec = "<" + sRepalceSpec + ">";
                     x.WaterMarking.Word = x.WaterMarking.Word.Replace(sRepalceDesc, sRepalceSpec);
                }
            }

        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// 将水印文字中的字段ID替换为字段描述
    /// </summary>
    /// <param name="tmp_id">模板Id</param>
    /// <param name="x"></param>
    private void _xfmWaterMarking(string tmp_id, ref ESWaterMarking x)
    {
        try
        {
            // The template's tables are loaded through a new ESRtTableRepo connected to dba; a
            // null result is raised with its ErrDescription.
            ESRtTableRepo oRepo = new ESRtTableRepo();
            oRepo.Connect(dba); 
            ESRtTables rtTabs = oRepo.GetRtTablesOnRt(tmp_id);
            if (rtTabs == null)
            {
                throw new Exception(oRepo.ErrDescription);
            }
            // WordDesc is rebuilt from Word on each call. Then every <Tn.Fn> reference of every
            // table, of any style, is replaced by its readable form; for example, "<T3.F7>"
            // becomes "<Order.Qty>".
            x.WaterMarking.WordDesc = x.WaterMarking.Word;
            string sRepalceItem;
            string sRepalceDesc;
            foreach (ESRtTable tmpTab in rtTabs)
            {
                foreach (ESRtField tmpFld in tmpTab.Fields)
                {
                    sRepalceItem = "T" + tmpTab.Id + ".F" + tmpFld.Id;
                    sRepalceDesc = (string.IsNullOrEmpty(tmpTab.Alias) ? tmpTab.Name : tmpTab.Alias) + "." +
                            (string.IsNullOrEmpty(tmpFld.Alias) ? tmpFld.Name : tmpFld.Alias);
                    sRepalceItem = "<" + sRepalceItem + ">" ;
                    sRepalceDesc = "<" + sRepalceDesc + ">";
                    x.WaterMarking.WordDesc = x.WaterMarking.WordDesc.Replace(sRepalceItem, sRepalceDesc);
                }
            }
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    #endregion
    #region clear
    /// <summary>
    /// 清除模板对应的图片
    /// </summary>
    /// <param name="rtId">模板ID</param>
    public void ClearTmpPic(string rtId)
    {
        bool transOut = false;
        try
        {
            // Deletes every ES_TmpPic row of the template in its own transaction. There is no
            // catch, so an error raised by ThrowError reaches the caller after EndTrans runs in
            // the finally.
            BeginTrans(ref transOut);
            BOTable oBO = SubTable("ES_TmpPic");
            oBO.ClearValuesAndFilter();
            oBO.SetFilter("RtId", rtId, "=", null);
            if (!oBO.Delete(true, 0))
            {
                ThrowError( oBO.ErrInfo);
            }
            CommitTrans(ref transOut);
        }
        finally
        {
            EndTrans(transOut);
        }
    }
    #endregion
    #region Add
    /// <summary>
    /// 增加图像
    /// </summary>
    /// <param name="rtId">模板ID</param>
    /// <param name="path">图片本地文件全路径名</param>
    /// <returns>增加之后的图片编号</returns>
    /// <remarks>
    /// <para>编号是自动获得的</para>
    /// </remarks>
    public string AddTmpPic(string rtId, string path)
    {
        bool transOut = false;
        try
        {
            BeginTrans(ref transOut);
            // The picture number is drawn inside the transaction from GetSysId_s with a count of
            // 1. It becomes both the row's PicNo and the return value.
            string picNo = DBHelper.GetSysId_s(m_oDba,CESEnum_SysId.SysIdPicNo, 1);
            BOTable oBO = SubTable("ES_TmpPic");
            oBO.SetFldValue("PicNo", picNo, 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("RtId", rtId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            // Img is set from the file at path. fileType is always recorded as ".bmp" and useType
            // as 1, whatever the file is.
            oBO.SetFldBlob("Img", path,0);
            oBO.SetFldValue("fileType", ".bmp", 0, false, null, Enum_FldValueState.normal, true, false, true);
            oBO.SetFldValue("useType", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);
            if (!oBO.Add2DB(-1, "", true))
            {
                ThrowError( oBO.ErrInfo);
            }
            CommitTrans(ref transOut);
            return picNo;
        }
        finally
        {
            EndTrans(transOut);
        }
    }
    #endregion
    #region Check
    /// <summary>
    /// 检查新名称和编号是否唯一,与原值相同时返回TRUE
    /// </summary>
    /// <param name="x"></param>
    /// <param name="newName"></param>
    /// <param name="newNo"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public bool IsUnique(cTmp x, string newName, string newNo, ref string msg)
    {
        // Returns true at once when newName equals x.Name_0 and newNo equals x.ty, so unchanged
        // values are not checked against the table.
        if ((newName == x.Name_0) && (newNo == x.ty)) return true;
        BOTable oBO=SubTable("ES_Tmp");
        oBO.ClearValues();
        // RtNo and RtName are staged together, each with the new value first and x's current value
        // second, and CheckUnique(0) checks that one staged row. On failure, msg receives the
        // table's ErrDescription.
        oBO.SetFldValue("RtNo", newNo, x.No, 0, null, Enum_FldValueState.normal, true, false);
        oBO.SetFldValue("RtName",newName, x.Name, 0, null, Enum_FldValueState.normal, true, false);
        bool b = oBO.CheckUnique(0);
        if (!b) 
        {
            msg = oBO.ErrDescription;
        }
        return b;
    }

    /// <summary>
    /// 检查编号和名称是否唯一
    /// </summary>
    /// <param name="no">检查对象</param>
    /// <param name="name">检查对象</param>
    /// <param name="NoIsUnique">输出参数,编号是否唯一</param>
    /// <param name="NameIsUnique">输出参数,名称是否唯一</param>
    /// <returns>总是返回TRUE</returns>
    public bool IsUnique(string no, string name, ref bool NoIsUnique, ref bool NameIsUnique)
    {
        // Each value is checked on its own. ClearValues between the two checks keeps RtNo out of
        // the RtName check, so the flags can differ; for example, a taken number with a free name
        // gives NoIsUnique false and NameIsUnique true. The result is carried in the two ref
        // flags.
        BOTable oBO = SubTable("ES_Tmp");
        oBO.ClearValues();
        oBO.SetFldValue("RtNo", no, 0, false, null, Enum_FldValueState.normal, true, false, true);
        NoIsUnique = oBO.CheckUnique(0);
        oBO.ClearValues();
        oBO.SetFldValue("RtName", name, 0, false, null, Enum_FldValueState.normal, true, false, true);
        NameIsUnique = oBO.CheckUnique(0);
        return true;
    }
    #endregion
    #region CopyAuth/CopyAuth
    /// <summary>
    /// 授权复制
    /// </summary>
    /// <param name="fromRtName">源模板</param>
    /// <param name="theRt">目标模板</param>
    /// <returns></returns>
    public bool CopyAuth(string fromRtName, ref cTmp theRt)
    {
        // Copying onto a template of the same name does nothing and returns true.
        if (fromRtName == theRt.Name) return true;
        // GetAcl fills theRt.Acl from the template named fromRtName. The entries are then adjusted
        // below and saved for theRt by UpdateAcl.
        if (!GetAcl(ref theRt, fromRtName)) return false;
        cBOAci oAci = null;
        for (int i = 0; i < theRt.Acl.Count; i++)
        {
            oAci = theRt.Acl.Item(i);
            // Each entry gets AuthId 0 and has its field-based update and read settings emptied.
            // byData read scopes are widened to All, so no entry keeps a data-based scope after
            // its expression was cleared.
            oAci.AuthId = 0;
            oAci.AdvUpd.FillFlds = "";
            oAci.AdvUpd.HiddenFlds = "";
            oAci.AdvRead.ByFlds = "";
            oAci.AdvRead.ExpDesc = "";
            oAci.AdvRead.ExpSpec = "";
            oAci.AdvRead.ExpDts = "";
            oAci.AdvRead.ExpJoinCond = "";
            if (oAci.AdvRead.ReadScope == CESEnum_TmpReadScope.byData)
            {
                oAci.AdvRead.ReadScope = CESEnum_TmpReadScope.All;
            }
        }
        return UpdateAcl(ref theRt);
    }
    /// <summary>
    /// 多模板授权复制
    /// </summary>
    /// <param name="theRt">源模板</param>
    /// <param name="toRtNames">目标模板名,以逗号分隔</param>
    /// <returns></returns>
    public bool CopyAuth(ref cTmp theRt, string toRtNames)
    {

        // Target templates are found by ObjName among ObjType 1 rows, using the comma-separated
        // toRtNames; names with no row are skipped.
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjType", 1, "=", null);
        MainTable.SetFilterIn("ObjName", toRtNames,false,',');
        if (!MainTable.GetList(false, "ObjId", "", false, 0, false))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }
        int objId = 0;
        // _SetBO_CopyAcl is called for each found ObjId before the transaction starts. The two
        // UpdateSubTable calls below then write the results.
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            objId = MainTable.GetFldValue <int>("ObjId", i);
            _SetBO_CopyAcl(theRt.Acl, objId);
        }
        bool b = false;
        try
        {
            BeginTrans(ref b);
            // ES_Acl is written before ES_AclDept, and a false from either returns without
            // CommitTrans.
            if (!UpdateSubTable("ES_Acl", true, "", null)) return false;
            if (!UpdateSubTable("ES_AclDept", true, "", null)) return false;
            return CommitTrans(ref b);
        }
        catch (Exception e)
        {
            SetErr("Error in cTmp.CopyAuth: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(b);
        }        
    }
    #endregion
    #region getSheet/GetSheets
    /// <summary>
    /// 获得本模板所有的子表
    /// </summary>
    /// <param name="rtId">当前模板Id</param>
    /// <returns>成功列表字符串,失败返回空</returns>
    public string getSheet(string rtId )
    {
        // Reads SheetName from every ES_TmpSheet row of the template and links the values with
        // commas, for example "A,B". On a read error it records the error and returns an empty
        // string.
        BOTable oBO=SubTable("ES_TmpSheet");
        oBO.ClearValuesAndFilter();
        oBO.SetFilter("RtId", rtId, "=", null);
        if (!oBO.GetList(false, "SheetName", "", false, 0, false))
        {
            SetErr(oBO.ErrInfo);
            return "";
        }
        return oBO.LinkFldValue("SheetName", "",",");
    }

    /// <summary>
    /// 获得分表信息
    /// </summary>
    /// <param name="x">模板</param>
    /// <remarks></remarks>
    public bool GetSheets(ref cTmp x)
    {
        // The repository's own values and filter are cleared, then ES_TmpSheet is filtered by
        // x.RtId and read with all columns. _rdSheet runs only after GetList succeeds.
        ClearValuesAndFilter();
        BOTable oBO = SubTable("ES_TmpSheet");
        oBO.SetFilter("RtId", x.RtId, "=", null);
        if (!oBO.GetList(false, "", "", false, 0, false))
        {
            SetErr(oBO.ErrInfo);
            return false;
        }
        _rdSheet(ref x);
        return true;
    }
    #endregion
}

#endregion
