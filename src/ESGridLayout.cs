/*
 * Keeps one user's grid customisations as an in-memory XML tree and stores it as text in the
 * GridLayout field of that user's ES_UserOption row. GetInfo reads the row for a user and, when
 * stored text exists, replaces the tree with the parsed XML; otherwise the empty root made by the
 * constructor stays as the default. The setters find or create rt elements (per rtId, with a main
 * height and t/f children holding field widths) and qry elements (per query, with f widths) under
 * the root, and the getters read them back as comma-joined lists. Changes made by the setters
 * reach the database only when Save writes the whole tree back.
 */
using System.Xml;

using ObraVan;
using Newtonsoft.Json.Linq;


public class ESGridLayout : BOSet
{
    public int UserId;

    /// <summary>
    /// 通过 XML 来保存用户自定义的表格布局。
    /// </summary>
    private XmlElement m_xset;
    /// <summary>
    /// Owner document for every element the setters create; GetInfo reloads this same document and
    /// points m_xset at its new document element.
    /// </summary>
    private XmlDocument m_x = new XmlDocument();

    public ESGridLayout()
    {
        Init_();

        // Starting with an empty root lets the getters and setters work before, or without, a
        // successful GetInfo; the root is created but never appended to m_x, and Save only needs
        // its OuterXml.
        m_xset = m_x.CreateElement("root");
    }

    protected override void Init_()
    {
        // Maps this set to ES_UserOption with two fields: UserId, used as the lookup filter, and
        // GridLayout, which carries the serialised XML text.
        SetMainTable("ES_UserOption", "", "", "", "", "");

        AddFldInMain("UserId", ESDataTypes.eDTLong, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("GridLayout", ESDataTypes.eDTText, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    }

    /// <summary>
    /// 主表树的定制宽度。
    /// </summary>
    public int treeWidth
    {
        get
        {
            if (m_xset == null) { return 0; }
            
            // treeWidth is an attribute of the root itself, and 0 is passed as the fallback when
            // the attribute is absent.
            return Pubfunc.getNodeAttr(m_xset, "treeWidth", 0);
        }
        set
        {
            // Recreates the root if it was cleared, so the attribute always has an element to go
            // on.
            if (m_xset == null) { m_xset = m_x.CreateElement("root"); }
            m_xset.SetAttribute("treeWidth", value.ToString());
        }
    }

    public bool GetInfo(int userId)
    {
        // Earlier values and filters are cleared so that only the UserId filter below applies to
        // the query.
        ClearValuesAndFilter();

        MainTable.SetFilter("UserId", userId, "=", null);

        // On a failed query the error is copied from MainTable and the current tree is left as it
        // was.
        if (!MainTable.GetOne(""))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }          

        if (MainTable.RecordNum == 0)
        {
            //就把m_xset当成默认的定制设置
            return true;
        }

        string v = MainTable.GetFldText("GridLayout", 0);
        // An empty stored layout is treated like a missing row: the current tree is kept.
        if (string.IsNullOrEmpty(v))
        {
            return true;
        }

        // LoadXml throws an XmlException on malformed text; it is not caught here, so the caller
        // sees the exception rather than a false result.
        m_x.LoadXml(v);
        m_xset = m_x.DocumentElement;

        return true;
    }

    /// <summary>
    /// 保存窗体编辑器的表格控件的定制结果，以供用户打开模块、进入业务办理页面时，根据用户已定制过该业务主表或嵌套明细表字段的显示宽度，采用用户之前定制的字段显示宽度。
    /// </summary>
    public bool Save(int userId)
    {
        ClearErr();

        // Only record 0 is filled: the user id and the root's OuterXml; the result of Update is
        // returned as it is.
        ClearValues();
        MainTable.SetFldValue("UserId", userId, userId, 0, null);
        MainTable.SetFldValue("GridLayout", m_xset.OuterXml, 0, false, null);

        return Update(true, "", false, "");
    }

    public double GetMainHeight(string rtId)
    {
        // A missing rt element, a missing mainHeigth attribute or text that double.TryParse
        // rejects all give 0; for example "180.5" gives 180.5 and "" gives 0.
        XmlElement n = Pubfunc.getNode(m_xset, string.Format("rt[@id='{0}']", rtId));
        if (n == null)
        {
            return 0;
        }
        string x = Pubfunc.getNodeAttr(n, "mainHeigth", "");

        double h = 0;
        if (double.TryParse(x, out h))
        {
            return h;
        }
        else
        {
            return 0;
        }
    }

    public void SetMainHeight(string rtId, string rtName, string mainHeigth)
    {
        XmlElement n = Pubfunc.getNode(m_xset, string.Format("rt[@id='{0}']", rtId));
        // The rt element is created on first use; name and mainHeigth are overwritten on every
        // call, and the height is stored unparsed, so a non-numeric value later reads back as 0.
        if (n == null)
        {
            n = m_x.CreateElement("rt");
            m_xset.AppendChild(n);
            n.SetAttribute("id", rtId);
        }

        n.SetAttribute("name", rtName);
        n.SetAttribute("mainHeigth", mainHeigth);
    }

    public void SetRtFldWidth(string rtId, string dtId, string dtName, string fldId, string fldName, string w)
    {
        // Builds the path rt, then t, then f on demand, so one call can create all three levels
        // for a new table.
        XmlElement nR = Pubfunc.getNode(m_xset, string.Format("rt[@id='{0}']", rtId));
        if (nR == null)
        {
            nR = m_x.CreateElement("rt");
            m_xset.AppendChild(nR);
            nR.SetAttribute("id", rtId);
        }

        XmlElement nT = Pubfunc.getNode(nR, string.Format("t[@id='{0}']", dtId));
        if (nT == null)
        {
            nT = m_x.CreateElement("t");
            nR.AppendChild(nT);
            nT.SetAttribute("id", dtId);
            // The t element's name is only set when the element is created; later calls with a
            // different dtName leave it unchanged.
            nT.SetAttribute("name", dtName);
        }

        // The f element is matched on both id and name, so the same id passed with another name
        // adds a second f element instead of updating the first.
        XmlElement nF = Pubfunc.getNode(nT, string.Format("f[@id='{0}' and @name='{1}']", fldId, fldName));
        if (nF == null)
        {
            nF = m_x.CreateElement("f");
            nT.AppendChild(nF);
            nF.SetAttribute("id", fldId);
            nF.SetAttribute("name", fldName);
        }
        nF.SetAttribute("width", w);
    }


    /// <summary>
    /// 取得相关对象关于业务主表、嵌套明细表字段显示宽度的定制结果，以供用户打开模块、进入业务办理页面时，根据用户已定制过该业务主表或嵌套明细表字段的显示宽度，采用用户之前定制的字段显示宽度。
    /// </summary>
    public bool GetRtFldWidth(string rtId, string dtId, ref string fldIds, ref string fldWs, ref string fldNames)
    {
        // Only fldIds and fldWs are reset; fldNames keeps whatever the caller passes in, and the
        // names are appended to it.
        fldIds = "";
        fldWs = "";
        XmlNodeList nF =  m_xset.SelectNodes(string.Format("rt[@id ='{0}']/t[@id='{1}']/f", rtId, dtId));
        if (nF.Count == 0)
        {
            //没有定制正常显示模式下的相关字段的显示宽度，则以传入的正常显示模式下的默认字段显示宽度为准。

            return true;
        }

        foreach(XmlElement f in nF)
        {
            // The three lists are appended in the same document order, so the nth id, width and
            // name all come from the same f element; a missing id or width adds "0" and a missing
            // name adds "".
            Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(f, "id", "0"), ref fldIds, ",", true);
            Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(f, "width", "0"), ref fldWs, ",", true);
            Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(f, "name", ""), ref fldNames, ",", true);
        }

        return true;
    }

    /// <summary>
    /// 保存分析页面的表格加载模式的定制结果，以供用户打开 模块-分析页面之前，根据用户已定制过该分析页面默认显示模式下结果表格的列显示名称和列显示宽度，采用用户之前定制的列显示名称和列显示宽度。
    /// </summary>
    public void SetQryFldName(string qryId, string fldId, string fldName, string w)
    {
        XmlElement nQ = Pubfunc.getNode(m_xset, string.Format("qry[@id='{0}']", qryId));
        if (nQ == null)
        {
            nQ = m_x.CreateElement("qry");
            m_xset.AppendChild(nQ);
            nQ.SetAttribute("id", qryId);
        }

        // Here f is matched by id alone; the name is set only when the element is created, while
        // the width is overwritten on each call.
        XmlElement nF = Pubfunc.getNode(nQ, string.Format("f[@id='{0}']", fldId));
        if (nF == null)
        {
            nF = m_x.CreateElement("f");
            nQ.AppendChild(nF);
            nF.SetAttribute("id", fldId);
            nF.SetAttribute("name", fldName);
        }
        nF.SetAttribute("width", w);
    }

    /// <summary>
    /// 取得相关对象关于相关分析页面的表格加载模式的定制结果，以供用户在 模块-分析页面，根据用户已定制过该分析页面默认显示模式下结果表格的列显示名称和列显示宽度，采用用户之前定制的列显示名称和列显示宽度。
    /// </summary>
    public bool GetQryFldName(string qryId, ref string fldIds, ref string fldWs)
    {
        fldIds = "";
        fldWs = "";
        // Unlike GetRtFldWidth, only ids and widths are collected, and the last argument of
        // f_appItemToList is false instead of true.
        XmlNodeList nF = m_xset.SelectNodes(string.Format("qry[@id ='{0}']/f", qryId));
        if (nF.Count == 0)
        {
            //没有定制默认显示模式下分析



            //结果表格的相关列显示名称和列显示宽度，则以传入的默认显示模式下默认列显示宽度为准。

            return true;
        }

        foreach (XmlElement f in nF)
        {
            Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(f, "id", "0"), ref fldIds, ",", false);
            Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(f, "width", "0"), ref fldWs, ",", false);
        }

        return true;
    }
  
}
