using System.Xml;

/// <summary>The names the table repositories call ESAttchField's XML read and its after-save step by.</summary>
public partial class ESAttchField
{
    /// <summary>An attached field from its AttchField element (as ToXmlEle writes it) of the table rttId of template rtId.</summary>
    internal static ESAttchField FromXml(XmlElement eleAttchFld, string rtId, int rttId) => FromXmlEle(eleAttchFld, rtId, rttId);

    /// <summary>After a committed save the field is stored.</summary>
    internal void __applyChanges() => MarkSaved();
}
