/*
 * Answers requests on a TCP port. EotSck.Listen hands each connection to Session on its own
 * thread, Session caps how many sessions run at once with a shared counter, and EotSck.Serve reads
 * each EOT-ended request and writes back what Answer returns. Answer checks the request's shape
 * and the key loaded by LoadPara, then dispatches on the function code. Live data is built from
 * GloValue's in-memory tanks, pumps and station; database functions turn rows into JSON or run
 * statement batches. An exception in a handler becomes an error reply rather than ending the
 * session, and LoadPara must run before StartListen for requests to be checked against the
 * station's key.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agas_Common.Log;
using Agas_Common.Peripherals;
using Agas_Common.Shares;
using Agas_DbSqlLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agas_ApiInOutLib
{
    /// <summary>
    /// The gateway's web API (what 002's Galdevio_Sck client calls), on GloValue.Station.TcpIpPort.
    /// Request: group^^authKey^^function^^payload + EOT. Reply: status^^data + EOT, status "00" on success,
    /// else a GloValue.CodeStatus code (intErrAuthkey, intErrData) with the error text as data.
    /// Functions: 35 live tanks, 36 live pumps (payload id|id|...: one record per id followed by ",;"),
    /// 37 station map, 59 query (GasStation|sql|MD or CHXD -> JSON array, SQL NULL as "Null"),
    /// 60 batch (GasStation|idx#;stmt,;...|schema -> number run), 61 tank log (start|end|tankId),
    /// 62 calibration table (tankId).
    /// </summary>
    public class ApiInOutCls
    {
        /// <summary>
        /// Upper bound on sessions served at once; a connection past it is closed without any
        /// reply.
        /// </summary>
        public int InMaxSocket = 128;
        public int Port;
        /// <summary>
        /// Compared with the request's second field; it stays empty until LoadPara runs.
        /// </summary>
        string strAuthKey = "";
        /// <summary>
        /// Count of open sessions, shared by all session threads and changed only through
        /// Interlocked.
        /// </summary>
        int intSocketCount;
        /// <summary>
        /// Kept so a repeated StartListen does not try to open the port a second time.
        /// </summary>
        TcpListener listener;
        ErrorTextLog errorTextLog = new ErrorTextLog();

        public void LoadPara()
        {
            strAuthKey = GloValue.Station.strAuthKey ?? "";
        }

        public void StartListen()
        {
            if (listener == null)
                listener = EotSck.Listen(Port, "ApiInOutCls", Session);
        }

        void Session(Stream stream)
        {
            try
            {
                // The counter is raised even for a refused connection, and the finally always
                // lowers it, so it stays balanced. A refused session just returns, and the
                // listener then closes the client.
                if (Interlocked.Increment(ref intSocketCount) <= InMaxSocket)
                    EotSck.Serve(stream, Answer);
            }
            finally
            {
                Interlocked.Decrement(ref intSocketCount);
            }
        }

        string Answer(string strRequest)
        {
            // With a limit of 4, any further "^^" stays inside the payload: "G^^key^^59^^a^^b"
            // gives ["G","key","59","a^^b"].
            string[] arrReq = strRequest.Split(new[] { "^^" }, 4, StringSplitOptions.None);
            if (arrReq.Length < 3)
                return GloValue.CodeStatus.intErrData + "^^Du lieu khong hop le";
            // Only the key is checked; the group in the first field is not used.
            if (arrReq[1] != strAuthKey)
                return GloValue.CodeStatus.intErrAuthkey + "^^Sai AuthKey";
            string strPayload = arrReq.Length > 3 ? arrReq[3] : "";
            try
            {
                switch (arrReq[2])
                {
                    case "35": return "00^^" + LiveTank(strPayload);
                    case "36": return "00^^" + LivePump(strPayload);
                    case "37": return "00^^" + StationMap();
                    case "59": return "00^^" + Query(strPayload);
                    case "60": return "00^^" + Batch(strPayload);
                    case "61":
                        // The payload is start|end|tankId. A missing or non-numeric piece throws,
                        // and the catch below turns that into an error reply.
                        string[] arrLog = strPayload.Split('|');
                        // @p0 and @p1 bound AYDate, @p2 is the tank; the newest rows come first
                        // and at most 2000 are returned.
                        return "00^^" + Read("CHXD", "SELECT TOP 2000 * FROM TankLog WHERE TankId = @p2 AND AYDate BETWEEN @p0 AND @p1 ORDER BY AYDate DESC",
                            long.Parse(arrLog[0]), long.Parse(arrLog[1]), long.Parse(arrLog[2]));
                    case "62":
                        return "00^^" + Read("MD", "SELECT * FROM CalBarem WHERE TankId = @p0 ORDER BY High", long.Parse(strPayload));
                }
                return GloValue.CodeStatus.intErrData + "^^Khong ho tro chuc nang " + arrReq[2];
            }
            catch (Exception ex)
            {
                // Every handler failure, including bad numbers in the payload, is logged under its
                // function code and sent back as intErrData with the message.
                errorTextLog.WriteToErrorLog("ApiInOutCls.Answer " + arrReq[2], ex.Message, ex.Source, ex.InnerException?.ToString());
                return GloValue.CodeStatus.intErrData + "^^" + ex.Message;
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark whatever the machine's locale, so 12.5
        /// is always sent as "12.5".
        /// </summary>
        static string Num(double db)
        {
            return db.ToString(CultureInfo.InvariantCulture);
        }

        string LiveTank(string strPayload)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string strId in strPayload.Split('|'))
            {
                long lId;
                TankParam tank;
                if (long.TryParse(strId, out lId) && GloValue.Tanks.TryGetValue(lId, out tank))
                    sb.Append(string.Join("|", tank.TankName, Num(tank.TotalLevel), Num(tank.WaterLevel), Num(tank.TempEvg), Num(tank.TotalVolume),
                        Num(tank.WaterVolume), Num(tank.ProductVolume15), tank.strTankStatus, tank.strComStatus));
                // The separator is written even for an unknown or non-numeric id, so the client
                // can match records by position: "1|x" with tank 1 known gives "fields,;,;".
                sb.Append(",;");
            }
            return sb.ToString();
        }

        string LivePump(string strPayload)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string strId in strPayload.Split('|'))
            {
                long lId;
                PumpParam pump;
                if (long.TryParse(strId, out lId) && GloValue.Pumps.TryGetValue(lId, out pump))
                    sb.Append(string.Join("|", pump.PumpName, pump.PumpStatus, Num(pump.Volume), Num(pump.Amount), Num(pump.SalePrice),
                        pump.CommStatus, pump.CodeStatus));
                sb.Append(",;");
            }
            return sb.ToString();
        }

        // TotalTank|TotalPump|p1|t1|...|pN|tN|ListPumpId|ListTankId
        string StationMap()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GloValue.Station.TotalTank).Append('|').Append(GloValue.Station.TotalPump);
            // PumpId must hold at least TotalPump entries; otherwise the index throws and Answer
            // returns an error.
            for (int i = 0; i < GloValue.Station.TotalPump; i++)
            {
                long lId = GloValue.Station.PumpId[i];
                PumpParam pump;
                // A pump id missing from GloValue.Pumps is reported on tank 0. With pumps 5 and 6
                // on tanks 1 and 2, the output is "T|2|5|1|6|2|pumps|tanks".
                sb.Append('|').Append(lId).Append('|').Append(GloValue.Pumps.TryGetValue(lId, out pump) ? pump.TankId : 0);
            }
            return sb.Append('|').Append(GloValue.Station.strListPumpId).Append('|').Append(GloValue.Station.strListTankId).ToString();
        }

        // GasStation|sql|schema, split at the first and the last '|' (the SQL may hold '|').
        static void SplitCommand(string strPayload, out string strSql, out string strSchema)
        {
            // "GasStation|SELECT a|b FROM t|MD" gives the SQL "SELECT a|b FROM t" and the schema
            // "MD"; the first field is ignored.
            int iFirst = strPayload.IndexOf('|'), iLast = strPayload.LastIndexOf('|');
            // Fewer than two '|' means there is no SQL part, so the request is rejected.
            if (iFirst < 0 || iLast <= iFirst)
                throw new ArgumentException("Du lieu khong hop le");
            strSql = strPayload.Substring(iFirst + 1, iLast - iFirst - 1);
            strSchema = strPayload.Substring(iLast + 1);
        }

        string Query(string strPayload)
        {
            string strSql, strSchema;
            SplitCommand(strPayload, out strSql, out strSchema);
            return Read(strSchema, strSql);
        }

        // The rows as a JSON array of objects (column -> value, SQL NULL as "Null").
        static string Read(string strSchema, string strSql, params object[] para)
        {
            string strErr = "";
            // A null table means failure, and strErr then carries the reason.
            DataTable dt = DbSqlCls.ExecuteReader(strSchema, strSql, ref strErr, para);
            if (dt == null)
                throw new Exception(strErr);
            JArray jArray = new JArray();
            foreach (DataRow row in dt.Rows)
            {
                JObject jRow = new JObject();
                foreach (DataColumn col in dt.Columns)
                    jRow[col.ColumnName] = row.IsNull(col) ? new JValue("Null") : JToken.FromObject(row[col]);
                jArray.Add(jRow);
            }
            // Compact output keeps the whole array on one line ahead of the EOT.
            return jArray.ToString(Formatting.None);
        }

        // Items "index#;statement" separated by ",;", run in one transaction; answers how many ran.
        string Batch(string strPayload)
        {
            string strItems, strSchema;
            SplitCommand(strPayload, out strItems, out strSchema);
            // "1#;INSERT …,;2#;UPDATE …,;" splits into two statements, and the "n#;" prefix is cut
            // from each; the empty piece after the last ",;" is dropped.
            string[] arrSql = strItems.Split(new[] { ",;" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Substring(s.IndexOf("#;", StringComparison.Ordinal) + 2)).ToArray();
            string strErr = "";
            // A negative count signals that the transaction failed, with strErr holding the
            // reason.
            int intCount = DbSqlCls.ExecuteNonQueryTrans(strSchema, arrSql, ref strErr);
            if (intCount < 0)
                throw new Exception(strErr);
            return intCount.ToString();
        }
    }
}
