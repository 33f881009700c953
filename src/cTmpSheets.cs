/// <summary>
/// 表的列表
/// </summary>
public class cTmpSheets:BOList<cTmpSheet>
{
    /// <summary>
    /// Each sheet is stored under its Name and Id.
    /// </summary>
    public void Add(cTmpSheet item)
    {
        base.Add(item.Name, item, item.Id);
    }

    /// <summary>
    /// Three sheets with two protected give protectPartial. An empty list gives noProtect.
    /// </summary>
    public CESEnum_ProtectType ProtectType
    {
        get
        {
            int n = 0;
            int m = this.Count;
            if (m == 0) return CESEnum_ProtectType.noProtect;

            foreach (cTmpSheet sheet in this)
            {
                if (sheet.IfProtect) n++;
            }

            if (n == m) return CESEnum_ProtectType.protectAll;
            else if (n == 0) return CESEnum_ProtectType.noProtect;
            else return CESEnum_ProtectType.protectPartial;
        }
    }

    /// <summary>
    /// One XmlDocument is reused by ToXml and FromXml.
    /// </summary>
    System.Xml.XmlDocument m_doc=new System.Xml.XmlDocument();
    /// <summary>
    /// Writes a "bk" root with one "sh" element per sheet, in list order. With exportTabs false,
    /// the tabs and flds attributes are still written, but empty.
    /// </summary>
    public string ToXml(bool exportTabs=true)
    {
        System.Xml.XmlElement xn1 = m_doc.CreateElement("bk");
        System.Xml.XmlElement xn2 = null;
        for (int i = 0; i < this.Count; i++)
        {
            cTmpSheet bizTab = this.Item(i);
            xn2 = m_doc.CreateElement("sh");
            xn2.SetAttribute("i", bizTab.Id.ToString());
            xn2.SetAttribute("no", bizTab.No);
            xn2.SetAttribute("n", bizTab.Name);
            xn2.SetAttribute("r1", bizTab.R1.ToString());
            xn2.SetAttribute("c1", bizTab.C1.ToString());
            xn2.SetAttribute("rn", bizTab.Rn.ToString());
            xn2.SetAttribute("cn", bizTab.Cn.ToString());
            xn2.SetAttribute("p", bizTab.IfProtect ? "1" : "0");
            xn2.SetAttribute("tabs", exportTabs ? bizTab.Tabs : "");
            xn2.SetAttribute("flds", exportTabs ? bizTab.Flds : "");
            xn1.AppendChild(xn2);
        }

        return xn1.OuterXml;

    }

    /// <summary>
    /// Clears the list first and returns false on any exception, so a failed load can leave it
    /// partly filled. Missing attributes read as 0 or "".
    /// </summary>
    public bool FromXml(string s)
    {
        try
        {
            this.Clear();
            // With a null XmlResolver, external resources referenced by the input are not fetched.
            m_doc.XmlResolver = null;
            m_doc.LoadXml(s);
            System.Xml.XmlElement xn1 = m_doc.DocumentElement;
            cTmpSheet sheet = null;
            foreach (System.Xml.XmlElement xn2 in xn1.ChildNodes)
            {
                sheet = new cTmpSheet();
                sheet.Id = Pubfunc.getNodeAttr(xn2, "i", 0);
                sheet.No = Pubfunc.getNodeAttr(xn2, "no", "");
                sheet.Name = Pubfunc.getNodeAttr(xn2, "n", "");
                sheet.R1 = Pubfunc.getNodeAttr(xn2, "r1", 0);
                sheet.C1 = Pubfunc.getNodeAttr(xn2, "c1", 0);
                sheet.Rn = Pubfunc.getNodeAttr(xn2, "rn", 0);
                sheet.Cn = Pubfunc.getNodeAttr(xn2, "cn", 0);
                // Only "1" counts as protected, which matches the "1" or "0" that ToXml writes.
                sheet.IfProtect = Pubfunc.getNodeAttr(xn2, "p", 0) == 1;
                sheet.Tabs = Pubfunc.getNodeAttr(xn2, "tabs", "");
                sheet.Flds = Pubfunc.getNodeAttr(xn2, "flds", "");
                this.Add(sheet);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
