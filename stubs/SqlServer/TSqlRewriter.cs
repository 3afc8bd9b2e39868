// Stand-in for SQL Server's T-SQL dialect: turns one parsed statement (or expression) into SQLite SQL by editing its tokens
// (database prefixes, TOP -> LIMIT, ISNULL, CONVERT/CAST, + on strings, N'', COLLATE, table variables, sys.columns, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal class TSqlRewriter : TSqlFragmentVisitor
    {
        readonly TSqlBatch _batch;
        readonly IList<TSqlParserToken> _tokens;
        readonly Dictionary<int, string> _repl = new Dictionary<int, string>();
        readonly Dictionary<int, string> _pre = new Dictionary<int, string>();
        readonly Dictionary<int, string> _post = new Dictionary<int, string>();
        readonly HashSet<int> _removed = new HashSet<int>();
        readonly List<QuerySpecification> _tops = new List<QuerySpecification>();

        /// <summary>Variables (without @) the SQL refers to; bound as SQLite parameters.</summary>
        public readonly HashSet<string> Variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>SELECT @v = expr: column index -> variable name.</summary>
        public readonly List<KeyValuePair<int, string>> Assignments = new List<KeyValuePair<int, string>>();
        public OutputIntoClause OutputInto;

        public TSqlRewriter(TSqlBatch batch, IList<TSqlParserToken> tokens)
        {
            _batch = batch;
            _tokens = tokens;
        }

        static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        void Replace(int first, int last, string text)
        {
            _repl[first] = text;
            for (var i = first + 1; i <= last; i++) _removed.Add(i);
        }
        void Remove(int first, int last) { for (var i = first; i <= last; i++) _removed.Add(i); }
        void Pre(int i, string s) => _pre[i] = (_pre.TryGetValue(i, out var x) ? x : "") + s;
        void Post(int i, string s) => _post[i] = s + (_post.TryGetValue(i, out var x) ? x : "");

        int FindToken(int from, int to, TSqlTokenType type)
        {
            for (var i = from; i <= to; i++) if (_tokens[i].TokenType == type) return i;
            return -1;
        }

        public string Render(TSqlFragment f) => Render(f.FirstTokenIndex, f.LastTokenIndex);

        /// <summary>The statement's text, without a closing semicolon.</summary>
        public string RenderStatement(TSqlFragment f)
        {
            var last = f.LastTokenIndex;
            while (last > f.FirstTokenIndex && (_tokens[last].TokenType == TSqlTokenType.Semicolon || _tokens[last].TokenType == TSqlTokenType.WhiteSpace)) last--;
            return Render(f.FirstTokenIndex, last);
        }

        public string Render(int first, int last)
        {
            FinishTops();
            var sb = new StringBuilder();
            for (var i = first; i <= last; i++)
            {
                if (_pre.TryGetValue(i, out var p)) sb.Append(p);
                if (!_removed.Contains(i)) sb.Append(_repl.TryGetValue(i, out var r) ? r : _tokens[i].Text);
                if (_post.TryGetValue(i, out var q)) sb.Append(q);
            }
            return sb.ToString();
        }

        string Original(TSqlFragment f)
        {
            var sb = new StringBuilder();
            for (var i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++) sb.Append(_tokens[i].Text);
            return sb.ToString();
        }

        void FinishTops()
        {
            var tops = _tops.ToList();
            _tops.Clear();
            foreach (var q in tops)
            {
                // TOP's PERCENT and WITH TIES options are not read, so TOP 10 PERCENT becomes
                // LIMIT 10 rows here, unlike SQL Server, which returns that share of the rows, or
                // the tied rows too.
                var limit = " LIMIT " + Render(q.TopRowFilter.Expression.FirstTokenIndex, q.TopRowFilter.Expression.LastTokenIndex);
                Remove(q.TopRowFilter.FirstTokenIndex, q.TopRowFilter.LastTokenIndex);
                _post[q.LastTokenIndex] = (_post.TryGetValue(q.LastTokenIndex, out var x) ? x : "") + limit; // after what the query's own parts put there
            }
        }

        // ---- names ----

        public override void Visit(NamedTableReference node)
        {
            var so = node.SchemaObject;
            if (so.DatabaseIdentifier == null && string.Equals(so.SchemaIdentifier?.Value, "sys", StringComparison.OrdinalIgnoreCase))
            {
                Replace(so.FirstTokenIndex, so.LastTokenIndex, _batch.SysView(so.BaseIdentifier.Value) + (node.Alias == null ? " AS " + Q(so.BaseIdentifier.Value) : ""));
                return;
            }
            Replace(so.FirstTokenIndex, so.LastTokenIndex, TableName(so));
        }

        public string TableName(SchemaObjectName so)
        {
            var name = so.BaseIdentifier.Value;
            if (name.StartsWith("#")) return "temp." + Q(name);
            var db = so.DatabaseIdentifier != null ? SqlServerConnection.MapDatabase(so.DatabaseIdentifier.Value) : _batch.Connection.CurrentDatabase;
            return Q(db) + "." + Q(name);
        }

        public override void ExplicitVisit(VariableTableReference node)
        {
            Replace(node.Variable.FirstTokenIndex, node.Variable.LastTokenIndex, _batch.TableVariable(node.Variable.Name));
        }

        public override void Visit(SchemaObjectFunctionTableReference node)
        {
            var name = node.SchemaObject.BaseIdentifier.Value;
            // Any other table-valued function is refused with this error, where SQL Server would
            // run it.
            if (!name.Equals("fn_listextendedproperty", StringComparison.OrdinalIgnoreCase))
                throw new SqlServerException($"Invalid object name '{name}'.");
            var db = node.SchemaObject.DatabaseIdentifier != null ? SqlServerConnection.MapDatabase(node.SchemaObject.DatabaseIdentifier.Value) : _batch.Connection.CurrentDatabase;
            _batch.EnsureExtendedProperties(db);
            // Only the first argument, the property name, filters, and only database-level
            // properties come back; the level type and name arguments are ignored, unlike SQL
            // Server, where they select properties of schemas, tables and columns.
            var filter = node.Parameters.Count > 0 && node.Parameters[0] is StringLiteral s ? " WHERE name = '" + s.Value.Replace("'", "''") + "'" : "";
            var close = node.Parameters.Count > 0 ? FindToken(node.Parameters[node.Parameters.Count - 1].LastTokenIndex + 1, node.LastTokenIndex, TSqlTokenType.RightParenthesis) : node.LastTokenIndex;
            Replace(node.SchemaObject.FirstTokenIndex, close,
                $"(SELECT 'DATABASE' AS objtype, NULL AS objname, name, value FROM {Q(db)}.\"__ExtendedProperties\"{filter})");
        }

        // ---- expressions ----

        public override void Visit(FunctionCall node)
        {
            string to = null;
            switch (node.FunctionName.Value.ToUpperInvariant())
            {
                case "ISNULL": to = "IFNULL"; break;
                // LENGTH counts trailing spaces, unlike SQL Server's LEN, which ignores them, so
                // LEN('ab  ') gives 4 here and 2 on SQL Server.
                case "LEN": to = "LENGTH"; break;
                case "SUBSTRING": to = "SUBSTR"; break;
                case "SCOPE_IDENTITY": to = "last_insert_rowid"; break;
                case "NEWID": to = "TSQL_NEWID"; break;
            }
            if (to != null) _repl[node.FunctionName.FirstTokenIndex] = to;
        }

        public override void Visit(LeftFunctionCall node) => _repl[node.FirstTokenIndex] = "TSQL_LEFT";
        public override void Visit(RightFunctionCall node) => _repl[node.FirstTokenIndex] = "TSQL_RIGHT";

        public override void Visit(StringLiteral node)
        {
            if (node.IsNational) _repl[node.FirstTokenIndex] = _tokens[node.FirstTokenIndex].Text.Substring(1);
        }

        public override void Visit(VariableReference node) => Variables.Add(node.Name.TrimStart('@'));

        public override void Visit(GlobalVariableExpression node)
        {
            switch (node.Name.ToUpperInvariant())
            {
                // changes() counts only rows changed by the last INSERT, UPDATE or DELETE, unlike
                // SQL Server's @@ROWCOUNT, which also counts the rows a SELECT returned.
                case "@@ROWCOUNT": _repl[node.FirstTokenIndex] = "changes()"; break;
                case "@@IDENTITY": _repl[node.FirstTokenIndex] = "last_insert_rowid()"; break;
                // Every other @@ variable reads as 0 in this stub, where SQL Server gives its real
                // value, such as text for @@VERSION.
                default: _repl[node.FirstTokenIndex] = "0"; break;
            }
        }

        public override void Visit(BinaryExpression node)
        {
            if (node.BinaryExpressionType != BinaryExpressionType.Add) return;
            var op = FindToken(node.FirstExpression.LastTokenIndex + 1, node.SecondExpression.FirstTokenIndex - 1, TSqlTokenType.Plus);
            if (op < 0) return;
            Pre(node.FirstExpression.FirstTokenIndex, "TSQL_ADD(");
            _repl[op] = ",";
            Post(node.SecondExpression.LastTokenIndex, ")");
        }

        void Conversion(TSqlFragment call, DataTypeReference type, ScalarExpression value, ScalarExpression style, bool isTry)
        {
            Replace(call.FirstTokenIndex, value.FirstTokenIndex - 1, "TSQL_CONVERT('" + Original(type).Replace("'", "''") + "', ");
            Replace(value.LastTokenIndex + 1, call.LastTokenIndex, ", " + (style != null ? Original(style) : "NULL") + (isTry ? ", 1)" : ", 0)"));
        }

        public override void Visit(ConvertCall node) => Conversion(node, node.DataType, node.Parameter, node.Style, false);
        public override void Visit(TryConvertCall node) => Conversion(node, node.DataType, node.Parameter, node.Style, true);
        public override void Visit(CastCall node) => Conversion(node, node.DataType, node.Parameter, null, false);
        public override void Visit(TryCastCall node) => Conversion(node, node.DataType, node.Parameter, null, true);

        public override void Visit(PrimaryExpression node)
        {
            // Any named collation becomes NOCASE, so even a case-sensitive SQL Server collation
            // compares case-insensitively here.
            if (node.Collation != null) _repl[node.Collation.FirstTokenIndex] = "NOCASE";
        }

        // ISNULL's result has the type of its first argument, and SQL Server compares a string with a number as a number (data type
        // precedence); SQLite's IFNULL gives a value without a type, so a comparison with ISNULL on one side runs through TSQL_COMPARE.
        public override void Visit(BooleanComparisonExpression node)
        {
            if (!IsNullCall(node.FirstExpression) && !IsNullCall(node.SecondExpression)) return;
            int first = node.FirstExpression.LastTokenIndex + 1, last = node.SecondExpression.FirstTokenIndex - 1;
            var op = string.Concat(_tokens.Skip(first).Take(last - first + 1).Select(t => t.Text)).Trim();
            Pre(node.FirstExpression.FirstTokenIndex, "TSQL_COMPARE(");
            Replace(first, last, ", ");
            Post(node.SecondExpression.LastTokenIndex, ") " + op + " 0");
        }

        static bool IsNullCall(ScalarExpression e)
        {
            while (e is ParenthesisExpression p) e = p.Expression;
            return e is FunctionCall f && f.FunctionName.Value.Equals("ISNULL", StringComparison.OrdinalIgnoreCase);
        }

        // ---- select / dml ----

        public override void Visit(QuerySpecification node)
        {
            if (node.TopRowFilter != null) _tops.Add(node);
        }

        public override void Visit(SelectScalarExpression node)
        {
            if (node.ColumnName != null && node.ColumnName.FirstTokenIndex < node.Expression.FirstTokenIndex)
            {
                Remove(node.ColumnName.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);
                Post(node.Expression.LastTokenIndex, " AS " + Q(node.ColumnName.Value));
            }
        }

        public override void ExplicitVisit(SelectSetVariable node)
        {
            var spec = _currentSpec;
            Assignments.Add(new KeyValuePair<int, string>(spec.SelectElements.IndexOf(node), node.Variable.Name.TrimStart('@')));
            Remove(node.Variable.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);
            node.Expression.Accept(this);
        }

        QuerySpecification _currentSpec;
        public override void ExplicitVisit(QuerySpecification node)
        {
            var outer = _currentSpec;
            _currentSpec = node;
            base.ExplicitVisit(node);
            _currentSpec = outer;
        }

        public OutputClause Output;
        public override void ExplicitVisit(OutputClause node)
        {
            Output = node;
            Remove(node.FirstTokenIndex, node.LastTokenIndex);
        }

        public override void ExplicitVisit(OutputIntoClause node)
        {
            OutputInto = node;
            Remove(node.FirstTokenIndex, node.LastTokenIndex);
        }

        public override void Visit(DeleteSpecification node)
        {
            if (FindToken(node.FirstTokenIndex, node.Target.FirstTokenIndex - 1, TSqlTokenType.From) < 0)
                Pre(node.Target.FirstTokenIndex, "FROM ");
        }
    }
}
