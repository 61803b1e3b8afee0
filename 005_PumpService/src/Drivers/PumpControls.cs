/*
 * Pump drivers. TcpIp creates one of them at start from PumpConnect; it starts its own polling thread
 * and works only through Varia. The three share one pump link and one polling logic (PumpLink below);
 * they differ only in transport and addressing:
 *   TPumpControls.TatsunoControls (PumpConnect 1): serial port "COM" + PumpComport, address m_bPumpAddress[i]
 *                                                  (0x3F + the configured address)
 *   LPumpControls.LPumpControls   (PumpConnect 4): serial port "COM" + PumpComport, address m_bPumpAddress[i]
 *   NDPumpControls.NDPumpControls (PumpConnect 5): one TCP connection per pump to
 *                                                  strIPPumpAddress[i]:iIPPumpAddressPort[i], address SubNozzle[i]
 *
 * The pump link: ASCII frames STX (0x02) + <address> + ':' + command + data + ETX (0x03), the address as
 * decimal text. The pump answers with a frame of the same shape: the same address, then the command letter.
 *   S                   status           -> S<status>;<volume>;<amount>;<price>
 *                                           status 0 idle, 1 nozzle lifted (waiting), 3 fueling
 *   T                   totals           -> T<totalvolume>;<totalamount>
 *   P<price>            set unit price   -> P0
 *   M<mode>             1 locked (S3), 2 free -> M0
 *   A<amount>;<price>   authorise a preset sale (locked mode) -> A0
 *   C                   stop / cancel    -> C0
 * Values are raw integers. The driver applies Varia's factors: volume and totals x dbVolumeFactor /
 * dbTotalVolumeFactor (default 0.001), amount and price x dbAmountFactor / dbPriceFactor (default 1), and
 * divides by them for P and A. Any other answer than <letter>0 to P, M, A or C is a refusal (b_Uncontrolable).
 * No answer within PumpTimeOut milliseconds (default 500) means no communication (FlagDisplayPumpCommSucceed).
 * P, M and A go only to a pump that is not fueling.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PumpService
{
    /// <summary>
    /// Field initializers of a derived class run before this base constructor starts the polling
    /// thread, so driver state such as NDPumpControls' arrays is ready in time. Any setup placed in
    /// a derived constructor body could instead run after polling has begun.
    /// </summary>
    public abstract class PumpLink
    {
        protected PumpServiceLogs.clsEventlog Eventlog = new PumpServiceLogs.clsEventlog();
        protected PumpServiceLogs.clsErrorLogger ErrorLogger = new PumpServiceLogs.clsErrorLogger();
        protected Functions.clsFunctions Funcions = new Functions.clsFunctions();
        /// <summary>
        /// Arrays are indexed by pump number 1..MaxPump, and slot 0 is unused. The starting status
        /// 0 means a pump already fueling at startup logs no sale until it leaves status 3.
        /// </summary>
        private int[] iLastStatus = new int[Varia.MaxPump + 1];
        /// <summary>
        /// Starts at 0, which matches neither mode 1 nor mode 2, so the first pass that reaches a
        /// non-fueling pump always sends an M command.
        /// </summary>
        private int[] iModeSent = new int[Varia.MaxPump + 1];
        /// <summary>
        /// The last A command the pump accepted, kept so the same preset is not sent again every
        /// 100 ms. It is cleared on a mode change and at the end of a sale.
        /// </summary>
        private string[] strPresetSent = new string[Varia.MaxPump + 1];

        protected PumpLink()
        {
            // A background thread, so it does not keep the process alive on exit.
            Thread thPoll = new Thread(PollLoop);
            thPoll.IsBackground = true;
            thPoll.Start();
        }

        /// <summary>The open link to pump i, or null while it cannot be opened.</summary>
        protected abstract Stream GetStream(int i);
        /// <summary>Closes the link to pump i after a failure, or every link when i is 0.</summary>
        protected abstract void Drop(int i);
        /// <summary>
        /// The number put into each frame as decimal text, both to address the pump and to match
        /// its reply.
        /// </summary>
        protected abstract int Address(int i);

        /// <summary>Called after each finished sale has been logged.</summary>
        protected virtual void OnSaleLogged(int i)
        {
        }

        /// <summary>
        /// One try covers a whole pass, so an exception on pump k skips the remaining pumps until
        /// the next pass, about 100 ms later.
        /// </summary>
        private void PollLoop()
        {
            while (true)
            {
                try
                {
                    // bPumpServiceRunning records the last state, so each stop or start is acted
                    // on and logged once rather than on every pass.
                    if (Varia.PumpConfig.strStartPump == "2")
                    {
                        if (Varia.PumpData.bPumpServiceRunning)
                        {
                            Varia.PumpData.bPumpServiceRunning = false;
                            for (int i = 1; i <= Varia.MaxPump; i++) Varia.PumpData.FlagDisplayPumpCommSucceed[i] = false;
                            // Closes every link; after a restart GetStream reopens them lazily on
                            // first use.
                            Drop(0);
                            Eventlog.WriteToEventLog("Dung dieu khien cot bom", GetType().Name);
                        }
                    }
                    else
                    {
                        if (!Varia.PumpData.bPumpServiceRunning)
                        {
                            Varia.PumpData.bPumpServiceRunning = true;
                            Eventlog.WriteToEventLog("Bat dau dieu khien cot bom", GetType().Name);
                        }
                        // Bounded by both m_iMaxNozzle and MaxPump so the MaxPump+1 arrays are
                        // never indexed past their end.
                        for (int i = 1; i <= Varia.PumpConfig.m_iMaxNozzle && i <= Varia.MaxPump; i++)
                        {
                            PollPump(i);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.WriteToErrorLog(GetType().Name + ".PollLoop", ex.Message, ex.StackTrace);
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Order per pass: read status, detect the end of a sale, cancel, read totals, then only
        /// for a non-fueling pump send price, mode and preset.
        /// </summary>
        private void PollPump(int i)
        {
            string strReply = Exchange(i, "S");
            // Substring(1) drops the command letter. "S3;12500;250000;20000" splits into 3, 12500,
            // 250000 and 20000, which with default factors is 12.5 volume, 250000 amount and 20000
            // price.
            string[] arrValue = strReply == null ? null : strReply.Substring(1).Split(';');
            if (arrValue == null || arrValue.Length < 4)
            {
                Varia.PumpData.FlagDisplayPumpCommSucceed[i] = false;
                return;
            }
            Varia.PumpData.FlagDisplayPumpCommSucceed[i] = true;
            // A non-numeric status throws here and is caught and logged by PollLoop.
            int iStatus = Convert.ToInt32(arrValue[0]);
            Varia.PumpData.m_iNozzleStatus[i] = iStatus;
            Varia.PumpData.m_dNozzleFuelVolumn[i] = Scale(arrValue[1], Varia.PumpConfig.dbVolumeFactor[i], 0.001);
            Varia.PumpData.m_dNozzleAmount[i] = Scale(arrValue[2], Varia.PumpConfig.dbAmountFactor[i], 1);
            Varia.PumpData.m_dNozzlePrice[i] = Scale(arrValue[3], Varia.PumpConfig.dbPriceFactor[i], 1);
            // A preset transaction moves from 1 to 2 only once an A command was accepted and the
            // pump is seen fueling.
            if (iStatus == 3 && Varia.PumpData.b_SetTransactionS3[i] && Varia.PumpData.S3_StatusTransaction[i] == 1 && strPresetSent[i] != null)
            {
                Varia.PumpData.S3_StatusTransaction[i] = 2;
            }
            // A sale ends on the change from 3 to any other status. The values stored just above
            // are from this same reply, so EndOfSale logs the final figures.
            if (iLastStatus[i] == 3 && iStatus != 3)
            {
                EndOfSale(i);
            }
            iLastStatus[i] = iStatus;

            // Cancel is sent even while fueling. The request stays set and is retried every pass
            // until the pump answers C0.
            if (Varia.PumpData.b_RequestCancelPump[i] && Control(i, "C"))
            {
                Varia.PumpData.b_CancelPumpOK[i] = true;
                Varia.PumpData.b_RequestCancelPump[i] = false;
                Eventlog.WriteToEventLog("Da dung cot bom " + Varia.PumpConfig.longPumpId[i], "");
            }
            // This code only sets m_blNozzleReceiveTotalOK, and it clears neither flag.
            if (Varia.PumpData.m_blRequestTotal[i] && !Varia.PumpData.m_blNozzleReceiveTotalOK[i])
            {
                double[] arrTotal = ReadTotals(i);
                if (arrTotal != null)
                {
                    Varia.PumpData.m_dNozzleTotalVolumn[i] = arrTotal[0];
                    Varia.PumpData.m_dNozzleTotalAmount[i] = arrTotal[1];
                    Varia.PumpData.m_blNozzleReceiveTotalOK[i] = true;
                }
            }
            // A price change, mode switch or preset asked for during a sale waits here and is
            // retried on each pass once status leaves 3.
            if (iStatus == 3)
            {
                return;
            }
            // UnitPrice 21000 with factor 1 sends P21000, and with factor 10 sends P2100. On
            // refusal the flag stays set, so the command is sent again on the next pass.
            if (Varia.PumpData.b_HaveSubUnitPrice[i] && Control(i, "P" + Raw(Varia.PumpConfig.UnitPrice[i], Varia.PumpConfig.dbPriceFactor[i])))
            {
                Varia.PumpData.b_HaveSubUnitPrice[i] = false;
                Eventlog.WriteToEventLog("Da cai gia cot bom " + Varia.PumpConfig.longPumpId[i], Varia.PumpConfig.UnitPrice[i].ToString());
            }
            int iMode = Varia.PumpData.b_PumpS3[i] ? 1 : 2;
            // Sent when the wanted mode differs from the last accepted one, or when
            // S3BoolJustSetS3 forces a resend even though the mode is unchanged.
            if ((iModeSent[i] != iMode || Varia.PumpData.S3BoolJustSetS3[i]) && Control(i, "M" + iMode))
            {
                iModeSent[i] = iMode;
                // Clearing the preset lets an identical preset be sent again after the pump
                // re-enters locked mode.
                strPresetSent[i] = null;
                Varia.PumpData.S3BoolJustSetS3[i] = false;
            }
            if (iMode == 1 && Varia.PumpData.b_SetTransactionS3[i] && Varia.PumpData.S3_StatusTransaction[i] == 1)
            {
                // Amount 100000 and price 20000 with factor 1 give A100000;20000.
                string strPreset = "A" + Raw(Varia.PumpData.S3_Amount[i], Varia.PumpConfig.dbAmountFactor[i]) + ";" +
                                   Raw(Varia.PumpData.S3_UnitPrice[i], Varia.PumpConfig.dbPriceFactor[i]);
                if (strPreset != strPresetSent[i] && Control(i, strPreset))
                {
                    strPresetSent[i] = strPreset;
                    Eventlog.WriteToEventLog("Da gui lenh xuat hang cot bom " + Varia.PumpConfig.longPumpId[i], strPreset);
                }
            }
        }

        /// <summary>
        /// Closes a locked-mode transaction from 2 to 3 whatever the volume. A lift-and-hang with
        /// zero volume resets the state but writes no record.
        /// </summary>
        private void EndOfSale(int i)
        {
            if (Varia.PumpData.S3_StatusTransaction[i] == 2)
            {
                Varia.PumpData.S3_StatusTransaction[i] = 3;
                Varia.PumpData.b_SetTransactionS3[i] = false;
            }
            strPresetSent[i] = null;
            if (Varia.PumpData.m_dNozzleFuelVolumn[i] <= 0)
            {
                return;
            }
            // If the totals read fails, the record is still written, with 0 for both totals.
            double[] arrTotal = ReadTotals(i) ?? new double[2];
            DateTime dtNow = DateTime.Now;
            // Pumpid is written as a quoted string. The numbers use the invariant culture so the
            // decimal separator is always '.'.
            string strRecord = "{\"pumpid\":\"" + Varia.PumpConfig.longPumpId[i] + "\"" +
                ",\"volume\":" + Text(Varia.PumpData.m_dNozzleFuelVolumn[i]) +
                ",\"amount\":" + Text(Varia.PumpData.m_dNozzleAmount[i]) +
                ",\"price\":" + Text(Varia.PumpData.m_dNozzlePrice[i]) +
                ",\"totalvolume\":" + Text(arrTotal[0]) +
                ",\"totalamount\":" + Text(arrTotal[1]) +
                ",\"timelog\":\"" + dtNow.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\"" +
                ",\"aydate\":" + AyDate(dtNow) + "}";
            // Records accumulate comma-separated in strLog, and the whole accumulated text is
            // rewritten to the file each time; this code never shortens strLog.
            Varia.PumpData.strLog = string.IsNullOrEmpty(Varia.PumpData.strLog) ? strRecord : Varia.PumpData.strLog + "," + strRecord;
            Funcions.Writetxt(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pumplog.txt"), Varia.PumpData.strLog);
            Varia.PumpData.bHavePumpLog = true;
            Eventlog.WriteToEventLog("Ket thuc ban hang cot bom " + Varia.PumpConfig.longPumpId[i], strRecord);
            // Runs after the file write, so a driver's per-sale bookkeeping follows the logged
            // record.
            OnSaleLogged(i);
        }

        private double[] ReadTotals(int i)
        {
            string strReply = Exchange(i, "T");
            string[] arrValue = strReply == null ? null : strReply.Substring(1).Split(';');
            if (arrValue == null || arrValue.Length < 2)
            {
                return null;
            }
            // The same defaults as the status read: 0.001 for volume, 1 for amount.
            return new double[] { Scale(arrValue[0], Varia.PumpConfig.dbTotalVolumeFactor[i], 0.001),
                                  Scale(arrValue[1], Varia.PumpConfig.dbTotalAMountFactor[i], 1) };
        }

        /// <summary>Sends a control command; true when the pump accepted it.</summary>
        private bool Control(int i, string strCommand)
        {
            string strReply = Exchange(i, strCommand);
            if (strReply == null)
            {
                return false;
            }
            // Acceptance is an exact match, so P21000 needs the reply P0. The flag is written on
            // both outcomes, so a later accepted command clears it, while a missing reply leaves
            // it unchanged.
            bool bOK = strReply == strCommand.Substring(0, 1) + "0";
            Varia.PumpData.b_Uncontrolable[i] = !bOK;
            if (!bOK)
            {
                Eventlog.WriteToEventLog("Cot bom " + Varia.PumpConfig.longPumpId[i] + " tu choi lenh " + strCommand, strReply);
            }
            return bOK;
        }

        /// <summary>One frame out, the matching frame back (its text from the command letter on), or null.</summary>
        private string Exchange(int i, string strCommand)
        {
            Stream stream = GetStream(i);
            if (stream == null)
            {
                return null;
            }
            // Address 65 with command S gives the prefix 65:S, which a reply must start with to
            // count.
            string strHead = Address(i) + ":" + strCommand.Substring(0, 1);
            // A PumpTimeOut of 0 or below falls back to 500 ms.
            int iTimeOut = Varia.PumpConfig.PumpTimeOut > 0 ? Varia.PumpConfig.PumpTimeOut : 500;
            try
            {
                byte[] arrFrame = Encoding.ASCII.GetBytes("\x02" + Address(i) + ":" + strCommand + "\x03");
                stream.Write(arrFrame, 0, arrFrame.Length);
                // Each Read may block for up to iTimeOut, and the stopwatch bounds the whole wait.
                // A Read begun near the end can therefore stretch the wait to almost twice
                // iTimeOut.
                stream.ReadTimeout = iTimeOut;
                byte[] arrBuffer = new byte[256];
                string strRead = "";
                Stopwatch swWait = Stopwatch.StartNew();
                while (swWait.ElapsedMilliseconds < iTimeOut)
                {
                    int iRead = stream.Read(arrBuffer, 0, arrBuffer.Length);
                    if (iRead <= 0)
                    {
                        // A zero-byte read means the peer closed the link; throwing makes the
                        // catch below drop it so it is reopened later.
                        throw new IOException("Link closed");
                    }
                    strRead += Encoding.ASCII.GetString(arrBuffer, 0, iRead);
                    int iEnd;
                    // One read may hold several frames. Frames for another address or command are
                    // skipped, and text after the last ETX is kept for the next read.
                    while ((iEnd = strRead.IndexOf('\x03')) >= 0)
                    {
                        string strFrame = strRead.Substring(0, iEnd);
                        strRead = strRead.Substring(iEnd + 1);
                        // Keeps only the text after the last STX in the frame; with no STX,
                        // LastIndexOf gives -1 and the whole text is kept.
                        strFrame = strFrame.Substring(strFrame.LastIndexOf('\x02') + 1);
                        if (strFrame.StartsWith(strHead))
                        {
                            // The result starts at the command letter: 65:S3;... becomes S3;...
                            return strFrame.Substring(strHead.Length - 1);
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog(GetType().Name + ".Exchange pump " + Varia.PumpConfig.longPumpId[i], ex.Message, ex.GetType().Name);
                // For the serial drivers this closes the one shared port, cutting every pump on
                // the bus until it is reopened.
                Drop(i);
            }
            return null;
        }

        /// <summary>
        /// 12500 with factor 0.001 gives 12.5; a factor of 0 or below uses dbDefault. A non-integer
        /// raw value throws.
        /// </summary>
        private static double Scale(string strRaw, double dbFactor, double dbDefault)
        {
            return Math.Round(Convert.ToInt64(strRaw) * (dbFactor > 0 ? dbFactor : dbDefault), 6);
        }

        /// <summary>
        /// The inverse of Scale. Math.Round rounds halves to even, so 2105 with factor 10 gives
        /// 210.5 and sends 210.
        /// </summary>
        private static long Raw(long lngValue, double dbFactor)
        {
            return (long)Math.Round(lngValue / (dbFactor > 0 ? dbFactor : 1));
        }

        private static string Text(double dbValue)
        {
            return dbValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The service's own seconds count (TcpIp.getAydate).</summary>
        private static long AyDate(DateTime dt)
        {
            // Months take 32-day slots and years 13 of those, so the fields never overlap and
            // later times give larger values. For example, 1976-01-01 00:00:00 gives 32*86400 +
            // 86400 = 2851200.
            return (dt.Year - 1976L) * 13 * 32 * 86400 + dt.Month * 32L * 86400 + dt.Day * 86400L + dt.Hour * 3600 + dt.Minute * 60 + dt.Second;
        }
    }

    /// <summary>The serial transport: one port, "COM" + PumpComport, for every pump on the bus.</summary>
    public abstract class SerialPumpLink : PumpLink
    {
        /// <summary>
        /// A single port serves every pump on the bus, which is why Drop ignores i.
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// After a failed open, GetStream returns null for 5 s, so every pump on that pass fails
        /// fast instead of retrying the open.
        /// </summary>
        private DateTime dtRetry = DateTime.MinValue;

        protected override int Address(int i)
        {
            return Varia.PumpConfig.m_bPumpAddress[i];
        }

        protected override Stream GetStream(int i)
        {
            if (port != null && port.IsOpen)
            {
                return port.BaseStream;
            }
            if (DateTime.Now < dtRetry)
            {
                return null;
            }
            try
            {
                // Fixed at 9600 baud, 8 data bits, no parity, 1 stop bit.
                port = new SerialPort("COM" + Varia.PumpConfig.PumpComport, 9600, Parity.None, 8, StopBits.One);
                port.Open();
                Eventlog.WriteToEventLog("Mo cong " + port.PortName, GetType().Name);
                return port.BaseStream;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog(GetType().Name + ".Open COM" + Varia.PumpConfig.PumpComport, ex.Message, ex.GetType().Name);
                port = null;
                dtRetry = DateTime.Now.AddSeconds(5);
                return null;
            }
        }

        protected override void Drop(int i)
        {
            try
            {
                // Close errors are ignored so the port is always cleared and reopened on next use.
                if (port != null) port.Close();
            }
            catch (Exception)
            {
            }
            port = null;
        }
    }
}

namespace TPumpControls
{
    /// <summary>
    /// Has no members of its own; transport, addressing and polling come entirely from
    /// SerialPumpLink and PumpLink.
    /// </summary>
    public class TatsunoControls : PumpService.SerialPumpLink
    {
    }
}

namespace LPumpControls
{
    /// <summary>
    /// Identical in behaviour to TatsunoControls; only the class chosen from PumpConnect differs.
    /// </summary>
    public class LPumpControls : PumpService.SerialPumpLink
    {
    }
}

namespace NDPumpControls
{
    using PumpService;

    /// <summary>
    /// ND pumps: one TCP connection per pump. Also keeps each pump's sale counter (malanbom), which the
    /// service reads back from pumpindexnd.txt into MLBatStart at start.
    /// </summary>
    public class NDPumpControls : PumpLink
    {
        /// <summary>
        /// One connection per pump slot, so a pump that drops its link does not affect the others.
        /// </summary>
        private TcpClient[] arrClient = new TcpClient[Varia.MaxPump + 1];
        /// <summary>
        /// Per-pump back-off: an unreachable pump is retried only every 3 s, while the other pumps
        /// keep polling.
        /// </summary>
        private DateTime[] dtRetry = new DateTime[Varia.MaxPump + 1];

        protected override int Address(int i)
        {
            return Varia.PumpConfig.SubNozzle[i];
        }

        protected override Stream GetStream(int i)
        {
            // Connected reflects the last socket operation, so a silently closed peer is only
            // found when Exchange reads zero bytes and calls Drop.
            if (arrClient[i] != null && arrClient[i].Connected)
            {
                return arrClient[i].GetStream();
            }
            if (DateTime.Now < dtRetry[i])
            {
                return null;
            }
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult arConnect = client.BeginConnect(Varia.PumpConfig.strIPPumpAddress[i], Varia.PumpConfig.iIPPumpAddressPort[i], null, null);
                // Waits at most 1 s per connect attempt, which bounds how long one unreachable
                // pump stalls a polling pass.
                if (!arConnect.AsyncWaitHandle.WaitOne(1000))
                {
                    throw new TimeoutException("Connect timeout");
                }
                client.EndConnect(arConnect);
                client.NoDelay = true;
                arrClient[i] = client;
                Eventlog.WriteToEventLog("Ket noi cot bom " + Varia.PumpConfig.longPumpId[i], Varia.PumpConfig.strIPPumpAddress[i] + ":" + Varia.PumpConfig.iIPPumpAddressPort[i]);
                return client.GetStream();
            }
            catch (Exception ex)
            {
                // Releases the half-open client; the next attempt creates a fresh one.
                client.Close();
                dtRetry[i] = DateTime.Now.AddSeconds(3);
                ErrorLogger.WriteToErrorLog("NDPumpControls.Connect " + Varia.PumpConfig.strIPPumpAddress[i] + ":" + Varia.PumpConfig.iIPPumpAddressPort[i], ex.Message, ex.GetType().Name);
                return null;
            }
        }

        protected override void Drop(int i)
        {
            // With i equal to 0 this loops over pumps 1..MaxPump; otherwise it covers only pump i.
            for (int k = i == 0 ? 1 : i; k <= (i == 0 ? Varia.MaxPump : i); k++)
            {
                if (arrClient[k] != null) arrClient[k].Close();
                arrClient[k] = null;
            }
        }

        protected override void OnSaleLogged(int i)
        {
            // The counter of the pump whose sale was just logged goes up by one. The file is then
            // rewritten with every nozzle's counter, not just this one.
            Varia.PumpConfig.MLBatStart[i]++;
            string strData = "";
            for (int k = 1; k <= Varia.PumpConfig.m_iMaxNozzle; k++)
            {
                // malanbom is written as a quoted string, as is pumpid.
                strData += (k > 1 ? "," : "") + "{\"pumpid\":\"" + Varia.PumpConfig.longPumpId[k] + "\",\"malanbom\":\"" + Varia.PumpConfig.MLBatStart[k] + "\"}";
            }
            Funcions.Writetxt(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pumpindexnd.txt"), "{\"data\":[" + strData + "]}");
        }
    }
}
