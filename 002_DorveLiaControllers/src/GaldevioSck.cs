/*
 * Talks to the gateway over TCP: SendMessage frames one request, waits for the EOT-terminated
 * reply and returns it as text, and ProcessDataRcv splits off the status. FnCmd wraps both for
 * fixed function codes, reading address, port, timeouts and key from the application settings on
 * each call, and reports any failure by setting its error output to "-999".
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Galdevio_Sck
{
    // Group of a request to the gateway API (ApiInOutCls of 003).
    public enum CMD { ExecuteReader = 1, ReadLiveData = 2, ReadLiveTank = 3 }

    public enum EGroupCommand { Excute = 1 }

    /// <summary>
    /// Client of the gateway API. Request: group^^authKey^^function^^payload + EOT; reply: status^^data + EOT,
    /// status "00" on success, else a gateway error code with the error text as data.
    /// </summary>
    public static class GaldevioSck
    {
        /// <summary>
        /// Ends both request and reply; the reply loop stops at the first byte with this value.
        /// </summary>
        const char Eot = (char)0x04;

        public static string SendMessage(CMD cmd, string ip, int port, string message, string authKey,
            int waitSeconds, int readSeconds, bool bUnicode, out string msgErr)
        {
            msgErr = "";
            return SendMessage((int)cmd, ip, port, message, authKey, waitSeconds, readSeconds, bUnicode, ref msgErr);
        }

        // bUnicode: the reply carries names and is read as UTF-8, else as ASCII. A socket error returns ""
        // and puts its text into msgErr.
        public static string SendMessage(int cmd, string ip, int port, string message, string authKey,
            int waitSeconds, int readSeconds, bool bUnicode, ref string msgErr)
        {
            msgErr = "";
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(ip, port, null, null);
                    // Waits at least one second even when waitSeconds is 0 or negative, as it is
                    // when a setting is missing; a timeout is thrown into the catch below, giving
                    // "" with the timeout text in msgErr.
                    if (!ar.AsyncWaitHandle.WaitOne(Math.Max(1, waitSeconds) * 1000))
                        throw new TimeoutException("Connect timeout " + ip + ":" + port);
                    client.EndConnect(ar);
                    NetworkStream ns = client.GetStream();
                    ns.ReadTimeout = Math.Max(1, readSeconds) * 1000;
                    // The request is always UTF-8 whatever bUnicode says; e.g. cmd 1, key K and
                    // message "61^^a|b|c" become "1^^K^^61^^a|b|c" followed by EOT.
                    byte[] bRequest = Encoding.UTF8.GetBytes(cmd + "^^" + authKey + "^^" + message + Eot);
                    ns.Write(bRequest, 0, bRequest.Length);
                    MemoryStream ms = new MemoryStream();
                    int b;
                    // Reads until EOT or until the server closes the stream (ReadByte returns -1),
                    // so a reply cut off without EOT is still returned as far as it came; a stall
                    // longer than ReadTimeout throws and is caught.
                    while ((b = ns.ReadByte()) >= 0 && b != Eot)
                        ms.WriteByte((byte)b);
                    return (bUnicode ? Encoding.UTF8 : Encoding.ASCII).GetString(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                msgErr = ex.Message;
                return "";
            }
        }

        // isErr = "" and the data for status 00; isErr = "-999" and the error text otherwise.
        public static string ProcessDataRcv(string received, out string isErr)
        {
            isErr = "";
            // Only the first "^^" separates status from data, so the data may itself contain "^^";
            // e.g. "00^^a^^b" gives "a^^b" with isErr "".
            int i = string.IsNullOrEmpty(received) ? -1 : received.IndexOf("^^", StringComparison.Ordinal);
            if (i < 0)
            {
                isErr = "-999";
                return string.IsNullOrEmpty(received) ? "No reply from the gateway" : received;
            }
            if (received.Substring(0, i) != "00")
                isErr = "-999";
            return received.Substring(i + 2);
        }

        public static string[] strSplit(string text, string[] separators)
        {
            // Keeps empty entries so each field stays at its position.
            return text.Split(separators, StringSplitOptions.None);
        }
    }

    /// <summary>
    /// Gateway functions the web calls without an address: reads the Galdevio* settings itself.
    /// </summary>
    public static class FnCmd
    {
        const string strDatabaseName = "GasStation";

        static string Send(string strMessage, out string exMsg)
        {
            // Settings are read on every call; a missing or non-numeric value becomes 0, which
            // SendMessage raises to one second for the two timeouts.
            int.TryParse(ConfigurationManager.AppSettings["GaldevioPort"], out int intPort);
            int.TryParse(ConfigurationManager.AppSettings["WaitSeconds"], out int intWait);
            int.TryParse(ConfigurationManager.AppSettings["ReadSeconds"], out int intRead);
            string strSckErr = "";
            string strRcv = GaldevioSck.SendMessage((int)EGroupCommand.Excute, ConfigurationManager.AppSettings["GaldevioIp"], intPort,
                strMessage, ConfigurationManager.AppSettings["AuthKey"], intWait, intRead, true, ref strSckErr);
            // A socket failure is reported in the same shape as a gateway error, "-999" plus the
            // text, so callers test one value.
            if (strSckErr != "")
            {
                exMsg = "-999";
                return strSckErr;
            }
            return GaldevioSck.ProcessDataRcv(strRcv, out exMsg);
        }

        public static string FnReadTankLog(string startAyDate, string endAyDate, string tankId, out string msgErr)
        {
            return Send("61^^" + startAyDate + "|" + endAyDate + "|" + tankId, out msgErr);
        }

        /// <summary>
        /// The incoming exMsg is ignored: Send assigns it through out.
        /// </summary>
        public static string FnReadCalBarem(string tankId, ref string exMsg)
        {
            return Send("62^^" + tankId, out exMsg);
        }

        public static string FnCmd59(string sql, string schema, ref string exMsg)
        {
            return Send("59^^" + strDatabaseName + "|" + sql + "|" + schema, out exMsg);
        }
    }
}

namespace Galdevio_Plugin.Enum
{
    /// <summary>
    /// Same value as the function code FnCmd59 writes as the literal "59".
    /// </summary>
    public enum EnumExcute { GetQuery = 59 }
}
