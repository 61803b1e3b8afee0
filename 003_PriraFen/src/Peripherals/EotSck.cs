using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Agas_Common.Log;
using Agas_DbSqlLib;

namespace Agas_Common.Peripherals
{
    /// <summary>
    /// Listening side of the peripheral links (the client side is Agas_PumpServiceLib.SvcLink), framed as the pump
    /// and tank services speak: one JSON object per message, UTF-8, ended by EOT (0x04), the answer on the same socket.
    /// </summary>
    public static class EotSck
    {
        public const char Eot = (char)4;
        static ErrorTextLog errorTextLog = new ErrorTextLog();

        public static void Write(Stream stream, string strMsg)
        {
            byte[] bData = Encoding.UTF8.GetBytes(strMsg + Eot);
            stream.Write(bData, 0, bData.Length);
        }

        /// <summary>Reads up to EOT; null when the peer closed first.</summary>
        public static string Read(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            int intByte;
            while ((intByte = stream.ReadByte()) >= 0)
            {
                if (intByte == Eot)
                {
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
                ms.WriteByte((byte)intByte);
            }
            return null;
        }

        /// <summary>
        /// Listens on every interface at intPort; each connection gets its own thread running fnSession
        /// on the connection's stream. Throws when the port cannot be opened.
        /// </summary>
        public static TcpListener Listen(int intPort, string strWhere, Action<Stream> fnSession)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, intPort);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Thread session = new Thread(() =>
                        {
                            try
                            {
                                using (client)
                                {
                                    fnSession(client.GetStream());
                                }
                            }
                            catch (Exception ex)
                            {
                                LogError(strWhere + ".Session", ex);
                            }
                        });
                        session.IsBackground = true;
                        session.Start();
                    }
                    catch (Exception ex)
                    {
                        LogError(strWhere + ".Accept", ex);
                        Thread.Sleep(1000);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        /// <summary>Error log line; not for the abort that ends the threads when the service stops.</summary>
        static void LogError(string strWhere, Exception ex)
        {
            if (!(ex is ThreadAbortException))
            {
                errorTextLog.WriteToErrorLog(strWhere, ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        /// <summary>True when the reply is JSON with statuscode "00".</summary>
        public static bool StatusOk(string strRep)
        {
            try
            {
                return strRep != null && (string)JObject.Parse(strRep)["statuscode"] == "00";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Writes one exchanged message to the component's text log when its HaveLog flag is set.</summary>
        public static void TcpLog(bool bHaveLog, string strName, string strText)
        {
            if (bHaveLog)
            {
                TextLogWriter.AppendLog(strName, strText);
            }
        }

        /// <summary>Rows of a parameterised SELECT (@p0, @p1, ...) on the schema's connection; throws on a database error.</summary>
        public static DataTable Query(string strSchema, string strSql, params object[] para)
        {
            string strErr = "";
            DataTable dt = DbSqlCls.ExecuteReader(strSchema, strSql, ref strErr, para);
            if (dt == null)
            {
                throw new Exception(strErr);
            }
            return dt;
        }

        /// <summary>
        /// Runs fnRound on a background thread now and then every fnInterval() ms. A failing round is logged once,
        /// not again until a round has gone through (a lost peer does not fill the error log).
        /// </summary>
        public static Thread Every(string strWhere, Func<int> fnInterval, Action fnRound)
        {
            Thread thread = new Thread(() =>
            {
                bool bError = false;
                while (true)
                {
                    try
                    {
                        fnRound();
                        bError = false;
                    }
                    catch (Exception ex)
                    {
                        if (!bError)
                        {
                            LogError(strWhere, ex);
                        }
                        bError = true;
                    }
                    Thread.Sleep(fnInterval());
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>Request / reply loop of a listening session, until the peer closes; a null answer is not sent.</summary>
        public static void Serve(Stream stream, Func<string, string> fnAnswer)
        {
            string strReq;
            while ((strReq = Read(stream)) != null)
            {
                string strRep = fnAnswer(strReq);
                if (strRep != null)
                {
                    Write(stream, strRep);
                }
            }
        }
    }
}
