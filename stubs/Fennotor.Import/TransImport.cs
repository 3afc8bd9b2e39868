// Stand-in for the import framework's hours import (Fennotor.Import.TransImport): moves the buffered hours selected from
// t..Import_TransMain into the ERP's time table ty..TransMain (the columns both tables have) and marks each buffered row imported.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Fennotor.Connections.Uni;
using Fennotor.Import.Data;

namespace Fennotor.Import
{
    public class TransImport
    {
        readonly IUniConnectionInfo _connectionInfo;
        DataTable _data = new DataTable();

        public TransImport(IUniConnectionInfo connectionInfo)
        {
            _connectionInfo = connectionInfo;
        }

        public event EventHandler<ImportProgressEventArgs> ImportProgress;
        public IList<string> Where { get; set; }
        public DataRowCollection Rows => _data.Rows;

        public void FetchData()
        {
            using (DbConnection conn = _connectionInfo.OpenConnection())
            {
                _data = Query(conn, "SELECT * FROM t..Import_TransMain WHERE " + string.Join(" AND ", Where ?? new List<string> { "1=1" }) + " ORDER BY ID");
            }
        }

        public void Import()
        {
            var progress = new ImportProgressEventArgs { RowsTotal = _data.Rows.Count };
            using (DbConnection conn = _connectionInfo.OpenConnection())
            {
                var target = Query(conn, "SELECT * FROM ty..TransMain WHERE 1=0").Columns;
                var common = _data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                    .Where(c => target.Contains(c) && !new[] { "ID", "Status", "LastEdit", "Import_TransMainRef" }.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
                foreach (DataRow row in _data.Rows)
                {
                    try
                    {
                        var args = common.Select(c => row[c]).ToList();
                        args.Add(row["ID"]);
                        Execute(conn, $"INSERT INTO ty..TransMain ({string.Join("", common.Select(c => c + ", "))}Import_TransMainRef) VALUES ({string.Join("", common.Select((c, i) => "@p" + i + ", "))}@p{common.Count})", args);
                        Execute(conn, "UPDATE t..Import_TransMain SET Status = 1, EditDate = GETDATE(), TransMainRef = (SELECT MAX(Id) FROM ty..TransMain WHERE Import_TransMainRef = @p0) WHERE ID = @p0", new List<object> { row["ID"] });
                        progress.RowsImported++;
                    }
                    catch (Exception)
                    {
                        Execute(conn, "UPDATE t..Import_TransMain SET Status = -1, EditDate = GETDATE() WHERE ID = @p0", new List<object> { row["ID"] });
                        progress.RowsFailed++;
                    }
                    progress.RowsProcessed++;
                    ImportProgress?.Invoke(this, progress);
                }
            }
        }

        static DataTable Query(DbConnection conn, string sql)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                var table = new DataTable();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), typeof(object));
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table;
            }
        }

        static void Execute(DbConnection conn, string sql, List<object> args)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < args.Count; i++)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@p" + i;
                    p.Value = args[i] ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
