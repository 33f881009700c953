using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using ObraVan;

/// <summary>
/// General Schema object definition for: WordTable
/// </summary>

/// <summary>
/// Table : ES_DataObj
/// </summary>
/// <summary>
/// Table : ES_DataTable
/// 
///DtId                int                 
///DtName              varchar(20)         
///DataType            varchar(20)         Not null
///Version             varchar(20)         Not null
///CacheType           int                 Not null
///CnnName             varchar(20)         Not null
///
/// 如果是视图，则
/// CacheType == 1 联合主键 Pk_Key
/// CacheType == 2 全记录，AC is available, Acl cached in client side
/// </summary>
public partial class ESDBTableWord : BOItem
{
    private int m_iId;
    private int m_iId_DB;
    private string m_sName_DB;
    private bool m_bReadOnly;
    private bool m_bBuildIn;

    /// <summary>ES_DataTable.DtId。</summary>
    public int Id
    {
        get { return m_iId; }
        internal set { m_iId = value; }
    }
    public int Id_0 {
        get { return m_iId_DB; }
        internal set { m_iId_DB = value; }
    }
    public string Name_0 {
        get { return m_sName_DB; }
        internal set { m_sName_DB = value; }
    }
    public ESDBFieldsWord Fields
    {
        get { return m_lFields; }
        set { m_lFields = value; }
    }
    internal ESDBFieldsWord Fields_0
    {
        get { return m_lFields_0; }
        set { m_lFields_0 = value; }
    }

    public bool Created = false;
    /// <summary>True if the table(corresponding to this object) is a view.</summary>
    public bool IsView = false;

    public string Name = "";
    public string ViewClassPath = "";
    /// <summary>是否可以由决策映射到这个表</summary>
    public bool CanMap = true;
    /// <summary>本表允许由哪些执行点映射，如果是多个，则用","分割</summary>
    public string MapByRtIds = "";
    /// <summary>本表允许由哪些执行点映射，如果是多个，则用","分割</summary>
    public string MapByRtNames = "";

    /// <summary>是否只读。</summary>
    public bool ReadOnly {
        get { return m_bReadOnly; }
        internal set { m_bReadOnly = value; }
    }
    public bool BuiltIn {
        get { return m_bBuildIn; }
        internal set { m_bBuildIn = value; }
    }
    public int Style = 0;    // 0 ADO DataSet, 1 ADO Recordset, 2 ADO Byte array
    /// <summary>表格实际名</summary>
    public string RealName = "";

    protected ESDBFieldsWord m_lFields = new ESDBFieldsWord();
    protected ESDBFieldsWord m_lFields_0 = new ESDBFieldsWord();

    ESDtDesignerAcl m_Acl = new ESDtDesignerAcl();
    public ESDtDesignerAcl Acl
    {
        get { return m_Acl; }
        set { m_Acl = value; }
    }

    internal override void __n517a53d11601961337305597()
    {
        // Marks the table saved and snapshots its fields into Fields_0, so _getDtFlds can later
        // find fields removed since this point.
        ExistsInDB = true; 
        Id_0 = Id; Name_0 = Name;
        m_lFields_0.Clear();
        foreach (ESDBFieldWord f in m_lFields)
        {
            // Each field's own snapshot is refreshed here too, which otherwise only its own Save
            // does.
            f.Id_0 = f.Id; f.Name_0 = f.Name;
            m_lFields_0.Add(f.Name, f, f.Id);
            if (!m_lFields.ContainsId(f.Id))
                m_lFields.AddId(f.Id, f.Name);
        }
    }

    /// <summary>
    /// Returns a comma-separated list of ids present at the last save but no longer in Fields, e.g.
    /// "3,7", or an empty string when none were removed; this is the form Delete on the field repo
    /// accepts.
    /// </summary>
    internal string _getDtFlds()
    {
        string _dels = "";
        foreach (ESDBFieldWord f in m_lFields_0)
        {
            if (!m_lFields.ContainsId(f.Id))
            {
                if (!string.IsNullOrEmpty(_dels))
                    _dels += ",";
                _dels += f.Id.ToString();
            }
        }
        return _dels;
    }
}

/// <summary>
/// Table : ES_DataTable
/// 
///TabId               int                 
///DtId                int                 
///TabName             varchar(20)         
///DataType            varchar(20)         Not null
///Version             varchar(20)         Not null
///CacheType           int                 Not null
///CnnName             varchar(20)         Not null
///bCanMap             bit                 Null
///MapByRtIds          varchar(200)        Null
/// </summary>
public class ESDBTablesWord : BOList<ESDBTableWord>
{
    public ESDBTableWord FindId(int id)
    {
        foreach (ESDBTableWord dt in this) {
            if (dt.Id == id) return dt;
        }
        return null;
    }

    /// <summary>
    /// Hides the base lookup: tries the key first and then falls back to matching RealName,
    /// returning the first such table or null.
    /// </summary>
    public new ESDBTableWord Item(string key)
    {
        ESDBTableWord t = base.Item(key);
        if (t == null)
        {
            for (int i = 0; i < Count; i++)
            {
                if (Item(i).RealName == key)
                {
                    t = Item(i); break;
                }
            }
        }
        return t;
    }

    /// <summary>
    /// Exports every field with a nonzero StdId across all tables as one wordStds element, one
    /// wordStd child per field; tables with no such fields add nothing.
    /// </summary>
    public string ToXml_Std()
    {
        XmlDocument m_oXmlDoc = new XmlDocument();
        // No resolver is set so loading StdXml_ never fetches external entities or DTDs.
        m_oXmlDoc.XmlResolver = null;
        XmlElement e = m_oXmlDoc.CreateElement("wordStds");
        XmlElement xe = null; ESDBFieldWord fld = null;
        for (int i = 0; i < Count; i++)
        {
            for (int j = 0; j < Item(i).Fields.Count; j++)
            {
                fld = Item(i).Fields.Item(j);
                if (fld.StdId != 0)
                {
                    xe = m_oXmlDoc.CreateElement("wordStd");
                    xe.SetAttribute("TableName", Item(i).Name);
                    xe.SetAttribute("FldName", fld.Name);
                    xe.SetAttribute("StdName", fld.StdName);
                    xe.SetAttribute("StdType", ((int)fld.StdType).ToString());
                    xe.SetAttribute("ListFillDesc", fld.ListFillDesc);
                    if (!string.IsNullOrEmpty(fld.StdXml_))
                    {
                        // LoadXml reuses the same document only to parse the fragment; it replaces
                        // that document's content but the elements already created stay valid in
                        // the wordStds tree, and the parsed root moves under the current wordStd.
                        m_oXmlDoc.LoadXml(fld.StdXml_);
                        xe.AppendChild(m_oXmlDoc.DocumentElement);
                    }
                    e.AppendChild(xe);
                }
            }
        }

        return e.OuterXml;
    }
}
