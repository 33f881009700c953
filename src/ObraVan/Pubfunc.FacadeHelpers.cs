using System;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>A name not used before, for keys and files: the time to the millisecond and four random digits.</summary>
        public static string GetRndName() => DateTime.Now.ToString("yyyyMMddHHmmssfff") + RandomNumberStr(4);

        /// <summary>Whether item is one of the items of the sep-separated list.</summary>
        public static bool ItemExists(string item, string list, string sep = ",") =>
            !string.IsNullOrEmpty(list) && list.Split(new[] { sep }, StringSplitOptions.None).Contains(item ?? "");

        /// <summary>The current time as digits (yyyyMMddHHmmssfff), for names that must differ between calls; callers pass 0 or nothing.</summary>
        public static string GetTimestamp(int kind = 0) => DateTime.Now.ToString("yyyyMMddHHmmssfff");

        /// <summary>Whether s is a whole number.</summary>
        public static bool IsInt(string s) => long.TryParse((s ?? "").Trim(), out _);
    }
}

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>The attribute name of the root element of the XML text xml (a rule's RuleSpec), or dft when the text is empty or lacks it.</summary>
        public static string getNodeAttr(string xml, string name, string dft = "")
        {
            if (string.IsNullOrEmpty(xml)) return dft;
            var doc = new System.Xml.XmlDocument { XmlResolver = null };
            try { doc.LoadXml(xml); }
            catch (System.Xml.XmlException) { return dft; }
            return getNodeAttr(doc.DocumentElement, name, dft);
        }
    }
}

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>path, or when that file exists the same path with "_1", "_2" ... added to its name; name becomes the file name without extension.</summary>
        public static string GetPathNotRepeat(string path, ref string name)
        {
            string dir = System.IO.Path.GetDirectoryName(path) ?? "", ext = System.IO.Path.GetExtension(path), stem = System.IO.Path.GetFileNameWithoutExtension(path);
            string result = path;
            for (int i = 1; System.IO.File.Exists(result); i++) result = System.IO.Path.Combine(dir, stem + "_" + i + ext);
            name = System.IO.Path.GetFileNameWithoutExtension(result);
            return result;
        }
    }
}
