/// <summary>Excel file format of a template (ES_Tmp.FileFormat); xls, the default, is also what an unknown value means.</summary>
public enum CESEnum_fileFormat
{
    xls = 0,
    xlsx = 1,
    xlsm = 2,
    xlsb = 3
}
