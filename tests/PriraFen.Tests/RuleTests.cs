/*
 * Drives the gateway's timer rules one call at a time through the Db fixture. Each test builds a
 * gateway and sets the static GloValue station, tank, pump and POS state. It then calls Db.Tick
 * and checks the fields, files or database rows the rules leave. Started skips the real start: it
 * runs the private DefineCodeStatus by reflection and sets bStartAppStatus. The two start tests
 * use NewGateway alone. GloValue is static and one Db serves the whole class, so each test sets
 * every value it later reads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Agas_Common.Shares;
using Agas_PumpServiceLib;
using Agas_WarningLib;
using PriraFen;
using Xunit;

/// <summary>The rules under the timer jobs, on a gateway whose state is set by hand and marked started (no clients run).</summary>
public class RuleTests : IClassFixture<Db>
{
    readonly Db db;

    public RuleTests(Db db)
    {
        this.db = db;
    }

    /// <summary>
    /// Returns a gateway that counts as started without connecting anything. Each tank in lTankId
    /// has comms on and a level of 1000, under its high-high limit of 1900, so no overfill is
    /// raised until a test lifts a level past 1900.
    /// </summary>
    AgasGatewayXpService Started(params long[] lTankId)
    {
        AgasGatewayXpService svc = db.NewGateway();
        typeof(AgasGatewayXpService).GetMethod("DefineCodeStatus", Db.bfPrivate).Invoke(svc, null);
        Db.SetField(svc, "bStartAppStatus", true);
        GloValue.Station.TankId = lTankId;
        GloValue.Station.TotalTank = lTankId.Length;
        GloValue.Station.WsCloseDate = long.MaxValue;
        foreach (long id in lTankId) GloValue.Tanks[id] = new TankParam { bComStatus = true, TotalLevel = 1000, HighHighLevel = 1900 };
        return svc;
    }

    [Fact]
    public void MissingDatabase_StartRetriedEvery30Ticks()
    {
        AgasGatewayXpService svc = db.NewGateway();
        // Both connection strings point at port 1 on the loopback address, so reading the station
        // configuration fails.
        GloValue.Station.strConnectMD = GloValue.Station.strConnectCHXD = "Data Source = 127.0.0.1,1 ;user id = MD ;password = x ;Initial Catalog = GasStation";
        // Splitting on the message gives one piece more than it has occurrences, so comparing
        // piece counts before and after counts only this test's failures. The expected rise of 2
        // over three ticks means the ticks with 0 and 30 each log one, and the plain tick between
        // them logs none.
        int intBefore = Db.EventText().Split(new[] { "Khong doc duoc thong tin StationConfig" }, StringSplitOptions.None).Length;
        Db.Tick(svc, 0);
        Db.Tick(svc);
        Assert.False(Db.Field<bool>(svc, "bStartAppStatus"));
        Db.Tick(svc, 30);
        Assert.Equal(intBefore + 2, Db.EventText().Split(new[] { "Khong doc duoc thong tin StationConfig" }, StringSplitOptions.None).Length);
    }

    [Fact]
    public void StartFailingOnHeldApiPort_StartsOnRetry()
    {
        AgasGatewayXpService svc = db.NewGateway();
        db.Scalar("UPDATE MD.Sysparams SET SysValue = '60095' WHERE C = 'TcpIpPort'");
        // The price sign and POS listeners count as open: their fixed ports may be held by the station's gateway.
        foreach (string strField in new[] { "priceSignCls", "posSvcServerCls" })
            Db.SetField(Db.Field<object>(svc, strField), "listener", new TcpListener(IPAddress.Loopback, 0));
        // Holding port 60095 on all addresses makes the first start fail; releasing it before the
        // tick with 30 lets the retry succeed.
        TcpListener held = new TcpListener(IPAddress.Any, 60095);
        held.Start();
        Db.Tick(svc, 0);
        held.Stop();
        Assert.False(Db.Field<bool>(svc, "bStartAppStatus"));
        Db.Tick(svc, 30);
        Assert.True(Db.Field<bool>(svc, "bStartAppStatus"));
        Assert.Equal(new long[] { 1, 2 }, GloValue.Pumps.Keys);
        Db.Stop(svc);
    }

    [Fact]
    public void Reconciliation_AddsNewIdsAndDropsRemovedOnes()
    {
        AgasGatewayXpService svc = Started();
        // Previous and current lists share only pump 2. Pump 2 keeps its own PumpParam (P2), pump
        // 4 is added and pumps 1 and 3 are dropped. Tanks go from 1 to 5 and POS from A to B the
        // same way.
        GloValue.Station.PrevPumpId = new long[] { 1, 2, 3 };
        GloValue.Station.PumpId = new long[] { 2, 4 };
        foreach (long id in GloValue.Station.PrevPumpId) GloValue.Pumps[id] = new PumpParam { PumpName = "P" + id };
        GloValue.Station.PrevTankId = new long[] { 1 };
        GloValue.Station.TankId = new long[] { 5 };
        GloValue.Tanks[1] = new TankParam();
        GloValue.Station.strPrevPosId = new[] { "A" };
        GloValue.Station.strPosId = new[] { "B" };
        GloValue.Poss["A"] = new PosParam();
        GloValue.Station.bFlagStationPara = true;
        Db.Tick(svc);
        Assert.Equal(new long[] { 2, 4 }, GloValue.Pumps.Keys);
        Assert.Equal("P2", GloValue.Pumps[2].PumpName);
        Assert.Equal(new long[] { 5 }, GloValue.Tanks.Keys);
        Assert.Equal(new[] { "B" }, GloValue.Poss.Keys);
        Assert.False(GloValue.Station.bFlagStationPara);
        Assert.Same(GloValue.Station.PumpId, GloValue.Station.PrevPumpId);
    }

    [Fact]
    public void Warning_RaisedOnRisingEdge_BlinksFor30sThenSteady()
    {
        // A GPIO tree under the fixture folder; with WarningComport 5 the rule writes the pin
        // value to gpio5/value there.
        string strGpio = Path.Combine(db.strDir, "gpio");
        Directory.CreateDirectory(Path.Combine(strGpio, "gpio5"));
        FnWarning.strGpioPath = strGpio;
        AgasGatewayXpService svc = Started(1, 2);
        FnWarning fnWarning = Db.Field<FnWarning>(svc, "fnWarning");
        fnWarning.WarningType = 2;
        fnWarning.WarningComport = 5;
        // With both levels at 1000 nothing is raised; tank 2 at 1950 crosses its 1900 limit and
        // gives the rising edge on the next tick.
        Db.Tick(svc);
        Assert.False(GloValue.Station.bWarning);
        GloValue.Tanks[2].TotalLevel = 1950;
        long lTime = GloFunction.getAydate(DateTime.Now);
        Db.Tick(svc);
        Assert.True(GloValue.Station.bWarning && GloValue.Tanks[2].bTankOverFill);
        long lFirst = GloValue.Station.nTimeOfWarning;
        string strValue = File.ReadAllText(Path.Combine(strGpio, "gpio5", "value")).Trim();
        // While blinking, the pin follows the parity of the getAydate time, 1 on even values. The
        // check runs only if that time did not change during the tick.
        if (lTime == GloFunction.getAydate(DateTime.Now)) Assert.Equal(lTime % 2 == 0 ? "1" : "0", strValue);
        // Still over the level: no new edge, the warning time stays.
        GloValue.Station.nTimeOfWarning = lFirst - 100;
        Db.Tick(svc);
        Assert.Equal(lFirst - 100, GloValue.Station.nTimeOfWarning);
        // Moving the stored time 100 back puts the warning past its blinking period, so the pin
        // reads a steady 1.
        Assert.Equal("1", File.ReadAllText(Path.Combine(strGpio, "gpio5", "value")).Trim());
        // A leak on a tank without comms raises nothing; with comms it does.
        GloValue.Station.bWarning = false;
        GloValue.Tanks[1].bComStatus = false;
        GloValue.Tanks[1].bTankLeak = true;
        Db.Tick(svc);
        Assert.False(GloValue.Station.bWarning);
        GloValue.Tanks[1].bComStatus = true;
        GloValue.Tanks[1].bTankLeak = false;
        // This tick, with comms on and no leak, records a clear state, so the leak set next is a
        // rising edge.
        Db.Tick(svc);
        GloValue.Tanks[1].bTankLeak = true;
        Db.Tick(svc);
        Assert.True(GloValue.Station.bWarning);
    }

    [Fact]
    public void JamCheck_LevelNotDroppingAfterExportIsLoggedOnce_WindowRestarts()
    {
        // Tank 1 still reads 1000 after 60 was exported, so it is flagged. Tank 2 fell from 1100
        // to 1000, so it is not, and its previous level moves to 1000. Both export counters are
        // reset.
        AgasGatewayXpService svc = Started(1, 2);
        GloValue.Station.bTankAdvanced = true;
        TankParam tank = GloValue.Tanks[1];
        tank.dbForJamTankPrevLevel = 1000;
        tank.dbForJamTankExport = 60;
        GloValue.Tanks[2].dbForJamTankPrevLevel = 1100;
        GloValue.Tanks[2].dbForJamTankExport = 60;
        Db.SetField(svc, "indexJamCheck", 0);
        Db.Tick(svc);
        Assert.True(tank.bForJamError);
        Assert.False(GloValue.Tanks[2].bForJamError);
        Assert.Equal(0, tank.dbForJamTankExport);
        Assert.Equal(1000, GloValue.Tanks[2].dbForJamTankPrevLevel);
        // Exactly one row with code 5011 and this title: tank 1 is logged, tank 2 is not.
        Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM CHXD.EventLog WHERE EventCodeID = 5011 AND Title = 'Ket phao be: '")));
        // Export while importing (InOutMode 2) does not count; the next check is 901 ticks later.
        tank.InOutMode = 2;
        tank.dbForJamTankExport = 60;
        Db.Tick(svc);
        // indexJamCheck went 0, 1, 2 over the two ticks.
        Assert.Equal(0, tank.dbForJamTankExport);
        Assert.Equal(2, Db.Field<int>(svc, "indexJamCheck"));
    }

    [Fact]
    public void UpdateProgress_3To5WhenPumpsIdle_7To9OnSecondRead()
    {
        AgasGatewayXpService svc = Started();
        string strFile = GloValue.Station.strPathUpdatedProgress;
        GloFunction.WriteTextFile(strFile, "3abc");
        // Only the first character of the file changes. With pumps busy, 3 stays; once
        // bCheckAllPumpIdle is true, the tick with 60 turns it into 5.
        GloValue.Station.bCheckAllPumpIdle = false;
        Db.Tick(svc, 60);
        Assert.Equal("3abc", GloFunction.ReadTextFile(strFile));
        GloValue.Station.bCheckAllPumpIdle = true;
        Db.Tick(svc, 60);
        Assert.Equal("5abc", GloFunction.ReadTextFile(strFile));
        GloFunction.WriteTextFile(strFile, "7xyz");
        // A 7 survives the tick with 60 and becomes 9 on the tick with 120, which also stores the
        // whole text in MD.Sysparams.
        Db.Tick(svc, 60);
        Assert.Equal("7xyz", GloFunction.ReadTextFile(strFile));
        Db.Tick(svc, 120);
        Assert.Equal("9xyz", GloFunction.ReadTextFile(strFile));
        Assert.Equal("9xyz", db.Scalar("SELECT SysValue FROM MD.Sysparams WHERE C = 'UpdatedProgress'"));
    }

    [Fact]
    public void WorkShift_ClosedShiftLocksAllPumps_OpenShiftOrEgasTpvDoesNot()
    {
        AgasGatewayXpService svc = Started();
        PumpSvcClientCls pumps = Db.Field<PumpSvcClientCls>(svc, "pumpSvcClientCls");
        // With shift type 1 and WsCloseDate 0, the tick copies the shift's CloseDate into
        // WsCloseDate. With every row closed, intS3Mode becomes 1. An added row with a later
        // CloseDate makes it 2.
        GloValue.Station.strWorkShiftType = "1";
        GloValue.Station.WsCloseDate = 0;
        db.Scalar("UPDATE CHXD.WorkShift SET CloseDate = 1800000000");
        Db.Tick(svc);
        Assert.Equal(1800000000, GloValue.Station.WsCloseDate);
        Assert.Equal(1, Db.Field<int>(pumps, "intS3Mode"));
        db.Scalar("INSERT INTO CHXD.WorkShift (OpenDate, CloseDate) VALUES (1800000001, 4102444800)");
        Db.Tick(svc);
        Assert.Equal(2, Db.Field<int>(pumps, "intS3Mode"));
        // A second gateway, with bUsingTpvFromEgas set and no shift rows at all, leaves its pump
        // client's intS3Mode at 0.
        AgasGatewayXpService svc2 = Started();
        GloValue.Station.strWorkShiftType = "1";
        GloValue.Station.bUsingTpvFromEgas = true;
        GloValue.Station.WsCloseDate = 0;
        db.Scalar("DELETE FROM CHXD.WorkShift");
        Db.Tick(svc2);
        Assert.Equal(0, Db.Field<int>(Db.Field<PumpSvcClientCls>(svc2, "pumpSvcClientCls"), "intS3Mode"));
    }
}
