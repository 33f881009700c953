/*
 * Extends cESM with Word output, picture-field and notification operations. SaveWordTmpData writes
 * a DataSet of table rows into temporary tables and picture records under one random key, all
 * inside one transaction. CreateWordByRc reads stored record data, shapes it with
 * GetRecordWordData into per-table, per-field value lists, and fills one Word template per record
 * id. The DataSet table names read by SaveWordTmpData and the result keys built by
 * GetRecordWordData share the format "T" + table id + "|" + style number, for example "T12|1".
 * HasPicData and ChangePic2Link scan a field in the main, "_wi" and "_bak" tables, and
 * NewCaseNotify and NotifyTaskExecErr queue mail, SMS and IM messages for selected users.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Xml;

using ObraVan;

    public partial class cESM : BaseDBOperator
    {
        /// <summary>
        /// Stores the DataSet's rows for every created table of rtId into that table's temporary
        /// table, all keyed by one fresh random kk. Any exception rolls the transaction back and is
        /// rethrown, and EndTrans runs on every exit path, including the early return when the
        /// template has no created tables.
        /// </summary>
        public void SaveWordTmpData(string rtId, DataSet ds)
        {
            var inTrans = false;
            try
            {
                // BeginTrans sets inTrans by ref, so later CommitTrans, RollbackTrans and EndTrans
                // know whether this call owns the transaction.
                BeginTrans(ref inTrans);

                int rowIdx;
                var filter = new CESType_FilterRtTable();
                filter.CreatedOnly = true;
                filter.RtId = rtId;
                var tableRepo = new ESRtTableRepo();
                tableRepo.Connect(st, "", "");

                // Only tables flagged as created are returned. A null result means the lookup
                // failed, while an empty list means there is nothing to store.
                var tables = tableRepo.GetAll(filter, true, false, false);

                if (tables == null)
                    throw new Exception(tableRepo.ErrDescription);
                if (tables.Count == 0)
                {
                    return;
                }

                // kk groups every temporary and picture row written by this call, so later steps
                // can find them together.
                var kk = Pubfunc.GetRndName();
                // A single new record id is allocated here. It is passed by ref to zp and then
                // used for the picture step and for each acm call.
                var rcId = DBHelper.GetSysId_s(st, CESEnum_SysId.SysIdRcId, 1, "");

                // 清除临时数据缓存表中的数据
                var tmpWordRepo = new ESTmpWordRepo();
                tmpWordRepo.Connect(st, "", "");
                tmpWordRepo.cyf(xf, rtId);

                // zp receives rcId and xb by ref, so either may hold a changed value afterwards.
                this.zp(rtId, ref rcId, ref xb, "", true, "", 1, false);

                // xi holds the fetched tables only while acj runs and is restored right after, so
                // other users of xi keep their own table set.
                ESRtTables savedTables = this.xi;
                this.xi = tables;

                bool hasPic = false;
                bool flag2 = false;
                bool flag3 = false;
                // hasPic is filled by acj through ref and later decides whether bxj is called for
                // pictures.
                this.acj(ref hasPic, ref flag2, ref flag3, true);

                this.xi = savedTables;

                // One picture table object is reused for every picture cell. Each cell clears it
                // and writes a single row at index 0.
                BOTable picTable = this.xf.ddc("case_pic", true);
                picTable.Connect(this.yc);
                WordData wordData;

                foreach (ESRtTable table in tables)
                {
                    // A table's data is found by name. For example, a table with Id 12 and Style
                    // value 1 is looked up as "T12|1", and a missing DataTable falls to the
                    // simple-table branch.
                    var dataTable = ds.Tables["T" + table.Id + "|" + (int)table.Style];
                    if (dataTable != null)
                    {
                        // Row indexes restart at 0 for each table, so "rn" is 1 for the first row
                        // of each table.
                        rowIdx = 0;
                        BOTable tmpTable = table.cnk();
                        tmpTable.Connect(this.yc);

                        foreach (DataRow row in dataTable.Rows)
                        {
                            tmpTable.SetFldValue("kk", kk, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
                            // "rn" stores the 1-based row number, so row index 0 is saved with rn
                            // 1.
                            tmpTable.SetFldValue("rn", rowIdx + 1, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
                            foreach (DataColumn column in dataTable.Columns)
                            {
                                // The field is matched by the DataTable column name, so column
                                // names have to match field names of the table.
                                var field = table.Fields.Item(column.ColumnName);
                                // Cells that are not WordData are wrapped as string-typed
                                // WordData, so only explicit WordData cells can be treated as
                                // pictures.
                                if (row[column.ColumnName] is WordData)
                                {
                                    wordData = row[column.ColumnName] as WordData;
                                }
                                else
                                {
                                    var newData = new WordData();
                                    newData.Val = row[column.ColumnName];
                                    newData.BaseType = CESEnum_BaseType.esBaseTypeString;
                                    wordData = newData;
                                }

                                var value = wordData.Val;

                                // A null value is stored as an empty string, and an empty picture
                                // value skips the picture row.
                                if (value == null)
                                    value = "";

                                // A picture cell with a non-empty value adds a case_pic row that
                                // records the original value as path, its file extension as type,
                                // and the field id.
                                if (wordData.BaseType == CESEnum_BaseType.esBaseTypePic && value.ToString() != "")
                                {
                                    string randomNo = Pubfunc.RandomNo();
                                    picTable.ClearValuesAndFilter();
                                    picTable.SetFldValue("kk", kk, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("no", "", 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("state", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    // The picture name is the value plus a random suffix. For
                                    // example, value "a.png" with suffix S is saved as "a.pngS",
                                    // and the same text goes into the cell at the assignment
                                    // below, which links the cell to this picture row.
                                    picTable.SetFldValue("name", value + randomNo, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("type", Pubfunc.GetFileExtend(value.ToString(), true, ""), 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("path", value, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("rtfId", field.Id, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("sh", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("r", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    picTable.SetFldValue("c", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                    if (!picTable.Add2DB(-1, "", true, -1, false, true))
                                        ThrowError(picTable.ErrInfo);

                                    value = value + randomNo;
                                }

                                // Cell values go into columns named "F" plus the field id, for
                                // example "F7".
                                tmpTable.SetFldValue("F" + field.Id, value, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
                            }
                            rowIdx++;
                        }
                        // All rows of one table are written in a single Add2DB call after the
                        // loop.
                        if (!tmpTable.Add2DB(-1, "", true, -1, false, true))
                            ThrowError(table.ErrInfo);
                    }
                    else if (table.Style == CESEnum_TabStyle.simple)
                    {
                        // A simple-style table with no DataTable still gets one row with this kk
                        // and rn 1, so every simple table has a row under the key.
                        BOTable simpleTable = table.cnk();
                        simpleTable.Connect(this.yc);
                        simpleTable.SetFldValue("kk", kk, 0, false, null, Enum_FldValueState.normal, true, false, true);
                        simpleTable.SetFldValue("rn", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);
                        if (!simpleTable.Add2DB(-1, "kk,rn", true, -1, false, true))
                            ThrowError(table.ErrInfo);
                    }
                }

                if (hasPic)
                {
                    this.ya.bxj(CESEnum_PicOrLink.ePic, kk, rtId, rcId, "*", tables, true, false, true);
                }

                // acm is called only for tables flagged Created, each time with the same kk and
                // rcId.
                foreach (ESRtTable table in tables)
                {
                    if (table.Created)
                    {
                        this.acm(table, kk, rcId, true, "", false, "");
                    }
                }

                // A failed commit is turned into an exception, so the catch rolls back and
                // rethrows.
                if (!CommitTrans(ref inTrans))
                    throw new System.Exception(ErrInfo.ErrDescription);
            }
            catch (Exception ex)
            {
                RollbackTrans(ref inTrans);
                throw ex;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        // 注意： apId有时候用到，需要事先给定可用的值
        public bool CreateWordByRc(ESTmpWord tmpWord, string rcIds, string savePath)
        {
            // Errors are reported through SetErr and a false return rather than thrown, and an
            // empty rcIds returns true without doing any work.
            this.ClearErr();
            try
            {
                if (string.IsNullOrEmpty(rcIds))
                    return true;

                var repoTmpWord = new ESTmpWordRepo();
                repoTmpWord.Connect(st, "", "");
                // cyf is called with xf and the template id before the table data is read.
                repoTmpWord.cyf(xf, tmpWord.RtId);

                var filter = new CESType_FilterRtTable();
                filter.CreatedOnly = true;
                filter.RtId = tmpWord.RtId;

                var tableRepo = new ESRtTableRepo();
                tableRepo.Connect(st, "", "");

                // A null table list is a lookup error and returns false. An empty list returns
                // true, since there is nothing to render.
                var tables = tableRepo.GetAll(filter, true, false, false);
                if (tables == null)
                {
                    this.SetErr(tableRepo.ErrInfo);
                    return false;
                }
                if (tables.Count == 0)
                {
                    return true;
                }

                xf.dcd();
                var accessor = new IDBAccessor();
                // GetRtData fills accessor with one recordset per table in list order, restricted
                // to the given record ids. GetRecordWordData relies on that order.
                if (!tableRepo.GetRtData(ref accessor, tmpWord.RtId, tables, false, rcIds))
                {
                    this.SetErr(tableRepo.ErrInfo);
                    return false;
                }

                // PdfOnly export always uses the "pdf" extension. Other types ask the template for
                // its extension.
                var fileExt = (tmpWord.ExportFileType == CESEnum_ExportFileType.PdfOnly ? "pdf" : tmpWord.FileExt(false));
                var fileName = string.Empty;
                // rcIds is comma-separated, and each id produces its own file in savePath. For
                // example, "5,9" writes two files.
                foreach (var rcId in rcIds.Split(','))
                {
                    var wordData = this.GetRecordWordData(rcId, tables, accessor);

                    fileName = tmpWord.MakeFileName(CESEnum_TmpWordNamingRule.reCreate, wordData, rcId, tables) + "." + fileExt;
                    var result = XmlWord.FillDataToWord(tmpWord, wordData, Pubfunc.FileSpec(savePath, fileName), st, false);

                    // Results -1 and -2 throw with localized messages, which the catch turns into
                    // SetErr and false. Files already written for earlier ids stay in place.
                    if (result < 0)
                    {
                        if (result == -1)
                        {
                            throw new System.Exception(em.gcb(53146));
                        }
                        else if (result == -2)
                        {
                            throw new System.Exception(em.gcb(53147));
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        // Dictionary的结构： Dictionary<string, Dictionary<string, ArrayList>>
        private Dictionary<string, Dictionary<string, object>> GetRecordWordData(string rcId, ESRtTables tables, IDBAccessor accessor)
        {
            var result = new Dictionary<string, Dictionary<string, object>>();
            var listIdx = 0;
            foreach (ESRtTable table in tables)
            {
                var fieldValues = new Dictionary<string, object>();
                var rs = accessor.get_rsListItem(listIdx);
                // abd's returned dictionary is used below as a lookup from a stored picture value
                // to the value shown in the document.
                var picPaths = this.abd(rs, tables, "", false, false, table.Name);
                while (!rs.eof)
                {
                    var rowRcId = rs.get_fieldsText("ExcelServerRcId", "");
                    // Each recordset holds rows for all requested record ids, so rows of other ids
                    // are skipped.
                    if (rowRcId != rcId)
                    {
                        rs.MoveNext();
                        continue;
                    }
                    for (var col = 0; col < rs.fieldCount - 1; col++)
                    {
                        // Columns whose names start with "excelserver" in any letter case are
                        // system columns and are not output.
                        if (rs.get_fieldName(col).ToLower().StartsWith("excelserver"))
                            continue;
                        var data = new WordData();
                        var field = table.Fields.Item(rs.get_fieldName(col));
                        if (field != null)
                        {
                            ArrayList values;
                            // Repeated rows of a field append to the same list. For example, a
                            // detail table with three rows for this record gives a three-item
                            // list.
                            if (fieldValues.ContainsKey(field.Name))
                            {
                                values = (ArrayList) fieldValues[field.Name];
                            }
                            else
                            {
                                values = new ArrayList();
                            }

                            data.BaseType = field.BaseType;
                            data.TimeFmt = field.TimeFmt;
                            data.DataFormat = field.DataFormat;
                            if (data.BaseType == CESEnum_BaseType.esBaseTypePic)
                            {
                                // A picture value is replaced by its abd lookup when one exists,
                                // and is otherwise kept as stored text.
                                if (picPaths.ContainsKey(rs.get_fieldsText(col, default(string))))
                                    data.Val = picPaths[rs.get_fieldsText(col, default(string))];
                                else
                                    data.Val = rs.get_fieldsText(col, default(string));
                            }
                            else
                            {
                                // Non-picture values keep their raw field value, and the format
                                // settings are copied along for later rendering.
                                data.Val = rs.get_fields(col);
                            }
                            values.Add(data);
                            if (fieldValues.ContainsKey(field.Name))
                            {
                                fieldValues[field.Name] = values;
                            }
                            else
                            {
                                fieldValues.Add(field.Name, values);
                            }
                        }
                    }
                    rs.MoveNext();
                }

                // Tables with no values for this record are left out of the result.
                if (fieldValues.Count > 0)
                {
                    var key = "T" + table.Id + "|" + (int) table.Style;
                    result.Add(key, fieldValues);
                }

                listIdx++;
            }

            return result;
        }

        /// <summary>
        /// Queues a notification for each listed user who can access the plan's template. Mail, SMS
        /// and IM entries share one transaction, committed once at the end, and any exception
        /// returns false.
        /// </summary>
        public bool NewCaseNotify(ESAFPlan afPlan)
        {
            try
            {
                ClearErr();

                var connState = m_oConnState;
                connState.db = "ESSystem";

                var mailQ = new ESMailQ();
                mailQ.Connect(connState, "", "");
                var dba = mailQ.dba;

                var smsQ = new ESSmsQ();
                // The SMS and IM queues join the mail queue's database operator, so all three
                // kinds of message commit together.
                smsQ.JoinTrans(dba);

                var imQ = new ESImQ();
                imQ.JoinTrans(dba);

                var tmpRepo = new cTmpRepo();
                tmpRepo.Connect(m_oConnState, "", "");
                var tmp = tmpRepo.GetOne(afPlan.RtIds, CESEnum_KeyName.esById, false, false);
                if (tmp == null)
                {
                    SetErr(tmpRepo.ErrInfo);
                    return false;
                }

                var now = DateTime.Now;

                // 通知消息加上报表名称
                var msgFmt = em.gby(53166, "");
                var msgArgs = new string[1];
                msgArgs[0] = tmp.RtName;
                // The message text is a localized format filled with the template name.
                var message = em.gbz(msgFmt, msgArgs);

                var subject = em.gby(53167, "");

                var smsText = message;
                var mailBody = message;

                var prms = new ObraVan.cESParams();
                var sql = "select a.userId,a.userName,a.MobilePhone,a.Email,a.UserLogin,o.NoticeByMail,o.NoticeBySm,o.NoticeByIm";
                sql += " from ES_User a, ES_UserOption o, ES_v_TmpAclUser b";
                // The {0} slot gets one "?" per user id. For example, UserIds "3,7" becomes "?,?"
                // with parameters 1 and 2, after the RtId at index 0.
                sql += " where b.RtId = ? and b.c = 1 and a.userId=o.userId and a.userId = b.userId and a.userId in ({0})";
                prms.SetText(0, "RtId", afPlan.RtIds, false, false, null);
                var placeholders = "";
                var userIds = afPlan.UserIds.Split(',');
                for (var idx = 0; idx < userIds.Length; idx++)
                {
                    Pubfunc.f_appItemToList("?", ref placeholders, ",", true);
                    prms.SetText(idx + 1, "userId", userIds[idx], false, false, null);
                }
                sql = string.Format(sql, placeholders);
                var rs = m_oDba.ExecQuery(sql, prms, null);
                while (!rs.eof)
                {
                    var mobilePhone = rs.get_fieldsText("MobilePhone", "");
                    var email = rs.get_fieldsText("Email", "");
                    var userId = rs.get_fieldsInt("UserId", 0);
                    var userName = rs.get_fieldsText("UserName", null);

                    var byMail = rs.get_fieldsInt("NoticeByMail", 0);
                    var bySm = rs.get_fieldsInt("NoticeBySm", 0);
                    var byIm = rs.get_fieldsInt("NoticeByIm", 0);

                    // Each channel is used only when the user's option flag is 1. Mail also needs
                    // a non-empty email and SMS a non-empty phone, while IM needs only the flag.
                    if (byMail == 1 && email != "")
                    {
                        var mail = new CESType_mail();
                        mail.AppId = m_oConnState.loginInfo.appId;
                        mail.Body = mailBody;
                        mail.EmType = CESEnum_mailType.emWi;
                        mail.MailTo = email;
                        mail.Subject = subject;
                        mail.State = CESEnum_mailState.mailWait;
                        mail.CreTime = now;

                        mailQ.Push(mail, dba);
                    }

                    if (bySm == 1 && mobilePhone != "")
                    {
                        var sms = new CESType_SmSend();
                        sms.AppId = m_oConnState.loginInfo.appId;
                        sms.MobilePhone = mobilePhone;
                        sms.UserId = userId;
                        sms.SmText = smsText;

                        sms.SmType = CESEnum_SmType.smWi;
                        sms.State = CESEnum_SmState.smwait;

                        sms.RelaId = afPlan.Id.ToString();
                        sms.Pri = 1;
                        sms.UserName = userName;
                        sms.CreTime = now;

                        smsQ.Push(sms);
                    }

                    // 发送im消息
                    if (byIm == 1)
                    {
                        var im = new CESType_Im();
                        im.AppId = m_oConnState.loginInfo.appId;
                        im.ImBody = message;
                        im.TaskId = afPlan.Id;
                        im.UserId = userId;
                        im.UserName = userName;
                        im.UserLogin = rs.get_fieldsText("UserLogin", null);
                        im.CreTime = now;
                        im.SendTime = now;
                        im.SourceType = CESEnum_ImQSourceType.caseFill;
                        im.SourceId = afPlan.RtIds;
                        im.Target = CESEnum_ImQTarget.client;
                        im.FromDisp = "system";

                        imQ.Push(im, true, false);
                    }

                    rs.MoveNext();
                }

                // Nothing is sent until this commit, because all pushes went through the shared
                // transaction.
                dba.CommitTrans();
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// For every auto-id field of the template, this finds the largest number already used in
        /// its values and sets that auto-id's stored maximum from it. Returns true when the
        /// template has no such fields.
        /// </summary>
        public bool InitMaxAutoId(string rtId)
        {
            try
            {
                ClearErr();
                var tableRepo = new ESRtTableRepo();
                tableRepo.Connect(st, "", "");

                var tables = tableRepo.GetAll(rtId, true, true, false, false);
                if (tables == null)
                {
                    SetErr(tableRepo.ErrInfo);
                    return false;
                }

                var stdIds = "";
                var autoIdFields = new ESRtFields();
                foreach (ESRtTable table in tables)
                {
                    foreach (ESRtField field in table.Fields)
                    {
                        if (field.StdType == CESEnum_StdType.stdAutoId)
                        {
                            // stdIds collects the auto-id definition ids as a comma list, so the
                            // definitions are loaded in one query.
                            Pubfunc.f_appItemToList(field.StdId.ToString(), ref stdIds, ",", false);
                            autoIdFields.Add(field.Id.ToString(), field, field.Id);
                        }
                    }
                }

                if (string.IsNullOrEmpty(stdIds))
                    return true;

                var autoIdRepo = new ESStdAutoIdRepo();
                autoIdRepo.Connect(st, "", "");
                var autoIds = autoIdRepo.GetAll(stdIds, true);
                if (autoIds == null)
                {
                    SetErr(autoIdRepo.ErrInfo);
                    return false;
                }

                foreach (ESRtField field in autoIdFields)
                {
                    // Each field's definition is looked up by its StdId. GetMaxNumFromFldValue
                    // updates it by ref before InitMax saves it.
                    var autoId = autoIds.ItemById(field.StdId);
                    if (!autoIdRepo.GetMaxNumFromFldValue(ref autoId, field.Id, field.StdId))
                    {
                        SetErr(autoIdRepo.ErrInfo);
                        return false;
                    }
                    if (!autoIdRepo.InitMax(ref autoId))
                    {
                        SetErr(autoIdRepo.ErrInfo);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception otherwise)
            {
                SetErr(otherwise);
            }
            
            return false;
        }

        private void ado(string b)
        {
            // Copies the xf database to a file at the application base directory joined with b.
            xf.CopyDBToFile(AppDomain.CurrentDomain.BaseDirectory + b, null);
        }

        /// <summary>
        /// Reads the first field of table t1 in the local database s + "_a", split on a backslash
        /// into feature, c and token. It then reads the second "//"-separated part of t1 in s +
        /// "_b" as featureName. Fewer parts than expected throw an index exception, and a
        /// non-numeric feature becomes 0 through TryParse.
        /// </summary>
        public void GetInitInfo(ref CESTypeConnState conn, string s, out string c)
        {
            string dbName = s + "_a";
            IDBAccessor accessor = new cDBAccessorCreator().CreateAccessor_Local(dbName, null);
            IESRecordset rs = accessor.SelectTable("t1", "*", null, null, null, null);
            using (rs)
            {
                string text = rs.get_fieldsText(0, "");
                string[] parts = text.Split(new[]
                {
                    "\\"
                }, StringSplitOptions.None);
                int.TryParse(parts[0], out conn.loginInfo.feature);
                c = parts[1];
                conn.token = parts[2];
            }
            dbName = s + "_b";
            accessor = new cDBAccessorCreator().CreateAccessor_Local(dbName, null);
            rs = accessor.SelectTable("t1", "*", null, null, null, null);
            using (rs)
            {
                string str2 = rs.get_fieldsText(0, "");
                string[] strArray2 = str2.Split(new[] { "//" }, StringSplitOptions.None);
                conn.loginInfo.featureName = strArray2[1];
            }
        }

        /// <summary>
        /// Reads SpireKey from ES_SysInfo in the ESSystem database and binds it through
        /// SpireHelper. Nothing is done when there is no row or the key is empty, and any exception
        /// is ignored.
        /// </summary>
        public void BindSpireKey()
        {
            try
            {
                var sysInfo = new BOTable();
                sysInfo.Connect(st, "ESSystem");
                sysInfo.SetTableName("ES_SysInfo");
                sysInfo.AddField("SpireKey", ESDataTypes.esVarChar);
                if (!sysInfo.GetOne(""))
                    ThrowError(sysInfo.ErrInfo);

                if (sysInfo.RecordNum == 0)
                    return;

                var spireKey = sysInfo.GetFldText("SpireKey", 0);

                if (string.IsNullOrEmpty(spireKey))
                    return;

                SpireHelper.SpireHelper.BindSpireKey(spireKey);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Checks the main table first, then the "_wi" and "_bak" tables only if they exist, and
        /// stops at the first table that has a match.
        /// </summary>
        public bool HasPicData(ESRtTable rtt, string fld)
        {
            bool hasWi = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_wi");
            bool hasBak = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_bak");
            bool hasPic = HasPicDataIn(rtt, fld, "");
            if (!hasPic && hasWi)
                hasPic = HasPicDataIn(rtt, fld, "_wi");
            if (!hasPic && hasBak)
                hasPic = HasPicDataIn(rtt, fld, "_bak");
            return hasPic;
        }

        /// <summary>
        /// A row counts as a picture value when the field starts with "P" and the row belongs to
        /// the table's template. Fetching at most one row is enough to answer.
        /// </summary>
        private bool HasPicDataIn(ESRtTable rtt, string fld, string suffix)
        {
            BOTable table = rtt.cnn(suffix, true);
            table.JoinTrans((BaseDBOperator)this);
            table.SetFilter(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), rtt.RtId, "=", null);
            table.SetFilter(fld, "P%", "like", null);
            table.GetList(false, "", "", false, 1, false);
            return table.RecordNum > 0;
        }

        /// <summary>
        /// Converts the field's picture values to links in the main, "_wi" and "_bak" tables in
        /// that order, skipping tables that do not exist and stopping at the first failure. The
        /// converted dictionary is shared, so a picture value seen in several tables is converted
        /// once.
        /// </summary>
        public bool ChangePic2Link(ESRtTable rtt, string fld, Action<int> callback = null)
        {
            var state = new bf();
            state.aeu = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_wi");
            state.aev = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_bak");
            // calcProgress is bound to state, so progress reports from all three table passes go
            // through one object.
            Func<int, string, int> calcProgress = new Func<int, string, int>(state.aew);
            var converted = new Dictionary<string, string>();
            bool done = ChangePic2LinkIn(rtt, fld, callback, "", converted, calcProgress);
            if (done && state.aeu)
                done = ChangePic2LinkIn(rtt, fld, callback, "_wi", converted, calcProgress);
            if (done && state.aev)
                done = ChangePic2LinkIn(rtt, fld, callback, "_bak", converted, calcProgress);
            return done;
        }

        private bool ChangePic2LinkIn(ESRtTable rtt, string fld, Action<int> callback, string suffix, Dictionary<string, string> converted, Func<int, string, int> calcProgress)
        {
            BOTable table = rtt.cnn(suffix, true);
            table.JoinTrans((BaseDBOperator)this);
            table.SetFilter(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), rtt.RtId, "=", null);
            table.SetFilter(fld, "P%", "like", null);
            int pageCount = 0;
            int pageSize = 0;
            int totalCount = 0;
            // This page query is used to get totalCount, the number of matching rows, which is the
            // base for progress percentages.
            table.GetRsOnePage(1, ref pageCount, ref pageSize, ref totalCount, fld, "", false);

            string fldList = SqlHelper.SysFldName(CESEnum_SysFld.sysRtId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + fld;
            // Rows are handled in batches of up to 100. After each batch is updated, the query is
            // repeated, so the loop ends only when the refreshed query returns no rows, and it
            // relies on updated values no longer matching "P%".
            table.GetList(false, fldList, "", false, 100, false);
            int processed = 0;
            while (table.RecordNum > 0)
            {
                processed += table.RecordNum;
                bool inTrans = false;
                try
                {
                    // Each batch has its own transaction, so if a later batch fails, earlier
                    // batches stay committed and the method returns false.
                    BeginTrans(ref inTrans);
                    string link = "";
                    for (int row = 0; row < table.RecordNum; row++)
                    {
                        string pic = table.GetFldText(fld, row);
                        // converted caches each picture value's link, so a repeated value calls
                        // byn only once across all tables.
                        if (converted.ContainsKey(pic))
                        {
                            link = converted[pic];
                        }
                        else
                        {
                            link = ya.byn(pic);
                            converted.Add(pic, link);
                        }
                        table.SetFldValue(fld, link, row, false, null, Enum_FldValueState.normal, true, false, true);
                    }
                    // Only the field column is written back, with the listed system columns
                    // included in fldList.
                    if (!table.Update2DB(-1, fldList, fld))
                    {
                        ThrowError(table.ErrInfo);
                    }
                    CommitTrans(ref inTrans);
                    table.GetList(false, fldList, "", false, 100, false);
                }
                catch (Exception ex)
                {
                    SetErr("Error in cESM.ChangePic2Link: " + ex.Message, CESEnum_ErrType.Customed, "");
                    return false;
                }
                finally
                {
                    EndTrans(inTrans);
                }
                if (callback != null)
                    callback(calcProgress(processed * 100 / totalCount, suffix));
            }
            return true;
        }

        /// <summary>
        /// Queues failure notices for an automatic task, using the per-task-type settings in the
        /// system's TaskErrRemind XML. All errors are ignored, and nothing is sent when the
        /// settings, channels or recipients are empty.
        /// </summary>
        public void NotifyTaskExecErr(int taskId, CESEnum_AutoTaskType taskType, string db, int creatorId, string msg)
        {
            try
            {
                var settingRepo = new ESSysSettingRepo();
                settingRepo.Connect(m_oConnState, "", "");
                cESSysSetting setting = settingRepo.GetOne();
                if (string.IsNullOrEmpty(setting.TaskErrRemind))
                    return;

                var doc = new XmlDocument();
                // The resolver is set to null so that loading the settings XML does not resolve
                // external resources.
                doc.XmlResolver = null;
                doc.LoadXml(setting.TaskErrRemind);
                var root = (XmlElement)doc.SelectSingleNode("taskTypes");
                // An item is chosen by the task type's numeric value. For example, type value 3
                // matches item[@taskType='3'], and if no item matches, no notice is sent.
                XmlNode item = root.SelectSingleNode(string.Format("item[@taskType='{0}']", (int)taskType));
                if (item == null)
                    return;

                bool byNews = Pubfunc.getNodeAttr(item, "news", 0) == 1;
                bool byEmail = Pubfunc.getNodeAttr(item, "email", 0) == 1;
                bool bySms = Pubfunc.getNodeAttr(item, "sms", 0) == 1;
                bool toAdmin = Pubfunc.getNodeAttr(item, "sendToAdmin", 0) == 1;
                bool toCreator = Pubfunc.getNodeAttr(item, "sendToCreator", 0) == 1;
                bool toOtherAdmin = Pubfunc.getNodeAttr(item, "sendToOtherAdmin", 0) == 1;
                if (!byNews && !byEmail && !bySms)
                    return;
                if (!toAdmin && !toCreator && !toOtherAdmin)
                    return;

                CESTypeConnState connState = m_oConnState;
                var userRepo = new ESUserRepo();
                ESUsers users = null;
                var appRepo = new ESApplicationRepo();
                appRepo.Connect(m_oConnState, "", "");
                cESApplication app = null;

                // Without a db, only user 1 of the first application is notified, whatever the
                // recipient flags say.
                if (string.IsNullOrEmpty(db))
                {
                    cESApplications apps = appRepo.GetList();
                    if (apps == null)
                        return;
                    if (apps.Count == 0)
                        return;

                    app = apps.Item(0);
                    connState.db = app.Db;
                    userRepo.Connect(connState, "", "");
                    ESUser admin = userRepo.GetOne(1, null, false, false, false, false, null);
                    users = new ESUsers();
                    users.Add(admin);
                }
                else
                {
                    connState.db = db;
                    userRepo.Connect(connState, "", "");
                    string userIds = "";
                    if (toAdmin)
                        Pubfunc.f_appItemToList("1", ref userIds, ",", false);
                    if (toCreator)
                    {
                        // A creator id of 0 falls back to user 1.
                        if (creatorId == 0)
                            creatorId = 1;
                        Pubfunc.f_appItemToList(creatorId.ToString(), ref userIds, ",", false);
                    }
                    if (toOtherAdmin)
                    {
                        users = userRepo.GetList("Administrators", 0, -1, "", false, "", false, 0, false, true);
                        foreach (ESUser admin in users)
                        {
                            Pubfunc.f_appItemToList(admin.Id.ToString(), ref userIds, ",", false);
                        }
                    }
                    if (string.IsNullOrEmpty(userIds))
                        return;

                    app = appRepo.GetOne(db);
                    if (app == null)
                        return;

                    // Users are fetched by the collected id list, for example "1,8,12". An empty
                    // result ends without sending.
                    users = userRepo.GetList("", 0, -1, "", false, userIds, false, 0, false, true);
                    if (users == null || users.Count == 0)
                        return;
                }

                foreach (ESUser user in users)
                {
                    if (setting.UseIm && byNews)
                    {
                        var imQ = new ESImQ();
                        imQ.JoinTrans((BaseDBOperator)this);
                        var im = new CESType_Im();
                        im.AppId = app.AppId;
                        im.ImBody = msg;
                        im.TaskId = taskId;
                        im.UserId = user.Id;
                        im.UserName = user.Name;
                        im.UserLogin = user.Login;
                        im.CreTime = DateTime.Now;
                        im.SendTime = DateTime.Now;
                        im.SourceType = CESEnum_ImQSourceType.autoCmd;
                        im.Target = CESEnum_ImQTarget.client;
                        im.FromDisp = "system";
                        imQ.Push(im, true, false);
                    }

                    // Email is queued only when SMTP is enabled, the item asks for email, and the
                    // address is non-empty and passes IsMail.
                    if (setting.UseSmtp && byEmail && !string.IsNullOrEmpty(user.Email) && Pubfunc.IsMail(user.Email))
                    {
                        var mailQ = new ESMailQ();
                        mailQ.JoinTrans((BaseDBOperator)this);
                        var mail = new CESType_mail();
                        mail.AppId = app.AppId;
                        mail.Body = msg;
                        mail.EmType = CESEnum_mailType.emQryRmd;
                        mail.MailTo = user.Email;
                        mail.Subject = em.gby("53173", "定时任务失败提醒");
                        mail.State = CESEnum_mailState.mailWait;
                        mail.CreTime = DateTime.Now;
                        mailQ.Push(mail, m_oDba);
                    }

                    if (setting.UseSms && bySms && !string.IsNullOrEmpty(user.MobilePhone))
                    {
                        var smsQ = new ESSmsQ();
                        smsQ.JoinTrans((BaseDBOperator)this);
                        var sms = new CESType_SmSend();
                        sms.AppId = app.AppId;
                        sms.MobilePhone = user.MobilePhone;
                        sms.UserId = user.Id;
                        // SMS text is capped at 500 characters. For example, a 620-character
                        // message keeps its first 500.
                        sms.SmText = msg.Length > 500 ? msg.Substring(0, 500) : msg;
                        sms.SmType = CESEnum_SmType.smQryRmd;
                        sms.State = CESEnum_SmState.smwait;
                        sms.RelaId = "";
                        sms.Pri = 1;
                        sms.UserName = user.Name;
                        sms.CreTime = DateTime.Now;
                        smsQ.Push(sms);
                    }
                }
                // The queues joined this object's transaction, so this commit sends all queued
                // messages together.
                m_oDba.CommitTrans();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies a record's data into local temporary tables under a new kk, which is returned
        /// through the ref parameter. If rttId is positive, only row rn of that table is kept for
        /// kk, so for example rttId 5 and rn 2 deletes every other row of table 5. Commit failure
        /// throws.
        /// </summary>
        public void RepCaseData2local(string rtId, string rcId, ref string kk, int rttId = 0, int rn = 0)
        {
            ESRtTables tables = aam(rtId);
            kk = Pubfunc.GetRndName();
            RefreshTmp(rtId, true);
            abx(kk, rtId, rcId, "", false, true);
            if (rttId > 0)
            {
                ESRtTable table = tables.ItemById(rttId);
                BOTable tmpTable = table.cnk();
                tmpTable.JoinTrans(yc);
                tmpTable.SetFilter("kk", kk, "=", null);
                tmpTable.SetFilter("rn", rn, "<>", null);
                if (!tmpTable.Delete(true, 0, -1))
                    ThrowError(tmpTable.ErrInfo);
            }
            if (!yc.CommitTrans())
                ThrowError(yc.errDescription);
        }

        /// <summary>
        /// Predicate that is true for fields whose HeadMark is 0.
        /// </summary>
        private static bool adr(ESRtField b) { return b.HeadMark == 0; }

        /// <summary>
        /// Same test as adr: true when HeadMark is 0.
        /// </summary>
        private static bool ads(ESRtField b) { return b.HeadMark == 0; }

        /// <summary>
        /// Selector that returns a pair's key.
        /// </summary>
        private static string adt(KeyValuePair<string, string> b) { return b.Key; }

        private CESType_Operator xb = new CESType_Operator();

        private Dictionary<int, CESType_Operator> xc = new Dictionary<int, CESType_Operator>();

        private ESUsers xd = new ESUsers();

        private az xe = new az();

        /// <summary>
        /// Local database object that CreateWordByRc and SaveWordTmpData pass to cyf, and that ado
        /// copies to a file.
        /// </summary>
        private LocalDB xf = new LocalDB();

        private Dictionary<string, ESRtTables> xh = new Dictionary<string, ESRtTables>();

        /// <summary>
        /// Table set that SaveWordTmpData replaces only for the duration of its acj call and then
        /// restores.
        /// </summary>
        private ESRtTables xi = new ESRtTables();

        private Dictionary<string, cRules> xj = new Dictionary<string, cRules>();

        private Dictionary<string, bb> xk = new Dictionary<string, bb>();

        private cProcInstRepo xl = new cProcInstRepo();

        private ESSyncQueueRepo xo = new ESSyncQueueRepo();
        private ESSyncSettingRepo xp = new ESSyncSettingRepo();
        private ESSyncSettings xq = new ESSyncSettings();

        private FWRepo xt = new FWRepo();

        private Dictionary<string, BOTable> xu = new Dictionary<string, BOTable>();

        private Dictionary<string, cRuleNewCase> xv = new Dictionary<string, cRuleNewCase>();

        private Dictionary<string, bool> xw = new Dictionary<string, bool>();

        private Dictionary<string, bool> xx = new Dictionary<string, bool>();

        private ESStdAutoIdRepo xy = new ESStdAutoIdRepo();

        private ba xz = new ba();
        /// <summary>
        /// Picture helper that SaveWordTmpData uses through bxj and ChangePic2LinkIn uses through
        /// byn.
        /// </summary>
        private ESCasePic ya = new ESCasePic();

        public bool NeedInsertSyncQueue = true;

        public string CreateBySubServerNo = "";
    }
