/*
 * Serves the data-log pages. Small GET actions return the configured pump and tank id lists, or
 * their id/name rows. POST actions run a date-ranged query on the total, unit or tank logs and
 * render up to 2000 rows in a partial view. Each SQL-backed action reads the socket settings from
 * appSettings and joins database, SQL text and schema with '|'. It sends that after a "59^^"
 * prefix through GaldevioSck.SendMessage and passes the reply to ProcessDataRcv. When
 * ProcessDataRcv flags "-999", the returned text becomes ViewData["idError"]; otherwise it is
 * parsed as a JSON array, except TankLog, which reads through FnCmd.FnReadTankLog.
 */
using Galdevio_Sck;
using DorveLia.Models;
using DorveLia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace DorveLia.Controllers
{
    public class DataLogController : BaseController
    {
        
        ReportModel reportModel = new ReportModel();
         /// <summary>
         /// Database and schema names put into each request: MD for the Sysparams, pump and tank
         /// lookups, CHXD for the log tables.
         /// </summary>
         string strDatabaseName = "GasStation";
         string strSchemaMD = "MD";
         string strSchemaCHXD = "CHXD";

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; Convert.ToString first turns a date or number object into its text.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        [HttpGet]
        public string GetListPump()
        {
            // Stays empty when the reply is flagged as an error, so the caller then gets an empty
            // string instead of a list.
            string strListObjOut = "";
            // Metadata
            string strSchemaTableToServerSql = "SELECT SysValue FROM Sysparams where c = 'ListPumpId'";
            // Request body is database|SQL|schema; the SQL selects the Sysparams row whose c
            // column is ListPumpId.
            string strSchemaNameTableName = strDatabaseName + "|" + strSchemaTableToServerSql + "|" + strSchemaMD;
            string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
            string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
            string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
            string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
            // int.TryParse leaves 0 in port, wait and read when a setting is missing or not
            // numeric, and those values go straight to SendMessage.
            int port;
            int.TryParse(galdevio_port, out port);
            int wait;
            int.TryParse(galdevio_waitSeconds, out wait);
            int read;
            int.TryParse(galdevio_readSeconds, out read);
            string msgErr = "";
            // The branch below rests only on the flag from ProcessDataRcv; the id-list reads pass
            // false where the name lookups pass true.
            string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, false, out msgErr);
            string isErr = "";
            string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
            // On "-999", getData holds error text rather than JSON, so it is stored as the error
            // and nothing is parsed.
            if (isErr != "-999")
            {
                JArray jArrayResult = JArray.Parse(getData);
                string strListPump = "";
                // Each property value overwrites strListPump, so the result is the last property
                // of the last row; with one matching row and the single SysValue column, that is
                // the stored list.
                foreach (JObject jArrayItem in jArrayResult.Children<JObject>())
                {
                    foreach (JProperty jArrayProperty in jArrayItem.Properties())
                    {
                        strListPump = jArrayProperty.Value.ToString();
                    }

                }
                // Stored ids are ';'-separated and the client gets them '|'-separated, e.g. 1;2;4
                // becomes 1|2|4.
                strListObjOut = strListPump.Replace(';', '|');
                ViewData["idError"] = "";

            }
            else
            {
                ViewData["idError"] = getData;
            }
          
            return strListObjOut;
        }
        /// <summary>
        /// Same flow as GetListPump, reading the ListTankId row instead; the last property value
        /// wins in the same way.
        /// </summary>
        [HttpGet]
        public string GetListTank()
        {
            string strListObjOut = "";
            // Metadata
            string strSchemaTableToServerSql = "SELECT SysValue FROM Sysparams where c = 'ListTankId'";
            string strSchemaNameTableName = strDatabaseName + "|" + strSchemaTableToServerSql + "|" + strSchemaMD;
            string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
            string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
            string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
            string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
            int port;
            int.TryParse(galdevio_port, out port);
            int wait;
            int.TryParse(galdevio_waitSeconds, out wait);
            int read;
            int.TryParse(galdevio_readSeconds, out read);
            string msgErr = "";
            string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, false, out msgErr);
            string isErr = "";
            string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
            if (isErr != "-999")
            {
                JArray jArrayResult = JArray.Parse(getData);
                string strListTank = "";
                foreach (JObject jArrayItem in jArrayResult.Children<JObject>())
                {
                    foreach (JProperty jArrayProperty in jArrayItem.Properties())
                    {
                        strListTank = jArrayProperty.Value.ToString();
                    }

                }
                // Converts the ';' separators to '|', e.g. 3;5 becomes 3|5.
                strListObjOut = strListTank.Replace(';', '|');
                ViewData["idError"] = "";

            }
            else
            {
                ViewData["idError"] = getData;
            }

            return strListObjOut;
        }

        [HttpGet]
        public string GetListTankName()
        {
            string strListObjOut = "";
            // Metadata
            string strSchemaTableToServerSql = "Declare @sqlListTank  nvarchar(500), @sql nvarchar(500)" +
            "set @sqlListTank = Replace((SELECT SysValue FROM Sysparams where c = 'ListTankId'), ';', ',')" +
            "set @sql = 'select I,N from tank where i in (' + @sqlListTank + ')'" +
            "Execute(@sql)";
            // The batch above turns the ';' list into a comma list and runs a dynamic IN query,
            // e.g. SysValue 1;3 gives select I,N from tank where i in (1,3).
            string strSchemaNameTableName = strDatabaseName + "|" + strSchemaTableToServerSql + "|" + strSchemaMD;
            string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
            string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
            string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
            string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
            int port;
            int.TryParse(galdevio_port, out port);
            int wait;
            int.TryParse(galdevio_waitSeconds, out wait);
            int read;
            int.TryParse(galdevio_readSeconds, out read);
            string msgErr = "";
            string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, true, out msgErr);
            string isErr = "";
            string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
            if (isErr != "-999")
            {


                // No parsing here: the JSON text goes back unchanged for the client to read.
                strListObjOut = getData;
                ViewData["idError"] = "";

            }
            else
            {
                ViewData["idError"] = getData;
            }

            return strListObjOut;
        }

        /// <summary>
        /// Mirror of GetListTankName for the pump table and the ListPumpId row.
        /// </summary>
        [HttpGet]
        public string GetListPumpName()
        {
            string strListObjOut = "";
            // Metadata
            string strSchemaTableToServerSql = "Declare @sqlListPump  nvarchar(500), @sql nvarchar(500)" +
            "set @sqlListPump = Replace((SELECT SysValue FROM Sysparams where c = 'ListPumpId'), ';', ',')" +
            "set @sql = 'select I,N from pump where i in (' + @sqlListPump + ')'" +
            "Execute(@sql)";
            string strSchemaNameTableName = strDatabaseName + "|" + strSchemaTableToServerSql + "|" + strSchemaMD;
            string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
            string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
            string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
            string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
            int port;
            int.TryParse(galdevio_port, out port);
            int wait;
            int.TryParse(galdevio_waitSeconds, out wait);
            int read;
            int.TryParse(galdevio_readSeconds, out read);
            string msgErr = "";
            string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, true, out msgErr);
            string isErr = "";
            string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
            if (isErr != "-999")
            {


                strListObjOut = getData;
                ViewData["idError"] = "";

            }
            else
            {
                ViewData["idError"] = getData;
            }

            return strListObjOut;
        }


        /// <summary>
        /// The GET only shows the search page; the POST overload renders the result rows.
        /// </summary>
        [HttpGet]
        public ActionResult TotalLog()
        {      
            return View();
        }

        [HttpPost]
        public ActionResult TotalLog(ReportModel reportModel)
        {

            // Cleared first, so the partial view gets no rows when a date is missing or the
            // request fails.
            reportModel.dataTable = null;
            
            // Both dates are required; if either is null, no query is sent and the partial renders
            // empty.
            if (reportModel.EndDate != null && reportModel.StartDate != null)
            {
                string strTotalLogSql = "";
                // A PumpId above 0 limits the log to that pump; 0 or a negative value means all
                // pumps.
                if (reportModel.PumpId > 0)
                {
                    // Both bounds go through getAydate and then EscapeSqlLiteral; BETWEEN makes
                    // them inclusive, and at most 2000 rows come back, newest aydate first.
                    strTotalLogSql = "Select top 2000 * from TotalLog where PumpId = " + reportModel.PumpId + " and aydate between '" + EscapeSqlLiteral(Function.getAydate(reportModel.StartDate)) + "' and '" + EscapeSqlLiteral(Function.getAydate(reportModel.EndDate)) +  "' order by aydate desc";
                }
                else
                {
                    strTotalLogSql = "Select top 2000 * from TotalLog where  aydate between '" + EscapeSqlLiteral(Function.getAydate(reportModel.StartDate)) + "' and '" + EscapeSqlLiteral(Function.getAydate(reportModel.EndDate)) + "' order by aydate desc";
                }

                string strSchemaNameTableName = strDatabaseName + "|" + strTotalLogSql + "|" + strSchemaCHXD;
                string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
                string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
                string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
                string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
                string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
                int port;
                int.TryParse(galdevio_port, out port);
                int wait;
                int.TryParse(galdevio_waitSeconds, out wait);
                int read;
                int.TryParse(galdevio_readSeconds, out read);
                string msgErr = "";
                string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, false, out msgErr);
                // A transport error text from SendMessage goes straight to idError, and the reply
                // is not parsed.
                if (msgErr == "")
                {
                    string isErr = "";
                    string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
                    if (isErr != "-999")
                    {
                        JArray JDataArray = JArray.Parse(getData);
                        // Json.NET builds the DataTable columns from the properties of the row
                        // objects.
                        reportModel.dataTable = JsonConvert.DeserializeObject<DataTable>(JDataArray.ToString());
                        ViewData["idError"] = "";

                    }
                    else
                    {
                        ViewData["idError"] = getData;
                    }
                }
                else
                {
                    ViewData["idError"] = msgErr;
                }

            }
            return PartialView("TotalLogPartialView", reportModel);
        }

        [HttpGet]
        public ActionResult UnitLog()
        {
         
            return View();
        }


        [HttpPost]
        public ActionResult UnitLog(ReportModel reportModel)
        {

            // Same steps as TotalLog, but over Unitlog; only the ProcessDataRcv flag decides
            // between rows and error text.
            reportModel.dataTable = null;
            if (reportModel.EndDate != null && reportModel.StartDate != null)
            {
                string strUnitLogSql = "";
                if ((reportModel != null) && (reportModel.PumpId > 0))
                {
                    // The pump-filtered query names the table with the chxd prefix, while the
                    // unfiltered one uses the bare name; both cap at 2000 rows, newest first.
                    strUnitLogSql = "Select top 2000 * from chxd.Unitlog where PumpId = " + reportModel.PumpId + " and aydate between '" + EscapeSqlLiteral(Function.getAydate(reportModel.StartDate)) + "' and  '" + EscapeSqlLiteral(Function.getAydate(reportModel.EndDate)) + "' order by aydate desc";
                }
                else
                {
                    strUnitLogSql = "Select top 2000 * from Unitlog where  aydate between '" + EscapeSqlLiteral(Function.getAydate(reportModel.StartDate)) + "' and '" + EscapeSqlLiteral(Function.getAydate(reportModel.EndDate))  + "' order by aydate desc";
                }
                string strSchemaNameTableName = strDatabaseName + "|" + strUnitLogSql + "|" + strSchemaCHXD;
                string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
                string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
                string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
                string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
                string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
                int port;
                int.TryParse(galdevio_port, out port);
                int wait;
                int.TryParse(galdevio_waitSeconds, out wait);
                int read;
                int.TryParse(galdevio_readSeconds, out read);
                string msgErr = "";
                string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, false, out msgErr);
                string isErr = "";
                string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
                if (isErr != "-999")
                {
                    JArray JDataArray = JArray.Parse(getData);
                    // Column types and names come from the JSON rows, as in TotalLog.
                    reportModel.dataTable = JsonConvert.DeserializeObject<DataTable>(JDataArray.ToString());
                    ViewData["idError"] = "";

                }
                else
                {
                    ViewData["idError"] = getData;
                }
            }

            return PartialView("UnitLogPartialView", reportModel);
        }

        [HttpGet]
        public ActionResult TankLog()
        {

            return View();
        }

        [HttpPost]
        public ActionResult TankLog(TankLogModel tankLogModel)
        {

            // Cleared so a missing date or a failed read shows an empty table.
            tankLogModel.dataTable = null;
            if (tankLogModel.EndDate != null && tankLogModel.StartDate != null)
            {
                string strStartDate = tankLogModel.StartDate;
                string strEndDate = tankLogModel.EndDate;
                long lTankId = tankLogModel.TankId;

               
                
                string msgErr = "";
                // Both dates pass through getAydate and ToString, and the tank id goes as text;
                // the reader returns JSON rows, or error text with "-999" in msgErr.
                string getData = FnCmd.FnReadTankLog(Function.getAydate(strStartDate).ToString(), Function.getAydate(strEndDate).ToString(), lTankId.ToString(), out msgErr);
               
                // Here "-999" arrives through msgErr, and getData then carries the error text.
                if (msgErr != "-999")
                {
                    JArray JDataArray = JArray.Parse(getData);
                    tankLogModel.dataTable = JsonConvert.DeserializeObject<DataTable>(JDataArray.ToString());
                    ViewData["idError"] = "";

                }
                else
                {
                    ViewData["idError"] = getData;
                }
            }
            return PartialView("TankLogPartialView", tankLogModel);
        }
    }
}
