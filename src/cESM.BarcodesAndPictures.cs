/*
 * Reads fingerprint templates, generates barcode and QR images for case cells, hashes bound field
 * values, and places or removes pictures in a case's cells. Barcode generation starts in
 * CreBarcode, which splits the table and field spec and calls CreBarcode_forOneFld for each table.
 * That helper builds a kk-filtered join of the barcode field and its bound fields and hands the
 * rows to MakeBarCodePics. MakeBarCodePics and InsertPicToLocalDB share one per-row sequence: map
 * rn and cn to a sheet cell with getRCFromRRCC, delete the case_pic rows at that cell, update the
 * case table cell with mark 1, and stage a new picture row. All staged rows are written with one
 * Add2DB after the loop. Most public methods call ClearErr, catch exceptions into SetErr and
 * return false or an empty string, while the private helpers and GetSignFldsValues let exceptions
 * reach their caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ObraVan;
using Newtonsoft.Json;

/// <summary>
///ESMedia 的摘要说明
/// </summary>
public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Fills fpTemplates and showContents with comma-joined values only when f.FpTmpSource is 1;
    /// any other source returns false at once, before ClearErr runs. The first query resolves the
    /// real table and column names of the template field and the show field. The second query reads
    /// every row whose template column is not ''. Both ref strings are appended to rather than
    /// reset, so any text already in them stays at the front.
    /// </summary>
    public bool GetFpTmpFromCase(ESRtField f, ref string showContents, ref string fpTemplates)
    {
        if (f.FpTmpSource != 1)
            return false;

        this.ClearErr();

        string strSQL = "";

        cESParams parameters = new cESParams();

        IESRecordset rs = null;

        try
        {
            //先取指纹模板所在的表与字段，再取显示字段
            strSQL = "select tabRealName,fldRealName,baseType from ES_v_DataField where fldId in (?,?)";
            DBHelper.SetCol(ref parameters, "id1", f.FpTmpFldId, ESDataTypes.Int, false, null);
            DBHelper.SetCol(ref parameters, "id1", f.ShowFld, ESDataTypes.Int, false, null);
            rs = m_oDba.ExecQuery(strSQL,parameters,null);
            // No row means neither field id resolved; this returns true with both ref strings
            // untouched, the same result as a successful read of no rows.
            if (rs.eof)
            {
                return true;//错误：不存在对应数据
            }
            string t1_FpTmpTabRealName = "";
            string t1_FpTmpFldRealName = "";
            string t1_ShowFldRealName = "";
            while (!rs.eof)
            {
                // Rows are told apart by base type: the row with BaseType 11 supplies the template
                // table and column, and any other row supplies the show column. With several
                // non-template rows, the last one read wins.
                if (rs.get_fieldsInt("BaseType") == 11)//是指纹字段，记下指纹表名与指纹字段名
                {
                    t1_FpTmpTabRealName = rs.get_fieldsText("tabRealName");
                    t1_FpTmpFldRealName = rs.get_fieldsText("fldRealName");
                }
                else//不是指纹字段
                {
                    t1_ShowFldRealName = rs.get_fieldsText("fldRealName");
                }
                rs.MoveNext();
            }
            // Without a template table or column there is nothing to query, so this is the one
            // lookup outcome reported as false, and it sets no error text.
            if (String.IsNullOrEmpty(t1_FpTmpTabRealName) || String.IsNullOrEmpty(t1_FpTmpFldRealName))
            {
                return false;
            }
            // The show column is selected only when one was resolved, so column 1 exists only in
            // the second form of the statement, which is why the loop below checks
            // t1_ShowFldRealName before reading it.
            if (String.IsNullOrEmpty(t1_ShowFldRealName))
            {
                strSQL = String.Format(@"select {0} from {1} where {0}<>''", t1_FpTmpFldRealName, t1_FpTmpTabRealName);
            }
            else
            {
                strSQL = String.Format(@"select {0},{1} from {2} where {0}<>''", t1_FpTmpFldRealName, t1_ShowFldRealName, t1_FpTmpTabRealName);
            }
            // The first query's parameters are cleared because the second statement has no
            // placeholders.
            parameters.Clear();
            rs = m_oDba.ExecQuery(strSQL, parameters,null);
            // The columns exist but no row holds a non-empty template; this also returns true with
            // nothing appended.
            if (rs.eof)
            {
                return true;//错误：不存在对应数据
            }

            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText(0),ref fpTemplates,",",true);
                if (!String.IsNullOrEmpty(t1_ShowFldRealName))
                {
                    Pubfunc.f_appItemToList(rs.get_fields(1).ToString(), ref showContents, ",", true);
                    // A template cell whose text contains a comma adds its show value a second
                    // time. For a cell holding two comma-separated templates, both template
                    // entries then have a matching show entry.
                    if (rs.get_fieldsText(0).Contains(","))
                    {
                        Pubfunc.f_appItemToList(rs.get_fields(1).ToString(), ref showContents, ",", true);
                    }
                }
                rs.MoveNext();
            }
            return true;
        }
        catch(Exception ex)
        {
            // Whatever was appended to the ref strings before the exception stays in them.
            this.SetErr("Error in cESM.GetFpTmpFromCase: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }

    }

    /// <summary>
    /// Generates barcode pictures for the fields in fldsByBindChg, whose entries are separated by
    /// ';' and each split at ':' into a table key and a bind-field list; e.g. 'A:x|300\300;B:y'
    /// names two tables. Returns true without doing anything when st.loginInfo.feature is below 2
    /// or the list is empty. Exceptions from the helpers are caught here and reported as false.
    /// </summary>
    public bool CreBarcode(string kk, string rtId, int tId, string rcId,string fldsByBindChg)
    {
        if (st.loginInfo.feature < 2)  //没有二维码模块
            return true;

        if (String.IsNullOrEmpty(fldsByBindChg))
            return true;

        this.ClearErr();
        try
        {
            //防止报表定义被修改（这种情况下基本是自动维护的程序在执行）
            if (xe.rtId != rtId || xe.tId != tId)
            {
                SetTempCase(rtId, tId);
            }

            ESRtTables rtts = GetTables(rtId);

            string[] fldParams = fldsByBindChg.Split(';');

            string ttKey = "";
            string bindFlds = "";

            ESRtTable rt= null;
            for (int n = 0; n < fldParams.Length; n++)
            {
                Pubfunc.SplitStr(fldParams[n], ":", ref ttKey, ref bindFlds);

                // Keys matching no table, or a table whose Id is 0, are skipped silently. An
                // exception in one table leaves the loop, so the remaining entries are not
                // processed.
                rt=rtts.Item(ttKey);
                if (rt != null && rt.Id!=0)
                {
                    CreBarcode_forOneFld(kk, rtId, rcId, bindFlds, rt);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESM.CreBarcode: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }

    }

    /// <summary>
    /// 为一个表的二维码字段获取绑定字段对应的值，并调用生成二维码方法，生成对应的二维码，并修改这个二维码所在单元格的内容
    /// 参数说明同CreBarcode
    /// </summary>
    /// <param name="kk"></param>
    /// <param name="rtId"></param>
    /// <param name="rcId"></param>
    /// <param name="bindFlds">样式：字段key|宽\高,字段key|宽\高</param>
    /// <param name="rt"></param>
    private void CreBarcode_forOneFld(string kk, string rtId, string rcId, string bindFlds, ESRtTable rt)
    {
        // Each comma-separated entry is split at '|' into a field key and an optional size; keys
        // not found in rt.Fields are skipped.
        string[] arrFldKey = bindFlds.Split(',');

        string fldKey = "";
        string picSize = "";
        ESRtField rtf = null;
        string fldFrom = "";
        string fldWhere = "";
        string fldQuery = "";
        string strSQL = "";

        cESParams parameters = new cESParams();
        IESRecordset rs = null;
        try
        {
            for (int n = 0; n < arrFldKey.Length; n++)
            {
                Pubfunc.SplitStr(arrFldKey[n], "|", ref fldKey, ref picSize);

                rtf = rt.Fields.Item(fldKey);
                if (rtf != null)
                {
                    // The select always starts with the row and column numbers and the barcode
                    // cell, which MakeBarCodePics reads as rn and cn. For example, rt.Id 3 and
                    // rtf.Id 7 give 'T3.rn,T3.cn,T3.F7' from T3 where T3.kk='…'.
                    fldQuery = string.Format("T{0}.rn,T{0}.cn,T{0}.F{1}", rt.Id, rtf.Id);
                    fldFrom = string.Format("T{0}", rt.Id);
                    fldWhere = string.Format("T{0}.kk='{1}'", rt.Id, SqlStr(kk));

                    //拼接绑定字段
                    foreach (ESRtFldStd_BindTo bind in rtf.FldIdBinds)
                    {
                        // A binding with BindRtfId 0 has no column to select; MakeBarCodePics
                        // turns it into an empty segment of the code text.
                        if (bind.BindRtfId == 0)
                        {
                            continue;
                        }
                        // Bound columns are aliased F<id> so MakeBarCodePics can read them by that
                        // name whatever table they come from. A binding to T5.F2 adds 'T5.F2 as
                        // F2', and since T5 differs from T3 it also adds T5 to FROM and T5.kk='…'
                        // to WHERE. Tables are joined only through kk, so rows come back only when
                        // each bound table has a row for the case, and several rows per table
                        // multiply.
                        Pubfunc.f_appItemToList(string.Format("T{0}.F{1} as F{1}", bind.BindRttId, bind.BindRtfId), ref fldQuery, ",", false);
                        if (bind.BindRttId != rt.Id)
                        {
                            Pubfunc.f_appItemToList(string.Format("T{0}", bind.BindRttId), ref fldFrom, ",", false);
                            Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'", bind.BindRttId, SqlStr(kk)), ref fldWhere, " and ", false);
                        }
                    }

                    strSQL = string.Format("select {0} from {1} where {2}", fldQuery, fldFrom, fldWhere);

                    // The previous field's recordset is disposed before being replaced; the
                    // finally block disposes the last one.
                    if (rs != null)
                    {
                        rs.Dispose();
                    }
                    // Runs with an empty parameter set because every value is already inside the
                    // SQL text.
                    rs = yc.ExecQuery(strSQL, parameters, null);
                    if (!rs.eof)
                    {
                        //生成二维码图片
                        MakeBarCodePics(kk, rtId, rcId, rt.Style, rtf, rs, picSize, rt);
                    }
                }
            }
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    /// <summary>
    /// 按查询结果的每一行生成二维码图片，写入本地图片表，并修改二维码所在单元格的内容
    /// </summary>
    private void MakeBarCodePics(string kk, string rtId, string rcId, CESEnum_TabStyle tabStyle, ESRtField rtf, IESRecordset rs, string picSize, ESRtTable rt)
    {
        if (rs.eof)
        {
            return;
        }

        // The code standard is loaded by rtf.StdId and supplies the code type, split characters
        // and styling used for every row below.
        ESStd2dBarCodeRepo repo = new ESStd2dBarCodeRepo();
        repo.Connect(st, "", "");
        ESStd2dBarCode std = repo.GetOne(rtf.StdId);
        if (std == null)
        {
            ThrowError(repo.ErrInfo);
        }

        // Size defaults to 258 by 258, and picSize is 'width\height'. For QR codes, each side is
        // raised to at least 258 and then both are set to the smaller, giving a square: '300\280'
        // gives 280 by 280, and '200\400' gives 258 by 258. Other code types take the sizes as
        // given. A non-numeric size makes int.Parse throw, which CreBarcode reports.
        int width = 258;
        int height = 258;
        if (!String.IsNullOrEmpty(picSize))
        {
            string sWidth = "";
            string sHeight = "";
            Pubfunc.SplitStr(picSize, "\\", ref sWidth, ref sHeight);
            if (std.CodeType == CESEnum_CodeType.kQRCode)
            {
                //二维码不小于默认尺寸，并保持正方形
                if (int.Parse(sWidth) > width)
                {
                    width = int.Parse(sWidth);
                }
                if (int.Parse(sHeight) > height)
                {
                    height = int.Parse(sHeight);
                }
                if (width > height)
                {
                    width = height;
                }
                else
                {
                    height = width;
                }
            }
            else
            {
                width = int.Parse(sWidth);
                height = int.Parse(sHeight);
            }
        }
        // picSide is the smaller side, recorded as both w and h of the picture row.
        int picSide = width > height ? height : width;

        string outStr = "";
        string value = "";
        bool hasValue = false;
        string picName = "";
        string picPath = "";
        EsBarcode.BarcodeHelper barcode = new EsBarcode.BarcodeHelper();
        string wkDir = DBHelper.GetKKWkDir(m_oConnState, kk);
        int rn = 0, cn = 0, r_1 = 0, c_1 = 0;
        BOTable boPic = xf.ddc("case_pic", true);
        int picIndex = 0;
        BOTable boCase = rt.cnk();
        boCase.Connect(yc);
        ESRtTables rts = GetTables(rtId);

        // Each row of rs is one cell of the barcode field; hasValue starts true and is cleared
        // when a bound value is missing.
        while (!rs.eof)
        {
            hasValue = true;
            outStr = "";
            //内置的填报链接二维码
            bool isFillLink = std.BuiltIn && std.BuiltInId == 20;
            Dictionary<int, string> partValues = new Dictionary<int, string>();

            foreach (ESRtFldStd_BindTo bind in rtf.FldIdBinds)
            {
                if (bind.BindRtfId == 0)
                {
                    // A placeholder binding still contributes the split characters, keeping later
                    // values at their positions in the code text.
                    outStr += std.SplitChars;
                    continue;
                }

                value = rs.get_fields(string.Format("F{0}", bind.BindRtfId), "").ToString();
                if (isFillLink)
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        // Empty values are left out of the link; Dictionary.Add throws if two
                        // bindings share a PartId.
                        partValues.Add(bind.PartId, value);
                    }
                    continue;
                }

                //有绑定字段为空则不生成二维码
                if (String.IsNullOrEmpty(value))
                {
                    // The row still goes on to delete its old pictures and clear the cell, so a
                    // cell whose bound value became empty loses its barcode.
                    hasValue = false;
                    break;
                }

                // Date fields are trimmed by their time format: pureDate keeps the text before the
                // first space and pureTime the text after it, so 'D T' becomes 'D' or 'T'.
                ESRtField bindFld = rts.FindFld(bind.BindRtfId);
                if (bindFld != null && bindFld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                {
                    if (bindFld.TimeFmt == CESEnum_TimeFmt.pureDate)
                    {
                        value = value.Split(' ')[0];
                    }
                    else if (bindFld.TimeFmt == CESEnum_TimeFmt.pureTime)
                    {
                        value = value.Split(' ')[1];
                    }
                }
                // When the first field standard asks for it, each value is prefixed with the bound
                // field's name and the text from em.gcb(53154).
                if (rtf.FldStdList.Item(0).BarcodeContainFldName)
                {
                    value = bindFld.Name + em.gcb(53154) + value;
                }
                // Values are joined with the standard's split characters; values a and b with
                // split characters '|' give 'a|b'.
                Pubfunc.f_appItemToList(value, ref outStr, std.SplitChars, true);
            }

            if (isFillLink)
            {
                // A row with no link values is skipped entirely: the cell and its old pictures
                // stay as they are and no image is made.
                if (partValues.Count == 0)
                {
                    rs.MoveNext();
                    continue;
                }

                string url = "";
                ESRtFldStd fldStd = rtf.FldStdList[0];
                bool isOuterLink = fldStd.LinkType == CesEnum_2dBarcodeLinkType.OuterLink;
                if (isOuterLink)
                {
                    url = std.WebUrl;
                    int pos = url.IndexOf("Form/NewForm?db=", StringComparison.CurrentCultureIgnoreCase);
                    if (pos > -1)
                    {
                        url = url.Substring(0, pos);
                    }
                    if (!url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) && !url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
                    {
                        url = "http://" + url;
                    }
                    if (!url.EndsWith("/"))
                    {
                        url += "/";
                    }
                    url += string.Format("Form/NewForm?db={0}&rtId={1}", st.db, fldStd.LinkRtId);
                }
                else
                {
                    // The app-scheme link carries no query string yet, hence '?' instead of '&'
                    // before data below.
                    url = string.Format("esapp://fill/{0}/{1}", st.db, fldStd.LinkRtId);
                }
                // The part values travel as URL-encoded JSON of the PartId-to-value map, e.g.
                // {"1":"abc"} for part 1 with value abc.
                outStr = url + string.Format("{0}data={1}", isOuterLink ? "&" : "?", System.Web.HttpUtility.UrlEncode(JsonConvert.SerializeObject(partValues)));
                hasValue = true;
            }

            if (hasValue)
            {
                // Names are rtId_rcId_ followed by a random name with spaces turned to underscores
                // and the picture index. GetPathNotRepeat may change the path and, through the ref
                // argument, picName, so the stored name matches the file on disk.
                picName = string.Format("{0}_{1}_{2}", rtId, rcId, Pubfunc.GetRndName().Replace(" ", "_") + picIndex.ToString());
                picPath = string.Format("{0}\\{1}.png", wkDir, picName);
                picPath = Pubfunc.GetPathNotRepeat(picPath, ref picName);
                barcode.EncodeAndSaveFile(outStr, std.CodeType, width, height, std.HasLogo, std.LogoPath, picPath, std.PureBarcode, std.TextStyle, (int)std.ErrorCorrectionLevel, std.ProtectiveStrip);
                // A second copy named <picName>_1.png is written beside the image; File.Copy
                // throws if that file already exists.
                File.Copy(picPath, string.Format("{0}\\{1}_1.png", wkDir, picName));
                outStr = "";
            }

            rn = rs.get_fieldsInt("rn");
            cn = rs.get_fieldsInt("cn");
            // Converts the row's rn and cn into the sheet row and column for this table style;
            // picture rows are keyed by r and c, while the case table is keyed by rn and cn.
            getRCFromRRCC(tabStyle, rtf, rn, cn, ref r_1, ref c_1);

            //删除单元格原有的图片
            boPic.ClearFilter();
            // Old pictures at this cell are deleted before the new one is staged, so rerunning
            // generation for a case replaces its images instead of adding to them.
            boPic.SetFilter("kk", kk, "=", null);
            boPic.SetFilter("rtfId", rtf.Id, "=", null);
            boPic.SetFilter("r", r_1, "=", null);
            boPic.SetFilter("c", c_1, "=", null);
            if (!boPic.Delete(true, 0, -1))
            {
                ThrowError(boPic.ErrInfo);
            }

            //修改单元格内容
            boCase.ClearValuesAndFilter();
            boCase.SetFilter("kk", kk, "=", null);
            // The filter follows the raw value: a null rn or cn matches rows where it is null or
            // empty, not the number read by get_fieldsInt.
            if (rs.get_fields("rn") == null)
            {
                boCase.SetFilterNullOrEmpty("rn");
            }
            else
            {
                boCase.SetFilter("rn", rn, "=", null);
            }
            if (rs.get_fields("cn") == null)
            {
                boCase.SetFilterNullOrEmpty("cn");
            }
            else
            {
                boCase.SetFilter("cn", cn, "=", null);
            }
            boCase.SetFldValue("mark", 1);
            // The cell gets the picture name, or '' when no picture was made.
            boCase.SetFldValue(string.Format("F{0}", rtf.Id), hasValue ? picName : "");
            if (!boCase.UpdateByFilter(string.Format("mark,F{0}", rtf.Id), -1))
            {
                ThrowError(boCase.ErrInfo);
            }

            if (hasValue)
            {
                // The new picture row is staged at picIndex, which grows only when a picture is
                // made. Staged rows therefore stay contiguous, and the index also keeps names
                // apart within one call.
                boPic.SetFldValue("kk", kk, picIndex);
                boPic.SetFldValue("no", "", picIndex);
                boPic.SetFldValue("state", 1, picIndex);
                boPic.SetFldValue("name", picName, picIndex);
                boPic.SetFldValue("type", ".png", picIndex);
                boPic.SetFldValue("path", picPath, picIndex);
                boPic.SetFldValue("rtfId", rtf.Id, picIndex);
                boPic.SetFldValue("sh", rtf.SheetId, picIndex);
                boPic.SetFldValue("r", r_1, picIndex);
                boPic.SetFldValue("c", c_1, picIndex);
                boPic.SetFldValue("w", picSide, picIndex);
                boPic.SetFldValue("h", picSide, picIndex);
                picIndex++;
            }

            rs.MoveNext();
        }

        // All staged rows are written in one Add2DB after the loop, and only when at least one
        // picture was made.
        if (boPic.RecordNum > 0 && !boPic.Add2DB(-1, "", true, -1, false, true))
        {
            ThrowError(boPic.ErrInfo);
        }
    }

    /// <summary>
    /// 针对每一个表获取其内部绑定的字段的值，并获取运算出它们值的MD5
    /// </summary>
    /// <returns></returns>
    public string GetSignFldsValues(string kk, string rtId, string flds)
    {
        string sfValues = "";
        string v = "";
        string strsql = "";

        string[] arrFlds;
        string rtKey = "";   //表id
        string fldKey = "";  //字段id
        string barcodeFldKey = "";
        string tag = "";
        ESRtTables rts = new ESRtTables();

        ObraVan.cESParams Parameters = new ObraVan.cESParams();
        IESRecordset rs = null;

        try
        {
            if (flds != "")
            {
                arrFlds = flds.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                rts = GetTables(rtId);

                //获取十字表的信息
                foreach (ESRtTable tabTemp in rts)
                {
                    if (tabTemp.Style == CESEnum_TabStyle.cross)
                    {
                        Pubfunc.f_appItemToList(tabTemp.Id.ToString(), ref tag, ",", false);
                    }
                }
                // Wrapping the list in commas lets the Contains check below match whole ids: ids 3
                // and 13 give ',3,13,', which contains ',3,' but not ',1,'.
                tag = "," + tag + ",";

                for (int n = 0; n < arrFlds.Length; n++)
                {
                    // An item without a '.' or with a non-numeric part throws here.
                    rtKey = arrFlds[n].Split('.')[0];
                    fldKey = arrFlds[n].Split('.')[1];
                    int tabId = int.Parse(rtKey);
                    int fldId = int.Parse(fldKey);
                    // Each value is read as text: one union-all column would take the first field's type.
                    //不是十字表，则生成语句就行了
                    if (!tag.Contains("," + rtKey + ","))
                    {
                        Pubfunc.f_appItemToList(string.Format("select cast(T{0}.F{1} as text) as V from T{0} where kk = '{2}'", tabId, fldId, SqlStr(kk)), ref strsql, " union all ", false);
                    }
                    else    //是十字表，需要再区分一下表头
                    {
                        // A cross table's values are read from a table named T<id>_<HeadMark of
                        // the field>, e.g. T4_2 for table 4 and HeadMark 2.
                        barcodeFldKey = rts.Item("T" + rtKey).Fields.Item("F" + fldKey).HeadMark.ToString();
                        Pubfunc.f_appItemToList(string.Format("select cast(T{0}.F{1} as text) as V from T{0} where kk = '{2}'", (tabId.ToString() + "_" + barcodeFldKey), fldId, SqlStr(kk)), ref strsql, " union all ", false);
                    }

                }

                // All field selects run as one union-all statement; every row returned is hashed,
                // one entry per row.
                rs = yc.ExecQuery(strsql, Parameters, null);

                if (!rs.eof)
                {
                    while (!rs.eof)
                    {
                        if (rs.get_fields(0) != null)
                        {
                            v = rs.get_fields(0).ToString();
                        }
                        else   //主要为了NULL值以及空字符串对应的md5相同
                        {
                            v = "";
                        }
                        Pubfunc.f_appItemToList(v, ref sfValues, "|||", true);
                        rs.MoveNext();
                    }
                }
            }
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
        return Pubfunc.MD5_Str(sfValues);
    }

    /// <summary>
    /// 把拼入SQL的字符串中的单引号转义
    /// </summary>
    private static string SqlStr(string value)
    {
        // Doubles every single quote so the value can sit inside '…' in SQL text, e.g. a'b becomes
        // a''b; null stays null.
        return value == null ? null : value.Replace("'", "''");
    }

    //插入新的图片
    public bool InsertPicToLocalDB(string kk, string rtId, int rttId, int rtfId, string fileName, string path, int w = 102, int h = 126)
    {
        // Places an existing picture file into every cell of field rtfId for case kk. The same
        // kk-filtered join as CreBarcode_forOneFld picks the cells, and old pictures there are
        // deleted. Each cell gets fileName with mark 1, and a case_pic row with path and a w by h
        // size (102 by 126 unless given) is staged for it.
        ClearErr();
        // These lookups sit outside the try, so a failure in them reaches the caller instead of
        // SetErr.
        ESRtTables rts = GetTables(rtId);
        ESRtTable rt = rts.ItemById(rttId);
        ESRtField rtf = rt.Fields.ItemById(rtfId);

        string strSQL = "";

        cESParams Parameters = new cESParams();
        IESRecordset rs = null;

        try
        {
            string fldQuery = "";
            string fldFrom = "";
            string fldWhere = "";

            fldQuery = string.Format("T{0}.rn,T{0}.cn,T{0}.F{1}", rt.Id, rtf.Id);
            fldFrom = string.Format("T{0}", rt.Id);
            fldWhere = string.Format("T{0}.kk='{1}'", rt.Id, SqlStr(kk));

            //需要加上绑定字段
            foreach (ESRtFldStd_BindTo bind in rtf.FldIdBinds)
            {
                if (bind.BindRtfId == 0)
                {
                    continue;
                }
                Pubfunc.f_appItemToList(string.Format("T{0}.F{1} as F{1}", bind.BindRttId, bind.BindRtfId), ref fldQuery, ",", false);
                if (bind.BindRttId != rt.Id)
                {
                    Pubfunc.f_appItemToList(string.Format("T{0}", bind.BindRttId), ref fldFrom, ",", false);
                    Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'", bind.BindRttId, SqlStr(kk)), ref fldWhere, " and ", false);
                }
            }

            strSQL = string.Format("select {0} from {1} where {2}", fldQuery, fldFrom, fldWhere);

            rs = yc.ExecQuery(strSQL, Parameters, null);

            // No cell for the case means nothing to place, which counts as success.
            if (rs.eof)
            {
                return true;
            }
            int rn = 0, cn = 0, r_1 = 0, c_1 = 0;
            BOTable boPic = xf.ddc("case_pic", true);
            int picIndex = 0;
            BOTable boCase = rt.cnk();
            boCase.Connect(yc);

            while (!rs.eof)
            {
                rn = rs.get_fieldsInt("rn");
                cn = rs.get_fieldsInt("cn");
                getRCFromRRCC(rt.Style, rtf, rn, cn, ref r_1, ref c_1);

                // As in MakeBarCodePics, the old picture at this cell is deleted before the new
                // one is staged.
                boPic.ClearFilter();
                boPic.SetFilter("kk", kk, "=", null);
                boPic.SetFilter("rtfId", rtf.Id, "=", null);
                boPic.SetFilter("r", r_1, "=", null);
                boPic.SetFilter("c", c_1, "=", null);
                if (!boPic.Delete(true, 0, -1))
                {
                    ThrowError(boPic.ErrInfo);
                }

                boCase.ClearValuesAndFilter();
                boCase.SetFilter("kk", kk, "=", null);
                if (rs.get_fields("rn") == null) boCase.SetFilterNullOrEmpty("rn"); else boCase.SetFilter("rn", rn, "=", null);
                if (rs.get_fields("cn") == null) boCase.SetFilterNullOrEmpty("cn"); else boCase.SetFilter("cn", cn, "=", null);
                boCase.SetFldValue("mark", 1);
                boCase.SetFldValue(string.Format("F{0}", rtf.Id), fileName);
                if (!boCase.UpdateByFilter(string.Format("mark,F{0}", rtf.Id), -1))
                {
                    ThrowError(boCase.ErrInfo);
                }

                boPic.SetFldValue("kk", kk, picIndex);
                boPic.SetFldValue("no", "", picIndex);
                boPic.SetFldValue("state", 1, picIndex);
                boPic.SetFldValue("name", fileName, picIndex);
                boPic.SetFldValue("type", ".png", picIndex);
                boPic.SetFldValue("path", path, picIndex);
                boPic.SetFldValue("rtfId", rtf.Id, picIndex);
                boPic.SetFldValue("sh", rtf.SheetId, picIndex);
                boPic.SetFldValue("r", r_1, picIndex);
                boPic.SetFldValue("c", c_1, picIndex);
                boPic.SetFldValue("w", w, picIndex);
                boPic.SetFldValue("h", h, picIndex);
                picIndex++;

                rs.MoveNext();
            }

            // Staged picture rows are written together once every cell has been updated.
            if (boPic.RecordNum > 0 && !boPic.Add2DB(-1, "", true, -1, false, true))
            {
                ThrowError(boPic.ErrInfo);
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.InsertPicToLocalDB: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    public bool DeletePicFromLocalDB(string kk, string rtId, int rttId, int rtfId, string replaceStr = "")
    {
        // Detaches pictures from every cell of field rtfId for case kk. The case_pic rows at each
        // cell are kept but moved to r 0 and c 0, and the cell is set to replaceStr with mark 0.
        // Bound fields are not joined, so every row of the field's table for kk is visited.
        ClearErr();
        ESRtTables rts = GetTables(rtId);
        ESRtTable rt = rts.ItemById(rttId);
        ESRtField rtf = rt.Fields.ItemById(rtfId);
        string strSQL = "";

        cESParams parameters = new cESParams();
        IESRecordset rs = null;

        try
        {
            string fldQuery = "";
            string fldFrom = "";
            string fldWhere = "";

            fldQuery = string.Format("T{0}.rn,T{0}.cn,T{0}.F{1}", rt.Id, rtf.Id);
            fldFrom = string.Format("T{0}", rt.Id);
            fldWhere = string.Format("T{0}.kk='{1}'", rt.Id, SqlStr(kk));

            strSQL = string.Format("select {0} from {1} where {2}", fldQuery, fldFrom, fldWhere);

            rs = yc.ExecQuery(strSQL, parameters,null);

            if (rs.eof)
            {
                return true;
            }
            int rn = 0, cn = 0, r_1 = 0, c_1 = 0;
            BOTable boPic = xf.ddc("case_pic", true);
            BOTable boCase = rt.cnk();
            boCase.Connect(yc);

            while (!rs.eof)
            {
                rn = rs.get_fieldsInt("rn");
                cn = rs.get_fieldsInt("cn");
                getRCFromRRCC(rt.Style, rtf, rn, cn, ref r_1, ref c_1);

                //图片移出单元格
                boPic.ClearFilter();
                boPic.SetFilter("kk", kk, "=", null);
                boPic.SetFilter("rtfId", rtf.Id, "=", null);
                boPic.SetFilter("r", r_1, "=", null);
                boPic.SetFilter("c", c_1, "=", null);
                boPic.SetFldValue("r", 0);
                boPic.SetFldValue("c", 0);
                if (!boPic.UpdateByFilter("r,c", -1))
                {
                    ThrowError(boPic.ErrInfo);
                }

                boCase.ClearValuesAndFilter();
                boCase.SetFilter("kk", kk, "=", null);
                // When rn and cn are both 0, the filter is only kk, so the update touches every
                // row of the table for this case; rn 2 with cn 0 still filters on both.
                if (rn > 0 || cn > 0)
                {
                    if (rs.get_fields("rn") == null) boCase.SetFilterNullOrEmpty("rn"); else boCase.SetFilter("rn", rn, "=", null);
                    if (rs.get_fields("cn") == null) boCase.SetFilterNullOrEmpty("cn"); else boCase.SetFilter("cn", cn, "=", null);
                }
                boCase.SetFldValue("mark", 0);
                boCase.SetFldValue(string.Format("F{0}", rtf.Id), replaceStr);
                if (!boCase.UpdateByFilter(string.Format("mark,F{0}", rtf.Id), -1))
                {
                    ThrowError(boCase.ErrInfo);
                }

                rs.MoveNext();
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cESM.DeletePicFromLocalDB: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    //根据表名和caseid，查询内容.
    public bool GetCaseInfo(string tableName, string rcId, string rtId, ref IESRecordset rs)
    {
        // Loads every column of a known table for one case or template into rs, which is not
        // disposed here. Case tables are filtered by rcId, template tables by rtId, and ES_v_Acl
        // through the objIds of ES_Tmp rows with that rtId. The name is matched
        // case-insensitively. An unknown name leaves rs as passed in and returns true, and on
        // error rs is set to null.
        this.ClearErr();
        try
        {
            string sql = "";
            cESParams p = new cESParams();
            switch (tableName.ToLower())
            {
                case "es_repcase":
                case "es_casepic":
                case "es_caselink":
                case "es_workitem":
                case "es_v_witodo":
                case "es_log":
                    DBHelper.SetCol(ref p, "rcId", rcId, ESDataTypes.Long, false, null);
                    rs = m_oDba.SelectTable(tableName, "*", p,null,null, null);
                    break;
                case "es_tmp":
                case "es_tmpprop":
                case "es_tmpsheet":
                case "es_v_rtts":
                case "es_v_rtfs":
                case "es_v_rtfstd":
                case "es_v_rtfidbind":
                case "es_v_rtflink":
                case "es_v_dataref":
                case "es_wftask":
                    DBHelper.SetCol(ref p, "rtId", rtId, ESDataTypes.Long, false, null);
                    rs = m_oDba.SelectTable(tableName, "*", p,null,null, null);
                    break;
                case "es_v_acl":
                    sql = "select * from ES_v_Acl where objId in (select objId from ES_Tmp where rtId=?)";
                    DBHelper.SetCol(ref p, "rtId", rtId, ESDataTypes.Long, false, null);
                    rs = m_oDba.ExecQuery(sql, p,null);
                    break;
            }

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESM.GetCaseInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
            rs = null;
            return false;
        }
    }

    public bool BatchInsPicOrLink(CESType_PicOrLinkInfo[,] arrPl, int picCount, int linkCount)
    {

        // BeginTrans sets the flag when this call began a transaction, and CommitTrans's result is
        // returned. If ya.byl returns false, its error is copied and false is returned without
        // RollbackTrans, while an exception rolls back. EndTrans runs with the flag in every case.
        bool beginTrans = false;

        this.ClearErr();
        try
        {
            this.BeginTrans(ref beginTrans);

            if (!ya.byl(arrPl, picCount, linkCount))
            {
                this.SetErr(ya.ErrInfo);
                return false;
            }

            bool b = this.CommitTrans(ref beginTrans);
            return b;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESM.BatchInsPicOrLink: " + ex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref beginTrans);
            return false;
        }
        finally
        {
            this.EndTrans(beginTrans);
        }

    }

    /// <summary>获取系统密码
    /// 
    /// </summary>
    /// <returns></returns>
    public string GetSysPwd()
    {
        return ya.bye();
    }

    public string SrcPicToLocal(string kk, string no, int isFromNo = 0)
    {
        // Returns the string ya.byk writes into s, or '' with the exception message set as the
        // error.
        string s = "";
        try
        {
            ClearErr();
            ya.byk(kk, no, ref s, isFromNo, false);
            return s;
        }
        catch (Exception e)
        {
            SetErr(e.Message, CESEnum_ErrType.Customed, "");
            return "";
        }
    }

    /// <summary>
    /// 根据docId获取该文档最新的caxId
    /// 注意：该方法仅适用于动报案（doc与rc是一一对应关系）
    /// </summary>
    /// <param name="docId"></param>
    /// <returns></returns>
    public string GetCaxRcId(int docId, string rtId)
    {
        // Picks the rcId with the highest REVISION among ES_DMDOC_RC rows of docId with CAXFORM 1
        // whose case belongs to template rtId. Returns '' when there is none or the query fails.
        string strSQL = "";
        cESParams p = new cESParams();
        strSQL = "select top 1 RC_ID as rcId from ES_DMDOC_RC a, ES_RepCase b "
             + " where a.DOC_ID=? and a.CAXFORM=1 and b.rtId=? and "
             + "      a.RC_Id=b.rcId "
             + " order by a.REVISION DESC";
        DBHelper.SetCol(ref p, "docId", docId, ESDataTypes.Int, false, null);
        DBHelper.SetCol(ref p, "rtId", rtId, ESDataTypes.Long, false, null);

        IESRecordset rs = null;
        this.ClearErr();
        try
        {
            rs = m_oDba.ExecQuery(strSQL, p,null);
            if (rs.eof)
            {
                //没有找到。
                return "";
            }
            string s = rs.get_fieldsText("rcId");
            return s;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESM.GetCaxRcId: " + ex.Message, CESEnum_ErrType.Customed, "");
            return "";
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    public void setCaxCaller(ref object entry)
    {
       
    }
}
