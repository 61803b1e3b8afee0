/*
 * Writes event and error lines to daily text files under TankPumpInventory\Log next to the
 * executable, and events optionally to the CHXD EventLog table. Every write goes through
 * TextLogWriter.WriteTextLog, which serializes access with one lock and swallows any exception, as
 * does WriteToEventlog around its database insert.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Agas_Common.Shares;
using Agas_DbSqlLib;

namespace Agas_Common.Log
{
    /// <summary>Events: one line in TankPumpInventory\Log\EventLog_yyyyMMdd.txt and, when bSaveDb, one row in CHXD EventLog.</summary>
    public static class EventTextLog
    {
        public static void WriteToEventlog(string strTitle, string strDetail, int intCode, string strUser, string strSource, bool bSaveDb)
        {
            try
            {
                long lAydate = GloFunction.getAydate(DateTime.Now);
                TextLogWriter.AppendLog("EventLog", intCode + "|" + strTitle + "|" + strDetail + "|" + strUser + "|" + strSource);
                if (bSaveDb)
                {
                    string strErr = "";
                    // The same AYDate value fills both AYDate and Time; a database failure only
                    // leaves its text in strErr, which is not written anywhere.
                    DbSqlCls.ExecuteNonQuery("CHXD", "INSERT INTO EventLog(EventCodeID, AYDate, Time, Title, Detail) VALUES(@p0, @p1, @p2, @p3, @p4)",
                        ref strErr, intCode, lAydate, lAydate, strTitle, strDetail);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Errors: one line in TankPumpInventory\Log\ErrorLog_yyyyMMdd.txt.</summary>
    public class ErrorTextLog
    {
        public void WriteToErrorLog(string strWhere, string strMessage, string strSource, string strInner)
        {
            TextLogWriter.AppendLog("ErrorLog", strWhere + "|" + strMessage + "|" + strSource + "|" + strInner);
        }
    }

    public class TextLogWriter
    {
        /// <summary>
        /// Static, so all instances and both log classes share one lock within the process.
        /// </summary>
        static readonly object lockLog = new object();
        public static string strPathLog { get { return Path.Combine(Application.StartupPath, "TankPumpInventory", "Log"); } }

        /// <summary>intMode 1 rewrites the file (written to a temporary file, then moved); any other mode appends a line. bTime puts the time in front.</summary>
        public void WriteTextLog(string strText, int intMode, string strFolder, string strFileName, bool bTime)
        {
            try
            {
                string strDir = GloFunction.LocalPath(strFolder);
                string strFile = Path.Combine(strDir, strFileName);
                if (bTime) strText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + strText;
                lock (lockLog)
                {
                    Directory.CreateDirectory(strDir);
                    if (intMode == 1)
                    {
                        // The full text goes to a .tmp file first, so the target is replaced only
                        // after the write succeeded; the old file is deleted because File.Move
                        // fails when the destination exists.
                        File.WriteAllText(strFile + ".tmp", strText);
                        if (File.Exists(strFile)) File.Delete(strFile);
                        File.Move(strFile + ".tmp", strFile);
                    }
                    else
                    {
                        File.AppendAllText(strFile, strText + Environment.NewLine);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void AppendLog(string strName, string strText)
        {
            // Mode 2 appends with a timestamp, and the date in the name starts a new file each
            // day; GloFunction.CheckFileTextLog deletes .txt files there older than 30 days.
            new TextLogWriter().WriteTextLog(strText, 2, strPathLog, strName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt", true);
        }
    }
}
