using System;
using System.Xml;
using ObraVan;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Returns true only when the field e.chz uses the FldChg auto-id mode and at least one of its
    /// bound fields differs between the stored row keyed by b and the current data selected by c
    /// and d. Each lookup that fails passes its error to ThrowError.
    /// </summary>
    private bool acr(string b, string c, string d, cm e)
    {
        BOTable bOTable = new BOTable();
        bOTable.Connect(this.m_oDba);
        // First step: resolve the standard id from ES_FillStd by the standard name e.cib and type
        // e.cia.
        bOTable.SetTableName("ES_FillStd", "", "", "", "");
        bOTable.AddField("StdName", ESDataTypes.dbVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.AddField("StdType", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.AddField("StdId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.SetFilter("StdName", e.cib, "=", null);
        bOTable.SetFilter("StdType", e.cia, "=", null);
        bool flag = !bOTable.GetOne("StdId", false);
        if (flag)
        {
            this.ThrowError(bOTable.ErrInfo);
        }
        int fldValue = bOTable.GetFldValue<int>("StdId", 0, false);
        bOTable.Flds.Clear();
        bOTable.ClearFilter();
        bOTable.ClearValues();
        // Reuses the same BOTable, so fields, filters and values are cleared before each new table
        // is queried.
        bOTable.SetTableName("ES_RTF_STD", "", "", "", "");
        bOTable.AddField("StdId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.AddField("RtfId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.AddField("AutoIdGen", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.AddField("NoBindNoId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.AddField("NewIdBindChg", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        bOTable.SetFilter("StdId", fldValue, "=", null);
        bOTable.SetFilter("RtfId", e.chz, "=", null);
        bool flag2 = !bOTable.GetOne("", false);
        if (flag2)
        {
            this.ThrowError(bOTable.ErrInfo);
        }
        // The settings row for this standard and field supplies the generation mode and two flags
        // that are read as true only when they equal 1.
        CesEnum_AutoIdGen fldValue2 = (CesEnum_AutoIdGen)bOTable.GetFldValue<int>("AutoIdGen", 0, false);
        bool flag3 = bOTable.GetFldValue<int>("NoBindNoId", 0, false) == 1;
        bool flag4 = bOTable.GetFldValue<int>("NewIdBindChg", 0, false) == 1;
        // Any mode other than FldChg means the id never depends on bound-field changes, so the
        // answer is false without further queries.
        bool flag5 = fldValue2 != CesEnum_AutoIdGen.FldChg;
        bool result;
        if (flag5)
        {
            result = false;
        }
        else
        {
            bOTable.Flds.Clear();
            bOTable.ClearValues();
            bOTable.ClearFilter();
            // Lists the fields bound to e.chz; only rows with PartType 5 count as bindings here.
            bOTable.SetTableName("ES_V_RTFIDBIND", "", "", "", "");
            bOTable.AddField("RtfId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            bOTable.AddField("StdId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            bOTable.AddField("BindRtfId", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            bOTable.AddField("PartType", ESDataTypes.dbInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            bOTable.SetFilter("StdId", fldValue, "=", null);
            bOTable.SetFilter("RtfId", e.chz, "=", null);
            bOTable.SetFilter("PartType", 5, "=", null);
            bool flag6 = !bOTable.GetList(false, "", "", false, 0, false);
            if (flag6)
            {
                this.ThrowError(bOTable.ErrInfo);
            }
            // A field with no bindings has nothing that could change, so it never needs a new id.
            bool flag7 = bOTable.RecordNum == 0;
            if (flag7)
            {
                result = false;
            }
            else
            {
                List<int> list = new List<int>();
                for (int i = 0; i < bOTable.RecordNum; i++)
                {
                    list.Add(bOTable.GetFldValue<int>("BindRtfId", i, false));
                }
                ESRtTable eSRtTable = this.xi.ItemById(e.chy);
                BOTable bOTable2 = new BOTable();
                bOTable2.Connect(this.yc);
                // Physical table name: with chy 12 it is "T12"; when cif is 4 and cie is 3 it
                // becomes "T12_3".
                string str = "T" + e.chy.ToString();
                bool flag8 = e.cif == 4;
                if (flag8)
                {
                    str = str + "_" + e.cie.ToString();
                }
                bOTable2.SetTableName(str, "", "", "", "");
                bOTable2.AddField("kk", ESDataTypes.dbVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                // Columns are named "F" plus the field id, so the id field and every bound field
                // are read from the stored row in one query.
                bOTable2.AddField("F" + e.chz, DBHelper.BaseType2DataType(e.cig, e.cih, e.cii), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                for (int i = 0; i < list.Count; i++)
                {
                    ESRtField eSRtField = eSRtTable.Fields.ItemById(list[i]);
                    bOTable2.AddField("F" + eSRtField.Id.ToString(), DBHelper.BaseType2DataType(eSRtField.BaseType, 0, 0), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                }
                // kk is the record key; the stored row for record b is the baseline that current
                // values are compared against.
                bOTable2.SetFilter("kk", b, "=", null);
                bool flag9 = !bOTable2.GetOne("", false);
                if (flag9)
                {
                    this.ThrowError(bOTable2.ErrInfo);
                }
                // With NoBindNoId set, an empty stored value in any bound field means no id is
                // generated, so the method returns false at once.
                bool flag10 = flag3;
                if (flag10)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        ESRtField eSRtField = eSRtTable.Fields.ItemById(list[i]);
                        bool flag11 = string.IsNullOrEmpty(bOTable2.GetFldValue<string>("F" + eSRtField.Id, 0, false));
                        if (flag11)
                        {
                            return false;
                        }
                    }
                }
                int num = 0;
                string text = "";
                ESRtField eSRtField2 = eSRtTable.Fields.ItemById(e.chz);
                cGetData cGetData = new cGetData();
                cGetData.Connect(this.m_oDba);
                // Loads the current values of the template's record through cGetData, using c and
                // d as the record selectors.
                IESRecordset data = cGetData.GetData(eSRtTable, ref num, ref text, c, d, 0, 0, "", CESEnum_OrdType.eOrderByNone, "", "", "", null);
                // With NewIdBindChg set, a record that already has a non-empty id keeps it,
                // whatever its bound fields show.
                bool flag12 = flag4 && !string.IsNullOrEmpty(data.get_fieldsText(eSRtField2.Name, null));
                if (flag12)
                {
                    result = false;
                }
                else
                {
                    // Compares text values one field at a time and stops at the first mismatch.
                    // For example, stored "A","B" against current "A","C" returns true at the
                    // second field, and identical values return false.
                    bool flag13 = false;
                    for (int i = 0; i < list.Count; i++)
                    {
                        ESRtField eSRtField = eSRtTable.Fields.ItemById(list[i]);
                        string fldValue3 = bOTable2.GetFldValue<string>("F" + eSRtField.Id, 0, false);
                        string text2 = data.get_fieldsText(eSRtField.Name, null);
                        flag13 = (fldValue3 != text2);
                        bool flag14 = flag13;
                        if (flag14)
                        {
                            break;
                        }
                    }
                    result = flag13;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Collects the field ids tied to template b into one comma-separated set, then passes it with
    /// c and d to act. Ids come from the workflow field view and from the fields of the template's
    /// rules.
    /// </summary>
    private void acs(string b, string c, string d, ref bool e, ref bool f, ref bool g)
    {
        string text = "";
        IESRecordset iESRecordset = null;
        string str = "";
        cESParams cESParams = new cESParams();
        DBHelper.SetCol(ref cESParams, "rtId", b, ESDataTypes.dbVarChar, false, null, false, -1);
        str = "select rtfs from ES_v_WftRtfId where rtId=?";
        iESRecordset = this.m_oDba.ExecQuery(str, cESParams, null);
        bool flag = iESRecordset == null;
        if (flag)
        {
            this.ThrowError(this.m_oDba.errDescription);
        }
        while (!iESRecordset.eof)
        {
            // f_mergeSet adds the value to the comma-separated set in text, so ids that appear in
            // both queries are combined into that one set.
            Pubfunc.f_mergeSet(iESRecordset.get_fieldsText("rtfs", ""), ref text, ',');
            iESRecordset.MoveNext();
        }
        str = "select a.rtfId from ES_RuleRel_Rtfs a,ES_Rules b where b.rtId= ? and a.ruleId = b.ruleId";
        iESRecordset = this.m_oDba.ExecQuery(str, cESParams, null);
        bool flag2 = iESRecordset == null;
        if (flag2)
        {
            this.ThrowError(this.m_oDba.errDescription);
        }
        while (!iESRecordset.eof)
        {
            // The rule query returns single integer ids, which are converted to text before
            // merging.
            Pubfunc.f_mergeSet(iESRecordset.get_fieldsInt("rtfId", 0).ToString(), ref text, ',');
            iESRecordset.MoveNext();
        }
        ESRtTables tables = this.aam(b);
        // Parameter order differs from act's signature. The merged id set becomes act's d, c
        // becomes the work item list e, d becomes the XML g, and the two ref flags are passed
        // swapped.
        this.act(tables, text, c, d, ref f, ref e, g);
    }

    /// <summary>
    /// Turns the comma-separated work item ids in e into an SQL IN filter, parses g as XML, and
    /// looks up one Data element per field of every table in c.
    /// </summary>
    private void act(
      ESRtTables c,
      string d,
      string e,
      string g,
      ref bool a,
      ref bool f,
      bool h = true)
    {
        string str = "b.wiId in ('{0}')";
        // Example: e "w1,w2" gives "b.wiId in ('w1','w2')".
        str = string.Format(str, (object)e.Replace(",", "','"));
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(g);
        XmlElement documentElement = xmlDocument.DocumentElement;
        foreach (ESRtTable esRtTable in c)
        {
            foreach (ESRtField esRtField in esRtTable.Fields)
            {
                // Expects the <Data Id=".." v=".."/> layout that acz produces, matched on the
                // field id.
                XmlElement xmlElement = (XmlElement)documentElement.SelectSingleNode(string.Format("Data[@Id={0}]", esRtField.Id));
            }
        }
    }
    /// <summary>
    /// Batch form of acv. Entries of b and c are paired by index, with c[i] as the work item and
    /// record key and b[i] as the third argument to abx. The loop runs to c.Length, so b must have
    /// at least that many entries.
    /// </summary>
    private void acu(string[] b, string[] c, string d, int e, Dictionary<int, string> f = null, List<cm> g = null, bool h = false)
    {
        // The first transaction covers abx, the picture and link copies, and every explicit field
        // update for all records. It is committed before the aab phase starts.
        yc.BeginTrans();
        for (int i = 0; i < c.Length; i++)
        {
            string text = b[i];
            string text2 = c[i];
            string text3 = text2;
            // The work item id is passed as abx's fourth argument only when h is true; otherwise
            // an empty string is passed.
            this.abx(text3, d, text, h ? text2 : "", false, false);
            this.ya.Db2Local_(CESEnum_PicOrLink.ePic, text3, text, "", "", false, false, false, false);
            this.ya.Db2Local_(CESEnum_PicOrLink.eLink, text3, text, "", "", false, false, false, false);
            bool flag = f != null;
            if (flag)
            {
                ESRtField eSRtField = null;
                string str = "";
                cESParams cESParams = new cESParams();
                string text4 = "";
                foreach (int current in f.Keys)
                {
                    text4 = f[current];
                    eSRtField = this.xi.FindFld(current);
                    bool flag2 = eSRtField == null;
                    if (flag2)
                    {
                        // Every key of f must be a field id that xi can find; otherwise the
                        // message names the missing field and the template.
                        this.ThrowError(string.Format("There is no field with rtfId of {0} on template {1}", current, d));
                    }
                    // Example: field 15 in table 3 gives "update T3 set F15=? where kk=?", with
                    // the value typed from the field's base type, length and decimals.
                    str = "update T{0} set F{1}=? where kk=?";
                    str = string.Format(str, eSRtField.RttId, eSRtField.Id);
                    cESParams.Clear();
                    DBHelper.SetCol(ref cESParams, "v", text4, DBHelper.BaseType2DataType(eSRtField.BaseType, eSRtField.L, eSRtField.D), false, null, false, -1);
                    DBHelper.SetCol(ref cESParams, "kk", text3, ESDataTypes.dbVarChar, false, null, false, -1);
                    this.yc.ExecSql(ref str, cESParams, null, false, null);
                }
            }
        }
        this.yc.CommitTrans();
        // When no cm list is supplied, it is built by aac from template d and xe.adw.
        bool flag3 = g == null;
        if (flag3)
        {
            g = this.aac(d, this.xe.adw, false);
        }
        // Removes the first cm entry for each explicitly written field, so aab does not process
        // that field again.
        bool flag4 = f != null;
        if (flag4)
        {
            foreach (int current2 in f.Keys)
            {
                for (int j = 0; j < g.Count; j++)
                {
                    bool flag5 = g[j].chz == current2;
                    if (flag5)
                    {
                        g.RemoveAt(j);
                        break;
                    }
                }
            }
        }
        string text5 = "";
        // The aab phase runs only when xe.adw is non-empty, in its own transaction over the same
        // record pairs.
        bool flag6 = !string.IsNullOrEmpty(this.xe.adw);
        if (flag6)
        {
            this.yc.BeginTrans();
            for (int i = 0; i < c.Length; i++)
            {
                string text = b[i];
                string text2 = c[i];
                string wiId = text2;
                // text5 is passed by ref, so each aab call sees what the previous call left in it.
                this.aab(d, wiId, e, this.xe.adw, this.m_oConnState.loginInfo.sesId, text, ref text5, text2, g);
            }
            this.yc.CommitTrans();
        }
    }
    /// <summary>
    /// Writes the work item record c of template d. Its steps are abx, explicit field values from
    /// b, aab for the remaining cm entries, and a copy of pictures and links. Parameter i decides
    /// whether the work item id a is passed to abx.
    /// </summary>
    private void acv(string c, string d, string g, string a, int f, System.Collections.Generic.Dictionary<int, string> b = null, List<cm> h = null, bool i = false)
    {
        // The cm list is loaded before any write, so entries for written fields can be removed
        // from it.
        bool num18 = h == null;
        if (num18)
        {
            h = this.aac(d, this.xe.adw, false);
        }
        this.abx(c, d, g, (i == true) ? a : "", false, false);
        // A null or empty dictionary skips all direct updates.
        bool num19 = b != null && b.Count > 0;
        if (num19)
        {
            ESRtField eSRtField = null;
            string value = "";
            cESParams cESParams = new cESParams();
            string value2 = "";
            foreach (int key in b.Keys)
            {
                value2 = b[key];
                eSRtField = this.xi.FindFld(key);
                bool num20 = eSRtField == null;
                if (num20)
                {
                    this.ThrowError(string.Format("There is no field with rtfId of {0} on template {1}", key, d));
                }
                value = "update T{0} set F{1}=? where kk=?";
                value = string.Format(value, eSRtField.RttId, eSRtField.Id);
                cESParams.Clear();
                DBHelper.SetCol(ref cESParams, "v", value2, DBHelper.BaseType2DataType(eSRtField.BaseType, eSRtField.L, eSRtField.D), false, null, false, -1);
                DBHelper.SetCol(ref cESParams, "kk", c, ESDataTypes.dbVarChar, false, null, false, -1);
                this.yc.ExecSql(ref value, cESParams, null, false, null);
                // Only the first cm entry with a matching chz is removed for each written field.
                for (int num = 0; num < h.Count; num++)
                {
                    bool num21 = h[num].chz == key;
                    if (num21)
                    {
                        h.RemoveAt(num);
                        break;
                    }
                }
            }
        }
        string text = "";
        bool num24 = !string.IsNullOrEmpty(this.xe.adw);
        if (num24)
        {
            // Runs with the list that no longer holds the written fields; text collects whatever
            // aab returns by ref and is not read afterwards.
            this.aab(d, c, f, this.xe.adw, this.m_oConnState.loginInfo.sesId, g, ref text, a, h);
        }
        // Pictures and links are copied only for record keys that do not start with "rc".
        bool num25 = !c.StartsWith("rc");
        if (num25)
        {
            this.ya.Db2Local_(CESEnum_PicOrLink.ePic, c, g, "", "", false, false, false, false);
            this.ya.Db2Local_(CESEnum_PicOrLink.eLink, c, g, "", "", false, false, false, false);
        }
    }
    /// <summary>
    /// Entry used by acx. It turns an XML string of field values into a dictionary and finds the
    /// addIfNew flag from the work item's state before calling the dictionary overload.
    /// </summary>
    private void acv(string c, string d, string g, string a, int f, string b = "", List<cm> h = null)
    {
        Dictionary<int, string> dictionary = new Dictionary<int, string>();
        bool flag = !string.IsNullOrEmpty(b);
        if (flag)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(b);
            XmlElement documentElement = xmlDocument.DocumentElement;
            int num = 0;
            string text = "";
            // Each child node is cast to XmlElement, so b must hold only element children.
            // Example: <Datas><Data Id="7" v="x"/><Data Id="7" v="y"/></Datas> gives {7:"x"},
            // because a repeated Id keeps its first value.
            foreach (XmlElement xmlElement in documentElement.ChildNodes)
            {
                num = Pubfunc.getNodeAttr(xmlElement, "Id", 0);
                bool flag2 = !dictionary.ContainsKey(num);
                if (flag2)
                {
                    text = Pubfunc.getNodeAttr(xmlElement, "v", "");
                    dictionary.Add(num, text);
                }
            }
        }
        // addIfNew is true when the work item is still in the saved state or its First value is 1;
        // with no work item id it stays false.
        bool addIfNew = false;
        bool flag3 = !string.IsNullOrEmpty(a);
        if (flag3)
        {
            cWorkItemRepo cWorkItemRepo = new cWorkItemRepo();
            cWorkItemRepo.Connect(this.m_oDba);
            cWorkItem cWorkItem = cWorkItemRepo.gru(a);
            addIfNew = (cWorkItem.State1 == CESEnum_wiState1.wiState_Save || cWorkItem.First == 1);
        }
        this.acv(c, d, g, a, f, dictionary, h, addIfNew);
    }
    /// <summary>
    /// Creates a work item repository and joins it to this object's current transaction.
    /// </summary>
    private void acw(ref string b, int c, bool d, bool e = false, bool f = false, bool g = false, string h = "")
    {
        cWorkItemRepo cWorkItemRepo = new cWorkItemRepo();
        cWorkItemRepo.JoinTrans(this);
    }
    /// <summary>
    /// Returns true only when every pass it runs leaves no failed item. Committed work item ids are
    /// appended to commitWiIds as a comma-separated list.
    /// </summary>
    public bool CommitDataWriterWorkItems(ref string commitWiIds, bool autoCommitOnServer = false, bool sendMsg = false, DBAgent dbAgent = null)
    {
        bool result;
        bool flag = autoCommitOnServer;
        if (flag)
        {
            // On the server only the DeadLine pass runs, and it writes straight into commitWiIds.
            result = this.acx(ref commitWiIds, Enum_AutoCommitType.DeadLine, sendMsg, dbAgent);
        }
        else
        {
            string text = "";
            // Otherwise the ByURule pass runs first, and the SenderIsSelf pass runs only if
            // ByURule succeeded. The result is that of the last pass run.
            bool flag2 = this.acx(ref text, Enum_AutoCommitType.ByURule, sendMsg, dbAgent);
            Pubfunc.f_appItemToList(text, ref commitWiIds, ",", false);
            bool flag3 = flag2;
            if (flag3)
            {
                text = "";
                flag2 = this.acx(ref text, Enum_AutoCommitType.SenderIsSelf, sendMsg, dbAgent);
                Pubfunc.f_appItemToList(text, ref commitWiIds, ",", false);
            }
            result = flag2;
        }
        return result;
    }
    /// <summary>
    /// Commits the pending work items of the given kind, looping until gkh returns nothing more.
    /// For DeadLine and SenderIsSelf a failing item is rolled back and recorded, and the loop moves
    /// on. For ByURule the first failure ends the method with false.
    /// </summary>
    private bool acx(ref string b, Enum_AutoCommitType c, bool d = false, DBAgent e = null)
    {
        this.ClearErr();
        // Keys are template ids. Each value holds items separated by "##@@", and each item holds
        // fields separated by "@|#$".
        Dictionary<string, string> dictionary = this.xl.gkh(this.xb.UserId, c);
        bool flag = dictionary.Count == 0;
        bool result;
        if (flag)
        {
            result = true;
        }
        else
        {
            string[] array = null;
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            int num = 0;
            int num2 = 0;
            string text5 = "";
            string text6 = "";
            cTmpRepo cTmpRepo = new cTmpRepo();
            cTmpRepo.Connect(this.m_oConnState, "", this.m_sLocalDbKey);
            cSaveResult cSaveResult = new cSaveResult();
            bool flag2 = false;
            bool flag3 = false;
            string text7 = "";
            Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
            string text8 = "";
            // Error text layout: template name, then fields 3, 0, 1 and 5 of the item, then the
            // error, for example "(Tpl-x-rc1-w1-y)message".
            string text10 = "({0}-{1}-{2}-{3}-{4}){5}";
            // Holds the raw text of items that failed. They are skipped on later passes, and the
            // method returns true only if this list ends empty.
            List<string> list = new List<string>();
            // Counts items attempted in the current pass that were not already failed; zero means
            // the pass only saw known failures.
            int num3 = 0;
            cRuleAgent ruleAgent = new cRuleAgent();
            ruleAgent.Connect(this.st, "", this.m_sLocalDbKey);
            try
            {
                // Each pass starts a transaction and clears the per-pass collections xj and
                // xl.ghr.
                while (dictionary.Count > 0)
                {
                    BeginTrans(ref flag3);
                    this.xj.Clear();
                    this.xl.ghr.Clear();
                    num3 = 0;
                    foreach (string current in dictionary.Keys)
                    {
                        cTmpRepo.bbe(this.xf, current);
                        cRuleQrys dst = this.acp(current, num);
                        // Sets xi to the current template, which acv, acr and the error messages
                        // read.
                        this.xi = this.aam(current);
                        text = dictionary[current];
                        string[] items = text.Split(new string[]
                        {
                            "##@@"
                        }, StringSplitOptions.None);
                        for (int i = 0; i < items.Length; i++)
                        {
                            string text11 = items[i];
                            bool flag5 = !list.Contains(text11);
                            if (flag5)
                            {
                                num3++;
                                // Field 0 is the record id, 1 the work item id, 2 and 4 integers,
                                // 3 and 5 text, and 6 "1" when rules must run. Fewer than seven
                                // fields or a non-numeric integer field throws, and the outer
                                // catch turns that into false.
                                array = text11.Split(new string[]
                                {
                                    "@|#$"
                                }, StringSplitOptions.None);
                                text2 = array[0];
                                text4 = array[1];
                                num = int.Parse(array[2]);
                                text3 = array[3];
                                num2 = int.Parse(array[4]);
                                text6 = array[5];
                                bool hasRules = array[6] == "1";
                                text5 = text4;
                                this.zq(current, num2, num, false);
                                cESParams cESParams = new cESParams();
                                DBHelper.SetCol(ref cESParams, "rcId", text2, ESDataTypes.dbVarChar, false, null, false, -1);
                                string text12 = "";
                                // A form file is fetched only when ES_RcAdd has a row for this
                                // record id.
                                IESRecordset iESRecordset = this.m_oDba.ExecQuery("select PhyFileName from ES_RcAdd Where rcId = ?", cESParams, null);
                                try
                                {
                                    bool flag6 = !iESRecordset.eof;
                                    if (flag6)
                                    {
                                        // The file extension is looked up once per template and
                                        // cached in dictionary2, so later items of the same
                                        // template reuse it.
                                        bool flag7 = dictionary2.ContainsKey(current);
                                        if (flag7)
                                        {
                                            text8 = dictionary2[current];
                                        }
                                        else
                                        {
                                            cESParams = new cESParams();
                                            DBHelper.SetCol(ref cESParams, "rtId", current, ESDataTypes.dbVarChar, false, null, false, -1);
                                            IESRecordset iESRecordset2 = this.m_oDba.ExecQuery("select FileFormat from ES_Tmp Where rtId = ?", cESParams, null);
                                            try
                                            {
                                                text8 = this.acy((CESEnum_fileFormat)iESRecordset2.get_fieldsInt("FileFormat", 0));
                                                dictionary2.Add(current, text8);
                                            }
                                            finally
                                            {
                                                bool flag8 = iESRecordset2 != null;
                                                if (flag8)
                                                {
                                                    iESRecordset2.Dispose();
                                                }
                                            }
                                        }
                                        // The file name is the record id plus the template's
                                        // extension, for example "rc1.xlsx"; GetFormFile may
                                        // change it through ref.
                                        text12 = text2 + "." + text8;
                                        ESFormFileRepo eSFormFileRepo = new ESFormFileRepo();
                                        eSFormFileRepo.Connect(this.st, "", "");
                                        eSFormFileRepo.GetFormFile(text2, ref text12, text5, this.st.db);
                                    }
                                }
                                finally
                                {
                                    bool flag9 = iESRecordset != null;
                                    if (flag9)
                                    {
                                        iESRecordset.Dispose();
                                    }
                                }
                                text7 = "";
                                // Only the automatic kinds fill fields with their configured
                                // auto-commit values; ByURule passes an empty string, which gives
                                // an empty dictionary in acv.
                                bool flag10 = c == Enum_AutoCommitType.DeadLine || c == Enum_AutoCommitType.SenderIsSelf;
                                if (flag10)
                                {
                                    text7 = this.acz(current, num);
                                    bool flag11 = this.xg != null;
                                    if (flag11)
                                    {
                                        this.xg.ClearUserInfo();
                                    }
                                }
                                this.acv(text5, current, text2, text4, num2, text7, null);
                                bool flag12 = hasRules;
                                if (flag12)
                                {
                                    // Rules run only for items flagged with "1" in field 6, using
                                    // the rule queries built by acp for this template.
                                    this.acq(dst, current, text2, text3, num2, text5, ruleAgent);
                                }
                                try
                                {
                                    string text13 = text5;
                                    string a = current;
                                    string b2 = text2;
                                    bool flag13 = false;
                                    string text14 = text4;
                                    int num5 = num;
                                    string c2 = text3;
                                    bool flag14 = false;
                                    // DeadLine commits are passed to ack as already committed.
                                    bool hasCommited = c == Enum_AutoCommitType.DeadLine;
                                    bool flag15 = !this.ack(text13, a, b2, ref cSaveResult, flag13, text14, num5, c2, flag14, num2, "", false, false, false, false, false, "", text12, hasCommited);
                                    if (flag15)
                                    {
                                        SetErr(string.Format(text10, new object[]
                                        {
                                        xi.Item(0).RtName,
                                        text3,
                                        text2,
                                        text4,
                                        text6,
                                        ErrInfo.ErrDescription
                                        }), CESEnum_ErrType.Customed);
                                        // For the automatic kinds, a failed commit is recorded,
                                        // its work is rolled back, a fresh transaction opens, and
                                        // processing goes on with the next item.
                                        bool flag16 = c == Enum_AutoCommitType.DeadLine || c == Enum_AutoCommitType.SenderIsSelf;
                                        if (flag16)
                                        {
                                            bool flag17 = !list.Contains(items[i]);
                                            if (flag17)
                                            {
                                                list.Add(items[i]);
                                            }
                                            RollbackTrans(ref flag3);
                                            BeginTrans(ref flag3);
                                            continue;
                                        }
                                        result = false;
                                        return result;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The log entry is written and committed on a separate
                                    // accessor, so it is kept apart from the rollback that
                                    // follows.
                                    IDBAccessor dbOperator = DBHelper.CreateDba(this.st, "");
                                    DBHelper.LogAction(dbOperator, this.m_oConnState, this.GetErrMsg(53141, new string[0]), string.Format(text10, new object[]
                                    {
                                    xi.Item(0).RtName,
                                    text3,
                                    text2,
                                    text4,
                                    text6,
                                    ex.Message
                                    }), current, text2, text4, CESEnum_LogType.UserOperation);
                                    dbOperator.CommitTrans();
                                    dbOperator.CloseConn();
                                    this.SetErr(string.Format(text10, new object[]
                                    {
                                    xi.Item(0).RtName,
                                    text3,
                                    text2,
                                    text4,
                                    text6,
                                    ex.Message
                                    }), CESEnum_ErrType.Customed);
                                    bool flag18 = c == Enum_AutoCommitType.DeadLine || c == Enum_AutoCommitType.SenderIsSelf;
                                    if (flag18)
                                    {
                                        bool flag19 = !list.Contains(items[i]);
                                        if (flag19)
                                        {
                                            list.Add(items[i]);
                                        }
                                        RollbackTrans(ref flag3);
                                        BeginTrans(ref flag3);
                                        continue;
                                    }
                                    result = false;
                                    return result;
                                }
                                // The work item and any new normal work item ids reported by ack
                                // are added to the output list b.
                                Pubfunc.f_appItemToList(text4, ref b, ",", false);
                                Pubfunc.f_appItemToList(cSaveResult.newNormalWiIds, ref b, ",", false);
                                // For the automatic kinds each item is committed on its own
                                // through ach, so a later failure cannot undo earlier items.
                                bool flag20 = c == Enum_AutoCommitType.DeadLine || c == Enum_AutoCommitType.SenderIsSelf;
                                if (flag20)
                                {
                                    try
                                    {
                                        bool flag21 = !this.ach(ref flag3, text5);
                                        if (flag21)
                                        {
                                            IDBAccessor dbOperator2 = DBHelper.CreateDba(this.st, "");
                                            DBHelper.LogAction(dbOperator2, this.m_oConnState, this.GetErrMsg(53141, new string[0]), string.Format(text10, new object[]
                                            {
                                            xi.Item(0).RtName,
                                            text3,
                                            text2,
                                            text4,
                                            text6,
                                            this.ErrInfo.ErrDescription
                                            }), current, text2, text4, CESEnum_LogType.UserOperation);
                                            dbOperator2.CommitTrans();
                                            dbOperator2.CloseConn();
                                            this.SetErr(String.Format(text10, new object[]
                                            {
                                           xi.Item(0).RtName,
                                           text3,
                                           text2,
                                           text4,
                                           text6,
                                           ErrInfo.ErrDescription
                                            }), CESEnum_ErrType.Customed);

                                            bool flag22 = !list.Contains(items[i]);
                                            if (flag22)
                                            {
                                                list.Add(items[i]);
                                            }
                                            RollbackTrans(ref flag3);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        DBHelper.LogAction(this.m_oDba, this.m_oConnState, this.GetErrMsg(53141, new string[0]), string.Format(text10, new object[]
                                        {
                                        xi.Item(0).RtName,
                                        text3,
                                        text2,
                                        text4,
                                        text6,
                                        ex.Message
                                        }), current, text2, text4, CESEnum_LogType.UserOperation);
                                        this.SetErr("Error in cESM.CommitDataWriterWorkItems: " + ex.Message, CESEnum_ErrType.Customed);
                                        bool flag23 = !list.Contains(items[i]);
                                        if (flag23)
                                        {
                                            list.Add(items[i]);
                                        }
                                        RollbackTrans(ref flag3);
                                    }
                                    // A new transaction opens after every item, whether its commit
                                    // succeeded or was rolled back.
                                    BeginTrans(ref flag3);
                                }
                            }
                        }
                    }
                    // After all templates, abr processes the collected xj entries, and ach commits
                    // what remains of the pass.
                    this.abr(this.xj);
                    flag2 = this.ach(ref flag3, text5);
                    if (!flag2)
                    {
                        result = false;
                        return result;
                    }
                    bool flag24 = c == Enum_AutoCommitType.DeadLine || c == Enum_AutoCommitType.SenderIsSelf;
                    if (flag24)
                    {
                        // A pass with no new items means only known failures are left, so the loop
                        // switches to the user's ByURule items and ends if there are none.
                        bool flag25 = num3 == 0;
                        if (flag25)
                        {
                            dictionary = this.xl.gkh(this.xb.UserId, Enum_AutoCommitType.ByURule);
                            bool flag26 = dictionary.Count == 0;
                            if (flag26)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Otherwise the same kind is fetched again with user id 0; an empty
                            // DeadLine result falls back to SenderIsSelf items.
                            dictionary = this.xl.gkh(0, c);
                            bool flag27 = dictionary.Count == 0 && c == Enum_AutoCommitType.DeadLine;
                            if (flag27)
                            {
                                dictionary = this.xl.gkh(0, Enum_AutoCommitType.SenderIsSelf);
                            }
                        }
                    }
                    // ByURule always refetches for the current user, and the automatic kinds also
                    // do so once their own kind is empty. The loop ends when the fetched
                    // dictionary is empty.
                    if (c == Enum_AutoCommitType.ByURule || (flag24 && dictionary.Count == 0))
                    {
                        dictionary = this.xl.gkh(this.xb.UserId, Enum_AutoCommitType.ByURule);
                    }
                    if (this.xn != CESEnum_IMesop.esopNotify)
                    {
                        cIMA.SendMsgNotify(this.st, this.xn);
                    }
                }
                // One submit message lists all committed work item ids, sent only when d is true
                // and at least one id was collected.
                bool flag28 = d && !string.IsNullOrEmpty(b);
                if (flag28)
                {
                    cSendMessage.Init(this.m_oConnState.server, this.m_oConnState.port, this.m_oConnState.proxy, this.m_oConnState.db);
                    cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "", "", "", b, "", "", 0, "", e);
                }
                result = (list.Count == 0);

            }
            catch (Exception ex)
            {
                // Unexpected errors are logged only for DeadLine runs; every kind reports the
                // error and returns false.
                bool flag29 = c == Enum_AutoCommitType.DeadLine;
                if (flag29)
                {
                    DBHelper.LogAction(this.m_oConnState, this.GetErrMsg(53141, new string[0]), ex.Message, "", "", "", CESEnum_LogType.UserOperation);
                }
                this.SetErr("Error in cESM.CommitDataWriterWorkItems: " + ex.Message, CESEnum_ErrType.Customed);
                result = false;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the transaction state
                // tracked in flag3 is always finished.
                this.EndTrans(flag3);
            }
        }
        return result;
    }
    /// <summary>
    /// Maps a template's file format to a file extension; xlsx, xlsm and xlsb map to their names,
    /// and any other value gives "xls".
    /// </summary>
    private string acy(CESEnum_fileFormat b = CESEnum_fileFormat.xls)
    {
        string result = "xls";
        switch (b)
        {
            case CESEnum_fileFormat.xlsx:
                result = "xlsx";
                break;
            case CESEnum_fileFormat.xlsm:
                result = "xlsm";
                break;
            case CESEnum_fileFormat.xlsb:
                result = "xlsb";
                break;
        }
        return result;
    }

    /// <summary>
    /// Builds the auto-commit XML for template b and the value c from the workflow fields that have
    /// AutoCommitData. It returns "" when no field has any.
    /// </summary>
    private string acz(string b, int c)
    {
        cWorkflowRepo cWorkflowRepo = new cWorkflowRepo();
        cWorkflowRepo.Connect(this.yc);
        cWftFlds cWftFlds = new cWftFlds();
        cWorkflowRepo.InitWftFlds(b, c, ref cWftFlds);
        bool flag = cWftFlds == null || cWftFlds.Count == 0;
        string result;
        if (flag)
        {
            result = "";
        }
        else
        {
            XmlDocument xmlDocument = new XmlDocument();
            // Example output: <Datas><Data Id="15" v="Done"/></Datas>, the layout parsed by the
            // string overload of acv.
            XmlElement xmlElement = xmlDocument.CreateElement("Datas");
            foreach (CESType_wftFld current in cWftFlds)
            {
                bool flag2 = !string.IsNullOrEmpty(current.AutoCommitData);
                if (flag2)
                {
                    XmlElement xmlElement2 = xmlDocument.CreateElement("Data");
                    xmlElement2.SetAttribute("Id", current.RtfId.ToString());
                    xmlElement2.SetAttribute("v", current.AutoCommitData);
                    xmlElement.AppendChild(xmlElement2);
                }
            }
            bool flag3 = xmlElement.ChildNodes.Count == 0;
            if (flag3)
            {
                result = "";
            }
            else
            {
                result = xmlElement.OuterXml;
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the id column of the row whose ObjId matches. Only the four listed object types choose
    /// a table: rtId for templates and Word templates, StdId for queries, and CmdId for SMS
    /// queries.
    /// </summary>
    public string GetRtId(int objId, CESEnum_objType objType)
    {
        this.ClearErr();
        BOTable bOTable = null;
        string text = "";
        CESEnum_objType cESEnum_objType = objType;
        switch (cESEnum_objType)
        {
            case CESEnum_objType.objRt:
                bOTable = new cTmpRepo().SubTable("ES_Tmp");
                text = "rtId";
                break;
            case CESEnum_objType.objWord:
                bOTable = new ESTmpWordRepo().MainTable;
                text = "rtId";
                break;
            case CESEnum_objType.objQry:
                bOTable = new ESQryRepo().SubTable("ES_StdQry");
                text = "StdId";
                break;
            case CESEnum_objType.objSmsQry:
                bOTable = new ESSmCmdQryRepo().SubTable("ES_SmQry");
                text = "CmdId";
                break;
        }
        bOTable.Connect(this.m_oDba);
        bOTable.SetFilter("ObjId", objId, "=", null);
        bool flag = !bOTable.GetOne(text, false);
        string result;
        if (flag)
        {
            // On a failed lookup the error is recorded and an empty string returned instead of
            // throwing.
            this.SetErr(bOTable.ErrInfo);
            result = "";
        }
        else
        {
            string fldText = bOTable.GetFldText(text, 0);
            result = fldText;
        }
        return result;
    }
    /// <summary>
    /// Runs reminder processing for the work items that gsu returns in every application database.
    /// It returns false when any database reported an error or an exception occurred.
    /// </summary>
    public bool MakeReminderMails()
    {
        bool result;
        try
        {
            ESApplicationRepo eSApplicationRepo = new ESApplicationRepo();
            eSApplicationRepo.Connect(this.st, "", "");
            cESApplications cESApplications = eSApplicationRepo.GetAll();
            bool flag = cESApplications == null;
            if (flag)
            {
                this.SetErr(eSApplicationRepo.ErrInfo);
                result = false;
            }
            else
            {
                CESTypeConnState cESTypeConnState = this.st;
                string text = "";
                // Each application switches the connection state to its own database and
                // application id before the repositories connect.
                foreach (cESApplication current in cESApplications)
                {
                    cESTypeConnState.db = current.Db;
                    cESTypeConnState.loginInfo.appId = current.AppId;
                    cWorkItemRepo cWorkItemRepo = new cWorkItemRepo();
                    cWorkItemRepo.Connect(cESTypeConnState, "", "");
                    cWorkItems cWorkItems = cWorkItemRepo.gsu();
                    bool flag2 = cWorkItems == null;
                    if (flag2)
                    {
                        this.SetErr(cWorkItemRepo.ErrInfo);
                        // A failure in one database is added as a line "(db,number)description"
                        // and the loop goes on to the next application.
                        text = string.Concat(new string[]
                        {
                            text,
                            "(",
                            cESTypeConnState.db,
                            ",",
                            cWorkItemRepo.ErrNumber.ToString(),
                            ")",
                            cWorkItemRepo.ErrDescription,
                            "\n"
                        });
                    }
                    else
                    {
                        // gkk is called only when the database returned at least one work item.
                        bool flag3 = cWorkItems.Count != 0;
                        if (flag3)
                        {
                            cProcInstRepo cProcInstRepo = new cProcInstRepo();
                            cProcInstRepo.Connect(cESTypeConnState, "", "");
                            bool flag4 = !cProcInstRepo.gkk(cWorkItems);
                            if (flag4)
                            {
                                text = string.Concat(new string[]
                                {
                                    text,
                                    "(",
                                    cESTypeConnState.db,
                                    ",",
                                    cProcInstRepo.ErrNumber.ToString(),
                                    ")",
                                    cProcInstRepo.ErrDescription,
                                    "\n"
                                });
                            }
                        }
                    }
                }
                // Any collected line makes the whole call fail, with all lines reported together
                // as one customised error.
                bool flag5 = text.Length > 0;
                if (flag5)
                {
                    this.SetErr(text, CESEnum_ErrType.Customed, "");
                    result = false;
                }
                else
                {
                    result = true;
                }
            }
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            result = false;
        }
        return result;
    }
}
