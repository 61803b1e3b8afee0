/*
 * Stand-in for the gateway's (003) outside peers, which this repository does not hold. It records every message it
 * receives as one line in <record file> and answers {"apiname":<the request's>,"statuscode":"00"}; JSON + EOT (0x04)
 * framing unless said otherwise. One mode a process:
 *   pos <port> <record>         the POS service (gateway client -> 127.0.0.1:60003). After each "posconfig" it also
 *                               plays the POS asking the gateway's POS server (the config's agasip:agasport) the five
 *                               PosCode requests, recording each reply as "reply <poscode>: <json>".
 *   tcp <port> <record>         the cloud API of SyncLogSvcCls (any JSON + EOT client).
 *   board <host> <port> <record> the LED price board: connects to the gateway's price sign (port 200), retrying.
 *   http <port> <record>        the mail link (strLinkEmailServer = http://127.0.0.1:<port>/): records each POST body.
 *   stdio <record>              the warning / alarm device on a COM port: reads stdin, answers on stdout; run it
 *                               behind a pty: socat pty,link=COM7,raw,echo=0 EXEC:"mono PeripheralStandIn.exe stdio rec.txt"
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PeripheralStandIn
{
    static class Program
    {
        static string strRecord;

        static void Main(string[] args)
        {
            strRecord = args[args.Length - 1];
            switch (args[0])
            {
                case "pos":
                case "tcp":
                    TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
                    listener.Start();
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client.GetStream(), args[0] == "pos")) { IsBackground = true }.Start();
                    }
                case "board":
                    while (true)
                    {
                        try
                        {
                            using (TcpClient client = new TcpClient(args[1], int.Parse(args[2])))
                            {
                                Serve(client.GetStream(), false);
                            }
                        }
                        catch (Exception) { }
                        Thread.Sleep(1000);
                    }
                case "http":
                    HttpListener http = new HttpListener();
                    http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
                    http.Start();
                    while (true)
                    {
                        HttpListenerContext ctx = http.GetContext();
                        Record(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
                        byte[] bRep = Encoding.UTF8.GetBytes("{\"statuscode\":\"00\"}");
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bRep, 0, bRep.Length);
                        ctx.Response.Close();
                    }
                case "stdio":
                    Serve(new DuplexStream(Console.OpenStandardInput(), Console.OpenStandardOutput()), false);
                    break;
            }
        }

        static void Record(string strLine)
        {
            lock (typeof(Program))
            {
                File.AppendAllText(strRecord, strLine.Replace("\n", " ") + Environment.NewLine);
            }
        }

        static void Serve(Stream stream, bool bPos)
        {
            try
            {
                string strMsg;
                while ((strMsg = Read(stream)) != null)
                {
                    Record(strMsg);
                    Write(stream, "{\"apiname\":\"" + Field(strMsg, "apiname") + "\",\"statuscode\":\"00\"}");
                    if (bPos && Field(strMsg, "apiname") == "posconfig")
                    {
                        string strConfig = strMsg;
                        new Thread(() => AskGateway(strConfig)) { IsBackground = true }.Start();
                    }
                }
            }
            catch (Exception) { }
        }

        static void AskGateway(string strConfig)
        {
            string strPump = Field(strConfig, "listpump").Split('|')[0];
            string[] strReqs = { "{\"poscode\":1}", "{\"poscode\":2,\"posid\":\"POS1\"}", "{\"poscode\":3,\"pumpid\":" + strPump + "}",
                "{\"poscode\":4,\"fromaydate\":0,\"toaydate\":9999999999}", "{\"poscode\":5,\"pumpid\":" + strPump + ",\"fromaydate\":0}" };
            try
            {
                using (TcpClient client = new TcpClient(Field(strConfig, "agasip"), int.Parse(Field(strConfig, "agasport"))))
                {
                    foreach (string strReq in strReqs)
                    {
                        Write(client.GetStream(), strReq);
                        Record("reply " + Field(strReq, "poscode") + ": " + Read(client.GetStream()));
                    }
                }
            }
            catch (Exception ex)
            {
                Record("gateway POS server: " + ex.Message);
            }
        }

        /// <summary>A top-level scalar of a flat JSON text, without quotes ("" when absent).</summary>
        static string Field(string strJson, string strName)
        {
            Match m = Regex.Match(strJson, "\"" + strName + "\"\\s*:\\s*(\"(?<v>[^\"]*)\"|(?<v>[^,}\\]]*))");
            return m.Success ? m.Groups["v"].Value.Trim() : "";
        }

        static string Read(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            int intByte;
            while ((intByte = stream.ReadByte()) >= 0)
            {
                if (intByte == 4) return Encoding.UTF8.GetString(ms.ToArray());
                ms.WriteByte((byte)intByte);
            }
            return null;
        }

        static void Write(Stream stream, string strMsg)
        {
            byte[] bData = Encoding.UTF8.GetBytes(strMsg + (char)4);
            stream.Write(bData, 0, bData.Length);
            stream.Flush();
        }

        class DuplexStream : Stream
        {
            Stream input, output;
            public DuplexStream(Stream i, Stream o) { input = i; output = o; }
            public override int Read(byte[] b, int off, int n) { return input.Read(b, off, n); }
            public override void Write(byte[] b, int off, int n) { output.Write(b, off, n); }
            public override void Flush() { output.Flush(); }
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }
    }
}
