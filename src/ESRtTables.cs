using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// The tables of a template, keyed by name and by RttId, with the current user's rights on the
/// template (set by the workbench: bPrint, bExport, ...; cnz the fields the user's rights hide, coa
/// all the hidden fields, coc whether the user may watch the workflow).
/// </summary>
public class ESRtTables : BOList<ESRtTable>
{
    public bool AllowSysCol;
    public bool bPrint;
    public bool bExport;
    public bool bExportList;
    public bool bInitData;
    public bool bInitPic;
    public bool bBatchUpd;
    /// <summary>Comma list of the ids of the fields the user's rights hide.</summary>
    public string cnz = "";
    /// <summary>Comma list of the ids of all the fields hidden from the user (rights and task).</summary>
    public string coa = "";
    /// <summary>Whether the user may watch the workflow of the records.</summary>
    public bool coc;

    public void Add(ESRtTable t) => Add(t.Name, t, t.Id);

    /// <summary>By name; a key "T" + RttId (the staging tables' names) finds the table by id. Null when neither matches.</summary>
    public new ESRtTable Item(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        ESRtTable t = base.Item(key);
        if (t == null && Regex.IsMatch(key, "^[Tt][0-9]+$") && int.TryParse(key.Substring(1), out int id)) t = ItemById(id);
        return t;
    }

    /// <summary>The field with this RtfId in any of the tables, or null.</summary>
    public ESRtField FindFld(int rtfId)
    {
        foreach (ESRtTable t in this)
        {
            ESRtField f = t.Fields.ItemById(rtfId);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>The field rtfId of table rttId, or null.</summary>
    public ESRtField FindFld(int rttId, int rtfId) => ItemById(rttId)?.Fields.ItemById(rtfId);

    /// <summary>The field fldName of the table named dtName, or null.</summary>
    public ESRtField FindFld(string dtName, string fldName)
    {
        if (string.IsNullOrEmpty(dtName) || string.IsNullOrEmpty(fldName)) return null;
        ESRtTable t = Item(dtName);
        return t?.Fields.Item(fldName);
    }

    /// <summary>The attached (joined or computed) field with this id in any of the tables, or null.</summary>
    public ESAttchField FindAttchFld(int id)
    {
        foreach (ESRtTable t in this)
        {
            ESAttchField a = t.AttchFields.Find(x => x.Id == id);
            if (a != null) return a;
        }
        return null;
    }

    /// <summary>The fields of the tables numbered by an auto-number standard.</summary>
    public List<ESRtField> GetStdAutoIdFlds() => this.SelectMany(t => t.Fields).Where(f => f.StdType == CESEnum_StdType.stdAutoId).ToList();

    /// <summary>True when a field of the tables is numbered by an auto-number standard.</summary>
    public bool HasStdAutoIdFld() => this.Any(t => t.Fields.Any(f => f.StdType == CESEnum_StdType.stdAutoId));

    /// <summary>
    /// What besides plain values the records of the tables carry: pictures, links, auto numbers
    /// (autoIdFlds: their RtfIds), formatted fields (formatFlds: their RtfIds) and signatures.
    /// </summary>
    public void HasSpecialFld(ref bool hasPic, ref bool hasLink, ref bool hasAutoId, ref string autoIdFlds,
        ref bool hasFormat, ref string formatFlds, ref bool hasSign)
    {
        hasPic = hasLink = hasAutoId = hasFormat = hasSign = false;
        autoIdFlds = "";
        formatFlds = "";
        foreach (ESRtTable t in this)
        {
            foreach (ESRtField f in t.Fields)
            {
                if (f.IsVirtual) continue;
                if (f.BaseType == CESEnum_BaseType.esBaseTypePic) hasPic = true;
                if (f.BaseType == CESEnum_BaseType.esBaseTypeLink) hasLink = true;
                if (f.IsSignature || f.StdType == CESEnum_StdType.stdSignature) hasSign = true;
                if (f.StdType == CESEnum_StdType.stdAutoId)
                {
                    hasAutoId = true;
                    Pubfunc.f_appItemToList(f.Id.ToString(), ref autoIdFlds, ",");
                }
                if (!string.IsNullOrEmpty(f.DataFormat))
                {
                    hasFormat = true;
                    Pubfunc.f_appItemToList(f.Id.ToString(), ref formatFlds, ",");
                }
            }
        }
    }

    /// <summary>After the tables were saved: their current ids and names become the stored ones.</summary>
    public void cod()
    {
        foreach (ESRtTable t in this) t.AcceptChanges();
    }

    /// <summary>
    /// The definition of the tables as XML: a Tables element with one Table per table (the form
    /// ESRtTableRepo.FromXml reads). For the web form (forWeb) each field also carries rules (the
    /// ids of the rules fldRules lists for "F"+RtfId), auth (1 when its id is in fldsHasAuth, the
    /// fields the user may fill) and autoIdBeforeSave (1 when its id is in
    /// fldIdsHasAutoIdBeforeSave), and the Tables element the user's rights on the template.
    /// </summary>
    public string GenerateXML(bool forWeb, string fldsHasAuth, string fldIdsHasAutoIdBeforeSave, Dictionary<string, string> fldRules)
    {
        var doc = new XmlDocument { XmlResolver = null };
        XmlElement root = doc.CreateElement("Tables");
        doc.AppendChild(root);
        if (forWeb)
        {
            root.SetAttribute("AllowSysCol", AllowSysCol ? "1" : "0");
            root.SetAttribute("print", bPrint ? "1" : "0");
            root.SetAttribute("export", bExport ? "1" : "0");
            root.SetAttribute("exportList", bExportList ? "1" : "0");
            root.SetAttribute("initData", bInitData ? "1" : "0");
            root.SetAttribute("initPic", bInitPic ? "1" : "0");
            root.SetAttribute("batchUpd", bBatchUpd ? "1" : "0");
            root.SetAttribute("wfProc", coc ? "1" : "0");
        }
        foreach (ESRtTable t in this)
        {
            XmlElement te = t.ToXml(doc);
            if (forWeb)
            {
                foreach (XmlElement fe in te.SelectNodes("Fields/Field"))
                {
                    string id = fe.GetAttribute("Id");
                    if (fldRules != null && fldRules.TryGetValue("F" + id, out string rules)) fe.SetAttribute("rules", rules);
                    fe.SetAttribute("auth", Pubfunc.f_itemExists(id, fldsHasAuth ?? "", ",") ? "1" : "0");
                    fe.SetAttribute("autoIdBeforeSave", Pubfunc.f_itemExists(id, fldIdsHasAutoIdBeforeSave ?? "", ",") ? "1" : "0");
                    if (Pubfunc.f_itemExists(id, coa ?? "", ",")) fe.SetAttribute("IfHidden", "1");
                }
            }
            root.AppendChild(te);
        }
        return root.OuterXml;
    }
}
