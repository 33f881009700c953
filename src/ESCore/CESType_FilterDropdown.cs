/*
 * Carries the criteria that ESFillStdRepo.GetAll turns into filters: a standard type with an
 * exclude flag, a name, comma-separated ids and types, and a designer id.
 */
using ObraVan;

namespace ESCore
{
    /// <summary>
    /// 过滤筛选条件
    /// </summary>
    public class CESType_FilterDropdown
    {
        public CESEnum_StdType stdType;
        public string Id = "";
        public string Name = "";
        public string Ids = "";
        public string StdTypes = "";
        public string Names = "";
        public int DesignerId;
        public bool FromDbOnly;
        public bool NotMultiFlds;
        public bool StdTypeIsExcludeFilter;
        public int ClassId;
    }
}
