using ObraVan;

/// <summary>One column of a table of an outside database (ESDataSourceRepo.GetNativeTabDef).</summary>
public class CESType_DDColumn
{
    public string columnName = "";
    /// <summary>The type name the source gives.</summary>
    public string typeName = "";
    /// <summary>The type number the source gives (ODBC DATA_TYPE), where it gives one.</summary>
    public int typeNumber;
    public CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeString;
    public int Length;
    public int scale;
    public bool nullable;
    /// <summary>The SQL Server type the column maps to.</summary>
    public string mapType = "";
}
