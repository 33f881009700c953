using ESBasic;
using ESBasic.Loger;
using ESBasic.Helpers;
using ESBasic.Network;
using ESBasic.Network.WCF;
using ESBasic.DynObjLoader;

using ESFramework.Action;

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
