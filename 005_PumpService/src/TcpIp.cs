/*
 * Runs the service's TCP front end: a listener on port 60001 takes up to 64 clients whose JSON
 * requests, each ended by an EOT character, are buffered per socket, parsed and dispatched by api
 * name to handlers that change the shared pump configuration and pump data in Varia. A handler
 * does not send its reply; it stores it in SocketData under the socket's slot index. A 100 ms
 * timer then walks the busy slots and sends the stored reply, or for totals builds it once pump
 * data arrives, or frees the slot after a per-api tick limit. Request handling and the timer scan
 * lock the same buffer array, so the timer does not read a slot while a request is filling it. At
 * start the constructor restores flags, configuration, prices and pending log text from text files
 * beside the executable, which the pumpconfig, pumpprice and flagtable handlers rewrite. It then
 * creates the pump driver chosen by the configured connection type.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace PumpService
{
    class TcpIp
    {
        /// <summary>
        /// Helper object for IsNumeric, text-file writes and iCheckPumpIdExist. Every caller here
        /// treats a lookup result above 0 as the pump's internal index and 0 as not found.
        /// </summary>
        Functions.clsFunctions Funcions = new Functions.clsFunctions();

        /// <summary>
        /// Listening server. Its slot index (clientNumber) is the key into strAgasListenWskBuffer
        /// and into every SocketData array used below.
        /// </summary>
        private Server PumpServiceListenWsk = null;
        private System.Text.Encoding ASCII = System.Text.Encoding.ASCII;
        private static long connectId = 0;
        private static AutoResetEvent JobDone = new AutoResetEvent(false);
        /// <summary>
        /// Set by FuncProcessRequestTotal when at least one pump in a request was accepted, and
        /// cleared at the start of each call. The call's result is false when it stays false.
        /// </summary>
        private bool bhavePumpReq = false;
        private int MaxConnected;
        /// <summary>
        /// Drives ScanTmrCheckTcpstart every 100 ms. Its ticks are the resend and timeout clock for
        /// every pending reply and also advance IndexTcpStart.
        /// </summary>
        private System.Timers.Timer TmrCheckTcpstart = new System.Timers.Timer();
        private bool keepUser = false;
        private PumpServiceLogs.clsEventlog Eventlog = new PumpServiceLogs.clsEventlog();
        private PumpServiceLogs.clsErrorLogger ErrorLogger = new PumpServiceLogs.clsErrorLogger();
        private PumpServiceLogs.clsTcpLogger TcpLogger = new PumpServiceLogs.clsTcpLogger();
        private string myIp;
        /// <summary>
        /// Per-socket text received but not yet ended by an EOT, indexed by slot number. The array
        /// object is also the lock shared by request handling, ResetSocketData and the timer scan.
        /// </summary>
        private string[] strAgasListenWskBuffer = new string[128];
        private IPEndPoint ie;
        /// <summary>
        /// Request terminator, set to character 0x04 in the constructor. Incoming text is split on
        /// it. Replies are ended with Varia.PumpConfig.strEot instead.
        /// </summary>
        private char Eot;
        /// <summary>
        /// Last local address found by CheckmyIp. It is returned again when a later lookup fails.
        /// </summary>
        private string localIP;
        /// <summary>
        /// Timer ticks since start, about ten per second. Every 50 ticks initpumps.txt is re-read,
        /// and requesttotal is refused for the first 200 ticks.
        /// </summary>
        private long IndexTcpStart = 0;
        /// <summary>
        /// Only the driver matching Varia.PumpConfig.PumpConnect (1, 4 or 5) is created in the
        /// constructor; the other two fields stay null.
        /// </summary>
        private TPumpControls.TatsunoControls TatPump;
        private LPumpControls.LPumpControls LPump;
        private NDPumpControls.NDPumpControls NDPump;
        /// <summary>
        /// Order matters here. The timer and listener start first, then saved state is restored
        /// from files. The driver is chosen last, so it sees any PumpConnect value set by replaying
        /// pumpconfig.txt. An exception at any step skips every later step and is only logged.
        /// </summary>
        public TcpIp()
        { 
            try{
            Eot = (char)0x04;
            // 64 is both the listener's client cap and the bound that OnDataReceived checks slot
            // indexes against.
            MaxConnected = 64;
            TmrCheckTcpstart.Elapsed += new ElapsedEventHandler(ScanTmrCheckTcpstart);
            // Each tick is 100 ms. The limits in ScanTmrCheckTcpstart are counted in these ticks,
            // so 10 ticks is about one second.
            TmrCheckTcpstart.Interval = 100;
            TmrCheckTcpstart.Enabled = true;
            PumpServiceListenWsk = new Server();
            // Fixed port. CheckmyIp appends the same 60001 to the local address it reports.
            PumpServiceListenWsk.listenPort = 60001;
            PumpServiceListenWsk.iMaxConnected = MaxConnected;
            PumpServiceListenWsk.Listen();
            // Each received chunk and each disconnect reach OnDataReceived and OnDisconnect
            // together with the server's slot index for that client.
            PumpServiceListenWsk.OnReceiveData += new Server.ReceiveDataCallback(OnDataReceived);
            PumpServiceListenWsk.OnClientDisconnect += new Server.ClientDisconnectCallback(OnDisconnect);
            // Both state files are created empty when missing. ReadTxt returns null for an empty
            // file, and the IsNullOrEmpty checks below treat that as nothing to restore.
            if(!File.Exists(AppDomain.CurrentDomain.BaseDirectory+"\\initpumps.txt")){
                File.Create(AppDomain.CurrentDomain.BaseDirectory + "\\initpumps.txt").Dispose();
            }
            if(!File.Exists(AppDomain.CurrentDomain.BaseDirectory+"\\updatedprogress.txt")){
                File.Create(AppDomain.CurrentDomain.BaseDirectory + "\\updatedprogress.txt").Dispose();
            }
            // Applies the logging flags and pump timeout saved by the last flagtable request
            // before anything else is restored.
            ReadPumpInitS();
            // In this class updatedprogress.txt is only read, here. Its content decides whether
            // the saved configuration and prices are replayed.
            string strInitpump = ReadTxt(AppDomain.CurrentDomain.BaseDirectory + "\\updatedprogress.txt");
            if(!string.IsNullOrEmpty(strInitpump)){
                // Only the exact text 7 triggers the replay. Any other content, including extra
                // lines that ReadTxt joins on, leaves the saved files unapplied.
                if(strInitpump=="7"){
                    string strPumpConfig = ReadTxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumpconfig.txt");
                    string strPumpPrice = ReadTxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumpprice.txt");
                    // Both files must be non-empty. FuncProcessDataArrival saves the last
                    // pumpconfig and pumpprice requests into them whether or not it applied them,
                    // so a request that was rejected or deferred for a pending log is replayed
                    // here too.
                    if (!string.IsNullOrEmpty(strPumpConfig) & !string.IsNullOrEmpty(strPumpPrice))
                    {
                        JToken jsonPumpConfig = JObject.Parse(strPumpConfig);
                        if (jsonPumpConfig.Type != JTokenType.Null)
                        {
                            // 1000 is passed as the socket index. None of the handlers called from
                            // the constructor reads that argument.
                            FuncProcessPumpConfig(jsonPumpConfig, 1000);
                        }
                        JToken jsonPumpPrice = JObject.Parse(strPumpPrice);
                        if (jsonPumpPrice.Type != JTokenType.Null)
                        {
                            FuncProcessPumpPrice(jsonPumpPrice, 1000);
                        }
                        // Set whenever both files were non-empty, whatever the two handlers
                        // returned.
                        Varia.PumpConfig.strStartPump = "1";
                    }
                }
            }
            // Log text left from a previous run. While it is pending, the next request of several
            // kinds is answered with it as a unitlog reply instead of its own reply.
            Varia.PumpData.strLog = ReadTxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumplog.txt");
            if (!string.IsNullOrEmpty(Varia.PumpData.strLog))
            {
                 if(!string.IsNullOrEmpty(Varia.PumpData.strLog)){
                    // Only text longer than 20 characters counts as a pending log. Shorter content
                    // is still loaded into strLog, but bHavePumpLog is not set here.
                    if (Varia.PumpData.strLog.Length > 20)
                    {
                        Varia.PumpData.bHavePumpLog = true;
                    }
                }
            }
           // PumpConnect values 1, 4 and 5 select the three drivers; any other value creates none,
           // and all three driver fields stay null.
           switch(Varia.PumpConfig.PumpConnect){
            case 1:
                TatPump = new TPumpControls.TatsunoControls();
                break;
            case 4:
                LPump = new LPumpControls.LPumpControls();
                break;
            case 5:
                NDPump = new NDPumpControls.NDPumpControls();
                // Type 5 also restores each pump's starting malanbom value from pumpindexnd.txt, a
                // JSON object whose data array holds pumpid and malanbom entries. The parsed
                // object is kept in Varia.PumpData.jsonMLB as well as applied.
                string strMlb = ReadTxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumpindexnd.txt");
                Varia.PumpData.jsonMLB = JObject.Parse(strMlb);
                    if (Varia.PumpData.jsonMLB.Type != JTokenType.Null)
                    {
                        FuncProcessPumpMLB(Varia.PumpData.jsonMLB, 1000);
                    }
                break;
           }
            }
            catch (Exception ex){
                // The constructor does not throw. A failure is logged, and the object keeps
                // whatever the completed steps set up, including the running timer and listener.
                ErrorLogger.WriteToErrorLog("public TcpIp", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Re-applies initpumps.txt through ProcessFlagTable. It is called once from the
        /// constructor and then every 50 timer ticks, so changes to the file take effect within
        /// about five seconds.
        /// </summary>
        private void ReadPumpInitS()
        {
            try
            {
                string strInitpump = ReadTxt(AppDomain.CurrentDomain.BaseDirectory + "\\initpumps.txt");
                // A missing or empty file leaves the current flags untouched. Text that is not a
                // JSON object throws in JObject.Parse and is logged by the catch.
                if(!string.IsNullOrEmpty(strInitpump)){
                JToken json = JObject.Parse(strInitpump);
                if (json.Type != JTokenType.Null)
                {
                    ProcessFlagTable(json);
                }
            }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("ReadPumpInitS", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Called by the server when a client drops. It clears the slot's pending request and its
        /// partial buffer and asks the server to drop the index, so a later client given the same
        /// index starts with an empty slot.
        /// </summary>
        private void OnDisconnect(int Index)
        {
            try
            {
                // The reset comes first, so a pending requesttotal releases the per-pump request
                // flags before the slot is forgotten.
                ResetSocketData(Index);
                strAgasListenWskBuffer[Index] = "";
                PumpServiceListenWsk.RemoveSocketIndex(Index);
                TcpLogger.WriteToTcpLog("Close Socket = " + Index.ToString(),"");
                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("OnDisconnect:", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Each call appends one received chunk to the socket's buffer. Once an EOT has arrived,
        /// only the text before the first EOT is handled; anything after it waits for the next
        /// chunk, apart from the unitlog case below.
        /// </summary>
        private void OnDataReceived(int clientNumber, byte[] message, int messageSize, EndPoint RemoteEndpoint)
        {
            string[] strData = new string[128];
            try{
            // A slot index at or above 64 makes the server stop, wait 20 ms and listen again, with
            // slots 1 to 64 reset. The chunk is still processed afterwards with the same index.
            if (clientNumber >= MaxConnected)
            {
                //Close Server Socket
                PumpServiceListenWsk.Stop();
                //Wait some time
                Thread.Sleep(20);
                PumpServiceListenWsk.Listen();
                for (int i = 1; i <= MaxConnected; i++)
                {
                    ResetSocketData(i);
                }
                Eventlog.WriteToEventLog("Qua so ket noi Tcp ", MaxConnected.ToString());
            }
            // Bytes are decoded as UTF-8 and lowercased before buffering. Api names, JSON keys and
            // string values are therefore all matched in lower case by the handlers.
            String strSocketData = Encoding.UTF8.GetString(message, 0, messageSize);
            strAgasListenWskBuffer[clientNumber] += strSocketData.ToLower();
            TcpLogger.WriteToTcpLog(" PosListen.Tcp recive. Socket = " + clientNumber.ToString() + "; Remote address:" + RemoteEndpoint.ToString(), ". DataReceive:" + strSocketData);
                // Example: a buffer of '{a}', EOT, '{b' splits into '{a}' and '{b'. '{a}' is
                // handled and '{b' stays buffered for the next chunk. With no EOT, Split returns
                // one element and nothing is handled.
                strData = strAgasListenWskBuffer[clientNumber].Split(Eot);
                int intLenght = strData.Length;
                if (intLenght > 1)
                {
                    // What follows the first EOT is kept for the next request.
                    strAgasListenWskBuffer[clientNumber] = strAgasListenWskBuffer[clientNumber].Substring(strData[0].Length + 1);
                    String sDataReceived = strData[0];
                    // Handling runs under the buffer lock, so the timer scan cannot interleave
                    // with the SocketData writes this request makes.
                    lock (strAgasListenWskBuffer) FuncProcessDataArrival(sDataReceived, clientNumber, RemoteEndpoint.ToString());
                    // A unitlog acknowledgement gets no reply, so a request that came in the same read is taken at once.
                    if (SocketData.strApiName[clientNumber] == "unitlog" && strAgasListenWskBuffer[clientNumber].IndexOf(Eot) >= 0)
                        OnDataReceived(clientNumber, new byte[0], 0, RemoteEndpoint);
                }
                else
                {
                    // Partial data is only logged. It stays in the buffer and is completed by
                    // later chunks from the same socket.
                    TcpLogger.WriteToTcpLog(" PosListen.POS hoi Agas. Khong co ky tu ket thuc EOT. Pos Address" + RemoteEndpoint.ToString(),  ". DataReceive:" + strSocketData);
                }
            }
                    catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("OnDataReceived", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns a slot to idle. The empty api name tells the timer scan to skip the slot, and a
        /// pending requesttotal first clears m_blRequestTotal for every pump index 1 to 62.
        /// </summary>
        private void ResetSocketData(int indexsck)
        {
            // This is the same lock the timer and request handling hold. Monitor locks are
            // re-entrant, so calls from inside those locked sections, such as timeouts and sends,
            // do not block.
            lock (strAgasListenWskBuffer)
            try
            {
                // Only a requesttotal slot clears per-pump state. Flags set by other apis, such as
                // a stored transaction, remain after the slot is reset.
                switch (SocketData.strApiName[indexsck])
                {
                    case "requesttotal":
                        for (int j = 1; j < 63; j++)
                        {
                            Varia.PumpData.m_blRequestTotal[j] = false;
                        }
                        break;
                }
                SocketData.strApiName[indexsck] = "";
                SocketData.intIndexSocket[indexsck] = -999;
                SocketData.strResponse[indexsck] = "";
                SocketData.strReceive[indexsck] = "";
                // The scan skips the slot while its api name is empty, and FuncProcessDataArrival
                // sets the counter back to 0 when the next request arrives.
                SocketData.longcounterTimeOut[indexsck] = 1000;
                SocketData.bResponseLog[indexsck] = false;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.ResetSocket", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Turns a 'yyyy/MM/dd HH:mm:ss' string into one number by fixed character positions. Years
        /// above 1976 are multiplied by 35,942,400 (13 × 32 × 86,400), months by 2,764,800 (32 ×
        /// 86,400), days by 86,400, hours by 3,600 and minutes by 60, and seconds are added. For
        /// example, one year above 1976 with month 2 already contributes 35,942,400 + 5,529,600.
        /// </summary>
        private long getAydate(string strtime)
        {
            // 0 is returned when the text is too short or a field is not numeric, and it appears
            // as aydate 0 in the requesttotal reply.
            long ayDate = 0;
            try{
           ayDate = ((Convert.ToInt64(strtime.Substring(0, 4)) - 1976) * 13 * 32 * 86400 +
                Convert.ToInt64(strtime.Substring(5, 2)) * 32 * 86400 +
                Convert.ToInt64(strtime.Substring(8, 2)) * 86400 +
                Convert.ToInt64(strtime.Substring(11, 2)) * 3600 +
                Convert.ToInt64(strtime.Substring(14, 2)) * 60 +
                Convert.ToInt64(strtime.Substring(17, 2)));
            }
              catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.getAydate", ex.Message, ex.StackTrace);
            }
           return ayDate;
        }
        /// <summary>
        /// Builds the pumpcontrol reply with the given status and the client's own checkstatus
        /// echoed back. Like the other replies built here, it ends with Varia.PumpConfig.strEot.
        /// </summary>
        private string FuncCreatePumpControlResponse(string strStatusCode,string strCheckStatus)
        {
            string strReponse = "";
            strReponse = "{\"apiname\": \"" + "pumpcontrol" + "\"," +
                          "\"statuscode\":\"" + strStatusCode + "\",\"checkstatus\":\"" + strCheckStatus + "\"}" + Varia.PumpConfig.strEot;
            return strReponse;
        }
        /// <summary>
        /// Runs on each tick. For each busy slot 1 to 63 it advances the slot's tick counter, then
        /// either sends the stored reply or, past the api's limit, logs and frees the slot. A
        /// successful send frees the slot through SendDataToClient. Later resend ticks only matter
        /// when an earlier attempt was not sent: the socket was not connected, the reply was 10
        /// bytes or shorter, or an exception occurred.
        /// </summary>
        private void ScanTmrCheckTcpstart(object sender, ElapsedEventArgs e)
        {
            // The tick count advances even if the scan below throws.
            IndexTcpStart ++;
            try
            {
                lock (strAgasListenWskBuffer)
                for (int i = 1; i <= 63; i++)
                {
                    if (!string.IsNullOrEmpty(SocketData.strApiName[i]))
                    {
                        if (SocketData.strApiName[i].Length > 0)
                        {
                            // FuncProcessDataArrival sets the counter to 0, so the first tick
                            // after a request sees 1.
                            SocketData.longcounterTimeOut[i]++;
                            switch (SocketData.strApiName[i])
                            {
                                case "pumpcontrol":
                                    // pumpcontrol tries on ticks 2, 4 and 6 (about 0.2, 0.4 and
                                    // 0.6 s) and gives up at tick 10; pumpconfig below uses the
                                    // same schedule.
                                    if (SocketData.longcounterTimeOut[i] < 10)
                                    {
                                        if (SocketData.longcounterTimeOut[i] == 2 || SocketData.longcounterTimeOut[i] == 4 || SocketData.longcounterTimeOut[i] == 6)
                                        {
                                            SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                        }
                                    }
                                    else
                                    {
                                        Eventlog.WriteToEventLog("Api pumpControl Khong ket noi duoc Agas. Ip = ", SocketData.RemoteEndPoint[i]);
                                        ResetSocketData(i);
                                    }
                                    break;
                                case "pumpconfig":
                                    if (SocketData.longcounterTimeOut[i] < 10)
                                    {
                                        if (SocketData.longcounterTimeOut[i] == 2 || SocketData.longcounterTimeOut[i] == 4 || SocketData.longcounterTimeOut[i] == 6)
                                        {
                                            SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                        }
                                    }
                                    else
                                    {
                                        Eventlog.WriteToEventLog("Api pumpConfig Khong ket noi duoc Agas. Ip = ", SocketData.RemoteEndPoint[i]);
                                        ResetSocketData(i);
                                    }
                                    break;
                                case "pumpprice":
                                    // pumpprice tries on every tick from 1 to 9 and gives up at
                                    // tick 10.
                                    if (SocketData.longcounterTimeOut[i] < 10)
                                    {
                                            SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                    }
                                    else
                                    {
                                        Eventlog.WriteToEventLog("Api pumpPrice Khong ket noi duoc Agas. Ip = ", SocketData.RemoteEndPoint[i]);
                                        ResetSocketData(i);
                                    }
                                    break;
                                case "requeststatus":
                                     // requeststatus tries on ticks 1 to 4 and gives up at tick 5,
                                     // about half a second. setpumptpv and settransaction below
                                     // use the same window.
                                     if (SocketData.longcounterTimeOut[i] < 5)
                                    {
                                        SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                    }
                                    else
                                    {
                                        Eventlog.WriteToEventLog("Api pumpPrice Khong ket noi duoc Agas. Ip = ", SocketData.RemoteEndPoint[i]);
                                        ResetSocketData(i);
                                    }
                                    break;
                                case "requesttotal":
                                    // requesttotal has three tick phases, because its reply
                                    // depends on totals that reach Varia.PumpData after the
                                    // request. The phases run no limit and no log, and nothing
                                    // here frees the slot except a successful send.
                                    switch (SocketData.longcounterTimeOut[i])
                                    {
                                        case 0:
                                            break;
                                        // Ticks 1 to 9 only carry a rejection stored by
                                        // FuncProcessDataArrival. An accepted request leaves the
                                        // reply empty, so the length check skips it. A rejection
                                        // is sent on even ticks.
                                        case long n when n> 0 && n <= 9:
                                            if(!string.IsNullOrEmpty(SocketData.strResponse[i])){
                                                if(SocketData.strResponse[i].Length>20){
                                                    if(SocketData.longcounterTimeOut[i]%2==0){
                                                         SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                                    }
                                                }
                                            }
                                            break;
                                        // Ticks 10 to 100: the reply is built and sent as soon as
                                        // no pump index 1 to 62 is flagged as requested without a
                                        // received total. The check covers pumps flagged by any
                                        // socket's request, not only this one's.
                                        case long n when n> 9 && n <= 100:
                                            bool blAlltotalRdy = true;                                       
                                             
                                            for (int j = 1; j < 63; j++)
                                            {
                                              if (Varia.PumpData.m_blRequestTotal[j] == true && Varia.PumpData.m_blNozzleReceiveTotalOK[j] == false)
                                              {
                                                    blAlltotalRdy = false;
                                                }
                                            }
                                            // Until every flagged total is in, nothing is sent and
                                            // the check runs again on the next tick.
                                            if (blAlltotalRdy == true)
                                            {
                                                // The reply is rebuilt on each attempt, so it
                                                // reflects totals that arrived since the last one.
                                                SocketData.strResponse[i] = FnCreateRequestTotalResponse(SocketData.strRequestTotal[i], i);
                                                SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                            }
                                            break;
                                        // After tick 100 (about 10 s) the reply is built from
                                        // whatever totals exist and sent on even ticks; pumps
                                        // still without a total are reported with statuscode 01.
                                        // There is no upper limit, so the slot stays busy until a
                                        // send succeeds or the client disconnects.
                                        case long n when n > 100:
                                            if(SocketData.longcounterTimeOut[i]%2==0){
                                                SocketData.strResponse[i] = FnCreateRequestTotalResponse(SocketData.strRequestTotal[i], i);
                                                SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                            }
                                            break;
                                    }
                                    break;
                                case "setpumptpv":
                                     if (SocketData.longcounterTimeOut[i] < 5)
                                    {
                                        SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                    }
                                    else
                                    {
                                        Eventlog.WriteToEventLog("Api pumpPrice Khong ket noi duoc Agas. Ip = ", SocketData.RemoteEndPoint[i]);
                                        ResetSocketData(i);
                                    }
                                    break;
                                case "settransaction":
                                     if (SocketData.longcounterTimeOut[i] < 5)
                                    {
                                        SendDataToClient(Encoding.UTF8.GetBytes(SocketData.strResponse[i]), SocketData.RemoteEndPoint[i], i);
                                    }
                                    else
                                    {
                                        Eventlog.WriteToEventLog("Api pumpPrice Khong ket noi duoc Agas. Ip = ", SocketData.RemoteEndPoint[i]);
                                        ResetSocketData(i);
                                    }
                                    break;
                            }
                        }
                    }
                }
                // Every 50 ticks, about five seconds, the saved flag table is re-applied.
                if(IndexTcpStart % 50 == 0 ){
                    ReadPumpInitS();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.ScanTmrCheckTcpStart", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns the host's IPv4 address with ':60001' appended. With several IPv4 addresses the
        /// last one listed wins. On failure the previous localIP is returned, which is null before
        /// any successful lookup.
        /// </summary>
        private string CheckmyIp()
        {
            try
            {
                IPHostEntry host;                
                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localIP = ip.ToString()+":60001";
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.CheckMyIp", ex.Message, ex.StackTrace);
            }
            return localIP;
        }
        /// <summary>
        /// Parses 'address:port' into an IPEndPoint and stores it in ie. A parse failure is logged,
        /// and the previously stored endpoint, null at first, is returned.
        /// </summary>
        private IPEndPoint CovertStringToIpEndPoint(string str)
        {
            try
            {
                string[] splitValues = str.Split(':');
                IPAddress ip = IPAddress.Parse(splitValues[0]);
                ie = new IPEndPoint(ip, Convert.ToInt32(splitValues[1]));
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("CovertStringToIpEndPoint", ex.Message, ex.StackTrace);
            }
            return ie;
        }
        /// <summary>
        /// Places the pending log text inside a JSON array as the data field, so strLog has to hold
        /// comma-separated JSON values for the reply to parse. LenOfStrLog records how much log
        /// went out, and the unitlog acknowledgement compares against it to detect log added after
        /// sending.
        /// </summary>
        private string FuncCreateUnitLogResponse()
        {
            string strReponse = "";
            strReponse = "{\"apiname\": \"" + "unitlog" + "\"," +
                            "\"data\":[" + Varia.PumpData.strLog + "]}" + Varia.PumpConfig.strEot;
            Varia.PumpData.LenOfStrLog = Varia.PumpData.strLog.Length;
            return strReponse;
        }
        /// <summary>
        /// Parses one complete request and dispatches it on apiname. Most branches only store the
        /// reply in SocketData.strResponse for the timer to send. unitlog and flagtable store none,
        /// and requesttotal stores one only when it refuses. The return value is always 0, and the
        /// caller ignores it.
        /// </summary>
        private int FuncProcessDataArrival(string strData, long indexSck, string RemoteEndPoint)
        {
            int iResult = 0;
            try
            {
                int iStep = 1;
                // JObject.Parse throws for text that is not a JSON object. That lands in the catch
                // below before any slot field is touched, so the slot keeps its previous state.
                JToken json = JObject.Parse(strData);
                if (json.Type == JTokenType.Null)
                {
                    return 0;
                }
                iStep = 2;
                // Casting a missing key to string yields null, which the checks below treat like
                // an invalid name.
                string strApiName = (string)json["apiname"];
                iStep = 3;
                if (!string.IsNullOrEmpty(strApiName))
                {
                    // A one-character name is rejected and logged. An unknown longer name still
                    // claims the slot but matches no case, so it gets no reply and the slot stays
                    // set until the next request or a disconnect.
                    if (strApiName.Length > 1)
                    {
                        iStep = 4;
                        // These assignments claim the slot for this request and restart its tick
                        // counter. A new request that arrives before the previous reply went out
                        // replaces that reply.
                        SocketData.strApiName[indexSck] = strApiName;
                        SocketData.intIndexSocket[indexSck] = Convert.ToInt16(indexSck);
                        SocketData.RemoteEndPoint[indexSck] = RemoteEndPoint;
                        SocketData.longcounterTimeOut[indexSck] = 0;
                        SocketData.strResponse[indexSck] = "";
                        iStep = 5;

                        switch (strApiName)
                        {
                            case "pumpcontrol":
                                iStep = 6;
                                string strTypePumpControl = (string)json["type"];
                                string strCheckStatus = (string)json["checkstatus"];
                                SocketData.strCheckStatus[indexSck] = strCheckStatus;
                                // checkstatus 2 skips the start or stop action, but the same OK
                                // reply with the echoed checkstatus is stored.
                                if (strCheckStatus != "2")
                                {
                                    // A missing type makes Length throw. The catch logs it with no
                                    // reply stored, so nothing is sent and the timer frees the
                                    // slot at tick 10.
                                    if (strTypePumpControl.Length > 0)
                                    {
                                        // type 1 sets strStartPump to 4 when bPumpServiceRunning
                                        // is true and to 1 when it is false; type 2 sets 2. Any
                                        // other type changes nothing but still gets the OK reply.
                                        switch (strTypePumpControl)
                                        {
                                            case "1":
                                                if(Varia.PumpData.bPumpServiceRunning) {
                                                    Varia.PumpConfig.strStartPump = "4";
                                                }else{
                                                    Varia.PumpConfig.strStartPump = "1";
                                                }
                                                break;
                                            case "2":
                                                Varia.PumpConfig.strStartPump = "2";
                                                break;
                                        }
                                    }
                                    SocketData.strResponse[indexSck] = FuncCreatePumpControlResponse(CodeStatus.statusOK, SocketData.strCheckStatus[indexSck]);
                                    SocketData.bResponseLog[indexSck] = false;                                   
                                }
                                else
                                {
                                    SocketData.strResponse[indexSck] = FuncCreatePumpControlResponse(CodeStatus.statusOK, SocketData.strCheckStatus[indexSck]);
                                    SocketData.bResponseLog[indexSck] = false;
                                }
                                break;
                            case "pumpconfig":
                                // While a pump log is pending, the log is sent in place of this
                                // request's reply and the request itself is not applied.
                                // bResponseLog makes SendDataToClient empty pumplog.txt when the
                                // log goes out. pumpprice, requeststatus, setpumptpv and
                                // settransaction below use the same check.
                                if (Varia.PumpData.bHavePumpLog & !string.IsNullOrEmpty(Varia.PumpData.strLog))
                                {
                                    SocketData.strResponse[indexSck] = FuncCreateUnitLogResponse();
                                    SocketData.bResponseLog[indexSck] = true;
                                }
                                else
                                {
                                    int iPumpConfig = FuncProcessPumpConfig(json, indexSck);
                                    if (iPumpConfig == 1)
                                    {
                                        // 00 is stored only when FuncProcessPumpConfig applied
                                        // every entry. A 01 can still follow a partial apply,
                                        // because that method stops at the first bad entry without
                                        // undoing earlier ones.
                                        SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "pumpconfig" + "\"," +
                                                        "\"statuscode\":\"00\"}" + Varia.PumpConfig.strEot;
                                    }
                                    else
                                    {
                                        SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "pumpconfig" + "\"," +
                                                       "\"statuscode\":\"01\"}" + Varia.PumpConfig.strEot;
                                    }
                                }
                                         // The request is saved to pumpconfig.txt even when it was
                                         // rejected or deferred for a pending log. The constructor
                                         // may replay this file at start.
                                         Funcions. Writetxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumpconfig.txt",json.ToString());
                                break;
                            case "pumpprice":
                                if (Varia.PumpData.bHavePumpLog & !string.IsNullOrEmpty(Varia.PumpData.strLog))
                                {
                                    SocketData.strResponse[indexSck] = FuncCreateUnitLogResponse();
                                    SocketData.bResponseLog[indexSck] = true;
                                }
                                else{
                                int iPumpPrice = FuncProcessPumpPrice(json, indexSck);
                                if (iPumpPrice == 1)
                                {
                                    SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "pumpprice" + "\"," +
                                                "\"statuscode\":\"00\"}" + Varia.PumpConfig.strEot;
                                }else{
                                    SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "pumpprice" + "\"," +
                                                "\"statuscode\":\"01\"}" + Varia.PumpConfig.strEot;}
                                }
                                 // Saved unconditionally, exactly as pumpconfig is, and replayed
                                 // under the same startup condition.
                                 Funcions. Writetxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumpprice.txt",json.ToString());
                                break;
                            case "requeststatus":
                                  if (Varia.PumpData.bHavePumpLog & !string.IsNullOrEmpty(Varia.PumpData.strLog))
                                {
                                    SocketData.strResponse[indexSck] = FuncCreateUnitLogResponse();
                                    SocketData.bResponseLog[indexSck] = true;
                                }
                                else{
                                // FuncProcessRequestStatus returns the finished reply text, EOT
                                // included. An empty result is never sent and times out.
                                SocketData.strResponse[indexSck] = FuncProcessRequestStatus(json, indexSck);
                                }
                                break;
                            // Only a statuscode equal to CodeStatus.statusOK can clear the pending
                            // log. Any other code leaves it to be sent again with a later request.
                            // No reply is stored for unitlog.
                            case "unitlog":
                                string statuscode = (string)json["statuscode"];
                                if(!string.IsNullOrEmpty(statuscode)){
                                    if(statuscode==CodeStatus.statusOK){
                                        // If log text grew after the last unitlog reply (its
                                        // length now exceeds LenOfStrLog), nothing is cleared, so
                                        // the longer log goes out with the next request. Otherwise
                                        // the pending log is dropped from memory; the file was
                                        // already emptied when it was sent.
                                        if(Varia.PumpData.strLog.Length> Varia.PumpData.LenOfStrLog){
                                            Eventlog.WriteToEventLog("Agas gui statuscode OK, da nhan log ban:",".Phat sinh log tai PumpService sau khi gui log cho AgasGateway");
                                        }
                                        else{
                                            Varia.PumpData.bHavePumpLog = false;
                                            Varia.PumpData.strLog = "";
                                        }
                                    }
                                }
                                break;
                            case "requesttotal":
                                // requesttotal is refused with 01 during the first 200 timer
                                // ticks, about 20 seconds after start.
                                if(IndexTcpStart < 200){
                                     SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "requesttotal" + "\"," +
                                                               "\"statuscode\":\"01\"}" + Varia.PumpConfig.strEot; 
                                }else{
                                // On success no reply is stored here. The timer builds it later
                                // from SocketData.strRequestTotal once the totals arrive.
                                bool bTotalResult = FuncProcessRequestTotal(json, indexSck, RemoteEndPoint);
                                if(!bTotalResult){
                                    SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "requesttotal" + "\"," +
                                                               "\"statuscode\":\"01\"}" + Varia.PumpConfig.strEot;
                                }
                                }
                                break;
                            case "setpumptpv":
                                if (Varia.PumpData.bHavePumpLog & !string.IsNullOrEmpty(Varia.PumpData.strLog))
                                {
                                    SocketData.strResponse[indexSck] = FuncCreateUnitLogResponse();
                                    SocketData.bResponseLog[indexSck] = true;
                                }
                                else{
                                    // lngSetPumpTPV is 1 on success, 0 on invalid input and
                                    // otherwise a CodeStatus value. Anything but 1 goes out with
                                    // statuscode 01 and the number as substatuscode.
                                    long lngSetPumpTPV = FuncProcessSetPumpTpv(json, indexSck, RemoteEndPoint);
                                    string strpumpIdTpv = (string)json["pumpid"];
                                    // A missing pumpid is echoed back as the literal KXD in the
                                    // reply.
                                    if(string.IsNullOrEmpty(strpumpIdTpv)){
                                         strpumpIdTpv = "KXD";
                                    }
                                     int iPumpTpv = Funcions.iCheckPumpIdExist(strpumpIdTpv, Varia.PumpConfig.m_iMaxNozzle, Varia.PumpConfig.longPumpId);

                                if (lngSetPumpTPV == 1)
                                {
                                    SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "setpumptpv" + "\"," +
                                               "\"statuscode\":\"00\"," +
                                               "\"substatuscode\":null," +
                                               "\"pumpid\":\"" + strpumpIdTpv + "\"}" + Varia.PumpConfig.strEot;
                                }
                                else
                                {
                                    SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "setpumptpv" + "\"," +
                                               "\"statuscode\":\"01\"," +
                                               "\"substatuscode\":\"" + lngSetPumpTPV.ToString() + "\"," +
                                               "\"pumpid\":\"" + strpumpIdTpv + "\"}" + Varia.PumpConfig.strEot;
                                }
                                     
                                }
                                break;
                            case "settransaction":
                                if (Varia.PumpData.bHavePumpLog & !string.IsNullOrEmpty(Varia.PumpData.strLog))
                                {
                                    SocketData.strResponse[indexSck] = FuncCreateUnitLogResponse();
                                    SocketData.bResponseLog[indexSck] = true;
                                }else{
                                   long lngSetTransaction = FuncProcessSetTransaction(json, indexSck, RemoteEndPoint);
                                   string strpumpIdTransaction = (string)json["pumpid"];
                                    if(string.IsNullOrEmpty(strpumpIdTransaction)){
                                         strpumpIdTransaction = "KXD";
                                    }
                                    int iPumpTransaction = Funcions.iCheckPumpIdExist(strpumpIdTransaction, Varia.PumpConfig.m_iMaxNozzle, Varia.PumpConfig.longPumpId);
                                    // Results 0 and 1 are both answered with statuscode 00. Any
                                    // other result goes out with 01 and the number as
                                    // substatuscode.
                                    if (lngSetTransaction == 0 || lngSetTransaction == 1)
                                    {
                                        SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "settransaction" + "\"," +
                                                   "\"statuscode\":\"00\"," +
                                                   "\"substatuscode\":null," +
                                                   "\"pumpid\":\"" + strpumpIdTransaction + "\"}" + Varia.PumpConfig.strEot;
                                    }
                                    else
                                    {
                                        SocketData.strResponse[indexSck] = "{\"apiname\": \"" + "settransaction" + "\"," +
                                                   "\"statuscode\":\"01\"," +
                                                   "\"substatuscode\":\"" + lngSetTransaction.ToString() + "\"," +
                                                   "\"pumpid\":\"" + strpumpIdTransaction + "\"}" + Varia.PumpConfig.strEot;
                                    }
                                }
                                break;
                                // The flag table is saved to initpumps.txt before it is applied,
                                // so the timer's periodic re-read keeps the same settings. No
                                // reply is stored.
                                case "flagtable":
                                Funcions.Writetxt(AppDomain.CurrentDomain.BaseDirectory + "\\initpumps.txt",json.ToString());
                                ProcessFlagTable(json);
                                break;
                        }
                    }
                    else
                    {
                        Eventlog.WriteToEventLog("Du lieu nhan duoc Apiname khong dung.", strData);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessDataArrival.strData=" + strData, ex.Message, ex.StackTrace);
            }
            return iResult;
        }
        /// <summary>
        /// Builds the requesttotal reply from the socket's list of internal pump indexes, such as
        /// '3;7;'. Split gives '3', '7' and a trailing empty item, and the loop bound leaves the
        /// last item out, so pumps 3 and 7 are reported. The overall statuscode is 00 when at least
        /// one entry was written.
        /// </summary>
        private string FnCreateRequestTotalResponse(string strPumpTotal,int indexSocket){
            string strRequesttotalResponse = "";
            try{
            int iCount;
            string  strPumpidTotalItem = "";
            bool bResponseTotalResult = false;
            // An empty list, meaning no pump was accepted, yields statuscode 01 with an empty data
            // array.
            if(!string.IsNullOrEmpty(strPumpTotal)){
                string[] pumpTotal = strPumpTotal.Split(';');
                if(pumpTotal.Length !=0){
                    iCount = pumpTotal.Length;
                    for (int k = 1; k < iCount; k++)
                    {
                        string strpumpidindex = pumpTotal[k-1];
                        if(!string.IsNullOrEmpty(strpumpidindex)){
                            // Items are internal indexes written by FuncProcessRequestTotal, not
                            // pump ids. Each entry maps its index back to an id through
                            // longPumpId.
                            int j = Convert.ToInt16(strpumpidindex);
                            // The first entry has no leading comma and later ones do. Apart from
                            // that comma, the two pairs of branches build the same text.
                            if (!string.IsNullOrEmpty(strPumpidTotalItem))
                            {
                                if (Varia.PumpData.m_blNozzleReceiveTotalOK[j] & Varia.PumpData.m_dNozzleTotalVolumn[j] > 0)
                                {
                                    // An entry gets statuscode 00 only when its total was received
                                    // and the volume is above 0; otherwise 01. timelog is the
                                    // current time with milliseconds, and aydate is getAydate of a
                                    // separate DateTime.Now without them. type is the socket's
                                    // iTypeofTotal, shared by every entry.
                                    strPumpidTotalItem += ",{\"pumpid\":\"" + Varia.PumpConfig.longPumpId[j].ToString() + "\"," +
                                            "\"statuscode\":\"00\"," +
                                            "\"totalvolume\":" + Varia.PumpData.m_dNozzleTotalVolumn[j].ToString() + "," +
                                            "\"totalamount\":" + Varia.PumpData.m_dNozzleTotalAmount[j].ToString() + "," +
                                            "\"timelog\":\"" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\"," +
                                            "\"aydate\":" + getAydate(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")).ToString() + "," +
                                            "\"type\":" + SocketData.iTypeofTotal[indexSocket].ToString() + "}";
                                    bResponseTotalResult = true;
                                }
                                else
                                {
                                    strPumpidTotalItem += ",{\"pumpid\":\"" + Varia.PumpConfig.longPumpId[j].ToString() + "\"," +
                                           "\"statuscode\":\"01\"," +
                                           "\"totalvolume\":" + Varia.PumpData.m_dNozzleTotalVolumn[j].ToString() + "," +
                                           "\"totalamount\":" + Varia.PumpData.m_dNozzleTotalAmount[j].ToString() + "," +
                                           "\"timelog\":\"" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\"," +
                                           "\"aydate\":" + getAydate(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")).ToString() + "," +
                                           "\"type\":" + SocketData.iTypeofTotal[indexSocket].ToString() + "}";
                                    bResponseTotalResult = true;
                                }
                            }
                            else
                            {
                                if (Varia.PumpData.m_blNozzleReceiveTotalOK[j] & Varia.PumpData.m_dNozzleTotalVolumn[j] > 0)
                                {
                                    strPumpidTotalItem += "{\"pumpid\":\"" + Varia.PumpConfig.longPumpId[j].ToString() + "\"," +
                                            "\"statuscode\":\"00\"," +
                                            "\"totalvolume\":" + Varia.PumpData.m_dNozzleTotalVolumn[j].ToString() + "," +
                                            "\"totalamount\":" + Varia.PumpData.m_dNozzleTotalAmount[j].ToString() + "," +
                                            "\"timelog\":\"" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\"," +
                                            "\"aydate\":" + getAydate(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")).ToString() + "," +
                                            "\"type\":" + SocketData.iTypeofTotal[indexSocket].ToString() + "}";
                                    bResponseTotalResult = true;
                                }
                                else
                                {
                                    strPumpidTotalItem += "{\"pumpid\":\"" + Varia.PumpConfig.longPumpId[j].ToString() + "\"," +
                                           "\"statuscode\":\"01\"," +
                                           "\"totalvolume\":" + Varia.PumpData.m_dNozzleTotalVolumn[j].ToString() + "," +
                                           "\"totalamount\":" + Varia.PumpData.m_dNozzleTotalAmount[j].ToString() + "," +
                                           "\"timelog\":\"" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\"," +
                                           "\"aydate\":" + getAydate(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")).ToString() + "," +
                                           "\"type\":" + SocketData.iTypeofTotal[indexSocket].ToString() + "}";
                                    bResponseTotalResult = true;
                                }
                            }
                        }
                        }
                }
            }
            // The data array is included in both cases. With 01 it is empty, because any written
            // entry would have set the result to true.
            if (bResponseTotalResult)
            {
                 strRequesttotalResponse = "{\"apiname\": \"" + "requesttotal" + "\"," +
                        "\"statuscode\":\"00\"," +
                        "\"data\":[" + strPumpidTotalItem + "]}" + Varia.PumpConfig.strEot;
            }else{
                 strRequesttotalResponse = "{\"apiname\": \"" + "requesttotal" + "\"," +
                        "\"statuscode\":\"01\"," +
                        "\"data\":[" + strPumpidTotalItem + "]}" + Varia.PumpConfig.strEot;
            }
            }
             catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncCreateRequestTotalRespnse", ex.Message, ex.StackTrace);
            }
             return strRequesttotalResponse;
        }
        /// <summary>
        /// Returns the complete requeststatus reply for the pump ids in the data array. Each entry
        /// reports nozzle status, volume, amount, price, a computed commstatus, the S3 mode and
        /// transaction flags, and the transaction status.
        /// </summary>
        private string FuncProcessRequestStatus(JToken json, long indexSck)
        {
            string strResult = "";
            try{
            JArray arrpumpid = json["data"] as JArray;
                int iLenData = arrpumpid.Count;
                // An empty data array gets 01 and no data. A missing data field throws before
                // strResult is set, so an empty string is returned and nothing is sent.
                if (iLenData == 0)
                {
                    strResult = "{\"apiname\": \"" + "requeststatus" + "\",\"statuscode\":\"01\"}" + Varia.PumpConfig.strEot;
                    return strResult;
                }
                 strResult = "{\"apiname\": \"" + "requeststatus" + "\",\"statuscode\":\"00\",\"data\":[";
                for (int j = 0; j < iLenData; j++)
                {
                    string pumpidreq = (string)json["data"][j]["pumpid"];
                     // Ids the lookup does not find produce no entry at all, not an error entry.
                     int iPumpIndex = Funcions.iCheckPumpIdExist(pumpidreq, Varia.PumpConfig.m_iMaxNozzle, Varia.PumpConfig.longPumpId);
                    if(iPumpIndex >0){
                        // commstatus is 1 when communication with the pump has not succeeded.
                        // Otherwise it is 3 when b_Uncontrolable is set and 2 when it is not. The
                        // value is also written back into Varia.PumpData.CommStatus.
                        if (Varia.PumpData.FlagDisplayPumpCommSucceed[iPumpIndex])
                        {
                            if (!Varia.PumpData.b_Uncontrolable[iPumpIndex])
                            {
                                Varia.PumpData.CommStatus[iPumpIndex] = 2;
                            }
                            else
                            {
                                if (Varia.PumpData.b_Uncontrolable[iPumpIndex])
                                {
                                    Varia.PumpData.CommStatus[iPumpIndex] = 3;
                                }
                            }

                        }
                        else
                        {
                            Varia.PumpData.CommStatus[iPumpIndex] = 1;
                        }
                        string strPumpMode = "";                        
                        string strPumpTransaction = "";
                        // pumpmode and flagtransaction report 1 for true and 2 for false of
                        // b_PumpS3 and b_SetTransactionS3.
                        if(Varia.PumpData.b_PumpS3[iPumpIndex]){
                            strPumpMode = "1";
                        }else{
                            strPumpMode = "2";
                        }
                         if(Varia.PumpData.b_SetTransactionS3[iPumpIndex]){
                            strPumpTransaction = "1";
                        }else{
                            strPumpTransaction = "2";
                        }
                        // Every entry except the one for the last requested id carries a trailing
                        // comma.
                        if(j== iLenData-1)
                        {
                            strResult += "{\"pumpid\":" + Varia.PumpConfig.longPumpId[iPumpIndex].ToString() +
                                ",\"status\":" + Varia.PumpData.m_iNozzleStatus[iPumpIndex] +
                                ",\"volume\":" + Varia.PumpData.m_dNozzleFuelVolumn[iPumpIndex].ToString() +
                                ",\"amount\":" + Varia.PumpData.m_dNozzleAmount[iPumpIndex].ToString() +
                                ",\"saleprice\":" + Varia.PumpData.m_dNozzlePrice[iPumpIndex].ToString() +
                                ",\"commstatus\":" + Varia.PumpData.CommStatus[iPumpIndex].ToString() +
                                ",\"pumpmode\":" + strPumpMode +
                                ",\"flagtransaction\":" + strPumpTransaction +
                                ",\"statustransaction\":" + Varia.PumpData.S3_StatusTransaction[iPumpIndex] + "}";
                        }
                        else
                        {
                            strResult += "{\"pumpid\":" + Varia.PumpConfig.longPumpId[iPumpIndex].ToString() +
                                ",\"status\":" + Varia.PumpData.m_iNozzleStatus[iPumpIndex] +
                                ",\"volume\":" + Varia.PumpData.m_dNozzleFuelVolumn[iPumpIndex].ToString() +
                                ",\"amount\":" + Varia.PumpData.m_dNozzleAmount[iPumpIndex].ToString() +
                                ",\"saleprice\":" + Varia.PumpData.m_dNozzlePrice[iPumpIndex].ToString() +
                                ",\"commstatus\":" + Varia.PumpData.CommStatus[iPumpIndex].ToString() +
                                ",\"pumpmode\":" + strPumpMode +
                                ",\"flagtransaction\":" + strPumpTransaction +
                                ",\"statustransaction\":" + Varia.PumpData.S3_StatusTransaction[iPumpIndex] + "},";
                        }
                        // A statustransaction of 3 is reported once and then reset to 0, so a
                        // later status request shows 0.
                        if(Varia.PumpData.S3_StatusTransaction[iPumpIndex]==3){
                            Varia.PumpData.S3_StatusTransaction[iPumpIndex]=0;
                        }
                    }
                }
                // TrimEnd removes the comma left when the last requested id was skipped. Example:
                // known id A then unknown id B leaves 'A-entry},', which becomes 'A-entry}' before
                // ']}'. If every id is unknown the reply has status 00 and an empty data array.
                strResult = strResult.TrimEnd(',') + "]}" + Varia.PumpConfig.strEot;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessrequestStatus", ex.Message, ex.StackTrace);
            }
            return strResult;
        }
        /// <summary>
        /// Marks each valid, idle pump as awaiting its total and records its internal index in
        /// SocketData.strRequestTotal for FnCreateRequestTotalResponse. Returns false when the data
        /// array is empty, when any id is unknown (the remaining ids are still processed), or when
        /// no pump was accepted.
        /// </summary>
        private bool FuncProcessRequestTotal(JToken json, long indexSck,string RemoteEndPoint)
        {

            bool blResult = true;
            bhavePumpReq = false;
            SocketData.strRequestTotal[indexSck] = "";
            try
            {
                JArray arrpumpid = json["data"] as JArray;
                int iLenData = arrpumpid.Count;
                if (iLenData == 0)
                {
                    blResult = false;
                    return blResult;
                }
                for (int j = 0; j < iLenData; j++)
                {                    
                    string pumpidreq = (string)json["data"][j]["pumpid"];
                    string typereq = (string)json["data"][j]["type"];


                    int iPumpIndex = Funcions.iCheckPumpIdExist(pumpidreq, Varia.PumpConfig.m_iMaxNozzle, Varia.PumpConfig.longPumpId);
                    if(iPumpIndex > 0){
                        if(Varia.PumpData.FlagDisplayPumpCommSucceed[iPumpIndex]){
                            // A pump whose nozzle status is 1 or 3 is skipped and logged, as is
                            // one whose communication has not succeeded. A skip alone does not
                            // make the result false, but if every pump is skipped nothing is
                            // accepted and the result is false.
                            if(Varia.PumpData.m_iNozzleStatus[iPumpIndex]!=1 & Varia.PumpData.m_iNozzleStatus[iPumpIndex]!=3){
                                Varia.PumpData.m_blRequestTotal[iPumpIndex] = true;
                                Varia.PumpData.m_blRequestTotalCounter[iPumpIndex] = 0;
                                bhavePumpReq = true;
                                // The OK flag and both totals are zeroed first, so the timer's
                                // readiness check and FnCreateRequestTotalResponse do not use
                                // values left from an earlier request.
                                Varia.PumpData.m_blNozzleReceiveTotalOK[iPumpIndex] = false;
                                Varia.PumpData.m_dNozzleTotalVolumn[iPumpIndex] = 0;
                                Varia.PumpData.m_dNozzleTotalAmount[iPumpIndex] = 0;
                                // Indexes are appended with a trailing ';'. For example, pumps 3
                                // and 7 give '3;7;', the form FnCreateRequestTotalResponse
                                // expects.
                                SocketData.strRequestTotal[indexSck] += iPumpIndex.ToString() + ";";
                                Eventlog.WriteToEventLog("Yeu cau lay so tong cot bom: " + pumpidreq, "");
                                if (!string.IsNullOrEmpty(typereq))
                                {
                                    // A numeric type is stored per socket. With several entries
                                    // the last numeric type wins and applies to every entry of the
                                    // reply; a missing or non-numeric type keeps the slot's
                                    // earlier value.
                                    if (Funcions.IsNumeric(typereq)) SocketData.iTypeofTotal[indexSck] = Convert.ToInt16(typereq);
                                }
                            }else{
                                Eventlog.WriteToEventLog("Yeu cau lay so tong cot bom: " + iPumpIndex.ToString(),". Cot bom dang bom hang");
                            }                            
                        }
                        else
                        {
                            Eventlog.WriteToEventLog("Yeu cau lay so tong cot bom: " + iPumpIndex.ToString(), ". Loi truyen thong cot bom");
                        }         
                    }
                    else
                    {
                        blResult = false;
                        Eventlog.WriteToEventLog("Yeu cau lay so tong cot bom: " + iPumpIndex.ToString(), ".Id khong hop le");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessRequestTotal", ex.Message, ex.StackTrace);
            }
            // An exception after a pump was accepted keeps the result true, so the flagged pumps
            // are still answered by the timer.
            if(!bhavePumpReq){
                blResult = false;
            }
            return blResult;
        }
        /// <summary>
        /// Applies a unit price to each listed pump and sets b_HaveSubUnitPrice. Returns 1 only
        /// when every entry is applied. It returns 0 at the first non-numeric price or unknown pump
        /// id, leaving earlier entries applied, and also on an empty array or any exception.
        /// </summary>
        private int FuncProcessPumpPrice(JToken json, long indexSck)
        {

            try
            {
                JArray arrpumpid = json["data"] as JArray;
                int iLenData = arrpumpid.Count;
                if (iLenData == 0)
                {
                    return 0;
                }
                for (int j = 0; j < iLenData; j++)
                {
                    string pumpidprice = (string)json["data"][j]["pumpid"];
                    string pricevalue = (string)json["data"][j]["pumpprice"];
                    // The price is checked before the id, so an entry with both a bad price and a
                    // bad id returns 0 without the invalid-id log line.
                    long lngPumpIndex = Funcions.iCheckPumpIdExist(pumpidprice,Varia.PumpConfig.m_iMaxNozzle,Varia.PumpConfig.longPumpId);
                    long PriceValue;
                    if(Funcions.IsNumeric(pricevalue)){
                        PriceValue = Convert.ToInt64(pricevalue);
                    }else{
                        return 0;
                    }
                    if (lngPumpIndex > 0)
                    {
                        Varia.PumpConfig.UnitPrice[lngPumpIndex] = PriceValue;
                        Varia.PumpData.b_HaveSubUnitPrice[lngPumpIndex] = true;
                        Eventlog.WriteToEventLog("Nhan gia cot bom " + pumpidprice, " tu Agas. Don gia la " + PriceValue.ToString());
                    }
                    else
                    {
                        Eventlog.WriteToEventLog("Nhan gia cot bom " + pumpidprice, " tu Agas. PumpId khong hop le " + pumpidprice);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessPumpPrice", ex.Message, ex.StackTrace);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Follows the FuncProcessPumpPrice pattern for the malanbom field and stores it in
        /// MLBatStart, stopping with 0 at the first bad value or unknown id. An exception here is
        /// logged and 1 is still returned.
        /// </summary>
        private int FuncProcessPumpMLB(JToken json, long indexSck)
        {

            try
            {
                JArray arrpumpid = json["data"] as JArray;
                int iLenData = arrpumpid.Count;
                if (iLenData == 0)
                {
                    return 0;
                }
                for (int j = 0; j < iLenData; j++)
                {
                    string pumpidMLB = (string)json["data"][j]["pumpid"];
                    string mlBvalue = (string)json["data"][j]["malanbom"];
                    int iPumpIndex = Funcions.iCheckPumpIdExist(pumpidMLB,Varia.PumpConfig.m_iMaxNozzle,Varia.PumpConfig.longPumpId);
                    long MLBatStart;
                    if(Funcions.IsNumeric(mlBvalue)){
                        MLBatStart = Convert.ToInt64(mlBvalue);
                    }else{
                        return 0;
                    }
                    if (iPumpIndex > 0)
                    {
                        Varia.PumpConfig.MLBatStart[iPumpIndex] = MLBatStart;
                        Eventlog.WriteToEventLog("Cot bom Nam Duong. Ma lan bom at start.PumpId= " + pumpidMLB, ", Ma lan bom =  " + Varia.PumpConfig.MLBatStart[iPumpIndex].ToString());
                    }
                    else
                    {
                        Eventlog.WriteToEventLog("Cot bom Nam Duong. Ma lan bom at start " + pumpidMLB, ". PumpId khong hop le " + pumpidMLB);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessPumpPrice", ex.Message, ex.StackTrace);
            }
            return 1;
        }
        /// <summary>
        /// Validates and applies a settransaction request. Returns 1 when a transaction is set or a
        /// cancel is asked for, and 0 when fields are missing or not numeric, the flag is neither 1
        /// nor 2, the pump id is unknown, or an exception occurs. When flag 1 is refused because of
        /// the pump's state, it returns a CodeStatus value.
        /// </summary>
        private long FuncProcessSetTransaction(JToken json, long indexSck, string RemoteEndPoint)
        {

            long lngResult = 1;

            try
            {
                string Price = (string)json["price"];
                string TypeValue = (string)json["typevalue"];
                string Presetvalue = (string)json["presetvalue"];
                string flagtransaction = (string)json["flagtransaction"];
                string strpumpIdTransaction = (string)json["pumpid"];
                // Both presence checks run before returning, so a request missing fields from both
                // pairs logs two lines.
                if (string.IsNullOrEmpty(Price) || string.IsNullOrEmpty(TypeValue))
                {
                    lngResult = 0;
                    Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Gia tri strPrice/strTypeValue khong hop le.", json.ToString());
                }
                if(string.IsNullOrEmpty(Presetvalue) || string.IsNullOrEmpty(flagtransaction)){
                    lngResult = 0;
                    Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Gia tri strPresetValue/strFlagTransaction khong hop le.", json.ToString());
                }
                if (lngResult == 0)
                {
                    return lngResult;
                }
                int iPumpTransaction = Funcions.iCheckPumpIdExist(strpumpIdTransaction,Varia.PumpConfig.m_iMaxNozzle,Varia.PumpConfig.longPumpId);
                if(iPumpTransaction > 0){
                    // typevalue only has to be present. price and presetvalue must also be numeric
                    // before Convert.ToInt64 below.
                    if(!Funcions.IsNumeric(Price) || !Funcions.IsNumeric(Presetvalue))
                    {
                        lngResult = 0;
                        Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Gia tri strPrice/strPresetvalue khong hop le.", json.ToString());
                        return lngResult;
                    }
                    if(flagtransaction!="1" & flagtransaction!= "2"){
                        lngResult = 0;
                        Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Gia tri FlagTransaction khong hop le.", json.ToString());
                        return lngResult;
                    }
                    var TransactionPrice = Convert.ToInt64(Price);
                    var TransactionPreset = Convert.ToInt64(Presetvalue);
                    // Flag 1 refusals are checked in this order: preset limits, existing
                    // transaction, nozzle status 1 or 3, then S3 mode. The first one that fails
                    // decides the returned code.
                    if(flagtransaction=="1"){
                        // Price must exceed 100 and preset must exceed 900. So 101 and 901 pass,
                        // while a price of 100 or a preset of 900 is refused with
                        // ErrorPresetvalue.
                        if(TransactionPrice <= 100 || TransactionPreset <=900){
                            lngResult = Convert.ToInt64(CodeStatus.ErrorPresetvalue);
                            Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Gia tri strPrice/strPresetvalue khong hop le.", json.ToString());
                            return lngResult;
                        }
                        // An existing transaction blocks a new one unless its S3_StatusTransaction
                        // is 1. In that case the new price and preset replace the stored ones.
                        if(Varia.PumpData.b_SetTransactionS3[iPumpTransaction] & Varia.PumpData.S3_StatusTransaction[iPumpTransaction]!=1){
                            lngResult = Convert.ToInt64(CodeStatus.HaveTransaction);
                            Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Đã có lệnh đang xuất tại cột bơm."+iPumpTransaction.ToString(),json.ToString());
                            return lngResult;}
                        if(Varia.PumpData.m_iNozzleStatus[iPumpTransaction]==1 || Varia.PumpData.m_iNozzleStatus[iPumpTransaction]==3 ){
                            lngResult = Convert.ToInt64(CodeStatus.PumpFueling);
                            Eventlog.WriteToEventLog("FuncSetPumpTransaction","Voi bom:"+iPumpTransaction.ToString()+" dang bom hang. Khong cho set Transaction");
                            return lngResult;
                        }
                        if(!Varia.PumpData.b_PumpS3[iPumpTransaction]){
                            lngResult = Convert.ToInt64(CodeStatus.PummpNormalNotPermitSet);
                            Eventlog.WriteToEventLog("FuncSetPumpTransaction","Vòi bơm:"+iPumpTransaction.ToString()+" đang ở chế độ bơm tự do, không cho phép set transaction");
                            return lngResult;
                        }
                    }
                    switch(flagtransaction){
                        case "1":
                        // The S3 price and preset amount are stored before the transaction flag
                        // and status 1 are set. requeststatus reports these through
                        // flagtransaction and statustransaction.
                        Varia.PumpData.S3_UnitPrice[iPumpTransaction] = TransactionPrice;
                        Varia.PumpData.S3_Amount[iPumpTransaction] = TransactionPreset;
		                Varia.PumpData.b_SetTransactionS3[iPumpTransaction] = true;
                        Varia.PumpData.S3_StatusTransaction[iPumpTransaction] = 1;
                        Eventlog.WriteToEventLog("Nhan lenh xuat hang. Cot bom:"+iPumpTransaction.ToString()+", Gia ban:"+ TransactionPrice.ToString() + ", Preset:" + TransactionPreset.ToString(),"");
                        break;
                        case "2":
                        // Flag 2 sets b_RequestCancelPump and clears b_CancelPumpOK only while the
                        // nozzle status is 3. At any other status the request is only logged and
                        // the result stays 1.
                        if(Varia.PumpData.m_iNozzleStatus[iPumpTransaction]==3)
                        {
                            Varia.PumpData.b_RequestCancelPump[iPumpTransaction] = true;
                            Varia.PumpData.b_CancelPumpOK[iPumpTransaction] = false;
                            Eventlog.WriteToEventLog("Huy lenh xuat hang cot bom:"+iPumpTransaction.ToString(),"");
                        }else{
                            Eventlog.WriteToEventLog("Cancel Pump cot bom:"+iPumpTransaction.ToString(),". Cot bom khong bom hang");
                        }
                        break;
                        default:
                        lngResult = 0;
                        Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Gia tri FlagTransaction khong hop le.", json.ToString());
                        break;
                    }
                }else{
                    lngResult = 0;
                    Eventlog.WriteToEventLog(" FuncProcessSetTransaction. Khong co Pumpid.", json.ToString());
                    return lngResult;
                }
            }
            catch (Exception ex)
            {
                lngResult = 0;
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessSetTransaction", ex.Message, ex.StackTrace);
            }
            return lngResult;
        }
        /// <summary>
        /// Moves a pump into S3 mode (pumpmode 1, b_PumpS3 set, S3BoolJustSetS3 raised and the
        /// pump's transaction reset) or out of it (pumpmode 2). Returns 1 on success, PumpFueling
        /// while the nozzle status is 3, HaveTransaction while b_SetTransactionS3 is set, and 0 for
        /// an unknown pump, an unknown mode or an exception.
        /// </summary>
        private long FuncProcessSetPumpTpv(JToken json, long indexSck, string RemoteEndPoint)
        {

            long lngResult = 1;

            try
            {
                string strpumpid = (string)json["pumpid"];
                string strPumpMode = (string)json["pumpmode"];
                // Missing fields set 0 but do not return. With no pumpmode the switch falls to
                // default, which also yields 0.
                if(string.IsNullOrEmpty(strpumpid) || string.IsNullOrEmpty(strPumpMode)){
                     lngResult = 0;
                    Eventlog.WriteToEventLog("FuncSetPumpTPV. Du lieu khong hop le", "Data =" + json.ToString());
                }
                int iPumpIndex = Funcions.iCheckPumpIdExist(strpumpid, Varia.PumpConfig.m_iMaxNozzle, Varia.PumpConfig.longPumpId);

                if(iPumpIndex > 0){
                    switch(strPumpMode){
                        case "1":
                        // Only nozzle status 3 blocks a mode change here.
                        // FuncProcessSetTransaction also refuses at status 1.
                        if(Varia.PumpData.m_iNozzleStatus[iPumpIndex] == 3){
                             lngResult = Convert.ToInt64(CodeStatus.PumpFueling);
                            Eventlog.WriteToEventLog("FuncSetPumpTPV","Voi bom:"+iPumpIndex.ToString()+" dang bom hang. Khong cho set pump TPV");
                        }else{
                            if(Varia.PumpData.b_SetTransactionS3[iPumpIndex]){
                                lngResult = Convert.ToInt64(CodeStatus.HaveTransaction);
                            Eventlog.WriteToEventLog("FuncSetPumpTPV","Voi bom:"+iPumpIndex.ToString()+" dang co Transaction. Khong cho set pump TPV");                          
                            }else{
                                Varia.PumpData.b_PumpS3[iPumpIndex] = true;
                                Varia.PumpData.S3BoolJustSetS3[iPumpIndex] = true;
                                Varia.PumpData.ResetTransaction(iPumpIndex);
                                Eventlog.WriteToEventLog("Set PumpS3 cot bom " + iPumpIndex.ToString(),"");
                            }
                        }
                        break;
			            case "2":
                        if(Varia.PumpData.m_iNozzleStatus[iPumpIndex] == 3){
                             lngResult = Convert.ToInt64(CodeStatus.PumpFueling);
                            Eventlog.WriteToEventLog("FuncSetPumpTPV","Voi bom:"+iPumpIndex.ToString()+" dang bom hang. Khong cho set pump TPV");
                        }else{
                           if(Varia.PumpData.b_SetTransactionS3[iPumpIndex]){
                                lngResult = Convert.ToInt64(CodeStatus.HaveTransaction);
                            Eventlog.WriteToEventLog("FuncSetPumpTPV","Voi bom:"+iPumpIndex.ToString()+" dang co Transaction. Khong cho set pump TPV");
                           }else{
                            Varia.PumpData.b_PumpS3[iPumpIndex] = false;
                            Eventlog.WriteToEventLog("UnSet PumpS3 cot bom " + iPumpIndex.ToString(),"");
                           }
                        }
                        break;
                        default:
                        lngResult = 0;
                         Eventlog.WriteToEventLog("SetPumpTPV cot bom " + iPumpIndex.ToString()," pumpmode khong hop le");
                        break;
                    }
                }else{
                  lngResult = 0;
                  Eventlog.WriteToEventLog("FuncSetPumpTPV","Khong tim thay PumpId = " + iPumpIndex.ToString());
                }
            }
            catch (Exception ex)
            {
                lngResult = 0;
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessPumpConfig", ex.Message, ex.StackTrace);
            }
            return lngResult;
        }
        /// <summary>
        /// Applies a pumpconfig request in this order: the comport, pump count and connection type;
        /// the sorted list of pump ids that defines internal indexes 1 to totalpump; then each
        /// pump's address and scale factors. Returns 1 only when all of it applied and 0 at the
        /// first failing check, without undoing earlier writes.
        /// </summary>
        private int FuncProcessPumpConfig(JToken json, long indexSck)
        {

            try
            {
                string strTotalpump = (string)json["totalpump"];
                string strPumcomport = (string)json["pumpcomport"];
                string strPumpConnect = (string)json["pumpconnect"];
                JArray arrPumpId = json["data"] as JArray;
                // A missing data array makes Count throw, and the catch returns 0 before anything
                // is stored.
                int iLenDataPump = arrPumpId.Count;
                if(string.IsNullOrEmpty(strTotalpump) || string.IsNullOrEmpty(strPumcomport) || string.IsNullOrEmpty(strPumpConnect) || iLenDataPump==0)
                {
                    return 0;
                }
                if(!Funcions.IsNumeric(strTotalpump) || !Funcions.IsNumeric(strPumcomport) || !Funcions.IsNumeric(strPumpConnect))
                {
                    return 0;
                }
                // These three values are stored before listpump is checked, so a request rejected
                // below still changes them.
                Varia.PumpConfig.PumpComport = Convert.ToInt16(strPumcomport);
                Varia.PumpConfig.m_iMaxNozzle = Convert.ToInt16(strTotalpump);
                Varia.PumpConfig.PumpConnect = Convert.ToInt16(strPumpConnect);
                string strListPump = (string)json["listpump"];
                if(string.IsNullOrEmpty(strListPump)){                   
                    Eventlog.WriteToEventLog("Nhan cau hinh Pump tu Agas. ListPumpId thieu", "Du lieu nhan tu Agas=" + json.ToString());
                    return 0;
                }
                string[] listpump = strListPump.Split(';');
                int intListPumpLenght = listpump.Length;
                // listpump must hold exactly totalpump ';'-separated ids. A trailing ';' adds an
                // empty item and fails this count, and a non-numeric id throws in Convert.ToInt64,
                // which also yields 0.
                if(intListPumpLenght != Convert.ToInt16(strTotalpump)){
                    Eventlog.WriteToEventLog("Nhan cau hinh Pump tu Agas. ListPumpId thieu", "Du lieu nhan tu Agas=" + json.ToString());
                    return 0;
                }
                Int64[] arrlistPump = new Int64[intListPumpLenght];
                for(int jk=0;jk < intListPumpLenght;jk++)
                {
                    arrlistPump[jk] = Convert.ToInt64(listpump[jk]);                  
                }
                // Sorting makes internal indexes follow numeric id order. listpump '12;3;7' gives
                // index 1 = 3, index 2 = 7 and index 3 = 12. The data entries below are looked up
                // in this new table.
                Array.Sort(arrlistPump);
                // Entries 1 to totalpump of longPumpId are overwritten; entries above the new
                // count keep their old ids.
                for (int k = 1; k <= Varia.PumpConfig.m_iMaxNozzle; k++)
                {
                    Varia.PumpConfig.longPumpId[k] = arrlistPump[k - 1];
                }
                for (int i = 0; i < iLenDataPump; i++)
                {
                    string strpumpId = (string)json["data"][i]["pumpid"];
                    string strpumpaddress = (string)json["data"][i]["pumpaddress"];
                    string strSubNozzle = (string)json["data"][i]["subnozzle"];
                    string strpricefactor = (string)json["data"][i]["pricefactor"];
                    string strvolumeFactor = (string)json["data"][i]["volumefactor"];
                    string stramountFactor = (string)json["data"][i]["amountfactor"];
                    string strTotalVolumeFactor = (string)json["data"][i]["totalvolumefactor"];
                    string strTotalAmountFactor = (string)json["data"][i]["totalamountfactor"];
                    string strExprotocolType = (string)json["data"][i]["protocoltype"];
                    string termauth = (string)json["data"][i]["termauth"];
                    string volumeamount = (string)json["data"][i]["volumeamount"];
                    long iPumpId;
                    string strPumpAddress;
                    int iSubNozzle;
                    double dbPriceFactor = 0;
                    double dbVolumeFactor = 0;
                    double dbAmnountFactor = 0;
                    double dbTotalVolumeFactor = 0;
                    double dbTotalAmnountFactor = 0;
                    int iExprotocolType = 0;
                    // An entry whose pumpid is not in listpump stops the whole request with 0;
                    // entries already processed stay applied.
                    int iPumpIndex = Funcions.iCheckPumpIdExist(strpumpId,Varia.PumpConfig.m_iMaxNozzle,Varia.PumpConfig.longPumpId);
                    if(iPumpIndex == 0){
                        Eventlog.WriteToEventLog("Nhan cau hinh Pump tu Agas. Khong tim thay PumpId: " + strpumpId,".Du lieu nhan tu Agas=" + json.ToString());
                        return 0;
                    }
                    // pumpid, pumpaddress and subnozzle must all be numeric, and the first one
                    // that is not stops the request with 0.
                    if(Funcions.IsNumeric(strpumpId)){
                        iPumpId = Convert.ToInt64(strpumpId);
                    }else{
                        return 0;
                    }
                    if(Funcions.IsNumeric(strpumpaddress)){
                        strPumpAddress = strpumpaddress;
                    }else{
                        return 0;
                    }
                    if(Funcions.IsNumeric(strSubNozzle))
                    {
                        iSubNozzle = Convert.ToInt16(strSubNozzle);
                    }else{
                        return 0;
                    }
                    if(!string.IsNullOrEmpty(strpricefactor)){
                        if(Funcions.IsNumeric(strpricefactor)){
                            dbPriceFactor = Convert.ToDouble(strpricefactor);
                        }
                    }
                    if(!string.IsNullOrEmpty(strvolumeFactor)){
                        if(Funcions.IsNumeric(strvolumeFactor)){
                            dbVolumeFactor = Convert.ToDouble(strvolumeFactor);
                        }
                    }
                    if(!string.IsNullOrEmpty(stramountFactor)){
                        if(Funcions.IsNumeric(stramountFactor)){
                            dbAmnountFactor = Convert.ToDouble(stramountFactor);
                        }
                    }
                    if(!string.IsNullOrEmpty(strTotalAmountFactor)){
                        if(Funcions.IsNumeric(strTotalAmountFactor)){
                            dbTotalAmnountFactor = Convert.ToDouble(strTotalAmountFactor);
                        }
                    }
                    if(!string.IsNullOrEmpty(strTotalVolumeFactor)){
                        if(Funcions.IsNumeric(strTotalVolumeFactor)){
                            dbTotalVolumeFactor = Convert.ToDouble(strTotalVolumeFactor);
                        }
                    }
                    // The address is stored by connection type. For type 1 it is offset by 0x3F,
                    // so address 1 becomes 0x40 (64). For type 4 it is used as given. For type 5
                    // pumpaddress is kept as text in strIPPumpAddress and subnozzle becomes its
                    // port. Other types store no address.
                    switch(Varia.PumpConfig.PumpConnect){
                        case 1:
                            Varia.PumpConfig.m_bPumpAddress[iPumpIndex] = 0x3F + Convert.ToInt16(strPumpAddress);
                        break;
                        case 4:
                            Varia.PumpConfig.m_bPumpAddress[iPumpIndex] = Convert.ToInt16(strPumpAddress);
                        break;
			            case 5:
                            Varia.PumpConfig.strIPPumpAddress[iPumpIndex] = strpumpaddress;
                            Varia.PumpConfig.iIPPumpAddressPort[iPumpIndex] = Convert.ToInt32(strSubNozzle); 
                            Eventlog.WriteToEventLog("Cot bom " + iPumpIndex.ToString(),"Ip/Port = " + Varia.PumpConfig.strIPPumpAddress[iPumpIndex] + "/"+Varia.PumpConfig.iIPPumpAddressPort[iPumpIndex].ToString());
                        break;
                    }                    
                    Varia.PumpConfig.SubNozzle[iPumpIndex] = iSubNozzle;
                    Varia.PumpConfig.longPumpId[iPumpIndex] = iPumpId;

                    // A missing, non-numeric, zero or negative factor falls back to 1 for price,
                    // amount and total amount, and to 0.001 for volume and total volume, so no
                    // stored factor is 0.
                    if (dbPriceFactor > 0){
                        Varia.PumpConfig.dbPriceFactor[iPumpIndex] = dbPriceFactor;
                    }
                    else{
                        Varia.PumpConfig.dbPriceFactor[iPumpIndex] = 1;
                    }
                    if (dbVolumeFactor > 0){
                        Varia.PumpConfig.dbVolumeFactor[iPumpIndex] = dbVolumeFactor;
                    }
                    else{
                        Varia.PumpConfig.dbVolumeFactor[iPumpIndex] = 0.001;
                    }
                    if (dbAmnountFactor > 0){
                        Varia.PumpConfig.dbAmountFactor[iPumpIndex] = dbAmnountFactor;
                    }
                    else{
                        Varia.PumpConfig.dbAmountFactor[iPumpIndex] = 1;
                    }
                    if (dbTotalVolumeFactor > 0){
                        Varia.PumpConfig.dbTotalVolumeFactor[iPumpIndex] = dbTotalVolumeFactor;
                    }
                    else{
                        Varia.PumpConfig.dbTotalVolumeFactor[iPumpIndex] = 0.001;
                    }
                    if (dbTotalAmnountFactor > 0){
                        Varia.PumpConfig.dbTotalAMountFactor[iPumpIndex] = dbTotalAmnountFactor;
                    }
                    else{
                        Varia.PumpConfig.dbTotalAMountFactor[iPumpIndex] = 1;
                    }
                    // protocoltype falls back to 0 when missing or non-numeric, while termauth and
                    // volumeamount keep their previous values when missing.
                    if(!string.IsNullOrEmpty(strExprotocolType)){
                        if(Funcions.IsNumeric(strExprotocolType)){
                            iExprotocolType = Convert.ToInt16(strExprotocolType);
                        }
                    }
                    Varia.PumpConfig.iProtocolType[iPumpIndex] = iExprotocolType;
                    if(!string.IsNullOrEmpty(termauth)){
                        Varia.PumpConfig.TermAuth[iPumpIndex] = termauth;
                    }
                    if(!string.IsNullOrEmpty(volumeamount))
                    {
                        Varia.PumpConfig.VolumeAmount[iPumpIndex] = volumeamount;
                    }
                    Eventlog.WriteToEventLog("Nhan cau hinh cot bom " + iPumpId.ToString(),
                    ", PumpAddress = " + strpumpaddress +
                    ", Subnozzle = " + strSubNozzle +
                    ",Pricefactor = " + Varia.PumpConfig.dbPriceFactor[iPumpIndex].ToString() +
                    ",volumeFactor = " + Varia.PumpConfig.dbVolumeFactor[iPumpIndex].ToString() +
                    ", amountfactor = " + Varia.PumpConfig.dbAmountFactor[iPumpIndex].ToString() +
                    ",totalvolumefactor = " + Varia.PumpConfig.dbTotalVolumeFactor[iPumpIndex].ToString() +
                    ", TotalAmountfactor = " + Varia.PumpConfig.dbTotalAMountFactor[iPumpIndex].ToString() +
                    ",ProtocolType =" + Varia.PumpConfig.iProtocolType[iPumpIndex].ToString() +
                    ",TermAuth =" + Varia.PumpConfig.TermAuth[iPumpIndex] +
                    ",VolumeAmount =" + Varia.PumpConfig.VolumeAmount[iPumpIndex] 
                    );
                }
            }

            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.FuncProcessPumpConfig", ex.Message, ex.StackTrace);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Sends only when the slot's socket is connected and the payload is longer than 10 bytes.
        /// A send frees the slot through ResetSocketData, which stops the timer resending. A
        /// payload of 10 bytes or fewer, including an empty reply, is dropped without a log, and
        /// the slot stays busy until its timeout.
        /// </summary>
        private void SendDataToClient(byte[] byteData, string RemoteEndPoint, int indexSocket)
        {
            try
            {
                if (PumpServiceListenWsk.workerSockets[indexSocket].UserSocket.Connected)
                {
                    if (byteData.Length > 10)
                    {
                        // When the payload is the pending log, pumplog.txt is emptied before
                        // sending. The in-memory log stays until a unitlog acknowledgement clears
                        // it.
                        if(SocketData.bResponseLog[indexSocket]){
                            Funcions.Writetxt(AppDomain.CurrentDomain.BaseDirectory + "\\pumplog.txt","");
                        }
                        TcpLogger.WriteToTcpLog(" .Send to Remote address:" + RemoteEndPoint, ".Data send:" + Encoding.ASCII.GetString(byteData));
                        PumpServiceListenWsk.SendMessage(indexSocket, byteData);
                        ResetSocketData(indexSocket);
                    }
                }
                else
                {
                    // A disconnected socket is only logged. The slot stays set, and the timer
                    // tries again on its next scheduled tick until the api's limit.
                    Eventlog.WriteToEventLog("SendDataToClient.PumpService gui phan hoi khi Agas req.", "Socket not connected");
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("SendDatatoClient", ex.Message, ex.StackTrace);
            }
        }
        
        private void Form1_Load(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Applies a flag table. havelogpumpcomm is stored as given. havelogtcpip '1' enables the
        /// TCP log and any other non-empty value disables it. A numeric pumptimeout replaces
        /// PumpTimeOut. Missing or empty keys leave the current setting.
        /// </summary>
        private void ProcessFlagTable(JToken json)
        {
            try
            {
                string strflagHaveLog = (string)json["havelogpumpcomm"];
                string strflagTcpip = (string)json["havelogtcpip"];
                string strPumpTimeOut = (string)json["pumptimeout"];
                if(!string.IsNullOrEmpty(strflagHaveLog))
                {
                    Varia.PumpConfig.strHaveSerialLog = strflagHaveLog;
                }
                if(!string.IsNullOrEmpty(strflagTcpip))
                {
                    if(strflagTcpip=="1"){
                        Varia.PumpConfig.bPermitTcpLog = true;
                    }else{
                        Varia.PumpConfig.bPermitTcpLog = false;
                    }
                }
                if(!string.IsNullOrEmpty(strPumpTimeOut)){
                    if(Funcions.IsNumeric(strPumpTimeOut)){
                        Varia.PumpConfig.PumpTimeOut = Convert.ToInt16(strPumpTimeOut);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("TcpIp.ProcessFlagTable", ex.Message, ex.StackTrace);
            }
        }
         /// <summary>
         /// Returns the file's lines joined with no separator, an empty string when the file does
         /// not exist or cannot be read, and null when it exists but has no lines. data starts at
         /// null there, and null concatenated with text is that text.
         /// </summary>
         private  string ReadTxt(string paths)
        {
            string data = "";

            try
            {
                if (File.Exists(paths))
                {
                    data = null;
                    String[] lines = File.ReadAllLines(paths);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        data = data + lines[i];
                    }
                }
            }
            catch (Exception ex)
            {
                data = "";
                ErrorLogger.WriteToErrorLog("ReadTxt", ex.Message, ex.Source);
            }
            return data;
        }
    }   
}
