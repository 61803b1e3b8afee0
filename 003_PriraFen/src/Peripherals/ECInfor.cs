/*
 * ECInfor: the machine's identity and health, written to the event log (EventTextLog, CHXD EventLog), no peer.
 *   ECSerialNumber        -> event "So serial may tinh" with the serial number (code intAgasInit); also returned.
 *                            Windows: the BIOS serial (wmic bios get serialnumber); elsewhere /sys/class/dmi/id/product_serial, else
 *                            /etc/machine-id.
 *   ReadSystemInformation -> one event a figure, the detail being the value:
 *     6001 disk capacity (GB) and 6002 free (GB) of the gateway's drive, 6003 database size (rows of the CHXD logs),
 *     6004 Unitlog rows, 6005 TankLog rows, 6006 configuration size (rows of MD Sysparams, Pump, Tank, Barem),
 *     6007 CPU usage (%), 6008 total RAM (MB), 6009 RAM in use (%).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using Agas_Common.Log;
using Agas_Common.Shares;
using Agas_Common.Peripherals;

namespace Agas_HardwareInfLib
{
    /// <summary>
    /// Collects machine identity and health figures and writes each one as an event.
    /// </summary>
    public class ECInfor
    {
        ErrorTextLog errorTextLog = new ErrorTextLog();

        /// <summary>
        /// Returns "" when no serial is found. If an exception stops the method before the event is
        /// written, the failure goes to the error log.
        /// </summary>
        public string ECSerialNumber()
        {
            string strSerial = "";
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    ProcessStartInfo start = new ProcessStartInfo("wmic", "bios get serialnumber") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                    using (Process process = Process.Start(start))
                    {
                        // Blank lines and '\r' are stripped. The first remaining line is the
                        // column header, so the value is on the second.
                        string[] strLines = process.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
                        strSerial = strLines.Length > 1 ? strLines[1] : "";
                    }
                }
                else
                {
                    // The files are tried in order and the first non-empty content wins; a read
                    // error on one moves on to the next.
                    foreach (string strFile in new[] { "/sys/class/dmi/id/product_serial", "/etc/machine-id" })
                    {
                        if (strSerial == "" && File.Exists(strFile))
                        {
                            try { strSerial = File.ReadAllText(strFile).Trim(); } catch (Exception) { }
                        }
                    }
                }
                EventTextLog.WriteToEventlog("So serial may tinh", strSerial, GloValue.CodeStatus.intAgasInit, "", "", true);
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("ECInfor.ECSerialNumber", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
            return strSerial;
        }

        /// <summary>
        /// Each figure goes through Figure on its own, so one failure does not stop the rest.
        /// </summary>
        public void ReadSystemInformation()
        {
            CodeStatusParam code = GloValue.CodeStatus;
            // Bytes are divided by 2^30 and rounded to two places: 512,110,190,592 bytes gives
            // 476.94.
            Figure("Dung luong o cung (GB)", code.intAgas6001HddCapactity, () => Math.Round(Drive().TotalSize / 1073741824.0, 2));
            Figure("Dung luong o cung con trong (GB)", code.intAgas6002HddFree, () => Math.Round(Drive().AvailableFreeSpace / 1073741824.0, 2));
            Figure("Kich thuoc CSDL Agas (so dong)", code.intAgas6003AgasDatabaseSize, () => Count("CHXD", "Unitlog", "TotalLog", "TankLog", "EventLog"));
            Figure("So dong Unitlog", code.intAgas6004NumberPumpLog, () => Count("CHXD", "Unitlog"));
            Figure("So dong TankLog", code.intAgas6005NumberTankLog, () => Count("CHXD", "TankLog"));
            Figure("Kich thuoc CSDL cau hinh (so dong)", code.intAgas6006AgasDatabaseConfigSize, () => Count("MD", "Sysparams", "Pump", "Tank", "Barem"));
            Figure("CPU su dung (%)", code.intAgas6007CPUusage, () =>
            {
                // The first NextValue has no earlier sample to compare with. The reading taken
                // after one second is the usage over that second, which also blocks this call for
                // about a second.
                using (PerformanceCounter cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    cpu.NextValue();
                    Thread.Sleep(1000);
                    return Math.Round(cpu.NextValue(), 1);
                }
            });
            // These are shared by the next two lambdas. The RAM-total figure fills them, so it has
            // to run before the usage figure.
            ulong lTotal = 0, lFree = 0;
            // Bytes are divided by 2^20 with integer division: 8,589,934,592 gives 8192.
            Figure("Tong RAM (MB)", code.intAgas6008TotalRAM, () => { Memory(out lTotal, out lFree); return lTotal / 1048576; });
            // With 8 GiB total and 2 GiB available, this gives 100·6/8 = 75.0.
            Figure("RAM su dung (%)", code.intAgas6009RAMusage, () => Math.Round(100.0 * (lTotal - lFree) / lTotal, 1));
        }

        [StructLayout(LayoutKind.Sequential)]
        class MemoryStatusEx
        {
            /// <summary>
            /// GlobalMemoryStatusEx requires dwLength to hold the structure's size before the call.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)), dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx status);

        /// <summary>Physical memory in bytes: total and available (Windows: GlobalMemoryStatusEx; elsewhere /proc/meminfo).</summary>
        static void Memory(out ulong lTotal, out ulong lFree)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                MemoryStatusEx status = new MemoryStatusEx();
                GlobalMemoryStatusEx(status);
                lTotal = status.ullTotalPhys;
                lFree = status.ullAvailPhys;
                return;
            }
            string[] strLines = File.ReadAllLines("/proc/meminfo");
            // A line such as "MemTotal:   16384000 kB" yields its second token, 16384000, which is
            // multiplied by 1024 into bytes.
            Func<string, ulong> fnKb = k => ulong.Parse(strLines.First(l => l.StartsWith(k + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            lTotal = fnKb("MemTotal");
            lFree = fnKb("MemAvailable");
        }

        static DriveInfo Drive()
        {
            // This is the drive that holds the application's startup folder.
            return new DriveInfo(Path.GetPathRoot(Application.StartupPath));
        }

        /// <summary>
        /// Sums COUNT(*) over the tables; a failing query throws, and Figure logs the error.
        /// </summary>
        static long Count(string strSchema, params string[] strTables)
        {
            long lCount = 0;
            foreach (string strTable in strTables)
            {
                lCount += Convert.ToInt64(EotSck.Query(strSchema, "SELECT COUNT(*) FROM " + strTable).Rows[0][0]);
            }
            return lCount;
        }

        void Figure(string strTitle, int intCode, Func<object> fnValue)
        {
            try
            {
                // The value is computed inside the try, so an exception from fnValue is logged
                // under this figure's code.
                EventTextLog.WriteToEventlog(strTitle, Convert.ToString(fnValue()), intCode, "", "", true);
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("ECInfor.ReadSystemInformation." + intCode, ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
    }
}
