/*
 * Runs three follow-up jobs over an IESRecordset, reading each from its current row to eof. The
 * first writes resolved picture and link values back into a rule's destination table, and into its
 * "_wi" mirror table when that exists. The second fills the ESSystem mail queue tables and their
 * attachments. The third creates or updates user accounts. UpdatePicAndLinkFields relies on
 * GetRtfInfo, which keeps each ES_v_Rtfs lookup in xk under an "rtId_fldId" key. The two mail
 * table builders join this object's transaction, so queued mails are written inside the caller's
 * unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.UI.WebControls;//added for ControlParamData

using ObraVan;


using ICSharpCode.SharpZipLib.Zip;


    /// <summary>
    /// cESM类, 是对ESDT里的数据进行ESMC操作的类, 如cESM.RunESRule用于执行规则
    /// </summary>
    public partial class cESM : BaseDBOperator
    {

        /// <summary>
        /// Only fill entries whose destination field is a picture or link are handled; the method
        /// returns early when there are none. For each recordset row, each such field's stored
        /// value and expression are turned into a value string, and one parameterised update keyed
        /// by rtId, rcId, rn and cn writes it. Reuse within one call is kept in two local
        /// dictionaries, so a picture already produced for the same record and position is written
        /// again rather than created again.
        /// </summary>
        private void UpdatePicAndLinkFields(IESRecordset rs, cRuleBase rule, bool inTrans, string workKey, string defaultLabelPath, bool forceInsert = false)
        {
            // A non-empty xm takes priority; defaultLabelPath is used only when xm is null or
            // empty.
            string absKKLabelPath = "";
            if (string.IsNullOrEmpty(xm))
            {
                absKKLabelPath = defaultLabelPath;
            }
            else
            {
                absKKLabelPath = xm;
            }
            ESDBTableRepo repo = new ESDBTableRepo();
            repo.Connect(m_oDba);
            ESDBTable dt = repo.GetOne(rule.DtIdDest, true, true);
            int transMode = 1;
            if (rule.DsId > 0)
            {
                transMode = rule.UseTrans;
                if (transMode == 0)
                {
                    if (inTrans)
                    {
                        transMode = -1;
                    }
                }
            }
            // Only update rules and insert-detail rules yield a fill list here; list stays null
            // for any other rule type.
            cURule_SetManner list = null;
            switch (rule.RuleType)
            {
                case Enum_RuleType.eRuleUpd:
                    cRuleUpdRepo updrepo = new cRuleUpdRepo();
                    updrepo.Connect(m_oDba);
                    list = updrepo.axb(rule.RuleId);
                    break;
                case Enum_RuleType.eRuleInsDetail:
                    cRuleInsDetailRepo insrepo = new cRuleInsDetailRepo();
                    insrepo.Connect(m_oDba);
                    list = insrepo.aqx(rule.RuleId);
                    break;
            }
            // Maps destination field id to the fill expression text, which is later searched for
            // table.field references.
            Dictionary<int, string> dictFields = new Dictionary<int, string>();
            int fldId = 0;
            ESDBField it = null;
            foreach (CESType_URuleFill fill in list)
            {
                fldId = fill.FldIdDest;
                it = dt.Fields.ItemById(fldId);
                if (it == null)
                {
                    ThrowError(string.Format("填充方式 {0} 在填充目的表中找不到对应字段。", fill.ToString()));
                }
                // Only picture and link fields are collected; a second fill for the same field id
                // would make Dictionary.Add throw.
                if (it.BaseType == CESEnum_BaseType.esBaseTypePic || it.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    dictFields.Add(it.Id, fill.Expr);
                }
            }
            if (dictFields.Count == 0)
            {
                return;
            }
            string rtId = "";
            string rcId = "";
            int rn = 0, cn = 0;
            string fld = "", fldExpr = "", fld1 = "", fieldName = "";
            int colIndex = 0;
            // {0} is filled with a column name per field. The five ? markers are positional, so
            // parameters must be added in the order fld, rtId, rcId, rn, cn.
            // isnull(ExcelServerCn,0) lets a row whose Cn is null match cn 0.
            string sql_update = "update " + dt.RefName(true) + " set {0}=?  where ExcelServerRtId=? and ExcelServerRcId=? and ExcelServerRn=? and isnull(ExcelServerCn,0)=?";
            string tableMirror = dt.RealName + "_wi";
            string tableNameEsc = SqlHelper.AddSquareBrackets(tableMirror);
            string sql_update_mirror = "";

            // The mirror update runs only when the rule sets UpdWfHisData, has DsId 0, and the
            // table exists. For RealName "T1" the statement targets "T1_wi" after
            // AddSquareBrackets.
            if (rule.UpdWfHisData && rule.DsId == 0&& DBHelper.CheckTableExists(m_oDba, tableMirror))
            {
                sql_update_mirror = sql_update.Replace(dt.RefName(true), tableNameEsc);
            }
            cESParams myParams = new cESParams();
            string sql = "";
            CESEnum_PicOrLink resType = CESEnum_PicOrLink.ePic;
            Dictionary<string, string> dictImgIdToFile = new Dictionary<string, string>();
            Dictionary<string, string> dictRtfo = new Dictionary<string, string>();
            while (!rs.eof)
            {
                rtId = rs.get_fieldsText("ExcelServerRtId");
                rcId = rs.get_fieldsText("ExcelServerRcId");
                rn = rs.get_fieldsInt("ExcelServerRn");
                cn = rs.get_fieldsInt("ExcelServerCn");
                // Rows lacking a record id, or whose rtId is not listed in dt.MapByRtIds, are left
                // untouched.
                if (string.IsNullOrEmpty(rtId) || string.IsNullOrEmpty(rcId))
                {
                    rs.MoveNext();
                    continue;
                }
                else
                {
                    if (!Pubfunc.f_itemExists(rtId, dt.MapByRtIds))
                    {
                        rs.MoveNext();
                        continue;
                    }
                }
                foreach (int fieldId in dictFields.Keys)
                {
                    fieldName = "F" + fieldId.ToString();

                    // Column F<id> holds the stored value, and the column right after it is read
                    // as the fill expression result. The recordset must therefore place each
                    // expression column directly after its F column.
                    colIndex = rs.get_fieldIndex(fieldName);
                    fld = rs.get_fieldsText(colIndex);
                    fld1 = fld;
                    fldExpr = rs.get_fieldsText(colIndex + 1);
                    // With no stored value and no expression, the column is set to "" in the main
                    // table and in the mirror, and no resource work is done.
                    if (string.IsNullOrEmpty(fld) && string.IsNullOrEmpty(fldExpr))
                    {
                        myParams.Clear();
                        DBHelper.SetCol(ref myParams, "fld", "", ESDataTypes.esToStringType);
                        DBHelper.SetCol(ref myParams, "rtId", rtId, ESDataTypes.esToStringType);
                        DBHelper.SetCol(ref myParams, "rcId", rcId, ESDataTypes.esToStringType);
                        DBHelper.SetCol(ref myParams, "rn", rn, ESDataTypes.esToInt32Type);
                        DBHelper.SetCol(ref myParams, "cn", cn, ESDataTypes.esToInt32Type);
                        it = dt.Fields.ItemById(fieldId);
                        sql = string.Format(sql_update, it.RealName);
                        this.m_oDba.ExecSql(ref sql, myParams);
                        if (!string.IsNullOrEmpty(sql_update_mirror))
                        {
                            sql = string.Format(sql_update_mirror, it.RealName);
                            this.m_oDba.ExecSql(ref sql, myParams);
                        }
                        continue;
                    }
                    it = dt.Fields.ItemById(fieldId);
                    // The enum gets value 1 for a picture field and 2 for any other field here,
                    // which can only be a link.
                    resType = (CESEnum_PicOrLink)(it.BaseType==CESEnum_BaseType.esBaseTypePic ? 1 : 2);
                    // An empty expression with a non-empty stored value passes the old value to
                    // ya.bxk, then the column is written as "".
                    if (string.IsNullOrEmpty(fldExpr))
                    {
                        //设置为空操作
                        fld1 = "";
                        if (!string.IsNullOrEmpty(fld))
                        {
                            ya.bxk(resType, rcId, fld);//fld may be a file name or an image object
                        }
                    }
                    else
                    {
                        // GetRtfInfo fills these four in order with RtfId, SheetId, Rf and Cf, so
                        // _Page holds the RtfId.
                        int _Page = 0, Left = 0, Top = 0, Width = 0;
                        GetRtfInfo(rtId, fieldId, ref _Page, ref Left, ref Top, ref Width);
                        // RtfId 0 means no ES_v_Rtfs row was found. The continue also skips the
                        // update below, so the column keeps its current value.
                        if (_Page == 0)
                        {
                            continue;
                        }
                        // This becomes true when the field's fill expression contains
                        // "<name>.<field>" for some created entry of xi. For example, expression
                        // text containing "Main.Photo" matches an entry named "Main" that has a
                        // field "Photo". A match selects ya.bxz below instead of a fresh insert.
                        bool rtFoundInTab = false;
                        foreach (ESRtTable rt in xi)
                        {
                            if (rt.Created)
                            {
                                foreach (ESRtField fld2 in rt.Fields)
                                {
                                    if (dictFields[fieldId].Contains(rt.Name + "." + fld2.Name))
                                    {
                                        rtFoundInTab = true;
                                        break;
                                    }
                                }
                                if (rtFoundInTab)
                                {
                                    break;
                                }
                            }
                        }
                        if (it.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            // GetRtfo is called once per distinct expression text within this
                            // call, and only for picture fields.
                            if (!dictRtfo.ContainsKey(fldExpr))
                            {
                                dictRtfo.Add(fldExpr, GetRtfo(absKKLabelPath, fldExpr));
                            }
                        }
                        // The key combines record id, RtfId and the GetRtfo result, for example
                        // "R1|5|" followed by that result. A later row of the same record with the
                        // same key reuses the earlier value, so one picture is not produced twice.
                        // Link fields never take this path.
                        if (it.BaseType == CESEnum_BaseType.esBaseTypePic && dictImgIdToFile.ContainsKey(rcId + "|" + _Page + "|" + dictRtfo[fldExpr]))
                        {
                            fld1 = dictImgIdToFile[rcId + "|" + _Page + "|" + dictRtfo[fldExpr]];
                        }
                        else
                        {
                            // Both branches return the new value through fld1. forceInsert
                            // bypasses the table match and always goes through
                            // GetAndInsertPicAndInitRes.
                            if (forceInsert || (!rtFoundInTab))
                            {
                                GetAndInsertPicAndInitRes(resType, fldExpr, ref fld1, rtId, rcId, absKKLabelPath, "", Left, _Page, Top, Width, true, workKey);
                            }
                            else
                            {
                                ya.bxz(resType, ref fld1, fldExpr, rtId, workKey, absKKLabelPath, inTrans, rcId, Left, _Page, Top, Width, 1);
                            }
                            if (it.BaseType == CESEnum_BaseType.esBaseTypePic)
                            {
                                // The key is recorded only after fld1 is set, so rows processed
                                // later in the same call can reuse it.
                                dictImgIdToFile.Add(rcId + "|" + _Page + "|" + dictRtfo[fldExpr], fld1);
                            }
                        }
                    }

                    myParams.Clear();
                    DBHelper.SetCol(ref myParams, "fld", fld1, ESDataTypes.esToStringType);
                    DBHelper.SetCol(ref myParams, "rtId", rtId, ESDataTypes.esToStringType);
                    DBHelper.SetCol(ref myParams, "rcId", rcId, ESDataTypes.esToStringType);
                    DBHelper.SetCol(ref myParams, "rn", rn, ESDataTypes.esToInt32Type);
                    DBHelper.SetCol(ref myParams, "cn", cn, ESDataTypes.esToInt32Type);

                    sql = string.Format(sql_update, it.RealName);

                    this.m_oDba.ExecSql(ref sql, myParams);
                    if (!string.IsNullOrEmpty(sql_update_mirror))
                    {
                        sql = string.Format(sql_update_mirror, it.RealName);
                        this.m_oDba.ExecSql(ref sql, myParams);
                    }
                }
                rs.MoveNext();
            }
        }

        /// <summary>
        /// Looks up ES_v_Rtfs by RtId and FldId and returns RtfId, SheetId, Rf and Cf through the
        /// ref arguments. All four are reset to 0 first, so a missing row yields zeros.
        /// </summary>
        private void GetRtfInfo(string rtId, int fldId, ref int rtfId, ref int sheetId, ref int rf, ref int cf)
        {
            rtfId = 0;
            sheetId = 0;
            rf = 0;
            cf = 0;
            // The key joins rtId and field id with "_", for example "R1_12". A hit on this key in
            // xk skips the query.
            string id = string.Format("{0}_{1}", rtId, fldId);
            bb info = null;
            if (xk.ContainsKey(id))
            {
                info = xk[id];
            }
            else
            {
                BOTable dt = new BOTable();
                dt.Connect(m_oDba);
                dt.SetTableName("ES_v_Rtfs");
                dt.AddField("RtId", ESDataTypes.esToStringType);
                dt.AddField("FldId", ESDataTypes.esToInt32Type);
                dt.AddField("RtfId", ESDataTypes.esToInt32Type);
                dt.AddField("SheetId", ESDataTypes.esToInt32Type);
                dt.AddField("Rf", ESDataTypes.esToInt32Type);
                dt.AddField("Cf", ESDataTypes.esToInt32Type);

                dt.SetFilter("RtId", rtId);
                dt.SetFilter("FldId", fldId);
                // A failed query raises an error through ThrowError. An empty result returns the
                // zeros and stores nothing, so the next call for the same key queries again.
                if (!dt.GetOne("RtfId,SheetId,Rf,Cf"))
                {
                    ThrowError("Error in cESM._GetRtfInfo: "+dt.ErrDescription);
                }
                if (dt.RecordNum == 0)
                {
                    return;
                }
                info = new bb();
                info.aeg = rtId;
                info.aeh = fldId;
                info.aei = dt.GetFldValue<int>("RtfId",0);
                info.aej = dt.GetFldValue<int>("SheetId",0);
                info.aek = dt.GetFldValue<int>("Rf",0);
                info.ael = dt.GetFldValue<int>("Cf",0);

                xk.Add(id, info);
            }
            rtfId = info.aei;
            sheetId = info.aej;
            rf = info.aek;
            cf = info.ael;
        }

        /// <summary>
        /// Adds one ES_MailQ row per recordset row, with all rows sharing the record id rcId.
        /// Picture and link attachments named by the rule's AttRtfIds are copied into ES_MailQAtt
        /// straight from the record's data table. When the rule asks for the form itself and
        /// attFileName is given, a file attachment row is also added, optionally converted to PDF.
        /// </summary>
        private void AddMailQueue(IESRecordset rs, cRuleBase rule, string rcId, string workKey, string attFileName = "")
        {
            if (rs.eof)
            {
                return;
            }
            cRuleInsDTRepo idrepo = new cRuleInsDTRepo();
            idrepo.Connect(m_oDba);
            cRuleInsDT idt = idrepo.GetOne(rule.RuleId);
            if (idt == null)
            {
                ThrowError(idrepo.ErrInfo);
            }
            bool AttForm = idt.AttForm;
            // The form is attached only when the rule enables it and a file path was passed in.
            AttForm = AttForm && !string.IsNullOrEmpty(attFileName);
            string AttShowRtfIds = "";
            if (AttForm)
            {
                AttShowRtfIds = idt.AttShowRtfIds;
            }
            string attFileDir = "";
            string attFileName2 = "";
            string rcFileName = "";
            string pdfFileName = "";
            bool bAttFilePureName = false;
            int pt;
            if (!string.IsNullOrEmpty(attFileName))
            {
                pt = -1;
                // A bare file name without a backslash is taken to live in the work directory for
                // workKey.
                pt = attFileName.LastIndexOf('\\');
                if (pt < 0)
                {
                    attFileDir = DBHelper.GetKKWkDir(m_oConnState, workKey);
                }
                else
                {
                    attFileDir = attFileName.Substring(0, pt);
                }
                pt = attFileName.LastIndexOf('.');
                // attFileName2 keeps the extension with its dot, so "C:\w\a.xlsx" gives directory
                // "C:\w" and extension ".xlsx".
                attFileName2 = attFileName.Substring(pt);
                // The column name match ignores case. When an XlsFileName column exists, its value
                // can rename the attachment per row.
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    if (rs.get_fieldName(i).ToLower() == "xlsfilename")
                    {
                        bAttFilePureName = true;
                        break;
                    }
                }
            }

            string rtIds = idt.AttRtfIds;
            ESRtFields attRtf = new ESRtFields();
            string[] attRTFId = rtIds.Split(',');

            // With no attachment field ids, attRtf stays empty and no insert-select runs.
            if (!string.IsNullOrEmpty(rtIds))
            {
                ESRtFieldRepo rtfrepo = new ESRtFieldRepo();
                rtfrepo.Connect(yc);
                attRtf = rtfrepo.cks(rtIds);
            }

            // One mail id per row is fetched in a single call and split on commas. ids[rcNo]
            // assumes rowCount equals the number of rows the loop visits.
            int recNum = rs.rowCount;
            string seqs = DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdEmailId, recNum, "ESSystem");
            string[] ids = seqs.Split(',');

            BOTable bt = this.CreateMailQTable();
            BOTable bt2 = this.CreateMailQAttTable();
            int rcNo = 0;
            string sql = "";
            cESParams myParams = new cESParams();
            while (!rs.eof)
            {
                // Mail rows are buffered in bt at row index rcNo and written together after the
                // loop.
                bt.SetFldValue("EmId", ids[rcNo], rcNo);
                bt.SetFldValue("AppId", rs.get_fieldsInt("AppId"), rcNo);
                bt.SetFldValue("rcId", rcId, rcNo);
                bt.SetFldValue("EmType", rs.get_fieldsInt("EmType"), rcNo);
                bt.SetFldValueCurrentTime("CreTime", rcNo);
                bt.SetFldValue("MailTo", rs.get_fields("MailTo", ""), rcNo);
                bt.SetFldValue("EmSubject", rs.get_fields("EmSubject", ""), rcNo);
                bt.SetFldValue("EmBody", rs.get_fields("EmBody", ""), rcNo);
                if (attRtf.Count > 0)
                {
                    // Each attachment field runs its own insert-select at once. It copies the
                    // record's non-empty value of that column, with attType 1 for a picture and 2
                    // for a link. Parameters bind in the order emId, rcId, rtfId.
                    foreach (ESRtField rtf in attRtf)
                    {
                        myParams.Clear();
                        DBHelper.SetCol(ref myParams, "emId", ids[rcNo], ESDataTypes.esToStringType);
                        DBHelper.SetCol(ref myParams, "rcId", rcId, ESDataTypes.esToStringType);
                        DBHelper.SetCol(ref myParams, "rtfId", rtf.Id, ESDataTypes.esToInt32Type);
                        if (rtf.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            sql = "insert into ESSystem..ES_MailQAtt(emId,rcId,picNo,linkNo,attType) select ?,dt.ExcelServerRcId,{0},'',1 from {1} dt,ES_v_Rtfs f where dt.ExcelServerRcId=? and f.RtfId=? and f.baseType=6 and {0} is not null and {0}<>''";
                            sql = string.Format(sql, rtf.RealName, rtf.DtName);
                        }
                        if (rtf.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            sql = "insert into ESSystem..ES_MailQAtt(emId,rcId,picNo,linkNo,attType) select ?,dt.ExcelServerRcId,'',{0},2 from {1} dt,ES_v_Rtfs f where dt.ExcelServerRcId=? and f.RtfId=? and f.baseType=7 and {0} is not null and {0}<>''";
                            sql = string.Format(sql, rtf.RealName, rtf.DtName);
                        }
                        m_oDba.ExecSql(ref sql, myParams);
                    }
                }

                if (AttForm)
                {
                    // The default name is record id plus extension, for example "R1.xlsx". A
                    // non-empty XlsFileName such as "Order" gives "Order.xlsx" instead.
                    rcFileName = rcId + attFileName2;
                    if (bAttFilePureName)
                    {
                        if (rs.get_fields("XlsFileName").ToString() != "")
                        {
                            rcFileName = rs.get_fields("XlsFileName").ToString() + attFileName2;
                        }
                    }
                    bt2.SetFldValue("EmId", ids[rcNo], rcNo);
                    bt2.SetFldValue("AttType", 0, rcNo);
                    bt2.SetFldValue("RcId", rcId, rcNo);
                    bt2.SetFldValue("PicNo", "", rcNo);
                    bt2.SetFldValue("LinkNo", "", rcNo);
                    // Partial is 1 when the rule lists fields to show, otherwise 0.
                    bt2.SetFldValue("Partial", (string.IsNullOrEmpty(AttShowRtfIds) ? 0 : 1), rcNo);
                    string xlsPath_2;
                    if (!string.IsNullOrEmpty(AttShowRtfIds))
                    {//部分

                        // A partial form is looked for as "<directory>\<RuleName><ext>", for
                        // example "C:\w\Notice.xlsx". When that file is absent, the full file is
                        // used.
                        xlsPath_2 = attFileDir + @"\" + idt.RuleName + attFileName2;
                        if (!File.Exists(xlsPath_2))
                        {
                            xlsPath_2 = attFileName;
                        }
                    }
                    else
                    {//全部
                        xlsPath_2 = attFileName;
                    }
                    if (idt.AttPdf)
                    {
                        // The PDF path swaps the extension text, so "C:\w\R1.xlsx" becomes
                        // "C:\w\R1.pdf". The original file is attached only when no PDF exists and
                        // the conversion also fails. Otherwise the PDF is attached and the file
                        // name gets ".pdf".
                        pdfFileName = xlsPath_2.Replace(attFileName2, ".pdf");
                        if (!File.Exists(pdfFileName)
                            && (!PdfOperator.Excel2PDF(xlsPath_2, pdfFileName))
                            )
                        {
                            bt2.SetFldBlob("XLsFile", xlsPath_2, rcNo);
                            bt2.SetFldValue("FileName", rcFileName, rcNo);
                        }
                        else
                        {
                            bt2.SetFldBlob("XLsFile", pdfFileName, rcNo);
                            bt2.SetFldValue("FileName", rcFileName.Replace(attFileName2, ".pdf"), rcNo);
                        }

                    }
                    else
                    {
                        //文件说明: FileName为报送单的文件名, XlsFile为报送单的文件路径
                        bt2.SetFldBlob("XLsFile", xlsPath_2, rcNo);
                        bt2.SetFldValue("FileName", rcFileName, rcNo);
                    }
                }

                ++rcNo;
                rs.MoveNext();
            }

            // Mail rows are stored in one Add2DB call, and attachment rows after them only when
            // AttForm holds. Any failure goes through ThrowError.
            if (!bt.Add2DB(-1, "", true))
            {
                ThrowError(bt.ErrInfo);
            }
            if (AttForm)
            {
                if (!bt2.Add2DB(-1, "", true))
                {
                    ThrowError(bt2.ErrInfo);
                }
            }
        }
        /// <summary>
        /// Builds the ESSystem ES_MailQ table definition, joined to this object's transaction, so
        /// Add2DB writes inside it.
        /// </summary>
        private BOTable CreateMailQTable()
        {
            BOTable dt = new BOTable();
            dt.JoinTrans(this);
            dt.SetTableName("ES_MailQ", "", "", "", "ESSystem");

            dt.AddField("EmId", ESDataTypes.esToStringType, "", "", 20, true);
            dt.AddField("AppId", ESDataTypes.esToInt32Type, "", "", 0, false);
            dt.AddField("CreTime", ESDataTypes.esToDateTimeType);
            dt.AddField("EmType", ESDataTypes.esToInt32Type, "", "", 0, false);
            dt.AddField("MailTo", ESDataTypes.esToStringType, "", "", 2000, false);
            dt.AddField("EmSubject", ESDataTypes.esToStringType, "", "", 200, false);
            dt.AddField("EmBody", ESDataTypes.esToStringType, "", "", 0, false);
            dt.AddField("WiId", ESDataTypes.esToStringType, "", "", 20, false);
            dt.AddField("State", ESDataTypes.esToInt32Type, "", "", 0, false);
            dt.AddField("rcId", ESDataTypes.esToStringType, "", "", 20, false);
            return dt;
        }

        /// <summary>
        /// Builds the ESSystem ES_MailQAtt table definition for file attachments, joined to this
        /// object's transaction. The five fields EmId, AttType, RcId, PicNo and LinkNo are the ones
        /// passed true as the last argument.
        /// </summary>
        private BOTable CreateMailQAttTable()
        {
            BOTable dt = new BOTable();
            dt.JoinTrans(this);
            dt.SetTableName("ES_MailQAtt", "", "", "", "ESSystem");

            dt.AddField("EmId", ESDataTypes.esToStringType, "", "", 0, true);
            dt.AddField("AttType", ESDataTypes.esToInt32Type, "", "", 0, true);
            dt.AddField("RcId", ESDataTypes.esToStringType, "", "", 0, true);
            dt.AddField("PicNo", ESDataTypes.esToStringType, "", "", 0, true);
            dt.AddField("LinkNo", ESDataTypes.esToStringType, "", "", 0, true);
            dt.AddField("FileName", ESDataTypes.esToStringType, "", "", 0, false);
            dt.AddField("Partial", ESDataTypes.esToInt32Type, "", "", 0, false);
            dt.AddField("XlsFile", ESDataTypes.esToBinaryType, "", "", 0, false);
            return dt;
        }

        /// <summary>
        /// Creates or updates ESUser accounts from recordset rows, matching existing users and
        /// departments loaded once at the start. Columns may be missing. Most text fields start at
        /// the marker "notSetManner", so an absent column leaves the user's value unchanged while a
        /// present empty column overwrites it. New users get ids from one block allocated for all
        /// of them before the save loop.
        /// </summary>
        private void ImportUsers(IESRecordset rs, cRuleBase rule, string rcId, string workKey)
        {
            if (rs.eof)
            {
                return;
            }
            ESHomeRepo esHomeRepo = new ESHomeRepo();
            esHomeRepo.Connect(st);
            ESHome esHome = esHomeRepo.GetOne();

            cRuleInsDTRepo idrepo = new cRuleInsDTRepo();
            idrepo.Connect(m_oDba);
            cRuleInsDT idt = idrepo.GetOne(rule.RuleId);
            if (idt == null)
            {
                ThrowError(idrepo.ErrInfo);
            }
            //读取机构和账号信息
            ESUserRepo urepo = new ESUserRepo();
            urepo.JoinTrans(this);
            // All users and departments are read once inside the transaction. Every row is then
            // matched against these in-memory lists.
            ESUsers allUsers = urepo.GetAll();

            ESDeptRepo drepo = new ESDeptRepo();
            drepo.JoinTrans(this);
            ESDepts alldepts = drepo.GetList();

            ESDept rootDept = drepo.GetOne("_root");

            ESUsers userlist = new ESUsers();
            int iNewAccountCount = 0;
            while (!rs.eof)
            {
                // UserName and UserLogin default to "", so an absent column and an empty value
                // both leave them unchanged.
                string UserName="";
                string DispName = "notSetManner";
                string DeptFullName = "notSetManner";
                string UserLogin = "";
                string WxAccount = "notSetManner";
                string MobilePhone = "notSetManner";
                string Email = "notSetManner";
                string WxUserId = "notSetManner";
                string DingUserId = "notSetManner";
                
                if (rs.TryGetFieldIndex("UserName") > -1)
                { 
                    UserName = rs.get_fieldsText("UserName","");
                }
                if (rs.TryGetFieldIndex("DispName") > -1)
                { 
                    DispName = rs.get_fieldsText("DispName","");
                }
                if (rs.TryGetFieldIndex("DeptFullName") > -1)
                { 
                    DeptFullName = rs.get_fieldsText("DeptFullName","");
                }
                if (rs.TryGetFieldIndex("UserLogin") > -1)
                { 
                    UserLogin = rs.get_fieldsText("UserLogin","");
                }
                if (rs.TryGetFieldIndex("WxAccount") > -1)
                { 
                    WxAccount = rs.get_fieldsText("WxAccount","");
                }
                if (rs.TryGetFieldIndex("MobilePhone") > -1)
                {
                    MobilePhone = rs.get_fields("MobilePhone","").ToString();
                }
                if (rs.TryGetFieldIndex("Email") > -1)
                {
                    Email = rs.get_fieldsText("Email","");
                }
                if (rs.TryGetFieldIndex("WxUserId") > -1)
                { 
                    WxUserId = rs.get_fieldsText("WxUserId","");
                }
                if (rs.TryGetFieldIndex("DingUserId") > -1)
                {
                    DingUserId = rs.get_fieldsText("DingUserId","");
                }
                
                //检查账号是否存在, 存在则更新
                ESUser esuser = null;
                // The first user matching any of name, login, phone, email, WxUserId or DingUserId
                // wins; a key that is empty is not compared.
                foreach (ESUser usr in allUsers)
                {
                    if ((!string.IsNullOrEmpty(UserName) && usr.Name == UserName) ||
                        (!string.IsNullOrEmpty(UserLogin) &&  usr.Login == UserLogin )||
                        (!string.IsNullOrEmpty(MobilePhone) && usr.MobilePhone == MobilePhone)||
                        (!string.IsNullOrEmpty(Email) && usr.Email == Email)||
                        (!string.IsNullOrEmpty(WxUserId) && usr.WxUserId == WxUserId) ||
                        (!string.IsNullOrEmpty(DingUserId) && usr.DingUserId == DingUserId))
                    {
                        esuser = usr;
                        break;
                    }
                }
                // An existing account is skipped unless the rule allows updating it.
                if (esuser != null && !idt.UpdWhenExists)
                {
                    rs.MoveNext();
                    continue;
                }
                // New accounts are counted for id allocation and take SynLogin and ExitOnNewLogin
                // from the home settings.
                if (esuser == null)
                {
                    esuser = new ESUser();
                    ++iNewAccountCount;
                    esuser.SynLogin = esHome.UiOption.SynLogin;
                    esuser.ExitOnNewLogin = esHome.UiOption.ExitOnNewLogin;
                }

                // The department is matched by its full path name or by its plain name; no match
                // places the user under the root department, except that an existing user keeps
                // its department when the row has no department column.
                ESDept esde = alldepts.Find(delegate(ESDept dpt) { return GlobalFuncs.f_getDeptFullName(m_oDba, esHomeRepo, dpt.Id, alldepts) == DeptFullName 
                    || dpt.Name == DeptFullName; });//机构全路径名和机构名称
                
                if (UserName != "")
                {
                    esuser.Name = UserName;
                }
                if (DispName != "notSetManner")
                {
                    esuser.DispName = DispName;
                }
                if (DeptFullName != "notSetManner" || esuser.Id == 0)
                {
                    esuser.DeptId = (esde == null) ? rootDept.Id : esde.Id;
                }
                if (UserLogin != "")
                {
                    esuser.Login = UserLogin;
                }
                if (WxAccount != "notSetManner")
                {
                    esuser.WxAccount = WxAccount;
                }
                if (MobilePhone != "notSetManner")
                {
                    esuser.MobilePhone = MobilePhone;
                }
                if (Email != "notSetManner")
                {
                    esuser.Email = Email;
                }
                if (WxUserId != "notSetManner")
                {
                    esuser.WxUserId = WxUserId;
                }
                if (DingUserId != "notSetManner")
                {
                    esuser.DingUserId = DingUserId;
                }
                
                // Rows that end with no name or no login are not saved.
                if ((esuser.Name=="")||(esuser.Login=="")){
                    rs.MoveNext();
                    continue;
                }
                userlist.Add(esuser);
                rs.MoveNext();
            }
            if (userlist.Count == 0)
            {
                return;
            }
            int minId = 0;
            // Ids are taken as one consecutive block starting at minId. For example, three new
            // users with minId 100 receive 100, 101 and 102 in list order.
            if (iNewAccountCount > 0)
            {
                minId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdUserId, iNewAccountCount);
            }

            ESAddPropSettingRepo asRepo = new ESAddPropSettingRepo();
            asRepo.Connect(st);
            int propsCount = 0;
            // The additional property settings are loaded once and passed to every Save call.
            ESAddPropSettings propList = asRepo.GetAll(ref propsCount, true);

            for (int i = 0; i < userlist.Count; i++)
            {
                ESUser item = userlist[i];
                if (item.Id == 0)
                {
                    item.Id = minId;
                    minId++;
                }
                // Users are saved one by one, and the first failure raises an error through
                // ThrowError.
                if (!urepo.Save(ref item, false, false, false, null, propList))
                {
                    ThrowError(urepo.ErrInfo);
                }
            }

        }
    }
