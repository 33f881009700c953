using System;
using System.Linq;
using System.Text;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The values of column col (an index or a name) in all rows of rs, joined by sep; rs is left at its first row.</summary>
        public static string LinkFldValue(IESRecordset rs, object col, string sep = ",")
        {
            if (rs == null) return "";
            var sb = new StringBuilder();
            for (rs.MoveFirst(); !rs.eof; rs.MoveNext())
            {
                if (sb.Length > 0) sb.Append(sep);
                sb.Append(rs.get_fieldsText(col));
            }
            rs.MoveFirst();
            return sb.ToString();
        }

        /// <summary>A field name without its table prefix and brackets: "a.[Name]" gives "Name".</summary>
        public static string _pureFldName(string name)
        {
            name = (name ?? "").Trim();
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && !name.EndsWith(".")) name = name.Substring(dot + 1);
            return name.Trim().Trim('[', ']', '"').Trim();
        }

        /// <summary>Decrypts, in place, the text values of the columns named in flds (a comma list, see DataDecryptSM4) and returns rs at its first row.</summary>
        public static IESRecordset DataDecryptSM4_rs(IESRecordset rs, string flds)
        {
            if (rs == null) return null;
            int[] cols = (flds ?? "").Split(',').Select(f => rs.TryGetFieldIndex(f.Trim())).Where(i => i >= 0).ToArray();
            foreach (object[] row in rs.Rows)
                foreach (int i in cols)
                    if (row[i] is string s) row[i] = DataDecryptSM4(s);
            rs.MoveFirst();
            return rs;
        }
    }
}

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The operator of session sesId (ES_SesLog and the user's department); UserId 0 when no such session.</summary>
        public static CESType_Operator GetOperator(IDBAccessor dba, string sesId)
        {
            var op = new CESType_Operator();
            var p = new cESParams();
            p.SetText(0, "SesId", sesId ?? "");
            IESRecordset rs = dba.ExecQuery("select s.UserId, s.UserLogin, s.UserName, s.AgentId, s.AgentName, s.OpenId, u.DeptId, d.DeptName from ESSystem..ES_SesLog s"
                + " left join ES_User u on u.UserId=s.UserId left join ES_Dept d on d.DeptId=u.DeptId where s.SesId=?", p);
            if (rs == null) throw new ESDBException(dba.errDescription);
            if (rs.eof) return op;
            op.UserId = rs.get_fieldsInt("UserId");
            op.UserLogin = rs.get_fieldsText("UserLogin");
            op.UserName = rs.get_fieldsText("UserName");
            op.AgentId = rs.get_fieldsInt("AgentId");
            op.AgentName = rs.get_fieldsText("AgentName");
            op.OpenId = rs.get_fieldsText("OpenId");
            op.DeptId = rs.get_fieldsInt("DeptId");
            op.DeptName = rs.get_fieldsText("DeptName");
            return op;
        }

        /// <summary>
        /// Reserves count ids of the counter kind for SQL that builds them as text: returns the first
        /// number, with prefix (none) and len, the digits of the last one, so that
        /// prefix + replicate('0', len - len(n)) + n gives each id.
        /// </summary>
        public static int GetSysId_ns(IDBAccessor dba, CESEnum_SysId kind, int count, ref string prefix, ref int len)
        {
            int first = GetSysId(dba, kind, count);
            prefix = "";
            len = (first + Math.Max(count, 1) - 1).ToString().Length;
            return first;
        }

        /// <summary>Whether the application database of dba ships its changes: a sync setting in use for it (ESSystem..ES_SyncSetting) and its queue table.</summary>
        public static bool CheckSupportSyncQueue(IDBAccessor dba)
        {
            if (!TableExists(dba, "ES_SyncQueue")) return false;
            var p = new cESParams();
            p.SetText(0, "DB", dba.db ?? "");
            IESRecordset rs = dba.ExecQuery("select count(*) from ESSystem..ES_SyncSetting where UseSync=1 and lower(DB)=lower(?)", p);
            return rs != null && rs.get_fieldsInt(0) > 0;
        }
    }
}
