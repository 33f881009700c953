/// <summary>How a tree standard is built (ES_StdTree.Style; the "not multi-field" filter is Style &lt;&gt; 0).</summary>
public enum CESEnum_TreeStyle
{
    multiflds = 0,
    keylens = 1,
    selfprop = 2
}
