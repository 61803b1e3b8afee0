/*
 * Runs the tank service as its own mono process in a fresh temp folder and gives tests helpers to
 * start and stop it, start the gauge program, make pty pairs, and exchange EOT-terminated JSON
 * with port 60002. Every process goes through Run, which records it so Dispose can kill whatever
 * is still running; the service's own id comes from the lock file mono-service writes. Waiting is
 * done by polling: WaitFor re-checks a condition every 250 ms until a timeout, and WaitForPort
 * uses it to wait for a port to open or close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tankservice.Tests
{
    /// <summary>
    /// Lays out Tankservice.exe with a copy of mono-service.exe in a fresh folder and starts it there as its start command
    /// does; starts the Veeder-Root stand-in and socat pty pairs; talks to the service's API on 60002; kills all on Dispose.
    /// </summary>
    public sealed class TankRig : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder, e.g.
        /// root/tests/Tankservice.Tests/bin/Debug/net48/ gives root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "tankrig-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> processes = new List<Process>();
        Process service;

        public TankRig()
        {
            Directory.CreateDirectory(Dir);
            foreach (string file in new[] { "Tankservice.exe", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(Root, "007_Tankservice/bin", Configuration, "net48", file), Path.Combine(Dir, file));
            File.Copy(Path.Combine(Root, "007_Tankservice/App.config"), Path.Combine(Dir, "Tankservice.exe.config"));
            File.Copy("/usr/lib/mono/4.5/mono-service.exe", Path.Combine(Dir, "mono-service.exe"));
            // Waits up to 20 seconds for 60002 to be closed, so a service left by an earlier rig
            // is gone before this one starts.
            WaitForPort(60002, false);
        }

        public string Config { get { return File.ReadAllText(Path.Combine(Dir, "Tankservice.exe.config")); } }

        public void StartService()
        {
            // The old lock is removed so StopService reads this run's process id and not a stale
            // one.
            File.Delete(Path.Combine(Dir, "ts.lock"));
            service = Run("mono", Dir + "/mono-service.exe -l:" + Dir + "/ts.lock -d:" + Dir + " Tankservice.exe");
            WaitForPort(60002, true);
        }

        public void StopService()
        {
            // The default kill signal goes to the id in the lock file; if the mono process has not
            // exited within 10 seconds it is killed outright.
            Run("kill", File.ReadAllText(Path.Combine(Dir, "ts.lock")).Trim()).WaitForExit();
            if (!service.WaitForExit(10000)) service.Kill();
            WaitForPort(60002, false);
        }

        /// <summary>Starts the stand-in with the given arguments (tanks as number,level,water,temperature[,serial]).</summary>
        public void StartGauge(string args)
        {
            Run("mono", Path.Combine(Root, "stubs/VeederRootStandIn/bin", Configuration, "net48/VeederRootStandIn.exe") + " " + args);
            // With "--port 0" the gauge opens no TCP port, so there is nothing to wait for.
            if (!args.Contains("--port 0")) WaitForPort(10001, true);
        }

        /// <summary>A socat pty pair: Dir/name for the service, Dir/name.gauge for the stand-in.</summary>
        public string PtyPair(string name)
        {
            string link = Path.Combine(Dir, name);
            Run("socat", "pty,link=" + link + ",raw,echo=0 pty,link=" + link + ".gauge,raw,echo=0");
            // socat creates the links asynchronously, so both are awaited for up to 5 seconds.
            WaitFor(() => File.Exists(link + ".gauge") && File.Exists(link), 5000);
            return link + ".gauge";
        }

        /// <summary>Sends request (in two writes half a second apart when split > 0) and returns the reply.</summary>
        public static JObject Send(string request, int split = 0)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 60002))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 5000;
                byte[] bytes = Encoding.ASCII.GetBytes(request + "\x04");
                // With split 20 the first 20 bytes go out, then the rest after 500 ms, so the
                // service gets the request in two reads; with split 0 the first write is empty.
                stream.Write(bytes, 0, split);
                Thread.Sleep(split > 0 ? 500 : 0);
                stream.Write(bytes, split, bytes.Length - split);
                StringBuilder reply = new StringBuilder();
                byte[] b = new byte[4096];
                // Reads until the text ends in EOT or the server closes the connection; a read
                // that waits more than 5 seconds throws instead.
                while (reply.Length == 0 || reply[reply.Length - 1] != '\x04')
                {
                    int k = stream.Read(b, 0, b.Length);
                    if (k == 0) break;
                    reply.Append(Encoding.ASCII.GetString(b, 0, k));
                }
                return JObject.Parse(reply.ToString().TrimEnd('\x04'));
            }
        }

        public static string Status(string request)
        {
            return (string)Send(request)["statuscode"];
        }

        /// <summary>Asks tankstatus for count tanks until check passes (the gauge is polled once a second).</summary>
        public static JArray WaitForTanks(int count, Func<JArray, bool> check)
        {
            // One empty object per tank, e.g. count 2 gives "data":[{},{}].
            string request = "{\"apiname\":\"tankstatus\",\"data\":[" + string.Join(",", new string[count].Select(x => "{}")) + "]}";
            JArray tanks = null;
            // Each try opens a new connection and passes only with statuscode "00" and check true;
            // the data of the last reply is what gets returned.
            WaitFor(() => { JObject reply = Send(request); tanks = (JArray)reply["data"]; return (string)reply["statuscode"] == "00" && check(tanks); }, 20000);
            return tanks;
        }

        public static void WaitFor(Func<bool> done, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms) throw new TimeoutException("condition not met in " + ms + " ms");
                Thread.Sleep(250);
            }
        }

        static void WaitForPort(int port, bool open)
        {
            WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return open; }
                catch (SocketException) { return !open; }
            }, 20000);
        }

        Process Run(string file, string args)
        {
            // Output and error are drained by empty handlers so a child never blocks on a full
            // pipe; the environment is set for every process, kill and socat included.
            ProcessStartInfo start = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LD_PRELOAD"] = Root + "/stubs/PtyShim/libptyshim.so";
            Process process = Process.Start(start);
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            // The service is stopped through its lock id first, then each recorded process still
            // running is killed, ignoring any already gone.
            if (service != null && !service.HasExited) StopService();
            foreach (Process process in processes)
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
