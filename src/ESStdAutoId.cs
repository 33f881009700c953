using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// An auto-number standard: its parts in order (fixed text, system variable, date, a value bound
/// from the case, the counter) and the counters (IdRecs) and issued numbers (IdUseds) kept for it.
/// A number is prefix + counter + suffix: the prefix is the text of the parts before the counter,
/// the suffix that of the fixed parts after it. Example: parts "HT", date yyyyMMdd, counter of 2
/// digits give HT2013021201 for the first number of 12 Feb 2013.
/// </summary>
public class ESStdAutoId : BOItem
{
    private readonly List<CESType_IdPart> m_parts = new List<CESType_IdPart>();
    internal List<CESType_IdRec> m_idRecs = new List<CESType_IdRec>();

    public int Id { get; set; }
    public int Id_0 { get; set; }
    public string Name = "";
    public string Name_0 = "";
    public int ClassId;
    public string ClassFullName = "";
    public bool OtherCanUpd;
    /// <summary>The rule as the designer shows it.</summary>
    public string Pattern = "";
    public string Sample = "";
    /// <summary>The period within which released numbers are given out again.</summary>
    public CESEnum_IdReuse Reuse;
    /// <summary>The number is made when the record is saved (not when it is filled).</summary>
    public bool GenAtSave;

    public List<CESType_IdPart> Parts => m_parts;
    public List<CESType_IdRec> IdRecs => m_idRecs;
    public List<CESType_IdUsed> IdUseds { get; set; } = new List<CESType_IdUsed>();

    public int PartNum => m_parts.Count;
    public void AddPart(CESType_IdPart p) => m_parts.Add(p);
    public CESType_IdPart GetPart(int i) => m_parts[i];

    /// <summary>The number of parts taken from system variables (the user, department, ...).</summary>
    public int SysVarNum => m_parts.Count(p => p.PartType == CESEnum_IdPartType.sysVar);

    private int NumIndex => m_parts.FindIndex(p => p.PartType == CESEnum_IdPartType.Num);

    /// <summary>The number of digits of the counter.</summary>
    public int NumLen => NumIndex < 0 ? 0 : m_parts[NumIndex].NumLen;

    /// <summary>The largest counter value the digits allow (99 for 2 digits).</summary>
    public int MaxNum => NumLen <= 0 ? 0 : NumLen >= 10 ? int.MaxValue : (int)Math.Pow(10, NumLen) - 1;

    /// <summary>The counter value n with leading zeros to NumLen digits (7 gives "007" for 3 digits).</summary>
    public string GetNumText(int n) => n.ToString().PadLeft(NumLen, '0');

    /// <summary>
    /// The text before the counter for the current user and date. With dateOnly, only the text of
    /// its date parts (e.g. "201302"), which with the prefix tells the period a number was made in.
    /// </summary>
    public string GetPrefix(CESType_SysVar sv, bool dateOnly)
    {
        int end = NumIndex < 0 ? m_parts.Count : NumIndex;
        string s = "";
        for (int i = 0; i < end; i++)
        {
            CESType_IdPart p = m_parts[i];
            if (dateOnly)
            {
                if (p.PartType == CESEnum_IdPartType.dateVar) s += DateText(p.YmdStyle, sv.CurrentDate);
                continue;
            }
            s += PartText(p, sv);
        }
        return s;
    }

    /// <summary>The text after the counter: its fixed parts.</summary>
    public string CreateEndText()
    {
        string s = "";
        for (int i = NumIndex + 1; NumIndex >= 0 && i < m_parts.Count; i++)
        {
            CESType_IdPart p = m_parts[i];
            if (p.PartType != CESEnum_IdPartType.sysVar && p.PartType != CESEnum_IdPartType.dateVar && p.PartType != CESEnum_IdPartType.Num)
                s += p.FixText ?? "";
        }
        return s;
    }

    /// <summary>The number the counter value n makes for the user and date in sv.</summary>
    public string GetSample(CESType_SysVar sv, int n) => GetPrefix(sv, false) + GetNumText(n) + CreateEndText();

    private static string PartText(CESType_IdPart p, CESType_SysVar sv)
    {
        switch (p.PartType)
        {
            case CESEnum_IdPartType.dateVar: return DateText(p.YmdStyle, sv.CurrentDate);
            case CESEnum_IdPartType.sysVar: return SysVarText(p.SysVar, sv);
            case CESEnum_IdPartType.Num: return "";
            default: return p.FixText ?? "";
        }
    }

    /// <summary>The date written as the style says (each style's name is its date format, e.g. yyyyMM).</summary>
    private static string DateText(CESEnum_YmdStyle style, DateTime d) =>
        Enum.IsDefined(typeof(CESEnum_YmdStyle), style) ? d.ToString(style.ToString()) : d.ToString("yyyyMMdd");

    private static string SysVarText(CESEnum_IdSysVar v, CESType_SysVar sv)
    {
        switch (v)
        {
            case CESEnum_IdSysVar.UserId: return sv.UserId.ToString();
            case CESEnum_IdSysVar.UserLogin: return sv.UserLogin ?? "";
            case CESEnum_IdSysVar.UserName: return sv.UserName ?? "";
            case CESEnum_IdSysVar.UserDispName: return sv.UserDispName ?? "";
            case CESEnum_IdSysVar.DeptNo: return sv.DeptNo ?? "";
            case CESEnum_IdSysVar.DeptName: return sv.DeptName ?? "";
            case CESEnum_IdSysVar.DeptDispName: return sv.DeptDispName ?? "";
            case CESEnum_IdSysVar.DeptFullName: return sv.DeptFullName ?? "";
            case CESEnum_IdSysVar.OrgNo: return sv.OrgNo ?? "";
            case CESEnum_IdSysVar.OrgName: return sv.OrgName ?? "";
            case CESEnum_IdSysVar.OrgDispName: return sv.OrgDispName ?? "";
            case CESEnum_IdSysVar.OrgFullName: return sv.OrgFullName ?? "";
            default: return "";
        }
    }

    /// <summary>After a committed save: the current id and name become the stored ones.</summary>
    public void _OnSaveSucceeded()
    {
        Id_0 = Id;
        Name_0 = Name;
        ExistsInDB = true;
    }

    internal override void __n517a53d11601961337305597() => _OnSaveSucceeded();

    /// <summary>The standard as an std element, the form ESStdAutoIdRepo.UpdateIfNotExist imports.</summary>
    public string ToXml()
    {
        var doc = new XmlDocument { XmlResolver = null };
        XmlElement e = doc.CreateElement("std");
        e.SetAttribute("StdType", ((int)CESEnum_StdType.stdAutoId).ToString());
        e.SetAttribute("Name", Name);
        e.SetAttribute("otherCanDesign", OtherCanUpd ? "1" : "0");
        e.SetAttribute("Pattern", Pattern);
        e.SetAttribute("Reuse", ((int)Reuse).ToString());
        e.SetAttribute("Sample", Sample);
        e.SetAttribute("GenAtSave", GenAtSave ? "1" : "0");
        e.SetAttribute("classFullName", ClassFullName);
        XmlElement vals = doc.CreateElement("StdVals");
        foreach (CESType_IdPart p in m_parts)
        {
            XmlElement v = doc.CreateElement("StdVal");
            v.SetAttribute("partType", ((int)p.PartType).ToString());
            v.SetAttribute("partId", p.PartId.ToString());
            string val = p.PartType == CESEnum_IdPartType.sysVar ? ((int)p.SysVar).ToString()
                : p.PartType == CESEnum_IdPartType.dateVar ? ((int)p.YmdStyle).ToString()
                : p.PartType == CESEnum_IdPartType.Num ? p.NumLen.ToString() : p.FixText ?? "";
            v.SetAttribute("Val", val);
            vals.AppendChild(v);
        }
        e.AppendChild(vals);
        return e.OuterXml;
    }
}
