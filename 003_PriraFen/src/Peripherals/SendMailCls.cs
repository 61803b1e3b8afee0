using System;

namespace Agas_SendMailLib
{
    public class SendMailCls
    {
        public string InstrStationCode;
        public string InstrStationName;
        public string InstrStation;
        public string InstrLinkEmailServer;

        public void Start()
        {
        }
    }
}
