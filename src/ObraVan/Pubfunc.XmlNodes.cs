using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>A text of the language table; the texts are resources this tree does not hold, so the number stands for it.</summary>
        public static string getLangValue(int id, string dft = "") => BaseDBOperator.MsgKey(id);

        /// <summary>The attribute name of node, or dft when the node or the attribute is missing.</summary>
        public static string getNodeAttr(XmlNode node, string name, string dft = "")
        {
            XmlAttribute a = node?.Attributes?[name];
            return a == null ? dft : a.Value;
        }

        /// <summary>The attribute name of node as an integer, or dft when it is missing or not a number.</summary>
        public static int getNodeAttr(XmlNode node, string name, int dft) =>
            int.TryParse(getNodeAttr(node, name, (string)null), out int v) ? v : dft;

        /// <summary>The first element under node that xpath selects, or null.</summary>
        public static XmlElement getNode(XmlNode node, string xpath) => node?.SelectSingleNode(xpath) as XmlElement;

        /// <summary>The path of file in dir.</summary>
        public static string FileSpec(string dir, string file) => Path.Combine(dir ?? "", file ?? "");

        /// <summary>Splits s at the first sep into left and right; false (left all of s, right empty) when s has no sep.</summary>
        public static bool SplitStr(string s, string sep, ref string left, ref string right)
        {
            s = s ?? "";
            int i = string.IsNullOrEmpty(sep) ? -1 : s.IndexOf(sep, StringComparison.Ordinal);
            left = i < 0 ? s : s.Substring(0, i);
            right = i < 0 ? "" : s.Substring(i + sep.Length);
            return i >= 0;
        }
    }
}
