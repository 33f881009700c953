/*
 * Holds the field assignments a WebApi rule sends: each entry pairs a destination field id and
 * field name with an expression and its base type. Entries are stored under the decimal string of
 * their field id. A cached multi-line description and an XML form are both built from the same
 * entries, and a rename rewrites every expression and then rebuilds the description.
 */
using System;
using System.Xml;

namespace ClassLibraryESRule
{
    public class CESType_RuleFillApi_Req
    {
        /// <summary>
        /// Add sets this field, the name, the expression and the base type; WebApiApiTIdDest,
        /// TabType and TabName keep their defaults there.
        /// </summary>
        public int WebApiApiFIdDest;
        public int WebApiApiTIdDest;
        public CESEnum_WebApiTabType TabType;
        public string WebApiFldName = "";
        internal string TabName = "";         // 表名

        public string Expr = "";
        public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    }
    public class ESRuleApi_FillManner : BOList<CESType_RuleFillApi_Req>
    {
        // ------------------------ 维护方法 ------------------------
        string m_desc = "";        // MakeDesc
        /// <summary>
        /// The description is built on the first read when entries exist and then cached; Add does
        /// not rebuild it, so after a later Add call MakeDesc before reading.
        /// </summary>
        public string Desc { get { if ((Count > 0) && (string.IsNullOrEmpty(m_desc))) MakeDesc(); return m_desc; } }
        public void Add(int webApiFIdDest, string fldName, string expr, CESEnum_BaseType baseType)
        {
            CESType_RuleFillApi_Req fvi = new CESType_RuleFillApi_Req();
            fvi.WebApiApiFIdDest = webApiFIdDest;
            fvi.WebApiFldName = fldName;
            fvi.Expr = expr;
            fvi.BaseType = baseType;
            this.Add(webApiFIdDest.ToString(), fvi, webApiFIdDest);
        }
        /// <summary>
        /// For entries (a, 1) and (b, x+1) the result is "    a = 1", a newline, then "    b =
        /// x+1"; with no entries it is empty.
        /// </summary>
        public void MakeDesc()
        {
            string desc = "";
            string descItem = "";
            CESType_RuleFillApi_Req fvi = null;
            for (int i = 0; i < this.Count; i++)
            {
                fvi = this.Item(i);
                descItem = string.Format("    {0} = {1}", fvi.WebApiFldName, fvi.Expr);
                if (i > 0) desc += Environment.NewLine;
                desc += descItem;
            }
            m_desc = desc;
        }
        internal void ReplaceNameInExpr(string oldName = "", string newName = "")
        {
            // Returns only when both names are empty, so a rename with just one name still
            // rewrites every expression.
            if ((string.IsNullOrEmpty(oldName)) && (string.IsNullOrEmpty(newName)))
                return;
            string expr = "";
            CESType_RuleFillApi_Req fvi = null;
            for (int i = 0; i < this.Count; i++)
            {
                fvi = this.Item(i);
                expr = RulePubFunc.ReplaceNameInExpr(fvi.Expr, oldName, newName);
                fvi.Expr = expr;
            }
            MakeDesc();
        }

        // ------------------------ xml 保存 ------------------------
        internal XmlElement ToXml(XmlDocument doc)
        {
            // Writes one Manner child per entry, with BaseType as its integer value.
            XmlElement ele = doc.CreateElement("MannersReq");
            XmlElement fldEle = null;
            foreach (CESType_RuleFillApi_Req fvi in this)
            {
                fldEle = doc.CreateElement("Manner");
                ele.AppendChild(fldEle);
                fldEle.SetAttribute("FldName", fvi.WebApiFldName);
                fldEle.SetAttribute("expr", fvi.Expr);
                fldEle.SetAttribute("TabName", fvi.TabName);
                fldEle.SetAttribute("BaseType", ((int)fvi.BaseType).ToString());
            }
            return ele;
        }
    }
}
