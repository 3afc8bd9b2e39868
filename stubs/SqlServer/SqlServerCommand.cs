// Stand-in for SQL Server's command and parameters: runs a T-SQL batch on the SQLite databases of a SqlServerConnection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// Turns CommandText into one T-SQL batch run on the connection's SQLite databases; for stored
    /// procedures it builds an EXEC that passes every parameter by name. Unlike SqlClient, Cancel
    /// and Prepare do nothing, and CommandTimeout and Transaction are kept but never handed to the
    /// batch.
    /// </summary>
    public class SqlServerCommand : DbCommand
    {
        readonly SqlServerParameterCollection _parameters = new SqlServerParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction DbTransaction { get; set; }
        public new SqlServerParameterCollection Parameters => _parameters;

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlServerParameter();
        public new SqlServerParameter CreateParameter() => new SqlServerParameter();

        TSqlBatch Run()
        {
            var conn = DbConnection as SqlServerConnection ?? throw new InvalidOperationException("The command has no SqlServerConnection.");
            // The message names ExecuteReader even when ExecuteNonQuery or ExecuteScalar was
            // called, unlike SqlClient, which names the method used.
            if (conn.State != ConnectionState.Open) throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            var text = CommandText;
            if (CommandType == CommandType.StoredProcedure)
                text = "EXEC " + text + " " + string.Join(", ", _parameters.Items.Select(p => "@" + p.ParameterName.TrimStart('@') + " = @" + p.ParameterName.TrimStart('@')));
            var batch = new TSqlBatch(conn, text, _parameters.Items);
            batch.Run();
            return batch;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var b = Run();
            return new SqlServerDataReader(b.Results, b.RecordsAffected, (behavior & CommandBehavior.CloseConnection) != 0 ? DbConnection : null);
        }

        public override int ExecuteNonQuery() => Run().RecordsAffected;

        public override object ExecuteScalar()
        {
            var b = Run();
            var rs = b.Results.FirstOrDefault(r => r.Columns.Length > 0);
            if (rs == null || rs.Rows.Count == 0) return null;
            return rs.Rows[0][0];
        }
    }

    public class SqlServerParameter : DbParameter
    {
        string _name = "";
        public SqlServerParameter() { }
        public SqlServerParameter(string name, object value) { ParameterName = name; Value = value; }
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override string ParameterName { get => _name; set => _name = value ?? ""; }
        public override string SourceColumn { get; set; } = "";
        public override object Value { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override int Size { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
    }

    public class SqlServerParameterCollection : DbParameterCollection
    {
        internal readonly List<SqlServerParameter> Items = new List<SqlServerParameter>();

        public override int Count => Items.Count;
        public override object SyncRoot => Items;
        public override int Add(object value) { Items.Add((SqlServerParameter)value); return Items.Count - 1; }
        public SqlServerParameter AddWithValue(string name, object value) { var p = new SqlServerParameter(name, value); Items.Add(p); return p; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => Items.Contains(value as SqlServerParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();
        public override int IndexOf(object value) => Items.IndexOf(value as SqlServerParameter);
        public override int IndexOf(string parameterName) =>
            Items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), (parameterName ?? "").TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => Items.Insert(index, (SqlServerParameter)value);
        public override void Remove(object value) => Items.Remove(value as SqlServerParameter);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => Items[index];
        protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => Items[index] = (SqlServerParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = (SqlServerParameter)value;
    }
}
