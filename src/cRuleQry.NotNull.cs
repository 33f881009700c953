using ObraVan;

public partial class cRuleQry
{
    /// <summary>
    /// The spec of a form field's not-null condition: expr (over the form's fields and the tables
    /// dts, every data table when empty; renamed in place by the renames) compiled as the count
    /// query that tells whether it holds for the record (see getSqlOfSatisfyCond_), marked with the
    /// field's form table rttId. "" with the error in ErrInfo when it does not compile; Rela holds
    /// the references.
    /// </summary>
    internal string aom(CESTypeConnState st, string rtId, int rttId, ref string expr, string dts = "", string replaceDtName = "", string replaceFldNames = "")
    {
        RtId = rtId;
        string spec = aol(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, true);
        if (string.IsNullOrEmpty(spec) || rttId == 0) return spec;
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(spec);
        doc.DocumentElement.SetAttribute("rttId", rttId.ToString());
        return doc.DocumentElement.OuterXml;
    }
}
