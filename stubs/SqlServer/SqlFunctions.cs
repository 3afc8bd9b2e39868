// Stand-in for SQL Server's built-in functions and conversions, registered on the SQLite connection:
// GETDATE, GETUTCDATE, CONVERT/CAST/TRY_CONVERT (TSQL_CONVERT), + (TSQL_ADD), comparisons with ISNULL (TSQL_COMPARE), ISNUMERIC, OBJECT_ID, and the case-insensitive collation.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Registers SQLite functions and a collation that imitate SQL Server's built-ins. Dates travel
    /// as ISO text to the millisecond rather than as datetime values, and numbers travel as SQLite
    /// integers or doubles.
    /// </summary>
    internal static class SqlFunctions
    {
        const string IsoFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Register(SqlServerConnection c)
        {
            var s = c.Sqlite;
            // SQL Server's *_CI_AS collations: case-insensitive, trailing spaces ignored.
            s.CreateCollation("NOCASE", CompareText);
            // GETDATE and SYSDATETIME give text to the millisecond, whereas SQL Server gives
            // datetime and datetime2 values, the latter to 100 nanoseconds.
            s.CreateFunction("GETDATE", () => FormatDate(DateTime.Now), false);
            s.CreateFunction("SYSDATETIME", () => FormatDate(DateTime.Now), false);
            s.CreateFunction("GETUTCDATE", () => FormatDate(DateTime.UtcNow), false);
            s.CreateFunction("TSQL_CONVERT", (string type, object value, object style, long isTry) => Convert(type, value, style, isTry != 0, c.DateFormat), false);
            s.CreateFunction("TSQL_DATE", (object value) => value is string str && ParseDate(str, c.DateFormat) is DateTime d ? FormatDate(d) : value, false);
            s.CreateFunction("TSQL_ADD", (object a, object b) => Add(a, b), true);
            s.CreateFunction("TSQL_COMPARE", (object a, object b) => Compare(a, b), true);
            s.CreateFunction("ISNUMERIC", (object a) => IsNumeric(a) ? 1L : 0L, true);
            // A negative length gives an empty string here, whereas SQL Server's LEFT and RIGHT
            // raise an invalid length error.
            s.CreateFunction("TSQL_LEFT", (string a, long n) => a == null ? null : a.Substring(0, (int)Math.Min(Math.Max(n, 0), a.Length)), true);
            s.CreateFunction("TSQL_RIGHT", (string a, long n) => a == null ? null : a.Substring(a.Length - (int)Math.Min(Math.Max(n, 0), a.Length)), true);
            s.CreateFunction("TSQL_NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            s.CreateFunction("OBJECT_ID", (string name) => ObjectId(c, name), false);
        }

        public static string FormatDate(DateTime d) => d.ToString(IsoFormat, Inv);

        static object ObjectId(SqlServerConnection c, string name)
        {
            if (name == null) return null;
            var parts = name.Split('.');
            var table = parts[parts.Length - 1].Trim('[', ']');
            var db = parts.Length >= 3 && parts[0].Length > 0 ? SqlServerConnection.MapDatabase(parts[0]) : c.CurrentDatabase;
            // Gives the lower-case text database.table instead of SQL Server's integer object ID.
            return c.HasTable(db, table) ? (db + "." + table).ToLowerInvariant() : null;
        }

        static object Add(object a, object b)
        {
            if (a == null || b == null || a is DBNull || b is DBNull) return null;
            if (a is string sa && b is string sb) return sa + sb;
            if (a is string) a = ToNumber(a);
            if (b is string) b = ToNumber(b);
            if (a is long la && b is long lb) return la + lb;
            return System.Convert.ToDouble(a, Inv) + System.Convert.ToDouble(b, Inv);
        }

        /// <summary>-1, 0 or 1 as SQL Server compares a with b (NULL if either is NULL): a string with a number as a number
        /// (data type precedence), two strings case-insensitively with trailing spaces ignored.</summary>
        static object Compare(object a, object b)
        {
            if (a == null || b == null || a is DBNull || b is DBNull) return null;
            if (a is string sa && b is string sb) return (long)Math.Sign(CompareText(sa, sb));
            // A string becomes a long or double by its own text, whatever the other operand's
            // type, so '1.5' against an int compares as 1.5 here, where SQL Server fails the
            // conversion.
            if (a is string) a = ToNumber(a);
            if (b is string) b = ToNumber(b);
            return (long)System.Convert.ToDouble(a, Inv).CompareTo(System.Convert.ToDouble(b, Inv));
        }

        /// <summary>SQL Server's default collation: case-insensitive, trailing spaces ignored.</summary>
        static int CompareText(string a, string b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);

        static object ToNumber(object v)
        {
            var s = ((string)v).Trim();
            if (s.Length == 0) return 0L;
            if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) return l;
            if (double.TryParse(s, NumberStyles.Float, Inv, out var d)) return d;
            throw new SqlServerException($"Conversion failed when converting the varchar value '{v}' to data type int.");
        }

        static bool IsNumeric(object a)
        {
            if (a == null || a is DBNull) return false;
            if (a is long || a is double) return true;
            var s = a.ToString().Trim();
            if (s.Length == 0) return false;
            if (s == "+" || s == "-" || s == "$" || s == ".") return true;
            return double.TryParse(s.TrimStart('$'), NumberStyles.Float | NumberStyles.AllowThousands, Inv, out _);
        }

        /// <summary>Parses a date as SQL Server reads a string under the session's DATEFORMAT (ISO forms are always year first).</summary>
        public static DateTime? ParseDate(string s, string dateFormat)
        {
            s = s.Trim();
            if (s.Length == 0) return new DateTime(1900, 1, 1);
            var iso = Regex.Match(s, @"^(\d{4})-(\d{1,2})-(\d{1,2})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d+))?)?)?\s*(Z|[+-]\d{2}:?\d{2})?$");
            // Under DATEFORMAT dmy, SQL Server reads yyyy-mm-dd for datetime and smalldatetime as
            // year-day-month, while here it is always year-month-day; a trailing Z or offset is
            // matched but dropped.
            if (iso.Success) return Build(iso.Groups[1].Value, iso.Groups[2].Value, iso.Groups[3].Value, iso.Groups[4].Value, iso.Groups[5].Value, iso.Groups[6].Value, iso.Groups[7].Value);
            var compact = Regex.Match(s, @"^(\d{4})(\d{2})(\d{2})(?: (\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d+))?)?)?$");
            if (compact.Success) return Build(compact.Groups[1].Value, compact.Groups[2].Value, compact.Groups[3].Value, compact.Groups[4].Value, compact.Groups[5].Value, compact.Groups[6].Value, compact.Groups[7].Value);
            var m = Regex.Match(s, @"^(\d{1,4})[./-](\d{1,2})[./-](\d{1,4})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2})(?:[.,](\d+))?)?)?$");
            if (!m.Success)
            {
                var time = Regex.Match(s, @"^(\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d+))?)?$");
                if (time.Success) return Build("1900", "1", "1", time.Groups[1].Value, time.Groups[2].Value, time.Groups[3].Value, time.Groups[4].Value);
                return null;
            }
            string a = m.Groups[1].Value, b = m.Groups[2].Value, c = m.Groups[3].Value;
            if (a.Length == 4) return Build(a, b, c, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value, m.Groups[7].Value);
            switch (dateFormat)
            {
                case "mdy": return Build(c, a, b, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value, m.Groups[7].Value);
                case "ymd": return Build(a, b, c, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value, m.Groups[7].Value);
                default: return Build(c, b, a, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value, m.Groups[7].Value);
            }
        }

        static DateTime? Build(string y, string mo, string d, string h, string mi, string se, string frac)
        {
            var year = int.Parse(y, Inv);
            if (y.Length <= 2) year += year < 50 ? 2000 : 1900;
            int month = int.Parse(mo, Inv), day = int.Parse(d, Inv);
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
            var ms = frac.Length > 0 ? (int)Math.Round(double.Parse("0." + frac, Inv) * 1000) : 0;
            var r = new DateTime(year, month, day);
            if (h.Length > 0) r = r.AddHours(int.Parse(h, Inv)).AddMinutes(int.Parse(mi, Inv));
            if (se.Length > 0) r = r.AddSeconds(int.Parse(se, Inv));
            return r.AddMilliseconds(ms);
        }

        /// <summary>CONVERT(type, value[, style]) / CAST / TRY_CONVERT on SQLite values; dates are ISO text.</summary>
        public static object Convert(string type, object value, object style, bool isTry, string dateFormat)
        {
            if (value == null || value is DBNull) return null;
            var t = type.ToLowerInvariant().Replace(" ", "");
            var p = t.IndexOf('(');
            var name = p < 0 ? t : t.Substring(0, p);
            var args = p < 0 ? new string[0] : t.Substring(p + 1).TrimEnd(')').Split(',');
            var st = style == null || style is DBNull ? -1 : System.Convert.ToInt32(style, Inv);
            try
            {
                switch (name)
                {
                    case "int": case "bigint": case "smallint": case "tinyint":
                        // No range check: CONVERT(tinyint, 300) gives 300 here, where SQL Server
                        // raises an arithmetic overflow.
                        if (value is long) return value;
                        if (value is double dv) return (long)Math.Truncate(dv);
                        if (value is string sv && long.TryParse(sv.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, Inv, out var l)) return l;
                        return Fail(value, name, isTry);
                    case "bit":
                        if (value is string bs)
                        {
                            if (bs.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                            if (bs.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
                            if (!double.TryParse(bs, NumberStyles.Float, Inv, out var bd)) return Fail(value, name, isTry);
                            return bd != 0 ? 1L : 0L;
                        }
                        return System.Convert.ToDouble(value, Inv) != 0 ? 1L : 0L;
                    // Values stay doubles, so decimal and money lose SQL Server's exact decimal
                    // arithmetic, and money is not rounded to four places.
                    case "decimal": case "numeric": case "money": case "smallmoney": case "float": case "real":
                        double n;
                        if (value is string ns) { if (!double.TryParse(ns.Trim(), NumberStyles.Float, Inv, out n)) return Fail(value, name, isTry); }
                        else n = System.Convert.ToDouble(value, Inv);
                        if ((name == "decimal" || name == "numeric"))
                        {
                            var scale = args.Length > 1 ? int.Parse(args[1], Inv) : 0;
                            n = Math.Round(n, scale, MidpointRounding.AwayFromZero);
                            if (scale == 0 && Math.Abs(n) < long.MaxValue) return (long)n;
                        }
                        return n;
                    case "datetime": case "smalldatetime": case "datetime2": case "date": case "datetimeoffset":
                        if (!(value is string ds)) return Fail(value, name, isTry);
                        var d = ParseDate(ds, st == 103 || st == 104 || st == 105 ? "dmy" : st == 101 || st == 110 ? "mdy" : dateFormat);
                        if (d == null) return Fail(value, name, isTry);
                        return FormatDate(name == "date" ? d.Value.Date : d.Value);
                    case "varchar": case "nvarchar": case "char": case "nchar": case "text": case "ntext": case "sysname": case "uniqueidentifier":
                        string r;
                        if (value is double dd) r = dd.ToString("0.##############", Inv);
                        else if (value is byte[]) r = System.Text.Encoding.UTF8.GetString((byte[])value);
                        else r = System.Convert.ToString(value, Inv);
                        // Any string of this date shape is restyled, even one that was never a
                        // date, whereas SQL Server returns a varchar converted to varchar
                        // unchanged.
                        if (value is string && Regex.IsMatch(r, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$"))
                            r = FormatStyle(ParseDate(r, "ymd").Value, st < 0 ? 0 : st);
                        var len = args.Length > 0 && args[0] != "max" ? int.Parse(args[0], Inv) : (p < 0 ? 30 : int.MaxValue);
                        return r.Length > len ? r.Substring(0, len) : r;
                    default:
                        return value;
                }
            }
            catch (Exception e) when (isTry && !(e is SqlServerException)) { return null; }
        }

        static string FormatStyle(DateTime d, int style)
        {
            switch (style)
            {
                case 103: return d.ToString("dd/MM/yyyy", Inv);
                case 104: return d.ToString("dd.MM.yyyy", Inv);
                case 105: return d.ToString("dd-MM-yyyy", Inv);
                case 101: return d.ToString("MM/dd/yyyy", Inv);
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 108: return d.ToString("HH:mm:ss", Inv);
                case 120: case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
                case 0: case 100:
                    return $"{d.ToString("MMM", Inv)} {d.Day,2} {d.Year} {(d.Hour % 12 == 0 ? 12 : d.Hour % 12),2}:{d:mm}{(d.Hour < 12 ? "AM" : "PM")}";
                default: return FormatDate(d);
            }
        }

        static object Fail(object value, string type, bool isTry)
        {
            if (isTry) return null;
            throw new SqlServerException($"Conversion failed when converting the value '{value}' to data type {type}.");
        }
    }
}
