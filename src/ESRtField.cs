/*
 * Keeps one template field's settings and moves them to and from XML. The definition properties
 * (Name, RealName, BaseType, the encryption flags) have no storage here; they read and write a
 * single ESDBField instance, so the two objects cannot disagree. The child collections are
 * readonly fields, created with the object and only reachable through getters. FromXml fills the
 * flat settings from a Field element. ToXml writes those settings plus child elements for the data
 * type, links, standards, id parts and file binds. After a committed save, cbf copies the current
 * values into the _0 members, which ESRtTable.PkChanged compares against.
 */
using System;
using System.Linq;
using System.Xml;

/// <summary>
/// A field of a template table (ES_Rtfs) together with the data-table field it is built on (gvb).
/// The definition properties pass through to that base field, so setting them here changes what
/// ESDBFieldRepo saves. The members ending in _0 hold the values last loaded or stored.
/// </summary>
public class ESRtField : BOItem
{
    /// <summary>
    /// Returned by both gvb and DBField, so every pass-through property below edits this one
    /// object.
    /// </summary>
    private readonly ESDBField m_oBaseFld = new ESDBField();
    private readonly ESRtFldStds m_oStds = new ESRtFldStds();
    private readonly ESRtFldLinks m_oLinks = new ESRtFldLinks();
    private readonly ESRtFldFilePropBinds m_oFileBinds = new ESRtFldFilePropBinds();
    private readonly ESRtFldNotNullCond m_oNotNullCond = new ESRtFldNotNullCond();
    /// <summary>
    /// Always empty. FldIdBinds returns it when no standard is bound, so callers get an empty list
    /// instead of null.
    /// </summary>
    private readonly ESRtFldStdBindList m_oNoStdBinds = new ESRtFldStdBindList();

    /// <summary>
    /// Id is the field's RtfId. It keys ESRtFields, names the staging column "F"+Id and is the
    /// rtfId a filter condition refers to.
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    /// Id_0 holds the Id last stored. cbf sets it equal to Id.
    /// </summary>
    public int Id_0 { get; set; }
    /// <summary>
    /// If RtId is empty when ESRtTable.cnd runs, it gets the table's RtId.
    /// </summary>
    public string RtId = "";
    public int SheetId;
    /// <summary>
    /// If RttId is 0 when ESRtTable.cnd runs, it gets the table's Id.
    /// </summary>
    public int RttId;
    /// <summary>RtfNo: the field's order within its template.</summary>
    public int No;
    /// <summary>
    /// When empty, ESRtTable.cnd and PrepareExport set it to table name + "." + field name, for
    /// example "Orders.Qty".
    /// </summary>
    public string FullName = "";
    /// <summary>
    /// In a cross table, StageBT puts the field only in the staging part equal to HeadMark: 0 for
    /// data, 1 for row headers, 2 for column headers.
    /// </summary>
    public int HeadMark;
    public string Alias = "";
    public CESEnum_SpecialBaseType SpecialBaseType;
    /// <summary>
    /// Written beside L in the dataType element, as DataDec (L goes out as DataLen).
    /// </summary>
    public int D;
    public CESEnum_TimeFmt TimeFmt;

    // layout
    public string DataRng = "";
    public int Rf, Rt, Cf, Ct;
    public bool NotNull;
    public bool Hidden;
    public bool NoClear;
    public bool Locked;
    public string Prompt = "";
    public string FillPrompt = "";
    public string OpCondSpecLinkRt = "";
    public string OpCondSpec = "";
    public bool OverPrint;
    public bool NoPrint;
    public bool IsMerge;
    /// <summary>
    /// The id of the field this one merges by. It does not survive XML; only MergeDependFldName,
    /// filled by ESRtTable.PrepareExport, is exported.
    /// </summary>
    public int MergeDependFld;
    public string MergeDependFldName = "";
    public string DataFormat = "";
    public bool DFApplyToStdList;
    public bool DateAutoPopup;
    public bool IsIndex;
    /// <summary>
    /// A value above 0 makes the field a record-order column. ESRtTable.cne emits these as _ord1,
    /// _ord2, ... in OrdNo order, ascending unless OrdType is eOrderByDesc.
    /// </summary>
    public int OrdNo;
    public CESEnum_OrdType OrdType;
    /// <summary>
    /// A value above 0 makes the field a grouping field. ESRtTable.GrpFields sorts by this number.
    /// </summary>
    public int GrpNo;
    public CESEnum_OrdType GrpOrdType;
    /// <summary>
    /// If any stored field of the table has this flag, ESRtTable.GetFilterFldsList reports the
    /// table as searchable.
    /// </summary>
    public bool IsFindFld;
    public bool FldSpecial;
    /// <summary>In a cross table, a data cell (neither a row nor a column header).</summary>
    public bool IfNormalCol => HeadMark == 0;
    /// <summary>Set when the link conditions must be parsed again on save.</summary>
    public bool ChgLinkOpCond;

    // file
    public bool IsUrl;
    public string FileSizeLimit = "";
    public string FileExt = "";
    public bool Is2dBarcode;
    public bool IsSignature;
    public bool IsOCR;
    public int LocType;
    public string IgnoreChar = "";
    public bool AutoCompress;

    // fingerprint matching
    public bool InputFingerPrint;
    public CESEnum_RtnTypeOnFpMatched RtnTypeOnFpMatched;
    public string RtnOnFpMatched = "";
    public string RtnOnFpMatchFail = "";
    public CESEnum_ScopeOfFpMatch ScopeOfFpMatch;
    public int RtfIdForFpMatch;
    public CESEnum_FldMeanForFpMatch FldMeanForFpMatch;
    public int FpTmpSource;
    /// <summary>DtId of the data table that holds the fingerprint templates.</summary>
    public int FpTmpTable;
    /// <summary>
    /// The name that goes into the XML in place of the FpTmpTable id. FromXml restores only this
    /// name.
    /// </summary>
    public string FpTmpTableName = "";
    public int FpTmpFldId;
    public string FpTmpFldName = "";
    public int ShowFld;
    public string ShowFldName = "";

    /// <summary>The column that holds the encrypted copy of this field's values, when there is one.</summary>
    public string EncryptColumn = "";

    /// <summary>The base field (ES_DataField) this template field is built on.</summary>
    public ESDBField gvb => m_oBaseFld;
    public ESDBField DBField => m_oBaseFld;

    public int BaseFldId { get => m_oBaseFld.Id; set => m_oBaseFld.Id = value; }
    public int DtId { get => m_oBaseFld.DtId; set => m_oBaseFld.DtId = value; }
    public string DtName { get => m_oBaseFld.DtName; set => m_oBaseFld.DtName = value; }
    public string DtRefName { get => m_oBaseFld.DtRefName; set => m_oBaseFld.DtRefName = value; }
    /// <summary>
    /// Besides holding the name, this is the key ESRtFields.Add files the field under.
    /// ESRtFields.Item falls back to the id only for a key shaped like "F12".
    /// </summary>
    public string Name { get => m_oBaseFld.Name; set => m_oBaseFld.Name = value; }
    public string Name_0 { get => m_oBaseFld.Name_0; set => m_oBaseFld.Name_0 = value; }
    /// <summary>
    /// The physical column name. cnn, the filter and order clauses, and PkFlds all use it, not
    /// Name.
    /// </summary>
    public string RealName { get => m_oBaseFld.RealName; set => m_oBaseFld.RealName = value; }
    public CESEnum_BaseType BaseType { get => m_oBaseFld.BaseType; set => m_oBaseFld.BaseType = value; }
    public string DataType { get => m_oBaseFld.DataType; set => m_oBaseFld.DataType = value; }
    public string InnerType { get => m_oBaseFld.InnerType; set => m_oBaseFld.InnerType = value; }
    public bool IsIdentity { get => m_oBaseFld.IsIdentity; set => m_oBaseFld.IsIdentity = value; }
    public bool IsPk { get => m_oBaseFld.IsPk; set => m_oBaseFld.IsPk = value; }
    public int L { get => m_oBaseFld.L; set => m_oBaseFld.L = value; }
    /// <summary>
    /// A virtual field is left out of cnn, GetBT, GetFldList, PkFlds and the filter clauses, so it
    /// never becomes a column of the data table.
    /// </summary>
    public bool IsVirtual { get => m_oBaseFld.IsVirtual; set => m_oBaseFld.IsVirtual = value; }
    public bool IsVirtual_0 { get => m_oBaseFld.IsVirtual_0; set => m_oBaseFld.IsVirtual_0 = value; }
    /// <summary>
    /// For an encrypted field, ESRtTable.ParseFilterCond encrypts the value of an "=" or "like"
    /// condition before comparing. A field that is both encrypted and decrypted appears in
    /// ESRtTable.gvg.
    /// </summary>
    public bool DataEncrypt { get => m_oBaseFld.DataEncrypt; set => m_oBaseFld.DataEncrypt = value; }
    public bool DataEncrypt_0 { get => m_oBaseFld.DataEncrypt_0; set => m_oBaseFld.DataEncrypt_0 = value; }
    public bool DataDecrypt { get => m_oBaseFld.DataDecrypt; set => m_oBaseFld.DataDecrypt = value; }
    public bool DataDecrypt_0 { get => m_oBaseFld.DataDecrypt_0; set => m_oBaseFld.DataDecrypt_0 = value; }

    public ESRtFldNotNullCond NotNullCond => m_oNotNullCond;
    /// <summary>The data standards bound to the field; several make it a dynamic standard chosen by condition.</summary>
    public ESRtFldStds FldStdList => m_oStds;
    public ESRtFldLinks FldLinks => m_oLinks;
    public ESRtFldFilePropBinds FilePropBinds => m_oFileBinds;

    /// <summary>The link kind; it is the link list's own type, so both always agree.</summary>
    public Enum_LinkType LinkType { get => m_oLinks.LinkType; set => m_oLinks.LinkType = value; }

    /// <summary>The standard type: that of the single bound standard, dynamic for several, unknown for none.</summary>
    public CESEnum_StdType StdType => m_oStds.StdType;
    /// <summary>The first bound standard's id and name (the one an auto number or barcode is made by).</summary>
    public int StdId => m_oStds.Count > 0 ? m_oStds.Item(0).StdId : 0;
    /// <summary>
    /// Paired with StdId: both read only the first bound standard and fall back to "" and 0 when
    /// none is bound.
    /// </summary>
    public string StdName => m_oStds.Count > 0 ? m_oStds.Item(0).StdName : "";

    /// <summary>The parts of the first standard bound to fields (auto-number parts taken from this case, barcode parts).</summary>
    public ESRtFldStdBindList FldIdBinds => m_oStds.Count > 0 ? m_oStds.Item(0).BindList : m_oNoStdBinds;

    /// <summary>True when a part of the field's standard takes its value from a field of the case.</summary>
    public bool HasBindFld => FldIdBinds.Any(b => b.Type == CESEnum_IdPartType.thisCaseVar);

    /// <summary>Run after a committed save: the current values become the stored ones.</summary>
    public void cbf()
    {
        // These copies are the baseline for change detection. For example, if cbf is skipped after
        // a save that made the field a key, PkChanged still compares IsPk against the old IsPk_0
        // and reports a change.
        Id_0 = Id;
        m_oBaseFld.__n517a53d11601961337305597();
        // IsPk_0 has no pass-through here, so it is set directly on the base field.
        m_oBaseFld.IsPk_0 = m_oBaseFld.IsPk;
        DataEncrypt_0 = DataEncrypt;
        DataDecrypt_0 = DataDecrypt;
        // Marks the item as stored, so later saves treat it as existing rather than new.
        ExistsInDB = true;
    }

    /// <summary>
    /// The base class reaches the accept step through this override, so any call to it runs cbf.
    /// </summary>
    internal override void __n517a53d11601961337305597() => cbf();

    /// <summary>
    /// Reads the definition written by ESRtTables.GenerateXML (a Field element). The ids, the
    /// links, the standards and the file binds are not read here: they are resolved against the
    /// target application by ESRtFieldRepo.ImportFldProps.
    /// </summary>
    public void FromXml(XmlElement n)
    {
        // The current Name is the default, so a missing attribute keeps the name the field already
        // has.
        Name = Pubfunc.getNodeAttr(n, "Name", Name);
        RealName = Pubfunc.getNodeAttr(n, "RealName", RealName);
        // A Field element without RealName takes the name. For example, Name="Qty" with no
        // RealName gives RealName "Qty".
        if (string.IsNullOrEmpty(RealName)) RealName = Name;
        Alias = Pubfunc.getNodeAttr(n, "Alias", "");
        // Absent attributes reset most settings to 0, "" or false. SheetId and BaseType are
        // exceptions: when their attribute is missing, they keep their current value.
        No = Pubfunc.getNodeAttr(n, "No", 0);
        SheetId = Pubfunc.getNodeAttr(n, "SheetId", SheetId);
        HeadMark = Pubfunc.getNodeAttr(n, "HeadMark", 0);
        DataType = Pubfunc.getNodeAttr(n, "DataType", "");
        BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(n, "BaseType", (int)BaseType);
        InnerType = Pubfunc.getNodeAttr(n, "InnerType", "");
        L = Pubfunc.getNodeAttr(n, "L", 0);
        D = Pubfunc.getNodeAttr(n, "D", 0);
        // Flags are true only for the value 1. The XML calls this one IfPk, as ToXml writes it;
        // Hidden likewise travels as IfHidden.
        IsPk = Pubfunc.getNodeAttr(n, "IfPk", 0) == 1;
        IsIdentity = Pubfunc.getNodeAttr(n, "IsIdentity", 0) == 1;
        IsVirtual = Pubfunc.getNodeAttr(n, "IsVirtual", 0) == 1;
        DataEncrypt = Pubfunc.getNodeAttr(n, "DataEncrypt", 0) == 1;
        DataDecrypt = Pubfunc.getNodeAttr(n, "DataDecrypt", 0) == 1;
        TimeFmt = (CESEnum_TimeFmt)Pubfunc.getNodeAttr(n, "TimeFmt", 0);
        DataRng = Pubfunc.getNodeAttr(n, "DataRng", "");
        Rf = Pubfunc.getNodeAttr(n, "Rf", 0);
        Rt = Pubfunc.getNodeAttr(n, "Rt", 0);
        Cf = Pubfunc.getNodeAttr(n, "Cf", 0);
        Ct = Pubfunc.getNodeAttr(n, "Ct", 0);
        IsIndex = Pubfunc.getNodeAttr(n, "IsIndex", 0) == 1;
        NotNull = Pubfunc.getNodeAttr(n, "NotNull", 0) == 1;
        // Fills the existing not-null condition object instead of replacing it.
        NotNullCond.Cond = Pubfunc.getNodeAttr(n, "NotNullCond", "");
        NotNullCond.Distinct = Pubfunc.getNodeAttr(n, "NotNullCondDistinct", 0) == 1;
        Hidden = Pubfunc.getNodeAttr(n, "IfHidden", 0) == 1;
        NoClear = Pubfunc.getNodeAttr(n, "NoClear", 0) == 1;
        Locked = Pubfunc.getNodeAttr(n, "Locked", 0) == 1;
        Prompt = Pubfunc.getNodeAttr(n, "Prompt", "");
        FillPrompt = Pubfunc.getNodeAttr(n, "FillPrompt", "");
        OrdNo = Pubfunc.getNodeAttr(n, "OrdNo", 0);
        OrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(n, "OrdType", 0);
        GrpNo = Pubfunc.getNodeAttr(n, "GrpNo", 0);
        GrpOrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(n, "GrpOrdType", 0);
        OverPrint = Pubfunc.getNodeAttr(n, "OverPrint", 0) == 1;
        NoPrint = Pubfunc.getNodeAttr(n, "NoPrint", 0) == 1;
        IsFindFld = Pubfunc.getNodeAttr(n, "IsFindFld", 0) == 1;
        IsMerge = Pubfunc.getNodeAttr(n, "IsMerge", 0) == 1;
        // Only the name is restored. MergeDependFld, the id, is left unchanged here.
        MergeDependFldName = Pubfunc.getNodeAttr(n, "MergeDependFld", "");
        FldSpecial = Pubfunc.getNodeAttr(n, "FldSpecial", 0) == 1;
        DataFormat = Pubfunc.getNodeAttr(n, "DataFormat", "");
        DFApplyToStdList = Pubfunc.getNodeAttr(n, "DFApplyToStdList", 0) == 1;
        DateAutoPopup = Pubfunc.getNodeAttr(n, "DateAutoPopup", 0) == 1;
        InputFingerPrint = Pubfunc.getNodeAttr(n, "InputFingerPrint", 0) == 1;
        RtnTypeOnFpMatched = (CESEnum_RtnTypeOnFpMatched)Pubfunc.getNodeAttr(n, "RtnTypeOnFpMatched", 0);
        RtnOnFpMatched = Pubfunc.getNodeAttr(n, "RtnOnFpMatched", "");
        RtnOnFpMatchFail = Pubfunc.getNodeAttr(n, "RtnOnFpMatchFail", "");
        ScopeOfFpMatch = (CESEnum_ScopeOfFpMatch)Pubfunc.getNodeAttr(n, "ScopeOfFpMatch", 0);
        FldMeanForFpMatch = (CESEnum_FldMeanForFpMatch)Pubfunc.getNodeAttr(n, "FldMeanForFpMatch", 0);
        FpTmpSource = Pubfunc.getNodeAttr(n, "FpTmpSource", 0);
        // The fingerprint table, field and shown field come back as names only. FpTmpTable,
        // FpTmpFldId and ShowFld keep their current ids.
        FpTmpTableName = Pubfunc.getNodeAttr(n, "FpTmpTable", "");
        FpTmpFldName = Pubfunc.getNodeAttr(n, "FpTmpFld", "");
        ShowFldName = Pubfunc.getNodeAttr(n, "ShowFld", "");
    }

    /// <summary>Writes the definition as a Field element, the form FromXml and ImportFldProps read.</summary>
    internal XmlElement ToXml(XmlDocument doc)
    {
        XmlElement n = doc.CreateElement("Field");
        // Encodes each attribute value. A bool becomes "1" or "0", an enum its integer value, and
        // anything else Convert.ToString. For example, Hidden=true gives IfHidden="1", and TimeFmt
        // gives its number.
        void A(string k, object v) => n.SetAttribute(k, v is bool b ? (b ? "1" : "0") : v is Enum e ? Convert.ToInt32(e).ToString() : Convert.ToString(v));
        A("Id", Id); A("Name", Name); A("RealName", RealName); A("Alias", Alias); A("No", No); A("SheetId", SheetId);
        A("HeadMark", HeadMark); A("DataType", DataType); A("BaseType", BaseType); A("InnerType", InnerType); A("L", L); A("D", D);
        A("IfPk", IsPk); A("IsIdentity", IsIdentity); A("IsVirtual", IsVirtual); A("DataEncrypt", DataEncrypt); A("DataDecrypt", DataDecrypt);
        A("TimeFmt", TimeFmt); A("SpecialBaseType", SpecialBaseType); A("DataRng", DataRng); A("Rf", Rf); A("Rt", Rt); A("Cf", Cf); A("Ct", Ct);
        A("IsIndex", IsIndex); A("NotNull", NotNull); A("NotNullCond", NotNullCond.Cond); A("NotNullCondDistinct", NotNullCond.Distinct);
        A("IfHidden", Hidden); A("NoClear", NoClear); A("Locked", Locked); A("Prompt", Prompt); A("FillPrompt", FillPrompt);
        A("OrdNo", OrdNo); A("OrdType", OrdType); A("GrpNo", GrpNo); A("GrpOrdType", GrpOrdType); A("OverPrint", OverPrint); A("NoPrint", NoPrint);
        // MergeDependFld is written from MergeDependFldName, not the id. The name is only current
        // after ESRtTable.PrepareExport has filled it.
        A("IsFindFld", IsFindFld); A("IsMerge", IsMerge); A("MergeDependFld", MergeDependFldName); A("FldSpecial", FldSpecial);
        A("DataFormat", DataFormat); A("DFApplyToStdList", DFApplyToStdList); A("DateAutoPopup", DateAutoPopup);
        A("IsUrl", IsUrl); A("FileSizeLimit", FileSizeLimit); A("FileExt", FileExt); A("Is2dBarcode", Is2dBarcode); A("IsSignature", IsSignature);
        A("IsOCR", IsOCR); A("LocType", LocType); A("IgnoreChar", IgnoreChar); A("AutoCompress", AutoCompress);
        A("InputFingerPrint", InputFingerPrint); A("RtnTypeOnFpMatched", RtnTypeOnFpMatched); A("RtnOnFpMatched", RtnOnFpMatched);
        A("RtnOnFpMatchFail", RtnOnFpMatchFail); A("ScopeOfFpMatch", ScopeOfFpMatch); A("FldMeanForFpMatch", FldMeanForFpMatch);
        A("FpTmpSource", FpTmpSource); A("FpTmpTable", FpTmpTableName); A("FpTmpFld", FpTmpFldName); A("ShowFld", ShowFldName);
        // StdType is derived from the bound standards (dynamic when there are several), so the
        // value written reflects the list at export time.
        A("LinkType", LinkType); A("StdType", StdType);

        // Repeats the type information under the attribute names this child element uses: Name,
        // DataLen, DataDec, isIdentity.
        XmlElement dt = doc.CreateElement("dataType");
        dt.SetAttribute("Name", DataType);
        dt.SetAttribute("BaseType", ((int)BaseType).ToString());
        dt.SetAttribute("InnerType", InnerType);
        dt.SetAttribute("DataLen", L.ToString());
        dt.SetAttribute("DataDec", D.ToString());
        dt.SetAttribute("isIdentity", IsIdentity ? "1" : "0");
        n.AppendChild(dt);

        // Links are written only when the link kind is set and at least one link exists. A
        // non-empty list whose kind is enolink writes no FldLinks element.
        if (LinkType != Enum_LinkType.enolink && FldLinks.Count > 0)
        {
            XmlElement links = doc.CreateElement("FldLinks");
            foreach (ESRtFldLink l in FldLinks)
            {
                XmlElement e = doc.CreateElement("FldLink");
                e.SetAttribute("LinkEditMode", ((int)l.LinkEditMode).ToString());
                e.SetAttribute("LinkIgnoreFill", l.LinkIgnoreFill ? "1" : "0");
                e.SetAttribute("opCond", l.OpCond);
                e.SetAttribute("CheckAuth", l.CheckAuth ? "1" : "0");
                e.SetAttribute("CloseOriCase", l.CloseOriCase ? "1" : "0");
                e.SetAttribute("LinkRtName", l.LinkRtName);
                // Exports the URL's description when one is set and the raw URL otherwise, so only
                // one of the two is kept.
                e.SetAttribute("LinkUrl", string.IsNullOrEmpty(l.LinkToUrlDesc) ? l.LinkToUrl : l.LinkToUrlDesc);
                e.SetAttribute("LinkPara", l.LinkPara);
                links.AppendChild(e);
            }
            n.AppendChild(links);
        }
        // Every bound standard is written, in list order. With several standards this is what
        // makes the field a dynamic standard.
        if (FldStdList.Count > 0)
        {
            XmlElement stds = doc.CreateElement("FldStds");
            foreach (ESRtFldStd s in FldStdList)
            {
                XmlElement e = doc.CreateElement("FldStd");
                e.SetAttribute("StdName", s.StdName);
                e.SetAttribute("StdType", ((int)s.StdType).ToString());
                e.SetAttribute("StdFilter", s.StdFilter);
                e.SetAttribute("TreeSeparateFill", s.TreeSeparateFill ? "1" : "0");
                e.SetAttribute("StdLstIsMultiSel", s.MultiSel ? "1" : "0");
                e.SetAttribute("AutoPopup", s.AutoPopup.ToString());
                e.SetAttribute("DistinctFromSelf", s.DistinctFromSelf ? "1" : "0");
                e.SetAttribute("CheckDescendant", s.CheckDescendant ? "1" : "0");
                e.SetAttribute("stdValRefresh", s.StdValRefresh ? "1" : "0");
                e.SetAttribute("opCond", s.OpCond);
                e.SetAttribute("filterNoMatch", s.FilterNoMatch ? "1" : "0");
                e.SetAttribute("treeRtnType", s.TreeRtnType.ToString());
                e.SetAttribute("StdMia", s.StdMia ? "1" : "0");
                e.SetAttribute("LimitExpand", s.LimitExpand ? "1" : "0");
                e.SetAttribute("MergeFill", s.MergeFill ? "1" : "0");
                e.SetAttribute("SeparatorChar", s.SeparatorChar);
                e.SetAttribute("SortByNode", s.SortByNode ? "1" : "0");
                e.SetAttribute("DropdownMode", s.DropdownMode ? "1" : "0");
                e.SetAttribute("LinkRtName", s.LinkRtName);
                e.SetAttribute("LinkType", ((int)s.LinkType).ToString());
                e.SetAttribute("autoIdGen", ((int)s.AutoIdGen).ToString());
                e.SetAttribute("noBindNoId", s.NoBindNoId ? "1" : "0");
                e.SetAttribute("newIdBindChg", s.NewIdBindChg ? "1" : "0");
                e.SetAttribute("useTypeOf2dBarcode", ((int)s.UseTypeOf2dBarcode).ToString());
                e.SetAttribute("BarcodeMia", s.BarcodeMia ? "1" : "0");
                e.SetAttribute("BarcodeContainFldName", s.BarcodeContainFldName ? "1" : "0");
                // The signature options come from each standard's FldSign. A null BindRtfNames is
                // written as "".
                e.SetAttribute("UseHW", s.FldSign.UseHW ? "1" : "0");
                e.SetAttribute("UseSignPad", s.FldSign.UseSignPad ? "1" : "0");
                e.SetAttribute("BindRtfNames", s.FldSign.BindRtfNames ?? "");
                stds.AppendChild(e);
            }
            n.AppendChild(stds);
        }
        // FldIdBinds covers only the first standard, so idParts never includes parts of later
        // standards.
        if (FldIdBinds.Count > 0)
        {
            XmlElement parts = doc.CreateElement("idParts");
            foreach (ESRtFldStd_BindTo b in FldIdBinds)
            {
                XmlElement e = doc.CreateElement("idPart");
                e.SetAttribute("partId", b.PartId.ToString());
                // Parts refer to the bound field by name, not by RtfId, so they can be matched by
                // name when read back.
                e.SetAttribute("bindRtfName", b.BindRtfName);
                parts.AppendChild(e);
            }
            n.AppendChild(parts);
        }
        if (FilePropBinds.Count > 0)
        {
            XmlElement binds = doc.CreateElement("filePropBinds");
            foreach (ESRtFldFilePropBind b in FilePropBinds)
            {
                XmlElement e = doc.CreateElement("filePropBind");
                // The bind type is written as its integer value, and the bound field by name.
                e.SetAttribute("type", ((int)b.Type).ToString());
                e.SetAttribute("bindRtfName", b.BindRtfName);
                binds.AppendChild(e);
            }
            n.AppendChild(binds);
        }
        // The element is created by doc but not attached. The caller appends it, as
        // ESRtTable.ToXml does under Fields.
        return n;
    }
}
