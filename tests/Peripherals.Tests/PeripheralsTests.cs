/*
 * Drives each peripheral component of AgasGatewayXpService against an outside process that plays
 * the peer and writes what it receives to a record file. The constructor fills the service's code
 * tables through private methods and sets the static GloValue station and pump data that the
 * components read. Each test then configures and starts one component, starts its peer with
 * StartStandIn, and polls the record with WaitRecord until the expected texts appear. Private
 * members are reached by reflection through Invoke and Component, so renaming them breaks these
 * tests. Parallel runs are disabled for the assembly because the tests share GloValue and, in the
 * warning test, the process's current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agas_Common.Shares;
using PriraFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peripherals.Tests
{
    /// <summary>
    /// Each peripheral job through the gateway's own code: the service object built as the program builds it
    /// (Init, the code tables, the Load*Param methods), its component started the way Start starts it, and the
    /// outside peer played by stubs/PeripheralStandIn, started here; what the peer records is the result.
    /// </summary>
    public class PeripheralsTests : IDisposable
    {
        static readonly string strStandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeripheralStandIn.exe");
        /// <summary>
        /// Each test object gets a fresh folder, and xUnit builds a new object for every test, so
        /// record files and the COM7 link never carry over between tests; Dispose deletes the
        /// folder.
        /// </summary>
        readonly string strDir = Path.Combine(Path.GetTempPath(), "periph" + Guid.NewGuid().ToString("N"));
        readonly AgasGatewayXpService svc = new AgasGatewayXpService();
        readonly System.Collections.Generic.List<Process> standIns = new System.Collections.Generic.List<Process>();

        public PeripheralsTests()
        {
            Directory.CreateDirectory(strDir);
            Invoke("DefineCodeStatus");
            Invoke("DefinePosCode");
            // No database unless a test starts one (one test's stand-in must not be waited for by the next).
            Agas_DbSqlLib.DbSqlCls.DbSqlClsParam("", "", "");
            // Two pumps, ids 1 and 2, are given both as an array and as a ';'-joined string; the
            // expected outputs show the list '|'-joined instead ("1|2").
            GloValue.Station.PumpId = new long[] { 1, 2 };
            GloValue.Station.strListPumpId = "1;2";
            GloValue.Station.TotalPump = 2;
            GloValue.Station.strStationCode = "CH01";
            GloValue.Station.strStationName = "Cua hang 1";
            GloValue.Pumps = new System.Collections.Generic.Dictionary<long, PumpParam>
            {
                { 1, new PumpParam { PumpName = "Voi 1", Price = 21000 } }, { 2, new PumpParam { PumpName = "Voi 2", Price = 19500 } }
            };
        }

        [Fact]
        public void PosLink_PushesConfigAndControl_AndAnswersThePosRequests()
        {
            int intPosPort = FreePort(), intServerPort = FreePort();
            GloValue.Station.strPosId = new[] { "P1", "P2" };
            GloValue.Station.strListPosId = "P1;P2";
            GloValue.Station.TotalPos = 2;
            GloValue.Station.strAgasIp = "127.0.0.1";
            GloValue.Station.strAgasPortForPosSvc = intServerPort.ToString();
            GloValue.Station.typeStartStopPosSvc = 2;
            string strRecord = StartStandIn("mono", strStandIn + " pos " + intPosPort + " RECORD");
            svc.LoadPosParam();
            svc.LoadPosServerParam();
            var server = Component<Agas_PosServiceLib.PosSvcServerCls>("posSvcServerCls");
            server.Port = intServerPort;
            server.StartListen();
            var client = Component<Agas_PosServiceLib.PosSvcClientCls>("posSvcClientCls");
            client.Ip = "127.0.0.1";
            client.Port = intPosPort;
            client.InTypeStartStop = GloValue.Station.typeStartStopPosSvc;
            // The raised control flag makes the client push a poscontrol message; the last
            // assertion requires it to be cleared by the time the record is complete.
            client.InbFlagPosControl = true;
            client.Start();

            // Waits up to 20 s until both the control message and the fifth reply are recorded;
            // the 'reply N:' lines are the peer's record of the gateway server's answers.
            string strText = WaitRecord(strRecord, "\"poscontrol\"", "reply 5:");
            Assert.Contains("\"apiname\":\"posconfig\",\"stationcode\":\"CH01\",\"totalpos\":2,\"listpos\":\"P1|P2\",\"totalpump\":2,\"listpump\":\"1|2\"", strText);
            Assert.Contains("{\"apiname\":\"poscontrol\",\"type\":\"2\"}", strText);
            Assert.Contains("reply 1: {\"poscode\":1,\"statuscode\":\"00\",\"stationcode\":\"CH01\"", strText);
            Assert.Contains("\"pumpname\":\"Voi 2\",\"tankid\":0,\"price\":19500.0", strText);
            Assert.False(client.InbFlagPosControl);
        }

        [Fact]
        public void PriceSign_GivesTheBoardThePrices_AndAgainWhenOneChanges()
        {
            int intPort = FreePort();
            var priceSign = Component<Agas_PriceSign.PriceSignCls>("priceSignCls");
            priceSign.Port = intPort;
            priceSign.StartListen();
            string strRecord = StartStandIn("mono", strStandIn + " board 127.0.0.1 " + intPort + " RECORD");

            Assert.Contains("{\"pumpid\":1,\"pumpname\":\"Voi 1\",\"price\":21000.0}", WaitRecord(strRecord, "21000"));
            // Changing the price in GloValue alone must be enough: with no further call, the
            // record must then show pump 1 at 21500.0.
            GloValue.Pumps[1].Price = 21500;
            Assert.Contains("{\"pumpid\":1,\"pumpname\":\"Voi 1\",\"price\":21500.0}", WaitRecord(strRecord, "21500"));
        }

        [Fact]
        public void Warning_DrivesTheWarningAndAlarmDeviceOnItsComPort()
        {
            // Mono opens "COM7" in the current folder, where socat puts the pty whose other end is the device.
            string strRecord = StartStandIn("socat", "pty,link=COM7,raw,echo=0 \"EXEC:mono " + strStandIn + " stdio RECORD\"");
            // Polls up to 5 s (50 × 100 ms) for socat to create the COM7 link in the test folder,
            // before the component tries to open it.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(strDir, "COM7")); i++) Thread.Sleep(100);
            string strCwd = Environment.CurrentDirectory;
            // The port name is resolved against the current directory, so it is switched to the
            // test folder; the finally block restores it because the whole process shares it.
            Environment.CurrentDirectory = strDir;
            try
            {
                GloValue.Station.WarningComport = 7;
                GloValue.Station.WarningType = 1;
                GloValue.Station.AlarmComport = 7;
                GloValue.Station.AlarmType = 1;
                svc.LoadWarningParam();
                var fnWarning = Component<Agas_WarningLib.FnWarning>("fnWarning");
                // Warning(1) is sent twice, yet the expected record holds warning status 1 only
                // once, so the component must not resend an unchanged warning status.
                fnWarning.Warning(1);
                fnWarning.Warning(1);
                fnWarning.Warning(2);
                fnWarning.Alarm(0);
                fnWarning.Alarm(1);

                string strText = WaitRecord(strRecord, "\"alarm\",\"status\":\"1\"");
                Assert.Equal(new[] { "{\"apiname\":\"warning\",\"status\":\"1\"}", "{\"apiname\":\"warning\",\"status\":\"2\"}",
                    "{\"apiname\":\"alarm\",\"status\":\"0\"}", "{\"apiname\":\"alarm\",\"status\":\"1\"}" }, strText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                Environment.CurrentDirectory = strCwd;
            }
        }

        [Fact]
        public void SyncLog_SendsTheSyncFilesToTheCloud_AndClearsWhatWasAccepted()
        {
            int intPort = FreePort();
            string strFile = GloFunction.LocalPath(GloValue.Station.strPathSyncLogUnitlogFile);
            Directory.CreateDirectory(Path.GetDirectoryName(strFile));
            // Two lines: a JSON object and a plain text line. The expected message carries the
            // first as an object and the second as the JSON string "2|7.25".
            File.WriteAllText(strFile, "{\"pumpid\":1,\"volume\":12.5}" + Environment.NewLine + "2|7.25" + Environment.NewLine);
            string strRecord = StartStandIn("mono", strStandIn + " tcp " + intPort + " RECORD");
            GloValue.Station.strAgasApiCloudIp = "127.0.0.1";
            var sync = Component<Agas_SyncLib.SyncLogSvcCls>("syncLogSvcCls");
            sync.Ip = GloValue.Station.strAgasApiCloudIp;
            sync.Port = intPort;
            sync.TimeSync = 1;
            sync.Start();

            string strSent = "{\"apiname\":\"synclog\",\"logtype\":\"unitlog\",\"stationcode\":\"CH01\",\"data\":[{\"pumpid\":1,\"volume\":12.5},\"2|7.25\"]}";
            Assert.Contains(strSent, WaitRecord(strRecord, strSent));
            // Once the peer has accepted the message, both the file and its '.sending' copy must
            // disappear within 5 s.
            for (int i = 0; i < 50 && (File.Exists(strFile) || File.Exists(strFile + ".sending")); i++) Thread.Sleep(100);
            Assert.False(File.Exists(strFile) || File.Exists(strFile + ".sending"));
        }

        [Fact]
        public void SendMail_MailsTheNewEventsWithEmailCodes_ToTheMailLink()
        {
            int intSqlPort = FreePort(), intMailPort = FreePort();
            string strRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(strRoot, "GasStation.sln"))) strRoot = Path.GetDirectoryName(strRoot);
            StartStandIn("dotnet", "\"" + Path.Combine(strRoot, "stubs", "SqlServerStandIn", "bin", "Debug", "net10.0", "SqlServerStandIn.dll") + "\" 127.0.0.1 " + intSqlPort + " sql");
            string strServer = "Data Source=127.0.0.1," + intSqlPort + ";";
            // Tries to connect every 200 ms and rethrows after the 102nd failure (i above 100),
            // which is about 20 s.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", intSqlPort)) break; }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(200); }
            }
            // The installer's scripts, run as 006 runs them: statements split on ';', lines joined with spaces.
            using (var conn = new System.Data.SqlClient.SqlConnection(strServer + "user id=sa;password=sa;"))
            {
                conn.Open();
                foreach (string strScript in new[] { "SQLSystem", "MD_DbAgas", "CHXD_DbAgas", "SQLUser" })
                {
                    // Each script's lines are joined with spaces, then split on ';' with blank
                    // pieces dropped. A statement may therefore span lines, but it must not
                    // contain a ';' of its own.
                    string strText = string.Join(" ", File.ReadAllLines(Path.Combine(strRoot, "006_SetUpAgas2", "FileSystems", strScript + ".txt")));
                    foreach (string strSql in strText.Split(';').Where(q => q.Trim() != "")) new System.Data.SqlClient.SqlCommand(strSql, conn).ExecuteNonQuery();
                }
            }
            Agas_DbSqlLib.DbSqlCls.DbSqlClsParam(strServer + "user id=MD;password=Agas@123;Initial Catalog=GasStation", strServer + "user id=CHXD;password=Agas@123;Initial Catalog=GasStation", "");
            GloValue.Station.strEmailCode = "5000;5003";
            GloValue.Station.strLinkEmailServer = "http://127.0.0.1:" + intMailPort + "/";
            string strRecord = StartStandIn("mono", strStandIn + " http " + intMailPort + " RECORD");
            svc.LoadSendMailParam();
            Component<Agas_SendMailLib.SendMailCls>("sendMailCls").Start();
            // The started component gets 3 s to run before the events are written; the test
            // expects the events written after that pause to be mailed.
            Thread.Sleep(3000);
            Agas_Common.Log.EventTextLog.WriteToEventlog("Ro ri be ", "1: 120", GloValue.CodeStatus.intAgas5003TankLeak, "", "", true);
            Agas_Common.Log.EventTextLog.WriteToEventlog("CPU su dung (%)", "40", GloValue.CodeStatus.intAgas6007CPUusage, "", "", true);

            string strMail = WaitRecord(strRecord, "Ro ri be");
            Assert.Contains("{\"station\":\"CH01|Cua hang 1\",\"stationcode\":\"CH01\",\"stationname\":\"Cua hang 1\",\"data\":[{\"i\":", strMail);
            Assert.Contains("\"eventcode\":5003,", strMail);
            Assert.Contains("\"title\":\"Ro ri be \",\"detail\":\"1: 120\"}]}", strMail);
        }

        [Fact]
        public void ECInfor_WritesSerialAndSystemFiguresToTheEventLog()
        {
            string strLog = Path.Combine(Application.StartupPath, "TankPumpInventory", "Log", "EventLog_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            var ecInfor = Component<Agas_HardwareInfLib.ECInfor>("ecInfor");
            ecInfor.ECSerialNumber();
            ecInfor.ReadSystemInformation();

            // The log is read straight after the two calls, with no wait, so both methods must
            // finish writing before they return.
            string strText = File.ReadAllText(strLog);
            foreach (int intCode in new[] { 6001, 6002, 6007, 6008, 6009 })
            {
                // Each code must follow a space and be followed by a text field and a numeric
                // field, each ended by '|', in the form ' 6007|text|40|'.
                Assert.Matches(" " + intCode + "\\|[^|]+\\|[0-9.,]+\\|", strText);
            }
            Assert.Contains(" 3|So serial may tinh|", strText);
        }

        public void Dispose()
        {
            // Each peer is killed and given 5 s to exit. Errors, such as from a peer that has
            // already ended, are ignored so that cleanup still reaches the folder.
            foreach (Process standIn in standIns)
            {
                try { standIn.Kill(); standIn.WaitForExit(5000); } catch (Exception) { }
            }
            try { Directory.Delete(strDir, true); } catch (Exception) { }
        }

        void Invoke(string strMethod)
        {
            // The private method is looked up by name. If the name no longer exists, GetMethod
            // returns null and the call throws NullReferenceException; Component behaves the same
            // way for fields.
            typeof(AgasGatewayXpService).GetMethod(strMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(svc, null);
        }

        T Component<T>(string strField)
        {
            return (T)typeof(AgasGatewayXpService).GetField(strField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // that the component or the peer can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int intPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return intPort;
        }

        string StartStandIn(string strFile, string strArgs)
        {
            // The name does not vary between calls, so every peer started in one test writes to
            // the same record.txt.
            string strRecord = Path.Combine(strDir, "record.txt");
            ProcessStartInfo start = new ProcessStartInfo(strFile, strArgs.Replace("RECORD", strRecord)) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.WorkingDirectory = strDir;
            standIns.Add(Process.Start(start));
            return strRecord;
        }

        /// <summary>The record once it holds every text, or what it holds after 20 s.</summary>
        static string WaitRecord(string strRecord, params string[] strTexts)
        {
            string strText = "";
            // Polls up to 200 times, 100 ms apart, for about 20 s, and stops early once every text
            // is found. A read that fails with IOException, for example while the peer is writing,
            // keeps the previous text for the next poll.
            for (int i = 0; i < 200 && !strTexts.All(strText.Contains); i++)
            {
                Thread.Sleep(100);
                try { strText = File.Exists(strRecord) ? File.ReadAllText(strRecord) : ""; } catch (IOException) { }
            }
            return strText;
        }
    }
}
