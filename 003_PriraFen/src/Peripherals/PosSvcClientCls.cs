using System;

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

        public void Start()
        {
        }
    }
}
