using System.Xml;

namespace ES.CESRule3
{
    public partial class ESRuleQry_FillItem
    {
        /// <summary>The SQL of the item's expression (SqlExpr), as the web-API reader names it.</summary>
        public string AggSql { get => SqlExpr; set => SqlExpr = value; }
        /// <summary>A match item compared in the having part (IsNullLock), as the web-API reader names it.</summary>
        public bool NeedAggregation { get => IsNullLock; set => IsNullLock = value; }
    }

    public partial class ESRuleQry_FillSet
    {
        /// <summary>Whether an item's expression aggregates (HasAggregate).</summary>
        public bool NeedAggregation { get => HasAggregate; set => HasAggregate = value; }
        /// <summary>Which head of a cross destination the items fill, 0 its body (see GetHeadMark).</summary>
        internal int getCrossPos() => GetHeadMark();
        /// <summary>Renames tables ("old:new") and fields in the items' expressions (see ChangTheNameThatRefTo).</summary>
        internal void replaceDtDfNames(string replaceDtName, string replaceFldNames) => ChangTheNameThatRefTo(replaceDtName, replaceFldNames);
        /// <summary>The fill settings as saved in the rule's spec (see ToXmlNode).</summary>
        internal XmlElement MakeSpec(XmlDocument doc) => ToXmlNode(doc);
    }
}
