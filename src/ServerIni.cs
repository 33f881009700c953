using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The server's settings file (server.ini, beside the program): where its database is and how to
/// reach it, and where the server listens. Lines are key=value; [sections] and ; comments are skipped.
/// </summary>
public class ServerIni
{
    private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string dbServer => Get("dbServer", "127.0.0.1");
    public int dbPort => int.Parse(Get("dbPort", "5432"));
    public string dbUid => Get("dbUid", "postgres");
    public string dbPwd => Get("dbPwd", "");
    /// <summary>The database that holds ESSystem and the applications, one schema each.</summary>
    public string dbName => Get("dbName", "es");
    /// <summary>The ADO.NET provider factory: an assembly-qualified type with a static Instance field.</summary>
    public string dbProvider => Get("dbProvider", "SqlServerStandIn.StandInFactory, SqlServerStandIn");
    public int listenPort => int.Parse(Get("listenPort", "7777"));

    /// <summary>
    /// A database password in the form this file keeps dbPwd, which DBAgent.CanConnect takes: the
    /// file holds it as plain text, so the form is the password itself.
    /// </summary>
    public string EncryPwd(string pwd) => pwd ?? "";

    /// <summary>The path of a settings file beside the program (e.g. huaweiConfig.xml), or "" when there is none.</summary>
    public static string _GetIniFile(string fileName)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        return File.Exists(path) ? path : "";
    }

    public string Get(string key, string dft = "") => m_values.TryGetValue(key, out string v) && v != "" ? v : dft;

    public void Read(string path)
    {
        if (!File.Exists(path)) return;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line == "" || line.StartsWith(";") || line.StartsWith("[") || eq < 0) continue;
            m_values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
    }
}
