// Part of the SQL Server stand-in: runs the T-SQL the project sends on SQLite. Control flow (IF/ELSE,
// BEGIN/END, EXEC of stored procedures, DECLARE/SET of variables) runs here; each other statement is
// rewritten to SQLite (TOP, N'', GETDATE, ISNULL, DATEDIFF, CONVERT, string '+', dbo.) and run there.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

/// <summary>
/// Runs T-SQL batches on a SQLite file. TSqlEngine first tokenizes a batch and parses it into
/// blocks, IF branches and plain statements. It works out IF conditions, DECLARE and SET values and
/// EXEC calls itself, and rewrites every other statement to SQLite with helper functions registered
/// on the connection. Each statement's rows come back as a TSqlResult whose TSqlColumn types come
/// from the declared column types, or from the values where there are none. Procedure sources are
/// saved in a __procedures table and reloaded when an engine opens the file, and one lock makes
/// Execute calls run one at a time.
/// </summary>
public class TSqlColumn
{
    public string Name;
    public string Type;
    public int Size;
}

public class TSqlResult
{
    public List<TSqlColumn> Columns;
    public List<object[]> Rows;
    public long RowsAffected;
}

enum TokKind { Word, Ident, Str, Num, Var, Sym, Raw }

class Tok
{
    public TokKind Kind;
    public string Text;
    public int Start;
    public int End;

    public bool Is(string word)
    {
        return Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsSym(string symbol)
    {
        return Kind == TokKind.Sym && Text == symbol;
    }
}

abstract class Stmt
{
}

class BlockStmt : Stmt
{
    public List<Stmt> Body;
}

class IfStmt : Stmt
{
    public List<Tok> Condition;
    public Stmt Then;
    public Stmt Else;
}

class SimpleStmt : Stmt
{
    public List<Tok> Toks;
}

class Procedure
{
    public List<string> Names = new List<string>();
    public List<object> Defaults = new List<object>();
    public List<bool> HasDefault = new List<bool>();
    public string Body;
}

public class TSqlEngine
{
    static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "CREATE", "DECLARE",
        "SET", "RETURN", "DROP", "ALTER", "TRUNCATE", "PRINT", "WHILE"
    };

    static readonly HashSet<string> NotOperands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "AS", "ON", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS",
        "GROUP", "ORDER", "BY", "HAVING", "UNION", "ALL", "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE", "WHEN",
        "THEN", "ELSE", "END", "IS", "IN", "EXISTS", "LIKE", "BETWEEN", "DISTINCT", "TOP", "LIMIT", "ASC", "DESC", "OVER",
        "PARTITION", "COLLATE", "ESCAPE"
    };

    static readonly HashSet<string> SelectListEnds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "FROM", "INTO", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT"
    };

    readonly SqliteConnection db;
    readonly object gate = new object();
    readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

    public TSqlEngine(string file)
    {
        db = new SqliteConnection("Data Source=" + file);
        db.Open();
        db.CreateFunction("tsql_plus", (object a, object b) => Plus(a, b));
        db.CreateFunction("tsql_datediff", (string unit, object a, object b) => DateDiff(unit, a, b));
        db.CreateFunction("tsql_convert", (string type, object value) => Convert(type, value));
        // The style argument is dropped, so CONVERT with a style gives the same text as without
        // one, unlike SQL Server, where the style picks the date or number format.
        db.CreateFunction("tsql_convert", (string type, object value, object style) => Convert(type, value));
        Sqlite("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY, source TEXT)", null);
        using (var command = new SqliteCommand("SELECT source FROM __procedures", db))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                DefineProcedure(reader.GetString(0), false);
            }
        }
    }

    public void RunScript(string script)
    {
        foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            Execute(batch, new Dictionary<string, object>(), new List<TSqlResult>());
        }
    }

    public void Execute(string sql, Dictionary<string, object> variables, List<TSqlResult> results)
    {
        lock (gate)
        {
            List<Tok> toks = Tokenize(sql);
            if (toks.Count > 1 && (toks[0].Is("CREATE") || toks[0].Is("ALTER")) && (toks[1].Is("PROCEDURE") || toks[1].Is("PROC")))
            {
                DefineProcedure(sql, true);
                return;
            }
            int i = 0;
            foreach (Stmt statement in ParseList(toks, ref i, false))
            {
                Run(statement, variables, results);
            }
        }
    }

    // ---- parsing ----

    static List<Tok> Tokenize(string s)
    {
        var toks = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = close < 0 ? s.Length : close + 2;
                continue;
            }
            var tok = new Tok { Start = start };
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
            {
                i = c == '\'' ? i + 1 : i + 2;
                var text = new StringBuilder();
                while (i < s.Length)
                {
                    if (s[i] == '\'')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '\'')
                        {
                            text.Append('\'');
                            i += 2;
                            continue;
                        }
                        break;
                    }
                    text.Append(s[i++]);
                }
                if (i >= s.Length)
                {
                    throw new Exception("Unclosed quotation mark after the character string '" + text + "'.");
                }
                i++;
                tok.Kind = TokKind.Str;
                tok.Text = text.ToString();
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var text = new StringBuilder();
                i++;
                while (i < s.Length && !(s[i] == close && !(i + 1 < s.Length && s[i + 1] == close)))
                {
                    if (s[i] == close) i++;
                    text.Append(s[i++]);
                }
                i++;
                tok.Kind = TokKind.Ident;
                tok.Text = text.ToString();
            }
            else if (c == '@' && i + 1 < s.Length && s[i + 1] != '@')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                tok.Kind = TokKind.Var;
                tok.Text = s.Substring(start + 1, i - start - 1).ToLowerInvariant();
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                tok.Kind = TokKind.Num;
                tok.Text = s.Substring(start, i - start);
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                tok.Kind = TokKind.Word;
                tok.Text = s.Substring(start, i - start);
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                i += two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "||" ? 2 : 1;
                tok.Kind = TokKind.Sym;
                tok.Text = s.Substring(start, i - start);
            }
            tok.End = i;
            toks.Add(tok);
        }
        return toks;
    }

    static int Match(List<Tok> toks, int open)
    {
        int depth = 0;
        for (int i = open; i < toks.Count; i++)
        {
            if (toks[i].IsSym("(")) depth++;
            else if (toks[i].IsSym(")") && --depth == 0) return i;
        }
        throw new Exception("Incorrect syntax: missing ')'.");
    }

    // The index of the next ',' outside parentheses from i, or end when there is none before it.
    static int NextComma(List<Tok> toks, int i, int end)
    {
        for (int depth = 0; i < end && !(depth == 0 && toks[i].IsSym(",")); i++)
        {
            if (toks[i].IsSym("(")) depth++;
            else if (toks[i].IsSym(")")) depth--;
        }
        return i;
    }

    // Passes over a "dbo." schema prefix at i.
    static int SkipSchema(List<Tok> toks, int i)
    {
        return i + 1 < toks.Count && toks[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && toks[i + 1].IsSym(".") ? i + 2 : i;
    }

    static List<Stmt> ParseList(List<Tok> toks, ref int i, bool inBlock)
    {
        var list = new List<Stmt>();
        while (i < toks.Count)
        {
            if (toks[i].IsSym(";"))
            {
                i++;
                continue;
            }
            if (inBlock && toks[i].Is("END"))
            {
                return list;
            }
            list.Add(ParseStatement(toks, ref i));
        }
        if (inBlock)
        {
            throw new Exception("Incorrect syntax: BEGIN without END.");
        }
        return list;
    }

    static Stmt ParseStatement(List<Tok> toks, ref int i)
    {
        Tok first = toks[i];
        if (first.Is("BEGIN") && !(i + 1 < toks.Count && (toks[i + 1].Is("TRAN") || toks[i + 1].Is("TRANSACTION"))))
        {
            i++;
            var block = new BlockStmt { Body = ParseList(toks, ref i, true) };
            i++;
            return block;
        }
        if (first.Is("IF"))
        {
            int start = ++i, depth = 0;
            while (i < toks.Count && !(depth == 0 && i > start && toks[i].Kind == TokKind.Word && StatementStarts.Contains(toks[i].Text)))
            {
                if (toks[i].IsSym("(")) depth++;
                else if (toks[i].IsSym(")")) depth--;
                i++;
            }
            var statement = new IfStmt { Condition = toks.GetRange(start, i - start) };
            statement.Then = ParseStatement(toks, ref i);
            if (i + 1 < toks.Count && toks[i].IsSym(";") && toks[i + 1].Is("ELSE")) i++;
            if (i < toks.Count && toks[i].Is("ELSE"))
            {
                i++;
                statement.Else = ParseStatement(toks, ref i);
            }
            return statement;
        }
        int from = i++;
        int parens = 0, cases = 0;
        bool seenValues = false, seenSelect = first.Is("SELECT");
        while (i < toks.Count)
        {
            Tok t = toks[i];
            if (t.IsSym("(")) parens++;
            else if (t.IsSym(")")) parens--;
            else if (parens == 0)
            {
                if (t.IsSym(";")) break;
                if (t.Is("CASE")) cases++;
                else if (t.Is("END"))
                {
                    if (cases == 0) break;
                    cases--;
                }
                else if (cases == 0)
                {
                    if (t.Is("ELSE")) break;
                    if (t.Is("VALUES")) seenValues = true;
                    if (t.Kind == TokKind.Word && StatementStarts.Contains(t.Text))
                    {
                        Tok previous = toks[i - 1];
                        bool belongs = t.Is("SELECT")
                            ? (first.Is("INSERT") && !seenValues && !seenSelect) || previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT")
                            : t.Is("SET") && first.Is("UPDATE");
                        seenSelect |= t.Is("SELECT");
                        if (!belongs) break;
                    }
                }
            }
            i++;
        }
        return new SimpleStmt { Toks = toks.GetRange(from, i - from) };
    }

    // ---- running ----

    void Run(Stmt statement, Dictionary<string, object> variables, List<TSqlResult> results)
    {
        if (statement is BlockStmt block)
        {
            foreach (Stmt inner in block.Body) Run(inner, variables, results);
            return;
        }
        if (statement is IfStmt branch)
        {
            var used = new HashSet<string>();
            string condition = "SELECT CASE WHEN " + Translate(branch.Condition, used) + " THEN 1 ELSE 0 END";
            if (System.Convert.ToInt64(Scalar(condition, used, variables)) == 1) Run(branch.Then, variables, results);
            else if (branch.Else != null) Run(branch.Else, variables, results);
            return;
        }
        List<Tok> toks = ((SimpleStmt)statement).Toks;
        Tok first = toks[0];
        if (first.Is("EXEC") || first.Is("EXECUTE"))
        {
            RunProcedure(toks, variables, results);
        }
        else if (first.Is("DECLARE"))
        {
            int i = 1;
            while (i < toks.Count && toks[i].Kind == TokKind.Var)
            {
                string name = toks[i].Text;
                int start = ++i;
                i = NextComma(toks, i, toks.Count);
                int equals = toks.FindIndex(start, i - start, t => t.IsSym("="));
                // The value is kept as SQLite returned it and the declared type is ignored, unlike
                // SQL Server, which converts to the variable's type: DECLARE @n int = 2.7 holds 2
                // there but 2.7 here.
                variables[name] = equals < 0 ? null : Evaluate(toks.GetRange(equals + 1, i - equals - 1), variables);
                i++;
            }
        }
        else if (first.Is("SET"))
        {
            if (toks.Count > 2 && toks[1].Kind == TokKind.Var && toks[2].IsSym("="))
            {
                variables[toks[1].Text] = Evaluate(toks.GetRange(3, toks.Count - 3), variables);
            }
        }
        else
        {
            // WHILE, PRINT and RETURN statements also land in this branch and go to SQLite as
            // rewritten text, so none of them runs as a loop, a message or an early exit the way
            // SQL Server runs them.
            var used = new HashSet<string>();
            string sql = first.Is("CREATE") && toks.Count > 1 && toks[1].Is("TABLE") ? CreateTable(toks, used) : Translate(toks, used);
            results.Add(Sqlite(sql, Bind(used, variables)));
        }
    }

    object Evaluate(List<Tok> expression, Dictionary<string, object> variables)
    {
        var used = new HashSet<string>();
        return Scalar("SELECT " + Translate(expression, used), used, variables);
    }

    object Scalar(string sql, HashSet<string> used, Dictionary<string, object> variables)
    {
        TSqlResult result = Sqlite(sql, Bind(used, variables));
        return result.Rows.Count == 0 ? null : result.Rows[0][0];
    }

    static Dictionary<string, object> Bind(HashSet<string> used, Dictionary<string, object> variables)
    {
        var bound = new Dictionary<string, object>();
        foreach (string name in used)
        {
            if (!variables.TryGetValue(name, out object value))
            {
                throw new Exception("Must declare the scalar variable \"@" + name + "\".");
            }
            bound[name] = value;
        }
        return bound;
    }

    TSqlResult Sqlite(string sql, Dictionary<string, object> parameters)
    {
        using (var command = new SqliteCommand(sql, db))
        {
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    object value = parameter.Value;
                    if (value is DateTime time) value = time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    if (value is bool flag) value = flag ? 1 : 0;
                    command.Parameters.AddWithValue("@" + parameter.Key, value ?? DBNull.Value);
                }
            }
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    return new TSqlResult { RowsAffected = Math.Max(0, reader.RecordsAffected) };
                }
                var declared = new string[reader.FieldCount];
                var result = new TSqlResult { Columns = new List<TSqlColumn>(), Rows = new List<object[]>() };
                System.Data.DataTable schema = reader.GetSchemaTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    declared[i] = DeclaredType(schema.Rows[i]);
                }
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    result.Rows.Add(row);
                }
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var column = new TSqlColumn { Name = reader.GetName(i), Type = declared[i], Size = 4 };
                    if (column.Type == null)
                    {
                        object sample = result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                        column.Type = sample is long ? "int" : sample is double ? "float" : "nvarchar";
                    }
                    foreach (object[] row in result.Rows)
                    {
                        row[i] = Shape(row[i], column.Type);
                        if (row[i] is long number && (number > int.MaxValue || number < int.MinValue)) column.Size = 8;
                    }
                    result.Columns.Add(column);
                }
                return result;
            }
        }
    }

    // A column's declared type decides its TDS type; expressions (no declared type) go by their values.
    static string DeclaredType(System.Data.DataRow column)
    {
        string name = column["DataTypeName"] as string;
        if (string.IsNullOrEmpty(name) || column["BaseColumnName"] is DBNull) return null;
        name = name.ToUpperInvariant();
        if (name.Contains("INT")) return "int";
        if (name.Contains("BIT")) return "bit";
        if (name.Contains("DATE") || name.Contains("TIME")) return "datetime";
        // DECIMAL, NUMERIC and MONEY columns come back as double, so exact decimal values can pick
        // up binary rounding, unlike SQL Server, which returns them as exact decimals.
        if (name.Contains("DEC") || name.Contains("NUMERIC") || name.Contains("FLOAT") || name.Contains("REAL") || name.Contains("MONEY")) return "float";
        return "nvarchar";
    }

    static object Shape(object value, string type)
    {
        if (value == null) return null;
        switch (type)
        {
            case "int":
                if (value is long) return value;
                if (value is double d) return (long)d;
                return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? (object)n : null;
            case "bit":
                return value is long l ? l != 0 : value is double f ? f != 0 : (object)ToBit(value.ToString());
            case "float":
                return value is long i ? (double)i : value is double ? value : double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? (object)x : null;
            case "datetime":
                return ToDate(value);
            default:
                return Text(value);
        }
    }

    // ---- procedures ----

    void DefineProcedure(string source, bool store)
    {
        List<Tok> toks = Tokenize(source);
        int i = SkipSchema(toks, 2);
        string name = toks[i++].Text;
        var procedure = new Procedure();
        int depth = 0;
        for (; i < toks.Count && !(depth == 0 && toks[i].Is("AS")); i++)
        {
            if (toks[i].IsSym("(")) depth++;
            else if (toks[i].IsSym(")")) depth--;
            else if (toks[i].Kind == TokKind.Var)
            {
                procedure.Names.Add(toks[i].Text);
                procedure.Defaults.Add(null);
                procedure.HasDefault.Add(false);
            }
            else if (toks[i].IsSym("=") && procedure.Names.Count > 0)
            {
                procedure.Defaults[procedure.Defaults.Count - 1] = Literal(toks[++i], null);
                procedure.HasDefault[procedure.HasDefault.Count - 1] = true;
            }
        }
        if (i >= toks.Count)
        {
            throw new Exception("Incorrect syntax: CREATE PROCEDURE " + name + " has no AS.");
        }
        procedure.Body = source.Substring(toks[i].End);
        procedures[name] = procedure;
        if (store)
        {
            Sqlite("INSERT OR REPLACE INTO __procedures (name, source) VALUES (@name, @source)", new Dictionary<string, object> { { "name", name }, { "source", source } });
        }
    }

    void RunProcedure(List<Tok> toks, Dictionary<string, object> variables, List<TSqlResult> results)
    {
        int i = SkipSchema(toks, 1);
        string name = toks[i++].Text;
        if (!procedures.TryGetValue(name, out Procedure procedure))
        {
            throw new Exception("Could not find stored procedure '" + name + "'.");
        }
        var scope = new Dictionary<string, object>();
        int position = 0;
        while (i < toks.Count)
        {
            string parameter = null;
            if (toks[i].Kind == TokKind.Var && i + 1 < toks.Count && toks[i + 1].IsSym("="))
            {
                parameter = toks[i].Text;
                i += 2;
            }
            bool negative = toks[i].IsSym("-");
            if (negative) i++;
            object value = Literal(toks[i++], variables);
            if (negative) value = value is long n ? -n : -(double)value;
            parameter = parameter ?? (position < procedure.Names.Count ? procedure.Names[position] : null);
            if (parameter == null || !procedure.Names.Contains(parameter))
            {
                throw new Exception("Procedure or function " + name + " has too many arguments specified.");
            }
            scope[parameter] = value;
            position++;
            if (i < toks.Count && toks[i].IsSym(",")) i++;
        }
        for (int p = 0; p < procedure.Names.Count; p++)
        {
            if (!scope.ContainsKey(procedure.Names[p]))
            {
                if (!procedure.HasDefault[p])
                {
                    throw new Exception("Procedure or function '" + name + "' expects parameter '@" + procedure.Names[p] + "', which was not supplied.");
                }
                scope[procedure.Names[p]] = procedure.Defaults[p];
            }
        }
        List<Tok> body = Tokenize(procedure.Body);
        int at = 0;
        foreach (Stmt statement in ParseList(body, ref at, false))
        {
            Run(statement, scope, results);
        }
    }

    static object Literal(Tok tok, Dictionary<string, object> variables)
    {
        switch (tok.Kind)
        {
            case TokKind.Str:
                return tok.Text;
            case TokKind.Num:
                return tok.Text.Contains('.') ? double.Parse(tok.Text, CultureInfo.InvariantCulture) : (object)long.Parse(tok.Text, CultureInfo.InvariantCulture);
            case TokKind.Var:
                if (variables == null || !variables.TryGetValue(tok.Text, out object value))
                {
                    throw new Exception("Must declare the scalar variable \"@" + tok.Text + "\".");
                }
                return value;
            default:
                return tok.Is("NULL") ? null : tok.Text;
        }
    }

    // ---- rewriting to SQLite ----

    static string CreateTable(List<Tok> toks, HashSet<string> used)
    {
        int open = toks.FindIndex(t => t.IsSym("("));
        int close = Match(toks, open);
        var output = toks.GetRange(0, open + 1);
        int i = open + 1;
        while (i < close)
        {
            int end = NextComma(toks, i, close);
            List<Tok> column = toks.GetRange(i, end - i);
            if (column.Count > 1 && !column[0].Is("PRIMARY") && !column[0].Is("CONSTRAINT") && !column[0].Is("UNIQUE") && !column[0].Is("FOREIGN"))
            {
                int identity = column.FindIndex(t => t.Is("IDENTITY"));
                string type = column[1].Text.ToUpperInvariant();
                int rest = 2;
                string size = "";
                if (rest < column.Count && column[rest].IsSym("("))
                {
                    int sizeEnd = Match(column, rest);
                    if (!column[rest + 1].Is("MAX")) size = "(" + string.Join(",", column.GetRange(rest + 1, sizeEnd - rest - 1).Where(t => t.Kind == TokKind.Num).Select(t => t.Text)) + ")";
                    rest = sizeEnd + 1;
                }
                var definition = new StringBuilder(Render(column, 0, 1) + " ");
                if (identity >= 0)
                {
                    definition.Append("INTEGER PRIMARY KEY AUTOINCREMENT");
                    rest = column.Count;
                }
                else
                {
                    definition.Append(type + size);
                    if (type.Contains("CHAR") || type.Contains("TEXT")) definition.Append(" COLLATE NOCASE");
                }
                output.Add(new Tok { Kind = TokKind.Raw, Text = definition + " " + Render(column, rest, column.Count) });
            }
            else
            {
                output.AddRange(column);
            }
            if (end < close) output.Add(toks[end]);
            i = end + 1;
        }
        output.AddRange(toks.GetRange(close, toks.Count - close));
        return Translate(output, used);
    }

    static Tok Raw(string text)
    {
        return new Tok { Kind = TokKind.Raw, Text = text };
    }

    static string Translate(List<Tok> toks, HashSet<string> used)
    {
        var output = new List<Tok>();
        var limits = new Dictionary<int, string>();
        int depth = 0;
        for (int i = 0; i < toks.Count; i++)
        {
            Tok t = toks[i];
            bool call = t.Kind == TokKind.Word && i + 1 < toks.Count && toks[i + 1].IsSym("(");
            string word = t.Kind == TokKind.Word ? t.Text.ToUpperInvariant() : "";
            if (word == "DBO" && i + 1 < toks.Count && toks[i + 1].IsSym("."))
            {
                i++;
            }
            else if (t.IsSym("("))
            {
                depth++;
                output.Add(t);
            }
            else if (t.IsSym(")"))
            {
                if (limits.Remove(depth, out string limit)) output.Add(Raw("LIMIT " + limit));
                depth--;
                output.Add(t);
            }
            else if (word == "TOP" && i > 0 && (toks[i - 1].Is("SELECT") || toks[i - 1].Is("DISTINCT")))
            {
                bool parenthesized = toks[i + 1].IsSym("(");
                limits[depth] = parenthesized ? toks[i + 2].Text : toks[i + 1].Text;
                i += parenthesized ? 3 : 1;
            }
            else if (call && (word == "GETDATE" || word == "GETUTCDATE" || word == "SCOPE_IDENTITY"))
            {
                // SQLite's datetime() gives whole seconds, so GETDATE and GETUTCDATE lose the
                // fractional seconds that SQL Server returns.
                output.Add(Raw(word == "GETDATE" ? "datetime('now','localtime')" : word == "GETUTCDATE" ? "datetime('now')" : "last_insert_rowid()"));
                i = Match(toks, i + 1);
            }
            else if (call && (word == "ISNULL" || word == "LEN"))
            {
                // SQLite's length counts trailing spaces and SQL Server's LEN leaves them out, so
                // LEN('ab  ') is 4 here but 2 in SQL Server.
                output.Add(Raw(word == "ISNULL" ? "IFNULL" : "length"));
            }
            else if (call && (word == "DATEDIFF" || word == "CONVERT"))
            {
                int comma = NextComma(toks, i + 2, toks.Count);
                string argument = string.Concat(toks.GetRange(i + 2, comma - i - 2).Select(x => x.Text)).ToLowerInvariant();
                output.Add(Raw(word == "DATEDIFF" ? "tsql_datediff" : "tsql_convert"));
                output.Add(toks[i + 1]);
                output.Add(new Tok { Kind = TokKind.Str, Text = argument });
                output.Add(toks[comma]);
                depth++;
                i = comma;
            }
            else
            {
                if (t.Kind == TokKind.Var) used.Add(t.Text);
                output.Add(t);
            }
        }
        if (limits.Remove(0, out string outer)) output.Add(Raw("LIMIT " + outer));
        output = NameColumns(output);
        return Render(output, 0, output.Count);
    }

    // SQL Server names a selected column as the query writes it (os.pid is "pid"); SQLite would name it as
    // its table declares it, so such columns get that name as an alias.
    static List<Tok> NameColumns(List<Tok> toks)
    {
        for (int i = 0; i < toks.Count; i++)
        {
            if (!toks[i].Is("SELECT")) continue;
            int start = i + 1, depth = 0;
            for (int k = start; k <= toks.Count; k++)
            {
                bool atEnd = k == toks.Count || (depth == 0 && (toks[k].IsSym(")") || (toks[k].Kind == TokKind.Raw && toks[k].Text.StartsWith("LIMIT ")) || (toks[k].Kind == TokKind.Word && SelectListEnds.Contains(toks[k].Text))));
                if (atEnd || (depth == 0 && toks[k].IsSym(",")))
                {
                    int length = k - start;
                    bool reference = length % 2 == 1 && Enumerable.Range(start, length).All(j => (j - start) % 2 == 1 ? toks[j].IsSym(".") : toks[j].Kind == TokKind.Ident || (toks[j].Kind == TokKind.Word && !NotOperands.Contains(toks[j].Text) && !toks[j].Is("NULL")));
                    if (reference && length > 0)
                    {
                        toks.Insert(k, Raw("AS \"" + toks[k - 1].Text.Replace("\"", "\"\"") + "\""));
                        k++;
                    }
                    if (atEnd) break;
                    start = k + 1;
                }
                else if (toks[k].IsSym("(")) depth++;
                else if (toks[k].IsSym(")")) depth--;
            }
        }
        return toks;
    }

    // Writes the tokens as SQLite text; a run of terms joined by '+' becomes tsql_plus(...) calls, which add
    // numbers and join strings as T-SQL does.
    static string Render(List<Tok> toks, int from, int to)
    {
        var text = new StringBuilder();
        int i = from;
        while (i < to)
        {
            var terms = new List<(int Start, int End)>();
            var operators = new List<string>();
            int end = i;
            if (Term(toks, i, to, out end))
            {
                terms.Add((i, end));
                while (end < to && (toks[end].IsSym("+") || toks[end].IsSym("-")) && Term(toks, end + 1, to, out int next))
                {
                    operators.Add(toks[end].Text);
                    terms.Add((end + 1, next));
                    end = next;
                }
            }
            if (operators.Contains("+"))
            {
                string sum = Render(toks, terms[0].Start, terms[0].End);
                for (int k = 0; k < operators.Count; k++)
                {
                    string term = Render(toks, terms[k + 1].Start, terms[k + 1].End);
                    sum = operators[k] == "+" ? "tsql_plus(" + sum + "," + term + ")" : "(" + sum + ")-(" + term + ")";
                }
                text.Append(sum).Append(' ');
                i = end;
                continue;
            }
            Tok t = toks[i];
            if (t.IsSym("("))
            {
                int close = Match(toks, i);
                text.Append('(').Append(Render(toks, i + 1, close)).Append(") ");
                i = close + 1;
                continue;
            }
            switch (t.Kind)
            {
                case TokKind.Str: text.Append('\'').Append(t.Text.Replace("'", "''")).Append('\''); break;
                case TokKind.Ident: text.Append('"').Append(t.Text.Replace("\"", "\"\"")).Append('"'); break;
                case TokKind.Var: text.Append('@').Append(t.Text); break;
                default: text.Append(t.Text); break;
            }
            text.Append(' ');
            i++;
        }
        return text.ToString();
    }

    static bool Term(List<Tok> toks, int i, int to, out int end)
    {
        if (!Primary(toks, i, to, out end)) return false;
        while (end + 1 < to && (toks[end].IsSym("*") || toks[end].IsSym("/") || toks[end].IsSym("%")) && Primary(toks, end + 1, to, out int next))
        {
            end = next;
        }
        return true;
    }

    static bool Primary(List<Tok> toks, int i, int to, out int end)
    {
        end = i;
        if (i >= to) return false;
        Tok t = toks[i];
        if (t.IsSym("+") || t.IsSym("-")) return Primary(toks, i + 1, to, out end);
        if (t.IsSym("("))
        {
            end = Match(toks, i) + 1;
            return end <= to;
        }
        if (t.Is("CASE"))
        {
            int depth = 0;
            for (int k = i; k < to; k++)
            {
                if (toks[k].Is("CASE")) depth++;
                else if (toks[k].Is("END") && --depth == 0)
                {
                    end = k + 1;
                    return true;
                }
            }
            return false;
        }
        if (t.Kind == TokKind.Sym || (t.Kind == TokKind.Word && NotOperands.Contains(t.Text))) return false;
        end = i + 1;
        if ((t.Kind == TokKind.Word || t.Kind == TokKind.Raw) && end < to && toks[end].IsSym("("))
        {
            end = Match(toks, end) + 1;
        }
        while (end + 1 < to && toks[end].IsSym(".") && (toks[end + 1].Kind == TokKind.Word || toks[end + 1].Kind == TokKind.Ident || toks[end + 1].IsSym("*")))
        {
            end += 2;
        }
        return end <= to;
    }

    // ---- T-SQL functions ----

    static object Plus(object a, object b)
    {
        if (a == null || a is DBNull || b == null || b is DBNull) return null;
        if (a is string && b is string) return (string)a + (string)b;
        if (a is long x && b is long y) return x + y;
        // A string mixed with a number is parsed as a double, so '1.5' + 1 gives 2.5 here, while
        // SQL Server converts the string to int and fails.
        return Number(a) + Number(b);
    }

    static double Number(object value)
    {
        if (value is string s)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                throw new Exception("Conversion failed when converting the varchar value '" + s + "' to data type int.");
            }
            return d;
        }
        return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    static object DateDiff(string unit, object a, object b)
    {
        DateTime? start = ToDate(a), end = ToDate(b);
        if (start == null || end == null) return null;
        DateTime x = start.Value, y = end.Value;
        switch (unit)
        {
            case "s": case "ss": case "second": return (long)(Truncate(y, TimeSpan.TicksPerSecond) - Truncate(x, TimeSpan.TicksPerSecond)).TotalSeconds;
            case "mi": case "n": case "minute": return (long)(Truncate(y, TimeSpan.TicksPerMinute) - Truncate(x, TimeSpan.TicksPerMinute)).TotalMinutes;
            case "hh": case "hour": return (long)(Truncate(y, TimeSpan.TicksPerHour) - Truncate(x, TimeSpan.TicksPerHour)).TotalHours;
            case "d": case "dd": case "day": return (long)(y.Date - x.Date).TotalDays;
            case "m": case "mm": case "month": return (long)((y.Year - x.Year) * 12 + y.Month - x.Month);
            case "yy": case "yyyy": case "year": return (long)(y.Year - x.Year);
            // Only second, minute, hour, day, month and year units are known here; week, quarter,
            // millisecond and the other units SQL Server accepts throw instead.
            default: throw new Exception("'" + unit + "' is not a recognized datediff option.");
        }
    }

    static DateTime Truncate(DateTime time, long ticks)
    {
        return new DateTime(time.Ticks - time.Ticks % ticks);
    }

    static object Convert(string type, object value)
    {
        if (value == null || value is DBNull) return null;
        string name = type.Split('(')[0];
        switch (name)
        {
            case "int": case "bigint": case "smallint": case "tinyint":
                if (value is long) return value;
                if (value is double d) return (long)d;
                if (long.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) return n;
                throw new Exception("Conversion failed when converting the varchar value '" + value + "' to data type int.");
            case "bit":
                return value is string s ? (ToBit(s) ? 1L : 0L) : Number(value) != 0 ? 1L : 0L;
            case "date":
                return ToDate(value)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            case "datetime":
                // The text stops at whole seconds, so milliseconds that SQL Server's datetime
                // keeps are dropped.
                return ToDate(value)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            case "float": case "decimal": case "numeric": case "real": case "money":
                return Number(value);
            case "varchar": case "nvarchar": case "char": case "nchar":
                string text = Text(value);
                Match size = Regex.Match(type, @"\((\d+)\)");
                // A type with no length keeps the whole text, while SQL Server's CONVERT to
                // varchar or nvarchar with no length cuts it to 30 characters.
                return size.Success && text.Length > int.Parse(size.Groups[1].Value) ? text.Substring(0, int.Parse(size.Groups[1].Value)) : text;
            default:
                return value;
        }
    }

    static bool ToBit(string value)
    {
        value = value.Trim();
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1") return true;
        if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0") return false;
        throw new Exception("Conversion failed when converting the varchar value '" + value + "' to data type bit.");
    }

    static DateTime? ToDate(object value)
    {
        if (value is DateTime time) return time;
        return value is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : (DateTime?)null;
    }

    static string Text(object value)
    {
        return value is double d ? d.ToString("0.############", CultureInfo.InvariantCulture) : System.Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
