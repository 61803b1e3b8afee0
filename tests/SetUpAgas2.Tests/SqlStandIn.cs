using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Starts stubs/SqlServerStandIn from its build output on a port of its own with a fresh data
/// folder, and kills it at the end. Also linked into tests/AddONTools.Tests.
/// </summary>
public class SqlStandIn : IDisposable
{
    public static readonly string strRoot = FindRoot();
    readonly Process proc;
    readonly string strDataDir = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
    public int intPort;

    /// <summary>On the port the gateway's Config.xml names (the installed gateway reads its settings there).</summary>
    public SqlStandIn() : this(14330) { }

    protected SqlStandIn(int port)
    {
        intPort = port;
        string strDll = Path.Combine(strRoot, "stubs", "SqlServerStandIn", "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
        proc = Process.Start(new ProcessStartInfo("dotnet", "\"" + strDll + "\" 127.0.0.1 " + port + " \"" + strDataDir + "\" Agas@123") { UseShellExecute = false });
        for (int i = 0; ; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { if (i > 100) throw; Thread.Sleep(200); }
        }
    }

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "GasStation.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>The connection string the forms build for 'SQL Server Login'.</summary>
    public string Conn(string strUid = "sa", string strPwd = "Agas@123") => "Data Source = 127.0.0.1," + intPort + "; user id = " + strUid + ";password = " + strPwd + ";";

    public object Scalar(string strSql)
    {
        using (var conn = new SqlConnection(Conn()))
        {
            conn.Open();
            return new SqlCommand(strSql, conn).ExecuteScalar();
        }
    }

    public void Dispose()
    {
        try { proc.Kill(); proc.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(strDataDir, true); } catch (IOException) { }
    }
}
