using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;

/// <summary>
/// A watermark of a template sheet, an export or a mobile function (a row of ES_TmpWaterMarking,
/// keyed by RtId, SheetId and UseFor). Its image travels as a file: GetFldSource gives the file of
/// the stored blob and SetFldBlob stores a file, so the image helpers read and write files.
/// </summary>
public class ESWaterMarking : BOItem
{
    /// <summary>What the watermark shows and how.</summary>
    public class WaterMarkingSpec
    {
        /// <summary>Text or image (WaterMarkingStyle).</summary>
        public int Type;
        /// <summary>The text as stored, fields written as &lt;Tn.Fm&gt;.</summary>
        public string Word = "";
        /// <summary>The text as shown, fields written as &lt;table.field&gt;.</summary>
        public string WordDesc = "";
        public string FontName = "";
        public int FontSize;
        public Color FontColor = Color.Black;
        public int Angle;
        public int Opacity;
        public int Position;
        public Image Image;
        /// <summary>A file holding the image.</summary>
        public string ImagePath = "";
        /// <summary>The image's file extension with its dot, e.g. ".png".</summary>
        public string ImageFormat = "";
        public int ImgWidth;
        public int ImgHeight;
    }

    public string RtId = "";
    public int SheetId;
    public CESEnum_WaterMarkingUseFor UseFor;
    public WaterMarkingSpec WaterMarking = new WaterMarkingSpec();
    /// <summary>The stored RtId and SheetId, by which an update finds the row.</summary>
    public string cqw = "";
    public int cqx;
    public string RtId_0 { get => cqw; set => cqw = value; }
    public string OldRtId { get => cqw; set => cqw = value; }

    /// <summary>Marks the watermark stored under its present key.</summary>
    internal override void __n517a53d11601961337305597()
    {
        cqw = RtId;
        cqx = SheetId;
        ExistsInDB = true;
    }

    /// <summary>
    /// &lt;WaterMarking Style Opacity&gt;&lt;Word WordAlign angle flowtxt/&gt;&lt;FontFormat Name PointSize Color/&gt;
    /// [&lt;Image Format Width Height&gt;base64&lt;/Image&gt;]&lt;/WaterMarking&gt;. The text written is the
    /// shown one (WordDesc) when there is one.
    /// </summary>
    public string ToXml(bool withImage)
    {
        var doc = new XmlDocument();
        XmlElement root = doc.CreateElement("WaterMarking");
        doc.AppendChild(root);
        WaterMarkingSpec w = WaterMarking;
        root.SetAttribute("Style", w.Type.ToString());
        root.SetAttribute("Opacity", w.Opacity.ToString());
        XmlElement word = doc.CreateElement("Word");
        word.SetAttribute("WordAlign", w.Position.ToString());
        word.SetAttribute("angle", w.Angle.ToString());
        word.SetAttribute("flowtxt", string.IsNullOrEmpty(w.WordDesc) ? w.Word : w.WordDesc);
        root.AppendChild(word);
        XmlElement font = doc.CreateElement("FontFormat");
        font.SetAttribute("Name", w.FontName);
        font.SetAttribute("PointSize", w.FontSize.ToString());
        font.SetAttribute("Color", w.FontColor.ToArgb().ToString());
        root.AppendChild(font);
        XmlElement img = doc.CreateElement("Image");
        img.SetAttribute("Format", w.ImageFormat);
        img.SetAttribute("Width", w.ImgWidth.ToString());
        img.SetAttribute("Height", w.ImgHeight.ToString());
        string file = withImage && w.Image != null ? GetImageStr(w.Image, w.ImageFormat) : withImage ? w.ImagePath : "";
        if (!string.IsNullOrEmpty(file) && File.Exists(file))
        {
            img.InnerText = Convert.ToBase64String(File.ReadAllBytes(file));
            if (w.Image != null) File.Delete(file);
        }
        root.AppendChild(img);
        return doc.OuterXml;
    }

    /// <summary>Reads what ToXml writes; the text becomes both Word and WordDesc. The image is read only withImage.</summary>
    public void FromXml(XmlElement node, bool withImage = true)
    {
        WaterMarkingSpec w = WaterMarking;
        w.Type = Int(node, "Style");
        w.Opacity = Int(node, "Opacity");
        if (node.SelectSingleNode("Word") is XmlElement word)
        {
            w.Position = Int(word, "WordAlign");
            w.Angle = Int(word, "angle");
            w.Word = w.WordDesc = word.GetAttribute("flowtxt");
        }
        if (node.SelectSingleNode("FontFormat") is XmlElement font)
        {
            w.FontName = font.GetAttribute("Name");
            w.FontSize = Int(font, "PointSize");
            int argb = Int(font, "Color");
            w.FontColor = argb == 0 ? Color.Black : Color.FromArgb(argb);
        }
        if (node.SelectSingleNode("Image") is XmlElement img)
        {
            w.ImageFormat = img.GetAttribute("Format");
            w.ImgWidth = Int(img, "Width");
            w.ImgHeight = Int(img, "Height");
            if (withImage && img.InnerText.Trim() != "")
            {
                byte[] data = Convert.FromBase64String(img.InnerText.Trim());
                w.ImagePath = TempFile(w.ImageFormat);
                File.WriteAllBytes(w.ImagePath, data);
                w.Image = GetImageFromFile(w.ImagePath);
            }
        }
    }

    private static int Int(XmlElement e, string attr) => int.TryParse(e.GetAttribute(attr), out int v) ? v : 0;

    private static string TempFile(string ext) =>
        Path.Combine(Path.GetTempPath(), "es_wm_" + Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(ext) ? ".png" : ext.StartsWith(".") ? ext : "." + ext));

    private static ImageFormat Format(string ext)
    {
        switch ((ext ?? "").TrimStart('.').ToLowerInvariant())
        {
            case "jpg": case "jpeg": return System.Drawing.Imaging.ImageFormat.Jpeg;
            case "bmp": return System.Drawing.Imaging.ImageFormat.Bmp;
            case "gif": return System.Drawing.Imaging.ImageFormat.Gif;
            case "tif": case "tiff": return System.Drawing.Imaging.ImageFormat.Tiff;
            default: return System.Drawing.Imaging.ImageFormat.Png;
        }
    }

    /// <summary>Writes the image to a new file in the format its extension names and returns the file; "" for no image or one that cannot be written.</summary>
    public static string GetImageStr(Image image, string imageFormat)
    {
        if (image == null) return "";
        try
        {
            string file = TempFile(imageFormat);
            image.Save(file, Format(imageFormat));
            return file;
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static string GetImageString(Image image, string imageFormat) => GetImageStr(image, imageFormat);
    internal static string cqy(Image image, string imageFormat) => GetImageStr(image, imageFormat);

    /// <summary>The image of a file, read into memory so the file stays free; null when there is none.</summary>
    public static Image GetImageFromFile(string file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
        try
        {
            using (var ms = new MemoryStream(File.ReadAllBytes(file)))
            using (Image img = Image.FromStream(ms))
                return new Bitmap(img);
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static Image cqz(string file) => GetImageFromFile(file);

    /// <summary>Stores the image file src (a blob's file) as path.</summary>
    public static void SaveImageToFile(string src, string path) => CpOneFile(src, path);

    /// <summary>Copies a file, making the target's folder; a missing source copies nothing.</summary>
    public static void CpOneFile(string src, string dst)
    {
        if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
        string dir = Path.GetDirectoryName(Path.GetFullPath(dst));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.Copy(src, dst, true);
    }
}
