using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PumpService.Tests
{
    /// <summary>
    /// PumpService.exe under mono-service in a folder of its own (API on 60001), with stubs/PumpStandIn behind
    /// its driver. As the gateway does it: config and prices go in through the API, then the service restarts
    /// with updatedprogress.txt "7", restores them and creates the driver. Needs mono-service, gcc and socat.
    /// </summary>
    public abstract class PumpRig : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pumptest" + Guid.NewGuid().ToString("N"));
        public string ConfigReply, PriceReply;
        public DateTime StartedAt;
        int starts;
        Process standIn;
        readonly StringBuilder standInOutput = new StringBuilder();
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        protected PumpRig(string connect, string pumpAddresses, string standInArgs)
        {
            Assert.False(Connects(), "port 60001 is already in use");
            try { Start(connect, pumpAddresses, standInArgs); }
            catch (Exception ex)
            {
                string logs = Directory.Exists(Path.Combine(Dir, "Log")) ? string.Concat(Directory.GetFiles(Path.Combine(Dir, "Log")).Select(File.ReadAllText)) : "";
                Dispose();
                throw new Exception(ex.Message + "; service logs: " + logs, ex);
            }
        }

        void Start(string connect, string pumpAddresses, string standInArgs)
        {
            Directory.CreateDirectory(Dir);
            foreach (string f in new[] { "PumpService.exe", "Newtonsoft.Json.dll" }) File.Copy(Path.Combine(Bin, f), Path.Combine(Dir, f));
            File.Copy("/usr/lib/mono/4.5/mono-service.exe", Path.Combine(Dir, "mono-service.exe"));
            StartService();
            string[] a = pumpAddresses.Split(',');
            ConfigReply = (string)Call("{'apiname':'pumpconfig','totalpump':'2','pumpcomport':'3','pumpconnect':'" + connect + "','listpump':'101;102','data':[" +
                "{'pumpid':'101','pumpaddress':'" + a[0] + "','subnozzle':'" + a[1] + "'},{'pumpid':'102','pumpaddress':'" + a[2] + "','subnozzle':'" + a[3] + "'}]}")["statuscode"];
            PriceReply = (string)Call("{'apiname':'pumpprice','data':[{'pumpid':'101','pumpprice':'20000'},{'pumpid':'102','pumpprice':'21000'}]}")["statuscode"];
            StopService();
            File.WriteAllText(Path.Combine(Dir, "updatedprogress.txt"), "7");
            standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(Bin, "PumpStandIn.exe") + " " + standInArgs)
            { UseShellExecute = false, WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true });
            standIn.OutputDataReceived += (s, e) => { lock (standInOutput) standInOutput.AppendLine(e.Data); };
            standIn.BeginOutputReadLine();
            Restart();
        }

        /// <summary>Stops and starts the service; by default until both pumps answer (which acknowledges a pending sale log).</summary>
        public void Restart(bool waitForPumps = true)
        {
            StopService();
            StartService();
            if (waitForPumps) WaitUntil(() => (int)Status("101")["commstatus"] == 2 && (int)Status("102")["commstatus"] == 2, 40);
        }

        void StartService()
        {
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", "-c \"exec mono mono-service.exe -l:svc.lock -d:" + Dir + " PumpService.exe >svc.out 2>&1 </dev/null\"")
            { UseShellExecute = false, WorkingDirectory = Dir };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LD_PRELOAD"] = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/PtyShim/libptyshim.so"));
            File.Delete(Path.Combine(Dir, "svc.lock"));
            Process.Start(start).Dispose();
            starts++;
            // The port opens before the start has restored the config and the sale log: wait for its end.
            WaitUntil(() => Directory.GetFiles(Path.Combine(Dir, "Log"), "EventLog_*").Sum(f => File.ReadAllText(f).Split(new[] { "On Start PumpService" }, StringSplitOptions.None).Length - 1) == starts, 20);
            StartedAt = DateTime.Now;
        }

        void StopService()
        {
            string lockFile = Path.Combine(Dir, "svc.lock");
            if (!File.Exists(lockFile)) return;
            string pid = File.ReadAllText(lockFile).Trim();
            Process.Start("kill", pid).WaitForExit();
            try { WaitUntil(() => !Directory.Exists("/proc/" + pid), 10); }
            catch (Exception) { Process.Start("kill", "-9 " + pid).WaitForExit(); }
            File.Delete(lockFile);
        }

        static bool Connects()
        {
            try { using (new TcpClient("127.0.0.1", 60001)) return true; }
            catch (SocketException) { return false; }
        }

        public static void WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Try(condition))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        static bool Try(Func<bool> condition)
        {
            try { return condition(); }
            catch (Exception) { return false; }
        }

        /// <summary>The text of the last reply, as sent (Json.NET also reads some invalid JSON).</summary>
        public static string LastReply;

        /// <summary>One request through the service's listener; its reply, or null when none comes within waitMs.</summary>
        public static JObject Call(string json, int waitMs = 12000)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 60001))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes(JObject.Parse(json).ToString(Newtonsoft.Json.Formatting.None) + "\x04");
                stream.Write(request, 0, request.Length);
                stream.ReadTimeout = waitMs;
                string reply = "";
                byte[] buffer = new byte[4096];
                try
                {
                    while (!reply.EndsWith("\x04"))
                    {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n == 0) break;
                        reply += Encoding.UTF8.GetString(buffer, 0, n);
                    }
                }
                catch (IOException)
                {
                }
                LastReply = reply;
                return reply.Length == 0 ? null : JObject.Parse(reply.TrimEnd('\x04'));
            }
        }

        /// <summary>The unitlog acknowledgement, which gets no reply.</summary>
        public static void Ack()
        {
            Assert.Null(Call("{'apiname':'unitlog','statuscode':'00'}", 500));
        }

        /// <summary>requeststatus for one pump; a pending sale log that comes back instead is acknowledged first.</summary>
        public static JToken Status(string pumpId)
        {
            while (true)
            {
                JObject reply = Call("{'apiname':'requeststatus','data':[{'pumpid':'" + pumpId + "'}]}");
                if ((string)reply["apiname"] == "requeststatus") return reply["data"][0];
                Ack();
            }
        }

        public void Lift(int address, string litres)
        {
            standIn.StandardInput.WriteLine("lift " + address + " " + litres);
        }

        /// <summary>Waits until the stand-in has hung up after a fill, and the driver has seen it.</summary>
        public void WaitForSale(int address)
        {
            WaitUntil(() => { lock (standInOutput) return standInOutput.ToString().Contains("pump " + address + " sale"); }, 30);
            lock (standInOutput) standInOutput.Clear();
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            StopService();
            if (standIn != null)
            {
                standIn.StandardInput.WriteLine("quit");
                if (!standIn.WaitForExit(5000)) standIn.Kill();
            }
            Directory.Delete(Dir, true);
        }
    }

    public class TatsunoRig : PumpRig
    {
        public TatsunoRig() : base("1", "1,1,2,1", "serial COM3 64,65") { }
    }

    public class LRig : PumpRig
    {
        public LRig() : base("4", "1,1,2,1", "serial COM3 1,2") { }
    }

    /// <summary>ND ports stay below 32768: pumpconfig reads subnozzle, which is also the port, as an Int16.</summary>
    public class NDRig : PumpRig
    {
        public NDRig() : base("5", "127.0.0.1,31001,127.0.0.1,31002", "tcp 31001 31001 tcp 31002 31002") { }
    }
}
