/*
 * PriceSignCls: listens on Port (200) for the LED price board; JSON + EOT. When a board connects, again each time
 * a price changes (checked every second) and at least once a minute (so a board that left is noticed), the gateway
 * sends the current prices of GloValue.Pumps (ReadPumpPrice / CheckPrice):
 *   {"apiname":"pricesign","stationcode":"..","data":[{"pumpid":1,"pumpname":"..","price":21000}]}
 *   <- {"apiname":"pricesign","statuscode":"00"}      (the board's answer; anything else: sent again next second)
 * The connection stays open; the board closing it ends the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Agas_Common.Shares;
using Agas_Common.Peripherals;

namespace Agas_PriceSign
{
    public class PriceSignCls
    {
        public int Port;

        System.Net.Sockets.TcpListener listener;

        public void StartListen()
        {
            if (listener == null)
            {
                listener = EotSck.Listen(Port, "PriceSignCls", Session);
            }
        }

        void Session(Stream stream)
        {
            string strSent = "";
            DateTime dtSent = DateTime.MinValue;
            while (true)
            {
                string strPrice = new JObject(new JProperty("apiname", "pricesign"), new JProperty("stationcode", GloValue.Station.strStationCode),
                    new JProperty("data", new JArray(GloValue.Pumps.ToList().Select(p => new JObject(new JProperty("pumpid", p.Key),
                    new JProperty("pumpname", p.Value.PumpName), new JProperty("price", p.Value.Price)))))).ToString(Newtonsoft.Json.Formatting.None);
                if (strPrice != strSent || (DateTime.Now - dtSent).TotalSeconds >= 60)
                {
                    EotSck.Write(stream, strPrice);
                    string strRep = EotSck.Read(stream);
                    if (strRep == null)
                    {
                        return;
                    }
                    if (EotSck.StatusOk(strRep))
                    {
                        strSent = strPrice;
                        dtSent = DateTime.Now;
                    }
                }
                Thread.Sleep(1000);
            }
        }
    }
}
