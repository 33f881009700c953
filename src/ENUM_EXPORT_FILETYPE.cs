/// <summary>The file a query's result is exported to (ESQryRepo.GetTxtFile's fileType): tab-separated text or an Excel workbook.</summary>
public enum ENUM_EXPORT_FILETYPE
{
    kTxt,
    kXls,
    kXlsx
}
