// Stand-in for the outside library Fennotor.Interop.UniV3 (UserConnections, ConnectionExtensions, Extensions):
// the client connection the sync and import code run their SQL through; it works on the database object of `us`,
// so its statements share the ERP's transaction. `@1..@n` in the SQL are the arguments in order.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Fennotor.Connections.Uni;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public interface IUniClientConnection
    {
        dynamic US { get; }
        int ClientNo { get; }
        int ClientYear { get; }
        MelvivexModuleId ModuleID { get; }
        string UserID { get; }
        string Password { get; }
        string DataSource { get; }
        int UniUserID { get; }

        object GetSQL(string sql);
        T GetSQL<T>(string sql, params object[] args);
        T GetSQLDefault<T>(string sql, T defaultValue, params object[] args);
        int Execute(string sql, params object[] args);
        DataTable ExecuteDataTable(string sql);
        IEnumerable<T> GetList<T>(string sql);
        SqlCommand GetCommand(string sql, CommandType type);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }

    public class UniClientConnection : IUniClientConnection
    {
        readonly UniStandIn.US _us;

        public UniClientConnection(IUniConnectionInfo info) : this(info.CreateUS()) { }

        public UniClientConnection(object us) { _us = (UniStandIn.US)us; }

        public dynamic US => _us;
        public int ClientNo => _us.ClientNo;
        public int ClientYear => _us.ClientYear;
        public MelvivexModuleId ModuleID => _us.ModuleId;
        public string UserID => _us.UserId;
        public string Password => _us.Password;
        public string DataSource => _us.DataSource;
        public int UniUserID => _us.UniUserId;

        DbCommand Command(string sql, object[] args)
        {
            var cmd = _us.db.Connection1.CreateCommand(sql);
            for (var i = 0; i < (args?.Length ?? 0); i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@" + (i + 1);
                p.Value = args[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public object GetSQL(string sql) => GetSQL<object>(sql);

        public T GetSQL<T>(string sql, params object[] args) => GetSQLDefault(sql, default(T), args);

        public T GetSQLDefault<T>(string sql, T defaultValue, params object[] args)
        {
            using (var cmd = Command(sql, args))
            {
                var value = cmd.ExecuteScalar();
                return value == null || value is DBNull ? defaultValue : To<T>(value);
            }
        }

        static T To<T>(object value)
        {
            if (value is T t) return t;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type);
        }

        public int Execute(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args)) return cmd.ExecuteNonQuery();
        }

        public DataTable ExecuteDataTable(string sql)
        {
            var table = new DataTable();
            using (var cmd = Command(sql, null))
            using (var reader = cmd.ExecuteReader())
            {
                for (var i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        public IEnumerable<T> GetList<T>(string sql)
        {
            return ExecuteDataTable(sql).Rows.Cast<DataRow>().Select(r => r[0] is DBNull ? default(T) : To<T>(r[0])).ToList();
        }

        /// <summary>A SQL Server command (<see cref="Fennotor.SqlCommand"/>) in the open transaction.</summary>
        public SqlCommand GetCommand(string sql, CommandType type) => new SqlCommand(Command(sql, null)) { CommandType = type };

        public void BeginTransaction() => _us.db.beginTrans();
        public void CommitTransaction() => _us.db.commitTrans();
        public void RollbackTransaction() => _us.db.rollBack();
    }
}

namespace Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions
{
    public static class ConnectionExtensions
    {
        /// <summary>Updates the row whose <paramref name="keyColumn"/> is <paramref name="keyValue"/> with the values, or inserts it
        /// (with <paramref name="insertOnlyValues"/> too) when there is none. Returns the rows affected.</summary>
        public static int UpdateOrInsert(this IUniClientConnection connection, string table, string keyColumn, object keyValue,
            Dictionary<string, object> values, Dictionary<string, object> insertOnlyValues = null)
        {
            var args = values.Values.Select(v => v is Enum ? Convert.ToInt32(v) : v).Concat(new[] { keyValue }).ToList();
            var set = string.Join(", ", values.Keys.Select((k, i) => $"[{k}] = @{i + 1}"));
            var rows = connection.Execute($"UPDATE {table} SET {set} WHERE [{keyColumn}] = @{args.Count}", args.ToArray());
            if (rows > 0) return rows;
            var columns = new[] { keyColumn }.Concat(values.Keys).ToList();
            var inserted = new List<object> { keyValue };
            inserted.AddRange(args.Take(values.Count));
            if (insertOnlyValues != null)
            {
                columns.AddRange(insertOnlyValues.Keys);
                inserted.AddRange(insertOnlyValues.Values);
            }
            return connection.Execute($"INSERT INTO {table} ({string.Join(", ", columns.Select(c => $"[{c}]"))}) VALUES ({string.Join(", ", inserted.Select((v, i) => $"@{i + 1}"))})", inserted.ToArray());
        }
    }
}

namespace Fennotor.Interop.UniV3.Extensions
{
    internal static class ExtensionsNamespace { }
}

namespace Fennotor.Interop.UniV3.Extentions
{
    internal static class ExtentionsNamespace { }
}

namespace Fennotor.Interop.UniOkonomi
{
    internal static class UniOkonomiNamespace { }
}
