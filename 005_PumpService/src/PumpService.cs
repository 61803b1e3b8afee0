/*
 * Runs as a Windows service whose start writes two shared configuration values and constructs a
 * TcpIp object. It also supplies a callback-driven TCP server that numbers each accepted client
 * and keeps it in a dictionary keyed by that number. Listen arms an asynchronous accept; each
 * completed accept picks a free number in DefineClientNumber, stores a UserSock, raises the
 * connect callback and starts WaitForData. OnDataReceived then hands each read to the receive
 * callback and re-arms itself. Socket failures and repeated empty reads are reported through the
 * disconnect callback, while the table entry stays until RemoveSocketIndex, Stop or a later accept
 * drops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.ComponentModel;
using System.Configuration.Install;
using TPumpControls;
using PumpServiceLogs;
using Variables;

namespace PumpService
{
    /// <summary>
    /// Service host whose constructor only sets the service name; all work begins in OnStart.
    /// </summary>
    public class PumpService : ServiceBase
    {
        clsEventlog Eventlog = new clsEventlog();
        clsErrorLogger ErrorLogger = new clsErrorLogger();
        private System.ComponentModel.IContainer components = null;  // Required designer variable

        public PumpService()
        {
            // This call is required by the Windows.Forms designer.
            InitializeComponent();
        }

        /// <summary>
        /// Runs the start path directly, because OnStart is protected and cannot be called from
        /// outside the class; this lets code outside the service control manager start the same
        /// work.
        /// </summary>
        public void Verify(string[] args)
        {
            this.OnStart(args);
        }

        /// <summary>
        /// Any exception is logged and swallowed, so OnStart returns normally and the service
        /// reports a successful start even if creating TcpIp fails.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Both values go into the shared Varia.PumpConfig before the TcpIp object is
                // created, so they are already in place when its constructor runs.
                Varia.PumpConfig.b_InterruptConnect = false;
                Varia.PumpConfig.TermAuthS3 = "3";
                // The created TcpIp instance is not stored in any field of this class, so nothing
                // here can reach or dispose it later.
                new TcpIp();
                Eventlog.WriteToEventLog("On Start PumpService", "");
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("PumpSrvice.Program ", eX.Message, eX.StackTrace + "," + eX.Source);
            }
        }

        protected override void OnStop()
        {
            // Only writes the log entry and hands over to the base class; no socket or server is
            // closed here.
            Eventlog.WriteToEventLog("On Stop PumpService", "");
            base.OnStop();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit Dispose (disposing true), not during a
            // finalizer pass.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "PumpService";
        }
        #endregion
    }

    /// <summary>
    /// Summary description for Server.
    /// </summary>
    public class Server
    {
        #region Variable
        /// <summary>
        /// These callbacks are invoked from asynchronous socket completions, which run on
        /// thread-pool threads, so handlers may run concurrently with each other and with calls
        /// into the server.
        /// </summary>
        public delegate void ClientConnectCallback(int clientNumber);
        public delegate void ClientDisconnectCallback(int clientNumber);
        /// <summary>
        /// message is the whole 1024-byte receive buffer and only its first messageSize bytes come
        /// from this read; each read uses a fresh buffer, so a handler may keep the array.
        /// </summary>
        public delegate void ReceiveDataCallback(int clientNumber, byte[] message, int messageSize, System.Net.EndPoint RemoteEndPoint);
        ClientConnectCallback _clientConnect = null;
        ClientDisconnectCallback _clientDisconnect = null;
        ReceiveDataCallback _receive = null;

        /// <summary>
        /// One accepted client: its socket, the number it is stored under, a timestamp, caller-set
        /// text and port fields, and a count of consecutive empty reads.
        /// </summary>
        public class UserSock
        {
            System.Net.Sockets.Socket _UserSocket;
            DateTime _dTimer;
            int _iClientID;
            string _szClientName;                   //for receipt
            string _szStationName;                  //for receipt
            UInt16 _UserListentingPort;
            string _szAlternateIP;

            clsErrorLogger ErrorLogger = new clsErrorLogger();
            /// <summary>
            /// The body only assigns fields, so no socket error can arise here; the listening port
            /// starts at 9998 and the name and address fields at empty strings until a caller sets
            /// them.
            /// </summary>
            public UserSock(int nClientID, System.Net.Sockets.Socket s)
            {
                try
                {
                    _iClientID = nClientID;
                    _UserSocket = s;
                    // Set to the time of acceptance; the public setter lets callers move it later.
                    _dTimer = DateTime.Now;

                    _szStationName = string.Empty;                           //for receipt
                    _szClientName = string.Empty;                            //for receipt
                    _UserListentingPort = 9998;
                    _szAlternateIP = string.Empty;  
                }
                catch (System.Net.Sockets.SocketException SockEX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in Public:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
                }
                catch (Exception eX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in Public:  " + eX.Message, eX.Source, eX.StackTrace);
                }
            }

            public int iClientID
            {
                get
                {
                    return _iClientID;
                }
            }

            public System.Net.Sockets.Socket UserSocket
            {
                get
                {
                    return _UserSocket;
                }
            }

            public DateTime dTimer
            {
                get
                {
                    return _dTimer;
                }
                set
                {
                    _dTimer = value;
                }
            }

            public string szClientName
            {
                get
                {
                    return _szClientName;
                }
                set
                {
                    _szClientName = value;
                }
            }

            public string szStationName
            {
                get
                {
                    return _szStationName;
                }
                set
                {
                    _szStationName = value;
                }
            }

            public UInt16 UserListentingPort
            {
                get
                {
                    return _UserListentingPort;
                }
                set
                {
                    _UserListentingPort = value;
                }
            }

            public string szAlternateIP
            {
                get
                {
                    return _szAlternateIP;
                }
                set
                {
                    _szAlternateIP = value;
                }
            }

            /// <summary>
            /// OnDataReceived adds 1 on each zero-byte read and sets it back to 0 after data is
            /// passed to the receive callback; the internal setter keeps changes within this
            /// assembly.
            /// </summary>
            public int ZeroDataCount { get; internal set; }
        }

        /// <summary>
        /// State for one pending BeginReceive: the socket read from, the client number it belongs
        /// to and its own buffer, carried to OnDataReceived as the async state.
        /// </summary>
        class Packet
        {
            clsErrorLogger ErrorLogger = new clsErrorLogger();
            public System.Net.Sockets.Socket CurrentSocket;
            public int ClientNumber;
            /// <summary>
            /// Fixed at 1024 bytes, so a single read returns at most 1024 bytes and longer messages
            /// arrive over several reads.
            /// </summary>
            public byte[] DataBuffer = new byte[1024];

            public Packet(System.Net.Sockets.Socket sock, int client)
            {
                try
                {
                    CurrentSocket = sock;
                    ClientNumber = client;
                }
                catch (System.Net.Sockets.SocketException SockEX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in class Packet:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
                }
                catch (Exception eX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in class Packet:  " + eX.Message, eX.Source, eX.StackTrace);
                }
            }
        }



        /// <summary>
        /// Listening socket; each Listen call replaces it after Stop has closed the previous one.
        /// </summary>
        private System.Net.Sockets.Socket _mainSocket;
        /// <summary>
        /// Number given to the most recent accept. It is a field rather than a local, so the
        /// SocketException handler in OnReceiveConnection can report the number that was being set
        /// up.
        /// </summary>
        private int _currentClientNumber = 0;
        /// <summary>
        /// Scratch value for the gap search in DefineClientNumber, set back to -1 at each call.
        /// </summary>
        private int PrevId = -1;
        System.Threading.Timer _broadcastTimer;

        clsErrorLogger ErrorLogger = new clsErrorLogger();
        clsTcpLogger TcpLogger = new clsTcpLogger();

        /// <summary>
        /// Must be set before Listen; if left at 0, Bind lets the system choose the port.
        /// </summary>
        public int listenPort { get; set; }
        /// <summary>
        /// Once the table holds this many entries or more, the next accept closes and clears every
        /// client; at 0 or below, any accept that finds at least one client already present does
        /// so.
        /// </summary>
        public int iMaxConnected { get; set; }
        /// <summary>
        /// Client table keyed by client number; the writers in this class lock on the dictionary
        /// itself, and entries added by the accept path use the same number as key and as
        /// UserSock.iClientID.
        /// </summary>
        public Dictionary<int, UserSock> workerSockets = new Dictionary<int, UserSock>();
        #endregion

        /// <summary>
        /// Gets or sets the ClientConnect callback function that is called when clients connect.
        /// </summary>
        public ClientConnectCallback OnClientConnect
        {
            get { return _clientConnect; }
            set { _clientConnect = value; }
        }

        /// <summary>
        /// Gets or sets the ClientDisconnected callback function that is called when clients disconnect.
        /// </summary>
        public ClientDisconnectCallback OnClientDisconnect
        {
            get { return _clientDisconnect; }
            set { _clientDisconnect = value; }
        }

        /// <summary>
        /// Gets or sets the ReceiveData callback function that is called when data is received on client sockets.
        /// </summary>
        public ReceiveDataCallback OnReceiveData
        {
            get { return _receive; }
            set { _receive = value; }
        }

        /// <summary>
        /// Returns true if the Socket is bound and listening.
        /// </summary>
        public bool IsListening
        {
            // Reports Socket.IsBound, which turns true once Bind succeeds; it does not show
            // whether Listen was called or an accept is pending.
            get
            {
                try
                {
                    if (_mainSocket == null)
                    {
                        return false;
                    }
                    return _mainSocket.IsBound;
                }
                catch (System.Net.Sockets.SocketException SockEX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in IsListening:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
                    return false;
                }
                catch (Exception eX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in IsListening:  " + eX.Message, eX.Source, eX.StackTrace);
                    return false;
                }
            }
        }

        #region Public Method
        /// <summary>
        /// Bind the socket in listening mode and waitting for client request.
        /// </summary>
        public void Listen()
        {
            // Stop runs first, so a second Listen drops every connected client and the old
            // listener before binding again; if Bind fails, for example on a port in use, the
            // error is logged and the new socket is left unbound.
            try
            {
                //close previous socket
                Stop();

                //create the new listening socket
                _mainSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                // Bind to local IP Address and port number
                _mainSocket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, this.listenPort));

                // Start listening. 
                _mainSocket.Listen(100);

                // Create the call back for any client connections...
                _mainSocket.BeginAccept(new AsyncCallback(OnReceiveConnection), null);
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in Listen:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in Listen:  " + eX.Message, eX.Source, eX.StackTrace);
            }
        }

        /// <summary>
        /// Reset the server. close all connected client and stop listenning.
        /// </summary>
        public void Stop()
        {
            // Closing each client socket makes its pending read fail in OnDataReceived, which
            // raises the disconnect callback for that number; closing the listener ends the accept
            // loop in OnReceiveConnection.
            try
            {
                //Close the client connections first. 
                lock (workerSockets)
                {
                    foreach (UserSock us in workerSockets.Values)
                    {
                        // Every socket is closed, also those whose client has gone, and the entries
                        // are cleared so no stale number survives a restart.
                        us.UserSocket.Close();
                    }
                    workerSockets.Clear();
                }
                //close the listenning socket
                if (IsListening) _mainSocket.Close();
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in Stop:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in Stop:  " + eX.Message, eX.Source, eX.StackTrace);
            }
        }


        /// <summary>
        /// Drops the entry without closing its socket, so the caller must close it; removing a
        /// number that is not present does nothing, because Dictionary.Remove just returns false.
        /// </summary>
        public void RemoveSocketIndex(int nClientID)
        {
            try
            {
                lock (workerSockets) workerSockets.Remove(nClientID);
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in RemoveSocketIndex:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in RemoveSocketIndex:  " + eX.Message, eX.Source, eX.StackTrace);
            }
        }


        /// <summary>
        /// Sends on the client's socket and blocks until the data is handed over. An unknown number
        /// returns quietly and a send failure is only logged, so callers get no sign that the
        /// message was not sent.
        /// </summary>
        public void SendMessage(int clientNumber, byte[] message)
        {
            try
            {
                if (!workerSockets.ContainsKey(clientNumber))
                {
                    //end of sub
                    return;
                }
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in SendMessage:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in SendMessage:  " + eX.Message, eX.Source, eX.StackTrace);
            }
            try
            {
                workerSockets[clientNumber].UserSocket.Send(message);
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in SendMessage:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in SendMessage:  " + eX.Message, eX.Source, eX.StackTrace);
            }
        }
        #endregion

        #region Private Method
        //return new user number in ew station
        private int DefineClientNumber()
        {
            // Returns one less than the number the next client gets, because OnReceiveConnection
            // adds 1. An empty table gives 0, so client 1. Otherwise the keys are sorted and
            // searched for gaps: keys {1,3} give 1 (client 2); keys {1,2,3} have no gap and give
            // the largest key 3 (client 4); keys {2,3} start above 1 and give 0 (client 1).
            int number = -1;
            int iCount = 0;
            int[] arrKeys = new int[0];

            try
            {
                lock (workerSockets)
                {
                    // Keys are copied under the lock, so the search below works on a snapshot
                    // while other threads may still change the table.
                    arrKeys = new int[workerSockets.Count];
                    workerSockets.Keys.CopyTo(arrKeys, 0);
                }
                iCount = arrKeys.Length;
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in DefineClientNumber:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in DefineClientNumber:  " + eX.Message, eX.Source, eX.StackTrace);
            }

            int iIndex = 0;
            int lastIndex = 0;
            // Starts at 1000 so that any smaller key lowers it; lastIndex starts at 0 and ends as
            // the largest key.
            int iMin = 1000;
            PrevId = -1;
            try
            {
                if ((iCount < this.iMaxConnected) & (iCount > 0))
                {
                    int[] arrSortedKeys = new int[iCount];
                    int i = 0;
                    foreach (int key in arrKeys)
                    {
                        iIndex = key;
                        arrSortedKeys[i] = iIndex;
                        i++;

                        if (iIndex > lastIndex)
                        {
                            lastIndex = iIndex;
                        }
                        if (iIndex < iMin)
                        {
                            iMin = iIndex;
                        }
                    }

                    Array.Sort(arrSortedKeys);
                    for (int x = 0; x < arrSortedKeys.Length; x++)
                    {
                        iIndex = arrSortedKeys[x];
                        // A jump of more than 1 between neighbouring sorted keys records the key
                        // just below the gap. With several gaps the last one found is kept, e.g.
                        // {1,3,4,6} gives 4, so the new client becomes 5.
                        if (PrevId >= 0)
                        {
                            if (iIndex - PrevId > 1)
                            {
                                number = PrevId;
                            }
                            else if (PrevId - iIndex > 1)
                            {
                                number = iIndex;
                            }
                        }
                        PrevId = iIndex;

                    }

                    // No gap found: if the smallest key is above 1 the result is 0, so slot 1 is
                    // reused; otherwise the largest key is returned and the new client goes one
                    // past the end.
                    if (number == -1)
                    {
                        if (iMin > 1)
                        {
                            number = 0;
                        }
                        else
                        {
                            number = lastIndex;
                        }
                    }
                    else
                    {
                        // A gap was found but the smallest key is above 1, so a lower slot is
                        // free. iMin - 2 makes the new client iMin - 1; e.g. keys {3,5} first give
                        // 3, then 1, so the client becomes 2.
                        if (number >= 0)
                        {
                            if (number >= iMin)
                            {
                                if (iMin > 1)
                                {
                                    number = iMin - 2;
                                }
                            }
                            
                        }
                    }
                }
                else if (iCount == 0)
                {
                    number = 0;
                }
                else
                {
                    // When the table is at or over iMaxConnected, every client is closed and the table
                    // cleared, so numbering begins again at 1. The listening socket stays: the
                    // connection being accepted came through it.
                    lock (workerSockets)
                    {
                        foreach (UserSock us in workerSockets.Values) us.UserSocket.Close();
                        workerSockets.Clear();
                    }
                    number = 0;
                }

                if (number == -1)
                {
                    number = 0;
                    PrevId = 0;
                }
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in DefineClientNumber:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in DefineClientNumber:  " + eX.Message, eX.Source, eX.StackTrace);
            }
            // If the second block throws, whatever number holds at that point is returned; a -1
            // becomes client 0 after the caller's increment.
            return number;
        }

        /// <summary>
        /// Callback function of Bind.
        /// </summary>
        /// <param name="asyn"></param>
        private void OnReceiveConnection(IAsyncResult asyn)
        {
            // Runs on a thread-pool thread when an accept completes. The number is incremented,
            // checked and stored while holding the table lock. The next BeginAccept is issued only
            // at the end, so only one accept is ever pending, and an exception before that point
            // stops accepting until Listen is called again.
            try
            {
                _currentClientNumber = DefineClientNumber();
                lock (workerSockets)
                {
                    // Turns the "one less" value from DefineClientNumber into the client's number,
                    // e.g. 0 becomes 1.
                    System.Threading.Interlocked.Increment(ref _currentClientNumber);
                    // An existing entry under the same number is closed and removed; the break is
                    // required because changing the dictionary inside foreach would make the
                    // enumerator throw on its next step.
                    foreach (UserSock us in workerSockets.Values)
                    {
                        if (us.iClientID == _currentClientNumber)
                        {
                            if (us.UserSocket.Connected)
                            {
                                us.UserSocket.Close();
                            }
                            workerSockets.Remove(_currentClientNumber);
                            break;
                        }
                      }

                    try
                      {
                        // EndAccept runs inside its own try so a failed accept leaves the table
                        // unchanged and is logged; the connect callback and WaitForData still run,
                        // and WaitForData returns at once when the number is absent.
                        UserSock newUsock = new UserSock(_currentClientNumber, _mainSocket.EndAccept(asyn));
                        // Add cannot hit a duplicate key here, because any entry with this number
                        // was removed above under the same lock.
                        workerSockets.Add(_currentClientNumber, newUsock);
                        TcpLogger.WriteToTcpLog("Add socket :", _currentClientNumber.ToString());
                    }
                    catch (Exception eX)
                    {
                        ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in OnReceiveConnection:  " + eX.Message, eX.Source, eX.StackTrace);
                    }
                }
                // Tell the world that I have a new client
                if (_clientConnect != null)
                {
                    _clientConnect(_currentClientNumber);
                }

                // Wait for any data being sent by the new client
                WaitForData(_currentClientNumber);

                // Listen for more connections again...
                _mainSocket.BeginAccept(new AsyncCallback(OnReceiveConnection), null);
            }
            catch (ObjectDisposedException)
            {
                // Reached when the listening socket has been closed, for example by Stop;
                // BeginAccept is not issued again, so accepting stops.
                ErrorLogger.WriteToErrorLog("OnClientConnection: Socket has been closed", "", "");
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in OnReceiveConnection: " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
                if (workerSockets.ContainsKey(_currentClientNumber))
                {
                }
                // Reports the number that was being set up as disconnected, even if it never
                // reached the table.
                if (OnClientDisconnect != null)
                {
                    OnClientDisconnect(_currentClientNumber);
                }
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in OnReceiveConnection:  " + eX.Message, eX.Source, eX.StackTrace);
            }
        }

        /// <summary>
        /// Start waitting for data from the client who has specified client number.
        /// </summary>
        /// <param name="clientNumber"></param>
        private void WaitForData(int clientNumber)
        {
            // Starts one asynchronous read for the client. OnDataReceived calls back here after
            // each read, which keeps exactly one read pending per client. A number not in the
            // table returns without any callback.
            try
            {
                if (!workerSockets.ContainsKey(clientNumber))
                {
                    //end of sub
                    return;
                }
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in WaitForDatar:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
            }
            catch (Exception eX)
            {
                ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in WaitForData:  " + eX.Message, eX.Source, eX.StackTrace);
            }
            try
            {
                // A new Packet per read gives every read its own buffer, so a buffer handed to the
                // receive callback is not overwritten by the next read.
                Packet packet = new Packet(workerSockets[clientNumber].UserSocket, clientNumber);
                workerSockets[clientNumber].UserSocket.BeginReceive(packet.DataBuffer, 0, packet.DataBuffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnDataReceived), packet);
            }
            catch (System.Net.Sockets.SocketException SockEX)
            {
                // A failure to start the read is reported through the disconnect callback; the
                // original error is logged only if that callback itself throws a SocketException.
                try
                {
                    if (OnClientDisconnect != null)
                    {
                        OnClientDisconnect(clientNumber);
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in WaitForClientData: " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
                }
            }
            catch (Exception)
            {
                try
                {
                    if (OnClientDisconnect != null)
                    {
                        OnClientDisconnect(clientNumber);
                    }
                }
                catch (System.Net.Sockets.SocketException SockEX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in WaitForClientData:  " + SockEX.Message, SockEX.Source, SockEX.StackTrace);
                }
                catch (Exception eX)
                {
                    ErrorLogger.WriteToErrorLog("SERVER EXCEPTION in WaitForClientData:  " + eX.Message, eX.Source, eX.StackTrace);
                }
            }
        }
        /// <summary>
        /// Call back function of WaitForData.
        /// </summary>
        /// <param name="asyn"></param>
        private void OnDataReceived(IAsyncResult asyn)
        {
            // Completes one read. Data goes to the receive callback and the loop re-arms through
            // WaitForData; a zero-byte read also re-arms. An ObjectDisposedException or any
            // SocketException raises the disconnect callback without re-arming, which ends reading
            // for that client.
            try
            {
                Packet thePacket = (Packet)asyn.AsyncState;
                try
                {
                    int iRx = thePacket.CurrentSocket.EndReceive(asyn);
                    if (iRx.Equals(0))
                    {
                        if (workerSockets.ContainsKey(thePacket.ClientNumber))
                        {
                            // The post-increment compares the count before adding 1, so the
                            // callback fires on the 11th empty read in a row; later empty reads
                            // push the count past 10 and do not fire again until data resets it to
                            // 0.
                            if(workerSockets[thePacket.ClientNumber].ZeroDataCount++==10)
                            {
                                if (OnClientDisconnect != null)
                                {
                                    OnClientDisconnect(thePacket.ClientNumber);
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // If the handler throws, or none is set, the empty catch drops the
                            // exception, ZeroDataCount keeps its value and reading still
                            // continues.
                            _receive(thePacket.ClientNumber, thePacket.DataBuffer, iRx, workerSockets[thePacket.ClientNumber].UserSocket.RemoteEndPoint);
                            workerSockets[thePacket.ClientNumber].ZeroDataCount = 0;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Re-arms the read whether or not bytes arrived, even after the disconnect
                    // callback for empty reads; if that callback removed the entry, WaitForData
                    // returns without reading.
                    WaitForData(thePacket.ClientNumber);
                }
                catch (ObjectDisposedException)
                {
                    // Reached when the client socket was closed, for example by Stop or when an
                    // accept replaces an entry with the same number; no new read is started.
                    try
                    {
                        if (OnClientDisconnect != null)
                        {
                            OnClientDisconnect(thePacket.ClientNumber);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (System.Net.Sockets.SocketException SockEX)
                {

                    // Any socket error ends the receive loop, so every one raises the disconnect
                    // callback: these two codes here, any other in the else branch.
                    if ((SockEX.ErrorCode == 10054) || (SockEX.ErrorCode == 10060))
                    {
                        try
                        {
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            if (OnClientDisconnect != null)
                            {
                                OnClientDisconnect(thePacket.ClientNumber);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        if (OnClientDisconnect != null) OnClientDisconnect(thePacket.ClientNumber);
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            catch (Exception)
            {
            }
        }

        private void ToFile(string message)
        {
        }
        #endregion
    }


    //SocketData is a static class thats hold all the pump info
    public static class SocketData
    {
        /// <summary>
        /// Twelve process-wide arrays of 128 slots each. String slots start null, numbers at 0 and
        /// flags at false, and an index outside 0 to 127 throws IndexOutOfRangeException. Nothing
        /// here locks them.
        /// </summary>
        public static string[] strApiName = new string[128];
        public static int[] intIndexSocket = new int[128];              //int
        public static string[] strRemoteIp = new string[128];
        public static string[] RemoteEndPoint = new string[128];
        public static string[] strStatusCode = new string[128];
        public static string[] strResponse = new string[128];
        public static long[] longcounterTimeOut = new long[128];
        public static string[] strReceive = new string[128];
        public static string[] strRequestTotal = new string[128];
        public static int[] iTypeofTotal = new int[128];
        public static string[] strCheckStatus = new string[128];
        public static bool[] bResponseLog = new bool[128];

    }

    /// <summary>
    /// Lowercase command names held as string constants; being const, their values are copied at
    /// compile time into every assembly that uses them.
    /// </summary>
    class CmdApiName
    {
        public const string pumpConfig = "pumpconfig";
        public const string pumpPrice = "pumpprice";
        public const string requestTotal = "requesttotal";
        public const string requestStatus = "requeststatus";
        public const string pumpControl = "pumpcontrol";
        public const string unitlog = "unitlog";
        public const string setpumptpv = "setpumptpv";
        public const string settransaction = "settransaction";
        public const string flagtable = "flagtable";
    }

    /// <summary>
    /// Status codes are strings, so the leading zero in "00" and "01" survives; the hardware codes
    /// are three characters long.
    /// </summary>
    class CodeStatus
    {
        public const string statusOK = "00";
        public const string statusFail = "01";

        //TP Hardware
        public const string HaveTransaction = "431";
        public const string NoTransaction = "432";
        public const string PumpIdNotExist = "433";
        public const string ErrorPresetvalue = "434";
        public const string PummpNormalNotPermitSet = "435";
        public const string PumpFueling = "438";
    }
}
