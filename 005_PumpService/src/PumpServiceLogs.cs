/*
 * Appends timestamped lines to daily text files in a Log folder under the service's base
 * directory. Each logger class builds one line of text and passes it to TextLogWriter.WriteLine,
 * which picks the file from the log name and today's date. clsTcpLogger first checks a flag on
 * PumpService.Varia.PumpConfig. WriteLine swallows any failure, so a failed log write does not
 * reach the caller.
 */
using System;
using System.IO;

namespace PumpServiceLogs
{
    /// <summary>
    /// Text logs in the service's folder: Log\EventLog_yyyyMMdd.txt, Log\ErrorLog_yyyyMMdd.txt and
    /// Log\TcpLog_yyyyMMdd.txt. Called from the timer, socket and driver threads, so one lock guards
    /// every write.
    /// </summary>
    public static class TextLogWriter
    {
        private static readonly object objLock = new object();

        public static void WriteLine(string strName, string strLine)
        {
            try
            {
                string strDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                lock (objLock)
                {
                    Directory.CreateDirectory(strDir);
                    // AppendAllText creates the file when it is missing, so the first line written
                    // each day starts that day's file.
                    File.AppendAllText(Path.Combine(strDir, strName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                        DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + strLine + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public class clsEventlog
    {
        public void WriteToEventLog(string strText, string strDetail)
        {
            TextLogWriter.WriteLine("EventLog", strText + " " + strDetail);
        }
    }

    public class clsErrorLogger
    {
        public void WriteToErrorLog(string strWhere, string strMessage, string strDetail)
        {
            // The three parts are joined with ';' so each error stays on one line.
            TextLogWriter.WriteLine("ErrorLog", strWhere + ";" + strMessage + ";" + strDetail);
        }
    }

    public class clsTcpLogger
    {
        /// <summary>
        /// Written only while flagtable's havelogtcpip is "1".
        /// </summary>
        public void WriteToTcpLog(string strText, string strData)
        {
            if (PumpService.Varia.PumpConfig.bPermitTcpLog)
            {
                TextLogWriter.WriteLine("TcpLog", strText + strData);
            }
        }
    }
}
