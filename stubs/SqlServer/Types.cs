// Stand-in for SQL Server: the SQL Server column types that the stand-in returns, and the
// conversion of SQLite values to them.
using System.Globalization;

namespace SqlServerStandIn;

enum SqlKind { Int, SmallInt, Decimal, DateTime, String }

sealed record SqlType(SqlKind Kind, int Scale = 0)
{
    public static readonly SqlType Int = new(SqlKind.Int);
    public static readonly SqlType String = new(SqlKind.String);
    public static readonly SqlType DateTime = new(SqlKind.DateTime);

    /// <summary>
    /// A type name that the program's SQL declares, such as "numeric(19,5)" or "varchar", or
    /// "integer" for an identity column; null when unknown.
    /// </summary>
    public static SqlType Parse(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim().ToLowerInvariant();
        int p = name.IndexOf('(');
        string args = p < 0 ? "" : name.Substring(p + 1).TrimEnd(')');
        string baseName = (p < 0 ? name : name.Substring(0, p)).Trim();
        switch (baseName)
        {
            case "int": case "integer": return Int;
            case "smallint": return new(SqlKind.SmallInt);
            case "numeric":
                var parts = args.Split(',');
                return new(SqlKind.Decimal, parts.Length > 1 && int.TryParse(parts[1], out int s) ? s : 0);
            case "datetime": return DateTime;
            case "char": case "varchar": case "nvarchar": return String;
        }
        return null;
    }

    public static SqlType OfValue(object v) => v is long ? Int : String;

    public bool IsText => Kind == SqlKind.String;

    /// <summary>
    /// Converts a SQLite value (long, double, string or null) to this type, as SQL Server
    /// converts implicitly: '' is 0 for numbers and 1900-01-01 for dates.
    /// </summary>
    public object Convert(object v)
    {
        if (v == null || v is DBNull) return null;
        var inv = CultureInfo.InvariantCulture;
        switch (Kind)
        {
            case SqlKind.Int: case SqlKind.SmallInt:
                long n = v switch
                {
                    long l => l,
                    double d => (long)d,
                    string s when s.Trim() == "" => 0,
                    string s => (long)decimal.Parse(s, inv),
                    _ => System.Convert.ToInt64(v, inv)
                };
                return Kind == SqlKind.Int ? (object)(int)n : (short)n;
            case SqlKind.Decimal:
                decimal m = v switch
                {
                    long l => l,
                    double d => (decimal)d,
                    string s when s.Trim() == "" => 0m,
                    string s => decimal.Parse(s, NumberStyles.Float, inv),
                    _ => System.Convert.ToDecimal(v, inv)
                };
                return Math.Round(m, Scale);
            case SqlKind.DateTime:
                return v switch
                {
                    string s when s.Trim() == "" => new System.DateTime(1900, 1, 1),
                    string s => System.DateTime.Parse(s, inv),
                    long l => new System.DateTime(1900, 1, 1).AddDays(l),
                    double d => new System.DateTime(1900, 1, 1).AddDays(d),
                    _ => v
                };
            default:
                return v switch
                {
                    double d => d.ToString(inv),
                    long l => l.ToString(inv),
                    _ => v.ToString()
                };
        }
    }

    /// <summary>
    /// The form in which a value of a parameter or variable is handed to SQLite.
    /// </summary>
    public static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DBNull => DBNull.Value,
        int i => (long)i,
        decimal m => (double)m,
        System.DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        _ => v
    };
}
