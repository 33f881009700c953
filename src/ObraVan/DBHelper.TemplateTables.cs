using System;
using System.Text;

namespace ObraVan
{
    /// <summary>Helpers of the template part: physical tables of templates, data encryption of fields, reference cleanup.</summary>
    public static partial class DBHelper
    {
        /// <summary>True when the caller works with the workbook itself (the Excel client), false for the web, which never opens the file.</summary>
        public static bool NeedDownLoadXlsFile(CESTypeConnState st) => !st.isWeb;

        /// <summary>Drops table (and the indexes on it) when it exists.</summary>
        public static bool DropTable(IDBAccessor dba, string table)
        {
            if (TableExists(dba, table)) Ddl(dba, "drop table " + Br(table));
            return true;
        }

        /// <summary>Renames table oldName to newName (sp_rename) when it exists and the names differ.</summary>
        public static bool RenameTable(IDBAccessor dba, string oldName, string newName)
        {
            if (Bare(oldName).Equals(Bare(newName), StringComparison.OrdinalIgnoreCase) || !TableExists(dba, oldName)) return true;
            var p = new cESParams();
            p.SetText(0, "objname", Bare(oldName));
            p.SetText(1, "newname", Bare(newName));
            Ddl(dba, "exec sp_rename ?, ?", p);
            return true;
        }

        /// <summary>Drops the columns realNames (a comma list) from table, where table and column exist.</summary>
        public static bool fzj(IDBAccessor dba, string table, string realNames)
        {
            foreach (string f in (realNames ?? "").Split(','))
                if (f.Trim() != "") DropFld(dba, table, f.Trim());
            return true;
        }

        /// <summary>The key field data is encrypted under (a placeholder, as the tree holds no key).</summary>
        private const string DataSM4Key = "<SM4_DATA_KEY>";

        /// <summary>A text field value as it is stored when the field is encrypted (SM4, Base64); empty stays empty.</summary>
        public static string DataEncryptSM4(string v) => EncryptSM4(v, DataSM4Key);

        /// <summary>A value as it is stored when its field is encrypted: null stays null, any other value is encrypted as text.</summary>
        public static object DataEncryptSM4(object v) => v == null || v is DBNull ? v : DataEncryptSM4(Convert.ToString(v));

        /// <summary>The plain text of an encrypted field value; a value that is not such a cipher text (stored before encryption was on) comes back as it is.</summary>
        public static string DataDecryptSM4(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length % 4 != 0) return v;
            try { return DecryptSM4(v, DataSM4Key); }
            catch (Exception) { return v; }
        }

        public static object DataDecryptSM4(object v) => v is string s ? DataDecryptSM4(s) : v;

        /// <summary>Decrypts, in place, the text columns of every row of rs (see DataDecryptSM4) and returns it at its first row.</summary>
        public static IESRecordset DataDecryptSM4_rs(IESRecordset rs)
        {
            if (rs == null) return null;
            foreach (object[] row in rs.Rows)
                for (int i = 0; i < row.Length; i++)
                    if (row[i] is string s) row[i] = DataDecryptSM4(s);
            rs.MoveFirst();
            return rs;
        }

        /// <summary>
        /// Removes the references (ES_DataRef) left behind by objects that no longer exist: the
        /// referenced data table, data field, template table or template field, or the template,
        /// rule, access row or attached field that held the reference. Tables this database lacks
        /// are skipped.
        /// </summary>
        public static bool DeleteInvalidRef(CESTypeConnState st)
        {
            IDBAccessor dba = CreateDba(st);
            if (!TableExists(dba, "ES_DataRef")) return true;
            var objs = new[] { new[] { "1", "ES_DataTable", "DtId" }, new[] { "2", "ES_DataField", "FldId" }, new[] { "3", "ES_Rtts", "RttId" }, new[] { "4", "ES_Rtfs", "RtfId" } };
            foreach (string[] o in objs)
                if (TableExists(dba, o[1]))
                    Ddl(dba, "delete from ES_DataRef where ObjType=" + o[0] + " and not exists (select 1 from " + o[1] + " x where x." + o[2] + "=ES_DataRef.ObjId)");
            var owners = new[]
            {
                new object[] { (int)Enum_DataRef_RefType.eRefInRuleExp, "ES_Rules", "RuleId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInLockExp, "ES_Tmp", "RtId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInLockDeleteExp, "ES_Tmp", "RtId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInHidExp, "ES_Tmp", "RtId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInSummary, "ES_Tmp", "RtId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInNoticeExp, "ES_Tmp", "RtId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInCustomQry, "ES_Acl", "AuthId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInAttchFld, "ES_AttchFld", "Id" },
                new object[] { (int)Enum_DataRef_RefType.eRefInNotNullCond, "ES_Rtfs", "RtfId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInOpCond, "ES_Rtfs", "RtfId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInRtLink, "ES_Rtfs", "RtfId" },
                new object[] { (int)Enum_DataRef_RefType.eRefInView, "ES_DataTable", "DtId" },
            };
            foreach (object[] o in owners)
                if (TableExists(dba, (string)o[1]))
                    Ddl(dba, "delete from ES_DataRef where RefType=" + o[0] + " and not exists (select 1 from " + o[1] + " x where cast(x." + o[2] + " as varchar(20))=ES_DataRef.RefId)");
            return true;
        }
    }
}
