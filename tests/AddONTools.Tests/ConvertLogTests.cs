using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AddONTools;
using AddOnCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in with GasStation from the installer's scripts and an old database OldDb holding two unit and one tank log rows.</summary>
public class ConvertDb : SqlStandIn
{
    public ConvertDb() : base(14392)
    {
        var dbSqlCls = new DbSqlCls();
        string strMsg = "";
        foreach (string strFile in new[] { "SQLSystem", "MD_DbAgas", "CHXD_DbAgas", "SQLUser", "DataInit" })
            dbSqlCls.ExecuteNonQuery(File.ReadAllText(Path.Combine(strRoot, "006_SetUpAgas2", "FileSystems", strFile + ".txt")).Replace("\n", " ").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), Conn(), ref strMsg);
        // OldDb runs after the GasStation scripts; its rows are what the tests expect the two
        // conversions to copy.
        dbSqlCls.ExecuteNonQuery(File.ReadAllText(Path.Combine(strRoot, "001_AddONTools", "OldDb.txt")).Replace("\n", " ").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), Conn(), ref strMsg);
        // Any setup error left in strMsg fails the fixture itself, not some later test with a
        // misleading count.
        Assert.Equal("", strMsg);
    }
}

public class ConvertLogTests : IClassFixture<ConvertDb>
{
    const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly string strAppDir = Path.Combine(SqlStandIn.strRoot, "001_AddONTools");
    readonly ConvertDb db;

    public ConvertLogTests(ConvertDb db) { this.db = db; }

    /// <summary>The convert worker as a button starts it, with ConvertLog.txt read from strDir; returns the log.</summary>
    static string Convert(string strFlag, string strConn, string strDir, out bool bResult)
    {
        using (var form = new AddONForm())
        {
            Type t = form.GetType();
            // These fields must be set before DoWork is invoked, because it reads them when it
            // starts.
            t.GetField("strAppDir", NonPublic).SetValue(form, strDir);
            t.GetField("strConn", NonPublic).SetValue(form, strConn);
            // strFlag is the name of a private bool field, e.g. "bFlagConvertUnitlog"; the tests
            // rely on it choosing which conversion DoWork runs.
            t.GetField(strFlag, NonPublic).SetValue(form, true);
            // Null sender and event args are passed. The handler runs on the test thread, so
            // bResult and the log are final once Invoke returns.
            t.GetMethod("BackgroundWorkerConvert_DoWork", NonPublic).Invoke(form, new object[] { null, null });
            bResult = (bool)t.GetField("bResult", NonPublic).GetValue(form);
            return ((RichTextBox)t.GetField("rTxtResult", NonPublic).GetValue(form)).Text;
        }
    }

    /// <summary>
    /// The table name is concatenated into the SQL; only fixed names are passed.
    /// </summary>
    int Count(string strTable) => System.Convert.ToInt32(db.Scalar("select count(*) from " + strTable));

    [Fact]
    public void ConvertUnitlogCopiesTheOldUnitLog()
    {
        // The count is taken first and +2 is expected, not an absolute number, because the shared
        // database may already hold converted rows.
        int intBefore = Count("GasStation.CHXD.Unitlog");
        string strLog = Convert("bFlagConvertUnitlog", db.Conn(), strAppDir, out bool bResult);
        Assert.True(bResult, strLog);
        Assert.Contains(" Log Effect: 2 ", strLog);
        Assert.Contains(" Convert Unitlog Successful", strLog);
        Assert.Equal(intBefore + 2, Count("GasStation.CHXD.Unitlog"));
    }

    [Fact]
    public void ConvertTanklogCopiesTheOldTankLog()
    {
        int intBefore = Count("GasStation.CHXD.TankLog");
        string strLog = Convert("bFlagConvertTankLog", db.Conn(), strAppDir, out bool bResult);
        Assert.True(bResult, strLog);
        Assert.Contains(" Log Effect: 1 ", strLog);
        Assert.Contains(" Convert Tanklog Successful", strLog);
        Assert.Equal(intBefore + 1, Count("GasStation.CHXD.TankLog"));
    }

    [Fact]
    public void AWrongPasswordOrAMissingConvertLogFails()
    {
        // A login with a wrong password must fail the conversion and still write both the error
        // line and the failure line.
        string strLog = Convert("bFlagConvertUnitlog", db.Conn("sa", "wrong"), strAppDir, out bool bResult);
        Assert.False(bResult);
        Assert.Contains(" Convert UnitLog Error: ", strLog);
        Assert.Contains(" Convert Unitlog Failed", strLog);

        // A new empty temp folder has no ConvertLog.txt, so the read step must not log success.
        string strEmpty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(strEmpty);
        strLog = Convert("bFlagConvertTankLog", db.Conn(), strEmpty, out bResult);
        Assert.False(bResult);
        Assert.DoesNotContain(" Read FileConvertLog Successful", strLog);
    }
}
