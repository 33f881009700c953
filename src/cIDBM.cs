using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ObraVan;

/// <summary>
/// Database management on the database server: creating, dropping, backing up and restoring the
/// databases of applications, and the link servers of outside data sources. Here a database is a
/// schema of the PostgreSQL database that stands in for SQL Server: create/drop schema, a backup
/// is pg_dump's text of the schema, a restore loads such a text under the database's name. The
/// link servers are the rows of ESSystem..ES_LinkSvr, the stand-in's catalog of them.
/// </summary>
public class cIDBM : BaseDBOperator
{
    /// <summary>A database name as a schema: a plain identifier, lower case.</summary>
    private bool SchemaName(string db, out string name)
    {
        name = (db ?? "").Trim().ToLowerInvariant();
        if (Regex.IsMatch(name, "^[a-z_][a-z0-9_]*$")) return true;
        SetErr(BaseDBOperator.MsgKey("invalid_db_name", db));
        return false;
    }

    private bool Exec(string sql, cESParams p = null)
    {
        if (m_oDba.ExecSql(ref sql, p)) return true;
        SetErr(m_oDba.errDescription, m_oDba.errNumber);
        return false;
    }

    /// <summary>Creates the empty database db; path, the folder of SQL Server's data files, has no part here.</summary>
    public bool CreateDB(string db, string path = "")
    {
        ClearErr();
        return SchemaName(db, out string s) && Exec("create schema if not exists " + s);
    }

    public bool DropDB(string db)
    {
        ClearErr();
        return SchemaName(db, out string s) && Exec("drop schema if exists " + s + " cascade");
    }

    public bool CheckDbExists(string db)
    {
        ClearErr();
        var p = new cESParams();
        p.SetText(0, "db", (db ?? "").ToLowerInvariant());
        IESRecordset rs = m_oDba.ExecQuery("select 1 from information_schema.schemata where schema_name=?", p);
        if (rs == null) { SetErr(m_oDba.errDescription, m_oDba.errNumber); return false; }
        return !rs.eof;
    }

    /// <summary>Runs a PostgreSQL client program against the server of server.ini; false with its message on failure.</summary>
    private bool Run(string program, string args)
    {
        ServerIni ini = DBHelper.Settings;
        var psi = new ProcessStartInfo(program, $"-h {ini.dbServer} -p {ini.dbPort} -U {ini.dbUid} -d {ini.dbName} {args}")
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true
        };
        psi.EnvironmentVariables["PGPASSWORD"] = ini.dbPwd;
        try
        {
            using (Process pr = Process.Start(psi))
            {
                pr.StandardOutput.ReadToEnd();
                string err = pr.StandardError.ReadToEnd();
                pr.WaitForExit();
                if (pr.ExitCode == 0) return true;
                SetErr(err.Trim(), pr.ExitCode);
                return false;
            }
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    /// <summary>A path for the client programs: the code writes Windows separators, which Mono maps (MONO_IOMAP) but they do not.</summary>
    private static string OsPath(string s) => Path.DirectorySeparatorChar == '/' ? s.Replace('\\', '/') : s;

    private static string Quote(string s) => "\"" + OsPath(s).Replace("\"", "\\\"") + "\"";

    /// <summary>Writes database db (its tables, views, functions and rows) to file.</summary>
    public bool BackupDB(string db, string file)
    {
        ClearErr();
        if (!SchemaName(db, out string s)) return false;
        if (!CheckDbExists(s)) { if (ErrNumber == 0) SetErr(BaseDBOperator.MsgKey("db_not_found", db)); return false; }
        string dir = Path.GetDirectoryName(Path.GetFullPath(file));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        return Run("pg_dump", "-n " + s + " --no-owner --no-privileges -f " + Quote(file));
    }

    /// <summary>
    /// Replaces database db by the backup in file, whichever database it was taken of: in one
    /// transaction db is dropped, the backup is loaded (the database it was taken of, if still
    /// there, is moved aside meanwhile) and given the name db.
    /// </summary>
    public bool RestoreDB(string db, string file)
    {
        ClearErr();
        if (!SchemaName(db, out string target)) return false;
        if (!File.Exists(file)) { SetErr(BaseDBOperator.MsgKey("file_not_found", file)); return false; }
        Match m = Regex.Match(File.ReadAllText(file), @"^CREATE SCHEMA (\w+);", RegexOptions.Multiline);
        if (!m.Success) { SetErr(BaseDBOperator.MsgKey("not_a_backup", file)); return false; }
        string src = m.Groups[1].Value, aside = src + "__es_restore";
        string script = Path.GetTempFileName();
        var lines = new System.Collections.Generic.List<string> { "set client_min_messages to warning;", "drop schema if exists " + target + " cascade;" };
        if (src != target)
            lines.Add($"do $$ begin if exists (select 1 from pg_namespace where nspname='{src}') then execute 'alter schema {src} rename to {aside}'; end if; end $$;");
        lines.Add("\\i '" + OsPath(Path.GetFullPath(file)).Replace("'", "''") + "'");
        if (src != target)
        {
            lines.Add("alter schema " + src + " rename to " + target + ";");
            lines.Add($"do $$ begin if exists (select 1 from pg_namespace where nspname='{aside}') then execute 'alter schema {aside} rename to {src}'; end if; end $$;");
        }
        File.WriteAllLines(script, lines);
        try
        {
            return Run("psql", "-q -v ON_ERROR_STOP=1 --single-transaction -f " + Quote(script));
        }
        finally
        {
            File.Delete(script);
        }
    }

    /// <summary>Whether link server name exists; its kind, source, port and database come back by reference.</summary>
    public bool CheckLinkSvrExists(string name, ref DBMSTypes dbmsType, ref string dataSrc, ref int port, ref string db)
    {
        ClearErr();
        var p = new cESParams();
        p.SetText(0, "Name", name ?? "");
        IESRecordset rs = m_oDba.ExecQuery("select DbmsType, DataSrc, Port, Db from ESSystem..ES_LinkSvr where Name=?", p);
        if (rs == null) { SetErr(m_oDba.errDescription, m_oDba.errNumber); return false; }
        if (rs.eof) return false;
        dbmsType = (DBMSTypes)rs.get_fieldsInt("DbmsType");
        dataSrc = rs.get_fieldsText("DataSrc");
        port = rs.get_fieldsInt("Port");
        db = rs.get_fieldsText("Db");
        return true;
    }

    /// <summary>Removes link server name; one that does not exist is no error.</summary>
    public bool RemoveLinkSvr(string name)
    {
        ClearErr();
        var p = new cESParams();
        p.SetText(0, "Name", name ?? "");
        return Exec("delete from ESSystem..ES_LinkSvr where Name=?", p);
    }

    /// <summary>Whether data sources of this kind are linked through ODBC (the others have a provider of their own).</summary>
    public bool FdsIsODBC(DBMSTypes dbmsType) =>
        new[] { DBMSTypes.MySQL, DBMSTypes.DB2, DBMSTypes.FoxBASE, DBMSTypes.Ingres, DBMSTypes.HANA, DBMSTypes.Text, DBMSTypes.ODBC }.Contains(dbmsType);
}
