// Plain stand-in for the pump hardware that PumpService's drivers (005) poll. It is no rebuild of any pump:
// it answers the pump link written down at the top of 005_PumpService/src/Drivers/PumpControls.cs
// (STX + address + ':' + S/T/P/M/A/C + data + ETX) for the addresses it is given, keeps each pump's status,
// price, sale and totals, and fuels when told to on its standard input.
// Usage: mono PumpStandIn.exe [serial LINK ADDR[,ADDR...]] [tcp PORT ADDR] ...
//   serial: starts `socat pty,link=LINK,raw,echo=0 pty,link=LINK.pump,raw,echo=0` (LINK is the driver's
//           COM port, e.g. COM3 in the service's folder) and answers every ADDR on LINK.pump;
//   tcp:    listens on PORT for the pump ADDR (ND pumps: one port per pump).
// Standard input, one command a line:
//   lift ADDR LITRES   nozzle up; fuels at 1 L/s up to LITRES, then the nozzle is hung up. In locked mode
//                      (M1) it waits until authorised (A) and stops at the preset amount.
//   quit
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PumpStandIn
{
    class Pump
    {
        public int Address, Status, Mode = 2;
        public long Price, VolumeMl, Amount, TotalMl, TotalAmount, WantMl, Preset;
        public bool Authorised;
    }

    static class Program
    {
        static readonly Dictionary<int, Pump> pumps = new Dictionary<int, Pump>();
        static readonly List<Process> socats = new List<Process>();

        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Quit();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Quit();
            for (int i = 0; i + 2 < args.Length; i += 3)
            {
                List<int> addresses = new List<int>();
                foreach (string a in args[i + 2].Split(',')) addresses.Add(AddPump(int.Parse(a)));
                if (args[i] == "serial") StartSerial(args[i + 1], addresses);
                else if (args[i] == "tcp") StartTcp(int.Parse(args[i + 1]), addresses);
            }
            if (pumps.Count == 0)
            {
                Console.Error.WriteLine("usage: PumpStandIn.exe [serial LINK ADDR[,ADDR...]] [tcp PORT ADDR] ...");
                return 2;
            }
            new Thread(Fuel) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] p = line.Trim().Split(' ');
                if (p[0] == "quit") break;
                if (p[0] == "lift" && p.Length == 3) Lift(int.Parse(p[1]), double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
                else if (p[0].Length > 0) Console.WriteLine("? lift ADDR LITRES | quit");
            }
            Quit();
            return 0;
        }

        static int AddPump(int address)
        {
            pumps[address] = new Pump { Address = address };
            return address;
        }

        static void Quit()
        {
            lock (socats)
            {
                foreach (Process p in socats) try { Process.Start("kill", p.Id.ToString()).WaitForExit(); } catch (Exception) { }
                socats.Clear();
            }
        }

        static void StartSerial(string link, List<int> addresses)
        {
            link = Path.GetFullPath(link);
            File.Delete(link);
            File.Delete(link + ".pump");
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + link + ",raw,echo=0 pty,link=" + link + ".pump,raw,echo=0") { UseShellExecute = false });
            lock (socats) socats.Add(socat);
            for (int n = 0; n < 50 && !File.Exists(link + ".pump"); n++) Thread.Sleep(100);
            Stream input = new FileStream(link + ".pump", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1), output = new FileStream(link + ".pump", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(() => Serve(input, output, addresses)) { IsBackground = true }.Start();
            Console.WriteLine("serial " + link + " " + string.Join(",", addresses));
        }

        static void StartTcp(int port, List<int> addresses)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    NetworkStream stream = client.GetStream();
                    new Thread(() => { Serve(stream, stream, addresses); client.Close(); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("tcp " + port + " " + string.Join(",", addresses));
        }

        /// <summary>Reads frames STX + address ':' command ETX and writes each answer.</summary>
        static void Serve(Stream input, Stream output, List<int> addresses)
        {
            StringBuilder frame = new StringBuilder();
            byte[] b = new byte[256];
            try
            {
                int k;
                while ((k = input.Read(b, 0, b.Length)) > 0)
                {
                    foreach (char c in Encoding.ASCII.GetString(b, 0, k))
                    {
                        if (c == '\x02') frame.Clear();
                        else if (c != '\x03') frame.Append(c);
                        else
                        {
                            string text = frame.ToString();
                            frame.Clear();
                            int colon = text.IndexOf(':');
                            if (colon < 1 || text.Length == colon + 1 || !int.TryParse(text.Substring(0, colon), out int address) || !addresses.Contains(address)) continue;
                            string reply;
                            lock (pumps) reply = Answer(pumps[address], text[colon + 1], text.Substring(colon + 2));
                            byte[] bytes = Encoding.ASCII.GetBytes("\x02" + address + ":" + reply + "\x03");
                            output.Write(bytes, 0, bytes.Length);
                            output.Flush();
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        static string Answer(Pump pump, char command, string data)
        {
            string[] v = data.Split(';');
            switch (command)
            {
                case 'S': return "S" + pump.Status + ";" + pump.VolumeMl + ";" + pump.Amount + ";" + pump.Price;
                case 'T': return "T" + pump.TotalMl + ";" + pump.TotalAmount;
                case 'P':
                    if (pump.Status == 3) return "P1";
                    pump.Price = long.Parse(data);
                    return "P0";
                case 'M':
                    if (pump.Status == 3) return "M1";
                    pump.Mode = int.Parse(data);
                    pump.Authorised = false;
                    pump.Preset = 0;
                    if (pump.Status == 1 && pump.Mode == 2) pump.Status = 3;
                    return "M0";
                case 'A':
                    if (pump.Status == 3 || pump.Mode != 1) return "A1";
                    pump.Preset = long.Parse(v[0]);
                    pump.Price = long.Parse(v[1]);
                    pump.Authorised = true;
                    if (pump.Status == 1) pump.Status = 3;
                    return "A0";
                case 'C':
                    if (pump.Status == 3) HangUp(pump);
                    pump.Status = 0;
                    pump.Authorised = false;
                    pump.Preset = 0;
                    return "C0";
            }
            return command + "9";
        }

        static void Lift(int address, double litres)
        {
            lock (pumps)
            {
                Pump pump;
                if (!pumps.TryGetValue(address, out pump) || pump.Status != 0)
                {
                    Console.WriteLine("pump " + address + " not idle");
                    return;
                }
                pump.VolumeMl = 0;
                pump.Amount = 0;
                pump.WantMl = (long)(litres * 1000);
                pump.Status = pump.Mode == 2 || pump.Authorised ? 3 : 1;
                Console.WriteLine("pump " + address + (pump.Status == 3 ? " fueling" : " waiting"));
            }
        }

        /// <summary>Every 100 ms each fueling pump delivers 100 ml.</summary>
        static void Fuel()
        {
            while (true)
            {
                Thread.Sleep(100);
                lock (pumps)
                {
                    foreach (Pump pump in pumps.Values)
                    {
                        if (pump.Status != 3) continue;
                        pump.VolumeMl = Math.Min(pump.VolumeMl + 100, pump.WantMl);
                        pump.Amount = pump.VolumeMl * pump.Price / 1000;
                        if (pump.Preset > 0 && pump.Amount >= pump.Preset && pump.Price > 0)
                        {
                            pump.Amount = pump.Preset;
                            pump.VolumeMl = pump.Preset * 1000 / pump.Price;
                            HangUp(pump);
                        }
                        else if (pump.VolumeMl >= pump.WantMl) HangUp(pump);
                    }
                }
            }
        }

        static void HangUp(Pump pump)
        {
            pump.Status = 0;
            pump.TotalMl += pump.VolumeMl;
            pump.TotalAmount += pump.Amount;
            pump.Authorised = false;
            pump.Preset = 0;
            Console.WriteLine("pump " + pump.Address + " sale " + pump.VolumeMl + " ml " + pump.Amount);
        }
    }
}
