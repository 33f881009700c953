// Stand-in for an office library this tree does not hold (see README, "Office libraries").
/// <summary>
/// Spreadsheet-to-PDF conversion. The converter the code calls is not in this tree, so no PDF is
/// made: Excel2PDF refuses, and its caller attaches the spreadsheet itself.
/// </summary>
public static class PdfOperator
{
    public static bool Excel2PDF(string xlsFile, string pdfFile) => false;
}
