/*
 * Static helpers that append one line to LogFile.txt in the application base directory, opening
 * and closing the file on each call. One overload writes an exception's Source and Message, and
 * the other writes a plain message. Each line starts with the current time in the culture's short
 * date and time pattern.
 */
using System;
using System.IO;

namespace Tankservice
{
    public class Utilities
    {
        /// <summary>
        /// Appends to LogFile.txt in the base directory. Failures are swallowed, and the writer is
        /// closed all the same.
        /// </summary>
        public static void WriteLogError(Exception ex)
        {
            StreamWriter swLog = null;
            try
            {
                swLog = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\LogFile.txt", true);
                swLog.WriteLine(DateTime.Now.ToString("g") + ": " + ex.Source + "; " + ex.Message);
                swLog.Flush();
                swLog.Close();
            }
            catch
            {
                try { if (swLog != null) swLog.Close(); } catch { }
            }
        }

        /// <summary>
        /// Same as the exception overload, with the text written as given.
        /// </summary>
        public static void WriteLogError(string message)
        {
            StreamWriter swLog = null;
            try
            {
                swLog = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\LogFile.txt", true);
                swLog.WriteLine(DateTime.Now.ToString("g") + ": " + message);
                swLog.Flush();
                swLog.Close();
            }
            catch
            {
                try { if (swLog != null) swLog.Close(); } catch { }
            }
        }
    }
}
