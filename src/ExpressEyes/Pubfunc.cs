using System.Xml;

namespace ExpressEyes
{
    /// <summary>The list and XML helpers the expression library gives its callers (the same as the core's).</summary>
    public static class Pubfunc
    {
        /// <summary>Appends item to the sep-separated list (once unless repeat).</summary>
        public static void f_appItemToList(string item, ref string list, string sep = ",", bool repeat = false) =>
            ObraVan.Pubfunc.f_appItemToList(item, ref list, sep, repeat);

        /// <summary>The attribute name of node (dft when missing), as text or as a number.</summary>
        public static string getNodeAttr(XmlNode node, string name, string dft = "") => ObraVan.Pubfunc.getNodeAttr(node, name, dft);
        public static int getNodeAttr(XmlNode node, string name, int dft) => ObraVan.Pubfunc.getNodeAttr(node, name, dft);

        /// <summary>The first element under node that xpath selects, or null.</summary>
        public static XmlElement getNode(XmlNode node, string xpath) => ObraVan.Pubfunc.getNode(node, xpath);
    }
}
