// Stand-in for Microsoft SQL Server: CREATE/ALTER, BACKUP/RESTORE and GRANT/DENY/REVOKE on the stand-in's SQLite files.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public partial class Session
{
  void NeedServer(string perm, int number, string msg) { if (!ServerPerms(Login).Contains(perm)) throw new SqlError(number, msg, 14); }
  void NeedDb(string perm) { if (!DbPerms(DbUser(Login)).Contains(perm)) throw new SqlError(262, $"{perm} permission denied in database '{Db}'.", 14); }

  /// <summary>
  /// An unqualified name gets schema dbo in this stub, where SQL Server uses the caller's default
  /// schema, and any database or server part of a longer name is dropped.
  /// </summary>
  static (string schema, string name) Name(List<Tok> t, ref int i)
  {
    var parts = new List<string> { t[i++].T };
    while (i + 1 < t.Count && t[i].Sym(".") && t[i + 1].Name) { parts.Add(t[i + 1].T); i += 2; }
    return (parts.Count > 1 ? parts[^2] : "dbo", parts[^1]);
  }

  static string SqliteName((string schema, string name) n) => Eq(n.schema, "dbo") ? n.name : n.schema + "." + n.name;
  static string Qn(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

  string Str(List<Tok> t, int i) => t[i].K == K.Str || t[i].Name ? t[i].T : throw Unsupported(t);

  void Ddl(List<Tok> st, Scope sc)
  {
    int i = 1; bool alter = st[0].Is("ALTER"), create = st[0].Is("CREATE");
    if (create && st[1].Is("OR") && st[2].Is("ALTER")) { i = 3; alter = true; }
    bool unique = false;
    while (st[i].Is("UNIQUE", "CLUSTERED", "NONCLUSTERED")) { unique |= st[i].Is("UNIQUE"); i++; }
    var kind = st[i++].U;
    switch (kind)
    {
      case "DATABASE" when create:
      {
        var n = st[i].T;
        // Only a COLLATE clause may follow the name, and its collation is ignored; the file, size
        // and other options SQL Server accepts are rejected.
        if (st.Count > i + 1 && !st[i + 1].Is("COLLATE")) throw Unsupported(st);
        if (tranCount > 0) throw new SqlError(226, "CREATE DATABASE statement not allowed within multi-statement transaction.");
        NeedServer("CREATE ANY DATABASE", 262, "CREATE DATABASE permission denied in database 'master'.");
        if (IsDatabase(n)) throw new SqlError(1801, $"Database '{n}' already exists. Choose a different database name.");
        Server.Open(n, null).Dispose();
        AddDatabase(n);
        return;
      }
      case "TABLE" when create: NeedDb("CREATE TABLE"); CreateTable(st, i); return;
      case "INDEX" when create:
      {
        NeedDb("ALTER");
        var n = st[i++].T; if (!st[i++].Is("ON")) throw Unsupported(st);
        var table = SqliteName(Name(st, ref i));
        int c = Close(st, i);
        var cols = Split(st.GetRange(i + 1, c - i - 1), 0, ",").Select(x => Qn(x[0].T) + (x.Count > 1 && x[1].Is("DESC") ? " DESC" : ""));
        var where = st.FindIndex(c, x => x.Is("WHERE"));
        var filter = where < 0 ? "" : " WHERE " + Rewrite(st.GetRange(where + 1, End(st, where + 1, new[] { "WITH", "ON" }) - where - 1), sc).Sql;
        W($"CREATE {(unique ? "UNIQUE " : "")}INDEX {Qn(table + "." + n)} ON {Qn(table)} ({string.Join(", ", cols)}){filter}");
        return;
      }
      case "PROC": case "PROCEDURE":
      {
        NeedDb("CREATE PROCEDURE");
        var n = Name(st, ref i); int a = st.FindIndex(i, x => x.Is("AS"));
        var ps = st.GetRange(i, a - i); if (ps.Count > 0 && ps[0].Sym("(")) ps = ps.GetRange(1, ps.Count - 2);
        int w = ps.FindIndex(x => x.Is("WITH")); if (w >= 0) ps = ps.GetRange(0, w);
        // Unlike SQL Server, ALTER PROCEDURE on a missing procedure creates it, the duplicate
        // check sees only procedures and not tables of that name, and the body is stored as text
        // without being parsed.
        if (!alter && Q1("SELECT 1 FROM main.__procs WHERE name = @a", n.schema + "." + n.name) != null) throw new SqlError(2714, $"There is already an object named '{n.name}' in the database.");
        W("INSERT OR REPLACE INTO main.__procs VALUES (@a, @b, @c)", n.schema + "." + n.name, Tok.Text(ps), Tok.Text(st.GetRange(a + 1, st.Count - a - 1)));
        return;
      }
      case "SCHEMA" when create:
        NeedDb("CREATE SCHEMA");
        if (IsSchema(st[i].T)) throw new SqlError(2714, $"There is already an object named '{st[i].T}' in the database.");
        W("INSERT INTO main.__schemas(id, name) VALUES ((SELECT max(4, ifnull(max(id), 4)) + 1 FROM main.__schemas), @a)", st[i].T); return;
      case "LOGIN" when create:
      {
        var n = st[i].T;
        if (st[i + 1].Is("FROM") && st[i + 2].Is("WINDOWS")) { CreateLogin(n, null, true); return; }
        if (!st[i + 1].Is("WITH") || !st[i + 2].Is("PASSWORD")) throw Unsupported(st);
        CreateLogin(n, Str(st, i + 4), false);
        return;
      }
      case "USER" when create:
      {
        var n = st[i].T; string login = n;
        // CREATE USER u WITHOUT LOGIN maps u to a login named u here, so it fails with 15007
        // unless such a login exists; SQL Server creates a user with no login.
        if (i + 2 < st.Count && st[i + 1].Is("FOR", "FROM") && st[i + 2].Is("LOGIN")) login = st[i + 3].T;
        CreateUser(n, login);
        return;
      }
      case "ROLE" when alter: RoleMember(st, i, false); return;
      case "SERVER" when st[i].Is("ROLE"): RoleMember(st, i + 1, true); return;
    }
    throw Unsupported(st);
  }

  void AddDatabase(string n) => W("INSERT INTO " + M + "__databases VALUES (@a, (SELECT max(dbid) + 1 FROM " + M + "__databases), @b, @c)", n, Login, Val.Dt(DateTime.Now));

  /// <summary>BACKUP DATABASE d TO DISK = f [WITH COPY_ONLY, INIT]: a consistent copy of d's SQLite file (SQLite's
  /// backup API) that names the database it holds. RESTORE DATABASE d FROM DISK = f [WITH REPLACE, RECOVERY,
  /// MOVE logical TO file]: d made from such a copy; an existing d only with REPLACE. A relative f is in the data
  /// folder. The stand-in keeps every database's file in its data folder, so a MOVE only has to name a file of the backup.</summary>
  void BackupRestore(List<Tok> st, Scope sc)
  {
    bool backup = st[0].Is("BACKUP");
    if (st.Count < 7 || !st[1].Is("DATABASE") || !st[3].Is(backup ? "TO" : "FROM") || !st[4].Is("DISK") || !st[5].Sym("=")) throw Unsupported(st);
    if (tranCount > 0) throw new SqlError(3021, "Cannot perform a backup or restore operation within a transaction.");
    var db = st[2].K == K.Var ? Literal([st[2]], sc, st) as string : st[2].Name ? st[2].T : throw Unsupported(st);
    int w = End(st, 6, ["WITH"]);
    var file = Path.Combine(Server.Data, Convert.ToString(Eval(st.GetRange(6, w - 6), sc)).Replace('\\', Path.DirectorySeparatorChar));
    bool init = false, replace = false; var moves = new List<string>();
    foreach (var o in w < st.Count ? Split(st, w + 1, ",") : [])
    {
      int to = End(o, 1, ["TO"]);
      if (o.Count == 1 && o[0].Is(backup ? ["COPY_ONLY", "INIT"] : ["REPLACE", "RECOVERY"])) { init |= o[0].Is("INIT"); replace |= o[0].Is("REPLACE"); }
      else if (!backup && o[0].Is("MOVE") && to > 1 && to + 1 < o.Count) { moves.Add(Convert.ToString(Eval(o.GetRange(1, to - 1), sc))); Eval(o.GetRange(to + 1, o.Count - to - 1), sc); }
      else throw Unsupported(st);
    }
    SqliteConnection OpenFile() { var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()); c.Open(); return c; }
    var name = Q1("SELECT name FROM " + M + "__databases WHERE name = @a", db) as string;
    if (backup)
    {
      // No BACKUP DATABASE permission is checked here, unlike SQL Server.
      if (name == null) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
      if (File.Exists(file) && !init) throw Unsupported(st); // the stand-in keeps one backup set per file
      File.Delete(file);
      using var source = Server.Open(name, null); using var copy = OpenFile();
      source.BackupDatabase(copy);
      using var cmd = copy.CreateCommand(); cmd.CommandText = "PRAGMA journal_mode=DELETE; CREATE TABLE __backup AS SELECT @a AS name"; cmd.Parameters.AddWithValue("@a", name); cmd.ExecuteNonQuery();
      return;
    }
    if (!File.Exists(file)) throw new SqlError(3201, $"Cannot open backup device '{file}'. Operating system error 2(The system cannot find the file specified.).");
    using var backupFile = OpenFile();
    string from;
    using (var cmd = backupFile.CreateCommand())
      try { cmd.CommandText = "SELECT name FROM __backup"; from = (string)cmd.ExecuteScalar(); }
      catch (SqliteException) { throw new SqlError(3241, $"The media family on device '{file}' is incorrectly formed. SQL Server cannot process this media family."); }
    foreach (var m in moves)
      if (!Eq(m, from) && !Eq(m, from + "_log")) throw new SqlError(3234, $"Logical file '{m}' is not part of database '{db}'. Use RESTORE FILELISTONLY to list the logical file names.");
    // Any existing target needs REPLACE here, even when the backup came from that same database;
    // SQL Server raises 3154 only for a backup of another database. Restoring over an existing
    // database checks no permission.
    if (name != null && !replace) throw new SqlError(3154, $"The backup set holds a backup of a database other than the existing '{name}' database.");
    if (name == null) NeedServer("CREATE ANY DATABASE", 262, "CREATE DATABASE permission denied in database 'master'.");
    using (var target = Server.Open(name ?? db, null))
    {
      backupFile.BackupDatabase(target);
      using var cmd = target.CreateCommand(); cmd.CommandText = "DROP TABLE __backup"; cmd.ExecuteNonQuery();
    }
    if (name == null) AddDatabase(db);
  }

  static int End(List<Tok> t, int from, string[] stop)
  {
    int d = 0;
    for (int i = from; i < t.Count; i++) { if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--; else if (d == 0 && t[i].Is(stop)) return i; }
    return t.Count;
  }

  void RoleMember(List<Tok> st, int i, bool server)
  {
    var role = st[i].T;
    if (!st[i + 1].Is("ADD", "DROP") || !st[i + 2].Is("MEMBER")) throw Unsupported(st);
    if (server) ServerRole(role, st[i + 3].T, st[i + 1].Is("ADD")); else Role(role, st[i + 3].T, st[i + 1].Is("ADD"));
  }

  void Role(string role, string member, bool add)
  {
    if (!DbRoles(DbUser(Login)).Contains("db_owner") && !DbRoles(DbUser(Login)).Contains("db_securityadmin")) throw new SqlError(15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.", 14);
    if (!RoleExists(role)) throw new SqlError(15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.");
    if (Q1("SELECT 1 FROM main.__users WHERE name = @a", member) == null) throw new SqlError(15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission.");
    W(add ? "INSERT OR IGNORE INTO main.__rolemembers VALUES (@a, @b)" : "DELETE FROM main.__rolemembers WHERE role = @a AND member = @b", role, member);
  }

  void ServerRole(string role, string login, bool add)
  {
    if (!FixedServerRoles.Any(x => Eq(x, role))) throw new SqlError(15151, $"Cannot alter the server role '{role}', because it does not exist or you do not have permission.");
    var mine = ServerRoles(Login);
    if (!mine.Contains("sysadmin") && !(mine.Contains("securityadmin") && !Eq(role, "sysadmin"))) throw new SqlError(15247, "User does not have permission to perform this action.", 14);
    if (Q1("SELECT 1 FROM " + M + "__logins WHERE name = @a", login) == null) throw new SqlError(15151, $"Cannot add the principal '{login}', because it does not exist or you do not have permission.");
    W(add ? "INSERT OR IGNORE INTO " + M + "__srvroles VALUES (@a, @b)" : "DELETE FROM " + M + "__srvroles WHERE role = @a AND member = @b", role, login);
  }

  void CreateLogin(string name, string password, bool windows)
  {
    NeedServer("ALTER ANY LOGIN", 15247, "User does not have permission to perform this action.");
    if (Q1("SELECT 1 FROM " + M + "__logins WHERE name = @a", name) != null) throw new SqlError(15025, $"The server principal '{name}' already exists.");
    W("INSERT INTO " + M + "__logins(id, name, password, windows, created) VALUES ((SELECT max(max(id), 256) + 1 FROM " + M + "__logins), @a, @b, @c, @d)",
      name, password, windows ? 1L : 0L, Val.Dt(DateTime.Now));
  }

  void CreateUser(string name, string login)
  {
    NeedDb("ALTER ANY USER");
    if (Q1("SELECT 1 FROM main.__users WHERE name = @a", name) != null || Eq(name, "dbo") || Eq(name, "guest")) throw new SqlError(15023, $"User, group, or role '{name}' already exists in the current database.");
    if (login != null && Q1("SELECT 1 FROM " + M + "__logins WHERE name = @a", login) == null) throw new SqlError(15007, $"'{login}' is not a valid login or you do not have permission.");
    if (login != null && Q1("SELECT name FROM main.__users WHERE login = @a", login) is string other) throw new SqlError(15063, $"The login already has an account under a different user name ({other}).");
    W("INSERT INTO main.__users(name, login) VALUES (@a, @b)", name, login);
  }

  void CreateTable(List<Tok> st, int i)
  {
    var n = Name(st, ref i);
    if (!Eq(n.schema, "dbo") && !IsSchema(n.schema)) throw new SqlError(2760, $"The specified schema name \"{n.schema}\" either does not exist or you do not have permission to use it.");
    var table = SqliteName(n);
    if (Q1("SELECT 1 FROM main.sqlite_master WHERE name = @a", table) != null) throw new SqlError(2714, $"There is already an object named '{n.name}' in the database.");
    int c = Close(st, i);
    var defs = Split(st.GetRange(i + 1, c - i - 1), 0, ",");
    string identity = null; long seed = 1; var outDefs = new List<string>();
    foreach (var d in defs.Where(d => !IsConstraint(d)))
    {
      outDefs.Add(ColumnDef(d, out var id, out var s));
      if (id) { identity = d[0].T; seed = s; }
    }
    foreach (var d in defs.Where(IsConstraint))
    {
      int j = d[0].Is("CONSTRAINT") ? 2 : 0;
      if (d[j].Is("PRIMARY", "UNIQUE"))
      {
        int o = d.FindIndex(x => x.Sym("(")); var cols = Split(d.GetRange(o + 1, Close(d, o) - o - 1), 0, ",").Select(x => x[0].T).ToList();
        // The identity column takes SQLite's primary key, so a PRIMARY KEY on other columns
        // becomes UNIQUE.
        if (identity != null && cols.Count == 1 && Eq(cols[0], identity)) continue;
        outDefs.Add((d[j].Is("PRIMARY") && identity == null ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", cols.Select(Qn)) + ")");
      }
      else if (d[j].Is("FOREIGN")) outDefs.Add(ForeignKey(d, j + 2));
      else throw Unsupported(st);
    }
    W($"CREATE TABLE {Qn(table)} ({string.Join(", ", outDefs)})");
    // IDENTITY(100, 1) stores seq 99, so the first row gets 100.
    if (identity != null && seed != 1) W("INSERT INTO main.sqlite_sequence(name, seq) VALUES (@a, @b)", table, seed - 1);
  }

  /// <summary>
  /// CHECK counts as a constraint only for CreateTable to reject it, so a table with a CHECK
  /// constraint cannot be created in this stub.
  /// </summary>
  static bool IsConstraint(List<Tok> d) => d.Count > 0 && d[0].K == K.Id && d[0].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK");

  string ForeignKey(List<Tok> d, int o)
  {
    int c = Close(d, o); var cols = d.GetRange(o + 1, c - o - 1).Where(x => x.Name).Select(x => Qn(x.T));
    int r = d.FindIndex(c, x => x.Is("REFERENCES"));
    return $"FOREIGN KEY ({string.Join(", ", cols)}) " + References(d, r);
  }

  string References(List<Tok> d, int r)
  {
    int j = r + 1; var table = SqliteName(Name(d, ref j)); var sb = "REFERENCES " + Qn(table);
    if (j < d.Count && d[j].Sym("(")) { int c = Close(d, j); sb += " (" + string.Join(", ", d.GetRange(j + 1, c - j - 1).Where(x => x.Name).Select(x => Qn(x.T))) + ")"; j = c + 1; }
    for (; j + 2 < d.Count && d[j].Is("ON") && d[j + 1].Is("DELETE", "UPDATE"); j += 3)
    {
      var action = d[j + 2].Is("NO") ? "NO ACTION" : d[j + 2].Is("SET") ? "SET " + d[j + 3].U : d[j + 2].U;
      sb += $" ON {d[j + 1].U} {action}"; if (d[j + 2].Is("NO", "SET")) j++;
    }
    return sb;
  }

  string ColumnDef(List<Tok> d, out bool identity, out long seed)
  {
    identity = false; seed = 1;
    if (d.Count < 2) throw Unsupported(d);
    int i = 1; var type = d[i++].T;
    if (i < d.Count && d[i].Sym("(")) { int c = Close(d, i); type += "(" + string.Join(",", d.GetRange(i + 1, c - i - 1).Where(x => !x.Sym(",")).Select(x => x.Is("MAX") ? "-1" : x.T)) + ")"; i = c + 1; }
    var b = Val.TypeOf(type);
    if (d[1].Is("AS")) throw Unsupported(d);
    // Character columns compare case-insensitively unless a _CS or _BIN collation is named,
    // whatever the database's default; SQLite's NOCASE folds only ASCII letters.
    string collate = CharTypes.Contains(type.Split('(')[0]) ? " COLLATE NOCASE" : "", rest = "";
    bool rowversion = type.StartsWith("rowversion", StringComparison.OrdinalIgnoreCase) || type.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase);
    for (; i < d.Count; i++)
    {
      var x = d[i];
      if (x.Is("IDENTITY"))
      {
        identity = true;
        if (i + 1 < d.Count && d[i + 1].Sym("(")) { int c = Close(d, i + 1); seed = long.Parse(d[i + 2].T); i = c; }
      }
      else if (x.Is("NOT") && d[i + 1].Is("NULL")) { rest += " NOT NULL"; i++; }
      else if (x.Is("NOT") && d[i + 1].Is("FOR")) i += 2;
      else if (x.Is("NULL", "ROWGUIDCOL", "SPARSE", "CLUSTERED", "NONCLUSTERED", "ASC", "DESC")) { }
      else if (x.Is("PRIMARY") && d[i + 1].Is("KEY")) { rest += " PRIMARY KEY"; i++; }
      else if (x.Is("UNIQUE")) rest += " UNIQUE";
      else if (x.Is("CONSTRAINT")) i++;
      else if (x.Is("COLLATE")) { collate = d[i + 1].T.Contains("_CS", StringComparison.OrdinalIgnoreCase) || d[i + 1].T.EndsWith("_BIN") || d[i + 1].T.EndsWith("_BIN2") ? "" : " COLLATE NOCASE"; i++; }
      else if (x.Is("DEFAULT"))
      {
        int e = x == d[^1] ? i + 1 : d[i + 1].Sym("(") ? Close(d, i + 1) + 1 : d[i + 1].Sym("-") ? i + 3 : i + 2;
        rest += " DEFAULT (" + Rewrite(d.GetRange(i + 1, e - i - 1), new Scope()).Sql + ")"; i = e - 1;
      }
      else if (x.Is("REFERENCES")) { rest += " " + References(d, i); i = d.Count; }
      else if (x.Is("WITH") && d[i + 1].Sym("(")) i = Close(d, i + 1);
      else throw Unsupported(d);
    }
    // An IDENTITY column always becomes the primary key whatever its declared type, even where SQL
    // Server would not make it one, and the increment is ignored.
    if (identity) return Qn(d[0].T) + " INTEGER PRIMARY KEY AUTOINCREMENT";
    if (rowversion) rest += " DEFAULT (__rv())";
    if (b == null && !rowversion) throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {type}.");
    return Qn(d[0].T) + " " + type + collate + rest;
  }

  void Grant(List<Tok> st)
  {
    var verb = st[0].U; int i = 1;
    int on = End(st, 1, ["ON"]), to = End(st, 1, ["TO", "FROM"]);
    if (to >= st.Count) throw Unsupported(st);
    var perms = Split(st.GetRange(1, Math.Min(on, to) - 1), 0, ",").Select(p => string.Join(" ", p.Select(x => x.U))).SelectMany(p => p is "ALL" or "ALL PRIVILEGES" ? ["SELECT", "INSERT", "UPDATE", "DELETE", "REFERENCES"] : new[] { p }).ToList();
    string obj = "";
    if (on < to)
    {
      i = on + 1; string prefix = "";
      if (st[i].Name && i + 2 < st.Count && st[i + 1].Sym("::")) { prefix = st[i].U; i += 2; }
      var n = Name(st, ref i);
      obj = prefix == "SCHEMA" ? "SCHEMA::" + n.name : prefix == "DATABASE" ? "" : n.schema + "." + n.name;
      if (prefix is "" or "OBJECT" && FindObject(n.schema + "." + n.name) == null) throw new SqlError(15151, $"Cannot find the object '{n.name}', because it does not exist or you do not have permission.");
    }
    // Only the first token of each grantee is read, so WITH GRANT OPTION and AS are ignored in
    // this stub.
    var grantees = Split(st, to + 1, ",").Select(g => g[0].T).ToList();
    bool server = on >= to && perms.Any(p => ServerPermissions.Contains(p) && p != "CONNECT" || p == "CONNECT SQL");
    foreach (var g in grantees)
      foreach (var p in perms)
      {
        if (server)
        {
          if (!Eq(Db, "master")) throw new SqlError(4621, "Permissions at the server scope can only be granted when the current database is master");
          if (!ServerRoles(Login).Contains("sysadmin") && !ServerRoles(Login).Contains("securityadmin")) throw new SqlError(15247, "User does not have permission to perform this action.", 14);
          if (Q1("SELECT 1 FROM " + M + "__logins WHERE name = @a", g) == null && !Eq(g, "public")) throw new SqlError(15151, $"Cannot find the login '{g}', because it does not exist or you do not have permission.");
          W("DELETE FROM " + M + "__srvperms WHERE grantee = @a AND permission = @b", g, p);
          if (verb != "REVOKE") W("INSERT INTO " + M + "__srvperms VALUES (@a, @b, @c)", g, p, verb == "DENY" ? "D" : "G");
          continue;
        }
        var mine = DbRoles(DbUser(Login));
        if (!mine.Contains("db_owner") && !mine.Contains("db_securityadmin")) throw new SqlError(15247, "User does not have permission to perform this action.", 14);
        if (!Eq(g, "public") && Q1("SELECT 1 FROM main.__users WHERE name = @a", g) == null && !RoleExists(g)) throw new SqlError(15151, $"Cannot find the user '{g}', because it does not exist or you do not have permission.");
        W("DELETE FROM main.__perms WHERE grantee = @a AND permission = @b AND obj = @c", g, p, obj);
        if (verb != "REVOKE") W("INSERT INTO main.__perms VALUES (@a, @b, @c, @d)", g, p, obj, verb == "DENY" ? "D" : "G");
      }
  }
}
