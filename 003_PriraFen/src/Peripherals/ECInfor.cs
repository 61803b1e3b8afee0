using System;

namespace Agas_HardwareInfLib
{
    public class ECInfor
    {
        public string ECSerialNumber()
        {
            return "";
        }
        public void ReadSystemInformation()
        {
        }
    }
}
