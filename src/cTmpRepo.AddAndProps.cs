/*
 * Creates, saves, reads and lock-updates spreadsheet templates through the repository's table
 * layer. Add inserts a new template with a generated id, a designer ACL and optional default
 * properties. SaveFile and _SaveSheetInfoXml store the file blob, protection, format and sheet
 * rows, and UpdateProp writes properties, the export watermark, the mobile function, reference
 * relations and changed lock rules. SetLock_Rt resets ES_RepCase state columns and then runs SQL
 * generated from a rule spec. Writing methods share one pattern: BeginTrans sets bOwnTrans,
 * CommitTrans runs only after every step succeeds, and EndTrans in finally gets that flag.
 * SubTable objects are shared across calls, so most methods clear their values and filters first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Microsoft.VisualBasic;
using ObraVan;

    public partial class cTmpRepo : cBORepo
    {
        /// <summary>
        /// Alias for azz, through which UpdateProp and SetAcl pass each collected reference
        /// relation, keyed by reference type and id.
        /// </summary>
        private cl _refAgent => azz;

        /// <summary>
        /// Builds and inserts a new template with a fresh RtId, the default index spec and a
        /// designer ACL for the logged-in user with all four rights set. When dftProp is true it
        /// also turns on nine default properties. There is no catch, so an exception leaves through
        /// finally, where EndTrans still runs. A false return from the insert skips the commit and
        /// the log entry.
        /// </summary>
        public bool Add(ref cTmp x, string fileName, bool dftProp = true)
        {
            bool bOwnTrans = false;

            try
            {
                // Requests one id from the template id sequence and appends ".1"; for example, a
                // returned id of 120 gives the RtId "120.1".
                x.RtId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdTmpId, 1).ToString() + ".1";
                // Default index spec made of three placeholders; UpdateProp later scans IndexSpec
                // with the bab pattern for summary relations.
                x.IndexSpec = "<{vDate}>,<{vDept}>,<{vUserName}>";
                cBODesignAci acl = new cBODesignAci();
                acl.DesignerId = m_oConnState.loginInfo.userId;
                acl.DesignerName = m_oConnState.loginInfo.userName;
                acl.Dgn = true;
                acl.Map = true;
                acl.Qry = true;
                acl.Rewrite = true;
                x.DesignAcl.Add(acl);
                if (dftProp)
                {
                    x.Prop.LockFormula = true;
                    x.Prop.ProtectOnOpen = true;
                    x.Prop.PromptNext = true;
                    x.Prop.SetFormat = true;
                    x.Prop.DisableExlEventWhenGetFinger = true;
                    x.Prop.ProtectOnExport = true;
                    x.Prop.ProtectOnExportChg = true;
                    x.Prop.MergeLink = true;
                    x.Prop.ExportSysCol = true;
                }
                // Binary fields are prepared from fileName before the transaction starts, so this
                // work is not held inside it.
                _SetTmpBinFld(ref x, fileName, false);

                BeginTrans(ref bOwnTrans);

                // Inserts the main record together with the ES_TmpAdd and ES_TmpProp sub-tables;
                // on false the commit is skipped and the error stays set by the base call.
                if (!Add(true, "ES_TmpAdd,ES_TmpProp")) return false;

                bool ret = CommitTrans(ref bOwnTrans);
                if (ret)
                {
                    // The added template is the stored one from now on (a following UpdateProp finds it by RtId).
                    x.MarkSaved();
                    // The same number serves as the log id and as the message id for GetErrMsg,
                    // which gets the template name; logging happens only after a successful
                    // commit.
                    int logId = 52836;
                    int noId = 52836;
                    LogAction(logId, GetErrMsg(noId, x.Name),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                }
                return ret;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }
        
        /// <summary>
        /// Stores a new template file and/or sheet XML and then increments the version, all in one
        /// transaction. When both inputs are empty it returns true without touching the database.
        /// ESCustomedException keeps its own error through SetErr(ex); any other exception is
        /// wrapped in a custom message. Each step that fails returns false before CommitTrans.
        /// </summary>
        public bool SaveFile(string rtId, string fileName, string shXml,
            CESEnum_fileFormat compatibleDownward = CESEnum_fileFormat.xls)
        {
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(shXml)) return true;

            // Clears leftover field values in this repository's tables, so values from an earlier
            // call are not written with this save.
            ClearValues();

            bool bOwnTrans = false;

            try
            {
                BeginTrans(ref bOwnTrans);

                if (!string.IsNullOrEmpty(fileName))
                {
                    BOTable tmpAddTable = SubTable("ES_TmpAdd");
                    tmpAddTable.ClearValues();
                    tmpAddTable.SetFldValue("RtId", rtId, rtId);
                    // Loads the blob for TmpFile from fileName into row 0 of ES_TmpAdd, keyed by
                    // RtId.
                    tmpAddTable.SetFldBlob("TmpFile", fileName, 0);

                    // The field list limits the update to TmpFile, so other ES_TmpAdd columns such
                    // as Css keep their stored values.
                    if (!tmpAddTable.Update2DB(-1, "", "TmpFile"))
                        ThrowError(tmpAddTable.ErrInfo);
                }

                // Called without transDba, so the sheet save does its own BeginTrans inside the
                // transaction already begun here.
                if (!string.IsNullOrEmpty(shXml) && !_SaveSheetInfoXml(rtId, shXml, compatibleDownward))
                    return false;

                // The version is raised only after the file and sheet writes succeed, and it
                // commits together with them.
                if (!IncrementVer(rtId))
                    return false;

                return CommitTrans(ref bOwnTrans);
            }
            catch (ESCustomedException ex)
            {
                SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.SaveFile: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }

        /// <summary>
        /// Parses shXml into a temporary template's sheets and writes the result in three steps.
        /// First ES_Tmp gets ProtectType and FileFormat. Then, for workbook-structure protection,
        /// four ES_TmpProp flags are cleared. Last, every ES_TmpSheet row for rtId is replaced.
        /// transDba lets a caller bring its own accessor's transaction into this save.
        /// </summary>
        internal bool _SaveSheetInfoXml(string rtId, string shXml,
            CESEnum_fileFormat compatibleDownward = CESEnum_fileFormat.xls, IDBAccessor transDba = null)
        {
            ClearValues();

            cTmp tmp = new cTmp();
            tmp.RtId = rtId;
            tmp.RtId_0 = rtId;
            tmp.Sheets.FromXml(shXml);

            // Joining has to come before BeginTrans so the begin call sees the caller's
            // transaction.
            if (transDba != null)
                JoinTrans(transDba);

            bool bOwnTrans = false;

            try
            {
                BeginTrans(ref bOwnTrans);

                BOTable tmpTable = SubTable("ES_Tmp");
                tmpTable.SetFldValue("RtId", rtId, rtId);
                tmpTable.SetFldValue("ProtectType", (int)tmp.Sheets.ProtectType);
                tmpTable.SetFldValue("FileFormat", (int)compatibleDownward);

                if (!tmpTable.Update2DB(-1, "", "ProtectType,FileFormat"))
                    ThrowError(tmpTable.ErrInfo);

                // Only for workBookStruct protection are LockFormula, CalculationFormula,
                // CalculationFormulaUpd and SetFormat forced to 0. The update names just these
                // four columns, so the other properties stay as stored.
                if (tmp.Sheets.ProtectType == CESEnum_ProtectType.workBookStruct)
                {
                    tmpTable = SubTable("ES_TmpProp");
                    tmpTable.SetFldValue("RtId", rtId, rtId);
                    tmpTable.SetFldValue("LockFormula", 0);
                    tmpTable.SetFldValue("CalculationFormula", 0);
                    tmpTable.SetFldValue("CalculationFormulaUpd", 0);
                    tmpTable.SetFldValue("SetFormat", 0);

                    if (!tmpTable.Update2DB(-1, "", "LockFormula,CalculationFormula,CalculationFormulaUpd,SetFormat"))
                        ThrowError(tmpTable.ErrInfo);
                }

                // Delete-then-add: all sheet rows of rtId are removed first, so sheets missing
                // from the new XML do not survive. _AddSheetInfo2Table then fills the sub-table
                // from the parsed sheets, and Add2DB writes them.
                tmpTable = SubTable("ES_TmpSheet");
                tmpTable.SetFilter("RtId", rtId);
                if (!tmpTable.Delete(true, 0))
                    ThrowError(tmpTable.ErrInfo);
                _AddSheetInfo2Table(tmp);
                if (!tmpTable.Add2DB(-1))
                    ThrowError(tmpTable.ErrInfo);

                return CommitTrans(ref bOwnTrans);
            }
            catch (ESCustomedException ex)
            {
                SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.SaveFile: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }

        /// <summary>
        /// Writes css into the Css column of the ES_TmpAdd row for rtId; the field list keeps
        /// TmpFile and other columns untouched.
        /// </summary>
        public bool SaveCss(string rtId, string css)
        {
            BOTable tmpAddTable = SubTable("ES_TmpAdd");
            tmpAddTable.ClearValues();
            tmpAddTable.SetFldValue("RtId", rtId, rtId);
            tmpAddTable.SetFldBlob("Css", css, 0);

            bool bOwnTrans = false;

            try
            {
                BeginTrans(ref bOwnTrans);

                if (!tmpAddTable.Update2DB(-1, "", "Css"))
                {
                    return false;
                }

                return CommitTrans(ref bOwnTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.SaveCss: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }
        /// <summary>
        /// Reads the stored Css text for a template. For any app other than es2Svr it first checks
        /// the user's ACL level on rtId and returns the literal "a" when the level is not
        /// permitted. A read failure sets the error and returns "". A missing row also returns ""
        /// but sets no error.
        /// </summary>
        public string GetCss(string rtId, bool withPic = false)
        {
            if (m_oConnState.loginInfo.appNo != (int)CESEnum_AppNo.es2Svr)
            {
                int lvl = cESAcl.f_getAclLevel(ref m_oConnState, m_oConnState.db, rtId, m_oConnState.loginInfo.userId);
                if (!cESAcl.f_isPermitted(m_oConnState.db, lvl))
                    return "a";
            }

            BOTable tmpAddTable = SubTable("ES_TmpAdd");
            tmpAddTable.ClearValuesAndFilter();
            tmpAddTable.SetFilter("RtId", rtId);

            if (!tmpAddTable.GetOne("Css"))
            {
                SetErr(tmpAddTable.ErrInfo);
                return "";
            }
            if (tmpAddTable.RecordNum == 0)
                return "";

            // _SetPic runs only when withPic is set and a row was found, just before the Css text
            // is returned.
            if (withPic)
                _SetPic(rtId);
            return tmpAddTable.GetFldSource("Css");
        }

        /// <summary>
        /// Stores makeWeb as 1 or 0 in ES_Tmp.IfMakeWeb for rtId; the field list limits the update
        /// to that column.
        /// </summary>
        public bool UpdatePropMakeWeb(string rtId, bool makeWeb)
        {
            BOTable tmpTable = SubTable("ES_Tmp");
            tmpTable.ClearValues();
            tmpTable.SetFldValue("RtId", rtId, rtId);
            tmpTable.SetFldValue("IfMakeWeb", makeWeb ? 1 : 0);

            bool bOwnTrans = false;

            try
            {
                BeginTrans(ref bOwnTrans);

                if (!tmpTable.Update2DB(-1, "", "IfMakeWeb"))
                {
                    return false;
                }

                return CommitTrans(ref bOwnTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.UpdatePropMakeWeb: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }

        /// <summary>
        /// Saves a template's properties and everything tied to them in one transaction. Relations
        /// and compiled ACL expressions are gathered before BeginTrans. Inside it the order is:
        /// export watermark, tables, optional mobile function, reference relations, then lock rules
        /// whose spec changed. SetOldExp runs only after the commit, so a failed save keeps the old
        /// snapshot and the next call re-runs those rules. Any exception becomes a custom error and
        /// a false return.
        /// </summary>
        public bool UpdateProp(ref cTmp x, bool withAcl = true,
            bool withCaxProp = false, bool updBlob = true, bool withMbEnable = false)
        {
            Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> refLs = 
                new Dictionary<Enum_DataRef_RefType, ESType_RuleRelation>();
            Dictionary<int, ESType_RuleRelation> userRolRefLs = 
                new Dictionary<int, ESType_RuleRelation>();

            bool bOwnTrans = false;

            try
            {
                // Table list grows with the options; with withAcl and withCaxProp both set it
                // becomes "ES_Tmp,ES_TmpProp,ES_Acl,ES_AclDept,ES_TMP_CAXPROP".
                string tables = "ES_Tmp,ES_TmpProp";

                _GetAddonTmpReRela(ref x, ref refLs);

                if (withAcl)
                {
                    // Also compiles each byData ACL read expression into its ExpSpec before the
                    // tables are written, so the update stores the compiled form.
                    _GetAcl_ExpReRela(ref x, ref userRolRefLs);
                    tables += ",ES_Acl,ES_AclDept";
                }

                _SetTmpBinFld(ref x, "", true);

                BeginTrans(ref bOwnTrans);

                // Existing export watermark rows are removed on every update, so a template that
                // stops using custom marking keeps none; only the custom type adds one back.
                if (!_SetWaterMarking(x.RtId))
                    return false;

                if (x.Prop.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
                {
                    // UseFor and RtId are set so the new row matches the filter _SetWaterMarking
                    // deletes by on the next update.
                    x.Prop.ESWaterMarking.UseFor = CESEnum_WaterMarkingUseFor.Export;
                    x.Prop.ESWaterMarking.RtId = x.RtId;

                    if (!_AddWaterMarking(x.Prop.ESWaterMarking))
                        return false;
                }

                if (withCaxProp)
                    tables += ",ES_TMP_CAXPROP";

                string fldList = "";
                // With updBlob false, the field list is the main table's names without
                // LogoImgData, so the stored logo image is not overwritten; with updBlob true an
                // empty list is passed.
                if (!updBlob)
                {
                    fldList = MainTable.FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false, true, false, false, true);
                    Pubfunc.f_removeItemFromList("LogoImgData", ref fldList);
                }

                if (!Update(true, tables, true, fldList))
                    return false;

                // Links the template to a mobile function. A FuncId of 0 means none is linked yet,
                // so a new one is filled from the template's id, name and number, with DirectFill
                // set for query-only templates. A new inventory list is saved first so its ListId
                // can be stored in FormList. Enable is refreshed whether the function is new or
                // existing.
                if (withMbEnable)
                {
                    MbFuncInfoRepository repo = new MbFuncInfoRepository();
                    repo.Connect(st);

                    MbFuncInfo fi = repo.GetFuncInfoByLinkId(x.RtId, false);
                    if (fi.FuncId == 0)
                    {
                        if (x.QryOnly)
                            fi.DirectFill = true;
                        fi.LinkId = x.RtId;
                        fi.FuncName = x.Name;
                        fi.FuncNo = x.No;
                        fi.LinkType = 0;

                        // LinkType was set to 0 just above, so the second argument is always false
                        // here.
                        MbInventoryListRepository repo1 = new MbInventoryListRepository(st, fi.LinkType == 1);
                        MbInventoryList inventory = new MbInventoryList();
                        repo1.Save(inventory);
                        fi.FormList = inventory.ListId;
                    }
                    fi.Enable = x.MbEnable;

                    if (!repo.Save(ref fi))
                    {
                        SetErr(repo.ErrInfo);
                        return false;
                    }
                }

                // One relation callback for each reference type collected by _GetAddonTmpReRela,
                // keyed by the template RtId.
                ESType_RuleRelation objTmp = null;
                foreach (Enum_DataRef_RefType refType in refLs.Keys)
                {
                    objTmp = refLs[refType];
                    _refAgent.cbk(refType, x.RtId, objTmp.RelaRtts, objTmp.RelaRtfs, objTmp.RelaDataTables, objTmp.RelaDataFields, "");
                }
                // Custom-query relations are keyed by each ACL's AuthId as text, and the template
                // RtId is passed as the last argument.
                foreach (int userRole in userRolRefLs.Keys)
                {
                    objTmp = userRolRefLs[userRole];
                    _refAgent.cbk(Enum_DataRef_RefType.eRefInCustomQry, userRole.ToString(), objTmp.RelaRtts, objTmp.RelaRtfs, objTmp.RelaDataTables, objTmp.RelaDataFields, x.RtId);
                }
                
                // Groups 1 and 2 of each bab match in IndexSpec are appended to RelaRtts and
                // RelaRtfs. The summary relation is sent even when nothing matches, with empty
                // lists.
                MatchCollection mmsH = bab.Matches(x.IndexSpec);
                objTmp = new ESType_RuleRelation();
                for (int i = 0; i < mmsH.Count; i++)
                {
                    Pubfunc.f_appItemToList(mmsH[i].Groups[1].Value, ref objTmp.RelaRtts);
                    Pubfunc.f_appItemToList(mmsH[i].Groups[2].Value, ref objTmp.RelaRtfs);
                }
                _refAgent.cbk(Enum_DataRef_RefType.eRefInSummary, x.RtId, objTmp.RelaRtts, objTmp.RelaRtfs, objTmp.RelaDataTables, objTmp.RelaDataFields, "");

                // Each spec is compared with its saved snapshot, and only changed rules re-run in
                // mode 0: lockKind 0 for lock, 1 for lock-delete, 2 for hide.
                if (x.LockExpSpec != x._sLockExpSpec)
                {
                    SetLock_Rt(x.RtId, x.LockExpSpec, x.LockExpDependDate, 0);
                }
                if (x.LockDeleteExpSpec != x._sLockDeleteExpSpec)
                {
                    SetLock_Rt(x.RtId, x.LockDeleteExpSpec, x.LockDeleteExpDependDate, 1);
                }
                if (x.HidExpSpec != x._sHidExpSpec)
                {
                    SetLock_Rt(x.RtId, x.HidExpSpec, x.HidExpDependDate, 2);
                }

                bool ret = CommitTrans(ref bOwnTrans);
                if (ret)
                {
                    x.SetOldExp();
                }

                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.UpdateProp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }

        /// <summary>
        /// Deletes every ES_TmpWaterMarking row of rtId whose UseFor is Export; it adds nothing.
        /// </summary>
        private bool _SetWaterMarking(string rtId)
        {
            try
            {
                BOTable t = SubTable("ES_TmpWaterMarking");
                t.ClearValuesAndFilter();
                t.SetFilter("RtId", rtId);
                t.SetFilter("UseFor", (int)CESEnum_WaterMarkingUseFor.Export);

                if (!t.Delete())
                {
                    SetErr(t.ErrInfo);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.DeleteWaterMarking: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// Clears the sub-table's values and filters, so the filter left by _SetWaterMarking is
        /// gone. It then fills row 0 from w and inserts it.
        /// </summary>
        private bool _AddWaterMarking(ESWaterMarking w)
        {
            try
            {
                BOTable t = SubTable("ES_TmpWaterMarking");
                t.ClearValuesAndFilter();
                _AddWaterMarking2Table(w);
                return t.Add2DB();
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.AddWaterMarking: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// Copies one watermark into ES_TmpWaterMarking at rowIndex. SheetId is always 0, and the
        /// font color is stored as its ARGB integer. An image becomes a string through
        /// GetImageString; a null image or an empty encoding is stored as a database null.
        /// </summary>
        private void _AddWaterMarking2Table(ESWaterMarking tmpW, int rowIndex = 0)
        {
            BOTable t = SubTable("ES_TmpWaterMarking");
            t.SetFldValue("RtId", tmpW.RtId, tmpW.RtId_0, rowIndex);
            t.SetFldValue("SheetId", 0, 0, rowIndex);
            t.SetFldValue("WaterMarkingStyle", tmpW.WaterMarking.Type, rowIndex);
            t.SetFldValue("WaterMarkingContent", tmpW.WaterMarking.Word, rowIndex);
            t.SetFldValue("WaterMarkingFontName", tmpW.WaterMarking.FontName, rowIndex);
            t.SetFldValue("WaterMarkingFontSize", tmpW.WaterMarking.FontSize, rowIndex);
            t.SetFldValue("WaterMarkingFontColor", tmpW.WaterMarking.FontColor.ToArgb(), rowIndex);
            t.SetFldValue("WaterMarkingAngle", tmpW.WaterMarking.Angle, rowIndex);
            if (tmpW.WaterMarking.Image != null)
            {
                string s = ESWaterMarking.GetImageString(
                    tmpW.WaterMarking.Image, tmpW.WaterMarking.ImageFormat);
                if (string.IsNullOrEmpty(s))
                    t.SetFldValue("WaterMarkingImage", null, rowIndex, false, null, Enum_FldValueState.isNull);
                else
                    t.SetFldBlob("WaterMarkingImage", s, rowIndex);
                // The image on the passed watermark is disposed once encoded, so callers must not
                // draw or save it afterwards.
                tmpW.WaterMarking.Image.Dispose();
            }
            else
                t.SetFldValue("WaterMarkingImage", null, rowIndex, false, null, Enum_FldValueState.isNull);
            t.SetFldValue("WaterMarkingImageFormat", tmpW.WaterMarking.ImageFormat, rowIndex);
            t.SetFldValue("WaterMarkingOpacity", tmpW.WaterMarking.Opacity, rowIndex);
            t.SetFldValue("WaterMarkingPosition", tmpW.WaterMarking.Position, rowIndex);
            t.SetFldValue("UseFor", (int)tmpW.UseFor, (int)tmpW.UseFor, rowIndex);
            t.SetFldValue("ImgWidth", tmpW.WaterMarking.ImgWidth, rowIndex);
            t.SetFldValue("ImgHeight", tmpW.WaterMarking.ImgHeight, rowIndex);
        }

        /// <summary>
        /// Same as UpdateProp but always includes ES_TMP_CAXPROP and always updates the blob
        /// fields.
        /// </summary>
        public bool UpdateProp_CS(ref cTmp x, bool withAcl = true, bool withMbEnable = false)
        {
            return UpdateProp(ref x, withAcl: withAcl, withCaxProp: true, withMbEnable: withMbEnable);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside '...' in the conditions SetLock_Rt
        /// builds; "a'b" becomes "a''b", and null stays null.
        /// </summary>
        private static string _SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Recomputes one kind of state on the ES_RepCase rows of template x. lockKind picks the
        /// column pair: 0 LockState/LockInServer, 1 LockDeleteState/LockDeleteInServer, 2
        /// HidState/HidInServer. Phase one resets the rows the mode selects to state none and flag
        /// 0. Phase two runs only for a non-empty spec: it executes SQL generated from the spec,
        /// narrowed by a mode-specific condition, then may set the server flag to 1. Any other
        /// lockKind leaves both column names empty.
        /// </summary>
        internal void SetLock_Rt(string x, string spec, bool dependDate,
            int lockKind = 0, int mode = 0, string rcId = "", string wiId = "")
        {
            string aFld2TgtS = "";
            string sActLvlFld = "";
            switch (lockKind)
            {
                case 0:
                    aFld2TgtS = "LockState";
                    sActLvlFld = "LockInServer";
                    break;
                case 1:
                    aFld2TgtS = "LockDeleteState";
                    sActLvlFld = "LockDeleteInServer";
                    break;
                case 2:
                    aFld2TgtS = "HidState";
                    sActLvlFld = "HidInServer";
                    break;
            }
            string fldListA = "";
            BOTable t = SubTable("ES_RepCase");
            t.ClearValuesAndFilter();
            t.SetFilter("RtId", x);
            // Modes not listed here, for example 4, leave fldListA empty, so no reset is written.
            switch (mode)
            {
                case 0:
                    // Mode 0 with lockKind 0 leaves force rows alone, so a template-wide re-run
                    // does not undo a lock set by hand; the rule's own forceR rows are released.
                    if (lockKind == 0)
                        t.SetFilter(aFld2TgtS, (int)CESAcl.CESEnum_ActLevel.force, esOperator: "<>");
                    // Mode 0 resets both the state column and the server flag.
                    fldListA = string.Format("{0},{1}", aFld2TgtS, sActLvlFld);
                    break;
                // Mode 5 narrows to one case by RcId, or by WiId when one is given; for lockKind 0
                // only local-level rows are reset, and only the state column is written.
                case 5:
                    if (string.IsNullOrEmpty(wiId))
                        t.SetFilter("RcId", rcId);
                    else
                        t.SetFilter("WiId", wiId);
                    if (lockKind == 0)
                        t.SetFilter(aFld2TgtS, (int)CESAcl.CESEnum_ActLevel.local);
                    fldListA = aFld2TgtS;
                    break;
                // Modes 6 and 7 select rows whose server flag holds forceR and reset only the
                // state column, so the flag keeps that value for the steps after the SQL runs.
                case 6:
                case 7:
                    t.SetFilter(sActLvlFld, (int)CESAcl.CESEnum_ActLevel.forceR);
                    fldListA = aFld2TgtS;
                    break;
                // Mode 8 narrows to one case like mode 5 and builds its state filter from 3 with
                // operator <>, with 4 added as a second value; the SQL condition for this mode
                // later excludes the same two values.
                case 8:
                    if (string.IsNullOrEmpty(wiId))
                        t.SetFilter("RcId", rcId);
                    else
                        t.SetFilter("WiId", wiId);
                    t.SetFilter(aFld2TgtS, 3, esOperator: "<>");
                    t.AddValue2Filter(aFld2TgtS, "4");
                    fldListA = aFld2TgtS;
                    break;
            }
            // These values are what every UpdateByFilter on t writes, including the later mode 6
            // and 7 updates unless dependDate changes the flag.
            t.SetFldValue(aFld2TgtS, (int)CESAcl.CESEnum_ActLevel.none);
            t.SetFldValue(sActLvlFld, 0);
            if (!string.IsNullOrEmpty(fldListA))
            {
                if (!t.UpdateByFilter(fldListA))
                {
                    ThrowError(t.ErrInfo);
                }
            }
            // With an empty spec the reset alone is the result, so clearing a rule just releases
            // the rows.
            if (string.IsNullOrEmpty(spec))
                return;

            cRuleAgent agent = new cRuleAgent();
            agent.JoinTrans(m_oDba);
            string statement = "", sPkCond = "";
            // sPkCond starts with "." because it replaces ".RcId=@rcId" in the generated SQL and
            // keeps the alias in front of it. With the default mode and x "120.1",
            // "alias.RcId=@rcId" becomes "alias.RtId='120.1'".
            switch (mode)
            {
                // Mode 4 limits the rule to rows of x whose state is 0 and whose server flag is 1;
                // "+=" starts from the empty string.
                case 4:
                    sPkCond += string.Format(".RtId='{0}' and t_sysVar_Case.{1}=0 and t_sysVar_Case.{2}=1",
                        _SqlText(x), aFld2TgtS, sActLvlFld);
                    break;
                case 5:
                    if (string.IsNullOrEmpty(wiId))
                        sPkCond = string.Format(".RcId='{0}'", _SqlText(rcId));
                    else
                        sPkCond = string.Format(".WiId='{0}'", _SqlText(wiId));
                    // Mode 5 keeps rows at force or forceR state out of the rule, so those levels
                    // are not overwritten.
                    sPkCond += string.Format(" and t_sysVar_Case.{0}<>{1} and t_sysVar_Case.{0}<>{2}", 
                        aFld2TgtS, (int)CESAcl.CESEnum_ActLevel.forceR, (int)CESAcl.CESEnum_ActLevel.force);
                    break;
                case 6:
                case 7:
                    sPkCond = string.Format(".RtId='{0}' and t_sysVar_Case.{1}={2}",
                            _SqlText(x), sActLvlFld, (int)CESAcl.CESEnum_ActLevel.forceR);
                    break;
                case 8:
                    if (string.IsNullOrEmpty(wiId))
                        sPkCond = string.Format(".RcId='{0}'", _SqlText(rcId));
                    else
                        sPkCond = string.Format(".WiId='{0}'", _SqlText(wiId));
                    sPkCond += string.Format(" and t_sysVar_Case.{0}<>3 and t_sysVar_Case.{0}<>4",
                        aFld2TgtS);
                    break;
                default:
                    sPkCond = string.Format(".RtId='{0}'", _SqlText(x));
                    break;
            }
            statement = agent.getFinalSql_(spec, "", 0, "");
            statement = statement.Replace(".RcId=@rcId", sPkCond);

            // The parameter set stays empty: every value sits in the text, quoted through
            // _SqlText.
            cESParams parms = new cESParams();

            m_oDba.ExecSql(ref statement, parms);
            // Modes 6 and 7 reuse the reset filter, so rows whose flag is forceR get flag 1 when
            // dependDate is set, or 0 from the earlier reset value when it is not.
            if (mode == 6)
            {
                if (dependDate)
                {
                    t.SetFldValue(sActLvlFld, 1);
                }
                if (!t.UpdateByFilter(sActLvlFld))
                {
                    ThrowError(t.ErrInfo);
                }
            }
            else if (mode == 7)
            {
                if (dependDate)
                {
                    t.SetFldValue(sActLvlFld, 1);
                }
                if (!t.UpdateByFilter(sActLvlFld))
                {
                    ThrowError(t.ErrInfo);
                }
            }

            // For modes 0 and 5 and the unlisted ones, rows the rule left at state none with flag
            // 0 get flag 1 when dependDate is set; mode 5 narrows to its case, the rest to
            // template x.
            if (dependDate && mode != 4 && mode != 6 && mode != 7 && mode != 8)
            {
                t.ClearValuesAndFilter();
                if (mode == 5)
                {
                    if (string.IsNullOrEmpty(wiId))
                        t.SetFilter("RcId", rcId);
                    else
                        t.SetFilter("WiId", wiId);
                }
                else
                {
                    t.SetFilter("RtId", x);
                }
                t.SetFilter(aFld2TgtS, (int)CESAcl.CESEnum_ActLevel.none);
                t.SetFilter(sActLvlFld, 0);
                t.SetFldValue(sActLvlFld, 1);
                if (!t.UpdateByFilter(sActLvlFld))
                {
                    ThrowError(t.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Reads the spec and dependDate of the chosen kind from ES_Tmp in the local database under
        /// m_sLocalDbKey, then calls the main SetLock_Rt. A missing template row, an empty spec or
        /// an unknown lockKind returns without any change. A failed read is raised through
        /// ThrowError.
        /// </summary>
        internal void SetLock_Rt(string rtId, int lockKind = 0, int mode = 0, string rcId = "", string wiId = "")
        {
            ClearValuesAndFilter();

            BOTable objTmp = SubTable("ES_Tmp");
            objTmp.ConnectLocal(m_sLocalDbKey);
            objTmp.SetFilter("RtId", rtId);
            bool dependDate = false;
            string spec = "";
            if (lockKind == 0)
            {
                if (!objTmp.GetOne("LockExpSpec,LockDependDate", false))
                {
                    ThrowError("Error in cTmp.SetLock_Rt: " + objTmp.ErrDescription);
                }
                if (objTmp.RecordNum == 0)
                {
                    return;
                }
                spec = objTmp.GetFldText("LockExpSpec");
                // Any non-zero stored value counts as true.
                dependDate = objTmp.GetFldValue<int>("LockDependDate") != 0;
            }
            else if (lockKind == 1)
            {
                if (!objTmp.GetOne("LockDeleteExpSpec,LockDeleteDependDate", false))
                {
                    ThrowError("Error in cTmp.SetLock_Rt: " + objTmp.ErrDescription);
                }
                if (objTmp.RecordNum == 0)
                {
                    return;
                }
                spec = objTmp.GetFldText("LockDeleteExpSpec");
                dependDate = objTmp.GetFldValue<int>("LockDeleteDependDate") != 0;
            }
            else if (lockKind == 2)
            {
                if (!objTmp.GetOne("HidExpSpec,HidDependDate", false))
                {
                    ThrowError("Error in cTmp.SetLock_Rt: " + objTmp.ErrDescription);
                }
                if (objTmp.RecordNum == 0)
                {
                    return;
                }
                spec = objTmp.GetFldText("HidExpSpec");
                dependDate = objTmp.GetFldValue<int>("HidDependDate") != 0;
            }

            if (string.IsNullOrEmpty(spec))
                return;

            SetLock_Rt(rtId, spec, dependDate, lockKind, mode, rcId, wiId);
        }

        /// <summary>
        /// Loads a template by object name and type. withSheetInfo adds ES_TmpSheet to the default
        /// sub-tables, and a failed read or no row returns null. With withWaterMark, type none sets
        /// the watermark to null. The system type reads the shared row with an empty RtId, while
        /// custom reads the template's export row and then its image through _GetImage.
        /// </summary>
        public cTmp GetOneByName(string rtName, bool withSheetInfo = false, bool withWaterMark = false)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", (int)CESEnum_ObjType.esTmp);
            MainTable.SetFilter("ObjName", rtName);
            string sRefTblsToGet = "";
            if (withSheetInfo)
            {
                sRefTblsToGet = SubTablesToGet_() + ",ES_TmpSheet";
            }
            if (!GetOne(false, sRefTblsToGet))
            {
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            cTmp tmp = _GetTmp(0, true, withSheetInfo);

            if (withWaterMark)
            {
                if (tmp.Prop.WaterMarkingUseType != CESEnum_WaterMarkingUseType.none)
                {
                    BOTable t = SubTable("ES_TmpWaterMarking");
                    t.ClearValuesAndFilter();

                    if (tmp.Prop.WaterMarkingUseType == CESEnum_WaterMarkingUseType.system)
                        t.SetFilter("RtId", "");
                    else
                    {
                        t.SetFilter("RtId", tmp.RtId);
                        t.SetFilter("UseFor", (int)CESEnum_WaterMarkingUseFor.Export);
                    }

                    if (!t.GetOne("", false))
                    {
                        SetErr(t.ErrInfo);
                        return null;
                    }

                    _FillTblRec2WaterMarking(ref tmp.Prop.ESWaterMarking);

                    if (tmp.Prop.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
                        _GetImage(tmp.RtId, ref tmp.Prop.ESWaterMarking);
                }
                else
                    tmp.Prop.ESWaterMarking = null;
            }

            return tmp;
        }

        /// <summary>
        /// Both lookups end in GetOneByName. For esById the RtName is read from ES_Tmp first, and a
        /// failed read returns null. Any other byWhat treats the input as the name.
        /// </summary>
        public cTmp GetOne(string rtIdOrName, CESEnum_KeyName byWhat = CESEnum_KeyName.esById, bool withSheetInfo = false, bool withWaterMark = false)
        {
            ClearErr();
            ClearValuesAndFilter();

            string s = rtIdOrName;
            if (byWhat == CESEnum_KeyName.esById)
            {
                BOTable t = SubTable("ES_Tmp");
                t.SetFilter("RtId", rtIdOrName);
                if (!t.GetOne("RtName"))
                {
                    SetErr(t.ErrInfo);
                    return null;
                }
                s = t.GetFldText("RtName");
            }
            return GetOneByName(s, withSheetInfo, withWaterMark);
        }

        /// <summary>
        /// Reads a template from the local database under localDbKey. A read error is raised
        /// through ThrowError, and a missing row gives null. Otherwise the object carries ObjId and
        /// RtId and is filled by _GetTmp_Tbl and GetProp_Local.
        /// </summary>
        public cTmp GetOne_Local(string rtId, string localDbKey)
        {
            ClearValuesAndFilter();

            BOTable objTmp = SubTable("ES_Tmp");
            objTmp.ConnectLocal(localDbKey);
            objTmp.SetFilter("RtId", rtId);
            if (!objTmp.GetOne())
            {
                ThrowError("Error in cTmp.GetOne_Local: " + objTmp.ErrDescription);
            }
            if (objTmp.RecordNum == 0)
            {
                return null;
            }
            cTmp x = new cTmp();
            x.ObjId = objTmp.GetFldValue<int>("ObjId");
            x.RtId = rtId;
            x.RtId_0 = rtId;
            _GetTmp_Tbl(ref x);
            GetProp_Local(localDbKey, ref x);

            return x;
        }

        /// <summary>
        /// Fills x's properties from the local ES_TmpProp row for x.RtId; a missing row sets a
        /// custom error, returns false and leaves x's properties as they were.
        /// </summary>
        public bool GetProp_Local(string localDbKey, ref cTmp x)
        {
            BOTable objTmp = SubTable("ES_TmpProp");
            objTmp.ConnectLocal(localDbKey);
            objTmp.SetFilter("RtId", x.RtId);
            if (!objTmp.GetOne())
            {
                ThrowError("Error in cTmp.GetProp_Local: " + objTmp.ErrDescription);
            }
            if (objTmp.RecordNum == 0)
            {
                SetErr(string.Format("The properties of template '{0}' does not exist.", x.RtId), CESEnum_ErrType.Customed);

                return false;
            }
            _FillTblRec2TmpProp(ref x);

            return true;
        }

        /// <summary>
        /// Works out the user's read/write scope from the global safety settings, starting from -1
        /// and false. A user with LinkId above 0 gets the rule from the system database; any other
        /// user gets the Ass* columns of ES_GlobalSafe. An excluded admin keeps the defaults.
        /// Errors are recorded and then thrown again to the caller.
        /// </summary>
        public void GetGlobalSafe(ref int iRootDeptId, ref bool bRoleScope)
        {
            IESRecordset ldrs = null;
            try
            {
                iRootDeptId = -1;
                bRoleScope = false;
                int RWDeptSet = 0, RWRoleSet = 0, ExcludeAdmin = 0;
                string statement = "";
                cESParams parms = new cESParams();

                ESUserRepo u = new ESUserRepo();
                u.Connect(st);
                ESUser user = u.GetOne(this.m_oConnState.loginInfo.userId);
                if (user.LinkId > 0)
                {
                    ESGlobalSafeRepo repo = new ESGlobalSafeRepo();
                    repo.Connect(st, cDBA.cdp_ESSysDbId);
                    CESType_AclRule r = repo.GetAclRule();
                    RWDeptSet = r.RWDeptSet;
                    RWRoleSet = r.RWRoleSet;
                    ExcludeAdmin = r.ExcludeAdmin ? 1 : 0;

                    Connect(st);
                    if (ExcludeAdmin != 0 && m_oConnState.loginInfo.isAdmin)
                        return;
                }
                else
                {
                    statement = "select AssRWDeptSet,AssRWRoleSet,AssExcludeAdmin from ES_GlobalSafe";
                    ldrs = m_oDba.ExecQuery(statement, parms);
                    if (ldrs.eof)
                    {
                        return;
                    }
                    RWDeptSet = ldrs.get_fieldsInt(cESModelKey.f_AssRWDeptSet);
                    RWRoleSet = ldrs.get_fieldsInt(cESModelKey.f_AssRWRoleSet);
                    ExcludeAdmin = ldrs.get_fieldsInt(cESModelKey.f_AssExcludeAdmin);

                    if (ExcludeAdmin != 0 && m_oConnState.loginInfo.isAdmin)
                        return;
                }

                // bRoleScope is set before the department lookups, so it keeps its value when a
                // lookup below returns early.
                bRoleScope = RWRoleSet == 1;
                if (RWDeptSet > 0)
                {
                    // Finds the user's department through a parameterized query on ES_v_UserRole
                    // with the fixed builtinId filter; no row leaves iRootDeptId at -1.
                    statement = "select deptId from ES_v_UserRole where userId=" +
                        cESBase.f_getPortablePlaceholder(cDBA.cdp_ActLinkOrIMSupported) + " and builtinId=8";
                    parms.Clear();
                    DBHelper.SetCol(ref parms, "userId", m_oConnState.loginInfo.userId, ESDataTypes.ES_Int);
                    ldrs = m_oDba.ExecQuery(statement, parms);
                    if (ldrs.eof)
                    {
                        return;
                    }
                    int i_userBelongDeptId = ldrs.get_fieldsInt("deptId");
                    // RWDeptSet 1 scopes to that department and 2 to its organization; for
                    // example, department 15 in organization 3 gives 3 under setting 2. Any other
                    // positive value leaves -1.
                    if (RWDeptSet == 1)
                    {
                        //by dept
                        iRootDeptId = i_userBelongDeptId;
                    }
                    else if (RWDeptSet == 2)
                    {
                        //by org
                        statement = "select orgId from ES_v_DeptOrg where deptId=" +
                        cESBase.f_getPortablePlaceholder(cDBA.cdp_ActLinkOrIMSupported);
                        parms.Clear();
                        DBHelper.SetCol(ref parms, "deptId", i_userBelongDeptId, ObraVan.ESDataTypes.ES_Int);
                        ldrs = m_oDba.ExecQuery(statement, parms);
                        if (ldrs.eof)
                        {
                            return;
                        }
                        iRootDeptId = ldrs.get_fieldsInt("orgId");
                    }
                }
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpRepo.GetGlobalSafe: " + ex.Message, CESEnum_ErrType.Customed);
                throw ex;
            }
            finally
            {
                if (ldrs != null)
                    ldrs.Dispose();
            }
        }

        /// <summary>
        /// Copies the ACLs of the template named fromRtName into x. A read failure returns false,
        /// and an unknown name returns true with x untouched. Otherwise x.Acl is cleared and
        /// refilled from that template.
        /// </summary>
        public bool GetAcl(ref cTmp x, string fromRtName)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", (int)CESEnum_ObjType.esTmp);
            MainTable.SetFilter("ObjName", fromRtName);
            if (!GetOne(true, "ES_Acl,ES_AclDept"))
            {
                return false;
            }

            if (MainTable.RecordNum == 0)
            {
                return true;
            }

            // This is the integer ObjId of the source template, not the string RtId.
            int rtId = MainTable.GetFldValue<int>("ObjId");
            x.Acl.Clear();

            cBO bo = x;
            _GetBO_Acl(ref bo, rtId);
            return true;
        }

        /// <summary>
        /// Builds one relation record for each ACL entry, keyed by its AuthId. An entry that is not
        /// byData, or has no expression, gets an empty record. Otherwise ExpDesc is compiled by
        /// _GetSpecFitDb, and the result is stored in ExpSpec while the relations collect in the
        /// record. Dictionary.Add throws if two entries share an AuthId.
        /// </summary>
        private void _GetAcl_ExpReRela(ref cTmp tmp, ref Dictionary<int, ESType_RuleRelation> userRolRefLs)
        {
            cBO bo = tmp;
            // _NewAuthId runs before the loop, whose dictionary keys are the entries' AuthId
            // values.
            _NewAuthId(ref bo);

            string statement = "";
            string ss = "";
            ESType_RuleRelation objTmp = null;
            foreach (cBOAci acl in tmp.Acl)
            {
                if (acl.AdvRead.ReadScope != CESEnum_TmpReadScope.byData
                    || string.IsNullOrEmpty(acl.AdvRead.ExpDesc))
                {
                    objTmp = new ESType_RuleRelation();
                    objTmp.RelaRtts = "";
                    objTmp.RelaRtfs = "";
                    objTmp.RelaDataTables = "";
                    objTmp.RelaDataFields = "";
                }
                else
                {
                    ss = acl.AdvRead.ExpDesc;
                    objTmp = new ESType_RuleRelation();
                    statement = _GetSpecFitDb(tmp.RtId, ref ss, ref objTmp, "", "",
                        acl.AdvRead.ExpDts, acl.AdvRead.ExpJoinCond);

                    acl.AdvRead.ExpSpec = statement;
                }
                userRolRefLs.Add(acl.AuthId, objTmp);
            }
        }

        /// <summary>
        /// Rewrites only the template's ACLs and then sends one custom-query relation for each ACL
        /// entry. Read expressions are compiled before the transaction begins. Any exception sets a
        /// custom error and rolls back before finally runs EndTrans.
        /// </summary>
        public bool SetAcl(ref cTmp x)
        {
            bool bOwnTrans = false;

            try
            {
                Dictionary<int, ESType_RuleRelation> userRolRefLs =
                    new Dictionary<int, ESType_RuleRelation>();
                ESType_RuleRelation objTmp = null;
                // UpdAcl rewrites the designers too: they are taken as stored, so only the ACLs change.
                x.DesignAcl.Clear();
                GetDesigners(ref x, x.Name);
                cBO bo = x;

                _GetAcl_ExpReRela(ref x, ref userRolRefLs);

                BeginTrans(ref bOwnTrans);

                if (!UpdAcl(ref bo))
                {
                    return false;
                }

                foreach (int userRole in userRolRefLs.Keys)
                {
                    objTmp = userRolRefLs[userRole];
                    _refAgent.cbk(Enum_DataRef_RefType.eRefInCustomQry, userRole.ToString(),
                        objTmp.RelaRtts, objTmp.RelaRtfs, objTmp.RelaDataTables, objTmp.RelaDataFields, x.RtId);
                }

                return CommitTrans(ref bOwnTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.SetAcl: " + ex.Message, CESEnum_ErrType.Customed);

                RollbackTrans(ref bOwnTrans);

                return false;
            }
            finally
            {
                EndTrans(bOwnTrans);
            }
        }
    }
