/*
 * The cESM partial class runs report-template and case operations through repositories that share
 * the class's connection and, where one is open, its transaction. SaveTabFlds first checks every
 * field newly switched to virtual against recorded references and rejects the save if one is used
 * elsewhere. It then updates fields, indexes and rename listeners in one transaction, with
 * follow-up work after the commit. TmpSave and CaseNew follow the same pattern: BeginTrans,
 * repository calls whose failures go through ThrowError, CommitTrans, and EndTrans in finally. Any
 * exception is caught, recorded with SetErr and reported as a false return. CaseNew builds the
 * case spec through PrepareCaseSpec, which fills the shared xe fields and persists them with
 * SaveCaseSpec, and then reads locked and hidden field lists from the helper queries below.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using ObraVan;
using System.Web;
using ICSharpCode.SharpZipLib;


public partial class cESM : BaseDBOperator
{
    //rtDef

    public bool SaveTabFlds(ref ESRtTable t, ref ESRtTables ts)
    {
        // inTrans records whether BeginTrans opened a transaction, and finally always hands it to
        // EndTrans. The early return for a referenced field happens before BeginTrans, so the flag
        // is still false there and nothing has been written.
        bool inTrans = false;
        ClearErr();
        try
        {
            //check if any of the fields are referenced by others...
            string baseFldIds = "";
            // picFlds gathers pic and link fields for ya.bxa inside the transaction. baseFldIds
            // gathers a comma list of the other fields' base ids, which are later used to look up
            // affected indexes.
            List<ESRtField> picFlds = new List<ESRtField>();
            foreach (ESRtField fld in t.Fields)
            {
                // Only fields whose IsVirtual is now true and differs from IsVirtual_0 are
                // examined, that is, fields being switched to virtual. All other fields skip the
                // reference check and are left out of both lists.
                if (fld.IsVirtual && fld.IsVirtual != fld.IsVirtual_0)
                {
                    cl refChecker = new cl();
                    refChecker.JoinTrans(m_oDba);
                    Dictionary<Enum_DataRef_RefType, List<string>> refsByType = new Dictionary<Enum_DataRef_RefType, List<string>>();
                    // fldRef is the text searched for inside rule specs. For example, DtName
                    // "Orders" and Name "Qty" give "[Orders].[Qty]".
                    string fldRef = "[" + fld.DtName + "].[" + fld.Name + "]";
                    bool isReferenced = false;
                    // The key passed to cbo is the field id and base field id joined by a colon,
                    // for example "12:7". Each returned row supplies a RefType and a RefId.
                    IESRecordset rs = refChecker.cbo(m_oDba, fld.Id + ":" + fld.BaseFldId);
                    Enum_DataRef_RefType refType;
                    // Rule-expression references are collected by RefId for a closer check below.
                    // MbScenario and MbList references are ignored, and any other reference type
                    // marks the field as referenced at once. The loop still reads the whole
                    // recordset either way.
                    while (!rs.eof)
                    {
                        refType = (Enum_DataRef_RefType)rs.get_fieldsInt("RefType");
                        if (refType == Enum_DataRef_RefType.eRefInRuleExp)
                        {
                            if (!refsByType.ContainsKey(refType))
                                refsByType.Add(refType, new List<string>());
                            refsByType[refType].Add(rs.get_fieldsText("RefId"));
                        }
                        else if (refType != Enum_DataRef_RefType.eRefInMbScenario &&
                        refType != Enum_DataRef_RefType.eRefInMbList)
                        {
                            isReferenced = true;
                        }
                        rs.MoveNext();
                    }
                    // The rule check runs only when no direct reference was found and at least one
                    // rule-expression reference was collected.
                    if (isReferenced == false && refsByType.Count > 0)
                    {
                        foreach (Enum_DataRef_RefType key in refsByType.Keys)
                        {
                            if (isReferenced) break;

                            if (key == Enum_DataRef_RefType.eRefInRuleExp)
                            {
                                cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
                                ruleRepo.Connect(m_oDba);
                                // All referring rules are loaded in one call by joining their
                                // RefIds with commas, for example "r1,r2".
                                cRules rules = ruleRepo.GetAll(new CESType_FilterRule { Ids = string.Join(",", refsByType[key].ToArray()) });
                                foreach (cRuleBase rule in rules)
                                {
                                    // For these four rule types the spec text is searched for
                                    // fldRef with a case-sensitive ordinal Contains. Any other
                                    // rule type counts as a reference without looking at its spec.
                                    if (rule.RuleType == Enum_RuleType.eRuleNon ||
                                    rule.RuleType == Enum_RuleType.eRuleCaxQry ||
                                    rule.RuleType == Enum_RuleType.eRuleWebApiReader ||
                                    rule.RuleType == Enum_RuleType.eRuleProcedureQry)
                                    {
                                        if (rule.RuleSpec.Contains(fldRef))
                                        {
                                            isReferenced = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        isReferenced = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (isReferenced)
                    {
                        // The error carries code 24143 and the field name. Returning here stops at
                        // the first referenced field, before any data has been changed.
                        SetErr(24143, fld.Name);
                        return false;
                    }
                    // A non-pic field with an EncryptColumn is listed as "baseId:EncryptColumn",
                    // for example "7:EncQty". Without one it is listed as the plain id, for
                    // example "7".
                    if (fld.BaseType == CESEnum_BaseType.esBaseTypePic || fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                    {
                        picFlds.Add(fld);
                    }
                    else if (string.IsNullOrEmpty(fld.EncryptColumn))
                    {
                        Pubfunc.f_appItemToList(fld.BaseFldId.ToString(), ref baseFldIds, ",");
                    }
                    else
                    {
                        Pubfunc.f_appItemToList(fld.BaseFldId.ToString() + ":" + fld.EncryptColumn, ref baseFldIds, ",");
                    }
                }
            }

            // From here until CommitTrans every step shares one transaction. ya.bxf runs before
            // the per-field ya.bxa calls.
            BeginTrans(ref inTrans);
            ya.bxf();   //delete all pics of t.id
            foreach (ESRtField fld in picFlds)
            {
                ya.bxa(fld, true);
            }

            // indexes is filled before UpdateFlds and reused after it, because both blocks test
            // the same condition. Those two blocks must stay in step.
            ESDBIndexs indexes = new ESDBIndexs();
            ESDBIndexRepo indexRepo = new ESDBIndexRepo();
            //drop all indexes relevant to the field names updated, save t
            if (!string.IsNullOrEmpty(baseFldIds) && t.Created)
            {
                indexRepo.JoinTrans(m_oDba);
                // Indexes are fetched by the table's DtId and the collected base field ids. A null
                // result is treated as a failure and goes to ThrowError, which lands in the catch
                // below.
                indexes = indexRepo.GetAll(t.DtId, baseFldIds);
                if (indexes == null)
                {
                    ThrowError(indexRepo.ErrInfo);
                }
                // indexRepo.cci is applied to each fetched index before UpdateFlds changes the
                // fields.
                foreach (ESDBIndex index in indexes)
                    indexRepo.cci(index);
            }
            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.JoinTrans(m_oDba);
            // UpdateFlds receives t by ref. A false result ends the save through ThrowError before
            // indexes are reapplied.
            if (!tableRepo.UpdateFlds(ref t))
            {
                ThrowError(tableRepo.ErrInfo);
            }
            if (!string.IsNullOrEmpty(baseFldIds) && t.Created)
            {
                // For each fetched index, every renamed field (Name differs from Name_0) that the
                // index contains gets its FldName replaced by the new name. The index is then
                // passed to cch.
                foreach (ESDBIndex index in indexes)
                {
                    foreach (ESRtField field in t.Fields)
                    {
                        if (field.Name == field.Name_0) continue;
                        if (index.IdxFlds.ContainsId(field.BaseFldId))
                            index.IdxFlds.ItemById(field.BaseFldId).FldName = field.Name;
                    }
                    if (!indexRepo.cch(index, null))
                        ThrowError(indexRepo.ErrInfo);
                }
            }

            // Three parallel comma lists are built in the same order, one entry per renamed field.
            // For example, renaming Qty to Quantity on field id 12 with base id 7 gives
            // "Qty:Quantity", "7" and "12".
            string renamedFlds = "", renamedBaseFldIds = "", renamedFldIds = "";
            foreach (ESRtField field in t.Fields)
            {
                if (field.Name == field.Name_0) continue;
                Pubfunc.f_appItemToList(string.Format("{0}:{1}", field.Name_0, field.Name), ref renamedFlds, ",");
                Pubfunc.f_appItemToList(field.BaseFldId.ToString(), ref renamedBaseFldIds, ",");
                Pubfunc.f_appItemToList(field.Id.ToString(), ref renamedFldIds, ",");
            }
            string listeners = "";
            // yl is called only when at least one field was renamed. It receives the new and old
            // table names together with the rename lists, and its result is kept as listeners for
            // use after the commit.
            if (!string.IsNullOrEmpty(renamedFlds))
            {
                listeners = yl(t.Name, t.Name_0, renamedFlds, t.DtId, renamedBaseFldIds, t.Id, renamedFldIds);
            }

            // The steps inside this block run only when the commit reports success.
            bool finished = CommitTrans(ref inTrans);
            if (finished)
            {
                t.__n517a53d11601961337305597();
                if (!string.IsNullOrEmpty(listeners))
                {
                    tableRepo.cpl(ref ts, listeners);   //notify those listeners to monitor time of updating t
                }

                // For created tables, EncryptChange runs through a new repository connected to st
                // rather than the joined transaction. If it fails, the catch below makes the
                // method return false even though the commit has already happened.
                if (t.Created)
                {
                    tableRepo = new ESRtTableRepo();
                    tableRepo.Connect(st);
                    if (!tableRepo.EncryptChange(ref t))
                    {
                        ThrowError(tableRepo.ErrInfo);
                    }
                }
            }
            ya.bxd();  //finished, will start trans by itself if in need
            return finished;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESM.SaveFlds: " + ex.Message, CESEnum_ErrType.Customed);
            ya.bxe();   //error, will rollback
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// SaveURecent delegates to ESUserRepo on the current connection, passing recentUseNum through
    /// unchanged (10 by default).
    /// </summary>
    public bool SaveURecent(int userId, Enum_URecType recType, string pk1, int recentUseNum = 10)
    {
        ESUserRepo er = new ESUserRepo();
        er.Connect(m_oDba);
        return er.SaveURecent(userId, recType, pk1, recentUseNum);
    }
    /// <summary>
    /// GetURecent reads back the stored recent list for the user and record type through
    /// ESUserRepo.
    /// </summary>
    public string GetURecent(int userId, Enum_URecType recType)
    {
        ESUserRepo er = new ESUserRepo();
        er.Connect(m_oDba);
        return er.GetURecent(userId, recType);
    }

    #region method NotifyRtDefChanged

    private void NotifyRtDefChanged(string rtName, string port)
    {
    }

    #endregion

    public bool TmpSave(ref string echoMsg, string rtId, string fileName, string shXml, string dtSheet, string fldRng, CESEnum_fileFormat compatibleDownward = CESEnum_fileFormat.xls)
    {
        bool inTrans = false;
        ClearErr();
        try
        {
            // SaveFile, bbc, IncrementVer and cpc share this transaction. Any false result from
            // them goes to ThrowError, and the catch turns it into a false return.
            BeginTrans(ref inTrans);
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.JoinTrans(this);
            if (!tmpRepo.SaveFile(rtId, fileName, shXml, compatibleDownward))
            {
                ThrowError(tmpRepo.ErrInfo);
            }
            // The physical work directory comes from the connection state and is handed to bbc
            // along with rtId.
            string wkDirPhys = DBHelper.GetKKWkDir(m_oConnState);
            tmpRepo.bbc(rtId, wkDirPhys, null);
            if (!tmpRepo.IncrementVer(rtId))
            {
                ThrowError(tmpRepo.ErrInfo);
            }
            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.JoinTrans(m_oDba);
            // cpc receives dtSheet, fldRng and rtId, and may write text into echoMsg. That text is
            // also included in the log entry below.
            if (!tableRepo.cpc(ref echoMsg, dtSheet, fldRng, rtId))
            {
                ThrowError(tableRepo.ErrInfo);
            }
            // The log entry is written after the commit through a separate connection on st. It is
            // added whether bFinished is true or false.
            bool bFinished = CommitTrans(ref inTrans);
            ESLogRepo logRepo = new ESLogRepo();
            logRepo.Connect(st);
            ESLogItem logItem = new ESLogItem(em.gcb(52837), em.gbz(52837) + ", " + echoMsg, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            logItem.RtId = rtId;
            logRepo.Add(logItem);
            return bFinished;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.TmpSave: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 把ShXml里的信息全部载入临时文件
    /// </summary>
    public bool TmpInitSheetInfo(string rtId, string shXml)
    {
        // ban is run twice with the same rtId and shXml, first on m_oDba and then after
        // reconnecting the same repository to yc. Both must succeed. No transaction is opened, so
        // the first write can stay in place when the second fails.
        ClearErr();
        cTmpRepo tmpRepo = new cTmpRepo();
        tmpRepo.Connect(m_oDba);
        if (!tmpRepo.ban(rtId, shXml))
        {
            SetErr(tmpRepo.ErrInfo);
            return false;
        }
        tmpRepo.Connect(yc);
        if (!tmpRepo.ban(rtId, shXml))
        {
            SetErr(tmpRepo.ErrInfo);
            return false;
        }
        return true;
    }
    /// <summary>
    /// 创建或恢复主键、备案日期、填写人、填写OU、填写岗位、状态为可用后,需要重新绑定的数据(主键信息、selectstatement)
    /// </summary>
    public bool RefreshSpecAfterCreateAndUnCreate(ESRtTable t)
    {
        bool inTrans = false;
        ClearErr();
        try
        {
            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.JoinTrans(m_oDba);
            BeginTrans(ref inTrans);
            // yr receives the current and previous table names joined by a colon, for example
            // "Orders:OrdersOld", an empty second argument and the table's DtId.
            yr(t.Name + ":" + t.Name_0, "", t.DtId);
            bool bFinished = CommitTrans(ref inTrans);
            return bFinished;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.RefreshSpecAfterCreateAndUnCreate: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    //case
    public bool CaseNew(string rtId, ref string fileName, ref string rcId, ref string wiId, ref string piId, ref int wftId, ref string wftName, ref string kk, ref string lockFlds, ref string hiddenFlds, ref string changedFlds, ref bool logoutAfterCommit, int userId = 0, string fromRcId = "", bool onlyShowCompletedFlds = false)
    {
        ClearErr();
        // abo and abp run before the try block, so exceptions from them are not turned into SetErr
        // and reach the caller directly.
        abo();
        abp();
        bool inTrans = false;
        try
        {
            #region input check
            string sheetInfo = "";
            // A userId of 0 means the current operator, taken from xb.UserId.
            if (userId == 0)
            {
                userId = xb.UserId;
            }
            CESType_Operator op = GetOperator(userId);
            // rcId and kk are ref parameters. When the caller passes them empty, the newly
            // generated values are returned through them.
            if (string.IsNullOrEmpty(rcId))
            {
                rcId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId);
            }
            if (string.IsNullOrEmpty(kk))
            {
                kk = Pubfunc.GetRndName();
            }
            // The kk work directory is created when missing, and fileName is set to that directory
            // plus kk before bbe may update it.
            string wkDir = DBHelper.GetKKWkDir(m_oConnState, kk);
            if (!System.IO.Directory.Exists(wkDir))
            {
                System.IO.Directory.CreateDirectory(wkDir);
            }
            fileName = wkDir + "\\" + kk;
            #endregion

            string tmpPath = "";
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(m_oConnState);
            // bbe runs before BeginTrans and receives tmpPath, fileName and sheetInfo by ref. This
            // file preparation is therefore outside the transaction opened below.
            tmpRepo.bbe(xf, rtId, ref tmpPath, ref fileName, ref sheetInfo, xlFileFormat, false);
            // Attachments are copied only for appNo 2 together with an ESWeb login.
            if (m_oConnState.loginInfo.appNo == 2 && m_oConnState.loginInfo.loginType == CESEnum_LoginType.logESWeb)
            {
                tmpRepo.bbd(rtId);   //copy attachments to tmp client folder.
            }
            BeginTrans(ref inTrans);
            cWorkflowRepo wfRepo = new cWorkflowRepo();
            wfRepo.Connect(yc);
            bool hasWorkflow = wfRepo.HasWorkflow(rtId);
            // With a workflow, StartProcess gets a list holding only the case's operator and fills
            // wiId, piId, wftId and wftName. Without a workflow those keep the caller's values.
            if (hasWorkflow)
            {
                CESType_RcOperator rcOp = new CESType_RcOperator();
                rcOp.RcId = rcId;
                rcOp.opUser = op;
                cRcOperators rcOps = new cRcOperators();
                rcOps.Add(rcOp);
                StartProcess(rtId, rcId, ref wiId, ref piId, ref wftId, ref wftName, rcOps);
            }
            // The case is saved as new with the workflow instance id, state -1 and loadMainPkey
            // set to true.
            SaveRepCase(rtId, ref rcId, ref op, "", true, wiId, -1, true);
            ESRtTableRepo tableRepo = new ESRtTableRepo();
            ESRtTables tables = tableRepo.GetAll_Local(rtId, yc, CESEnum_TabStyle.simple);
            BOTable boTable = null;
            // Each local table of the template gets one row with the case's kk and rn = 1,
            // inserted with "kk,rn" as the key fields.
            foreach (ESRtTable t in tables)
            {
                boTable = t.cnk();
                boTable.SetFldValue("kk", kk, 0, false, null, Enum_FldValueState.normal, true, false, true);
                boTable.SetFldValue("rn", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);
                boTable.Connect(yc);
                if (!boTable.Add2DB(-1, "kk,rn"))
                    ThrowError(boTable.ErrInfo);
            }
            // wftId is passed as the task id, so 0 selects the user's ACL fill fields and any
            // other value selects the task's editable fields.
            PrepareCaseSpec(rtId, op.UserId, wftId);
            //merge2Xlw
            if (!string.IsNullOrEmpty(xe.adw))
            {
                // Merging only happens when PrepareCaseSpec left a non-empty xe.adw, meaning some
                // fields are editable.
                MergeToCase(rtId, kk, op.UserId, xe.adw, m_oConnState.loginInfo.sesId, rcId, ref changedFlds, wiId);
            }
            aaf(rtId, kk);

            #region output
            // The locked and hidden field lists are returned to the caller through the ref
            // parameters.
            lockFlds = GetLockFlds(rtId, xe.adw);
            hiddenFlds = GetHiddenFlds(rtId, userId, wftId, onlyShowCompletedFlds);
            cTmp tmp = tmpRepo.GetOne_Local(rtId, m_sLocalDbKey);
            string action = "";
            string logText = "";
            // The action text depends on whether the template is query-only. It is combined with
            // the template name for the log written inside the transaction.
            if (tmp.QryOnly)
                action = em.gby(53139);
            else
                action = GetErrMsg(53143);
            logText = action + ": " + tmp.RtName;
            DBHelper.LogAction(m_oDba, m_oConnState,
                action, logText,
                rtId, rcId, wiId, CESEnum_LogType.UserOperation);
            bool finished = CommitTrans(ref inTrans);
            return finished;
            #endregion
        }
        catch (ESCustomedException esce)
        {
            // ESCustomedException is stored as-is. Any other exception is wrapped with the method
            // name prefix.
            SetErr(esce);
            return false;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.CaseNew: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    #region method GetOperator

    private CESType_Operator GetOperator(int userId = 0)
    {
        // For 0 or the current user, the existing xb operator object itself is returned rather
        // than a new one.
        if (userId == 0 || userId == xb.UserId)
        {
            return xb;
        }
        ESUser user = GetUser(userId);
        return ToOperator(user);
    }

    private ESUser GetUser(int userId)
    {
        // xd serves as a per-instance cache. A fetched user is added under both its name and its
        // id, so later calls skip the repository.
        if (xd.ContainsId(userId))
        {
            return xd.ItemById(userId);
        }
        ESUserRepo userRepo = new ESUserRepo();
        userRepo.Connect(m_oDba);
        ESUser user = userRepo.GetOne(userId, null);
        if (user == null)
        {
            ThrowError(userRepo.ErrInfo);
        }
        xd.Add(user.Name, user, user.Id);
        return user;
    }

    private CESType_Operator ToOperator(ESUser user)
    {
        // Only the id, login, name and department fields are copied onto the new operator.
        CESType_Operator op = new CESType_Operator();
        op.UserId = user.Id;
        op.UserLogin = user.Login;
        op.UserName = user.Name;
        op.DeptId = user.DeptId;
        op.DeptName = user.DeptName;

        return op;
    }

    private bool StartProcess(string rtId, string rcId, ref string wiId, ref string piId, ref int wftId, ref string wftName, cRcOperators rcOps)
    {
        cProcInstRepo procRepo = new cProcInstRepo();
        // The process repository joins this object's transaction together with xf. The method
        // returns true whenever ThrowError is not reached.
        procRepo.JoinTrans(this, xf);
        if (!procRepo.Start(rtId, rcId, ref wiId, ref piId, ref wftId, ref wftName, rcOps))
        {
            ThrowError(procRepo.ErrInfo);
        }
        return true;
    }

    private void SaveRepCase(string rtId, ref string rcId, ref CESType_Operator op, string desc = "", bool isNew = true, string wiId = "", int state = -1, bool loadMainPkey = false)
    {
        cRepCase repCase = new cRepCase();
        repCase.Id = rcId;
        repCase.RtId = rtId;
        // The same operator is recorded as both Filler and LstFiller.
        repCase.Filler = op;
        repCase.LstFiller = op;
        repCase.Desc = desc;
        repCase.WiId = wiId;
        repCase.State = state;
        // The shared yf repository is used when set. Otherwise a new one is created and joined to
        // this transaction.
        cRepCaseRepo caseRepo = yf;
        if (caseRepo == null)
        {
            caseRepo = new cRepCaseRepo();
            caseRepo.JoinTrans(this);
        }
        bool saved = false;
        // New cases go through qn with loadMainPkey and the operator's id and name. Existing cases
        // must first be found by GetOne, then qp is told whether a workflow instance id was given.
        if (isNew)
        {
            saved = caseRepo.qn(ref repCase, loadMainPkey, op.UserId, op.UserName);
        }
        else
        {
            cRepCase existing = caseRepo.GetOne(rcId);
            if (existing == null)
            {
                ThrowError(caseRepo.ErrDescription);
            }
            else
            {
                saved = caseRepo.qp(repCase, !string.IsNullOrEmpty(wiId));
            }
        }
        if (!saved)
        {
            ThrowError(caseRepo.ErrDescription);
        }
    }

    private void PrepareCaseSpec(string rtId, int userId, int tId = 0, bool loadBarcodeFlds = false)
    {
        // The spec fields are reset and keyed by rtId and tId before being recomputed, so values
        // left over from an earlier case don't carry over.
        xe.adw = "";
        xe.adx = "";
        xe.adz = "";
        xe.ady = "";
        xe.aea = "";
        xe.adv = rtId;
        xe.aeb = tId;
        // tId 0 takes the user's ACL fill fields. Any other tId takes that task's editable fields.
        // Either result may be "*", empty or a comma list of field ids.
        if (tId == 0)
        {
            xe.adw = GetFillFldsOfUser(rtId, userId);
        }
        else
        {
            xe.adw = GetEditableFldsOfTask(tId);
        }
        // Auto-id and base64 fields are computed only when some fields are editable. GetAutoIdFlds
        // also fills xe.adz with the matching field ids through its ref parameter.
        if (!string.IsNullOrEmpty(xe.adw))
        {
            xe.adx = GetAutoIdFlds(rtId, xe.adw, ref xe.adz);
            xe.aec = GetBase64Flds(rtId, xe.adw);
        }
        if (loadBarcodeFlds)
        {
            xe.aea = GetBarcodeFlds(rtId);
        }
        // SaveCaseSpec persists the xe values for this rtId and tId.
        SaveCaseSpec();
    }

    private string GetEditableFldsOfTask(int tId)
    {
        string fldIds = "";
        // Only ES_WftFld rows with the given TId and Editable = 1 are read. Their RtfIds are
        // returned as a comma list, or "" when none match.
        BOTable taskFlds = xf.ddc("ES_WftFld");
        taskFlds.Connect(yc);
        taskFlds.SetFilter("TId", tId);
        taskFlds.SetFilter("Editable", 1);
        if (!taskFlds.GetList(false, "RtfId", ""))
        {
            ThrowError(taskFlds.ErrInfo);
        }
        if (taskFlds.RecordNum == 0)
        {
            return "";
        }
        fldIds = taskFlds.LinkFldValue("RtfId", "", ",");
        return fldIds;
    }

    private string GetFillFldsOfUser(string rtId, int userId)
    {
        // WxMp logins get "*", which the callers treat as every field with no id filter.
        if (st.loginInfo.loginType == CESEnum_LoginType.logWxMp)
        {
            return "*";
        }
        BOTable acl = new BOTable();
        acl.Connect(m_oDba);
        acl.SetTableName("ES_v_TmpAclUser_rf");
        acl.AddField("RtId", ObraVan.ESDataTypes.String);
        acl.AddField("UserId", ObraVan.ESDataTypes.Integer);
        acl.AddField("CU", ObraVan.ESDataTypes.Integer);
        acl.AddField("FillFlds", ObraVan.ESDataTypes.String);
        acl.SetFilter("RtId", rtId);
        acl.SetFilter("UserId", userId);
        // Only ACL rows with CU greater than 0 are read.
        acl.SetFilter("CU", 0, ">");
        if (!acl.GetList(false, "FillFlds", "FillFlds", false, 0, false))
        {
            ThrowError(acl.ErrInfo);
        }
        if (acl.RecordNum == 0)
        {
            return "";
        }
        string fillFlds = "";
        string result = "";
        for (int i = 0; i < acl.RecordNum; i++)
        {
            fillFlds = acl.GetFldText("FillFlds", i);
            // A row with an empty FillFlds gives "*" and stops the loop. Otherwise each row's list
            // is combined into result with f_mergeSet.
            if (string.IsNullOrEmpty(fillFlds))
            {
                result = "*";
                break;
            }
            Pubfunc.f_mergeSet(fillFlds, ref result, ',');
        }
        return result;
    }

    private string GetAutoIdFlds(string rtId, string fldIds, ref string autoIdFldIds)
    {
        if (string.IsNullOrEmpty(fldIds))
        {
            return "";
        }
        BOTable flds = xf.ddc("ES_v_Rtfs");
        flds.Connect(yc);
        flds.SetFilter("RtId", rtId);
        // "*" leaves out the RtfId filter, so every matching field of the template is considered.
        if (fldIds != "*")
        {
            flds.SetFilterIn("RtfId", fldIds, false, ',');
        }
        flds.SetFilter("StdType", 2);
        flds.SetFilter("AutoIdGen", 1);
        // Rows are ordered by DtName then FldName, which the grouping loop relies on.
        if (!flds.GetList(false, "DtName,FldName,RtfId", "DtName,FldName", false, 0, false))
        {
            ThrowError(flds.ErrInfo);
        }
        if (flds.RecordNum == 0)
        {
            return "";
        }
        string result = "";
        string lastDtName = "";
        string dtName = "";
        // Consecutive rows with the same DtName are grouped. For example, rows (A,x), (A,y), (B,z)
        // give "A:x,y;B:z", while autoIdFldIds collects the RtfIds of all three.
        for (int i = 0; i < flds.RecordNum; i++)
        {
            dtName = flds.GetFldText("DtName", i);
            if (dtName != lastDtName)
            {
                if (lastDtName != "")
                {
                    result += ";";
                }
                result = result + dtName + ":";
                lastDtName = dtName;
            }
            else
            {
                result += ",";
            }
            result += flds.GetFldText("FldName", i);
            Pubfunc.f_appItemToList(flds.GetFldText("RtfId", i), ref autoIdFldIds, ",");
        }
        return result;
    }

    private string GetBase64Flds(string rtId, string fldIds)
    {
        if (string.IsNullOrEmpty(fldIds))
        {
            return "";
        }
        BOTable flds = xf.ddc("ES_v_Rtf_FilePropBind");
        flds.Connect(yc);
        flds.SetFilter("RtId", rtId);
        if (fldIds != "*")
            flds.SetFilterIn("RtfId", fldIds, false, ',');
        // Only binding rows of Type 5 are read. Each one becomes an "RtfId:BindRtfId" entry, for
        // example "12:15,13:16".
        flds.SetFilter("Type", 5);
        if (!flds.GetList(false, "RtfId,BindRtfId", ""))
        {
            ThrowError(flds.ErrInfo);
        }
        if (flds.RecordNum == 0)
        {
            return "";
        }
        string result = "";
        for (int i = 0; i < flds.RecordNum; i++)
        {
            Pubfunc.f_appItemToList(flds.GetFldText("RtfId", i) + ":" + flds.GetFldText("BindRtfId", i), ref result, ",");
        }
        return result;
    }

    private string GetBarcodeFlds(string rtId)
    {
        ESRtTables tables = aam(rtId);
        string result = "";
        string tableFlds = "";
        // Each table contributes "Table:f1,f2" when it has 2D-barcode fields, and tables are
        // joined with ";". Tables without such fields are left out.
        foreach (ESRtTable table in tables)
        {
            tableFlds = "";
            foreach (ESRtField field in table.Fields)
            {
                if (field.StdType == CESEnum_StdType.std2dBarcode)
                {
                    Pubfunc.f_appItemToList(field.Name, ref tableFlds, ",");
                }
            }
            if (!string.IsNullOrEmpty(tableFlds))
            {
                Pubfunc.f_appItemToList(table.Name + ":" + tableFlds, ref result, ";");
            }
        }
        return result;
    }

    private void SaveCaseSpec()
    {
        // IndexSpec is read for the template regardless of TId before the delete below. This keeps
        // its value even when the row being replaced is the only one holding it.
        BOTable spec = xf.ddc("rt_fillprop");
        spec.Connect(yc);
        spec.SetFilter("RtId", xe.adv);
        if (!spec.GetOne("IndexSpec", false))
        {
            ThrowError(spec.ErrInfo);
        }
        if (spec.RecordNum > 0)
        {
            xe.ady = spec.GetFldText("IndexSpec", 0);
        }

        // A fresh rt_fillprop object joined to the yc transaction deletes the rows for this RtId
        // and TId, then inserts one row built from the xe values.
        spec = xf.ddc("rt_fillprop");
        spec.JoinTrans(yc);
        spec.SetFilter("RtId", xe.adv);
        spec.SetFilter("TId", xe.aeb);
        if (!spec.Delete(true, 0, -1))
        {
            ThrowError(spec.ErrInfo);
        }
        spec.SetFldValue("RtId", xe.adv, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("FldsHasAuth", xe.adw, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("fldsHasAutoIdBefsave", xe.adx, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("fldIdsHasAutoIdBeforesave", xe.adz, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("IndexSpec", xe.ady, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("FldsHasBarcodeBefSave", xe.aea, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("TId", xe.aeb, 0, false, null, Enum_FldValueState.normal, true, false, true);
        spec.SetFldValue("FldsBase64", xe.aec, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (!spec.Add2DB(-1, ""))
        {
            ThrowError(spec.ErrInfo);
        }
    }

    private void LoadCaseSpec(string rtId, int tId)
    {
        // Loading is skipped when xe already holds the spec for the same rtId and tId.
        if (xe.adv == rtId && xe.aeb == tId)
        {
            return;
        }
        BOTable spec = xf.ddc("rt_fillprop");
        spec.ClearValuesAndFilter();
        spec.SetFilter("RtId", rtId);
        spec.SetFilter("TId", tId);
        if (!spec.GetOne(""))
        {
            ThrowError(spec.ErrInfo);
        }
        // Values come from the first returned row and overwrite every xe spec field.
        xe.adv = spec.GetFldText("RtId", 0);
        xe.adw = spec.GetFldText("FldsHasAuth", 0);
        xe.adx = spec.GetFldText("fldsHasAutoIdBefsave", 0);
        xe.adz = spec.GetFldText("fldIdsHasAutoIdBeforesave", 0);
        xe.ady = spec.GetFldText("IndexSpec", 0);
        xe.aea = spec.GetFldText("FldsHasBarcodeBefSave", 0);
        xe.aeb = spec.GetFldValue<int>("TId", 0);
        xe.aec = spec.GetFldText("FldsBase64", 0);
    }

    private string GetLockFlds(string rtId, string fldsHasAuth)
    {
        BOTable flds = xf.ddc("ES_v_Rtfs");
        flds.Connect(yc);
        flds.SetFilter("RtId", rtId);
        flds.SetFilter("Locked", 1);
        // Three queries run in sequence: locked fields, then unlocked identity fields, then,
        // unless fldsHasAuth is "*", unlocked non-identity fields. The later calls pass true as
        // the fourth argument to GetList. Filters set for one query stay in force for the next
        // unless they are reset.
        if (!flds.GetList(false, "RtfId", ""))
        {
            ThrowError(flds.ErrInfo);
        }
        flds.SetFilter("Locked", 0);
        flds.SetFilter("IsIdentity", 1);
        if (!flds.GetList(false, "RtfId", "", true))
        {
            ThrowError(flds.ErrInfo);
        }
        if (fldsHasAuth != "*")
        {
            flds.SetFilter("IsIdentity", 0);
            if (!string.IsNullOrEmpty(fldsHasAuth))
            {
                // SetFilterIn is called with true as its third argument against the authorized
                // ids, and only when that list is not empty.
                flds.SetFilterIn("RtfId", fldsHasAuth, true, ',');
            }
            if (!flds.GetList(false, "RtfId", "", true))
            {
                ThrowError(flds.ErrInfo);
            }
        }
        if (flds.RecordNum == 0)
        {
            return "";
        }
        return flds.LinkFldValue("RtfId", "", ",");
    }

    private string GetHiddenFlds(string rtId, int userId, int tId, bool onlyShowCompletedFlds = false, string wiId = "", bool mergeTaskHidden = false, bool useGiven = false, string givenFlds = "")
    {
        string hiddenIds = "";
        // The hidden ids come from the given list, from the task alone when tId is non-zero and no
        // merge is requested, or from the user's ACL, optionally merged with the task's hidden
        // fields.
        if (useGiven)
        {
            hiddenIds = givenFlds;
        }
        else if (tId != 0 && mergeTaskHidden == false)
        {
            hiddenIds = GetHiddenFldsOfTask(tId, onlyShowCompletedFlds, wiId, rtId);
        }
        else
        {
            hiddenIds = GetHiddenFldsOfUser(rtId, userId);
            if (mergeTaskHidden)
            {
                Pubfunc.f_mergeSet(GetHiddenFldsOfTask(tId, onlyShowCompletedFlds, wiId, rtId), ref hiddenIds, ',');
            }
        }
        if (hiddenIds == "")
        {
            return "";
        }
        BOTable flds = xf.ddc("ES_v_Rtfs");
        flds.SetFilter("RtId", rtId);
        flds.SetFilterIn("RtfId", hiddenIds);
        // Rows are ordered by RttId and grouped per table. For example, rows (3,10), (3,11),
        // (4,20) give "3:10,11;4:20".
        if (!flds.GetList(false, "RttId,RtfId", "RttId"))
        {
            ThrowError(flds.ErrInfo);
        }
        int lastRttId = 0;
        int rttId = 0;
        string result = "";
        for (int i = 0; i < flds.RecordNum; i++)
        {
            rttId = flds.GetFldValue<int>("RttId", i);
            if (rttId != lastRttId)
            {
                if (lastRttId != 0)
                {
                    result += ";";
                }
                result = result + rttId + ":";
                lastRttId = rttId;
            }
            else
            {
                result += ",";
            }
            result += flds.GetFldValue<int>("RtfId", i);
        }
        return result;
    }

    private string GetHiddenFldsOfUser(string rtId, int userId)
    {
        BOTable acl = new BOTable();
        acl.Connect(m_oDba);
        acl.SetTableName("ES_v_TmpAclUser_rf");
        acl.AddField("RtId", ObraVan.ESDataTypes.String);
        acl.AddField("UserId", ObraVan.ESDataTypes.Integer);
        acl.AddField("HiddenFlds", ObraVan.ESDataTypes.String);
        acl.SetFilter("RtId", rtId);
        acl.SetFilter("UserId", userId);
        if (!acl.GetList(false, "", "HiddenFlds", false, 0, false))
        {
            ThrowError(acl.ErrInfo);
        }
        if (acl.RecordNum == 0)
        {
            return "";
        }
        string result = "";
        string fields = "";
        for (int i = 0; i < acl.RecordNum; i++)
        {
            fields = acl.GetFldText("HiddenFlds", i);
            // A row with an empty HiddenFlds ends the method with "". Otherwise the first row's
            // list is taken as the start, and each later row is combined with it through
            // f_setMixed.
            if (fields == "") { return ""; }//此时为全不隐藏
            if (i == 0)
            {
                result = fields;
            }
            else
            {
                result = Pubfunc.f_setMixed(fields, result, ',');
            }
        }
        return result;
    }

    private string GetHiddenFldsOfTask(int tId, bool onlyShowCompletedFlds = false, string wiId = "", string rtId = "")
    {
        string hiddenIds = "";
        BOTable taskFlds = xf.ddc("ES_WftFld");
        taskFlds.Connect(yc);
        taskFlds.SetFilter("TId", tId);
        taskFlds.SetFilter("Hidden", 1);
        if (!taskFlds.GetList(false, "RtfId", ""))
        {
            ThrowError(taskFlds.ErrInfo);
        }
        if (taskFlds.RecordNum == 0)
        {
            return "";
        }
        hiddenIds = taskFlds.LinkFldValue("RtfId", "", ",");
        // Without onlyShowCompletedFlds, the result is just the task's hidden field ids.
        if (!onlyShowCompletedFlds)
        {
            return hiddenIds;
        }
        BOTable finishedTasks = new BOTable();
        finishedTasks.Connect(m_oDba);
        finishedTasks.SetTableName("ES_v_WftFinishedBefore");
        finishedTasks.AddField("WiId", ObraVan.ESDataTypes.String);
        finishedTasks.AddField("TId", ObraVan.ESDataTypes.Integer);
        finishedTasks.SetFilter("WiId", wiId);
        if (!finishedTasks.GetList(false, "TId", "TId", false, 0, false))
        {
            ThrowError(finishedTasks.ErrInfo);
        }
        // The finished task ids for the workflow instance select the fields that those tasks did
        // not hide. f_setMinus then removes the current task's hidden ids from that list.
        string finishedTIds = finishedTasks.LinkFldValue("TId", "", ",");
        taskFlds.ClearValuesAndFilter();
        taskFlds.SetFilterIn("TId", finishedTIds);
        taskFlds.SetFilter("Hidden", 0);
        if (!taskFlds.GetList(false, "RtfId", "", false, 0, false))
        {
            ThrowError(taskFlds.ErrInfo);
        }
        string shownIds = taskFlds.LinkFldValue("RtfId", "", ",");
        Pubfunc.f_setMinus(ref shownIds, hiddenIds, ',');
        BOTable allFlds = xf.ddc("ES_v_Rtfs");
        allFlds.SetFilter("RtId", rtId);
        if (!allFlds.GetList(false, "RtfId", ""))
        {
            ThrowError(allFlds.ErrInfo);
        }
        // The result is every field of the template minus the shown ids. So only fields visible in
        // a finished task, and not hidden by this task, stay visible.
        string result = allFlds.LinkFldValue("RtfId", "", ",");
        Pubfunc.f_setMinus(ref result, shownIds, ',');
        return result;
    }

    private void MergeToCase(string rtId, string kk, int userId, string fldsHasAuth, string sesId, string rcId, ref string changedFlds, string wiId = "")
    {
        // aab runs before aad, and both receive the same rtId, kk and fldsHasAuth. aab also gets
        // the session, case and workflow ids and may update changedFlds.
        aab(rtId, kk, userId, fldsHasAuth, sesId, rcId, ref changedFlds, wiId, null);
        aad(rtId, kk, fldsHasAuth);
    }

    #endregion
}
