using System;
using ObraVan;

namespace ESCore
{
    /// <summary>
    /// 标准类，对应COM版的cESRuleStd
    /// </summary>
    public class CESType_StdDt
    {
        /// <summary>
        /// 数据来源类型：0-表对应表，1-RTF，2-下拉，3-查询，4-批量, 5-表相关集公式， 6-表相关集表， 7-SQL过滤条件， 8-制表位置 
        /// </summary>
        public int DsType;
        /// <summary>
        /// 数据源表编号
        /// </summary>
        public int DtId;
        /// <summary>
        /// 是否绑定与排序含义有相同
        /// </summary>
        public bool UseIsNull = false;
        /// <summary>
        /// 是否绑定与排序含义有相同
        /// </summary>
        public bool IsDistinct = false;

        /// <summary>
        /// 数据源表名称
        /// </summary>
        public string DtName = "";

        /// <summary>
        /// 保存表过滤条件
        /// </summary>
        public string DtFilter = ""; //服务器版：条件不含过滤器的表名。

        /// <summary>
        /// 保存表过滤条件, 用户选择的原定义。客户端用 /* 服务端：将过滤条件中的表名（已经转换为别名存储）转换为当前样式显示，供过滤编辑器使用 */
        /// </summary>
        public string DtFilterSpec = "";

        public string Alias = "";

        /// <summary>After a table ("old:new") or its fields were renamed (correctDsItemName).</summary>
        internal void ChangeDtName(string outName = "", string newName = "") => correctDsItemName(outName, newName);

        internal void ChangeName(string outName = "", string newName = "") => correctDsItemName(outName, newName);

        /// <summary>
        /// 对表别名修改或者表名称修改后调用
        /// </summary>
        /// <param name="outName"></param>
        /// <param name="newName"></param>
        internal void correctDsItemName(string outName = "", string newName = "")
        {
            // When neither argument is given, nothing changes.
            if (string.IsNullOrEmpty(outName) && string.IsNullOrEmpty(newName))
                return;

            if (!string.IsNullOrEmpty(outName))
            {
                //判断表名是否更改，因为这些是直接的
                string[] arrayfldMaps = outName.Split(':');

                // outName is expected as "old:new". For example, "T1:T2" turns DtName T1 into T2.
                // Without a colon there is no new table name, and DtName stays.
                if (arrayfldMaps.Length > 1 && this.DtName == arrayfldMaps[0]) //表名称修改
                    this.DtName = arrayfldMaps[1];
            }

            //条件表达式中不在使用用户定义名称，但字段名称的引导和合法性验证中还使用。
            //比较严格的参数是空间试探。

            if (!string.IsNullOrEmpty(DtFilter))
                DtFilter = RulePubFunc.ReplaceNameInExpr(DtFilter, outName, newName);

        }

    }
}
