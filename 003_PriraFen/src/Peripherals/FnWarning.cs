/*
 * FnWarning: drives the warning output (horn / lamp for tank overfill and leak) and the alarm output (heartbeat)
 * with the statuses the gateway passes: Warning(1 = on, 2 = off), Alarm(0, then 1 / 2 alternately).
 * Type 2 (GPIO): after StartGPIO the pin numbered by WarningComport / AlarmComport is written through the sysfs GPIO
 *   folder (/sys/class/gpio/gpio<pin>/value): "1" for status 1, "0" otherwise.
 * Other types, with a port number above 0 (COM port): "COM<n>", 9600 8N1, one message per status written:
 *   {"apiname":"warning","status":"1"}   or   {"apiname":"alarm","status":"2"}   followed by EOT;
 *   the device's answer ({"statuscode":"00"}) is read off and not waited for.
 * A warning status equal to the last one written is not written again (the gateway repeats it once per tank).
 * A failing output is logged once, until it works again.
 */
using System;
using System.IO;
using System.IO.Ports;
using Newtonsoft.Json.Linq;
using Agas_Common.Log;

namespace Agas_WarningLib
{
    public class FnWarning
    {
        public int WarningComport;
        public int WarningType;
        public int AlarmComport;
        public int AlarmType;

        public static string strGpioPath = "/sys/class/gpio";
        string strWarningSent = "";
        SerialPort warningPort, alarmPort;
        System.Collections.Generic.HashSet<string> failed = new System.Collections.Generic.HashSet<string>();
        ErrorTextLog errorTextLog = new ErrorTextLog();

        /// <summary>Exports the GPIO pins of the type-2 outputs as outputs; pins already exported are left as they are.</summary>
        public void StartGPIO()
        {
            try
            {
                if (WarningType == 2) ExportPin(WarningComport);
                if (AlarmType == 2) ExportPin(AlarmComport);
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("FnWarning.StartGPIO", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        public void Warning(int intStatus)
        {
            string strKey = WarningType + "|" + WarningComport + "|" + intStatus;
            if (strKey != strWarningSent && Output("warning", WarningType, WarningComport, ref warningPort, intStatus))
            {
                strWarningSent = strKey;
            }
        }

        public void Alarm(int intStatus)
        {
            Output("alarm", AlarmType, AlarmComport, ref alarmPort, intStatus);
        }

        void ExportPin(int intPin)
        {
            if (!Directory.Exists(Path.Combine(strGpioPath, "gpio" + intPin)))
            {
                File.WriteAllText(Path.Combine(strGpioPath, "export"), intPin.ToString());
            }
            File.WriteAllText(Path.Combine(strGpioPath, "gpio" + intPin, "direction"), "out");
        }

        bool Output(string strName, int intType, int intPort, ref SerialPort port, int intStatus)
        {
            try
            {
                if (intType == 2)
                {
                    File.WriteAllText(Path.Combine(strGpioPath, "gpio" + intPort, "value"), intStatus == 1 ? "1" : "0");
                    failed.Remove(strName);
                    return true;
                }
                if (intPort <= 0)
                {
                    return false;
                }
                if (port == null || port.PortName != "COM" + intPort || !port.IsOpen)
                {
                    port?.Close();
                    port = new SerialPort("COM" + intPort, 9600, Parity.None, 8, StopBits.One);
                    port.Open();
                }
                if (port.BytesToRead > 0)
                {
                    port.DiscardInBuffer();
                }
                port.Write(new JObject(new JProperty("apiname", strName), new JProperty("status", intStatus.ToString())).ToString(Newtonsoft.Json.Formatting.None) + Agas_Common.Peripherals.EotSck.Eot);
                failed.Remove(strName);
                return true;
            }
            catch (Exception ex)
            {
                if (failed.Add(strName))
                    errorTextLog.WriteToErrorLog("FnWarning." + strName, ex.Message, ex.Source, ex.InnerException?.ToString());
                port?.Close();
                port = null;
                return false;
            }
        }
    }
}
