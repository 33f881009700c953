/*
 * Saves template settings and reads template lists for cTmpRepo through the repo's staged tables.
 * A write clears staged values, sets fields per row index on MainTable or a SubTable, and calls
 * Update2DB. Most writes run between BeginTrans and CommitTrans, with EndTrans in finally. Lock,
 * lock-delete and hide expressions are resolved through a cRuleChgFormState: its aqh result
 * becomes the stored spec, and its Rela lists become relation data. GetDependTmps collects linked
 * templates with one parameterised UNION query plus view lookups, and RefreshIndexSpec rewrites
 * index spec markers to T<id>.F<id> form and rebuilds the readable description.
 */
using System;
using System.Collections.Generic;
using ObraVan;

using System.Data.Common;


    public partial class cTmpRepo : cBORepo
    {
        #region Protect

        /// <summary>
        /// Writes the template's protection type to ES_Tmp and each sheet's protect flag to
        /// ES_TmpSheet in one transaction. It returns true only when CommitTrans succeeds. Failures
        /// are recorded through SetErr and return false instead of throwing.
        /// </summary>
        public bool UpdateSheetsProtect(cTmp x)
        {
            // BeginTrans sets this flag, and it is passed to EndTrans in finally, so every exit
            // path, including one after ThrowError, reaches EndTrans with it.
            var trans = false;

            try
            {
                BeginTrans(ref trans);

                // Drops values staged by earlier calls on this repo so only the rows set below are
                // written.
                ClearValues();

                var tmpTbl = SubTable("ES_Tmp");
                tmpTbl.SetFldValue("RtId", x.RtId, x.RtId);
                // ProtectType is stored as its integer enum value and is the only field named in
                // the Update2DB call below.
                tmpTbl.SetFldValue("ProtectType", (int)x.Prop.ProtectType, 0, false);
                // ThrowError here is caught by the handlers below, so the method still returns
                // false rather than propagating.
                if (!tmpTbl.Update2DB(-1, "", "ProtectType"))
                    ThrowError(tmpTbl.ErrInfo);

                var tmpProtSheetTbl = SubTable("ES_TmpSheet");
                // i is the staged row index in ES_TmpSheet; three sheets fill rows 0, 1 and 2.
                var i = 0;
                foreach (var ps in x.Sheets)
                {
                    tmpProtSheetTbl.SetFldValue("RtId", x.RtId, x.RtId, i);
                    tmpProtSheetTbl.SetFldValue("SheetId", ps.Id, ps.Id, i);
                    // The boolean is stored as 1 or 0.
                    tmpProtSheetTbl.SetFldValue("IfProtect", ps.IfProtect ? 1 : 0, i, false);
                    i++;
                }
                // All staged sheet rows are written in one call; an empty Sheets collection stages
                // no rows.
                if (!tmpProtSheetTbl.Update2DB(-1,"", "IfProtect"))
                    ThrowError(tmpProtSheetTbl.ErrInfo);

                return CommitTrans(ref trans);
            }
            catch (ESCustomedException cex)
            {
                // A custom exception keeps its own error details.
                SetErr(cex);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is recorded with the method name prefixed to its message.
                SetErr("Error in cTmp.UpdateSheetsProtect: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(trans); }
        }
        #endregion
        #region 删除模板前，获取依赖的模板

        /// <summary>
        /// 删除模板前，获取依赖的模板
        /// </summary>
        /// <param name="x"></param>
        /// <param name="rtIds"></param>
        /// <param name="rtNames"></param>
        /// <returns></returns>
        public bool GetDependTmps(cTmp x, ref string rtIds, ref string rtNames)
        {
            #region 获取规则绑定的数据模板
            // Declared outside try so finally can close it whether the query succeeds or throws.
            ObraVan.IESRecordset rs = null;

            try
            {
                //规则
                string qs = "";

                // Each UNION branch yields an rtId and rtName of a template linked to this one
                // through rules, workflow tasks, field links, fill standards, actions, attachments
                // or data tables; UNION drops duplicate pairs across branches.
                qs = "select c.rtId,d.rtName from ES_Rules a,ES_RuleRel_Rtts b,ES_RTTS c,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and c.rttId = b.rttId and c.rtId = d.rtId";
                qs += " union ";
                qs += " select c.rtId,d.rtName from ES_Rules a,ES_RuleRel_DT b,ES_RTTS c,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId and c.rtId = d.rtId";
                qs += " union ";
                // Only workflow tasks of this template with a non-zero pIdNew count, giving the
                // template in rtIdNew.
                qs += " select a.rtIdNew,b.rtName from es_wfTask a,ES_Tmp b where a.rtId = ? and a.pIdNew <> 0 and b.rtId = a.rtIdNew";
                qs += " union ";
                qs += " select d.rtId,d.rtName from ES_Rules a,ES_RuleNewCase b,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and d.rtId = b.RtIdDest";
                qs += " union ";
                qs += " select d.rtId,d.rtName from ES_Rules a,ES_RuleDelCase b,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and b.RtIdDest = d.rtId";
                qs += " union ";
                qs += " select d.rtId,d.rtName from ES_Rules a,ES_RuleInsDetail b,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and b.RtIdDest = d.rtId";

                //域
                qs += " union ";
                // Field links count only for linkType 1 or 3.
                qs += " select b.rtId,c.rtName from es_rtfs a,es_rtflink b,ES_Tmp c where a.rtId = ? and (a.linkType = 1 or a.linkType = 3) and b.rtfId = a.rtfId and c.rtId = b.rtId";

                qs += " union ";
                qs += " select d.rtId,e.rtName from es_rtfs a, es_rtf_std b, es_fillstd c, es_rtts d, es_tmp e where a.rtId = ? and a.rtfId = b.RtfId and b.stdId = c.stdId and c.dtId = d.DtId and d.rtId = e.rtId";

                //添加域生成规则
                qs += " union ";
                qs += " select d.rtId,d.rtName from ES_Rules a,ES_RuleNewWord b,ES_TmpWord d where a.rtId = ? and b.ruleId = a.ruleId and d.rtId = b.RtIdDest";

                //关联预算类的模板
                qs += " union ";
                qs += "   select e.rtId,e.rtName from es_rtfs a, es_rtf_std b, es_tmp e where  a.rtId = ? and a.rtfId = b.RtfId and b.LinkRtId = e.rtId ";

                //规则动作必须指向的模板
                qs += " union ";
                qs += " select e.rtId,e.rtName from es_tmpaction a, es_tmp e where  a.rtId = ? and a.type = 1 and a.Target = e.rtId ";

                //模板附件中绑定的数据域
                qs += " union ";
                // Matches rows whose DtName equals the Dt of an attachment field of this template
                // with AttchType 2.
                qs += " select rtId,rtName from es_v_rtts where exists (select 1 from ES_AttchFld where RtId = ? and AttchType = 2 and Dt = es_v_rtts.DtName)";


                /*锁定区域关联的数据域涉及的模板*/
                var strDts = x.LockDts;
                // The lock-delete and hide table lists are merged into the lock list with a comma
                // separator, so one IN clause covers all three regions.
                if (!string.IsNullOrEmpty(x.LockDeleteDts))
                    Pubfunc.f_mergeSet(x.LockDeleteDts, ref strDts, ',');
                if (!string.IsNullOrEmpty(x.HidDts))
                    Pubfunc.f_mergeSet(x.HidDts, ref strDts, ',');
                string[] dtNames = null;
                if (!string.IsNullOrEmpty(strDts))
                {
                    // Example: strDts "A,B" gives two names and the clause "dtName in (?,?)".
                    dtNames = strDts.Split(',');
                    var marks = new string[dtNames.Length];
                    for (var j = 0; j < marks.Length; j++)
                        marks[j] = "?";
                    // Appended after every fixed branch, so its placeholders follow the twelve
                    // rtId ones, matching the order the parameters are added below.
                    qs += " union ";
                    qs += " select rtId,rtName from es_v_rtts where dtName in (" + string.Join(",", marks) + ")";
                }

                var prms = new cESParams();
                // Twelve rtId parameters, one for each "?" in the fixed branches above; adding or
                // removing a branch needs this count changed with it.
                for (var i = 0; i < 12; i++)
                {
                    DBHelper.SetCol(ref prms, "rtId" + i.ToString(), x.RtId);
                }
                if (dtNames != null)
                {
                    for (var j = 0; j < dtNames.Length; j++)
                    {
                        // Bound as dtName0, dtName1 and so on, after all the rtId parameters.
                        DBHelper.SetCol(ref prms, "dtName" + j.ToString(), dtNames[j]);
                    }
                }
                rs = m_oDba.ExecQuery(qs, prms);
                while (!rs.eof)
                {
                    // Each row's id and name are added to the two ref strings as comma lists.
                    Pubfunc.f_appItemToList(rs.get_fieldsText("rtId"), ref rtIds, ",", false);
                    Pubfunc.f_appItemToList(rs.get_fieldsText("rtName"), ref rtNames, ",", false);
                    rs.MoveNext();
                }

                //视图
                var viewIds = this.GetDependViews(x.RtId);
                // Templates that depend on this one through views are added next; the view ids
                // come back comma separated.
                if (!string.IsNullOrEmpty(viewIds))
                {
                    var ids = viewIds.Split(',');
                    var viewRepo = new ESDBViewRepo();
                    // The view repo is connected with this.st before use.
                    viewRepo.Connect(this.st, "", "");
                    for (var i = 0; i < ids.Length; i++)
                    {
                        // int.Parse throws on a non-numeric id, and the catch below turns that
                        // into a false return.
                        viewRepo.GetDependTmps(int.Parse(ids[i]), ref rtIds, ref rtNames);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // On failure rtIds and rtNames may already hold rows added before the error.
                SetErr("Error in cTmp.GetDependTmps: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }

            #endregion
        }

        #endregion
        #region 递增版本号

        /// <summary>
        /// Adds one to the template's Ver and then calls bbm for the same id, both inside a
        /// transaction, and returns false if either fails. Exceptions are not caught here; they
        /// reach the caller after EndTrans runs.
        /// </summary>
        public bool IncrementVer(string rtId)
        {
            // Staging happens before BeginTrans; ClearValues drops anything another method left
            // staged.
            this.ClearValues();
            var tbl = this.SubTable("ES_Tmp");
            tbl.SetFldValue("RtId",rtId, rtId);
            // The text Ver+1 is marked plainText rather than given as a literal value, so the
            // update raises the stored Ver without reading it first.
            tbl.SetFldValue("Ver", "Ver+1", 0,false,null,Enum_FldValueState.plainText);

            var trans = false;

            try
            {
                BeginTrans(ref trans);
                if (!tbl.Update2DB(-1,"","Ver"))
                {
                    SetErr(tbl.ErrInfo);
                    return false;
                }
                // bbm runs only after the version update succeeds; a false result skips
                // CommitTrans.
                if (!bbm(rtId)) return false;
                return CommitTrans(ref trans);
            }
            finally { EndTrans(trans); }
        }
        #endregion

        /// <summary>
        /// Returns true when the template has at least one field row with State 1, Style 1 and IfPk
        /// 1. A query error also returns false after SetErr, so only the error info tells the two
        /// cases apart.
        /// </summary>
        public bool hasPk(string rtId)
        {
            var repo = new ESRtFieldRepo();
            var tbl = repo.MainTable;
            // The field table uses this repo's m_oDba connection.
            tbl.Connect(this.m_oDba);
            tbl.SetFilter("RtId", rtId, "=");
            tbl.SetFilter("State", 1, "=");
            tbl.SetFilter("Style", 1, "=");
            tbl.SetFilter("IfPk", 1, "=");
            // Only RtfId is fetched; RecordNum then shows whether any row matched.
            if (!tbl.GetOne("RtfId"))
            {
                SetErr(tbl.ErrInfo);
                return false;
            }
            return tbl.RecordNum > 0;
        }

        #region 设置模板的权限

        /// <summary>
        /// Writes the ACL through SetAcl and then raises the version through IncrementVer under one
        /// outer transaction. Either step returning false skips CommitTrans.
        /// </summary>
        public bool UpdateAcl(ref cTmp x)
        {
            var trans = false;
            try
            {
                BeginTrans(ref trans);
                if (!SetAcl(ref x)) return false;
                // IncrementVer opens its own BeginTrans and EndTrans pair with a separate flag
                // inside this one.
                if (!IncrementVer(x.RtId))
                    return false;
                return CommitTrans(ref trans);
            }
            finally { EndTrans(trans); }
        }
        #endregion
        #region update the listview ordernum of templates
        /// <summary>
        /// Update the listview ordernum of templates
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool UpdateOrder(cTmps list)
        {
            // Clears staged values and filters so only the order rows below reach ES_Tmp.
            this.ClearValuesAndFilter();

            var tbl = this.SubTable("ES_Tmp");
            // One staged row per list item at the same index; a list of three fills rows 0 to 2,
            // each keyed by its RtId and carrying its OrdNum.
            for (var i = 0; i < list.Count; i++)
            {
                var tmp = list.Item(i);
                tbl.SetFldValue("RtId", tmp.RtId, tmp.RtId, i);
                tbl.SetFldValue("OrdNum", tmp.OrdNum, i, false);
            }

            var trans = false;
            try
            {
                BeginTrans(ref trans);
                // Only OrdNum is named for writing.
                if (!tbl.Update2DB(-1, "", "OrdNum"))
                {
                    SetErr(tbl.ErrInfo);
                    return false;
                }
                return CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.UpdateOrder: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(trans); }
        }
        #endregion

        #region Update Exp Spec
        /// <summary>
        /// Forwards its arguments unchanged to SetTableExpSpec.
        /// </summary>
        private void _GetAddonTmpReRela(ref cTmp x, ref Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> refLs) => SetTableExpSpec(ref x, ref refLs);

        /// <summary>
        /// Handles the lock, lock-delete and hide regions of a template. When a region's flag is
        /// off, its five expression properties are cleared; otherwise they are resolved through
        /// GetSpecExp and stored back on oRtItem. Each region adds one entry to outRlyDictionary,
        /// so the dictionary must not already hold those three keys, because Dictionary.Add throws
        /// on a duplicate.
        /// </summary>
        private void SetTableExpSpec(ref cTmp oRtItem, ref System.Collections.Generic.Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> outRlyDictionary)
        {
            var currFilter = "";
            var currDts = "";
            var currLink = "";
            var currSpec = "";
            var boolTimeRelated = false;

            // One form state serves all three regions; GetSpecExp resets its usage, filter, tables
            // and join before each resolution, so the Dts set here is replaced before use.
            var o_oFormState = new cRuleChgFormState();
            o_oFormState.RtId = oRtItem.RtId;
            o_oFormState.Dts = oRtItem.LockDts;

            #region 锁定区域锁定条件
            if (!oRtItem.IfLockByExp)
            {
                // With the region disabled, the text, tables, join, spec and date dependency are
                // reset so no old expression stays stored.
                oRtItem.LockExpText = "";
                oRtItem.LockDts = "";
                oRtItem.LockJoinCond = "";
                oRtItem.LockExpSpec = "";
                oRtItem.LockExpDependDate = false;

                // An empty relation is still added, so the dictionary has an entry for this region
                // either way.
                var oRly = new ESType_RuleRelation();
                oRly.RelaRtts = "";
                oRly.RelaRtfs = "";
                oRly.RelaDataTables = "";
                oRly.RelaDataFields = "";
                outRlyDictionary.Add(Enum_DataRef_RefType.eRefInLockExp, oRly);
            }
            else
            {
                currFilter = oRtItem.LockExpText;
                currDts = oRtItem.LockDts;
                currLink = oRtItem.LockJoinCond;
                // GetSpecExp throws when no spec comes back, so the assignments below run only on
                // success.
                currSpec = this.GetSpecExp(o_oFormState, oRtItem.RtId, Enum_esExpUseFor.esLockExp, ref currFilter, ref currDts, ref currLink, ref boolTimeRelated);
                oRtItem.LockExpText = currFilter;
                oRtItem.LockDts = currDts;
                oRtItem.LockJoinCond = currLink;
                oRtItem.LockExpSpec = currSpec;
                oRtItem.LockExpDependDate = boolTimeRelated;

                var oRly = new ESType_RuleRelation();
                // Rela is read right after the call, before the next region reuses the same form
                // state.
                oRly.RelaRtts = o_oFormState.Rela.RelaRtts;
                oRly.RelaRtfs = o_oFormState.Rela.RelaRtfs;
                oRly.RelaDataTables = o_oFormState.Rela.RelaDataTables;
                oRly.RelaDataFields = o_oFormState.Rela.RelaDataFields;
                outRlyDictionary.Add(Enum_DataRef_RefType.eRefInLockExp, oRly);
            }
            #endregion
            #region 锁定区域删除不能被删除行
            // The lock-delete region follows the same pattern with its own fields and dictionary
            // key.
            if (!oRtItem.IfLockDeleteByExp)
            {
                oRtItem.LockDeleteExpText = "";
                oRtItem.LockDeleteDts = "";
                oRtItem.LockDeleteJoinCond = "";
                oRtItem.LockDeleteExpSpec = "";
                oRtItem.LockDeleteExpDependDate = false;

                var oRly = new ESType_RuleRelation();
                oRly.RelaRtts = "";
                oRly.RelaRtfs = "";
                oRly.RelaDataTables = "";
                oRly.RelaDataFields = "";
                outRlyDictionary.Add(Enum_DataRef_RefType.eRefInLockDeleteExp, oRly);
            }
            else
            {
                currFilter = oRtItem.LockDeleteExpText;
                currDts = oRtItem.LockDeleteDts;
                currLink = oRtItem.LockDeleteJoinCond;
                // boolTimeRelated may still hold the lock region's result, but GetSpecExp
                // overwrites it before it is read here.
                currSpec = this.GetSpecExp(o_oFormState, oRtItem.RtId, Enum_esExpUseFor.eslockDeleteExp, ref currFilter, ref currDts, ref currLink, ref boolTimeRelated);
                oRtItem.LockDeleteExpText = currFilter;
                oRtItem.LockDeleteDts = currDts;
                oRtItem.LockDeleteJoinCond = currLink;
                oRtItem.LockDeleteExpSpec = currSpec;
                oRtItem.LockDeleteExpDependDate = boolTimeRelated;

                var oRly = new ESType_RuleRelation();
                oRly.RelaRtts = o_oFormState.Rela.RelaRtts;
                oRly.RelaRtfs = o_oFormState.Rela.RelaRtfs;
                oRly.RelaDataTables = o_oFormState.Rela.RelaDataTables;
                oRly.RelaDataFields = o_oFormState.Rela.RelaDataFields;
                outRlyDictionary.Add(Enum_DataRef_RefType.eRefInLockDeleteExp, oRly);
            }
            #endregion  
            #region 隐藏区域隐藏条件
            // The hide region follows the same pattern with its own fields and dictionary key.
            if (!oRtItem.IfHidByExp)
            {
                oRtItem.HidExpText = "";
                oRtItem.HidDts = "";
                oRtItem.HidJoinCond = "";
                oRtItem.HidExpSpec = "";
                oRtItem.HidExpDependDate = false;

                var oRly = new ESType_RuleRelation();
                oRly.RelaRtts = "";
                oRly.RelaRtfs = "";
                oRly.RelaDataTables = "";
                oRly.RelaDataFields = "";
                outRlyDictionary.Add(Enum_DataRef_RefType.eRefInHidExp, oRly);
            }
            else
            {
                currFilter = oRtItem.HidExpText;
                currDts = oRtItem.HidDts;
                currLink = oRtItem.HidJoinCond;
                // esHidExp makes GetSpecExp raise its own error code on failure.
                currSpec = this.GetSpecExp(o_oFormState, oRtItem.RtId, Enum_esExpUseFor.esHidExp, ref currFilter, ref currDts, ref currLink, ref boolTimeRelated);
                oRtItem.HidExpText = currFilter;
                oRtItem.HidDts = currDts;
                oRtItem.HidJoinCond = currLink;
                oRtItem.HidExpSpec = currSpec;
                oRtItem.HidExpDependDate = boolTimeRelated;

                var oRly = new ESType_RuleRelation();
                oRly.RelaRtts = o_oFormState.Rela.RelaRtts;
                oRly.RelaRtfs = o_oFormState.Rela.RelaRtfs;
                oRly.RelaDataTables = o_oFormState.Rela.RelaDataTables;
                oRly.RelaDataFields = o_oFormState.Rela.RelaDataFields;
                outRlyDictionary.Add(Enum_DataRef_RefType.eRefInHidExp, oRly);
            }
            #endregion
        }
        /// <summary>
        /// Get the spec exp
        /// </summary>
        /// <param name="oRepo"></param>
        /// <param name="rtId"></param>
        /// <param name="inTableType"></param>
        /// <param name="inOutExp"></param>
        /// <param name="inOutDts"></param>
        /// <param name="inOutLink"></param>
        /// <param name="outTimeRelated"></param>
        /// <param name="pCurrSheetId"></param>
        /// <param name="rCurrCellRef"></param>
        /// <returns></returns>
        private string GetSpecExp(cRuleChgFormState oRepo, string rtId, Enum_esExpUseFor inTableType, 
            ref string inOutExp, ref string inOutDts, ref string inOutLink, ref bool outTimeRelated, 
            string pCurrSheetId = "", string rCurrCellRef = "")
        {
            var strSpec = "";
            // Usage, filter, tables and join are set on the form state first, so aqh works on this
            // region's values.
            oRepo.Usage = inTableType;
            oRepo.FilterCond = inOutExp;
            oRepo.Dts = inOutDts;
            oRepo.JoinCond = inOutLink;
            // aqh receives the connection state plus the optional sheet id and cell reference,
            // which default to empty.
            strSpec = oRepo.aqh(this.m_oConnState, pCurrSheetId, rCurrCellRef);
            // An empty spec counts as failure. Lock and lock-delete raise code 52811 with the form
            // state's ErrDescription, hide raises 52841 with it, and any other usage raises its
            // ErrInfo.
            if (string.IsNullOrEmpty(strSpec))
            {
                if (inTableType == Enum_esExpUseFor.esLockExp || inTableType == Enum_esExpUseFor.eslockDeleteExp)
                {
                    ThrowError(52811, oRepo.ErrDescription);
                }
                else if(inTableType==Enum_esExpUseFor.esHidExp)
                {
                    ThrowError(52841, oRepo.ErrDescription);
                }
                else
                    ThrowError(oRepo.ErrInfo);
            }
            
            // Filter, tables and join are read back after aqh, so any change it made reaches the
            // caller through the ref parameters.
            inOutExp = oRepo.FilterCond;
            inOutDts = oRepo.Dts;
            inOutLink = oRepo.JoinCond;
            outTimeRelated = oRepo.TimeRelated;
            return strSpec;
        }

        /// <summary>
        /// 更新表达式相关的信息，包括依赖信息，SpecExp，linkid依赖信息
        /// </summary>
        /// <param name="rtIds">逗号分隔，空为更新所有</param>
        /// <param name="currSheetId"></param>
        /// <param name="rCurrCellRef"></param>
        internal void UpdateExpInfo(string rtIds, string currSheetId="", string rCurrCellRef="")
        {
            #region 请求更新的数据正确性检查
            // Null or empty rtIds returns at once; nothing is read or written.
            if (string.IsNullOrEmpty(rtIds))
                return;
            #endregion

            ClearValuesAndFilter();

            // Example: "5,8" sets an RtId "in" filter with 5, and the loop adds 8 to that same
            // filter.
            string[] rs = rtIds.Split(',');
            MainTable.SetFilter("RtId", rs[0], "in");
            for (int i = 1; i < rs.Length; i++)
            {
                MainTable.AddValue2Filter("RtId", rs[i]);
            }

            // sql_part1 holds the key and the three flags; sql_part2 holds the stored expression
            // columns, and only sql_part2 is written back at the end.
            string sql_part1 = "RtId,IfLockByExp,IfLockDeleteByExp";
            string sql_part2 = "LockExpText,LockExpSpec,LockDependDate,LockDts,LockJoinCond,LockDeleteExpText,LockDeleteExpSpec,LockDeleteDependDate,LockDeleteDts,LockDeleteJoinCond";

            sql_part1 += ",IfHidByExp";
            sql_part2 += ",HidExpText,HidExpSpec,HidDependDate,HidDts,HidJoinCond";

            // Reads one row per matching template with both column sets.
            var success = MainTable.GetList(false, sql_part1 + "," + sql_part2);
            if (!success)
                ThrowError(MainTable.ErrInfo);
            // Without matching rows the method returns before any relation object is created.
            if (MainTable.RecordNum == 0)
                return;

            var oRelationTable = new cl();
            oRelationTable.JoinTrans(m_oDba);

            // One form state serves every row and region; each block sets RtId, Usage, filter,
            // tables and join before aqh, so nothing carries over from the previous block.
            var o_oFormState = new cRuleChgFormState();
            var specExp = "";
            var currFilter = "";
            var currLink = "";
            var currDts = "";
            var currRtId = "";

            for (var i = 0; i < MainTable.RecordNum; i++)
            {
                currRtId = MainTable.GetFldText("RtId", i);
                o_oFormState.RtId = currRtId;

                #region LockExp
                // A region is recomputed only when its flag is 1; otherwise the row keeps the
                // values just read, and those are what gets written back.
                if (MainTable.GetFldValue<int>("IfLockByExp", i) == 1)
                {
                    currFilter = MainTable.GetFldText("LockExpText", i);
                    currLink = MainTable.GetFldText("LockJoinCond", i);
                    currDts = MainTable.GetFldText("LockDts", i);

                    o_oFormState.Usage = Enum_esExpUseFor.esLockExp;
                    o_oFormState.FilterCond = currFilter;
                    o_oFormState.Dts = currDts;
                    o_oFormState.JoinCond = currLink;

                    specExp = o_oFormState.aqh(this.m_oConnState, currSheetId, rCurrCellRef);

                    // Here an empty spec throws with ErrInfo for every region, unlike the separate
                    // codes used in GetSpecExp.
                    if (string.IsNullOrEmpty(specExp))
                        ThrowError(o_oFormState.ErrInfo);

                    // The filter, join and tables, possibly rewritten, replace row i's values,
                    // together with the new spec and the date flag as 1 or 0.
                    MainTable.SetFldValue("LockExpText", o_oFormState.FilterCond, i);
                    MainTable.SetFldValue("LockJoinCond", o_oFormState.JoinCond, i);
                    MainTable.SetFldValue("LockDts", o_oFormState.Dts, i);
                    MainTable.SetFldValue("LockExpSpec", specExp, i);
                    MainTable.SetFldValue("LockDependDate", o_oFormState.TimeRelated ? 1 : 0, i);

                    oRelationTable.cbk(Enum_DataRef_RefType.eRefInLockExp, currRtId, o_oFormState.Rela.RelaRtts, o_oFormState.Rela.RelaRtfs, o_oFormState.Rela.RelaDataTables, o_oFormState.Rela.RelaDataFields, "");
                }
                #endregion
                #region LockDeleteExp
                // The lock-delete block repeats the lock block with its own columns and usage.
                if (MainTable.GetFldValue<int>("IfLockDeleteByExp", i) == 1)
                {
                    currFilter = MainTable.GetFldText("LockDeleteExpText", i);
                    currLink = MainTable.GetFldText("LockDeleteJoinCond", i);
                    currDts = MainTable.GetFldText("LockDeleteDts", i);

                    o_oFormState.Usage = Enum_esExpUseFor.eslockDeleteExp;
                    o_oFormState.FilterCond = currFilter;
                    o_oFormState.Dts = currDts;
                    o_oFormState.JoinCond = currLink;

                    specExp = o_oFormState.aqh(this.m_oConnState, currSheetId, rCurrCellRef);

                    if (string.IsNullOrEmpty(specExp))
                        ThrowError(o_oFormState.ErrInfo);

                    MainTable.SetFldValue("LockDeleteExpText", o_oFormState.FilterCond, i);
                    MainTable.SetFldValue("LockDeleteJoinCond", o_oFormState.JoinCond, i);
                    MainTable.SetFldValue("LockDeleteDts", o_oFormState.Dts, i);
                    MainTable.SetFldValue("LockDeleteExpSpec", specExp, i);
                    MainTable.SetFldValue("LockDeleteDependDate", o_oFormState.TimeRelated ? 1 : 0, i);

                    oRelationTable.cbk(Enum_DataRef_RefType.eRefInLockDeleteExp, currRtId, o_oFormState.Rela.RelaRtts, o_oFormState.Rela.RelaRtfs, o_oFormState.Rela.RelaDataTables, o_oFormState.Rela.RelaDataFields, "");
                }
                #endregion
                #region HidExp
                // The hide block repeats the lock block with its own columns and usage.
                if (MainTable.GetFldValue<int>("IfHidByExp", i) == 1)
                {
                    currFilter = MainTable.GetFldText("HidExpText", i);
                    currLink = MainTable.GetFldText("HidJoinCond", i);
                    currDts = MainTable.GetFldText("HidDts", i);

                    o_oFormState.Usage = Enum_esExpUseFor.esHidExp;
                    o_oFormState.FilterCond = currFilter;
                    o_oFormState.Dts = currDts;
                    o_oFormState.JoinCond = currLink;

                    specExp = o_oFormState.aqh(this.m_oConnState, currSheetId, rCurrCellRef);

                    if (string.IsNullOrEmpty(specExp))
                        ThrowError(o_oFormState.ErrInfo);

                    MainTable.SetFldValue("HidExpText", o_oFormState.FilterCond, i);
                    MainTable.SetFldValue("HidJoinCond", o_oFormState.JoinCond, i);
                    MainTable.SetFldValue("HidDts", o_oFormState.Dts, i);
                    MainTable.SetFldValue("HidExpSpec", specExp, i);
                    MainTable.SetFldValue("HidDependDate", o_oFormState.TimeRelated ? 1 : 0, i);

                    oRelationTable.cbk(Enum_DataRef_RefType.eRefInHidExp, currRtId, o_oFormState.Rela.RelaRtts, o_oFormState.Rela.RelaRtfs, o_oFormState.Rela.RelaDataTables, o_oFormState.Rela.RelaDataFields, "");
                }
                #endregion
            }
            // One write covers all rows, keyed on RtId and limited to the sql_part2 columns, so
            // the flag columns are not written; ThrowError is not caught in this method.
            if (!MainTable.Update2DB(-1, "RtId", sql_part2))
                ThrowError(MainTable.ErrInfo);
        }

        #endregion
        #region 刷新索引说明
        /// <summary>
        /// 刷新索引说明
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="sysKeys">系统索引Key</param>
        /// <param name="sysSpecs">系统索引说明</param>
        public void RefreshIndexSpec(string rtId, string sysKeys, string sysSpecs)
        {
            var trans = false;
            try
            {
                // The transaction opens before the checks below, so the early returns still pass
                // through finally to EndTrans.
                BeginTrans(ref trans);
                if (string.IsNullOrEmpty(rtId))
                    return;

                var tbl = this.SubTable("ES_Tmp");
                tbl.ClearValuesAndFilter();
                tbl.SetFilter("RtId", rtId, "=");
                if (!tbl.GetOne("indexSpec,indexType"))
                {
                    ThrowError(tbl.ErrInfo);
                }
                if (tbl.RecordNum == 0)
                    return;
                // A template whose indexType text is "0" is left unchanged.
                if (tbl.GetFldText("indexType", 0) == "0")
                    return;

                // Loads only created tables with Style 1 for this template; markers that point
                // outside this set are removed as deleted further down.
                var ft = new CESType_FilterRtTable();
                ft.RtId = rtId;
                ft.Style = 1;
                ft.CreatedOnly = true;
                var rtTableRepo = new ESRtTableRepo();
                rtTableRepo.Connect(this.m_oDba);
                var rtTables = rtTableRepo.GetAll(ft, true, false, false);

                var ht = new Dictionary<int, string>();
                // currRttExpr is a scanning cursor that is cut after each marker, while result
                // keeps the full text and receives the same replacements.
                var currRttExpr = tbl.GetFldText("indexSpec", 0);
                var result = tbl.GetFldText("indexSpec", 0);
                var rttId = "";
                var fldId = "";
                var rttIdN = 0;
                var fldIdN = 0;
                var p = 0;
                var r = 0;
                var s = 0;
                var tmpExpr = "";

                //找到原索引spec中使用的所有数据域
                r = currRttExpr.IndexOf('<');
                // Example: spec "<T3.F7>-<T9.F2>". The first marker gives ht[3] = "7", the cursor
                // becomes "-<T9.F2>", and the second marker gives ht[9] = "2".
                while (r >= 0)
                {
                    s = currRttExpr.IndexOf('>', r + 1);
                    if (s < 0)
                        break;

                    tmpExpr = currRttExpr.Substring(r + 1, s - r - 1);
                    // A marker starting with "{" is skipped and stays in result unchanged.
                    if (tmpExpr.Substring(0, 1) != "{")
                    {
                        p = tmpExpr.IndexOf('.');
                        rttId = tmpExpr.Substring(0, p);
                        fldId = tmpExpr.Substring(p + 1);

                        // A prefix that is not a letter followed by digits is taken as a table and
                        // field name pair and looked up with FindFld.
                        if (!Pubfunc.IsNumeric(rttId.Substring(1)))
                        {
                            var item = rtTables.FindFld(rttId, fldId);
                            if (item != null)
                            {
                                // A found name marker is rewritten to id form in both strings, and
                                // s is recomputed because the cursor text changed length.
                                currRttExpr = currRttExpr.Replace("<" + tmpExpr + ">", "<T" + item.RttId + ".F" + item.Id + ">");
                                result = result.Replace(("<" + tmpExpr + ">"), "<T" + item.RttId + ".F" + item.Id + ">");
                                rttId = "T" + item.RttId;
                                fldId = "F" + item.Id;
                                s = currRttExpr.IndexOf('>', r + 1);
                            }
                            else
                            {
                                // An unmatched name listed in sysSpecs is replaced by the key at
                                // the same position in sysKeys, so the second spec maps to the
                                // second key; it is not recorded in ht.
                                if (Pubfunc.f_itemExists(tmpExpr, sysSpecs))
                                {
                                    //for special combinfield
                                    var tmpStrs = sysSpecs.Split(',');
                                    var tmpInt = System.Array.IndexOf(tmpStrs, tmpExpr);
                                    var tmpDfKey = sysKeys.Split(',')[tmpInt];
                                    currRttExpr = currRttExpr.Replace(("<" + tmpExpr + ">"), ("<" + tmpDfKey + ">"));
                                    result = result.Replace(("<" + tmpExpr + ">"), ("<" + tmpDfKey + ">"));
                                    s = currRttExpr.IndexOf('>', r + 1);
                                    currRttExpr = currRttExpr.Substring(s + 1);
                                    r = currRttExpr.IndexOf('<');
                                    continue;
                                }
                                else
                                {
                                    // Any other unmatched marker stays in result and is skipped.
                                    currRttExpr = currRttExpr.Substring(s + 1);
                                    r = currRttExpr.IndexOf('<');
                                    continue;
                                }
                            }
                        }

                        // Id-form markers are grouped by table id, and several fields of one table
                        // gather as a list such as "7,12".
                        rttIdN = int.Parse(rttId.Substring(1));
                        fldIdN = int.Parse(fldId.Substring(1));
                        if (!ht.ContainsKey(rttIdN))
                            ht.Add(rttIdN, fldIdN.ToString());
                        else
                            ht[rttIdN] = ht[rttIdN] + "," + fldIdN.ToString();
                    }
                    currRttExpr = currRttExpr.Substring(s + 1);
                    r = currRttExpr.IndexOf('<');
                }

                //排除已删除的数据域
                var z = "";
                var arrFld = new string[0];
                // A marker is removed from result when its table is missing or its field is
                // missing from a present table; if table 9 is gone, "<T3.F7>-<T9.F2>" becomes
                // "<T3.F7>-".
                foreach (var item in ht.Keys)
                {
                    z = ht[item];
                    arrFld = z.Split(',');
                    if (!rtTables.ContainsId(item))
                    {
                        for (var z2 = 0; z2 < arrFld.Length; z2++)
                        {
                            result = result.Replace(("<T" + item + ".F" + arrFld[z2] + ">"), ("")); //删除
                        }
                    }
                    else
                    {
                        var rttItem = rtTables.ItemById(item);
                        for (var z3 = 0; z3 < arrFld.Length; z3++)
                        {
                            if (!rttItem.Fields.ContainsId(System.Convert.ToInt32(arrFld[z3])))
                            {
                                result = result.Replace(("<T" + item + ".F" + arrFld[z3] + ">"), ("")); //删除
                            }
                        }
                    }
                }

                {
                    // The description is built from the cleaned spec, and spec and description are
                    // written and committed together.
                    var desc = this.GetIndexDesc(rtId, result, rtTables, sysKeys, sysSpecs);
                    tbl.SetFldValue("RtId", rtId, rtId);
                    tbl.SetFldValue("indexSpec", result, 0, false);
                    tbl.SetFldValue("indexDesc", desc, 0, false);
                    if (!tbl.Update2DB(-1,"RtId", "indexDesc,indexSpec"))
                    {
                        ThrowError(tbl.ErrInfo);
                    }
                    CommitTrans(ref trans);
                }
            }
            catch (Exception e)
            {
                // Any exception, including those raised by ThrowError above, is rethrown through
                // ThrowError with its message only, so callers get an exception rather than a
                // false return.
                ThrowError(e.Message);
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// 通过rtts,fldsid来生成索引说明
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="expr"></param>
        /// <param name="rtTables"></param>
        /// <param name="sysKeys"></param>
        /// <param name="sysSpecs"></param>
        /// <returns></returns>
        private string GetIndexDesc(string rtId, string expr, ESRtTables rtTables, string sysKeys, string sysSpecs)
        {

            var result = expr;
            // sysSpecs and sysKeys are parallel lists; sysSpecs needs at least as many items as
            // sysKeys, or s3[i] goes out of range.
            var s3 = sysSpecs.Split(',');
            var s4 = sysKeys.Split(',');
            int i;
            for (i = 0; i < s4.Length; i++)
            {
                // Each system key marker is turned back into its spec text, the reverse of the
                // mapping used in RefreshIndexSpec.
                result = result.Replace(("<" + s4[i] + ">"), ("<" + s3[i] + ">"));
            }
            foreach (var rtt in rtTables)
            {
                foreach (var fld in rtt.Fields)
                {
                    // Each id marker becomes table and field names; "<T3.F7>", with table 3 named
                    // Orders and field 7 named Qty, gives "<Orders.Qty>". Markers with no matching
                    // field stay as they are.
                    result = result.Replace("<T" + rtt.Id + ".F" + fld.Id + ">", "<" + rtt.Name + "." + fld.Name + ">");
                }
            }
            return result;
        }
        #endregion
        #region Get the State

        /// <summary>
        /// Lists ObjType 1 entries, optionally narrowed by names, ids and class, and returns null
        /// when the query fails. Empty names or ids and a classId of 0 each set no filter on that
        /// column.
        /// </summary>
        public cTmps GetAll(string rtNames="",int classId=0,string rtIds="")
        {
            base.ClearValuesAndFilter();

            base.MainTable.SetFilter("ObjType", 1, "=");
            if (!string.IsNullOrEmpty(rtNames))
            {
                base.MainTable.SetFilterIn("ObjName", rtNames);
            }
            if (!string.IsNullOrEmpty(rtIds))
            {
                base.MainTable.SetFilterIn("RtId", rtIds);
            }
            if (classId != 0)
            {
                base.MainTable.SetFilter("ClassId", classId);
            }

            var strFlds = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
            var trans = false;
            if (!base.GetList(true, trans, strFlds, true))
                return null;

            var list = new cTmps();
            cTmp item = null;
            for (var i = 0; i < base.MainTable.RecordNum; i++)
            {
                // bac builds the item from row i, and the list is keyed by its RtId.
                item = this.bac(i);
                list.Add(item.RtId, item);
            }
            return list;
        }

        /// <summary>
        /// Maps RtId to RtName for the given comma-separated ids and returns null if the read
        /// fails. Dictionary.Add throws if the same RtId comes back twice.
        /// </summary>
        public Dictionary<string, string> GetRtNames(string rtIds)
        {
            this.ClearValuesAndFilter();
            var tbl = this.SubTable("ES_Tmp");
            tbl.SetFilterIn("RtId", rtIds);
            if (!tbl.GetList(false,"RtId,RtName"))
                return null;
            var rtNamesDic = new Dictionary<string, string>();
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                rtNamesDic.Add(tbl.GetFldValue<string>("RtId", i),tbl.GetFldValue<string>("RtName", i));
            }
            return rtNamesDic;
        }
        public Dictionary<string, bool> GetWebFillable(string rtIds="")
        {
            this.ClearValuesAndFilter();
            var tbl = this.SubTable("ES_TmpProp");
            // With empty rtIds no filter is set, and every ES_TmpProp row is read.
            if (!string.IsNullOrEmpty(rtIds))
            {
                tbl.SetFilterIn("RtId", rtIds);
            }
            if (!tbl.GetList(false, "RtId,WebFillable"))
                return null;
            var rtFillableDic = new Dictionary<string, bool>();
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                // Only a WebFillable value of 1 maps to true; any other value gives false.
                rtFillableDic.Add(tbl.GetFldValue<string>("RtId", i), tbl.GetFldValue<int>("WebFillable",i)==1);
            }
            return rtFillableDic;
        }

        /// <summary>
        /// 获取具有工作流的模板
        /// </summary>
        /// <returns></returns>
        public cTmps GetAll_WithWorkflow()
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", 1, "=");

            // A filter RtId <> "" on the ES_WorkFlow subtable is set alongside the main ObjType
            // filter before GetList.
            var tbl = this.SubTable("ES_WorkFlow");
            tbl.SetFilter("RtId", "", "<>");

            {
                var strFlds = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
                var trans = false;
                // Unlike GetAll, false is passed as the first GetList argument.
                if (!base.GetList(false, trans, strFlds, true))
                    return null;

                var list = new cTmps();
                cTmp item = null;
                for (var i = 0; i < base.MainTable.RecordNum; i++)
                {
                    item = bac(i);
                    list.Add(item.RtId, item);
                }
                return list;
            }
        }

        /// <summary>
        /// Gets the workflow templates and all templates, then removes the first from the second by
        /// RtId. Each call clears and rebuilds the repo's filters itself, so the second query is
        /// not narrowed by the first.
        /// </summary>
        public cTmps GetAll_WithoutWorkflow()
        {
            this.ClearValuesAndFilter();

            var wfTmps = this.GetAll_WithWorkflow();
            var alltmps = this.GetAll();
            foreach(var tmp in wfTmps)
            {
                alltmps.Remove(tmp.RtId);
            }
            return alltmps;
        }

        /// <summary>
        /// 获取当前用户有数据的模板
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public cTmps GetAll_HasData(int userId)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", 1, "=");

            // The ES_v_TmpUserData subtable is filtered by the given userId.
            var tbl = this.SubTable("ES_v_TmpUserData");
            tbl.SetFilter("UserId", userId);
            {
                var strFlds = "OrdPath,OrdNum,TmpOrdNum,ObjNo";            
                var trans = false;
                if (!base.GetList(false, trans, strFlds, true))
                    return null;

                var list = new cTmps();
                cTmp item = null;
                for (var i = 0; i < base.MainTable.RecordNum; i++)
                {
                    item = bac(i);
                    // Items are added without an explicit RtId key, unlike GetAll.
                    list.Add(item);
                }
                return list;               
            }

        }
        #endregion
    }
