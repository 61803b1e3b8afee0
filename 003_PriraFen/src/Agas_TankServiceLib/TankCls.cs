/*
 * TankCls: client of Tankservice (007) on 127.0.0.1:60002, JSON + EOT on one kept connection, one round a second:
 *   tankconfig (after TankParam() and after every new connection, until accepted):
 *     {"apiname":"tankconfig","totaltank":N,"tankcomport":"<COM number or gauge IP>","listtank":"1;2","data":[{"tankid":1,"tankaddress":1},...]}
 *   tankcontrol while a licence apply is pending (TankLicense()): {"apiname":"tankcontrol","type":1|2,"checkstatus":1}
 *   tankstatus: {"apiname":"tankstatus","data":[{"tankid":1},...]} -> levels, water, temperatures, commstatus per tank.
 * Volumes come from the tank's Barem (height -> volume, linear between rows). Each window of 60 s compares the volume
 * with the sales from the tank's pumps: a rise of more than 10 L is an import (InOutMode 2), a loss of more than 10 L
 * beyond the sales a leak (bTankLeak). Readings go to CHXD TankLog at the first reading and every 5 minutes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Agas_Common.Log;
using Agas_Common.Shares;
using Agas_DbSqlLib;
using Agas_PumpServiceLib;

namespace Agas_TankServiceLib
{
    public class TankCls
    {
        public long[] InPumpId;
        public long[] InTankId;
        public int InTotalTank;
        public int InTotalPump;

        /// <summary>
        /// Created in Start, and Round returns at once while it is null.
        /// </summary>
        SvcLink link;
        Thread thread;
        /// <summary>
        /// strConfig stays empty until TankParam builds it, and Round skips until then.
        /// strConfigAccepted holds the exact string last answered "00".
        /// </summary>
        string strConfig = "", strConfigAccepted = "";
        /// <summary>
        /// bLicense is raised by TankLicense and cleared on "00". bConnectError limits the failure
        /// handling to once per outage.
        /// </summary>
        bool bLicense = false, bConnectError = false;
        ErrorTextLog errorTextLog = new ErrorTextLog();
        /// <summary>
        /// The window and tank-log limits are compared with differences between getAydate values.
        /// </summary>
        const double dbWindowLitre = 10;
        const long lWindowSecond = 60, lTankLogSecond = 300;

        public void Start(string strIp, int intPort)
        {
            // A second Start is ignored, so the address given first stays in use.
            if (thread != null) return;
            link = new SvcLink(strIp, intPort);
            thread = Agas_Common.Peripherals.EotSck.Every("TankCls.Round", () => 1000, Round);
        }

        /// <summary>Builds the tank configuration from the station's tanks; the next round sends it.</summary>
        public void TankParam()
        {
            // A null InTankId gives a configuration with no tanks. Ids missing from GloValue.Tanks
            // still appear in listtank but not in data.
            long[] lTankId = InTankId ?? new long[0];
            strConfig = JsonConvert.SerializeObject(new
            {
                apiname = "tankconfig",
                totaltank = InTotalTank,
                tankcomport = GloValue.Station.TankComport,
                listtank = string.Join(";", lTankId),
                data = lTankId.Where(id => GloValue.Tanks.ContainsKey(id)).Select(id => new { tankid = id, tankaddress = GloValue.Tanks[id].TankAddress })
            });
        }

        /// <summary>Applies the tank service's start/stop type from the station configuration on the next round.</summary>
        public void TankLicense()
        {
            bLicense = true;
        }

        static double Dbl(JToken token)
        {
            double dbValue;
            double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out dbValue);
            return dbValue;
        }

        JObject Call(object request)
        {
            // Unlike the pump client, no unitlog replies are handled here. A reply that is not
            // JSON throws into Round's catch.
            return JObject.Parse(link.Request(JsonConvert.SerializeObject(request), 3000));
        }

        public void Round()
        {
            try
            {
                long[] lTankId = InTankId;
                if (link == null || lTankId == null || strConfig == "") return;
                // A new connection may be a restarted service: the configuration goes again.
                if (strConfig != strConfigAccepted || link.bNewConnection)
                {
                    string strSend = strConfig;
                    // A reply without statuscode gives null, which is never treated as accepted.
                    string strStatus = (string)JObject.Parse(link.Request(strSend, 3000))["statuscode"];
                    // The flag is cleared after the request, because a reconnect made by this same
                    // request sets it.
                    link.bNewConnection = false;
                    // Cleared before the status check, so any answer other than "00" makes the
                    // next round send the configuration again.
                    strConfigAccepted = "";
                    if (strStatus == "00")
                    {
                        strConfigAccepted = strSend;
                        EventTextLog.WriteToEventlog("Ket noi TankService ", "Nap cau hinh be: " + string.Join(";", lTankId), GloValue.CodeStatus.intAgas1003TankConnectOK, "", "", true);
                    }
                }
                if (bLicense)
                {
                    // The type is read from the station settings at each attempt, so a change made
                    // while the licence is pending is the one sent.
                    string strStatus = (string)Call(new { apiname = "tankcontrol", type = GloValue.Station.typeStartStopTankSvc, checkstatus = 1 })["statuscode"];
                    if (strStatus == "00")
                    {
                        bLicense = false;
                        EventTextLog.WriteToEventlog("TankService ", "tankcontrol type " + GloValue.Station.typeStartStopTankSvc, GloValue.CodeStatus.intLogOperator, "", "", true);
                    }
                }
                JObject rep = Call(new { apiname = "tankstatus", data = lTankId.Select(id => new { tankid = id }) });
                if ((string)rep["statuscode"] == "00")
                {
                    foreach (JToken item in rep["data"])
                    {
                        TankParam tank;
                        // Tanks in the reply that match no known tank are skipped.
                        if (GloValue.Tanks.TryGetValue((long)Dbl(item["tankid"]), out tank)) Fill((long)Dbl(item["tankid"]), tank, item);
                    }
                }
                bConnectError = false;
            }
            catch (Exception ex)
            {
                link?.Close();
                if (!bConnectError)
                {
                    bConnectError = true;
                    foreach (TankParam tank in GloValue.Tanks.Values.ToArray())
                    {
                        tank.bComStatus = false;
                        tank.strComStatus = "1";
                        tank.strTankStatus = GloValue.CodeStatus.intTankTimeOut.ToString();
                    }
                    errorTextLog.WriteToErrorLog("TankCls.Round", ex.Message, ex.Source, ex.InnerException?.ToString());
                    EventTextLog.WriteToEventlog("Loi ket noi TankService ", ex.Message, GloValue.CodeStatus.intAgas1005TankConnectError, "", "", true);
                }
            }
        }

        /// <summary>Volume of a height from the Barem rows (linear between rows, 0 without a Barem).</summary>
        public static double BaremVolume(TankParam tank, double dbHigh)
        {
            double[] h = tank.BaremHigh, v = tank.BaremVolume;
            // Heights are read as ascending rows paired index by index with the volumes.
            if (h.Length == 0) return 0;
            // Heights below the first row take the first volume, and heights above the last row
            // take the last volume.
            if (dbHigh <= h[0]) return v[0];
            for (int i = 1; i < h.Length; i++)
            {
                // With rows 100 -> 1000 L and 200 -> 3000 L, a height of 150 gives 1000 +
                // 2000*50/100 = 2000 L. A repeated height never divides by zero, because the
                // earlier row has already returned.
                if (dbHigh <= h[i]) return v[i - 1] + (v[i] - v[i - 1]) * (dbHigh - h[i - 1]) / (h[i] - h[i - 1]);
            }
            return v[h.Length - 1];
        }

        void Fill(long lTankId, TankParam tank, JToken item)
        {
            CodeStatusParam code = GloValue.CodeStatus;
            tank.strComStatus = (string)item["commstatus"];
            // Only "2" counts as communicating. Any other value marks timeout and returns, leaving
            // volumes, the window and TankLog untouched.
            tank.bComStatus = tank.strComStatus == "2";
            tank.TotalLevel = Dbl(item["totallevel"]);
            tank.WaterLevel = Dbl(item["waterlevel"]);
            tank.TempEvg = Dbl(item["avgtemperature"]);
            tank.Temp1 = Dbl(item["temperature1"]);
            tank.Temp2 = Dbl(item["temperature2"]);
            tank.Temp3 = Dbl(item["temperature3"]);
            tank.Temp4 = Dbl(item["temperature4"]);
            tank.Temp5 = Dbl(item["temperature5"]);
            if (!tank.bComStatus)
            {
                tank.strTankStatus = code.intTankTimeOut.ToString();
                return;
            }
            // Volumes are rounded to 0.1 L.
            tank.TotalVolume = Math.Round(BaremVolume(tank, tank.TotalLevel), 1);
            tank.WaterVolume = Math.Round(BaremVolume(tank, tank.WaterLevel), 1);
            // Product volume at 15 degrees with a plain expansion coefficient for light fuels (0.001 per degree).
            tank.ProductVolume15 = Math.Round((tank.TotalVolume - tank.WaterVolume) * (1 - 0.001 * (tank.TempEvg - 15)), 1);
            long lNow = GloFunction.getAydate(DateTime.Now);
            // The first good reading opens the window at the current volume.
            if (tank.lWindowDate == 0)
            {
                tank.lWindowDate = lNow;
                tank.dbWindowVolume = tank.TotalVolume;
                tank.dbWindowSale = 0;
            }
            else if (lNow - tank.lWindowDate >= lWindowSecond)
            {
                // Example: the window opened at 5000 L, the volume is now 4960 L and 25 L were
                // sold. The change is -40, so it is not an import, and 40-25 = 15 > 10 makes it a
                // leak. A reading of 5015 L would be an import with no leak check.
                double dbChange = tank.TotalVolume - tank.dbWindowVolume;
                tank.InOutMode = dbChange > dbWindowLitre ? 2 : 1;
                bool bLeak = tank.InOutMode != 2 && -dbChange - tank.dbWindowSale > dbWindowLitre;
                // The event is written only when a leak first appears; bTankLeak clears again at
                // the next window without one.
                if (bLeak && !tank.bTankLeak)
                    EventTextLog.WriteToEventlog("Ro ri be ", lTankId + ": " + (-dbChange) + " > " + tank.dbWindowSale, code.intAgas5003TankLeak, "", "", true);
                tank.bTankLeak = bLeak;
                tank.lWindowDate = lNow;
                tank.dbWindowVolume = tank.TotalVolume;
                // Each closed window starts fresh, so the sales added by SaveUnitlog count from 0
                // again.
                tank.dbWindowSale = 0;
            }
            // The first matching case wins, in this order: leak, import, high-high, high, low-low,
            // low, normal. A high limit of 0 is ignored, while a low limit of 0 matches only a
            // negative level.
            tank.strTankStatus = (tank.bTankLeak ? code.intTankLeak
                : tank.InOutMode == 2 ? code.intTankImport
                : tank.HighHighLevel > 0 && tank.TotalLevel > tank.HighHighLevel ? code.intHighHighLevel
                : tank.HighLevel > 0 && tank.TotalLevel > tank.HighLevel ? code.intHighLevel
                : tank.TotalLevel < tank.LowLowLevel ? code.intLowLowLevel
                : tank.TotalLevel < tank.LowLevel ? code.intLowLevel : code.intTankNormal).ToString();
            // After a failed insert lLastTankLogDate stays unchanged, so the insert is tried again
            // on the next good reading.
            if (lNow - tank.lLastTankLogDate >= lTankLogSecond)
            {
                string strErr = "";
                if (DbSqlCls.ExecuteNonQuery("CHXD", "INSERT INTO TankLog(TankId, AYDate, Temperature, TotalLevel, WaterLevel, TotalVolume, WaterVolume, ProductVolume15) VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                    ref strErr, lTankId, lNow, tank.TempEvg, tank.TotalLevel, tank.WaterLevel, tank.TotalVolume, tank.WaterVolume, tank.ProductVolume15) < 0)
                {
                    errorTextLog.WriteToErrorLog("TankCls.TankLog", strErr, "", "");
                }
                else
                {
                    tank.lLastTankLogDate = lNow;
                    // The sync record is written only after the TankLog insert succeeded.
                    if (GloValue.Station.syncTotallog)
                        new TextLogWriter().WriteTextLog(JsonConvert.SerializeObject(new { tankid = lTankId, aydate = lNow, totallevel = tank.TotalLevel, waterlevel = tank.WaterLevel, temperature = tank.TempEvg, totalvolume = tank.TotalVolume }), 2, GloValue.Station.strPathDataLog, "SyncTanklogTxt.dat", false);
                }
            }
        }
    }
}
