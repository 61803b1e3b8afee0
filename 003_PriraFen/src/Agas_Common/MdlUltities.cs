/*
 * Loads the gateway's configuration from the MD and CHXD databases into GloValue and writes a few
 * settings back. Sysparams rows are read into a case-insensitive name/value dictionary and
 * converted by small lenient helpers, where missing or bad values become "", 0 or false; the id
 * lists then decide which Pump and Tank rows are taken. ReadFlagConfig runs the full reload in the
 * order these filters need, and the read helper logs a failed query and returns null so each
 * loader can stop quietly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Agas_Common.Log;
using Agas_DbSqlLib;

namespace Agas_Common.Shares
{
    /// <summary>
    /// Fills GloValue from the database: MD Sysparams (one row per setting, C = name, SysValue = value),
    /// MD Pump (I, N, Address, SubNozzle, TankId, Price), MD Tank (I, N, Address, HighHighLevel, HighLevel,
    /// LowLevel, LowLowLevel), MD Barem (TankId, High, Volume) and CHXD WorkShift (OpenDate, CloseDate).
    /// </summary>
    public static class MdlUltities
    {
        /// <summary>
        /// Shared by every method; WriteToErrorLog keeps no state of its own.
        /// </summary>
        static ErrorTextLog errorTextLog = new ErrorTextLog();
        const string strFlagChange = "FlagHaveChangeParameter";

        static DataTable Read(string strSchema, string strSql, string strWhere, params object[] para)
        {
            string strErr = "";
            DataTable dt = DbSqlCls.ExecuteReader(strSchema, strSql, ref strErr, para);
            if (dt == null) errorTextLog.WriteToErrorLog("MdlUltities." + strWhere, strErr, "", "");
            return dt;
        }

        static Dictionary<string, string> ReadSysparams()
        {
            DataTable dt = Read("MD", "SELECT C, SysValue FROM Sysparams", "ReadSysparams");
            if (dt == null) return null;
            Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case and values are trimmed; a DBNull value becomes "", and a name
            // repeated in several rows keeps the last row's value.
            foreach (DataRow row in dt.Rows) dic[Convert.ToString(row["C"])] = Convert.ToString(row["SysValue"]).Trim();
            return dic;
        }

        static string Str(Dictionary<string, string> dic, string strC)
        {
            string strValue;
            return dic.TryGetValue(strC, out strValue) ? strValue : "";
        }

        /// <summary>
        /// 0 both when the name is missing and when the value is not an integer, e.g. "12a".
        /// </summary>
        static int Int(Dictionary<string, string> dic, string strC)
        {
            int intValue;
            int.TryParse(Str(dic, strC), out intValue);
            return intValue;
        }

        static bool Bool(Dictionary<string, string> dic, string strC)
        {
            string strValue = Str(dic, strC).ToLower();
            // Only "1" and "true" in any case count as true; "yes" or "" give false.
            return strValue == "1" || strValue == "true";
        }

        static string[] List(string strList)
        {
            // Empty entries between ';' are dropped before trimming, so " 3;;5 " gives ["3", "5"],
            // while an entry of only spaces becomes "".
            return strList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        static double Dbl(object value)
        {
            double dbValue;
            // Invariant culture on both sides keeps "2.5" as 2.5 whatever the machine's culture;
            // DBNull and unreadable values give 0.
            double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dbValue);
            return dbValue;
        }

        /// <summary>Station, ids, ports and flags from Sysparams. False when the database cannot be read or ListPumpId is missing.</summary>
        public static bool ReadStationConfig()
        {
            try
            {
                Dictionary<string, string> dic = ReadSysparams();
                // Nothing is changed when the table cannot be read or ListPumpId is empty.
                if (dic == null || Str(dic, "ListPumpId") == "") return false;
                StationParam st = GloValue.Station;
                // The first list read is kept as the previous one, so a later reload can drop removed ids.
                if (st.PrevPumpId == null) st.PrevPumpId = st.PumpId;
                if (st.PrevTankId == null) st.PrevTankId = st.TankId;
                if (st.strPrevPosId == null) st.strPrevPosId = st.strPosId;
                st.strListPumpId = Str(dic, "ListPumpId");
                // A non-numeric id makes long.Parse throw; the catch below returns false, and
                // fields assigned before the throw keep their new values.
                st.PumpId = List(st.strListPumpId).Select(long.Parse).ToArray();
                st.TotalPump = st.PumpId.Length;
                st.strListTankId = Str(dic, "ListTankId");
                st.TankId = List(st.strListTankId).Select(long.Parse).ToArray();
                st.TotalTank = st.TankId.Length;
                st.strListPosId = Str(dic, "ListPosId");
                st.strPosId = List(st.strListPosId);
                st.TotalPos = st.strPosId.Length;
                st.strStationCode = Str(dic, "StationCode");
                st.strStationName = Str(dic, "StationName");
                st.strAuthKey = Str(dic, "AuthKey");
                st.TcpIpPort = Int(dic, "TcpIpPort");
                st.PumpComport = Int(dic, "PumpComport");
                st.PumpConnect = Int(dic, "PumpConnect");
                st.PumpTimeOut = Int(dic, "PumpTimeOut");
                st.TankComport = Str(dic, "TankComport");
                st.strKtmsIp = Str(dic, "KtmsIp");
                st.strKtmsPort = Str(dic, "KtmsPort");
                st.strAgasIp = Str(dic, "AgasIp");
                st.strAgasPortForPosSvc = Str(dic, "AgasPortForPosSvc");
                // Mar becomes 0 when the value is missing or not a whole number.
                long.TryParse(Str(dic, "Mar"), out st.Mar);
                st.strAgasApiCloudIp = Str(dic, "AgasApiCloudIp");
                st.strAgasApiCloudPort = Str(dic, "AgasApiCloudPort");
                st.timeSyncLog = Int(dic, "TimeSyncLog");
                st.strLinkEmailServer = Str(dic, "LinkEmailServer");
                ReadFlags(dic);
                return true;
            }
            catch (Exception ex)
            {
                errorTextLog.WriteToErrorLog("MdlUltities.ReadStationConfig", ex.Message, ex.Source, ex.InnerException?.ToString());
                return false;
            }
        }

        static void ReadFlags(Dictionary<string, string> dic)
        {
            StationParam st = GloValue.Station;
            st.HaveLogPumpSvc = Bool(dic, "HaveLogPumpSvc");
            st.HaveLogPosClientSvc = Bool(dic, "HaveLogPosClientSvc");
            st.HaveLogPosServerSvc = Bool(dic, "HaveLogPosServerSvc");
            st.syncUnitlog = Bool(dic, "SyncUnitlog");
            st.syncTotallog = Bool(dic, "SyncTotallog");
            st.bTankAdvanced = Bool(dic, "TankAdvanced");
            st.bUsingTpvFromEgas = Bool(dic, "UsingTpvFromEgas");
            st.strWorkShiftType = Str(dic, "WorkShiftType");
            st.WarningComport = Int(dic, "WarningComport");
            st.WarningType = Int(dic, "WarningType");
            st.AlarmComport = Int(dic, "AlarmComport");
            st.AlarmType = Int(dic, "AlarmType");
            // The start/stop types are the licence of each service: a new value raises its flag so the timer applies it.
            int intPump = Int(dic, "TypeStartStopPumpSvc"), intTank = Int(dic, "TypeStartStopTankSvc"), intPos = Int(dic, "TypeStartStopPosSvc");
            // On the first load the old values are the default 0, so any non-zero type raises its
            // flag and a zero raises none; e.g. 2 loaded twice raises the flag only the first
            // time.
            if (intPump != st.typeStartStopPumpSvc) st.bFlagSetPumpLicense = true;
            if (intTank != st.typeStartStopTankSvc) st.bFlagSetTankLicense = true;
            if (intPos != st.typeStartStopPosSvc) st.bFlagSetPosLicense = true;
            st.typeStartStopPumpSvc = intPump;
            st.typeStartStopTankSvc = intTank;
            st.typeStartStopPosSvc = intPos;
        }

        /// <summary>Reloads the whole configuration (Sysparams, pumps, prices, tanks); false when the database cannot be read.</summary>
        public static bool ReadFlagConfig()
        {
            // Station first because ReadPumpConfig and ReadTankConfig keep only ids in the new
            // lists, and ReadPumpConfig before ReadPumpPrice because prices are set only on pumps
            // already in GloValue.Pumps.
            if (!ReadStationConfig()) return false;
            ReadPumpConfig();
            ReadPumpPrice();
            ReadTankConfig();
            ReadPosConfig();
            return true;
        }

        /// <summary>
        /// Reuses an existing entry, creating one only for a new id.
        /// </summary>
        static T Entry<T>(Dictionary<long, T> dic, long lId) where T : new()
        {
            if (!dic.ContainsKey(lId)) dic[lId] = new T();
            return dic[lId];
        }

        public static void ReadPumpConfig()
        {
            DataTable dt = Read("MD", "SELECT I, N, Address, SubNozzle, TankId FROM Pump", "ReadPumpConfig");
            // Without an id list, e.g. before a successful ReadStationConfig, no pump is taken.
            if (dt == null || GloValue.Station.PumpId == null) return;
            foreach (DataRow row in dt.Rows)
            {
                long lId = Convert.ToInt64(row["I"]);
                // Rows whose id is not in ListPumpId are skipped; entries for ids removed from the
                // list are left in GloValue.Pumps.
                if (!GloValue.Station.PumpId.Contains(lId)) continue;
                PumpParam pump = Entry(GloValue.Pumps, lId);
                pump.PumpName = Convert.ToString(row["N"]);
                pump.PumpAddress = Convert.ToString(row["Address"]);
                // Read through Dbl and truncated, so "2" or 2.0 give 2 and DBNull gives 0.
                pump.SubNozzle = (int)Dbl(row["SubNozzle"]);
                pump.TankId = (long)Dbl(row["TankId"]);
            }
        }

        /// <summary>Reads each pump's price; CheckPrice pushes it when it differs from the pump's.</summary>
        public static void ReadPumpPrice()
        {
            DataTable dt = Read("MD", "SELECT I, Price FROM Pump", "ReadPumpPrice");
            if (dt == null) return;
            foreach (DataRow row in dt.Rows)
            {
                long lId = Convert.ToInt64(row["I"]);
                if (!GloValue.Pumps.ContainsKey(lId)) continue;
                GloValue.Pumps[lId].Price = Dbl(row["Price"]);
                // Raised on every reload, even when the price is unchanged, so each reload marks
                // every known pump for a push.
                GloValue.Pumps[lId].bSetPrice = true;
            }
        }

        /// <summary>
        /// Marks a pump for a price push (PumpSvcClientCls sends pumpprice) when its price in the database changed,
        /// or when the communicating, idle pump shows another price.
        /// </summary>
        public static void CheckPrice()
        {
            DataTable dt = Read("MD", "SELECT I, Price FROM Pump", "CheckPrice");
            if (dt == null) return;
            foreach (DataRow row in dt.Rows)
            {
                long lId = Convert.ToInt64(row["I"]);
                if (!GloValue.Pumps.ContainsKey(lId)) continue;
                PumpParam pump = GloValue.Pumps[lId];
                double dbPrice = Dbl(row["Price"]);
                // Exact comparison of two values both read through Dbl; e.g. database 21000
                // against a stored 20500 logs an event, stores 21000 and marks the push.
                if (dbPrice != pump.Price)
                {
                    EventTextLog.WriteToEventlog("Nhan gia moi ", lId + ": " + pump.Price + " -> " + dbPrice, GloValue.CodeStatus.intAgas3003ReceivePriceManual, "", "", true);
                    pump.Price = dbPrice;
                    pump.bSetPrice = true;
                }
                else if (pump.CommStatus == 2 && pump.PumpStatus == 0 && pump.SalePrice != dbPrice)
                {
                    // Price unchanged but the communicating, idle pump shows another SalePrice,
                    // e.g. 20500 against 21000: marked without an event, and again on each later
                    // call while they differ.
                    pump.bSetPrice = true;
                }
            }
        }

        public static void ReadTankConfig()
        {
            DataTable dt = Read("MD", "SELECT I, N, Address, HighHighLevel, HighLevel, LowLevel, LowLowLevel FROM Tank", "ReadTankConfig");
            // Both tables are read before the null check; when only the Barem query fails, the
            // tanks are still updated and keep their previous Barem arrays.
            DataTable dtBarem = Read("MD", "SELECT TankId, High, Volume FROM Barem ORDER BY TankId, High", "ReadTankConfig.Barem");
            if (dt == null || GloValue.Station.TankId == null) return;
            foreach (DataRow row in dt.Rows)
            {
                long lId = Convert.ToInt64(row["I"]);
                if (!GloValue.Station.TankId.Contains(lId)) continue;
                TankParam tank = Entry(GloValue.Tanks, lId);
                tank.TankName = Convert.ToString(row["N"]);
                tank.TankAddress = (int)Dbl(row["Address"]);
                tank.HighHighLevel = Dbl(row["HighHighLevel"]);
                tank.HighLevel = Dbl(row["HighLevel"]);
                tank.LowLevel = Dbl(row["LowLevel"]);
                tank.LowLowLevel = Dbl(row["LowLowLevel"]);
                if (dtBarem != null)
                {
                    // Each tank filters all Barem rows by its id and sorts them numerically by
                    // High, so the two arrays below stay index-aligned.
                    DataRow[] rows = dtBarem.Rows.Cast<DataRow>().Where(r => (long)Dbl(r["TankId"]) == lId).OrderBy(r => Dbl(r["High"])).ToArray();
                    tank.BaremHigh = rows.Select(r => Dbl(r["High"])).ToArray();
                    tank.BaremVolume = rows.Select(r => Dbl(r["Volume"])).ToArray();
                }
            }
        }

        public static void ReadPosConfig()
        {
            if (GloValue.Station.strPosId == null) return;
            foreach (string strId in GloValue.Station.strPosId)
            {
                // Only adds missing ids; ids dropped from ListPosId stay in GloValue.Poss.
                if (!GloValue.Poss.ContainsKey(strId)) GloValue.Poss[strId] = new PosParam();
            }
        }

        /// <summary>The event codes that go out by mail (Sysparams EmailCode, ';'-separated).</summary>
        public static void ReadEmailCode()
        {
            Dictionary<string, string> dic = ReadSysparams();
            // Reads the whole Sysparams table for one value; a failed read keeps the old codes, a
            // missing name sets "".
            if (dic != null) GloValue.Station.strEmailCode = Str(dic, "EmailCode");
        }

        /// <summary>1 = a change is pending, 2 = handled, -1 = the database cannot be read.</summary>
        public static int ReadFlagHaveChangeParameter()
        {
            DataTable dt = Read("MD", "SELECT SysValue FROM Sysparams WHERE C = @p0", "ReadFlagHaveChangeParameter", strFlagChange);
            // A missing row and a non-integer value also give -1, so -1 does not always mean a
            // database failure.
            if (dt == null || dt.Rows.Count == 0) return -1;
            int intFlag;
            return int.TryParse(Convert.ToString(dt.Rows[0][0]).Trim(), out intFlag) ? intFlag : -1;
        }

        public static void UpdateFlagHaveChangeParameter(int intFlag)
        {
            string strErr = "";
            // Only a negative count from ExecuteNonQuery is logged as a failure; updating zero
            // rows passes silently.
            if (DbSqlCls.ExecuteNonQuery("MD", "UPDATE Sysparams SET SysValue = @p0 WHERE C = @p1", ref strErr, intFlag.ToString(), strFlagChange) < 0)
                errorTextLog.WriteToErrorLog("MdlUltities.UpdateFlagHaveChangeParameter", strErr, "", "");
        }

        /// <summary>Writes one Sysparams row, inserting it when it is missing.</summary>
        public static void UpdateSysParamOld(int intI, string strC, string strSysValue, int intParamClass)
        {
            string strErr = "";
            // Update first; only when it changed no row is the row inserted with intI and
            // intParamClass, which the update does not use; e.g. a new name C gives 0 rows, then
            // one insert.
            int intRows = DbSqlCls.ExecuteNonQuery("MD", "UPDATE Sysparams SET SysValue = @p0 WHERE C = @p1", ref strErr, strSysValue, strC);
            if (intRows == 0)
                intRows = DbSqlCls.ExecuteNonQuery("MD", "INSERT INTO Sysparams(I, C, SysValue, ParamClass) VALUES(@p0, @p1, @p2, @p3)", ref strErr, intI, strC, strSysValue, intParamClass);
            // A negative count from either statement is logged with the last error text.
            if (intRows < 0) errorTextLog.WriteToErrorLog("MdlUltities.UpdateSysParamOld", strErr, "", "");
        }

        /// <summary>WsCloseDate = close of the last work shift opened at or before lAydate (CHXD WorkShift).</summary>
        public static void ReadWorkShift(long lAydate)
        {
            // Called every second while no shift is open: a database outage is logged by the start retry, not here.
            string strErr = "";
            DataTable dt = DbSqlCls.ExecuteReader("CHXD", "SELECT TOP 1 CloseDate FROM WorkShift WHERE OpenDate <= @p0 ORDER BY OpenDate DESC", ref strErr, lAydate);
            // The latest shift opened at or before lAydate wins; no row leaves WsCloseDate
            // unchanged, and a NULL CloseDate sets it to 0.
            if (dt != null && dt.Rows.Count > 0) GloValue.Station.WsCloseDate = (long)Dbl(dt.Rows[0][0]);
        }
    }

    public static class PumpUltities
    {
        /// <summary>The pump's last totals in CHXD TotalLog (0 when none).</summary>
        public static void GetValueTotallog(long lPumpId, ref double dbTotalVolume, ref double dbTotalAmount)
        {
            string strErr = "";
            // Latest row by AYDate; without a row, or when the query fails, both ref values keep
            // what the caller passed in.
            DataTable dt = DbSqlCls.ExecuteReader("CHXD", "SELECT TOP 1 TotalVolume, TotalAmount FROM TotalLog WHERE PumpId = @p0 ORDER BY AYDate DESC", ref strErr, lPumpId);
            if (dt != null && dt.Rows.Count > 0)
            {
                dbTotalVolume = Convert.ToDouble(dt.Rows[0][0]);
                dbTotalAmount = Convert.ToDouble(dt.Rows[0][1]);
            }
        }
    }
}
