/*
 * Names database kinds by number; several names share one value, so every SQL Server spelling
 * equals 0 and Access equals ACCESS.
 */
namespace ObraVan
{
    /// <summary>Database kinds; the default (0) is SQL Server under all its spellings.</summary>
    public enum DBMSTypes
    {
        dbmsSQLServer = 0,
        SQLServer = 0,
        SqlServer = 0,
        MS_SQL_Server = 0,
        /// <summary>
        /// CreateDba2Local gives its SQLite accessor None.
        /// </summary>
        None = -1,
        ODBC = 9,
        MySQL = 3,
        DB2 = 2,
        FoxBASE = 5,
        FDSQLServer = 14,
        Ingres = 7,
        Oracle = 1,
        FDOracle = 12,
        FoxPro = 13,
        HANA = 8,
        Excel = 6,
        Access = 4,
        Text = 10,
        MSSql = 0,
        ACCESS = 4,
        SqlServer2000 = 11,
        eDT_MSSQLServer = 0,
        MSSQL = 0
    }
}
