// Stand-in for SQL Server's column types on the way out: SQLite values become the .NET types SQL Server's client gives
// (int, bigint, bit -> bool, datetime -> DateTime, decimal, float -> double, text -> string), by declared column type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Values
    {
        static readonly Regex IsoDate = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$", RegexOptions.Compiled);

        public static ResultSet Read(SqliteDataReader r, Type[] hints)
        {
            var n = r.FieldCount;
            var set = new ResultSet { Columns = new string[n], Types = new Type[n] };
            var decl = new string[n];
            for (var i = 0; i < n; i++) set.Columns[i] = r.GetName(i);
            var first = true;
            while (r.Read())
            {
                if (first)
                {
                    for (var i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i).ToUpperInvariant();
                    first = false;
                }
                var row = new object[n];
                for (var i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? DBNull.Value : r.GetValue(i);
                set.Rows.Add(row);
            }
            for (var i = 0; i < n; i++)
            {
                var t = (hints != null && i < hints.Length ? hints[i] : null) ?? TypeOf(decl[i], set.Rows.Select(x => x[i]).Where(x => !(x is DBNull)).ToList());
                set.Types[i] = t;
                foreach (var row in set.Rows) row[i] = To(row[i], t);
            }
            return set;
        }

        static Type TypeOf(string decl, List<object> values) => DeclaredType(decl) ?? TypeOfValues(decl, values);

        /// <summary>The .NET type of a declared column type (as the stand-in declares them), or null.</summary>
        public static Type DeclaredType(string decl)
        {
            switch (decl)
            {
                // SMALLINT and TINYINT come out as int here, unlike SQL Server's client, which
                // gives short and byte.
                case "INT": case "SMALLINT": case "TINYINT": return typeof(int);
                case "BIGINT": return typeof(long);
                case "BIT": return typeof(bool);
                case "DECIMAL": return typeof(decimal);
                case "FLOAT": return typeof(double);
                case "DATETIME": return typeof(DateTime);
                case "NVARCHAR": return typeof(string);
                case "VARBINARY": return typeof(byte[]);
            }
            return null;
        }

        static Type TypeOfValues(string decl, List<object> values)
        {
            // no declared type (expressions): judge by the values
            if (values.Count == 0) return decl == "INTEGER" ? typeof(int) : decl == "REAL" ? typeof(double) : typeof(string);
            // Without a declared type the result type follows the data, so the same expression
            // column can give int, long or double depending on the rows; SQL Server fixes an
            // expression's type regardless of its values.
            if (values.All(v => v is long)) return values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? typeof(int) : typeof(long);
            if (values.All(v => v is long || v is double)) return typeof(double);
            if (values.All(v => v is string s && IsoDate.IsMatch(s))) return typeof(DateTime);
            if (values.All(v => v is byte[])) return typeof(byte[]);
            return typeof(string);
        }

        static object To(object v, Type t)
        {
            if (v is DBNull) return v;
            try
            {
                if (t == typeof(string)) return v is double d ? d.ToString("0.##############", CultureInfo.InvariantCulture) : v is byte[] ? v : Convert.ToString(v, CultureInfo.InvariantCulture);
                if (t == typeof(DateTime)) return v is string s ? (object)SqlFunctions.ParseDate(s, "ymd") ?? v : v;
                if (t == typeof(int)) return v is string si ? int.Parse(si.Trim(), CultureInfo.InvariantCulture) : Convert.ToInt32(v is double di ? Math.Truncate(di) : v);
                if (t == typeof(long)) return v is string sl ? long.Parse(sl.Trim(), CultureInfo.InvariantCulture) : Convert.ToInt64(v is double dl ? Math.Truncate(dl) : v);
                if (t == typeof(bool)) return v is string sb ? (sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToDouble(v) != 0;
                if (t == typeof(decimal)) return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                if (t == typeof(double)) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            return v;
        }
    }
}
