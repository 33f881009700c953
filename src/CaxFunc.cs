using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

/// <summary>
/// The CAX (CAD/Office document) helpers of the rules. A document type's data dictionary
/// describes the classes (tables) and properties (fields) its documents hold:
/// &lt;dd&gt;&lt;tabs&gt;&lt;tab name="Part"&gt;&lt;flds&gt;&lt;fld name="No" dt="5" strLen="50"/&gt;...
/// It ships with the document type's add-in as CaxDD/&lt;docType&gt;.xml beside this library. Field
/// types (dt): 1 integer, 2 number, 3 date, 4 yes/no, 5 and 7 text (strLen characters, 256 when
/// not given). A document's data is read from the caller the client hands over (the add-in's
/// DataSet, one table per class) into a local database file whose tables the rules read.
/// </summary>
public static class CaxFunc
{
    /// <summary>The folder of the data dictionaries.</summary>
    public static string DDFolder = Path.Combine(Path.GetDirectoryName(typeof(CaxFunc).Assembly.Location) ?? "", "CaxDD");

    /// <summary>The data dictionary of the document type (an empty one when its add-in is not installed).</summary>
    public static string GetCaxDD(int docType)
    {
        string file = Path.Combine(DDFolder, docType + ".xml");
        return File.Exists(file) ? File.ReadAllText(file) : "<dd><tabs/></dd>";
    }

    /// <summary>The name a class has as a table of the document's database file.</summary>
    public static string getCaxTabName_DB(string tabName) => "CAX_" + (tabName ?? "").Trim('[', ']');

    /// <summary>The name a class's rows have in a local table of the client (per document type).</summary>
    public static string getLocCaxTabName(string tabName, string docType) => "CAX" + docType + "_" + (tabName ?? "").Trim('[', ']');
    public static string getLocCaxTabName(string tabName, CESEnum_CaxDocType docType) => getLocCaxTabName(tabName, ((int)docType).ToString());

    private static XmlElement Tab_(XmlElement dd, string tabName) =>
        dd?.SelectNodes("//tabs/tab").Cast<XmlElement>().FirstOrDefault(t => string.Equals(t.GetAttribute("name"), (tabName ?? "").Trim('[', ']'), StringComparison.OrdinalIgnoreCase));

    private static int Len_(XmlElement fld, int dt) => dt == 5 || dt == 7 ? Pubfunc.getNodeAttr(fld, "strLen", 256) : 0;

    /// <summary>
    /// The type, column name and length of a property of a class in the dictionary dd; a property
    /// the dictionary does not hold is text of 256 characters under its own name.
    /// </summary>
    public static void getFieldInfo(string tabName, string fldName, ref ESDataTypes type, ref string realName, ref int strLen, XmlElement dd, int dft)
    {
        XmlElement fld = Tab_(dd, tabName)?.SelectNodes("flds/fld").Cast<XmlElement>()
            .FirstOrDefault(f => string.Equals(f.GetAttribute("name"), fldName, StringComparison.OrdinalIgnoreCase));
        int dt = fld == null ? 5 : Pubfunc.getNodeAttr(fld, "dt", 5);
        type = DBHelper.BaseType2DataType(BaseType_(dt));
        realName = fld == null ? fldName : Pubfunc.getNodeAttr(fld, "name", fldName);
        strLen = fld == null ? 256 : Len_(fld, dt);
    }

    private static CESEnum_BaseType BaseType_(int dt)
    {
        switch (dt)
        {
            case 1: case 2: case 4: return CESEnum_BaseType.esBaseTypeNum;
            case 3: return CESEnum_BaseType.esBaseTypeDate;
            default: return CESEnum_BaseType.esBaseTypeString;
        }
    }

    /// <summary>The column type of a dictionary field type.</summary>
    public static string GetSqlDataType_(int dt, int strLen)
    {
        switch (dt)
        {
            case 1: case 4: return "int";
            case 2: return "float";
            case 3: return "datetime";
            default: return "nvarchar(" + (strLen > 0 ? strLen : 256) + ")";
        }
    }

    /// <summary>The classes (comma list) of the document type as data tables (fields numbered from 1, in dictionary order).</summary>
    public static ESDBTables GetCaxTables(int docType, string tabNames)
    {
        var doc = new XmlDocument();
        doc.LoadXml(GetCaxDD(docType));
        var tabs = new ESDBTables();
        foreach (string name in (tabNames ?? "").Split(',').Select(s => s.Trim()).Where(s => s != ""))
        {
            XmlElement tab = Tab_(doc.DocumentElement, name);
            if (tab == null) continue;
            var t = new ESDBTable { Name = tab.GetAttribute("name") };
            int id = 0;
            foreach (XmlElement f in tab.SelectNodes("flds/fld"))
            {
                string n = f.GetAttribute("name");
                t.Fields.Add(++id, n, "[" + n + "]", BaseType_(Pubfunc.getNodeAttr(f, "dt", 5)), false, false);
            }
            tabs.Add(t.Name, t, tabs.Count + 1);
        }
        return tabs;
    }

    /// <summary>
    /// Writes the document's data of the classes caxDts (comma list) into the database file
    /// dbFile (made anew): one table per class (getCaxTabName_DB) with the dictionary's columns,
    /// filled from the caller's DataSet table of that class (columns matched by name). Without a
    /// DataSet from the caller the tables are empty.
    /// </summary>
    public static void GetCAXData(object caller, int docType, string caxDts, ref string dbFile)
    {
        dbFile = (dbFile ?? "").Replace('\\', Path.DirectorySeparatorChar);
        string dir = Path.GetDirectoryName(dbFile);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(dbFile)) File.Delete(dbFile);
        var doc = new XmlDocument();
        doc.LoadXml(GetCaxDD(docType));
        DataSet data = caller as DataSet;
        IDBAccessor dba = DBHelper.CreateDba2Local(dbFile, dbFile);
        try
        {
            foreach (string name in (caxDts ?? "").Split(',').Select(s => s.Trim()).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase))
            {
                XmlElement tab = Tab_(doc.DocumentElement, name);
                if (tab == null) continue;
                var flds = tab.SelectNodes("flds/fld").Cast<XmlElement>().ToList();
                string table = getCaxTabName_DB(name);
                string sql = "create table " + table + " (" + string.Join(",", flds.Select(f =>
                    f.GetAttribute("name") + " " + GetSqlDataType_(Pubfunc.getNodeAttr(f, "dt", 5), Len_(f, Pubfunc.getNodeAttr(f, "dt", 5))))) + ")";
                if (!dba.ExecSql(ref sql)) throw new ESDBException(dba.errDescription);
                DataTable rows = data?.Tables.Cast<DataTable>().FirstOrDefault(t => string.Equals(t.TableName, name, StringComparison.OrdinalIgnoreCase));
                if (rows == null) continue;
                var cols = flds.Select(f => f.GetAttribute("name")).Where(c => rows.Columns.Contains(c)).ToList();
                if (cols.Count == 0) continue;
                foreach (DataRow r in rows.Rows)
                {
                    var ps = new cESParams();
                    foreach (string c in cols) DBHelper.SetCol(ref ps, c, r[c] == DBNull.Value ? null : r[c], ESDataTypes.String);
                    string ins = "insert into " + table + " (" + string.Join(",", cols) + ") values (" + string.Join(",", cols.Select(c => "?")) + ")";
                    if (!dba.ExecSql(ref ins, ps)) throw new ESDBException(dba.errDescription);
                }
            }
        }
        finally
        {
            dba.CloseConn();
        }
    }
}
