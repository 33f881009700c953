using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>The attribute's text; dft when the node or the attribute is missing.</summary>
        public static string getNodeAttr(XmlNode node, string name, string dft = "")
        {
            XmlAttribute a = node?.Attributes?[name];
            return a == null ? dft : a.Value;
        }

        /// <summary>The attribute as a number; dft when the node or the attribute is missing or not a number.</summary>
        public static int getNodeAttr(XmlNode node, string name, int dft)
        {
            string s = getNodeAttr(node, name, (string)null);
            return s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : dft;
        }

        /// <summary>Whether the text is one mail address (name@domain.tld).</summary>
        public static bool IsMail(string s) =>
            !string.IsNullOrEmpty(s) && Regex.IsMatch(s.Trim(), @"^[^@\s,;<>]+@[^@\s,;<>]+\.[^@\s,;<>.]+$");

        /// <summary>The name without the characters a file name cannot hold (* ? " &lt; &gt; | and control characters), trimmed; path separators stay.</summary>
        public static string PureFileName(string name) =>
            new string((name ?? "").Where(c => c >= 32 && "*?\"<>|".IndexOf(c) < 0).ToArray()).Trim();
    }
}
