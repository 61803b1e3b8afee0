using System;

namespace Agas_ApiInOutLib
{
    // The gateway's web API (what 002's Galdevio_Sck client calls); behaviour follows.
    public class ApiInOutCls
    {
        public int InMaxSocket = 128;
        public int Port;

        public void LoadPara()
        {
        }

        public void StartListen()
        {
        }
    }
}
