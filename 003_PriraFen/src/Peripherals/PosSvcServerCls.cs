using System;

namespace Agas_PosServiceLib
{
    public class PosSvcServerCls
    {
        public int Port;
        public bool InHaveLogPosServerSvc;

        public void StartListen()
        {
        }
    }
}
