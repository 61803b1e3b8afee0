using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Web.Mvc;
using Agas_ApiInOutLib;
using Agas_Common.Shares;
using Agas_DbSqlLib;
using DorveLia.Controllers;
using DorveLia.Models;
using PriraFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The SQL stand-in with GasStation from the installer's scripts, and the gateway's ApiInOutCls listening in this
/// process on the station's TcpIpPort (set to the port of App.config's GaldevioPort), GloValue read from the database
/// by the gateway's own readers, the live values as PumpService and Tankservice would report them.
/// </summary>
public class Gateway : IDisposable
{
    /// <summary>
    /// Public so tests can call LoadPara again and reach its private listener.
    /// </summary>
    public readonly ApiInOutCls Api = new ApiInOutCls();
    /// <summary>
    /// This port differs from the 14392 used by the AddONTools fixture.
    /// </summary>
    const int intPort = 14393;
    readonly Process sqlStandIn;
    readonly string strDataDir = Path.Combine(Path.GetTempPath(), "dorvelia-sql-" + Guid.NewGuid().ToString("N"));

    public Gateway()
    {
        // The loop climbs from the test output folder to the one holding GasStation.sln. If no
        // such folder exists, GetDirectoryName reaches null and Path.Combine throws.
        string strRoot = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(strRoot, "GasStation.sln"))) strRoot = Path.GetDirectoryName(strRoot);
        sqlStandIn = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(strRoot, "stubs", "SqlServerStandIn", "bin", "Debug", "net10.0", "SqlServerStandIn.dll")
            + "\" 127.0.0.1 " + intPort + " \"" + strDataDir + "\"") { UseShellExecute = false });
        for (int i = 0; ; i++)
        {
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", intPort)) break; }
            catch (System.Net.Sockets.SocketException) { if (i > 100) throw; Thread.Sleep(200); }
        }
        // Seeding logs in as sa; the gateway itself later uses the MD and CHXD logins built below.
        using (var conn = new SqlConnection("Data Source = 127.0.0.1," + intPort + "; user id = sa;password = sa;"))
        {
            conn.Open();
            // Unlike ConvertDb, carriage returns are also blanked and whitespace-only pieces
            // skipped, so a trailing semicolon or CRLF line ends give no empty command.
            foreach (string strFile in new[] { "SQLSystem", "MD_DbAgas", "CHXD_DbAgas", "SQLUser", "DataInit" })
                foreach (string strSql in File.ReadAllText(Path.Combine(strRoot, "006_SetUpAgas2", "FileSystems", strFile + ".txt"))
                    .Replace("\r", " ").Replace("\n", " ").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s.Trim() != ""))
                    new SqlCommand(strSql, conn).ExecuteNonQuery();
            // Test data: the gateway's API port.
            new SqlCommand("UPDATE GasStation.MD.Sysparams SET SysValue = '" + ConfigurationManager.AppSettings["GaldevioPort"]
                + "' WHERE C = 'TcpIpPort'", conn).ExecuteNonQuery();
        }
        // {0} takes the login name, so the first and third DbSqlCls connections use MD and the
        // second uses CHXD.
        string strConn = "Data Source = 127.0.0.1," + intPort + " ;user id = {0} ;password = Agas@123 ;Initial Catalog = GasStation";
        DbSqlCls.DbSqlClsParam(string.Format(strConn, "MD"), string.Format(strConn, "CHXD"), string.Format(strConn, "MD"));
        // The object is created without running any constructor, so this relies on
        // DefineCodeStatus needing none of the state a constructor would set.
        typeof(AgasGatewayXpService).GetMethod("DefineCodeStatus", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(FormatterServices.GetUninitializedObject(typeof(AgasGatewayXpService)), null);
        // This must succeed before Pumps[1] and Tanks[2] are indexed; the values set below
        // overwrite whatever was loaded.
        Assert.True(MdlUltities.ReadFlagConfig());
        PumpParam pump = GloValue.Pumps[1];
        // These are the figures the tests expect back; Amount is Volume × SalePrice, 12.5 × 23500
        // = 293750.
        pump.PumpStatus = 3; pump.Volume = 12.5; pump.Amount = 293750; pump.SalePrice = 23500; pump.CommStatus = 1; pump.CodeStatus = 410;
        TankParam tank = GloValue.Tanks[2];
        tank.TotalLevel = 1200; tank.WaterLevel = 15.5; tank.TempEvg = 29.25; tank.TotalVolume = 7872.5; tank.strTankStatus = "420"; tank.strComStatus = "2";
        // Port comes from the TcpIpPort row updated above, so the gateway listens on the web's
        // GaldevioPort. LoadPara must run before StartListen.
        Api.InMaxSocket = 128;
        Api.Port = GloValue.Station.TcpIpPort;
        Api.LoadPara();
        Api.StartListen();
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited. A missing or
        // locked folder throws an IOException (DirectoryNotFoundException is one). Both are
        // ignored so cleanup never fails the run.
        try { sqlStandIn.Kill(); sqlStandIn.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(strDataDir, true); } catch (IOException) { }
    }
}

public class WebApiTests : IClassFixture<Gateway>
{
    /// <summary>
    /// The one day that holds the seeded log rows; the following day serves as the empty range.
    /// </summary>
    const string strStart = "2024/10/19 00:00:00", strEnd = "2024/10/20 00:00:00";
    readonly Gateway gateway;

    public WebApiTests(Gateway gateway) { this.gateway = gateway; }

    /// <summary>
    /// The model's dataTable member is read dynamically. A null table comes back as null, which the
    /// CalBarem failure test checks.
    /// </summary>
    static DataTable Table(ActionResult result) => (DataTable)((dynamic)((PartialViewResult)result).Model).dataTable;

    [Fact]
    public void LivePumpsAndTanksComeFromTheGatewaysValuesInRequestOrder()
    {
        // Pump 9 is not in GloValue and is dropped. The others keep request order: "1|9|2" gives
        // ids 1 and 2.
        var pumps = (List<MLiveDataPump>)new LiveDataPumpController().GetData("1|9|2").Data;
        Assert.Equal(new long[] { 1, 2 }, pumps.Select(p => p.PumpId));
        Assert.Equal(new[] { "Pump 1", "Pump 2" }, pumps.Select(p => p.PumpName));
        Assert.Equal(293750.0, pumps[0].Amount);
        Assert.Equal(23500.0, pumps[0].Price);
        Assert.Equal(12.5, pumps[0].Volume);
        Assert.Equal(410, pumps[0].AlarmCode);
        Assert.Equal("3", pumps[0].PumpStatus);

        // Request order is kept here too: "2|1" gives tank 2 first, with the values the fixture
        // set.
        var tanks = (List<MLiveDataTank>)new LiveDataTankController().GetData("2|1").Data;
        Assert.Equal(new long[] { 2, 1 }, tanks.Select(t => t.TankId));
        Assert.Equal("Tank 2", tanks[0].TankName);
        Assert.Equal(1200.0, tanks[0].TotalLevel);
        Assert.Equal(15.5, tanks[0].WaterLevel);
        Assert.Equal(29.25, tanks[0].TempEvg);
        Assert.Equal(7872.5, tanks[0].TotalVolume);
        Assert.Equal("420", tanks[0].TankStatus);
        Assert.Equal("2", tanks[0].ComStatus);
    }

    [Fact]
    public void ScadaListsEachPumpWithItsTank()
    {
        var scada = new ScadaController();
        scada.Index();
        Assert.Equal("", scada.ViewData["strError"]);
        Assert.Equal("2|2|1|1|2|2", scada.ViewData["strListPumpTank"]);
        Assert.Equal("1|2", scada.ViewData["strListTankForPump"]);
        Assert.Equal("1|2", scada.ViewData["strListPump"]);
        Assert.Equal("1|2", scada.ViewData["strListTank"]);
        var tank = new ScadaController();
        tank.ScadaTank();
        Assert.Equal("1|2", tank.ViewData["strListTank"]);
    }

    [Fact]
    public void PickersListThePumpAndTankIdsAndNames()
    {
        var dataLog = new DataLogController();
        Assert.Equal("1|2", dataLog.GetListPump());
        Assert.Equal("1|2", dataLog.GetListTank());
        Assert.Equal(new[] { "Pump 1", "Pump 2" }, Newtonsoft.Json.Linq.JArray.Parse(dataLog.GetListPumpName()).Select(j => (string)j["N"]));
        Assert.Equal(new[] { "Tank 1", "Tank 2" }, Newtonsoft.Json.Linq.JArray.Parse(dataLog.GetListTankName()).Select(j => (string)j["N"]));
        Assert.Equal("", dataLog.ViewData["idError"]);
    }

    [Fact]
    public void ReportsGiveTheLoggedRowsOfTheDateRange()
    {
        var dataLog = new DataLogController();
        // Pump 1 has 3 of the day's 5 total-log rows, and the next day has none.
        Assert.Equal(3, Table(dataLog.TotalLog(new ReportModel { StartDate = strStart, EndDate = strEnd, PumpId = 1 })).Rows.Count);
        Assert.Equal(5, Table(dataLog.TotalLog(new ReportModel { StartDate = strStart, EndDate = strEnd })).Rows.Count);
        Assert.Empty(Table(dataLog.TotalLog(new ReportModel { StartDate = "2024/10/20 00:00:00", EndDate = "2024/10/21 00:00:00" })).Rows);
        DataTable unit = Table(dataLog.UnitLog(new ReportModel { StartDate = strStart, EndDate = strEnd, PumpId = 1 }));
        // These two volumes sum to 50.5, the SumUnitLog that CheckSaleLog reports below.
        Assert.Equal(new[] { 30.0, 20.5 }, unit.Rows.Cast<DataRow>().Select(r => Convert.ToDouble(r["Volume"])));
        DataTable tankLog = Table(dataLog.TankLog(new TankLogModel { StartDate = strStart, EndDate = strEnd, TankId = 1 }));
        Assert.Equal(28.5, Convert.ToDouble(tankLog.Rows.Cast<DataRow>().Single()["Temperature"]));
        Assert.Equal("", dataLog.ViewData["idError"]);
        var diagnostic = new DiagnosticController();
        // EventCode 3 filters to the single start-up event, which is also the only event of the
        // day.
        DataTable events = Table(diagnostic.EventLog(new DianogsticModel { StartDate = strStart, EndDate = strEnd, EventCode = 3 }));
        Assert.Equal("Khoi dong phan mem AgasGateway", events.Rows.Cast<DataRow>().Single()["Title"]);
        Assert.Single(Table(diagnostic.EventLog(new DianogsticModel { StartDate = strStart, EndDate = strEnd })).Rows);
    }

    [Fact]
    public void CheckSaleLogSetsTheSaleSumBesideTheMeterDifference()
    {
        var tools = new ToolsController();
        tools.CheckSaleLog(new ReportModel { StartDate = strStart, EndDate = strEnd, PumpId = 1 });
        Assert.Equal("", tools.ViewData["idError"]);
        // The meter difference 1050.5 − 1000 = 50.5 equals the unit-log sum, so the sale sum and
        // the meter difference agree.
        Assert.Equal("50.5", tools.ViewBag.SumUnitLog);
        Assert.Equal("1000", tools.ViewBag.TotalStart);
        Assert.Equal("1050.5", tools.ViewBag.TotalStop);
        Assert.Equal("50.5", tools.ViewBag.SubTotal);
        // No sale between the two readings: equal totals.
        var noSale = new ToolsController();
        noSale.CheckSaleLog(new ReportModel { StartDate = strStart, EndDate = "2024/10/19 08:05:00", PumpId = 1 });
        Assert.Equal("", noSale.ViewData["idError"]);
        // A zero SumUnitLog means no unit-log row of pump 1 falls before 08:05, and both readings
        // give 1000.
        Assert.Equal("1000|1000|0|0", $"{noSale.ViewBag.TotalStart}|{noSale.ViewBag.TotalStop}|{noSale.ViewBag.SubTotal}|{noSale.ViewBag.SumUnitLog}");
    }

    [Fact]
    public void CalAvgTempAveragesTheTankLogAndReportsAnEmptyRangeAsNull()
    {
        var tools = new ToolsController();
        tools.CalAvgTemp(new TankLogModel { StartDate = strStart, EndDate = strEnd, TankId = 1 });
        Assert.Equal("", tools.ViewData["idError"]);
        // The range holds one tank-log row at 28.5, so the average equals it.
        Assert.Equal(28.5m, (decimal)tools.ViewBag.AvgTemp);
        var empty = new ToolsController();
        empty.CalAvgTemp(new TankLogModel { StartDate = "2024/10/20 00:00:00", EndDate = "2024/10/21 00:00:00", TankId = 1 });
        // An empty range leaves AvgTemp unset and reports "Value-Null" as the error.
        Assert.Equal("Value-Null", empty.ViewData["idError"]);
    }

    [Fact]
    public void CalBaremRebuildsTheTableAndWritesItsCsv()
    {
        DataTable measured = Table(new BaremController().ViewBarem(new TankBaremModel { tankId = 1 }));
        // The measured table must hold a row at height 1500 whose strTotal starts with
        // "1|1|1000000".
        Assert.Contains(measured.Rows.Cast<DataRow>(), r => Convert.ToInt32(r["High"]) == 1500 && r["strTotal"].ToString().StartsWith("1|1|1000000"));

        string strCsv = @"C:\CHXDTCTY\CalBarem\CalbaremBe1.csv";
        // With MONO_IOMAP the backslashes are folders (C:/CHXDTCTY/CalBarem under the current folder), else one file name.
        if (Path.GetDirectoryName(strCsv) != "") Directory.CreateDirectory(Path.GetDirectoryName(strCsv));
        // The old CSV is deleted first, so the file read below can only come from this CalBarem
        // call.
        File.Delete(strCsv);
        var barem = new BaremController();
        DataTable calBarem = Table(barem.CalBarem(new TankBaremModel { tankId = 1 }));
        Assert.Equal("", barem.ViewData["idError"]);
        Assert.Equal(200, calBarem.Rows.Count);
        // Heights run 10, 20 … 2000 in steps of 10, giving exactly 200 rows.
        Assert.Equal(Enumerable.Range(1, 200).Select(i => i * 10L), calBarem.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["CalHigh"])));
        // Below the readings (1450, 1500) the table is the Barem's; the top read slot holds its Barem volume step.
        Assert.Equal(294L, Convert.ToInt64(calBarem.Select("CalHigh = 100")[0]["calVolume"]));
        Assert.Equal(87L, Convert.ToInt64(calBarem.Select("CalHigh = 1500")[0]["Pumpexport1"]));
        string[] arrCsv = File.ReadAllLines(strCsv);
        Assert.Equal("TankId,CalHigh,calVolume,Pumpexport1,calvolume2,PumpExport2,calvolume3,PumpExport3", arrCsv[0], true);
        // One header line plus the 200 rows gives 201 lines.
        Assert.Equal(201, arrCsv.Length);
    }

    [Fact]
    public void CalBaremOfATankWithoutMeterReadingsShowsTheFailure()
    {
        var barem = new BaremController();
        // Tank 2 has no meter readings, so the model's table is null and the error text starts
        // with "Calibration failed".
        Assert.Null(Table(barem.CalBarem(new TankBaremModel { tankId = 2 })));
        Assert.StartsWith("Calibration failed", (string)barem.ViewData["idError"]);
    }

    [Fact]
    public void BaremSettingsAreSavedAndLoadedBack()
    {
        // Each setting is saved by its own controller and read back by a fourth, so the values
        // must persist in the database.
        new BaremController().SetKPump(new TankBaremModel { txtKPump = "1.05" });
        new BaremController().SetPumpMeasure(new TankBaremModel { txtCalBarem = "1|1.02;2|0.98" });
        new BaremController().SetCalBarem(new TankBaremModel { txtCalBarem = "2" });
        var barem = new BaremController();
        var rows = Newtonsoft.Json.Linq.JArray.Parse(barem.LoadBaremConfig()).ToDictionary(j => (string)j["C"], j => (string)j["SysValue"]);
        Assert.Equal("", barem.ViewData["idError"]);
        Assert.Equal("1.05", rows["KfactorAllPump"]);
        Assert.Equal("1|1.02;2|0.98", rows["KPumpFactor"]);
        Assert.Equal("2", rows["CalBarem"]);
    }

    [Fact]
    public void AWrongAuthKeyOrAStoppedGatewayGivesTheActionsErrorText()
    {
        // The real key is kept and restored in finally. LoadPara runs again so the gateway drops
        // the wrong key before any later test.
        string strKey = GloValue.Station.strAuthKey;
        try
        {
            GloValue.Station.strAuthKey = "ANOTHER-KEY";
            // After reloading, the gateway expects "ANOTHER-KEY" while the web still sends its own
            // key, so each request is refused with 310 "Sai AuthKey".
            gateway.Api.LoadPara();
            var dataLog = new DataLogController();
            Assert.Equal("", dataLog.GetListPump());
            Assert.Equal("Sai AuthKey", dataLog.ViewData["idError"]);
            var barem = new BaremController();
            barem.ViewBarem(new TankBaremModel { tankId = 1 });
            Assert.Equal("Sai AuthKey", barem.ViewData["idError"]);
            Assert.Equal("310^^Sai AuthKey", Send(1, "37^^"));
        }
        finally
        {
            GloValue.Station.strAuthKey = strKey;
            gateway.Api.LoadPara();
        }

        // The gateway's listener stopped, then started again.
        var listener = (System.Net.Sockets.TcpListener)typeof(ApiInOutCls).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gateway.Api);
        listener.Stop();
        try
        {
            var dataLog = new DataLogController();
            // With no gateway, list actions return an empty string and set "No reply from the
            // gateway".
            Assert.Equal("", dataLog.GetListTank());
            Assert.Equal("No reply from the gateway", dataLog.ViewData["idError"]);
            dataLog.TankLog(new TankLogModel { StartDate = strStart, EndDate = strEnd, TankId = 1 });
            // TankLog only has to set some error text here.
            Assert.NotEqual("", (string)dataLog.ViewData["idError"]);
            var tools = new ToolsController();
            tools.CalAvgTemp(new TankLogModel { StartDate = strStart, EndDate = strEnd, TankId = 1 });
            Assert.Equal("No reply from the gateway", tools.ViewData["idError"]);
        }
        finally
        {
            // The listener is restarted so later tests can still connect to the gateway.
            listener.Start();
        }
    }

    // One request through the web's own client, the raw reply.
    static string Send(int intGroup, string strMessage)
    {
        string strErr = "";
        string strReply = Galdevio_Sck.GaldevioSck.SendMessage(intGroup, "127.0.0.1", int.Parse(ConfigurationManager.AppSettings["GaldevioPort"]), strMessage, "AGAS-DEMO-KEY", 5, 30, true, ref strErr);
        // Transport errors fail here, so a reply mismatch in the caller is never a lost
        // connection.
        Assert.Equal("", strErr);
        return strReply;
    }

    [Fact]
    public void RecordsAndErrorRepliesOfTheApi()
    {
        // "00^^" marks a good reply. Records end with ",;" and fields are separated by "|";
        // unknown pump 7 adds only an empty record.
        Assert.Equal("00^^Pump 1|3|12.5|293750|23500|1|410,;,;", Send(2, "36^^1|7"));
        Assert.Equal("00^^Tank 2|1200|15.5|29.25|7872.5|0|0|420|2,;", Send(3, "35^^2"));
        Assert.Equal("00^^2|2|1|1|2|2|1;2|1;2", Send(1, "37^^"));
        Assert.Equal("00^^[{\"C\":\"ListTankId\",\"SysValue\":\"1;2\",\"ParamClass\":1}]",
            Send(1, "59^^GasStation|SELECT C, SysValue, ParamClass FROM Sysparams WHERE C = 'ListTankId'|MD"));
        // An unknown table gives a 312 error reply, and so does a message with no parameters.
        Assert.StartsWith("312^^", Send(1, "59^^GasStation|SELECT * FROM NoSuchTable|MD"));
        Assert.StartsWith("312^^", Send(1, "58^^"));
        // A failing statement rolls the whole batch back.
        Assert.StartsWith("312^^", Send(1, "60^^GasStation|1#;UPDATE Sysparams SET SysValue = 'x' WHERE C = 'StationCode',;2#;UPDATE NoSuchTable SET A = 1|MD"));
        // StationCode is still CHXD01, which shows the first UPDATE of the failed batch was rolled
        // back.
        Assert.Equal("00^^[{\"SysValue\":\"CHXD01\"}]", Send(1, "59^^GasStation|SELECT SysValue FROM Sysparams WHERE C = 'StationCode'|MD"));
    }
}
