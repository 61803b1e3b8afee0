/*
 * Polls a tank gauge console over TCP in a round-robin over tanks 1..NoOfTankVeederRoot. A timer
 * tick or a decoded reply moves on to the next tank and sends its pending command. A background
 * thread per connection feeds ASCII chunks into DataReceived. DataReceived buffers them until the
 * frame runs from SOH to ETX, decodes hex IEEE-754 fields into the public per-tank arrays, and
 * then advances. ScanInterval and DataReceived are both synchronized on the instance, so a reply
 * and a timeout never touch CurrentTank or CurrentCommand at the same time.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Timers;

namespace Tankservice
{
    /// <summary>
    /// TCP twin of TankVeederRoot: polls the gauge console at IpOfVeederRoot, port 10001, with the same frames
    /// (SOH + i201 / iA18 / i205 + two-digit tank), decodes the same replies at the same offsets and keeps the
    /// values in the same arrays, indexed by tank number.
    /// </summary>
    public class TankVeederRootTcp
    {
        public string strTankNumber_i201, strTankNumber_iA18;
        public Int32 CurrentTank, NoOfTankVeederRoot;
        public string DataBuffer = string.Empty;
        /// <summary>
        /// SOH opens and ETX closes each frame; both are ASCII control characters.
        /// </summary>
        char SOH = (char)0x01, ETX = (char)0x03;
        public Int32 WareHouseCode;

        TextLog textLog = new TextLog();

        Socket socket;
        System.Timers.Timer TimerScan = new System.Timers.Timer();

        /// <summary>
        /// Per-tank arrays have 13 slots, so tanks are numbered 1..12 and NoOfTankVeederRoot must
        /// not exceed 12.
        /// </summary>
        public int[] CurrentCommand = new int[13];
        public int[] TimeOutCount = new int[13];
        public bool bsocketsend = false;
        public bool bopen_tcp = false;
        public string[] strSerial_Number = new string[13];
        public float[] TotalLevel = new float[13];
        public float[] WaterLevel = new float[13];
        public float[] ProductLevel = new float[13];
        public float[] AvgTemperature = new float[13];
        public float[] CurrentTemperature1 = new float[13];
        public float[] CurrentTemperature2 = new float[13];
        public float[] CurrentTemperature3 = new float[13];
        public float[] CurrentTemperature4 = new float[13];
        public float[] CurrentTemperature5 = new float[13];
        public float[] CurrentTemperature6 = new float[13];
        public string[] strAlarmType = new string[13];
        /// <summary>
        /// Status is set to 1 when a tank's poll restarts or times out, and to 2 after a reply for
        /// that tank is decoded.
        /// </summary>
        public int[] Status = new int[13];

        /// <summary>
        /// Reads settings, starts the scan timer and connects to the gauge at IpOfVeederRoot:10001.
        /// </summary>
        public TankVeederRootTcp()
        {
            try
            {
                NoOfTankVeederRoot = Int32.Parse(ConfigurationManager.AppSettings["NoOfTankVeederRoot"].ToString());
                WareHouseCode = Int32.Parse(ConfigurationManager.AppSettings["WareHouseCode"].ToString());
                // Tank 1 starts on i201 and every other tank on iA18, which staggers the two
                // commands across neighbouring tanks.
                for (int i = 1; i < NoOfTankVeederRoot + 1; i++)
                {
                    if (i == 1) CurrentCommand[i] = 1;
                    else CurrentCommand[i] = 2;
                }
                TimerScan.Elapsed += new ElapsedEventHandler(ScanInterval);
                TimerScan.Interval = int.Parse(ConfigurationManager.AppSettings["INTERVAL"].ToString());
                // The timer is on before connect returns, so a tick can fire while the connection
                // is still being opened.
                TimerScan.Enabled = true;
                connect(ConfigurationManager.AppSettings["IpOfVeederRoot"].ToString(), 10001);
                CurrentTank = 1;
                SendCommand();
            }
            catch (Exception ex)
            {
                // A missing key or unparsable number stops construction here; anything after that
                // step, such as the connection, is not set up.
                textLog.WriteErrorlog(ex.Message, "", ex.Source, "Loi doc cau hinh");
            }
        }
        public void connect(string ip, int port)
        {
            try
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(ip, port);
                // The field and flag change only after Connect succeeds; on failure the flag goes
                // false and no reader thread is started.
                socket = s;
                bopen_tcp = true;
                Thread t = new Thread(delegate () { Receive(s); });
                t.IsBackground = true;
                t.Start();
            }
            catch (Exception ex)
            {
                bopen_tcp = false;
                textLog.WriteErrorlog(ex.Message, "", ex.Source, "Loi ket noi TCP " + ip);
            }
        }
        public void disconnect()
        {
            // The flag is cleared first so SendCommand stops writing. Nulling socket means the old
            // reader thread's exit check no longer matches.
            bopen_tcp = false;
            try
            {
                if (socket != null) socket.Close();
            }
            catch
            {
            }
            socket = null;
        }
        /// <summary>
        /// Every slot goes back to i201 with Status 1; the next timer tick wraps to tank 1.
        /// </summary>
        public void restart()
        {
            TimerScan.Enabled = false;
            for (int i = 1; i < 13; i++)
            {
                CurrentCommand[i] = 1;
                Status[i] = 1;
            }
            CurrentTank = NoOfTankVeederRoot;
            TimerScan.Enabled = true;
        }
        /// <summary>
        /// Reads until the peer closes (Receive returns 0) or an error is thrown.
        /// </summary>
        void Receive(Socket s)
        {
            byte[] arrBuffer = new byte[1024];
            try
            {
                int iReceived;
                while ((iReceived = s.Receive(arrBuffer)) > 0)
                    DataReceived(Encoding.ASCII.GetString(arrBuffer, 0, iReceived));
            }
            catch
            {
            }
            // Only the reader of the current socket clears the flag, so an old thread ending after
            // a reconnect cannot mark the new link closed.
            if (socket == s) bopen_tcp = false;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        void ScanInterval(object sender, ElapsedEventArgs e)
        {
            // A tick means no usable reply arrived, so the pending tank goes back to i201 and the
            // poll moves on; with 3 tanks, tank 3 times out and tank 1 is polled next.
            CurrentCommand[CurrentTank] = 1;
            TimeOutCount[CurrentTank] = 0;
            Status[CurrentTank] = 1;
            NextTank();
            SendCommand();
        }
        void SendCommand()
        {
            string[] commands = { "", "i201", "iA18", "i205" };
            int command = CurrentCommand[CurrentTank];
            if (command < 1 || command > 3) return;
            // Drops any partial earlier reply so it cannot prefix the new one.
            DataBuffer = string.Empty;
            TimerScan.Enabled = true;
            // For tank 3 on command 2, the frame is SOH + "iA18" + "03".
            string strsendData = SOH.ToString() + commands[command] + CurrentTank.ToString("00");
            try
            {
                // Nothing is sent unless both bopen_tcp and bsocketsend are true.
                if (bopen_tcp && bsocketsend) socket.Send(Encoding.ASCII.GetBytes(strsendData));
            }
            catch (Exception ex)
            {
                textLog.WriteErrorlog(ex.Message, "", ex.Source, "Loi gui TCP");
            }
        }
        /// <summary>
        /// Same framing as the serial class: a buffer from SOH to ETX is decoded by the command pending for
        /// CurrentTank (i201 89 chars, iA18 362 chars, i205 longer than 24); other buffers are dropped. A parse
        /// error turns the timer back on, so the poll moves on at the next tick.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void DataReceived(string data)
        {
            try
            {
                DataBuffer += data;
                // Three or fewer characters cannot hold a frame, so it waits for more data.
                if (DataBuffer.Length <= 3) return;
                if (DataBuffer[0] != SOH)
                {
                    DataBuffer = string.Empty;
                    SendCommand();
                    return;
                }
                // A frame without ETX at the end stays buffered for the next chunk.
                if (DataBuffer[DataBuffer.Length - 1] != ETX) return;
                string buffer = DataBuffer;
                DataBuffer = string.Empty;
                int tank = CurrentTank;
                switch (CurrentCommand[tank])
                {
                    case 1:
                        // A reply of the wrong length returns with the buffer already cleared; the
                        // timer keeps running, so the next tick advances.
                        if (buffer.Length != 89) return;
                        strTankNumber_i201 = buffer.Substring(17, 2);
                        if (tank == Convert.ToInt32(strTankNumber_i201))
                        {
                            Status[tank] = 2;
                            TimeOutCount[tank] = 0;
                            TimerScan.Enabled = false;
                            TotalLevel[tank] = (float)ConvertBinaryStringToFloat(buffer.Substring(50, 8));
                            WaterLevel[tank] = (float)ConvertBinaryStringToFloat(buffer.Substring(58, 8));
                            // For example, a total of 1500.0 and water of 20.0 gives a product
                            // level of 1480.0.
                            ProductLevel[tank] = TotalLevel[tank] - WaterLevel[tank];
                            AvgTemperature[tank] = (float)ConvertBinaryStringToFloat(buffer.Substring(66, 8));
                        }
                        // This runs even when the tank number in the reply does not match, so the
                        // next poll of this tank is iA18 either way.
                        CurrentCommand[tank] = 2;
                        break;
                    case 2:
                        if (buffer.Length != 362) return;
                        strTankNumber_iA18 = buffer.Substring(17, 2);
                        if (tank == Convert.ToInt32(strTankNumber_iA18))
                        {
                            Status[tank] = 2;
                            TimeOutCount[tank] = 0;
                            TimerScan.Enabled = false;
                            strSerial_Number[tank] = buffer.Substring(23, 6);
                            float[][] temperatures = { CurrentTemperature1, CurrentTemperature2, CurrentTemperature3, CurrentTemperature4, CurrentTemperature5, CurrentTemperature6 };
                            // Six temperatures are read from offsets 103, 111, …, 143, eight hex
                            // digits each.
                            for (int i = 0; i < 6; i++)
                                temperatures[i][tank] = (float)ConvertBinaryStringToFloat(buffer.Substring(103 + 8 * i, 8));
                        }
                        // With two tanks, tank 2 answers iA18 and switches to 1 because tank 1 is
                        // on 2. Tank 1 then answers iA18 and stays on 2 because tank 2 is now on
                        // 1.
                        if (CurrentCommand[PreviosTank(tank)] == 2) CurrentCommand[tank] = 1;
                        break;
                    case 3:
                        if (buffer.Length <= 24) return;
                        Status[tank] = 2;
                        TimeOutCount[tank] = 0;
                        TimerScan.Enabled = false;
                        // The two digits at offset 19 are a count, and twice that many characters
                        // are taken from offset 21; for example, "02" takes 4 characters.
                        strAlarmType[tank] = buffer.Substring(21, Convert.ToInt32(buffer.Substring(19, 2)) * 2);
                        CurrentCommand[tank] = 1;
                        break;
                    default:
                        // An unknown command returns without advancing, so only the timer moves
                        // the poll on.
                        return;
                }
                NextTank();
                SendCommand();
            }
            catch
            {
                // Bad hex or a short substring lands here with the buffer already cleared; turning
                // the timer on lets the next tick move the poll on.
                TimerScan.Enabled = true;
            }
        }
        /// <summary>
        /// Eight hex digits of an IEEE-754 single, decoded as the serial class does: sign x 2^(e-127) x (1 + m/2^23), 0 for e = 0.
        /// </summary>
        private double ConvertBinaryStringToFloat(string hexvalue)
        {
            // Convert.ToInt32 maps values from 80000000 to FFFFFFFF to negative ints, and their
            // 32-bit binary string keeps the sign bit.
            string strBinary = Convert.ToString(Convert.ToInt32(hexvalue, 16), 2).PadLeft(32, '0');
            int exponet = Convert.ToInt32(strBinary.Substring(1, 8), 2);
            int ieee_754 = Convert.ToInt32(strBinary.Substring(9, 23), 2);
            // For "C1200000": sign 1, exponent 130 and mantissa 2097152 give 2^3 × 1.25 = 10,
            // returned as −10. Exponent 255 gets no special case.
            double result = (exponet == 0 ? 0 : Math.Pow(2, exponet - 127)) * (1d + (ieee_754 / 8388608d));
            return strBinary[0] == '0' ? result : -result;
        }
        public void NextTank()
        {
            // With 3 tanks the order is 1, 2, 3, 1.
            if (CurrentTank < NoOfTankVeederRoot) CurrentTank = CurrentTank + 1;
            else CurrentTank = 1;
        }
        public Int32 PreviosTank(int CurrentTank)
        {
            // The parameter hides the field of the same name; tank 1's neighbour is the last tank.
            return CurrentTank == 1 ? NoOfTankVeederRoot : CurrentTank - 1;
        }
    }
}
