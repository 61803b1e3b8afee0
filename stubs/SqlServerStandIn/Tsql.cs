// Part of the plain SQL Server stand-in (see Tds.cs): runs the T-SQL forms the project sends (DESIGN.md section 4)
// by translating each statement to SQLite. A database is one SQLite file <folder>/<name>.db attached under its
// name (master is master.db); a table schema.name is the SQLite table "schema.name" in it, so one-, two- and
// three-part names resolve case-insensitively, unqualified ones to the login's default schema, then dbo.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

static class Eng
{
    public static string Dir;
    public static readonly List<string> Dbs = new List<string>();
    public static void Init(string d)
    {
        Dir = Path.GetFullPath(d);
        Directory.CreateDirectory(Dir);
        foreach (var f in Directory.GetFiles(Dir, "*.db"))
        {
            var n = Path.GetFileNameWithoutExtension(f);
            if (!n.Equals("master", StringComparison.OrdinalIgnoreCase)) Dbs.Add(n);
        }
        using var c = new SqliteConnection("Data Source=" + Path.Combine(Dir, "master.db") + ";Pooling=False");
        c.Open();
        using var k = c.CreateCommand();
        k.CommandText = "PRAGMA journal_mode=WAL;" + SysTables("main") + "CREATE TABLE IF NOT EXISTS sys_logins(name TEXT PRIMARY KEY COLLATE NOCASE, pwd TEXT, defdb TEXT)";
        k.ExecuteNonQuery();
    }
    public static string SysTables(string q) => "CREATE TABLE IF NOT EXISTS " + q + ".sys_schemas(name TEXT PRIMARY KEY COLLATE NOCASE); INSERT OR IGNORE INTO " + q +
        ".sys_schemas VALUES('dbo'); CREATE TABLE IF NOT EXISTS " + q + ".sys_users(name TEXT PRIMARY KEY COLLATE NOCASE, login TEXT COLLATE NOCASE, defschema TEXT);";
}

record struct T(char K, string S); // K: w word, q quoted name, s string, n number, v @variable, o operator

class St { public string K; public List<T> T; public List<St> Body; public St Then, Else; }

partial class Session
{
    public class Ex : Exception { public int N; public Ex(int n, string m) : base(m) { N = n; } }
    public const string DtF = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP",
        "ALTER", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "USE", "PRINT", "GRANT", "DENY", "REVOKE", "COMMIT", "ROLLBACK", "TRUNCATE", "WHILE", "RETURN" };
    static readonly HashSet<string> Reserved = new HashSet<string>(Starts.Concat(new[] { "WHERE", "ORDER", "GROUP", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT",
        "FULL", "CROSS", "OUTER", "ON", "UNION", "EXCEPT", "INTERSECT", "WITH", "VALUES", "OUTPUT", "DEFAULT", "OPTION", "AS", "FROM", "INTO" }), StringComparer.OrdinalIgnoreCase);

    SqliteConnection Cn; string Db = "master", Sch = "dbo", LoginName = "sa", LoginDb = "master";
    bool InTx; long TxId = Environment.TickCount64 & 0xFFFFFF;
    readonly List<string> Att = new List<string>();
    Dictionary<string, (string t, object v)> V = new();

    void Open()
    {
        Cn = new SqliteConnection("Data Source=" + Path.Combine(Eng.Dir, "master.db") + ";Pooling=False");
        Cn.Open();
        Cn.CreateFunction("len", (object o) => o == null || o is DBNull ? DBNull.Value : (object)(long)Str(o).TrimEnd(' ').Length);
        Cn.CreateFunction("getdate", () => DateTime.Now.ToString(DtF));
        Cn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        Cn.CreateFunction("charindex", (object a, object b) => a is DBNull || b is DBNull ? DBNull.Value : (object)(long)(Str(b).IndexOf(Str(a), StringComparison.OrdinalIgnoreCase) + 1));
        Sync();
    }

    void Sync()
    {
        if (InTx) return;
        string[] all; lock (Eng.Dbs) all = Eng.Dbs.ToArray();
        foreach (var n in all.Where(n => !Att.Contains(n, StringComparer.OrdinalIgnoreCase)))
        {
            NQ("ATTACH DATABASE $a AS " + Q(n), Path.Combine(Eng.Dir, n + ".db"));
            Att.Add(n);
        }
    }

    void Reset(bool tx)
    {
        if (tx && InTx) TxEnd(false, false);
        UseDb(LoginDb);
    }

    void Exec(Action a)
    {
        try { Sync(); a(); }
        catch (Ex e) { Err(e.N, e.Message); Done(2, 0, 0); }
        catch (SqliteException e) { var (n, m) = Map(e.Message); Err(n, m); Done(2, 0, 0); }
        catch (InvalidOperationException e) when (e.Message.Contains("Must add values")) { Err(137, "Must declare the scalar variable \"" + e.Message.Split(' ').Last().TrimEnd('.') + "\"."); Done(2, 0, 0); }
        catch (Exception e) { Err(50000, e.Message); Done(2, 0, 0); }
    }

    static (int, string) Map(string m)
    {
        int a = m.IndexOf('\''), b = m.LastIndexOf('\'');
        string s = a >= 0 && b > a ? m[(a + 1)..b] : m;
        if (s.StartsWith("no such table: ")) return (208, "Invalid object name '" + s[(s.LastIndexOf('.') + 1)..] + "'.");
        if (s.StartsWith("no such column: ")) return (207, "Invalid column name '" + s[16..] + "'.");
        // Every SQLite unique failure, UNIQUE constraints included, gets 2627 with a PRIMARY KEY
        // message, while SQL Server words a violated UNIQUE constraint as a UNIQUE KEY violation.
        if (s.StartsWith("UNIQUE constraint failed")) return (2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key (" + s + ").");
        if (s.StartsWith("NOT NULL constraint failed: ")) return (515, "Cannot insert the value NULL into column '" + s[28..] + "'; column does not allow nulls.");
        return (s.Contains("syntax error") ? 102 : 50000, s);
    }

    static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    static string Str(object o) => o switch { null or DBNull => null, double d => d.ToString("R", Inv), IFormattable f => f.ToString(null, Inv), _ => o.ToString() };
    static bool Is(T x, string w) => x.K == 'w' && x.S.Equals(w, StringComparison.OrdinalIgnoreCase);
    static bool IsO(T x, string o) => x.K == 'o' && x.S == o;
    static bool IsChar(string ty) => ty != null && (ty.Contains("char", StringComparison.OrdinalIgnoreCase) || ty.Contains("text", StringComparison.OrdinalIgnoreCase));

    SqliteCommand Cmd(string sql, object[] ps)
    {
        var c = Cn.CreateCommand(); c.CommandText = sql; c.CommandTimeout = 60;
        foreach (var kv in V) c.Parameters.AddWithValue(kv.Key, kv.Value.v ?? DBNull.Value);
        for (int i = 0; i < ps.Length; i++) c.Parameters.AddWithValue("$" + (char)('a' + i), ps[i] ?? DBNull.Value);
        return c;
    }
    int NQ(string sql, params object[] ps) { using var c = Cmd(sql, ps); return c.ExecuteNonQuery(); }
    object Q1(string sql, params object[] ps) { using var c = Cmd(sql, ps); var o = c.ExecuteScalar(); return o is DBNull ? null : o; }

    // ---- lexer and statement parser
    static List<T> Lex(string s)
    {
        var r = new List<T>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char end = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                while (i < n)
                {
                    if (s[i] == end) { if (i + 1 < n && s[i + 1] == end) { sb.Append(end); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new T(c == '\'' ? 's' : 'q', sb.ToString())); continue;
            }
            int b = i;
            if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
            {
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || (s[i] == '+' || s[i] == '-') && (s[i - 1] == 'e' || s[i - 1] == 'E') && !s[b..i].StartsWith("0x"))) i++;
                r.Add(new T('n', s[b..i])); continue;
            }
            if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                r.Add(c == '@' ? new T('v', s[b..i].ToLowerInvariant()) : new T('w', s[b..i])); continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>") { r.Add(new T('o', two)); i += 2; continue; }
            r.Add(new T('o', c.ToString())); i++;
        }
        return r;
    }

    static int Match(List<T> t, int i)
    {
        for (int d = 0; i < t.Count; i++)
            if (IsO(t[i], "(")) d++; else if (IsO(t[i], ")") && --d == 0) return i;
        throw new Ex(102, "Incorrect syntax: missing ')'.");
    }

    static List<St> Block(List<T> t, ref int i, bool toEnd)
    {
        var r = new List<St>();
        while (i < t.Count)
        {
            if (IsO(t[i], ";")) { i++; continue; }
            if (toEnd && Is(t[i], "END")) { i++; return r; }
            r.Add(Stmt(t, ref i));
        }
        if (toEnd) throw new Ex(102, "Incorrect syntax: END expected.");
        return r;
    }

    static St Stmt(List<T> t, ref int i)
    {
        if (Is(t[i], "BEGIN") && !(i + 1 < t.Count && (Is(t[i + 1], "TRAN") || Is(t[i + 1], "TRANSACTION")))) { i++; return new St { K = "BLOCK", Body = Block(t, ref i, true) }; }
        if (Is(t[i], "IF"))
        {
            int b = ++i; i = ScanEnd(t, i, "IF");
            var st = new St { K = "IF", T = t.GetRange(b, i - b) };
            if (i >= t.Count) throw new Ex(102, "Incorrect syntax near the end of the IF statement.");
            st.Then = Stmt(t, ref i);
            while (i < t.Count && IsO(t[i], ";")) i++;
            if (i < t.Count && Is(t[i], "ELSE")) { i++; st.Else = Stmt(t, ref i); }
            return st;
        }
        if (t[i].K != 'w' || Is(t[i], "ELSE") || Is(t[i], "END")) throw new Ex(102, "Incorrect syntax near '" + t[i].S + "'.");
        int s = i; i = ScanEnd(t, i + 1, t[s].S.ToUpperInvariant());
        return new St { K = t[s].S.ToUpperInvariant(), T = t.GetRange(s, i - s) };
    }

    // where the statement that started with head ends: the next statement keyword at depth 0
    static int ScanEnd(List<T> t, int i, string head)
    {
        int d = 0, cs = 0; bool set = false, sel = false, val = false;
        for (; i < t.Count; i++)
        {
            var x = t[i];
            if (x.K == 'o') { if (x.S == "(") d++; else if (x.S == ")") d--; else if (x.S == ";" && d == 0) return i; continue; }
            if (x.K != 'w' || d > 0) continue;
            string u = x.S.ToUpperInvariant();
            if (u == "CASE") { cs++; continue; }
            if (u == "END" && cs > 0) { cs--; continue; }
            if (cs > 0) continue;
            if (u == "VALUES") val = true;
            if (!Starts.Contains(u)) continue;
            if (head == "IF") return i;
            if (u == "SELECT" && (t[i - 1].S.ToUpperInvariant() is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" || head == "INSERT" && !val && !sel)) { sel = true; continue; }
            if (u == "SET" && head == "UPDATE" && !set) { set = true; continue; }
            if ((u is "TRAN" or "TRANSACTION") && head is "BEGIN" or "COMMIT" or "ROLLBACK") continue;
            return i;
        }
        return i;
    }

    // ---- running statements
    void Batch(string sql)
    {
        var t = Lex(sql); int i = 0;
        foreach (var s in Block(t, ref i, false)) Run(s);
    }

    void Run(St s)
    {
        var t = s.T;
        switch (s.K)
        {
            case "BLOCK": foreach (var x in s.Body) Run(x); return;
            case "IF":
                if (Convert.ToInt64(Q1("SELECT CASE WHEN " + Tr(t, 0, t.Count) + " THEN 1 ELSE 0 END")) != 0) Run(s.Then);
                else if (s.Else != null) Run(s.Else);
                return;
            case "SELECT":
                if (t.Count > 2 && t[1].K == 'v' && IsO(t[2], "=")) { SelAssign(t); return; }
                using (var c = Cmd(Tr(t, 0, t.Count), Array.Empty<object>())) using (var r = c.ExecuteReader()) Rs(r);
                return;
            case "INSERT": case "UPDATE": case "DELETE":
                Done(0x10, s.K == "INSERT" ? 0xC3 : s.K == "DELETE" ? 0xC4 : 0xC5, NQ(Tr(t, 0, t.Count)));
                return;
            case "DECLARE":
                for (int i = 1; i < t.Count;)
                {
                    string n = t[i++].S; if (Is(t[i], "AS")) i++;
                    int b = i++; if (i < t.Count && IsO(t[i], "(")) i = Match(t, i) + 1;
                    string ty = TypeText(t, b, i); object v = null;
                    if (i < t.Count && IsO(t[i], "="))
                    {
                        int e = i + 1; for (int d = 0; e < t.Count && !(d == 0 && IsO(t[e], ",")); e++) d += IsO(t[e], "(") ? 1 : IsO(t[e], ")") ? -1 : 0;
                        v = Conv(ty, Q1("SELECT " + Tr(t, i + 1, e))); i = e;
                    }
                    V[n] = (ty, v);
                    if (i < t.Count && IsO(t[i], ",")) i++;
                }
                Done(0, 0, 0); return;
            case "SET":
                if (t.Count > 3 && t[1].K == 'v')
                {
                    if (!V.TryGetValue(t[1].S, out var o)) throw new Ex(137, "Must declare the scalar variable \"" + t[1].S + "\".");
                    V[t[1].S] = (o.t, Conv(o.t, Q1("SELECT " + Tr(t, 3, t.Count))));
                }
                Done(0, 0, 0); return;
            // Only an EXEC of a string expression in parentheses is run, as a batch with an empty
            // variable set; sp_addrolemember is accepted and does nothing, unlike SQL Server,
            // which adds the member to the role.
            case "EXEC": case "EXECUTE":
                if (t.Count > 2 && IsO(t[1], "("))
                {
                    string sql = Str(Q1("SELECT " + Tr(t, 2, Match(t, 1)))); var save = V;
                    V = new(); try { Batch(sql ?? ""); } finally { V = save; }
                }
                else if (!(t.Count > 1 && Is(t[1], "sp_addrolemember"))) throw new Ex(2812, "Could not find stored procedure '" + (t.Count > 1 ? t[1].S : "") + "'.");
                return;
            case "USE": UseDb(t[1].S, true); Done(0, 0, 0); return;
            case "CREATE": Create(t); Done(0, 0, 0); return;
            case "DROP":
                if (t.Count > 2 && Is(t[1], "TABLE")) { NQ("DROP TABLE " + (Is(t[2], "IF") ? "IF EXISTS" + Plain(t, 4, t.Count) : Plain(t, 2, t.Count))); Done(0, 0, 0); return; }
                break;
            case "ALTER":
                if (t.Count > 4 && Is(t[1], "TABLE") && Is(t[3], "ADD") || t.Count > 6 && Is(t[1], "TABLE") && IsO(t[3], ".") && Is(t[5], "ADD"))
                {
                    int a = Array.FindIndex(t.ToArray(), x => Is(x, "ADD"));
                    NQ("ALTER TABLE" + Plain(t, 2, a) + " ADD COLUMN " + ColDef(t, a + 1, t.Count, false, out _)); Done(0, 0, 0); return;
                }
                // ALTER ROLE, ALTER LOGIN and ALTER AUTHORIZATION change nothing here, while SQL
                // Server carries them out.
                if (Is(t[1], "ROLE") || Is(t[1], "LOGIN") || Is(t[1], "AUTHORIZATION")) return;
                break;
            // GRANT, DENY and REVOKE change no permissions, and PRINT sends no text, unlike SQL
            // Server, which applies the permissions and returns the PRINT text as an informational
            // message.
            case "GRANT": case "DENY": case "REVOKE": case "PRINT": return;
            case "BEGIN": TxBegin(); return;
            case "COMMIT": TxEnd(true); return;
            case "ROLLBACK":
                if (!InTx) throw new Ex(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                TxEnd(false); return;
            // TRUNCATE becomes DELETE, so an AUTOINCREMENT column goes on counting from its last
            // value, unlike SQL Server, where TRUNCATE TABLE resets the identity seed.
            case "TRUNCATE": NQ("DELETE FROM" + Plain(t, 2, t.Count)); Done(0, 0, 0); return;
        }
        throw new Ex(102, "Incorrect syntax near '" + t[0].S + "' (not taken by the stand-in).");
    }

    void SelAssign(List<T> t)
    {
        int f = 1, d = 0; var items = new List<(string, int, int)>(); int b = 1;
        for (; f < t.Count; f++)
        {
            if (IsO(t[f], "(")) d++; else if (IsO(t[f], ")")) d--;
            else if (d == 0 && (IsO(t[f], ",") || Is(t[f], "FROM") || Is(t[f], "WHERE"))) { items.Add((t[b].S, b + 2, f)); b = f + 1; if (!IsO(t[f], ",")) break; }
        }
        if (f >= t.Count) items.Add((t[b].S, b + 2, t.Count));
        foreach (var it in items) if (!V.ContainsKey(it.Item1)) throw new Ex(137, "Must declare the scalar variable \"" + it.Item1 + "\".");
        using var c = Cmd("SELECT " + string.Join(",", items.Select(x => Tr(t, x.Item2, x.Item3))) + (f < t.Count ? Tr(t, f, t.Count) : ""), Array.Empty<object>());
        using var r = c.ExecuteReader();
        while (r.Read()) for (int i = 0; i < items.Count; i++) { var o = V[items[i].Item1]; V[items[i].Item1] = (o.t, Conv(o.t, r.GetValue(i))); }
        Done(0, 0, 0);
    }

    static object Conv(string ty, object v)
    {
        if (v == null || v is DBNull) return null;
        ty = ty.ToLowerInvariant();
        try
        {
            // A string such as '1.5' is parsed as double and truncated to 1 for an int or bit
            // type, where SQL Server fails to convert such a string to int.
            if (ty.Contains("int") || ty == "bit") return v is string s ? (long)double.Parse(s.Trim(), Inv) : Convert.ToInt64(v is double d ? Math.Truncate(d) : v, Inv);
            // Decimal, numeric and money values are held as double, so they lose the exact decimal
            // arithmetic that SQL Server keeps for these types.
            if (ty.StartsWith("float") || ty.StartsWith("real") || ty.StartsWith("dec") || ty.StartsWith("num") || ty.Contains("money")) return Convert.ToDouble(v, Inv);
            if (IsChar(ty)) return Str(v);
        }
        catch (FormatException) { throw new Ex(245, "Conversion failed when converting the value '" + Str(v) + "' to data type " + ty + "."); }
        return v;
    }

    // ---- databases, logins, users, schemas, tables
    string DbName(string n)
    {
        if (n.Equals("master", StringComparison.OrdinalIgnoreCase)) return "master";
        var a = Att.FirstOrDefault(x => x.Equals(n, StringComparison.OrdinalIgnoreCase));
        if (a == null) { Sync(); a = Att.FirstOrDefault(x => x.Equals(n, StringComparison.OrdinalIgnoreCase)); }
        return a ?? throw new Ex(911, "Database '" + n + "' does not exist. Make sure that the name is entered correctly.");
    }
    static string DQ(string db) => db == "master" ? "main" : Q(db);

    void UseDb(string n, bool env = false)
    {
        string a = DbName(n), old = Db;
        Sch = LoginName.Equals("sa", StringComparison.OrdinalIgnoreCase) ? "dbo" : Str(Q1("SELECT defschema FROM " + DQ(a) + ".sys_users WHERE login=$a", LoginName)) ?? "dbo";
        Db = a;
        if (env) Env(1, a, old);
    }

    bool Has(string dq, string name) => Convert.ToInt64(Q1("SELECT count(*) FROM " + dq + ".sqlite_master WHERE type IN ('table','view') AND name=$a COLLATE NOCASE", name)) > 0;

    // [db.][schema.]name -> "db"."schema.name"
    string Res(List<string> p, bool create, out string dq, out string sc)
    {
        if (p.Count > 3) throw new Ex(117, "The object name '" + string.Join(".", p) + "' contains more than the maximum number of prefixes.");
        string n = p[^1], db = p.Count > 2 && p[0] != "" ? DbName(p[0]) : Db;
        sc = p.Count > 1 ? p[^2] : ""; dq = DQ(db);
        if (sc == "")
        {
            sc = db == Db ? Sch : "dbo";
            if (!create && !Has(dq, sc + "." + n) && Has(dq, "dbo." + n)) sc = "dbo";
        }
        return dq + "." + Q(sc + "." + n);
    }

    static int Name(List<T> t, int i, out List<string> p)
    {
        p = new List<string> { "" };
        while (i < t.Count && (t[i].K == 'w' || t[i].K == 'q') && p[^1] == "")
        {
            p[^1] = t[i++].S;
            while (i < t.Count && IsO(t[i], ".")) { p.Add(""); i++; }
        }
        return i;
    }

    void CreateDb(string n)
    {
        if (InTx) throw new Ex(226, "CREATE DATABASE statement not allowed within multi-statement transaction.");
        lock (Eng.Dbs)
        {
            if (n.Equals("master", StringComparison.OrdinalIgnoreCase) || Eng.Dbs.Contains(n, StringComparer.OrdinalIgnoreCase))
                throw new Ex(1801, "Database '" + n + "' already exists. Choose a different database name.");
            NQ("ATTACH DATABASE $a AS " + Q(n), Path.Combine(Eng.Dir, n + ".db"));
            Att.Add(n);
            NQ("PRAGMA " + Q(n) + ".journal_mode=WAL;" + Eng.SysTables(Q(n)));
            Eng.Dbs.Add(n);
        }
    }

    string Opt(List<T> t, string key)
    {
        int i = t.FindIndex(x => Is(x, key));
        return i >= 0 && i + 2 < t.Count && IsO(t[i + 1], "=") ? t[i + 2].S : i >= 0 && i + 1 < t.Count ? t[i + 1].S : null;
    }

    void Create(List<T> t)
    {
        string what = t.Count > 2 ? t[1].S.ToUpperInvariant() : "";
        string dq = DQ(Db);
        switch (what)
        {
            case "DATABASE": CreateDb(t[2].S); return;
            case "SCHEMA":
                if (Convert.ToInt64(Q1("SELECT count(*) FROM " + dq + ".sys_schemas WHERE name=$a", t[2].S)) > 0) throw new Ex(2714, "There is already an object named '" + t[2].S + "' in the database.");
                NQ("INSERT INTO " + dq + ".sys_schemas VALUES($a)", t[2].S); return;
            case "LOGIN":
                if (Q1("SELECT 1 FROM main.sys_logins WHERE name=$a", t[2].S) != null || t[2].S.Equals("sa", StringComparison.OrdinalIgnoreCase))
                    throw new Ex(15025, "The server principal '" + t[2].S + "' already exists.");
                NQ("INSERT INTO main.sys_logins VALUES($a,$b,$c)", t[2].S, Opt(t, "PASSWORD"), Opt(t, "DEFAULT_DATABASE") ?? "master"); return;
            case "USER":
                if (Q1("SELECT 1 FROM " + dq + ".sys_users WHERE name=$a", t[2].S) != null) throw new Ex(15023, "User, group, or role '" + t[2].S + "' already exists in the current database.");
                NQ("INSERT INTO " + dq + ".sys_users VALUES($a,$b,$c)", t[2].S, Opt(t, "LOGIN") ?? t[2].S, Opt(t, "DEFAULT_SCHEMA") ?? "dbo"); return;
            // CREATE INDEX is ignored, so a unique index enforces nothing here, unlike SQL Server.
            case "INDEX": case "UNIQUE": case "CLUSTERED": case "NONCLUSTERED": return;
            case "TABLE": break;
            default: throw new Ex(102, "CREATE " + what + " is not taken by the stand-in.");
        }
        int i = Name(t, 2, out var p);
        string full = Res(p, true, out dq, out string sc);
        if (Convert.ToInt64(Q1("SELECT count(*) FROM " + dq + ".sys_schemas WHERE name=$a", sc)) == 0)
            throw new Ex(2760, "The specified schema name \"" + sc + "\" either does not exist or you do not have permission to use it.");
        if (Has(dq, sc + "." + p[^1])) throw new Ex(2714, "There is already an object named '" + p[^1] + "' in the database.");
        int m = Match(t, i); bool ident = t.GetRange(i, m - i).Any(x => Is(x, "IDENTITY"));
        var defs = new List<string>();
        for (int a = i + 1, d = 0, k = a; k <= m; k++)
        {
            if (k < m && IsO(t[k], "(")) d++; else if (k < m && IsO(t[k], ")")) d--;
            else if (k == m || d == 0 && IsO(t[k], ",")) { var s = ColDef(t, a, k, ident, out _); if (s != "") defs.Add(s); a = k + 1; }
        }
        NQ("CREATE TABLE " + full + " (" + string.Join(", ", defs) + ")");
    }

    static string TypeText(List<T> t, int a, int e) =>
        e - a == 4 && Is(t[a + 2], "max") ? t[a].S : string.Concat(t.GetRange(a, e - a).Select(x => x.S));

    // one column or table constraint of CREATE TABLE / ALTER TABLE ADD
    string ColDef(List<T> t, int a, int e, bool ident, out bool isIdent)
    {
        isIdent = false;
        if (Is(t[a], "CONSTRAINT")) a += 2;
        string h = t[a].S.ToUpperInvariant();
        var sb = new StringBuilder();
        if (t[a].K == 'w' && (h is "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX"))
        {
            // Foreign keys are dropped here, as is REFERENCES on a column below, so no referential
            // check runs, unlike SQL Server.
            if (h is "FOREIGN" or "INDEX") return "";
            for (int k = a; k < e; k++)
                if (!(Is(t[k], "CLUSTERED") || Is(t[k], "NONCLUSTERED"))) sb.Append(' ').Append(k == a && ident && h == "PRIMARY" ? "UNIQUE" : k == a + 1 && ident && h == "PRIMARY" ? "" : E(t[k]));
            return sb.ToString();
        }
        int j = a + 2; if (j < e && IsO(t[j], "(")) j = Match(t, j) + 1;
        string ty = TypeText(t, a + 1, j);
        // The IDENTITY(seed, increment) arguments are ignored and numbering starts at 1 with step
        // 1, unlike SQL Server, which uses the given seed and step.
        if (t.GetRange(a, e - a).Any(x => Is(x, "IDENTITY"))) { isIdent = true; return Q(t[a].S) + " INTEGER PRIMARY KEY AUTOINCREMENT"; }
        sb.Append(Q(t[a].S)).Append(' ').Append(ty).Append(IsChar(ty) ? " COLLATE NOCASE" : "");
        for (int k = j; k < e; k++)
        {
            string u = t[k].S.ToUpperInvariant();
            if (t[k].K != 'w') { sb.Append(' ').Append(E(t[k])); continue; }
            if (u is "CLUSTERED" or "NONCLUSTERED" or "ROWGUIDCOL" or "SPARSE") continue;
            // A column's COLLATE clause is dropped, and text columns compare with NOCASE whatever
            // collation SQL Server would apply.
            if (u is "COLLATE" or "CONSTRAINT") { k++; continue; }
            if (u == "REFERENCES") break;
            if (u == "PRIMARY" && ident) { sb.Append(" UNIQUE"); k++; continue; }
            if (u == "DEFAULT")
            {
                int b = k + 1, f = b < e && IsO(t[b], "(") ? Match(t, b) + 1 : b < e && IsO(t[b], "-") ? b + 2 : b + 1;
                sb.Append(" DEFAULT (").Append(Tr(t, b, f)).Append(')'); k = f - 1; continue;
            }
            sb.Append(' ').Append(t[k].S);
        }
        return sb.ToString();
    }

    // ---- T-SQL expression/statement text -> SQLite text
    string E(T x) => x.K switch
    {
        's' => "'" + x.S.Replace("'", "''") + "'",
        'q' => Q(x.S),
        'v' => x.S switch { "@@identity" => "last_insert_rowid()", "@@rowcount" => "changes()", "@@trancount" => InTx ? "1" : "0", "@@error" or "@@spid" => "0", _ => x.S },
        'o' => x.S == "!<" ? ">=" : x.S == "!>" ? "<=" : x.S,
        _ => x.S
    };

    string Tr(List<T> t, int a, int e)
    {
        int s = -1, d = 0;
        for (int i = a; i < e && s < 0; i++) { if (IsO(t[i], "(")) d++; else if (IsO(t[i], ")")) d--; else if (d == 0 && Is(t[i], "SELECT")) s = i; }
        if (s < 0) return Plain(t, a, e);
        var segs = new List<(int, int, string)>(); int b = s; string sep = "";
        d = 0;
        for (int i = s; i < e; i++)
        {
            if (IsO(t[i], "(")) d++; else if (IsO(t[i], ")")) d--;
            else if (d == 0 && (Is(t[i], "UNION") || Is(t[i], "EXCEPT") || Is(t[i], "INTERSECT")))
            {
                segs.Add((b, i, sep)); sep = " " + t[i].S;
                if (i + 1 < e && Is(t[i + 1], "ALL")) { sep += " ALL"; i++; }
                b = i + 1;
            }
        }
        segs.Add((b, e, sep));
        var sb = new StringBuilder(Plain(t, a, s));
        foreach (var (x, y, sp) in segs) sb.Append(sp).Append(Sel(t, x, y, segs.Count > 1));
        return sb.ToString();
    }

    // one SELECT: TOP n -> LIMIT n (a UNION branch with TOP becomes a subquery)
    string Sel(List<T> t, int a, int e, bool wrap)
    {
        int j = a + 1; bool dist = j < e && Is(t[j], "DISTINCT"); if (dist) j++;
        if (j >= e || !Is(t[j], "TOP")) return Plain(t, a, e);
        j++; string lim;
        if (IsO(t[j], "(")) { int m = Match(t, j); lim = Tr(t, j + 1, m); j = m + 1; } else lim = E(t[j++]);
        // PERCENT is dropped, so TOP 10 PERCENT returns 10 rows, where SQL Server returns ten
        // percent of the rows.
        if (j < e && Is(t[j], "PERCENT")) j++;
        string body = "SELECT" + (dist ? " DISTINCT" : "") + Plain(t, j, e) + " LIMIT " + lim;
        return wrap ? " SELECT * FROM (" + body + ")" : " " + body;
    }

    bool IsName(T x) => x.K == 'q' || x.K == 'w' && !Reserved.Contains(x.S);
    bool IsStr(List<T> t, int i, int a, int e) => i >= a && i < e && (t[i].K == 's' || t[i].K == 'v' && V.TryGetValue(t[i].S, out var v) && IsChar(v.t));

    string Plain(List<T> t, int a, int e)
    {
        var sb = new StringBuilder(); bool from = false;
        for (int i = a; i < e; i++)
        {
            var x = t[i]; string u = x.S.ToUpperInvariant();
            if (x.K == 'o')
            {
                if (u == "(")
                {
                    int m = Match(t, i);
                    if (m == i + 2 && Is(t[i + 1], "max")) { i = m; continue; }
                    sb.Append(" (").Append(Tr(t, i + 1, m)).Append(')'); i = m; continue;
                }
                if (u == "," && from && i + 1 < e && IsName(t[i + 1])) { sb.Append(','); i = Tab(t, i + 1, e, sb, true) - 1; continue; }
                // + becomes concatenation only when a neighbour is a string literal or a
                // char-typed variable, so SQLite adds two text columns numerically, where SQL
                // Server concatenates them.
                if (u == "+" && (IsStr(t, i - 1, a, e) || IsStr(t, i + 1, a, e))) { sb.Append(" ||"); continue; }
                sb.Append(' ').Append(E(x)); continue;
            }
            if (x.K == 'w')
            {
                if (u is "WHERE" or "GROUP" or "ORDER" or "HAVING" or "UNION" or "ON" or "JOIN") from = false;
                bool ins = u is "DELETE" or "INSERT" && i + 1 < e && !Is(t[i + 1], "FROM") && !Is(t[i + 1], "INTO");
                if ((ins || u is "FROM" or "JOIN" or "INTO" or "UPDATE" or "TABLE") && i + 1 < e && IsName(t[i + 1]))
                {
                    from |= u == "FROM";
                    sb.Append(' ').Append(u == "DELETE" ? "DELETE FROM" : u == "INSERT" ? "INSERT INTO" : x.S);
                    i = Tab(t, i + 1, e, sb, u is "FROM" or "JOIN" or "UPDATE", u is "INTO" or "INSERT") - 1; continue;
                }
                if (u == "ISNULL" && i + 1 < e && IsO(t[i + 1], "(")) { sb.Append(" ifnull"); continue; }
                if (u == "SCOPE_IDENTITY") { sb.Append(" last_insert_rowid"); continue; }
                if (u == "CONVERT" && i + 1 < e && IsO(t[i + 1], "("))
                {
                    int m = Match(t, i + 1), c = i + 2, d = 0;
                    for (; c < m && !(d == 0 && IsO(t[c], ",")); c++) d += IsO(t[c], "(") ? 1 : IsO(t[c], ")") ? -1 : 0;
                    int c2 = c + 1; for (d = 0; c2 < m && !(d == 0 && IsO(t[c2], ",")); c2++) d += IsO(t[c2], "(") ? 1 : IsO(t[c2], ")") ? -1 : 0;
                    sb.Append(Cast(Tr(t, c + 1, c2), TypeText(t, i + 2, c))); i = m; continue;
                }
                if (u == "CAST" && i + 1 < e && IsO(t[i + 1], "("))
                {
                    int m = Match(t, i + 1), c = i + 2, d = 0;
                    for (; c < m && !(d == 0 && Is(t[c], "AS")); c++) d += IsO(t[c], "(") ? 1 : IsO(t[c], ")") ? -1 : 0;
                    sb.Append(Cast(Tr(t, i + 2, c), TypeText(t, c + 1, m))); i = m; continue;
                }
            }
            sb.Append(' ').Append(E(x));
        }
        return sb.ToString();
    }

    // dates are kept as text 'yyyy-MM-dd HH:mm:ss.fff', so a cast to a date type leaves the value as it is
    static string Cast(string x, string ty) => ty.StartsWith("date", StringComparison.OrdinalIgnoreCase) || ty.Equals("smalldatetime", StringComparison.OrdinalIgnoreCase)
        ? " (" + x + ")" : " CAST(" + x + " AS " + ty + ")";

    // a table name at t[i]: resolved, table hints dropped, alias added so that name.column keeps working; INSERT without
    // a column list into a table with an IDENTITY column names the other columns, as SQL Server skips it
    int Tab(List<T> t, int i, int e, StringBuilder sb, bool alias, bool into = false)
    {
        i = Name(t, i, out var p);
        string r = Res(p, false, out string dq, out string sc);
        sb.Append(' ').Append(r);
        if (into && i < e && (Is(t[i], "VALUES") || Is(t[i], "SELECT")))
        {
            using var c = Cmd("SELECT name, type, pk FROM pragma_table_info($a, $b)", new object[] { sc + "." + p[^1], dq == "main" ? "main" : dq[1..^1].Replace("\"\"", "\"") });
            using var rd = c.ExecuteReader(); var cols = new List<string>(); bool id = false;
            while (rd.Read()) if (rd.GetString(1) == "INTEGER" && rd.GetInt64(2) == 1) id = true; else cols.Add(Q(rd.GetString(0)));
            if (id) sb.Append(" (").Append(string.Join(", ", cols)).Append(')');
        }
        if (i < e && Is(t[i], "WITH") && i + 1 < e && IsO(t[i + 1], "(")) i = Match(t, i + 1) + 1;
        if (alias && !(i < e && (Is(t[i], "AS") || IsName(t[i])))) sb.Append(" AS ").Append(Q(p[^1]));
        return i;
    }

    // ---- transactions
    void TxBegin()
    {
        // A nested BEGIN TRAN adds no level, so the first COMMIT ends the transaction and
        // @@trancount never goes above 1, while SQL Server commits only when its count falls to
        // zero.
        if (!InTx) { NQ("BEGIN IMMEDIATE"); InTx = true; TxId++; }
        TxEnvBegin();
    }

    void TxEnd(bool commit, bool env = true)
    {
        if (!InTx) { if (commit) throw new Ex(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION."); }
        else
        {
            InTx = false;
            if (SQLitePCL.raw.sqlite3_get_autocommit(Cn.Handle) == 0) NQ(commit ? "COMMIT" : "ROLLBACK");
            else if (commit) throw new Ex(3998, "The transaction was rolled back (interrupted).");
        }
        if (env) TxEnvEnd(commit);
        Sync();
    }

    // ---- result sets: COLMETADATA + ROW... + DONE, column types from the declared type or from the values
    void Rs(SqliteDataReader r)
    {
        int n = r.FieldCount;
        if (n == 0) { Done(0, 0, 0); return; }
        var names = new string[n]; var dt = new string[n];
        for (int i = 0; i < n; i++) { names[i] = r.GetName(i); if (names[i].IndexOfAny("()'*+-/%|, ".ToCharArray()) >= 0 || names[i].Length > 0 && char.IsDigit(names[i][0])) names[i] = ""; try { dt[i] = r.GetDataTypeName(i); } catch (Exception) { dt[i] = "BLOB"; } }
        var rows = new List<object[]>();
        while (r.Read()) { var o = new object[n]; r.GetValues(o); rows.Add(o); }
        var k = new char[n]; var sc = new int[n];
        O.B(0x81).U16(n);
        for (int i = 0; i < n; i++)
        {
            k[i] = Kind(dt[i], rows, i, out sc[i]);
            O.I32(0).U16(1);
            switch (k[i])
            {
                case 'i': O.B(0x26).B(4); break;
                case 'b': O.B(0x26).B(8); break;
                case 's': O.B(0x26).B(2); break;
                case 't': O.B(0x26).B(1); break;
                case 'x': O.B(0x68).B(1); break;
                case 'f': O.B(0x6D).B(8); break;
                case 'd': O.B(0x6A).B(17).B(38).B(sc[i]); break;
                case 'T': O.B(0x6F).B(8); break;
                // Every text column, varchar included, is sent as nvarchar, while SQL Server sends
                // varchar columns with their own single-byte type.
                default: O.B(0xE7).U16(k[i] == 'N' ? 0xFFFF : 8000).Bytes(Coll); break;
            }
            O.BV(names[i]);
        }
        foreach (var row in rows)
        {
            O.B(0xD1);
            for (int i = 0; i < n; i++) Val(k[i], sc[i], row[i]);
        }
        Done(0x10, 0xC1, rows.Count);
    }

    static char Kind(string dt, List<object[]> rows, int i, out int sc)
    {
        sc = 0; string d = dt.ToLowerInvariant();
        if (dt is "INTEGER" or "REAL" or "TEXT" or "BLOB")
        {
            bool s = false, f = false, big = false, any = false;
            foreach (var r in rows)
                if (r[i] is long l) { any = true; big |= l < int.MinValue || l > int.MaxValue; }
                else if (r[i] is double) f = true; else if (!(r[i] is DBNull)) s = true;
            d = s && rows.All(r => r[i] is DBNull || r[i] is string x && x.Length == 23 && DateTime.TryParseExact(x, DtF, Inv, DateTimeStyles.None, out _)) ? "datetime"
                : s ? "nvarchar" : f ? "float" : big ? "bigint" : any ? "int" : "nvarchar";
        }
        if (d == "int") return 'i';
        if (d == "bigint") return 'b';
        if (d == "smallint") return 's';
        if (d == "tinyint") return 't';
        if (d == "bit") return 'x';
        if (d is "float" or "real" or "double") return 'f';
        if (d is "decimal" or "numeric" or "money" or "smallmoney")
        {
            foreach (var r in rows) if (ToM(r[i]) is decimal m) sc = Math.Max(sc, Math.Min(10, (decimal.GetBits(m / 1.000000000000000000000000000000000m)[3] >> 16) & 0xFF));
            return 'd';
        }
        if (d.StartsWith("date") || d == "smalldatetime") return 'T';
        return rows.Any(r => r[i] is string s && s.Length > 4000) ? 'N' : 'n';
    }

    static long? ToL(object v) => v switch
    {
        long l => l, double d => (long)d,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l : double.TryParse(s, NumberStyles.Float, Inv, out var d) ? (long)d : null,
        _ => null
    };
    static decimal? ToM(object v)
    {
        try { return v switch { long l => l, double d => (decimal)d, string s => decimal.Parse(s.Trim(), NumberStyles.Float, Inv), _ => null }; }
        catch (Exception) { return null; }
    }

    void Val(char k, int sc, object v)
    {
        if (k is 'n' or 'N')
        {
            var b = v is DBNull ? null : Encoding.Unicode.GetBytes(v is byte[] y ? Convert.ToHexString(y) : Str(v));
            if (k == 'n') { if (b == null) O.U16(0xFFFF); else O.U16(Math.Min(b.Length, 8000)).Bytes(b.Length > 8000 ? b[..8000] : b); }
            else if (b == null) O.I64(-1);
            else { O.I64(b.Length); if (b.Length > 0) O.I32(b.Length).Bytes(b); O.I32(0); }
            return;
        }
        switch (k)
        {
            case 'f':
                double? f = v switch { long l => l, double d => d, string s when double.TryParse(s, NumberStyles.Float, Inv, out var d2) => d2, _ => null };
                if (f == null) O.B(0); else O.B(8).I64(BitConverter.DoubleToInt64Bits(f.Value));
                return;
            case 'd':
                var m = ToM(v);
                if (m == null) { O.B(0); return; }
                var bits = decimal.GetBits(decimal.Truncate(Math.Abs(m.Value) * (decimal)Math.Pow(10, sc) + 0.5m));
                O.B(17).B(m.Value < 0 ? 0 : 1).I32(bits[0]).I32(bits[1]).I32(bits[2]).I32(0);
                return;
            case 'T':
                if (!(v is string ds && DateTime.TryParse(ds, Inv, DateTimeStyles.None, out var dtv))) { O.B(0); return; }
                long ticks = (long)Math.Round(dtv.TimeOfDay.TotalMilliseconds * 0.3);
                O.B(8).I32((dtv.Date - new DateTime(1900, 1, 1)).Days).I32((int)ticks);
                return;
        }
        var lv = ToL(v);
        int len = k switch { 'b' => 8, 's' => 2, 't' => 1, 'x' => 1, _ => 4 };
        if (lv == null) { O.B(0); return; }
        long x = k == 'x' ? (lv != 0 ? 1 : 0) : lv.Value;
        O.B(len);
        for (int i = 0; i < len; i++) O.B((int)(x >> 8 * i));
    }
}
