// Stand-in helper of the import framework's ERP writers: writes the values whose keys are columns of an ERP table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data.UniV3
{
    internal static class TableWriter
    {
        public static int NextId(IUniClientConnection conn, string table, string column)
        {
            return conn.GetSQL<int>($"SELECT ISNULL(MAX({column}),0)+1 FROM {table}");
        }

        public static bool Exists(IUniClientConnection conn, string table, string keyColumn, object key)
        {
            return key != null && conn.GetSQL<int>($"SELECT COUNT(0) FROM {table} WHERE {keyColumn} = @1", key) > 0;
        }

        // UPDATE the row with the key, or INSERT it; keys of the values that the table lacks are left out.
        public static void Upsert(IUniClientConnection conn, string table, string keyColumn, object key, IDictionary<string, object> values)
        {
            DataColumnCollection columns = conn.ExecuteDataTable($"SELECT * FROM {table} WHERE 1=0").Columns;
            var used = values.Where(v => columns.Contains(v.Key) && !string.Equals(v.Key, keyColumn, StringComparison.OrdinalIgnoreCase))
                .Select(v => new KeyValuePair<string, object>(columns[v.Key].ColumnName, v.Value ?? DBNull.Value)).ToList();
            var args = used.Select(v => v.Value).ToList();
            args.Add(key);
            string sql;
            if (Exists(conn, table, keyColumn, key))
                sql = used.Count == 0 ? null : $"UPDATE {table} SET {string.Join(", ", used.Select((v, i) => $"{v.Key} = @{i + 1}"))} WHERE {keyColumn} = @{args.Count}";
            else
                sql = $"INSERT INTO {table} ({string.Join("", used.Select(v => v.Key + ", "))}{keyColumn}) VALUES ({string.Join(", ", args.Select((v, i) => "@" + (i + 1)))})";
            if (sql != null) conn.Execute(sql, args.ToArray());
        }
    }
}
