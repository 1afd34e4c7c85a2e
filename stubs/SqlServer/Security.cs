// Stand-in for Microsoft SQL Server: logins, server roles, users, database roles, permissions, the catalog
// views computed from them, and the DDL (databases, tables, indexes, procedures, security).
namespace SqlServerStandIn;

public partial class Session
{
  static readonly string[] FixedServerRoles = ["sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin", "diskadmin", "dbcreator", "bulkadmin"];
  static readonly string[] FixedDbRoles = ["db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter"];
  static readonly string[] ServerPermissions = ["CONNECT SQL", "VIEW ANY DATABASE", "ALTER ANY LOGIN", "CREATE ANY DATABASE", "ALTER ANY DATABASE", "VIEW SERVER STATE",
    "ALTER SERVER STATE", "ALTER ANY SERVER ROLE", "ALTER ANY CONNECTION", "ALTER SETTINGS", "SHUTDOWN", "VIEW ANY DEFINITION", "CONTROL SERVER"];
  static readonly string[] DbPermissions = ["CONNECT", "SELECT", "INSERT", "UPDATE", "DELETE", "EXECUTE", "REFERENCES", "ALTER", "CONTROL", "VIEW DEFINITION",
    "ALTER ANY USER", "ALTER ANY ROLE", "ALTER ANY SCHEMA", "CREATE TABLE", "CREATE PROCEDURE", "CREATE SCHEMA", "BACKUP DATABASE"];
  static readonly string[] TablePermissions = ["ALTER", "CONTROL", "DELETE", "INSERT", "REFERENCES", "SELECT", "TAKE OWNERSHIP", "UPDATE", "VIEW CHANGE TRACKING", "VIEW DEFINITION"];
  static readonly string[] ProcPermissions = ["ALTER", "CONTROL", "EXECUTE", "TAKE OWNERSHIP", "VIEW DEFINITION"];

  /// <summary>
  /// Object IDs come from the lowercased name alone, so an object that is dropped and created again
  /// keeps its ID here. SQL Server gives it a new one.
  /// </summary>
  public static int ObjId(string name)
  {
    uint h = 2166136261; foreach (var ch in (name ?? "").ToLowerInvariant()) h = (h ^ ch) * 16777619;
    return (int)(h & 0x3FFFFFFF) | 0x1000;
  }

  static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  // ---------- who is who ----------

  bool IsSysAdmin(string login) => Eq(login, "sa") || Q1("SELECT 1 FROM " + M + "__srvroles WHERE role = 'sysadmin' AND member = @a", login) != null;

  HashSet<string> ServerRoles(string login)
  {
    var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "public" };
    if (IsSysAdmin(login)) r.UnionWith(FixedServerRoles);
    foreach (var row in Q("SELECT role FROM " + M + "__srvroles WHERE member = @a", login)) r.Add((string)row[0]);
    return r;
  }

  HashSet<string> ServerPerms(string login)
  {
    var roles = ServerRoles(login);
    var p = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CONNECT SQL", "VIEW ANY DATABASE" };
    if (roles.Contains("securityadmin")) p.Add("ALTER ANY LOGIN");
    if (roles.Contains("dbcreator")) { p.Add("CREATE ANY DATABASE"); p.Add("ALTER ANY DATABASE"); }
    if (roles.Contains("serveradmin")) p.UnionWith(["ALTER SERVER STATE", "ALTER SETTINGS", "SHUTDOWN", "VIEW SERVER STATE"]);
    foreach (var row in Q("SELECT permission, state FROM " + M + "__srvperms WHERE grantee = @a OR grantee = 'public'", login))
      if ((string)row[1] == "G") p.Add((string)row[0]);
    if (roles.Contains("sysadmin") || p.Contains("CONTROL SERVER")) p.UnionWith(ServerPermissions);
    foreach (var row in Q("SELECT permission FROM " + M + "__srvperms WHERE state = 'D' AND (grantee = @a OR grantee = 'public')", login))
      if (!roles.Contains("sysadmin")) p.Remove((string)row[0]);
    return p;
  }

  /// <summary>The database user a login is in the current database: dbo for sysadmin and the owner, guest in master.</summary>
  public string DbUser(string login)
  {
    if (IsSysAdmin(login) || Eq(Q1("SELECT owner FROM " + M + "__databases WHERE name = @a", Db) as string, login)) return "dbo";
    if (Q1("SELECT name FROM main.__users WHERE login = @a AND isrole = 0", login) is string u) return u;
    return Db.ToLowerInvariant() is "master" or "tempdb" or "msdb" ? "guest" : null;
  }

  HashSet<string> DbRoles(string user)
  {
    var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "public" };
    if (Eq(user, "dbo")) r.Add("db_owner");
    foreach (var row in Q("SELECT role FROM main.__rolemembers WHERE member = @a", user)) r.Add((string)row[0]);
    return r;
  }

  bool RoleExists(string role) => Eq(role, "public") || FixedDbRoles.Any(x => x != "" && Eq(x, role)) || Q1("SELECT 1 FROM main.__users WHERE name = @a AND isrole = 1", role) != null;

  (HashSet<string> grant, HashSet<string> deny) Grants(string user, string obj)
  {
    var who = DbRoles(user); who.Add(user);
    var g = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var d = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var row in Q("SELECT grantee, permission, state FROM main.__perms WHERE obj = @a", obj ?? ""))
      if (who.Contains((string)row[0])) ((string)row[2] == "D" ? d : g).Add((string)row[1]);
    return (g, d);
  }

  HashSet<string> DbPerms(string user)
  {
    var p = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (user == null) return p;
    var roles = DbRoles(user); var (g, d) = Grants(user, "");
    if (roles.Contains("db_owner") || g.Contains("CONTROL")) p.UnionWith(DbPermissions);
    p.Add("CONNECT");
    if (roles.Contains("db_datareader")) p.Add("SELECT");
    if (roles.Contains("db_datawriter")) p.UnionWith(["INSERT", "UPDATE", "DELETE"]);
    if (roles.Contains("db_ddladmin")) p.UnionWith(["CREATE TABLE", "CREATE PROCEDURE", "ALTER ANY SCHEMA", "REFERENCES"]);
    if (roles.Contains("db_accessadmin")) p.UnionWith(["ALTER ANY USER", "CREATE SCHEMA"]);
    if (roles.Contains("db_securityadmin")) p.UnionWith(["ALTER ANY ROLE", "CREATE SCHEMA", "VIEW DEFINITION"]);
    p.UnionWith(g);
    if (!roles.Contains("db_owner")) p.ExceptWith(d);
    return p;
  }

  HashSet<string> ObjPerms(string user, string schema, string name, bool proc)
  {
    var db = DbPerms(user); var roles = DbRoles(user);
    var all = proc ? ProcPermissions : TablePermissions;
    var p = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (roles.Contains("db_owner") || db.Contains("CONTROL")) { p.UnionWith(all); return p; }
    p.UnionWith(db.Intersect(all, StringComparer.OrdinalIgnoreCase));
    var (g, d) = Grants(user, schema + "." + name); var (sg, sd) = Grants(user, "SCHEMA::" + schema);
    p.UnionWith(g); p.UnionWith(sg);
    if (g.Contains("CONTROL")) p.UnionWith(all);
    if (roles.Contains("db_denydatareader")) p.Remove("SELECT");
    if (roles.Contains("db_denydatawriter")) p.ExceptWith(["INSERT", "UPDATE", "DELETE"]);
    p.ExceptWith(d); p.ExceptWith(sd);
    p.IntersectWith(all);
    return p;
  }

  (string schema, string name, string type)? FindObject(string name)
  {
    // Only the last two parts count. A database name in 'db.schema.object' is ignored, so the
    // lookup stays in the current database, unlike SQL Server's OBJECT_ID.
    var parts = (name ?? "").Split('.').Select(x => x.Trim('[', ']', '"')).ToArray();
    if (parts.Length == 0 || parts[^1] == "") return null;
    var schema = parts.Length > 1 && parts[^2] != "" ? parts[^2] : "dbo";
    var o = Objects().FirstOrDefault(x => Eq(x.schema, schema) && Eq(x.name, parts[^1]));
    return o.name == null ? null : o;
  }

  List<(string schema, string name, string type)> Objects()
  {
    var r = new List<(string, string, string)>();
    foreach (var row in Q("SELECT name, type FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' UNION ALL SELECT name, 'proc' FROM main.__procs"))
    {
      var n = (string)row[0]; int dot = (string)row[1] == "proc" || n.Contains('.') ? n.IndexOf('.') : -1;
      r.Add((dot < 0 ? "dbo" : n[..dot], dot < 0 ? n : n[(dot + 1)..], (string)row[1] switch { "table" => "U", "view" => "V", _ => "P" }));
    }
    return r;
  }

  object SecurityFunction(string f, List<object> a)
  {
    string A(int i) => i < a.Count ? a[i] as string ?? a[i]?.ToString() : null;
    switch (f)
    {
      case "IS_SRVROLEMEMBER":
      {
        var role = A(0); var login = a.Count > 1 ? A(1) : Login;
        if (!Eq(role, "public") && !FixedServerRoles.Any(x => Eq(x, role))) return null;
        if (login == null || Q1("SELECT 1 FROM " + M + "__logins WHERE name = @a", login) == null) return null;
        return ServerRoles(login).Contains(role) ? 1L : 0L;
      }
      case "IS_MEMBER": case "IS_ROLEMEMBER":
      {
        var role = A(0); if (!RoleExists(role)) return f == "IS_MEMBER" ? 0L : null;
        var user = a.Count > 1 ? A(1) : DbUser(Login);
        return DbRoles(user).Contains(role) ? 1L : 0L;
      }
      // OBJECT_ID's second argument, the object type, is ignored here. SQL Server returns NULL
      // when the object's type does not match it.
      case "OBJECT_ID": return A(0) != null && FindObject(A(0)) is { } o ? ObjId(o.schema + "." + o.name) : null;
      case "DB_ID": return a.Count == 0 ? Q1("SELECT dbid FROM " + M + "__databases WHERE name = @a", Db) : Q1("SELECT dbid FROM " + M + "__databases WHERE name = @a", A(0));
      default: throw new SqlError(195, $"'{f}' is not a recognized built-in function name.");
    }
  }

  IEnumerable<object[]> MyPermissions(string securable, string cls)
  {
    switch ((cls ?? "").ToLowerInvariant())
    {
      case "server": return ServerPerms(Login).Select(p => new object[] { "server", "", p });
      case "database": return DbPerms(DbUser(Login)).Select(p => new object[] { "database", "", p });
      case "object":
      {
        var o = FindObject(securable);
        if (o == null) return [];
        return ObjPerms(DbUser(Login), o.Value.schema, o.Value.name, o.Value.type == "P").Select(p => new object[] { o.Value.schema + "." + o.Value.name, "", p });
      }
      // Only the server, database and object securable classes are handled. Other classes that SQL
      // Server accepts, such as schema, raise error 15297 here.
      default: throw new SqlError(15297, $"The stand-in does not support the securable class '{cls}' in fn_my_permissions.");
    }
  }

  // ---------- catalog views ----------

  void Fill(string table, string[] cols, IEnumerable<object[]> rows)
  {
    X($"DROP TABLE IF EXISTS temp.\"{table}\"; CREATE TEMP TABLE \"{table}\"({string.Join(", ", cols)})");
    var ins = $"INSERT INTO temp.\"{table}\" VALUES ({string.Join(", ", cols.Select((_, i) => "@" + (char)('a' + i)))})";
    foreach (var r in rows) X(ins, r);
  }

  void Catalog(string key)
  {
    const string N = "nvarchar COLLATE NOCASE";
    var dbs = new Lazy<List<object[]>>(() => Q("SELECT name, dbid, created, owner FROM " + M + "__databases ORDER BY dbid"));
    var logins = new Lazy<List<object[]>>(() => Q("SELECT name, id, windows, disabled, defdb, created FROM " + M + "__logins ORDER BY id"));
    IEnumerable<object[]> Principals() => logins.Value.Select(l => new object[] { l[0], l[1], (long)l[2] == 1 ? "U" : "S", (long)l[2] == 1 ? "WINDOWS_LOGIN" : "SQL_LOGIN", l[3], 0L, l[4], l[5] })
      .Concat(new[] { "public" }.Concat(FixedServerRoles).Select((r, i) => new object[] { r, (long)i + 2, "R", "SERVER_ROLE", 0L, r == "public" ? 0L : 1L, null, null }));
    var users = new Lazy<List<object[]>>(() => Q("SELECT name, id + 4, isrole, login FROM main.__users ORDER BY id"));
    IEnumerable<object[]> DbPrincipals() => new[] { ("dbo", 1L, "S"), ("guest", 2L, "S"), ("INFORMATION_SCHEMA", 3L, "S"), ("sys", 4L, "S"), ("public", 0L, "R") }.Select(x => new object[] { x.Item1, x.Item2, x.Item3, x.Item3 == "R" ? "DATABASE_ROLE" : "SQL_USER", x.Item3 == "S" ? "dbo" : null, 0L })
      .Concat(FixedDbRoles.Select((r, i) => (r, i)).Where(x => x.r != "").Select(x => new object[] { x.r, 16384L + x.i, "R", "DATABASE_ROLE", null, 1L }))
      .Concat(users.Value.Select(u => new object[] { u[0], u[1], (long)u[2] == 1 ? "R" : "S", (long)u[2] == 1 ? "DATABASE_ROLE" : "SQL_USER", (long)u[2] == 1 ? null : "dbo", 0L }));
    IEnumerable<object[]> Schemas() => new object[][] { ["dbo", 1L, 1L], ["guest", 2L, 2L], ["INFORMATION_SCHEMA", 3L, 3L], ["sys", 4L, 4L] }.Concat(Q("SELECT name, id, 1 FROM main.__schemas"));
    long SchemaId(string s) => Schemas().Where(x => Eq((string)x[0], s)).Select(x => (long)x[1]).FirstOrDefault();
    string[] objCols = ["name " + N, "object_id int", "principal_id int", "schema_id int", "parent_object_id int", "type " + N, "type_desc " + N, "create_date datetime", "modify_date datetime", "is_ms_shipped bit"];
    // principal_id and the create and modify dates are always NULL here, and parent_object_id is
    // always 0, while SQL Server fills them. Only tables, views and procedures appear, while SQL
    // Server also lists constraints and other object types.
    IEnumerable<object[]> Objs(string only) => Objects().Where(o => only == null || o.type == only).Select(o => new object[] { o.name, (long)ObjId(o.schema + "." + o.name), null, SchemaId(o.schema), 0L, o.type,
      o.type switch { "U" => "USER_TABLE", "V" => "VIEW", _ => "SQL_STORED_PROCEDURE" }, null, null, 0L });
    switch (key.ToLowerInvariant())
    {
      // sid is always NULL and mode and status are always 0 here, while SQL Server fills them.
      case "sys.sysdatabases": Fill(key, ["name " + N, "dbid smallint", "sid varbinary", "mode smallint", "status int", "crdate datetime", "filename " + N], dbs.Value.Select(d => new object[] { d[0], d[1], null, 0L, 0L, d[2], Server.PathOf((string)d[0]) })); break;
      case "sys.master_files": // a database is its SQLite file, its log SQLite's write-ahead log beside it
        Fill(key, ["database_id int", "file_id int", "type tinyint", "type_desc " + N, "name " + N, "physical_name " + N],
          dbs.Value.SelectMany(d => new[] { new object[] { d[1], 1L, 0L, "ROWS", d[0], Server.PathOf((string)d[0]) }, [d[1], 2L, 1L, "LOG", d[0] + "_log", Server.PathOf((string)d[0]) + "-wal"] }).ToList());
        break;
      case "sys.server_principals": Fill(key, ["name " + N, "principal_id int", "type " + N, "type_desc " + N, "is_disabled bit", "is_fixed_role bit", "default_database_name " + N, "create_date datetime"], Principals()); break;
      case "sys.syslogins":
        Fill(key, ["name " + N, "loginname " + N, "dbname " + N, "isntname int", "sysadmin int", "securityadmin int", "serveradmin int", "dbcreator int", "hasaccess int", "denylogin int", "createdate datetime"],
          logins.Value.Select(l => { var r = ServerRoles((string)l[0]); return new object[] { l[0], l[0], l[4], l[2], r.Contains("sysadmin") ? 1L : 0L, r.Contains("securityadmin") ? 1L : 0L, r.Contains("serveradmin") ? 1L : 0L, r.Contains("dbcreator") ? 1L : 0L, 1L - (long)l[3], 0L, l[5] }; }).ToList());
        break;
      case "sys.schemas": Fill(key, ["name " + N, "schema_id int", "principal_id int"], Schemas().ToList()); break;
      case "sys.objects": Fill(key, objCols, Objs(null).ToList()); break;
      case "sys.sysobjects": Fill(key, ["name " + N, "id int", "xtype " + N, "uid smallint", "parent_obj int", "type " + N, "crdate datetime"], Objs(null).Select(o => new[] { o[0], o[1], o[5], o[3], 0L, o[5], null }).ToList()); break;
      case "information_schema.tables": Fill(key, ["TABLE_CATALOG " + N, "TABLE_SCHEMA " + N, "TABLE_NAME " + N, "TABLE_TYPE " + N], Objects().Where(o => o.type != "P").Select(o => new object[] { Db, o.schema, o.name, o.type == "U" ? "BASE TABLE" : "VIEW" }).ToList()); break;
      case "sys.database_principals": Fill(key, ["name " + N, "principal_id int", "type " + N, "type_desc " + N, "default_schema_name " + N, "is_fixed_role bit"], DbPrincipals().ToList()); break;
      case "sys.database_permissions":
      {
        var ids = DbPrincipals().ToDictionary(p => (string)p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        Fill(key, ["class tinyint", "class_desc " + N, "major_id int", "minor_id int", "grantee_principal_id int", "grantor_principal_id int", "permission_name " + N, "state " + N, "state_desc " + N],
          Q("SELECT grantee, permission, obj, state FROM main.__perms").Where(r => ids.ContainsKey((string)r[0])).Select(r =>
          {
            var obj = (string)r[2]; bool sch = obj.StartsWith("SCHEMA::");
            // grantor_principal_id is always 1 and minor_id is always 0 here. SQL Server records
            // the actual grantor, and a column ID for column permissions.
            return new object[] { obj == "" ? 0L : sch ? 3L : 1L, obj == "" ? "DATABASE" : sch ? "SCHEMA" : "OBJECT_OR_COLUMN", obj == "" ? 0L : sch ? SchemaId(obj[8..]) : (long)ObjId(obj), 0L, ids[(string)r[0]], 1L, r[1], r[3], (string)r[3] == "D" ? "DENY" : "GRANT" };
          }).ToList());
        break;
      }
      // Catalog views other than those handled above raise error 208 here, even where SQL Server
      // has them.
      default: throw new SqlError(208, $"Invalid object name '{key}'. The stand-in does not have this catalog view.");
    }
  }
}
