using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// A Word template (ES_TmpWord with its file ES_TmpAdd and parameters ES_WordParam) as a business
/// object: the template file (TmpFile, and the user's own sub-template SubTmpFile), how documents
/// are made from it (one per record or all merged, MailMerge; rows and columns merged, the file
/// format and what is exported) and how their files are named (NamingRule). RtName and RtNo are the
/// object's Name and No.
/// </summary>
public class ESTmpWord : cBO
{
    private readonly ESWordParams m_params = new ESWordParams();

    public string RtId_0 = "";
    public string RtName { get => Name; set => Name = value; }
    public string RtNo { get => No; set => No = value; }
    public int Ver = 1;
    public int OrdNum;
    public CESEnum_ExportFileType ExportFileType;
    public bool MailMerge;
    public int MergeRow;
    public int MergeCol;
    public bool CustomSubTmp;
    public CESEnum_fileFormatWord FileFormat;
    /// <summary>The local file the template was read into.</summary>
    public string TmpFile = "";
    /// <summary>The local file of the current user's own sub-template.</summary>
    public string SubTmpFile = "";
    public ESTmpWordNamingRule NamingRule { get; } = new ESTmpWordNamingRule();

    public ESWordParams Params => m_params;
    public void AddParam(ESWordParam p) => m_params.Add(p.ParamName, p, p.ParamId);
    public ESWordParam Param(int i) => m_params[i];

    /// <summary>The extension of the documents the template makes ("docx"; ".docx" withDot).</summary>
    public string FileExt(bool withDot) => (withDot ? "." : "") + FileFormat.ToString().ToLowerInvariant();

    /// <summary>After a committed save: the current keys become the stored ones.</summary>
    internal override void __n517a53d11601961337305597()
    {
        base.__n517a53d11601961337305597();
        RtId_0 = RtId;
        ExistsInDB = true;
    }

    /// <summary>
    /// The name (without extension) of the document made from the data of one record (or, merged,
    /// of several) by the naming rule of the kind given: "&lt;{vTmpName}&gt;" gives the template's
    /// name, "&lt;{vNow}&gt;" the time, "&lt;{vDate}&gt;" the date, "&lt;&lt;rcid&gt;&gt;" (as the default
    /// writes it) or "&lt;rcid&gt;" the record's id and "&lt;T{RttId}.F{RtfId}&gt;" the field's value
    /// (its first value for a field of several rows); characters a file name cannot hold become "_".
    /// </summary>
    public string MakeFileName(CESEnum_TmpWordNamingRule rule, Dictionary<string, Dictionary<string, object>> data, string rcId, ESRtTables tables)
    {
        string spec = NamingRule.GetSpec_(rule);
        DateTime now = DateTime.Now;
        string name = spec
            .Replace("<" + RulePubFunc.cst_SysVar_tmpName + ">", Name ?? "")
            .Replace("<" + RulePubFunc.cst_SysVar_currentDateTime + ">", now.ToString("yyyyMMddHHmmss"))
            .Replace("<" + RulePubFunc.cst_SysVar_currentDate + ">", now.ToString("yyyyMMdd"))
            .Replace("<" + RulePubFunc.cst_SysVar_RcId + ">", rcId ?? "")
            .Replace(RulePubFunc.cst_SysVar_RcId, rcId ?? "");
        name = Regex.Replace(name, @"<T(\d+)\.F(\d+)>", m => FieldText(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), data, tables));
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrEmpty(name) ? (RtId ?? "") : name;
    }

    private static string FieldText(int rttId, int rtfId, Dictionary<string, Dictionary<string, object>> data, ESRtTables tables)
    {
        ESRtTable t = tables?.ItemById(rttId);
        ESRtField f = t?.Fields.ItemById(rtfId);
        if (f == null || data == null || !data.TryGetValue("T" + t.Id + "|" + (int)t.Style, out Dictionary<string, object> flds)) return "";
        if (!flds.TryGetValue(f.Name, out object v)) return "";
        if (v is IList list) v = list.Count > 0 ? list[0] : null;
        if (v is WordData wd) v = wd.Val;
        if (v is DateTime d) return f.TimeFmt == CESEnum_TimeFmt.pureTime ? d.ToString("HHmmss") : d.ToString("yyyyMMdd");
        return v == null || v == DBNull.Value ? "" : v.ToString();
    }
}
