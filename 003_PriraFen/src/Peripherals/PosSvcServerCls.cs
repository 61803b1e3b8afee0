/*
 * PosSvcServerCls: listens on Port (60004) for the POS service; JSON + EOT, any number of requests per connection,
 * one reply each. The request names its command by GloValue.PosCode; every reply echoes "poscode" and carries
 * "statuscode" ("00", or "01" with "message" on a bad request or a database error).
 *   {"poscode":1}  send config           <- {"poscode":1,"statuscode":"00","stationcode","stationname","listpos","listpump",
 *                                            "data":[{"pumpid","pumpname","tankid","price"}]}               (GloValue)
 *   {"poscode":2,"posid"}  close work period
 *                                        <- {"poscode":2,"statuscode":"00","posid","aydate","result":10 ok / 20 error,
 *                                            "data":[{"pumpid","totalvolume","totalamount"}]}      (last TotalLog rows)
 *   {"poscode":3,"pumpid"}  individual payment
 *                                        <- {"poscode":3,"statuscode":"00","pumpid","pumpstatus","volume","amount","saleprice",
 *                                            "data":[{"pumpid","aydate","volume","amount","price"}]}  (live + last Unitlog row)
 *   {"poscode":4,"fromaydate","toaydate"}  work-period confirm data
 *                                        <- {"poscode":4,"statuscode":"00","data":[{"pumpid","number","volume","amount"}]}
 *                                            (Unitlog sums per pump, AYDate in [from, to])
 *   {"poscode":5,"pumpid","fromaydate"}  get transaction
 *                                        <- {"poscode":5,"statuscode":"00","data":[{"pumpid","aydate","volume","amount","price"}]}
 *                                            (up to 100 Unitlog rows after fromaydate, oldest first)
 *   any other poscode                    <- {"poscode":999 (cmdPosNone),"statuscode":"01","message"}
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Agas_Common.Log;
using Agas_Common.Shares;
using Agas_Common.Peripherals;

namespace Agas_PosServiceLib
{
    /// <summary>
    /// Answer holds all of the request logic; StartListen only binds it to the socket through
    /// EotSck.Serve, so Answer can be called directly with a request string to test a reply without
    /// a connection.
    /// </summary>
    public class PosSvcServerCls
    {
        /// <summary>
        /// Read only when StartListen first creates the listener, so changing it afterwards has no
        /// effect on a running server.
        /// </summary>
        public int Port;
        public bool InHaveLogPosServerSvc;

        /// <summary>
        /// Stays null until StartListen runs; the null check there makes any later StartListen call
        /// do nothing.
        /// </summary>
        System.Net.Sockets.TcpListener listener;
        ErrorTextLog errorTextLog = new ErrorTextLog();

        public void StartListen()
        {
            if (listener == null)
            {
                listener = EotSck.Listen(Port, "PosSvcServerCls", stream => EotSck.Serve(stream, Answer));
            }
        }

        /// <summary>
        /// Builds the reply in rep step by step and returns it as compact JSON; any exception
        /// inside the try still yields a reply, with statuscode "01", so the connection always gets
        /// one answer per request.
        /// </summary>
        public string Answer(string strReq)
        {
            JObject rep = new JObject();
            try
            {
                JObject req = JObject.Parse(strReq);
                // A missing or null poscode becomes cmdPosNone and falls through to the final
                // else; a value that cannot be converted throws before poscode is echoed, so that
                // reply carries only statuscode and message.
                int intCode = (int?)req["poscode"] ?? GloValue.PosCode.cmdPosNone;
                // Echoed before any branch runs, so a branch that later throws still returns the
                // caller's poscode alongside statuscode "01".
                rep["poscode"] = intCode;
                rep["statuscode"] = "00";
                if (intCode == GloValue.PosCode.cmdPosSendConfigReq)
                {
                    rep["stationcode"] = GloValue.Station.strStationCode;
                    rep["stationname"] = GloValue.Station.strStationName;
                    rep["listpos"] = GloValue.Station.strListPosId;
                    rep["listpump"] = GloValue.Station.strListPumpId;
                    rep["data"] = new JArray(GloValue.Pumps.ToList().Select(p => new JObject(new JProperty("pumpid", p.Key),
                        new JProperty("pumpname", p.Value.PumpName), new JProperty("tankid", p.Value.TankId), new JProperty("price", p.Value.Price))));
                }
                else if (intCode == GloValue.PosCode.cmdPosCloseWordPeriodReq)
                {
                    JArray data = new JArray();
                    // A null PumpId list yields result error with an empty data array, while an
                    // empty list yields result ok with an empty data array.
                    bool bOk = GloValue.Station.PumpId != null;
                    foreach (long lPumpId in GloValue.Station.PumpId ?? new long[0])
                    {
                        // -1 acts as a marker: if GetValueTotallog leaves the volume negative, bOk
                        // becomes false. With pumps 1 and 2 where only pump 2 stays at -1, both
                        // rows are still sent, but result is the error code.
                        double dbVolume = -1, dbAmount = -1;
                        PumpUltities.GetValueTotallog(lPumpId, ref dbVolume, ref dbAmount);
                        bOk = bOk && dbVolume >= 0;
                        data.Add(new JObject(new JProperty("pumpid", lPumpId), new JProperty("totalvolume", dbVolume), new JProperty("totalamount", dbAmount)));
                    }
                    rep["posid"] = req["posid"];
                    rep["aydate"] = GloFunction.getAydate(DateTime.Now);
                    rep["result"] = bOk ? GloValue.CodeStatus.intChotsolieuOK : GloValue.CodeStatus.intChotsolieuErr;
                    rep["data"] = data;
                }
                else if (intCode == GloValue.PosCode.cmdPosIndPaymentReq)
                {
                    // A missing or non-numeric pumpid makes this cast throw, and the catch turns
                    // that into statuscode "01".
                    long lPumpId = (long)req["pumpid"];
                    PumpParam pump = GloValue.Pumps[lPumpId];
                    rep["pumpid"] = lPumpId;
                    rep["pumpstatus"] = pump.PumpStatus;
                    rep["volume"] = pump.Volume;
                    rep["amount"] = pump.Amount;
                    rep["saleprice"] = pump.SalePrice;
                    rep["data"] = Rows(EotSck.Query("CHXD", "SELECT TOP 1 PumpId, AYDate, Volume, Amount, Price FROM Unitlog WHERE PumpId = @p0 ORDER BY AYDate DESC", lPumpId));
                }
                else if (intCode == GloValue.PosCode.cmdPosWorkPeriodConfirmDataReq)
                {
                    // Both bounds are inclusive and both are required; an absent fromaydate or
                    // toaydate throws on the cast.
                    DataTable dt = EotSck.Query("CHXD", "SELECT PumpId, Volume, Amount FROM Unitlog WHERE AYDate >= @p0 AND AYDate <= @p1", (long)req["fromaydate"], (long)req["toaydate"]);
                    // Grouping and summing happen in memory. Rows (pump 2, 1.5), (pump 1, 2),
                    // (pump 2, 3) give [{pumpid 1, number 1, volume 2}, {pumpid 2, number 2,
                    // volume 4.5}]. A pump with no rows in the range does not appear at all.
                    rep["data"] = new JArray(dt.Rows.Cast<DataRow>().GroupBy(r => Convert.ToInt64(r["PumpId"])).OrderBy(g => g.Key).Select(g => new JObject(
                        new JProperty("pumpid", g.Key), new JProperty("number", g.Count()),
                        new JProperty("volume", g.Sum(r => Convert.ToDouble(r["Volume"]))), new JProperty("amount", g.Sum(r => Convert.ToDouble(r["Amount"]))))));
                }
                else if (intCode == GloValue.PosCode.cmdPosGetTransactionReq)
                {
                    // fromaydate is optional and defaults to 0, which returns the pump's first 100
                    // rows. Because the comparison is strict, a caller pages by passing the aydate
                    // of the last row it received.
                    rep["data"] = Rows(EotSck.Query("CHXD", "SELECT TOP 100 PumpId, AYDate, Volume, Amount, Price FROM Unitlog WHERE PumpId = @p0 AND AYDate > @p1 ORDER BY AYDate", (long)req["pumpid"], (long?)req["fromaydate"] ?? 0));
                }
                else
                {
                    // An unknown code is not echoed; it is replaced by cmdPosNone, so the client
                    // can tell a rejected command from a failed one.
                    rep["poscode"] = GloValue.PosCode.cmdPosNone;
                    rep["statuscode"] = "01";
                    rep["message"] = "Lenh khong hop le";
                }
            }
            catch (Exception ex)
            {
                rep["statuscode"] = "01";
                rep["message"] = ex.Message;
                errorTextLog.WriteToErrorLog("PosSvcServerCls.Answer", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
            // Formatting.None keeps the reply on a single line before EotSck frames it.
            string strRep = rep.ToString(Newtonsoft.Json.Formatting.None);
            // Every exchange is passed on, request and reply together, including failed ones;
            // InHaveLogPosServerSvc goes to TcpLog as its first argument.
            EotSck.TcpLog(InHaveLogPosServerSvc, "PosServer", "Nhan: " + strReq + " Gui: " + strRep);
            return strRep;
        }

        /// <summary>
        /// Each column becomes a key by its lowercased name, for example AYDate becomes "aydate".
        /// This is why the SELECT column lists above determine the JSON field names of cmd 3 and
        /// cmd 5.
        /// </summary>
        static JArray Rows(DataTable dt)
        {
            return new JArray(dt.Rows.Cast<DataRow>().Select(r => new JObject(dt.Columns.Cast<DataColumn>().Select(c => new JProperty(c.ColumnName.ToLower(), r[c])))));
        }
    }
}
