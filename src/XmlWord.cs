using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// A Word (.docx) template read as its WordprocessingML. The template marks where data goes with
/// bookmarks named "F" + the RtfId of a field of the template's tables (the ES bookmarks). Filling
/// puts the field's value in place of the bookmark's content; a bookmark in a row of a Word table
/// repeats that row once per value of the field (a table of several rows), and a picture field
/// gets its picture.
/// </summary>
public class XmlWord : IDisposable
{
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    private const string PKG = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string CT = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly Regex EsBookmark = new Regex("^[Ff]([0-9]+)$");

    private readonly string m_path;
    private readonly Dictionary<string, byte[]> m_parts = new Dictionary<string, byte[]>();
    private readonly XmlDocument m_doc = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
    private readonly XmlNamespaceManager m_ns;

    /// <summary>Reads the template file path (a .docx). Throws when it is not one.</summary>
    public XmlWord(string path)
    {
        m_path = path;
        using (ZipArchive zip = ZipFile.OpenRead(path))
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                using (var s = e.Open())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    m_parts[e.FullName] = ms.ToArray();
                }
            }
        }
        if (!m_parts.ContainsKey("word/document.xml")) throw new InvalidDataException(path);
        using (var ms = new MemoryStream(m_parts["word/document.xml"])) m_doc.Load(ms);
        m_ns = new XmlNamespaceManager(m_doc.NameTable);
        m_ns.AddNamespace("w", W);
    }

    public void Dispose() => m_parts.Clear();

    private IEnumerable<XmlElement> Starts() => m_doc.SelectNodes("//w:bookmarkStart", m_ns).Cast<XmlElement>().ToList();

    private static string BookmarkName(XmlElement start) => start.GetAttribute("name", W);

    /// <summary>True when the template has at least one ES bookmark.</summary>
    public bool WordHasESBookmark() => Starts().Any(s => EsBookmark.IsMatch(BookmarkName(s)));

    /// <summary>Removes what the designer left in the ES bookmarks (sample values) and writes the template to saveTo.</summary>
    public void ClearTmpDetailData(string saveTo)
    {
        foreach (XmlElement s in Starts().Where(s => EsBookmark.IsMatch(BookmarkName(s)))) SetContent(s, "");
        Save(saveTo);
    }

    /// <summary>
    /// Keeps one ES bookmark per field (the first; later ones of the same name are removed with
    /// their ends), removes bookmark ends without a start, and writes the template to saveTo.
    /// </summary>
    public void CheckBookMark(string saveTo)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>();
        foreach (XmlElement s in Starts())
        {
            string name = BookmarkName(s), id = s.GetAttribute("id", W);
            if (EsBookmark.IsMatch(name) && !seen.Add(name))
            {
                XmlElement end = EndOf(s);
                end?.ParentNode.RemoveChild(end);
                s.ParentNode.RemoveChild(s);
                continue;
            }
            ids.Add(id);
        }
        foreach (XmlElement e in m_doc.SelectNodes("//w:bookmarkEnd", m_ns).Cast<XmlElement>().ToList())
            if (!ids.Contains(e.GetAttribute("id", W))) e.ParentNode.RemoveChild(e);
        Save(saveTo);
    }

    /// <summary>The bookmark's end: the first one of its id after it in its paragraph, else anywhere in the document.</summary>
    private XmlElement EndOf(XmlElement start)
    {
        string id = start.GetAttribute("id", W);
        for (XmlNode n = start.NextSibling; n != null; n = n.NextSibling)
            if (n is XmlElement e && e.LocalName == "bookmarkEnd" && e.GetAttribute("id", W) == id) return e;
        return m_doc.SelectSingleNode("//w:bookmarkEnd[@w:id='" + id + "']", m_ns) as XmlElement;
    }

    /// <summary>
    /// Makes the document of template tmpWord (its TmpFile; with useSubTmp and a sub-template of
    /// the user's, that one) filled with data ("T{RttId}|{style}" → field name → the field's
    /// values, WordData each) and writes it to savePath. With MailMerge, the body is repeated for
    /// each value of the single-row fields. Returns 0, -1 when the template cannot be read, -2
    /// when the document cannot be written.
    /// </summary>
    public static int FillDataToWord(ESTmpWord tmpWord, Dictionary<string, Dictionary<string, object>> data, string savePath, CESTypeConnState st, bool useSubTmp)
    {
        string tmp = useSubTmp && tmpWord.CustomSubTmp && File.Exists(tmpWord.SubTmpFile ?? "") ? tmpWord.SubTmpFile : tmpWord.TmpFile;
        XmlWord w;
        try
        {
            if (string.IsNullOrEmpty(tmp) || !File.Exists(tmp)) return -1;
            w = new XmlWord(tmp);
        }
        catch (Exception)
        {
            return -1;
        }
        using (w)
        {
            var repo = new ESRtTableRepo();
            repo.Connect(st, "", "");
            ESRtTables tables = repo.GetRtTablesOnRt(tmpWord.RtId, false);
            var values = new Dictionary<int, List<WordData>>();
            var multiRow = new HashSet<int>();
            foreach (ESRtTable t in tables ?? new ESRtTables())
            {
                if (data == null || !data.TryGetValue("T" + t.Id + "|" + (int)t.Style, out Dictionary<string, object> flds)) continue;
                foreach (ESRtField f in t.Fields)
                {
                    if (!flds.TryGetValue(f.Name, out object v)) continue;
                    var list = new List<WordData>();
                    foreach (object o in v is IList l ? l.Cast<object>() : new[] { v })
                        list.Add(o as WordData ?? new WordData { Val = o, BaseType = f.BaseType, TimeFmt = f.TimeFmt, DataFormat = f.DataFormat });
                    values[f.Id] = list;
                    if (t.Style != CESEnum_TabStyle.simple) multiRow.Add(f.Id);
                }
            }
            w.Fill(values, multiRow, tmpWord.MailMerge);
            try
            {
                w.Save(savePath);
            }
            catch (Exception)
            {
                return -2;
            }
        }
        return 0;
    }

    private void Fill(Dictionary<int, List<WordData>> values, HashSet<int> multiRow, bool mailMerge)
    {
        XmlElement body = (XmlElement)m_doc.SelectSingleNode("/w:document/w:body", m_ns);
        int copies = mailMerge ? Math.Max(1, values.Where(v => !multiRow.Contains(v.Key)).Select(v => v.Value.Count).DefaultIfEmpty(1).Max()) : 1;
        XmlNode sect = body.SelectSingleNode("w:sectPr", m_ns);
        var original = body.ChildNodes.Cast<XmlNode>().Where(n => n != sect).Select(n => n.CloneNode(true)).ToList();
        for (int copy = 0; copy < copies; copy++)
        {
            if (copy > 0)
            {
                XmlElement p = m_doc.CreateElement("w", "p", W), r = m_doc.CreateElement("w", "r", W), br = m_doc.CreateElement("w", "br", W);
                br.SetAttribute("type", W, "page");
                r.AppendChild(br);
                p.AppendChild(r);
                body.InsertBefore(p, sect);
                foreach (XmlNode n in original) body.InsertBefore(n.CloneNode(true), sect);
            }
            FillCopy(body, values, multiRow, copy, copies > 1);
        }
    }

    /// <summary>Fills the bookmarks not filled yet; in a merged copy the single-row fields take their copy-th value.</summary>
    private void FillCopy(XmlElement body, Dictionary<int, List<WordData>> values, HashSet<int> multiRow, int copy, bool merged)
    {
        var rowsDone = new HashSet<XmlNode>();
        foreach (XmlElement s in Starts())
        {
            Match m = EsBookmark.Match(BookmarkName(s));
            if (!m.Success || s.GetAttribute("filled") == "1") continue;
            int rtfId = int.Parse(m.Groups[1].Value);
            values.TryGetValue(rtfId, out List<WordData> vals);
            vals = vals ?? new List<WordData>();
            XmlNode row = Ancestor(s, "tr");
            if (multiRow.Contains(rtfId) && row != null)
            {
                if (rowsDone.Add(row)) RepeatRow(row, values);
                continue;
            }
            WordData v = merged && !multiRow.Contains(rtfId) ? (copy < vals.Count ? vals[copy] : null) : vals.FirstOrDefault();
            Put(s, v);
        }
    }

    /// <summary>Repeats a table row once per row of data; each copy's bookmarks take that row's values.</summary>
    private void RepeatRow(XmlNode row, Dictionary<int, List<WordData>> values)
    {
        var starts = row.SelectNodes(".//w:bookmarkStart", m_ns).Cast<XmlElement>().ToList();
        int n = starts.Select(s => EsBookmark.Match(BookmarkName(s))).Where(m => m.Success)
            .Select(m => values.TryGetValue(int.Parse(m.Groups[1].Value), out List<WordData> l) ? l.Count : 0).DefaultIfEmpty(0).Max();
        XmlNode template = row.CloneNode(true);
        XmlNode last = row;
        for (int i = 0; i < Math.Max(n, 1); i++)
        {
            XmlNode target = i == 0 ? row : template.CloneNode(true);
            if (i > 0)
            {
                last = row.ParentNode.InsertAfter(target, last);
                RenumberBookmarks(target);
            }
            foreach (XmlElement s in target.SelectNodes(".//w:bookmarkStart", m_ns).Cast<XmlElement>().ToList())
            {
                Match m = EsBookmark.Match(BookmarkName(s));
                if (!m.Success) continue;
                values.TryGetValue(int.Parse(m.Groups[1].Value), out List<WordData> l);
                Put(s, l != null && i < l.Count ? l[i] : null);
                if (i > 0) s.SetAttribute("name", W, BookmarkName(s) + "_" + i);
            }
        }
    }

    /// <summary>Gives the bookmarks of a copied row ids of their own (a bookmark id is unique in a document).</summary>
    private void RenumberBookmarks(XmlNode copy)
    {
        int next = m_doc.SelectNodes("//w:bookmarkStart", m_ns).Cast<XmlElement>()
            .Select(e => int.TryParse(e.GetAttribute("id", W), out int v) ? v : 0).DefaultIfEmpty(0).Max() + 1;
        foreach (XmlElement s in copy.SelectNodes(".//w:bookmarkStart", m_ns).Cast<XmlElement>().ToList())
        {
            XmlElement end = EndOf(s);
            string id = (next++).ToString();
            if (end != null && copy.ParentNode != null && IsIn(end, copy)) end.SetAttribute("id", W, id);
            s.SetAttribute("id", W, id);
        }
    }

    private static bool IsIn(XmlNode n, XmlNode root)
    {
        for (XmlNode p = n; p != null; p = p.ParentNode) if (p == root) return true;
        return false;
    }

    private static XmlNode Ancestor(XmlNode n, string local)
    {
        for (XmlNode p = n.ParentNode; p != null; p = p.ParentNode)
            if (p.LocalName == local && p.NamespaceURI == W) return p;
        return null;
    }

    private void Put(XmlElement start, WordData v)
    {
        start.SetAttribute("filled", "1");
        if (v != null && v.BaseType == CESEnum_BaseType.esBaseTypePic && v.Val != null && File.Exists(v.Val.ToString()))
        {
            XmlElement r = SetContent(start, "");
            r.AppendChild(Picture(v.Val.ToString()));
            return;
        }
        SetContent(start, Text(v));
    }

    /// <summary>The text of a value as the field shows it (a date by its time format).</summary>
    internal static string Text(WordData v)
    {
        if (v == null || v.Val == null || v.Val == DBNull.Value) return "";
        if (v.Val is DateTime d)
        {
            switch (v.TimeFmt)
            {
                case CESEnum_TimeFmt.pureDate: return d.ToString("yyyy-MM-dd");
                case CESEnum_TimeFmt.pureTime: return d.ToString("HH:mm:ss");
                default: return d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd") : d.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        if (v.Val is IFormattable f && !(v.Val is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
        return v.Val.ToString();
    }

    /// <summary>Replaces what lies between the bookmark's start and end (in its paragraph) by one run holding text; returns the run.</summary>
    private XmlElement SetContent(XmlElement start, string text)
    {
        XmlElement end = EndOf(start);
        XmlNode first = null;
        if (end != null && end.ParentNode == start.ParentNode)
        {
            for (XmlNode n = start.NextSibling; n != null && n != end;)
            {
                XmlNode next = n.NextSibling;
                if (n.LocalName == "r" && first == null) first = n.CloneNode(true);
                n.ParentNode.RemoveChild(n);
                n = next;
            }
        }
        XmlElement run = m_doc.CreateElement("w", "r", W);
        XmlNode rPr = first?.SelectSingleNode("w:rPr", m_ns);
        if (rPr != null) run.AppendChild(rPr.CloneNode(true));
        string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) run.AppendChild(m_doc.CreateElement("w", "br", W));
            if (lines[i] == "" && lines.Length > 1) continue;
            XmlElement t = m_doc.CreateElement("w", "t", W);
            t.SetAttribute("xml:space", "preserve");
            t.InnerText = lines[i];
            run.AppendChild(t);
        }
        start.ParentNode.InsertAfter(run, start);
        return run;
    }

    /// <summary>A drawing showing the picture file (added as a part of the document), at most 15 cm wide.</summary>
    private XmlElement Picture(string file)
    {
        string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        if (ext == "jpg") ext = "jpeg";
        int n = 1;
        while (m_parts.ContainsKey("word/media/es_image" + n + "." + ext)) n++;
        string part = "media/es_image" + n + "." + ext;
        m_parts["word/" + part] = File.ReadAllBytes(file);
        string rid = AddRelationship(part);
        AddContentType(ext);

        long cx = 5400000, cy = 3600000;
        try
        {
            using (var img = System.Drawing.Image.FromFile(file))
            {
                cx = img.Width * 9525L;
                cy = img.Height * 9525L;
                if (cx > 5400000) { cy = cy * 5400000 / cx; cx = 5400000; }
            }
        }
        catch (Exception) { }
        string xml = "<w:drawing xmlns:w='" + W + "' xmlns:wp='" + WP + "' xmlns:a='" + A + "' xmlns:pic='" + PIC + "' xmlns:r='" + R + "'>"
            + "<wp:inline><wp:extent cx='" + cx + "' cy='" + cy + "'/><wp:docPr id='" + (1000 + n) + "' name='es_image" + n + "'/>"
            + "<a:graphic><a:graphicData uri='" + PIC + "'><pic:pic><pic:nvPicPr><pic:cNvPr id='" + (1000 + n) + "' name='es_image" + n + "'/><pic:cNvPicPr/></pic:nvPicPr>"
            + "<pic:blipFill><a:blip r:embed='" + rid + "'/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
            + "<pic:spPr><a:xfrm><a:off x='0' y='0'/><a:ext cx='" + cx + "' cy='" + cy + "'/></a:xfrm><a:prstGeom prst='rect'><a:avLst/></a:prstGeom></pic:spPr>"
            + "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>";
        var frag = new XmlDocument();
        frag.LoadXml(xml);
        return (XmlElement)m_doc.ImportNode(frag.DocumentElement, true);
    }

    private string AddRelationship(string target)
    {
        const string relsPart = "word/_rels/document.xml.rels";
        var rels = new XmlDocument { XmlResolver = null };
        if (m_parts.TryGetValue(relsPart, out byte[] b)) using (var ms = new MemoryStream(b)) rels.Load(ms);
        else rels.LoadXml("<Relationships xmlns='" + PKG + "'/>");
        var used = new HashSet<string>(rels.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("Id")));
        int i = 1;
        while (used.Contains("rIdEs" + i)) i++;
        XmlElement rel = rels.CreateElement("Relationship", PKG);
        rel.SetAttribute("Id", "rIdEs" + i);
        rel.SetAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");
        rel.SetAttribute("Target", target);
        rels.DocumentElement.AppendChild(rel);
        m_parts[relsPart] = ToBytes(rels);
        return "rIdEs" + i;
    }

    private void AddContentType(string ext)
    {
        const string ctPart = "[Content_Types].xml";
        if (!m_parts.TryGetValue(ctPart, out byte[] b)) return;
        var ct = new XmlDocument { XmlResolver = null };
        using (var ms = new MemoryStream(b)) ct.Load(ms);
        if (ct.DocumentElement.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == "Default" && string.Equals(e.GetAttribute("Extension"), ext, StringComparison.OrdinalIgnoreCase))) return;
        XmlElement d = ct.CreateElement("Default", CT);
        d.SetAttribute("Extension", ext);
        d.SetAttribute("ContentType", "image/" + ext);
        ct.DocumentElement.PrependChild(d);
        m_parts[ctPart] = ToBytes(ct);
    }

    private static byte[] ToBytes(XmlDocument doc)
    {
        using (var ms = new MemoryStream())
        {
            using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) })) doc.Save(w);
            return ms.ToArray();
        }
    }

    /// <summary>Writes the document, as it now is, to path (the template is not changed unless path is its own); a path ending in ".pdf" gets it as PDF.</summary>
    public void Save(string path)
    {
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {   // a PDF is the Word document converted (PdfOperator, with LibreOffice)
            Save(path + ".docx");
            bool made = PdfOperator.ToPdf(path + ".docx", path);
            File.Delete(path + ".docx");
            if (!made) throw new IOException("No PDF made of " + path + ".docx");
            return;
        }
        foreach (XmlElement s in m_doc.SelectNodes("//w:bookmarkStart[@filled]", m_ns)) s.RemoveAttribute("filled");
        m_parts["word/document.xml"] = ToBytes(m_doc);
        string dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            foreach (var p in m_parts)
            {
                ZipArchiveEntry e = zip.CreateEntry(p.Key, CompressionLevel.Optimal);
                using (var s = e.Open()) s.Write(p.Value, 0, p.Value.Length);
            }
        }
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }
}
