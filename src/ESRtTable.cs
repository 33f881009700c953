using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// A table of a template (ES_Rtts) over a data table (DBTable). Its data lives in the physical
/// table RealName (with the system columns ExcelServerRtId, ExcelServerRcId, ExcelServerRn, ...),
/// in the work-item copy RealName_wi, and while a form is edited in the local tables "T"+Id (for a
/// cross table T{Id}_0 data, _1 row headers, _2 column headers, keyed by kk).
/// </summary>
public class ESRtTable : BOItem
{
    private readonly ESDBTable m_oDt = new ESDBTable();
    private readonly ESRtFields m_oFields = new ESRtFields();
    private readonly List<ESAttchField> m_oAttchFields = new List<ESAttchField>();

    public int Id { get; set; }
    public int Id_0 { get; set; }
    public string RtId = "";
    public string RtName = "";
    public int SheetId;
    public string SheetName = "";
    public CESEnum_TabStyle Style;
    public bool ExtDownward;
    public bool ExtRightward;
    public bool Hidden;
    public int Num;
    public string Alias = "";
    public bool Required;
    public string SysFldOrd = "";
    public CESEnum_CrossTabShowType ShowType;
    public CESEnum_StatisticPos StatisticPos;
    public CESEnum_StatisticType StatisticType;
    public int LabelColor;
    public bool NotSaveEmptyVal;
    /// <summary>RefName as the view gives it (the name SQL refers to the data table by).</summary>
    public string DtRefName = "";
    public int SupportTrans;
    public ObraVan.DBMSTypes DbmsType;
    /// <summary>The range of sheet cells the table covers, grown to cover all its fields.</summary>
    public int Rf, Rt, Cf, Ct;
    /// <summary>Comma list of the ids of the fields hidden for the current user and task.</summary>
    public string HiddenFlds = "";
    /// <summary>Comma list of the ids of the fields the user hid on the workbench.</summary>
    public string HiddenFldsOnWorkbench = "";
    /// <summary>The join hint used when the data table is joined with ES_RepCase ("", "hash", "loop", "merge", "remote").</summary>
    public string JoinHint = "";
    /// <summary>The user's rights on the records of the table, as the XML the workbench queries read.</summary>
    public string cmf = "";
    /// <summary>The command timeout, in seconds, of the writes to the data table (0: the connection's).</summary>
    public int cme;

    /// <summary>The data table the template table is built on.</summary>
    public ESDBTable DBTable => m_oDt;
    /// <summary>The table the records are kept in: the data table itself.</summary>
    public ESDBTable RecTable => m_oDt;
    public ESRtFields Fields => m_oFields;
    public List<ESAttchField> AttchFields => m_oAttchFields;

    public int DtId { get => m_oDt.Id; set => m_oDt.Id = value; }
    public int DtId_0 { get => m_oDt.Id_0; set => m_oDt.Id_0 = value; }
    public string Name { get => m_oDt.Name; set => m_oDt.Name = value; }
    public string Name_0 { get => m_oDt.Name_0; set => m_oDt.Name_0 = value; }
    public string RealName { get => m_oDt.RealName; set => m_oDt.RealName = value; }
    public int DsId { get => m_oDt.DsId; set => m_oDt.DsId = value; }
    public bool Created { get => m_oDt.Created; set => m_oDt.Created = value; }
    public bool InLinkServer => m_oDt.InLinkServer;

    /// <summary>The name SQL uses for the data table: the view's RefName, else the bracketed real name (or name).</summary>
    public string RefName
    {
        get
        {
            if (!string.IsNullOrEmpty(DtRefName)) return DtRefName;
            string n = m_oDt.RefName(true);
            return string.IsNullOrEmpty(n) ? SqlHelper.AddSquareBrackets(Name ?? "") : n;
        }
    }

    /// <summary>The data source of a table on a linked server (0 for a local table).</summary>
    public int gvf => DsId;
    /// <summary>The join hint (see JoinHint).</summary>
    public string gvi => JoinHint;
    /// <summary>Comma list of the result columns (alias or name) of the encrypted fields shown decrypted.</summary>
    public string gvg => string.Join(",", Fields.Where(f => f.DataEncrypt && f.DataDecrypt && !f.IsVirtual).Select(f => f.Alias == "" ? f.Name : f.Alias));
    /// <summary>Ids of the fields numbered by an auto-number standard.</summary>
    public List<int> gvj => Fields.Where(f => f.StdType == CESEnum_StdType.stdAutoId).Select(f => f.Id).ToList();

    /// <summary>The grouping fields, in group order.</summary>
    public List<ESRtField> GrpFields => Fields.Where(f => f.GrpNo > 0).OrderBy(f => f.GrpNo).ToList();
    public bool HasGrp => Fields.Any(f => f.GrpNo > 0);
    /// <summary>True when fields define the order of the records (OrdNo).</summary>
    public bool UseDataFieldOrder => Fields.Any(f => f.OrdNo > 0);
    /// <summary>Comma list of the real names of the key fields.</summary>
    public string PkFlds => string.Join(",", Fields.Where(f => f.IsPk && !f.IsVirtual).Select(f => f.RealName));

    /// <summary>The user's field order on the workbench (the "fldsord" list of the user option: field ids, "F" prefix allowed).</summary>
    public string FldsOrdOnWorkbench = "";

    /// <summary>
    /// Ids of the fields and attached fields in the order the workbench shows them: first those the
    /// user's order (FldsOrdOnWorkbench) lists, then the others in their own order.
    /// </summary>
    public List<int> OrdFieldsOnWorkbench()
    {
        var ids = new List<int>();
        foreach (string s in (FldsOrdOnWorkbench ?? "").Split(','))
        {
            string t = s.Trim().TrimStart('F', 'f');
            if (int.TryParse(t, out int id) && !ids.Contains(id) && (Fields.ContainsId(id) || AttchFields.Any(a => a.Id == id))) ids.Add(id);
        }
        ids.AddRange(Fields.Select(f => f.Id).Where(id => !ids.Contains(id)).ToList());
        ids.AddRange(AttchFields.Select(a => a.Id).Where(id => !ids.Contains(id)).ToList());
        return ids;
    }

    /// <summary>True when the key fields differ from the stored ones; pkFlds gets the new key list.</summary>
    public bool PkChanged(ref string pkFlds)
    {
        pkFlds = PkFlds;
        return Fields.Any(f => f.IsPk != f.gvb.IsPk_0 || (f.IsPk && f.Name != f.Name_0));
    }

    /// <summary>Comma list of the bracketed real names of the stored fields (without identity columns when exceptIdentity).</summary>
    public string GetFldList(bool exceptIdentity) => string.Join(",", StoredFields(exceptIdentity).Select(f => SqlHelper.AddSquareBrackets(f.RealName)));
    public string GetFldNames(bool exceptIdentity) => string.Join(",", StoredFields(exceptIdentity).Select(f => f.RealName));
    public string cno(bool exceptIdentity) => GetFldList(exceptIdentity);

    private IEnumerable<ESRtField> StoredFields(bool exceptIdentity) => Fields.Where(f => !f.IsVirtual && !(exceptIdentity && f.IsIdentity));

    /// <summary>Finishes a load: each field gets the table's ids and names, and the loaded values become the stored ones.</summary>
    public void cnd()
    {
        foreach (ESRtField f in Fields)
        {
            if (f.RttId == 0) f.RttId = Id;
            if (string.IsNullOrEmpty(f.RtId)) f.RtId = RtId;
            if (f.DtId == 0) f.DtId = DtId;
            if (string.IsNullOrEmpty(f.DtName)) f.DtName = Name;
            if (string.IsNullOrEmpty(f.DtRefName)) f.DtRefName = DtRefName;
            if (string.IsNullOrEmpty(f.FullName)) f.FullName = f.DtName + "." + f.Name;
        }
    }

    /// <summary>After a committed save: the current ids and names become the stored ones, for the table and its fields.</summary>
    public void AcceptChanges()
    {
        Id_0 = Id;
        m_oDt.__n517a53d11601961337305597();
        foreach (ESRtField f in Fields) f.cbf();
        ExistsInDB = true;
    }

    internal override void __n517a53d11601961337305597() => AcceptChanges();

    /// <summary>Before an export: the merge-dependency of each field is written by name, as the import reads it.</summary>
    public void PrepareExport()
    {
        foreach (ESRtField f in Fields)
        {
            ESRtField dep = f.MergeDependFld == 0 ? null : Fields.ItemById(f.MergeDependFld);
            f.MergeDependFldName = dep == null ? "" : dep.Name;
            if (string.IsNullOrEmpty(f.FullName)) f.FullName = Name + "." + f.Name;
        }
    }

    /// <summary>Reads the fields of the table from the application database db (its own accessor).</summary>
    public void LoadFields(string db, bool brief)
    {
        var repo = new ESRtFieldRepo();
        repo.Connect(DBHelper.CreateDba(new CESTypeConnState { db = db }, db));
        Fields.Clear();
        ESRtTable t = this;
        repo.GetFldsOnRtt(ref t, brief);
    }

    #region tables of the data
    private void AddSysFlds(BOTable bt)
    {
        bt.AddField("ExcelServerRtId", ESDataTypes.esString, "", "", 20);
        bt.AddField("ExcelServerRcId", ESDataTypes.esString, "", "", 20);
        bt.AddField("ExcelServerRn", ESDataTypes.esInt);
        bt.AddField("ExcelServerCn", ESDataTypes.esInt);
        bt.AddField("ExcelServerWiId", ESDataTypes.esString, "", "", 20);
        bt.AddField("ExcelServerCHG", ESDataTypes.esInt);
        bt.AddField("ExcelServerRC1", ESDataTypes.esString, "", "", 20);
    }

    private string DataTableName(string suffix, bool viaLinkSvr)
    {
        if (InLinkServer && string.IsNullOrEmpty(suffix)) return m_oDt.RefName(viaLinkSvr);
        string n = string.IsNullOrEmpty(RealName) ? Name : RealName;
        return SqlHelper.AddSquareBrackets(n.Trim('[', ']') + suffix);
    }

    /// <summary>The data table (suffix "_wi": its work-item copy) with the stored fields by real name and the system columns.</summary>
    public BOTable cnn(string suffix = "", bool viaLinkSvr = true)
    {
        var bt = new BOTable();
        bt.SetTableName(DataTableName(suffix, viaLinkSvr));
        foreach (ESRtField f in Fields.Where(f => !f.IsVirtual))
            bt.AddField(f.RealName, DBHelper.BaseType2DataType(f.BaseType, f.L, f.D), "", "", f.L);
        AddSysFlds(bt);
        return bt;
    }

    /// <summary>As cnn, but the fields go by their names (each read and written through its real name).</summary>
    public BOTable GetBT(string suffix, bool viaLinkSvr)
    {
        var bt = new BOTable();
        bt.SetTableName(DataTableName(suffix, viaLinkSvr));
        foreach (ESRtField f in Fields.Where(f => !f.IsVirtual))
            bt.AddField(f.Name, DBHelper.BaseType2DataType(f.BaseType, f.L, f.D), "", "", f.L, false, CESEnum_SysId.none, false, f.RealName);
        AddSysFlds(bt);
        return bt;
    }

    /// <summary>
    /// The local table the form's values are staged in: "T"+Id with a column F{RtfId} per field and
    /// kk, rn, mark, cn. A cross table has three: part 0 the data (T{Id}_0, alias D), 1 the row
    /// headers (_1, R), 2 the column headers (_2, C); a header part has rn0 (the source row) in
    /// place of cn and only the fields of its HeadMark.
    /// </summary>
    public BOTable GetLocalBT(int part) => StageBT("T" + Id, part, true);
    public BOTable GetLocalBT() => GetLocalBT(0);
    public BOTable cnk(int part) => GetLocalBT(part);
    public BOTable cnk() => GetLocalBT(0);

    /// <summary>The server-side staging tables of a big cross table: prefix_T{Id}_{part}.</summary>
    public BOTable GetBigCrossBT(int part, string prefix)
    {
        BOTable bt = StageBT(prefix + "_T" + Id, part, false, true);
        return bt;
    }

    /// <summary>The server-side staging table of a big detail table: prefix_T{Id}.</summary>
    public BOTable GetBigDetailBT(string prefix) => StageBT(prefix + "_T" + Id, 0, false, false);

    private BOTable StageBT(string name, int part, bool local, bool cross = false)
    {
        bool isCross = local ? Style == CESEnum_TabStyle.cross : cross;
        string alias = "";
        if (isCross)
        {
            name += "_" + part;
            alias = part == 0 ? "D" : part == 1 ? "R" : "C";
        }
        var bt = new BOTable();
        bt.SetTableName(name, "", "", alias);
        foreach (ESRtField f in Fields)
        {
            if (!isCross || f.HeadMark == part)
                // A picture field's cell holds the picture's name, then its number (ESCasePic, cESM.InsertPicToLocalDB), not its bytes.
                bt.AddField("F" + f.Id, f.BaseType == CESEnum_BaseType.esBaseTypePic ? ESDataTypes.ESftString : DBHelper.BaseType2DataType(f.BaseType, f.L, f.D));
        }
        bt.AddField("kk", ESDataTypes.ESftString);
        bt.AddField("rn", ESDataTypes.ESftInteger);
        if (local) bt.AddField("mark", ESDataTypes.ESftInteger);
        if (isCross && part != 0)
        {
            if (local) bt.AddField("rn0", ESDataTypes.ESftInteger);
        }
        else bt.AddField("cn", ESDataTypes.ESftInteger);
        return bt;
    }
    #endregion

    #region queries
    /// <summary>
    /// Adds the record-order columns (fields with an OrdNo, in that order) of the table known as
    /// alias to colsSql as _ord1, _ord2, ...; returns the order-by list over them and sets
    /// maxFldCount to the number of columns added.
    /// </summary>
    public string cne(string alias, ref string colsSql, ref int maxFldCount)
    {
        string orderBy = "";
        int n = 0;
        foreach (ESRtField f in Fields.Where(f => f.OrdNo > 0 && !f.IsVirtual).OrderBy(f => f.OrdNo))
        {
            n++;
            Pubfunc.f_appItemToList(string.Format("{0}.{1} as _ord{2}", alias, SqlHelper.AddSquareBrackets(f.RealName), n), ref colsSql, ",");
            Pubfunc.f_appItemToList(string.Format("_ord{0}{1}", n, f.OrdType == CESEnum_OrdType.eOrderByDesc ? " desc" : " asc"), ref orderBy, ",");
        }
        maxFldCount = n;
        return orderBy;
    }

    /// <summary>
    /// The column lists a search over the table needs: upperFlds the names of its fields (lower
    /// case), filtByState whether a field of the table is searchable, filterClause the select list
    /// "alias.[RealName] as [Name]" of its stored fields.
    /// </summary>
    public void GetFilterFldsList(string alias, ref string upperFlds, ref bool filtByState, ref string filterClause)
    {
        upperFlds = "";
        filterClause = "";
        filtByState = false;
        foreach (ESRtField f in Fields.Where(f => !f.IsVirtual))
        {
            Pubfunc.f_appItemToList(f.Name.ToLower(), ref upperFlds, ",");
            Pubfunc.f_appItemToList(string.Format("{0}.{1} as {2}", alias, SqlHelper.AddSquareBrackets(f.RealName), SqlHelper.AddSquareBrackets(f.Name)), ref filterClause, ",");
            if (f.IsFindFld) filtByState = true;
        }
    }

    /// <summary>
    /// Turns a filter XML (root with op; one child per condition with rtfId, op1, v1, v2, dataType,
    /// itemData, leftBracket, rightBracket, logic) on fields of this table into conditions on the
    /// table's alias "dt".
    /// </summary>
    public CESType_DataFilterCond ParseFilterCond(string filter)
    {
        var res = new CESType_DataFilterCond();
        if (string.IsNullOrEmpty(filter)) return res;
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(filter);
        string andOr = doc.DocumentElement.GetAttribute("op");
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
            if (!(node is XmlElement n)) continue;
            int rtfId = Pubfunc.getNodeAttr(n, "rtfId", 0);
            ESRtField f = Fields.ItemById(rtfId);
            if (f == null) continue;
            var item = new CESType_DataFilterCondItem();
            item.TName = "dt";
            item.TRealName = RealName;
            item.FName = f.RealName;
            item.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(n, "dataType", (int)f.BaseType);
            item.op = Pubfunc.getNodeAttr(n, "op1", "=");
            item.v = Pubfunc.getNodeAttr(n, "v1", "");
            if (f.DataEncrypt && (item.op == "=" || item.op == "like")) item.v = Convert.ToString(DBHelper.DataEncryptSM4(item.v));
            item.v1 = Pubfunc.getNodeAttr(n, "v2", "");
            item.DateValueType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(n, "itemData", 0);
            item.LeftBracket = Pubfunc.getNodeAttr(n, "leftBracket", "");
            item.RightBracket = Pubfunc.getNodeAttr(n, "rightBracket", "");
            item.Logic = Pubfunc.getNodeAttr(n, "logic", andOr == "" ? "and" : andOr);
            res.CondList.Add(item);
        }
        return res;
    }
    #endregion

    /// <summary>The table as a Table element, the form ESRtTableRepo.FromXml reads.</summary>
    internal XmlElement ToXml(XmlDocument doc)
    {
        XmlElement t = doc.CreateElement("Table");
        void A(string k, object v) => t.SetAttribute(k, v is bool b ? (b ? "1" : "0") : v is Enum e ? Convert.ToInt32(e).ToString() : Convert.ToString(v));
        A("Id", Id); A("DtId", DtId); A("Name", Name); A("RealName", RealName); A("Alias", Alias); A("Num", Num); A("SheetId", SheetId);
        A("Style", Style); A("Extendable", ExtDownward); A("Extendable1", ExtRightward); A("IfHidden", Hidden); A("Required", Required);
        A("SysFldOrd", SysFldOrd); A("ShowType", ShowType); A("StatisticPos", StatisticPos); A("StatisticType", StatisticType);
        A("LabelColor", LabelColor); A("NotSaveEmptyVal", NotSaveEmptyVal); A("IsView", m_oDt.IsView); A("BuiltIn", m_oDt.BuiltIn);
        A("IfCanMap", m_oDt.CanMap); A("IfReadOnly", m_oDt.ReadOnly); A("state", Created); A("HasGrp", HasGrp);
        XmlElement flds = doc.CreateElement("Fields");
        foreach (ESRtField f in Fields) flds.AppendChild(f.ToXml(doc));
        t.AppendChild(flds);
        if (AttchFields.Count > 0)
        {
            XmlElement att = doc.CreateElement("AttchFields");
            foreach (ESAttchField a in AttchFields) att.AppendChild(a.ToXmlEle(doc));
            t.AppendChild(att);
        }
        return t;
    }
}
