// Stand-in for SQL Server's batch execution: parses T-SQL with ScriptDom, runs the control flow itself
// (DECLARE, SET, IF, BEGIN..END, table variables, USE, EXEC of the few procedures, CREATE TABLE)
// and hands each DML statement, rewritten by TSqlRewriter, to SQLite.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal class TSqlBatch
    {
        class Variable { public string Type; public object Value; }

        public readonly SqlServerConnection Connection;
        readonly string _text;
        readonly List<SqlServerParameter> _parameters;
        readonly Dictionary<string, Variable> _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _tableVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IList<TSqlParserToken> _tokens;
        internal bool ErpSchema;
        public readonly List<ResultSet> Results = new List<ResultSet>();
        public int RecordsAffected = -1;

        public TSqlBatch(SqlServerConnection connection, string text, List<SqlServerParameter> parameters)
        {
            Connection = connection;
            _text = text ?? "";
            _parameters = parameters ?? new List<SqlServerParameter>();
        }

        // ---- parsing ----

        static readonly ConcurrentDictionary<string, TSqlScript> Cache = new ConcurrentDictionary<string, TSqlScript>();

        static TSqlScript Parse(string text)
        {
            if (Cache.TryGetValue(text, out var cached)) return cached;
            var parser = new TSql160Parser(true);
            var script = (TSqlScript)parser.Parse(new StringReader(text), out var errors);
            if (errors.Count > 0)
                throw new SqlServerException(string.Join("\n", errors.Select(e => $"Line {e.Line}: {e.Message}")) + "\n" + text);
            if (Cache.Count > 2000) Cache.Clear();
            Cache[text] = script;
            return script;
        }

        /// <summary>ADODB's ? markers become @__p1.., and "USE c.." becomes "USE c".</summary>
        static string Preprocess(string text)
        {
            var sb = new StringBuilder(text.Length + 16);
            var n = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '\'' || ch == '"' || ch == '[')
                {
                    var close = ch == '[' ? ']' : ch;
                    var j = i + 1;
                    while (j < text.Length && !(text[j] == close && !(j + 1 < text.Length && text[j + 1] == close))) j += text[j] == close ? 2 : 1;
                    sb.Append(text, i, Math.Min(j, text.Length - 1) - i + 1);
                    i = j;
                }
                else if (ch == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    var j = text.IndexOf('\n', i);
                    if (j < 0) j = text.Length - 1;
                    sb.Append(text, i, j - i + 1);
                    i = j;
                }
                else if (ch == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    var j = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    j = j < 0 ? text.Length - 1 : j + 1;
                    sb.Append(text, i, j - i + 1);
                    i = j;
                }
                else if (ch == '?') sb.Append("@__p").Append(++n);
                else sb.Append(ch);
            }
            return Regex.Replace(sb.ToString(), @"\bUSE(\s+\[?\w+\]?)\s*\.\.", "USE$1", RegexOptions.IgnoreCase);
        }

        public void Run()
        {
            var script = Parse(Preprocess(_text));
            try
            {
                foreach (var b in script.Batches)
                {
                    // Variables and table variables last until Run ends, across every GO batch of
                    // the script, whereas in SQL Server a batch does not see the variables an
                    // earlier batch declared.
                    _tokens = script.ScriptTokenStream;
                    try
                    {
                        foreach (var s in b.Statements) Exec(s);
                    }
                    catch (ReturnSignal) { }
                }
            }
            finally
            {
                foreach (var t in _tableVars.Values) Sql("DROP TABLE IF EXISTS " + t);
            }
        }

        class ReturnSignal : Exception { }

        // ---- statements ----

        void Exec(TSqlStatement s)
        {
            switch (s)
            {
                case BeginEndBlockStatement b:
                    foreach (var x in b.StatementList.Statements) Exec(x);
                    break;
                case IfStatement i:
                    if (EvalBool(i.Predicate)) Exec(i.ThenStatement);
                    else if (i.ElseStatement != null) Exec(i.ElseStatement);
                    break;
                case WhileStatement w:
                    while (EvalBool(w.Predicate)) Exec(w.Statement);
                    break;
                case DeclareVariableStatement d:
                    foreach (var e in d.Declarations)
                    {
                        var v = new Variable { Type = Text(e.DataType) };
                        // Declaring a name again replaces the variable here, whereas SQL Server
                        // rejects a variable declared twice in one batch.
                        _vars[e.VariableName.Value.TrimStart('@')] = v;
                        if (e.Value != null) v.Value = Coerce(Eval(e.Value), v.Type);
                    }
                    break;
                case DeclareTableVariableStatement t:
                    DeclareTable(t.Body.VariableName.Value, t.Body.Definition);
                    break;
                case SetVariableStatement sv:
                    {
                        var name = sv.Variable.Name.TrimStart('@');
                        if (!_vars.TryGetValue(name, out var v)) throw new SqlServerException($"Must declare the scalar variable \"@{name}\".");
                        v.Value = Coerce(Eval(sv.Expression), v.Type);
                    }
                    break;
                case SetCommandStatement sc:
                    foreach (var c in sc.Commands.OfType<GeneralSetCommand>())
                        if (c.CommandType == GeneralSetCommandType.DateFormat)
                            Connection.DateFormat = (c.Parameter is StringLiteral sl ? sl.Value : c.Parameter is IdentifierLiteral il ? il.Value : Text(c.Parameter)).Trim('\'').ToLowerInvariant();
                    break;
                case PredicateSetStatement ps when (ps.Options & SetOptions.NoCount) != 0:
                    Connection.NoCount = ps.IsOn;
                    break;
                case PredicateSetStatement _:
                case SetIdentityInsertStatement _:
                case SetTransactionIsolationLevelStatement _:
                case PrintStatement _:
                    break;
                case UseStatement u:
                    Connection.CurrentDatabase = SqlServerConnection.MapDatabase(u.DatabaseName.Value);
                    break;
                case ReturnStatement _:
                    throw new ReturnSignal();
                case BeginTransactionStatement _:
                    // A nested BEGIN TRANSACTION does nothing here and the first COMMIT commits
                    // everything, unlike SQL Server, which counts nesting in @@TRANCOUNT and
                    // commits only at the outermost COMMIT.
                    if (Connection.SqliteTransaction == null) Connection.SqliteTransaction = Connection.Sqlite.BeginTransaction();
                    break;
                // COMMIT or ROLLBACK with no open transaction does nothing here; SQL Server raises
                // an error for either.
                case CommitTransactionStatement _:
                    Connection.SqliteTransaction?.Commit();
                    Connection.SqliteTransaction = null;
                    break;
                case RollbackTransactionStatement _:
                    Connection.SqliteTransaction?.Rollback();
                    Connection.SqliteTransaction = null;
                    break;
                case CreateTableStatement ct:
                    CreateTable(ct);
                    break;
                case AlterTableAddTableElementStatement at:
                    // e.g. a user-defined field of the ERP (userdefFields) added to a table
                    var target = new TSqlRewriter(this, _tokens).TableName(at.SchemaObjectName);
                    // Only each column's type and default are carried over; NOT NULL, CHECK and
                    // other constraints in the ALTER TABLE are left out, though SQL Server
                    // enforces them.
                    foreach (var c in at.Definition.ColumnDefinitions)
                        Sql($"ALTER TABLE {target} ADD COLUMN \"{c.ColumnIdentifier.Value}\" {SqliteType(c.DataType)}"
                            + (c.DefaultConstraint != null ? " DEFAULT " + DefaultSql(c.DefaultConstraint.Expression) : ""));
                    break;
                case ExecuteStatement ex:
                    Execute(ex);
                    break;
                case SelectStatement _:
                case InsertStatement _:
                case UpdateStatement _:
                case DeleteStatement _:
                    Dml(s);
                    break;
                default:
                    throw new SqlServerException("The SQL Server stand-in does not run " + s.GetType().Name + ": " + Text(s));
            }
        }

        string Text(TSqlFragment f)
        {
            var sb = new StringBuilder();
            for (var i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++) sb.Append(_tokens[i].Text);
            return sb.ToString();
        }

        TSqlRewriter Rewrite(TSqlFragment f)
        {
            var rw = new TSqlRewriter(this, _tokens);
            f.Accept(rw);
            return rw;
        }

        object Eval(ScalarExpression e)
        {
            var rw = Rewrite(e);
            var rs = Sql("SELECT " + rw.Render(e), rw.Variables);
            return rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
        }

        bool EvalBool(BooleanExpression e)
        {
            var rw = Rewrite(e);
            var rs = Sql("SELECT CASE WHEN " + rw.Render(e) + " THEN 1 ELSE 0 END", rw.Variables);
            return Convert.ToInt64(rs.Rows[0][0]) == 1;
        }

        object Coerce(object value, string type)
        {
            value = ToSqlite(value);
            if (value is DBNull) return null;
            return type == null ? value : SqlFunctions.Convert(type, value, null, false, Connection.DateFormat);
        }

        void Dml(TSqlStatement s)
        {
            var rw = Rewrite(s);
            var sql = rw.RenderStatement(s);
            var outputInto = rw.OutputInto;
            var output = outputInto?.SelectColumns ?? rw.Output?.SelectColumns;
            if (output != null)
                sql += " RETURNING " + string.Join(", ", output.Select(c =>
                    c is SelectScalarExpression se && se.Expression is ColumnReferenceExpression cr ? "\"" + cr.MultiPartIdentifier.Identifiers.Last().Value + "\"" : rw.Render(c)));
            var rs = Sql(sql, rw.Variables, s is SelectStatement ss ? Hints(ss) : null);
            if (!(s is SelectStatement) && !Connection.NoCount)
                RecordsAffected = (RecordsAffected < 0 ? 0 : RecordsAffected) + rs.Affected;
            if (outputInto != null)
            {
                var target = outputInto.IntoTable is VariableTableReference vt ? TableVariable(vt.Variable.Name) : rw.TableName(((NamedTableReference)outputInto.IntoTable).SchemaObject);
                var cols = outputInto.IntoTableColumns.Count > 0 ? " (" + string.Join(", ", outputInto.IntoTableColumns.Select(c => "\"" + c.MultiPartIdentifier.Identifiers.Last().Value + "\"")) + ")" : "";
                foreach (var row in rs.Rows)
                {
                    var names = Enumerable.Range(0, row.Length).Select(i => "__o" + i).ToList();
                    SqlWith($"INSERT INTO {target}{cols} VALUES ({string.Join(", ", names.Select(n => "@" + n))})", names.Select((n, i) => new KeyValuePair<string, object>(n, row[i])));
                }
                return;
            }
            if (rw.Assignments.Count > 0)
            {
                if (rs.Rows.Count > 0)
                    foreach (var a in rw.Assignments) SetVar(a.Value, rs.Rows[rs.Rows.Count - 1][a.Key]);
                return;
            }
            if (s is SelectStatement || rs.Set.Columns.Length > 0) Results.Add(rs.Set);
        }

        void SetVar(string name, object value)
        {
            if (!_vars.TryGetValue(name, out var v)) throw new SqlServerException($"Must declare the scalar variable \"@{name}\".");
            v.Value = Coerce(value is DBNull ? null : value, v.Type);
        }

        /// <summary>Result types SQL Server would give where SQLite has no declared type: CONVERT/CAST targets,
        /// and ISNULL/COALESCE/MIN/MAX/SUM of a table column (the column's type).</summary>
        Type[] Hints(SelectStatement s)
        {
            if (!(s.QueryExpression is QuerySpecification q) || q.SelectElements.Any(e => e is SelectStarExpression)) return null;
            var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (q.FromClause != null)
            {
                var rw = new TSqlRewriter(this, _tokens);
                foreach (var t in q.FromClause.TableReferences) CollectTables(t, tables, rw);
            }
            return q.SelectElements.Select(e => e is SelectScalarExpression se ? HintOf(se.Expression, tables) : null).ToArray();
        }

        static void CollectTables(TableReference t, Dictionary<string, string> tables, TSqlRewriter rw)
        {
            if (t is NamedTableReference n && n.SchemaObject.SchemaIdentifier?.Value?.ToLowerInvariant() != "sys")
                tables[n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value] = rw.TableName(n.SchemaObject);
            else if (t is JoinTableReference j) { CollectTables(j.FirstTableReference, tables, rw); CollectTables(j.SecondTableReference, tables, rw); }
            else if (t is JoinParenthesisTableReference p) CollectTables(p.Join, tables, rw);
        }

        readonly Dictionary<string, Dictionary<string, string>> _columnTypes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        Type HintOf(ScalarExpression x, Dictionary<string, string> tables)
        {
            while (x is ParenthesisExpression p) x = p.Expression;
            DataTypeReference dt = x is ConvertCall cv ? cv.DataType : x is CastCall ca ? ca.DataType : x is TryConvertCall tc ? tc.DataType : x is TryCastCall tr ? tr.DataType : null;
            if (dt is SqlDataTypeReference sd)
            {
                var name = sd.SqlDataTypeOption.ToString();
                return name.Contains("Char") || name.Contains("Text") ? typeof(string) : name == "Bit" ? typeof(bool) : name.Contains("Date") ? typeof(DateTime)
                    : name == "Int" || name == "SmallInt" || name == "TinyInt" ? typeof(int) : name == "Decimal" || name == "Numeric" || name.Contains("Money") ? typeof(decimal) : null;
            }
            if (x is FunctionCall f && f.Parameters.Count > 0 && new[] { "ISNULL", "MIN", "MAX", "SUM" }.Contains(f.FunctionName.Value.ToUpperInvariant()))
                return HintOf(f.Parameters[0], tables);
            if (x is CoalesceExpression co && co.Expressions.Count > 0) return HintOf(co.Expressions[0], tables);
            if (x is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null && cr.MultiPartIdentifier.Count <= 2)
            {
                var ids = cr.MultiPartIdentifier.Identifiers;
                var column = ids[ids.Count - 1].Value;
                var candidates = ids.Count == 2 ? (tables.TryGetValue(ids[0].Value, out var one) ? new[] { one } : new string[0]) : tables.Values.ToArray();
                foreach (var table in candidates)
                {
                    if (!table.Contains("\".\"")) continue;
                    if (!_columnTypes.TryGetValue(table, out var cols))
                    {
                        var dot = table.IndexOf("\".\"", StringComparison.Ordinal);
                        var db = table.Substring(0, dot + 1).Trim('"', '.');
                        var name = table.Substring(dot + 2).Trim('"');
                        cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var row in SqlWith("SELECT name, type FROM pragma_table_info(@t, @d)", new[] { new KeyValuePair<string, object>("t", name), new KeyValuePair<string, object>("d", db) }).Rows)
                            cols[(string)row[0]] = ((string)row[1]).Split('(')[0].ToUpperInvariant();
                        _columnTypes[table] = cols;
                    }
                    if (cols.TryGetValue(column, out var decl)) return Values.DeclaredType(decl);
                }
            }
            return null;
        }

        // ---- table variables, CREATE TABLE ----

        static int _tableVarCounter;

        internal string TableVariable(string name)
        {
            if (!_tableVars.TryGetValue(name.TrimStart('@'), out var t)) throw new SqlServerException($"Must declare the table variable \"{name}\".");
            return t;
        }

        void DeclareTable(string name, TableDefinition def)
        {
            var t = "temp.\"tv_" + name.TrimStart('@') + "_" + System.Threading.Interlocked.Increment(ref _tableVarCounter) + "\"";
            _tableVars[name.TrimStart('@')] = t;
            Sql(TableSql("CREATE TEMP TABLE " + t.Substring(5), def, out _));
        }

        void CreateTable(CreateTableStatement ct)
        {
            var rw = new TSqlRewriter(this, _tokens);
            var full = rw.TableName(ct.SchemaObjectName);
            // IF NOT EXISTS keeps an existing table as it is, whereas SQL Server's CREATE TABLE
            // fails when the object already exists.
            var sql = TableSql((full.StartsWith("temp.") ? "CREATE TEMP TABLE IF NOT EXISTS " + full.Substring(5) : "CREATE TABLE IF NOT EXISTS " + full), ct.Definition, out var dates);
            Sql(sql);
            var db = full.StartsWith("temp.") ? "temp" : full.Substring(1, full.IndexOf('"', 1) - 1);
            var table = ct.SchemaObjectName.BaseIdentifier.Value;
            var qt = "\"" + table + "\"";
            if (dates.Count > 0)
            {
                var set = string.Join(", ", dates.Select(d => $"\"{d}\" = TSQL_DATE(\"{d}\")"));
                Sql($"CREATE TRIGGER IF NOT EXISTS \"{db}\".\"{table}_dates_i\" AFTER INSERT ON {qt} BEGIN UPDATE {qt} SET {set} WHERE rowid = NEW.rowid; END");
                Sql($"CREATE TRIGGER IF NOT EXISTS \"{db}\".\"{table}_dates_u\" AFTER UPDATE OF {string.Join(", ", dates.Select(d => "\"" + d + "\""))} ON {qt} BEGIN UPDATE {qt} SET {set} WHERE rowid = NEW.rowid; END");
            }
            if (ErpSchema)
            {
                // The ERP's triggers: an updated row gets LastEdit (DEBITOR: Sist_Oppdatert) = now, unless the UPDATE set it.
                var le = ct.Definition.ColumnDefinitions.Select(c => c.ColumnIdentifier.Value)
                    .FirstOrDefault(c => c.Equals("LastEdit", StringComparison.OrdinalIgnoreCase) || c.Equals("Sist_Oppdatert", StringComparison.OrdinalIgnoreCase));
                if (le != null)
                    Sql($"CREATE TRIGGER IF NOT EXISTS \"{db}\".\"{table}_lastedit\" AFTER UPDATE ON {qt} WHEN NEW.\"{le}\" IS OLD.\"{le}\" BEGIN UPDATE {qt} SET \"{le}\" = GETDATE() WHERE rowid = NEW.rowid; END");
            }
        }

        string TableSql(string head, TableDefinition def, out List<string> dateColumns)
        {
            dateColumns = new List<string>();
            var parts = new List<string>();
            var identity = def.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
            foreach (var c in def.ColumnDefinitions)
            {
                var name = c.ColumnIdentifier.Value;
                var sb = new StringBuilder("\"" + name + "\" ");
                // The identity column's seed and increment are not kept: AUTOINCREMENT numbers
                // from 1 in steps of 1, whereas SQL Server follows IDENTITY(seed, increment).
                if (c == identity) { parts.Add(sb + "INTEGER PRIMARY KEY AUTOINCREMENT"); continue; }
                var type = SqliteType(c.DataType);
                sb.Append(type);
                if (type == "DATETIME") dateColumns.Add(name);
                foreach (var k in c.Constraints)
                {
                    // Only NOT NULL, PRIMARY KEY and UNIQUE column constraints are kept; CHECK and
                    // FOREIGN KEY constraints, which SQL Server enforces, are not created, and at
                    // table level only PRIMARY KEY and UNIQUE are kept.
                    if (k is NullableConstraintDefinition n && !n.Nullable) sb.Append(" NOT NULL");
                    if (k is UniqueConstraintDefinition u) sb.Append(u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE");
                }
                if (c.DefaultConstraint != null) sb.Append(" DEFAULT " + DefaultSql(c.DefaultConstraint.Expression));
                parts.Add(sb.ToString());
            }
            foreach (var k in def.TableConstraints.OfType<UniqueConstraintDefinition>())
            {
                var cols = k.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
                if (identity != null && k.IsPrimaryKey && cols.Count == 1 && cols[0].Equals(identity.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase)) continue;
                parts.Add((k.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", cols.Select(x => "\"" + x + "\"")) + ")");
            }
            return head + " (" + string.Join(", ", parts) + ")";
        }

        static string SqliteType(DataTypeReference t)
        {
            // Lengths, precision and scale are not kept, so a too long string is stored whole
            // where SQL Server raises a truncation error, and DECIMAL values are not rounded to
            // the column's scale.
            if (!(t is SqlDataTypeReference s)) return "NVARCHAR COLLATE NOCASE";
            switch (s.SqlDataTypeOption)
            {
                case SqlDataTypeOption.Int: return "INT";
                case SqlDataTypeOption.BigInt: return "BIGINT";
                case SqlDataTypeOption.SmallInt: return "SMALLINT";
                case SqlDataTypeOption.TinyInt: return "TINYINT";
                case SqlDataTypeOption.Bit: return "BIT";
                case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric: case SqlDataTypeOption.Money: case SqlDataTypeOption.SmallMoney: return "DECIMAL";
                case SqlDataTypeOption.Float: case SqlDataTypeOption.Real: return "FLOAT";
                case SqlDataTypeOption.DateTime: case SqlDataTypeOption.SmallDateTime: case SqlDataTypeOption.DateTime2: case SqlDataTypeOption.Date: case SqlDataTypeOption.DateTimeOffset: return "DATETIME";
                case SqlDataTypeOption.VarBinary: case SqlDataTypeOption.Binary: case SqlDataTypeOption.Image: case SqlDataTypeOption.Timestamp: case SqlDataTypeOption.Rowversion: return "VARBINARY";
                default: return "NVARCHAR COLLATE NOCASE";
            }
        }

        string DefaultSql(ScalarExpression e)
        {
            while (e is ParenthesisExpression p) e = p.Expression;
            if (e is FunctionCall f)
            {
                var n = f.FunctionName.Value.ToUpperInvariant();
                if (n == "GETDATE" || n == "SYSDATETIME") return "(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))";
                if (n == "GETUTCDATE") return "(strftime('%Y-%m-%d %H:%M:%f', 'now'))";
            }
            return "(" + new TSqlRewriter(this, _tokens).Render(e) + ")";
        }

        // ---- EXEC ----

        void Execute(ExecuteStatement ex)
        {
            var spec = ex.ExecuteSpecification;
            if (!(spec.ExecutableEntity is ExecutableProcedureReference pr) || pr.ProcedureReference?.ProcedureReference == null)
                throw new SqlServerException("The SQL Server stand-in runs EXEC of procedures only: " + Text(ex));
            var so = pr.ProcedureReference.ProcedureReference.Name;
            var name = so.BaseIdentifier.Value;
            var db = so.DatabaseIdentifier != null ? SqlServerConnection.MapDatabase(so.DatabaseIdentifier.Value) : Connection.CurrentDatabase;
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var i = 0;
            foreach (var p in pr.Parameters)
            {
                var value = p.ParameterValue is DefaultLiteral ? null : Eval(p.ParameterValue);
                args[p.Variable != null ? p.Variable.Name.TrimStart('@') : "#" + i] = value is DBNull ? null : value;
                i++;
            }
            var result = Procedures.Run(this, db, name, args);
            if (spec.Variable != null) SetVar(spec.Variable.Name.TrimStart('@'), result);
        }

        internal void EnsureExtendedProperties(string db) =>
            Sql($"CREATE TABLE IF NOT EXISTS \"{db}\".\"__ExtendedProperties\" (name NVARCHAR COLLATE NOCASE PRIMARY KEY, value NVARCHAR)");

        /// <summary>sys.columns / sys.tables / sys.objects of the current database, as a derived table.</summary>
        internal string SysView(string view)
        {
            var db = Connection.CurrentDatabase;
            var tables = Sql($"SELECT name FROM \"{db}\".sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'").Rows.Select(r => (string)r[0]).ToList();
            // object_id is a lower-case text built from the database and table name, such as
            // 't.orders', whereas SQL Server's object_id is an int.
            string Oid(string t) => "'" + (db + "." + t).ToLowerInvariant().Replace("'", "''") + "'";
            switch (view.ToLowerInvariant())
            {
                case "columns":
                    return "(" + (tables.Count == 0 ? "SELECT NULL AS name, NULL AS object_id WHERE 0" :
                        string.Join(" UNION ALL ", tables.Select(t => $"SELECT name COLLATE NOCASE AS name, {Oid(t)} AS object_id FROM pragma_table_info('{t.Replace("'", "''")}', '{db}')"))) + ")";
                case "tables":
                // Only user tables appear, each with type 'U', even for sys.objects, which in SQL
                // Server also lists views, procedures and constraints; sys.columns here has only
                // name and object_id.
                case "objects":
                    return "(" + (tables.Count == 0 ? "SELECT NULL AS name, NULL AS object_id WHERE 0" :
                        string.Join(" UNION ALL ", tables.Select(t => $"SELECT '{t.Replace("'", "''")}' COLLATE NOCASE AS name, {Oid(t)} AS object_id, 'U' AS type"))) + ")";
                default:
                    throw new SqlServerException($"Invalid object name 'sys.{view}'.");
            }
        }

        // ---- running SQLite ----

        internal class Outcome { public ResultSet Set; public int Affected; public List<object[]> Rows => Set.Rows; }

        internal Outcome Sql(string sql, IEnumerable<string> variables = null, Type[] hints = null) =>
            SqlWith(sql, (variables ?? Enumerable.Empty<string>()).Select(v => new KeyValuePair<string, object>(v, Lookup(v))), hints);

        object Lookup(string name)
        {
            if (_vars.TryGetValue(name, out var v)) return v.Value;
            var p = _parameters.FirstOrDefault(x => string.Equals(x.ParameterName.TrimStart('@', ':', '?'), name, StringComparison.OrdinalIgnoreCase));
            if (p != null) return p.Value;
            var m = Regex.Match(name, @"^(?:__p)?(\d+)$");
            if (m.Success)
            {
                var k = int.Parse(m.Groups[1].Value) - 1;
                if (k >= 0 && k < _parameters.Count) return _parameters[k].Value;
            }
            throw new SqlServerException($"Must declare the scalar variable \"@{name}\".");
        }

        internal Outcome SqlWith(string sql, IEnumerable<KeyValuePair<string, object>> values, Type[] hints = null)
        {
            using (var cmd = Connection.Sqlite.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Transaction = Connection.SqliteTransaction;
                foreach (var kv in values) cmd.Parameters.AddWithValue("@" + kv.Key, ToSqlite(kv.Value));
                try
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        var set = Values.Read(r, hints);
                        return new Outcome { Set = set, Affected = r.RecordsAffected < 0 ? 0 : r.RecordsAffected };
                    }
                }
                catch (SqliteException e)
                {
                    throw new SqlServerException(e.Message + "\nSQLite: " + sql, e);
                }
            }
        }

        internal static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case DBNull _: return v;
                case DateTime d: return SqlFunctions.FormatDate(d);
                case DateTimeOffset o: return SqlFunctions.FormatDate(o.DateTime);
                case bool b: return b ? 1L : 0L;
                case Enum e: return Convert.ToInt64(e);
                case Guid g: return g.ToString();
                // Decimals reach SQLite as doubles, so digits beyond a double's precision are
                // lost, unlike SQL Server's exact decimal.
                case decimal m: return (double)m;
                case float f: return (double)f;
                case double _: case long _: case string _: case byte[] _: return v;
                case char c: return c.ToString();
                case TimeSpan t: return t.ToString();
                case IConvertible ic when v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint || v is ulong: return Convert.ToInt64(v);
                default: return v.ToString();
            }
        }
    }
}
