/*
 * Turns the rows of a rule's source recordset into new records. aaw creates ordinary cases: it
 * allocates record ids and, when the target template has a workflow, work-item ids and case
 * numbers, saves each case through ack, and then writes link values into picture and link cells.
 * aax instead fills Word documents from the same kind of source. Both stop at once on an empty
 * source and rely on a helper (abl or abc) to fill a dictionary of bc items keyed by the case key
 * held in aem. abc writes those keys into kk and copies grouped rows into the T<id> tables that
 * aax reads back per key. abd downloads pictures into the wordPic folder that aay supplies and aaz
 * removes, and aba names the folder the Word files go to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ObraVan;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Builds and saves one case per bc item that abl produces, then writes link values for picture
    /// and link cells. defaultPath is used only when xm is empty, viaExcel chooses abi over ya.bxz
    /// for each picture or link, and skipTemplate skips loading the template through cTmpRepo. Ids
    /// are merged into the lists already held in result rather than replacing them.
    /// </summary>
    private void aaw(ref cSaveResult result, IESRecordset sourceRs, cRuleBase rule, string defaultPath, int option, string tag, bool viaExcel = false, bool skipTemplate = false)
    {
        if (sourceRs.eof)
        {
            return;
        }

        // The member xm, when set, overrides defaultPath as the folder later handed to abh, abi
        // and bxz.
        string path = "";
        if (string.IsNullOrEmpty(this.xm))
        {
            path = defaultPath;
        }
        else
        {
            path = this.xm;
        }

        string rtId = rule.RtIdDest;
        string ruleId = rule.RuleId;
        BOTable srcTable = this.abk(ruleId, sourceRs);
        // fields is a scratch buffer: the same variable is passed three times by ref below and is
        // reused later for the picture column lists.
        string fields = "";
        cTmpRepo tmpRepo;
        if (!skipTemplate)
        {
            tmpRepo = new cTmpRepo();
            tmpRepo.Connect(this.m_oConnState, "", "");
            tmpRepo.bbe(this.xf, rtId, ref fields, ref fields, ref fields, CESEnum_fileFormat.xls, true);
            this.xf.dcd();
        }

        // xi holds the target template's tables and fields, and later steps resolve field ids
        // through FindFld and ItemById on it, so it must be set before the FillManner loop.
        this.xi = this.aam(rtId);

        cRuleNewCase newCase;
        // New-case rules are cached in xv per rule id, so each rule is read through
        // cRuleNewCaseRepo at most once for the life of this object.
        if (this.xv.ContainsKey(rule.RuleId))
        {
            newCase = this.xv[rule.RuleId];
        }
        else
        {
            cRuleNewCaseRepo caseNewRepo = new cRuleNewCaseRepo();
            caseNewRepo.Connect(this.m_oDba);
            newCase = caseNewRepo.GetOne(rule.RuleId, false);
            this.xv.Add(rule.RuleId, newCase);
        }

        Dictionary<string, bc> cases = new Dictionary<string, bc>();
        // abl fills cases keyed by case key from srcTable; an empty result means nothing is
        // allocated or saved.
        this.abl(newCase, ruleId, option, ref cases, srcTable);
        if (cases.Count == 0)
        {
            return;
        }

        bc item = null;
        // One batch call reserves as many record ids as there are cases. The comma list is split
        // so that index n belongs to the nth case in the dictionary's enumeration order; for three
        // cases, index runs 0, 1 and 2.
        string rcIds = DBHelper.GetSysId_s(this.m_oDba, CESEnum_SysId.SysIdRcId, cases.Count);
        string[] rcIdList = rcIds.Split(',');
        int index = -1;
        // keyByRcId reverses that pairing so the workflow step can find a case from its position
        // in rcIdList.
        Dictionary<string, string> keyByRcId = new Dictionary<string, string>();

        cRcOperators rcOperators = new cRcOperators();
        CESType_RcOperator ope = null;
        int opUserId = 0;
        foreach (string caseKey in cases.Keys)
        {
            index = index + 1;
            item = cases[caseKey];
            item.aen = rcIdList[index];
            keyByRcId.Add(rcIdList[index], caseKey);
            ope = new CESType_RcOperator();
            ope.RcId = item.aen;
            // zl turns the case's aeq value into an operator user, and aeq is then overwritten
            // with that user's id, which aab and ack receive later.
            ope.opUser = this.zl(item.aeq);
            rcOperators.Add(ope);
            item.aeq = ope.opUser.UserId;
            // opUserId keeps the first nonzero user id met, and zq receives it as the operator for
            // the whole batch.
            if (opUserId == 0)
            {
                opUserId = ope.opUser.UserId;
            }
        }

        string key = "";
        string wiIds = "";
        string caseNos = "";
        int caseNoOrder = 0;
        string caseNoRange = "";
        bool hasWorkflow;
        // Whether the template has a workflow is cached in xw per template id. The sender check is
        // cached separately in xx and read over the yc connection.
        if (this.xw.ContainsKey(rtId))
        {
            hasWorkflow = this.xw[rtId];
        }
        else
        {
            cWorkflowRepo workflowRepo = new cWorkflowRepo();
            workflowRepo.Connect(this.m_oDba);
            hasWorkflow = workflowRepo.HasWorkflow(rtId);
            this.xw.Add(rtId, hasWorkflow);
        }
        bool inWorkflow = false;

        if (hasWorkflow)
        {
            if (!this.xx.ContainsKey(rtId))
            {
                cWorkflowRepo senderRepo = new cWorkflowRepo();
                senderRepo.Connect(this.yc);
                this.xx.Add(rtId, senderRepo.HasWorkflowSender(rtId));
            }
            // A template with a workflow sender always saves into the workflow; otherwise it does
            // so only when the rule does not auto-commit.
            if (this.xx[rtId])
            {
                inWorkflow = true;
            }
            else
            {
                inWorkflow = (!newCase.AutoCommit);
            }
            // zo allocates work-item ids and case numbers for the rcIds list and fills caseNoOrder
            // and caseNoRange. The loop below pairs the results by position, so the jth work item
            // and case number go to the case that got the jth record id. Without a workflow, aeo
            // and aep are not assigned here and wiIds stays empty.
            this.zo(rtId, rcIds, ref wiIds, ref caseNos, ref caseNoOrder, ref caseNoRange, rcOperators);
            Pubfunc.f_mergeSet(wiIds, ref result.newNormalWiIds, ',');
            string[] wiIdList = wiIds.Split(',');
            string[] caseNoList = caseNos.Split(',');

            for (int j = 0; j < rcIdList.Length; j++)
            {
                key = keyByRcId[rcIdList[j]];
                item = cases[key];
                item.aeo = wiIdList[j];
                item.aep = caseNoList[j];
            }
        }
        bool hasPic = false;
        bool hasLink = false;

        // Collects, per template table id, the comma list of F<fieldId> columns that are picture
        // or link fields in the fill manner. For example, link field 8 and picture field 9 in
        // table 3 give picFields[3] = "F8,F9". hasPic and hasLink record which kinds occur and are
        // passed to ack.
        Dictionary<int, string> picFields = new Dictionary<int, string>();
        ESRtField field = null;
        foreach (CESType_URuleFillRt fillRt in newCase.FillManner)
        {
            field = this.xi.FindFld(fillRt.RtfIdDest);
            if (field.BaseType == CESEnum_BaseType.esBaseTypePic || field.BaseType == CESEnum_BaseType.esBaseTypeLink)
            {
                if (!hasPic && field.BaseType == CESEnum_BaseType.esBaseTypePic)
                {
                    hasPic = true;
                }
                if (!hasLink && field.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    hasLink = true;
                }

                if (picFields.ContainsKey(fillRt.RttId))
                {
                    fields = picFields[fillRt.RttId];
                }
                else
                {
                    fields = "";
                    picFields.Add(fillRt.RttId, fields);
                }
                Pubfunc.f_appItemToList(string.Format("F{0}", fillRt.RtfIdDest), ref fields, ",", false);
                picFields[fillRt.RttId] = fields;
            }
        }

        // zq runs once before the per-case saves, with the first operator and the case-number
        // order from zo.
        this.zq(rtId, opUserId, caseNoOrder, false);
        // Log-track rules are looked up once for the template, and aab runs for each case only
        // when at least one exists.
        List<cm> logRules = this.aac(rtId, this.xe.adw, false);
        bool hasLogTrackRules = logRules.Count > 0;
        string rcId = "";
        string wiId = "";
        string caseNo = "";
        cSaveResult saveResult = new cSaveResult();
        BOTable table = null;
        // Saves each case with its record id, work-item id and case number. saveResult is cleared
        // each time so that only that case's ids are merged into result.
        foreach (bc current in cases.Values)
        {
            rcId = current.aen;
            wiId = current.aeo;
            caseNo = current.aep;
            key = current.aem;
            if (hasLogTrackRules)
            {
                this.aab(rtId, key, current.aeq, this.xe.adw, this.m_oConnState.loginInfo.sesId, rcId, ref fields, wiId, logRules);
            }
            saveResult.clear();
            this.ack(key, rtId, rcId, ref saveResult, true, wiId, caseNoOrder, caseNoRange, inWorkflow, current.aeq, "", false, hasPic, hasLink, hasPic, true, caseNo, "", false);
            Pubfunc.f_mergeSet(saveResult.newNormalWiIds, ref result.newNormalWiIds, ',');
            Pubfunc.f_mergeSet(saveResult.ReSaveRcIds, ref result.ReSaveRcIds, ',');
            if (newCase.IfQuickOpen)
            {
                // Quick-open entries are recorded as rcId:wiId pairs in result.OpenIds.
                Pubfunc.f_appItemToList(string.Format("{0}:{1}", rcId, wiId), ref result.OpenIds, ",", false);
            }
            if (newCase.ReSave)
            {
                Pubfunc.f_appItemToList(rcId, ref result.ReSaveRcIds, ",", false);
            }
        }

        // xy.MarkUsed receives the whole allocated id lists once every case is saved. Without
        // picture or link fields, the method ends right after this.
        this.xy.MarkUsed(rcIds, wiIds);
        if (picFields.Count == 0)
        {
            return;
        }

        string fieldList = "";
        string fieldName = "";
        string fieldValue = "";
        int fieldId = 0;
        int rowNo = 0;
        int row = 0;
        int col = 0;
        CESEnum_PicOrLink picOrLink = CESEnum_PicOrLink.none;
        string linkValue = "";
        // Parameters bind by position in the order SetCol adds them below: link value, template
        // id, record id, row number, column number.
        string sql = "update {0} set {1}=?  where ExcelServerRtId=? and ExcelServerRcId=? and ExcelServerRn=? and ExcelServerCn=?";
        ObraVan.cESParams sqlParams = new ObraVan.cESParams();
        string sqlText = "";
        ESRtTable rtTable = null;
        // savedLinks caches a link under fieldId|path, so the same picture for the same field is
        // converted once across all cases and rows. picPaths caches abh's result per raw cell
        // value. Link fields are never cached.
        Dictionary<string, string> savedLinks = new Dictionary<string, string>();
        Dictionary<string, string> picPaths = new Dictionary<string, string>();
        foreach (bc current in cases.Values)
        {
            key = current.aem;
            rcId = current.aen;
            foreach (int tableId in picFields.Keys)
            {
                rtTable = this.xi.ItemById(tableId);
                // cnk yields a BOTable for the template table. Its values and filter are cleared
                // before filtering on kk, so nothing carries over from the previous table or case.
                table = rtTable.cnk();
                table.Connect(this.yc);
                table.ClearValuesAndFilter();
                table.SetFilter("kk", key, "=", null);
                fieldList = picFields[tableId];
                using (IESRecordset rs = table.GetRs(false, fieldList, "", 0, false, false, false))
                {
                    if (rs == null)
                    {
                        ThrowError(table.ErrInfo);
                    }
                    // A table with no rows for this case key is skipped.
                    if (rs.eof)
                    {
                        continue;
                    }
                    rowNo = 0;
                    while (!rs.eof)
                    {
                        // rowNo counts rows from 1 in read order. It gives both the cell position
                        // through abj and the ExcelServerRn of the update.
                        rowNo++;
                        for (int k = 0; k < rs.fieldCount; k++)
                        {
                            fieldName = rs.get_fieldName(k);

                            fieldValue = rs.get_fieldsText(k, "");
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                // Columns are named F<fieldId>, so the id is the text after the
                                // first character: F12 gives field 12.
                                fieldId = int.Parse(fieldName.Substring(1));
                                field = rtTable.Fields.ItemById(fieldId);
                                picOrLink = ((field.BaseType == CESEnum_BaseType.esBaseTypePic) ? CESEnum_PicOrLink.pic : CESEnum_PicOrLink.link);
                                // abj turns the table style, field and row number into the sheet
                                // row and column passed to abi or bxz.
                                this.abj(rtTable.Style, field, rowNo, 0, ref row, ref col);
                                linkValue = "";
                                if (field.BaseType == CESEnum_BaseType.esBaseTypePic && !picPaths.ContainsKey(fieldValue))
                                {
                                    picPaths.Add(fieldValue, this.abh(path, fieldValue));
                                }
                                // A picture whose field and resolved path were already converted
                                // reuses the stored link. Link fields and new pictures go through
                                // abi or bxz.
                                if (field.BaseType == CESEnum_BaseType.esBaseTypePic
                                    && savedLinks.ContainsKey(string.Concat(fieldId, "|", picPaths[fieldValue])))
                                {
                                    linkValue = savedLinks[string.Concat(fieldId, "|", picPaths[fieldValue])];
                                }
                                else
                                {
                                    if (viaExcel)
                                    {
                                        this.abi(picOrLink, fieldValue, ref linkValue, rtId, rcId, path,
                                            key, field.SheetId, fieldId, row, col, true, tag);
                                    }
                                    else
                                    {
                                        this.ya.bxz(picOrLink, ref linkValue, fieldValue, rtId, tag, path, false, rcId, field.SheetId, fieldId, row, col, 1);
                                    }
                                    if (field.BaseType == CESEnum_BaseType.esBaseTypePic)
                                    {
                                        savedLinks.Add(string.Concat(fieldId, "|", picPaths[fieldValue]), linkValue);
                                    }
                                }
                                // An empty link value leaves the row unchanged.
                                if (!string.IsNullOrEmpty(linkValue))
                                {
                                    sqlParams.Clear();
                                    DBHelper.SetCol(ref sqlParams, "fld", linkValue, ESDataTypes.esString, false, null, false, -1);
                                    DBHelper.SetCol(ref sqlParams, "rtId", rtId, ESDataTypes.esString, false, null, false, -1);
                                    DBHelper.SetCol(ref sqlParams, "rcId", rcId, ESDataTypes.esString, false, null, false, -1);
                                    DBHelper.SetCol(ref sqlParams, "rn", rowNo, ESDataTypes.esInt, false, null, false, -1);
                                    DBHelper.SetCol(ref sqlParams, "cn", 0, ESDataTypes.esInt, false, null, false, -1);

                                    // In a workflow, the update targets the table name with _wi
                                    // appended, bracketed in SQL Server style; otherwise it
                                    // targets the table's RefName. The column is the field's
                                    // RealName, and the column number is always 0.
                                    sqlText = string.Format(sql, inWorkflow ? SqlHelper.AddSquareBrackets(rtTable.Name + "_wi", DBMSTypes.SQLServer) : rtTable.RefName, field.RealName);

                                    this.m_oDba.ExecSql(ref sqlText, sqlParams, null, false, null);
                                }
                            }
                        }
                        rs.MoveNext();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates Word documents for the cases abc builds from a new-Word rule. In mail-merge mode,
    /// tablesData and fieldsData are never reset, so data from every case accumulates and one file
    /// is written at the end; otherwise each case gets its own file. caseKey and byName only steer
    /// how abd finds pictures in case_pic.
    /// </summary>
    private void aax(ref cSaveResult result, IESRecordset sourceRs, cRuleBase rule, string caseKey, bool byName = false)
    {
        if (sourceRs.eof)
        {
            return;
        }

        string ruleId = rule.RuleId;
        // abk's result is not kept here; the rest of the method works through the T<id> tables
        // that abc fills.
        this.abk(ruleId, sourceRs);
        cRuleNewWordRepo wordRuleRepo = new cRuleNewWordRepo();
        wordRuleRepo.Connect(this.m_oDba);
        cRuleNewWord wordRule = wordRuleRepo.GetOne(rule.RuleId, false);
        ESRtTableRepo rtTableRepo = new ESRtTableRepo();
        rtTableRepo.Connect(this.st, "", "");
        ESRtTables rtTables = rtTableRepo.GetAll(wordRule.RtIdDest, true, false, false, false);
        if (rtTables == null)
        {
            ThrowError(rtTableRepo.ErrInfo);
        }
        bool rebuild = false;
        // dcs decides whether to go on for the target template, and a false result ends the method
        // with no documents. When it sets rebuild, cpm runs for each target table against yc
        // before abc writes into them.
        if (!this.xf.dcs(wordRule.RtIdDest, ref rebuild))
        {
            return;
        }
        if (rebuild)
        {
            foreach (ESRtTable current in rtTables)
            {
                rtTableRepo.cpm(current, this.yc);
            }
        }
        Dictionary<string, bc> cases = new Dictionary<string, bc>();
        // abc receives the rule id as the name of the temporary table it keys and copies from.
        this.abc(wordRule, ruleId, ref cases);
        if (cases.Count == 0)
        {
            return;
        }
        string rtIdDest = rule.RtIdDest;
        ESTmpWordRepo tmpWordRepo = new ESTmpWordRepo();
        tmpWordRepo.Connect(this.st, "", "");
        ESTmpWord tmpWord = tmpWordRepo.GetOne(rtIdDest, CESEnum_KeyName.esById, true, "", false, true);
        // Output files go into the wordTmpFile folder, created on demand. File names are appended
        // directly, so aba's trailing separator matters.
        string path = this.aba();
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // picFiles maps each picture value in the source to a local file path, so Word receives
        // files rather than stored picture ids.
        Dictionary<string, string> picFiles = this.abd(sourceRs, rtTables, caseKey, byName, true, "");
        string fileName = "";
        Dictionary<string, Dictionary<string, object>> tablesData = new Dictionary<string, Dictionary<string, object>>();
        string tableKey = "";
        Dictionary<string, object> fieldsData = new Dictionary<string, object>();
        ArrayList values = null;
        ESRtField field = null;
        WordData wordData = null;
        string key = "";
        // written tracks the file names handed out in this call, for the numbering below.
        var written = new List<string>();
        foreach (bc current in cases.Values)
        {
            key = current.aem;
            // Outside mail merge, each case starts with an empty set of tables so that its
            // document holds only its own data.
            if (!tmpWord.MailMerge)
            {
                tablesData = new Dictionary<string, Dictionary<string, object>>();
            }
            foreach (ESRtTable rtTable in rtTables)
            {
                // Reads every row that abc copied into this table for the case key.
                string sql = "select * from T" + rtTable.Id + " where kk=?";
                ObraVan.cESParams sqlParams = new ObraVan.cESParams();
                sqlParams.SetText(0, "kk", key);
                using (IESRecordset rs = this.yc.ExecQuery(sql, sqlParams, null))
                {
                    if (rs.eof)
                    {
                        continue;
                    }
                    if (!tmpWord.MailMerge)
                    {
                        fieldsData = new Dictionary<string, object>();
                    }
                    while (!rs.eof)
                    {
                        // The loop stops one short of fieldCount, so the last column is never
                        // read, and only columns starting with F are mapped to fields.
                        for (int i = 0; i < rs.fieldCount - 1; i++)
                        {
                            if (rs.get_fieldName(i).StartsWith("F"))
                            {
                                wordData = new WordData();
                                field = rtTables.FindFld(int.Parse(rs.get_fieldName(i).Substring(1)));
                                if (field != null)
                                {
                                    // Each field name collects an ArrayList of WordData with one
                                    // entry per row in read order, so a repeating table yields one
                                    // value per detail row.
                                    if (fieldsData.ContainsKey(field.Name))
                                    {
                                        values = (ArrayList)fieldsData[field.Name];
                                    }
                                    else
                                    {
                                        values = new ArrayList();
                                    }
                                    wordData.BaseType = field.BaseType;
                                    wordData.DataFormat = field.DataFormat;
                                    if (wordData.BaseType == CESEnum_BaseType.esBaseTypeDate)
                                    {
                                        wordData.TimeFmt = field.TimeFmt;
                                    }
                                    // A picture value is replaced by its downloaded file path when
                                    // abd found one; otherwise the raw text is kept. Other types
                                    // keep the raw field value rather than its text.
                                    if (wordData.BaseType == CESEnum_BaseType.esBaseTypePic)
                                    {
                                        if (picFiles.ContainsKey(rs.get_fieldsText(i)))
                                        {
                                            wordData.Val = picFiles[rs.get_fieldsText(i)];
                                        }
                                        else
                                        {
                                            wordData.Val = rs.get_fieldsText(i);
                                        }
                                    }
                                    else
                                    {
                                        wordData.Val = rs.get_fields(i);
                                    }
                                    values.Add(wordData);
                                    if (fieldsData.ContainsKey(field.Name))
                                    {
                                        fieldsData[field.Name] = values;
                                    }
                                    else
                                    {
                                        fieldsData.Add(field.Name, values);
                                    }
                                }
                            }
                        }
                        rs.MoveNext();
                    }
                }
                if (fieldsData.Count > 0)
                {
                    // Each table's data is stored under T<id>|<numeric style>, so table 12 with
                    // style value 1 lands under "T12|1".
                    tableKey = string.Concat(new object[]
                    {
                        "T",
                        rtTable.Id,
                        "|",
                        (int)rtTable.Style
                    });
                    if (tablesData.ContainsKey(tableKey))
                    {
                        tablesData[tableKey] = fieldsData;
                    }
                    else
                    {
                        tablesData.Add(tableKey, fieldsData);
                    }
                }
            }
            if (!tmpWord.MailMerge)
            {
                // Because n starts at 2, a second record whose base name is A gets A-2 and a third
                // gets A-3, each followed by the extension.
                string baseName = tmpWord.MakeFileName(CESEnum_TmpWordNamingRule.create, tablesData, "", rtTables);
                fileName = baseName + tmpWord.FileExt(true);
                // Each record gets its own file: a name an earlier record took gets a number.
                for (int n = 2; written.Contains(fileName); n++) fileName = baseName + "-" + n + tmpWord.FileExt(true);
                written.Add(fileName);
                // FillDataToWord returning -1 or -2 raises message 53146 or 53147 respectively;
                // any non-negative result lets the loop continue.
                int ret = XmlWord.FillDataToWord(tmpWord, tablesData, path + fileName, this.st, true);
                if (ret < 0)
                {
                    if (ret == -1)
                    {
                        throw new Exception(em.gcb(53146));
                    }
                    if (ret == -2)
                    {
                        throw new Exception(em.gcb(53147));
                    }
                }
                // A file name is queued for opening when the rule asks for quick open or the code
                // runs on the web.
                if (wordRule.IfQuickOpen || DBHelper.ExecOnWeb())
                {
                    Pubfunc.f_appItemToList(fileName, ref result.OpenWordFiles, ",", false);
                }
            }
        }
        if (tmpWord.MailMerge)
        {
            fileName = tmpWord.MakeFileName(CESEnum_TmpWordNamingRule.create, tablesData, "", rtTables) + tmpWord.FileExt(true);
            int mergeRet = XmlWord.FillDataToWord(tmpWord, tablesData, path + fileName, this.st, true);
            if (mergeRet < 0)
            {
                if (mergeRet == -1)
                {
                    throw new Exception(em.gcb(53146));
                }
                if (mergeRet == -2)
                {
                    throw new Exception(em.gcb(53147));
                }
            }
            if (wordRule.IfQuickOpen || DBHelper.ExecOnWeb())
            {
                Pubfunc.f_appItemToList(fileName, ref result.OpenWordFiles, ",", false);
            }
        }
        // Deletes the wordPic folder that abd filled; the Word files in wordTmpFile stay.
        cESM.aaz(this.m_oConnState);
    }

    /// <summary>
    /// Returns the wordPic folder under the work directory, with a trailing backslash, creating it
    /// if needed.
    /// </summary>
    private static string aay(CESTypeConnState connState)
    {
        string dir = DBHelper.GetKKWkDir(connState, "") + "\\wordPic\\";
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        return dir;
    }
    /// <summary>
    /// Deletes the wordPic folder and everything in it. Because aay creates the folder first, the
    /// Exists check normally passes, and any failure to delete is ignored.
    /// </summary>
    private static void aaz(CESTypeConnState connState)
    {
        string dir = cESM.aay(connState);
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Returns the wordTmpFile folder under the work directory without creating it; aax creates it
    /// and abb removes it.
    /// </summary>
    private string aba()
    {
        string dir = DBHelper.GetKKWkDir(this.m_oConnState, "") + "\\wordTmpFile\\";
        return dir;
    }
    /// <summary>
    /// Deletes the wordTmpFile folder recursively and ignores any failure.
    /// </summary>
    private void abb()
    {
        string dir = this.aba();
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Gives every row of tempTable a case key in kk, adds one bc per distinct key to cases, and
    /// copies the rule's fill columns into the T&lt;id&gt; table of each target table. Rows share a
    /// case when all their simple-style fill fields match, with null treated as empty text. With no
    /// simple fields, all rows form one case; with only simple fields, each row is its own case.
    /// </summary>
    private void abc(cRuleNewWord wordRule, string tempTable, ref Dictionary<string, bc> cases)
    {
        string where = "";
        bool allSimple = true;
        Dictionary<int, string> tableFields = new Dictionary<int, string>();
        foreach (CESType_URuleFillRt current in wordRule.FillManner)
        {
            string fieldName = "F" + current.RtfIdDest;
            // For field F5, the match fragment is ifnull(s1.F5,'')=ifnull(@t.F5,''), joined to the
            // others with "and"; @t is replaced by the table name later.
            if (current.Style == CESEnum_TabStyle.simple)
            {
                Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", fieldName), ref where, " and ", false);
            }
            else
            {
                allSimple = false;
            }
            string fields;
            // The first fill field of a table sets its rn literal: 1 for a simple table, 0
            // otherwise. Later fields of that table are only appended, so table 3 with simple
            // fields 5 and 7 gets kk,1 as rn,F5,F7.
            if (tableFields.ContainsKey(current.RttId))
            {
                fields = tableFields[current.RttId];
                Pubfunc.f_appItemToList(fieldName, ref fields, ",", false);
                tableFields[current.RttId] = fields;
            }
            else
            {
                if (current.Style == CESEnum_TabStyle.simple)
                {
                    fields = "kk,1 as rn," + fieldName;
                }
                else
                {
                    fields = "kk,0 as rn," + fieldName;
                }
                tableFields.Add(current.RttId, fields);
            }
        }
        Dictionary<string, string> keyMap = new Dictionary<string, string>();
        string sql = "";
        string key = "";
        string oldKey = "";
        bc item = null;
        int counter = 0;
        ObraVan.cESParams sqlParams;
        // With no simple field, every row gets the same random key. The "1" entry in keyMap never
        // matches that kk, so the loop below maps the key once to a new key, and all rows end in
        // one case.
        if (string.IsNullOrEmpty(where))
        {
            key = Pubfunc.GetRndName() + counter;
            sql = "update " + tempTable + " set kk=?";
            sqlParams = new ObraVan.cESParams();
            sqlParams.SetText(0, "kk", key);
            this.yc.ExecSql(ref sql, sqlParams, null, false);
            keyMap.Add("1", key);
        }
        else if (allSimple)
        {
            sql = "update @t set kk=_ROWID_";
            sql = sql.Replace("@t", tempTable);
            this.yc.ExecSql(ref sql, null, null, false);
        }
        else
        {
            // With mixed styles, each row takes the smallest row id among the rows that match it
            // on every simple field, so matching rows share that id as their group marker.
            sql = "update @t set kk=(select min(_ROWID_) from @t s1 where " + where + ")";
            sql = sql.Replace("@t", tempTable);
            this.yc.ExecSql(ref sql, null, null, false);
        }
        // In the second pass, each distinct kk value maps to a new random name plus a counter. A
        // bc is created the first time a value is seen, and each row's kk is rewritten to that key
        // by its row id.
        sql = "select kk as a,_ROWID_ as b";
        sql = sql + " from " + tempTable;
        using (IESRecordset rs = this.yc.ExecQuery(sql, null, null))
        {
            while (!rs.eof)
            {
                oldKey = rs.get_fieldsText(0);
                if (keyMap.ContainsKey(oldKey))
                {
                    key = keyMap[oldKey];
                    if (!cases.ContainsKey(key))
                    {
                        item = new bc();
                        item.aem = key;
                        cases.Add(key, item);
                    }
                }
                else
                {
                    counter++;
                    key = Pubfunc.GetRndName() + counter;
                    keyMap.Add(oldKey, key);
                    item = new bc();
                    item.aem = key;
                    cases.Add(key, item);
                }
                sql = "update " + tempTable + " set kk=? where rowid=" + rs.get_fieldsInt(1, 0);
                sqlParams = new ObraVan.cESParams();
                sqlParams.SetText(0, "kk", key);
                this.yc.ExecSql(ref sql, sqlParams, null, false);
                rs.MoveNext();
            }
        }
        foreach (int tableId in tableFields.Keys)
        {
            string columns = tableFields[tableId];
            columns = columns.Replace("1 as", "");
            columns = columns.Replace("0 as", "");
            sql = "insert into T" + tableId + "(" + columns + ")";
            // The insert column list drops the literal, so kk,1 as rn,F5,F7 becomes kk, rn,F5,F7,
            // while the select keeps it. Distinct removes repeated rows, so a simple table gets
            // one row per case when its values agree.
            sql = sql + " select distinct " + tableFields[tableId] + " from " + tempTable + " order by rcId";
            this.yc.ExecSql(ref sql, null, null, false);
        }
    }
    /// <summary>
    /// Collects the picture values of every row in sourceRs, downloads them into the wordPic
    /// folder, and returns a map from picture value to local path. The recordset is rewound before
    /// and after the scan, so callers can read it again from the start.
    /// </summary>
    private Dictionary<string, string> abd(IESRecordset sourceRs, ESRtTables rtTables, string caseKey, bool byName = false, bool byFieldId = true, string tableName = "")
    {
        Dictionary<string, string> picFiles = new Dictionary<string, string>();
        string picDir = cESM.aay(this.m_oConnState);
        string pics = "";
        ESRtField field = null;
        sourceRs.MoveFirst();
        while (!sourceRs.eof)
        {
            for (int i = 0; i < sourceRs.fieldCount; i++)
            {
                // With byFieldId, F columns are resolved by field id; otherwise columns are
                // resolved by name within tableName, and those starting with excelserver in any
                // case are skipped.
                if (byFieldId)
                {
                    // The rule's result comes from the server, whose names may come back in lower case.
                    if (!sourceRs.get_fieldName(i).StartsWith("F", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    field = rtTables.FindFld(int.Parse(sourceRs.get_fieldName(i).Substring(1)));
                }
                else
                {
                    if (sourceRs.get_fieldName(i).ToLower().StartsWith("excelserver"))
                    {
                        continue;
                    }
                    field = rtTables.FindFld(tableName, sourceRs.get_fieldName(i));
                }
                if (field.BaseType == CESEnum_BaseType.esBaseTypePic)
                {
                    Pubfunc.f_appItemToList(sourceRs.get_fieldsText(i), ref pics, ",", false);
                }
            }
            sourceRs.MoveNext();
        }
        sourceRs.MoveFirst();
        if (!string.IsNullOrEmpty(pics))
        {
            ESCasePic casePic = new ESCasePic();
            casePic.Connect(this.st, "", "");
            // GetPicsToLocal returns the pictures it could fetch, and any value missing from its
            // result is collected in missing.
            picFiles = casePic.GetPicsToLocal(pics, picDir, true);
            string missing = "";
            string[] picList = pics.Split(',');
            for (int i = 0; i < picList.Length; i++)
            {
                string pic = picList[i];
                if (!picFiles.ContainsKey(pic))
                {
                    Pubfunc.f_appItemToList(pic, ref missing, ",", false);
                }
            }
            // When anything is missing, every case_pic row for caseKey is added under its name or
            // no column, as byName selects, with its stored path. Entries that were already
            // downloaded keep their local path.
            if (!string.IsNullOrEmpty(missing))
            {
                string sql = "select * from case_pic where kk=?";
                ObraVan.cESParams sqlParams = new ObraVan.cESParams();
                sqlParams.SetText(0, "kk", caseKey);
                using (IESRecordset rs = this.yc.ExecQuery(sql, sqlParams))
                {
                    while (!rs.eof)
                    {
                        string key;
                        if (byName)
                        {
                            key = rs.get_fieldsText("name");
                        }
                        else
                        {
                            key = rs.get_fieldsText("no");
                        }
                        if (!picFiles.ContainsKey(key))
                        {
                            picFiles.Add(key, rs.get_fieldsText("path"));
                        }
                        rs.MoveNext();
                    }
                }
            }
        }
        return picFiles;
    }
}
