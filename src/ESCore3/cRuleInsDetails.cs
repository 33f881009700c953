


/*
 * Typed list of insert-detail rules, adding no members beyond BOList.
 */
namespace ESCore3
{
    public class cRuleInsDetails : BOList<cRuleInsDetail>
    {
        public cRuleInsDetails()
        {

        }
    }
}
