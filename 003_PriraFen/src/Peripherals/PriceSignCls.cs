using System;

namespace Agas_PriceSign
{
    public class PriceSignCls
    {
        public int Port;

        public void StartListen()
        {
        }
    }
}
