using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Agas_PumpServiceLib
{
    /// <summary>
    /// One kept connection to a local service that speaks JSON + EOT (0x04): PumpService on 60001, Tankservice on 60002.
    /// A request goes out in one write; the reply is read up to EOT. Any error or timeout closes the connection
    /// (so a late reply is never read as the next one); the next call connects again and sets bNewConnection.
    /// </summary>
    public class SvcLink
    {
        public string Ip;
        public int Port;
        public bool bNewConnection;
        TcpClient client;
        NetworkStream ns;

        public SvcLink(string strIp, int intPort)
        {
            Ip = strIp;
            Port = intPort;
        }

        void Connect()
        {
            if (client != null) return;
            TcpClient tcp = new TcpClient();
            IAsyncResult ar = tcp.BeginConnect(Ip, Port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(2000) || !tcp.Connected)
            {
                tcp.Close();
                throw new IOException("Khong ket noi duoc " + Ip + ":" + Port);
            }
            tcp.EndConnect(ar);
            client = tcp;
            ns = client.GetStream();
            bNewConnection = true;
        }

        /// <summary>Sends one message; bNoReply waits a little after it, so a message that gets no answer and the next one
        /// reach PumpService in separate reads.</summary>
        public void Send(string strMsg, bool bNoReply = false)
        {
            try
            {
                Connect();
                byte[] bData = Encoding.UTF8.GetBytes(strMsg + Agas_Common.Peripherals.EotSck.Eot);
                ns.Write(bData, 0, bData.Length);
                if (bNoReply) System.Threading.Thread.Sleep(300);
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        public string Request(string strMsg, int intTimeOut)
        {
            Send(strMsg);
            try
            {
                ns.ReadTimeout = intTimeOut;
                MemoryStream ms = new MemoryStream();
                int intByte;
                while ((intByte = ns.ReadByte()) != Agas_Common.Peripherals.EotSck.Eot)
                {
                    if (intByte < 0) throw new IOException("Mat ket noi " + Ip + ":" + Port);
                    ms.WriteByte((byte)intByte);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            try
            {
                client?.Close();
            }
            catch (Exception)
            {
            }
            client = null;
            ns = null;
        }
    }
}
