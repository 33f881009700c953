// Stand-in for an office library this tree does not hold (see README, "Office libraries").
using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Conversion to PDF with Debian's LibreOffice (soffice --headless --convert-to pdf, from the
/// packages libreoffice-calc-nogui and libreoffice-writer-nogui): a spreadsheet (Excel2PDF) or any
/// other document LibreOffice reads, such as a Word document (ToPdf). False when no PDF is made
/// (LibreOffice missing, a file it cannot read), and the caller attaches the file itself.
/// </summary>
public static class PdfOperator
{
    public static bool Excel2PDF(string xlsFile, string pdfFile) => ToPdf(xlsFile, pdfFile);

    public static bool ToPdf(string file, string pdfFile)
    {
        // A folder of its own for each run: its output, and a LibreOffice profile that no other run uses at the same time.
        string dir = Path.Combine(Path.GetTempPath(), "es_pdf_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            var psi = new ProcessStartInfo("soffice", "-env:UserInstallation=file://" + dir + "/profile --headless --convert-to pdf --outdir \""
                + dir + "\" \"" + Path.GetFullPath(file) + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            string made = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + ".pdf");
            if (!File.Exists(made)) return false;
            if (File.Exists(pdfFile)) File.Delete(pdfFile);
            File.Move(made, pdfFile);
            return true;
        }
        catch (Exception)   // no soffice on this machine
        {
            return false;
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }
}
