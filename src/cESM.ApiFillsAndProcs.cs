/*
 * Copies query results into cached local tables, groups their rows under generated keys, and
 * drives web API reads and writes one group at a time; it also copies picture or link rows and
 * stops or deletes process instances inside a transaction. abe loads the source recordset through
 * abk, looks up the reader or writer rule, and asks abg to split the rows into request groups. It
 * then calls daq and dar per group, and abf can write a response body back into the destination
 * tables between those two calls. abl does the same grouping for new-case rules, with extra filler
 * columns. DeleteProc resets shared cached state through abn, abo and abp before walking work
 * items with abm, and commits only when no caller transaction was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;    // 数据库
using ESBasic;

    /// <summary>
    /// 公共服务/节点
    /// </summary>
    public partial class cESM : BaseDBOperator
    {
        /// <summary>
        /// 填充表到本地数据库表
        /// </summary>
        internal void abe(ObraVan.IESRecordset rs, string filldDbTableName, bool bRequest, string request, Enum_DataIn dataIn = Enum_DataIn.eDataInLocalDB)
        {
            // The same name serves as the local table name, the key for the rule lookup and the
            // fill target passed to abf.
            string array = filldDbTableName;
            BOTable table = null;
            // With a null rs no table is built, so dictionary2 stays empty and only the
            // single-request path below can run; with bRequest false that path makes no daq or dar
            // call at all.
            if (rs != null)
            {
                table = this.abk(array, rs);
            }
            string crns = "";
            string readData = "";
            // dictionary is passed by ref to daq and then to dar, so what the read leaves in it
            // reaches the write; the same instance carries over between loop iterations unless it
            // is reset.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string url;
            ESRuleApi_FillManner eSRuleApi_FillManner;
            bool dsteq;
            ESWebApi eSWebApi;
            // bRequest picks the repository that supplies the fill manner, the distinct flag, the
            // web API destination and the spec string; both repositories look the rule up by the
            // table name.
            if (bRequest)
            {
                cRuleWebApiReaderRepo cRuleWebApiReaderRepo = new cRuleWebApiReaderRepo();
                cRuleWebApiReaderRepo.Connect(this.m_oConnState, "", "");
                cRuleWebApiReader oneById = cRuleWebApiReaderRepo.GetOne(filldDbTableName, true);
                eSRuleApi_FillManner = oneById.FillMannerReq;
                dsteq = oneById.IsDistinctFromSelf;
                eSWebApi = oneById.WebApiDest;
                url = oneById.gui;
            }
            else
            {
                cRuleWebApiWriterRepo cRuleWebApiWriterRepo = new cRuleWebApiWriterRepo();
                cRuleWebApiWriterRepo.Connect(this.m_oConnState, "", "");
                cRuleWebApiWriter oneById2 = cRuleWebApiWriterRepo.GetOne(filldDbTableName, true);
                eSRuleApi_FillManner = oneById2.FillManner;
                dsteq = oneById2.DistinctFromSelf;
                eSWebApi = oneById2.WebApiDest;
                url = oneById2.RuleSpec;
            }
            ESWebApiRepo eSWebApiRepo = new ESWebApiRepo();
            eSWebApiRepo.Connect(this.st, "", "");
            // dat is called once with the destination and yc before any daq or dar call on this
            // repository.
            eSWebApiRepo.dat(eSWebApi, this.yc);
            // Maps each generated group name to its bc; abg fills it, and each value's aem becomes
            // the request key passed to daq.
            Dictionary<string, cESM.bc> dictionary2 = new Dictionary<string, cESM.bc>();
            if (table != null)
            {
                this.abg(eSRuleApi_FillManner, array, ref dictionary2, table, dsteq, eSWebApi);
            }
            // No groups means there was no source table or the grouping produced no rows; then a
            // single read and write with an empty request key happen, and only in request mode.
            if (dictionary2.Count == 0)
            {
                if (bRequest)
                {
                    if (!eSWebApiRepo.daq("", eSWebApi, this.yc, ref readData, ref crns, ref dictionary))
                    {
                        base.ThrowError(eSWebApiRepo.ErrInfo);
                    }
                    if (!eSWebApiRepo.dar(readData, crns, dictionary, eSWebApi, request))
                    {
                        base.ThrowError(eSWebApiRepo.ErrInfo);
                    }
                }
            }
            else
            {
                // One read and write round per group; each failed call goes through ThrowError, so
                // later groups are reached only if that call returns.
                using (Dictionary<string, cESM.bc>.ValueCollection.Enumerator enumerator = dictionary2.Values.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        cESM.bc current = enumerator.Current;
                        string request2 = current.aem;
                        if (!eSWebApiRepo.daq(request2, eSWebApi, this.yc, ref readData, ref crns, ref dictionary))//读
                        {
                            base.ThrowError(eSWebApiRepo.ErrInfo);
                        }
                        // When the spec contains the web API body variable, abf pushes the
                        // response just read into the destination tables; if it updated a row,
                        // dictionary is set to null and daq runs again with the same group key,
                        // and dar then uses the result of that second read.
                        if (url.Contains(cRuleBase.cst_SysVar_WebApiBody) && this.abf(url, dsteq, crns, request2, eSRuleApi_FillManner, dataIn, array))
                        {
                            dictionary = null;
                            if (!eSWebApiRepo.daq(request2, eSWebApi, this.yc, ref readData, ref crns, ref dictionary))
                            {
                                base.ThrowError(eSWebApiRepo.ErrInfo);
                            }
                        }
                        // dar gets the outer request argument, not the group key; only daq uses
                        // request2.
                        if (!eSWebApiRepo.dar(readData, crns, dictionary, eSWebApi, request))//写
                        {
                            base.ThrowError(eSWebApiRepo.ErrInfo);
                        }
                    }
                }
            }
        }
        private bool abf(string spec, bool dsteq, string response, string kkVal, ESRuleApi_FillManner frs, Enum_DataIn dataIn, string filldDbTableName)
        {
            bool result = false;
            bool result2;
            try
            {
                // A null or empty response leaves nothing to substitute, so false is returned and
                // no query runs.
                if (string.IsNullOrEmpty(response))
                {
                    result2 = result;
                }
                else
                {
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
                    // Only eSelf entries count. Per destination key "T" plus table id, fields
                    // whose expression uses the body variable go into dictionary and the rest into
                    // dictionary2, each as a comma list of "F" plus field id. Example: (table 7,
                    // field 3, body expression) and (table 7, field 4, plain) give
                    // dictionary["T7"]="F3" and dictionary2["T7"]="F4".
                    foreach (CESType_RuleFillApi_Req current in frs)
                    {
                        if (current.TabType == Enum_RuleFillRtTabType.eSelf)
                        {
                            string key = "T" + current.WebApiApiTIdDest;
                            if (current.Expr.Contains(RulePubFunc.cst_SysVar_WebApiBody))
                            {
                                if (dictionary.ContainsKey(key))
                                {
                                    string flds = dictionary[key];
                                    Pubfunc.f_appItemToList("F" + current.WebApiApiFIdDest, ref flds, ",", false);
                                    dictionary[key] = flds;
                                }
                                else
                                {
                                    dictionary.Add(key, "F" + current.WebApiApiFIdDest);
                                }
                            }
                            else if (dictionary2.ContainsKey(key))
                            {
                                string flds = dictionary2[key];
                                Pubfunc.f_appItemToList("F" + current.WebApiApiFIdDest, ref flds, ",", false);
                                dictionary2[key] = flds;
                            }
                            else
                            {
                                dictionary2.Add(key, "F" + current.WebApiApiFIdDest);
                            }
                        }
                    }
                    // Without any body-driven field there is nothing to update from the response,
                    // so the spec is not run and false is returned.
                    if (dictionary.Count == 0)
                    {
                        result2 = result;
                    }
                    else
                    {
                        // Single quotes are doubled for the SQL literal, and double quotes and
                        // angle brackets become HTML entities before the text is embedded as an
                        // N'...' literal. Example: a'b<c becomes N'a''b&lt;c'.
                        response = response.Replace("'", "''").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
                        spec = spec.Replace(cRuleBase.cst_SysVar_WebApiBody, "N'" + response + "'");
                        string sSQL = "";
                        ObraVan.cESParams cESParams = new ObraVan.cESParams();
                        // aip fills sSQL and cESParams from the substituted spec; its remote flag
                        // is true for every dataIn other than the local database. MakeSql then
                        // combines them for the connection's DBMS type.
                        this.xg.aip(spec, ref sSQL, ref cESParams, false, dataIn != Enum_DataIn.eDataInLocalDB, dsteq, this.m_oDba, Enum_RuleType.eRuleQry);
                        sSQL = SqlHelper.MakeSql(sSQL, cESParams, this.m_oConnState.dbmsType);
                        // abk replaces the fill table contents with this result, so the selects
                        // below read rows built from the response.
                        ObraVan.IESRecordset iESRecordset = this.m_oDba.CommitQuery(sSQL, null, null, true, null, false, false);
                        using (iESRecordset)
                        {
                            this.abk(filldDbTableName, iESRecordset);
                        }
                        // kk in the destination tables holds the group key, so kkVal picks the
                        // current group's row.
                        string sqlSelByKk = "select {0} from {1} where kk='{2}'";
                        string sqlSelByWhere = "select {0} from {1} where {2}";
                        string whereText = "";
                        ObraVan.IESRecordset iESRecordset2 = null;
                        string text = "";
                        string text2 = "update {0} set {1} where kk='{2}'";
                        string sql;
                        foreach (string current2 in dictionary.Keys)
                        {
                            // A destination table is updated only when it has both body-driven and
                            // plain fields; the plain values of the group's row become the match
                            // condition against the fill table.
                            if (dictionary2.ContainsKey(current2))
                            {
                                sql = string.Format(sqlSelByKk, dictionary2[current2], current2, kkVal);
                                iESRecordset = this.yc.ExecQuery(sql, null, null);
                                if (!iESRecordset.eof)
                                {
                                    ObraVan.IESRecordset iESRecordset3 = iESRecordset;
                                    try
                                    {
                                        whereText = "";
                                        cESParams = new ObraVan.cESParams();
                                        // Builds "col=? and col=?" with one bound parameter per
                                        // column of the selected row, so a fill row must equal the
                                        // destination row on every plain field. Example: a row
                                        // with F4='x' gives "F4=?" with x bound.
                                        for (int i = 0; i < iESRecordset.fieldCount; i++)
                                        {
                                            Pubfunc.f_appItemToList(iESRecordset.get_fieldName(i) + "=?", ref whereText, " and ", false);
                                            DBHelper.SetColObject(ref cESParams, iESRecordset.get_fieldName(i), iESRecordset.get_fields(i, System.Reflection.Missing.Value), iESRecordset.get_fieldType(i), false, null, false, -1);
                                        }
                                        // Selects the body-driven fields from the matching fill
                                        // row; only the first row of that result is used.
                                        sql = string.Format(sqlSelByWhere, dictionary[current2], filldDbTableName, whereText);
                                        iESRecordset2 = this.yc.ExecQuery(sql, cESParams, null);
                                        if (!iESRecordset2.eof)
                                        {
                                            ObraVan.IESRecordset iESRecordset4 = iESRecordset2;
                                            try
                                            {
                                                text = "";
                                                cESParams = new ObraVan.cESParams();
                                                // Each body field of the matched row becomes "Fn=?"
                                                // in the SET list, and the update is limited to the
                                                // group's row by kk.
                                                for (int j = 0; j < iESRecordset2.fieldCount; j++)
                                                {
                                                    Pubfunc.f_appItemToList(iESRecordset2.get_fieldName(j) + "=?", ref text, ",", false);
                                                    DBHelper.SetColObject(ref cESParams, iESRecordset2.get_fieldName(j), iESRecordset2.get_fields(j, System.Reflection.Missing.Value), iESRecordset2.get_fieldType(j), false, null, false, -1);
                                                }
                                                sql = string.Format(text2, current2, text, kkVal);
                                                this.yc.ExecSql(ref sql, cESParams, null, false, null);
                                                // true as soon as one table is updated; the
                                                // remaining tables are still processed.
                                                result = true;
                                            }
                                            finally
                                            {
                                                if (iESRecordset4 != null)
                                                {
                                                    ((IDisposable)iESRecordset4).Dispose();
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // iESRecordset3 is the same object as iESRecordset, so
                                        // this disposes the kk query result.
                                        if (iESRecordset3 != null)
                                        {
                                            ((IDisposable)iESRecordset3).Dispose();
                                        }
                                    }
                                }
                            }
                        }
                        result2 = result;
                    }
                }
            }
            catch (Exception ex)
            {
                // The false return is reached only if ThrowError returns.
                base.ThrowError(ex.Message);
                result2 = result;
            }
            return result2;
        }
        private void abg(ESRuleApi_FillManner fillManner, string dest, ref Dictionary<string, cESM.bc> toFillVar, BOTable tbl, bool distinctFromSelf, ESWebApi wep)
        {
            string filAltr;
            string text = "";
            bool bDirect = true;
            string text2;
            Dictionary<int, string> dictionary = new Dictionary<int, string>();
            // Each eSelf entry adds an ifnull equality between a row s1 and the outer row of the
            // table; ifnull maps nulls to empty strings, so two nulls compare equal. Any non-eSelf
            // entry turns bDirect off.
            foreach (CESType_RuleFillApi_Req current in fillManner)
            {
                filAltr = "F" + current.WebApiApiFIdDest;
                if (current.TabType == Enum_RuleFillRtTabType.eSelf)
                {
                    Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", filAltr), ref text, " and ", false);
                }
                else
                {
                    bDirect = false;
                }

                // Column lists are kept per destination table id; the first entry for a table sets
                // the rn marker, 1 for eSelf and 0 otherwise, and later fields are appended.
                // Example: F3 (eSelf) then F4 for table 7 give "kk,1 as rn,F3,F4".
                text2 = "";
                if (dictionary.ContainsKey(current.WebApiApiTIdDest))
                {
                    text2 = dictionary[current.WebApiApiTIdDest];
                    Pubfunc.f_appItemToList(filAltr, ref text2, ",", false);
                    dictionary[current.WebApiApiTIdDest] = text2;
                }
                else
                {
                    if (current.TabType == Enum_RuleFillRtTabType.eSelf)
                    {
                        text2 = "kk,1 as rn," + filAltr;//1放在kk后面，
                    }
                    else
                    {
                        text2 = "kk,0 as rn," + filAltr;
                    }
                    dictionary.Add(current.WebApiApiTIdDest, text2);
                }

            }

            Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
            string text3 = "";
            string rn = "";
            cESM.bc value = null;
            int num2 = 0;
            string text4;
            // With no eSelf entry every row gets the same generated kk, so the whole table forms a
            // single group.
            if (string.IsNullOrEmpty(text))
            {
                rn = Pubfunc.GetRndName() + num2.ToString();
                text3 = "update " + dest + " set kk='" + rn + "'";
                this.yc.ExecSql(ref text3, null, null, false, null);
                dictionary2.Add("1", rn);
            }
            else
            {
                // If all entries are eSelf, each row's kk becomes its own row id, one group per
                // row; otherwise kk becomes the smallest row id among rows that agree on all eSelf
                // fields. Example: rows 1, 2, 3 with F3 values a, a, b get kk 1, 1, 3.
                if (bDirect)
                {
                    text3 = "update @t set kk=_ROWID_";
                    text3 = text3.Replace("@t", dest);
                    this.yc.ExecSql(ref text3, null, null, false, null);
                }
                else
                {
                    text3 = "update @t set kk=(select min(_ROWID_) from @t s1 where " + text + ")";
                    text3 = text3.Replace("@t", dest);
                    this.yc.ExecSql(ref text3, null, null, false, null);
                }
            }
            // Walks every row and maps each distinct kk to a new name, GetRndName plus a running
            // counter from 1. It registers a bc for that name in toFillVar and rewrites the row's
            // kk to the name, so rows that share kk share one name and one request.
            text3 = "select kk as a,_ROWID_ as b";
            text3 = text3 + " from " + dest;
            ObraVan.IESRecordset iESRecordset = this.yc.ExecQuery(text3, null, null);
            using (iESRecordset)
            {
                while (!iESRecordset.eof)
                {
                    text4 = iESRecordset.get_fieldsText(0, null);
                    if (dictionary2.ContainsKey(text4))
                    {
                        rn = dictionary2[text4];
                        if (!toFillVar.ContainsKey(rn))
                        {
                            value = new cESM.bc();
                            value.aem = rn;
                            toFillVar.Add(rn, value);
                        }
                    }
                    else
                    {
                        num2++;
                        rn = Pubfunc.GetRndName() + num2.ToString();
                        dictionary2.Add(text4, rn);
                        value = new cESM.bc();
                        value.aem = rn;
                        {
                            toFillVar.Add(rn, value);
                        }
                    }
                    // The row is addressed by the row id read as column b.
                    text3 = "update " + dest + " set kk='" + rn + "' where rowid=" + iESRecordset.get_fieldsInt(1, 0);
                    this.yc.ExecSql(ref text3, null, null, false, null);
                    iESRecordset.MoveNext();
                }
            }
            // Copies the grouped rows into each table T plus id. Removing "1 as" and "0 as" turns
            // the select list into the insert column list, so "kk,1 as rn,F3" inserts kk, the
            // constant rn and F3 into (kk, rn,F3).
            foreach (int current2 in dictionary.Keys)
            {
                text2 = dictionary[current2];
                text2 = text2.Replace("1 as", "");
                text2 = text2.Replace("0 as", "");
                text3 = "insert into T" + current2 + "(" + text2 + ")";
                // Rows are deduplicated unless the table is a listed request table whose type is
                // not eSelf and distinctFromSelf is false; ordering by rcId then row id keeps the
                // source order.
                if (wep.RequestTabs != null
                    && wep.RequestTabs.ContainsId(current2)
                    && wep.RequestTabs.ItemById(current2).TabType != Enum_RuleFillRtTabType.eSelf  )
                {
                    text3 = text3 + " select " + (distinctFromSelf ? "distinct " : "") + dictionary[current2] + " from " + dest + " order by rcId, _ROWID_";
                }
                else
                {
                    text3 = text3 + " select distinct " + dictionary[current2] + " from " + dest + " order by rcId, _ROWID_";
                }
                this.yc.ExecSql(ref text3, null, null, false, null);
            }
        }

        /// <summary>
        /// Finds the stored path of the named picture under kk and returns Pubfunc.MD5_File of that
        /// path; quotes are doubled and nulls read as empty. If no row is found or anything throws,
        /// fileName is returned unchanged.
        /// </summary>
        private string abh(string kk, string fileName)
        {
            try
            {
                string text2 = string.Format("select path from case_pic where kk='{0}' and name='{1}' limit 1", (kk ?? "").Replace("'", "''"), (fileName ?? "").Replace("'", "''"));
                ObraVan.IESRecordset iESRecordset = this.yc.ExecQuery(text2, null, null);
                using (iESRecordset)
                {
                    if (!iESRecordset.eof)
                    {
                        return Pubfunc.MD5_File(iESRecordset.get_fieldsText(0, null), true);
                    }
                }
            }
            catch
            {
            }
            return fileName;
        }

        private void abi(CESEnum_PicOrLink picOrLink, string name, ref string newNo, string src, string path, string srcKk, string newKk, int sh, int rtfId, int row, int col, bool bOption = false, string fileNameToSave = "")
        {
            // An empty key is replaced by GetRndName plus the first four characters of a random
            // number; this key only marks the temporary copy deleted at the end.
            if (string.IsNullOrEmpty(newKk))
            {
                newKk = Pubfunc.GetRndName() + new Random().Next().ToString().Substring(0, 4);
            }
            string text = "";
            ObraVan.cESParams cESParams;
            if (picOrLink == CESEnum_PicOrLink.ePic)
            {
                // The new number comes from the picture id sequence; the copy takes rtfId, sh, row
                // and col from the arguments and keeps state, name, type, path, w and h from the
                // source row.
                newNo = DBHelper.GetSysId_s(this.m_oDba, CESEnum_SysId.SysIdPicNo, 1);
                text = "insert into case_pic (kk,no,state,name,type,path,rtfId,sh,r,c,w,h)";
                text += " select '{0}','{1}',state,name,type,path,{2},{3},{4},{5},w,h from case_pic where kk='{6}' and name='{7}'";
                string format = text;
                object[] array = new object[8];
                array[0] = newKk;
                array[1] = newNo;
                array[2] = rtfId;
                array[3] = sh;
                array[4] = row;
                array[5] = col;
                array[6] = (srcKk ?? "").Replace("'", "''");
                array[7] = (name ?? "").Replace("'", "''");
                text = string.Format(format, array);
            }
            else if (picOrLink == CESEnum_PicOrLink.eLink)
            {
                // Links take their number from the link id sequence, match the given name against
                // name, fileName or display, and also copy display, fileName, rn and cn.
                newNo = DBHelper.GetSysId_s(this.m_oDba, CESEnum_SysId.SysIdLinkNo, 1);
                text = "insert into case_link (kk,no,state,name,type,path,rtfId,sh,r,c,display,fileName,rn,cn)";
                text += " select '{0}','{1}',state,name,type,path,{2},{3},{4},{5},display,fileName,rn,cn from case_link where kk='{6}' and (name='{7}' or fileName = '{7}' or display='{7}')";
                string format = text;
                object[] array = new object[8];
                array[0] = newKk;
                array[1] = newNo;
                array[2] = rtfId;
                array[3] = sh;
                array[4] = row;
                array[5] = col;
                array[6] = (srcKk ?? "").Replace("'", "''");
                array[7] = (name ?? "").Replace("'", "''");
                text = string.Format(format, array);
            }
            // The suffix extends the where clause of either insert, so at most one source row that
            // has a path is copied.
            text += " and path is not null limit 1";
            cESParams = new ObraVan.cESParams();
            // The insert is committed before the count query, and the delete later is committed as
            // well.
            this.yc.ExecSql(ref text, cESParams, null, false, null);
            this.yc.CommitTrans();
            string tablename;
            if (picOrLink == CESEnum_PicOrLink.ePic)
            {
                tablename = "case_pic";
            }
            else
            {
                tablename = "case_link";
            }
            text = "select count(*) from {0} where kk='{1}'";
            text = string.Format(text, tablename, newKk);
            ObraVan.IESRecordset iESRecordset = this.yc.ExecQuery(text, cESParams, null);
            using (iESRecordset)
            {
                // A zero count means the insert copied nothing, and bxz receives the original
                // name, source key and position; otherwise bxj gets the temporary key, src, path
                // and aam(src).
                if (iESRecordset.get_fieldsInt(0, 0) == 0)
                {
                    //没有重复文件
                    ya.bxz(picOrLink, ref newNo, name, src, fileNameToSave, srcKk, false, path, sh, rtfId, row, col, 1);
                }
                else
                {
                    ya.bxj(picOrLink, newKk, src, path, "*", aam(src), true, false, false);
                }
            }
            // The temporary rows under newKk are removed after either branch.
            text = "delete from {0} where kk='{1}'";
            text = string.Format(text, tablename, newKk);
            this.yc.ExecSql(ref text, cESParams, null, false, null);
            this.yc.CommitTrans();
        }

        /// <summary>
        /// Turns a header field's start cell Rf/Cf and 1-based indexes into the target cell. byRow
        /// moves down by index-1, byCol moves right by index-1, simple keeps the header cell.
        /// Example: Rf=3, Cf=2, index 4 gives row 6, col 2 for byRow and row 3, col 5 for byCol.
        /// </summary>
        private void abj(CESEnum_TabStyle style, ESRtField field, int index, int index2, ref int row, ref int col)
        {
            //field为表头 
            switch (style)
            {
                case CESEnum_TabStyle.byRow:
                    row = field.Rf + index - 1;
                    col = field.Cf;
                    break;
                case CESEnum_TabStyle.byCol:
                    row = field.Rf;
                    col = field.Cf + index - 1;
                    break;
                case CESEnum_TabStyle.simple:
                    row = field.Rf;
                    col = field.Cf;
                    break;
                case CESEnum_TabStyle.cross:
                    // For cross tables HeadMark 0 moves on both axes, index for rows and index2
                    // for columns; 1 moves only the row and 2 only the column; any other mark
                    // leaves row and col as passed in.
                    switch (field.HeadMark)
                    {
                        case 0:
                            row = field.Rf + index - 1;
                            col = field.Cf + index2 - 1;
                            break;
                        case 1:
                            row = field.Rf + index - 1;
                            col = field.Cf;
                            break;
                        case 2:
                            row = field.Rf;
                            col = field.Cf + index - 1;
                            break;
                    }
                    break;
            }
        }
        /// <summary>
        /// Returns the BOTable cached in xu under tableQuery. On first use it builds the table with
        /// xf.dco, joins it to yc through JoinTrans, adds a string kk and an integer RcId field,
        /// and throws ESProgException with the table's error text if Create fails. abp clears this
        /// cache.
        /// </summary>
        internal BOTable abk(string tableQuery, ObraVan.IESRecordset rs)
        {
            BOTable bOTable = null;
            if (!xu.ContainsKey(tableQuery))
            {
                bOTable = xf.dco(tableQuery, rs);
                bOTable.JoinTrans(this.yc);
                bOTable.AddField("kk", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                bOTable.AddField("RcId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, true, true, true, "", false, false);
                if (!bOTable.Create(true, -1))
                {
                    throw new ESProgException(bOTable.ErrDescription);
                }
                this.xu.Add(tableQuery, bOTable);
            }
            else
            {
                bOTable = this.xu[tableQuery];
            }
            // Delete runs on both the new and the cached path before loading; an rs with no rows
            // leaves the table as Delete left it.
            bOTable.Delete(true, 0, -1);
            if (!rs.eof)
            {
                LocalDB.RsToLocalDB(rs, tableQuery, this.yc);
            }
            return bOTable;
        }
        /// <summary>
        /// Same grouping as abg, applied to a new-case rule: simple-style fields form the match
        /// condition, column lists are keyed by RttId, and each bc also carries the filler id and
        /// name or the rcId.
        /// </summary>
        private void abl(cRuleNewCase rule, string src, int rcId, ref Dictionary<string, cESM.bc> toFillSqlFlds, BOTable bo)
        {
            string filAltr;
            string text = "";

            bool bDirect = true;
            string text2;

            // Filler id column is _fillerid when the table has it, otherwise fillerid.
            string filAltr2 = "_fillerid";
            if (!bo.Flds.ContainsKey("_fillerid"))
            {
                filAltr2 = "fillerid";
            }
            Dictionary<int, string> dictionary = new Dictionary<int, string>();
            foreach (CESType_URuleFillRt current in rule.FillManner)
            {
                filAltr = "F" + current.RtfIdDest;
                if (current.Style == CESEnum_TabStyle.simple)
                {
                    Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", filAltr), ref text, " and ", false);
                }
                else
                {
                    bDirect = false;
                }
                text2 = "";
                if (dictionary.ContainsKey(current.RttId))
                {
                    text2 = dictionary[current.RttId];
                    Pubfunc.f_appItemToList(filAltr, ref text2, ",", false);
                    dictionary[current.RttId] = text2;
                }
                else
                {
                    if (current.Style == CESEnum_TabStyle.simple)
                    {
                        text2 = "kk,1 as rn," + filAltr;//1放在kk后面，
                    }
                    else
                    {
                        text2 = "kk,0 as rn," + filAltr;
                    }
                    dictionary.Add(current.RttId, text2);
                }

            }
            // Each simple table in xi without a fill entry still gets "kk,1 as rn", so it receives
            // one row per group with no data fields.
            foreach (ESRtTable current2 in this.xi)
            {
                if (current2.Style == CESEnum_TabStyle.simple && !dictionary.ContainsKey(current2.Id) && !dictionary.ContainsKey(current2.Id))
                {
                    dictionary.Add(current2.Id, "kk,1 as rn");
                }
            }
            // Filler columns are used only when FillerType is 1 and FillerRtfId is set.
            bool fillUserTab = rule.FillerType == 1 && rule.FillerRtfId != 0;
            if (!bDirect)
            {
                // In grouped mode the filler name joins the match condition, so rows with
                // different filler names never share a group.
                if (fillUserTab)
                {
                    Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", "_fillername"), ref text, " and ", false);
                }
            }
            Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
            string text3 = "";
            string rn = "";
            cESM.bc value = null;
            int num2 = 0;
            string text4;
            if (string.IsNullOrEmpty(text))
            {
                rn = Pubfunc.GetRndName() + num2.ToString();
                text3 = "update " + src + " set kk='" + rn + "'";
                this.yc.ExecSql(ref text3, null, null, false, null);
                dictionary2.Add("1", rn);
            }
            else
            {
                if (bDirect)
                {
                    text3 = "update @t set kk=_ROWID_";
                    text3 = text3.Replace("@t", src);
                    this.yc.ExecSql(ref text3, null, null, false, null);
                }
                else
                {
                    text3 = "update @t set kk=(select min(_ROWID_) from @t s1 where " + text + ")";
                    text3 = text3.Replace("@t", src);
                    this.yc.ExecSql(ref text3, null, null, false, null);
                }
            }
            text3 = "select kk as a,_ROWID_ as b";
            // With filler columns the query also returns the filler name as c and the filler id as
            // d, read below as columns 2 and 3.
            if (fillUserTab)
            {
                text3 = text3 + ",_fillername as c";

                text3 = text3 + ",";
                text3 = text3 + filAltr2;
                text3 = text3 + " as d";

            }
            text3 = text3 + " from " + src;
            ObraVan.IESRecordset iESRecordset = this.yc.ExecQuery(text3, null, null);
            using (iESRecordset)
            {
                while (!iESRecordset.eof)
                {
                    text4 = iESRecordset.get_fieldsText(0, null);
                    if (dictionary2.ContainsKey(text4))
                    {
                        rn = dictionary2[text4];
                        if (!toFillSqlFlds.ContainsKey(rn))
                        {
                            value = new cESM.bc();
                            value.aem = rn;
                            if (fillUserTab)
                            {
                                toFillSqlFlds[rn].aeq = iESRecordset.get_fieldsInt(3, 0);
                                toFillSqlFlds[rn].aer = iESRecordset.get_fieldsText(2, null);
                            }
                            else
                            {
                                toFillSqlFlds[rn].aeq = rcId;
                            }
                            toFillSqlFlds.Add(rn, value);
                        }
                    }
                    else
                    {
                        num2++;
                        rn = Pubfunc.GetRndName() + num2.ToString();
                        dictionary2.Add(text4, rn);
                        value = new cESM.bc();
                        value.aem = rn;
                        // aeq takes the filler id and aer the filler name; without filler columns
                        // aeq is the rcId argument.
                        if (fillUserTab)
                        {
                            value.aeq = iESRecordset.get_fieldsInt(3, 0);
                            value.aer = iESRecordset.get_fieldsText(2, null);
                        }
                        else
                        {
                            value.aeq = rcId;
                        }
                        {
                            toFillSqlFlds.Add(rn, value);
                        }
                    }
                    text3 = "update " + src + " set kk='" + rn + "' where rowid=" + iESRecordset.get_fieldsInt(1, 0);
                    this.yc.ExecSql(ref text3, null, null, false, null);
                    iESRecordset.MoveNext();
                }
            }
            foreach (int current2 in dictionary.Keys)//拷贝数据
            {
                text2 = dictionary[current2];
                text2 = text2.Replace("1 as", "");
                text2 = text2.Replace("0 as", "");
                text3 = "insert into T" + current2 + "(" + text2 + ")";
                // Deduplicated unless the table is in xi with a non-simple style and
                // DistinctFromSelf is false.
                if (this.xi.ContainsId(current2) && this.xi.ItemById(current2).Style != CESEnum_TabStyle.simple)
                {
                    text3 = text3 + " select " + (rule.DistinctFromSelf ? "distinct " : "") + dictionary[current2] + " from " + src + " order by rcId, _ROWID_";
                }
                else
                {
                    text3 = text3 + " select distinct " + dictionary[current2] + " from " + src + " order by rcId, _ROWID_";
                }
                this.yc.ExecSql(ref text3, null, null, false, null);
            }
        }


        public bool StopProc(string rcIds)
        {
            // grs expands rcIds into pns, which goes to xl.StopProc; the sync entries below still
            // use the original comma list in rcIds.
            string pns = rcIds;
            cWorkItemRepo cWorkItemRepo = new cWorkItemRepo();
            cWorkItemRepo.JoinTrans(this);
            cWorkItemRepo.grs(rcIds, ref pns);
            bool bTrans = false;
            ClearErr();
            bool result;
            
            try
            {
                // The bTrans flag set here is passed to CommitTrans and to EndTrans in finally,
                // which runs on both success and failure.
                this.BeginTrans(ref bTrans);
                string procDesc = "";
                if (!this.xl.StopProc(pns, ref procDesc))
                {
                    this.ThrowError(this.xl.ErrInfo);
                }
                string[] rcs = rcIds.Split(new char[]
				{
					','
				});
                string[] array = rcs;
                for (int i = 0; i < array.Length; i++)
                {
                    string rcId = array[i];
                    // One StopProc sync entry per comma-separated id.
                    this.adj(CESEnum_SyncQueueOp.StopProc, this.st.db, "", rcId, "", "", "", false, 0, "");
                }
                string msg = "";
                string text = "";
                msg = this.GetErrMsg(35549, new string[0]);
                // The log entry pairs message 35549 with the description returned by xl.StopProc.
                text = msg + ":" + procDesc;
                DBHelper.LogAction(this.m_oDba, this.m_oConnState, msg, text, "", "", "", CESEnum_LogType.UserOperation);
                bool flag = this.CommitTrans(ref bTrans);
                if (flag)
                {
                    // adm is called only after a successful commit.
                    this.adm("", procDesc, procDesc);
                }
                result = flag;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception in the try becomes an error through SetErr and a false result.
                this.SetErr("Error in cESM.StopProc: " + ex.Message, CESEnum_ErrType.Customed, "");
                result = false;
                return result;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }
        /// <summary>
        /// 删除流程实例
        /// </summary>
        public bool DeleteProc(string rcId, ref string delWiIds, ref cSaveResult saveResult, bool inTrans = false, string ruleName = "")
        {
            // grs and then grt expand the id list, each writing its result back into pns.
            string pns = rcId;
            cWorkItemRepo cWorkItemRepo = new cWorkItemRepo();
            cWorkItemRepo.JoinTrans(this);
            cWorkItemRepo.grs(rcId, ref pns);
            cWorkItemRepo.grt(pns, ref pns);
            // Without a caller transaction, abn, abo and abp reset cached state before the work
            // starts; inside a caller's transaction that state is left as it is.
            if (!inTrans)
            {
                this.abn();
            }
            bool bTrans = false;
            this.ClearErr();
            if (!inTrans)
            {
                this.abo();
                this.abp();
            }

            bool result;

            int i; cRepCaseRepo cRepCaseRepo; Dictionary<string, string> rcs; string tablename; string src;
            bool flag2;
            bool flag3;
            try
            {
                this.BeginTrans(ref bTrans);
                string[] array = pns.Split(new char[]
				{
					','
				});
                         
              for (i = array.Length - 1; i >= 0; i--)//倒序处理多个工单，实现逐个删除的效果
                {
                    this.abm(array[i], ref delWiIds, ref saveResult);
                }
                // delWiIds collects ids from every abm call, and abv receives the full list.
                this.abv(delWiIds, this.m_oDba);
                cRepCaseRepo = new cRepCaseRepo();
                cRepCaseRepo.JoinTrans(this);
                rcs = cRepCaseRepo.GetRcDesc(pns);
                tablename = "";
                src = "";
                foreach (KeyValuePair<string, string> current in rcs)
                {
                    // Each GetRcDesc key is split at '_': part 0 is logged as the table name and
                    // part 1 as src, and the value is the description. A given ruleName is added
                    // in parentheses through message 53142.
                    tablename = current.Key.Split(new char[]
					{
						'_'
					})[0];
                    src = current.Key.Split(new char[]
					{
						'_'
					})[1];
                    IDBAccessor iDBAccessor = this.m_oDba;
                    CESTypeConnState cESTypeConnState = this.m_oConnState;
                    DBHelper.LogAction(iDBAccessor, cESTypeConnState, em.gcb(53134) + ((!string.IsNullOrEmpty(ruleName)) ? string.Format("({0})", em.gbz(53142, new string[]
					{
						ruleName
					})) : ""), em.gcb(53134) + ":" + current.Value, src, tablename, "", CESEnum_LogType.UserOperation);
                }
                // Inside a caller's transaction it returns true right after logging, with no sync
                // entry, abr, bxa or commit here; EndTrans still runs in finally.
                if (inTrans)
                {
                    flag2 = true;
                    return flag2;
                }
                // One DelProc sync entry for the rcId argument as passed, not for each expanded
                // id.
                this.adj(CESEnum_SyncQueueOp.DelProc, this.st.db, "", rcId, "", "", "", false, 0, "");
                this.abr(this.xj);
                ya.bxa(pns, false, "", CESEnum_PicOrLink.none);
                bool flag = this.CommitTrans(ref bTrans);
                // The follow-up calls and the notify message run only after a successful commit;
                // adm also needs acg() to be true.
                if (flag)
                {
                    ya.byi();
                    ya.bxd();
                    cIMA.SendMsgNotify(this.st, CESEnum_IMesop.esopDelWi);
                    if (this.acg())
                    {
                        this.adm("", delWiIds);
                    }
                }
                flag3 = flag;
                return flag3;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.DeleteProc: " + ex.Message, CESEnum_ErrType.Customed, "");
                result = false;
                return result;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }
        /// <summary>
        /// Handles the work items of one instance, adding the processed ids to delWiIds through aco
        /// and abt.
        /// </summary>
        private void abm(string rcId, ref string delWiIds, ref cSaveResult saveResult)
        {
            string src = "";
            cWorkItemRepo cWorkItemRepo = new cWorkItemRepo();
            cWorkItemRepo.JoinTrans(this);
            cWorkItems cWorkItems = new cWorkItems();
            cWorkItemRepo.grr(rcId, ref src, ref cWorkItems);
            // An instance with no work items is skipped.
            if (cWorkItems.Count == 0)
            {
                return;
            }
            this.aam(src);
            cWorkItem cWorkItem;
            // A single unfinished item with First above 0 goes to aco alone and nothing else is
            // done.
            if (cWorkItems.Count == 1)
            {
                cWorkItem = cWorkItems.Item(0);
                if (cWorkItem.State != CESEnum_wiState.wiState_Com && cWorkItem.First > 0)
                {
                    this.aco(cWorkItem, ref delWiIds);
                    return;
                }
            }
            // The comma list is split again at once, so wiids keeps the order of cWorkItems.
            string cwi = "";
            for (int i = 0; i < cWorkItems.Count; i++)
            {
                Pubfunc.f_appItemToList(cWorkItems.Item(i).WiId, ref cwi, ",", false);
            }
            string wiIdList = cwi;
            char[] separator = new char[]
			{
				','
			};
            string[] wiids = wiIdList.Split(separator);
            cWorkItem = null;
            string anz = "";
            for (int j = 0; j < wiids.Length; j++)
            {
                // Ids already in delWiIds are skipped, so items handled for an earlier instance
                // are not processed twice.
                if (!ObraVan.Pubfunc.f_itemExists(wiids[j], delWiIds, ","))
                {
                    if (cWorkItems.ContainsKey(wiids[j]))
                    {
                        cWorkItem = cWorkItems.Item(wiids[j]);
                        // A parallel item in last place is passed to abt if completed, raises
                        // error 35544 if open or saved, and is then reset to First=1 and the
                        // waiting state before going to aco.
                        if (cWorkItem.WiType == CESEnum_wiType.ParallelWi && j == wiids.Length - 1)
                        {
                            if (cWorkItem.State == CESEnum_wiState.wiState_Com)
                            {
                                this.abt(cWorkItem.WiId, ref delWiIds, ref anz, ref cWorkItems, ref saveResult, true, false, false, "");
                            }
                            else if (cWorkItem.State == CESEnum_wiState.wiState_Open || cWorkItem.State1 == CESEnum_wiState1.wiState_Save)
                            {
                                this.ThrowError(35544, new string[0]);
                            }
                            cWorkItem.First = 1;
                            cWorkItem.State = CESEnum_wiState.wiState_Wait;
                            this.aco(cWorkItem, ref delWiIds);
                        }
                        else
                        {
                            // Other items are processed only when completed: abt first, then aco
                            // if First is not 0.
                            if (cWorkItem.State == CESEnum_wiState.wiState_Com)
                            {
                                this.abt(cWorkItem.WiId, ref delWiIds, ref anz, ref cWorkItems, ref saveResult, true, false, false, "");
                                if (cWorkItem.First != 0)
                                {
                                    this.aco(cWorkItem, ref delWiIds);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calls ya.bxf and clears xj and calls xz.aef only when it returns true; DeleteProc
        /// ignores the result.
        /// </summary>
        private bool abn()
        {
            bool result = ya.bxf();
            if (result)
            {
                this.xj.Clear();
                this.xz.aef();
            }
            return result;
        }
        /// <summary>
        /// Clears xj, xh, xd and xk, calls xl.gin, resets xn through abq, calls xz.aef and clears
        /// xl.ghr, in that order.
        /// </summary>
        private void abo()
        {
            this.xj.Clear();
            this.xh.Clear();
            this.xd.Clear();
            this.xk.Clear();
            this.xl.gin();
            this.abq();
            this.xz.aef();
            this.xl.ghr.Clear();
        }
        /// <summary>
        /// Clearing xu drops the tables cached by abk, so the next abk call builds its table again.
        /// </summary>
        private void abp()
        {
            this.xu.Clear();
            this.xv.Clear();
            this.xw.Clear();
            this.xx.Clear();
        }

        /// <summary>
        /// Sets xn back to esopNone; abo calls this as part of its reset.
        /// </summary>
        private void abq()
        {
            this.xn = CESEnum_IMesop.esopNone;
        }
    }
