using System;
using System.IO;
using Agas_Common.Log;

namespace Agas_Common.Shares
{
    public static class GloFunction
    {
        /// <summary>The code's own seconds count (same formula as PumpService's TcpIp.getAydate and the AYDate columns).</summary>
        public static long getAydate(DateTime dt)
        {
            return (long)(dt.Year - 1976) * 13 * 32 * 86400 + (long)dt.Month * 32 * 86400 + (long)dt.Day * 86400 + dt.Hour * 3600 + dt.Minute * 60 + dt.Second;
        }

        /// <summary>The code writes paths with '\'; this gives the same path for the machine it runs on.</summary>
        public static string LocalPath(string strPath)
        {
            return strPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>The file's text, "" when it is missing or unreadable.</summary>
        public static string ReadTextFile(string strPath)
        {
            try
            {
                string strFile = LocalPath(strPath);
                return File.Exists(strFile) ? File.ReadAllText(strFile).Trim() : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static void WriteTextFile(string strPath, string strText)
        {
            string strFile = LocalPath(strPath);
            Directory.CreateDirectory(Path.GetDirectoryName(strFile));
            File.WriteAllText(strFile, strText);
        }

        /// <summary>Removes text logs older than 30 days.</summary>
        public static void CheckFileTextLog()
        {
            try
            {
                if (!Directory.Exists(TextLogWriter.strPathLog)) return;
                foreach (string strFile in Directory.GetFiles(TextLogWriter.strPathLog, "*.txt"))
                {
                    if (File.GetLastWriteTime(strFile) < DateTime.Now.AddDays(-30)) File.Delete(strFile);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
