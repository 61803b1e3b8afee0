/*
 * Drives the tank service end to end through TankRig. The job tests put the gauge program behind
 * the service, on TCP port 10001 or on a pty pair. The rule tests put in-test responders there
 * instead, a TcpListener on 10001 or Answer on a pty, whose replies Frame builds so the test
 * decides exactly what the service reads. Each test starts the service, sends a tankconfig, then
 * polls tankstatus through WaitForTanks, since readings appear only after the service has polled
 * the gauge.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tankservice.Tests
{
    /// <summary>
    /// Each job through Service1's listener on 60002, the service running under mono-service with the stand-in behind it.
    /// </summary>
    public class TankserviceJobTests
    {
        /// <summary>
        /// Tanks are separated by spaces in number,level,water,temperature[,serial] form. Tank 2
        /// carries six more values after its serial, and the status test expects its temperature1
        /// to temperature5 as 20 to 24. Tank 1 has no extra values and reports 25.5 in all five.
        /// </summary>
        const string Gauge = "1,1500,20,25.5,SN0001 2,1234.5,0.01,-5.25,ABC123,20,21,22,23,24,25";
        /// <summary>
        /// An IP in tankcomport selects TCP to the gauge; the config test swaps it for "COM3" and
        /// gets "01", while serial mode takes a bare number such as "7".
        /// </summary>
        const string ConfigTcp = "{\"apiname\":\"tankconfig\",\"totaltank\":2,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"101;102\",\"data\":[{\"tankaddress\":1,\"tankid\":101},{\"tankaddress\":2,\"tankid\":102}]}";
        const string StatusOne = "{\"apiname\":\"tankstatus\",\"data\":[{}]}";

        static string Control(int type, int checkstatus)
        {
            return TankRig.Status("{\"apiname\":\"tankcontrol\",\"type\":" + type + ",\"checkstatus\":" + checkstatus + "}");
        }

        /// <summary>
        /// A tank counts as read once it has a serial number and a nonzero total level.
        /// </summary>
        static bool AllRead(JArray tanks)
        {
            return tanks.All(t => (string)t["serialnumber"] != null && (float)t["totallevel"] != 0);
        }

        [Fact]
        public void TankConfig_IsSavedLoadedAgainAtTheNextStartAndChanged()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartGauge(Gauge);
                rig.StartService();
                Assert.Equal("01", TankRig.Status(ConfigTcp.Replace("127.0.0.1", "COM3")));
                Assert.Equal("00", TankRig.Status(ConfigTcp));
                // The accepted config is written into Tankservice.exe.config as add keys, e.g.
                // listtankadress "1;2" from the two tankaddress values, and mode 1 for an IP port.
                foreach (string setting in new[] { "First_config\" value=\"1", "ModeOfVeederRoot\" value=\"1", "IpOfVeederRoot\" value=\"127.0.0.1", "listtankid\" value=\"101;102", "listtankadress\" value=\"1;2", "NoOfTankVeederRoot\" value=\"2", "totaltank\" value=\"2" })
                    Assert.Contains("<add key=\"" + setting + "\" />", rig.Config);

                // No tankconfig is sent after the restart, so tanks 101 and 102 being reported
                // shows the saved settings were loaded.
                rig.StopService();
                rig.StartService();
                JArray tanks = TankRig.WaitForTanks(2, AllRead);
                Assert.Equal(new[] { 101, 102 }, tanks.Select(t => (int)t["tankid"]));

                // Reconfigured to the single tank at address 2, the service reports it as tank 102
                // with the gauge's ABC123 serial, and stores listtankadress "2".
                Assert.Equal("00", TankRig.Status("{\"apiname\":\"tankconfig\",\"totaltank\":1,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"102\",\"data\":[{\"tankaddress\":2,\"tankid\":102}]}"));
                tanks = TankRig.WaitForTanks(1, t => (string)t[0]["serialnumber"] == "ABC123");
                Assert.Equal(102, (int)tanks[0]["tankid"]);
                Assert.Contains("<add key=\"listtankadress\" value=\"2\" />", rig.Config);
            }
        }

        [Fact]
        public void TankStatus_ReportsEachTanksReadingsFromTheGauge()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartGauge(Gauge);
                rig.StartService();
                // Before any tankconfig, tankstatus answers "01" with empty data.
                JObject before = TankRig.Send(StatusOne);
                Assert.Equal("01", (string)before["statuscode"]);
                Assert.Empty(before["data"]);

                Assert.Equal("00", TankRig.Status(ConfigTcp));
                JArray tanks = TankRig.WaitForTanks(2, AllRead);
                // Whole tank entries are compared as JSON; commstatus "2" is what a tank with
                // stored replies reports.
                Assert.Equal(JToken.Parse("{\"tankid\":101,\"serialnumber\":\"SN0001\",\"totallevel\":1500.0,\"waterlevel\":20.0,\"avgtemperature\":25.5,\"temperature1\":25.5,\"temperature2\":25.5,\"temperature3\":25.5,\"temperature4\":25.5,\"temperature5\":25.5,\"commstatus\":\"2\"}"), tanks[0], JToken.EqualityComparer);
                Assert.Equal(JToken.Parse("{\"tankid\":102,\"serialnumber\":\"ABC123\",\"totallevel\":1234.5,\"waterlevel\":0.01,\"avgtemperature\":-5.25,\"temperature1\":20.0,\"temperature2\":21.0,\"temperature3\":22.0,\"temperature4\":23.0,\"temperature5\":24.0,\"commstatus\":\"2\"}"), tanks[1], JToken.EqualityComparer);
            }
        }

        [Fact]
        public void TankControl_StopsStartsAndAnswersTheQuery()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartGauge(Gauge);
                rig.StartService();
                // tankcontrol answers "02" before any config. After a type 2 request the
                // checkstatus 2 query and tankstatus both answer "01"; after a type 1 request both
                // answer "00" again.
                Assert.Equal("02", Control(1, 1));
                Assert.Equal("00", TankRig.Status(ConfigTcp));
                TankRig.WaitForTanks(2, AllRead);

                Assert.Equal("00", Control(2, 1));
                Assert.Equal("01", Control(1, 2));
                Assert.Equal("01", TankRig.Status(StatusOne));
                Assert.Equal("00", Control(1, 1));
                Assert.Equal("00", Control(1, 2));
                Assert.Equal("00", TankRig.Status(StatusOne));
            }
        }

        [Fact]
        public void SerialMode_ReadsTheGaugeOnAComPortLinkInTheServiceFolder()
        {
            using (TankRig rig = new TankRig())
            {
                // The service's end is Dir/COM7, which tankcomport "7" selects, as the PORTNAME
                // and mode 2 settings checked below show; the gauge gets the other end.
                string gauge = rig.PtyPair("COM7");
                rig.StartGauge("--port 0 --pty " + gauge + " 1,900,10,18.5,PTY001 2,2000.25,35,30,PTY002");
                rig.StartService();
                Assert.Equal("00", TankRig.Status("{\"apiname\":\"tankconfig\",\"totaltank\":2,\"tankcomport\":\"7\",\"listtank\":\"201;202\",\"data\":[{\"tankaddress\":1,\"tankid\":201},{\"tankaddress\":2,\"tankid\":202}]}"));
                Assert.Contains("<add key=\"PORTNAME\" value=\"COM7\" />", rig.Config);
                Assert.Contains("<add key=\"ModeOfVeederRoot\" value=\"2\" />", rig.Config);
                JArray tanks = TankRig.WaitForTanks(2, AllRead);
                Assert.Equal(new[] { "PTY001", "PTY002" }, tanks.Select(t => (string)t["serialnumber"]));
                Assert.Equal(new[] { 900f, 2000.25f }, tanks.Select(t => (float)t["totallevel"]));
                Assert.Equal(new[] { 18.5f, 30f }, tanks.Select(t => (float)t["avgtemperature"]));
                Assert.Equal("00", Control(1, 2));
            }
        }

        [Fact]
        public void Listener_AnswersOnLoopbackOnly()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartService();
                // Every non-loopback IPv4 address of the host must refuse the connection, while
                // loopback still answers "01" because no tank is configured.
                foreach (IPAddress ip in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)))
                    Assert.Throws<SocketException>(() => new TcpClient(ip.ToString(), 60002).Close());
                Assert.Equal("01", TankRig.Status(StatusOne));
            }
        }

        [Fact]
        public void Request_SplitAcrossTwoReads_IsAnswered()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartService();
                // The first 20 bytes arrive half a second before the rest, and the request is
                // still answered.
                Assert.Equal("01", (string)TankRig.Send(StatusOne, 20)["statuscode"]);
            }
        }

        [Fact]
        public async Task TwoClientsAtOnce_EachGetsTheReplyToItsOwnRequest()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartService();
                // Two tasks each send 200 tankcontrol requests at once, one with checkstatus 1 and
                // the other with 2. The reply echoes checkstatus, so a reply meant for the other
                // client would show the wrong number.
                await Task.WhenAll(new[] { 1, 2 }.Select(n => Task.Run(() =>
                {
                    for (int i = 0; i < 200; i++)
                        Assert.Equal(n, (int)TankRig.Send("{\"apiname\":\"tankcontrol\",\"type\":1,\"checkstatus\":" + n + "}")["checkstatus"]);
                })));
            }
        }
    }

    /// <summary>
    /// The rules the jobs rest on: tankconfig's validation, tankcontrol's other answers, and how gauge replies are decoded.
    /// </summary>
    public class TankserviceRuleTests
    {
        static string Config(string body)
        {
            return TankRig.Status("{\"apiname\":\"tankconfig\"," + body + "}");
        }

        [Fact]
        public void TankConfig_RejectsBadCountsAddressesAndPorts_TankControl_AnswersOtherCases()
        {
            using (TankRig rig = new TankRig())
            {
                rig.StartService();
                const string one = "\"totaltank\":1,\"listtank\":\"101\",\"data\":[{\"tankaddress\":1,\"tankid\":101}]";
                // Each of these is rejected with "01": 13 tanks, a count that disagrees with the
                // data, no data, and tank addresses of 13 or -1.
                Assert.Equal("01", Config("\"totaltank\":13,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"\",\"data\":[]"));
                Assert.Equal("01", Config("\"totaltank\":2,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"101\",\"data\":[{\"tankaddress\":1,\"tankid\":101}]"));
                Assert.Equal("01", Config("\"totaltank\":1,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"101\""));
                Assert.Equal("01", Config("\"totaltank\":1,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"101\",\"data\":[{\"tankaddress\":13,\"tankid\":101}]"));
                Assert.Equal("01", Config("\"totaltank\":1,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"101\",\"data\":[{\"tankaddress\":-1,\"tankid\":101}]"));
                // Rejected ports include 0, 256, a COM name, a malformed IP and a 16-character
                // number; a bare 7 passes in the serial tests.
                foreach (string port in new[] { "0", "256", "COM3", "not.an.ip", "1234567890123456" })
                    Assert.Equal("01", Config(one + ",\"tankcomport\":\"" + port + "\""));
                // After the rejected configs tankcontrol still answers "02" as it does before any
                // config, so none of them was applied.
                Assert.Equal("02", TankRig.Status("{\"apiname\":\"tankcontrol\",\"type\":1,\"checkstatus\":1}"));

                Assert.Equal("00", Config(one + ",\"tankcomport\":\"127.0.0.1\""));
                // Right after a valid config, type 1 with checkstatus 1 gives "01" and type 5
                // gives "02". An unknown checkstatus gives the literal erorr_check_status, spelled
                // as the service returns it.
                Assert.Equal("01", TankRig.Status("{\"apiname\":\"tankcontrol\",\"type\":1,\"checkstatus\":1}"));
                Assert.Equal("02", TankRig.Status("{\"apiname\":\"tankcontrol\",\"type\":5,\"checkstatus\":1}"));
                Assert.Equal("erorr_check_status", TankRig.Status("{\"apiname\":\"tankcontrol\",\"type\":1,\"checkstatus\":7}"));
            }
        }

        const char SOH = (char)1, ETX = (char)3;

        /// <summary>A gauge: answers each 7-character request with reply(request) on a background thread, nothing for null.</summary>
        static void Answer(Stream input, Stream output, Func<string, string> reply)
        {
            // Loops until all 7 bytes of a request arrive and ends on end of stream. A null reply
            // writes nothing, and any exception ends the thread quietly.
            new Thread(() =>
            {
                try
                {
                    for (byte[] b = new byte[7]; ;)
                    {
                        for (int n = 0; n < 7;) { int k = input.Read(b, n, 7 - n); if (k == 0) return; n += k; }
                        byte[] answer = Encoding.ASCII.GetBytes(reply(Encoding.ASCII.GetString(b)) ?? "");
                        output.Write(answer, 0, answer.Length);
                        output.Flush();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>A reply laid out as TankVeederRoot decodes it, with fixed hex floats.</summary>
        static string Frame(string command, int tank)
        {
            // The head is SOH, the 4-character command, the tank number in two digits, a fixed run
            // of digits, and the tank number again; "i201" gets the shorter layout and every other
            // command the longer one.
            string head = SOH + command + tank.ToString("00") + "2612140000" + tank.ToString("00");
            if (command == "i201")
                return head + "1000007" + new string('0', 24) + "44BB8000" + "41A00000" + "C0A80000" + new string('0', 8) + "&&0000" + ETX;
            // The serial field is "HEX00" plus the tank number, e.g. HEX001 for tank 1, as the
            // expected serialnumber shows.
            return head + "0000" + "HEX00" + tank + new string('0', 74) + "3C23D70A" + "41E2F5C3" + new string('0', 32) + new string('0', 210) + ETX;
        }

        [Fact]
        public void GaugeReplies_OfAnotherLengthOrForAnotherTankAreNotStored_HexFloatsDecodeAsIeeeSingles()
        {
            // The listener takes port 10001, where the service connects in TCP mode, before the
            // rig starts, so the service finds it there.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 10001);
            listener.Start();
            // Tank 1 answers properly, tank 2 one character short, tank 3 with tank 1's number.
            new Thread(() =>
            {
                try
                {
                    using (Socket socket = listener.AcceptSocket())
                    {
                        byte[] b = new byte[7];
                        while (true)
                        {
                            for (int n = 0; n < 7;) { int k = socket.Receive(b, n, 7 - n, SocketFlags.None); if (k == 0) return; n += k; }
                            string request = Encoding.ASCII.GetString(b);
                            int tank = int.Parse(request.Substring(5, 2));
                            // Tank 3's reply carries tank 1's number and tank 2's reply loses the
                            // character at index 30, so neither matches what the service asked
                            // for.
                            string reply = Frame(request.Substring(1, 4), tank == 3 ? 1 : tank);
                            if (tank == 2) reply = reply.Remove(30, 1);
                            socket.Send(Encoding.ASCII.GetBytes(reply));
                        }
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            try
            {
                using (TankRig rig = new TankRig())
                {
                    rig.StartService();
                    Assert.Equal("00", TankRig.Status("{\"apiname\":\"tankconfig\",\"totaltank\":3,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"1;2;3\",\"data\":[{\"tankaddress\":1,\"tankid\":1},{\"tankaddress\":2,\"tankid\":2},{\"tankaddress\":3,\"tankid\":3}]}"));
                    JArray tanks = TankRig.WaitForTanks(3, t => (string)t[0]["serialnumber"] != null && (float)t[0]["totallevel"] != 0);
                    // After tank 1 is read, four more seconds of once-a-second polling give tanks
                    // 2 and 3 further chances to be stored before the final read.
                    Thread.Sleep(4000);
                    tanks = TankRig.WaitForTanks(3, t => true);
                    Assert.Equal(JToken.Parse("{\"tankid\":1,\"serialnumber\":\"HEX001\",\"totallevel\":1500.0,\"waterlevel\":20.0,\"avgtemperature\":-5.25,\"temperature1\":0.01,\"temperature2\":28.37,\"temperature3\":0.0,\"temperature4\":0.0,\"temperature5\":0.0,\"commstatus\":\"2\"}"), tanks[0], JToken.EqualityComparer);
                    foreach (JToken tank in tanks.Skip(1))
                    {
                        // Tanks 2 and 3 keep no serial, zero readings and commstatus "1".
                        Assert.Null((string)tank["serialnumber"]);
                        Assert.Equal(0f, (float)tank["totallevel"]);
                        Assert.Equal(0f, (float)tank["temperature1"]);
                        Assert.Equal("1", (string)tank["commstatus"]);
                    }
                }
            }
            finally
            {
                // The listener is stopped even when an assert fails, so port 10001 is free for the
                // next test.
                listener.Stop();
            }
        }

        [Fact]
        public void SerialGauge_AReplyWithABadHexFieldDoesNotStopThePolling()
        {
            using (TankRig rig = new TankRig())
            {
                string gauge = rig.PtyPair("COM7");
                int bad = 1;
                // Two streams open the pty's gauge end, one to read and one to write.
                // Interlocked.Exchange lets only the first reply carry an X in a hex field; every
                // later reply is well formed, and the test passes once a total level arrives.
                Answer(new FileStream(gauge, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), new FileStream(gauge, FileMode.Open, FileAccess.Write, FileShare.ReadWrite),
                    request => Frame(request.Substring(1, 4), 1).Replace("44BB8000", Interlocked.Exchange(ref bad, 0) == 1 ? "44BB80X0" : "44BB8000"));
                rig.StartService();
                Assert.Equal("00", Config("\"totaltank\":1,\"tankcomport\":\"7\",\"listtank\":\"1\",\"data\":[{\"tankaddress\":1,\"tankid\":1}]"));
                TankRig.WaitForTanks(1, t => (float)t[0]["totallevel"] != 0);
            }
        }

        [Fact]
        public void TankStatus_ATankThatStopsAnsweringTimesOutWhileAnotherStillAnswers()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 10001);
            listener.Start();
            try
            {
                using (TankRig rig = new TankRig())
                {
                    rig.StartService();
                    Assert.Equal("00", Config("\"totaltank\":2,\"tankcomport\":\"127.0.0.1\",\"listtank\":\"1;2\",\"data\":[{\"tankaddress\":1,\"tankid\":1},{\"tankaddress\":2,\"tankid\":2}]"));
                    // Blocks until the configured service connects to 10001.
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    bool bTank2 = true;
                    // Requests ending in 01 are always answered. Those for tank 2 are answered
                    // only while bTank2 is true, and after that they get nothing back.
                    Answer(stream, stream, request => request.EndsWith("01") || bTank2 ? Frame(request.Substring(1, 4), int.Parse(request.Substring(5))) : null);
                    TankRig.WaitForTanks(2, t => t.All(tank => (string)tank["commstatus"] == "2"));
                    bTank2 = false;
                    // Once tank 2 goes silent, its commstatus must turn to "1" within 130 seconds
                    // while tank 1 keeps answering.
                    TankRig.WaitFor(() => (string)TankRig.Send("{\"apiname\":\"tankstatus\",\"data\":[{},{}]}")["data"][1]["commstatus"] == "1", 130000);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
