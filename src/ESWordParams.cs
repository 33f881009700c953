using System.Xml;

/// <summary>The parameters of a Word template, keyed by name and by ParamId.</summary>
public class ESWordParams : BOList<ESWordParam>
{
    /// <summary>
    /// Reads the parameters of an exported Word template: one child of the wordParams element per
    /// parameter, its attributes paramName, paramDesc, paramType, paramNo, multiLine and
    /// ListFillDesc (the list fill by names, resolved when its standard is imported). A parameter
    /// already held under the same name is updated and keeps its ParamId.
    /// </summary>
    public void FromXml(XmlElement node)
    {
        if (node == null) return;
        foreach (XmlNode n in node.ChildNodes)
        {
            string name = Pubfunc.getNodeAttr(n, "paramName");
            if (!(n is XmlElement) || string.IsNullOrEmpty(name)) continue;
            ESWordParam p = Item(name);
            if (p == null)
            {
                p = new ESWordParam { ParamName = name };
                Add(name, p);
            }
            p.ParamDesc = Pubfunc.getNodeAttr(n, "paramDesc");
            p.ParamType = Pubfunc.getNodeAttr(n, "paramType", 0);
            p.ParamNo = Pubfunc.getNodeAttr(n, "paramNo", 0);
            p.MultiLine = Pubfunc.getNodeAttr(n, "multiLine", 0) == 1;
            p.ListFillDesc = Pubfunc.getNodeAttr(n, "ListFillDesc");
        }
    }
}
