// Stand-in for the stored procedures the code calls: the ERP's t..spM_Import_TransMain_Update, t..spM_Import_Duty_Update,
// t..spM_Import_TransPayroll_Update (write a row of Import_TransMain / Import_Duty / Import_TransPayroll, return its ID)
// and SQL Server's sp_addextendedproperty / sp_updateextendedproperty (database properties of the current database).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers EXEC of stored procedures by writing straight into SQLite tables. Unlike SQL Server,
    /// sp_addextendedproperty and sp_updateextendedproperty here read only the name and value
    /// arguments and ignore any level type and level name, so they always set a property of the
    /// current database, kept in its __ExtendedProperties table.
    /// </summary>
    internal static class Procedures
    {
        public static object Run(TSqlBatch b, string db, string name, Dictionary<string, object> args)
        {
            object Arg(string key, int pos) => args.TryGetValue(key, out var v) ? v : args.TryGetValue("#" + pos, out v) ? v : null;
            var lower = name.ToLowerInvariant();
            if (lower == "sp_addextendedproperty" || lower == "sp_updateextendedproperty")
            {
                var propDb = b.Connection.CurrentDatabase;
                b.EnsureExtendedProperties(propDb);
                var values = new[] { new KeyValuePair<string, object>("n", Arg("name", 0)), new KeyValuePair<string, object>("v", Arg("value", 1)) };
                var exists = b.SqlWith($"SELECT count(*) FROM \"{propDb}\".\"__ExtendedProperties\" WHERE name = @n", values).Rows[0][0];
                if (lower == "sp_addextendedproperty")
                {
                    if (Convert.ToInt64(exists) > 0) throw new SqlServerException($"Property cannot be added. Property '{Arg("name", 0)}' already exists for 'object specified'.");
                    b.SqlWith($"INSERT INTO \"{propDb}\".\"__ExtendedProperties\" (name, value) VALUES (@n, @v)", values);
                }
                else
                {
                    if (Convert.ToInt64(exists) == 0) throw new SqlServerException($"Property cannot be updated or deleted. Property '{Arg("name", 0)}' does not exist for 'object specified'.");
                    b.SqlWith($"UPDATE \"{propDb}\".\"__ExtendedProperties\" SET value = @v WHERE name = @n", values);
                }
                return 0;
            }
            var m = Regex.Match(name, @"^spM_(Import_\w+)_Update$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new SqlServerException($"Could not find stored procedure '{name}'.");
            var table = m.Groups[1].Value;
            var columns = new HashSet<string>(b.Sql($"SELECT name FROM pragma_table_info('{table}', '{db}')").Rows.Select(r => (string)r[0]), StringComparer.OrdinalIgnoreCase);
            if (columns.Count == 0) throw new SqlServerException($"Could not find stored procedure '{name}'.");
            var given = args.Where(a => columns.Contains(a.Key) && !a.Key.Equals("ID", StringComparison.OrdinalIgnoreCase)).ToList();
            var named = given.Select((a, i) => new KeyValuePair<string, object>("a" + i, a.Value)).ToList();
            if (args.TryGetValue("ID", out var id) && id != null)
            {
                if (given.Count > 0)
                    b.SqlWith($"UPDATE \"{db}\".\"{table}\" SET {string.Join(", ", given.Select((a, i) => $"\"{a.Key}\" = @a{i}"))} WHERE ID = @id",
                        named.Concat(new[] { new KeyValuePair<string, object>("id", id) }));
                return id;
            }
            b.SqlWith(given.Count == 0 ? $"INSERT INTO \"{db}\".\"{table}\" DEFAULT VALUES"
                : $"INSERT INTO \"{db}\".\"{table}\" ({string.Join(", ", given.Select(a => "\"" + a.Key + "\""))}) VALUES ({string.Join(", ", named.Select(a => "@" + a.Key))})", named);
            return b.Sql("SELECT last_insert_rowid()").Rows[0][0];
        }
    }
}
