/*
 * Holds the value items of a standard and moves them to and from XML. ToXml writes one StdVals
 * element with a StdVal child per item, carrying fkey, key and val attributes. FromXml clears the
 * set and rebuilds it from an element's children in order. The other internal methods are aliases
 * of these two.
 */
using System.Xml;
using ObraVan;

namespace ESCore
{
    public class CESType_StdValItem
    {
        public string Val;
        public string Key;
        public string Fkey;
    }
    public class ESStdValSet : BOList<CESType_StdValItem>
    {
        /// <summary>
        /// Key and Fkey default to empty strings, which ToXml then writes as empty attributes.
        /// </summary>
        public void Add(string v,string k="",string fk="")
        {
            CESType_StdValItem item = new CESType_StdValItem();
            item.Val = v;
            item.Key = k;
            item.Fkey = fk;
            base.Add(item);
        }
        internal XmlElement ToXmlElement(XmlDocument doc) => ToXml(doc);
        internal XmlElement CreateLocalXmlElm(XmlDocument doc) => ToXml(doc);
        internal void Imp_Xml(XmlElement ele) => FromXml(ele);
        internal void dhk(XmlElement ele) => FromXml(ele);
        internal void FromXmlElement(XmlElement ele) => FromXml(ele);
        internal XmlElement ToXml(XmlDocument doc)
        {
            XmlElement eleVals = doc.CreateElement("StdVals");
            XmlElement eleValue = null;

            foreach (CESType_StdValItem val in this)
            {
                eleValue = doc.CreateElement("StdVal");
                eleVals.AppendChild(eleValue);
                eleValue.SetAttribute("fkey", val.Fkey);
                eleValue.SetAttribute("key", val.Key);
                eleValue.SetAttribute("val", val.Val);
            }
            return eleVals;
        }
        internal void FromXml(XmlElement ele)
        {
            this.Clear();
            foreach (XmlElement eleVal in ele.ChildNodes)
            {
                this.Add(Pubfunc.getNodeAttr(eleVal, "val", ""), Pubfunc.getNodeAttr(eleVal, "key", ""), Pubfunc.getNodeAttr(eleVal, "fkey", ""));
            }
        }
    }
}
