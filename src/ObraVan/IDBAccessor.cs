/*
 * Runs SQL on one database through an ADO.NET provider factory, reporting failures in errNumber
 * and errDescription with a null or false result instead of throwing. Each call opens the lazily
 * made connection, binds values positionally to '?' places and closes the connection in Release,
 * unless a transaction or a '#' statement keeps it open. Between BeginQueryBatch and
 * ExecQueryBatch queries are queued, and their results are then read by index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace ObraVan
{
    /// <summary>
    /// A connection to one database through an ADO.NET provider factory. "?" places are bound in
    /// cESParams order. Outside a transaction the connection is opened for each statement and given
    /// back afterwards, unless a temporary (#) table was made on it, which lives with the connection.
    /// </summary>
    public class IDBAccessor : IDisposable
    {
        private readonly DbProviderFactory m_factory;
        private readonly string m_connStr;
        /// <summary>
        /// Created once and reused; Release only closes it, so later calls reopen the same object.
        /// </summary>
        private DbConnection m_conn;
        private DbTransaction m_trans;
        /// <summary>
        /// Set by any '#' in statement text and cleared only by CloseConn; while set, Release keeps
        /// the connection open.
        /// </summary>
        private bool m_keepOpen;
        /// <summary>
        /// Non-null only between BeginQueryBatch and ExecQueryBatch; ExecQuery then queues instead
        /// of running.
        /// </summary>
        private List<KeyValuePair<string, cESParams>> m_batch;
        private readonly List<IESRecordset> m_rsList = new List<IESRecordset>();

        public string db { get; private set; }
        public DBMSTypes DBMSType { get; }
        public string errDescription { get; private set; } = "";
        public int errNumber { get; private set; }

        public IDBAccessor() { }

        public IDBAccessor(DbProviderFactory factory, string connStr, string dbName, DBMSTypes dbms)
        {
            m_factory = factory; m_connStr = connStr; db = dbName; DBMSType = dbms;
        }

        public bool inTrans => m_trans != null;

        /// <summary>The accessors with a transaction open on this thread, the latest last.</summary>
        [ThreadStatic] private static List<IDBAccessor> s_inTrans;
        /// <summary>
        /// The accessor with a transaction open on this thread on the same database, else this one: what
        /// reads during a save go through to see it (on SQL Server their own connections read it uncommitted).
        /// </summary>
        public IDBAccessor InOpenTrans => s_inTrans?.LastOrDefault(a => a.inTrans && a.m_connStr == m_connStr && a.db == db) ?? this;

        private void SetErr(Exception e)
        {
            // A DbException code of 0 and every other exception become -1, so a failure never
            // leaves errNumber at its cleared value of 0.
            errNumber = e is DbException de && de.ErrorCode != 0 ? de.ErrorCode : -1;
            errDescription = e.Message;
        }

        private void ClearErr() { errNumber = 0; errDescription = ""; }

        private DbConnection Open()
        {
            if (m_conn == null)
            {
                m_conn = m_factory.CreateConnection();
                m_conn.ConnectionString = m_connStr;
            }
            if (m_conn.State != ConnectionState.Open)
            {
                m_conn.Open();
                if (!string.IsNullOrEmpty(db)) m_conn.ChangeDatabase(db);
            }
            return m_conn;
        }

        private void Release()
        {
            if (m_trans == null && !m_keepOpen && m_conn != null) m_conn.Close();
        }

        private DbCommand Command(string sql, cESParams p)
        {
            DbCommand cmd = Open().CreateCommand();
            cmd.Transaction = m_trans;
            cmd.CommandText = sql;
            if (sql.Contains("#")) m_keepOpen = true;
            if (p != null)
            {
                // The n-th item fills the n-th '?' of the text; a null item or a null Value is
                // sent as DBNull.
                foreach (cESParam x in p.Items)
                {
                    DbParameter dp = cmd.CreateParameter();
                    dp.Value = x?.Value ?? DBNull.Value;
                    cmd.Parameters.Add(dp);
                }
            }
            return cmd;
        }

        public IESRecordset ExecQuery(string sql, cESParams p = null, object o3 = null)
        {
            ClearErr();
            // The query is queued with a copy of its values, and null is returned with no error
            // set.
            if (m_batch != null)
            {
                m_batch.Add(new KeyValuePair<string, cESParams>(sql, Copy(p)));
                return null;
            }
            try
            {
                // The reader is read fully into the recordset before it is disposed, so Release
                // can close the connection without losing rows.
                using (DbCommand cmd = Command(sql, p))
                using (DbDataReader r = cmd.ExecuteReader())
                    return new IESRecordset(r);
            }
            catch (Exception e) { SetErr(e); return null; }
            finally { Release(); }
        }

        public bool ExecSql(ref string sql, cESParams p = null, object o3 = null, bool b4 = false, object o5 = null)
        {
            ClearErr();
            try
            {
                // sql is not changed; the row count is ignored, so an update matching no rows
                // still returns true.
                using (DbCommand cmd = Command(sql, p)) cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e) { SetErr(e); return false; }
            finally { Release(); }
        }

        /// <summary>Runs a query and commits the open transaction at once.</summary>
        public IESRecordset CommitQuery(string sql, cESParams p = null, object o3 = null, bool b4 = false, object o5 = null, bool b6 = false, bool b7 = false)
        {
            // A failed query commits nothing and leaves the transaction open; a failed commit
            // returns null even though the query ran.
            IESRecordset rs = ExecQuery(sql, p);
            if (rs != null && inTrans && !CommitTrans()) return null;
            return rs;
        }

        public bool BeginTrans()
        {
            ClearErr();
            try
            {
                // Calling again inside a transaction does nothing; there is no nesting count, so
                // one CommitTrans ends it.
                if (m_trans == null) { m_trans = Open().BeginTransaction(); (s_inTrans ??= new List<IDBAccessor>()).Add(this); }
                return true;
            }
            catch (Exception e) { SetErr(e); return false; }
        }

        public bool CommitTrans()
        {
            ClearErr();
            // No transaction counts as success; after any commit attempt, failed or not, the
            // transaction is disposed, removed from the thread's list and the connection released.
            if (m_trans == null) return true;
            try { m_trans.Commit(); return true; }
            catch (Exception e) { SetErr(e); return false; }
            finally { m_trans.Dispose(); m_trans = null; s_inTrans?.Remove(this); Release(); }
        }

        public bool RollbackTrans()
        {
            // Does not clear the error fields first, so an earlier error stays readable after a
            // successful rollback.
            if (m_trans == null) return true;
            try { m_trans.Rollback(); return true; }
            catch (Exception e) { SetErr(e); return false; }
            finally { m_trans.Dispose(); m_trans = null; s_inTrans?.Remove(this); Release(); }
        }

        private static cESParams Copy(cESParams p)
        {
            var c = new cESParams();
            if (p != null) c.Items.AddRange(p.Items);
            return c;
        }

        /// <summary>
        /// Example: A=1, B=DBNull, and C with Op '&gt;' and value 5 give ' where A=? and B is null
        /// and C &gt; ?', names as SqlHelper.AddSquareBrackets returns them; a Plain condition
        /// writes its value into the text instead of '?'.
        /// </summary>
        private static string Where(cESParams where)
        {
            if (where == null || where.count == 0) return "";
            return " where " + string.Join(" and ", where.Items.Select(x => SqlHelper.AddSquareBrackets(x.Name) + (x.Op != "" ? " " + x.Op + " " + (x.Plain ? x.Value : "?") : x.Value == DBNull.Value ? " is null" : "=?")));
        }

        private static cESParams NotNull(cESParams where)
        {
            // Keeps, in order, the conditions that are neither DBNull nor Plain, which are the
            // ones Where gave a '?'; in the example that is 1 and 5.
            var c = new cESParams();
            if (where != null) c.Items.AddRange(where.Items.Where(x => x.Value != DBNull.Value && !x.Plain));
            return c;
        }

        public IESRecordset SelectTable(string table, string cols, cESParams where, string order = null, object o5 = null, object o6 = null)
        {
            string sql = "select " + (string.IsNullOrEmpty(cols) ? "*" : cols) + " from " + table + Where(where)
                + (string.IsNullOrEmpty(order) ? "" : " order by " + order);
            return ExecQuery(sql, NotNull(where));
        }

        /// <summary>Inserts the row of values, after the rows staged before it (cESParams.Rows, which it takes).</summary>
        public bool InsertTable(string table, cESParams values, string s3 = "", string s4 = "", int i5 = 0)
        {
            // Staged rows are taken out of values before inserting, and each is inserted in order
            // through a fresh cESParams; the first failure stops the rest and the main row,
            // without undoing earlier inserts.
            List<cESParam[]> rows = values.Rows.ToList();
            values.Rows.Clear();
            foreach (cESParam[] row in rows)
            {
                var r = new cESParams();
                r.Items.AddRange(row);
                if (!InsertTable(table, r)) return false;
            }
            string sql = "insert into " + table + "(" + string.Join(",", values.Items.Select(x => SqlHelper.AddSquareBrackets(x.Name)))
                + ") values (" + string.Join(",", values.Items.Select(x => "?")) + ")";
            return ExecSql(ref sql, values);
        }

        public bool UpdateTable(string table, cESParams set, cESParams where)
        {
            string sql = "update " + table + " set " + string.Join(",", set.Items.Select(x => SqlHelper.AddSquareBrackets(x.Name) + "=?")) + Where(where);
            // Set values come first, then where values, matching the order of their '?' places in
            // the text.
            var all = Copy(set);
            all.Items.AddRange(NotNull(where).Items);
            return ExecSql(ref sql, all);
        }

        public bool SetBlob(string table, cESParams set, cESParams where) => UpdateTable(table, set, where);

        public bool DeleteTable(string table, cESParams where = null, string s3 = "", string s4 = "", object supportTrans = null)
        {
            // With no where conditions, every row of the table is deleted.
            string sql = "delete from " + table + Where(where);
            return ExecSql(ref sql, NotNull(where));
        }

        /// <summary>Queries sent until ExecQueryBatch are kept and run together; their results are read by get_rsListItem.</summary>
        public void BeginQueryBatch()
        {
            m_batch = new List<KeyValuePair<string, cESParams>>();
            m_rsList.Clear();
        }

        public bool ExecQueryBatch()
        {
            var batch = m_batch ?? new List<KeyValuePair<string, cESParams>>();
            // Cleared first so that ExecQuery runs the queued queries; without BeginQueryBatch the
            // batch is empty and true is returned.
            m_batch = null;
            foreach (var q in batch)
            {
                IESRecordset rs = ExecQuery(q.Key, q.Value);
                // Stops at the first failure; results of earlier queries stay in the list.
                if (rs == null) return false;
                m_rsList.Add(rs);
            }
            return true;
        }

        public IESRecordset get_rsListItem(int i) => m_rsList[i];
        public int rsListLengh => m_rsList.Count;
        public void ClearRsList() => m_rsList.Clear();

        /// <summary>The database server's clock: its date and its date and time.</summary>
        public bool GetSysDate(ref DateTime date, ref DateTime dateTime)
        {
            // On failure or an empty result, the refs keep their values and false is returned.
            IESRecordset rs = ExecQuery("select getdate()");
            if (rs == null || rs.eof) return false;
            dateTime = rs.get_fieldsDate(0);
            date = dateTime.Date;
            return true;
        }

        /// <summary>Copies a recordset's rows into a table of this (local) database: under the key s3 (kk) when one is given,
        /// without the fields the rows were ordered by (s4, a comma list; cRuleAgent's ord_ fields).</summary>
        public bool SaveIntoLocalDB(IESRecordset rs, string table, string s3 = "", string s4 = "")
        {
            // Walks Rows directly, so the cursor position neither matters nor moves.
            for (int r = 0; r < rs.Rows.Count; r++)
            {
                var values = new cESParams();
                if (!string.IsNullOrEmpty(s3)) values.Add("kk", s3, ESDataTypes.String);
                for (int i = 0; i < rs.fieldCount; i++)
                    if (!("," + s4 + ",").Contains("," + rs.get_fieldName(i) + ",")) values.Add(rs.get_fieldName(i), rs.Rows[r][i], rs.get_fieldType(i));
                // Each row is a separate insert; a failure leaves earlier rows saved.
                if (!InsertTable(table, values)) return false;
            }
            return true;
        }

        public void CloseConn()
        {
            // An open transaction is rolled back, never committed, and the '#' flag is cleared so
            // statements close the connection again.
            if (m_trans != null) RollbackTrans();
            m_keepOpen = false;
            m_conn?.Close();
        }

        /// <summary>
        /// Only closes the connection; the object can still be used and will reopen it.
        /// </summary>
        public void Dispose() => CloseConn();
    }
}
