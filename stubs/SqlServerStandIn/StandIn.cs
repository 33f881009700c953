// The SQL Server stand-in over PostgreSQL: an ADO.NET provider over Npgsql that takes T-SQL with
// '?' places, rewrites it (TSql) and binds the values untyped so PostgreSQL converts them.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();
        public override DbConnection CreateConnection() => new StandInConnection();
        public override DbCommand CreateCommand() => new StandInCommand();
        public override DbParameter CreateParameter() => new NpgsqlParameter();
        public override DbDataAdapter CreateDataAdapter() => new StandInDataAdapter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();
        public override bool CanCreateDataSourceEnumerator => false;
    }

    public sealed class StandInDataAdapter : DbDataAdapter { }

    /// <summary>Npgsql connection string plus an optional Schema=name; the schema plays SQL Server's database.</summary>
    public sealed class StandInConnection : DbConnection
    {
        readonly NpgsqlConnection pg = new NpgsqlConnection();
        string connStr = "", schema;
        internal StandInTransaction Tx;
        bool guard;   // a savepoint is open for the last command run in Tx

        public StandInConnection() { }
        public StandInConnection(string connectionString) { ConnectionString = connectionString; }
        public NpgsqlConnection Inner => pg;

        public override string ConnectionString
        {
            get => connStr;
            set
            {
                connStr = value ?? "";
                var b = new DbConnectionStringBuilder { ConnectionString = connStr };
                schema = b.TryGetValue("Schema", out var s) ? s?.ToString() : null;
                b.Remove("Schema");
                pg.ConnectionString = b.ConnectionString;
            }
        }
        public override string Database => schema ?? pg.Database;
        public override string DataSource => pg.DataSource;
        public override string ServerVersion => pg.ServerVersion;
        public override ConnectionState State => pg.State;

        public override void Open()
        {
            pg.Open();
            try { if (!string.IsNullOrEmpty(schema)) SetPath(); } catch { pg.Close(); throw; }
        }
        public override void Close() { Tx = null; guard = false; pg.Close(); }
        protected override void Dispose(bool disposing) { if (disposing) { Close(); pg.Dispose(); } base.Dispose(disposing); }

        /// <summary>Sets search_path to the (lower-cased) schema name, then public.</summary>
        public override void ChangeDatabase(string databaseName)
        {
            schema = databaseName;
            if (pg.State == ConnectionState.Open) SetPath();
        }
        void SetPath() => Run("set search_path to \"" + schema.ToLowerInvariant().Replace("\"", "\"\"") + "\", public");

        internal void Run(string sql) { using (var c = new NpgsqlCommand(sql, pg)) c.ExecuteNonQuery(); }

        /// <summary>Whether name is a procedure of the search path (PostgreSQL calls it; a function is selected from).</summary>
        internal bool IsProcedure(string name)
        {
            using (var c = new NpgsqlCommand("select prokind = 'p' from pg_proc where oid = to_regproc(@n)", pg))
            {
                c.Parameters.AddWithValue("n", name);
                return c.ExecuteScalar() is bool b && b;
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel il)
        {
            Tx = new StandInTransaction(this, il == IsolationLevel.Unspecified ? pg.BeginTransaction() : pg.BeginTransaction(il));
            guard = false;
            return Tx;
        }
        protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };

        // SQL Server undoes only the failing statement; PostgreSQL aborts the transaction. So each
        // command in a transaction runs behind a savepoint that is rolled back to on error.
        internal void BeforeCommand()
        {
            if (Tx == null) return;
            EndGuard();
            Run("savepoint standin_stmt");
            guard = true;
        }
        internal void AfterCommand(bool ok)
        {
            if (Tx == null || !guard) return;
            guard = false;
            Run(ok ? "release savepoint standin_stmt" : "rollback to savepoint standin_stmt; release savepoint standin_stmt");
        }
        /// <summary>Closes the savepoint left open by a reader; a reader that failed has it rolled back to.</summary>
        internal void EndGuard()
        {
            if (!guard) return;
            guard = false;
            try { Run("release savepoint standin_stmt"); }
            catch (PostgresException) { Run("rollback to savepoint standin_stmt; release savepoint standin_stmt"); }
        }
    }

    public sealed class StandInTransaction : DbTransaction
    {
        readonly StandInConnection conn;
        public NpgsqlTransaction Inner { get; }
        internal StandInTransaction(StandInConnection c, NpgsqlTransaction t) { conn = c; Inner = t; }
        protected override DbConnection DbConnection => conn;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() { conn.EndGuard(); Done(); Inner.Commit(); }
        public override void Rollback() { Done(); Inner.Rollback(); }
        void Done() { if (conn.Tx == this) conn.Tx = null; }
        protected override void Dispose(bool disposing) { if (disposing) { Done(); Inner.Dispose(); } base.Dispose(disposing); }
    }

    /// <summary>T-SQL with '?' places; parameters are taken in order and bound untyped.</summary>
    public sealed class StandInCommand : DbCommand
    {
        readonly NpgsqlCommand holder = new NpgsqlCommand();   // only holds the caller's parameters
        public StandInCommand() { }
        public StandInCommand(string text, StandInConnection conn) { CommandText = text; Connection = conn; }

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => holder.Parameters;
        protected override DbParameter CreateDbParameter() => new NpgsqlParameter();
        public override void Prepare() { }
        public override void Cancel() { }

        StandInConnection Conn => DbConnection as StandInConnection ?? throw new InvalidOperationException("Connection is not set.");

        public const string PostgreSqlMark = "-- postgresql";

        NpgsqlCommand Build()
        {
            string text = CommandText;
            if (CommandType == CommandType.StoredProcedure)
                text = "exec " + text + " " + string.Join(",", new string[holder.Parameters.Count].Select(_ => "?"));
            // Text that begins with "-- postgresql" is PostgreSQL's own (the schema files): it is sent as it is.
            int n = 0;
            TSql.IsProcedure = Conn.IsProcedure;
            string sql = text.StartsWith(PostgreSqlMark, StringComparison.Ordinal) ? text : TSql.Rewrite(text, "@__p", out n);
            var c = new NpgsqlCommand(sql, Conn.Inner) { CommandTimeout = CommandTimeout };
            if (n > holder.Parameters.Count)
                throw new ArgumentException($"The SQL has {n} '?' places but {holder.Parameters.Count} parameters were given.");
            for (int i = 0; i < n; i++) c.Parameters.Add(Bind("__p" + (i + 1), holder.Parameters[i].Value));
            return c;
        }

        /// <summary>Binds a value untyped (as text) so PostgreSQL converts it where SQL Server would; byte[] stays bytea.</summary>
        internal static NpgsqlParameter Bind(string name, object v)
        {
            if (v is byte[]) return new NpgsqlParameter(name, NpgsqlDbType.Bytea) { Value = v };
            string s;
            switch (v)
            {
                case null: case DBNull _: return new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = DBNull.Value };
                case DateTime d: s = d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); break;
                case bool b: s = b ? "1" : "0"; break;
                case Enum e: s = System.Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture); break;
                case double d: s = d.ToString("R", CultureInfo.InvariantCulture); break;
                case float f: s = f.ToString("R", CultureInfo.InvariantCulture); break;
                case IFormattable f: s = f.ToString(null, CultureInfo.InvariantCulture); break;
                default: s = v.ToString(); break;
            }
            return new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = s };
        }

        T Guarded<T>(Func<NpgsqlCommand, T> run, bool reader = false)
        {
            var conn = Conn;
            var c = Build();
            conn.BeforeCommand();
            try
            {
                T r = run(c);
                if (!reader) conn.AfterCommand(true);   // a reader's savepoint is closed by the next command
                // Npgsql knows the types a database had when its pool first opened: after an extension
                // (citext, which sysobjects gives) is made, its types are loaded anew (and the idle connections, which lack them, let go).
                if (c.CommandText.IndexOf("create extension", StringComparison.OrdinalIgnoreCase) >= 0) { conn.Inner.ReloadTypes(); NpgsqlConnection.ClearAllPools(); }
                return r;
            }
            catch { conn.AfterCommand(false); throw; }
            finally { if (!reader) c.Dispose(); }
        }

        public override int ExecuteNonQuery() => Guarded(c => c.ExecuteNonQuery());
        public override object ExecuteScalar() => Guarded(c => c.ExecuteScalar());
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Guarded<DbDataReader>(c => c.ExecuteReader(behavior), true);
    }
}
