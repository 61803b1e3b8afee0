/*
 * PumpSvcClientCls: client of PumpService (005) on Ip:Port (127.0.0.1:60001), JSON + EOT on one kept connection,
 * one request at a time, one round a second on its own thread:
 *   pumpconfig (when it differs from the last accepted one, and after every new connection), flagtable (no reply),
 *   pumpcontrol while InbFlagPumpControl is raised (licence), pumpprice for pumps marked bSetPrice (MdlUltities),
 *   requeststatus (live values into GloValue.Pumps), setpumptpv for pumps whose mode differs from the work-shift
 *   S3 state asked by SetPumpS3ForAllPump / UnSetPumpS3ForAllPump.
 * While PumpService holds sales it answers with {"apiname":"unitlog","data":[...]} instead: the sales go to CHXD
 * Unitlog and TotalLog (SqlPumpLog.dat when the database fails), are acknowledged with
 * {"apiname":"unitlog","statuscode":"00"} and the request is sent again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Agas_Common.Log;
using Agas_Common.Shares;
using Agas_DbSqlLib;

namespace Agas_PumpServiceLib
{
    public class PumpSvcClientCls
    {
        public string Ip;
        public int Port;
        public int InPumpComport;
        public int InTotalPump;
        public int InPumpConnect;
        public int InTypeStartStop;
        /// <summary>
        /// Round copies this into a local once per round, so an array replaced from another thread
        /// takes effect on the next round. While it is null, no round does anything.
        /// </summary>
        public long[] InPumpId;
        public string InListPump;
        public bool InHaveLogPumpSvc;
        /// <summary>
        /// When set, SaveUnitlog also appends each sale record (InSyncUnitlog) or its totals
        /// (InSyncTotallog) to sync files, whatever the database outcome.
        /// </summary>
        public bool InSyncUnitlog;
        public bool InSyncTotallog;
        /// <summary>
        /// Cleared only after pumpcontrol is answered "00"; until then every round sends the
        /// request again.
        /// </summary>
        public bool InbFlagPumpControl;

        SvcLink link;
        Thread thread;
        /// <summary>
        /// strConfigAccepted holds the exact JSON last answered "00". Comparing it with the string
        /// rebuilt each round resends on any change of pumps, addresses or counts. flagtable gets
        /// no reply, so strFlagSent records it as done once it is written.
        /// </summary>
        string strConfigAccepted = "", strFlagSent = "";
        /// <summary>
        /// 0 means nothing requested, 1 comes from SetPumpS3ForAllPump and 2 from
        /// UnSetPumpS3ForAllPump. The value is never reset, so a pump whose reported mode drifts
        /// away is set again in later rounds.
        /// </summary>
        int intS3Mode = 0;
        /// <summary>
        /// Makes the failure handling (pumps marked timed out, error and event logs) run once per
        /// outage; a round that finishes without an exception clears it.
        /// </summary>
        bool bConnectError = false;
        ErrorTextLog errorTextLog = new ErrorTextLog();

        public void Start()
        {
            // A second Start returns without starting another loop.
            if (thread != null) return;
            thread = Agas_Common.Peripherals.EotSck.Every("PumpSvcClientCls.Round", () => 1000, Round);
        }

        public void SetPumpS3ForAllPump()
        {
            intS3Mode = 1;
        }

        public void UnSetPumpS3ForAllPump()
        {
            intS3Mode = 2;
        }

        static string Json(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        static double Dbl(JToken token)
        {
            double dbValue;
            // The token is formatted with the invariant culture and parsed. A missing, null or
            // non-numeric token yields 0, for example "12.5" gives 12.5 and "abc" gives 0.
            double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out dbValue);
            return dbValue;
        }

        PumpParam Pump(long lId)
        {
            PumpParam pump;
            // Returns null for an id not in GloValue.Pumps, and every caller tests for that before
            // using the pump.
            return GloValue.Pumps.TryGetValue(lId, out pump) ? pump : null;
        }

        /// <summary>One exchange; sales handed over instead of the reply are saved and acknowledged, then the request goes again.</summary>
        JObject Call(string strReq)
        {
            // Each time the reply is a unitlog batch, the sales are saved and acknowledged and the
            // same request is sent again. After three batches in a row the method returns null,
            // which Ok treats as failure.
            for (int i = 0; i < 3; i++)
            {
                TcpLog("Send " + strReq);
                string strRep = link.Request(strReq, 3000);
                TcpLog("Receive " + strRep);
                // A reply that is not JSON throws here, and Round's catch then closes the link.
                JObject rep = JObject.Parse(strRep);
                if ((string)rep["apiname"] != "unitlog") return rep;
                SaveUnitlog(rep["data"] as JArray);
                // The acknowledgement goes as a no-reply message, so the pause in Send separates
                // it from the resent request. It is sent even when the database save failed, since
                // such records are written to SqlPumpLog.dat instead.
                link.Send("{\"apiname\":\"unitlog\",\"statuscode\":\"00\"}", true);
            }
            return null;
        }

        static bool Ok(JObject rep)
        {
            // A null reply, a missing statuscode or any code other than "00" counts as failure.
            return rep != null && (string)rep["statuscode"] == "00";
        }

        void TcpLog(string strText)
        {
            if (InHaveLogPumpSvc) TextLogWriter.AppendLog("PumpSvcClient", strText);
        }

        /// <summary>One round: configuration, flags, licence, prices, live status, S3 mode.</summary>
        public void Round()
        {
            try
            {
                long[] lPumpId = InPumpId;
                // The link is created once and reused, so Ip and Port are fixed at that first
                // round.
                if (lPumpId == null || Ip == null) return;
                if (link == null) link = new SvcLink(Ip, Port);
                // Counts are sent as strings, and data lists only pumps found in GloValue.Pumps.
                // Because acceptance is compared as a string, a change in id order alone also
                // resends the configuration.
                string strConfig = Json(new
                {
                    apiname = "pumpconfig",
                    totalpump = InTotalPump.ToString(),
                    pumpcomport = InPumpComport.ToString(),
                    pumpconnect = InPumpConnect.ToString(),
                    listpump = InListPump,
                    data = lPumpId.Where(id => Pump(id) != null).Select(id => new { pumpid = id.ToString(), pumpaddress = Pump(id).PumpAddress, subnozzle = Pump(id).SubNozzle.ToString() })
                });
                string strFlag = Json(new { apiname = "flagtable", havelogpumpcomm = InHaveLogPumpSvc ? "1" : "0", havelogtcpip = InHaveLogPumpSvc ? "1" : "0", pumptimeout = GloValue.Station.PumpTimeOut.ToString() });
                // Any call that has to reconnect sets bNewConnection, so after an outage the
                // configuration goes again, at the latest on the round that follows the reconnect.
                if (strConfig != strConfigAccepted || link.bNewConnection)
                {
                    JObject rep = Call(strConfig);
                    // This is checked after Call because the request itself opens the connection.
                    // Handling it clears the flag, forces flagtable to be resent and marks every
                    // known pump for a price resend.
                    if (link.bNewConnection)
                    {
                        // A new connection may be a restarted service: everything is sent again.
                        link.bNewConnection = false;
                        strFlagSent = "";
                        foreach (long id in lPumpId) if (Pump(id) != null) Pump(id).bSetPrice = true;
                    }
                    if (Ok(rep))
                    {
                        strConfigAccepted = strConfig;
                        EventTextLog.WriteToEventlog("Ket noi PumpService ", "Nap cau hinh cot bom: " + InListPump, GloValue.CodeStatus.intAgas1002PumpConnectOK, "", "", true);
                    }
                    else
                    {
                        // Clearing it makes the next round send the configuration again.
                        strConfigAccepted = "";
                    }
                }
                if (strFlag != strFlagSent)
                {
                    link.Send(strFlag, true);
                    strFlagSent = strFlag;
                }
                if (InbFlagPumpControl && Ok(Call(Json(new { apiname = "pumpcontrol", type = InTypeStartStop.ToString(), checkstatus = "1" }))))
                {
                    InbFlagPumpControl = false;
                    EventTextLog.WriteToEventlog("PumpService ", "pumpcontrol type " + InTypeStartStop, GloValue.CodeStatus.intLogOperator, "", "", true);
                }
                // All flagged pumps go in one pumpprice message. The flags are cleared only on
                // "00", so a failed message keeps every one of them pending.
                long[] lPriceId = lPumpId.Where(id => Pump(id) != null && Pump(id).bSetPrice).ToArray();
                // Math.Round rounds half to even, so a price of 23450.5 is sent as "23450" and
                // 23451.5 as "23452".
                if (lPriceId.Length > 0 && Ok(Call(Json(new { apiname = "pumpprice", data = lPriceId.Select(id => new { pumpid = id.ToString(), pumpprice = Math.Round(Pump(id).Price).ToString(CultureInfo.InvariantCulture) }) }))))
                {
                    foreach (long id in lPriceId)
                    {
                        Pump(id).bSetPrice = false;
                        EventTextLog.WriteToEventlog("Cai gia cot bom ", id + ": " + Pump(id).Price, GloValue.CodeStatus.intAgas3004PumpSetPriceManual, "", "", true);
                    }
                }
                ReadStatus(lPumpId);
                // Read once, so a Set or UnSet from another thread during the loop cannot mix two
                // modes in one pass.
                int intMode = intS3Mode;
                if (intMode != 0)
                {
                    foreach (long id in lPumpId)
                    {
                        // PumpMode was just refreshed by ReadStatus, so only pumps still reporting
                        // another mode are sent setpumptpv. The local value is updated only on
                        // "00".
                        if (Pump(id) != null && Pump(id).PumpMode != intMode && Ok(Call(Json(new { apiname = "setpumptpv", pumpid = id.ToString(), pumpmode = intMode.ToString() }))))
                        {
                            Pump(id).PumpMode = intMode;
                        }
                    }
                }
                // Reached only when the whole round ran without an exception.
                bConnectError = false;
            }
            catch (Exception ex)
            {
                // Closing makes the next round reconnect. Pumps are no longer reported as all idle
                // while the service cannot be reached.
                link?.Close();
                GloValue.Station.bCheckAllPumpIdle = false;
                if (!bConnectError)
                {
                    bConnectError = true;
                    // ToArray takes a snapshot of the pump values before the loop changes them.
                    foreach (PumpParam pump in GloValue.Pumps.Values.ToArray())
                    {
                        pump.CommStatus = 1;
                        pump.CodeStatus = GloValue.CodeStatus.intPumpTimeOut;
                    }
                    errorTextLog.WriteToErrorLog("PumpSvcClientCls.Round", ex.Message, ex.Source, ex.InnerException?.ToString());
                    EventTextLog.WriteToEventlog("Loi ket noi PumpService ", ex.Message, GloValue.CodeStatus.intAgas1004PumpConnectError, "", "", true);
                }
            }
        }

        void ReadStatus(long[] lPumpId)
        {
            // The request lists every id in InPumpId, including ids that have no PumpParam.
            JObject rep = Call(Json(new { apiname = "requeststatus", data = lPumpId.Select(id => new { pumpid = id.ToString() }) }));
            if (!Ok(rep)) return;
            bool bAllIdle = true;
            foreach (JToken item in rep["data"])
            {
                // Ids in the reply that match no known pump are skipped.
                PumpParam pump = Pump((long)Dbl(item["pumpid"]));
                if (pump == null) continue;
                pump.PumpStatus = (int)Dbl(item["status"]);
                pump.Volume = Dbl(item["volume"]);
                pump.Amount = Dbl(item["amount"]);
                pump.SalePrice = Dbl(item["saleprice"]);
                pump.CommStatus = (int)Dbl(item["commstatus"]);
                pump.PumpMode = (int)Dbl(item["pumpmode"]);
                pump.FlagTransaction = (int)Dbl(item["flagtransaction"]);
                pump.StatusTransaction = (int)Dbl(item["statustransaction"]);
                // CommStatus 2 maps to normal and 3 to uncontrollable; any other value, including
                // 0 from a missing field, maps to timeout.
                pump.CodeStatus = pump.CommStatus == 2 ? GloValue.CodeStatus.intPumpNormal
                    : pump.CommStatus == 3 ? GloValue.CodeStatus.intErrPumpUncontrolable : GloValue.CodeStatus.intPumpTimeOut;
                // A status of 1 or 3 counts as busy. An empty data array leaves bAllIdle true.
                if (pump.PumpStatus == 1 || pump.PumpStatus == 3) bAllIdle = false;
            }
            GloValue.Station.bCheckAllPumpIdle = bAllIdle;
        }

        /// <summary>Each sale to CHXD Unitlog (once per pump and AYDate) and its totals to TotalLog; the tank's export grows by the volume.</summary>
        void SaveUnitlog(JArray data)
        {
            if (data == null) return;
            foreach (JToken rec in data)
            {
                // The id and AYDate pass through Dbl before the cast, so a missing field becomes
                // 0.
                long lPumpId = (long)Dbl(rec["pumpid"]);
                long lAydate = (long)Dbl(rec["aydate"]);
                double dbVolume = Dbl(rec["volume"]), dbTotalVolume = Dbl(rec["totalvolume"]), dbTotalAmount = Dbl(rec["totalamount"]);
                string strErr = "";
                // A sale whose pump and AYDate already exist in Unitlog is logged as a duplicate
                // and skipped. It is not inserted and does not add to the tank's volumes.
                System.Data.DataTable dt = DbSqlCls.ExecuteReader("CHXD", "SELECT COUNT(*) FROM Unitlog WHERE PumpId = @p0 AND AYDate = @p1", ref strErr, lPumpId, lAydate);
                if (dt != null && dt.Rows.Count > 0 && Convert.ToInt64(dt.Rows[0][0]) > 0)
                {
                    EventTextLog.WriteToEventlog("Trung log ban hang ", rec.ToString(Formatting.None), GloValue.CodeStatus.intAgas5009DuplicatePumpSaleLog, "", "", true);
                    continue;
                }
                // If the duplicate check failed (dt is null), no insert is tried: intRows becomes
                // -999 and strErr still holds the SELECT's message.
                int intRows = dt == null ? -999 : DbSqlCls.ExecuteNonQuery("CHXD", "INSERT INTO Unitlog(PumpId, AYDate, Volume, Amount, Price, TotalVolume, TotalAmount) VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    ref strErr, lPumpId, lAydate, dbVolume, Dbl(rec["amount"]), Dbl(rec["price"]), dbTotalVolume, dbTotalAmount);
                // TotalLog is written only after the Unitlog insert succeeded. The two inserts are
                // separate calls, so a TotalLog failure leaves the Unitlog row in place, and the
                // record is still written to the file.
                if (intRows >= 0)
                    intRows = DbSqlCls.ExecuteNonQuery("CHXD", "INSERT INTO TotalLog(PumpId, AYDate, TotalVolume, TotalAmount) VALUES(@p0, @p1, @p2, @p3)", ref strErr, lPumpId, lAydate, dbTotalVolume, dbTotalAmount);
                TextLogWriter textLogWriter = new TextLogWriter();
                if (intRows < 0)
                {
                    errorTextLog.WriteToErrorLog("PumpSvcClientCls.SaveUnitlog", strErr, "", "");
                    EventTextLog.WriteToEventlog("Loi luu log ban hang ", strErr, GloValue.CodeStatus.intAgas5006ErrorPumpSaleLog, "", "", false);
                    // The folder is the directory part of strPathSqlPumpLogFile, and the file name
                    // is always SqlPumpLog.dat.
                    textLogWriter.WriteTextLog(rec.ToString(Formatting.None), 2, System.IO.Path.GetDirectoryName(GloFunction.LocalPath(GloValue.Station.strPathSqlPumpLogFile)), "SqlPumpLog.dat", false);
                }
                if (InSyncUnitlog) textLogWriter.WriteTextLog(rec.ToString(Formatting.None), 2, GloValue.Station.strPathDataLog, "SyncUnitlogTxt.dat", false);
                if (InSyncTotallog) textLogWriter.WriteTextLog(Json(new { pumpid = lPumpId, aydate = lAydate, totalvolume = dbTotalVolume, totalamount = dbTotalAmount }), 2, GloValue.Station.strPathDataLog, "SyncTotallogTxt.dat", false);
                PumpParam pump = Pump(lPumpId);
                // A sale from an unknown pump is still stored, but no totals or tank volumes are
                // updated.
                if (pump == null) continue;
                pump.TotalVolumeFromDb = dbTotalVolume;
                pump.TotalAmountFromDb = dbTotalAmount;
                TankParam tank;
                if (GloValue.Tanks.TryGetValue(pump.TankId, out tank))
                {
                    // dbWindowSale is the sale amount TankCls subtracts from a tank's volume drop
                    // in its leak check. For example, a 40 L sale here lets the tank fall 50 L in
                    // one window without a leak.
                    tank.dbForJamTankExport += dbVolume;
                    tank.dbWindowSale += dbVolume;
                }
            }
        }
    }
}
