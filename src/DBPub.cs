/*
 * Maps a CESEnum_SysFld value to the column name of the matching system field through a chain of
 * equality checks. sysRcId gives "ExcelServerRCID". Any value without its own branch falls through
 * to an empty string, so the caller gets "" rather than an exception.
 */
using System.Web;
using ObraVan;

public static class DBPub
{
    public static string GetSysFldName(CESEnum_SysFld fldName)
    {
        string fldNameStr = "";
        if (fldName==CESEnum_SysFld.sysRcId)
        {
            fldNameStr = "ExcelServerRCID";
        }
        else if (fldName == CESEnum_SysFld.sysWiId)
        {
            fldNameStr = "ExcelServerWIID";
        }
        else if (fldName == CESEnum_SysFld.sysRn)
        {
            fldNameStr = "ExcelServerRN";
        }
        else if (fldName == CESEnum_SysFld.sysCn)
        {
            fldNameStr = "ExcelServerCN";
        }
        else if (fldName == CESEnum_SysFld.sysRc1)
        {
            fldNameStr = "ExcelServerRC1";
        }
        else if (fldName == CESEnum_SysFld.sysChanged)
        {
            fldNameStr = "ExcelServerCHG";
        }
        else if (fldName == CESEnum_SysFld.sysRtId)
        {
            fldNameStr = "ExcelServerRTID";
        }
        else
        {
            fldNameStr = "";
        }
        return fldNameStr;
    }
}
