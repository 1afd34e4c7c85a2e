// Stand-in for Microsoft SQL Server: one login's session (current database, transaction, SET options)
// running T-SQL batches and RPC calls on SQLite.
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public partial class Session
{
  public readonly Server Server;
  public TdsOut Out;
  public string Login, Db, LoginDb;
  SqliteConnection conn;
  bool noCount, inRpc, holdsLock, sqliteTx;
  int tranCount; byte[] txId = new byte[8];
  readonly List<string> savepoints = []; readonly HashSet<string> wroteAfter = [];
  long rowCount;
  static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1";

  public Session(Server server, TdsOut o) { Server = server; Out = o; }
  public string M => Db.Equals("master", StringComparison.OrdinalIgnoreCase) ? "main." : "master.";

  // ---------- login, database, transactions ----------

  public string LogIn(string user, string password, string db)
  {
    using var c = Server.Open("master", null);
    using var cmd = c.CreateCommand();
    cmd.CommandText = "SELECT password, windows, disabled, defdb FROM __logins WHERE name = @n";
    cmd.Parameters.AddWithValue("@n", user);
    using (var r = cmd.ExecuteReader())
    {
      if (!r.Read() || r.GetInt64(1) != 0 || r.GetInt64(2) != 0 || r.GetString(0) != password) return $"Login failed for user '{user}'.";
      if (string.IsNullOrEmpty(db)) db = r.GetString(3);
    }
    Login = user;
    cmd.CommandText = "SELECT name FROM __databases WHERE name = @d"; cmd.Parameters.AddWithValue("@d", db);
    if (cmd.ExecuteScalar() is not string name) return $"Cannot open database \"{db}\" requested by the login. The login failed.";
    Open(name);
    if (DbUser(Login) == null) { conn.Dispose(); conn = null; return $"Cannot open database \"{db}\" requested by the login. The login failed."; }
    LoginDb = name;
    return null;
  }

  void Open(string db) { conn?.Dispose(); Db = db; conn = Server.Open(db, this); }

  public void Reset()
  {
    if (sqliteTx) { sqliteTx = false; X("ROLLBACK"); }
    tranCount = 0; Release(); savepoints.Clear(); wroteAfter.Clear();
    noCount = false;
    if (!Db.Equals(LoginDb, StringComparison.OrdinalIgnoreCase)) Open(LoginDb);
  }

  public void Close()
  {
    try { if (sqliteTx) X("ROLLBACK"); } catch (SqliteException) { }
    sqliteTx = false; tranCount = 0; Release(); conn?.Dispose(); conn = null;
  }

  public void Begin()
  {
    if (tranCount++ > 0) return;
    Random.Shared.NextBytes(txId);
    Out.EnvChangeBytes(8, txId, []);
  }

  public void Commit()
  {
    if (tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
    if (--tranCount > 0) return;
    savepoints.Clear(); wroteAfter.Clear();
    if (sqliteTx) { sqliteTx = false; X("COMMIT"); }
    Release();
    Out.EnvChangeBytes(9, [], txId);
  }

  public void Rollback()
  {
    if (tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
    tranCount = 0; savepoints.Clear(); wroteAfter.Clear();
    if (sqliteTx) { sqliteTx = false; X("ROLLBACK"); }
    Release();
    Out.EnvChangeBytes(10, [], txId);
  }

  /// <summary>A savepoint taken before the transaction wrote anything needs no SQLite savepoint.</summary>
  public void Save(string name)
  {
    if (tranCount == 0) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
    savepoints.Remove(name); savepoints.Add(name);
    if (sqliteTx) X($"SAVEPOINT \"{name.Replace("\"", "\"\"")}\"");
    else wroteAfter.Add(name);
  }

  public void Rollback(string name)
  {
    // A name that matches no savepoint rolls back the whole transaction here, whereas SQL Server
    // raises an error for an unknown savepoint name and leaves the transaction open.
    if (!savepoints.Contains(name)) { Rollback(); return; }
    savepoints.RemoveRange(savepoints.IndexOf(name) + 1, savepoints.Count - savepoints.IndexOf(name) - 1);
    if (wroteAfter.Contains(name)) { if (sqliteTx) { sqliteTx = false; X("ROLLBACK"); Release(); } }
    else X($"ROLLBACK TO \"{name.Replace("\"", "\"\"")}\"");
  }

  /// <summary>Writers take the server's one write lock; inside a transaction it is held (and the SQLite
  /// transaction open) until commit or rollback, which is also what TABLOCKX/HOLDLOCK asks for.</summary>
  void Acquire()
  {
    if (!holdsLock)
    {
      if (!Server.WriteLock.Wait(TimeSpan.FromSeconds(30))) throw new SqlError(1222, "Lock request time out period exceeded.");
      holdsLock = true;
    }
    if (tranCount > 0 && !sqliteTx) { X("BEGIN IMMEDIATE"); sqliteTx = true; }
  }

  void Release() { if (holdsLock && !sqliteTx) { holdsLock = false; Server.WriteLock.Release(); } }

  // ---------- batches and RPC ----------

  public void RunBatch(string text, bool rpc)
  {
    bool failed = false;
    try { ExecList(Tok.Lex(text), new Scope()); }
    catch (ReturnSignal) { }
    catch (Exception e) when (e is not ReturnSignal) { failed = true; Fail(e); }
    Out.Done(0xFD, failed ? 2 : 0, 0, 0);
  }

  void Fail(Exception e)
  {
    var (n, m) = e is SqlError se ? (se.Number, se.Message) : e is SqliteException q ? Map(q) : e is FormatException or InvalidCastException or OverflowException ? (245, "Conversion failed: " + e.Message) : (102, "The stand-in could not run this statement: " + e.Message);
    Out.Error(n, e is SqlError s2 ? s2.Class : 16, m);
  }

  static (int, string) Map(SqliteException q)
  {
    var m = q.Message.Replace("SQLite Error " + q.SqliteErrorCode + ": ", "").Trim('\'', ' ', '.');
    if (m.Contains("UNIQUE constraint failed")) return (2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key (" + m + ").");
    if (m.Contains("FOREIGN KEY constraint failed")) return (547, "The statement conflicted with a FOREIGN KEY constraint (" + m + ").");
    if (m.Contains("NOT NULL constraint failed")) return (515, "Cannot insert the value NULL into column '" + m[(m.LastIndexOf('.') + 1)..] + "'; column does not allow nulls.");
    if (m.Contains("no such table")) return (208, "Invalid object name '" + m[(m.IndexOf(':') + 1)..].Trim() + "'.");
    if (m.Contains("no such column")) return (207, "Invalid column name '" + m[(m.IndexOf(':') + 1)..].Trim() + "'.");
    if (m.Contains("locked") || m.Contains("busy")) return (1205, "Transaction was deadlocked on lock resources: " + m);
    return (102, "Incorrect syntax or unsupported statement: " + m);
  }

  public void RunRpc(string proc, List<RpcParam> ps)
  {
    inRpc = true; bool failed = false; var sc = new Scope();
    try
    {
      if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
      {
        var decl = ps.Count > 1 && (ps[1].Name == "" || ps[1].Name.Equals("@params", StringComparison.OrdinalIgnoreCase)) ? ps[1].Value as string : null;
        var types = ParamDecl(decl);
        foreach (var p in ps.Skip(decl != null ? 2 : 1))
          sc.Vars[p.Name] = new Var(types.TryGetValue(p.Name, out var d) ? d.type : p.Type, p.Value);
        try { ExecList(Tok.Lex(ps[0].Value as string ?? ""), sc); } catch (ReturnSignal) { }
      }
      else CallProc(proc, ps.Select(p => (p.Name, (object)p.Value, p.Output, p.Output ? p.Name : null)).ToList(), sc, sc);
    }
    catch (Exception e) when (e is not ReturnSignal) { failed = true; Fail(e); }
    finally { inRpc = false; }
    if (!failed)
    {
      Out.ReturnStatus(0);
      int i = 0;
      foreach (var p in ps)
      {
        if (p.Output && sc.Vars.TryGetValue(p.Name, out var v))
        {
          var t = Val.TypeOf(v.Type) ?? T.NVarChar;
          Out.ReturnValue(i, p.Name, new Column { Type = t, Max = t is T.NVarChar or T.VarBinary }, v.V);
        }
        i++;
      }
    }
    Out.Done(0xFE, failed ? 2 : 0, 0, 0);
  }

  static Dictionary<string, (string type, bool output)> ParamDecl(string decl)
  {
    var r = new Dictionary<string, (string, bool)>(StringComparer.OrdinalIgnoreCase);
    if (string.IsNullOrWhiteSpace(decl)) return r;
    foreach (var part in Split(Tok.Lex(decl), 0, ","))
    {
      if (part.Count < 2 || part[0].K != K.Var) continue;
      int j = part[1].Is("AS") ? 2 : 1;
      var type = Tok.Text(part.GetRange(j, part.Count - j).TakeWhile(x => !x.Is("OUTPUT", "OUT", "READONLY", "=")).ToList());
      r[part[0].T] = (type, part.Any(x => x.Is("OUTPUT", "OUT")));
    }
    return r;
  }

  void StmtDone(long count, int cmd) { rowCount = count; Out.Done(inRpc ? 0xFF : 0xFD, 0x01 | (noCount ? 0 : 0x10), cmd, count); }

  // ---------- control flow ----------

  static readonly HashSet<string> StartKw = new(StringComparer.OrdinalIgnoreCase)
  {
    "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "GRANT", "DENY", "REVOKE", "DECLARE", "SET", "IF", "ELSE",
    "BEGIN", "END", "EXEC", "EXECUTE", "PRINT", "USE", "RETURN", "COMMIT", "ROLLBACK", "SAVE", "WHILE", "RAISERROR", "THROW", "BACKUP", "RESTORE",
  };

  void ExecList(List<Tok> t, Scope sc)
  {
    for (int i = 0; i < t.Count;)
    {
      Stmt(t, ref i, sc, true);
      if (i < t.Count && t[i].Is("END")) throw new SqlError(102, "Incorrect syntax near 'END'.");
    }
  }

  void Stmt(List<Tok> t, ref int i, Scope sc, bool run)
  {
    while (i < t.Count && t[i].Sym(";")) i++;
    if (i >= t.Count || t[i].Is("END")) return;
    var k = t[i];
    if (k.Is("BEGIN") && i + 1 < t.Count && t[i + 1].Is("TRAN", "TRANSACTION"))
    {
      i += 2; if (i < t.Count && (t[i].K is K.QId or K.Var || t[i].K == K.Id && !StartKw.Contains(t[i].T))) i++;
      if (run) Begin();
      return;
    }
    // BEGIN TRY, BEGIN CATCH and BEGIN DISTRIBUTED are refused here as unsupported statements,
    // whereas SQL Server runs TRY/CATCH blocks and distributed transactions.
    if (k.Is("BEGIN") && i + 1 < t.Count && t[i + 1].Is("TRY", "CATCH", "DISTRIBUTED")) throw Unsupported(t.GetRange(i, Math.Min(3, t.Count - i)));
    if (k.Is("BEGIN"))
    {
      i++;
      while (i < t.Count && !t[i].Is("END")) Stmt(t, ref i, sc, run);
      if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near 'BEGIN': missing END.");
      i++; return;
    }
    if (k.Is("IF"))
    {
      i++; int e = End(t, i, true);
      bool c = run && Bool(t.GetRange(i, e - i), sc);
      i = e; Stmt(t, ref i, sc, run && c);
      int j = i; while (j < t.Count && t[j].Sym(";")) j++;
      if (j < t.Count && t[j].Is("ELSE")) { i = j + 1; Stmt(t, ref i, sc, run && !c); }
      return;
    }
    int end = End(t, i, false);
    var st = t.GetRange(i, end - i); i = end;
    if (run) Simple(st, sc);
    else if (st[0].Is("DECLARE")) // T-SQL declares variables even in a branch that does not run
      foreach (var d in Split(st, 1, ",").Where(d => d.Count > 1 && d[0].K == K.Var))
        sc.Vars.TryAdd(d[0].T, new Var(Tok.Text(d.Skip(1).TakeWhile(x => !x.Sym("=")).ToList()), null));
  }

  /// <summary>Where a statement (or an IF condition) that starts at i ends.</summary>
  static int End(List<Tok> t, int i, bool cond)
  {
    var first = t[i]; int depth = 0, cases = 0; bool set = false, select = false, values = false;
    if (!cond && first.Is("CREATE", "ALTER"))
    {
      int j = i + 1; if (j + 1 < t.Count && t[j].Is("OR")) j += 2;
      if (j < t.Count && t[j].Is("PROC", "PROCEDURE", "VIEW", "FUNCTION", "TRIGGER")) return t.Count;
    }
    for (int j = cond ? i : i + 1; j < t.Count; j++)
    {
      var x = t[j];
      if (x.Sym("(")) { depth++; continue; }
      if (x.Sym(")")) { depth--; continue; }
      if (depth > 0) continue;
      if (x.Sym(";")) return j;
      if (x.K != K.Id) continue;
      if (x.Is("CASE")) { cases++; continue; }
      if (x.Is("END") && cases > 0) { cases--; continue; }
      if (x.Is("ELSE") && cases > 0) continue;
      if (x.Is("VALUES")) values = true;
      if (!StartKw.Contains(x.T)) continue;
      if (cond) return j;
      var prev = t[j - 1];
      if (prev.Sym(",") || prev.Is("UNION", "ALL", "EXCEPT", "INTERSECT", "THEN", "ON", "GRANT", "DENY", "REVOKE", "AS", "FOR")) continue;
      if (x.Is("SELECT") && first.Is("INSERT") && !values && !select) { select = true; continue; }
      if (x.Is("SET") && (first.Is("UPDATE") && !set || first.Is("ALTER", "MERGE"))) { set = true; continue; }
      if (x.Is("INSERT", "UPDATE", "DELETE") && first.Is("MERGE")) continue;
      return j;
    }
    return t.Count;
  }

  static List<List<Tok>> Split(List<Tok> t, int from, string sep)
  {
    var r = new List<List<Tok>>(); var cur = new List<Tok>(); int d = 0;
    for (int i = from; i < t.Count; i++)
    {
      if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--;
      if (d == 0 && t[i].Sym(sep)) { r.Add(cur); cur = new List<Tok>(); } else cur.Add(t[i]);
    }
    r.Add(cur);
    return r;
  }

  static int Close(List<Tok> t, int open)
  {
    int d = 0;
    for (int i = open; i < t.Count; i++) { if (t[i].Sym("(")) d++; else if (t[i].Sym(")") && --d == 0) return i; }
    throw new SqlError(102, "Incorrect syntax: missing ')'.");
  }

  static SqlError Unsupported(List<Tok> st) => new(102, "The SQL Server stand-in does not support this statement: " + Tok.Text(st));

  void Simple(List<Tok> st, Scope sc)
  {
    var k = st[0];
    switch (k.K == K.Id ? k.U : "")
    {
      case "SELECT": case "INSERT": case "UPDATE": case "DELETE": case "MERGE": Dml(st, sc); break;
      case "DECLARE": Declare(st, sc); break;
      case "SET": Set(st, sc); break;
      case "PRINT": Out.Info(Convert.ToString(Val.To(T.NVarChar, Eval(st.GetRange(1, st.Count - 1), sc)))); break;
      case "EXEC": case "EXECUTE": Exec(st, sc); break;
      case "USE": Use(st.Count == 2 && st[1].Name ? st[1].T : throw Unsupported(st)); break;
      case "RETURN": throw new ReturnSignal();
      case "COMMIT": Commit(); break;
      case "ROLLBACK": if (st.Count > 2 && st[1].Is("TRAN", "TRANSACTION")) Rollback(st[2].T); else Rollback(); break;
      case "SAVE": Save(st.Count > 2 ? st[2].T : throw Unsupported(st)); break;
      case "CREATE": case "ALTER": Ddl(st, sc); break;
      case "BACKUP": case "RESTORE": BackupRestore(st, sc); break;
      case "GRANT": case "DENY": case "REVOKE": Grant(st); break;
      default: throw Unsupported(st);
    }
  }

  void Use(string db)
  {
    if (Db.Equals(db, StringComparison.OrdinalIgnoreCase)) return;
    // Once the transaction has written, USE fails here, whereas SQL Server lets a session change
    // its database inside an open transaction.
    if (sqliteTx) throw new SqlError(3902, "The stand-in cannot switch databases inside a transaction that has written.");
    if (Q1("SELECT name FROM " + M + "__databases WHERE name = @a", db) is not string name) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
    var old = Db; Open(name);
    if (DbUser(Login) == null) { Open(old); throw new SqlError(916, $"The server principal \"{Login}\" is not able to access the database \"{name}\" under the current security context."); }
    Out.EnvChange(1, name, old);
    Out.Info($"Changed database context to '{name}'.");
  }

  void Declare(List<Tok> st, Scope sc)
  {
    foreach (var d in Split(st, 1, ","))
    {
      if (d.Count < 2 || d[0].K != K.Var) throw Unsupported(st);
      int j = d[1].Is("AS") ? 2 : 1;
      // Table variables and cursor variables are refused here, whereas SQL Server accepts DECLARE
      // @t TABLE (...) and DECLARE @c CURSOR.
      if (d[j].Is("TABLE", "CURSOR")) throw Unsupported(st);
      int eq = d.FindIndex(x => x.Sym("="));
      var type = Tok.Text(d.GetRange(j, (eq < 0 ? d.Count : eq) - j));
      sc.Vars[d[0].T] = new Var(type, eq < 0 ? null : Coerce(type, Eval(d.GetRange(eq + 1, d.Count - eq - 1), sc)));
    }
  }

  static object Coerce(string type, object v)
  {
    var t = Val.TypeOf(type);
    if (v is null or DBNull || t == null) return v is DBNull ? null : v;
    return t switch
    {
      T.Int or T.BigInt or T.SmallInt or T.TinyInt or T.Bit => Val.To(t.Value, v) is long l && t == T.Bit ? (l != 0 ? 1L : 0L) : Val.To(t.Value, v),
      T.Float => Val.To(T.Float, v), T.NVarChar => Val.To(T.NVarChar, v), T.VarBinary => Val.To(T.VarBinary, v),
      _ => v,
    };
  }

  void Set(List<Tok> st, Scope sc)
  {
    if (st.Count >= 3 && st[1].K == K.Var)
    {
      if (!sc.Vars.TryGetValue(st[1].T, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{st[1].T}\".");
      if (!st[2].Sym("=")) throw Unsupported(st);
      v.V = Coerce(v.Type, Eval(st.GetRange(3, st.Count - 3), sc));
      return;
    }
    var name = st.Count > 1 ? st[1].U : "";
    bool on = st.Count > 2 && st[^1].Is("ON");
    // Only SET NOCOUNT ON or OFF and SET IMPLICIT_TRANSACTIONS OFF are accepted, and every other
    // SET option fails as unsupported. SQL Server accepts its other session options, such as
    // XACT_ABORT, ANSI_NULLS and LOCK_TIMEOUT.
    if (name == "NOCOUNT") noCount = on;
    else if (name != "IMPLICIT_TRANSACTIONS" || on) throw Unsupported(st);
  }

  // ---------- expressions and statements on SQLite ----------

  object Eval(List<Tok> e, Scope sc)
  {
    if (e.Count == 0) throw new SqlError(102, "Incorrect syntax: missing expression.");
    var rows = Run([new Tok(K.Id, "SELECT"), .. e], sc, out _, out _);
    return rows.Count == 0 ? null : rows[0][0];
  }

  bool Bool(List<Tok> c, Scope sc)
  {
    var rows = Run([new Tok(K.Id, "SELECT"), new Tok(K.Id, "CASE"), new Tok(K.Id, "WHEN"), .. c, new Tok(K.Raw, "THEN 1 ELSE 0 END")], sc, out _, out _);
    return rows.Count > 0 && Convert.ToInt64(rows[0][0]) == 1;
  }

  void Dml(List<Tok> st, Scope sc)
  {
    if (st[0].Is("MERGE")) { Merge(st, sc); return; }
    if (st[0].Is("SELECT") && st.Count > 2 && st[1].K == K.Var && st[2].Sym("="))
    {
      int from = st.FindIndex(x => x.Is("FROM")); if (from < 0) from = st.Count;
      var items = Split(st.GetRange(0, from), 1, ",");
      var q = new List<Tok> { new(K.Id, "SELECT") };
      foreach (var it in items)
      {
        if (it.Count < 3 || it[0].K != K.Var || !it[1].Sym("=")) throw Unsupported(st);
        if (q.Count > 1) q.Add(new Tok(K.Sym, ","));
        q.AddRange(it.Skip(2));
      }
      q.AddRange(st.Skip(from));
      var rows = Run(q, sc, out _, out _);
      if (rows.Count > 0)
        for (int i = 0; i < items.Count; i++)
        {
          if (!sc.Vars.TryGetValue(items[i][0].T, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{items[i][0].T}\".");
          v.V = Coerce(v.Type, rows[^1][i]);
        }
      rowCount = rows.Count;
      return;
    }
    var result = Run(st, sc, out var cols, out var affected);
    if (cols != null) Out.ResultSet(cols, result);
    StmtDone(cols != null && st[0].Is("SELECT") ? result.Count : affected, st[0].Is("SELECT") ? 0xC1 : 0xC3);
  }

  /// <summary>EF's batched insert: MERGE t USING (VALUES (...), ...) AS i (cols) ON 1=0 WHEN NOT MATCHED THEN
  /// INSERT (cols) VALUES (i.cols) OUTPUT ...; run as one INSERT per row.</summary>
  void Merge(List<Tok> st, Scope sc)
  {
    int u = st.FindIndex(x => x.Is("USING"));
    if (u < 0 || u + 2 >= st.Count || !st[u + 1].Sym("(") || !st[u + 2].Is("VALUES")) throw Unsupported(st);
    var target = st.GetRange(st[1].Is("INTO") ? 2 : 1, u - (st[1].Is("INTO") ? 2 : 1));
    int close = Close(st, u + 1);
    var rows = Split(st.GetRange(u + 3, close - u - 3), 0, ",").Select(r => r.Count >= 2 && r[0].Sym("(") ? r.GetRange(1, r.Count - 2) : throw Unsupported(st)).Select(r => Split(r, 0, ",")).ToList();
    int j = close + 1; if (st[j].Is("AS")) j++;
    var alias = st[j++].T;
    int cc = Close(st, j); var names = st.GetRange(j + 1, cc - j - 1).Where(x => x.Name).Select(x => x.T).ToList();
    int w = st.FindIndex(cc, x => x.Is("WHEN"));
    if (w < 0 || !st[w + 1].Is("NOT") || !st[w + 2].Is("MATCHED")) throw Unsupported(st);
    int ins = st.FindIndex(w, x => x.Is("INSERT"));
    int valuesAt = st.FindIndex(ins, x => x.Is("VALUES"));
    int vclose = Close(st, valuesAt + 1);
    if (st.Skip(vclose + 1).Any(x => x.Is("WHEN"))) throw Unsupported(st);
    var output = st.Skip(vclose + 1).ToList();
    var all = new List<object[]>(); Column[] cols = null; long count = 0;
    foreach (var row in rows)
    {
      List<Tok> Sub(IEnumerable<Tok> src)
      {
        var l = src.ToList(); var r = new List<Tok>();
        for (int i = 0; i < l.Count; i++)
        {
          if (l[i].Name && l[i].T.Equals(alias, StringComparison.OrdinalIgnoreCase) && i + 2 < l.Count && l[i + 1].Sym("."))
          {
            int n = names.FindIndex(x => x.Equals(l[i + 2].T, StringComparison.OrdinalIgnoreCase));
            if (n < 0) throw Unsupported(st);
            r.Add(new Tok(K.Sym, "(")); r.AddRange(row[n]); r.Add(new Tok(K.Sym, ")")); i += 2;
          }
          else r.Add(l[i]);
        }
        return r;
      }
      var q = new List<Tok> { new(K.Id, "INSERT"), new(K.Id, "INTO") };
      q.AddRange(target); q.AddRange(st.GetRange(ins + 1, valuesAt - ins - 1)); q.AddRange(Sub(st.GetRange(valuesAt, vclose - valuesAt + 1))); q.AddRange(Sub(output));
      all.AddRange(Run(q, sc, out var c, out var a));
      cols ??= c; count += a;
    }
    if (cols != null) Out.ResultSet(cols, all);
    StmtDone(count, 0xC3);
  }

  /// <summary>Runs one statement on SQLite; returns its rows (cols is null when it returns none).</summary>
  List<object[]> Run(List<Tok> st, Scope sc, out Column[] cols, out long affected)
  {
    var rw = Rewrite(st, sc);
    if (Trace) Console.Error.WriteLine($"[{Db}] {rw.Sql}");
    bool write = st[0].Is("INSERT", "UPDATE", "DELETE") || rw.Lock && tranCount > 0;
    if (write) Acquire();
    try
    {
      using var cmd = conn.CreateCommand();
      cmd.CommandText = rw.Sql;
      foreach (var p in rw.Params)
      {
        object v;
        if (p == "@_rc") v = rowCount;
        else if (sc.Vars.TryGetValue(p, out var var)) v = Val.Db(var.V);
        else throw new SqlError(137, $"Must declare the scalar variable \"{p}\".");
        cmd.Parameters.AddWithValue(p, v ?? DBNull.Value);
      }
      var rows = new List<object[]>();
      using var r = cmd.ExecuteReader();
      cols = null;
      if (r.FieldCount > 0)
      {
        var decl = Enumerable.Range(0, r.FieldCount).Select(i => { try { return r.GetDataTypeName(i); } catch (Exception) { return ""; } }).ToArray();
        while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null; rows.Add(row); }
        cols = new Column[r.FieldCount];
        for (int i = 0; i < cols.Length; i++)
        {
          string hint = rw.Hints != null && rw.Hints.Count == cols.Length ? rw.Hints[i] : null;
          var d = decl[i]?.ToUpperInvariant();
          var t = Val.TypeOf(hint) ?? (d is "INTEGER" or "REAL" or "TEXT" or "BLOB" or "" or null ? null : Val.TypeOf(decl[i])) ?? Infer(rows, i);
          var name = r.GetName(i);
          cols[i] = new Column
          {
            Name = name.IndexOfAny(['(', ' ', '\'', '"']) >= 0 || name.Length > 128 ? "" : name, Type = t,
            Max = rows.Any(x => x[i] is string s && s.Length > 4000 || x[i] is byte[] b && b.Length > 8000),
          };
        }
      }
      while (r.NextResult()) { }
      affected = r.RecordsAffected < 0 ? rows.Count : r.RecordsAffected;
      return rows;
    }
    finally { if (write && tranCount == 0) Release(); }
  }

  static T Infer(List<object[]> rows, int i)
  {
    var vs = rows.Select(r => r[i]).Where(v => v != null).ToList();
    if (vs.Any(v => v is string)) return T.NVarChar;
    if (vs.Any(v => v is byte[])) return T.VarBinary;
    if (vs.Any(v => v is double)) return T.Float;
    return vs.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? T.BigInt : T.Int;
  }

  public object Q1(string sql, params object[] args) => Q(sql, args).FirstOrDefault()?[0];

  public List<object[]> Q(string sql, params object[] args)
  {
    using var cmd = conn.CreateCommand(); cmd.CommandText = sql;
    for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@" + (char)('a' + i), Val.Db(args[i]) ?? DBNull.Value);
    var rows = new List<object[]>();
    using var r = cmd.ExecuteReader();
    while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null; rows.Add(row); }
    return rows;
  }

  void X(string sql, params object[] args)
  {
    using var cmd = conn.CreateCommand(); cmd.CommandText = sql;
    for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@" + (char)('a' + i), Val.Db(args[i]) ?? DBNull.Value);
    cmd.ExecuteNonQuery();
  }

  /// <summary>Writes to the stand-in's own tables, under the write lock.</summary>
  void W(string sql, params object[] args)
  {
    Acquire();
    try { X(sql, args); } finally { if (tranCount == 0) Release(); }
  }

  // ---------- EXEC ----------

  void Exec(List<Tok> st, Scope sc)
  {
    if (st.Count > 1 && st[1].Sym("("))
    {
      var sql = Convert.ToString(Eval(st.GetRange(2, Close(st, 1) - 2), sc));
      ExecList(Tok.Lex(sql), new Scope());
      return;
    }
    int i = 1; var name = new StringBuilder();
    while (i < st.Count && (st[i].Name || st[i].Sym("."))) name.Append(st[i++].T);
    var proc = name.ToString();
    var args = new List<(string, object, bool, string)>();
    if (i < st.Count)
      foreach (var a in Split(st, i, ","))
      {
        string pn = null; var e = a;
        if (a.Count > 2 && a[0].K == K.Var && a[1].Sym("=")) { pn = a[0].T; e = a.GetRange(2, a.Count - 2); }
        bool output = e.Count > 0 && e[^1].Is("OUTPUT", "OUT"); if (output) e = e.GetRange(0, e.Count - 1);
        args.Add((pn, e.Count == 1 && e[0].Is("DEFAULT") ? null : Eval(e, sc), output, output && e.Count == 1 && e[0].K == K.Var ? e[0].T : null));
      }
    CallProc(proc, args, sc, null);
  }

  /// <summary>System procedures, sp_executesql and procedures made with CREATE PROCEDURE.</summary>
  void CallProc(string proc, List<(string name, object value, bool output, string target)> args, Scope caller, Scope rpcScope)
  {
    var parts = proc.Split('.'); var p = parts[^1]; var schema = parts.Length > 1 && parts[^2] != "" ? parts[^2] : "dbo";
    string A(int i) => i < args.Count ? Convert.ToString(args[i].value) : null;
    switch (p.ToLowerInvariant())
    {
      case "sp_executesql":
      {
        var types = ParamDecl(A(1)); var sc = new Scope(); var names = types.Keys.ToList();
        for (int i = 2; i < args.Count; i++)
        {
          var n = args[i].name ?? (i - 2 < names.Count ? names[i - 2] : throw new SqlError(8144, "Procedure or function has too many arguments specified."));
          sc.Vars[n] = new Var(types.TryGetValue(n, out var d) ? d.type : null, args[i].value);
        }
        try { ExecList(Tok.Lex(A(0) ?? ""), sc); } catch (ReturnSignal) { }
        CopyOut(args, sc, names, 2, caller);
        return;
      }
    }
    var row = Q("SELECT params, body FROM main.__procs WHERE name = @a", schema + "." + p).FirstOrDefault();
    if (row == null) throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
    var decl = ParamDecl((string)row[0]); var pnames = decl.Keys.ToList(); var scope = rpcScope ?? new Scope();
    var bodyScope = new Scope();
    // Parameters start as NULL, and ParamDecl drops any "= default" text. A parameter the caller
    // leaves out therefore stays NULL here. SQL Server uses its declared default, or raises error
    // 201 when there is no default.
    foreach (var (n, (type, _)) in decl) bodyScope.Vars[n] = new Var(type, null);
    for (int i = 0; i < args.Count; i++)
    {
      var n = args[i].name ?? (i < pnames.Count ? pnames[i] : throw new SqlError(8144, $"Procedure or function {p} has too many arguments specified."));
      if (!bodyScope.Vars.TryGetValue(n, out var v)) throw new SqlError(8145, $"{n} is not a parameter for procedure {p}.");
      v.V = Coerce(v.Type, args[i].value);
    }
    try { ExecList(Tok.Lex((string)row[1]), bodyScope); } catch (ReturnSignal) { }
    CopyOut(args, bodyScope, pnames, 0, caller);
    if (rpcScope != null) foreach (var a in args) if (a.output && bodyScope.Vars.TryGetValue(a.name, out var v)) rpcScope.Vars[a.name] = v;
  }

  static void CopyOut(List<(string name, object value, bool output, string target)> args, Scope inner, List<string> names, int skip, Scope caller)
  {
    for (int i = skip; i < args.Count; i++)
    {
      var n = args[i].name ?? (i - skip < names.Count ? names[i - skip] : null);
      if (args[i].target != null && n != null && inner.Vars.TryGetValue(n, out var v) && caller.Vars.TryGetValue(args[i].target, out var c)) c.V = Coerce(c.Type, v.V);
    }
  }
}
