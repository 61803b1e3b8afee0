/*
 * Runs the installer form's background install step against the fixture's SQL server, and checks
 * DbSqlCls's plain and transactional execution on the same server. Install reaches private members
 * by reflection: it runs the Load handler, sets the folder and connection fields, then calls
 * DoWork directly and reads back the result flag and the log. The install test moves the current
 * directory and environment to a fresh temp folder. Afterwards it kills each process whose id a
 * .lock file in that folder holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using AddOnCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallScriptTests : IClassFixture<SqlStandIn>
{
    const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly SqlStandIn db;

    public InstallScriptTests(SqlStandIn db) { this.db = db; }

    /// <summary>Install's worker as the button starts it (after Load), from SetUp_Agas2's build output; returns the log.</summary>
    static string Install(string strConn, out bool bInstallResult)
    {
        using (var form = new SetUp_Agas2.SetUp_Agas2())
        {
            Type t = form.GetType();
            // BaseDirectory ends in bin/<configuration>/net48/, so the parent's name is the
            // configuration; a Debug test build therefore uses
            // strRoot/006_SetUpAgas2/bin/Debug/net48.
            string strSetUpDir = Path.Combine(SqlStandIn.strRoot, "006_SetUpAgas2", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
            // Load runs before the fields below are written, so DoWork sees these values whatever
            // Load assigns to them.
            t.GetMethod("SetUp_Agas2_Load", NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
            t.GetField("strSetUpDir", NonPublic).SetValue(form, strSetUpDir);
            t.GetField("strFileSystemsDir", NonPublic).SetValue(form, Path.Combine(strSetUpDir, "FileSystems"));
            t.GetField("strConn", NonPublic).SetValue(form, strConn);
            // DoWork is called on the test thread with null arguments, so the install has finished
            // and the fields read next are final.
            t.GetMethod("BackgroundWorkerSetUp_DoWork", NonPublic).Invoke(form, new object[] { null, null });
            bInstallResult = (bool)t.GetField("bInstallResult", NonPublic).GetValue(form);
            return ((RichTextBox)t.GetField("rTxtResult", NonPublic).GetValue(form)).Text;
        }
    }

    static bool Answers(int intPort)
    {
        // Up to 50 connection tries with a 200 ms pause after each failure, about 10 seconds in
        // all.
        for (int i = 0; i < 50; i++, Thread.Sleep(200))
            try { using (new TcpClient("127.0.0.1", intPort)) return true; } catch (SocketException) { }
        return false;
    }

    [Fact]
    public void InstallSetsUpTheStationAndASecondInstallStopsAtTheFirstStep()
    {
        // The install lands in C:/CHXDTCTY under the current folder (prepared by installdir.sh); stubs/ScStandIn/cmd.exe stands in for sc.
        string strHome = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N")), strCwd = Environment.CurrentDirectory;
        Directory.CreateDirectory(strHome);
        Environment.CurrentDirectory = strHome;
        Process.Start(new ProcessStartInfo("bash", Path.Combine(SqlStandIn.strRoot, "stubs", "ScStandIn", "installdir.sh")) { UseShellExecute = false }).WaitForExit();
        Environment.SetEnvironmentVariable("SC_STANDIN_DIR", Path.Combine(strHome, "sc"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(SqlStandIn.strRoot, "stubs", "ScStandIn") + ":" + Environment.GetEnvironmentVariable("PATH"));
        try
        {
            string strLog = Install(db.Conn(), out bool bResult);
            int intPos = 0;
            // The steps must appear in this order, because each search starts where the previous
            // step was found.
            foreach (string strStep in new[] { "SQLSystem", "MDDbAgas", "CHXDDbAgas", "SQLUser", "DataInit", "Copy File Applications",
                "CreatService PumpService", "CreatService TankService", "CreatService AgasGatewaySvc", "Start PumpService", "Start TankService", "Start AgasGatewaySvc" })
            {
                // IndexOf gives -1 for a missing step, which fails the check below because intPos
                // is never negative.
                int intNext = strLog.IndexOf(" " + strStep + " Successful", intPos);
                Assert.True(intNext >= intPos, strStep + " missing in: " + strLog);
                intPos = intNext;
            }
            Assert.True(bResult);
            Assert.Equal(2, Convert.ToInt32(db.Scalar("select count(*) from GasStation.MD.Pump")));
            Assert.True(Answers(60001) && Answers(60002) && Answers(60005));

            // A second install on the same server is expected to stop at its first script: the log
            // holds a Runscript line, no step reports Successful and the result is false.
            strLog = Install(db.Conn(), out bResult);
            Assert.Contains(" Runscript: ", strLog);
            Assert.DoesNotContain("Successful", strLog);
            Assert.False(bResult);
        }
        finally
        {
            // Each .lock file holds the process id of a started service. Failures such as a stale
            // id are ignored so the remaining lock files are still handled.
            foreach (string strLock in Directory.GetFiles(strHome, "*.lock", SearchOption.AllDirectories))
                try
                {
                    var svc = Process.GetProcessById(int.Parse(File.ReadAllText(strLock).Trim()));
                    Process.Start("kill", svc.Id.ToString()).WaitForExit();
                    svc.WaitForExit(10000);
                }
                catch (Exception) { }
            Environment.CurrentDirectory = strCwd;
            try { Directory.Delete(strHome, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void DbSqlClsRunsStatementsAndRollsBackATransactionOnError()
    {
        var dbSqlCls = new DbSqlCls();
        string strMsg = "";
        dbSqlCls.ExecuteNonQuery(new[] { "CREATE DATABASE DbSqlClsTest", " CREATE TABLE DbSqlClsTest.dbo.T (I int NOT NULL)" }, db.Conn(), ref strMsg);
        Assert.Equal("", strMsg);
        Assert.Equal(2, dbSqlCls.ExecuteNonQueryTrans("INSERT INTO DbSqlClsTest.dbo.T (I) VALUES (1), (2)", db.Conn(), ref strMsg));
        Assert.Equal("", strMsg);

        // The second statement names a table that does not exist, so the batch returns -999 with a
        // message. The count staying at 2 shows that the insert of 3 was rolled back with it.
        int rs = dbSqlCls.ExecuteNonQueryTrans(new[] { "INSERT INTO DbSqlClsTest.dbo.T (I) VALUES (3)", "INSERT INTO DbSqlClsTest.dbo.Nothing (I) VALUES (4)" }, db.Conn(), ref strMsg);
        Assert.Equal(-999, rs);
        Assert.NotEqual("", strMsg);
        Assert.Equal(2, Convert.ToInt32(db.Scalar("select count(*) from DbSqlClsTest.dbo.T")));

        strMsg = "";
        // The same non-transactional call on a changed login is expected to fail with -999 and a
        // message as well.
        Assert.Equal(-999, dbSqlCls.ExecuteNonQuery("INSERT INTO DbSqlClsTest.dbo.T (I) VALUES (5)", db.Conn("nobody"), ref strMsg));
        Assert.NotEqual("", strMsg);
    }
}
