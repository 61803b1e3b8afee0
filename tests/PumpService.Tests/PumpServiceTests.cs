/*
 * Sends requests to a running PumpService through the PumpRig fixtures, one test class per driver:
 * Tatsuno and L on a serial pty, ND on one TCP port per pump. Each class shares one rig and one
 * service. Tests that change a price, flag or the pump link put it back. Tests that end a fill
 * read status once more, so the pending sale log is acknowledged and never reaches the next test.
 * Call sends one JSON request ended by 0x04 and returns the parsed reply. Status acknowledges any
 * sale log that comes back; a raw requeststatus Call sees it.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static PumpService.Tests.PumpRig;

namespace PumpService.Tests
{
    /// <summary>Tatsuno driver (PumpConnect 1, serial on a pty, addresses 0x3F + 1 and 2).</summary>
    public class TatsunoTests : IClassFixture<TatsunoRig>
    {
        readonly TatsunoRig rig;
        public TatsunoTests(TatsunoRig rig) { this.rig = rig; }

        [Fact]
        public void PumpConfigAndPrice_AreStoredThenRestoredAtStartAndReachThePumps()
        {
            // These are the replies to the setup requests the rig sent before restarting the
            // service. The listed pumps persist in pumpconfig.txt, and after the restart pump 102
            // shows the price 21000.
            Assert.Equal("00", rig.ConfigReply);
            Assert.Equal("00", rig.PriceReply);
            Assert.Contains("101;102", File.ReadAllText(Path.Combine(rig.Dir, "pumpconfig.txt")));
            Assert.Equal(2, (int)Status("102")["commstatus"]);
            WaitUntil(() => (double)Status("102")["saleprice"] == 21000, 10);
            Assert.Equal("00", (string)Call("{'apiname':'pumpprice','data':[{'pumpid':'101','pumpprice':'22000'}]}")["statuscode"]);
            WaitUntil(() => (double)Status("101")["saleprice"] == 22000, 10);
            // Pump 101 goes back to 20000, the price the preset test below computes with.
            Call("{'apiname':'pumpprice','data':[{'pumpid':'101','pumpprice':'20000'}]}");
            WaitUntil(() => (double)Status("101")["saleprice"] == 20000, 10);
        }

        [Fact]
        public void S3PresetSale_IsFueledToThePresetAmount_AndBlocksChangesWhileFueling()
        {
            Assert.Equal("00", (string)Call("{'apiname':'setpumptpv','pumpid':'101','pumpmode':'1'}")["statuscode"]);
            JObject preset = Call("{'apiname':'settransaction','pumpid':'101','price':'20000','typevalue':'1','presetvalue':'30000','flagtransaction':'1'}");
            Assert.Equal("00", (string)preset["statuscode"]);
            JToken pump = Status("101");
            Assert.Equal(1, (int)pump["pumpmode"]);
            Assert.Equal(1, (int)pump["flagtransaction"]);
            rig.Lift(64, "5");
            WaitUntil(() => (int)Status("101")["statustransaction"] == 2, 10);
            // While the fill runs, a second preset is refused with 431 and a change of mode with
            // 438.
            JObject again = Call("{'apiname':'settransaction','pumpid':'101','price':'20000','typevalue':'1','presetvalue':'30000','flagtransaction':'1'}");
            Assert.Equal("431", (string)again["substatuscode"]);
            Assert.Equal("438", (string)Call("{'apiname':'setpumptpv','pumpid':'101','pumpmode':'2'}")["substatuscode"]);
            rig.WaitForSale(64);
            pump = Status("101");
            // statustransaction 3 and flagtransaction 2 mark the finished preset, and the mode
            // change refused during fueling now succeeds.
            Assert.Equal(3, (int)pump["statustransaction"]);
            Assert.Equal(2, (int)pump["flagtransaction"]);
            Assert.Equal(30000, (double)pump["amount"]);
            Assert.Equal(1.5, (double)pump["volume"]);
            Assert.Equal("00", (string)Call("{'apiname':'setpumptpv','pumpid':'101','pumpmode':'2'}")["statuscode"]);
        }

        [Fact]
        public void SetTransaction_RefusesBadPresetsFreePumpsAndFuelingPumps()
        {
            string request = "{'apiname':'settransaction','pumpid':'102','price':'21000','typevalue':'1','presetvalue':'PRESET','flagtransaction':'1'}";
            JObject reply = Call(request.Replace("PRESET", "900"));
            Assert.Equal("01", (string)reply["statuscode"]);
            Assert.Equal("434", (string)reply["substatuscode"]);
            Assert.Equal("435", (string)Call(request.Replace("PRESET", "50000"))["substatuscode"]);
            rig.Lift(65, "2");
            WaitUntil(() => (int)Status("102")["status"] == 3, 10);
            Assert.Equal("438", (string)Call(request.Replace("PRESET", "50000"))["substatuscode"]);
            // Reading status after the sale takes and acknowledges the pending sale log, so later
            // tests get plain replies.
            rig.WaitForSale(65);
            Status("102");
        }

        [Fact]
        public void SetPumpTpv_RefusesUnknownPumpsAndModes()
        {
            // An unknown pump and an unknown mode both give substatuscode "0"; a request without
            // pumpid comes back with pumpid "KXD".
            JObject reply = Call("{'apiname':'setpumptpv','pumpid':'999','pumpmode':'1'}");
            Assert.Equal("01", (string)reply["statuscode"]);
            Assert.Equal("0", (string)reply["substatuscode"]);
            Assert.Equal("KXD", (string)Call("{'apiname':'setpumptpv','pumpmode':'1'}")["pumpid"]);
            Assert.Equal("0", (string)Call("{'apiname':'setpumptpv','pumpid':'101','pumpmode':'3'}")["substatuscode"]);
        }
    }

    /// <summary>L driver (PumpConnect 4, serial on a pty, addresses 1 and 2).</summary>
    public class LTests : IClassFixture<LRig>
    {
        readonly LRig rig;
        public LTests(LRig rig) { this.rig = rig; }

        [Fact]
        public void RequestStatus_ShowsTheFillFromThePump()
        {
            rig.Lift(1, "3");
            WaitUntil(() => (double)Status("101")["volume"] >= 0.5, 10);
            JToken pump = Status("101");
            Assert.Equal(3, (int)pump["status"]);
            Assert.Equal(2, (int)pump["commstatus"]);
            Assert.Equal(20000, (double)pump["saleprice"]);
            Assert.Equal((double)pump["volume"] * 20000, (double)pump["amount"], 3);
            rig.WaitForSale(1);
            Assert.Equal(0, (int)Status("101")["status"]);
        }

        [Fact]
        public void Cancel_StopsAFuelingPump()
        {
            rig.Lift(2, "20");
            WaitUntil(() => (int)Status("102")["status"] == 3, 10);
            // After the cancel, the sale log comes back in place of the status reply. A raw Call
            // is used because Status would acknowledge it. The last entry is under 10 of the 20
            // litres lifted, and Ack then clears it.
            JObject reply = Call("{'apiname':'settransaction','pumpid':'102','price':'21000','typevalue':'1','presetvalue':'50000','flagtransaction':'2'}");
            Assert.Equal("00", (string)reply["statuscode"]);
            rig.WaitForSale(2);
            JObject log = Call("{'apiname':'requeststatus','data':[{'pumpid':'102'}]}");
            Assert.Equal("unitlog", (string)log["apiname"]);
            Assert.True((double)log["data"].Last()["volume"] < 10);
            Ack();
        }

        [Fact]
        public void PumpControl_StopsAndStartsThePumpLink()
        {
            // Type 2 drops the pump link (commstatus 1) and type 1 brings it back to 2; the reply
            // echoes checkstatus.
            JObject reply = Call("{'apiname':'pumpcontrol','type':'2','checkstatus':'1'}");
            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal("1", (string)reply["checkstatus"]);
            WaitUntil(() => (int)Status("101")["commstatus"] == 1, 10);
            Call("{'apiname':'pumpcontrol','type':'1','checkstatus':'1'}");
            WaitUntil(() => (int)Status("101")["commstatus"] == 2, 10);
        }

        [Fact]
        public void FlagTable_IsStoredAndTurnsTheTcpLogOn()
        {
            // flagtable gets no reply, so Call returns null after 1000 ms. pumptimeout 800 lands
            // in initpumps.txt and the next status request writes a TcpLog file. The last call
            // turns that log off again.
            Assert.Null(Call("{'apiname':'flagtable','havelogpumpcomm':'0','havelogtcpip':'1','pumptimeout':'800'}", 1000));
            Assert.Contains("800", File.ReadAllText(Path.Combine(rig.Dir, "initpumps.txt")));
            Status("101");
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(rig.Dir, "Log"), "TcpLog_*"));
            Call("{'apiname':'flagtable','havelogtcpip':'0'}", 1000);
        }

        [Fact]
        public void BadRequests_AreRefused()
        {
            // Each malformed request gets 01: an empty pump list, an unknown pump, a price that is
            // not a whole number, a non-numeric totalpump, and a pumpconfig without data.
            Assert.Equal("01", (string)Call("{'apiname':'requeststatus','data':[]}")["statuscode"]);
            Assert.Equal("01", (string)Call("{'apiname':'pumpprice','data':[{'pumpid':'999','pumpprice':'20000'}]}")["statuscode"]);
            Assert.Equal("01", (string)Call("{'apiname':'pumpprice','data':[{'pumpid':'101','pumpprice':'abc'}]}")["statuscode"]);
            Assert.Equal("01", (string)Call("{'apiname':'pumpconfig','totalpump':'x','pumpcomport':'3','pumpconnect':'4','listpump':'101;102','data':[{'pumpid':'101'}]}")["statuscode"]);
            Assert.Equal("01", (string)Call("{'apiname':'pumpconfig','totalpump':'2','pumpcomport':'3','pumpconnect':'4','listpump':'101;102'}")["statuscode"]);
            Assert.Equal("01", (string)Call("{'apiname':'pumpprice','data':[{'pumpid':'101','pumpprice':'20000.5'}]}")["statuscode"]);
            // A list mixing a known and an unknown pump still gets a complete reply, ending in }]}
            // and the terminator. The service keeps answering afterwards.
            Call("{'apiname':'requeststatus','data':[{'pumpid':'101'},{'pumpid':'999'}]}");
            Assert.EndsWith("}]}\x04", LastReply);
            Assert.Equal(2, (int)Status("102")["commstatus"]);
        }

        [Fact]
        public void AnAckARequestAndTheStartOfTheNextInOneRead_BothRequestsAreAnswered()
        {
            // The first write holds an acknowledgement, a whole request for pump 101 and the start
            // of one for 102; the second write completes it. The acknowledgement gets no reply, so
            // the replies are for 101, then 102. The text is ASCII, so its length equals its UTF-8
            // byte count.
            string[] parts = { "{'apiname':'unitlog','statuscode':'01'}\x04{'apiname':'requeststatus','data':[{'pumpid':'101'}]}\x04{'apiname':'requeststatus','data':[{'pump", "id':'102'}]}\x04" };
            using (TcpClient client = new TcpClient("127.0.0.1", 60001))
            {
                client.GetStream().ReadTimeout = 5000;
                for (int n = 0; n < 2; n++)
                {
                    client.GetStream().Write(Encoding.UTF8.GetBytes(parts[n]), 0, parts[n].Length);
                    // Reading byte by byte up to the 0x04 ending one reply keeps the second reply
                    // out of the first read.
                    string reply = "";
                    while (!reply.EndsWith("\x04")) reply += (char)client.GetStream().ReadByte();
                    Assert.Equal(101 + n, (int)JObject.Parse(reply.TrimEnd('\x04'))["data"][0]["pumpid"]);
                }
            }
        }
    }

    /// <summary>ND driver (PumpConnect 5, one TCP connection per pump).</summary>
    public class NDTests : IClassFixture<NDRig>
    {
        readonly NDRig rig;
        public NDTests(NDRig rig) { this.rig = rig; }

        [Fact]
        public void SaleLog_IsRepliedUntilAcknowledged_AndSurvivesARestart()
        {
            // A 0.5 litre fill at 20000 gives the amount 10000. The restart does not wait for the
            // pumps, so the sale log stays unacknowledged. It survives the restart and is returned
            // twice in place of setpumptpv replies.
            rig.Lift(31001, "0.5");
            rig.WaitForSale(31001);
            Assert.Contains("\"malanbom\":\"1\"", File.ReadAllText(Path.Combine(rig.Dir, "pumpindexnd.txt")));
            Call("{'apiname':'pumpcontrol','type':'1','checkstatus':'2'}");
            rig.Restart(false);
            for (int n = 0; n < 2; n++)
            {
                JObject log = Call("{'apiname':'setpumptpv','pumpid':'101','pumpmode':'2'}");
                Assert.Equal("unitlog", (string)log["apiname"]);
                JToken sale = log["data"].Single();
                Assert.Equal("101", (string)sale["pumpid"]);
                Assert.Equal(0.5, (double)sale["volume"]);
                Assert.Equal(10000, (double)sale["amount"]);
                Assert.True((double)sale["totalvolume"] >= 0.5);
            }
            // After Ack the same request gets its own reply, and a second fill shows up in
            // pumplog.txt.
            Ack();
            Assert.Equal("setpumptpv", (string)Call("{'apiname':'setpumptpv','pumpid':'101','pumpmode':'2'}")["apiname"]);
            rig.Lift(31001, "0.5");
            rig.WaitForSale(31001);
            Call("{'apiname':'requesttotal','data':[{'pumpid':'101'}]}");
            Assert.Contains("\"pumpid\":\"101\"", File.ReadAllText(Path.Combine(rig.Dir, "pumplog.txt")));
        }

        [Fact]
        public void RequestTotal_AnswersWithTheTotalisersAfterTheFirst20Seconds()
        {
            // A 0.4 litre fill at 21000 (8400) is acknowledged, then the service restarts.
            // requesttotal is refused within 20 seconds of StartedAt and for an unknown pump.
            rig.Lift(31002, "0.4");
            rig.WaitForSale(31002);
            Status("102");
            rig.Restart();
            string request = "{'apiname':'requesttotal','data':[{'pumpid':'102','type':'1'}]}";
            Assert.Equal("01", (string)Call(request)["statuscode"]);
            System.Threading.Thread.Sleep(rig.StartedAt.AddSeconds(21) - System.DateTime.Now);
            Assert.Equal("01", (string)Call("{'apiname':'requesttotal','data':[{'pumpid':'999','type':'1'}]}")["statuscode"]);
            JObject reply;
            // Two idle clients hold the first socket numbers, so the request's number is not pump 102's index.
            using (new TcpClient("127.0.0.1", 60001)) using (new TcpClient("127.0.0.1", 60001)) reply = Call(request);
            Assert.Equal("00", (string)reply["statuscode"]);
            JToken total = reply["data"].Single();
            Assert.Equal("00", (string)total["statuscode"]);
            // The totaliser holds just the 0.4 litre fill, and the request's type is echoed back.
            Assert.Equal(0.4, (double)total["totalvolume"]);
            Assert.Equal(8400, (double)total["totalamount"]);
            Assert.Equal(1, (int)total["type"]);
        }
    }
}
