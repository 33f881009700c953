/// <summary>File type a Word template exports (ES_TmpWord.ExportFileType); 0 keeps the template's own format.</summary>
public enum CESEnum_ExportFileType
{
    PdfOnly = 1
}
