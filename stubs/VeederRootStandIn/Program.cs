// Plain stand-in for the Veeder-Root tank gauge console that Tankservice (007) polls. It is no rebuild of
// the console: it answers only the two requests Tankservice sends, i201 (tank inventory, 89 chars) and
// iA18 (probe data, 362 chars), laid out exactly as TankVeederRoot / TankVeederRootTcp decode them
// (tank number at 17; height, water, temperature as IEEE-754 hex floats at 50/58/66; serial at 23;
// six probe temperatures from 103), for the tanks whose values it is given. Fields nothing reads are zeros.
// Unknown tanks and other requests get no answer, so the service times them out.
// Each reply goes out after the time it takes at 9600 baud (about 1 ms a character), as on the console's serial port.
// Usage: mono VeederRootStandIn.exe [--port 10001] [--pty PATH] TANK...
//   TANK = number,level,water,temperature[,serial[,t1,t2,t3,t4,t5,t6]]   e.g. 1,1500,20,25.5,SN0001
//   --port 0 turns TCP off; --pty PATH answers on a pty too (one end of a socat pty pair).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VeederRootStandIn
{
    class Tank
    {
        public float Level, Water, Temperature;
        public string Serial;
        public float[] Probes;
    }

    static class Program
    {
        static readonly Dictionary<int, Tank> tanks = new Dictionary<int, Tank>();
        const char SOH = (char)1, ETX = (char)3;

        static int Main(string[] args)
        {
            int port = 10001;
            string pty = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--pty") pty = args[++i];
                else AddTank(args[i]);
            }
            if (tanks.Count == 0)
            {
                Console.Error.WriteLine("usage: VeederRootStandIn.exe [--port 10001] [--pty PATH] number,level,water,temperature[,serial[,t1..t6]] ...");
                return 2;
            }
            if (pty != null)
            {
                Stream input = new FileStream(pty, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), output = new FileStream(pty, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                new Thread(() => Serve(input, output)) { IsBackground = true }.Start();
                Console.WriteLine("pty " + pty);
            }
            if (port > 0)
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Console.WriteLine("tcp " + port);
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    NetworkStream stream = client.GetStream();
                    new Thread(() => { Serve(stream, stream); client.Close(); }) { IsBackground = true }.Start();
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void AddTank(string spec)
        {
            string[] p = spec.Split(',');
            Func<int, float> f = i => float.Parse(p[i], CultureInfo.InvariantCulture);
            Tank tank = new Tank { Level = f(1), Water = f(2), Temperature = f(3), Serial = p.Length > 4 ? p[4] : "SN" + p[0].PadLeft(4, '0') };
            tank.Probes = Enumerable.Range(0, 6).Select(i => p.Length > 5 + i ? f(5 + i) : tank.Temperature).ToArray();
            tanks[int.Parse(p[0])] = tank;
        }

        /// <summary>Reads 7-char requests (SOH + command + two-digit tank) and writes each reply.</summary>
        static void Serve(Stream input, Stream output)
        {
            StringBuilder request = new StringBuilder();
            byte[] b = new byte[256];
            try
            {
                int k;
                while ((k = input.Read(b, 0, b.Length)) > 0)
                {
                    foreach (char c in Encoding.ASCII.GetString(b, 0, k))
                    {
                        if (c == SOH) request.Clear();
                        request.Append(c);
                        if (request.Length != 7 || request[0] != SOH) continue;
                        string reply = Reply(request.ToString(1, 4), request.ToString(5, 2));
                        request.Clear();
                        if (reply == null) continue;
                        Thread.Sleep(reply.Length * 10000 / 9600);
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush();
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        static string Reply(string command, string number)
        {
            Tank tank;
            if (!int.TryParse(number, out int n) || !tanks.TryGetValue(n, out tank)) return null;
            string head = SOH + command + number + DateTime.Now.ToString("yyMMddHHmm") + n.ToString("00");
            string body;
            if (command == "i201")
                body = head + "1" + "0000" + "07" + Hex(0) + Hex(0) + Hex(0) + Hex(tank.Level) + Hex(tank.Water) + Hex(tank.Temperature) + Hex(0);
            else if (command == "iA18")
                body = head + "0000" + (tank.Serial + "000000").Substring(0, 6) + new string('0', 74)
                    + string.Concat(tank.Probes.Select(Hex)) + new string('0', 204);
            else
                return null;
            body += "&&";
            int sum = body.Sum(c => (int)c);
            return body + ((-sum) & 0xFFFF).ToString("X4") + ETX;
        }

        static string Hex(float value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0).ToString("X8");
        }
    }
}
