using System;

namespace ObraVan
{
    /// <summary>
    /// Physical DDL for the data model: existence checks through information_schema,
    /// which SQL Server and the stand-in both have, and SQL Server DDL that the stand-in rewrites.
    /// Every helper leaves a missing table (e.g. an absent "_wi" or "_bak" copy) alone, as it runs
    /// inside the caller's transaction where a failed statement would spoil the rest; a statement
    /// that fails, or a table given with no name, throws ESDBException.
    /// </summary>
    public static partial class DBHelper
    {
        private static string Bare(string name) => (name ?? "").Trim().TrimStart('[').TrimEnd(']');

        private static string Br(string name) => "[" + Bare(name) + "]";

        private static void Ddl(IDBAccessor dba, string sql, cESParams p = null)
        {
            if (!dba.ExecSql(ref sql, p)) throw new ESDBException(dba.errDescription);
        }

        /// <summary>The first column of the first row of a query with text parameters.</summary>
        private static string Scalar(IDBAccessor dba, string sql, params string[] args)
        {
            var p = new cESParams();
            for (int i = 0; i < args.Length; i++) p.SetText(i, "p" + i, args[i]);
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (rs == null) throw new ESDBException(dba.errDescription);
            return rs.eof ? "" : rs.get_fieldsText(0);
        }

        /// <summary>Where clause of information_schema rows of table t in the accessor's database (the catalog on SQL Server, the schema here).</summary>
        private const string InDb = "lower(table_name)=lower(?) and (lower(table_schema)=lower(?) or lower(table_catalog)=lower(?) and table_schema='dbo')";

        public static bool TableExists(IDBAccessor dba, string table) =>
            Bare(table) != "" && Scalar(dba, "select count(*) from information_schema.tables where " + InDb, Bare(table), dba.db ?? "", dba.db ?? "") != "0";

        public static bool CheckTableExists(IDBAccessor dba, string table) => TableExists(dba, table);

        /// <summary>TableExists for the DDL helpers: a table with no name (a field or index whose table name was not read) is an error, not a missing table.</summary>
        private static bool DdlTableExists(IDBAccessor dba, string table) =>
            Bare(table) != "" ? TableExists(dba, table) : throw new ESDBException("DDL without a table name");

        private static bool FldExists(IDBAccessor dba, string table, string fld) =>
            Scalar(dba, "select count(*) from information_schema.columns where " + InDb + " and lower(column_name)=lower(?)",
                Bare(table), dba.db ?? "", dba.db ?? "", Bare(fld)) != "0";

        /// <summary>Adds column fld of type typeSpec (e.g. "nvarchar(50)") unless the table lacks or already has it.</summary>
        public static bool AddFld(IDBAccessor dba, string table, string fld, string typeSpec)
        {
            if (DdlTableExists(dba, table) && !FldExists(dba, table, fld))
                Ddl(dba, "alter table " + Br(table) + " add " + Br(fld) + " " + typeSpec);
            return true;
        }

        public static bool DropFld(IDBAccessor dba, string table, string fld)
        {
            if (DdlTableExists(dba, table) && FldExists(dba, table, fld))
                Ddl(dba, "alter table " + Br(table) + " drop column " + Br(fld));
            return true;
        }

        /// <summary>Renames column oldName to newName (sp_rename).</summary>
        public static bool ModifyFldName(IDBAccessor dba, string table, string oldName, string newName)
        {
            if (Bare(oldName).Equals(Bare(newName), StringComparison.OrdinalIgnoreCase) || !DdlTableExists(dba, table) || !FldExists(dba, table, oldName)) return true;
            var p = new cESParams();
            p.SetText(0, "objname", Bare(table) + "." + Bare(oldName));
            p.SetText(1, "newname", Bare(newName));
            Ddl(dba, "exec sp_rename ?, ?, 'COLUMN'", p);
            return true;
        }

        /// <summary>Renames column oldName to newName where they differ, then gives it type typeSpec, NOT NULL when notNull.</summary>
        public static bool ModifyFldType(IDBAccessor dba, string table, string oldName, string newName, string typeSpec, bool notNull = false)
        {
            if (!DdlTableExists(dba, table)) return true;
            ModifyFldName(dba, table, oldName, newName);
            if (FldExists(dba, table, newName))
                Ddl(dba, "alter table " + Br(table) + " alter column " + Br(newName) + " " + typeSpec + (notNull ? " not null" : " null"));
            return true;
        }

        /// <summary>
        /// (Re)creates index idx on table over flds (a comma list, each optionally followed by asc or desc).
        /// An index of that name on the table is replaced.
        /// </summary>
        public static bool CreateIndex(IDBAccessor dba, string table, string idx, string flds, bool unique = false, bool clustered = false, bool b7 = false)
        {
            if (!DdlTableExists(dba, table)) return true;
            Ddl(dba, "drop index if exists " + Br(idx) + " on " + Br(table));
            Ddl(dba, "create " + (unique ? "unique " : "") + (clustered ? "clustered" : "nonclustered") + " index " + Br(idx) + " on " + Br(table) + " (" + flds + ")");
            return true;
        }

        /// <summary>Drops index idx of table; when isIndex is false idx names a constraint (a unique key).</summary>
        public static bool DropIndex(IDBAccessor dba, string table, string idx, bool isIndex = true)
        {
            if (!DdlTableExists(dba, table)) return true;
            if (isIndex) Ddl(dba, "drop index if exists " + Br(idx) + " on " + Br(table));
            else if (Scalar(dba, "select count(*) from information_schema.table_constraints where " + InDb + " and lower(constraint_name)=lower(?)",
                         Bare(table), dba.db ?? "", dba.db ?? "", Bare(idx)) != "0")
                Ddl(dba, "alter table " + Br(table) + " drop constraint " + Br(idx));
            return true;
        }

        /// <summary>Drops the primary key of table, whatever its name.</summary>
        public static bool DropPk(IDBAccessor dba, string table)
        {
            if (!DdlTableExists(dba, table)) return true;
            string pk = Scalar(dba, "select constraint_name from information_schema.table_constraints where " + InDb + " and constraint_type='PRIMARY KEY'",
                Bare(table), dba.db ?? "", dba.db ?? "");
            if (pk != "") Ddl(dba, "alter table " + Br(table) + " drop constraint " + Br(pk));
            return true;
        }

        /// <summary>Makes flds (a comma list) the primary key of table, named pkName, replacing the one it had.</summary>
        public static bool CreatePk(IDBAccessor dba, string table, string pkName, string flds)
        {
            if (!DdlTableExists(dba, table)) return true;
            DropPk(dba, table);
            string cols = string.Join(",", Array.ConvertAll(flds.Split(','), f => Br(f)));
            Ddl(dba, "alter table " + Br(table) + " add constraint " + Br(pkName) + " primary key (" + cols + ")");
            return true;
        }

        /// <summary>
        /// The SQL Server column type of a base type: text of len characters (unlimited when len is 0),
        /// int or decimal(len,dec) (18 digits unless len says more than dec), datetime, ntext; a picture or link is the text of its number, of len (500 by default).
        /// </summary>
        public static string TypeSpec(CESEnum_BaseType baseType, int len = 0, int dec = 0, DBMSTypes dbms = default(DBMSTypes))
        {
            switch (baseType)
            {
                case CESEnum_BaseType.esBaseTypeNum:
                    return dec > 0 ? "decimal(" + (len > dec ? len : 18) + "," + dec + ")" : "int";
                case CESEnum_BaseType.esBaseTypeDate: return "datetime";
                case CESEnum_BaseType.esBaseTypeNText:
                case CESEnum_BaseType.esBaseTypeFpTmp: return "ntext";
                case CESEnum_BaseType.esBaseTypePic:
                case CESEnum_BaseType.esBaseTypeLink: return "nvarchar(" + (len > 0 ? len : 500) + ")";
                default: return len > 0 && len <= 4000 ? "nvarchar(" + len + ")" : "nvarchar(max)";
            }
        }

        public static bool IsOracle(DBMSTypes dbms) => dbms == DBMSTypes.Oracle || dbms == DBMSTypes.FDOracle;

        /// <summary>Whether tables of a data source of this kind are read by their own names (a SQL Server source) rather than through the link.</summary>
        public static bool DsOpd(DBMSTypes dbms) => dbms == DBMSTypes.SqlServer || dbms == DBMSTypes.SqlServer2000;

    }
}
