// Plain stand-in for Microsoft SQL Server (the GasStation database server, DESIGN.md section 4), which cannot be
// had on this machine. It speaks enough TDS 7.4 for Mono's System.Data.SqlClient: PRELOGIN (encryption not
// supported), LOGIN7, SQL batch, RPC sp_executesql, transaction-manager requests and ATTENTION, and runs the
// T-SQL the project sends (Tsql.cs) on SQLite files kept in a folder. No security; one SQLite connection per
// client connection. Start: SqlServerStandIn [ip] [port] [data folder] [sa password]   (defaults 127.0.0.1 14330
// ./sqldata, sa with any password). Logins made by CREATE LOGIN must give their own password.
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Program
{
    public static string SaPassword;
    static void Main(string[] a)
    {
        SaPassword = a.Length > 3 ? a[3] : null;
        var ip = IPAddress.Parse(a.Length > 0 ? a[0] : "127.0.0.1");
        int port = a.Length > 1 ? int.Parse(a[1]) : 14330;
        Eng.Init(a.Length > 2 ? a[2] : "sqldata");
        var l = new TcpListener(ip, port);
        l.Start();
        Console.WriteLine("SqlServerStandIn listening on " + ip + ":" + port + ", data in " + Eng.Dir);
        while (true)
        {
            var c = l.AcceptTcpClient();
            new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
        }
    }
}

class W
{
    public MemoryStream M = new MemoryStream();
    public W B(int b) { M.WriteByte((byte)b); return this; }
    public W U16(int v) => B(v).B(v >> 8);
    public W I32(int v) => U16(v).U16(v >> 16);
    public W I64(long v) => I32((int)v).I32((int)(v >> 32));
    public W Bytes(byte[] b) { M.Write(b); return this; }
    public W BV(string s) => B(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
    public W UV(string s) => U16(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
}

class R
{
    readonly byte[] D; public int P;
    public R(byte[] d) { D = d; }
    public bool More => P < D.Length;
    public int B() => D[P++];
    public int U16() { P += 2; return D[P - 2] | D[P - 1] << 8; }
    public int I32() { P += 4; return BitConverter.ToInt32(D, P - 4); }
    public long I64() { P += 8; return BitConverter.ToInt64(D, P - 8); }
    public byte[] Bytes(int n) { var b = D[P..(P + n)]; P += n; return b; }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string Rest() => Encoding.Unicode.GetString(Bytes(D.Length - P));
    public void SkipHeaders() { if (D.Length >= 4) P += BitConverter.ToInt32(D, 0); }
    byte[] Len16() { int l = U16(); return l == 0xFFFF ? null : Bytes(l); }
    byte[] Plp()
    {
        if (I64() == -1) return null;
        var ms = new MemoryStream();
        for (int c; (c = I32()) != 0;) ms.Write(Bytes(c));
        return ms.ToArray();
    }
    static readonly DateTime D1900 = new DateTime(1900, 1, 1);
    DateTime Date3() => DateTime.MinValue.AddDays(B() | B() << 8 | B() << 16);
    // One RPC parameter value: TYPE_INFO then the value, as (T-SQL type, SQLite value)
    public (string, object) Val()
    {
        int t = B(), l;
        switch (t)
        {
            case 0x26: B(); l = B(); return ("bigint", l switch { 0 => null, 1 => (long)B(), 2 => (long)(short)U16(), 4 => (long)I32(), _ => (object)I64() });
            case 0x68: B(); l = B(); return ("bit", l == 0 ? null : (long)B());
            case 0x6D: B(); l = B(); return ("float", l == 0 ? null : l == 4 ? (double)BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8)));
            // Decimal and numeric values, like money below, are turned into double here, so digits
            // past double precision are lost, unlike SQL Server, which keeps these parameters
            // exact.
            case 0x6A: case 0x6C:
                {
                    B(); B(); int sc = B(); l = B();
                    if (l == 0) return ("float", null);
                    int sg = B(); var m = Bytes(l - 1); Array.Resize(ref m, 16);
                    return ("float", (double)new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), sg == 0, (byte)sc));
                }
            case 0x6E: B(); l = B(); return ("float", l == 0 ? null : l == 4 ? I32() / 10000.0 : ((long)I32() << 32 | (uint)I32()) / 10000.0);
            case 0x6F:
                B(); l = B();
                if (l == 0) return ("datetime", null);
                return ("datetime", (l == 4 ? D1900.AddDays(U16()).AddMinutes(U16()) : D1900.AddDays(I32()).AddMilliseconds((uint)I32() * 10 / 3.0)).ToString(Session.DtF));
            case 0x24: B(); l = B(); return ("nvarchar", l == 0 ? null : new Guid(Bytes(16)).ToString().ToUpperInvariant());
            case 0x28: l = B(); return ("datetime", l == 0 ? null : Date3().ToString(Session.DtF));
            case 0x29: case 0x2A: case 0x2B:
                {
                    int sc = B(); l = B();
                    if (l == 0) return ("datetime", null);
                    int tl = t == 0x29 ? l : t == 0x2A ? l - 3 : l - 5; long tv = 0;
                    for (int k = 0; k < tl; k++) tv |= (long)B() << 8 * k;
                    var dt = DateTime.MinValue.AddTicks(tv * (long)Math.Pow(10, 7 - sc));
                    if (t != 0x29) dt = Date3().Add(dt.TimeOfDay);
                    if (t == 0x2B) U16();
                    return ("datetime", dt.ToString(Session.DtF));
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    int max = U16(); Bytes(5);
                    var b = max == 0xFFFF ? Plp() : Len16();
                    return ("nvarchar", b == null ? null : (t >= 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(b));
                }
            case 0xA5: case 0xAD: { int max = U16(); return ("varbinary", max == 0xFFFF ? Plp() : Len16()); }
            case 0x63: case 0x23:
                {
                    I32(); Bytes(5); l = I32();
                    return ("nvarchar", l == -1 ? null : (t == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(Bytes(l)));
                }
            // Parameter types not handled above, such as xml or table-valued parameters, fail with
            // error 8016 in this stub, whereas SQL Server accepts them.
            default: throw new Session.Ex(8016, "The stand-in takes no parameters of TDS type 0x" + t.ToString("X2") + ".");
        }
    }
}

partial class Session
{
    readonly TcpClient C; readonly NetworkStream S;
    W O; int Last = -1, Pkt = 4096; bool Rpc, Failed, Busy, Attn;
    readonly System.Collections.Concurrent.BlockingCollection<(int, int, byte[])> Inbox = new();
    static readonly byte[] Coll = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public Session(TcpClient c) { C = c; S = c.GetStream(); }

    byte[] ReadN(int n)
    {
        var b = new byte[n];
        for (int o = 0, k; o < n; o += k) if ((k = S.Read(b, o, n - o)) <= 0) return null;
        return b;
    }

    (int, int, byte[]) ReadMsg()
    {
        var ms = new MemoryStream(); int st = -1;
        while (true)
        {
            var h = ReadN(8); if (h == null) return (0, 0, null);
            if (st < 0) st = h[1];
            var b = ReadN((h[2] << 8 | h[3]) - 8); if (b == null) return (0, 0, null);
            ms.Write(b);
            if ((h[1] & 1) != 0) return (h[0], st, ms.ToArray());
        }
    }

    void Send()
    {
        var b = O.M.ToArray(); int max = Pkt - 8, id = 1;
        for (int o = 0; ; o += max)
        {
            int n = Math.Min(max, b.Length - o); bool last = o + n >= b.Length;
            // Every packet this stub sends carries the same SPID in header bytes 4 and 5, whatever
            // the session, unlike SQL Server, which gives each connection its own SPID.
            S.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x35, (byte)id++, 0 });
            S.Write(b, o, n);
            if (last) break;
        }
        S.Flush();
    }

    void Tok(int t, Action<W> f) { var w = new W(); f(w); O.B(t).U16((int)w.M.Length).Bytes(w.M.ToArray()); }
    void Env(int t, string nw, string old) => Tok(0xE3, w => w.B(t).BV(nw).BV(old));
    void Err(int num, string msg) { Failed = true; Tok(0xAA, w => w.I32(num).B(1).B(16).UV(msg).BV("SqlServerStandIn").BV("").I32(1)); }
    // DONE (batch) or DONEINPROC (inside sp_executesql), always with DONE_MORE; Final() clears it on the last one
    void Done(int st, int cmd, long n) { Last = (int)O.M.Length; O.B(Rpc ? 0xFF : 0xFD).U16(st | 1).U16(cmd).I64(n); }
    void Final()
    {
        if (Rpc) { O.B(0x79).I32(0).B(0xFE).U16(Failed ? 2 : 0).U16(0).I64(0); return; }
        if (Last < 0) Done(0, 0, 0);
        O.M.GetBuffer()[Last + 1] &= 0xFE;
    }

    // reads requests; an ATTENTION that comes while a request runs interrupts SQLite and is answered in its place
    void Reader()
    {
        try
        {
            while (true)
            {
                var m = ReadMsg();
                lock (Inbox)
                    if (m.Item1 == 6 && Busy) { Attn = true; SQLitePCL.raw.sqlite3_interrupt(Cn.Handle); }
                    else Inbox.Add(m);
                if (m.Item3 == null) return;
            }
        }
        catch (Exception) { Inbox.Add((0, 0, null)); }
    }

    public void Run()
    {
        try
        {
            new Thread(Reader) { IsBackground = true }.Start();
            while (true)
            {
                var (ty, st, d) = Inbox.Take();
                if (d == null) break;
                O = new W(); Last = -1; Rpc = false; Failed = false;
                lock (Inbox) Busy = Cn != null;
                if ((st & 0x18) != 0 && Cn != null) Reset((st & 0x10) == 0);
                switch (ty)
                {
                    case 0x12: Prelogin(); Send(); continue;
                    case 0x10: if (!Login7(d)) { Send(); return; } break;
                    case 0x01: { var r = new R(d); r.SkipHeaders(); string sql = r.Rest(); Exec(() => { V = new(); Batch(sql); }); break; }
                    case 0x03: Rpc = true; Exec(() => RpcCall(d)); break;
                    case 0x0E: Exec(() => Tm(d)); break;
                    case 0x06: O.B(0xFD).U16(0x20).U16(0).I64(0); Send(); continue;
                    default: Err(50000, "The stand-in does not take TDS packets of type " + ty + "."); break;
                }
                Final();
                lock (Inbox) { Busy = false; if (Attn) { O = new W(); O.B(0xFD).U16(0x20).U16(0).I64(0); Attn = false; } }
                Send();
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException) { }
        catch (Exception e) { Console.WriteLine("Session: " + e); }
        finally { Cn?.Dispose(); C.Close(); }
    }

    void Prelogin()
    {
        var opts = new (int, byte[])[] { (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }) };
        int off = opts.Length * 5 + 1;
        foreach (var (t, v) in opts) { O.B(t).B(off >> 8).B(off).B(v.Length >> 8).B(v.Length); off += v.Length; }
        O.B(0xFF);
        foreach (var (_, v) in opts) O.Bytes(v);
    }

    bool Login7(byte[] d)
    {
        string F(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        Pkt = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        string user = F(40), db = F(68);
        // LOGIN7 carries the password with each byte's nibbles swapped and then XORed with 0xA5.
        byte[] pw = new byte[BitConverter.ToUInt16(d, 46) * 2];
        for (int i = 0; i < pw.Length; i++) { int b = d[BitConverter.ToUInt16(d, 44) + i] ^ 0xA5; pw[i] = (byte)((b << 4 | b >> 4) & 0xFF); }
        string pwd = Encoding.Unicode.GetString(pw);
        try
        {
            Open();
            string defdb = "master";
            if (user.Equals("sa", StringComparison.OrdinalIgnoreCase))
            {
                if (Program.SaPassword != null && pwd != Program.SaPassword) { Err(18456, "Login failed for user '" + user + "'."); Done(2, 0, 0); return false; }
            }
            else
            {
                var o = Q1("SELECT defdb FROM main.sys_logins WHERE name=$a AND ifnull(pwd,'')=$b", user, pwd);
                if (o == null) { Err(18456, "Login failed for user '" + user + "'."); Done(2, 0, 0); return false; }
                defdb = Str(o) ?? "master";
            }
            LoginName = user;
            try { UseDb(db != "" ? db : defdb); }
            catch (Ex) { Err(4060, "Cannot open database \"" + (db != "" ? db : defdb) + "\" requested by the login. The login failed."); Done(2, 0, 0); return false; }
            LoginDb = Db;
        }
        catch (Exception e) { Err(18456, "Login failed for user '" + user + "'. " + e.Message); Done(2, 0, 0); return false; }
        Env(1, Db, "master");
        Tok(0xE3, w => w.B(7).B(5).Bytes(Coll).B(0));
        Env(4, Pkt.ToString(), "4096");
        Tok(0xAD, w => w.B(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BV("SqlServerStandIn").B(15).B(0).B(0x07).B(0xD0));
        Done(0, 0, 0);
        return true;
    }

    void RpcCall(byte[] d)
    {
        var r = new R(d); r.SkipHeaders();
        int nl = r.U16();
        string proc = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#proc") : r.Str(nl);
        r.U16();
        var ps = new List<(string, string, object)>();
        while (r.More) { string n = r.Str(r.B()); r.B(); var (t, v) = r.Val(); ps.Add((n.ToLowerInvariant(), t, v)); }
        // Only sp_executesql runs in this stub; any other procedure, named or given by number,
        // fails with error 2812, whereas SQL Server would run it.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0) throw new Ex(2812, "Could not find stored procedure '" + proc + "'.");
        V = new();
        foreach (var (n, t, v) in ps.Skip(2)) V[n] = (t, v);
        Batch(Str(ps[0].Item3));
    }

    void Tm(byte[] d)
    {
        var r = new R(d); r.SkipHeaders();
        int t = r.U16();
        // Transaction-manager requests other than begin (5), commit (7) and rollback (8), such as
        // a savepoint, do nothing here and still get a plain DONE, unlike SQL Server, which
        // carries them out.
        if (t == 5) TxBegin(); else if (t == 7) TxEnd(true); else if (t == 8) TxEnd(false);
        Done(0, 0, 0);
    }

    void TxEnvBegin() => Tok(0xE3, w => w.B(8).B(8).I64(TxId).B(0));
    void TxEnvEnd(bool commit) => Tok(0xE3, w => w.B(commit ? 9 : 10).B(0).B(8).I64(TxId));
}
