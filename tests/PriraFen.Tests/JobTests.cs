/*
 * Runs whole gateway jobs against a running station. The Station fixture, built once for the test
 * class, starts the database, the pump and tank services with their peer processes, and a gateway
 * ticked once with its counter at 0. Each test then drives the gateway by calling Tick itself,
 * changes the database or tells the pump peer to act, and polls with WaitFor until GloValue, the
 * live files or the database rows show the result. All tests share this one station and the static
 * GloValue, so what one test changes is visible to the next.
 */
using System;
using System.IO;
using Agas_Common.Shares;
using PriraFen;
using Xunit;

/// <summary>
/// The demo station running: SQL stand-in, PumpService on PumpStandIn (2 pumps on COM3, a socat pty), Tankservice on
/// VeederRootStandIn (TCP 10001), and the gateway started by its own tick (Start on tick 1).
/// </summary>
public class Station : Db
{
    public System.Diagnostics.Process PumpStandIn;

    public Station() : base(14396)
    {
        try
        {
            StartAll();
        }
        catch
        {
            // A failed start still tears down the processes already running before the error is
            // rethrown.
            Dispose();
            throw;
        }
    }

    void StartAll()
    {
        // PumpService creates its pump driver at start from the saved configuration when updatedprogress.txt is "7".
        Service("005_PumpService/bin/Debug/net48", "PumpService.exe", strDir =>
        {
            // The saved pump configuration, the prices and the '7' progress marker are written
            // before the service starts, so it builds its pump driver from them at start.
            File.WriteAllText(Path.Combine(strDir, "pumpconfig.txt"), "{\"apiname\":\"pumpconfig\",\"totalpump\":\"2\",\"pumpcomport\":\"3\",\"pumpconnect\":\"1\",\"listpump\":\"1;2\",\"data\":[{\"pumpid\":\"1\",\"pumpaddress\":\"1\",\"subnozzle\":\"0\"},{\"pumpid\":\"2\",\"pumpaddress\":\"2\",\"subnozzle\":\"0\"}]}");
            File.WriteAllText(Path.Combine(strDir, "pumpprice.txt"), "{\"apiname\":\"pumpprice\",\"data\":[{\"pumpid\":\"1\",\"pumpprice\":\"23500\"},{\"pumpid\":\"2\",\"pumpprice\":\"21000\"}]}");
            File.WriteAllText(Path.Combine(strDir, "updatedprogress.txt"), "7");
            // The pump peer serves COM3, and the service start waits up to 10 s for the COM3 link
            // to appear in its folder; libptyshim.so is preloaded into PumpService only.
            PumpStandIn = Run("mono", "\"" + Path.Combine(strRoot, "stubs/PumpStandIn/bin/Debug/net48/PumpStandIn.exe") + "\" serial COM3 64,65", strDir);
            WaitFor(() => File.Exists(Path.Combine(strDir, "COM3")), 10);
        }, Path.Combine(strRoot, "stubs/PtyShim/libptyshim.so"));
        // The tank peer takes one argument per tank; tank 1's 25.5 is what the live-file test
        // expects as TempEvg.
        Run("mono", "\"" + Path.Combine(strRoot, "stubs/VeederRootStandIn/bin/Debug/net48/VeederRootStandIn.exe") + "\" 1,1950,20,25.5,SN1 2,1200,0,26,SN2", strDir);
        Service("007_Tankservice/bin/Debug/net48", "Tankservice.exe");
        // Ports 60001 and 60002 must accept connections before the gateway is built.
        WaitPort(60001);
        WaitPort(60002);
        Gateway = NewGateway();
        // Ticking with the counter at 0 starts the gateway, which StartUp checks through
        // bStartAppStatus.
        Tick(Gateway, 0);
    }
}

/// <summary>
/// xUnit builds one Station for all tests of this class and disposes it after the last one.
/// </summary>
public class JobTests : IClassFixture<Station>
{
    readonly Station station;

    public JobTests(Station station)
    {
        this.station = station;
    }

    [Fact]
    public void StartUp_ReadsTheStationAndJoinsPumpsAndTanks()
    {
        Assert.True(Db.Field<bool>(station.Gateway, "bStartAppStatus"));
        Assert.Equal(new long[] { 1, 2 }, GloValue.Station.PumpId);
        Assert.Equal("Pump 1", GloValue.Pumps[1].PumpName);
        Assert.Equal(1050.5, GloValue.Pumps[1].TotalVolumeFromDb);
        Assert.Equal(1900, GloValue.Tanks[1].HighHighLevel);
        // Licence flags from the configuration are applied to the pump and tank services.
        Assert.True(Db.WaitFor(() => Convert.ToInt32(station.Scalar("SELECT COUNT(*) FROM CHXD.EventLog WHERE Detail = 'pumpcontrol type 1'")) == 1
            && Convert.ToInt32(station.Scalar("SELECT COUNT(*) FROM CHXD.EventLog WHERE Detail = 'tankcontrol type 1'")) == 1, 20));
        // Both licence flags must be cleared once the two control events have been logged.
        Assert.False(GloValue.Station.bFlagSetPumpLicense || GloValue.Station.bFlagSetTankLicense);
    }

    [Fact]
    public void LiveFiles_SaleToUnitlogAndTotalLog_TankReadingsToTankLog()
    {
        string strView = GloFunction.LocalPath(GloValue.Station.strPathView);
        // Each poll runs one tick, for up to 30 s, until pump 1 reports CommStatus 2 and tank 1 is
        // communicating; one more tick follows before the live files are read.
        Assert.True(Db.WaitFor(() => { Db.Tick(station.Gateway); return GloValue.Pumps[1].CommStatus == 2 && GloValue.Tanks[1].bComStatus; }, 30));
        Db.Tick(station.Gateway);
        Assert.Contains("\"PumpName\":\"Pump 1\"", File.ReadAllText(Path.Combine(strView, "Pumplive.dat")));
        Assert.Contains("\"TankName\":\"Tank 1\",\"TempEvg\":\"25.5\"", File.ReadAllText(Path.Combine(strView, "Tanklive.dat")));
        Assert.True(Convert.ToInt32(station.Scalar("SELECT COUNT(*) FROM CHXD.TankLog WHERE TankId = 1 AND AYDate > 1800000000")) >= 1);
        station.PumpStandIn.StandardInput.WriteLine("lift 64 2");
        Assert.True(Db.WaitFor(() => Convert.ToInt32(station.Scalar("SELECT COUNT(*) FROM CHXD.Unitlog WHERE PumpId = 1 AND Volume = 2")) == 1, 40));
        // The Amount is 2 × 23500 = 47000: the lifted volume times pump 1's price in
        // pumpprice.txt.
        Assert.Equal(47000m, Convert.ToDecimal(station.Scalar("SELECT Amount FROM CHXD.Unitlog WHERE PumpId = 1 AND Volume = 2")));
        Assert.True(Convert.ToInt32(station.Scalar("SELECT COUNT(*) FROM CHXD.TotalLog WHERE PumpId = 1 AND AYDate > 1800000000")) == 1);
        // Acknowledged: PumpService hands the sale over once.
        Assert.True(Db.WaitFor(() => GloValue.Pumps[1].PumpStatus == 0, 10));
        // After the pump is idle again, 3 more seconds must pass without a second row, so the sale
        // is stored only once.
        System.Threading.Thread.Sleep(3000);
        Assert.Equal(1, Convert.ToInt32(station.Scalar("SELECT COUNT(*) FROM CHXD.Unitlog WHERE PumpId = 1 AND Volume = 2")));
        // The sale counts as export of the pump's tank for the jam check.
        Assert.True(GloValue.Tanks[1].dbForJamTankExport >= 2 || GloValue.Tanks[1].InOutMode == 2);
    }

    [Fact]
    public void ChangeFlag_ReloadsConfiguration_PriceCheckPushesNewPrice()
    {
        station.Scalar("UPDATE MD.Pump SET Price = 24000 WHERE I = 2");
        station.Scalar("UPDATE MD.Sysparams SET SysValue = '1' WHERE C = 'FlagHaveChangeParameter'");
        // With the change flag set to '1', a tick at counter 15 must reload the configuration,
        // mark the flag '2' and take pump 2's new price. SalePrice must then follow within 20 s.
        Db.Tick(station.Gateway, 15);
        Assert.Equal("2", station.Scalar("SELECT SysValue FROM MD.Sysparams WHERE C = 'FlagHaveChangeParameter'"));
        Assert.Equal(24000, GloValue.Pumps[2].Price);
        Assert.True(Db.WaitFor(() => GloValue.Pumps[2].SalePrice == 24000, 20));
        station.Scalar("UPDATE MD.Pump SET Price = 21500 WHERE I = 2");
        // No change flag is set this time: the tick at counter 20 alone must carry the new price
        // of 21500 through to the pump.
        Db.Tick(station.Gateway, 20);
        Assert.True(Db.WaitFor(() => GloValue.Pumps[2].SalePrice == 21500, 20));
    }
}
