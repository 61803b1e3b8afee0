/*
 * PosSvcClientCls: client of the POS service on Ip:Port (127.0.0.1:60003), JSON + EOT over one kept connection.
 * Sent when the configuration differs from the one last accepted (at Start and after each LoadPosParam):
 *   {"apiname":"posconfig","stationcode":"..","totalpos":N,"listpos":"P1|P2","totalpump":N,"listpump":"1|2",
 *    "ktmsip":"..","ktmsport":N,"agasip":"..","agasport":N,"mar":N}
 *   <- {"apiname":"posconfig","statuscode":"00"}          (any other statuscode: sent again on the next round)
 * Sent while InbFlagPosControl is raised (licence apply); the flag is cleared once the service answers "00":
 *   {"apiname":"poscontrol","type":"1"=start/"2"=stop}
 *   <- {"apiname":"poscontrol","statuscode":"00"}
 * One round a second on its own thread.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using Agas_Common.Peripherals;
using Agas_PumpServiceLib;

namespace Agas_PosServiceLib
{
    public class PosSvcClientCls
    {
        public string Ip;
        public int Port;
        public int InTypeStartStop;
        public string[] InstrPosId;
        public int InTotalPos;
        public string InListPos;
        public long[] InPumpId;
        public string InListPump;
        public int InTotalPump;
        public string InStationCode;
        public int InKtmsPort;
        public string InKtmsIp;
        public int InAgasPort;
        public string InAgasIp;
        public long InlMar;
        public bool InHaveLogPosClientSvc;
        public bool InbFlagPosControl;

        string strConfigAccepted = "";
        Thread thread;
        SvcLink link;

        public void Start()
        {
            if (thread == null)
            {
                link = new SvcLink(Ip, Port);
                thread = EotSck.Every("PosSvcClientCls.Process", () => 1000, Process);
            }
        }

        void Process()
        {
            string strConfig = new JObject(new JProperty("apiname", "posconfig"), new JProperty("stationcode", InStationCode),
                new JProperty("totalpos", InTotalPos), new JProperty("listpos", InListPos), new JProperty("totalpump", InTotalPump),
                new JProperty("listpump", InListPump), new JProperty("ktmsip", InKtmsIp), new JProperty("ktmsport", InKtmsPort),
                new JProperty("agasip", InAgasIp), new JProperty("agasport", InAgasPort), new JProperty("mar", InlMar)).ToString(Newtonsoft.Json.Formatting.None);
            if (strConfig != strConfigAccepted && Send(strConfig))
            {
                strConfigAccepted = strConfig;
            }
            if (InbFlagPosControl)
            {
                string strControl = new JObject(new JProperty("apiname", "poscontrol"), new JProperty("type", InTypeStartStop.ToString())).ToString(Newtonsoft.Json.Formatting.None);
                if (Send(strControl))
                {
                    InbFlagPosControl = false;
                }
            }
        }

        bool Send(string strMsg)
        {
            string strRep = link.Request(strMsg, 3000);
            EotSck.TcpLog(InHaveLogPosClientSvc, "PosClient", "Gui: " + strMsg + " Nhan: " + strRep);
            return EotSck.StatusOk(strRep);
        }
    }
}
