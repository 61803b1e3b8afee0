using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AddOnCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallScriptTests : IClassFixture<SqlStandIn>
{
    const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly string strScripts = Path.Combine(SqlStandIn.strRoot, "006_SetUpAgas2", "FileSystems");
    readonly SqlStandIn db;

    public InstallScriptTests(SqlStandIn db) { this.db = db; }

    /// <summary>Install's worker as the button starts it (after Load), on the shipped scripts; returns the log.</summary>
    static string Install(string strConn, out bool bInstallResult)
    {
        using (var form = new SetUp_Agas2.SetUp_Agas2())
        {
            Type t = form.GetType();
            t.GetMethod("SetUp_Agas2_Load", NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
            t.GetField("strFileSystemsDir", NonPublic).SetValue(form, strScripts);
            t.GetField("strConn", NonPublic).SetValue(form, strConn);
            t.GetMethod("BackgroundWorkerSetUp_DoWork", NonPublic).Invoke(form, new object[] { null, null });
            bInstallResult = (bool)t.GetField("bInstallResult", NonPublic).GetValue(form);
            return ((RichTextBox)t.GetField("rTxtResult", NonPublic).GetValue(form)).Text;
        }
    }

    [Fact]
    public void InstallRunsTheFiveScriptsAndASecondInstallStopsAtTheFirst()
    {
        string strLog = Install(db.Conn(), out bool bResult);
        int intPos = 0;
        foreach (string strStep in new[] { "SQLSystem", "MDDbAgas", "CHXDDbAgas", "SQLUser", "DataInit" })
        {
            int intNext = strLog.IndexOf(" " + strStep + " Successful", intPos);
            Assert.True(intNext >= intPos, strStep + " missing in: " + strLog);
            intPos = intNext;
        }
        Assert.Equal(2, Convert.ToInt32(db.Scalar("select count(*) from GasStation.MD.Pump")));
        Assert.Equal(3, Convert.ToInt32(db.Scalar("select count(*) from GasStation.CHXD.Unitlog")));
        Assert.Contains(" Not Exists : ", strLog);
        Assert.False(bResult);

        strLog = Install(db.Conn(), out bResult);
        Assert.Contains(" Runscript: ", strLog);
        Assert.DoesNotContain("Successful", strLog);
        Assert.False(bResult);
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

        int rs = dbSqlCls.ExecuteNonQueryTrans(new[] { "INSERT INTO DbSqlClsTest.dbo.T (I) VALUES (3)", "INSERT INTO DbSqlClsTest.dbo.Nothing (I) VALUES (4)" }, db.Conn(), ref strMsg);
        Assert.Equal(-999, rs);
        Assert.NotEqual("", strMsg);
        Assert.Equal(2, Convert.ToInt32(db.Scalar("select count(*) from DbSqlClsTest.dbo.T")));

        strMsg = "";
        Assert.Equal(-999, dbSqlCls.ExecuteNonQuery("INSERT INTO DbSqlClsTest.dbo.T (I) VALUES (5)", db.Conn("nobody"), ref strMsg));
        Assert.NotEqual("", strMsg);
    }
}
