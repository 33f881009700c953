/*
 * Adds to cESM the operations for fetching reference data, exporting picture and link attachments
 * to local files named from record fields, importing spreadsheet data into runtime tables, saving
 * registered table definitions with rename handling, checking banner, menu and content
 * permissions, managing a local database and checking that a case may be opened. Most public
 * methods call ClearErr first, report failure through SetErr and return false, null or an empty
 * string instead of throwing. The two ImportData15 overloads and saveRegFldsTable join their
 * BOTable or repository objects to this object's transaction before BeginTrans, commit at the end
 * and roll back in the catch block. Both imports first map each Excel-side case id to a newly
 * allocated local id, then reuse that map for table rows, new case records and ES_Location rows.
 */
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using ObraVan;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Passes the string produced by ya.byb for rtId out through rcIds. rcIds is assigned only when
    /// that call returns, so after an exception it keeps the caller's value and false is returned
    /// with the message recorded.
    /// </summary>
    public bool GetRcIdsExsitsLinkAndPicInNFS(string rtId, ref string rcIds)
    {
        try
        {
            ClearErr();
            rcIds = ya.byb(rtId);
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.GetRcIdsExsitsLinkAndPicInNFS: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Creates a fresh cl for each call and hands it this object's m_oDba together with objIds and
    /// bTab. The recordset comes straight from cbo, and null is returned after an exception, with
    /// the message kept in the error state.
    /// </summary>
    public IESRecordset getRefInfo(string objIds, bool bTab)
    {
        try
        {
            ClearErr();
            cl op = new cl();
            return op.cbo(this.m_oDba, objIds, bTab);
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.getRefInfo: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// getNoRef chooses between two cl queries on the same connection: true uses cbq, and false
    /// (the default) uses cbp. Null is returned only after an exception.
    /// </summary>
    public IESRecordset getRefInfo2(bool getNoRef = false)
    {
        try
        {
            ClearErr();
            cl op = new cl();
            if (getNoRef)
            {
                return op.cbq(this.m_oDba);
            }
            return op.cbp(this.m_oDba);
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.getRefInfo2_: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Fills hUserInfo in place for userId and passes the current login's session id from
    /// m_oConnState, so a logged-in connection state is required.
    /// </summary>
    public void getUserInfo(ref Dictionary<string, object> hUserInfo, int userId, bool getCurrentDate = false)
    {
        RulePubFunc.f_getUserInfo(ref hUserInfo, this.m_oDba, userId, getCurrentDate, this.m_oConnState.loginInfo.sesId);
    }

    /// <summary>
    /// A pass-through to RulePubFunc with no error handling of its own.
    /// </summary>
    public string getUserInfoKey(int buildInId)
    {
        return RulePubFunc.getUserInfoKey(buildInId);
    }

    /// <summary>
    /// picOrLink is cast to CESEnum_PicOrLink and defaults to 1. On failure an empty string is
    /// returned and ya's error text is copied, so the error state is what separates failure from an
    /// empty name.
    /// </summary>
    public string picToLocal(string no, int picOrLink = 1)
    {
        ClearErr();
        string saveName = "";
        if (!this.ya.byc((CESEnum_PicOrLink)picOrLink, no, ref saveName))
        {
            SetErr(ya.ErrInfo);
            return "";
        }
        return saveName;
    }

    /// <summary>
    /// saveName starts empty and is filled by ya.bxw through ref. Any exception turns into an empty
    /// result with the message recorded.
    /// </summary>
    public string linkToLocal(string kk, string rcId, string no, bool fromNo = false)
    {
        ClearErr();
        try
        {
            string saveName = "";
            ya.bxw(kk, rcId, no, ref saveName, fromNo);
            return saveName;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.linkToLocal: " + e.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    /// <summary>
    /// Calls ya.byf twice for the same ids, first with true and then with false. The second call
    /// runs only when the first succeeds, and whichever call fails first supplies the error text.
    /// </summary>
    public bool SavePicOrLinkToNFS(string rtId, string rcId)
    {
        ClearErr();
        if (!ya.byf(rtId, rcId, true))
        {
            SetErr(ya.ErrInfo);
            return false;
        }
        if (!ya.byf(rtId, rcId, false))
        {
            SetErr(ya.ErrInfo);
            return false;
        }
        return true;
    }

    public bool SavePicOrLinkToDB(string rtId, string rcId)
    {
        // ya.bxf here is paired with ya.bxd in the finally block, so bxd runs whether the two byg
        // calls succeed, return false or throw.
        ya.bxf();
        ClearErr();
        try
        {
            if (!ya.byg(rtId, rcId, true))
            {
                SetErr(ya.ErrInfo);
                return false;
            }
            if (!ya.byg(rtId, rcId, false))
            {
                SetErr(ya.ErrInfo);
                return false;
            }
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            ya.bxd();
        }
        return true;
    }

    /// <summary>
    /// Collects picture and link values from chosen fields of the records in rcIds, has ESCasePic
    /// write those files into savePath, then renames each written file after a name read from
    /// another field of the same record. sourceFlds maps a table id to comma-separated items of the
    /// form "valueFieldId:nameFieldId[:1]". For example, "12:15:1" reads field 12 as the file key
    /// and names the file from field 15, prefixed with field 12's Name and "_". "12:0" downloads
    /// the file without renaming it.
    /// </summary>
    public bool PicLinkToLocal(ESRtTables rtts, string rcIds, Dictionary<int, string> sourceFlds, string savePath)
    {
        cGetData gd = new cGetData();
        int recordNum = 0;
        string curpagesep = "";
        string[] idAndRealFileNameFldId;
        IESRecordset rst;
        string[] flds;
        string fileName;
        try
        {
            ClearErr();
            // cGetData uses this object's st connection. The paging counters are reset once here
            // and then carried by ref from one table to the next.
            gd.Connect(this.st, "", "");
            recordNum = 0;
            curpagesep = "";
            Dictionary<string, string> idAndRealFileName = new Dictionary<string, string>();
            string picIds = "";
            string linkIds = "";
            string val = "";
            foreach (int rtfId in sourceFlds.Keys)
            {
                // Tables whose Created flag is false are skipped.
                ESRtTable rtt = rtts.ItemById(rtfId);
                if (!rtt.Created)
                {
                    continue;
                }

                // Only the records in rcIds are read. A null recordset stops the whole method with
                // cGetData's error.
                rst = gd.GetData(rtt, ref recordNum, ref curpagesep, rcIds, "");
                if (rst == null)
                {
                    SetErr(gd.ErrInfo);
                    return false;
                }
                flds = sourceFlds[rtfId].Split(',');
                using (rst)
                {
                    while (!rst.eof)
                    {
                        foreach (string item in flds)
                        {
                            idAndRealFileNameFldId = item.Split(':');
                            ESRtField picOrLinkFld = rtt.Fields.ItemById(int.Parse(idAndRealFileNameFldId[0]));
                            // A field is read by its Alias when it has one and otherwise by its
                            // Name. Empty values are ignored completely, so they are neither
                            // downloaded nor given a name.
                            val = rst.get_fields(String.IsNullOrEmpty(picOrLinkFld.Alias) ? picOrLinkFld.Name : picOrLinkFld.Alias, "").ToString();
                            if (!String.IsNullOrEmpty(val))
                            {
                                // Fields of picture base type go to picIds, and every other type
                                // is treated as a link. f_appItemToList appends the value to the
                                // list string.
                                if (picOrLinkFld.BaseType == CESEnum_BaseType.esBaseTypePic)
                                {
                                    Pubfunc.f_appItemToList(val, ref picIds);
                                }
                                else
                                {
                                    Pubfunc.f_appItemToList(val, ref linkIds);
                                }
                                fileName = "";
                                if (idAndRealFileNameFldId[1] != "0")
                                {
                                    ESRtField fileNameFld = rtt.Fields.ItemById(int.Parse(idAndRealFileNameFldId[1]));
                                    fileName = rst.get_fields(String.IsNullOrEmpty(fileNameFld.Alias) ? fileNameFld.Name : fileNameFld.Alias, "").ToString();
                                    // The optional third part "1" prefixes the value field's Name,
                                    // so two fields holding the same file name get distinct names.
                                    // PureFileName is then applied to the whole result.
                                    if (idAndRealFileNameFldId.Length > 2 && idAndRealFileNameFldId[2] == "1")
                                    {
                                        fileName = picOrLinkFld.Name + "_" + fileName;
                                    }
                                    fileName = Pubfunc.PureFileName(fileName);
                                }
                                // The first non-empty name seen for a value wins, and later
                                // records with the same value keep that name.
                                if (!String.IsNullOrEmpty(fileName) && !idAndRealFileName.ContainsKey(val))
                                {
                                    idAndRealFileName.Add(val, fileName);
                                }
                            }
                        }
                        rst.MoveNext();
                    }
                }
            }

            ESCasePic casePic = new ESCasePic();
            casePic.Connect(this.st, "", "");
            Dictionary<string, string> kkToFileUrl = new Dictionary<string, string>();
            // Each download call runs only when it has ids. Both return a map from value to the
            // path of the written file.
            if (!String.IsNullOrEmpty(picIds))
            {
                kkToFileUrl = casePic.GetPicsToLocal(picIds, savePath);
            }
            if (!String.IsNullOrEmpty(linkIds))
            {
                // Union drops identical pairs, but a key present in both maps with different paths
                // makes ToDictionary throw. That exception is caught below and the method returns
                // false.
                kkToFileUrl = kkToFileUrl.Union(casePic.GetLinksToLocal(linkIds, savePath)).ToDictionary(d => d.Key, d => d.Value);
            }
            // When nothing was written there is nothing to rename, and this counts as success.
            if (kkToFileUrl.Count <= 0)
            {
                return true;
            }
            foreach (string id in idAndRealFileName.Keys)
            {
                if (kkToFileUrl.ContainsKey(id))
                {
                    string sourcefile = kkToFileUrl[id];
                    string extendStr = Pubfunc.GetFileExtend(sourcefile);
                    // The target name is the stored name plus the source file's extension. If that
                    // file exists, a counter is added before the extension: report.pdf, then
                    // report1.pdf, report2.pdf and so on until a free name is found.
                    string destfile = Pubfunc.FileSpec(savePath, idAndRealFileName[id] + extendStr);
                    int loop = 1;
                    while (File.Exists(destfile))
                    {
                        destfile = Pubfunc.FileSpec(savePath, idAndRealFileName[id] + loop.ToString() + extendStr);
                        loop++;
                    }
                    // The file is moved, not copied, so the path returned by ESCasePic no longer
                    // exists afterwards. Files without a stored name keep the name ESCasePic gave
                    // them.
                    File.Move(sourcefile, destfile);
                }
            }
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Imports spreadsheet data passed as 2-D arrays in one transaction. datas holds one array per
    /// sheet named in shNames, and its last element lists the Excel-side case ids. datas_lo
    /// optionally carries location rows. The loops treat each array as indexed from 1, with row 1
    /// as the header row.
    /// </summary>
    public bool ImportData15(ESRtTables rtts, string[] shNames, object[] datas, string rtId, object datas_lo)
    {
        bool returnresult = false;
        ClearErr();
        try
        {
            int locount = datas.Length;
            // The last element of datas is the id list: row 1 is a header, and column 1 of each
            // later row holds an Excel-side case id. With GetLength(0) = 4 there are 3 ids, and
            // GetSysId_s is asked for exactly 3 new local ids.
            object[,] columns_lo = (object[,])datas[locount - 1];
            int lorownum = columns_lo.GetLength(0) - 1;
            string rcs = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, lorownum);
            string[] rcids = rcs.Split(',');
            Dictionary<string, string> excelLocalRcIds = new Dictionary<string, string>();
            // Row i+1 pairs with new id i-1, so row 2 maps to rcids[0] and row 4 to rcids[2]. A
            // repeated Excel id makes Add throw, which ends the import through the catch block.
            for (int i = 1; i <= lorownum; i += 1)
            {
                excelLocalRcIds.Add(columns_lo[i + 1, 1].ToString(), rcids[i - 1]);
            }
            BOTable boj = null;
            Dictionary<string, BOTable> tmpkvp = new Dictionary<string, BOTable>();
            // One BOTable is built for each created runtime table and joined to this object's
            // transaction before BeginTrans, so every Add2DB below belongs to that transaction.
            // The map is keyed by table name, which matches the names in shNames.
            foreach (ESRtTable tab in rtts)
            {
                if (!tab.Created)
                {
                    continue;
                }
                boj = tab.cnn();
                boj.JoinTrans(this);
                tmpkvp.Add(tab.Name, boj);
            }
            
            string tableName = "";
            ESRtTable tab1 = null;
            object[,] columndata;
            int vhnum = 0;
            int vcnum = 0;
            string vcname = "";
            ESRtField fld;
            string excelrcid;
            string val;
            object exVal;
            int startInLonum = -1;
            bool varexist = false;
            bool haveTableDataCommit = false;
            this.BeginTrans(ref returnresult);
            // Stopping at locount - 1 leaves out the id list, so only data sheets are walked.
            // Sheets that don't match a created table with fields, or that hold only the header
            // row, are skipped.
            for (int i = 0; i < locount - 1; i += 1)
            {
                tableName = shNames[i];
                if (!rtts.ContainsKey(tableName))
                {
                    continue;
                }
                tab1 = rtts.Item(tableName);
                if (!tab1.Created || tab1.Fields.Count == 0)
                {
                    continue;
                }
                columndata = (object[,])datas[i];
                vhnum = columndata.GetLength(0);
                vcnum = columndata.GetLength(1);
                if (vhnum <= 1)
                {
                    continue;
                }
                // Set once any sheet has data rows. Without it the method returns before any case
                // is created.
                haveTableDataCommit = true;
                boj = tmpkvp[tableName];
                startInLonum = -1;
                // startInLonum is the 0-based row slot in the BOTable buffer: sheet row 2 fills
                // slot 0, row 3 fills slot 1. Every slot gets rtId in ExcelServerRtId.
                for (int row = 2; row <= vhnum; row += 1)
                {
                    startInLonum += 1;
                    boj.SetFldValue("ExcelServerRtId", rtId, startInLonum);
                    for (int col = 1; col <= vcnum; col += 1)
                    {
                        vcname = columndata[1, col].ToString();
                        exVal = columndata[row, col];
                        varexist = false;
                        // Columns are placed by position from the right. Column vcnum - 2 holds
                        // the Excel case id, which is swapped for its local id. Columns before it
                        // are mapped to table fields, and the last two columns pass through under
                        // their header names. With vcnum = 10, columns 1 to 7 are fields, column 8
                        // is the id, and columns 9 and 10 pass through.
                        if (col == vcnum - 2)//ExcelServerRcId
                        {
                            excelrcid = exVal.ToString();
                            if (!excelLocalRcIds.ContainsKey(excelrcid))
                            {
                                // An id that is missing from the id list throws, which sends the
                                // import to the rollback in the catch block.
                                ThrowError(String.Format("{0} is not found.", excelrcid));
                            }
                            val = excelLocalRcIds[excelrcid];
                            exVal = val;
                        }
                        else if (col <= vcnum - 2)
                        {
                            if (!tab1.Fields.ContainsKey(vcname))
                            {
                                ThrowError(String.Format("Field '{0}' is not defined in table '{1}'", vcname, tab1.Name));
                            }
                            fld = tab1.Fields.Item(vcname);
                            // Identity fields are skipped in this overload, while the DataSet
                            // overload rejects them with an error.
                            if (fld.IsIdentity)
                            {
                                continue;
                            }
                            // Numeric cells in date fields are read as OLE Automation day counts.
                            // Positive values go through FromOADate, so 1.5 becomes noon one day
                            // after 1899-12-30. Negative values are scaled linearly from
                            // 1899-12-30 at midnight and kept as a string: -1.5 gives -129600
                            // seconds, which is noon two days earlier.
                            if (fld.gvb.BaseType == CESEnum_BaseType.esBaseTypeDate && (exVal is Double))
                            {
                                if ((Double)exVal < 0)
                                {
                                    exVal = new DateTime(1899, 12, 30, 0, 0, 0).AddSeconds((double)exVal * 24 * 3600).ToString();
                                }
                                else
                                {
                                    exVal = DateTime.FromOADate((double)exVal);
                                }
                            }
                            // After the lookup the column is written under the field's RealName,
                            // and a null cell is flagged isVar instead of normal.
                            vcname = fld.RealName;
                            varexist = exVal == null ? true : false;
                        }
                        boj.SetFldValue(vcname, exVal, startInLonum, false, null, varexist ? Enum_FldValueState.isVar : Enum_FldValueState.normal);
                    }
                }
                // All rows of a sheet are buffered first and then written with a single Add2DB. A
                // failure throws, so the catch block rolls back.
                if (boj.Add2DB(-1, "", true) == false)
                {
                    ThrowError(boj.ErrInfo);
                }
            }
            // When no sheet had data, true is returned without CommitTrans and without creating
            // cases. EndTrans in the finally block still runs.
            if (haveTableDataCommit == false)
            {
                return true;
            }
            //-------法人案事件-------
            ESUserRepo oUserRepo = new ESUserRepo();
            oUserRepo.Connect(m_oDba);
            // The case filler is the logged-in user, whose details are copied field by field into
            // a CESType_Operator.
            ESUser actor = oUserRepo.GetOne(m_oConnState.loginInfo.userId);
            CESType_Operator o行为人 = new CESType_Operator();
            o行为人.DeptId = actor.DeptId;
            o行为人.DeptName = actor.DeptName;
            o行为人.UserId = actor.Id;
            o行为人.UserLogin = actor.Login;
            o行为人.UserName = actor.Name;

            cRepCaseRepo repcaseRepo = new cRepCaseRepo();
            repcaseRepo.JoinTrans(this);
            cRepCase oRepCase = null;
            List<cRepCase> cass = new List<cRepCase>();
            // One case is created for each new local id, including ids whose rows appeared in no
            // sheet. Each case gets State 1 and rtId, and all of them are saved in one batch call
            // to qo inside the same transaction.
            foreach (string excelrid in excelLocalRcIds.Values)
            {
                oRepCase = new cRepCase();
                oRepCase.Id = excelrid;
                oRepCase.RtId = rtId;
                oRepCase.Filler = o行为人;
                oRepCase.State = 1;
                cass.Add(oRepCase);
            }
            if (!repcaseRepo.qo(cass, false))
            {
                ThrowError(repcaseRepo.ErrInfo);
            }
            //-------法人案事件-------
            if (datas_lo != null)
            {
                // Location rows use the same header-row convention. An RtfName cell of the form
                // "table.field" is resolved to that field's id and stored as RtfId, and a value
                // without a dot fails on index 1, which rolls the import back. ExcelServerRcId
                // cells are remapped as above.
                columns_lo = (object[,])datas_lo;
                vhnum = columns_lo.GetLength(0);
                vcnum = columns_lo.GetLength(1);
                if (vhnum > 1)
                {
                    cESParams sps2 = new cESParams();
                    for (int row = 2; row <= vhnum; row += 1)
                    {
                        for (int col = 1; col <= vcnum; col += 1)
                        {
                            vcname = columns_lo[1, col].ToString();
                            exVal = columns_lo[row, col];
                            if (vcname == "RtfName")
                            {
                                string rtname = exVal.ToString().Split(new char[] { '.' })[0];
                                string ttname = exVal.ToString().Split(new char[] { '.' })[1];
                                fld = rtts.FindFld(rtname, ttname);
                                if (fld == null)
                                {
                                    ThrowError(String.Format("{0} is not found.", vcname));
                                }
                                exVal = fld.Id;
                                vcname = "RtfId";
                            }
                            else if (vcname == "ExcelServerRcId")
                            {
                                excelrcid = exVal.ToString();
                                if (!excelLocalRcIds.ContainsKey(excelrcid))
                                {
                                    ThrowError(String.Format("{0} is not found.", excelrcid));
                                }
                                val = excelLocalRcIds[excelrcid];
                                exVal = val;
                            }
                            // Every value is bound as varchar at a 0-based position, which is why
                            // these 1-based arrays use col - 1. All rows go into one cESParams
                            // that a single InsertTable call writes to ES_Location.
                            DBHelper.SetColObject(ref sps2, vcname, exVal, ESDataTypes.esTypeVarChar, false, null, false, col - 1);
                        }
                    }
                    this.dba.InsertTable("ES_Location", sps2);
                }
            }

            // The commit is the last step, so case and location writes are committed together with
            // the table rows.
            bool blresult = CommitTrans(ref returnresult);
            return blresult;
        }
        catch (Exception e)
        {
            this.SetErr("Error in cESM.ImportData15: " + e.Message, CESEnum_ErrType.Customed);
            // Rolls back what was written after BeginTrans through the objects joined to this
            // transaction.
            this.RollbackTrans(ref returnresult);
            return false;
        }
        finally
        {
            // EndTrans receives the flag that BeginTrans, CommitTrans and RollbackTrans update by
            // ref.
            EndTrans(returnresult);
        }
    }

    /// <summary>
    /// 导入Excel中的数据，根据情况创建新案件
    /// </summary>
    public bool ImportData15(ESRtTables rtts, DataSet ds, string rtId, DataTable dt_lo)
    {
        // Does the same import as the array overload, but each sheet is a DataTable named after a
        // runtime table, columns are 0-based and found by name, and cases are saved one at a time.
        bool returnresult = false;
        ClearErr();

        try
        {
            List<string> excelrcids = new List<string>();
            // Every table needs an ExcelServerRcId column, or the indexer throws. Ids are
            // collected from all tables and made distinct, so ids A and B in one sheet plus A and
            // C in another give three new local ids.
            foreach (DataTable ss in ds.Tables)
            {
                foreach (DataRow item in ss.Rows)
                {
                    excelrcids.Add(item["ExcelServerRcId"].ToString());
                }
            }

            string[] excelrcids_nodup = excelrcids.Distinct().ToArray();//去重
            int locount = excelrcids_nodup.Length;
            string rcs = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, locount);

            string[] rcids = rcs.Split(new char[] { ',' });
            Dictionary<string, string> excelLocalRcIds = new Dictionary<string, string>();
            for (int i = 0; i < locount; i += 1)
            {
                excelLocalRcIds.Add(excelrcids_nodup[i].ToString(), rcids[i]);
            }

            BOTable boj = null;
            Dictionary<string, BOTable> tmpkvp = new Dictionary<string, BOTable>();
            foreach (ESRtTable tab in rtts)
            {
                if (!tab.Created)
                {
                    continue;
                }
                boj = tab.cnn();
                boj.JoinTrans(this);
                tmpkvp.Add(tab.Name, boj);
            }
            string tableName = "";
            ESRtTable tab1 = null;
            string vcname = "";
            ESRtField fld;
            string excelrcid;
            string val;
            object exVal;
            int startInLonum = -1;
            bool varexist;
            bool haveTableDataCommit = false;
            this.BeginTrans(ref returnresult);
            for (int j = 0; j < ds.Tables.Count; j += 1)
            {
                tableName = ds.Tables[j].TableName;
                if (!rtts.ContainsKey(tableName))
                {
                    continue;
                }
                tab1 = rtts.Item(tableName);
                // Empty tables are skipped, as are tables that don't match a created runtime table
                // with fields.
                if (!tab1.Created || tab1.Fields.Count == 0 || ds.Tables[j].Rows.Count == 0)
                {
                    continue;
                }
                haveTableDataCommit = true;
                boj = tmpkvp[tableName];
                startInLonum = -1;
                for (int row = 0; row < ds.Tables[j].Rows.Count; row += 1)
                {
                    startInLonum += 1;
                    boj.SetFldValue("ExcelServerRtId", rtId, startInLonum);
                    for (int col = 0; col < ds.Tables[j].Columns.Count; col += 1)
                    {
                        vcname = ds.Tables[j].Columns[col].ColumnName;
                        exVal = ds.Tables[j].Rows[row][col];
                        varexist = false;
                        // In this overload the case-id column is found by name, wherever it sits.
                        // Other columns before the last two are mapped to fields, and the last two
                        // pass through unless one of them is ExcelServerRcId. With 6 columns,
                        // indexes 0 to 3 are fields and indexes 4 and 5 pass through.
                        if (vcname == "ExcelServerRcId")
                        {
                            excelrcid = exVal.ToString();
                            if (!excelLocalRcIds.ContainsKey(excelrcid))
                            {
                                ThrowError(String.Format("{0} is not found.", excelrcid));
                            }
                            val = excelLocalRcIds[excelrcid];
                            exVal = val;
                        }
                        else if (col < (ds.Tables[j].Columns.Count - 2))
                        {
                            if (!tab1.Fields.ContainsKey(vcname))
                            {
                                ThrowError(String.Format("Field '{0}' is not defined in table '{1}'", vcname, tab1.Name));
                            }
                            fld = tab1.Fields.Item(vcname);
                            // Unlike the array overload, a value for an identity field stops the
                            // import with error 53110, naming the table and the column.
                            if (fld.IsIdentity)
                            {
                                ThrowError(53110, new string[] { tab1.Name, vcname });
                            }
                            if (fld.gvb.BaseType == CESEnum_BaseType.esBaseTypeDate && (exVal is Double))
                            {
                                if ((Double)exVal < 0)
                                {
                                    exVal = new DateTime(1899, 12, 30, 0, 0, 0).AddSeconds((double)exVal * 24 * 3600).ToString();
                                }
                                else
                                {
                                    exVal = DateTime.FromOADate((double)exVal);
                                }
                            }
                            vcname = fld.RealName;
                            varexist = exVal == null ? true : false;
                        }
                        boj.SetFldValue(vcname, exVal, startInLonum, false, null, varexist ? Enum_FldValueState.isVar : Enum_FldValueState.normal);
                    }
                }
                if (boj.Add2DB(-1, "", true) == false)
                {
                    ThrowError(boj.ErrInfo);
                }
            }
            if (haveTableDataCommit == false)
            {
                return true;
            }
            //-------法人案事件-------
            ESUserRepo oUserRepo = new ESUserRepo();
            oUserRepo.Connect(m_oDba);
            ESUser actor = oUserRepo.GetOne(m_oConnState.loginInfo.userId);
            CESType_Operator oInfo = new CESType_Operator();
            oInfo.DeptId = actor.DeptId;
            oInfo.DeptName = actor.DeptName;
            oInfo.UserId = actor.Id;
            oInfo.UserLogin = actor.Login;
            oInfo.UserName = actor.Name;

            cRepCaseRepo repcaseRepo = new cRepCaseRepo();
            repcaseRepo.JoinTrans(this);
            cRepCase oRepCase = null;
            // Each case is saved by its own qn call, all inside the transaction. The first failure
            // throws and rolls everything back.
            foreach (string excelrid in excelLocalRcIds.Values)
            {
                oRepCase = new cRepCase();
                oRepCase.Id = excelrid;
                oRepCase.RtId = rtId;
                oRepCase.Filler = oInfo;
                oRepCase.State = 1;
                if (!repcaseRepo.qn(ref oRepCase))
                {
                    ThrowError(repcaseRepo.ErrInfo);
                }
            }
            //-------法人案事件-------
            if (dt_lo != null && dt_lo.Rows.Count>0)
            {
                cESParams sps2 = new cESParams();
                for (int row = 0; row < dt_lo.Rows.Count; row += 1)
                {
                    for (int col = 0; col < dt_lo.Columns.Count; col += 1)
                    {
                        vcname = dt_lo.Columns[col].ColumnName;
                        exVal = dt_lo.Rows[row][col];
                        if (vcname == "RtfName")
                        {
                            string rtname = exVal.ToString().Split(new char[] { '.' })[0];
                            string ttname = exVal.ToString().Split(new char[] { '.' })[1];
                            fld = rtts.FindFld(rtname, ttname);
                            if (fld == null)
                            {
                                ThrowError(String.Format("{0} is not found.", vcname));
                            }
                            exVal = fld.Id;
                            vcname = "RtfId";
                        }
                        else if (vcname == "ExcelServerRcId")
                        {
                            excelrcid = exVal.ToString();
                            if (!excelLocalRcIds.ContainsKey(excelrcid))
                            {
                                ThrowError(String.Format("{0} is not found.", excelrcid));
                            }
                            val = excelLocalRcIds[excelrcid];
                            exVal = val;
                        }
                        // The column index is already 0-based here, so it is passed unchanged.
                        DBHelper.SetColObject(ref sps2, vcname, exVal, ESDataTypes.esTypeVarChar, false, null, false, col);
                    }
                }
                this.dba.InsertTable("ES_Location", sps2);
            }
            bool blresult = CommitTrans(ref returnresult);
            return blresult;
        }
        catch (Exception e)
        {
            this.SetErr("Error in cESM.ImportData15: " + e.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref returnresult);
            return false;
        }
        finally
        {
            EndTrans(returnresult);
        }
    }

    /// <summary>
    /// Saves each table through saveRegFldsTable, using its Name_0 as the old name. The loop stops
    /// at the first failure and returns false with that table's error, so tables after it are not
    /// attempted.
    /// </summary>
    public bool SaveRegFldsTablesInBatch(ref ESDBTables tables)
    {
        ESDBTable tab = null;
        for (int i = 0; i < tables.Count; i += 1)
        {
            tab = tables.Item(i);
            if (!this.saveRegFldsTable(ref tab, tab.Name_0))
            {
                return false;
            }
        }
        return true;
    }

    public bool saveRegFldsTable(ref ESDBTable dt, string oldName)
    {
        // An Id of 0 marks a new table, and rename detection is skipped for it.
        bool tblIsNew = (dt.Id == 0);
        bool isRenamed = false;
        this.ClearErr();
        string fl1 = "";
        if (!tblIsNew)
        {
            isRenamed = (dt.Name != oldName);
            foreach (ESDBField f in dt.Fields)
            {
                // A field counts as renamed when Name_0 is non-empty and differs from Name. Each
                // such pair is appended as "old:new", for example "Qty:Quantity", and sets
                // isRenamed even when the table name is unchanged.
                if (!((f.Name == f.Name_0)
                    || (String.IsNullOrEmpty(f.Name_0))))
                {
                    Pubfunc.f_appItemToList(String.Format("{0}:{1}", f.Name_0, f.Name), ref fl1);
                    isRenamed = true;
                }
            }
        }
        ESDBTableRepo repo = new ESDBTableRepo();
        repo.JoinTrans(this);
        bool resu = false;
        try
        {
            // The repo joins before BeginTrans, so saving the definition and applying the renames
            // run in one transaction.
            this.BeginTrans(ref resu);
            if (repo.Save(ref dt, true) == false)
            {
                ThrowError(repo.ErrInfo);
            }
            if (isRenamed)
            {
                // yl receives the new and old table names, the field rename list and the table id.
                // It runs only after Save has succeeded.
                yl(dt.Name, oldName, fl1, dt.Id, "");
            }
            bool value = this.CommitTrans(ref resu);
            return value;
        }
        catch (Exception e)
        {
            this.SetErr("Error in cESM.SaveRegFldsTable: " + e.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref resu);
            return false;
        }
    }

    /// <summary>
    /// Checks that the current user may reach a banner, a menu item or both. On success it returns
    /// the item's object type, item type and id through the refs.
    /// </summary>
    public bool CheckObjAuth(int bannerId, int itemId, ref CESEnum_objType objType, ref string itmType, ref string id)
    {
        this.ClearErr();
        cESParams sps = new cESParams();
        string sql = "";
        int itemBuiltInId = 0;
        IESRecordset rst = null;
        try
        {
            if (bannerId != 0)
            {
                // The join with ES_v_BOAclUser returns no row when the user has no ACL entry for
                // the banner, and the method then returns false.
                sql = "select BannerId,BuiltInId from ES_Banner, ES_v_BOAclUser where ObjId=? and UserId=? and ObjId=BannerId";
                DBHelper.SetCol(ref sps, "objId", bannerId, ESDataTypes.esTypeInt);
                DBHelper.SetCol(ref sps, "userId", this.m_oConnState.loginInfo.userId, ESDataTypes.esTypeInt);
                rst = this.m_oDba.ExecQuery(sql, sps);
                {
                    if (rst.eof)
                    {
                        return false;
                    }
                    itemBuiltInId = rst.get_fieldsInt("BuiltInId");
                }
            }
            // The item lookup runs only when the banner's BuiltInId is 0 or 4, or when no banner
            // was given, since itemBuiltInId then stays 0. For any other built-in banner, or when
            // itemId is 0, true is returned and the ref outputs are left unchanged.
            if ((itemBuiltInId == 0)
                || (itemBuiltInId == 4))
            {
                if (itemId != 0)
                {
                    sps.Clear();
                    sql = "select objType,itmType,Id from ES_v_UserMenu a where a.objId=? and a.userId=?";
                    DBHelper.SetCol(ref sps, "objId", itemId, ESDataTypes.esTypeInt);
                    DBHelper.SetCol(ref sps, "UserId", this.m_oConnState.loginInfo.userId, ESDataTypes.esTypeInt);
                    if (bannerId != 0)
                    {
                        // The exists clause also requires the item to belong to the given banner
                        // as visible to this user. Its ? comes last in the SQL, which is why
                        // bannerId is bound after objId and userId.
                        sql += " and exists(select 1 from ES_v_BOAclUser b," +
                            "ES_v_BannerItem c " +
                              "where c.bannerId=? " +
                              "and b.userId=a.userId " +
                              "and b.objId=c.bannerId " +
                              "and c.objId=a.objId)";
                        DBHelper.SetCol(ref sps, "bannerId", bannerId, ESDataTypes.esTypeInt);
                    }
                    rst = this.m_oDba.ExecQuery(sql, sps);
                    {
                        if (rst.eof)
                        {
                            return false;
                        }
                        objType = (CESEnum_objType)(rst.get_fieldsInt("objType"));
                        itmType = rst.get_fieldsText("itmType");
                        id = rst.get_fields("Id", null).ToString();
                    }
                }
            }
            return true;
        }
        catch (Exception e)
        {
            this.SetErr("Error in cESM.CheckObjAuth: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if (rst != null)
            {
                rst.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true when ES_v_BOAclUser has a row for the object and user whose r is at least the
    /// requested level. For example, asking for 2 succeeds when the stored value is 3 and fails
    /// when it is 1. Errors also return false, so only the error state tells the two apart.
    /// </summary>
    public bool CheckContentAuth(int objId, int userId, int r)
    {
        this.ClearErr();
        cESParams sps = new cESParams();
        string sql = "";
        IESRecordset rst = null;
        try
        {
            sql = "select objId from ES_v_BOAclUser where objId=? and userId=? and r>=?";
            DBHelper.SetCol(ref sps, "objId", objId, ESDataTypes.esTypeInt);
            DBHelper.SetCol(ref sps, "userId", userId, ESDataTypes.esTypeInt);
            DBHelper.SetCol(ref sps, "r", r, ESDataTypes.esTypeInt);
            rst = this.m_oDba.ExecQuery(sql, sps);
            {
                return !(rst.eof);
            }
        }
        catch (Exception e)
        {
            this.SetErr("Error in cESM.CheckContentAuth: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if (rst != null)
            {
                rst.Dispose();
            }
        }
    }

    /// <summary>
    /// Passes the connection state and the local-db key to xf.dcf. Any exception becomes false with
    /// the message recorded.
    /// </summary>
    public bool OpenLocalDB()
    {
        ClearErr();
        try
        {
            this.xf.dcf(this.m_oConnState, this.m_sLocalDbKey);
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.OpenLocalDB: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Reads maxId from the ES_SysId row whose idName is 18. Returns true when no such row exists
    /// or when maxId is outside 0..2, and false for 0, 1 or 2. A failed read throws.
    /// </summary>
    private bool adg()
    {
        bool juk = true;
        BOTable bo = new BOTable();
        bo.Connect(this.m_oDba);
        bo.SetTableName("ES_SysId", "", "", "", "ESSystem");
        bo.AddField("idName", ESDataTypes.esTypeInt);
        bo.AddField("maxId", ESDataTypes.esTypeInt);
        bo.SetFilter("idName", 18, "=");
        if (!bo.GetOne("maxId"))
        {
            ThrowError(bo.ErrInfo);
        }
        if (bo.RecordNum > 0)
        {
            int v = bo.GetFldValue<int>("maxId");
            juk = v < 0 || v > 2;
        }
        return juk;
    }

    /// <summary>
    /// Setting xf to null after closing makes later calls to this method and to DumpDB return
    /// early.
    /// </summary>
    public void CloseLocalDB()
    {
        if (this.xf == null)
        {
            return;
        }
        this.xf.CloseLocalDB();
        this.xf = null;
    }

    /// <summary>
    /// Copies the database to LocalDB.db in the application base directory and sets dbFileName only
    /// after the copy. When xf is null, dbFileName is left unchanged.
    /// </summary>
    public void DumpDB(ref string dbFileName)
    {
        if (this.xf == null)
        {
            return;
        }
        string fileName = AppDomain.CurrentDomain.BaseDirectory + "LocalDB.db";
        xf.CopyDBToFile(fileName);
        dbFileName = fileName;
    }

    /// <summary>
    /// Checks whether a case may be opened and, when a work item is given, marks it. ifReadOnly
    /// reports whether the case must open read-only.
    /// </summary>
    public bool MarkOpen(string rcId, string wiId, bool readOnly, ref bool ifReadOnly)
    {
        ClearErr();
        try
        {
            bool docShare = false;
            if (!readOnly)
            {
                // Document sharing is looked up only for writable opens, so read-only opens keep
                // docShare false.
                cTmp cases = this.GetTmpFromLocalWithRefreshTmp(rcId);
                docShare = cases.Prop.EnableShareDoc;
            }
            if (!String.IsNullOrEmpty(wiId))
            {
                cWorkItemRepo oWorkitemRepo = new cWorkItemRepo();
                oWorkitemRepo.Connect(m_oConnState);
                // gss is called only when there is a work item id, and it can set ifReadOnly.
                // Otherwise the caller's ifReadOnly value is used in the checks below.
                if (!oWorkitemRepo.gss(wiId, this.xb.UserId, readOnly, docShare, ref ifReadOnly))
                {
                    ThrowError(oWorkitemRepo.ErrInfo);
                }
            }
            bool flowCtl = false;
            string curHoler = "";
            bool duplicated = false;
            string curHolerId = "";
            string holderScan = "";
            bool inPool = false;
            string refLink = "";
            int skipState = 0;
            cRepCaseRepo oRcRepo = new cRepCaseRepo();
            oRcRepo.Connect(m_oConnState);
            // CheckState fills the flags used below: flow control, current holder, duplicate, pool
            // state and skipState.
            if (!oRcRepo.CheckState(rcId, ref refLink, ref holderScan, ref flowCtl, ref curHoler, ref curHolerId, ref duplicated, ref inPool, ref skipState))
            {
                ThrowError(oRcRepo.ErrInfo);
            }
            if (!readOnly)
            {
                // A writable open with no work item fails with 53109 unless duplicated is set.
                if (!duplicated && String.IsNullOrEmpty(wiId))
                {
                    ThrowError(53109);
                }
                // When sharing is off, or on with skipState 1, a flow-controlled case that is
                // neither read-only nor in the pool fails with 53108, naming the current holder.
                if (docShare == false || (docShare && skipState == 1))
                {
                    if (flowCtl && !ifReadOnly && !inPool)//加判断案事件是否在池子中，如果是则库管或者发起人可以录入审批
                    {
                        ThrowError(53108, new String[] { curHoler });//只读
                    }
                }
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.MarkOpen: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Passes f's ScopeOfFpMatch, RtnTypeOnFpMatched and FldMeanForFpMatch settings, with the case
    /// context, to ur.eaj, which fills userIds and userTmps. If it returns false, its error is
    /// copied.
    /// </summary>
    public bool GetFpTmp(ESRtField f, bool newCase, string wiId, string v, ref string userIds, ref string userTmps)
    {
        this.ClearErr();
        try
        {
            ESUserRepo ur = new ESUserRepo();
            ur.Connect(this.m_oConnState);
            if (ur.eaj(f.ScopeOfFpMatch, f.RtnTypeOnFpMatched, f.FldMeanForFpMatch, newCase, wiId, v, ref userIds, ref userTmps) == false)
            {
                SetErr(ur.ErrInfo);
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.GetFpTmp: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
}
