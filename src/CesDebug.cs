using System;
using System.Diagnostics;
using System.IO;

/// <summary>Timing and debug lines of the facade: a line goes to the named file in the temp directory.</summary>
public static class CesDebug
{
    [ThreadStatic] private static Stopwatch s_watch;

    public static void UnitTest_TimeStart() => s_watch = Stopwatch.StartNew();

    public static void UnitTest_DEBUG(string msg, string file = "ces_log.txt", bool withTime = true, string s4 = "")
    {
        try
        {
            string line = (withTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " : "")
                + (s_watch != null ? "(" + s_watch.ElapsedMilliseconds + " ms) " : "") + msg;
            File.AppendAllText(Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(file) ? "ces_log.txt" : file), line + Environment.NewLine);
        }
        catch (IOException) { }
    }
}
