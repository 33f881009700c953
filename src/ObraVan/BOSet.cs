using System;
using System.Collections.Generic;
using System.Linq;

namespace ObraVan
{
    /// <summary>
    /// The repository base: a main table and sub tables declared in Init_, foreign keys between
    /// them, and reading, adding, updating and deleting the set as a whole.
    /// </summary>
    public abstract partial class BOSet : BaseDBOperator
    {
        public enum Enum_SaveAction { none, add_upd, add, update }
        public enum Enum_RelaType { One2Many, One2One, None }
        public enum Enum_DelAction { none, cascade, restrict, setdefault, setnull }

        private class SubInfo
        {
            public BOTable Table;
            public bool AutoLoad;
            public Enum_SaveAction Save;
            public Enum_RelaType Rela;
        }

        private class FkInfo
        {
            public string Parent, Sub;
            public string[] Pks, Fks;
            public Enum_DelAction OnDelete, OnUpdate;
            public int ErrNo;
        }

        private BOTable m_main = new BOTable();
        private readonly List<SubInfo> m_subs = new List<SubInfo>();
        private readonly List<FkInfo> m_fks = new List<FkInfo>();

        public BOTable MainTable => m_main;

        protected virtual void Init_() { }
        protected virtual void GetBO_() { }
        protected virtual void SetBO_() { }

        #region definition
        public void SetMainTable(string table, string view = "", string dispName = "", string alias = "", string orderBy = "", string db = "")
        {
            m_main.SetTableName(table, view, dispName, alias, db);
            m_main.OrderBy = orderBy ?? "";
            _ConnectTablesToDba();
        }

        public void AddFldInMain(string name, ESDataTypes type, string dispName = "", string alias = "", int maxLength = 0, bool justManEdit = false,
            CESEnum_SysId sysId = CESEnum_SysId.none, bool viewOnly = false, string s9 = "", string refFld = "", int refErr = 0, bool b12 = false,
            bool b13 = true, string srcFld = "", bool b15 = false, bool b16 = false)
        {
            // s9 is the column as lists show it (ESImQ's SourceType text), as AddFldInSub's s10: reads and writes keep the column;
            // a view-only field has no column of its own and is read by it (ESCasePic's Img1).
            m_main.AddField(name, type, dispName, alias, maxLength, justManEdit, sysId, viewOnly, viewOnly ? s9 : "", refFld, refErr, b12, b13, srcFld)
                .ListExpr = viewOnly ? "" : s9 ?? "";
            // A self reference (e.g. SuperRoleId -> RoleId) refuses deleting a row others point to.
            if (!string.IsNullOrEmpty(refFld))
                m_fks.Add(new FkInfo { Parent = m_main.TableName, Sub = m_main.TableName, Pks = new[] { refFld }, Fks = new[] { name }, OnDelete = Enum_DelAction.restrict, ErrNo = refErr });
        }

        public void AddFldInMain(string name, ESDataTypes type, string dispName, string alias = "", int size = 0, bool keyInTable = false, params object[] more) =>
            AddFldInMain(name, type, dispName, alias, size, keyInTable, CESEnum_SysId.none);

        public BOTable AddSubTable(string name, string view = "", string dispName = "", string alias = "", bool autoLoad = false,
            Enum_SaveAction onSaveAction = Enum_SaveAction.none, Enum_RelaType relaType = Enum_RelaType.One2Many, string db = "", string mDBKeyName = "")
        {
            var t = new BOTable();
            t.SetTableName(name, view, dispName, alias, db);
            t.OrderBy = mDBKeyName ?? "";
            // A table declared again keeps the fields declared before (cRepCaseRepo's ES_CasePrtLog: TId, WiId, PrtId).
            foreach (SubInfo old in m_subs.Where(s => s.Table.TableName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                foreach (BOFld f in old.Table.Flds.Values) { f.Table = t; t.Flds[f.FldName.ToLower()] = f; }
            m_subs.RemoveAll(s => s.Table.TableName.Equals(name, StringComparison.OrdinalIgnoreCase));
            m_subs.Add(new SubInfo { Table = t, AutoLoad = autoLoad, Save = onSaveAction, Rela = relaType });
            t.m_oDba = m_oDba; t.m_st = m_oConnState;
            return t;
        }

        public void AddFldInSub(string sub, string name, ESDataTypes type, string dispName = "", string alias = "", int size = 0, bool keyInTable = false,
            CESEnum_SysId sysId = CESEnum_SysId.none, bool viewOnly = false, string s10 = "", bool IsSaveFld = true, string srcFld = "", bool b13 = false,
            bool b14 = false, bool b15 = false)
        {
            SubTable(sub).AddField(name, type, dispName, alias, size, keyInTable, sysId, viewOnly || (!IsSaveFld && DBHelper.DataType2Kind(type) != 'b'), "", "", 0, false, true, srcFld, 0, "", "", b14)
                .ListExpr = s10 ?? ""; // the column as lists show it (ESSmsQ's State text); reads and writes keep the column
        }

        public void AddFk(string sub, string fld, string refFld, Enum_DelAction onDelete = Enum_DelAction.cascade, Enum_DelAction onUpdate = Enum_DelAction.none) =>
            AddFk(m_main.TableName, sub, fld, refFld, onDelete, onUpdate);

        /// <summary>Links sub to parent: pks of the parent, fks of the sub, as comma lists.</summary>
        public void AddFk(string parent, string sub, string pks, string fks, Enum_DelAction onDelete = Enum_DelAction.cascade, Enum_DelAction onUpdate = Enum_DelAction.none)
        {
            m_fks.Add(new FkInfo { Parent = parent, Sub = sub, Pks = Split(pks), Fks = Split(fks), OnDelete = onDelete, OnUpdate = onUpdate });
        }

        /// <summary>A delete of the main row is refused with errNo while rows of table refer to it.</summary>
        public void AddRestrictFk(string table, int errNo, string fld, string refFld) =>
            m_fks.Add(new FkInfo { Parent = m_main.TableName, Sub = table, Pks = Split(fld), Fks = Split(refFld), OnDelete = Enum_DelAction.restrict, ErrNo = errNo });

        private static string[] Split(string s) => (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x != "").ToArray();

        /// <summary>A table declared by AddSubTable (or, for a table known only by its foreign key, a bare one).</summary>
        public BOTable SubTable(string name)
        {
            SubInfo s = m_subs.FirstOrDefault(x => x.Table.TableName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (s != null) return s.Table;
            if (m_main.TableName.Equals(name, StringComparison.OrdinalIgnoreCase)) return m_main;
            return null;
        }

        private BOTable TableOf(string name)
        {
            BOTable t = SubTable(name);
            if (t != null) return t;
            t = new BOTable();
            t.SetTableName(name, "", "", "", m_main.Db);
            t.m_oDba = m_oDba; t.m_st = m_oConnState;
            return t;
        }

        public void SetBOTable(BOTable t)
        {
            if (m_main.TableName.Equals(t.TableName, StringComparison.OrdinalIgnoreCase) || m_main.TableName == "") { m_main = t; return; }
            SubInfo s = m_subs.FirstOrDefault(x => x.Table.TableName.Equals(t.TableName, StringComparison.OrdinalIgnoreCase));
            if (s != null) s.Table = t;
            else m_subs.Add(new SubInfo { Table = t });
        }
        #endregion

        #region connection
        internal override void OnConnected() => _ConnectTablesToDba();

        public void _ConnectTablesToDba()
        {
            foreach (BOTable t in new[] { m_main }.Concat(m_subs.Select(s => s.Table)))
            {
                t.m_oDba = m_oDba;
                t.m_st = m_oConnState;
            }
        }

        public IDBAccessor GetLocalDba(string key = "", string file = "") => DBHelper.CreateDba2Local(string.IsNullOrEmpty(key) ? m_sLocalDbKey : key, file);
        #endregion

        #region values and filters
        public void ClearValues() { m_main.ClearValues(); ClearSubTables(); }
        public void ClearFilter() { m_main.ClearFilter(); foreach (SubInfo s in m_subs) s.Table.ClearFilter(); }
        public void ClearValuesAndFilter() { ClearValues(); ClearFilter(); }
        public void ClearSubTables() { foreach (SubInfo s in m_subs) s.Table.ClearValues(); }

        public T GetMainFldValue<T>(string fld) => m_main.GetFldValue<T>(fld);
        public void SetMainFldValue(string fld, object value) => m_main.SetFldValue(fld, value);

        /// <summary>Comma list of the sub tables read with the main rows.</summary>
        protected virtual string SubTablesToGet_() => string.Join(",", m_subs.Where(s => s.AutoLoad).Select(s => s.Table.TableName));

        private IEnumerable<FkInfo> FksFrom(string parent) => m_fks.Where(f => f.Parent.Equals(parent, StringComparison.OrdinalIgnoreCase) && !(f.Sub.Equals(parent, StringComparison.OrdinalIgnoreCase) && f.OnDelete != Enum_DelAction.restrict));

        private FkInfo FkOf(string sub) => m_fks.FirstOrDefault(f => f.Sub.Equals(sub, StringComparison.OrdinalIgnoreCase) && !f.Sub.Equals(f.Parent, StringComparison.OrdinalIgnoreCase)) ?? SharedKeyFk(sub);

        /// <summary>
        /// A One2One sub table declared without a foreign key shares the main table's key: it holds every
        /// key field of the main table under the same name (MbMenuRangeKpiRepo: ES_MbMenuRangeKPI.MRId).
        /// </summary>
        private FkInfo SharedKeyFk(string sub)
        {
            SubInfo s = m_subs.FirstOrDefault(x => x.Rela == Enum_RelaType.One2One && x.Table.TableName.Equals(sub, StringComparison.OrdinalIgnoreCase));
            string[] keys = m_main.KeyFlds.Select(k => k.FldName).ToArray();
            if (s == null || keys.Length == 0 || !keys.All(k => s.Table.Flds.ContainsKey(k.ToLower()))) return null;
            return new FkInfo { Parent = m_main.TableName, Sub = s.Table.TableName, Pks = keys, Fks = keys, OnDelete = Enum_DelAction.none };
        }

        /// <summary>"(fk1=? and fk2=?) or (...)" over the key values of the given parent rows.</summary>
        private static string KeysWhere(FkInfo fk, BOTable parent, IEnumerable<int> rows, cESParams p, string prefix = "")
        {
            var ors = new List<string>();
            foreach (int r in rows)
            {
                var ands = new List<string>();
                for (int i = 0; i < fk.Fks.Length && i < fk.Pks.Length; i++)
                {
                    ands.Add(prefix + SqlHelper.AddSquareBrackets(fk.Fks[i]) + "=?");
                    p.Add(fk.Fks[i], parent.GetFldValue<object>(fk.Pks[i], r) ?? DBNull.Value, ESDataTypes.String);
                }
                ors.Add("(" + string.Join(" and ", ands) + ")");
            }
            return ors.Count == 0 ? "1=0" : "(" + string.Join(" or ", ors) + ")";
        }
        #endregion

        #region reading
        /// <summary>
        /// Reads the named sub tables' rows of the given main rows. Those listed in filtered (all when it is null) are read
        /// with their own filter too; the others (read because they come with the main rows) are read whole: a filter on
        /// them picks the main rows only (ESDelTaskRepo.DeleteBySymDbKey, ESResaveTaskRepo.chs count a task's steps).
        /// </summary>
        private bool LoadSubs(string names, IEnumerable<int> mainRows, bool append = false, string filtered = null)
        {
            var rows = mainRows.ToList();
            foreach (string n in Split(names).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                BOTable t = SubTable(n);
                FkInfo fk = FkOf(n);
                if (t == null || t == m_main || fk == null) continue;
                BOTable parent = fk.Parent.Equals(m_main.TableName, StringComparison.OrdinalIgnoreCase) ? m_main : SubTable(fk.Parent) ?? m_main;
                var p = new cESParams();
                string where = KeysWhere(fk, parent, parent == m_main ? rows : Enumerable.Range(0, parent.RecordNum), p);
                bool own = filtered == null || Split(filtered).Contains(n, StringComparer.OrdinalIgnoreCase);
                if (!t.GetListWhere("", "", where, p, append, own)) { SetErr(t.ErrInfo); return false; }
            }
            return true;
        }

        /// <summary>The sub-table filters as EXISTS conditions on the main rows.</summary>
        private string SubFilterWhere(cESParams p, bool write = false)
        {
            var parts = new List<string>();
            string mainRef = m_main.TableAlias != "" && !write ? m_main.TableAlias : m_main.Source(write);
            foreach (SubInfo s in m_subs.Where(x => x.Table.HasFilter))
            {
                FkInfo fk = FkOf(s.Table.TableName);
                if (fk == null || !fk.Parent.Equals(m_main.TableName, StringComparison.OrdinalIgnoreCase)) continue;
                string alias = s.Table.TableAlias;
                s.Table.TableAlias = "s_";
                string w = s.Table.GetWherePartByFilter(ref p, EnumFldPrefix.tableAlias);
                s.Table.TableAlias = alias;
                string join = string.Join(" and ", fk.Fks.Select((f, i) => "s_." + SqlHelper.AddSquareBrackets(f) + "=" + mainRef + "." + SqlHelper.AddSquareBrackets(fk.Pks[i])));
                parts.Add("exists (select 1 from " + s.Table.Source() + " s_ where " + join + (w != "" ? " and " + w : "") + ")");
            }
            return string.Join(" and ", parts);
        }

        /// <summary>
        /// Reads the first row matching the filters, with the sub tables read together with it, or only
        /// those named in subTabNames when it names some (cWorkflowRepo.GetOne "basic", GetOneWithTask:
        /// a workflow without its other tables); b true reads only those named, none when none are (the
        /// callers that read only the main row: HasWorkflow on the local cache, which holds no ES_v_WfSelfAcl,
        /// CheckSesIdExists). No such row is no error: true with RecordNum 0, as BOTable.GetOne ("GetOne can
        /// succeed yet find no row", ESAgentSetRepo.GetCurrent; ES_StandardOCR.GetOne: RecordNum tells whether it exists).
        /// </summary>
        public bool GetOne(bool b = false, string subTabNames = "", string mainFlds = "", bool filterOnMainOnly = false, bool b5 = false)
        {
            ClearErr();
            // With no filter on the main table the sub tables' filters pick the row (ESQryRepo.GetOne filters ES_StdQry.StdId).
            if (!GetList(filterOnMainOnly && m_main.HasFilter, false, "", false, mainFlds, "", false, false, 1)) return false;
            return LoadSubs(string.IsNullOrEmpty(subTabNames) && !b ? SubTablesToGet_() : subTabNames, Enumerable.Range(0, Math.Min(1, m_main.RecordNum)), false, subTabNames ?? "");
        }

        /// <summary>
        /// Reads all rows matching the filters. mainOnly false applies the sub-table filters too;
        /// append keeps the rows already read.
        /// </summary>
        public bool GetList(bool mainOnly = true, bool append = false, string orderBy = "", bool b4 = false, string mainFlds = "", string subTabs = "", bool b7 = false, bool b8 = false)
            => GetList(mainOnly, append, orderBy, b4, mainFlds, subTabs, b7, b8, 0);

        private bool GetList(bool mainOnly, bool append, string orderBy, bool b4, string mainFlds, string subTabs, bool b7, bool b8, int topN)
        {
            ClearErr();
            var p = new cESParams();
            string alias = m_main.TableAlias;
            string extra = mainOnly ? "" : SubFilterWhere(p);
            int before = append ? m_main.RecordNum : 0;
            bool ok = topN > 0 && extra == "" && !append ? m_main.GetList(false, mainFlds, orderBy, false, topN)
                : m_main.GetListWhere(mainFlds, orderBy, extra, p, append);
            if (!ok) { SetErr(m_main.ErrInfo); return false; }
            if (topN > 0) while (m_main.RecordNum > before + topN) m_main.RemoveRecord(m_main.RecordNum - 1);
            // The sub tables read with the main rows come too, unless b4 (noFlds) asks for the main rows only.
            return topN > 0 || LoadSubs((b4 ? "" : SubTablesToGet_() + ",") + subTabs, Enumerable.Range(0, m_main.RecordNum), append, subTabs ?? "");
        }

        // Its callers pass true when they set no sub-table filter and false when they do: the flag reads the main table only. s5 orders the rows (cWorkItemRepo.GetWi: "CreDate desc").
        public bool GetList(bool b1, bool UseSubTabFilter, bool b3 = false, bool b4 = false, string s5 = "", string flds = "", params object[] more) =>
            GetList(UseSubTabFilter, false, s5, b4, flds);

        public bool GetSubTableByPk(string sub, int mainRow) => LoadSubs(sub, new[] { mainRow });

        /// <summary>Reads a sub table by its own filter and, when the main table has one, only the rows linked to the main rows it selects.</summary>
        public bool GetSubTableByFilter(string sub, bool b2 = false, bool b3 = false)
        {
            BOTable t = SubTable(sub);
            FkInfo fk = FkOf(sub);
            var p = new cESParams();
            string mw = fk != null && fk.Parent.Equals(m_main.TableName, StringComparison.OrdinalIgnoreCase) ? m_main.GetWherePartByFilter(ref p) : "";
            string extra = mw == "" ? "" : "(" + string.Join(",", fk.Fks.Select(f => SqlHelper.AddSquareBrackets(f))) + ") in (select "
                + string.Join(",", fk.Pks.Select(k => SqlHelper.AddSquareBrackets(k))) + " from " + m_main.Source() + " where " + mw + ")";
            if (t.GetListWhere("", "", extra, p, false)) return true;
            SetErr(t.ErrInfo);
            return false;
        }

        /// <summary>Indexes of the sub-table rows that belong to main row mainRow, as a comma list.</summary>
        public string LocateInSubTable(string sub, int mainRow)
        {
            BOTable t = SubTable(sub);
            FkInfo fk = FkOf(sub);
            if (t == null || fk == null) return "";
            var idx = new List<string>();
            for (int r = 0; r < t.RecordNum; r++)
                if (fk.Fks.Select((f, i) => t.GetFldText(f, r) == m_main.GetFldText(fk.Pks[i], mainRow)).All(x => x)) idx.Add(r.ToString());
            return string.Join(",", idx);
        }
        #endregion

        #region writing
        /// <summary>Gives the sub rows the key of the main row where they have none.</summary>
        private void FillFks(SubInfo s)
        {
            FkInfo fk = FkOf(s.Table.TableName);
            if (fk == null || !fk.Parent.Equals(m_main.TableName, StringComparison.OrdinalIgnoreCase) || m_main.RecordNum == 0) return;
            for (int r = 0; r < s.Table.RecordNum; r++)
                for (int i = 0; i < fk.Fks.Length && i < fk.Pks.Length; i++)
                {
                    object v = s.Table.GetFldValue<object>(fk.Fks[i], r);
                    if (v == null || v.ToString() == "" || v.ToString() == "0") s.Table.SetFldValue(fk.Fks[i], m_main.GetFldValue<object>(fk.Pks[i]), r);
                }
        }

        /// <summary>Inserts the staged main rows and the sub rows whose save action allows it or that subTabs (flds) names, inside the open transaction.</summary>
        public bool Add(bool checkUnique = false, string flds = "", bool b3 = true)
        {
            ClearErr();
            for (int r = 0; checkUnique && r < m_main.RecordNum; r++)
                if (!m_main.CheckUnique(r)) { SetErr(m_main.ErrInfo); return false; }
            if (!m_main.Add2DB(-1)) { SetErr(m_main.ErrInfo); return false; }
            foreach (SubInfo s in m_subs.Where(x => x.Save == Enum_SaveAction.add || x.Save == Enum_SaveAction.add_upd || Listed(flds, x)))
            {
                FillFks(s);
                if (s.Table.RecordNum > 0 && !s.Table.Add2DB()) { SetErr(s.Table.ErrInfo); return false; }
            }
            return true;
        }

        /// <summary>Updates the main rows by their original keys (only cols when given) and replaces the add_upd sub tables and those flds names.</summary>
        public bool Update(bool b1 = false, string flds = "", bool b3 = false, string cols = "")
        {
            ClearErr();
            if (!m_main.Update2DB(-1, "", cols)) { SetErr(m_main.ErrInfo); return false; }
            foreach (SubInfo s in m_subs.Where(x => x.Save == Enum_SaveAction.add_upd || x.Save == Enum_SaveAction.update || Listed(flds, x)))
                // A One2One row is written in place (its unstaged columns kept, expressions such as Ver+1 applied), added when missing.
                if (!(s.Rela == Enum_RelaType.One2One && m_fks.Any(f => f.Sub.Equals(s.Table.TableName, StringComparison.OrdinalIgnoreCase) && !f.Sub.Equals(f.Parent, StringComparison.OrdinalIgnoreCase)) ? UpsertRows(s) : UpdateSubTable(s.Table.TableName, s.Save != Enum_SaveAction.update))) return false;
            return true;
        }

        /// <summary>Whether the sub table is named in the comma list of sub tables Add/Update are asked to write too.</summary>
        private static bool Listed(string subTabs, SubInfo s) => Split(subTabs).Contains(s.Table.TableName, StringComparer.OrdinalIgnoreCase);

        /// <summary>Writes one sub table: replaced for the main row, or each staged row updated (only cols when given) where it is stored, else added.</summary>
        public bool UpdateSubTable(string sub, bool deleteFirst = true, string s3 = "", object o4 = null, string cols = "", string s6 = "")
        {
            SubInfo s = m_subs.FirstOrDefault(x => x.Table.TableName.Equals(sub, StringComparison.OrdinalIgnoreCase));
            if (s == null) return true;
            BOTable t = s.Table;
            FillFks(s);
            if (deleteFirst)
            {
                FkInfo fk = FkOf(sub);
                BOTable parent = fk == null || fk.Parent.Equals(m_main.TableName, StringComparison.OrdinalIgnoreCase) ? m_main : SubTable(fk.Parent) ?? m_main;
                if (fk != null && parent.RecordNum > 0)
                {
                    var p = new cESParams();
                    string sql = "delete from " + t.Source(true) + " where " + KeysWhere(fk, parent, Enumerable.Range(0, parent.RecordNum), p);
                    if (!m_oDba.ExecSql(ref sql, p)) { SetErr(m_oDba.errDescription); return false; }
                }
                if (t.RecordNum > 0 && !t.Add2DB()) { SetErr(t.ErrInfo); return false; }
                return true;
            }
            for (int r = 0; r < t.RecordNum; r++)
            {
                bool ok = t.RowExists(r) ? t.Update2DB(r, "", cols) : t.Add2DB(r);
                if (!ok) { SetErr(t.ErrInfo); return false; }
            }
            return true;
        }

        private bool UpsertRows(SubInfo s)
        {
            FillFks(s);
            for (int r = 0; r < s.Table.RecordNum; r++)
                if (!(s.Table.StoredRowExists(r) ? s.Table.Update2DB(r) : s.Table.Add2DB(r))) { SetErr(s.Table.ErrInfo); return false; }
            return true;
        }

        /// <summary>
        /// Deletes the main rows the filter selects, with b2 (as GetList's UseSubTabFilter) only those the
        /// sub-table filters select too (MbMenuRepo.ResetMenu: the menus whose ES_MbMenu row is not built in).
        /// Foreign keys cascade the delete to sub rows; restrict keys refuse it while referring rows exist.
        /// </summary>
        public bool Delete(bool delSub = true, bool b2 = false, bool b3 = true)
        {
            ClearErr();
            var p = new cESParams();
            string where = m_main.GetWherePartByFilter(ref p);
            string subWhere = b2 ? SubFilterWhere(p, true) : "";
            if (subWhere != "") where = where == "" ? subWhere : where + " and " + subWhere;
            if (where == "" && m_main.RecordNum > 0 && m_main.KeyFlds.Any())
            {
                var keyFk = new FkInfo { Pks = m_main.KeyFlds.Select(k => k.FldName).ToArray() };
                keyFk.Fks = keyFk.Pks;
                where = KeysWhere(keyFk, m_main, new[] { 0 }, p);
            }
            return DeleteRows(m_main, where, p, true);
        }

        private bool DeleteRows(BOTable t, string where, cESParams p, bool cascade)
        {
            string w = where != "" ? " where " + where : "";
            foreach (FkInfo fk in FksFrom(t.TableName).ToList())
            {
                if (fk.OnDelete == Enum_DelAction.none || (fk.OnDelete == Enum_DelAction.cascade && !cascade)) continue;
                // A read-only One2One sub table is looked up with the row (ESAttchFieldRepo's ES_DataField), not owned by it.
                if (fk.OnDelete == Enum_DelAction.cascade && m_subs.Any(x => x.Save == Enum_SaveAction.none && x.Rela == Enum_RelaType.One2One
                    && x.Table.TableName.Equals(fk.Sub, StringComparison.OrdinalIgnoreCase))) continue;
                BOTable child = TableOf(fk.Sub);
                string keys = string.Join(",", fk.Pks.Select(k => SqlHelper.AddSquareBrackets(k)));
                string match = fk.Fks.Length == 1
                    ? SqlHelper.AddSquareBrackets(fk.Fks[0]) + " in (select " + keys + " from " + t.Source(true) + w + ")"
                    : "exists (select 1 from " + t.Source(true) + " p_" + w + (w == "" ? " where " : " and ")
                      + string.Join(" and ", fk.Fks.Select((f, i) => "p_." + SqlHelper.AddSquareBrackets(fk.Pks[i]) + "=" + child.Source(true) + "." + SqlHelper.AddSquareBrackets(f))) + ")";
                var cp = new cESParams();
                cp.Items.AddRange(p.Items);
                if (fk.OnDelete == Enum_DelAction.restrict)
                {
                    // The refusal (10120 unless the key names its own) carries the first referring row of a declared sub table in
                    // brackets, its declared columns in order: "[ObjId,RefType,RefId,RefName,RtId,RtName]" (ESDBTableRepo.Delete reads it).
                    string cols = child == m_main ? "" : string.Join(",", child.Flds.Values.Where(f => !f.ViewOnly && f.FldExpr == "").Select(f => SqlHelper.AddSquareBrackets(f.FldName)));
                    string sql = "select top 1 " + (cols == "" ? "1" : cols) + " from " + child.Source(true) + " where " + match;
                    if (fk.Sub.Equals(t.TableName, StringComparison.OrdinalIgnoreCase)) sql += where != "" ? " and not (" + where + ")" : " and 1=0";
                    if (fk.Sub.Equals(t.TableName, StringComparison.OrdinalIgnoreCase)) cp.Items.AddRange(p.Items);
                    IESRecordset rs = m_oDba.ExecQuery(sql, cp);
                    if (rs == null) { SetErr(m_oDba.errDescription); return false; }
                    if (!rs.eof)
                    {
                        string row = cols == "" ? "" : " [" + string.Join(",", Enumerable.Range(0, rs.fieldCount).Select(i => rs.get_fieldsText(i))) + "]";
                        SetErr((fk.ErrNo != 0 ? GetErrMsg(fk.ErrNo) : MsgKey("can_not_delete", fk.Sub)) + row, fk.ErrNo != 0 ? fk.ErrNo : 10120);
                        return false;
                    }
                    continue;
                }
                if (fk.OnDelete == Enum_DelAction.setnull || fk.OnDelete == Enum_DelAction.setdefault)
                {
                    string set = "update " + child.Source(true) + " set " + string.Join(",", fk.Fks.Select(f => SqlHelper.AddSquareBrackets(f) + "=" + (fk.OnDelete == Enum_DelAction.setnull ? "null" : "default"))) + " where " + match;
                    if (!m_oDba.ExecSql(ref set, cp)) { SetErr(m_oDba.errDescription); return false; }
                    continue;
                }
                if (!DeleteRows(child, match, cp, cascade)) return false;
            }
            if (!DeleteFromLists(t, w, p)) return false;
            string del = "delete from " + t.Source(true) + w;
            if (m_oDba.ExecSql(ref del, p)) return true;
            SetErr(m_oDba.errDescription);
            return false;
        }
        #endregion
    }
}
