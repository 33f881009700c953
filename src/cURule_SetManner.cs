using System;
using System.Xml;

/// <summary>
/// The assignments of an update, insert-detail, mail or user rule (ES_URuleFill rows), keyed by
/// destination field name and id; exported and imported as a "Manners" element.
/// </summary>
public class cURule_SetManner : BOList<CESType_URuleFill>
{
    /// <summary>One indented "field = expression" line per assignment.</summary>
    public string Desc
    {
        get
        {
            var lines = new System.Collections.Generic.List<string>();
            foreach (CESType_URuleFill f in this)
                lines.Add(cRuleBase.cstSpace + f);
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>The "Manners" element with a "Manner" per assignment.</summary>
    public XmlElement ToXml(XmlDocument doc)
    {
        XmlElement ms = doc.CreateElement("Manners");
        foreach (CESType_URuleFill f in this)
        {
            XmlElement m = (XmlElement)ms.AppendChild(doc.CreateElement("Manner"));
            m.SetAttribute("FldName", f.FldName);
            m.SetAttribute("expr", f.Expr);
            m.SetAttribute("IsUnique", f.IsUnique ? "1" : "0");
            m.SetAttribute("Ord", ((int)f.Ord).ToString());
            m.SetAttribute("BaseType", ((int)f.BaseType).ToString());
        }
        return ms;
    }
    internal XmlElement _XML(XmlDocument doc) => ToXml(doc);

    /// <summary>
    /// Reads the assignments of a "Manners" element (ToXml) onto the destination table's fields,
    /// which give their ids and types; an unknown field throws ESUserInputException.
    /// </summary>
    public void LoadFromXml(XmlElement manners, ESDBFields fields)
    {
        Clear();
        if (manners == null) return;
        foreach (XmlElement m in manners.SelectNodes("Manner"))
        {
            string name = m.GetAttribute("FldName");
            ESDBField fld = fields?.Item(name);
            if (fld == null) throw new ESUserInputException(BaseDBOperator.MsgKey("no_field", name));
            var f = new CESType_URuleFill
            {
                FldIdDest = fld.Id,
                FldName = fld.Name,
                BaseType = fld.BaseType,
                Expr = m.GetAttribute("expr"),
                IsUnique = m.GetAttribute("IsUnique") == "1",
                Ord = (CESEnum_OrdType)Pubfunc.getNodeAttr(m, "Ord", (int)CESEnum_OrdType.eNoOrder)
            };
            Add(f.FldName, f, f.FldIdDest);
        }
    }
    internal void ImpFromXml(XmlElement manners, ESDBFields fields) => LoadFromXml(manners, fields);
    internal void alp(XmlElement manners, ESDBFields fields) => LoadFromXml(manners, fields);

    /// <summary>Renames tables ("old:new") and fields ("T.old:new") in the assignments' expressions.</summary>
    internal void _ReplaceNameInExpress(string replaceDtName, string replaceFldNames)
    {
        foreach (CESType_URuleFill f in this)
            f.Expr = RulePubFunc.ReplaceNameInExpr(f.Expr, replaceDtName, replaceFldNames);
    }

    /// <summary>As _ReplaceNameInExpress, and a renamed field keeps its assignment under its new name.</summary>
    internal void _ReplaceNameInSets(string replaceDtName, string replaceFldNames)
    {
        _ReplaceNameInExpress(replaceDtName, replaceFldNames);
        if (string.IsNullOrEmpty(replaceFldNames)) return;
        foreach (string pair in replaceFldNames.Split(','))
        {
            int c = pair.IndexOf(':'), d = pair.IndexOf('.');
            if (d < 0 || c < d) continue;
            string t = "", o = "", n = "";
            RulePubFunc.ParseChangdFldName(pair, ref t, ref o, ref n);
            if (o == "" || n == "") continue;
            for (int i = 0; i < Count; i++)
            {
                CESType_URuleFill f = Item(i);
                if (!string.Equals(f.FldName, o, StringComparison.OrdinalIgnoreCase)) continue;
                f.FldName = n;
                m_keys[i] = n;
                AddId(f.FldIdDest, n);
            }
        }
    }
}
