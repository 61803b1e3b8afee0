using System;

namespace Agas_SyncLib
{
    public class SyncLogSvcCls
    {
        public string Ip;
        public int Port;
        public int TimeSync;

        public void Start()
        {
        }
    }
}
