/*
 * SendMailCls: mails the station's events through the mail link InstrLinkEmailServer (an HTTP address).
 * Every 10 seconds the CHXD EventLog rows written since the last round (I above the last one handed on; at Start,
 * the highest I then in the table) whose EventCodeID is one of GloValue.Station.strEmailCode (ReadEmailCode;
 * codes separated by ';', ',' or '|') are posted, oldest first, as one JSON body:
 *   POST <InstrLinkEmailServer>  {"station":"code|name","stationcode":"..","stationname":"..",
 *                                 "data":[{"i":12,"eventcode":5000,"aydate":..,"title":"..","detail":".."}]}
 *   <- {"statuscode":"00"}      (then those rows count as sent; otherwise they are posted again next round)
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Agas_Common.Shares;
using Agas_Common.Peripherals;

namespace Agas_SendMailLib
{
    public class SendMailCls
    {
        public string InstrStationCode;
        public string InstrStationName;
        public string InstrStation;
        public string InstrLinkEmailServer;

        long lLastEventId = -1;
        Thread thread;

        public void Start()
        {
            if (thread == null)
            {
                thread = EotSck.Every("SendMailCls.Process", () => 10000, Process);
            }
        }

        void Process()
        {
            if (lLastEventId < 0)
            {
                DataTable dtMax = EotSck.Query("CHXD", "SELECT TOP 1 I FROM EventLog ORDER BY I DESC");
                lLastEventId = dtMax.Rows.Count > 0 ? Convert.ToInt64(dtMax.Rows[0]["I"]) : 0;
            }
            string[] strCodes = (GloValue.Station.strEmailCode ?? "").Split(new char[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
            if (strCodes.Length == 0 || string.IsNullOrEmpty(InstrLinkEmailServer))
            {
                return;
            }
            DataTable dt = EotSck.Query("CHXD", "SELECT I, EventCodeID, AYDate, Title, Detail FROM EventLog WHERE I > @p0 ORDER BY I", lLastEventId);
            DataRow[] rows = dt.Rows.Cast<DataRow>().Where(r => strCodes.Contains(Convert.ToString(r["EventCodeID"]))).ToArray();
            long lMax = dt.Rows.Count > 0 ? Convert.ToInt64(dt.Rows[dt.Rows.Count - 1]["I"]) : lLastEventId;
            if (rows.Length > 0)
            {
                string strBody = new JObject(new JProperty("station", InstrStation), new JProperty("stationcode", InstrStationCode), new JProperty("stationname", InstrStationName),
                    new JProperty("data", new JArray(rows.Select(r => new JObject(new JProperty("i", r["I"]), new JProperty("eventcode", r["EventCodeID"]),
                    new JProperty("aydate", r["AYDate"]), new JProperty("title", r["Title"]), new JProperty("detail", r["Detail"])))))).ToString(Newtonsoft.Json.Formatting.None);
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    if (!EotSck.StatusOk(client.UploadString(InstrLinkEmailServer, strBody)))
                    {
                        return;
                    }
                }
            }
            lLastEventId = lMax;
        }
    }
}
