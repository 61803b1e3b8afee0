using System;

namespace Agas_WarningLib
{
    public class FnWarning
    {
        public int WarningComport;
        public int WarningType;
        public int AlarmComport;
        public int AlarmType;

        public void StartGPIO()
        {
        }
        public void Warning(int intStatus)
        {
        }
        public void Alarm(int intStatus)
        {
        }
    }
}
