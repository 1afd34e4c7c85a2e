// Stand-in for Microsoft SQL Server: the TDS side (pre-login, login, SQL batches, RPC calls,
// transaction manager requests, attention) for Microsoft.Data.SqlClient and System.Data.SqlClient.
// Statements go to Session (Engine.cs), which runs them on SQLite.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
  public static int Main(string[] args)
  {
    int port = 14330; string data = "./sqldata", sa = "Passw0rd!", script = null, database = null;
    for (int i = 0; i < args.Length; i += 2)
      switch (i + 1 < args.Length ? args[i] : "")
      {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--sa-password": sa = args[i + 1]; break;
        case "--script": script = args[i + 1]; break;
        case "--database": database = args[i + 1]; break;
        default:
          Console.Error.WriteLine("usage: SqlServer [--port 14330] [--data ./sqldata] [--sa-password Passw0rd!] [--script file.sql --database name]");
          return 2;
      }
    var server = new Server(Path.GetFullPath(data), sa);
    if (script != null) return server.RunScript(script, database ?? "master");

    // The listener binds only to the loopback address. SQL Server can listen on every interface
    // and by default uses port 1433 rather than 14330.
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    using var stop = new CancellationTokenSource();
    void Stop(PosixSignalContext c) { c.Cancel = true; stop.Cancel(); listener.Stop(); }
    using var t = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
    using var n = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
    Console.WriteLine("listening on 127.0.0.1:" + port);
    Console.Out.Flush();
    while (!stop.IsCancellationRequested)
    {
      TcpClient c;
      try { c = listener.AcceptTcpClient(); } catch when (stop.IsCancellationRequested) { break; }
      new Thread(() => new TdsConnection(server, c).Run()) { IsBackground = true }.Start();
    }
    return 0;
  }
}

/// <summary>One client connection: reads TDS messages, answers with token streams.</summary>
class TdsConnection
{
  readonly Server server; readonly TcpClient client; readonly NetworkStream ns;
  int packetSize = 4096; byte packetId; Session session;
  static int spids = 50; readonly int spid = Interlocked.Increment(ref spids);

  public TdsConnection(Server server, TcpClient client) { this.server = server; this.client = client; ns = client.GetStream(); }

  public void Run()
  {
    try
    {
      while (true)
      {
        var (type, status, msg) = ReadMessage();
        if (msg == null) break;
        var w = new TdsOut();
        if (type == 0x12) { Send(PreLoginAnswer()); continue; }
        if (type == 0x10) { if (!Login(msg, w)) { Send(w.Bytes()); break; } Send(w.Bytes()); continue; }
        if (session == null) break;
        session.Out = w;
        if ((status & 0x08) != 0) session.Reset();
        try
        {
          switch (type)
          {
            case 0x01: session.RunBatch(Encoding.Unicode.GetString(msg, Headers(msg), msg.Length - Headers(msg)), false); break;
            case 0x03: Rpc(msg, w); break;
            case 0x0E: Tm(msg, w); break;
            // An attention message is only acknowledged with the attention bit. Batches run
            // synchronously before the next message is read, so nothing gets cancelled, whereas
            // SQL Server stops the running request.
            case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
            default: w.Error(0, 16, "Unsupported TDS message type " + type); w.Done(0xFD, 2, 0, 0); break;
          }
        }
        catch (Exception e) when (e is not IOException) { w.Error(e is SqlError se ? se.Number : 102, 16, e.Message); w.Done(0xFD, 2, 0, 0); }
        Send(w.Bytes());
      }
    }
    catch (IOException) { }
    catch (SocketException) { }
    catch (ObjectDisposedException) { }
    finally { session?.Close(); client.Close(); }
  }

  static int Headers(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

  (byte, byte, byte[]) ReadMessage()
  {
    var ms = new MemoryStream(); var h = new byte[8]; byte type = 0, first = 0; bool start = true;
    while (true)
    {
      if (!Fill(h, 8)) return (0, 0, null);
      if (start) { type = h[0]; first = h[1]; start = false; }
      int len = (h[2] << 8) | h[3];
      var b = new byte[len - 8];
      if (!Fill(b, b.Length)) return (0, 0, null);
      ms.Write(b);
      if ((h[1] & 1) != 0) return (type, first, ms.ToArray());
    }
  }

  bool Fill(byte[] b, int n)
  {
    for (int o = 0; o < n;) { int r = ns.Read(b, o, n - o); if (r <= 0) return false; o += r; }
    return true;
  }

  void Send(byte[] data)
  {
    int max = packetSize - 8, o = 0;
    do
    {
      int n = Math.Min(max, data.Length - o);
      var p = new byte[n + 8];
      p[0] = 4; p[1] = (byte)(o + n >= data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
      p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = ++packetId;
      Buffer.BlockCopy(data, o, p, 8, n);
      ns.Write(p); o += n;
    } while (o < data.Length);
    ns.Flush();
  }

  static byte[] PreLoginAnswer()
  {
    // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
    var opts = new (byte, byte[])[] { (0, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }) };
    var ms = new MemoryStream(); int off = opts.Length * 5 + 1;
    foreach (var (t, d) in opts) { ms.WriteByte(t); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte((byte)(d.Length >> 8)); ms.WriteByte((byte)d.Length); off += d.Length; }
    ms.WriteByte(0xFF);
    foreach (var (_, d) in opts) ms.Write(d);
    return ms.ToArray();
  }

  bool Login(byte[] m, TdsOut w)
  {
    string Str(int at) { int o = BitConverter.ToUInt16(m, at), n = BitConverter.ToUInt16(m, at + 2); return Encoding.Unicode.GetString(m, o, n * 2); }
    packetSize = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767);
    bool integrated = (m[25] & 0x80) != 0;
    string user = Str(40), db = Str(68);
    int po = BitConverter.ToUInt16(m, 44), pn = BitConverter.ToUInt16(m, 46);
    var pw = new byte[pn * 2];
    for (int i = 0; i < pw.Length; i++) { int b = m[po + i] ^ 0xA5; pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
    string password = Encoding.Unicode.GetString(pw);
    var s = new Session(server, w);
    string err = integrated ? "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication." : s.LogIn(user, password, db);
    if (err != null)
    {
      if (err.StartsWith("Cannot open")) w.Error(4060, 11, err);
      w.Error(18456, 14, err.StartsWith("Login failed") ? err : $"Login failed for user '{user}'.");
      w.Done(0xFD, 2, 0, 0);
      s.Close();
      return false;
    }
    session = s;
    w.EnvChange(1, s.Db, "master");
    w.EnvChange(2, "us_english", "");
    w.EnvChangeBytes(7, TdsOut.Collation, []);
    w.EnvChange(4, packetSize.ToString(), "4096");
    var ack = new MemoryStream();
    ack.WriteByte(1); ack.Write([0x74, 0, 0, 4]);
    var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
    ack.WriteByte((byte)(name.Length / 2)); ack.Write(name); ack.Write([16, 0, 0x03, 0xE8]);
    w.Token(0xAD, ack.ToArray());
    w.Done(0xFD, 0, 0, 0);
    return true;
  }

  void Tm(byte[] m, TdsOut w)
  {
    int p = Headers(m); int req = BitConverter.ToUInt16(m, p);
    try
    {
      switch (req)
      {
        case 5: session.Begin(); break;
        case 7: session.Commit(); if (AndBegin(m, p)) session.Begin(); break;
        case 8 when m.Length > p + 2 && m[p + 2] > 0: session.Rollback(Encoding.Unicode.GetString(m, p + 3, m[p + 2] * 2)); break;
        case 8: session.Rollback(); if (AndBegin(m, p)) session.Begin(); break;
        case 9: session.Save(Encoding.Unicode.GetString(m, p + 3, m[p + 2] * 2)); break;
        default: throw new SqlError(8509, "Unsupported transaction manager request " + req);
      }
      w.Done(0xFD, 0, 0, 0);
    }
    catch (SqlError e) { w.Error(e.Number, e.Class, e.Message); w.Done(0xFD, 2, 0, 0); }
  }

  static bool AndBegin(byte[] m, int p) { int at = p + 3 + (m.Length > p + 2 ? m[p + 2] * 2 : 0); return at < m.Length && m[at] == 1; }

  static readonly Dictionary<int, string> ProcIds = new() { [10] = "sp_executesql" };

  void Rpc(byte[] m, TdsOut w)
  {
    var r = new TdsReader(m, Headers(m));
    while (r.Pos < m.Length)
    {
      int nl = r.U16();
      string proc = nl == 0xFFFF ? (ProcIds.TryGetValue(r.U16(), out var pn) ? pn : "sp_unknown") : r.Chars(nl);
      r.U16();
      var ps = new List<RpcParam>();
      while (r.Pos < m.Length && m[r.Pos] != 0xFF && m[r.Pos] != 0x80 && m[r.Pos] != 0xFE)
      {
        var p = new RpcParam { Name = r.Chars(r.U8()) };
        p.Output = (r.U8() & 1) != 0;
        r.Param(p);
        ps.Add(p);
      }
      session.RunRpc(proc, ps);
      if (r.Pos < m.Length) r.U8();
    }
  }
}

public class RpcParam { public string Name, Type; public object Value; public bool Output; }

/// <summary>Reads RPC parameter types and values.</summary>
class TdsReader(byte[] b, int pos)
{
  public int Pos = pos;
  public int U8() => b[Pos++];
  public int U16() { Pos += 2; return BitConverter.ToUInt16(b, Pos - 2); }
  public int I32() { Pos += 4; return BitConverter.ToInt32(b, Pos - 4); }
  public string Chars(int n) { Pos += n * 2; return Encoding.Unicode.GetString(b, Pos - n * 2, n * 2); }
  byte[] Take(int n) { var r = b[Pos..(Pos + n)]; Pos += n; return r; }
  ulong Le(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)b[Pos + i] << (8 * i); Pos += n; return v; }

  byte[] Plp()
  {
    ulong total = BitConverter.ToUInt64(b, Pos); Pos += 8;
    if (total == ulong.MaxValue) return null;
    var ms = new MemoryStream();
    for (int n; (n = I32()) != 0;) ms.Write(Take(n));
    return ms.ToArray();
  }

  public void Param(RpcParam p)
  {
    int t = U8(); object v = null; int len;
    switch (t)
    {
      case 0x26: U8(); len = U8(); p.Type = len switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" };
        if (len > 0) v = len switch { 1 => (long)b[Pos], 2 => (long)BitConverter.ToInt16(b, Pos), 4 => (long)BitConverter.ToInt32(b, Pos), _ => BitConverter.ToInt64(b, Pos) }; Pos += len; break;
      case 0x68: U8(); p.Type = "bit"; if (U8() > 0) v = (long)U8(); break;
      case 0x6D: U8(); len = U8(); p.Type = "float"; if (len == 4) v = (double)BitConverter.ToSingle(b, Pos); else if (len == 8) v = BitConverter.ToDouble(b, Pos); Pos += len; break;
      case 0x24: U8(); p.Type = "uniqueidentifier"; if (U8() == 16) v = Val.Guid(new Guid(Take(16))); break;
      case 0x6F: U8(); len = U8(); p.Type = "datetime";
        if (len == 8) v = Val.Dt(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, Pos)).AddTicks((long)(BitConverter.ToUInt32(b, Pos + 4) * (10000000.0 / 300))));
        Pos += len; break;
      case 0x2A: case 0x2B:
      {
        int sc = U8(); len = U8(); p.Type = t == 0x2A ? "datetime2" : "datetimeoffset";
        if (len == 0) break;
        int tl = sc <= 2 ? 3 : sc <= 4 ? 4 : 5;
        long ticks = (long)Le(tl) * (long)Math.Pow(10, 7 - sc);
        var dt = new DateTime((long)Le(3) * TimeSpan.TicksPerDay + ticks);
        if (t == 0x2A) v = Val.Dt(dt);
        else { var off = TimeSpan.FromMinutes((short)U16()); v = Val.Dto(new DateTimeOffset(dt + off, off)); }
        break;
      }
      case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
      {
        int max = U16(); bool text = t != 0xA5 && t != 0xAD, uni = t == 0xE7 || t == 0xEF;
        if (text) Pos += 5;
        p.Type = (t switch { 0xE7 => "nvarchar", 0xEF => "nchar", 0xA7 => "varchar", 0xAF => "char", 0xA5 => "varbinary", _ => "binary" }) + (max == 0xFFFF ? "(max)" : "");
        byte[] data;
        if (max == 0xFFFF) data = Plp(); else { len = U16(); data = len == 0xFFFF ? null : Take(len); }
        if (data != null) v = !text ? data : uni ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
        break;
      }
      case 0x63:
        I32(); Pos += 5; p.Type = "ntext"; len = I32();
        if (len >= 0) v = Encoding.Unicode.GetString(Take(len));
        break;
      // Parameter types outside these cases fail here, among them decimal, date and time. SQL
      // Server accepts them.
      default: throw new SqlError(8016, $"The stand-in does not support RPC parameter type 0x{t:X2} ({p.Name})");
    }
    p.Value = v;
  }
}

/// <summary>Builds a token stream; the script runner overrides the parts a console shows.</summary>
public class TdsOut
{
  public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
  readonly MemoryStream ms = new();
  public byte[] Bytes() => ms.ToArray();

  void U8(int v) => ms.WriteByte((byte)v);
  void U16(int v) { U8(v); U8(v >> 8); }
  void I32(int v) => ms.Write(BitConverter.GetBytes(v));
  void BStr(string s) { U8(s.Length); ms.Write(Encoding.Unicode.GetBytes(s)); }
  void UsStr(string s) { U16(s.Length); ms.Write(Encoding.Unicode.GetBytes(s)); }

  public void Token(int t, byte[] body) { U8(t); U16(body.Length); ms.Write(body); }
  public void EnvChange(int type, string nv, string ov)
  {
    var b = new MemoryStream(); b.WriteByte((byte)type);
    foreach (var s in new[] { nv, ov }) { b.WriteByte((byte)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }
    Token(0xE3, b.ToArray());
  }
  public virtual void EnvChangeBytes(int type, byte[] nv, byte[] ov)
  {
    var b = new MemoryStream(); b.WriteByte((byte)type);
    b.WriteByte((byte)nv.Length); b.Write(nv); b.WriteByte((byte)ov.Length); b.Write(ov);
    Token(0xE3, b.ToArray());
  }
  public virtual void Done(int token, int status, int cmd, long count)
  {
    U8(token); U16(status); U16(cmd); ms.Write(BitConverter.GetBytes(count));
  }
  public virtual void ReturnStatus(int v) { U8(0x79); I32(v); }
  public virtual void Error(int number, int cls, string msg) => Message(0xAA, number, cls, msg);
  public virtual void Info(string msg) => Message(0xAB, 0, 0, msg);
  void Message(int token, int number, int cls, string msg)
  {
    var srv = "localhost"; if (msg.Length > 4000) msg = msg[..4000];
    int len = 4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + 4;
    U8(token); U16(len); I32(number); U8(1); U8(cls); UsStr(msg); BStr(srv); BStr(""); I32(1);
  }

  public virtual void ResultSet(Column[] cols, List<object[]> rows)
  {
    U8(0x81); U16(cols.Length);
    foreach (var c in cols) { I32(0); U16(0x09); TypeInfo(c); BStr(c.Name ?? ""); }
    foreach (var r in rows) { U8(0xD1); for (int i = 0; i < cols.Length; i++) Value(cols[i], r[i]); }
  }

  public virtual void ReturnValue(int ordinal, string name, Column c, object v)
  {
    U8(0xAC); U16(ordinal); BStr(name); U8(1); I32(0); U16(0x09); TypeInfo(c); Value(c, v);
  }

  void TypeInfo(Column c)
  {
    switch (c.Type)
    {
      case T.TinyInt: U8(0x26); U8(1); break;
      case T.SmallInt: U8(0x26); U8(2); break;
      case T.Int: U8(0x26); U8(4); break;
      case T.BigInt: U8(0x26); U8(8); break;
      case T.Bit: U8(0x68); U8(1); break;
      case T.Float: U8(0x6D); U8(8); break;
      case T.Guid: U8(0x24); U8(16); break;
      case T.DateTime: U8(0x6F); U8(8); break;
      case T.DateTime2: U8(0x2A); U8(7); break;
      case T.DateTimeOffset: U8(0x2B); U8(7); break;
      case T.NVarChar: U8(0xE7); U16(c.Max ? 0xFFFF : 8000); ms.Write(Collation); break;
      default: U8(0xA5); U16(c.Max ? 0xFFFF : 8000); break;
    }
  }

  void Plp(byte[] d)
  {
    if (d == null) { ms.Write(BitConverter.GetBytes(ulong.MaxValue)); return; }
    ms.Write(BitConverter.GetBytes((ulong)d.Length));
    if (d.Length > 0) { I32(d.Length); ms.Write(d); }
    I32(0);
  }

  static void TimeDate(MemoryStream m, DateTime d)
  {
    long t = d.TimeOfDay.Ticks, days = d.Date.Ticks / TimeSpan.TicksPerDay;
    for (int i = 0; i < 5; i++) m.WriteByte((byte)(t >> (8 * i)));
    for (int i = 0; i < 3; i++) m.WriteByte((byte)(days >> (8 * i)));
  }

  void Value(Column c, object v)
  {
    v = Val.To(c.Type, v);
    if (c.Type is T.NVarChar or T.VarBinary)
    {
      var d = v == null ? null : c.Type == T.NVarChar ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
      if (c.Max) Plp(d); else if (d == null) U16(0xFFFF); else { U16(d.Length); ms.Write(d); }
      return;
    }
    if (v == null) { U8(0); return; }
    switch (c.Type)
    {
      case T.TinyInt: U8(1); U8((int)(long)v); break;
      case T.SmallInt: U8(2); U16((int)(long)v); break;
      case T.Int: U8(4); I32((int)(long)v); break;
      case T.BigInt: U8(8); ms.Write(BitConverter.GetBytes((long)v)); break;
      case T.Bit: U8(1); U8((long)v != 0 ? 1 : 0); break;
      case T.Float: U8(8); ms.Write(BitConverter.GetBytes((double)v)); break;
      case T.Guid: U8(16); ms.Write(((Guid)v).ToByteArray()); break;
      case T.DateTime:
      {
        var d = (DateTime)v; U8(8); I32((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays); I32((int)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)); break;
      }
      case T.DateTime2: U8(8); TimeDate(ms, (DateTime)v); break;
      case T.DateTimeOffset:
      {
        var d = (DateTimeOffset)v; U8(10); TimeDate(ms, d.UtcDateTime); U16((int)d.Offset.TotalMinutes); break;
      }
    }
  }
}
