/*
 * Appends timestamped lines to AppLog.txt in a Log folder beside the entry assembly, with the path
 * fixed when an instance is created. WriteEventlog and WriteErrorlog create the folder if needed
 * and skip a line identical to the last one that instance wrote. WriteToEventLog writes only into
 * a folder that already exists and never skips a line. Every write error is swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace Tankservice
{
    public class TextLog
    {
        private string fileName;
        private string filePath;
        /// <summary>
        /// Built by removing "Tankservice.exe" from the entry assembly's path. As a field
        /// initializer, it runs before the constructor's try.
        /// </summary>
        private string moduleDir = Assembly.GetEntryAssembly().Location.Replace("Tankservice.exe", "") + "\\Log";
        private string previouslog;
        private string previouserrorlog;
        public TextLog()
        {
            try
            {
                fileName = moduleDir + "\\AppLog.txt";
                filePath = moduleDir;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Opens the file for each line and closes it again; the directory is not created here.
        /// </summary>
        public void WriteToEventLog(string Description, string NumberError)
        {
            try
            {
                if (Directory.Exists(filePath))
                {
                    FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ";Log:" + NumberError + " " + Description + ";");
                    sw.Close();
                    fs.Close();
                }
            }
            catch
            {
            }
        }
        public void WriteEventlog(string Description, string Comment)
        {
            try
            {
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                if (Directory.Exists(filePath))
                {
                    // Only a consecutive repeat is skipped, and the check compares the joined
                    // text, so "ab"+"c" and "a"+"bc" count as the same. The stored value changes
                    // before the write, so a failed write still suppresses the next identical
                    // call.
                    if (previouslog != (Description + Comment))
                    {
                        previouslog = (Description + Comment);
                        // FileShare.ReadWrite lets other handles on the file stay open while this
                        // one appends.
                        using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            StreamWriter sw = new StreamWriter(fs);
                            sw.WriteLine(System.DateTime.Now.ToString("dd/MM/yyyy,HH:mm:ss") + " EventLog: \"" + Description + "\",\"" + Comment + "\";");
                            sw.Close();
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        public void WriteErrorlog(String Subroutine, String Description, String Source, String Comment)
        {
            try
            {
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                if (Directory.Exists(filePath))
                {
                    // Uses the same repeat check as WriteEventlog, over all four parts; each
                    // TextLog instance keeps its own last value.
                    if (previouserrorlog != (Subroutine + Description + Source + Comment))
                    {
                        previouserrorlog = (Subroutine + Description + Source + Comment);
                        using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            StreamWriter sw = new StreamWriter(fs);
                            sw.WriteLine(System.DateTime.Now.ToString("dd/MM/yyyy,HH:mm:ss") + " ErrorLog: \"" + Subroutine + "\",\"" + Description + "\",\"" + Source + "\",\"" + Comment + "\";");
                            sw.Close();
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
