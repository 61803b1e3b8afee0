/*
 * Holds the process-wide state of the gateway in static fields: station settings, code tables and
 * one parameter object per pump, tank and POS. MdlUltities writes the settings and the per-device
 * configuration into these objects, creating dictionary entries on first sight and updating them
 * in place afterwards, while the live values sit in the same objects. All fields are public and
 * mutable.
 */
using System.Collections.Generic;

namespace Agas_Common.Shares
{
    /// <summary>
    /// Shared state of the gateway: station settings (MdlUltities.ReadStationConfig / ReadFlagConfig),
    /// code tables (AgasGatewayXpService.DefineCodeStatus / DefinePosCode) and the live pumps, tanks and POS.
    /// </summary>
    public static class GloValue
    {
        /// <summary>
        /// Single instances for the whole process; MdlUltities sets Station's fields in place, so a
        /// reference taken to it stays current.
        /// </summary>
        public static StationParam Station = new StationParam();
        public static CodeStatusParam CodeStatus = new CodeStatusParam();
        public static PosCodeParam PosCode = new PosCodeParam();
        /// <summary>
        /// Keyed by pump id; MdlUltities.Entry adds an entry the first time an id from
        /// Station.PumpId is read and later reloads update the same object, so live values survive
        /// a configuration reload.
        /// </summary>
        public static Dictionary<long, PumpParam> Pumps = new Dictionary<long, PumpParam>();
        public static Dictionary<long, TankParam> Tanks = new Dictionary<long, TankParam>();
        /// <summary>
        /// Keyed by the text POS ids of Station.strPosId; ReadPosConfig only adds missing keys.
        /// </summary>
        public static Dictionary<string, PosParam> Poss = new Dictionary<string, PosParam>();
    }

    public class StationParam
    {
        // Ids and lists (Sysparams ListPumpId / ListTankId / ListPosId, ';'-separated)
        public long[] PumpId, PrevPumpId, TankId, PrevTankId;
        public string[] strPosId, strPrevPosId;
        /// <summary>
        /// Lengths of the arrays above, set together with them.
        /// </summary>
        public int TotalPump, TotalTank, TotalPos;
        public string strListPumpId, strListTankId, strListPosId;
        // Station
        public string strStationCode, strStationName, strAuthKey;
        public int TcpIpPort;
        public int PumpComport, PumpConnect, PumpTimeOut;
        public string TankComport;
        /// <summary>
        /// ReadFlags compares each new Sysparams value with these before overwriting them and
        /// raises the matching bFlagSet*License on any change.
        /// </summary>
        public int typeStartStopPumpSvc, typeStartStopPosSvc, typeStartStopTankSvc;
        public bool HaveLogPumpSvc, HaveLogPosClientSvc, HaveLogPosServerSvc;
        public bool syncUnitlog, syncTotallog;
        public string strKtmsIp, strKtmsPort, strAgasIp, strAgasPortForPosSvc;
        public long Mar;
        public string strAgasApiCloudIp, strAgasApiCloudPort;
        public int timeSyncLog;
        public int WarningComport, WarningType, AlarmComport, AlarmType;
        public string strLinkEmailServer;
        /// <summary>
        /// Starts as "" so it is never null before ReadEmailCode runs.
        /// </summary>
        public string strEmailCode = "";
        public bool bCheckAllPumpIdle, bTankAdvanced, bUsingTpvFromEgas;
        public string strWorkShiftType;
        /// <summary>
        /// Set by MdlUltities.ReadWorkShift; kept unchanged when no shift matches, 0 when the
        /// matched shift has no CloseDate.
        /// </summary>
        public long WsCloseDate;
        // Flags raised from outside the timer (ApiInOutCls, licence)
        public bool bFlagStationPara, bFlagSetTankLicense, bFlagSetPumpLicense, bFlagSetPosLicense;
        public bool bWarning;
        public long nTimeOfWarning;
        public string strUpdatedProgress;
        // Paths (set in AgasGatewayXpService.Init)
        public string strPathUpdatedProgress, strPathSqlPumpLogFile, strPathView, strPathDataLog;
        public string strPathSyncLogUnitlogFile, strPathSyncLogTotallogFile, strPathSyncLogTanklogFile;
        public string strConnectMD, strConnectCHXD, strConnectKTMS;
        public int ApiInOutMaxSocket;
        public string Version, TypeVersion;
        public string strSendToApiCloudPumpLog, strSendToApiCloudTotalLog, strSendToApiCloudTankLog;
        public int RoundNumberTotalDigit;
        public string strMonitoringPump, strMonitoringTank;
    }

    /// <summary>
    /// Event and error codes; all are 0 until set, except the three with initial values below.
    /// </summary>
    public class CodeStatusParam
    {
        public int intTankNormal, intTankTimeOut, intLowLowLevel, intLowLevel, intHighHighLevel, intHighLevel, intTankImport, intTankLeak, intErrorTemperaturePoint;
        public int intPumpNormal, intPumpErrOutOfService, intPumpTimeOut;
        public int intErrAuthkey, intErrSessionId, intErrData, intErrWaiting;
        public int intErrPumpRunning, intErrPumpTimeOut, intErrPumpNotResponding, intErrPumpUncontrolable, intErrTotalNumber, intErrTotalNumber2, intErrorReadFueling;
        public int intChotsolieuErr, intChotsolieuOK;
        public int intAgasInit = 3, intLogConfiguration, intLogOperator;
        public string S3_ErrPumpID, S3_DataOK, S3_TransactionNotFinish, S3_NoHaveTransaction, S3_PumpNotS3, S3_NoResponse;
        public int intAgas1000AgasStart, intAgas1001TimeLine, intAgas1002PumpConnectOK, intAgas1003TankConnectOK, intAgas1004PumpConnectError, intAgas1005TankConnectError, intAgas1006Operation, intAgas1007PumpUncontrolable;
        public int intAgas2001TotalPump, intAgas2002TotalPumpError, intAgas2003TotalTank, intAgas2004TotalTankError, intAgas2005TotalTatsuno, intAgas2006TotalPeco, intAgas2007TotalMTS, intAgas2008TotalVR;
        public int intAgas3000ReceivePriceServer, intAgas3001PumpSetPriceServer, intAgas3002PumpCurrentPrice, intAgas3003ReceivePriceManual, intAgas3004PumpSetPriceManual;
        public int intAgas4000AgasSize, intAgas4001AgasModify, intAgas4002AgasHaveUpdate, intAgas4003EgasPermitUpdate, intAgas4004AgasUpdateDone, intAgas4005AgasUpdateError;
        public int intAgas4006AgasUpdateInfo = 4006;
        public int intAgas5000TankHighHighLevel, intAgas5001TankLowLowLevel, intAgas5002PumpTotalError, intAgas5003TankLeak, intAgas5004HddFull, intAgas5005ConnectDatabaseError, intAgas5006ErrorPumpSaleLog, intAgas5007LostPumpSaleLog, intAgas5008PumpFactorError, intAgas5009DuplicatePumpSaleLog;
        public int intAgas5011JamTank = 5011;
        public int intAgas6001HddCapactity, intAgas6002HddFree, intAgas6003AgasDatabaseSize, intAgas6004NumberPumpLog, intAgas6005NumberTankLog, intAgas6006AgasDatabaseConfigSize, intAgas6007CPUusage, intAgas6008TotalRAM, intAgas6009RAMusage;
        public int intAgas7001SetStationConfig, intAgas7002SetPumpConfig, intAgas7003SetTankConfig, intAgas7004SetTankDensity, intAgas7005SetTankBarem, intAgas7006SetTermAuth, intAgas7007SetInterruptPump, intAgas7008SetEmailAddress;
        public int intErrFieldNull, intErrFieldNotExist, intErrFielvalueNotValid, intErrWriteFieldErr;
    }

    public class PosCodeParam
    {
        /// <summary>
        /// Command codes, all 0 until set.
        /// </summary>
        public int cmdPosSendConfigReq, cmdPosCloseWordPeriodReq, cmdPosIndPaymentReq, cmdPosWorkPeriodConfirmDataReq, cmdPosGetTransactionReq, cmdPosNone;
    }

    /// <summary>One pump: configuration from MD Pump (ReadPumpConfig / ReadPumpPrice), live values from PumpService (requeststatus).</summary>
    public class PumpParam
    {
        public string PumpName, PumpAddress;
        public long TankId;
        public int SubNozzle;
        /// <summary>
        /// Price is the database price and SalePrice the price the pump reports;
        /// MdlUltities.CheckPrice compares both to decide on a push.
        /// </summary>
        public double Price;
        /// <summary>
        /// Raised by ReadPumpPrice on every reload and by CheckPrice on a change or mismatch.
        /// </summary>
        public bool bSetPrice;
        /// <summary>
        /// CheckPrice pushes a mismatched SalePrice only when CommStatus is 2 and PumpStatus is 0.
        /// </summary>
        public int PumpStatus, CommStatus, CodeStatus, PumpMode, FlagTransaction, StatusTransaction;
        public double SalePrice, Volume, Amount;
        public double TotalVolume, TotalAmount, TotalVolumeFromDb, TotalAmountFromDb;
    }

    /// <summary>One tank: configuration from MD Tank (ReadTankConfig), live values from Tankservice (tankstatus) and Barem.</summary>
    public class TankParam
    {
        public string TankName;
        public int TankAddress;
        public double HighHighLevel, HighLevel, LowLevel, LowLowLevel;
        /// <summary>
        /// Parallel arrays filled by ReadTankConfig: index i pairs a height with its volume, sorted
        /// by height ascending; empty, never null, for a tank without Barem rows.
        /// </summary>
        public double[] BaremHigh = new double[0], BaremVolume = new double[0];
        public bool bComStatus;
        /// <summary>
        /// Default to "1" and "" until assigned.
        /// </summary>
        public string strComStatus = "1", strTankStatus = "";
        public double TotalLevel, WaterLevel, TempEvg, Temp1, Temp2, Temp3, Temp4, Temp5;
        public double TotalVolume, WaterVolume, ProductVolume15;
        public int InOutMode;
        public bool bTankOverFill, bPrevTankOverFill, bTankLeak, bPrevTankLeak;
        public double dbForJamTankExport, dbForJamTankPrevLevel;
        public bool bForJamError;
        // Leak / import window (TankCls): volume and sales since the last window start
        public double dbWindowVolume, dbWindowSale;
        public long lWindowDate, lLastTankLogDate;
    }

    /// <summary>
    /// No fields; ReadPosConfig uses it only to mark a POS id as present in GloValue.Poss.
    /// </summary>
    public class PosParam
    {
    }
}
