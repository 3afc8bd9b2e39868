// Stand-in for the MW API service's query filter: evaluates the lambda-style filter text that OQuery sends
// ("item => item.ModifyDate > $modifyDate and m.IsExported eq false", ...) over stored JSON rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace MWApiStandIn
{
    internal abstract class FilterNode
    {
        public abstract object Eval(JObject row);

        public static bool Truth(object v) => v is bool b && b;
    }

    internal sealed class ConstNode : FilterNode
    {
        private readonly object _value;
        public ConstNode(object value) { _value = value; }
        public override object Eval(JObject row) => _value;
    }

    internal sealed class MemberNode : FilterNode
    {
        private readonly string[] _path;
        public MemberNode(string[] path) { _path = path; }
        public override object Eval(JObject row)
        {
            JToken t = row;
            foreach (var p in _path)
            {
                t = (t as JObject)?.GetValue(p, StringComparison.OrdinalIgnoreCase);
                if (t == null) return null;
            }
            return Filter.Clr(t);
        }
    }

    internal sealed class NotNode : FilterNode
    {
        private readonly FilterNode _inner;
        public NotNode(FilterNode inner) { _inner = inner; }
        public override object Eval(JObject row) => !Truth(_inner.Eval(row));
    }

    internal sealed class BinaryNode : FilterNode
    {
        private readonly string _op;
        private readonly FilterNode _l, _r;
        public BinaryNode(string op, FilterNode l, FilterNode r) { _op = op; _l = l; _r = r; }
        public override object Eval(JObject row)
        {
            if (_op == "and") return Truth(_l.Eval(row)) && Truth(_r.Eval(row));
            if (_op == "or") return Truth(_l.Eval(row)) || Truth(_r.Eval(row));
            return Filter.Compare(_l.Eval(row), _r.Eval(row), _op);
        }
    }

    /// <summary>Parses and evaluates one filter text; $names are taken from the query's let values.</summary>
    internal sealed class Filter
    {
        private static readonly Regex IsoDate = new Regex(@"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}|$)");
        private readonly List<string> _tokens = new List<string>();
        private readonly IDictionary<string, string> _lets;
        private string _param;
        private int _pos;

        private Filter(IDictionary<string, string> lets) { _lets = lets; }

        public static FilterNode Parse(string text, IDictionary<string, string> lets)
        {
            var f = new Filter(lets);
            text = text.Trim();
            var arrow = Regex.Match(text, @"^\(?\s*([A-Za-z_]\w*)\s*\)?\s*=>");
            if (arrow.Success)
            {
                f._param = arrow.Groups[1].Value;
                text = text.Substring(arrow.Length);
            }
            f.Tokenize(text);
            if (f._tokens.Count == 0) return new ConstNode(true);
            var node = f.ParseOr();
            if (f._pos < f._tokens.Count) throw new FormatException("Unexpected '" + f._tokens[f._pos] + "' in filter: " + text);
            return node;
        }

        private void Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder("'");
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == c && i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i += 2; continue; }
                        if (s[i] == c) break;
                        sb.Append(s[i++]);
                    }
                    i++;
                    _tokens.Add(sb.ToString());
                    continue;
                }
                if (c == '(' || c == ')') { _tokens.Add(c.ToString()); i++; continue; }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                if (two == "==" || two == "!=" || two == ">=" || two == "<=" || two == "&&" || two == "||") { _tokens.Add(two); i += 2; continue; }
                if (c == '>' || c == '<' || c == '!') { _tokens.Add(c.ToString()); i++; continue; }
                int start = i;
                if (c == '$') i++;
                if (c == '-' || char.IsDigit(c)) i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
                if (i == start) throw new FormatException("Unexpected character '" + c + "' in filter: " + s);
                _tokens.Add(s.Substring(start, i - start));
            }
        }

        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : null;

        private bool Accept(params string[] words)
        {
            var t = Peek;
            if (t == null || t.StartsWith("'")) return false;
            foreach (var w in words)
                if (string.Equals(t, w, StringComparison.OrdinalIgnoreCase)) { _pos++; return true; }
            return false;
        }

        private FilterNode ParseOr()
        {
            var l = ParseAnd();
            while (Accept("or", "||")) l = new BinaryNode("or", l, ParseAnd());
            return l;
        }

        private FilterNode ParseAnd()
        {
            var l = ParseNot();
            while (Accept("and", "&&")) l = new BinaryNode("and", l, ParseNot());
            return l;
        }

        private FilterNode ParseNot()
        {
            if (Accept("not", "!")) return new NotNode(ParseNot());
            return ParseCompare();
        }

        private static readonly Dictionary<string, string> Ops = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eq", "eq" }, { "==", "eq" }, { "ne", "ne" }, { "!=", "ne" }, { "gt", "gt" }, { ">", "gt" },
            { "ge", "ge" }, { ">=", "ge" }, { "lt", "lt" }, { "<", "lt" }, { "le", "le" }, { "<=", "le" }
        };

        private FilterNode ParseCompare()
        {
            var l = ParsePrimary();
            var t = Peek;
            if (t != null && !t.StartsWith("'") && Ops.TryGetValue(t, out var op))
            {
                _pos++;
                return new BinaryNode(op, l, ParsePrimary());
            }
            return l;
        }

        private FilterNode ParsePrimary()
        {
            var t = Peek ?? throw new FormatException("Filter ends too early");
            _pos++;
            if (t == "(")
            {
                var inner = ParseOr();
                if (Peek != ")") throw new FormatException("Missing ')' in filter");
                _pos++;
                return inner;
            }
            if (t.StartsWith("$"))
            {
                var name = t.Substring(1);
                if (!_lets.TryGetValue(name, out var literal)) throw new FormatException("No value given for $" + name);
                var let = new Filter(_lets);
                let.Tokenize(literal);
                if (let._tokens.Count != 1 || Literal(let._tokens[0]) == NotALiteral) throw new FormatException("Not a value: $" + name + "=" + literal);
                return new ConstNode(Literal(let._tokens[0]));
            }
            var value = Literal(t);
            if (value != NotALiteral) return new ConstNode(value);
            var path = t.Split('.');
            if (_param != null && path.Length > 1 && path[0] == _param)
            {
                var rest = new string[path.Length - 1];
                Array.Copy(path, 1, rest, 0, rest.Length);
                path = rest;
            }
            return new MemberNode(path);
        }

        private static readonly object NotALiteral = new object();

        /// <summary>Turns one literal as written in a filter or a let value ('text', 12, 1.5, true, null) into a value.</summary>
        internal static object Literal(string t)
        {
            if (t.StartsWith("'")) return t.Substring(1);
            if (string.Equals(t, "null", StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) return false;
            if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && (char.IsDigit(t[0]) || t[0] == '-')) return d;
            return NotALiteral;
        }

        /// <summary>A stored JSON value as a plain value: string, decimal, bool or null (dates stay text until compared).</summary>
        internal static object Clr(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined: return null;
                case JTokenType.Integer:
                case JTokenType.Float: return Convert.ToDecimal(((JValue)t).Value, CultureInfo.InvariantCulture);
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.Date: return ((JValue)t).Value is DateTimeOffset o ? o : new DateTimeOffset((DateTime)((JValue)t).Value);
                case JTokenType.String: return (string)t;
                default: return t.ToString();
            }
        }

        internal static bool TryDate(object v, out DateTimeOffset d)
        {
            d = default;
            if (v is DateTimeOffset o) { d = o; return true; }
            if (v is DateTime dt) { d = new DateTimeOffset(dt); return true; }
            return v is string s && IsoDate.IsMatch(s)
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d);
        }

        /// <summary>Compares two values by the operator (eq ne gt ge lt le); null equals only null.</summary>
        internal static bool Compare(object a, object b, string op)
        {
            if (a == null || b == null)
            {
                bool same = a == null && b == null;
                return op == "eq" ? same : op == "ne" ? !same : false;
            }
            int c;
            if (TryDate(a, out var da) && TryDate(b, out var db)) c = da.CompareTo(db);
            else if (a is bool || b is bool)
            {
                if (!bool.TryParse(a.ToString(), out var ba) || !bool.TryParse(b.ToString(), out var bb)) return op == "ne";
                c = ba.CompareTo(bb);
            }
            else if ((a is decimal || b is decimal)
                && decimal.TryParse(Convert.ToString(a, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var na)
                && decimal.TryParse(Convert.ToString(b, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var nb))
                c = na.CompareTo(nb);
            else c = string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "eq": return c == 0;
                case "ne": return c != 0;
                case "gt": return c > 0;
                case "ge": return c >= 0;
                case "lt": return c < 0;
                default: return c <= 0;
            }
        }
    }
}
