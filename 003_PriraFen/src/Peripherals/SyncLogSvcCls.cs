/*
 * SyncLogSvcCls: at Start and then every TimeSync seconds (at least 1) hands the sync logs to the cloud API at Ip:Port; JSON + EOT,
 * one request per log per round. The pump and tank clients append one line a record to DataLog\SyncUnitlogTxt.dat,
 * SyncTotallogTxt.dat and SyncTanklogTxt.dat (GloValue.Station.strPathSyncLog*File). A round moves each file aside
 * (<file>.sending, so new lines go to a fresh file), sends its lines, and deletes it once accepted; a batch that
 * is not accepted stays aside and is sent first next round.
 *   {"apiname":"synclog","logtype":"unitlog"|"totallog"|"tanklog","stationcode":"..","data":[<line>, ...]}
 *      (a line that is a JSON object goes as that object, any other line as a string)
 *   <- {"apiname":"synclog","statuscode":"00"}
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Agas_Common.Shares;
using Agas_Common.Peripherals;
using Agas_PumpServiceLib;

namespace Agas_SyncLib
{
    public class SyncLogSvcCls
    {
        public string Ip;
        public int Port;
        public int TimeSync;

        Thread thread;

        public void Start()
        {
            if (thread == null)
            {
                thread = EotSck.Every("SyncLogSvcCls.Send", () => Math.Max(TimeSync, 1) * 1000, () =>
                {
                    Send("unitlog", GloValue.Station.strPathSyncLogUnitlogFile);
                    Send("totallog", GloValue.Station.strPathSyncLogTotallogFile);
                    Send("tanklog", GloValue.Station.strPathSyncLogTanklogFile);
                });
            }
        }

        void Send(string strType, string strPath)
        {
            string strFile = GloFunction.LocalPath(strPath);
            string strSending = strFile + ".sending";
            if (!File.Exists(strSending))
            {
                if (!File.Exists(strFile))
                {
                    return;
                }
                File.Move(strFile, strSending);
            }
            string[] strLines = File.ReadAllLines(strSending).Where(l => l.Trim() != "").ToArray();
            if (strLines.Length > 0)
            {
                string strMsg = new JObject(new JProperty("apiname", "synclog"), new JProperty("logtype", strType), new JProperty("stationcode", GloValue.Station.strStationCode),
                    new JProperty("data", new JArray(strLines.Select(Line)))).ToString(Newtonsoft.Json.Formatting.None);
                SvcLink link = new SvcLink(Ip, Port);
                try
                {
                    if (!EotSck.StatusOk(link.Request(strMsg, 5000)))
                    {
                        return;
                    }
                }
                finally
                {
                    link.Close();
                }
            }
            File.Delete(strSending);
        }

        static JToken Line(string strLine)
        {
            try
            {
                return strLine.TrimStart().StartsWith("{") ? (JToken)JObject.Parse(strLine) : new JValue(strLine);
            }
            catch (Exception)
            {
                return new JValue(strLine);
            }
        }
    }
}
