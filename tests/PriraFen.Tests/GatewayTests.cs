using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Agas_Common.Log;
using Agas_Common.Shares;
using Agas_DbSqlLib;
using PriraFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The SQL stand-in with GasStation from the installer's scripts; the gateway's own tick on a new service object.</summary>
public class Db : IDisposable
{
    public readonly int intPort;
    public static readonly string strRoot = FindRoot();
    public readonly string strDir = Path.Combine(Path.GetTempPath(), "prirafen-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> processes = new List<Process>();
    readonly List<string> locks = new List<string>();
    public AgasGatewayXpService Gateway;
    public const BindingFlags bfPrivate = BindingFlags.NonPublic | BindingFlags.Instance;

    static string FindRoot()
    {
        string strDir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(strDir, "GasStation.sln"))) strDir = Path.GetDirectoryName(strDir);
        return strDir;
    }

    /// <summary>
    /// The default port is 14395; a derived fixture passes its own, as Station does with 14396, so
    /// the two databases never share a port.
    /// </summary>
    public Db() : this(14395)
    {
    }

    protected Db(int intPort)
    {
        this.intPort = intPort;
        Directory.CreateDirectory(strDir);
        Run("dotnet", "\"" + Path.Combine(strRoot, "stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll") + "\" 127.0.0.1 " + intPort + " \"" + strDir + "/sql\"", strDir);
        WaitPort(intPort);
        using (SqlConnection conn = new SqlConnection("Data Source = 127.0.0.1," + intPort + "; user id = sa;password = sa;"))
        {
            conn.Open();
            // Line breaks become spaces and statements are split on ';' with blank ones skipped,
            // so no statement in these scripts may contain a ';' of its own.
            foreach (string strFile in new[] { "SQLSystem", "MD_DbAgas", "CHXD_DbAgas", "SQLUser", "DataInit" })
                foreach (string strSql in File.ReadAllText(Path.Combine(strRoot, "006_SetUpAgas2/FileSystems", strFile + ".txt")).Replace("\r", " ").Replace("\n", " ").Split(';').Where(s => s.Trim() != ""))
                    new SqlCommand(strSql, conn).ExecuteNonQuery();
        }
    }

    public Process Run(string strExe, string strArgs, string strDir, string strPreload = null)
    {
        // Standard input is redirected for every process, so Dispose can send 'quit' and tests can
        // send commands such as the pump peer's 'lift'.
        ProcessStartInfo psi = new ProcessStartInfo(strExe, strArgs) { UseShellExecute = false, WorkingDirectory = strDir, RedirectStandardInput = true };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (strPreload != null) psi.EnvironmentVariables["LD_PRELOAD"] = strPreload;
        Process process = Process.Start(psi);
        processes.Add(process);
        return process;
    }

    /// <summary>A copy of a service's build output run under mono-service (DESIGN.md section 2).</summary>
    public string Service(string strBin, string strExe, Action<string> fnPrepare = null, string strPreload = null)
    {
        string strDir = Path.Combine(this.strDir, strExe);
        Directory.CreateDirectory(strDir);
        // The build output is copied into one folder per executable, with mono-service.exe beside
        // it. fnPrepare runs after the copy and before the start, so any files it writes are there
        // when the service starts.
        foreach (string strFile in Directory.GetFiles(Path.Combine(strRoot, strBin))) File.Copy(strFile, Path.Combine(strDir, Path.GetFileName(strFile)), true);
        File.Copy("/usr/lib/mono/4.5/mono-service.exe", Path.Combine(strDir, "mono-service.exe"), true);
        fnPrepare?.Invoke(strDir);
        // Dispose reads this lock file and passes its content to kill.
        locks.Add(Path.Combine(strDir, "svc.lock"));
        Run("mono", "mono-service.exe -l:svc.lock -d:" + strDir + " " + strExe, strDir, strPreload);
        return strDir;
    }

    public static void WaitPort(int intPort)
    {
        for (int i = 0; ; i++)
        {
            // Tries every 200 ms and rethrows after the 152nd failure (i above 150), which is
            // roughly 30 s.
            try { using (new TcpClient("127.0.0.1", intPort)) return; }
            catch (SocketException) { if (i > 150) throw; Thread.Sleep(200); }
        }
    }

    public object Scalar(string strSql)
    {
        using (SqlConnection conn = new SqlConnection("Data Source = 127.0.0.1," + intPort + "; user id = sa;password = sa;Initial Catalog = GasStation"))
        {
            conn.Open();
            return new SqlCommand(strSql, conn).ExecuteScalar();
        }
    }

    /// <summary>Ends a started gateway's client threads, or they go on changing GloValue.</summary>
    public static void Stop(AgasGatewayXpService svc)
    {
        foreach (string strField in new[] { "pumpSvcClientCls", "tankCls", "posSvcClientCls", "sendMailCls", "syncLogSvcCls" })
        {
            // A null service skips every field, which is the case in Dispose when no gateway was
            // made. Otherwise each component's private thread is aborted and given 5 s to end.
            Thread thread = svc == null ? null : Field<Thread>(Field<object>(svc, strField), "thread");
            thread?.Abort();
            thread?.Join(5000);
        }
    }

    public void Dispose()
    {
        // A started gateway's client threads end first.
        Stop(Gateway);
        foreach (string strLock in locks)
            if (File.Exists(strLock)) Process.Start("kill", File.ReadAllText(strLock).Trim()).WaitForExit();
        foreach (Process process in processes)
        {
            // Each process is asked to quit on standard input and is killed if it has not exited
            // after 2 s. Errors from processes that are already gone are ignored.
            try { process.StandardInput.WriteLine("quit"); if (!process.WaitForExit(2000)) process.Kill(); } catch (Exception) { }
        }
        Thread.Sleep(3000);
        try { Directory.Delete(strDir, true); } catch (Exception) { }
    }

    /// <summary>A fresh gateway: GloValue emptied, the service object built (Init), its connections pointed at the stand-in.</summary>
    public AgasGatewayXpService NewGateway()
    {
        // The static tables are replaced before the service is built, so values left by an earlier
        // gateway or test cannot leak into this one.
        GloValue.Station = new StationParam();
        GloValue.CodeStatus = new CodeStatusParam();
        GloValue.Pumps = new Dictionary<long, PumpParam>();
        GloValue.Tanks = new Dictionary<long, TankParam>();
        GloValue.Poss = new Dictionary<string, PosParam>();
        AgasGatewayXpService svc = new AgasGatewayXpService();
        string strConn = "Data Source = 127.0.0.1," + intPort + " ;user id = {0} ;password = Agas@123 ;Initial Catalog = GasStation";
        // MD and KTMS share the same login; {0} takes the user name, so 'CHXD' yields the CHXD
        // connection.
        GloValue.Station.strConnectMD = GloValue.Station.strConnectKTMS = string.Format(strConn, "MD");
        GloValue.Station.strConnectCHXD = string.Format(strConn, "CHXD");
        DbSqlCls.DbSqlClsParam(null, null, null);
        return svc;
    }

    public static T Field<T>(object obj, string strName)
    {
        return (T)obj.GetType().GetField(strName, bfPrivate).GetValue(obj);
    }

    public static void SetField(object obj, string strName, object value)
    {
        obj.GetType().GetField(strName, bfPrivate).SetValue(obj, value);
    }

    /// <summary>One timer tick of the service (DisplayScanInterval), with the tick counter set first when asked.</summary>
    public static void Tick(AgasGatewayXpService svc, int intIndexBefore = -1)
    {
        if (intIndexBefore >= 0) SetField(svc, "IndexTimer", intIndexBefore);
        // DisplayScanInterval is private and takes the timer's sender and arguments, both passed
        // as null.
        typeof(AgasGatewayXpService).GetMethod("DisplayScanInterval", bfPrivate).Invoke(svc, new object[] { null, null });
    }

    public static bool WaitFor(Func<bool> fnDone, int intSeconds)
    {
        // Checks every 200 ms, intSeconds × 5 times, and then once more; for example, 20 s gives
        // 100 checks plus a final one. It returns true as soon as fnDone holds.
        for (int i = 0; i < intSeconds * 5; i++)
        {
            if (fnDone()) return true;
            Thread.Sleep(200);
        }
        return fnDone();
    }

    public static string EventText()
    {
        string strDir = TextLogWriter.strPathLog;
        // Joins every EventLog_* file under the log folder with newlines, or returns an empty
        // string when the folder does not exist.
        return Directory.Exists(strDir) ? string.Join("\n", Directory.GetFiles(strDir, "EventLog_*").Select(File.ReadAllText)) : "";
    }
}
