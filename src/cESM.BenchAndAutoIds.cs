/*
 * Fills auto-numbered and system-variable fields for the record identified by kk, and loads local
 * temporary tables with value lists and form-control settings. It also loads record-type table
 * definitions together with the user's permission flags and hidden-field settings. FillAutoId and
 * CreAutoIdBeforeSave both pass auto-number fields to save and append the fields they touched to
 * fldsWithNewId. CleanTim writes the case_dd and case_dd_rf rows and then calls SaveTempTabVal for
 * each matching value source to fill case_dd_v. CleanControl writes case_formcontrol rows and then
 * updates them by stdId and kk. GetBenchTmpTable, GetBenchTmpTable_auth, GetBenchTmpTable_Word,
 * CheckoutState and CreAutoIdBeforeSave catch exceptions, record them with SetErr and return
 * false, while the private helpers report failures through ThrowError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ObraVan;
using ESBasic;
using ESBasic.Helpers;

    /// <summary>
    /// 通用方法，包括对工作台数据自动编号、工作台数据填充专用临时表等
    /// </summary>
    public partial class cESM : BaseDBOperator
    {
        #region  以下代码用于为工作台数据自动编号
        //用例kk下的自动编号字段 被赋值后的结果形如： T5:F9,F10,T6:F11 ; 意味着字段F9,F10的表Id是5，F11的表Id为6  和新保存数据的文涉区Id为kk的检查项自动编号字段的值保存到这些字段中
        //如果data是新保存数据中的连续两条，则连续两条的自动编号其实不一样，比如edit框自动编号第一条为supas10，第二条为supas22  自动生成序号为字段role，一条案件设置值10，另一条设置值9
        //但是都保存到字段的时候，取的都是最大值（因为每个字段只有一个值）。
        private void FillAutoId(string rtId, string kk, int userId, string spcfgFn, string cByBind, string rcId, ref string fldsWithNewId, string wiId = "", List<cm> FldList = null)
        {
            // rs holds the recordset for the current FldList item. It is replaced on each pass and
            // disposed in the finally block, so an error still releases the last one.
            IESRecordset rs = null;
            try
            {
                CesDebug.UnitTest_TimeStart();

                // When the caller passes no list, the fields come from GetListOfAutoId with closed
                // fields excluded. A caller that already holds the list can pass it in and skip
                // that lookup.
                if (FldList == null)
                {
                    FldList = GetListOfAutoId(rtId, spcfgFn, false);
                }
                // With no fields, fldsWithNewId is left untouched.
                if (FldList.Count == 0) return;

                // userInfo is filled by f_getUserInfo the first time an auto-number or
                // system-variable item needs it, and is reused for later items. If that call
                // leaves it empty, it is requested again for the next such item.
                Dictionary<int, object> userInfo = new Dictionary<int, object>();
                Dictionary<string, object> userExtInfo = null;
                ESStdAutoIdRepo dao = new ESStdAutoIdRepo();
                dao.JoinTrans(this);
                
                string tabName = "";
                string tmpTabName = "";
                string fldName = "";
                object sysVal = null;

                // A single BOTable is retargeted for every item through SetTableName, so each pass
                // sets its own table, field and filters before it queries.
                BOTable t = new BOTable();
                t.Connect(this.yc); 

                foreach (cm oItem in FldList)
                {
                    sysVal = null;
                    // Physical names are built from the item ids: chy 5 and chz 9 give table "T5"
                    // and field "F9". When cif is 4, cie is appended, so cie 2 gives "T5_2".
                    tabName = @"T" + oItem.chy.ToString();

                    //-- 2011.5.16 多媒体字段：如果当前用例中已经编辑了多个文涉区新数据实例，则第二条记录的媒体字段的Id与第一条媒体字段Id不是同一个，因为他们不是同一个实例
                    //-- 但实际上他们通过tag存储关联，所以他们要用同一个自动编号，否则只能保存一个媒体文件.
                    if (oItem.cif == 4)
                    {
                        tabName += "_" + oItem.cie.ToString();
                    }
                    fldName = @"F" + oItem.chz.ToString();

                    t.SetTableName(tabName);
                    // Besides the target field, the kk column is declared as adCryptString and
                    // used as the filter, so only rows of the record being saved are read.
                    t.AddField(fldName, DBHelper.BaseType2DataType(oItem.cig, oItem.cih, oItem.cii), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false);
                    t.AddField("kk", ESDataTypes.adCryptString, "");
                    t.SetFilter("kk", kk, "=");

                    // 内置变量只有空值的时候才更新
                    if (oItem.cia != CESEnum_StdType.stdSysvar || (oItem.cia == CESEnum_StdType.stdSysvar && oItem.cid == 0))
                    {
                        t.SetFilterNullOrEmpty(fldName);
                    }

                    //这样取数据可能是不对的，应该取保存的那一条记录的自动生成结果，但是因为这是工作台数据上传之前执行的，是在事务处理之前，新数据也将保存的还没有成功
                    //所以不能在这执行，只能是在执行objCase.Post2Server之后执行，可是那样的话更新自动编号会导致二步
                    //另一种方法是根据原型自动编号保存过程之前随机生成的新Id，取出以此为kk的自动编号结果集；但是，这样的话新件的自动编号kk先是为-1，然后再为kk的应用，会导致两步
                    using (rs) { }
                    rs = t.GetRs(false, "kk", "", 1, false, false, false);
                    // A null recordset means the query failed, and the table's ErrInfo is handed
                    // to ThrowError.
                    if (rs == null)
                    {
                        ThrowError(t.ErrInfo);
                    }
                    // An empty result means no row with this kk matched the filters. The item is
                    // then skipped and not reported in fldsWithNewId.
                    if (!rs.eof)
                    {
                        // Auto-number fields are generated by save, using table and field
                        // definitions looked up by chy and chz in GetLocalRtTabDefo(rtId). The
                        // flag passed before userId is true here, whereas CreAutoIdBeforeSave
                        // passes false for a bind-triggered list.
                        if (oItem.cia == CESEnum_StdType.stdAutoId)
                        {
                            ESRtTables dataDefs = GetLocalRtTabDefo(rtId);
                            ESRtTable oTab = dataDefs.ItemById(oItem.chy);
                            ESRtField oFld = oTab.Fields.ItemById(oItem.chz);
                            if (userInfo.Count == 0)
                            {
                                RulePubFunc.f_getUserInfo(ref userInfo, ref userExtInfo, m_oDba, userId, true, m_oConnState.loginInfo.sesId);
                            }
                            this.save(kk, rtId, rcId, wiId, oTab, oFld, dataDefs, true, userId, userExtInfo);
                        }
                        else if (oItem.cia == CESEnum_StdType.stdSysvar)
                        {
                            if (userInfo.Count == 0)
                            {
                                RulePubFunc.f_getUserInfo(ref userInfo, ref userExtInfo, m_oDba, userId, true, m_oConnState.loginInfo.sesId);
                            }
                            // sysVal stays null when userInfo has no entry for cic, so the field
                            // is then written with null.
                            if (userInfo.ContainsKey(oItem.cic))
                            {
                                sysVal = userInfo[oItem.cic];
                            }
                            // Values are cleared first so that only the system-variable value is
                            // written. UpdateByFilter applies it to the rows matched by the kk
                            // filter and, where set, the empty-field filter.
                            t.ClearValues();
                            t.SetFldValue(fldName, sysVal, 0, false, null, Enum_FldValueState.normal, true);
                            if (!t.UpdateByFilter(fldName))
                            {
                                ThrowError(t.ErrInfo);
                            }
                        }

                        // Builds groups of the form "table:field,field" separated by ";". Items
                        // T5/F9, T5/F10 and T6/F11 in that order give "T5:F9,F10;T6:F11". Only
                        // neighbouring items share a group, so the order T5, T6, T5 produces two
                        // T5 groups.
                        if (tabName != tmpTabName)
                        {
                            if (tmpTabName != "")
                            {
                                fldsWithNewId += ";";
                            }
                            fldsWithNewId += tabName + ":";
                            tmpTabName = tabName;
                        }
                        else
                        {
                            fldsWithNewId += ",";
                        }
                        fldsWithNewId += fldName;
                    }
                }
            }
            finally
            {
                // Releases the recordset of the last item processed.
                using (rs) { }
            }
        }

        /// <summary>
        /// Connects an ESRtFieldRepo to yc and returns the result of its clg call for rtId and
        /// spcfgFn, passing bIncludeClosed through.
        /// </summary>
        private List<cm> GetListOfAutoId(string rtId, string spcfgFn, bool bIncludeClosed = false)
        {
            ESRtFieldRepo dao = new ESRtFieldRepo();

            dao.Connect(this.yc);
            List<cm> retItems = dao.clg(rtId, spcfgFn, bIncludeClosed);

            return retItems;
        }
        #endregion

        #region 临时表及界面控件数据填充
        //清空文案区下的所有临时表
        private void CleanTim(string rtId, string kk, string rtfIds)
        {
            //新建相关临时表，更新相关临时表
            BOTable objTables = null;
            // Reads the field definitions of rtId that have StdType 3. When rtfIds is "*" all such
            // fields are read; any other value is applied as an IN list on RtfId.
            objTables = xf.ddc("ES_v_Rtfs", true);
            objTables.SetFilter("RtId", rtId, "=");
            if (rtfIds != "*")
            {
                objTables.SetFilterIn("RtfId", rtfIds);
            }
            objTables.SetFilter("StdType", 3, "=");
            if (!objTables.GetList(false, "RtfId,BaseType,RttId,StdId,StdName,StdMia,SpecialBaseType,Locked"))
            {
                ThrowError(objTables.ErrInfo);
            }
            // Without matching fields, nothing is written and no value sources are read.
            if (objTables.RecordNum == 0)
                return;

            // case_dd gets one row per distinct key "StdId_SpecialBaseType", and case_dd_rf gets
            // one row per field that points at its key. Both tables are cleared first, so only
            // rows from this call are added.
            BOTable objTab = xf.GetLocalTable("case_dd");
            objTab.ClearValues();

            BOTable objFld = xf.GetLocalTable("case_dd_rf");
            objFld.ClearValues();

            List<string> tabFlds = new List<string>();
            int specialBaseType = 0;
            string tabFld = "";
            int stdId = 0;
            int i = 0;
            int idx = 0;

            for (i = 0; i < objTables.RecordNum; i++)
            {
                stdId = objTables.GetFldValue<int>("StdId", i);
                specialBaseType = objTables.GetFldValue<int>("SpecialBaseType", i);           
                // Fields with (StdId 7, SpecialBaseType 31), (7, 31) and (7, 32) yield the keys
                // 7_31 and 7_32. case_dd therefore gets two rows while case_dd_rf gets three, with
                // the first two sharing cboName 7_31.
                tabFld = string.Format("{0}_{1}", stdId, specialBaseType);
                if (!tabFlds.Contains(tabFld))
                {
                    tabFlds.Add(tabFld);
                    // New case_dd rows are appended at RecordNum, which counts only the distinct
                    // keys added so far. case_dd_rf uses the loop index i instead, because it
                    // takes every field.
                    idx = objTab.RecordNum;
                    objTab.SetFldValue("kk", kk, idx);
                    objTab.SetFldValue("cboName", tabFld, idx);
                    objTab.SetFldValue("colOnSheet", 0, idx);
                    objTab.SetFldValue("ddType", 1, idx);
                    objTab.SetFldValue("canedit", objTables.GetFldValue<int>("StdMia", i), idx);
                    objTab.SetFldValue("baseType", objTables.GetFldValue<int>("BaseType", i), idx);
                    objTab.SetFldValue("waiting", 1, idx);
                    objTab.SetFldValue("SpecialBaseType", specialBaseType, idx);

                }
           
                objFld.SetFldValue("kk", kk, i);
                objFld.SetFldValue("cboName", tabFld, i);
                objFld.SetFldValue("rtfId", objTables.GetFldValue<int>("RtfId", i), i);
                objFld.SetFldValue("rttId", objTables.GetFldValue<int>("RttId", i), i);
                objFld.SetFldValue("rn", 0, i);
                objFld.SetFldValue("cn", 0, i);
                objFld.SetFldValue("locked", objTables.GetFldValue<int>("Locked", i), i);
            }
            //写入界面定义
            if (!objTab.Add2DB(-1, "", true))
            {
                ThrowError(objTab.ErrInfo);
            }
            if (!objFld.Add2DB(-1, "", true))
            {
                ThrowError(objFld.ErrInfo);
            }

            // The StdIds of the fields, joined by LinkFldValue, restrict ES_FillStd to the value
            // sources that these lists use.
            string strStdIds = objTables.LinkFldValue("StdId");

            BOTable objTmpVal = xf.ddc("ES_FillStd", true);
            objTmpVal.SetFilterIn("StdId", strStdIds);
            if (!objTmpVal.GetList(false, "StdId,StdName,BuiltInId,DsType,Expr,DtId"))
            {
                ThrowError(objTmpVal.ErrInfo);
            }
            try
            {
                // For each value-source row, SaveTempTabVal runs once for every key in tabFlds
                // with the same StdId, and each call writes rows under its own cboName.
                for (i = 0; i < objTmpVal.RecordNum; i++)
                {
                    stdId = objTmpVal.GetFldValue<int>("StdId", i);

                    for (idx = 0; idx < tabFlds.Count; idx++)
                    {
                        // The key "7_31" splits back into [7, 31]. Every key with a matching
                        // stdId receives values, so one stdId used with several specialBaseType
                        // values fills each of its keys.
                        int[] temp = Pubfunc.ToIntArray(tabFlds[idx], '_');
                        if (temp[0] == stdId)
                        {
                            specialBaseType = temp[1];
                            //此处数据库中得值类型可能都是int
                            SaveTempTabVal(kk, stdId, objTmpVal.GetFldValue<int>("BuiltInId", i),
                                objTmpVal.GetFldValue<int>("DsType", i), objTmpVal.GetFldValue<string>("Expr", i), specialBaseType);
                        }                           
                    }//for
                }//for 
            }
            catch (Exception ex)
            {
                // Any exception from the fill loop, including one raised inside SaveTempTabVal, is
                // caught here and passed to ThrowError as its message alone.
                ThrowError(ex.Message);
            }
        }
        /// <summary>
        /// Reads the value list of one source and appends it to case_dd_v under cboName
        /// "stdId_specialBaseType", which matches the key CleanTim wrote to case_dd. It returns
        /// without writing when the source yields no rows.
        /// </summary>
        private void SaveTempTabVal(string kk, int stdId, int builtInId, int dsType, string expr, int specialBaseType)
        {
            IESRecordset rs = null;
            try
            {
                // builtInId 0 with dsType 1 evaluates expr through cRuleAgent and decrypts the
                // resulting recordset. A non-zero builtInId selects one of the fixed department,
                // role or user queries. builtInId 0 with dsType 0 reads ES_StdValSet for stdId in
                // vNo order.
                if (builtInId == 0 && dsType == 1)
                {
                    cRuleAgent ruleAgent = new cRuleAgent();
                    ruleAgent.Connect(m_oConnState, "", this.m_sLocalDbKey);
                    rs = ruleAgent.ApplySimple(expr, 0, 1, "", "", "", "", null, true);
                    if (ruleAgent.ErrNumber != 0)
                    {
                        ThrowError(ruleAgent.ErrInfo);
                    }
                    rs = DBHelper.DataDecryptSM4_rs(rs, "");
                }
                else
                {
                    string sql = "";
                    cESParams oParams = new cESParams();

                    if (builtInId != 0)
                    {
                        switch ((Enum_esSysStd)builtInId)
                        {
                            case Enum_esSysStd.esCboDept:
                                sql = "select deptName from es_dept order by path";
                                break;
                            case Enum_esSysStd.esCboRole:
                                // Only roles with canassign=1 are listed.
                                sql = "select roleName from es_role where canassign=1";
                                break;
                            case Enum_esSysStd.esCboUser:
                                sql = "select userName from es_user";
                                break;
                        }
                    }
                    else
                    {
                        //默认的为文本和数字
                        if (dsType == 0)
                        {
                            sql = "select value from ES_StdValSet where stdId=? order by vNo";
                            // stdId is bound as an integer parameter for the "?" placeholder
                            // instead of being placed in the SQL text.
                            DBHelper.SetCol(ref oParams, "stdId", stdId, ESDataTypes.adInteger, false, null, false, -1);
                            
                        }
                    }

                    rs = m_oDba.ExecQuery(sql, oParams, null);
                }

                if (rs.eof)
                {
                    return;
                }
                else
                {     
                    // i starts at -1, so the increment puts the first value in row 0.
                    int i = -1;

                    BOTable objTmpVal = xf.GetLocalTable("case_dd_v");
                    // The table is cleared before filling, so Add2DB writes only this source's
                    // rows.
                    objTmpVal.ClearValues();

                    string cboName = string.Format("{0}_{1}", stdId, specialBaseType);
                    
                        string val = "";
                        while (!rs.eof)
                        {
                            i++;
                            objTmpVal.SetFldValue("kk", kk, i);

                        // Only the first column is used, and a null value becomes "".
                        val = rs.get_fields(0) == null ? "" : rs.get_fields(0).ToString();
                        // SpecialBaseType 31 keeps the text before the first space, and 32 keeps
                        // the second space-separated token. For "A1 B2 C3" that gives "A1" and
                        // "B2"; a type-32 value without a space is kept whole. Other types and
                        // empty values are stored unchanged.
                        if (specialBaseType == 31 && !string.IsNullOrEmpty(val))
                        {
                            objTmpVal.SetFldValue("v", val.Split(' ')[0], i);
                        }
                        else if (specialBaseType == 32 && !string.IsNullOrEmpty(val))
                        {
                            if (val.Split(' ').Length > 1)
                            {
                                objTmpVal.SetFldValue("v", val.Split(' ')[1], i);
                            }
                            else
                            {
                                objTmpVal.SetFldValue("v", val, i);
                            }
                        }
                        else
                        {
                            objTmpVal.SetFldValue("v", val, i);
                        }
                        objTmpVal.SetFldValue("cboName", cboName, i);
                        rs.MoveNext();
                    }
                    rs.Close();

                    if (!objTmpVal.Add2DB(-1, "", true))
                    {
                        ThrowError(objTmpVal.ErrInfo);
                    }        
                }
            }
            finally
            {
                // Disposes rs whether the method returns early, fails or finishes. On the normal
                // path it has already been closed after the read loop.
                using (rs) { }
            }
        }     
        //仅用于工作平台下界面定义
        private void CleanControl(string rtId, string kk)
        {
            // Handles fields of StdType 12. It writes one case_formcontrol row per field, then
            // stores each source's joined value list in data, then sets ct and maxOfRow, with
            // every update matched back by stdId and kk.
            BOTable objTables = null;
            objTables = xf.ddc("ES_v_Rtfs", true);
            objTables.SetFilter("RtId", rtId, "=");
            objTables.SetFilter("StdType", 12, "=");
            if (!objTables.GetList(false, "RtfId,StdId"))
            {
                ThrowError(objTables.ErrInfo);
            }
            if (objTables.RecordNum == 0)
                return;

            BOTable objFormCtrl = xf.GetLocalTable("case_formcontrol");
            // ClearValuesAndFilter also drops filters left on the shared local table. This matters
            // because the later updates place their own stdId and kk filters on it.
            objFormCtrl.ClearValuesAndFilter();

            int stdId = 0;
            int idx = 0;
            string val = "";
            for (int i = 0; i < objTables.RecordNum; i++)
            {
                stdId = objTables.GetFldValue<int>("StdId", i);
                // Rows are appended at RecordNum, which grows by one per field after the clear, so
                // every StdType 12 field gets its own row.
                idx = objFormCtrl.RecordNum;
                objFormCtrl.SetFldValue("kk", kk, idx);
                objFormCtrl.SetFldValue("rtfId", objTables.GetFldValue<int>("RtfId", i), idx);
                objFormCtrl.SetFldValue("stdId", objTables.GetFldValue<int>("stdId", i), idx);
            }
            if (!objFormCtrl.Add2DB(-1, "", true))
            {
                ThrowError(objFormCtrl.ErrInfo);
            }

            string strStdIds = objTables.LinkFldValue("StdId");

            BOTable objTmpVal = xf.ddc("ES_FillStd", true);
            objTmpVal.SetFilterIn("StdId", strStdIds);
            if (!objTmpVal.GetList(false, "StdId,StdName,DsType,Expr,BuiltInId,DtId"))
            {
                ThrowError(objTmpVal.ErrInfo);
            }
            // With no value sources the method returns here, so ct and maxOfRow are not written
            // either.
            if (objTmpVal.RecordNum == 0)
                return;
            string sql = "";
            cESParams oPar = new cESParams();
            IESRecordset rs = null;
            try
            {
                for (int i = 0; i < objTmpVal.RecordNum; i++)
                {
                    stdId = objTmpVal.GetFldValue<int>("StdId", i);

                    int dsType = objTmpVal.GetFldValue<int>("DsType", i);
                    string expr = objTmpVal.GetFldValue<string>("Expr", i);

                    if (dsType == 1)
                    {
                        cRuleAgent ruleAgent = new cRuleAgent();
                        ruleAgent.Connect(m_oConnState, "", this.m_sLocalDbKey);
                        rs = ruleAgent.ApplySimple(expr, 0, 1, "", "", "", "", null, true);

                        if (ruleAgent.ErrNumber != 0)
                        {
                            ThrowError(ruleAgent.ErrInfo);
                        }
                    }
                    else
                    {
                        // A fresh parameter set for each row keeps the stdId bound for an earlier
                        // source from being reused.
                        oPar = new cESParams();
                        //默认的为文本和数字
                        if (dsType == 0)
                        {
                            sql = "select value from ES_StdValSet where stdId=? order by vNo";
                            DBHelper.SetCol(ref oPar, "stdId", stdId, ESDataTypes.adInteger, false, null, false,-1);
                        }

                        rs = m_oDba.ExecQuery(sql, oPar, null);
                    }
                    if (!rs.eof)
                    {
                        string vals = "";
                        // The recordset is disposed after its values are read. A source that
                        // returns no rows is skipped, and data stays unset for its stdId.
                        using (rs)
                        {
                            while (!rs.eof)
                            {
                                //如果临时表的第一列是加密数据，需要解密
                                val = rs.get_fields(0) == null ? "" : rs.get_fields(0).ToString();
                                // Only rule-expression results are checked for encryption, and
                                // only when the first column's type is adCryptString.
                                if (dsType == 1)//第一列，类型1,标准库，的第一行，值加密类型
                                {
                                    if (rs.get_fieldType(0) == ESDataTypes.adCryptString)
                                        val = DBHelper.DataDecryptSM4(val);
                                }
                                // Values are collected into one list string by f_appItemToList,
                                // and that text is stored in the data column.
                                Pubfunc.f_appItemToList(val, ref vals);
                                rs.MoveNext();
                            }
                        }
                        objFormCtrl.ClearValuesAndFilter();

                        // The update touches every case_formcontrol row with this stdId and kk, so
                        // fields that share a stdId get the same list. If several ES_FillStd rows
                        // share a stdId, the later list replaces the earlier one.
                        objFormCtrl.SetFilter("stdId", stdId, "=");
                        objFormCtrl.SetFilter("kk", kk, "=");
                        objFormCtrl.SetFldValue("data", vals);
                        if (!objFormCtrl.UpdateByFilter("data"))
                        {
                            ThrowError(objFormCtrl.ErrInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ThrowError(ex.Message);
            }

            // Control type and row limit come from ES_StdFormControl for the same StdIds. They are
            // applied to the matching rows after the data lists have been written.
            objTmpVal = xf.ddc("ES_StdFormControl", true);
            objTmpVal.SetFilterIn("StdId", strStdIds);
            if (!objTmpVal.GetList(false, "StdId,ControlType,MaxOfRow"))
            {
                ThrowError(objTmpVal.ErrInfo);
            }
            if (objTmpVal.RecordNum == 0)
            {
                return;
            }
            for (int j = 0; j < objTmpVal.RecordNum; j++)
            {
                stdId = objTmpVal.GetFldValue<int>("StdId", j);
                int ct = objTmpVal.GetFldValue<int>("ControlType", j);
                int MaxOfRow = objTmpVal.GetFldValue<int>("MaxOfRow", j);
                objFormCtrl.ClearValuesAndFilter();
                objFormCtrl.SetFilter("stdId", stdId, "=");
                objFormCtrl.SetFilter("kk", kk, "=");
                objFormCtrl.SetFldValue("ct", ct);
                objFormCtrl.SetFldValue("maxOfRow", MaxOfRow);
                if (!objFormCtrl.UpdateByFilter("ct,maxOfRow"))
                {
                    ThrowError(objFormCtrl.ErrInfo);
                }
            }
        }
        #endregion

        #region 工作台数据填充

        //for 工作台数据填充
        public bool GetBenchTmpTable(ref ESRtTables tabs, ref cUserTmpAcl userTmpAcl, string rtId, int userId, CESType_UserOption userOption, int tId = 0, bool getTmpAuthAndHiddenFlds = true)
        {
            //用户对某个文涉区下的某个临时表  
            try
            {
                // Resets the error state, so a SetErr in the catch reflects only this call.
                this.ClearErr();
                bool hasHid = false;
                int fldIdWithHidOpt = 0;
                // The hasHid and fldIdWithHidOpt results of xf.dcv decide whether xf.dcw is
                // called, and with which field id.
                xf.dcv(rtId, ref hasHid, ref fldIdWithHidOpt, false);//清空kk下的临时表
                //重新创建界面定义
                if (hasHid)
                {
                    xf.dcw(rtId, fldIdWithHidOpt, hasHid);
                }

                ESRtTableRepo tabRepo = new ESRtTableRepo();
                tabRepo.Connect(this.yc);

                // Only created, non-hidden tables of rtId are loaded, and tabs is replaced by the
                // new collection from GetAll.
                CESType_FilterRtTable filter = new CESType_FilterRtTable();
                filter.CreatedOnly = true;
                filter.ExcludeHidden = true;
                filter.RtId = rtId;
                    
                tabs = tabRepo.GetAll(filter, true, false, false);

                //为了记住哪些字段被隐藏
                if (getTmpAuthAndHiddenFlds)
                {
                    // When getTmpAuthAndHiddenFlds is false, the tables are returned without
                    // permission flags, hidden fields or AllowSysCol. A failure in
                    // GetBenchTmpTable_auth has already recorded its error and is passed on as
                    // false.
                    if (!GetBenchTmpTable_auth(ref tabs, ref userTmpAcl, rtId, userId, userOption, tId))
                        return false;
                    cTmpRepo repo = new cTmpRepo();
                    cTmp tmp = new cTmp();
                    tmp.RtId = rtId;
                    // AllowSysCol is copied from the properties that GetProp_Local reads for rtId
                    // through the local database key.
                    repo.GetProp_Local(m_sLocalDbKey, ref tmp);
                    tabs.AllowSysCol = tmp.Prop.AllowSysCol;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESM.GetBenchTmpTable: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public bool GetBenchTmpTable_auth(ref ESRtTables tabs, ref cUserTmpAcl userTmpAcl, string rtId, int userId, CESType_UserOption userOption, int tId = 0)
        {
            //用户对某个文涉区下的某个临时表  
            try
            {
                this.ClearErr();
                string aclFlds = "";
                string hideFlds = "";
                string cmf = "";
                cTmpRepo tmpDao = new cTmpRepo();
                tmpDao.Connect(m_oDba);
                //得到cmf、aclFlds、ufEncFlds
                cmf = tmpDao.GetUserAuthData_(rtId, userId, tId, ref aclFlds, ref userTmpAcl);
                hideFlds = aclFlds;

                // cnz keeps only the user's own field list. aclFlds is reused below, so this
                // assignment has to stay before the tId lookup.
                tabs.cnz = aclFlds;

                tabs.bPrint = userTmpAcl.print;
                tabs.bExport = userTmpAcl.export;
                tabs.bExportList = userTmpAcl.exportList;
                tabs.bInitData = userTmpAcl.initData;
                tabs.bInitPic = userTmpAcl.initPic;
                tabs.coc = userTmpAcl.wfProc;
                tabs.bBatchUpd = userTmpAcl.batchUpd;   

                // For a non-zero tId, the list returned by zz is appended to hideFlds, so coa and
                // each table's HiddenFlds carry both lists.
                if (tId != 0)
                {
                    aclFlds = zz(tId, false);
                    if (!string.IsNullOrEmpty(aclFlds))
                    {
                        Pubfunc.f_appItemToList(aclFlds, ref hideFlds);
                    }
                }

                tabs.coa = hideFlds;

                // Computed once from the user's option XML and shared by every table.
                string hiddenFldsOnWorkbench = GetFldsHideDefine(userOption, tabs);

                // Every table gets the same cmf and hidden-field strings.
                foreach (ESRtTable tab in tabs)
                {
                    tab.cmf = cmf;
                    tab.HiddenFlds = hideFlds;
                    tab.HiddenFldsOnWorkbench = hiddenFldsOnWorkbench;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESM.GetTmpTable_auth: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public bool GetBenchTmpTable_Word(ref ESRtTables tabs, string rtId, int userId)
        {
            //用户对某个文涉区下的某个临时表  
            try
            {
                this.ClearErr();
                bool hasHid = false;
                // A false result from xf.dcs ends the call with false, without a SetErr here.
                if (!xf.dcs(rtId, ref hasHid))
                {
                    return false;
                }
                ESRtTableRepo tabRepo = new ESRtTableRepo();
                tabRepo.Connect(this.yc);

                CESType_FilterRtTable filter = new CESType_FilterRtTable();
                filter.CreatedOnly = true;
                filter.ExcludeHidden = true;
                filter.RtId = rtId;

                tabs = tabRepo.GetAll(filter, true, false, false);

                string cmfWord = "";
                ESTmpWordRepo tmpDao = new ESTmpWordRepo();
                tmpDao.Connect(m_oDba);
                // The string returned by cyh for rtId and userId is given to every table as cmf.
                // No permission flags or hidden fields are applied on this path.
                cmfWord = tmpDao.cyh(rtId, userId);

                foreach (ESRtTable tab in tabs)
                {
                    tab.cmf = cmfWord;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESM.GetBenchTmpTable_Word: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        private string GetFldsHideDefine(CESType_UserOption oUo, ESRtTables tabs)
        {
            // Reads per-table settings from XML such as <root><rtt id="5" hidden="F1,F2"
            // fldsord="F2,F1"/></root>. The hidden lists of all tables are merged into the
            // returned string, and fldsord is stored on the matching table. A missing or empty
            // option, or a root without children, returns "".
            if (oUo == null || string.IsNullOrEmpty(oUo.DataOption))
            {
                return "";
            }

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, LoadXml resolves no external DTDs or entities.
            doc.XmlResolver = null;
            // Malformed XML throws XmlException here, which GetBenchTmpTable_auth catches before
            // returning false.
            doc.LoadXml(oUo.DataOption);
            XmlNode rootnode = doc.SelectSingleNode("root");
            if (rootnode == null || rootnode.ChildNodes.Count == 0)
            {
                return "";
            }
            string hideFlds = "";
            XmlNode node;
            string s;
            for (int i = 0; i < tabs.Count; i++)
            {
                // The table's Id is formatted straight into the XPath, which selects the first rtt
                // element whose id attribute equals it. Tables without such a node keep their
                // current FldsOrdOnWorkbench.
                node = rootnode.SelectSingleNode(string.Format("rtt[@id='{0}']", tabs[i].Id));
                if (node != null)
                {
                    s = ((XmlElement)node).GetAttribute("hidden");
                    if (!string.IsNullOrEmpty(s))
                    {
                        Pubfunc.f_mergeSet(s, ref hideFlds);
                    }
                    tabs[i].FldsOrdOnWorkbench = ((XmlElement)node).GetAttribute("fldsord");
                }
            }
            return hideFlds;
        }

        public bool CheckoutState(string rcId, string wiId, string sesId, ref bool checkBycurrentUser)
        {
            try
            {
                ClearErr();
                // When wiId is empty, checkBycurrentUser is set by caseRepo.qq for rcId; otherwise
                // it is set by wiRepo.grl for wiId. Both calls receive sesId.
                if (string.IsNullOrEmpty(wiId))
                {
                    cRepCaseRepo caseRepo = new cRepCaseRepo();
                    caseRepo.Connect(m_oDba);
                    caseRepo.qq(rcId, sesId, ref checkBycurrentUser);
                }
                else
                {
                    cWorkItemRepo wiRepo = new cWorkItemRepo();
                    wiRepo.Connect(m_oDba);
                    wiRepo.grl(wiId, sesId, ref checkBycurrentUser);
                }

                // True only means the lookup raised no exception; the answer itself is in
                // checkBycurrentUser.
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.CheckoutState: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        #endregion
        #region 上传时有些自动编号自己要求之前生成

        
        /// <summary>
        /// 获取下个节点策略字段ID集
        /// </summary>
        /// <param name="wftId"></param> 
        /// <param name="rtfIds"></param> 输出{flds:表达式}
        /// <returns></returns>
        public bool GetFldIdNextWftActor(int wftId, ref string rtfIds)
        {
            // There is no try/catch here, so exceptions from the repository reach the caller. The
            // return value and rtfIds come from gpw.
            cWorkflowRepo wfRepo = new cWorkflowRepo();
            wfRepo.Connect(yc);
            return wfRepo.gpw(wftId, ref rtfIds);
        }
     
 
                
        /// <summary>
        /// 在保存文案区实例之前，为kk对应的文案区实例的相关自动编号数据类型字段生成具体值，这样这些字段及其相关字段、相关节点数据的保存就在一个数据库事务里面，以保证数据的完整性
        /// </summary>
        /// <param name="kk">文案区实例kk值</param>
        /// <param name="rtId">文案区类型Id</param>
        /// <param name="fldsWithNewId"> 输出，自动编号生成后的字段列表 </param>
        /// <param name="userId">策略权限对象的人员Id</param>
        /// <returns></returns>
        public bool CreAutoIdBeforeSave(string kk, string rtId, int tId, string rcId, string wiId, ref string fldsWithNewId, string fldsByBindChg = "", int userId = 0)
        {
            try
            {
                ClearErr();
                // A non-empty fldsByBindChg marks the call as special. Its text replaces the
                // loaded list, and save then receives false instead of true.
                bool isSpecial = !string.IsNullOrEmpty(fldsByBindChg);
                //初始化缓存  缓存匹配会存在文案区类型及文案区实例，是否为特殊任务，相同则要初始化(tId需要做索引为0)
                string bdAutoIdFlds=string.Empty;
                if (string.IsNullOrEmpty(fldsByBindChg))
                {
                    // LoadAutoIdDirect is called only when xe.adv or xe.aeb differ from rtId and
                    // tId; otherwise the list already held in xe.adx is used.
                    if (xe.adv != rtId || xe.aeb != tId)
                    {
                        LoadAutoIdDirect(rtId, tId);
                    }
                    bdAutoIdFlds = xe.adx;
                }
                else
                {
                    bdAutoIdFlds = fldsByBindChg;
                }
                // No auto-number fields means success, with fldsWithNewId unchanged.
                if (string.IsNullOrEmpty(bdAutoIdFlds))
                {
                    return true;
                }
                //获取客户端当前数据的currency类型，临时表类型（剔除了目录表和流水表）
                ESRtTables tabs = GetLocalRtTabDefo(rtId);
                // Entries are separated by ";", and each is split at ":" into a table key for
                // tabs.Item and a comma list of field keys for tab.Fields.Item. Entries that
                // SplitStr rejects, or that leave either side empty, are skipped.
                string[] parts = bdAutoIdFlds.Split(';');
                string tabId = "";
                string fldIds = "";
                string[] flds = null;
                ESRtTable tab = null;
                ESRtField fld = null;
                string tabName = ""; //kk的记录在哪个表里
                for (int i = 0; i < parts.Length; i++)
                {
                    if (Pubfunc.SplitStr(parts[i], ":", ref tabId, ref fldIds))
                    {
                        if (!string.IsNullOrEmpty(tabId) && !string.IsNullOrEmpty(fldIds))
                        {
                            tab = tabs.Item(tabId);
                            // Tables that are not created are skipped, and within created tables
                            // virtual fields are skipped, so only stored fields get a value.
                            if (tab.Created)
                            {
                                flds = fldIds.Split(',');
                                for (int j = 0; j < flds.Length; j++)
                                {
                                    fld = tab.Fields.Item(flds[j]);

                                    if (!fld.IsVirtual) //虚拟字段
                                    {
                                        // Each field is generated separately through save, using
                                        // the local table definitions of rtId and no extra user
                                        // information.
                                        save(kk, rtId, rcId, wiId, tab, fld, tabs, !isSpecial, userId, null);

                                        if (tab.Name == tabName)
                                        {
                                            Pubfunc.f_appItemToList(@"F" + fld.Id.ToString(), ref fldsWithNewId, @",", false);
                                        }
                                        else
                                        {
                                            Pubfunc.f_appItemToList(@"T" + tab.Id.ToString() + @":F" + fld.Id.ToString(), ref fldsWithNewId, @";", false);
                                        }   
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors are recorded with SetErr and reported to the caller by returning false.
                SetErr("Error in ESM.CreAutoIdBeforeSave: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        #endregion
    }
