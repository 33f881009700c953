using ESBasic;


namespace ESFramework.Rule
{
    /// <summary>
    /// 新建案件规则集合
    /// </summary>
    public class cRuleNewCases : BOList<cRuleNewCase>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public cRuleNewCases()
            : base()
        {
        }
    }
}
