/*
 * A list of ESUserRole items; SetUserId writes one UserId onto every item.
 */
using ObraVan;

    /// <summary>
    /// 用户线关系list对象属性集合
    /// </summary>
    public class ESUserRoles : BOList<ESUserRole>
    {
        public void SetUserId(int id)
        {
            foreach (ESUserRole xsi in this)
            {
                xsi.UserId = id;
            }
        }
    }
