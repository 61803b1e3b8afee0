/*
 * Runs as a Windows service that joins the station's pump, tank, price-sign, POS, warning, mail
 * and cloud-sync components around shared static state in GloValue. The constructor builds file
 * paths and SQL connection strings from AppConfig and attaches a one-second timer handler. OnStart
 * only enables the timer, and the first tick calls Start, which reads station config, keys the
 * pump, tank and POS tables by id, pushes parameters into each component and starts it. Start is
 * retried every 30 ticks until it succeeds. After that, ticks poll change flags to reload
 * parameters, drive tank warnings and the alarm output, write live pump and tank JSON views, and
 * check the work shift.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using Agas_Common.Shares;
using Agas_Common.Log;
using Agas_DbSqlLib;
using System.Reflection;
using System.Windows.Forms;

using Agas_ApiInOutLib;
using Agas_PumpServiceLib;
using Agas_TankServiceLib;
using Agas_WarningLib;
using Agas_SendMailLib;
using Agas_PosServiceLib;
using Agas_HardwareInfLib;
using Agas_SyncLib;
using Agas_PriceSign;
using ZaldaNia;


namespace PriraFen
{
    /// <summary>
    /// All components are fields created with the service object. After OnStart only
    /// DisplayScanInterval drives them, on one timer, using the counters IndexTimer,
    /// IndexTimerForUpdated, statusAlarm and indexJamCheck kept below.
    /// </summary>
    public class AgasGatewayXpService : ServiceBase
    {
        /// <summary>
        /// Read once when the service object is created and passed to AppConfig.ReadInfo in Init.
        /// </summary>
        string dir = Application.StartupPath;
        /// <summary>
        /// Three sets of server, uid, password, user name and database values, for MD, CHXD and
        /// KTMS, copied from AppConfig in Init; the server, uid, password and database values are
        /// concatenated into the GloValue.Station connection strings.
        /// </summary>
        public string strSrvnameCHXD;
        public string strPwdCHXD;
        public string strUidCHXD;
        public string strUserNameCHXD;
        public string strDbNameCHXD;
        public string strSrvnameMD;
        public string strPwdMD;
        public string strUidMD;
        public string strUserNameMD;
        public string strDbNameMD;
        public string strSrvnameKTMS;
        public string strPwdKTMS;
        public string strUidKTMS;
        public string strUserNameKTMS;
        public string strDbNameKTMS;
        /// <summary>
        /// Set by DisplayScanInterval when the stored change-parameter flag reads 1 and
        /// ReadFlagConfig succeeds; later in the same tick it triggers a full reload and is
        /// cleared. It is public, so code outside the class can set it too.
        /// </summary>
        public bool bFlagReloadConfig = false;
        AppConfig appConfig = new AppConfig();

        /// <summary>
        /// Each component is created here but configured later: Start and the Load*Param methods
        /// copy GloValue.Station values into its In* properties before its Start or StartListen
        /// call.
        /// </summary>
        PumpSvcClientCls pumpSvcClientCls = new PumpSvcClientCls();
        ApiInOutCls apiInOutCls = new ApiInOutCls();
        TankCls tankCls = new TankCls();
        PriceSignCls priceSignCls = new PriceSignCls();
        /// <summary>
        /// errorTextLog receives every caught exception with a method tag such as
        /// "AgasGatewayService.Start"; textLogWriter writes the Pumplive.dat and Tanklive.dat view
        /// files.
        /// </summary>
        ErrorTextLog errorTextLog = new ErrorTextLog();
        TextLogWriter textLogWriter = new TextLogWriter();
        /// <summary>
        /// POS has two parts: a client configured in LoadPosParam, and a server whose only setting
        /// here is its logging switch from LoadPosServerParam.
        /// </summary>
        PosSvcServerCls posSvcServerCls = new PosSvcServerCls();
        PosSvcClientCls posSvcClientCls = new PosSvcClientCls();
        FnWarning fnWarning = new FnWarning();
        SendMailCls sendMailCls = new SendMailCls();
 
        /// <summary>
        /// This one timer drives all periodic work; StartTimer sets a 1000 ms interval, so each
        /// Elapsed call is one tick of IndexTimer.
        /// </summary>
        System.Timers.Timer DisplayScanTmr = new System.Timers.Timer();
        
        /// <summary>
        /// Stays false until Start gets past sendMailCls.Start. While it is false, every 30th tick
        /// retries Start, and the tank, alarm and view sections are skipped.
        /// </summary>
        bool bStartAppStatus = false;
        /// <summary>
        /// Tick counter, raised by one at the top of each Elapsed call and reset to 0 once it
        /// passes 15000; the modulo tests in DisplayScanInterval schedule work from it.
        /// </summary>
        int IndexTimer = 0;
        /// <summary>
        /// Counts the 60-tick reads that found the update-progress text starting with "7"; the
        /// second such read rewrites the text and resets this to 0.
        /// </summary>
        int IndexTimerForUpdated = 0;
        /// <summary>
        /// Value passed to fnWarning.Alarm on odd ticks. It starts at 0, so the first call sends 0
        /// and later calls alternate 1, 2, 1, 2.
        /// </summary>
        int statusAlarm = 0;
        /// <summary>
        /// Cloud sync client; Start sets its address, port and sync time just before calling its
        /// own Start.
        /// </summary>
        SyncLogSvcCls syncLogSvcCls = new SyncLogSvcCls();
        ECInfor ecInfor = new ECInfor();

        /// <summary>
        /// Started ticks since the last tank jam check, running 0 to 900. The check runs when it is
        /// 0, which is once every 901 started ticks.
        /// </summary>
        int indexJamCheck = 0;
        int intCheckWorkShiftBusy = 0;

        /// <summary>
        /// Designer container, released in Dispose.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Init runs after InitializeComponent, so paths, connection strings and the timer handler
        /// are in place before OnStart enables the timer.
        /// </summary>
        public AgasGatewayXpService()
        {
            InitializeComponent();
            Init();
        }

        protected override void OnStart(string[] args)
        {
            // Start is not called here. The first tick has IndexTimer 1, and 1 % 30 == 1, so that
            // tick calls Start on a timer thread and OnStart returns without waiting on config
            // reads or socket setup.
            EventTextLog.WriteToEventlog("Khoi dong phan mem AgasGateway ", "", GloValue.CodeStatus.intAgasInit, "", "", true);
            StartTimer(); 
        }

        protected override void OnStop()
        {
            try
            {
                // Disabling stops further ticks, but a tick already running carries on to its end.
                // Any exception in this block is swallowed so OnStop still returns.
                DisplayScanTmr.Enabled = false;
                EventTextLog.WriteToEventlog("Tat phan mem AgasGateway tu Service", "", GloValue.CodeStatus.intAgasInit, "", "", true);
                
            }
            catch (Exception)
            {
                
            }
            
        }

        public void StartTimer()
        {
            try
            {
                // Interval is in milliseconds. AutoReset keeps its default of true, so Elapsed
                // fires again every second and not just once.
                DisplayScanTmr.Interval = 1000;
                DisplayScanTmr.Enabled = true;

            }
            catch (Exception ex)
            {
                // The failure is logged, not rethrown, so StartTimer itself does not throw.
                errorTextLog.WriteToErrorLog("AgasGatewayService.StartTimer", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// Brings the gateway up: reads station config, builds the id tables, reads per-item config
        /// and starts every component. It leaves bStartAppStatus false when ReadStationConfig fails
        /// or when any step up to sendMailCls.Start throws, and then DisplayScanInterval calls it
        /// again 30 ticks later. A retry runs the whole sequence again, including the component
        /// Start and StartListen calls.
        /// </summary>
        public void Start()
        {
            try
            {

                // The three connection strings built in Init go to DbSqlCls before any of the
                // MdlUltities reads below run.
                DbSqlCls.DbSqlClsParam(GloValue.Station.strConnectMD, GloValue.Station.strConnectCHXD, GloValue.Station.strConnectKTMS);
                // The code tables are filled before ReadStationConfig because the else branch
                // below already logs with intAgasInit. This runs again on every attempt and writes
                // the same values.
                DefineCodeStatus();
                DefinePosCode();

                if (MdlUltities.ReadStationConfig() == true)
                {

                    // Entries are keyed by id with default params. Each id must be unique:
                    // Dictionary.Add throws on a repeat, which ends Start in the outer catch
                    // without setting bStartAppStatus. The tables are emptied first, so a retry
                    // after a failed attempt fills them afresh.
                    GloValue.Pumps.Clear();
                    GloValue.Tanks.Clear();
                    GloValue.Poss.Clear();
                    // A null id array leaves its table empty and does not throw.
                    if (GloValue.Station.PumpId != null)
                    {
                        for (int i = 0; i < GloValue.Station.PumpId.Length; i++)
                        {
                            GloValue.Pumps.Add(GloValue.Station.PumpId[i], new PumpParam());
                        }
                    }
                    if (GloValue.Station.TankId != null)
                    {
                        for (int i = 0; i < GloValue.Station.TankId.Length; i++)
                        {
                            GloValue.Tanks.Add(GloValue.Station.TankId[i], new TankParam());
                        }
                    }
                    if (GloValue.Station.strPosId != null)
                    {
                        for (int i = 0; i < GloValue.Station.strPosId.Length; i++)
                        {
                            GloValue.Poss.Add(GloValue.Station.strPosId[i], new PosParam());
                        }
                    }

                    // These per-item reads run only after the three tables hold one entry per
                    // configured id.
                    MdlUltities.ReadPumpConfig();
                    MdlUltities.ReadPumpPrice();
                    MdlUltities.ReadTankConfig();
                    MdlUltities.ReadFlagConfig();
                    MdlUltities.ReadPosConfig();
                    MdlUltities.ReadEmailCode();

                    // Copies stored pump totals into each pump entry. The loop runs to TotalPump
                    // but indexes PumpId, so if TotalPump is larger than PumpId.Length the index
                    // throws. This inner catch logs that, and Start goes on with the remaining
                    // steps, leaving the later pumps without totals.
                    try
                    {
                        //Initial Shb_sale_pump
                        for (int i = 0; i < GloValue.Station.TotalPump; i++)
                        {
                            if (GloValue.Station.PumpId != null)
                            {
                                if (GloValue.Pumps.ContainsKey(GloValue.Station.PumpId[i]))
                                {
                                    double dbTotalVol = 0;
                                    double dbTotalAmo = 0;
                                    // Both totals start at 0, so if GetValueTotallog leaves them
                                    // unchanged the pump gets 0 volume and 0 amount.
                                    PumpUltities.GetValueTotallog(GloValue.Station.PumpId[i], ref dbTotalVol, ref dbTotalAmo);
                                    GloValue.Pumps[GloValue.Station.PumpId[i]].TotalVolumeFromDb = dbTotalVol;
                                    GloValue.Pumps[GloValue.Station.PumpId[i]].TotalAmountFromDb = dbTotalAmo;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorTextLog.WriteToErrorLog("AgasGatewayService.Start.GetvalueToltallog", ex.Message, ex.Source, ex.InnerException?.ToString());
                    }
                    // Load pumpParam
                    LoadPumpParam();
                    // These push station values into each component before it is started below.
                    // LoadTankParam also calls tankCls.TankParam, and LoadWarningParam may start
                    // GPIO.
                    LoadTankParam();
                    LoadPosParam();
                    LoadPosServerParam();
                    LoadWarningParam();
                    LoadSendMailParam();
                    // The pump service client uses the loopback address, port 60001.
                    pumpSvcClientCls.Ip = "127.0.0.1";
                    pumpSvcClientCls.Port = 60001;
                    pumpSvcClientCls.Start();
                    // ApiInOutCls gets up to 128 sockets and the station's TcpIpPort, and LoadPara
                    // runs before StartListen.
                    apiInOutCls.InMaxSocket = 128;
                    apiInOutCls.Port = GloValue.Station.TcpIpPort;
                    apiInOutCls.LoadPara();
                    apiInOutCls.StartListen();
                    // The tank and POS clients use fixed loopback ports 60002 and 60003. The price
                    // sign listens on port 200 and the POS server on 60004.
                    tankCls.Start("127.0.0.1", 60002);
                    priceSignCls.Port = 200;
                    priceSignCls.StartListen();
                    posSvcClientCls.Ip = "127.0.0.1";
                    posSvcClientCls.Port = 60003;
                    posSvcClientCls.Start();
                    
                    posSvcServerCls.Port = 60004;
                    posSvcServerCls.StartListen();
                    sendMailCls.Start();

                    // This is set before the cloud sync and hardware-info steps. If one of those
                    // throws, the outer catch logs it, but Start is not retried.
                    bStartAppStatus = true;

                    syncLogSvcCls.Ip = GloValue.Station.strAgasApiCloudIp;
                    int intPort = 0;
                    // A port string that does not parse leaves intPort at 0, and that 0 is passed
                    // to the sync client.
                    int.TryParse(GloValue.Station.strAgasApiCloudPort, out intPort);
                    syncLogSvcCls.Port = intPort;
                    syncLogSvcCls.TimeSync = GloValue.Station.timeSyncLog;
                    syncLogSvcCls.Start();
                    // Serial number and system information are read once per successful Start.
                    ecInfor.ECSerialNumber();
                    ecInfor.ReadSystemInformation();
                }
                else
                {
                    // With no station config nothing is started and bStartAppStatus stays false,
                    // so the next retry comes 30 ticks later.
                    EventTextLog.WriteToEventlog("Start ", "Khong doc duoc thong tin StationConfig", GloValue.CodeStatus.intAgasInit, "", "", true);
                }

            }
            catch (Exception ex)
            {
                // Any throw before bStartAppStatus is set ends here and leaves the 30-tick retry
                // in place.
                errorTextLog.WriteToErrorLog("AgasGatewayService.Start", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// Fills GloValue.CodeStatus with fixed numeric and string codes that event-log calls and
        /// components report with. It also sets one station setting among them.
        /// </summary>
        private void DefineCodeStatus()
        {
            GloValue.CodeStatus.intTankTimeOut = 421;
            GloValue.CodeStatus.intTankImport = 427;
            GloValue.CodeStatus.intTankLeak = 428;
            GloValue.CodeStatus.intTankNormal = 420;
            GloValue.CodeStatus.intErrorTemperaturePoint = 418;
            GloValue.CodeStatus.intLowLowLevel = 423;
            GloValue.CodeStatus.intLowLevel = 424;
            GloValue.CodeStatus.intHighHighLevel = 425;
            GloValue.CodeStatus.intHighLevel = 426;
            GloValue.CodeStatus.intPumpNormal = 410;
            GloValue.CodeStatus.intPumpErrOutOfService = 411;
            GloValue.CodeStatus.intPumpTimeOut = 412;
            GloValue.CodeStatus.intErrAuthkey = 310;
            GloValue.CodeStatus.intErrSessionId = 311;
            GloValue.CodeStatus.intErrData = 312;
            GloValue.CodeStatus.intErrWaiting = 313;
            GloValue.CodeStatus.intErrPumpRunning = 411;
            GloValue.CodeStatus.intErrPumpTimeOut = 412;
            GloValue.CodeStatus.intErrPumpNotResponding = 413;
            GloValue.CodeStatus.intErrPumpUncontrolable = 414;
            GloValue.CodeStatus.intErrTotalNumber = 415;
            GloValue.CodeStatus.intErrTotalNumber2 = 416;
            GloValue.CodeStatus.intErrorReadFueling = 417;
            GloValue.CodeStatus.intChotsolieuErr = 20;
            GloValue.CodeStatus.intChotsolieuOK = 10;
            GloValue.CodeStatus.intAgasInit = 3;
            GloValue.CodeStatus.intLogConfiguration = 2;
            GloValue.CodeStatus.intLogOperator = 1;
            GloValue.CodeStatus.S3_ErrPumpID = "433";
            GloValue.CodeStatus.S3_DataOK = "";
            GloValue.CodeStatus.S3_TransactionNotFinish = "431";
            GloValue.CodeStatus.S3_NoHaveTransaction = "432";
            GloValue.CodeStatus.S3_PumpNotS3 = "434";
            GloValue.CodeStatus.S3_NoResponse = "NoResponse";
            // This line is a station setting, not a status code: totals are rounded to 2 digits.
            GloValue.Station.RoundNumberTotalDigit = 2;
            GloValue.CodeStatus.intAgas1000AgasStart = 1000;
            GloValue.CodeStatus.intAgas1001TimeLine = 1001;
            GloValue.CodeStatus.intAgas1002PumpConnectOK = 1002;
            GloValue.CodeStatus.intAgas1003TankConnectOK = 1003;
            GloValue.CodeStatus.intAgas1004PumpConnectError = 1004;
            GloValue.CodeStatus.intAgas1005TankConnectError = 1005;
            GloValue.CodeStatus.intAgas1006Operation = 1006;
            GloValue.CodeStatus.intAgas1007PumpUncontrolable = 1007;
            GloValue.CodeStatus.intAgas2001TotalPump = 2001;
            GloValue.CodeStatus.intAgas2002TotalPumpError = 2002;
            GloValue.CodeStatus.intAgas2003TotalTank = 2003;
            GloValue.CodeStatus.intAgas2004TotalTankError = 2004;
            GloValue.CodeStatus.intAgas2005TotalTatsuno = 2005;
            GloValue.CodeStatus.intAgas2006TotalPeco = 2006;
            GloValue.CodeStatus.intAgas2007TotalMTS = 2007;
            GloValue.CodeStatus.intAgas2008TotalVR = 2008;
            GloValue.CodeStatus.intAgas3000ReceivePriceServer = 3000;
            GloValue.CodeStatus.intAgas3001PumpSetPriceServer = 3001;
            GloValue.CodeStatus.intAgas3002PumpCurrentPrice = 3002;
            GloValue.CodeStatus.intAgas3003ReceivePriceManual = 3003;
            GloValue.CodeStatus.intAgas3004PumpSetPriceManual = 3004;
            GloValue.CodeStatus.intAgas4000AgasSize = 4000;
            GloValue.CodeStatus.intAgas4001AgasModify = 4001;
            GloValue.CodeStatus.intAgas4002AgasHaveUpdate = 4002;
            GloValue.CodeStatus.intAgas4003EgasPermitUpdate = 4003;
            GloValue.CodeStatus.intAgas4004AgasUpdateDone = 4004;
            GloValue.CodeStatus.intAgas4005AgasUpdateError = 4005;
            GloValue.CodeStatus.intAgas5000TankHighHighLevel = 5000;
            GloValue.CodeStatus.intAgas5001TankLowLowLevel = 5001;
            GloValue.CodeStatus.intAgas5002PumpTotalError = 5002;
            GloValue.CodeStatus.intAgas5003TankLeak = 5003;
            GloValue.CodeStatus.intAgas5004HddFull = 5004;
            GloValue.CodeStatus.intAgas5005ConnectDatabaseError = 5005;
            GloValue.CodeStatus.intAgas5006ErrorPumpSaleLog = 5006;
            GloValue.CodeStatus.intAgas5007LostPumpSaleLog = 5007;
            GloValue.CodeStatus.intAgas5008PumpFactorError = 5008;
            GloValue.CodeStatus.intAgas5009DuplicatePumpSaleLog = 5009;
            GloValue.CodeStatus.intAgas6001HddCapactity = 6001;
            GloValue.CodeStatus.intAgas6002HddFree = 6002;
            GloValue.CodeStatus.intAgas6003AgasDatabaseSize = 6003;
            GloValue.CodeStatus.intAgas6004NumberPumpLog = 6004;
            GloValue.CodeStatus.intAgas6005NumberTankLog = 6005;
            GloValue.CodeStatus.intAgas6006AgasDatabaseConfigSize = 6006;
            GloValue.CodeStatus.intAgas6007CPUusage = 6007;
            GloValue.CodeStatus.intAgas6008TotalRAM = 6008;
            GloValue.CodeStatus.intAgas6009RAMusage = 6009;
            GloValue.CodeStatus.intAgas7001SetStationConfig = 7001;
            GloValue.CodeStatus.intAgas7002SetPumpConfig = 7002;
            GloValue.CodeStatus.intAgas7003SetTankConfig = 7003;
            GloValue.CodeStatus.intAgas7004SetTankDensity = 7004;
            GloValue.CodeStatus.intAgas7005SetTankBarem = 7005;
            GloValue.CodeStatus.intAgas7006SetTermAuth = 7006;
            GloValue.CodeStatus.intAgas7007SetInterruptPump = 7007;
            GloValue.CodeStatus.intAgas7008SetEmailAddress = 7008;
            GloValue.CodeStatus.intErrFieldNull = 441;
            GloValue.CodeStatus.intErrFieldNotExist = 442;
            GloValue.CodeStatus.intErrFielvalueNotValid = 443;
            GloValue.CodeStatus.intErrWriteFieldErr = 444;
        }

        /// <summary>
        /// POS request command numbers 1 through 5, with 999 as the value for no command.
        /// </summary>
        private void DefinePosCode()
        {
            GloValue.PosCode.cmdPosSendConfigReq = 1;
            GloValue.PosCode.cmdPosCloseWordPeriodReq = 2;
            GloValue.PosCode.cmdPosIndPaymentReq = 3;
            GloValue.PosCode.cmdPosWorkPeriodConfirmDataReq = 4;
            GloValue.PosCode.cmdPosGetTransactionReq = 5;
            
            GloValue.PosCode.cmdPosNone = 999;
        }

        /// <summary>
        /// Builds absolute paths under the program folder, reads AppConfig, composes the three SQL
        /// connection strings and hooks up the timer handler. Everything is in one try, so an
        /// exception stops at that point: later steps, including attaching DisplayScanInterval, are
        /// skipped and only an error log entry is written.
        /// </summary>
        private void Init()
        {
            try
            {
                // Every path is rooted at Application.StartupPath under TankPumpInventory, so the
                // files follow the program folder wherever it is installed.
                GloValue.Station.strPathUpdatedProgress = Application.StartupPath + @"\TankPumpInventory\Files\updatedprogress.txt";
                GloValue.Station.strPathSqlPumpLogFile = Application.StartupPath + @"\TankPumpInventory\Log\SqlPumpLog.dat";
                GloValue.Station.strPathView = Application.StartupPath + @"\TankPumpInventory\View";
                GloValue.Station.strPathDataLog = Application.StartupPath + @"\TankPumpInventory\DataLog";
                GloValue.Station.strPathSyncLogUnitlogFile = Application.StartupPath + @"\TankPumpInventory\DataLog\SyncUnitlogTxt.dat";
                GloValue.Station.strPathSyncLogTotallogFile = Application.StartupPath + @"\TankPumpInventory\DataLog\SyncTotallogTxt.dat";
                GloValue.Station.strPathSyncLogTanklogFile = Application.StartupPath + @"\TankPumpInventory\DataLog\SyncTanklogTxt.dat";
                // Fills appConfig from dir; the copies below take whatever values ReadInfo left.
                appConfig.ReadInfo(dir);
                strSrvnameMD = appConfig.strSrvnameMD;
                strPwdMD = appConfig.strPwdMD;
                strUidMD = appConfig.strUidMD;
                strUserNameMD = appConfig.strUserNameMD;
                strDbNameMD = appConfig.strDbNameMD;
                strSrvnameCHXD = appConfig.strSrvnameCHXD;
                strPwdCHXD = appConfig.strPwdCHXD;
                strUidCHXD = appConfig.strUidCHXD;
                strUserNameCHXD = appConfig.strUserNameCHXD;
                strDbNameCHXD = appConfig.strDbNameCHXD;
                // The KTMS fields take their values from AppConfig's BRIRADEX fields.
                strSrvnameKTMS = appConfig.strSrvnameBRIRADEX;
                strPwdKTMS = appConfig.strPwdBRIRADEX;
                strUidKTMS = appConfig.strUidBRIRADEX;
                strUserNameKTMS = appConfig.strUserNameBRIRADEX;
                strDbNameKTMS = appConfig.strDbNameBRIRADEX;
                // Each string has the form "Data Source = server ;user id = uid ;password = pwd
                // ;Initial Catalog = db", with the values concatenated as read.
                GloValue.Station.strConnectMD = "Data Source = " + strSrvnameMD + " ;user id = " + strUidMD + " ;password = " + strPwdMD + " ;Initial Catalog = " + strDbNameMD;
                GloValue.Station.strConnectCHXD = "Data Source = " + strSrvnameCHXD + " ;user id = " + strUidCHXD + " ;password = " + strPwdCHXD + " ;Initial Catalog = " + strDbNameCHXD;
                GloValue.Station.strConnectKTMS = "Data Source = " + strSrvnameKTMS + " ;user id = " + strUidKTMS + " ;password = " + strPwdKTMS + " ;Initial Catalog = " + strDbNameKTMS;
                
                // The handler is attached only here, on the constructor path. Attaching it a
                // second time would run DisplayScanInterval twice per tick.
                DisplayScanTmr.Elapsed += new ElapsedEventHandler(this.DisplayScanInterval);
                GloValue.Station.ApiInOutMaxSocket = 128;
                // The assembly version in its four-part dotted form, taken from this executable.
                GloValue.Station.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                GloValue.Station.TypeVersion = "2"; 
                // The DataLog folder holding the sync log files is created if absent.
                if (!System.IO.Directory.Exists(GloValue.Station.strPathDataLog))
                    System.IO.Directory.CreateDirectory(GloValue.Station.strPathDataLog);
                // The three outgoing cloud buffers start empty.
                GloValue.Station.strSendToApiCloudPumpLog = "";
                GloValue.Station.strSendToApiCloudTotalLog = "";
                GloValue.Station.strSendToApiCloudTankLog = "";
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.Init", ex.Message, ex.Source, ex.InnerException?.ToString());
                
            }
        }
        /// <summary>
        /// Copies only the POS server's logging switch, both at Start and on every reload.
        /// </summary>
        public void LoadPosServerParam()
        {
            posSvcServerCls.InHaveLogPosServerSvc = GloValue.Station.HaveLogPosServerSvc;
        }
        /// <summary>
        /// Reconciles GloValue.Poss with the current strPosId list against the list saved on the
        /// last run, keeping existing entries and their state for ids still present. Example:
        /// previous A,B and current B,C. B is found, so it is dropped from the previous list. C is
        /// added with a new PosParam. A is left in the previous list and removed from the table,
        /// giving B,C. When strPrevPosId is null nothing is removed, so entries missing from the
        /// current list stay.
        /// </summary>
        public void LoadStationPosParam()
        {
            try
            {
                string[] strCurPosId = GloValue.Station.strPosId;
                List<string> strPrevPosId;
                if (GloValue.Station.strPrevPosId != null)
                {
                    // The previous ids are copied into a new list so the Remove calls below leave
                    // the stored array alone.
                    strPrevPosId = new List<string>(GloValue.Station.strPrevPosId);
                }
                else
                {
                    strPrevPosId = new List<string>();
                }
                Dictionary<string, PosParam> poss = GloValue.Poss;
                if (strCurPosId != null)
                {
                    for (int i = 0; i < strCurPosId.Length; i++)
                    {
                        if (poss.ContainsKey(strCurPosId[i]))
                        {
                            // List.Remove drops only the first match. If an id appears twice in
                            // the previous array and is still current, one copy remains, and that
                            // id is then removed from the table below.
                            strPrevPosId.Remove(strCurPosId[i]);
                        }
                        else
                        {
                            poss.Add(strCurPosId[i], new PosParam());
                        }
                    }

                }

                for (int i = 0; i < strPrevPosId.Count; i++)
                {
                    if (poss.ContainsKey(strPrevPosId[i]))
                    {
                        poss.Remove(strPrevPosId[i]);
                    }

                }
                GloValue.Poss = poss;
                // The current array becomes the baseline that the next reload compares against.
                GloValue.Station.strPrevPosId = GloValue.Station.strPosId;

            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadStationPosParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Pushes POS client settings from GloValue.Station. List strings are rewritten from ';' to
        /// '|' separators, so "1;2;3" becomes "1|2|3". A null list skips the assignment, so the
        /// client keeps its earlier value. Port strings that fail to parse become 0.
        /// </summary>
        public void LoadPosParam()
        {
            try
            {
                posSvcClientCls.InTypeStartStop = GloValue.Station.typeStartStopPosSvc;
                posSvcClientCls.InstrPosId = GloValue.Station.strPosId;
                posSvcClientCls.InTotalPos = GloValue.Station.TotalPos;
                if (GloValue.Station.strListPosId != null)
                {
                    posSvcClientCls.InListPos = GloValue.Station.strListPosId.Replace(';', '|');
                }
                posSvcClientCls.InPumpId = GloValue.Station.PumpId;
                if (GloValue.Station.strListPumpId != null)
                {
                    posSvcClientCls.InListPump = GloValue.Station.strListPumpId.Replace(';', '|');
                }
                posSvcClientCls.InTotalPump = GloValue.Station.TotalPump;
                posSvcClientCls.InStationCode = GloValue.Station.strStationCode;
                int intIpPort = 0;
                int.TryParse(GloValue.Station.strKtmsPort, out intIpPort);
                posSvcClientCls.InKtmsPort = intIpPort;
                posSvcClientCls.InKtmsIp = GloValue.Station.strKtmsIp;
                intIpPort = 0;
                int.TryParse(GloValue.Station.strAgasPortForPosSvc, out intIpPort);
                posSvcClientCls.InAgasPort = intIpPort;
                posSvcClientCls.InAgasIp = GloValue.Station.strAgasIp;
                posSvcClientCls.InlMar = GloValue.Station.Mar;
                posSvcClientCls.InHaveLogPosClientSvc = GloValue.Station.HaveLogPosClientSvc;

            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadPosParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Same reconciliation as LoadStationPosParam, for numeric pump ids. There is no null test
        /// on PumpId, so a null array throws at Length, the catch logs it, and both the table and
        /// PrevPumpId stay as they were.
        /// </summary>
        public void LoadStationPumpParam()
        {
            try
            {
                // The pumps variable below is the same dictionary object as GloValue.Pumps, so Add
                // and Remove change the shared table directly.
                long[] lCurPumpId = GloValue.Station.PumpId;
                List<long> lPrevPumpId;
                if (GloValue.Station.PrevPumpId != null)
                {
                    lPrevPumpId = new List<long>(GloValue.Station.PrevPumpId);
                }
                else
                {
                    lPrevPumpId = new List<long>();
                }
                Dictionary<long, PumpParam> pumps = GloValue.Pumps;
                for (int i = 0; i < lCurPumpId.Length; i++)
                {
                    if (pumps.ContainsKey(lCurPumpId[i]))
                    {
                        lPrevPumpId.Remove(lCurPumpId[i]);
                    }
                    else
                    {
                        pumps.Add(lCurPumpId[i], new PumpParam());
                    }

                }

                for (int i = 0; i < lPrevPumpId.Count; i++)
                {
                    if (pumps.ContainsKey(lPrevPumpId[i]))
                    {
                        pumps.Remove(lPrevPumpId[i]);
                    }

                }
                GloValue.Pumps = pumps;
                GloValue.Station.PrevPumpId = GloValue.Station.PumpId;
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadStationPumpParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Copies pump service settings. The pump list string is passed with its separators as
        /// stored, unlike LoadPosParam, which converts them to '|'.
        /// </summary>
        public void LoadPumpParam()
        {
            try
            {
                pumpSvcClientCls.InPumpComport = GloValue.Station.PumpComport;
                pumpSvcClientCls.InTotalPump = GloValue.Station.TotalPump;
                pumpSvcClientCls.InPumpConnect = GloValue.Station.PumpConnect;
                pumpSvcClientCls.InTypeStartStop = GloValue.Station.typeStartStopPumpSvc;
                pumpSvcClientCls.InPumpId= GloValue.Station.PumpId;
                pumpSvcClientCls.InListPump = GloValue.Station.strListPumpId;
                pumpSvcClientCls.InHaveLogPumpSvc = GloValue.Station.HaveLogPumpSvc;
                pumpSvcClientCls.InSyncUnitlog = GloValue.Station.syncUnitlog;
                pumpSvcClientCls.InSyncTotallog = GloValue.Station.syncTotallog;
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadPumpParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// Ids and counts are set first, and TankParam is called only after all four are in place.
        /// </summary>
        public void LoadTankParam()
        {
            try
            {
                tankCls.InPumpId = GloValue.Station.PumpId;
                tankCls.InTankId = GloValue.Station.TankId;
                tankCls.InTotalTank = GloValue.Station.TotalTank;
                tankCls.InTotalPump = GloValue.Station.TotalPump;
                
                tankCls.TankParam();
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadTankParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Same reconciliation for tank ids. If either the table or TankId is null, nothing is
        /// added or removed, yet PrevTankId is still overwritten with TankId.
        /// </summary>
        public void LoadStationTankParam()
        {
            try
            {
                long [] lCurTankId = GloValue.Station.TankId;
                List <long> lPrevTankId;
                if (GloValue.Station.PrevTankId != null)
                {
                    lPrevTankId = new List<long>(GloValue.Station.PrevTankId);
                }
                else
                {
                    lPrevTankId = new List<long>();
                }
                Dictionary<long, TankParam> tanks = GloValue.Tanks;
                if (tanks != null)
                {
                    if (lCurTankId != null)
                    {
                        for (int i = 0; i < lCurTankId.Length; i++)
                        {
                            if (tanks.ContainsKey(lCurTankId[i]))
                            {
                                lPrevTankId.Remove(lCurTankId[i]);
                            }
                            else
                            {
                                tanks.Add(lCurTankId[i], new TankParam());
                            }
                        }
                        for (int i = 0; i < lPrevTankId.Count; i++)
                        {
                            if (tanks.ContainsKey(lPrevTankId[i]))
                            {
                                tanks.Remove(lPrevTankId[i]);
                            }
                        }
                    }
                }

                GloValue.Tanks = tanks;
                GloValue.Station.PrevTankId = GloValue.Station.TankId;
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadStationTankParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        
        /// <summary>
        /// Runs first in each reload sequence; only LoadPara is repeated, not the socket count or
        /// port set in Start.
        /// </summary>
        public void LoadApiInOutParam()
        {
            apiInOutCls.LoadPara();
        }

        /// <summary>
        /// Copies comport and type for both the warning and the alarm output. Type 2 on either one
        /// starts GPIO; because this also runs on every reload, StartGPIO can be called again after
        /// an earlier start.
        /// </summary>
        public void LoadWarningParam()
        {
            try
            {

                fnWarning.WarningComport = GloValue.Station.WarningComport;
                fnWarning.WarningType = GloValue.Station.WarningType;
                fnWarning.AlarmComport = GloValue.Station.AlarmComport;
                fnWarning.AlarmType = GloValue.Station.AlarmType;
                if (fnWarning.WarningType == 2 || fnWarning.AlarmType == 2)
                {
                    fnWarning.StartGPIO();
                }

            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadWarningParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// InstrStation joins code and name with '|': code S01 and name Main give "S01|Main".
        /// </summary>
        public void LoadSendMailParam()
        {
            try
            {
                sendMailCls.InstrStationCode = GloValue.Station.strStationCode;
                sendMailCls.InstrStationName = GloValue.Station.strStationName;
                sendMailCls.InstrStation = GloValue.Station.strStationCode + "|" + GloValue.Station.strStationName;
                sendMailCls.InstrLinkEmailServer = GloValue.Station.strLinkEmailServer;
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.LoadSendMailParam", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// One scheduler tick, where n is IndexTimer after the increment. Start is retried while
        /// not started when n % 30 == 1 (1, 31, 61). Once started, the change flag is read when n %
        /// 10 == 6 and n &gt; 6 (16, 26), the price check runs when n % 20 == 1 and n &gt; 1 (21,
        /// 41), and update progress is read when n % 60 == 1 and n &gt; 1 (61, 121). Log files are
        /// checked when n % 60 == 1 even before start. Reload and license flags are looked at on
        /// every tick.
        /// </summary>
        private void DisplayScanInterval(object sender, ElapsedEventArgs e)
        {
            try
            {
                IndexTimer = IndexTimer + 1;
                // n is 1 on the first tick, so Start runs right away instead of 30 seconds later.
                if (!bStartAppStatus && (IndexTimer % 30) == 1)
                {
                    Start();
                }
                if (bStartAppStatus)
                {
                    if ((IndexTimer % 10) == 6 && (IndexTimer > 6))
                    {
                        // Only the value 1 triggers a reload. After a successful ReadFlagConfig
                        // the stored flag is set to 2, so the same change is not picked up again.
                        // If ReadFlagConfig fails, the flag stays 1 and is tried again 10 ticks
                        // later.
                        int intFlagHaveChangeParameter = MdlUltities.ReadFlagHaveChangeParameter();
                        if (intFlagHaveChangeParameter == 1)
                        {
                            if (MdlUltities.ReadFlagConfig() == true)
                            {
                                bFlagReloadConfig = true;
                                MdlUltities.UpdateFlagHaveChangeParameter(2);
                            }
                        }
                    }
                    #region Check Price
                    if ((IndexTimer % 20) == 1 && (IndexTimer > 1))
                    {
                        MdlUltities.CheckPrice();
                    }
                    #endregion
                    #region Read UpdatedProgress
                    if ((IndexTimer % 60) == 1 && (IndexTimer > 1))
                    {
                        try
                        {
                            // The progress text is driven by its first character; the rest is
                            // carried over unchanged.
                            GloValue.Station.strUpdatedProgress = GloFunction.ReadTextFile(GloValue.Station.strPathUpdatedProgress);
                            if (GloValue.Station.strUpdatedProgress.Length > 0)
                            {
                                // A leading "3" is replaced by "5" in memory, so "3abc" becomes
                                // "5abc". It is written back only when bCheckAllPumpIdle is set;
                                // otherwise the file still starts with "3" and the next read, 60
                                // ticks later, tries again.
                                if (GloValue.Station.strUpdatedProgress.Substring(0, 1) == "3")
                                {
                                    GloValue.Station.strUpdatedProgress = "5" + GloValue.Station.strUpdatedProgress.Substring(1,
                                       GloValue.Station.strUpdatedProgress.Length - 1);
                                    if (GloValue.Station.bCheckAllPumpIdle)
                                    {
                                        GloFunction.WriteTextFile(GloValue.Station.strPathUpdatedProgress, GloValue.Station.strUpdatedProgress);
                                        EventTextLog.WriteToEventlog("Thong tin cap nhat Agas ", "Tat ca cot bom da o trong hoc", GloValue.CodeStatus.intAgas4006AgasUpdateInfo, "", "", true);
                                    }
                                }

                                // This tests the string as possibly rewritten above, so a "3" just
                                // turned into "5" never matches here. A leading "7" must be seen
                                // on two reads about 60 ticks apart before it becomes "9", is
                                // written back and is stored through UpdateSysParamOld.
                                if (GloValue.Station.strUpdatedProgress.Substring(0, 1) == "7")
                                {
                                    IndexTimerForUpdated = IndexTimerForUpdated + 1;
                                    if (IndexTimerForUpdated > 1)
                                    {
                                        IndexTimerForUpdated = 0;
                                        GloValue.Station.strUpdatedProgress = "9" + GloValue.Station.strUpdatedProgress.Substring(1, GloValue.Station.strUpdatedProgress.Length - 1);
                                        GloFunction.WriteTextFile(GloValue.Station.strPathUpdatedProgress, GloValue.Station.strUpdatedProgress);
                                        MdlUltities.UpdateSysParamOld(103, "UpdatedProgress", GloValue.Station.strUpdatedProgress, 2);
                                    }

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errorTextLog.WriteToErrorLog("AgasGatewayService.DisplayScanInterval.UpdatedProgress", ex.Message, ex.Source, ex.InnerException?.ToString());
                        }
                    }
                    #endregion
                }

                #region CheckFileTextLog
                // This runs whether or not Start has succeeded.
                if ((IndexTimer % 60) == 1)
                {
                    GloFunction.CheckFileTextLog();
                }
                #endregion
                #region worksending

                /// load ly station param
                if (GloValue.Station.bFlagStationPara)
                {

                    // Reload sequence for a station-parameter flag set outside this method. Pump,
                    // tank and POS tables are reconciled before component parameters are pushed.
                    // The flag is then cleared, so one setting causes one reload. It runs even
                    // while bStartAppStatus is false.
                    LoadApiInOutParam();
                    LoadStationPumpParam();
                    LoadStationTankParam();
                    LoadStationPosParam();
                    LoadPumpParam();
                    LoadTankParam();
                    LoadPosParam();
                    LoadPosServerParam();
                    LoadWarningParam();
                    LoadSendMailParam();
                    GloValue.Station.bFlagStationPara = false;
                    EventTextLog.WriteToEventlog("Load thong tin cau hinh ", "FlagStationPara ", GloValue.CodeStatus.intLogOperator, "", "", false);
                }
                if (bFlagReloadConfig)
                {
                    // Same sequence as above, here triggered by the change-parameter flag read
                    // earlier in this method.
                    LoadApiInOutParam();
                    LoadStationPumpParam();
                    LoadStationTankParam();
                    LoadStationPosParam();
                    LoadPumpParam();
                    LoadTankParam();
                    LoadPosParam();
                    LoadPosServerParam();
                    LoadWarningParam();
                    LoadSendMailParam();

                    bFlagReloadConfig = false;
                    EventTextLog.WriteToEventlog("Load thong tin cau hinh " + DateTime.Now.ToString(), "HaveChangeParam ", GloValue.CodeStatus.intLogOperator, "", "", false);

                }
                // License flags are one-shot: each applies its setting and clears itself in the
                // same tick.
                if (GloValue.Station.bFlagSetTankLicense)
                {
                    tankCls.TankLicense();
                    GloValue.Station.bFlagSetTankLicense = false;
                }
                if (GloValue.Station.bFlagSetPumpLicense)
                {
                    // The start/stop type is copied before InbFlagPumpControl is raised; the POS
                    // block below follows the same order.
                    pumpSvcClientCls.InTypeStartStop = GloValue.Station.typeStartStopPumpSvc;
                    pumpSvcClientCls.InbFlagPumpControl = true;
                    GloValue.Station.bFlagSetPumpLicense = false;
                }
                if (GloValue.Station.bFlagSetPosLicense)
                {
                    posSvcClientCls.InTypeStartStop = GloValue.Station.typeStartStopPosSvc;
                    posSvcClientCls.InbFlagPosControl = true;
                    GloValue.Station.bFlagSetPosLicense = false;
                }
                
                if (bStartAppStatus)
                {
                    #region Warning Alarm Tank
                    try
                    {
                        // Covers tanks with communication up. Over-fill means TotalLevel strictly
                        // above HighHighLevel. A warning starts only on a rising edge, where the
                        // flag is true now and was false on the previous tick. The leak test is an
                        // else-if, so on a tick with both edges only the over-fill branch runs;
                        // both branches set the same warning state.
                        if (GloValue.Station.TankId != null)
                        {
                            for (int i = 0; i < GloValue.Station.TotalTank; i++)
                            {
                                long lidx = GloValue.Station.TankId[i];
                                if (GloValue.Tanks.ContainsKey(lidx))
                                {
                                    if (GloValue.Tanks[lidx].bComStatus)
                                    {
                                        //Gửi cảnh báo bồn full
                                        if (GloValue.Tanks[lidx].TotalLevel > GloValue.Tanks[lidx].HighHighLevel)
                                        {
                                            GloValue.Tanks[lidx].bTankOverFill = true;
                                        }
                                        else
                                        {
                                            GloValue.Tanks[lidx].bTankOverFill = false;
                                        }
                                        if (GloValue.Tanks[lidx].bTankOverFill && !GloValue.Tanks[lidx].bPrevTankOverFill)
                                        {
                                            GloValue.Station.bWarning = true;
                                            GloValue.Station.nTimeOfWarning = GloFunction.getAydate(DateTime.Now);
                                        }
                                        else if (GloValue.Tanks[lidx].bTankLeak && !GloValue.Tanks[lidx].bPrevTankLeak)
                                        {
                                            //Gửi cảnh báo lỗi rò rỉ bồn
                                            GloValue.Station.bWarning = true;
                                            GloValue.Station.nTimeOfWarning = GloFunction.getAydate(DateTime.Now);
                                        }
                                    }
                                    // The previous-state flags are updated even when communication
                                    // is down, so a flag that turns true during an outage shows no
                                    // edge once bComStatus returns.
                                    GloValue.Tanks[lidx].bPrevTankLeak = GloValue.Tanks[lidx].bTankLeak;
                                    GloValue.Tanks[lidx].bPrevTankOverFill = GloValue.Tanks[lidx].bTankOverFill;
                                    //gửi cảnh báo và nhắc nhở
                                }
                                // This block is inside the tank loop, so fnWarning.Warning is
                                // called once per tank per tick while bWarning is set. Within 30
                                // getAydate units of the warning time, the status follows the
                                // parity of the current value: even gives 1, odd gives 2. After
                                // that it stays 1.
                                if (GloValue.Station.bWarning)
                                {
                                    long ltime = GloFunction.getAydate(DateTime.Now);
                                    int istatus = 0;
                                    if ((ltime - GloValue.Station.nTimeOfWarning) < 30)
                                    {

                                        if (ltime % 2 == 0)
                                        {
                                            istatus = 1;
                                            fnWarning.Warning(istatus);
                                        }
                                        else
                                        {
                                            istatus = 2;
                                            fnWarning.Warning(istatus);
                                        }
                                    }
                                    else
                                    {
                                        istatus = 1;
                                        fnWarning.Warning(istatus);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorTextLog.WriteToErrorLog("AgasGatewayService.DisplayScanInterval.WarningTank", ex.Message, ex.Source, ex.InnerException?.ToString());
                    }
                    #endregion
                    #region Ket phao be
                    try
                    {
                        // The full check runs when indexJamCheck is 0. A tank is flagged when more
                        // than 50 was exported since the last check, communication is up, both
                        // levels are positive, and the current level rounded to one decimal is not
                        // below the previous one. Example: previous 1500.04 and current 1500.0
                        // both round to 1500.0; with export 60 the jam flag is set and logged.
                        if (GloValue.Station.bTankAdvanced)
                        {
                            if (indexJamCheck == 0)
                            {
                                for (int i = 0; i < GloValue.Station.TotalTank; i++)
                                {
                                    long lidx = GloValue.Station.TankId[i];
                                    if (GloValue.Tanks.ContainsKey(lidx))
                                    {
                                        if (GloValue.Tanks[lidx].dbForJamTankExport > 50)
                                        {
                                            if (GloValue.Tanks[lidx].bComStatus)
                                            {
                                                if (Math.Round(GloValue.Tanks[lidx].dbForJamTankPrevLevel, 1) <= Math.Round(GloValue.Tanks[lidx].TotalLevel, 1)
                                                && GloValue.Tanks[lidx].TotalLevel > 0 && GloValue.Tanks[lidx].dbForJamTankPrevLevel > 0)
                                                {
                                                    // bForJamError latches, so a jam is logged once
                                                    // until a check with a falling level clears it. The
                                                    // else branch logs every check that passes the
                                                    // export test.
                                                    if (!GloValue.Tanks[lidx].bForJamError)
                                                    {
                                                        GloValue.Tanks[lidx].bForJamError = true;
                                                        string jamLog = String.Format("{0} Previous TankLevel = {1} .Current Level = {2}.Luong Xuat qua be =  {3}",
                                                                                     lidx, GloValue.Tanks[lidx].dbForJamTankPrevLevel, GloValue.Tanks[lidx].TotalLevel, GloValue.Tanks[lidx].dbForJamTankExport);
                                                        EventTextLog.WriteToEventlog("Ket phao be: ", jamLog, GloValue.CodeStatus.intAgas5011JamTank, "", "", true);

                                                    }

                                                }
                                                else
                                                {
                                                    GloValue.Tanks[lidx].bForJamError = false;
                                                    string jamLog = String.Format("{0} Previous TankLevel = {1} .Current Level = {2}.Luong Xuat qua be =  {3}",
                                                                                     lidx, GloValue.Tanks[lidx].dbForJamTankPrevLevel, GloValue.Tanks[lidx].TotalLevel, GloValue.Tanks[lidx].dbForJamTankExport);
                                                    EventTextLog.WriteToEventlog("Kiem tra ket phao be: ", jamLog, GloValue.CodeStatus.intAgas5011JamTank, "", "", true);
                                                }

                                            }

                                        }
                                        // Each tank in the table starts its next window with
                                        // export 0 and the current level as baseline, whether or
                                        // not it was tested.
                                        GloValue.Tanks[lidx].dbForJamTankExport = 0;
                                        GloValue.Tanks[lidx].dbForJamTankPrevLevel = GloValue.Tanks[lidx].TotalLevel;
                                    }
                                }
                            }
                            // On every tick, export counted for a tank in InOutMode 2 or without
                            // communication is zeroed, so only periods outside those states build
                            // up toward the 50 threshold.
                            for (int i = 0; i < GloValue.Station.TotalTank; i++)
                            {
                                long lidx = GloValue.Station.TankId[i];
                                if (GloValue.Tanks.ContainsKey(lidx))
                                {
                                    if ((GloValue.Tanks[lidx].InOutMode == 2) || (!GloValue.Tanks[lidx].bComStatus))
                                    {
                                        GloValue.Tanks[lidx].dbForJamTankExport = 0;
                                    }
                                }
                            }
                        }
                        
                        // The counter advances on every started tick that reaches it, even when
                        // bTankAdvanced is false.
                        if (indexJamCheck < 900)
                        {
                            indexJamCheck++;
                        }
                        else
                        {
                            indexJamCheck = 0;
                        }


                    }
                    catch (Exception ex)
                    {
                        errorTextLog.WriteToErrorLog("AgasGatewayService.DisplayScanInterval.Ketphaobe", ex.Message, ex.Source, ex.InnerException?.ToString());
                    }
                    #endregion
                    #region Alarm
                    try
                    {
                        // Only odd ticks send, so each alarm value is held for two ticks before it
                        // changes.
                        if ((IndexTimer % 2) == 1)
                        {
                            if (statusAlarm == 1)
                            {
                                fnWarning.Alarm(statusAlarm);
                                statusAlarm = 2;
                            }
                            else
                            {
                                fnWarning.Alarm(statusAlarm);
                                statusAlarm = 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorTextLog.WriteToErrorLog("AgasGatewayService.DisplayScanInterval.Alarmstatus", ex.Message, ex.Source, ex.InnerException?.ToString());
                    }
                    #endregion
                    // The live views are rebuilt once per started tick that reaches this point.
                    PumpView();
                    TankView();
                }
                // intCheckWorkShiftBusy is 1 while CheckWorkShift runs; a call that finds it set skips
                // CheckWorkShift. System.Timers.Timer raises Elapsed on pool threads, so a tick
                // can begin while a slower one is still running.
                if (intCheckWorkShiftBusy == 0)
                {
                    intCheckWorkShiftBusy = 1;
                    CheckWorkShift();
                    intCheckWorkShiftBusy = 0;
                }
                
                // This keeps IndexTimer within 1 to 15001, so it cannot overflow; the tick after
                // the reset counts from 1 again.
                if (IndexTimer > 15000)
                {
                    IndexTimer = 0;
                }
                #endregion
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.DisplayScanInterval", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        
        /// <summary>
        /// Builds one PumpLive for each configured pump that has an entry in GloValue.Pumps,
        /// serializes the list to JSON, stores it in strMonitoringPump and writes it to
        /// Pumplive.dat in the View folder. Numbers become strings through ToString under the
        /// current culture. A null PumpId gives the JSON "[]". If TotalPump is larger than
        /// PumpId.Length, the index throws and the catch skips the write for that tick.
        /// </summary>
        private void PumpView()
        {
            try
            {
                // Write log Pump Live
                List<PumpLive> pumpLive = new List<PumpLive>();
                if (GloValue.Station.PumpId != null)
                {
                    for (int i=0; i< GloValue.Station.TotalPump; i++)
                    {
                        long lIdx = GloValue.Station.PumpId[i];
                        if (GloValue.Pumps.ContainsKey(lIdx))
                        {
                            pumpLive.Add(new PumpLive()
                            {
                                PumpId = lIdx.ToString(),
                                PumpName = GloValue.Pumps[lIdx].PumpName,
                                PumpStatus = GloValue.Pumps[lIdx].PumpStatus.ToString(),
                                SalePrice = GloValue.Pumps[lIdx].SalePrice.ToString(),
                                Volume = GloValue.Pumps[lIdx].Volume.ToString(),
                                Amount = GloValue.Pumps[lIdx].Amount.ToString(),
                                ComStatus = GloValue.Pumps[lIdx].CommStatus.ToString(),
                                PumpCodeStatus = GloValue.Pumps[lIdx].CodeStatus.ToString(),                                
                            });
                        }
                    }
                    
                }
                GloValue.Station.strMonitoringPump = Newtonsoft.Json.JsonConvert.SerializeObject(pumpLive);
                textLogWriter.WriteTextLog(GloValue.Station.strMonitoringPump, 1, GloValue.Station.strPathView, "Pumplive.dat", false);
                
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.PumpView", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }

        
        /// <summary>
        /// Builds the same kind of live view for tanks and writes it to Tanklive.dat. The null test
        /// on TankId sits inside the loop, so a null array also yields "[]". If TotalTank exceeds
        /// the array length, the catch skips the update for that tick.
        /// </summary>
        private void TankView()
        {
            try
            {
                // Write log Tank Live
                List<TankLive> tankLive = new List<TankLive>();
                for (int i = 0; i < GloValue.Station.TotalTank; i++)
                {
                    if (GloValue.Station.TankId != null)
                    {
                        long lIdx = GloValue.Station.TankId[i];
                        if (GloValue.Tanks.ContainsKey(lIdx))
                        {
                            tankLive.Add(new TankLive()
                            {
                                TankId = lIdx.ToString(),
                                TankName = GloValue.Tanks[lIdx].TankName,
                                TempEvg = GloValue.Tanks[lIdx].TempEvg.ToString(),
                                TotalLevel = GloValue.Tanks[lIdx].TotalLevel.ToString(),
                                WaterLevel = GloValue.Tanks[lIdx].WaterLevel.ToString(),
                                Temp1 = GloValue.Tanks[lIdx].Temp1.ToString(),
                                Temp2 = GloValue.Tanks[lIdx].Temp2.ToString(),
                                Temp3 = GloValue.Tanks[lIdx].Temp3.ToString(),
                                Temp4 = GloValue.Tanks[lIdx].Temp4.ToString(),
                                Temp5 = GloValue.Tanks[lIdx].Temp5.ToString(),
                                WaterVolume = GloValue.Tanks[lIdx].WaterVolume.ToString(),
                                TotalVolume = GloValue.Tanks[lIdx].TotalVolume.ToString(),
                                TankCodeStatus = GloValue.Tanks[lIdx].strTankStatus,
                                TankVolumev15 = GloValue.Tanks[lIdx].ProductVolume15.ToString(),
                                ComStatus = GloValue.Tanks[lIdx].strComStatus,
                            });
                        }

                    }
                }
                GloValue.Station.strMonitoringTank = Newtonsoft.Json.JsonConvert.SerializeObject(tankLive);
                textLogWriter.WriteTextLog(GloValue.Station.strMonitoringTank, 1, GloValue.Station.strPathView, "Tanklive.dat", false);
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.TankView", ex.Message, ex.Source, ex.InnerException?.ToString());
            }
        }
        
        /// <summary>
        /// Runs on ticks where the busy flag is clear, started or not. When the current getAydate
        /// value is past WsCloseDate, ReadWorkShift is called with it. The second comparison reads
        /// WsCloseDate again, so if ReadWorkShift moved the close date forward, the pumps are unset
        /// instead of set. This switching happens only when bUsingTpvFromEgas is false and the
        /// work-shift type is "1", and it repeats on every such tick.
        /// </summary>
        private void CheckWorkShift()
        {
            try
            {
                long ldate = GloFunction.getAydate(DateTime.Now);
                if (ldate > GloValue.Station.WsCloseDate)
                {
                    MdlUltities.ReadWorkShift(ldate);
                }
                if (!GloValue.Station.bUsingTpvFromEgas)
                {
                    if (GloValue.Station.strWorkShiftType == "1")
                    {
                        if (ldate > GloValue.Station.WsCloseDate)
                        {
                            pumpSvcClientCls.SetPumpS3ForAllPump();

                        }
                        else
                        {
                            pumpSvcClientCls.UnSetPumpS3ForAllPump();
                        }
                    }
                }          
                
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("AgasGatewayService.CheckWorkShift", ex.Message, ex.Source, ex.InnerException?.ToString());
            }

        }

        /// <summary>
        /// Standard disposal: the designer container is released only on an explicit dispose, then
        /// ServiceBase cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is the name ServiceBase reports for this instance.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }

    }
    
}
