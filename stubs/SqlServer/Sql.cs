// Stand-in for SQL Server: splits T-SQL batches into tokens and statements.
using System.Text;

namespace SqlServerStandIn;

enum K { Ident, QIdent, Var, Str, Num, Op }

sealed class Tok
{
    public K Kind;
    public string Text;
    public int Pos;
    public string Up => Text.ToUpperInvariant();
    public bool Is(string s) => (Kind == K.Ident || Kind == K.Op) && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
    public bool IsName => Kind == K.Ident || Kind == K.QIdent;
    public override string ToString() => Text;
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
            int start = i;
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                list.Add(new Tok { Kind = K.Str, Text = sb.ToString(), Pos = start });
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                // A ]] inside brackets is not read as an escaped ], as SQL Server reads it; the
                // name ends at the first ].
                int e = s.IndexOf(close, i + 1);
                list.Add(new Tok { Kind = K.QIdent, Text = s.Substring(i + 1, e - i - 1), Pos = start });
                i = e + 1;
            }
            else if (c == '@')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#')) i++;
                list.Add(new Tok { Kind = K.Var, Text = s.Substring(start, i - start), Pos = start });
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok { Kind = K.Num, Text = s.Substring(start, i - start), Pos = start });
            }
            else if (char.IsLetter(c) || c == '_' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                list.Add(new Tok { Kind = K.Ident, Text = s.Substring(start, i - start), Pos = start });
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=") { list.Add(new Tok { Kind = K.Op, Text = two, Pos = start }); i += 2; }
                else { list.Add(new Tok { Kind = K.Op, Text = c.ToString(), Pos = start }); i++; }
            }
        }
        return list;
    }
}

abstract class Stmt { }
sealed class Block : Stmt { public List<Stmt> Body; }
sealed class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then, Else; }
sealed class Simple : Stmt { public List<Tok> T; public string Kind => T[0].Up; }
sealed class CreateModule : Stmt { public string Text; }

/// <summary>
/// T-SQL needs no semicolons, so a statement ends where a statement keyword stands outside
/// parentheses and CASE, unless it belongs to the statement (INSERT ... SELECT, UPDATE ... SET,
/// GRANT ... ON ... TO, ALTER TABLE ... ALTER COLUMN).
/// </summary>
sealed class Parser
{
    /// <summary>
    /// WHILE, RETURN, PRINT and other statements missing from this set neither end the statement
    /// before them nor start one. So they join the previous statement, or get an incorrect-syntax
    /// error from the engine when they come first, where SQL Server runs them.
    /// </summary>
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC",
        "CREATE", "ALTER", "DROP", "GRANT", "USE"
    };

    readonly List<Tok> _t;
    readonly string _src;
    int _p;

    public Parser(string src) { _src = src; _t = Lexer.Lex(src); }

    public List<Stmt> ParseAll() => ParseList(false);

    Tok Peek(int o = 0) => _p + o < _t.Count ? _t[_p + o] : null;

    List<Stmt> ParseList(bool untilEnd)
    {
        var list = new List<Stmt>();
        while (_p < _t.Count)
        {
            if (Peek().Is(";")) { _p++; continue; }
            if (untilEnd && Peek().Is("END")) break;
            list.Add(ParseStmt());
        }
        return list;
    }

    Stmt ParseStmt()
    {
        while (Peek() != null && Peek().Is(";")) _p++;
        var t = Peek();
        if (t.Is("BEGIN"))
        {
            _p++;
            var body = ParseList(true);
            if (Peek() != null) _p++;
            return new Block { Body = body };
        }
        if (t.Is("IF"))
        {
            _p++;
            var cond = ReadSimple("IF");
            var s = new IfStmt { Cond = cond, Then = ParseStmt() };
            while (Peek() != null && Peek().Is(";")) _p++;
            if (Peek()?.Is("ELSE") == true) { _p++; s.Else = ParseStmt(); }
            return s;
        }
        if ((t.Is("CREATE") || t.Is("ALTER")) && (Peek(1)?.Is("PROCEDURE") == true || Peek(1)?.Is("PROC") == true || Peek(1)?.Is("TRIGGER") == true))
        {
            var text = _src.Substring(t.Pos);
            _p = _t.Count;
            return new CreateModule { Text = text };
        }
        return new Simple { T = ReadSimple(t.Up) };
    }

    List<Tok> ReadSimple(string kind)
    {
        var r = new List<Tok>();
        int depth = 0, caseDepth = 0;
        bool sawSelect = false, sawSet = false, grantTo = false, grantDone = false, first = kind != "IF";
        while (_p < _t.Count)
        {
            var t = _t[_p];
            if (depth == 0 && caseDepth == 0)
            {
                if (t.Is(";")) break;
                if (!first && Starters.Contains(t.Text) && t.Kind == K.Ident && !Allowed(kind, t, r, ref sawSelect, ref sawSet, grantDone)) break;
            }
            first = false;
            if (t.Is("(")) depth++;
            else if (t.Is(")")) depth--;
            else if (t.Is("CASE")) caseDepth++;
            else if (t.Is("END") && caseDepth > 0) caseDepth--;
            if (kind == "INSERT" && depth == 0 && t.Is("VALUES")) sawSelect = true;
            if (kind == "GRANT" && depth == 0) { if (grantTo) grantDone = true; if (t.Is("TO")) grantTo = true; }
            r.Add(t);
            _p++;
        }
        return r;
    }

    bool Allowed(string kind, Tok t, List<Tok> sofar, ref bool sawSelect, ref bool sawSet, bool grantDone)
    {
        switch (kind)
        {
            case "INSERT":
                if (t.Is("SELECT") && !sawSelect) { sawSelect = true; return true; }
                return false;
            case "UPDATE":
                if (t.Is("SET") && !sawSet) { sawSet = true; return true; }
                return false;
            case "GRANT":
                return !grantDone;
            case "ALTER":
                var next = Peek(1);
                return (t.Is("ALTER") && next?.Is("COLUMN") == true) || (t.Is("DROP") && (next?.Is("CONSTRAINT") == true || next?.Is("COLUMN") == true));
            case "DELETE":
                return false;
        }
        return false;
    }
}
