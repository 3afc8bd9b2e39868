// Stand-in for a connection to the ERP's SQL Server: the databases are SQLite files in a folder,
// and the T-SQL the code writes is carried over to SQLite (see TSqlBatch and TSqlRewriter).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Connection string: <c>Data Source=&lt;folder of the database files&gt;;Initial Catalog=&lt;default database, e.g. t or c&gt;</c>,
    /// optional <c>DateFormat=dmy|mdy|ymd</c> (the session's DATEFORMAT before any SET DATEFORMAT; default dmy).
    /// Databases: c (= uni_N), t (= unit_N), y (= uni_N_Y), ty (= unit_N_Y), utool, uniadmin; each is the file &lt;name&gt;.db in the folder.
    /// </summary>
    public class SqlServerConnection : DbConnection
    {
        /// <summary>Short names of the databases, each attached under its name.</summary>
        public static readonly string[] Databases = { "c", "t", "y", "ty", "utool", "uniadmin" };

        string _connectionString;
        string _folder;
        string _database = "t";
        string _initialDatabase = "t";
        string _initialDateFormat = "dmy";
        ConnectionState _state = ConnectionState.Closed;
        internal SqliteConnection Sqlite;
        internal SqliteTransaction SqliteTransaction;
        internal string DateFormat = "dmy";

        public SqlServerConnection() { }

        public SqlServerConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value;
                var b = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
                if (b.TryGetValue("Data Source", out var ds)) _folder = ds.ToString();
                if (b.TryGetValue("Initial Catalog", out var ic) && !string.IsNullOrEmpty(ic.ToString())) _database = MapDatabase(_initialDatabase = ic.ToString());
                if (b.TryGetValue("DateFormat", out var df)) _initialDateFormat = df.ToString().ToLowerInvariant();
            }
        }

        /// <summary>The current default database (short name), changed by USE.</summary>
        public override string Database => _database;
        public override string DataSource => _folder;
        public override string ServerVersion => "13.00.0000";
        public override ConnectionState State => _state;

        internal string CurrentDatabase { get => _database; set => _database = value; }

        /// <summary>Maps a database name as the code writes it (c, t, uni_5, Unit_5, uni_5_2024, ...) onto a short name.</summary>
        public static string MapDatabase(string name)
        {
            var n = name.Trim().Trim('[', ']').ToLowerInvariant();
            foreach (var d in Databases) if (n == d) return d;
            if (Regex.IsMatch(n, @"^unit_\d+_\d+$")) return "ty";
            if (Regex.IsMatch(n, @"^unit_\d+$")) return "t";
            if (Regex.IsMatch(n, @"^uni_\d+_\d+$")) return "y";
            if (Regex.IsMatch(n, @"^uni_\d+$")) return "c";
            if (n == "tempdb") return "temp";
            throw new SqlServerException($"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        }

        public override void ChangeDatabase(string databaseName) => _database = MapDatabase(databaseName);

        public override void Open()
        {
            if (_state == ConnectionState.Open) return;
            if (string.IsNullOrEmpty(_folder)) throw new InvalidOperationException("The connection string names no Data Source folder.");
            SQLitePCL.Batteries_V2.Init();
            Directory.CreateDirectory(_folder);
            Sqlite = new SqliteConnection("Data Source=:memory:;Pooling=False");
            Sqlite.Open();
            SqlFunctions.Register(this);
            var fresh = false;
            foreach (var d in Databases)
            {
                var path = Path.Combine(_folder, d + ".db");
                var isNew = !File.Exists(path);
                fresh |= isNew;
                using (var cmd = Sqlite.CreateCommand())
                {
                    cmd.CommandText = $"ATTACH DATABASE @p AS \"{d}\"";
                    cmd.Parameters.AddWithValue("@p", path);
                    cmd.ExecuteNonQuery();
                    // other processes (the IPC sub-process, a host) may use the same files: readers then never wait for a writer
                    if (isNew) { cmd.CommandText = $"PRAGMA \"{d}\".journal_mode = WAL"; cmd.ExecuteNonQuery(); }
                }
            }
            _state = ConnectionState.Open;
            _database = MapDatabase(_initialDatabase);
            DateFormat = _initialDateFormat;
            NoCount = false;
            if (fresh || !HasTable("uniadmin", "adm_Client"))
            {
                var keep = _database;
                new TSqlBatch(this, ErpSchema(), null) { ErpSchema = true }.Run();
                _database = keep;
                DateFormat = _initialDateFormat;
            }
            // The program's own tables: the parts copy their T-SQL scripts to sql\ beside the program; run once per process and folder.
            lock (Prepared)
            {
                if (Prepared.Add(Path.GetFullPath(_folder)) || fresh)
                {
                    var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql");
                    if (Directory.Exists(dir))
                        foreach (var f in Directory.GetFiles(dir, "*.sql").OrderBy(f => f, StringComparer.Ordinal)) RunScript(f);
                    _database = MapDatabase(_initialDatabase);
                    DateFormat = _initialDateFormat;
                }
            }
        }

        static readonly HashSet<string> Prepared = new HashSet<string>();
        internal bool NoCount;

        public override void Close()
        {
            if (_state == ConnectionState.Closed) return;
            SqliteTransaction?.Dispose();
            SqliteTransaction = null;
            Sqlite?.Dispose();
            Sqlite = null;
            _state = ConnectionState.Closed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (SqliteTransaction != null) throw new InvalidOperationException("A transaction is already open on this connection.");
            SqliteTransaction = Sqlite.BeginTransaction();
            return new SqlServerTransaction(this, isolationLevel);
        }

        protected override DbCommand CreateDbCommand() => new SqlServerCommand { Connection = this };

        public new SqlServerCommand CreateCommand() => (SqlServerCommand)CreateDbCommand();

        /// <summary>Runs a T-SQL script (e.g. a part's CREATE TABLE file) on the databases the connection string names.</summary>
        public static void RunScript(string connectionString, string scriptPath)
        {
            using (var c = new SqlServerConnection(connectionString))
            {
                c.Open();
                c.RunScript(scriptPath);
            }
        }

        /// <summary>Runs the T-SQL script file on this (open) connection.</summary>
        public void RunScript(string scriptPath)
        {
            new TSqlBatch(this, File.ReadAllText(scriptPath), null).Run();
        }

        internal bool HasTable(string db, string table)
        {
            using (var cmd = Sqlite.CreateCommand())
            {
                cmd.Transaction = SqliteTransaction;
                cmd.CommandText = $"SELECT count(*) FROM \"{db}\".sqlite_master WHERE type IN ('table','view') AND name = @n COLLATE NOCASE";
                cmd.Parameters.AddWithValue("@n", table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        static string _schema;
        static string ErpSchema()
        {
            if (_schema != null) return _schema;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SqlServerStandIn.ErpSchema.sql"))
            using (var r = new StreamReader(s))
                return _schema = r.ReadToEnd();
        }
    }

    public class SqlServerTransaction : DbTransaction
    {
        readonly SqlServerConnection _connection;
        readonly IsolationLevel _level;
        internal SqlServerTransaction(SqlServerConnection connection, IsolationLevel level) { _connection = connection; _level = level; }
        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => _level;

        public override void Commit() { _connection.SqliteTransaction?.Commit(); End(); }
        public override void Rollback() { _connection.SqliteTransaction?.Rollback(); End(); }
        void End() { _connection.SqliteTransaction?.Dispose(); _connection.SqliteTransaction = null; }
        protected override void Dispose(bool disposing)
        {
            if (disposing && _connection.SqliteTransaction != null) Rollback();
            base.Dispose(disposing);
        }
    }

    /// <summary>An error as SQL Server would report it.</summary>
    public class SqlServerException : DbException
    {
        public SqlServerException(string message) : base(message) { }
        public SqlServerException(string message, Exception inner) : base(message, inner) { }
    }
}
