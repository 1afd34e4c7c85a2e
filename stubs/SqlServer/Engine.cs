// Stand-in for Microsoft SQL Server: the T-SQL side. Each database is a SQLite file; T-SQL control flow
// (IF/ELSE, BEGIN/END, DECLARE/SET, EXEC) runs here, single statements are rewritten for SQLite.
// Logins, server roles, users, database roles and permissions are kept in the stand-in's own tables
// (named __*), and the catalog views and security functions are computed from them.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum T { Int, BigInt, SmallInt, TinyInt, Bit, Float, NVarChar, VarBinary, DateTime, DateTime2, DateTimeOffset, Guid }

public class Column { public string Name; public T Type; public bool Max; }

public class SqlError(int number, string message, int cls = 16) : Exception(message)
{
  public int Number = number, Class = cls;
}

/// <summary>Value conversions between TDS, T-SQL types and SQLite storage.</summary>
public static class Val
{
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  public static string Dt(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);
  public static string Dto(DateTimeOffset d) => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv);
  public static string Guid(Guid g) => g.ToString("D").ToUpperInvariant();

  public static T? TypeOf(string decl)
  {
    if (string.IsNullOrEmpty(decl)) return null;
    // decimal, numeric and money map to floating point here, losing SQL Server's exact decimal
    // precision, and time is kept as text.
    var b = decl.Trim('"', '[', ']', ' ').ToLowerInvariant(); int p = b.IndexOf('('); if (p >= 0) b = b[..p].Trim();
    return b switch
    {
      "int" or "integer" => T.Int, "bigint" => T.BigInt, "smallint" => T.SmallInt, "tinyint" => T.TinyInt, "bit" => T.Bit,
      "float" or "real" or "decimal" or "numeric" or "money" or "smallmoney" or "double" => T.Float,
      "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "sysname" or "xml" or "time" => T.NVarChar,
      "varbinary" or "binary" or "image" or "rowversion" or "timestamp" or "blob" => T.VarBinary,
      "datetime" or "smalldatetime" => T.DateTime, "datetime2" or "date" => T.DateTime2,
      "datetimeoffset" => T.DateTimeOffset, "uniqueidentifier" => T.Guid, _ => null,
    };
  }

  public static object Db(object v) => v switch
  {
    null or DBNull => null, bool b => b ? 1L : 0L, int i => (long)i, short s => (long)s, byte y => (long)y, decimal m => (double)m,
    float f => (double)f, DateTime d => Dt(d), DateTimeOffset o => Dto(o), System.Guid g => Guid(g), _ => v,
  };

  public static object To(T t, object v)
  {
    if (v is null or DBNull) return null;
    switch (t)
    {
      case T.Int: case T.BigInt: case T.SmallInt: case T.TinyInt: case T.Bit:
        return v switch { long l => l, double d => (long)d, string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : s.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : (long)double.Parse(s, Inv), _ => Convert.ToInt64(v, Inv) };
      case T.Float: return v is string fs ? double.Parse(fs, Inv) : Convert.ToDouble(v, Inv);
      case T.NVarChar: return v switch { string s => s, double d => d.ToString("R", Inv), byte[] b => Encoding.UTF8.GetString(b), _ => Convert.ToString(v, Inv) };
      case T.VarBinary: return v switch { byte[] b => b, string s => Encoding.UTF8.GetBytes(s), _ => null };
      case T.DateTime: case T.DateTime2:
        return v is string ds ? (HasOffset(ds) ? DateTimeOffset.Parse(ds, Inv).DateTime : DateTime.Parse(ds, Inv, DateTimeStyles.AllowWhiteSpaces)) : v;
      case T.DateTimeOffset:
        return v is string os ? DateTimeOffset.Parse(os, Inv, DateTimeStyles.AssumeUniversal) : v;
      case T.Guid: return v is byte[] gb ? new Guid(gb) : System.Guid.Parse(v.ToString());
    }
    return v;
  }

  public static bool HasOffset(string s) => Regex.IsMatch(s, @"(\d\s?[+-]\d\d:\d\d|Z)\s*$");

  public static object Date(object v, out bool offset)
  {
    offset = false;
    if (v is null or DBNull) return null;
    var s = v.ToString();
    if (HasOffset(s)) { offset = true; return DateTimeOffset.Parse(s, Inv); }
    return DateTime.Parse(s, Inv);
  }
}

public enum K { Id, QId, Str, Num, Hex, Var, Sym, Raw }

public class Tok
{
  public K K; public string T, Src; public int S, E;
  public Tok(K k, string t, string src = null, int s = 0, int e = 0) { K = k; T = t; Src = src; S = s; E = e; }
  public bool Is(string kw) => K == K.Id && string.Equals(T, kw, StringComparison.OrdinalIgnoreCase);
  public bool Is(params string[] kws) => K == K.Id && kws.Any(k => string.Equals(T, k, StringComparison.OrdinalIgnoreCase));
  public bool Sym(string s) => K == K.Sym && T == s;
  public bool Name => K is K.Id or K.QId;
  public string U => T.ToUpperInvariant();

  public static List<Tok> Lex(string s)
  {
    var r = new List<Tok>(); int i = 0;
    while (i < s.Length)
    {
      char c = s[i]; int st = i;
      if (char.IsWhiteSpace(c)) { i++; continue; }
      if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
      if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
      {
        int depth = 0;
        do { if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { depth++; i += 2; } else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/') { depth--; i += 2; } else i++; } while (depth > 0 && i < s.Length);
        continue;
      }
      if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
      // Double-quoted text is always an identifier, as with QUOTED_IDENTIFIER ON, and an N prefix
      // makes no difference to the string token.
      if (c == '\'' || c == '[' || c == '"')
      {
        char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
        while (true)
        {
          if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
          if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
          sb.Append(s[i++]);
        }
        r.Add(new Tok(c == '\'' ? K.Str : K.QId, sb.ToString(), s, st, i)); continue;
      }
      if (c == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X'))
      {
        i += 2; while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
        r.Add(new Tok(K.Hex, s[(st + 2)..i], s, st, i)); continue;
      }
      if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
      {
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        if (i < s.Length && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
        r.Add(new Tok(K.Num, s[st..i], s, st, i)); continue;
      }
      if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
      {
        i++; if (c == '@' && i < s.Length && s[i] == '@') i++;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#' || s[i] == '@')) i++;
        r.Add(new Tok(c == '@' ? K.Var : K.Id, s[st..i], s, st, i)); continue;
      }
      var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
      if (two is "<>" or "!=" or "<=" or ">=" or "!<" or "!>" or "+=" or "-=" or "*=" or "/=" or "::" or "||") { r.Add(new Tok(K.Sym, two, s, i, i + 2)); i += 2; continue; }
      r.Add(new Tok(K.Sym, c.ToString(), s, i, i + 1)); i++;
    }
    return r;
  }

  public static string Text(List<Tok> t) => t.Count == 0 ? "" : t[0].Src != null && t[0].Src == t[^1].Src ? t[0].Src[t[0].S..t[^1].E] : Emit(t);

  public static string Emit(IEnumerable<Tok> t)
  {
    var sb = new StringBuilder();
    foreach (var x in t)
    {
      if (sb.Length > 0) sb.Append(' ');
      sb.Append(x.K switch
      {
        K.QId => "\"" + x.T.Replace("\"", "\"\"") + "\"",
        K.Str => "'" + x.T.Replace("'", "''") + "'",
        K.Hex => "X'" + (x.T.Length % 2 == 1 ? "0" : "") + x.T + "'",
        _ => x.T,
      });
    }
    return sb.ToString();
  }
}

class Var { public string Type; public object V; public Var(string type, object v) { Type = type; V = v; } }

class Scope
{
  public readonly Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
}

class ReturnSignal : Exception { }

/// <summary>The data folder, the master database and the write lock every session shares.</summary>
public class Server
{
  public readonly string Data, SaPassword;
  public readonly SemaphoreSlim WriteLock = new(1, 1);
  /// <summary>
  /// One row-version counter serves every database in the process and restarts from the current
  /// clock at each start, where SQL Server keeps one per database.
  /// </summary>
  static long rowVersion = DateTime.UtcNow.Ticks;

  public Server(string data, string saPassword)
  {
    Data = data; SaPassword = saPassword;
    Directory.CreateDirectory(data);
    using var c = Open("master", null);
    void X(string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; cmd.Parameters.AddWithValue("@pw", saPassword); cmd.Parameters.AddWithValue("@now", Val.Dt(DateTime.Now)); cmd.ExecuteNonQuery(); }
    X(@"CREATE TABLE IF NOT EXISTS __databases(name TEXT COLLATE NOCASE PRIMARY KEY, dbid INTEGER, owner TEXT COLLATE NOCASE, created TEXT);
      CREATE TABLE IF NOT EXISTS __logins(id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, password TEXT, windows INTEGER DEFAULT 0, disabled INTEGER DEFAULT 0, defdb TEXT DEFAULT 'master', created TEXT);
      CREATE TABLE IF NOT EXISTS __srvroles(role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE, UNIQUE(role, member));
      CREATE TABLE IF NOT EXISTS __srvperms(grantee TEXT COLLATE NOCASE, permission TEXT COLLATE NOCASE, state TEXT);
      INSERT INTO __logins(id, name, password, created) VALUES (1, 'sa', @pw, @now) ON CONFLICT(name) DO UPDATE SET password = excluded.password;
      INSERT OR IGNORE INTO __databases VALUES ('master', 1, 'sa', @now), ('tempdb', 2, 'sa', @now), ('model', 3, 'sa', @now), ('msdb', 4, 'sa', @now);");
  }

  /// <summary>
  /// Names that differ only in case or in characters outside letters, digits, '_', '-' and '.'
  /// share a file: "a b" and "a_b" both map to a_b.sqlite.
  /// </summary>
  public string PathOf(string db) => System.IO.Path.Combine(Data, string.Concat(db.Select(ch => char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.' ? ch : '_')).ToLowerInvariant() + ".sqlite");

  public static byte[] NextRowVersion() { var v = Interlocked.Increment(ref rowVersion); var b = BitConverter.GetBytes(v); Array.Reverse(b); return b; }

  public SqliteConnection Open(string db, Session s)
  {
    var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = PathOf(db), Pooling = false, DefaultTimeout = 30 }.ToString());
    c.Open();
    using (var cmd = c.CreateCommand())
    {
      cmd.CommandText = @"PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON;
        CREATE TABLE IF NOT EXISTS __users(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT COLLATE NOCASE UNIQUE, login TEXT COLLATE NOCASE, isrole INTEGER DEFAULT 0);
        CREATE TABLE IF NOT EXISTS __rolemembers(role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE, UNIQUE(role, member));
        CREATE TABLE IF NOT EXISTS __perms(grantee TEXT COLLATE NOCASE, permission TEXT COLLATE NOCASE, obj TEXT COLLATE NOCASE, state TEXT);
        CREATE TABLE IF NOT EXISTS __schemas(id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE);
        CREATE TABLE IF NOT EXISTS __procs(name TEXT COLLATE NOCASE PRIMARY KEY, params TEXT, body TEXT);";
      cmd.ExecuteNonQuery();
      if (!db.Equals("master", StringComparison.OrdinalIgnoreCase))
      {
        cmd.CommandText = "ATTACH DATABASE @p AS master"; cmd.Parameters.AddWithValue("@p", PathOf("master")); cmd.ExecuteNonQuery();
      }
    }
    Functions.Register(c, s);
    return c;
  }

  public int RunScript(string file, string db)
  {
    var o = new ConsoleOut();
    var s = new Session(this, o);
    var err = s.LogIn("sa", SaPassword, "master");
    if (err != null) { Console.Error.WriteLine(err); return 1; }
    s.RunBatch($"IF DB_ID(N'{db.Replace("'", "''")}') IS NULL CREATE DATABASE [{db.Replace("]", "]]")}]", false);
    s.RunBatch($"USE [{db.Replace("]", "]]")}]", false);
    foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*(?:--.*)?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
      if (!string.IsNullOrWhiteSpace(batch) && !o.Failed) s.RunBatch(batch, false);
    s.Close();
    return o.Failed ? 1 : 0;
  }
}

/// <summary>What the script option shows: messages, errors and result rows on the console.</summary>
class ConsoleOut : TdsOut
{
  public bool Failed;
  public override void Error(int number, int cls, string msg) { Failed = true; Console.Error.WriteLine($"Msg {number}, Level {cls}: {msg}"); }
  public override void Info(string msg) => Console.WriteLine(msg);
  public override void Done(int token, int status, int cmd, long count) { }
  public override void EnvChangeBytes(int type, byte[] nv, byte[] ov) { }
  public override void ReturnStatus(int v) { }
  public override void ReturnValue(int ordinal, string name, Column c, object v) { }
  public override void ResultSet(Column[] cols, List<object[]> rows)
  {
    Console.WriteLine(string.Join("\t", cols.Select(c => c.Name)));
    foreach (var r in rows) Console.WriteLine(string.Join("\t", r.Select(v => v is byte[] b ? "0x" + Convert.ToHexString(b) : v?.ToString() ?? "NULL")));
  }
}

/// <summary>The scalar functions SQLite gets in place of SQL Server's.</summary>
static class Functions
{
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  static string S(object o) => o is null or DBNull ? null : o is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(o, Inv);

  public static void Register(SqliteConnection c, Session s)
  {
    c.CreateFunction<object>("sysutcdatetime", (object[] a) => Val.Dt(DateTime.UtcNow), false);
    c.CreateFunction<object>("__rv", (object[] a) => Server.NextRowVersion(), false);
    c.CreateFunction<object>("__objid", (object[] a) => (long)Session.ObjId(S(a[0])), true);
    c.CreateFunction<object>("len", (object[] a) => S(a[0]) is string x ? (object)(long)x.TrimEnd(' ').Length : null, true);
    // charindex here always ignores case, whatever the collation.
    c.CreateFunction<object>("charindex", (object[] a) => S(a[0]) is string f && S(a[1]) is string x ? (object)(long)(x.IndexOf(f, Math.Max(0, (a.Length > 2 ? Convert.ToInt32(a[2]) : 1) - 1), StringComparison.OrdinalIgnoreCase) + 1) : null, true);
    c.CreateFunction<object>("__left", (object[] a) => S(a[0]) is string x ? x[..Math.Min(x.Length, Convert.ToInt32(a[1]))] : null, true);
    c.CreateFunction<object>("__right", (object[] a) => S(a[0]) is string x ? x[Math.Max(0, x.Length - Convert.ToInt32(a[1]))..] : null, true);
    c.CreateFunction<object>("quotename", (object[] a) =>
    {
      // No 128-character input limit applies, unlike SQL Server, and any quote character other
      // than ' or " gives brackets.
      var x = S(a[0]); if (x == null) return null; var q = a.Length > 1 ? S(a[1]) : "[";
      return q switch { "'" => "'" + x.Replace("'", "''") + "'", "\"" => "\"" + x.Replace("\"", "\"\"") + "\"", _ => "[" + x.Replace("]", "]]") + "]" };
    }, true);
    c.CreateFunction<object>("concat", (object[] a) => string.Concat(a.Select(S)), true);
    c.CreateFunction<object>("dateadd", (object[] a) => DateAdd(S(a[0]), a[1], a[2]), true);
    c.CreateFunction<object>("datediff", (object[] a) => DateDiff(S(a[0]), a[1], a[2]), true);
    // Only these property names are answered; any other, including ones SQL Server knows such as
    // ProductVersion, gives null.
    c.CreateFunction<object>("serverproperty", (object[] a) => (S(a[0]) ?? "").ToLowerInvariant() switch
    {
      "engineedition" => 3L, "instancedefaultbackuppath" => s?.Server.Data,
      "instancedefaultdatapath" or "instancedefaultlogpath" => s?.Server.Data + System.IO.Path.DirectorySeparatorChar, _ => null,
    }, true);
    if (s == null) return;
    c.CreateFunction<object>("original_login", (object[] a) => s.Login, false);
    c.CreateFunction<object>("db_name", (object[] a) => a.Length == 0 || a[0] is null or DBNull ? s.Db : s.Q1("SELECT name FROM " + s.M + "__databases WHERE dbid = @a", a[0]), false);
  }

  static object DateAdd(string part, object n, object d)
  {
    Second(part, "dateadd");
    var v = Val.Date(d, out var off); if (v == null || n is null or DBNull) return null;
    var k = (long)Convert.ToDouble(n, Inv);
    return off ? Val.Dto(((DateTimeOffset)v).AddSeconds(k)) : Val.Dt(((DateTime)v).AddSeconds(k));
  }

  static object DateDiff(string part, object a, object b)
  {
    Second(part, "datediff");
    var x = Val.Date(a, out var ox); var y = Val.Date(b, out var oy); if (x == null || y == null) return null;
    DateTime X = ox ? ((DateTimeOffset)x).UtcDateTime : (DateTime)x, Y = oy ? ((DateTimeOffset)y).UtcDateTime : (DateTime)y;
    return Y.Ticks / TimeSpan.TicksPerSecond - X.Ticks / TimeSpan.TicksPerSecond;
  }

  /// <summary>Seconds are the one date part the project's statements (the session cache's) use.</summary>
  static void Second(string part, string function)
  {
    if ((part ?? "").ToLowerInvariant() is not ("second" or "ss" or "s")) throw new SqlError(155, $"'{part}' is not a recognized {function} option.");
  }
}
