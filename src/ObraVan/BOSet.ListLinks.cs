using System;
using System.Collections.Generic;
using System.Linq;

namespace ObraVan
{
    public abstract partial class BOSet
    {
        /// <summary>Links that keep the main key in a comma list column of another table (e.g. ES_UserRole.DeptIds).</summary>
        private readonly List<FkInfo> m_listFks = new List<FkInfo>();

        /// <summary>
        /// The sub table's list column refers to the main key by membership: deleting a main row
        /// takes its key out of every list holding it.
        /// </summary>
        public void AddActualFk(string sub, string fld, string listFld) =>
            m_listFks.Add(new FkInfo { Parent = m_main.TableName, Sub = sub, Pks = Split(fld), Fks = Split(listFld), OnDelete = Enum_DelAction.cascade });

        /// <summary>Before deleting the rows of t selected by w: removes their keys from the lists that refer to them.</summary>
        private bool DeleteFromLists(BOTable t, string w, cESParams p)
        {
            foreach (FkInfo fk in m_listFks.Where(f => f.Parent.Equals(t.TableName, StringComparison.OrdinalIgnoreCase)))
            {
                string list = SqlHelper.AddSquareBrackets(fk.Fks[0]), table = TableOf(fk.Sub).Source(true);
                IESRecordset keys = m_oDba.ExecQuery("select " + SqlHelper.AddSquareBrackets(fk.Pks[0]) + " from " + t.Source(true) + w, p);
                if (keys == null) { SetErr(m_oDba.errDescription); return false; }
                for (; !keys.eof; keys.MoveNext())
                {
                    string key = keys.get_fieldsText(0);
                    var q = new cESParams();
                    q.SetText(0, "key", "%," + key + ",%");
                    IESRecordset rs = m_oDba.ExecQuery("select distinct " + list + " from " + table + " where ',' + " + list + " + ',' like ?", q);
                    if (rs == null) { SetErr(m_oDba.errDescription); return false; }
                    for (; !rs.eof; rs.MoveNext())
                    {
                        string old = rs.get_fieldsText(0);
                        var u = new cESParams();
                        u.SetText(0, "new", string.Join(",", old.Split(',').Where(x => x != key)));
                        u.SetText(1, "old", old);
                        string sql = "update " + table + " set " + list + "=? where " + list + "=?";
                        if (!m_oDba.ExecSql(ref sql, u)) { SetErr(m_oDba.errDescription); return false; }
                    }
                }
            }
            return true;
        }

        /// <summary>The key columns of the main table as a comma list.</summary>
        public string BasicFldsOfMain() => string.Join(",", m_main.KeyFlds.Select(f => f.FldName));

        /// <summary>
        /// Of the main rows the filter selects, those a restricting link keeps from being deleted:
        /// their keys are returned as a comma list, their nameFld values appended to failNames.
        /// </summary>
        public string RestrictDeleteKeys(ref string failNames, string nameFld, string sep = ",")
        {
            BOFld key = m_main.KeyFlds.FirstOrDefault();
            if (key == null) return "";
            string k = SqlHelper.AddSquareBrackets(key.FldName);
            var blocked = new List<string>();
            foreach (FkInfo fk in m_fks.Where(f => f.OnDelete == Enum_DelAction.restrict && f.Pks.Length == 1
                && f.Parent.Equals(m_main.TableName, StringComparison.OrdinalIgnoreCase)))
            {
                var p = new cESParams();
                string where = m_main.GetWherePartByFilter(ref p);
                string sql = "select " + k + "," + SqlHelper.AddSquareBrackets(nameFld) + " from " + m_main.Source(true)
                    + " where " + (where != "" ? "(" + where + ") and " : "") + SqlHelper.AddSquareBrackets(fk.Pks[0])
                    + " in (select " + SqlHelper.AddSquareBrackets(fk.Fks[0]) + " from " + TableOf(fk.Sub).Source(true) + ")";
                IESRecordset rs = m_oDba.ExecQuery(sql, p);
                if (rs == null) ThrowError(m_oDba.errDescription);
                for (; !rs.eof; rs.MoveNext())
                {
                    if (blocked.Contains(rs.get_fieldsText(0))) continue;
                    blocked.Add(rs.get_fieldsText(0));
                    Pubfunc.f_appItemToList(rs.get_fieldsText(1), ref failNames, sep, true);
                }
            }
            return string.Join(",", blocked);
        }

        /// <summary>Reads the main rows (GetList); mainOnly false applies the sub-table filters too.</summary>
        public bool ListData(bool b1, bool mainOnly, bool b3 = false, bool b4 = false, string s5 = "", string flds = "", bool b7 = false) =>
            GetList(mainOnly, false, "", b4, flds);

        /// <summary>The main rows the filters select (the sub-table filters too unless mainOnly), as a recordset.</summary>
        public IESRecordset GetMainRs(bool mainOnly, bool b2 = false, string orderBy = "", string flds = "", bool b5 = false, bool b6 = false, bool b7 = false)
        {
            ClearErr();
            var sub = new cESParams();
            string extra = mainOnly ? "" : SubFilterWhere(sub);
            var p = new cESParams();
            string sql = m_main.SelectSql(flds, orderBy, 0, false, ref p, extra);
            p.Items.AddRange(sub.Items);
            IESRecordset rs = m_oDba.ExecQuery(sql, p);
            if (rs == null) SetErr(m_oDba.errDescription);
            return rs;
        }
    }
}
