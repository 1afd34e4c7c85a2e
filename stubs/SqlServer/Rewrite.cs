// Stand-in for Microsoft SQL Server: rewrites one T-SQL statement into SQLite's dialect (names and schemas,
// table hints, TOP, OUTPUT, CONVERT, string +, the security functions computed from the stand-in's tables).
namespace SqlServerStandIn;

public partial class Session
{
  class Rw { public string Sql; public HashSet<string> Params = new(StringComparer.OrdinalIgnoreCase); public bool Lock; public List<string> Hints; }

  static readonly HashSet<string> LockHints = new(StringComparer.OrdinalIgnoreCase) { "TABLOCKX", "HOLDLOCK" };
  static readonly HashSet<string> StrFuncs = new(StringComparer.OrdinalIgnoreCase) { "QUOTENAME", "REPLACE", "CONCAT", "__left", "__right", "substr", "UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM", "DB_NAME", "ORIGINAL_LOGIN", "SPACE", "REVERSE", "CHAR", "NCHAR", "FORMAT" };
  static readonly HashSet<string> CharTypes = new(StringComparer.OrdinalIgnoreCase) { "nvarchar", "varchar", "nchar", "char", "sysname", "ntext", "text" };
  static readonly string[] Legacy = ["sysdatabases", "syslogins", "sysobjects", "sysusers"];
  int permTables;

  Rw Rewrite(List<Tok> src, Scope sc)
  {
    var rw = new Rw(); var t = new List<Tok>(src);
    // functions and variables
    for (int i = 0; i < t.Count; i++)
    {
      var x = t[i]; bool call = i + 1 < t.Count && t[i + 1].Sym("(");
      if (x.Sym("(") && i + 2 < t.Count && t[i + 1].Is("MAX") && t[i + 2].Sym(")")) t[i + 1] = new Tok(K.Num, "-1");
      else if (x.K == K.Var && x.T.StartsWith("@@"))
      {
        // Only @@ROWCOUNT, @@TRANCOUNT and @@SERVERNAME are known here, and @@SERVERNAME gives the
        // machine name. Any other global, such as @@VERSION or @@IDENTITY, raises error 102 here,
        // while SQL Server returns a value.
        t[i] = x.U switch
        {
          "@@ROWCOUNT" => new Tok(K.Var, "@_rc"), "@@TRANCOUNT" => new Tok(K.Num, tranCount.ToString()), "@@SERVERNAME" => new Tok(K.Str, Environment.MachineName),
          _ => throw new SqlError(102, "Unsupported global variable " + x.T),
        };
      }
      else if (x.K != K.Id) continue;
      else if (x.Is("CONVERT") && call)
      {
        int c = Close(t, i + 1); var a = Split(t.GetRange(i + 2, c - i - 2), 0, ",");
        if (a.Count < 2) throw Unsupported(src);
        t.RemoveRange(i, c - i + 1);
        // CONVERT becomes a CAST of its second argument to its first, so a third style argument is
        // dropped here. SQL Server uses that argument to choose the date or number format.
        t.InsertRange(i, [new Tok(K.Id, "CAST"), new Tok(K.Sym, "("), .. a[1], new Tok(K.Id, "AS"), .. a[0], new Tok(K.Sym, ")")]);
        i--;
      }
      else if (x.Is("DATEADD", "DATEDIFF") && call && i + 2 < t.Count && t[i + 2].K == K.Id) t[i + 2] = new Tok(K.Str, t[i + 2].T);
      else if (call && x.Is("ISNULL")) t[i] = new Tok(K.Id, "ifnull");
      else if (call && x.Is("LEFT", "RIGHT")) t[i] = new Tok(K.Id, "__" + x.T.ToLowerInvariant());
      else if (call && x.Is("IS_SRVROLEMEMBER", "IS_MEMBER", "IS_ROLEMEMBER", "OBJECT_ID", "DB_ID"))
      {
        int c = Close(t, i + 1);
        var a = c == i + 2 ? [] : Split(t.GetRange(i + 2, c - i - 2), 0, ",").Select(e => Literal(e, sc, src)).ToList();
        var v = SecurityFunction(x.U, a);
        t.RemoveRange(i, c - i + 1);
        t.Insert(i, v == null ? new Tok(K.Raw, "NULL") : v is string s ? new Tok(K.Str, s) : new Tok(K.Num, v.ToString()));
      }
      else if (call && x.Is("fn_my_permissions"))
      {
        int c = Close(t, i + 1);
        var a = Split(t.GetRange(i + 2, c - i - 2), 0, ",").Select(e => Literal(e, sc, src)).ToList();
        int from = i > 1 && t[i - 1].Sym(".") ? i - 2 : i;
        var name = "__perm" + ++permTables;
        Fill(name, ["entity_name nvarchar COLLATE NOCASE", "subentity_name nvarchar COLLATE NOCASE", "permission_name nvarchar COLLATE NOCASE"],
          MyPermissions(a.Count > 0 ? a[0] as string : null, a.Count > 1 ? a[1] as string : ""));
        t.RemoveRange(from, c - from + 1);
        t.Insert(from, new Tok(K.QId, name));
        i = from;
      }
    }
    // names, schemas, catalog views and table hints
    for (int i = 0; i < t.Count; i++)
    {
      if (!t[i].Name || i > 0 && t[i - 1].Sym(".")) continue;
      var parts = new List<string> { t[i].T }; int j = i + 1;
      while (j + 1 < t.Count && t[j].Sym(".") && (t[j + 1].Name || t[j + 1].Sym(".")))
      {
        if (t[j + 1].Sym(".")) { parts.Add(""); j++; } else { parts.Add(t[j + 1].T); j += 2; }
      }
      string mapped = null;
      if (parts.Count == 2 && IsSchema(parts[0])) mapped = Table(parts[0], parts[1]);
      else if (parts.Count == 3 && IsDatabase(parts[0])) mapped = Table(parts[1] == "" ? "dbo" : parts[1], parts[2]);
      else if (parts.Count == 1 && t[i].K == K.Id && i > 0 && t[i - 1].Is("FROM", "JOIN") && Legacy.Contains(parts[0].ToLowerInvariant())) mapped = Table("sys", parts[0]);
      if (mapped != null) { t.RemoveRange(i, j - i); t.Insert(i, new Tok(K.QId, mapped)); }
      int h = i + 1;
      if (h + 1 < t.Count && t[h].Is("WITH") && t[h + 1].Sym("(")) h++;
      if (h + 1 < t.Count && t[h].Sym("(") && t[h + 1].K == K.Id && LockHints.Contains(t[h + 1].T) && (mapped != null || t[i].Name))
      {
        int c = Close(t, h);
        rw.Lock = true;
        t.RemoveRange(i + 1, c - i);
      }
    }
    rw.Hints = SelectHints(t, sc);
    // TOP -> LIMIT
    var pending = new Dictionary<int, List<Tok>>(); int depth = 0;
    for (int i = 0; i < t.Count; i++)
    {
      if (t[i].Sym("(")) depth++;
      else if (t[i].Sym(")"))
      {
        if (pending.Remove(depth, out var l)) { t.InsertRange(i, [new Tok(K.Id, "LIMIT"), .. l]); i += l.Count + 1; }
        depth--;
      }
      else if (t[i].Is("SELECT"))
      {
        int k = i + 1; if (k < t.Count && t[k].Is("DISTINCT", "ALL")) k++;
        if (k < t.Count && t[k].Is("TOP"))
        {
          int e = t[k + 1].Sym("(") ? Close(t, k + 1) : k + 1;
          var l = t.GetRange(k + 1, e - k); t.RemoveRange(k, e - k + 1);
          // TOP … PERCENT and TOP … WITH TIES raise an error here, while SQL Server runs both.
          if (k < t.Count && t[k].Is("PERCENT", "WITH")) throw Unsupported(src);
          pending[depth] = l;
        }
      }
    }
    if (pending.Remove(0, out var last)) { int e = t.Count; while (e > 0 && t[e - 1].Sym(";")) e--; t.InsertRange(e, [new Tok(K.Id, "LIMIT"), .. last]); }
    // OUTPUT -> RETURNING
    if (t[0].Is("INSERT", "UPDATE", "DELETE"))
    {
      int o = -1, d = 0;
      for (int i = 0; i < t.Count; i++) { if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--; else if (d == 0 && t[i].Is("OUTPUT")) { o = i; break; } }
      if (o >= 0)
      {
        int e = o + 1; d = 0;
        for (; e < t.Count; e++) { if (t[e].Sym("(")) d++; else if (t[e].Sym(")")) d--; else if (d == 0 && (t[e].Is("VALUES", "SELECT", "WHERE", "FROM", "DEFAULT", "INTO") || t[e].Sym(";"))) break; }
        // OUTPUT … INTO a table raises an error here, while SQL Server writes the output rows into
        // that table.
        if (e < t.Count && t[e].Is("INTO")) throw Unsupported(src);
        var items = t.GetRange(o + 1, e - o - 1); t.RemoveRange(o, e - o);
        for (int i = 0; i + 1 < items.Count; i++) if (items[i].Is("INSERTED", "DELETED") && items[i + 1].Sym(".")) items.RemoveRange(i, 2);
        int end = t.Count; while (end > 0 && t[end - 1].Sym(";")) end--;
        t.InsertRange(end, [new Tok(K.Id, "RETURNING"), .. items]);
      }
    }
    // rowversion columns get a new value on every update
    if (t[0].Is("UPDATE") && t.Count > 2 && t[1].K == K.QId)
    {
      // A new rowversion is written only when the token after UPDATE is a quoted or schema-mapped
      // name. An UPDATE of a bare unquoted table name leaves the rowversion unchanged here, while
      // SQL Server changes it on every updated row.
      int s = t.FindIndex(y => y.Is("SET"));
      var rv = Q1("SELECT name FROM pragma_table_info(@a) WHERE lower(type) IN ('rowversion', 'timestamp')", t[1].T) as string;
      if (s > 0 && rv != null) t.InsertRange(s + 1, [new Tok(K.QId, rv), new Tok(K.Sym, "="), new Tok(K.Raw, "__rv()"), new Tok(K.Sym, ",")]);
    }
    Concat(t, sc);
    foreach (var x in t) if (x.K == K.Var) rw.Params.Add(x.T);
    rw.Sql = Tok.Emit(t);
    return rw;
  }

  /// <summary>T-SQL's + joins strings; SQLite needs ||. A + is a join when an operand next to it is text.</summary>
  static void Concat(List<Tok> t, Scope sc)
  {
    bool Text(int i, bool before)
    {
      if (i < 0 || i >= t.Count) return false;
      var x = t[i];
      if (x.K == K.Str) return true;
      if (x.K == K.Var) return sc.Vars.TryGetValue(x.T, out var v) && (v.V is string || Val.TypeOf(v.Type) == T.NVarChar);
      if (!before && x.K == K.Id && StrFuncs.Contains(x.T)) return true;
      if (!before && x.Is("CAST") && i + 1 < t.Count) { int c = Close(t, i + 1); return c > 1 && t.GetRange(i, c - i).Any(y => y.K == K.Id && CharTypes.Contains(y.T)) && t[c - 1].K != K.Str; }
      if (before && x.Sym(")"))
      {
        int d = 0, o = i; for (; o >= 0; o--) { if (t[o].Sym(")")) d++; else if (t[o].Sym("(") && --d == 0) break; }
        return o > 0 && (t[o - 1].K == K.Id && StrFuncs.Contains(t[o - 1].T) || t[o - 1].Is("CAST") && t.GetRange(o, i - o).Any(y => y.K == K.Id && CharTypes.Contains(y.T)));
      }
      return false;
    }
    // Whether a + joins text is guessed from nearby literals, declared variables, string functions
    // and character CASTs. Two text columns added with no such operand stay a numeric + here,
    // while SQL Server concatenates according to the operands' types.
    var plus = Enumerable.Range(0, t.Count).Where(i => t[i].Sym("+") && i > 0 && (t[i - 1].K is not K.Sym || t[i - 1].Sym(")"))).ToList();
    var str = plus.Where(i => Text(i - 1, true) || Text(i + 1, false)).ToHashSet();
    foreach (var i in plus)
    {
      if (str.Contains(i)) continue;
      int d = 0; bool hit = false;
      for (int j = i - 1; j >= 0 && !hit; j--) { if (t[j].Sym(")")) d++; else if (t[j].Sym("(")) { if (d-- == 0) break; } else if (d == 0 && (t[j].Sym(",") || t[j].K == K.Id && StartKw.Contains(t[j].T) || t[j].Is("WHEN", "THEN", "AND", "OR", "AS"))) break; else if (d == 0 && str.Contains(j)) hit = true; }
      d = 0;
      for (int j = i + 1; j < t.Count && !hit; j++) { if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) { if (d-- == 0) break; } else if (d == 0 && (t[j].Sym(",") || t[j].K == K.Id && StartKw.Contains(t[j].T) || t[j].Is("WHEN", "THEN", "AND", "OR", "AS", "FROM", "WHERE"))) break; else if (d == 0 && str.Contains(j)) hit = true; }
      if (hit) str.Add(i);
    }
    foreach (var i in str) t[i] = new Tok(K.Sym, "||");
  }

  /// <summary>The T-SQL types a SELECT's items name (CAST(... AS bit), a typed variable), so results keep them.</summary>
  static List<string> SelectHints(List<Tok> t, Scope sc)
  {
    if (!t[0].Is("SELECT")) return null;
    int s = 1; if (s < t.Count && t[s].Is("DISTINCT", "ALL")) s++;
    if (s < t.Count && t[s].Is("TOP")) s += t[s + 1].Sym("(") ? Close(t, s + 1) - s + 1 : 2;
    int e = s, d = 0;
    for (; e < t.Count; e++) { if (t[e].Sym("(")) d++; else if (t[e].Sym(")")) d--; else if (d == 0 && (t[e].Is("FROM", "WHERE", "INTO", "UNION", "ORDER", "GROUP", "HAVING", "EXCEPT", "INTERSECT") || t[e].Sym(";"))) break; }
    var r = new List<string>();
    foreach (var it in Split(t.GetRange(s, e - s), 0, ","))
    {
      string h = null;
      if (it.Count > 0 && it[0].K == K.Var && (it.Count == 1 || it[1].Is("AS") || it.Count == 2)) h = sc.Vars.TryGetValue(it[0].T, out var v) ? v.Type : null;
      for (int i = 0; i + 2 < it.Count; i++)
        if (it[i].Is("AS") && it[i + 1].K == K.Id && Val.TypeOf(it[i + 1].T) != null && (it[i + 2].Sym(")") || it[i + 2].Sym("("))) h = it[i + 1].T;
      r.Add(h);
    }
    return r;
  }

  object Literal(List<Tok> e, Scope sc, List<Tok> st)
  {
    if (e.Count == 1 && e[0].K == K.Str) return e[0].T;
    if (e.Count == 1 && e[0].Is("NULL")) return null;
    if (e.Count == 1 && e[0].K == K.Num) return long.Parse(e[0].T);
    if (e.Count == 1 && e[0].K == K.Var) return sc.Vars.TryGetValue(e[0].T, out var v) ? v.V : throw new SqlError(137, $"Must declare the scalar variable \"{e[0].T}\".");
    // Each argument must be a single string, number, NULL or declared variable. Any other
    // expression raises an error here, while SQL Server evaluates it.
    throw Unsupported(st);
  }

  bool IsSchema(string s) => s.Equals("dbo", StringComparison.OrdinalIgnoreCase) || s.Equals("sys", StringComparison.OrdinalIgnoreCase)
    || s.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) || s.Equals("guest", StringComparison.OrdinalIgnoreCase) || Q1("SELECT 1 FROM main.__schemas WHERE name = @a", s) != null;

  bool IsDatabase(string s) => Q1("SELECT 1 FROM " + M + "__databases WHERE name = @a", s) != null;

  /// <summary>dbo tables keep their bare name, other schemas become "schema.table"; catalog views are filled on use.</summary>
  string Table(string schema, string name)
  {
    if (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)
      || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Legacy.Contains(name.ToLowerInvariant()))
    {
      var key = (schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) ? "INFORMATION_SCHEMA." : "sys.") + name.ToLowerInvariant();
      Catalog(key);
      return key;
    }
    return schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? name : schema + "." + name;
  }
}
