/// <summary>
/// Stores and runs SMS fill commands: each command row in ES_SmCmd has a one-to-many ES_SmFill
/// detail that holds a target RtId, a Spec of table and field ids, and three separator strings.
/// Save checks the Spec against the RtId's tables and fields, gives unsaved commands a new CmdId
/// and the login AppId, copies the object into the main and sub tables, and then adds or updates.
/// Execute takes a message of the form name "#" input, finds the command by name, and checks the
/// sender's phone against ES_User and the ES_v_TmpAclUser rows. parseXml2 then turns the input into
/// a d/t/r/f XML string. LoadFieldInfo reads ES_v_Rtfs to fill the csc, csd and csb dictionaries,
/// which BuildFillXml and DescribeFillXml read, and the shared tables keep values between calls, so
/// most queries clear values and filters first.
/// </summary>
class ESSmCmdFillRepo : BOSet // 继承BOSet，可读写数据库
{
    /// <summary>
    /// Splits the command name from its input; Execute, parseXml2, BuildFillXml and CheckInputs all
    /// cut at the first occurrence only.
    /// </summary>
    private const string CmdSep = "#";

    protected override void Init_()
    {
        SetMainTable("ES_SmCmd", "", "", "", "", "ESSystem");
        AddFldInMain("CmdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("AppId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("CmdName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("CmdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("CmdDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        // CmdName is the alternate key, and Execute and parseXml2 find commands by this name.
        MainTable.AddAk("CmdName");

        // Detail rows for a command; the fields from AppId onward carry a final true flag, are
        // read back by ReadCurrentFill, and are never written by ApplyToTables.
        AddSubTable("ES_SmFill", "ES_v_SmCmdFill", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_SmFill", "CmdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_SmFill", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_SmFill", "Spec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        AddFldInSub("ES_SmFill", "SepaT", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);
        AddFldInSub("ES_SmFill", "SepaR", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);
        AddFldInSub("ES_SmFill", "SepaF", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);
        AddFldInSub("ES_SmFill", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_SmFill", "AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_SmFill", "CmdName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_SmFill", "CmdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_SmFill", "CmdDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_SmFill", "Db", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        // Ties each ES_SmFill row to its command through CmdId, with Enum_DelAction.cascade as the
        // first delete action.
        AddFk("ES_SmFill", "CmdId", "CmdId", Enum_DelAction.cascade, Enum_DelAction.none);

        // Save action none: LoadFieldInfo only queries it to map an RtfId to its RttId, DtName,
        // FldName and BaseType.
        AddSubTable("ES_v_Rtfs", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many); // 似表非表，用于查询
        AddFldInSub("ES_v_Rtfs", "RttId", ESDataTypes.Int);
        AddFldInSub("ES_v_Rtfs", "DtName", ESDataTypes.String);
        AddFldInSub("ES_v_Rtfs", "RtfId", ESDataTypes.Int);
        AddFldInSub("ES_v_Rtfs", "FldName", ESDataTypes.String);
        AddFldInSub("ES_v_Rtfs", "BaseType", ESDataTypes.Int);

        // Save action none: Execute only queries it with RtId, UserId and C filters to decide
        // whether a phone's user may run a command.
        AddSubTable("ES_v_TmpAclUser", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many); // 似表非表，用于逻辑
        AddFldInSub("ES_v_TmpAclUser", "RtId", ESDataTypes.String);
        AddFldInSub("ES_v_TmpAclUser", "UserId", ESDataTypes.Int);
        AddFldInSub("ES_v_TmpAclUser", "C", ESDataTypes.Int);
        AddFk("ES_SmFill", "ES_v_TmpAclUser", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
    }

    private ESSmCmd_Fill ReadCurrentFill()
    {
        // Reads row 0 of ES_SmFill, so call it only after GetOne has loaded the matching row; cry
        // and CmdName_0 get copies of the loaded CmdId and CmdName, and ApplyToTables later passes
        // them next to the current values.
        ESSmCmd_Fill x = new ESSmCmd_Fill();

        x.ExistsInDB = true;
        var f = SubTable("ES_SmFill");
        var n = 0;
        x.CmdId = f.GetFldValue<int>("CmdId", n);
        x.cry = x.CmdId;
        x.AppId = f.GetFldValue<int>("AppId", n);
        x.CmdName = f.GetFldValue<string>("CmdName", n);
        x.CmdName_0 = x.CmdName;
        x.CmdType = f.GetFldValue<int>("CmdType", n);
        x.CmdDesc = f.GetFldValue<string>("CmdDesc", n);
        x.RtId = f.GetFldValue<string>("RtId", n);
        x.Spec = f.GetFldValue<string>("Spec", n);
        x.SepaSigT = f.GetFldValue<string>("SepaT", n);
        x.SepaSigR = f.GetFldValue<string>("SepaR", n);
        x.SepaSigF = f.GetFldValue<string>("SepaF", n);
        // crz comes from the Db column; Execute uses it as the database for the user lookup.
        x.crz = f.GetFldValue<string>("Db", n);

        return x;
    }

    protected override void SetBO_()
    {
    }

    // 将一个ESSmCmd_Fill赋值到此CLS，并设置值状态
    private void ApplyToTables(ESSmCmd_Fill x)
    {
        // Clearing first leaves row 0 of each table holding only this object, so an earlier
        // command's values can't mix in.
        ClearValues();

        int i = 0;
        // Only the key fields CmdId and CmdName pass a second, loaded value (cry, CmdName_0); the
        // other fields pass false in that position.
        MainTable.SetFldValue("CmdId", x.CmdId, x.cry, i, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("AppId", x.AppId, i, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("CmdName", x.CmdName, x.CmdName_0, i, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("CmdType", x.CmdType, i, false, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("CmdDesc", x.CmdDesc, i, false, null, Enum_FldValueState.normal, true, false);

        var f = SubTable("ES_SmFill");
        f.SetFldValue("CmdId", x.CmdId, x.cry, i, null, Enum_FldValueState.normal, true, false);
        f.SetFldValue("RtId", x.RtId, i, false, null, Enum_FldValueState.normal, true, false);
        f.SetFldValue("Spec", x.Spec, i, false, null, Enum_FldValueState.normal, true, false);
        f.SetFldValue("SepaT", x.SepaSigT, i, false, null, Enum_FldValueState.normal, true, false);
        f.SetFldValue("SepaR", x.SepaSigR, i, false, null, Enum_FldValueState.normal, true, false);
        f.SetFldValue("SepaF", x.SepaSigF, i, false, null, Enum_FldValueState.normal, true, false);
    }

    public ESSmCmdFillRepo()
    {
        // The table layout must be defined before any query or save, so the constructor runs Init_
        // at once.
        Init_();
    }

    // 检查指令数量
    public bool CheckExistCmd(ref int cmdNum)
    {
        try
        {
            // 检查指令数量
            ClearValuesAndFilter();
            // With no filter set, every command row is listed; cmdNum is written only on success
            // and keeps its old value on failure or exception.
            if (!GetList(true, false, ""))
            {
                return false;
            }
            cmdNum = MainTable.RecordNum;
            return true;
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    private void LoadFieldInfo(ref ESSmCmd_Fill x)
    {
        // Spec holds '|'-separated groups of the form tableId,fieldId,fieldId…; only the field
        // ids, from the second item on, are gathered. For example "2,10,11|3,20" collects 10, 11
        // and 20 into z. int.Parse throws on a non-numeric item.
        var c = x.Spec.Split('|');

        string[] b = null;
        int l = 0;
        string z = "";
        for (int i = 0; i < c.Length; i++)
        {
            if (!string.IsNullOrEmpty(c[i]))
            {
                b = c[i].Split(',');
                for (int b1 = 1; b1 < b.Length; b1++)
                {
                    l = int.Parse(b[b1]);
                    Pubfunc.f_appItemToList(l.ToString(), ref z);
                }
            }
        }

        var g = SubTable("ES_v_Rtfs");
        g.ClearValuesAndFilter();
        // Fetches all ES_v_Rtfs rows whose RtfId is in the comma-separated list z in a single
        // query.
        g.SetFilterIn("RtfId", z, false, ',');
        if (!g.GetList(false, "", "", false, 0))
        {
            // If the query fails, the dictionaries stay as they were and no error is raised to the
            // caller.
            return;
        }
        int n = 0;
        int o = 0;
        int p = 0;
        string a = "";
        string b2 = "";
        for (int q = 0; q < g.RecordNum; q++)
        {
            n = g.GetFldValue<int>("RttId", q);
            a = g.GetFldValue<string>("DtName", q);
            o = g.GetFldValue<int>("RtfId", q);
            p = g.GetFldValue<int>("BaseType", q);
            b2 = g.GetFldValue<string>("FldName", q);

            // Keys are the ids as strings, and the first row for a key wins: csc maps RttId to
            // DtName, csd maps RtfId to FldName, and csb maps RtfId to BaseType.
            if (!x.csc.ContainsKey(n.ToString()))
            {
                x.csc.Add(n.ToString(), a);
            }
            if (!x.csd.ContainsKey(o.ToString()))
            {
                x.csd.Add(o.ToString(), b2);
            }
            if (!x.csb.ContainsKey(o.ToString()))
            {
                x.csb.Add(o.ToString(), p.ToString());
            }
        }
    }

    public ESSmCmd_Fill GetOne(CESEnum_KeyName keyName, object keyValue, bool withBaseType = false)
    {
        var f = SubTable("ES_SmFill");
        f.ClearValuesAndFilter();
        // esById needs keyValue to be a boxed int because of the cast; any other keyName sets no
        // filter at all.
        switch (keyName)
        {
            case CESEnum_KeyName.esById:
                f.SetFilter("CmdId", (int)keyValue);
                break;
            case CESEnum_KeyName.esbyname:
                f.SetFilter("CmdName", keyValue.ToString());
                break;
            case CESEnum_KeyName.esByAlias:
                f.SetFilter("RtId", keyValue.ToString());
                break;
            default:
                break;
        }
        if (!f.GetOne())
        {
            SetErr(f.ErrInfo);
            return null;
        }
        // A successful query with no row is reported as error 28100 and returns null.
        if (f.RecordNum == 0)
        {
            SetErr(28100);
            return null;
        }
        var x = ReadCurrentFill();
        // Field info costs an extra query, so it is loaded only on request; Execute leaves it out
        // and parseXml2 loads it later.
        if (withBaseType)
        {
            LoadFieldInfo(ref x);
        }
        return x;
    }

    public bool Save(ref ESSmCmd_Fill x)
    {
        // The Spec is checked before any id is drawn, so a rejected command takes no SysId.
        if (!ValidateSpec(x))
        {
            return false;
        }

        if (!x.ExistsInDB)
        {
            // New commands get their CmdId from the SysIdSmCmdId sequence and their AppId from the
            // current login.
            x.CmdId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdSmCmdId);
            x.AppId = m_oConnState.loginInfo.appId;
        }

        x.RefreshDesigner_(m_oConnState);

        ApplyToTables(x);
        bool r = false;
        // ExistsInDB chooses between insert and update.
        if (!x.ExistsInDB)
        {
            r = Add(true);
        }
        else
        {
            r = Update();
        }
        if (r)
        {
            x.__n517a53d11601961337305597();
        }
        return r;
    }

    private bool ValidateSpec(ESSmCmd_Fill x)
    {
        // A Spec that starts with '|' is rejected without an error code; the later checks set
        // 28101.
        if (x.Spec.IndexOf('|') == 0)
        {
            return false;
        }
        // Rejects a Spec whose first '|' is also its last character, such as "2,10|", again
        // without an error code.
        if (x.Spec.IndexOf('|') > 0 && x.Spec.IndexOf('|') == x.Spec.Length - 1)
        {
            return false;
        }
        // BuildFillXml and CheckInputs split input by all three separators, so none may be empty.
        if (string.IsNullOrEmpty(x.SepaSigT)
            || string.IsNullOrEmpty(x.SepaSigR)
            || string.IsNullOrEmpty(x.SepaSigF))
        {
            return false;
        }
        // Loads only the created tables of the command's RtId, so ids must refer to those tables.
        var f = new ESRtTableRepo();
        f.Connect(m_oDba);
        CESType_FilterRtTable o = new CESType_FilterRtTable();
        o.RtId = x.RtId;
        o.CreatedOnly = true;
        var b = f.GetAll(o);
        var d = x.Spec.Split('|');
        string[] l = null;
        int p=0;
        ESRtField h = null;
        for (int n=0;n<d.Length;n++)
        {
            // An empty group, as in "2,10||3,20", fails with 28101.
            if (string.IsNullOrEmpty(d[n]))
            {
                SetErr(28101);
                return false;
            }
            l = d[n].Split(',');
            for (int m = 0; m < l.Length; m++)
            {
                // The first id of a group must be one of the loaded tables and each later id must
                // be a field found by FindFld; int.Parse throws on non-numeric text, and nothing
                // here catches it.
                p = int.Parse(l[m]);
                if (m == 0)
                {
                    if (!b.ContainsId(p))
                    {
                        SetErr(28101);
                        return false;
                    }
                }
                else
                {
                    h = b.FindFld(p);
                    if (h == null)
                    {
                        SetErr(28101);
                        return false;
                    }
                }
            }
        }
        return true;
    }

    public bool Delete(int id)
    {
        ClearValuesAndFilter();
        // Deletes by CmdId on the main table and returns the result of the base Delete unchanged.
        MainTable.SetFilter("CmdId", id);

        if (!Delete(true, true, true))
        {
            return false;
        }

        return true;
    }

    public bool CheckUnique(ESSmCmd_Fill x, string newName)
    {
        // This writes newName into the caller's object, while CmdName_0 still holds the loaded
        // name, and both go to the table before MainTable.CheckUnique runs.
        x.CmdName = newName;
        ApplyToTables(x);
        bool r = MainTable.CheckUnique();
        if (!r)
        {
            SetErr(MainTable.ErrInfo);
        }
        return r;
    }

    // 执行指令
    public bool Execute(string msg, string mobilePhone, ref string data, ref int userId, ref string rtId, ref string db, ref int appId)
    {
        if (string.IsNullOrEmpty(msg) || string.IsNullOrEmpty(mobilePhone))
        {
            return true;//未知指令，直接返回不处理(返回true是为了不把这个结果返回给短信平台)
        }
        // A message without '#' returns false and sets no error.
        var e = msg.IndexOf(CmdSep);
        if (e < 0)
        {
            return false;
        }
        // The name is the text before the first '#' with no trimming, so "ABC #…" looks up "ABC ".
        string k = msg.Substring(0, e);
        var x = GetOne(CESEnum_KeyName.esbyname, k);
        if (x == null)
        {
            return false;
        }
        // The output refs are set before the user checks, so they hold the command's values even
        // when those checks fail.
        rtId = x.RtId;
        appId = x.AppId;
        db = x.crz;

        // 检查UserId
        var o = m_oConnState;
        // Points the connection state at the command's database and app, so the ES_User lookup
        // runs there.
        o.db = x.crz;
        o.loginInfo.appId = x.AppId;

        var z = new BOTable();
        z.Connect(o);
        z.SetTableName("ES_User");
        z.AddField("UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false);
        z.AddField("MobilePhone", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false);
        // Matches the phone with a "like" filter, exactly as given.
        z.SetFilter("MobilePhone", mobilePhone, "like");
        if (!z.GetOne("UserId"))
        {
            SetErr(z.ErrInfo);
            return false;
        }
        if (z.RecordNum == 0)
        {
            SetErr(28109);//无此短信指纹权限
            return false;
        }
        userId = z.GetFldValue<int>("UserId");
        // The user must have an ES_v_TmpAclUser row for this RtId; a missing row gives 28109.
        z = SubTable("ES_v_TmpAclUser");
        z.ClearValuesAndFilter();
        z.SetFilter("RtId", x.RtId);
        z.SetFilter("UserId", userId);
        z.SetFilter("C", 1); // 用新增权限看
        if (!z.GetOne("UserId"))
        {
            SetErr(z.ErrInfo);
            return false;
        }
        if (z.RecordNum == 0)
        {
            SetErr(28109);//无此短信指纹权限
            return false;
        }

        // x was loaded without field info, so parseXml2 loads it when csc is empty.
        return parseXml2(x, msg, ref data);
    }

    #region 执行ESSmCmdFill

    public bool parseXml2(ESSmCmd_Fill x, string msg, ref string returnStr)
    {
        #region 分析Cmd是不是此ESSmCmd
        var e = msg.IndexOf(CmdSep);
        if (e < 0)
        {
            return false;
        }
        // Here the name is trimmed; if it differs from x.CmdName, the command is reloaded with
        // field info. x is not a ref, so the caller still holds its own object.
        string k = msg.Substring(0, e).Trim();
        if (k != x.CmdName)
        {
            x = GetOne(CESEnum_KeyName.esbyname, k, true);
            if (x == null)
            {
                return false;
            }
        }
        else
        {
            if (x.csc.Count == 0)
            {
                LoadFieldInfo(ref x);
            }
        }
        #endregion
        return BuildFillXml(x, msg, ref returnStr);
    }

    private bool BuildFillXml(ESSmCmd_Fill x, string msg, ref string returnStr)
    {
        // A failed CheckInputs sets 28103 and a to false, but the XML is still built and returned
        // in returnStr; any exception while building returns false with a custom error.
        bool a = true;
        try
        {
            // msg= npcmd+inputs
            if (!CheckInputs(x, msg))
            {
                SetErr(28103);
                a = false;
            }
            // 取指令头
            var h = new System.Xml.XmlDocument();
            var c = h.CreateElement("d");
            c.SetAttribute("tmp", x.CmdName);
            c.SetAttribute("rtid", x.RtId);
            // 取参数信息（msg用NPCmd#号分割，NPCmd用“|”分割，NPCmd的DfineId用“,”分割）
            var e = msg.IndexOf(CmdSep);
            // Everything after the first '#' is input; group q of Spec pairs with input segment
            // m[q].
            string k = msg.Substring(e + 1).Trim();
            // Separators are matched as literal text, so characters like '|' or '.' in SepaT, SepaR
            // or SepaF carry no regex meaning.
            var m = System.Text.RegularExpressions.Regex.Split(k, System.Text.RegularExpressions.Regex.Escape(x.SepaSigT), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // For example, with Spec "2,10,11|3,20" and separators ";" "/" ",", the input
            // "a,b/c,d;e" gives t i=2 with rows (10=a,11=b) and (10=c,11=d), then t i=3 with row
            // (20=e).
            var l = x.Spec.Split('|');
            string[] g = null;
            string[] f = null;
            string[] n = null;
            System.Xml.XmlElement o = null;
            System.Xml.XmlElement p = null;
            System.Xml.XmlElement d = null;
            for (int q = 0; q < l.Length; q++)
            {
                // d:p1,t2,t3|T4,t5,t6|
                g = l[q].Split(',');
                // t:a1,a2,a3|cx,k2,k3|
                f = System.Text.RegularExpressions.Regex.Split(m[q], System.Text.RegularExpressions.Regex.Escape(x.SepaSigR), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                o = h.CreateElement("t");
                c.AppendChild(o);
                // i on the t element is the group's table id; r elements are numbered from 1 in
                // input order.
                o.SetAttribute("i", g[0]);
                for (int r = 0; r < f.Length; r++)
                {
                    // r:cx,k2,k3
                    p = h.CreateElement("r");
                    o.AppendChild(p);
                    p.SetAttribute("n", (r + 1).ToString());
                    n = System.Text.RegularExpressions.Regex.Split(f[r], System.Text.RegularExpressions.Regex.Escape(x.SepaSigF), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    for (int s = 1; s < g.Length; s++)
                    {
                        // f:cx
                        d = h.CreateElement("f");
                        p.AppendChild(d);
                        d.SetAttribute("i", g[s]);
                        // Field id g[s] takes the value n[s-1], because g[0] is the table id.
                        d.SetAttribute("v", n[s - 1]);
                        if (x.csb.ContainsKey(g[s]))
                        {
                            // bt is the field's BaseType from csb, or "0" when the field was not
                            // found in ES_v_Rtfs.
                            d.SetAttribute("bt", x.csb[g[s]]);
                        }
                        else
                        {
                            d.SetAttribute("bt", "0");
                        }
                    }
                }
            }
            // Only the root element's XML is returned, with no XML declaration.
            returnStr = c.OuterXml;
            return a;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESSmCmdFill.p_xml: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    // msg= npcmd+inputs
    private bool CheckInputs(ESSmCmd_Fill x2, string bb)
    {
        // '#' must be present, not first and not last, so both a name and some input exist.
        var g = bb.IndexOf(CmdSep);
        if (g <= 0)
        {
            return false;
        }
        if (g == bb.Length - 1)
        {
            return false;
        }
        bb = bb.Substring(g + 1);
        // 取参数信息（msg用NPCmd#号分割，NPCmd的A用“|”分割，NPCmd的A的值用“,”分割）
        // 取key集
        var i = System.Text.RegularExpressions.Regex.Split(bb, System.Text.RegularExpressions.Regex.Escape(x2.SepaSigT), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // 检查inputSet的数量是否正确
        if (CountOf(x2.SepaSigT, bb) != CountOf("|", x2.Spec))
        {
            return false;
        }
        var a = x2.Spec.Split('|');
        if (i.Length != a.Length)
        {
            return false;
        }
        // 取参数
        string[] j;
        for (int k = 0; k < i.Length; k++)
        {
            // Empty segments skip the per-row check.
            if (!string.IsNullOrEmpty(i[k]))
            {
                j = System.Text.RegularExpressions.Regex.Split(i[k], System.Text.RegularExpressions.Regex.Escape(x2.SepaSigR), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                for (int l = 0; l < j.Length; l++)
                {
                    // Each row needs one field separator fewer than the group's field ids: for
                    // group "2,10,11", CountOf(",")-1 = 1, so "a,b" passes and "a" fails.
                    if (CountOf(x2.SepaSigF, j[l]) != CountOf(",", a[k]) - 1)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    private int CountOf(string tsepa, string bb)
    {
        int v = tsepa.Length;
        int y = 0;
        // Counts matches that don't overlap, left to right, by cutting off each match; for example
        // "::" in "a::::b" counts 2.
        for (int z = bb.IndexOf(tsepa); z >= 0; z = bb.IndexOf(tsepa))
        {
            y++;
            bb = bb.Substring(z + v);
        }
        return y;
    }
    #endregion
    #region 未启用part
    /// <summary>
    /// The reverse of parseXml2: it reads the root's tmp attribute and resolves the command the
    /// same way; LoadXml throws on malformed XML and nothing here catches it.
    /// </summary>
    public bool parseStr2(ESSmCmd_Fill x, string xmlStr, ref string returnStr)
    {
        System.Xml.XmlDocument a = new System.Xml.XmlDocument();
        a.LoadXml(xmlStr);
        System.Xml.XmlElement b = a.DocumentElement;
        string c = Pubfunc.getNodeAttr(b, "tmp");
        if (c != x.CmdName)
        {
            x = GetOne(CESEnum_KeyName.esbyname, c, true);
            if (x == null)
            {
                return false;
            }
        }
        else
        {
            if (x.csc.Count == 0)
            {
                LoadFieldInfo(ref x);
            }
        }
        return DescribeFillXml(x, xmlStr, ref returnStr);
    }

    private bool DescribeFillXml(ESSmCmd_Fill x, string xmlStr, ref string returnStr)
    {
        //    <d tmp='GetEvt' info=''>
        //      <t i='2'>
        //        <r n='1'>
        //          <f i='10' v='20160720060003'/>
        //        </r>
        //      </t>
        //    </d>
        if (string.IsNullOrEmpty(xmlStr))
        {
            return false;
        }

        // 将xmlStr细化成returnStr返回
        System.Xml.XmlDocument a = new System.Xml.XmlDocument();
        a.LoadXml(xmlStr);
        System.Xml.XmlElement b = a.DocumentElement;

        string returnErr = "";
        // The text starts with message 28104 and the command name; each known table adds a tabbed
        // 28105 line with its position and DtName, each row a 28106 line, and each known field a
        // "FldName=v" line.
        returnErr = GetErrMsg(28104) + Pubfunc.getNodeAttr(b, "tmp");
        int ntable = 0;
        int nrow = 0;
        int nfld = 0;
        string swho = "";
        string swhere = "";
        string skey = "";
        string sfield = "";

        foreach (System.Xml.XmlElement ta in b.ChildNodes)
        {
            ntable++;
            swho = Pubfunc.getNodeAttr(ta, "i");

            // Tables missing from csc are skipped but still counted in ntable, and fields missing
            // from csd are counted but not printed.
            if (x.csc.ContainsKey(swho))
            {
                skey = x.csc[swho];
                returnErr += System.Environment.NewLine;
                returnErr += "\t" + GetErrMsg(28105, ntable.ToString()) + skey;
                nrow = 0;
                foreach (System.Xml.XmlElement po in ta.ChildNodes)
                {
                    nrow++;
                    returnErr += System.Environment.NewLine;
                    returnErr += "\t\t" + GetErrMsg(28106, nrow.ToString());
                    nfld = 0;
                    foreach (System.Xml.XmlElement fo in po.ChildNodes)
                    {
                        nfld++;
                        swhere = Pubfunc.getNodeAttr(fo, "i");
                        if (x.csd.ContainsKey(swhere))
                        {
                            sfield = x.csd[swhere];
                            returnErr += System.Environment.NewLine;
                            returnErr += string.Format("\t\t\t{0}={1}", sfield, Pubfunc.getNodeAttr(fo, "v"));
                        }
                    }
                }
            }
        }
        returnStr = returnErr;
        return true;
    }
    #endregion
}
