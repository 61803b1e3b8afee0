/*
 * Serves a copy of the 002 web app with a patched xsp4 under mono on a free loopback port, and
 * answers the app's gateway calls from a TcpListener in the test process; WebHostTests query it
 * over HTTP with Basic credentials. The constructor builds the patched xsp4 if it is absent,
 * starts the gateway thread and copies the site to a temp folder. It then points Web.config's
 * gateway port at the listener and waits for xsp4 to listen. The gateway thread records each
 * request in Requests, which tests read under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebHost.Tests
{
    // The 002 site under the patched xsp4, with the sign-in module, talking to a scripted gateway on a free port.
    public class SiteFixture : IDisposable
    {
        public readonly string BaseUrl;
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Port 0 lets the system choose a port, and that port replaces 60005 in the copied
        /// Web.config.
        /// </summary>
        readonly TcpListener gateway = new TcpListener(IPAddress.Loopback, 0);
        readonly Process xsp;
        readonly string strTemp = Path.Combine(Path.GetTempPath(), "webhost-" + Guid.NewGuid().ToString("N"));

        public SiteFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "GasStation.sln"))) root = Path.GetDirectoryName(root);
            string patched = Path.Combine(root, "stubs", "XspPatch", "bin");
            // The patch tool runs only when its output is missing, so later runs reuse the patched
            // files.
            if (!File.Exists(Path.Combine(patched, "xsp4.exe")))
                Run("dotnet", "run --project \"" + Path.Combine(root, "stubs", "XspPatch", "PatchTool", "XspPatch.csproj")
                    + "\" -- /usr/lib/mono/gac/xsp4/4.2.0.0__0738eb9f132ed756/xsp4.exe \"" + patched + "\"", null);

            gateway.Start();
            new Thread(Answer) { IsBackground = true }.Start();
            string site = Path.Combine(strTemp, "site"), src = Path.Combine(root, "002_DorveLiaControllers");
            Directory.CreateDirectory(Path.Combine(strTemp, "empty"));
            // The third argument creates the site folder first, so cp copies the three items into
            // it instead of making site a copy of Views.
            Run("cp", "-r \"" + Path.Combine(src, "Views") + "\" \"" + Path.Combine(src, "bin") + "\" \"" + Path.Combine(src, "Global.asax") + "\" \"" + site + "\"", site);
            File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(src, "Web.config"))
                .Replace("value=\"60005\"", "value=\"" + ((IPEndPoint)gateway.LocalEndpoint).Port + "\""));

            // The port is bound, read and released at once, so it is known to be free only at that
            // moment.
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(patched, "xsp4.exe") + "\" --address 127.0.0.1 --port " + port
                + " --nonstop --applications \"/:" + site + ",/__unused:" + Path.Combine(strTemp, "empty") + "\"")
            { UseShellExecute = false, WorkingDirectory = strTemp, RedirectStandardOutput = true, RedirectStandardError = true };
            // MONO_PATH makes mono look in the patched folder when resolving assemblies.
            psi.EnvironmentVariables["MONO_PATH"] = patched;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            xsp = Process.Start(psi);
            // Output is drained by empty handlers so xsp4 never blocks on a full pipe.
            xsp.OutputDataReceived += (s, e) => { };
            xsp.ErrorDataReceived += (s, e) => { };
            xsp.BeginOutputReadLine();
            xsp.BeginErrorReadLine();
            // Waits up to 120 tries of 500 ms, one minute in all. If xsp4 never listens, the
            // constructor returns anyway and the requests fail.
            for (int i = 0; i < 120 && !Listening(port); i++) Thread.Sleep(500);
        }

        static void Run(string file, string args, string mkdir)
        {
            if (mkdir != null) Directory.CreateDirectory(mkdir);
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        // The gateway's side of the API: one request up to EOT, one reply; query 59 answers one TotalLog row.
        void Answer()
        {
            // Handles one connection at a time; each request is read up to EOT (byte 4) or end of
            // stream and gets exactly one reply.
            while (true)
            {
                using (TcpClient c = gateway.AcceptTcpClient())
                {
                    NetworkStream ns = c.GetStream();
                    var ms = new MemoryStream();
                    int b;
                    while ((b = ns.ReadByte()) >= 0 && b != 4) ms.WriteByte((byte)b);
                    string req = Encoding.UTF8.GetString(ms.ToArray());
                    lock (Requests) Requests.Add(req);
                    // A request containing ^^59^^ gets "00" with one row, and any other request
                    // gets "312^^unknown".
                    string reply = req.Contains("^^59^^") ? "00^^[{\"PumpId\":1,\"AYDate\":1729326600,\"TotalVolume\":98765.432}]" : "312^^unknown";
                    byte[] bytes = Encoding.UTF8.GetBytes(reply + "\x04");
                    ns.Write(bytes, 0, bytes.Length);
                }
            }
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string user, HttpContent content = null)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                var msg = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
                // user is "name:password", sent base64-encoded as Basic credentials; null sends
                // none.
                if (user != null)
                    msg.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
                HttpResponseMessage r = client.SendAsync(msg).Result;
                // The body is buffered before the client is disposed, so tests can still read it
                // afterwards.
                r.Content.LoadIntoBufferAsync().Wait();
                return r;
            }
        }

        public void Dispose()
        {
            // Kills xsp4, stops the gateway listener and removes the temp folder, ignoring a
            // process already gone or a folder still in use.
            try { xsp.Kill(); xsp.WaitForExit(5000); } catch (InvalidOperationException) { }
            gateway.Stop();
            try { Directory.Delete(strTemp, true); } catch (IOException) { }
        }
    }

    public class WebHostTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;
        public WebHostTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void PagesNeedTheConfiguredSignIn()
        {
            // Without credentials the site answers 401 with a Basic challenge, and a wrong
            // password also gets 401.
            HttpResponseMessage anonymous = site.Send(HttpMethod.Get, "", null);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.ToString().Split(' ')[0]);
            Assert.Equal(HttpStatusCode.Unauthorized, site.Send(HttpMethod.Get, "DataLog/TotalLog", "operator:wrong").StatusCode);

            HttpResponseMessage signedIn = site.Send(HttpMethod.Get, "DataLog/TotalLog", "operator:dorvelia");
            Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
            Assert.Contains("name=\"StartDate\"", signedIn.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TotalLogReportShowsTheGatewayRows()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
                { { "PumpId", "1" }, { "StartDate", "2024/01/01 00:00:00" }, { "EndDate", "2024/12/31 23:59:59" } });
            HttpResponseMessage r = site.Send(HttpMethod.Post, "DataLog/TotalLog", "operator:dorvelia", form);
            string html = r.Content.ReadAsStringAsync().Result;

            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Contains("<th>TotalVolume</th>", html);
            Assert.Contains("98765.432", html);
            Assert.Contains("1 rows", html);
            // Requests is locked because the gateway thread adds to it. The gateway must have
            // received a TotalLog query for pump 1 that ends in |CHXD.
            lock (site.Requests)
                Assert.Contains(site.Requests, q => q.Contains("TotalLog where PumpId = 1") && q.EndsWith("|CHXD"));
        }
    }
}
