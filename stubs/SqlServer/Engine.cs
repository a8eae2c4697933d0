// Stand-in for SQL Server: runs T-SQL batches, procedures and triggers for one connection, keeping
// each database in a SQLite file (<data folder>/<name>.db), attached under its own name.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class TsqlException : Exception
{
    public int Number;
    public TsqlException(int number, string message) : base(message) { Number = number; }
}

sealed class Scope
{
    public readonly Dictionary<string, (SqlType Type, object Value)> Vars = new(StringComparer.OrdinalIgnoreCase);
}

sealed class ResultSet
{
    public List<(string Name, SqlType Type)> Columns = new();
    public List<object[]> Rows = new();
}

interface IResults
{
    void Rows(ResultSet r);
    void Done(long count);
    void DatabaseChanged(string newDb, string oldDb);
}

sealed class Engine : IDisposable
{
    public const string ServerName = "MEEPSQL";
    static readonly object FileLock = new();

    readonly string _dir;
    readonly SqliteConnection _db;
    readonly Dictionary<string, string> _attached = new(StringComparer.OrdinalIgnoreCase);
    public readonly string LoginDb;
    public string CurrentDb;
    public long RowCount;
    public IResults Out;

    public Engine(string dataDir, string loginDb)
    {
        _dir = dataDir;
        _db = new SqliteConnection("Data Source=:memory:");
        _db.Open();
        _db.CreateCollation("TSQL", (x, y) => string.Compare(x.TrimEnd(), y.TrimEnd(), StringComparison.OrdinalIgnoreCase));
        // getdate() returns the local time as text in yyyy-MM-dd HH:mm:ss.fff form, unlike SQL
        // Server's GETDATE, which returns a datetime value.
        _db.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        // The third argument, CONVERT's style, is dropped, and the target type only picks the
        // direction. So every CONVERT is treated as a style-101 date conversion, unlike SQL
        // Server, which honours the style and also converts between other types.
        _db.CreateFunction<string, object, long, object>("tsql_convert", (t, v, s) => Convert(t, v));
        _db.CreateFunction<string, long, string>("tsql_left", (s, n) => s == null ? null : s.Substring(0, (int)Math.Min(n, s.Length)));
        Attach("master");
        // A login database that does not exist fails here with error 911, where SQL Server refuses
        // the login with error 4060.
        LoginDb = CurrentDb = Database(string.IsNullOrWhiteSpace(loginDb) ? "master" : loginDb);
    }

    public void Dispose() => _db.Dispose();

    public void Reset() => CurrentDb = LoginDb;

    /// <summary>
    /// CONVERT between datetime and text in style 101 (mm/dd/yyyy), the only one that the
    /// program uses.
    /// </summary>
    static object Convert(string type, object v)
    {
        if (v == null || v is DBNull) return null;
        var inv = CultureInfo.InvariantCulture;
        if (SqlType.Parse(type).IsText) return DateTime.Parse((string)v, inv).ToString("MM/dd/yyyy", inv);
        return DateTime.ParseExact(((string)v).Trim(), "MM/dd/yyyy", inv).ToString("yyyy-MM-dd HH:mm:ss.fff", inv);
    }

    void Attach(string name)
    {
        lock (FileLock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = $"ATTACH DATABASE @f AS {Translator.Quote(name)}";
            cmd.Parameters.AddWithValue("@f", Path.Combine(_dir, name + ".db"));
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            cmd.CommandText = $"PRAGMA {Translator.Quote(name)}.journal_mode = WAL; PRAGMA {Translator.Quote(name)}.busy_timeout = 10000; " +
                              $"create table if not exists {Translator.Quote(name)}.\"__objects\" (name text primary key collate nocase, type text, parent text collate nocase, events text, params text, body text)";
            cmd.ExecuteNonQuery();
        }
        _attached[name] = name;
    }

    /// <summary>The canonical name of an existing database.</summary>
    public string Database(string name)
    {
        if (_attached.TryGetValue(name, out var canonical)) return canonical;
        var file = Directory.GetFiles(_dir, "*.db").Select(Path.GetFileNameWithoutExtension).FirstOrDefault(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (file == null) throw new TsqlException(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        Attach(file);
        return file;
    }

    public SqlType ColumnType(string db, string table, string column)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "select type from pragma_table_info(@t, @d) where name = @c collate nocase";
        cmd.Parameters.AddWithValue("@t", table);
        cmd.Parameters.AddWithValue("@d", db);
        cmd.Parameters.AddWithValue("@c", column);
        return SqlType.Parse(cmd.ExecuteScalar() as string);
    }

    // ---- running SQL on SQLite

    SqliteCommand Command(string sql, Translator tr, Scope sc)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var v in tr.UsedVars)
        {
            if (!sc.Vars.TryGetValue(v, out var val)) throw new TsqlException(137, $"Must declare the scalar variable \"{v}\".");
            if (!cmd.Parameters.Contains(Translator.VarParam(v)))
                cmd.Parameters.AddWithValue(Translator.VarParam(v), SqlType.ToSqlite(val.Value));
        }
        return cmd;
    }

    long NonQuery(string sql, Translator tr, Scope sc)
    {
        using var cmd = Command(sql, tr, sc);
        return cmd.ExecuteNonQuery();
    }

    object Scalar(List<Tok> t, int from, int to, Scope sc)
    {
        var tr = new Translator(this, t);
        using var cmd = Command("SELECT " + tr.Emit(from, to), tr, sc);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    bool Condition(List<Tok> t, Scope sc)
    {
        var tr = new Translator(this, t);
        using var cmd = Command("SELECT CASE WHEN " + tr.Emit(0, t.Count) + " THEN 1 ELSE 0 END", tr, sc);
        return (long)cmd.ExecuteScalar() == 1;
    }

    // ---- batches

    public void ExecuteBatch(string sql, Scope sc)
    {
        Run(new Parser(sql).ParseAll(), sc);
    }

    void Run(List<Stmt> list, Scope sc)
    {
        foreach (var s in list) Run(s, sc);
    }

    void Run(Stmt s, Scope sc)
    {
        switch (s)
        {
            case Block b: Run(b.Body, sc); break;
            case IfStmt i:
                if (Condition(i.Cond, sc)) Run(i.Then, sc);
                else if (i.Else != null) Run(i.Else, sc);
                break;
            case CreateModule m: CreateModule(m.Text); break;
            case Simple x: Simple(x.T, sc); break;
        }
    }

    void Simple(List<Tok> t, Scope sc)
    {
        switch (t[0].Up)
        {
            case "SELECT": Select(t, sc); break;
            case "INSERT": case "UPDATE": case "DELETE": Dml(t, sc); break;
            case "DECLARE": Declare(t, sc); break;
            case "SET":
                if (t.Count > 2 && t[1].Kind == K.Var && t[2].Is("="))
                {
                    var v = Scalar(t, 3, t.Count, sc);
                    // A variable that was never declared is created here with no type, where SQL
                    // Server fails with error 137. The value is also stored as computed, not
                    // converted to the declared type as SQL Server's SET does.
                    sc.Vars[t[1].Text] = (sc.Vars.TryGetValue(t[1].Text, out var old) ? old.Type : null, v);
                    RowCount = 1;
                }
                break;
            case "EXEC": Exec(t, sc); break;
            case "CREATE":
                if (t[1].Is("TABLE")) CreateTable(t, sc);
                else if (t[1].Is("DATABASE")) CreateDatabase(t[2].Text);
                else throw new TsqlException(102, "Unsupported statement: CREATE " + t[1].Text);
                break;
            case "ALTER": AlterTable(t, sc); break;
            case "DROP": Drop(t, sc); break;
            case "GRANT": Grant(t); break;
            case "USE":
                var old2 = CurrentDb;
                CurrentDb = Database(t[1].Text);
                Out?.DatabaseChanged(CurrentDb, old2);
                break;
            default: throw new TsqlException(102, $"Incorrect syntax near '{t[0].Text}'.");
        }
    }

    void Declare(List<Tok> t, Scope sc)
    {
        int i = 1;
        while (i < t.Count)
        {
            var name = t[i].Text;
            int j = i + 1, d = 0;
            while (j < t.Count && !(d == 0 && (t[j].Is(",") || t[j].Is("=")))) { if (t[j].Is("(")) d++; if (t[j].Is(")")) d--; j++; }
            var type = SqlType.Parse(string.Join("", t.GetRange(i + 1, j - i - 1).Select(x => x.Text)));
            object value = null;
            if (j < t.Count && t[j].Is("="))
            {
                int e = j + 1;
                d = 0;
                while (e < t.Count && !(d == 0 && t[e].Is(","))) { if (t[e].Is("(")) d++; if (t[e].Is(")")) d--; e++; }
                value = Scalar(t, j + 1, e, sc);
                j = e;
            }
            sc.Vars[name] = (type, value);
            i = j + 1;
        }
        RowCount = 0;
    }

    void Select(List<Tok> t, Scope sc)
    {
        var tr = new Translator(this, t);
        var sql = tr.Emit(0, t.Count);
        if (tr.Limit >= 0) sql += " LIMIT " + tr.Limit;
        var items = tr.TopItems;
        using var cmd = Command(sql, tr, sc);
        using var reader = cmd.ExecuteReader();
        var raw = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            raw.Add(row);
        }
        RowCount = raw.Count;
        if (items.Any(x => x.AssignVar != null))
        {
            if (raw.Count == 0) return;
            for (int i = 0; i < items.Count; i++)
                if (items[i].AssignVar != null)
                    sc.Vars[items[i].AssignVar] = (sc.Vars.TryGetValue(items[i].AssignVar, out var old) ? old.Type : null, raw[^1][i]);
            return;
        }
        var result = new ResultSet();
        bool star = items.Any(x => x.Star);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var type = !star ? tr.TypeOf(items[i].From, items[i].To, sc)
                : tr.FirstTable is { } ft ? ColumnType(ft.Db, ft.Table, reader.GetName(i)) : null;
            type ??= SqlType.Parse(reader.GetDataTypeName(i));
            type ??= SqlType.OfValue(raw.Select(r => r[i]).FirstOrDefault(v => v != null));
            result.Columns.Add((star ? reader.GetName(i) : items[i].Name ?? "", type));
        }
        foreach (var r in raw)
            result.Rows.Add(r.Select((v, i) => result.Columns[i].Type.Convert(v)).ToArray());
        Out?.Rows(result);
    }

    List<(string Name, string Events, string Body)> Triggers(string db, string table, string ev)
    {
        var list = new List<(string, string, string)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = $"select name, events, body from {Translator.Quote(db)}.\"__objects\" where type = 'TR' and parent = @p";
        cmd.Parameters.AddWithValue("@p", table);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (r.GetString(1).Split(',').Any(e => e.Trim().Equals(ev, StringComparison.OrdinalIgnoreCase)))
                list.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    void Dml(List<Tok> t, Scope sc)
    {
        var tr = new Translator(this, t);
        string kind = t[0].Up, sql;
        int fromAt = kind == "UPDATE" ? TopLevel(t, "FROM") : -1;
        if (fromAt > 0) sql = UpdateFrom(t, fromAt, tr);
        else if (kind == "DELETE" && !t[1].Is("FROM")) sql = "DELETE FROM " + tr.Emit(1, t.Count);
        else sql = tr.Emit(0, t.Count);

        var target = tr.FirstTable;
        var triggers = target == null ? new() : Triggers(target.Value.Db, target.Value.Table, kind);
        string qt = target == null ? null : Translator.Quote(target.Value.Db) + "." + Translator.Quote(target.Value.Table);
        long before = 0;
        if (triggers.Count > 0 && kind == "INSERT")
        {
            using var c = _db.CreateCommand();
            c.CommandText = $"select ifnull(max(rowid), 0) from {qt}";
            before = (long)c.ExecuteScalar();
        }
        if (triggers.Count > 0 && kind == "DELETE")
        {
            int at = sql.IndexOf("FROM", StringComparison.OrdinalIgnoreCase);
            NonQuery("drop table if exists temp.\"deleted\"", tr, sc);
            NonQuery("create temp table \"deleted\" as SELECT * " + sql.Substring(at), tr, sc);
        }
        long n = NonQuery(sql, tr, sc);
        if (triggers.Count > 0 && kind == "INSERT")
        {
            NonQuery("drop table if exists temp.\"inserted\"", tr, sc);
            NonQuery($"create temp table \"inserted\" as select * from {qt} where rowid > {before}", tr, sc);
        }
        // Every matching trigger runs after the statement has already changed the table, so an
        // INSTEAD OF trigger acts like an AFTER trigger, unlike SQL Server. An UPDATE trigger also
        // gets no inserted or deleted table, which SQL Server provides.
        foreach (var trg in triggers)
        {
            var saveDb = CurrentDb;
            CurrentDb = target.Value.Db;
            try { ExecuteBatch(trg.Body, new Scope()); }
            finally { CurrentDb = saveDb; }
        }
        RowCount = n;
        Out?.Done(n);
    }

    static int TopLevel(List<Tok> t, string word, int start = 0)
    {
        int d = 0;
        for (int i = start; i < t.Count; i++)
        {
            if (t[i].Is("(")) d++;
            else if (t[i].Is(")")) d--;
            else if (d == 0 && t[i].Is(word)) return i;
        }
        return -1;
    }

    /// <summary>
    /// "update a set c = e from T a left join ..." becomes an update of T whose values come from
    /// correlated selects over the same from clause.
    /// </summary>
    string UpdateFrom(List<Tok> t, int fromAt, Translator tr)
    {
        int setAt = TopLevel(t, "SET"), whereAt = TopLevel(t, "WHERE", fromAt);
        int fromEnd = whereAt < 0 ? t.Count : whereAt;
        string from = tr.Emit(fromAt, fromEnd);
        string where = whereAt < 0 ? "" : " AND (" + tr.Emit(whereAt + 1, t.Count) + ")";
        string target = t[1].Text;
        if (!tr.Aliases.TryGetValue(target, out var table)) table = tr.ResolveTable(tr.Name(1, out _));
        tr.FirstTable = table;
        var sets = new List<string>();
        int d = 0, s = setAt + 1;
        for (int i = setAt + 1; i <= fromAt; i++)
        {
            if (i < fromAt && t[i].Is("(")) d++;
            else if (i < fromAt && t[i].Is(")")) d--;
            else if (i == fromAt || (d == 0 && t[i].Is(",")))
            {
                int eq = s + 1;
                sets.Add($"{Translator.Quote(t[eq - 1].Text)} = (SELECT {tr.Emit(eq + 1, i)} {from} WHERE {Translator.Quote(target)}.rowid = \"__u\".rowid{where})");
                s = i + 1;
            }
        }
        return $"UPDATE {Translator.Quote(table.Db)}.{Translator.Quote(table.Table)} AS \"__u\" SET {string.Join(", ", sets)} " +
               $"WHERE rowid IN (SELECT {Translator.Quote(target)}.rowid {from}{(whereAt < 0 ? "" : " WHERE " + tr.Emit(whereAt + 1, t.Count))})";
    }

    // ---- procedures and triggers

    void CreateModule(string text)
    {
        var t = Lexer.Lex(text);
        var tr = new Translator(this, t);
        var name = tr.Name(2, out int i);
        string db = name.Count >= 3 ? Database(name[^3]) : CurrentDb;
        int asAt = TopLevel(t, "AS", i);
        string body = text.Substring(t[asAt].Pos + 2);
        string type, parent = null, events = null, pars = null;
        if (t[1].Is("TRIGGER"))
        {
            type = "TR";
            var parentName = tr.Name(i + 1, out int j);
            parent = parentName[^1];
            events = string.Join(",", t.GetRange(j + 1, asAt - j - 1).Where(x => x.IsName).Select(x => x.Up));
        }
        else
        {
            type = "P";
            pars = string.Join(" ", t.GetRange(i, asAt - i).Select(x => x.Kind == K.Str ? Translator.Lit(x.Text) : x.Text)).Trim();
            if (pars.StartsWith("(") && pars.EndsWith(")")) pars = pars.Substring(1, pars.Length - 2);
        }
        using var cmd = _db.CreateCommand();
        // Insert or replace lets CREATE overwrite a procedure or trigger of the same name, and
        // lets ALTER create one that does not exist, where SQL Server fails on both.
        cmd.CommandText = $"insert or replace into {Translator.Quote(db)}.\"__objects\" (name, type, parent, events, params, body) values (@n, @t, @p, @e, @a, @b)";
        cmd.Parameters.AddWithValue("@n", name[^1]);
        cmd.Parameters.AddWithValue("@t", type);
        cmd.Parameters.AddWithValue("@p", (object)parent ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@e", (object)events ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@a", (object)pars ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@b", body);
        cmd.ExecuteNonQuery();
    }

    sealed record ProcParam(string Name, SqlType Type);

    /// <summary>
    /// Runs a procedure of the current database (or of the database its name gives) with
    /// positional or named arguments; returns the values of its parameters after the run.
    /// </summary>
    public Dictionary<string, (SqlType Type, object Value)> CallProcedure(string procName, List<(string Name, object Value)> args)
    {
        var parts = procName.Split('.');
        string db = parts.Length >= 3 ? Database(parts[^3]) : CurrentDb;
        string name = parts[^1].Trim('[', ']');
        string pars, body;
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = $"select params, body from {Translator.Quote(db)}.\"__objects\" where type = 'P' and name = @n";
            cmd.Parameters.AddWithValue("@n", name);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new TsqlException(2812, $"Could not find stored procedure '{name}'.");
            pars = r.IsDBNull(0) ? "" : r.GetString(0);
            body = r.GetString(1);
        }
        var scope = new Scope();
        var decl = ParseParams(pars);
        for (int i = 0; i < decl.Count; i++)
        {
            var p = decl[i];
            var arg = args.FirstOrDefault(a => a.Name != null && a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            // A parameter with no matching argument gets null even if it declares a default, where
            // SQL Server uses the default or fails with error 201. Surplus positional arguments
            // are ignored here, not rejected with error 8144.
            object value = arg.Name != null ? arg.Value : i < args.Count && args[i].Name == null ? args[i].Value : null;
            scope.Vars[p.Name] = (p.Type, SqlType.ToSqlite(value) is DBNull ? null : SqlType.ToSqlite(value));
        }
        var saveDb = CurrentDb;
        CurrentDb = db;
        try { ExecuteBatch(body, scope); }
        finally { CurrentDb = saveDb; }
        // The returned map holds every variable left in the procedure's scope, including locals
        // and parameters not marked OUTPUT, while SQL Server passes back only OUTPUT parameters.
        return scope.Vars;
    }

    static List<ProcParam> ParseParams(string text)
    {
        var t = Lexer.Lex(text);
        var list = new List<ProcParam>();
        int i = 0;
        while (i < t.Count)
        {
            int j = i + 1, d = 0;
            while (j < t.Count && !(d == 0 && t[j].Is(","))) { if (t[j].Is("(")) d++; if (t[j].Is(")")) d--; j++; }
            var part = t.GetRange(i, j - i).Where(x => !x.Is("OUTPUT")).ToList();
            list.Add(new ProcParam(part[0].Text, SqlType.Parse(string.Join("", part.Skip(1).Select(x => x.Text)))));
            i = j + 1;
        }
        return list;
    }

    void Exec(List<Tok> t, Scope sc)
    {
        if (t[1].Is("("))
        {
            var sql = Scalar(t, 2, t.Count - 1, sc) as string;
            ExecuteBatch(sql, new Scope());
            return;
        }
        var tr = new Translator(this, t);
        var name = tr.Name(1, out int i);
        var args = new List<(string, object)>();
        while (i < t.Count)
        {
            int j = i, d = 0;
            while (j < t.Count && !(d == 0 && t[j].Is(","))) { if (t[j].Is("(")) d++; if (t[j].Is(")")) d--; j++; }
            args.Add((null, Scalar(t, i, j, sc)));
            i = j + 1;
        }
        CallProcedure(string.Join(".", name), args);
    }

    // ---- DDL

    void CreateDatabase(string name)
    {
        lock (FileLock)
        {
            if (Directory.GetFiles(_dir, "*.db").Any(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new TsqlException(1801, $"Database '{name}' already exists. Choose a different database name.");
            Attach(name);
        }
    }

    /// <summary>
    /// Column types stay as written (text columns compare as SQL Server does, case-insensitive
    /// and ignoring trailing spaces); an identity column becomes SQLite's rowid.
    /// </summary>
    string ColumnDef(List<Tok> t, int a, int b, Translator tr)
    {
        var first = t[a];
        if (first.Is("PRIMARY") || first.Is("CONSTRAINT") || first.Is("UNIQUE") || first.Is("FOREIGN") || first.Is("CHECK"))
            return tr.Emit(a, b);
        if (t.GetRange(a, b - a).Any(x => x.Is("IDENTITY")))
            return Translator.Quote(first.Text) + " INTEGER PRIMARY KEY AUTOINCREMENT";
        int i = a + 2;
        string type = t[a + 1].Text;
        if (i < b && t[i].Is("("))
        {
            int close = t.FindIndex(i, x => x.Is(")"));
            var args = string.Join("", t.GetRange(i + 1, close - i - 1).Select(x => x.Text));
            if (!args.Equals("max", StringComparison.OrdinalIgnoreCase)) type += "(" + args + ")";
            i = close + 1;
        }
        bool text = SqlType.Parse(type)?.IsText == true;
        return Translator.Quote(first.Text) + " " + type + (text ? " COLLATE TSQL " : " ") + tr.Emit(i, b);
    }

    void CreateTable(List<Tok> t, Scope sc)
    {
        var tr = new Translator(this, t);
        var name = tr.Name(2, out int i);
        var (db, table) = tr.ResolveTable(name);
        int close = i, d = 0;
        for (; close < t.Count; close++) { if (t[close].Is("(")) d++; if (t[close].Is(")") && --d == 0) break; }
        var defs = new List<string>();
        int s = i + 1;
        d = 0;
        for (int j = i + 1; j <= close; j++)
        {
            if (j < close && t[j].Is("(")) d++;
            else if (j < close && t[j].Is(")")) d--;
            else if (j == close || (d == 0 && t[j].Is(","))) { defs.Add(ColumnDef(t, s, j, tr)); s = j + 1; }
        }
        NonQuery($"CREATE TABLE {Translator.Quote(db)}.{Translator.Quote(table)} ({string.Join(", ", defs)})", tr, sc);
    }

    void AlterTable(List<Tok> t, Scope sc)
    {
        var tr = new Translator(this, t);
        var name = tr.Name(2, out int i);
        var (db, table) = tr.ResolveTable(name);
        if (!t[i].Is("ADD") || t[i + 1].Is("CONSTRAINT")) throw new TsqlException(102, "Only ALTER TABLE ... ADD column is supported.");
        NonQuery($"ALTER TABLE {Translator.Quote(db)}.{Translator.Quote(table)} ADD COLUMN {ColumnDef(t, i + 1, t.Count, tr)}", tr, sc);
    }

    void Drop(List<Tok> t, Scope sc)
    {
        var tr = new Translator(this, t);
        var name = tr.Name(2, out _);
        var (db, obj) = tr.ResolveTable(name);
        using var cmd = _db.CreateCommand();
        if (t[1].Is("TABLE"))
        {
            cmd.CommandText = $"DROP TABLE {Translator.Quote(db)}.{Translator.Quote(obj)}; delete from {Translator.Quote(db)}.\"__objects\" where parent = @n";
        }
        else
        {
            if (!Exists(db, obj)) throw new TsqlException(3701, $"Cannot drop the {t[1].Text.ToLowerInvariant()} '{obj}', because it does not exist or you do not have permission.");
            cmd.CommandText = $"delete from {Translator.Quote(db)}.\"__objects\" where name = @n";
        }
        cmd.Parameters.AddWithValue("@n", obj);
        cmd.ExecuteNonQuery();
    }

    bool Exists(string db, string name)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = $"select count(*) from (select name from {Translator.Quote(db)}.\"__objects\" union all select name from {Translator.Quote(db)}.sqlite_master where type = 'table') where name = @n collate nocase";
        cmd.Parameters.AddWithValue("@n", name);
        return (long)cmd.ExecuteScalar() > 0;
    }

    /// <summary>No permissions are kept, but the object must exist.</summary>
    void Grant(List<Tok> t)
    {
        int on = TopLevel(t, "ON");
        var tr = new Translator(this, t);
        var (db, obj) = tr.ResolveTable(tr.Name(on + 1, out _));
        if (!Exists(db, obj))
            throw new TsqlException(15151, $"Cannot find the object '{obj}', because it does not exist or you do not have permission.");
    }
}
