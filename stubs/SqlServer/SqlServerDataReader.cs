// Stand-in for SQL Server's data reader: the result sets of a batch, with values typed as SQL Server gives them
// (int, bit as bool, datetime as DateTime, decimal, string).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    internal class ResultSet
    {
        public string[] Columns;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();
    }

    public class SqlServerDataReader : DbDataReader
    {
        readonly List<ResultSet> _sets;
        readonly int _affected;
        int _set;
        int _row = -1;
        bool _closed;
        readonly DbConnection _closeWith;

        internal SqlServerDataReader(List<ResultSet> sets, int affected, DbConnection closeWith = null)
        {
            _sets = sets.Where(s => s.Columns.Length > 0).ToList();
            _affected = affected;
            _closeWith = closeWith;
        }

        ResultSet Current => _set < _sets.Count ? _sets[_set] : null;
        object[] Row => Current.Rows[_row];

        public override int Depth => 0;
        public override int FieldCount => Current?.Columns.Length ?? 0;
        public override bool HasRows => Current != null && Current.Rows.Count > 0;
        public override bool IsClosed => _closed;
        public override int RecordsAffected => _affected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool NextResult() { _set++; _row = -1; return _set < _sets.Count; }
        public override bool Read() { if (Current == null) return false; _row++; return _row < Current.Rows.Count; }
        public override void Close() { _closed = true; _closeWith?.Close(); }

        public override string GetName(int ordinal) => Current.Columns[ordinal];
        public override int GetOrdinal(string name)
        {
            for (var i = 0; i < FieldCount; i++) if (string.Equals(Current.Columns[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }
        public override Type GetFieldType(int ordinal) => Current.Types[ordinal];
        /// <summary>
        /// Gives the CLR type name, such as Int32 or String, where SqlDataReader gives the SQL
        /// Server type name, such as int or nvarchar.
        /// </summary>
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;
        public override object GetValue(int ordinal) => Row[ordinal];
        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }
        public override bool IsDBNull(int ordinal) => Row[ordinal] is DBNull;

        /// <summary>
        /// Each typed getter here converts whatever value the row holds, so GetInt32 on a double
        /// value succeeds; SqlDataReader throws InvalidCastException when the column's type differs
        /// from the getter's.
        /// </summary>
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(Row[ordinal]);
        public override byte GetByte(int ordinal) => Convert.ToByte(Row[ordinal]);
        public override char GetChar(int ordinal) => Convert.ToChar(Row[ordinal]);
        public override DateTime GetDateTime(int ordinal) => Row[ordinal] is string s ? SqlFunctions.ParseDate(s, "ymd").Value : Convert.ToDateTime(Row[ordinal]);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Row[ordinal], CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(Row[ordinal], CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(Row[ordinal], CultureInfo.InvariantCulture);
        public override Guid GetGuid(int ordinal) => Row[ordinal] is Guid g ? g : Guid.Parse(Row[ordinal].ToString());
        public override short GetInt16(int ordinal) => Convert.ToInt16(Row[ordinal]);
        public override int GetInt32(int ordinal) => Convert.ToInt32(Row[ordinal]);
        public override long GetInt64(int ordinal) => Convert.ToInt64(Row[ordinal]);
        public override string GetString(int ordinal) => Convert.ToString(Row[ordinal], CultureInfo.InvariantCulture);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override DataTable GetSchemaTable()
        {
            if (Current == null) return null;
            var t = new DataTable("SchemaTable");
            t.Columns.Add("ColumnName", typeof(string));
            t.Columns.Add("ColumnOrdinal", typeof(int));
            t.Columns.Add("ColumnSize", typeof(int));
            t.Columns.Add("DataType", typeof(Type));
            t.Columns.Add("AllowDBNull", typeof(bool));
            t.Columns.Add("IsKey", typeof(bool));
            // Every column gets ColumnSize -1, AllowDBNull true and IsKey false, unlike
            // SqlDataReader, which reports real sizes, nullability and keys among many more schema
            // columns.
            for (var i = 0; i < FieldCount; i++) t.Rows.Add(GetName(i), i, -1, GetFieldType(i), true, false);
            return t;
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var b = (byte[])Row[ordinal];
            if (buffer == null) return b.Length;
            var n = (int)Math.Min(length, b.Length - dataOffset);
            Array.Copy(b, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var s = GetString(ordinal);
            if (buffer == null) return s.Length;
            var n = (int)Math.Min(length, s.Length - dataOffset);
            s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }
    }
}
