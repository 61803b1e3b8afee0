/*
 * Runs as a service that keeps the latest per-tank level, water, temperature and serial readings
 * and answers JSON requests over a loopback TCP listener. The constructor starts the listener
 * thread. When appSettings mark a saved configuration, it also rebuilds the tank tables and
 * creates the TCP or serial driver chosen by ModeOfVeederRoot. A one-second timer copies driver
 * readings into this class's arrays, indexed by tank address. Each connection thread frames a
 * request up to EOT and dispatches on apiname to the control, config or status handler. The
 * handlers exchange request and reply through thread-static fields, while bconfig and bstartapp
 * gate copying and status replies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Net;
using System.Timers;
using System.Configuration;
using System.IO;
using System.Data.SqlClient;
using System.Threading;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Tankservice
{
    /// <summary>
    /// Summary description for Service1.
    /// </summary>
    public class Service1 : System.ServiceProcess.ServiceBase
    {
		/// <summary>
		/// Driver used in mode 2. Only the constructor and functankconfig create it, and timer_Tick
		/// polls it, so it stays null until one of them runs in that mode.
		/// </summary>
		public TankVeederRoot Tank_VeederRoot;
		/// <summary>
		/// Driver used in mode 1. Only the constructor and functankconfig create it; it is null
		/// until then.
		/// </summary>
		public TankVeederRootTcp Tank_VeederRootTcp;
        /// <summary>
        /// Created in OnStart; OnStop dereferences it.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Per-address communication state copied from the active driver on each tick: 2 lets
        /// readings be copied, 1 counts toward the timeout in timerout. Every per-address array has
        /// 13 slots, so addresses index directly; the tick loop starts at 1 and never fills slot 0.
        /// </summary>
        public int[] Status = new int[13];
        private TextLog textlog = new TextLog();
        /// <summary>
        /// Written only in the mode 2 branch of timer_Tick; the status reply reads strSerial_Number
        /// instead.
        /// </summary>
        public string[] Serial_Number = new string[13];
        public float[] TotalLevel = new float[13];
        public float[] WaterLevel = new float[13];
        public float[] ProductLevel = new float[13];
        public float[] AvgTemperature = new float[13];
        public string[] strSerial_Number = new string[13];
        /// <summary>
        /// Starts at 1 for every address, so status replies report 1 until the first tick that sees
        /// driver status 2. The reply sends it as a string.
        /// </summary>
        public int[] comstatus = new int[] {1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1};
        /// <summary>
        /// Indexed by tank position 1..totaltank, not by address. tankadress[i] maps a position to
        /// the address that indexes the reading arrays; for example, tankadress[2] = 5 means the
        /// second tank's readings sit in slot 5.
        /// </summary>
        public int[] tankid = new int [13];
        public int[] tankadress = new int [13];
        /// <summary>
        /// Highest configured address; the tick loop visits addresses 1 through this value.
        /// </summary>
        public int NoOfTankVeederRoot = 0;
        public int totaltank;
        /// <summary>
        /// bconfig becomes true once a configuration is loaded or accepted. bstartapp gates both
        /// tick copying and status replies, and tankcontrol start and stop set and clear it.
        /// </summary>
        public bool bconfig = false;
        public bool bstartapp = false;
        /// <summary>
        /// Last result of a checkstatus 2 query. Each field is updated only in its own mode's
        /// branch.
        /// </summary>
        public bool bVeederoot_running = false;
        public bool bVeederootTcp_running = false;
        /// <summary>
        /// Set from appSettings in the constructor; when true, every received request and sent
        /// reply is written to the event log.
        /// </summary>
        public bool bLog_data_api = false;

        /// <summary>
        /// 1 selects the TCP driver and 2 the serial driver. It is read once at construction and
        /// overwritten by Checkcomvalue whenever a config request carries a valid port.
        /// </summary>
        private int ModeVeederRoot;
        /// <summary>
        /// Semicolon-joined address list. The reconfiguration path also rebuilds it.
        /// </summary>
        public string strtankadress = "";
        public string strtankid = "";
        /// <summary>
        /// Counts consecutive ticks in which an address reports status 1; any other status resets
        /// it to 0.
        /// </summary>
        public int[] timerout = new int[13];
        public float[] CurrentTemperature1 = new float[13];
        public float[] CurrentTemperature2 = new float[13];
        public float[] CurrentTemperature3 = new float[13];
        public float[] CurrentTemperature4 = new float[13];
        public float[] CurrentTemperature5 = new float[13];
        /// <summary>
        /// Terminates every request frame the reader accepts and every reply it sends.
        /// </summary>
        private char eot = (char)4;
        private System.Threading.Thread t = null;
        /// <summary>
        /// Endpoint and socket are created and used only by the listener thread.
        /// </summary>
        private System.Net.IPEndPoint IPadr;
        private System.Net.Sockets.Socket sock;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Each connection thread gets its own copy of these. ReadSocket stores the request in
        /// strRequest and reads the handler's reply from result or collectionResult on the same
        /// thread, so concurrent connections do not overwrite each other's request or reply.
        /// </summary>
        [ThreadStatic] static string strRequest, collectionResult, result;
        /// <summary>
        /// Scratch list for building one status reply; it is cleared after serializing.
        /// </summary>
        [ThreadStatic] static List<tankdata> tankdatas;
        public Service1()
        {
            /* Goi component*/
            InitializeComponent();
            // The listener runs on its own thread because TcpIP blocks in the accept loop.
            // IsBackground keeps that thread from holding the process open. The variable is a
            // local and does not set the field t.
            System.Threading.Thread t = new System.Threading.Thread(delegate ()
            {
                // Port the loopback listener binds to.
                int port = 60002;
                TcpIP(port);
            });
            t.IsBackground = true;
            t.Start();

            // Parsed before the try, so it applies whether or not a saved configuration exists.
            ModeVeederRoot = int.Parse(ConfigurationManager.AppSettings["ModeOfVeederRoot"].ToString());
            try
            {
                // Any nonzero value enables request and reply logging; 0 disables it.
                int iLog_data_api = int.Parse(ConfigurationManager.AppSettings["bLog_data_api"].ToString());
                switch (iLog_data_api)
                {
                    case 0:
                        bLog_data_api = false;
                        break;
                    default:
                        bLog_data_api = true;
                        break;
                }
                // functankconfig writes First_config = 1 only after a first configuration
                // succeeds, so this reload path runs only after that.
                if (int.Parse(ConfigurationManager.AppSettings["First_config"].ToString()) == 1) //Neu da nap cau hinh thi tu dong doc file cau hinh
                {
                    totaltank = int.Parse(ConfigurationManager.AppSettings["totaltank"].ToString());
                    NoOfTankVeederRoot = int.Parse(ConfigurationManager.AppSettings["NoOfTankVeederRoot"].ToString());
					               
					// Both lists are semicolon-separated in tank position order. For example,
					// "3;1;5" gives tankadress[1]=3, [2]=1 and [3]=5. A list shorter than
					// totaltank throws inside the loop, and the catch below logs it with bconfig
					// still false.
					strtankadress = ConfigurationManager.AppSettings["listtankadress"];
					strtankid = ConfigurationManager.AppSettings["listtankid"];
					String[] ardtankadress = strtankadress.Split(';');
					String[] ardtankid = strtankid.Split(';');
					// Positions are 1-based, so list entry i-1 fills slot i.
					for (int i = 1; i <= totaltank; i++)
					{
						tankadress[i] = Convert.ToInt32(ardtankadress[i-1]);
						tankid[i] = Convert.ToInt32(ardtankid[i-1]);
					}
                    // Only mode 1 or 2 creates a driver. Any other value leaves both drivers null,
                    // and timer_Tick then copies nothing because it checks for these two modes.
                    if (ModeVeederRoot == 1)
                    {
                        Tank_VeederRootTcp = new TankVeederRootTcp();
                        Tank_VeederRootTcp.bsocketsend = true;
                    }
                    if (ModeVeederRoot == 2)
                    {
                        Tank_VeederRoot = new TankVeederRoot();
                        Tank_VeederRoot.strartapp = true;
                    }
					
					// With both flags set, the timer starts copying readings and tankstatus
					// returns data without waiting for a tankconfig request.
					bconfig = true;
					bstartapp = true;
					textlog.WriteEventlog("Load lai cau hinh da luu thanh cong",strtankid+"|"+strtankadress);
				}else
				{
					textlog.WriteEventlog("Chua co cau hinh. Cho GaldevioGateway nap cau hinh","");
				}
			}
			catch(Exception er)
			{
				textlog.WriteErrorlog("Loi doc file config",er.Message,er.Source,er.StackTrace);
			}
        }
        /// <summary>
        /// Thuc hien tac vu trong control
        /// </summary>

        protected override void OnStart(string[] args)
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads, so timer_Tick runs
            // alongside the socket threads.
            timer = new System.Timers.Timer();
            // 1000 ms per tick, so the 100-tick limit in timer_Tick is roughly 100 seconds of
            // continuous status 1.
            this.timer.Interval = 1000;
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);
            this.timer.Enabled = true;
            textlog.WriteEventlog("Service start", "");
        }
        private void timer_Tick(object sender, ElapsedEventArgs args)
        {
            // Copying happens only in the configured mode and while bstartapp is set. After a
            // tankcontrol stop, the last copied values stay frozen.
            if (ModeVeederRoot == 1 && bstartapp)
            {
                // Visits addresses 1 through NoOfTankVeederRoot inclusive, including addresses
                // that no tank position maps to.
                for (int i = 1; i < NoOfTankVeederRoot+1; i++)
                {
                    Status[i] = Tank_VeederRootTcp.Status[i];
                    // For example, if an address reports 1 on 100 ticks in a row, timerout reaches
                    // 100 on the hundredth tick and the wipe branch below fires.
                    if (Status[i] == 1) timerout[i]++;
                    else timerout[i] = 0;
                    // Status 2 has just reset timerout to 0, so the limit check always passes in
                    // this branch.
                    if (Status[i] == 2 && timerout[i] < 100)
                    {
                        TotalLevel[i] = Tank_VeederRootTcp.TotalLevel[i];
                        WaterLevel[i] = Tank_VeederRootTcp.WaterLevel[i];
                        AvgTemperature[i] = Tank_VeederRootTcp.AvgTemperature[i];
                        strSerial_Number[i] = Tank_VeederRootTcp.strSerial_Number[i];
                        // Product level is derived, not read. For example, total 1500 and water
                        // 200 give 1300.
                        ProductLevel[i] = TotalLevel[i] - WaterLevel[i];
                        CurrentTemperature1[i] = Tank_VeederRootTcp.CurrentTemperature1[i];
                        CurrentTemperature2[i] = Tank_VeederRootTcp.CurrentTemperature2[i];
                        CurrentTemperature3[i] = Tank_VeederRootTcp.CurrentTemperature3[i];
                        CurrentTemperature4[i] = Tank_VeederRootTcp.CurrentTemperature4[i];
                        CurrentTemperature5[i] = Tank_VeederRootTcp.CurrentTemperature5[i];
                        comstatus[i] = 2;
                    }
                    // Wipe on timeout: the driver's own arrays are zeroed first and then copied
                    // back, so the driver and this class both hold zeros. Because timerout keeps
                    // rising while status stays 1, this repeats on every later tick.
                    if (Status[i] == 1 && timerout[i] >= 100)
                    {
                        Tank_VeederRootTcp.strSerial_Number[i] = "";
                        Tank_VeederRootTcp.TotalLevel[i] = 0;
                        Tank_VeederRootTcp.WaterLevel[i] = 0;
                        Tank_VeederRootTcp.ProductLevel[i] = 0;
                        Tank_VeederRootTcp.AvgTemperature[i] = 0;
                        Tank_VeederRootTcp.CurrentTemperature1[i] = 0;
                        Tank_VeederRootTcp.CurrentTemperature2[i] = 0;
                        Tank_VeederRootTcp.CurrentTemperature3[i] = 0;
                        Tank_VeederRootTcp.CurrentTemperature4[i] = 0;
                        Tank_VeederRootTcp.CurrentTemperature5[i] = 0;
                        comstatus[i] = 1;
                        TotalLevel[i] = Tank_VeederRootTcp.TotalLevel[i];
                        WaterLevel[i] = Tank_VeederRootTcp.WaterLevel[i];
                        AvgTemperature[i] = Tank_VeederRootTcp.AvgTemperature[i];
                        strSerial_Number[i] = Tank_VeederRootTcp.strSerial_Number[i];
                        ProductLevel[i] = TotalLevel[i] - WaterLevel[i];
                        CurrentTemperature1[i] = Tank_VeederRootTcp.CurrentTemperature1[i];
                        CurrentTemperature2[i] = Tank_VeederRootTcp.CurrentTemperature2[i];
                        CurrentTemperature3[i] = Tank_VeederRootTcp.CurrentTemperature3[i];
                        CurrentTemperature4[i] = Tank_VeederRootTcp.CurrentTemperature4[i];
                        CurrentTemperature5[i] = Tank_VeederRootTcp.CurrentTemperature5[i];
                    }
                }
            }
            // Same timeout logic for the serial driver. This branch also mirrors the serial number
            // into Serial_Number.
            if (ModeVeederRoot == 2 && bstartapp)
            {
                for (int i = 1; i < NoOfTankVeederRoot + 1; i++)
                {
                    Status[i] = Tank_VeederRoot.Status[i];
                    if (Status[i] == 1) timerout[i]++;
                    else timerout[i] = 0;
                    if (Status[i] == 2 && timerout[i] < 100)
                    {
                        TotalLevel[i] = Tank_VeederRoot.TotalLevel[i];
                        WaterLevel[i] = Tank_VeederRoot.WaterLevel[i];
                        AvgTemperature[i] = Tank_VeederRoot.AvgTemperature[i];
                        strSerial_Number[i] = Tank_VeederRoot.strSerial_Number[i];
                        ProductLevel[i] = TotalLevel[i] - WaterLevel[i];
                        CurrentTemperature1[i] = Tank_VeederRoot.CurrentTemperature1[i];
                        CurrentTemperature2[i] = Tank_VeederRoot.CurrentTemperature2[i];
                        CurrentTemperature3[i] = Tank_VeederRoot.CurrentTemperature3[i];
                        CurrentTemperature4[i] = Tank_VeederRoot.CurrentTemperature4[i];
                        CurrentTemperature5[i] = Tank_VeederRoot.CurrentTemperature5[i];
                        Serial_Number[i] = Tank_VeederRoot.strSerial_Number[i];
                        comstatus[i] = 2;
                    }
                    if (Status[i] == 1 && timerout[i] >= 100)
                    {
                        // The serial number is blanked and then set to "0", and "0" is the value
                        // copied out below.
                        Tank_VeederRoot.strSerial_Number[i] = "";
                        Tank_VeederRoot.TotalLevel[i] = 0;
                        Tank_VeederRoot.WaterLevel[i] = 0;
                        Tank_VeederRoot.ProductLevel[i] = 0;
                        Tank_VeederRoot.AvgTemperature[i] = 0;
                        Tank_VeederRoot.CurrentTemperature1[i] = 0;
                        Tank_VeederRoot.CurrentTemperature2[i] = 0;
                        Tank_VeederRoot.CurrentTemperature3[i] = 0;
                        Tank_VeederRoot.CurrentTemperature4[i] = 0;
                        Tank_VeederRoot.CurrentTemperature5[i] = 0;
                        Tank_VeederRoot.strSerial_Number[i] = "0";
                        comstatus[i] = 1;
                        TotalLevel[i] = Tank_VeederRoot.TotalLevel[i];
                        WaterLevel[i] = Tank_VeederRoot.WaterLevel[i];
                        AvgTemperature[i] = Tank_VeederRoot.AvgTemperature[i];
                        strSerial_Number[i] = Tank_VeederRoot.strSerial_Number[i];
                        ProductLevel[i] = TotalLevel[i] - WaterLevel[i];
                        CurrentTemperature1[i] = Tank_VeederRoot.CurrentTemperature1[i];
                        CurrentTemperature2[i] = Tank_VeederRoot.CurrentTemperature2[i];
                        CurrentTemperature3[i] = Tank_VeederRoot.CurrentTemperature3[i];
                        CurrentTemperature4[i] = Tank_VeederRoot.CurrentTemperature4[i];
                        CurrentTemperature5[i] = Tank_VeederRoot.CurrentTemperature5[i];
                        Serial_Number[i] = Tank_VeederRoot.strSerial_Number[i];
                    }
                }
            }
        }
        /// <summary>
        /// Stop service
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // If OnStart never ran, timer is null. The resulting exception is caught and its
                // message logged under the same event.
                timer.Enabled = false;
                textlog.WriteEventlog("Stop Service", "OK");
            }
            catch (Exception er)
            { textlog.WriteEventlog("Stop Service", er.Message); }
        }
	

	//-------------------------------------------
		#region TcpIp
		/// <summary>
		/// Khoi tao TcpIP
		/// </summary>
		/// <param name="port">Cong lang nge</param>
		public void TcpIP(int port)
		{			
			try
			{
				// Bound to the loopback address, so only processes on this machine can connect.
				IPadr = new IPEndPoint(IPAddress.Loopback, port);
				sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream,ProtocolType.IP);
				sock.Bind(IPadr);
				// StartListener loops until a socket error, so TcpIP does not return in normal
				// operation.
				StartListener(port);
			}
			catch(Exception er)
			{									
				textlog.WriteErrorlog(er.Message,"",er.Source,er.StackTrace);
			}
		}
		/// <summary>
		/// Lang nge qua voi port
		/// </summary>
		/// <param name="port">Cong lang nghe</param>
		public void StartListener(int port)
		{
			try
			{																
				// Each pass waits for one client and hands it to a new thread.
				while(true)
				{
					sock.Listen(100);
					// Blocks until a client connects.
					Socket accept = sock.Accept();
					// A Receive that waits longer than 2 seconds throws. ReadSocket's catch then
					// closes the connection, so clients must keep sending within that window.
					accept.SendTimeout = 2000;
					accept.ReceiveTimeout = 2000;
					// One thread per connection. Each thread has its own thread-static request and
					// reply fields.
					Thread t_login = new Thread(ReadSocket);
					t_login.Start(accept);
				}
			}
				
			catch(SocketException er)
			{			
				// Only SocketException is caught. After it, the loop has ended and no further
				// connections are accepted.
				textlog.WriteErrorlog(er.Message,"",er.Source,er.StackTrace);
			}			
		}
		/// <summary>
		/// Nhan du lieu qua socket
		/// Xu ly du lieu thoa du lieu
		/// </summary>
		/// <param name="obj">Doi tuong</param>
		public void ReadSocket(object obj)
		{
			Socket mine = (Socket)obj;
		    try
			{
				// Data arrives in chunks of up to 2048 bytes. Bytes accumulates the chunks until a
				// frame ends with EOT.
				byte[] arrBuffer = new byte[2048];
                List<byte> Bytes = new List<byte>();
				String strReceived;
                while (mine.Connected)
                {
                    // Returns 0 once the peer has closed its side.
                    int iReceived = mine.Receive(arrBuffer);
                    byte[] bytes = new byte[iReceived];

                    Array.Copy(arrBuffer, bytes, iReceived);
                    Bytes.AddRange(bytes);
                    // The whole accumulated buffer is decoded as ASCII on every chunk.
                    strReceived = Encoding.ASCII.GetString(Bytes.ToArray());
                    // A frame is complete only when its last character is EOT. If the peer closes
                    // with nothing buffered, strReceived is empty and indexing it throws, which
                    // sends control to the catch that closes the socket.
                    if (strReceived[strReceived.Length - 1] == eot)
                    {
                        // TrimEnd removes every trailing EOT. Each handler re-parses the resulting
                        // text from this thread-static field.
                        strRequest = strReceived.TrimEnd('\x04');

                        // Invalid JSON throws, and the connection is closed without a reply.
                        JObject objRequest = JObject.Parse(strRequest);
                        // Matching is case-insensitive through ToLower. A request without apiname
                        // makes GetValue return null, the ToString call throws, and the connection
                        // closes.
                        string apiname = objRequest.GetValue("apiname").ToString().ToLower();
                        if (bLog_data_api)
                        {
                            textlog.WriteEventlog("Receive", strRequest);
                        }
                        // An unknown apiname gets no reply; the buffer is still cleared and the
                        // connection stays open.
                        switch (apiname)
                        {
                            case "tankcontrol":
                                functankcontrol();
                                // Every reply is framed with a trailing EOT, like the request.
                                mine.Send(Encoding.ASCII.GetBytes(result + eot.ToString()));
                                if (bLog_data_api)
                                    textlog.WriteEventlog("Send", result);
                                Bytes.Clear();
                                break;
                            case "tankconfig":
                                functankconfig();
                                mine.Send(Encoding.ASCII.GetBytes(result + eot.ToString()));
                                if (bLog_data_api)
                                    textlog.WriteEventlog("Send", result);
                                Bytes.Clear();
                                break;
                            case "tankstatus":
                                functankstatus();
                                // The status handler writes collectionResult rather than result.
                                mine.Send(Encoding.ASCII.GetBytes(collectionResult + eot.ToString()));
                                if (bLog_data_api)
                                    textlog.WriteEventlog("Send", collectionResult);
                                Bytes.Clear();
                                break;
                        }
                        // Clears the buffer after any complete frame, whatever its apiname.
                        Bytes.Clear();
                    }
                    else
                    {
                        // Incomplete frames are logged and kept so the next chunk can be appended.
                        // A zero-byte receive discards the partial data, and the next zero-byte
                        // receive ends in the catch.
                        textlog.WriteErrorlog("Thieu eot", "", strReceived, "");
                        if (iReceived == 0) Bytes.Clear();
                    }
                }
                Bytes.Clear();
            }
			catch(Exception)
			{
				// Any exception, including a receive timeout, a bad frame or a failed send, closes
				// this connection.
				mine.Close();
			}
		}
        /// <summary>
        /// checkstatus 1 starts the driver on type 1 or stops it on type 2; checkstatus 2 queries
        /// whether it runs. Replies use "00" for success, "01" when the port is not open or the
        /// driver is not running, and "02" for a bad type, a missing configuration or an exception.
        /// </summary>
        public void functankcontrol()
        {
            try
            {
                JObject objRequest = JObject.Parse(strRequest);
                // The int casts throw when a key is missing, which leads to the catch reply "02".
                int iRequesttype = (int)objRequest.GetValue("type");
                int icheckstatus = (int)objRequest.GetValue("checkstatus");
                if (bconfig)
                {
                    // Reads the open flag from the driver of the current mode. If that driver is
                    // null, this throws and the catch replies "02".
                    bool bopen = (ModeVeederRoot == 1) ? Tank_VeederRootTcp.bopen_tcp : Tank_VeederRoot.bopen_comport;
                    switch (icheckstatus)
                    {
                        case 1:
                            // Start sets the driver's run flag and bstartapp, so timer_Tick
                            // resumes copying.
                            if (iRequesttype == 1 && bopen) //Start
                            {
                                if (ModeVeederRoot == 2)
                                {
                                    Tank_VeederRoot.strartapp = true;
                                }
                                else if (ModeVeederRoot == 1)
                                {
                                    Tank_VeederRootTcp.bsocketsend = true;
                                }
                                tankcontrol dataOfTankControl = new tankcontrol
                                {
                                    apiname = "tankcontrol",
                                    statuscode = "00",
                                    checkstatus = icheckstatus
                                };
                                result = JsonConvert.SerializeObject(dataOfTankControl);
                                bstartapp = true;
                            }
                            else if (iRequesttype == 2 && bopen)  //stop
                            {
                                if (ModeVeederRoot == 2)
                                {
                                    Tank_VeederRoot.strartapp = false;
                                }
                                else if (ModeVeederRoot == 1)
                                {
                                    Tank_VeederRootTcp.bsocketsend = false;
                                }
                                tankcontrol dataOfTankControl = new tankcontrol
                                {
                                    apiname = "tankcontrol",
                                    statuscode = "00",
                                    checkstatus = icheckstatus
                                };
                                result = JsonConvert.SerializeObject(dataOfTankControl);
                                bstartapp = false;
                            }
                            else if ((iRequesttype == 2 || iRequesttype == 1) && bopen == false)
                            {
                                tankcontrol dataOfTankControl = new tankcontrol
                                {
                                    apiname = "tankcontrol",
                                    statuscode = "01",
                                    checkstatus = icheckstatus
                                };
                                result = JsonConvert.SerializeObject(dataOfTankControl);
                                textlog.WriteErrorlog("API tankcontrol", "Loi mo port loi", "", "");
                            }
                            else
                            {
                                // Any type other than 1 or 2 gets "02".
                                tankcontrol dataOfTankControl = new tankcontrol
                                {
                                    apiname = "tankcontrol",
                                    statuscode = "02",
                                    checkstatus = icheckstatus
                                };
                                result = JsonConvert.SerializeObject(dataOfTankControl);
                                textlog.WriteErrorlog("API Tankcontrol", "Loi type", "", "");
                            }
                            break;
                        case 2:
                            // Reads only the current mode's run flag into its field; the other
                            // field keeps whatever it held before.
                            if (ModeVeederRoot == 2)
                            {
                                bVeederoot_running = Tank_VeederRoot.strartapp;//check service Running              
                            }
                            else
                            {
                                bVeederootTcp_running = Tank_VeederRootTcp.bsocketsend;
                            }
                            // "00" needs a running driver and an open port; otherwise the reply is
                            // "01".
                            if ((bVeederoot_running || bVeederootTcp_running) && bopen)
                            {
                                tankcontrol dataOfTankControl = new tankcontrol
                                {
                                    apiname = "tankcontrol",
                                    statuscode = "00",
                                    checkstatus = icheckstatus
                                };
                                result = JsonConvert.SerializeObject(dataOfTankControl);

                            }
                            else
                            {
                                tankcontrol dataOfTankControl = new tankcontrol
                                {
                                    apiname = "tankcontrol",
                                    statuscode = "01",
                                    checkstatus = icheckstatus
                                };
                                result = JsonConvert.SerializeObject(dataOfTankControl);
                            }
                            break;
                        default:
                            // Any checkstatus other than 1 or 2 gets this status text.
                            tankcontrol dataOfTankControl1 = new tankcontrol
                            {
                                apiname = "tankcontrol",
                                statuscode = "erorr_check_status",
                                checkstatus = icheckstatus
                            };
                            result = JsonConvert.SerializeObject(dataOfTankControl1);
                            break;
                    }
                }
                else
                {
                    // Before any configuration exists, every control request gets "02".
                    tankcontrol dataOfTankControl = new tankcontrol
                    {
                        apiname = "tankcontrol",
                        statuscode = "02",
                        checkstatus = icheckstatus
                    };
                    result = JsonConvert.SerializeObject(dataOfTankControl);
                    textlog.WriteErrorlog("API tankcontrol", "Loi tankconfig chua cau hinh", "", "");
                }


            }
            catch (Exception Err)
            {
                // The exception reply carries no checkstatus value.
                result = JsonConvert.SerializeObject(new tankcontrol { apiname = "tankcontrol", statuscode = "02" });
                textlog.WriteErrorlog("API Tankcontrol", Err.Message, Err.Source, Err.StackTrace);
            }

        }
        /// <summary>
        /// Has two paths: the first configuration when bconfig is false, and reconfiguration
        /// afterwards. Both validate tank data and then the port (Checkcomvalue also sets
        /// ModeVeederRoot), persist settings with SetSetting, set up the driver, and reply "00" or
        /// "01".
        /// </summary>
        public void functankconfig()
        {
            try
            {
                Boolean bcheck = true;
                if (!bconfig)
                {
                    tankconfig_request obj_tankconfig_request = JsonConvert.DeserializeObject<tankconfig_request>(strRequest);
                    List<tcfg_rq_data> datalist = obj_tankconfig_request.data;
                    // Assigns the field directly.
                    totaltank = obj_tankconfig_request.totaltank;
                    string port = obj_tankconfig_request.tankcomport;
                    string strlisttankadress = "";
                    // Because && short-circuits, Checkcomvalue runs, and can change
                    // ModeVeederRoot, only when the tank data passes. The mode branches below
                    // therefore follow the format of the port string.
                    Boolean bcom = Checktankdata(obj_tankconfig_request.totaltank, datalist) && Checkcomvalue(port);
                    if (bcom)
                    {
                        for (int i = 1; i <= totaltank; i++)
                        {
                            tankadress[i] = datalist[i - 1].tankaddress;
                            tankid[i] = datalist[i - 1].tankid;
                            // Tracks the highest address. For example, addresses 3, 1 and 5 give
                            // NoOfTankVeederRoot 5 and ";3;1;5", which is saved as "3;1;5".
                            if (NoOfTankVeederRoot < datalist[i - 1].tankaddress)
                                NoOfTankVeederRoot = datalist[i - 1].tankaddress;
                            strlisttankadress = strlisttankadress + ";" + datalist[i - 1].tankaddress.ToString();
                        }
                        SetSetting("NoOfTankVeederRoot", Convert.ToString(NoOfTankVeederRoot));
                        SetSetting("totaltank", Convert.ToString(obj_tankconfig_request.totaltank));
                        // listtankid stores the request's listtank string as sent. The constructor
                        // later splits it by ';' and reads one id per tank, so it must list the
                        // ids in the same order as data.
                        SetSetting("listtankid", obj_tankconfig_request.listtank);
                        SetSetting("listtankadress", strlisttankadress.TrimStart(';'));
                        if (ModeVeederRoot == 1)
                        {
                            SetSetting("IpOfVeederRoot", port);
                            SetSetting("ModeOfVeederRoot", "1");
                            Tank_VeederRootTcp = new TankVeederRootTcp();
                            Tank_VeederRootTcp.bsocketsend = true;
                        }
                        else if (ModeVeederRoot == 2)
                        {
                            // A serial port number such as "5" is saved as "COM5".
                            SetSetting("PORTNAME", "COM" + port);
                            SetSetting("ModeOfVeederRoot", "2");
                            Tank_VeederRoot = new TankVeederRoot();
                            Tank_VeederRoot.strartapp = true;
                        }
                    }
                    else
                    {
                        bcheck = false;
                    }
                    if (bcheck)
                    {
                        tankconfig_respone obj_tankconfig_respone = new tankconfig_respone
                        {
                            apiname = "tankconfig",
                            statuscode = "00"
                        };
                        result = JsonConvert.SerializeObject(obj_tankconfig_respone);
                        bconfig = true;
                        bstartapp = true;
                        // First_config is written after the other keys, so the constructor's
                        // reload path finds them in place.
                        SetSetting("First_config", "1");
                        textlog.WriteEventlog("Cau hinh lan dau thanh cong", obj_tankconfig_request.listtank + strlisttankadress);
                    }
                    else
                    {
                        tankconfig_respone obj_tankconfig_respone = new tankconfig_respone
                        {
                            apiname = "tankconfig",
                            statuscode = "01"
                        };
                        result = JsonConvert.SerializeObject(obj_tankconfig_respone);
                        bcheck = false;
                    }

                }
                else
                {
                    // Clearing bstartapp stops tick copying and makes status replies "01" while
                    // the drivers are switched.
                    Boolean bstartold = bstartapp;
                    bstartapp = false;
                    Boolean bcom;
                    Boolean bvalueok = true;
                    tankconfig_request obj_tankconfig_request = JsonConvert.DeserializeObject<tankconfig_request>(strRequest);
                    List<tcfg_rq_data> datalist = obj_tankconfig_request.data;
                    // This local shadows the field, which is updated only on success.
                    int totaltank = obj_tankconfig_request.totaltank;
                    string port = obj_tankconfig_request.tankcomport;
                    // The new tables are built here and assigned to the fields only after the
                    // driver setup below, so the old tables stay in use until then.
                    int[] itankadress = new int[13];
                    int[] itankid = new int[13];
                    // Holds the mode from before Checkcomvalue runs. The switch pairs it with the
                    // new mode to cover the four transitions between TCP and serial.
                    int oldcom = ModeVeederRoot;
                    int numberofveederroot = 0;
                    strtankadress = "";
                    try
                    {
                        bcom = Checktankdata(totaltank, datalist) && Checkcomvalue(port);
                        if (bcom)
                        {
                            for (int i = 1; i <= totaltank; i++)
                            {
                                itankadress[i] = datalist[i - 1].tankaddress;
                                itankid[i] = datalist[i - 1].tankid;
                                if (numberofveederroot < datalist[i - 1].tankaddress)
                                    numberofveederroot = datalist[i - 1].tankaddress;
                                strtankadress = strtankadress + ";" + datalist[i - 1].tankaddress.ToString();
                            }
                            SetSetting("NoOfTankVeederRoot", Convert.ToString(numberofveederroot));
                            SetSetting("totaltank", Convert.ToString(obj_tankconfig_request.totaltank));
                            SetSetting("listtankid", obj_tankconfig_request.listtank);
                            SetSetting("listtankadress", strtankadress.TrimStart(';'));


                            switch (oldcom)
                            {
                                case 1:
                                    // TCP to TCP: the new address is saved and the driver
                                    // reconnects with the new highest address.
                                    if (ModeVeederRoot == 1)
                                    {
                                        SetSetting("IpOfVeederRoot", port);
                                        Tank_VeederRootTcp.disconnect();
                                        Tank_VeederRootTcp.NoOfTankVeederRoot = numberofveederroot;
                                        // Connects to the given address on the fixed port 10001.
                                        Tank_VeederRootTcp.connect(port, 10001);
                                        Tank_VeederRootTcp.restart();
                                    }
                                    else
                                    {
                                        // TCP to serial: the TCP driver is disconnected, and the
                                        // serial driver is created on first use or otherwise
                                        // restarted on the new COM name.
                                        if (Tank_VeederRoot == null)
                                        {
                                            SetSetting("PORTNAME", "COM" + port);
                                            SetSetting("ModeOfVeederRoot", "2");
                                            Tank_VeederRootTcp.disconnect();
                                            Tank_VeederRoot = new TankVeederRoot();
                                            Tank_VeederRoot.NoOfTankVeederRoot = numberofveederroot;
                                            Tank_VeederRoot.strartapp = true;
                                        }
                                        else
                                        {
                                            SetSetting("PORTNAME", "COM" + port);
                                            SetSetting("ModeOfVeederRoot", "2");
                                            Tank_VeederRootTcp.disconnect();
                                            Tank_VeederRoot.NoOfTankVeederRoot = numberofveederroot;
                                            Tank_VeederRoot.restart("COM" + port);
                                        }
                                    }
                                    break;
                                case 2:
                                    // Serial to serial: only PORTNAME is saved, and the driver is
                                    // restarted on the new COM name.
                                    if (ModeVeederRoot == 2)
                                    {
                                        SetSetting("PORTNAME", "COM" + port);
                                        Tank_VeederRoot.restart("COM" + port);
                                    }
                                    else
                                    {
                                        // Serial to TCP: the TCP driver is created on first use or
                                        // otherwise disconnected, reconnected and restarted.
                                        if (Tank_VeederRootTcp == null)
                                        {
                                            SetSetting("IpOfVeederRoot", port);
                                            SetSetting("ModeOfVeederRoot", "1");
                                            Tank_VeederRootTcp = new TankVeederRootTcp();
                                            Tank_VeederRootTcp.NoOfTankVeederRoot = numberofveederroot;
                                            Tank_VeederRootTcp.bsocketsend = true;
                                        }
                                        else
                                        {
                                            SetSetting("IpOfVeederRoot", port);
                                            SetSetting("ModeOfVeederRoot", "1");
                                            Tank_VeederRootTcp.disconnect();
                                            Tank_VeederRootTcp.NoOfTankVeederRoot = numberofveederroot;
                                            Tank_VeederRootTcp.connect(port, 10001);
                                            Tank_VeederRootTcp.restart();
                                        }
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            bvalueok = false;
                            // A rejected request restores the previous run state so readings
                            // resume as before.
                            bstartapp = bstartold;
                        }

                    }
                    catch
                    {
                        // Any failure while saving settings or switching drivers leads to the "01"
                        // reply.
                        bvalueok = false;
                    }
                    if (bvalueok)
                    {
                        // Replacing the array references publishes the new position tables all at
                        // once.
                        tankadress = itankadress;
                        tankid = itankid;
                        this.totaltank = totaltank;
                        NoOfTankVeederRoot = numberofveederroot;
                        tankconfig_respone obj_tankconfig_respone = new tankconfig_respone
                        {
                            apiname = "tankconfig",
                            statuscode = "00"
                        };
                        result = JsonConvert.SerializeObject(obj_tankconfig_respone);
                        bconfig = true;
                        bstartapp = true;
                        textlog.WriteEventlog("Nap lai cau hinh thanh cong", obj_tankconfig_request.listtank + strtankadress);
                    }
                    else
                    {
                        tankconfig_respone obj_tankconfig_respone = new tankconfig_respone
                        {
                            apiname = "tankconfig",
                            statuscode = "01"
                        };
                        result = JsonConvert.SerializeObject(obj_tankconfig_respone);
                        bcheck = false;
                    }
                }
            }
            catch (Exception)
            { result = JsonConvert.SerializeObject(new tankconfig_respone { apiname = "tankconfig", statuscode = "01" }); }
        }
        /// <summary>
        /// Only the number of entries in the request's data array matters; their contents are
        /// ignored. Tanks are returned in position order. For example, with totaltank 3, a data
        /// array of 5 entries yields 3 tanks and one of 2 entries yields the first 2.
        /// </summary>
        public void functankstatus() {
            try
            {
                if (bconfig && bstartapp)
                {
                    JToken jParent = JToken.Parse(strRequest);
                    // A missing or non-array data value makes this step fail, and the catch
                    // replies "01".
                    int NoOfJsonObject = jParent.Value<JArray>("data").Count;
                    tankdatas = new List<tankdata>();
                    for (int i = 1; i <= NoOfJsonObject && i <= totaltank; i++)
                    {
                        // j is the tank's address. Readings are taken by address, while the id is
                        // taken by position.
                        int j = tankadress[i];
                        tankdatas.Add(new tankdata
                        {
                            tankid = tankid[i],
                            serialnumber = strSerial_Number[j],
                            totallevel = TotalLevel[j],
                            waterlevel = WaterLevel[j],
                            avgtemperature = AvgTemperature[j],
                            temperature1 = CurrentTemperature1[j],
                            temperature2 = CurrentTemperature2[j],
                            temperature3 = CurrentTemperature3[j],
                            temperature4 = CurrentTemperature4[j],
                            temperature5 = CurrentTemperature5[j],
                            commstatus = Convert.ToString(comstatus[j])
                        });
                    }
                    // The JSON envelope is built by string concatenation around the serialized
                    // list.
                    collectionResult = "{\"apiname\":\"tankstatus\",\"statuscode\":\"00\",\"data\":" + JsonConvert.SerializeObject(tankdatas) + "}";
                    tankdatas.Clear();
                }
                else
                {
                    // Unconfigured, or paused by tankcontrol stop or reconfiguration: the reply is
                    // "01" with an empty list.
                    collectionResult = "{\"apiname\":\"tankstatus\",\"statuscode\":\"01\",\"data\":[]}";
                }
            }
            catch
            {
                collectionResult = "{\"apiname\":\"tankstatus\",\"statuscode\":\"01\",\"data\":[]}";
            }
        }
        /// <summary>
        /// Writes one appSettings value into the executable's config file and refreshes the cached
        /// section so later AppSettings reads see it. The key must already exist, because the
        /// indexer yields null for an unknown key and the assignment then throws into the caller's
        /// catch.
        /// </summary>
        private static void SetSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            MonoHost.RefreshAppSettings();
        }
        /// <summary>
        /// Accepts total from 0 to 12 (tankadress has 13 slots) and requires at least that many
        /// entries, ignoring any extras. Each counted entry must be non-null with an address from 0
        /// to 12. For example, total 13 is rejected, and total 0 passes with no tanks.
        /// </summary>
        private bool Checktankdata(int total, List<tcfg_rq_data> datalist)
        {
            if (total < 0 || total >= tankadress.Length || datalist == null || datalist.Count < total)
                return false;
            for (int i = 0; i < total; i++)
            {
                if (datalist[i] == null || datalist[i].tankaddress < 0 || datalist[i].tankaddress >= tankadress.Length)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// A valid port string sets ModeVeederRoot as a side effect; an invalid one leaves it
        /// unchanged. A null string throws on Length, and the caller's catch handles it.
        /// </summary>
        private bool Checkcomvalue(string comport)
        {
            bool bvalueok = true;
            if (comport.Length <= 15)
            {
                // Strings of 7 to 15 characters must parse as an IP address, which selects mode 1.
                if (comport.Length >= 7 && comport.Length <= 15)
                {
                    IPAddress outIp;
                    bool tryIp = IPAddress.TryParse(comport, out outIp);
                    if (tryIp)
                    {
                        ModeVeederRoot = 1;
                    }
                    else
                    {
                        bvalueok = false;
                    }
                }
                else
                {
                    // Shorter strings must be an integer from 1 to 255, which selects mode 2. For
                    // example, "5" passes, while "0" and "256" fail.
                    int iComport;
                    bool tryComport = int.TryParse(comport, out iComport);
                    if (tryComport && iComport > 0 && iComport <= 255)
                    {
                        ModeVeederRoot = 2;
                    }
                    else
                    {
                        bvalueok = false;
                    }
                }
            }
            else
            {
                bvalueok = false;
            }
            return bvalueok;
        }
		#endregion

		#region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // Service1
            // 
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the designer container only on explicit disposal, then lets ServiceBase
			// release its own resources.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	}
}
