// Stand-in for SQL Server: turns the tokens of one T-SQL statement into SQLite SQL, and works
// out the SQL Server type of each select item.
using System.Text;

namespace SqlServerStandIn;

sealed class SelectItem
{
    public string Name;
    public string AssignVar;
    public int From, To;
    public bool Star;
}

sealed class Translator
{
    static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        "ON", "WHERE", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "FULL", "GROUP", "ORDER", "SET", "VALUES",
        "SELECT", "HAVING", "WITH", "FROM", "AND", "OR", "NOT", "EXEC", "INSERT", "UPDATE", "DELETE",
        "DECLARE", "IF", "ELSE", "BEGIN", "END", "GRANT", "USE", "DROP", "CREATE", "ALTER", "AS"
    };
    static readonly HashSet<string> TableLead = new(StringComparer.OrdinalIgnoreCase) { "FROM", "JOIN", "INTO", "UPDATE", "TABLE", "DELETE" };

    readonly Engine _e;
    readonly List<Tok> _t;
    public readonly Dictionary<string, (string Db, string Table)> Aliases = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> UsedVars = new(StringComparer.OrdinalIgnoreCase);
    public List<SelectItem> TopItems;
    public int Limit = -1;
    public (string Db, string Table)? FirstTable;

    public Translator(Engine e, List<Tok> t) { _e = e; _t = t; }

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    public static string VarParam(string v) => "@v_" + v.TrimStart('@').ToLowerInvariant();

    int Close(int i)
    {
        int d = 0;
        for (int j = i; j < _t.Count; j++)
        {
            if (_t[j].Is("(")) d++;
            else if (_t[j].Is(")") && --d == 0) return j;
        }
        return _t.Count - 1;
    }

    /// <summary>Parts of a dotted name starting at i; next is the index after it.</summary>
    public List<string> Name(int i, out int next)
    {
        var parts = new List<string> { _t[i].Text };
        next = i + 1;
        while (next + 1 < _t.Count && _t[next].Is(".") && (_t[next + 1].IsName || _t[next + 1].Is(".")))
        {
            if (_t[next + 1].Is(".")) { parts.Add("dbo"); next++; continue; }
            parts.Add(_t[next + 1].Text);
            next += 2;
        }
        return parts;
    }

    public (string Db, string Table) ResolveTable(List<string> parts)
    {
        // The schema part of a name is dropped, so dbo.T and other.T name the same table. SQL
        // Server keeps tables of different schemas apart.
        string table = parts[^1];
        string db = parts.Count >= 3 ? _e.Database(parts[^3]) : _e.CurrentDb;
        return (db, table);
    }

    string TableSql(List<string> parts, out (string Db, string Table)? real)
    {
        real = null;
        string first = parts.Count >= 2 ? parts[^2] : "";
        var (db, table) = ResolveTable(parts);
        string qdb = Quote(db);
        // sys.tables and sys.objects give only name and type columns here. SQL Server's catalog
        // views carry many more, such as object_id and schema_id.
        if (first.Equals("sys", StringComparison.OrdinalIgnoreCase) && table.Equals("tables", StringComparison.OrdinalIgnoreCase))
            return $"(select name, 'U' as type from {qdb}.sqlite_master where type = 'table' and name not like 'sqlite%' and name <> '__objects')";
        if (first.Equals("sys", StringComparison.OrdinalIgnoreCase) && table.Equals("objects", StringComparison.OrdinalIgnoreCase))
            return $"(select name, type from {qdb}.\"__objects\" union all select name, 'U' as type from {qdb}.sqlite_master where type = 'table' and name not like 'sqlite%' and name <> '__objects')";
        // Every INFORMATION_SCHEMA view, whatever its name, gives the same list of table columns
        // with TABLE_NAME, COLUMN_NAME and DATA_TYPE. In SQL Server, each view, such as TABLES or
        // COLUMNS, has its own rows and columns.
        if (first.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
            return $"(select m.name as TABLE_NAME, p.name as COLUMN_NAME, lower(case when instr(p.type, '(') > 0 then substr(p.type, 1, instr(p.type, '(') - 1) else p.type end) as DATA_TYPE " +
                   $"from {qdb}.sqlite_master m join pragma_table_info(m.name, {Lit(db)}) p where m.type = 'table')";
        if (parts.Count == 1 && (table.Equals("inserted", StringComparison.OrdinalIgnoreCase) || table.Equals("deleted", StringComparison.OrdinalIgnoreCase)))
            return "temp." + Quote(table.ToLowerInvariant());
        real = (db, table);
        return qdb + "." + Quote(table);
    }

    public string Emit(int from, int to)
    {
        var sb = new StringBuilder();
        for (int i = from; i < to; i++)
        {
            var t = _t[i];
            var prev = i > 0 ? _t[i - 1] : null;
            switch (t.Kind)
            {
                case K.Var:
                    var up = t.Up;
                    if (up == "@@ROWCOUNT") sb.Append(_e.RowCount);
                    else if (up == "@@SERVERNAME") sb.Append(Lit(Engine.ServerName));
                    else { UsedVars.Add(t.Text); sb.Append(VarParam(t.Text)); }
                    break;
                case K.Str:
                    sb.Append(Lit(t.Text));
                    break;
                case K.Num:
                    sb.Append(t.Text);
                    break;
                case K.Op:
                    sb.Append(t.Text);
                    break;
                default:
                    if (t.Is("SELECT") && t.Kind == K.Ident)
                    {
                        i = EmitSelect(i, to, sb) - 1;
                        break;
                    }
                    if (prev != null && prev.Kind == K.Ident && TableLead.Contains(prev.Text) && !t.Is("FROM"))
                    {
                        var parts = Name(i, out int next);
                        sb.Append(TableSql(parts, out var real));
                        if (real != null) FirstTable ??= real;
                        string alias = parts[^1];
                        if (next < to && _t[next].Is("AS")) next++;
                        if (next < to && _t[next].IsName && !NotAlias.Contains(_t[next].Text))
                        {
                            alias = _t[next].Text;
                            sb.Append(' ').Append(Quote(alias));
                            next++;
                        }
                        if (real != null) Aliases[alias] = real.Value;
                        i = next - 1;
                        break;
                    }
                    if (i + 1 < to && _t[i + 1].Is("(") && t.Kind == K.Ident)
                    {
                        if (t.Is("ISNULL")) { sb.Append("ifnull"); break; }
                        if (t.Is("LEFT")) { sb.Append("tsql_left"); break; }
                        if (t.Is("CONVERT"))
                        {
                            int comma = i + 2, d = 0;
                            while (comma < to && !(d == 0 && _t[comma].Is(","))) { if (_t[comma].Is("(")) d++; if (_t[comma].Is(")")) d--; comma++; }
                            sb.Append("tsql_convert(").Append(Lit(string.Join("", _t.GetRange(i + 2, comma - i - 2).Select(x => x.Text))));
                            i = comma - 1;
                            break;
                        }
                    }
                    if (i + 2 < to && _t[i + 1].Is(".") && (_t[i + 2].IsName || _t[i + 2].Is("*")))
                    {
                        sb.Append(Quote(t.Text));
                        while (i + 2 < to && _t[i + 1].Is(".") && (_t[i + 2].IsName || _t[i + 2].Is("*")))
                        {
                            sb.Append('.').Append(_t[i + 2].Is("*") ? "*" : Quote(_t[i + 2].Text));
                            i += 2;
                        }
                        break;
                    }
                    if (t.Is("CLUSTERED") || t.Is("NONCLUSTERED")) break;
                    sb.Append(t.Kind == K.QIdent ? Quote(t.Text) : t.Text);
                    break;
            }
            sb.Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Items of the select list at i (the SELECT token), rewriting "Alias = expr" as
    /// "expr AS Alias"; returns the index after the list.
    /// </summary>
    int EmitSelect(int i, int to, StringBuilder sb)
    {
        bool top = TopItems == null;
        var items = new List<SelectItem>();
        sb.Append("SELECT ");
        int j = i + 1;
        if (j + 1 < to && _t[j].Is("TOP"))
        {
            // Only a bare number after TOP is read, and only for the outermost select list. SQL
            // Server also accepts TOP (expression), PERCENT and WITH TIES.
            if (top) Limit = int.Parse(_t[j + 1].Text);
            j += 2;
        }
        if (top) TopItems = items;
        int start = j, d = 0;
        for (; ; j++)
        {
            bool end = j >= to || (d == 0 && (_t[j].Is("FROM") || _t[j].Is("WHERE") || _t[j].Is("ORDER") || _t[j].Is("GROUP") || _t[j].Is(")")));
            if (end || (d == 0 && _t[j].Is(",")))
            {
                if (j > start) items.Add(Item(start, j));
                start = j + 1;
                if (end) break;
                continue;
            }
            if (_t[j].Is("(")) d++;
            else if (_t[j].Is(")")) d--;
            else if (_t[j].Is("CASE")) d++;
            else if (_t[j].Is("END") && d > 0) d--;
        }
        for (int n = 0; n < items.Count; n++)
        {
            var it = items[n];
            if (n > 0) sb.Append(", ");
            // An item without a name is called c plus its position, so the second item becomes c1.
            // SQL Server gives such a column an empty name.
            sb.Append(it.Star ? Emit(it.From, it.To) : Emit(it.From, it.To) + " AS " + Quote(it.Name ?? "c" + n));
        }
        sb.Append(' ');
        return j;
    }

    SelectItem Item(int a, int b)
    {
        if (b - a >= 3 && _t[a + 1].Is("="))
        {
            if (_t[a].Kind == K.Var) return new SelectItem { AssignVar = _t[a].Text, From = a + 2, To = b };
            if (_t[a].IsName) return new SelectItem { Name = _t[a].Text, From = a + 2, To = b };
        }
        if (_t[b - 1].Is("*")) return new SelectItem { Star = true, From = a, To = b };
        if (b - a >= 3 && _t[b - 2].Is("AS")) return new SelectItem { Name = _t[b - 1].Text, From = a, To = b - 2 };
        string name = _t[b - 1].IsName && (b - a == 1 || _t[b - 2].Is(".")) ? _t[b - 1].Text : null;
        return new SelectItem { Name = name, From = a, To = b };
    }

    public SqlType TypeOf(int a, int b, Scope sc)
    {
        if (b <= a) return null;
        if (_t[a].Is("(") && Close(a) == b - 1)
            return _t[a + 1].Is("SELECT") ? null : TypeOf(a + 1, b - 1, sc);
        var operands = new List<(int, int)>();
        int d = 0, s = a;
        for (int j = a; j < b; j++)
        {
            var t = _t[j];
            if (t.Is("(") || t.Is("CASE")) d++;
            else if (t.Is(")") || t.Is("END")) d--;
            else if (d == 0 && j > s && t.Kind == K.Op && "+-*/%".Contains(t.Text)) { operands.Add((s, j)); s = j + 1; }
        }
        operands.Add((s, b));
        if (operands.Count > 1)
        {
            var types = operands.Select(o => TypeOf(o.Item1, o.Item2, sc)).Where(x => x != null).ToList();
            // Arithmetic involving a decimal just keeps the largest operand scale. SQL Server
            // derives precision and scale by operator, for example adding the scales when
            // multiplying.
            if (types.Any(x => x.Kind == SqlKind.Decimal)) return new SqlType(SqlKind.Decimal, types.Max(x => x.Scale));
            return types.FirstOrDefault() ?? SqlType.Int;
        }
        var f = _t[a];
        if (b - a == 1)
        {
            switch (f.Kind)
            {
                case K.Num: return f.Text.Contains('.') ? new SqlType(SqlKind.Decimal, f.Text.Length - f.Text.IndexOf('.') - 1) : SqlType.Int;
                case K.Str: return SqlType.String;
                case K.Var:
                    if (f.Up == "@@ROWCOUNT") return SqlType.Int;
                    return sc.Vars.TryGetValue(f.Text, out var v) ? v.Type : null;
                default:
                    if (f.Is("NULL")) return null;
                    return Column(null, f.Text);
            }
        }
        if (f.IsName && _t[a + 1].Is(".") && b - a == 3) return Column(f.Text, _t[a + 2].Text);
        if (f.Is("CASE"))
        {
            int depth = 0;
            for (int j = a + 1; j < b; j++)
            {
                if (_t[j].Is("CASE")) depth++;
                else if (_t[j].Is("END")) depth--;
                else if (depth == 0 && _t[j].Is("THEN"))
                {
                    int e = j + 1, dd = 0;
                    while (e < b && !(dd == 0 && (_t[e].Is("WHEN") || _t[e].Is("ELSE") || _t[e].Is("END")))) { if (_t[e].Is("CASE")) dd++; if (_t[e].Is("END")) dd--; e++; }
                    return TypeOf(j + 1, e, sc);
                }
            }
            return null;
        }
        if (f.Kind == K.Ident && _t[a + 1].Is("("))
        {
            int close = Close(a + 1);
            var args = new List<(int, int)>();
            int dd = 0, st = a + 2;
            for (int j = a + 2; j < close; j++)
            {
                if (_t[j].Is("(")) dd++;
                else if (_t[j].Is(")")) dd--;
                else if (dd == 0 && _t[j].Is(",")) { args.Add((st, j)); st = j + 1; }
            }
            args.Add((st, close));
            switch (f.Up)
            {
                case "ISNULL": case "COALESCE":
                    foreach (var arg in args)
                    {
                        var ty = TypeOf(arg.Item1, arg.Item2, sc);
                        if (ty != null) return ty;
                    }
                    return null;
                case "COUNT": return SqlType.Int;
                case "MAX": return TypeOf(args[0].Item1, args[0].Item2, sc);
                // Any other function, such as SUM or LEN, is typed as a string here. SQL Server
                // gives each built-in function its own result type.
                default: return SqlType.String;
            }
        }
        return null;
    }

    SqlType Column(string alias, string column)
    {
        foreach (var kv in Aliases)
        {
            if (alias != null && !kv.Key.Equals(alias, StringComparison.OrdinalIgnoreCase)) continue;
            var ty = _e.ColumnType(kv.Value.Db, kv.Value.Table, column);
            if (ty != null) return ty;
        }
        return null;
    }
}
