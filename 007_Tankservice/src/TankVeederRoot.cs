/*
 * Polls a set of tank gauges over one serial port, one tank at a time, and keeps each tank's
 * latest readings in arrays indexed by tank number. SendData writes a request frame.
 * serialPort_DataReceived gathers the reply, decodes it into the arrays, advances CurrentTank and
 * sends the next request at once. ScanInterval fires on a timer and moves the poll on when no
 * usable reply came. Both handlers are synchronized on the instance, so they never run together,
 * and they share CurrentTank, CurrentCommand and DataBuffer under that lock.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Configuration;

namespace Tankservice
{
    public class TankVeederRoot
    {
        /// <summary>
        /// Two-digit tank numbers copied from characters 17–18 of the last complete i201 or iA18
        /// reply.
        /// </summary>
        public string strTankNumber_i201, strTankNumber_iA18;
        /// <summary>
        /// CurrentTank is the 1-based tank being polled and runs from 1 to NoOfTankVeederRoot, then
        /// wraps back to 1.
        /// </summary>
        public Int32 CurrentTank, NoOfTankVeederRoot;
        /// <summary>
        /// Holds reply text gathered across DataReceived events. It is cleared by SendData before
        /// each request, whenever a frame is complete, and whenever the text does not start with
        /// SOH.
        /// </summary>
        public string DataBuffer = string.Empty;
        /// <summary>
        /// Every request starts with SOH, and a reply counts as complete only once it starts with
        /// SOH and ends with ETX.
        /// </summary>
        char SOH = (char)0x01, ETX = (char)0x03;
        public Int32 WareHouseCode;

        TextLog textLog = new TextLog();

        SerialPort serialPort = new SerialPort();
        System.Timers.Timer TimerScan = new System.Timers.Timer(); 

        /// <summary>
        /// Per-tank arrays are indexed by tank number, so slot 0 is unused and at most 12 tanks
        /// fit. CurrentCommand holds the next request for each tank: 1 for i201, 2 for iA18, 3 for
        /// i205.
        /// </summary>
        public int[] CurrentCommand = new int[13];
        public int[] TimeOutCount = new int[13];
        /// <summary>
        /// SendData writes to the port only while this is true, and nothing in this class sets it.
        /// </summary>
        public bool strartapp= false;
        public bool bopen_comport = false;
        public string[] strSerial_Number = new string[13];
        public string[] strTotalHeight = new string[13];
        public string[] strWater = new string[13];
        public string[] strTemperature = new string[13];
        public string[] strTemperature1 = new string[13];
        public string[] strTemperature2 = new string[13];
        public string[] strTemperature3 = new string[13];
        public string[] strTemperature4 = new string[13];
        public string[] strTemperature5 = new string[13];
        public string[] strTemperature6 = new string[13];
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
        public float[] CurrentTemperature7 = new float[13];
        public string[] strNumberAlarm = new string[13];
        public string[] strAlarmType = new string[13];
        public int[] NumberAlarm = new int[13];
        /// <summary>
        /// Status is set to 1 when the timer moves off a tank or on restart, and to 2 when a reply
        /// for that tank is decoded.
        /// </summary>
        public int[] Status = new int[13];


        /// <summary>
        /// Reads settings, starts the scan timer, opens the port and sends the first request. Any
        /// failure outside the port block is logged, leaving the object only partly set up.
        /// </summary>
        public TankVeederRoot()
        {
            try 
	        {	        
                // A missing key makes ToString throw, which lands in the outer catch and skips all
                // setup below.
                NoOfTankVeederRoot =Int32.Parse( ConfigurationManager.AppSettings["NoOfTankVeederRoot"].ToString());
                WareHouseCode = Int32.Parse(ConfigurationManager.AppSettings["WareHouseCode"].ToString());
                
                // Tank 1 begins with i201 and every other tank with iA18, which staggers the two
                // requests across tanks. A count above 12 overruns the arrays and throws into the
                // outer catch.
                for (int i = 1; i < NoOfTankVeederRoot + 1; i++)
                {
                    if (i == 1) CurrentCommand[i] = 1;
                    else CurrentCommand[i] = 2;
                }

                // The timer runs from here on, so ticks can arrive before the port is open;
                // SendData skips the write while the port is closed.
                TimerScan.Elapsed += new ElapsedEventHandler(ScanInterval);
                TimerScan.Interval = int.Parse(ConfigurationManager.AppSettings["INTERVAL"].ToString());
                TimerScan.Enabled = true;
                
                // add event handlers
                serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(serialPort_DataReceived);
                // get available ports
                string[] ArrayComPortsNames =  System.IO.Ports.SerialPort.GetPortNames();
                // open port
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                try
                {
                    serialPort.PortName = ConfigurationManager.AppSettings["PORTNAME"].ToString();
                    serialPort.BaudRate = Int32.Parse(ConfigurationManager.AppSettings["BAUDRATE"].ToString());
                    serialPort.DataBits = Int32.Parse(ConfigurationManager.AppSettings["DATABITS"].ToString());
                    serialPort.Parity = System.IO.Ports.Parity.None;
                    serialPort.StopBits = System.IO.Ports.StopBits.One;
                    serialPort.Handshake = System.IO.Ports.Handshake.None;
                    serialPort.Open();
                    MonoHost.StartDataPump(serialPort);
                    bopen_comport = true;
                }
                catch (Exception ex)
                {
                    // A port failure is logged and setup continues, so the first request below is
                    // still built but not written.
                    bopen_comport = false;
                    textLog.WriteErrorlog(ex.Message, "", ex.Source,"Lỗi cổng COM");
                }
                //request first Tank
                CurrentTank = 1;
                Request_i201(CurrentTank);
	        }
	        catch (Exception ex)
	        {
                textLog.WriteErrorlog(ex.Message, "", ex.Source, "Lỗi đọc cấu hình");
	        }
        }
        //--------------------TIMER FUCNTION--------------//
        [MethodImpl(MethodImplOptions.Synchronized)]
        void ScanInterval(object sender, ElapsedEventArgs e)
        {
            // A tick means the tank being left gave no decoded reply within one interval. The
            // count is cleared whenever it reaches 1, so the test below holds on every tick, and
            // that tank's next request is reset to i201 with Status 1.
            TimeOutCount[CurrentTank]++;
            if (TimeOutCount[CurrentTank] >= 1)
            {
                CurrentCommand[CurrentTank] = 1;
                TimeOutCount[CurrentTank] = 0;
                Status[CurrentTank] = 1;
            }
            // The poll then wraps past the last tank (with 4 tanks, tank 4 moves to 1), and the
            // new tank's pending command is sent.
            if (CurrentTank == NoOfTankVeederRoot) CurrentTank = 1;
            else CurrentTank++;

            switch (CurrentCommand[CurrentTank])
            {
                case 1:
                    Request_i201(CurrentTank); 
                    break;
                case 2:
                    Request_iA18(CurrentTank);
                    break;
                case 3:
                    Request_i205(CurrentTank);
                    break;
                // Any other command value sends nothing, and the next tick moves on.
                default:
                    break;
            }
        }
        /// <summary>
        /// Each request is the command text followed by the tank number, framed by SendData.
        /// </summary>
        void Request_i201(int TankNo)
        {
            SendData("i201", TankNo);
        }
        void Request_iA18(int TankNo)
        {
            SendData("iA18", TankNo);
        }
        void Request_i205(int TankNo)
        {
            SendData("i205", TankNo);
        }
        /// <summary>
        /// Reopens the port under a new name with the configured speed and data bits, rereads the
        /// tank count, and sets every slot to i201 with Status 1. The timer is stopped first and
        /// turned back on only if all of this succeeds.
        /// </summary>
        public void restart(string portname)
        {
            TimerScan.Enabled = false;
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            try
            {
                serialPort.PortName = portname;
                serialPort.BaudRate = Int32.Parse(ConfigurationManager.AppSettings["BAUDRATE"].ToString());
                serialPort.DataBits = Int32.Parse(ConfigurationManager.AppSettings["DATABITS"].ToString());
                serialPort.Parity = System.IO.Ports.Parity.None;
                serialPort.StopBits = System.IO.Ports.StopBits.One;
                serialPort.Handshake = System.IO.Ports.Handshake.None;
                serialPort.Open();
                MonoHost.StartDataPump(serialPort);
                bopen_comport = true;
                NoOfTankVeederRoot = Int32.Parse(ConfigurationManager.AppSettings["NoOfTankVeederRoot"].ToString());
                // All 12 slots are reset, not only the configured tanks.
                for (int i = 1; i < 13; i++)
                {
                    CurrentCommand[i] = 1;
                    Status[i] = 1;
                }
                // Starting at the last tank makes the first tick wrap to tank 1 and send its i201;
                // nothing is sent before then.
                CurrentTank = NoOfTankVeederRoot;
                TimerScan.Enabled = true;
            }
            catch (Exception ex)
            {
                bopen_comport = false;
                textLog.WriteErrorlog(ex.Message, "", ex.Source, "Lỗi cổng COM");
            }
        }
        /// <summary>
        /// Builds SOH, the command and a two-digit tank number: tank 3 gives SOH + "i20103" and
        /// tank 11 gives SOH + "i20111". No ETX or other terminator is added.
        /// </summary>
        void SendData(string Data, int TankNo)
        {
            // Clearing the buffer drops any partial reply to the previous request, and enabling
            // the timer makes sure an unanswered request is followed by a tick.
            DataBuffer = string.Empty;
            TimerScan.Enabled = true;
            string strsendData = "";
            strsendData += SOH.ToString();
            strsendData += Data;
            if (TankNo <= 9)
            {
                strsendData += "0";
                strsendData += TankNo.ToString();
            }
            else strsendData += TankNo.ToString();
            // Nothing is written unless the port is open and strartapp is true, but the buffer and
            // timer are updated either way.
            if (serialPort.IsOpen && strartapp==true) serialPort.Write(strsendData);
        }
        /// <summary>
        /// Collects chunks until the buffer starts with SOH and ends with ETX, then decodes by the
        /// command pending for CurrentTank. A parse error turns the timer back on, so the poll
        /// moves on at the next tick.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                DataBuffer += serialPort.ReadExisting();
                // Text of three characters or fewer is kept and waits for more.
                if (DataBuffer.Length > 3)
                {
                    // A buffer that does not begin with SOH is dropped, and the pending request
                    // for CurrentTank is sent again.
                    if (DataBuffer.Substring(0, 1) == SOH.ToString())
                    {
                        if (DataBuffer.Substring(0, 1) == SOH.ToString() && DataBuffer.Substring(DataBuffer.Length - 1, 1) == ETX.ToString())
                        {
                            // The reply is read as the answer to CurrentCommand of CurrentTank, so
                            // which command it answers is judged by its length alone.
                            switch (CurrentCommand[CurrentTank])
                            {
                                #region i201
                                case 1:
                                    // A complete 24-character frame is discarded without
                                    // advancing. The request is not resent, so the next tick moves
                                    // on.
                                    if (DataBuffer.Length == 24)
                                    {
                                        DataBuffer = string.Empty;
                                    }
                                    // An 89-character frame carries three 8-hex-digit IEEE 754
                                    // values at offsets 50, 58 and 66, stored as total height,
                                    // water and temperature. Product level is the difference of
                                    // the first two; for example, 10.0 total and 1.5 water give
                                    // 8.5.
                                    if (DataBuffer.Length == 89)
                                    {
                                        strTankNumber_i201 = DataBuffer.Substring(17, 2);
                                        // Values are stored only when the frame's tank number
                                        // matches, but a mismatch still advances the poll. A
                                        // non-numeric tank field throws into the catch.
                                        if (CurrentTank==Convert.ToInt32(strTankNumber_i201))
                                        {
                                            Status[CurrentTank] = 2;
                                            TimeOutCount[CurrentTank] = 0;
                                            // Stopping the timer here and re-enabling it in
                                            // SendData restarts the interval, so the next request
                                            // gets a full interval to be answered.
                                            TimerScan.Enabled = false;
                                            strTotalHeight[CurrentTank] = DataBuffer.Substring(50, 8);
                                            strWater[CurrentTank] = DataBuffer.Substring(58, 8);
                                            strTemperature[CurrentTank] = DataBuffer.Substring(66, 8);
                                            TotalLevel[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTotalHeight[CurrentTank]));
                                            WaterLevel[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strWater[CurrentTank]));
                                            ProductLevel[CurrentTank] = TotalLevel[CurrentTank] - WaterLevel[CurrentTank];
                                            AvgTemperature[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature[CurrentTank]));
                                        }
                                        // This tank's next request becomes iA18; then the poll
                                        // moves to the next tank and sends its pending command
                                        // straight away.
                                        CurrentCommand[CurrentTank] = 2;
                                        NextTank();
                                        DataBuffer = string.Empty;
                                        CheckSendData();
                                    }
                                    break;
                                #endregion
                                #region iA18
                                case 2:
                                    if (DataBuffer.Length == 24)
                                    {
                                        DataBuffer = string.Empty;
                                    }
                                    // A 362-character frame gives a 6-character field at offset 23
                                    // and six 8-hex-digit temperatures at offsets 103 through 143,
                                    // in steps of 8.
                                    if (DataBuffer.Length == 362)
                                    {
                                        strTankNumber_iA18 = DataBuffer.Substring(17, 2);
                                        if (CurrentTank == Convert.ToInt32(strTankNumber_iA18))
                                        {
                                            Status[CurrentTank] = 2;
                                            TimeOutCount[CurrentTank] = 0;
                                            TimerScan.Enabled = false;
                                            strSerial_Number[CurrentTank] = DataBuffer.Substring(23, 6);
                                            strTemperature1[CurrentTank] = DataBuffer.Substring(103, 8);
                                            strTemperature2[CurrentTank] = DataBuffer.Substring(111, 8);
                                            strTemperature3[CurrentTank] = DataBuffer.Substring(119, 8);
                                            strTemperature4[CurrentTank] = DataBuffer.Substring(127, 8);
                                            strTemperature5[CurrentTank] = DataBuffer.Substring(135, 8);
                                            strTemperature6[CurrentTank] = DataBuffer.Substring(143, 8);
                                            CurrentTemperature1[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature1[CurrentTank]));
                                            CurrentTemperature2[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature2[CurrentTank]));
                                            CurrentTemperature3[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature3[CurrentTank]));
                                            CurrentTemperature4[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature4[CurrentTank]));
                                            CurrentTemperature5[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature5[CurrentTank]));
                                            CurrentTemperature6[CurrentTank] = (float)(ConvertBinaryStringToFloat(ref strTemperature6[CurrentTank]));
                                        }
                                        // This tank goes back to i201 only if the tank before it
                                        // is set to iA18. With 3 tanks from a fresh start, tank 2
                                        // answers iA18 while tank 1 is at 2, so tank 2 turns to 1;
                                        // tank 3 then sees tank 2 at 1 and stays at 2.
                                        if (CurrentCommand[PreviosTank(CurrentTank)] == 2)
                                        {
                                            CurrentCommand[CurrentTank] = 1;
                                        }
                                        NextTank();
                                        DataBuffer = string.Empty;
                                        CheckSendData();
                                    }
                                    break;
                                #endregion
                                #region i205
                                case 3:
                                    if (DataBuffer.Length == 24)
                                    {
                                        DataBuffer = string.Empty;
                                    }
                                    // Alarm count is two digits at 19, followed by two characters
                                    // per alarm, e.g. "02" reads 4 characters from 21. A count
                                    // larger than the frame throws, and the catch turns the timer on.
                                    if (DataBuffer.Length > 24)
                                    {
                                        Status[CurrentTank] = 2;
                                        TimeOutCount[CurrentTank] = 0;
                                        TimerScan.Enabled = false;
                                        strNumberAlarm[CurrentTank] = DataBuffer.Substring(19, 2);
                                        NumberAlarm[CurrentTank] = Convert.ToInt32(strNumberAlarm[CurrentTank]);
                                        strAlarmType[CurrentTank] = DataBuffer.Substring(21, NumberAlarm[CurrentTank] * 2);
                                        CurrentCommand[CurrentTank] = 1;
                                        NextTank();
                                        DataBuffer = string.Empty;
                                        CheckSendData();
                                    }
                                    break;
                                #endregion
                                default:
                                    break;
                            }
                            // Every complete frame ends with an empty buffer, including frames
                            // whose length no case accepted.
                            DataBuffer = string.Empty;
                        }
                    }
                    else
                    {
                        // Text that does not start with SOH is discarded.
                        DataBuffer = string.Empty;
                        CheckSendData();
                    }
                }
            }
            catch
            {
                TimerScan.Enabled = true;
            }

        }
        private void CheckSendData()
        {
            switch (CurrentCommand[CurrentTank])
            {
                case 1:
                    Request_i201(CurrentTank);
                    break;
                case 2:
                    Request_iA18(CurrentTank);
                    break;
                case 3:
                    Request_i205(CurrentTank);
                    break;
                default:
                    break;
            }
        }
        //------PRIVATE CONVERT---------------//
        private double ConvertBinaryStringToFloat(ref string hexvalue)
        {
            // Reads 8 hex digits as an IEEE 754 single: a sign bit, an 8-bit exponent and a 23-bit
            // fraction, giving ±2^(exponent−127) × (1 + fraction/2^23). For "41200000", exponent
            // 130 and fraction 0x200000 give 8 × 1.25 = 10.0. Non-hex text, or more than 8 digits,
            // throws.
            string strBinary = "";
            string zero = "0";
            strBinary = Convert.ToString(Convert.ToInt32(hexvalue, 16), 2);
            // Leading zeros dropped by the base-2 conversion are put back so the bit positions
            // below line up; a value with the top bit set already has 32 digits.
            while (strBinary.Length != 32)
            {
                strBinary = zero + strBinary;
            }
            string signB = strBinary.Substring(0, 1);
            string exp2 = strBinary.Substring(1, 8);
            string IEEE754 = strBinary.Substring(9, 23);
            int sign = Int32.Parse(signB);
            int exponet = Convert.ToInt32(exp2, 2);
            int ieee_754 = Convert.ToInt32(IEEE754, 2);
            // An exponent of 0 gives 0, so denormal values read as zero.
            double pow_7f = exponet == 0 ? 0 : Math.Pow(2, exponet - 127);
            double pow_7f_ieee = 1d + (ieee_754 / 8388608d);
            double result;
            if (sign == 0) result = pow_7f * pow_7f_ieee;
            else result = -(pow_7f * pow_7f_ieee);
            return result;
        }
        /// <summary>
        /// Advances CurrentTank by one, wrapping from NoOfTankVeederRoot back to 1.
        /// </summary>
        public void NextTank()
        {
            if (CurrentTank < NoOfTankVeederRoot)
            {
                CurrentTank = CurrentTank + 1;
            }
            else
            {
                CurrentTank = 1;
            }
        }
        /// <summary>
        /// Returns the tank before the given one, wrapping 1 to NoOfTankVeederRoot. The parameter
        /// hides the CurrentTank field.
        /// </summary>
        public Int32 PreviosTank(int CurrentTank)
        {
            Int32 temPre;
            if (CurrentTank == 1)
                temPre = NoOfTankVeederRoot;
            else
                temPre = CurrentTank - 1;
            return temPre;
        }
    }
}
