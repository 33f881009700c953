/*
 * Maps each system column of the enum to the fixed column name that data tables use for it.
 */
namespace ObraVan
{
    public static partial class SqlHelper
    {
        /// <summary>The name of a system column that every data table carries.</summary>
        public static string SysFldName(CESEnum_SysFld fld)
        {
            switch (fld)
            {
                case CESEnum_SysFld.sysRcId: return "ExcelServerRcId";
                case CESEnum_SysFld.sysWiId: return "ExcelServerWiId";
                case CESEnum_SysFld.sysRc1: return "ExcelServerRc1";
                case CESEnum_SysFld.sysRtId: return "ExcelServerRtId";
                case CESEnum_SysFld.sysRn: return "ExcelServerRn";
                case CESEnum_SysFld.sysCn: return "ExcelServerCn";
                // Any enum value not listed above gets this name.
                default: return "ExcelServerCHG";
            }
        }
    }
}
