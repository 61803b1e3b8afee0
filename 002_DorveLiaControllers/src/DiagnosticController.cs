/*
 * Serves the diagnostic event log: GET shows the search page, and POST builds a date-ranged
 * EventLog query. The POST sends the query after a "59^^" prefix as database|SQL|CHXD through
 * GaldevioSck.SendMessage and renders up to 2000 rows in EventLogPartialView. A SendMessage error
 * text, or a "-999" flag from ProcessDataRcv, ends up in ViewData["idError"] and leaves the table
 * null.
 */
using Galdevio_Sck;
using DorveLia.Models;
using DorveLia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace DorveLia.Controllers
{
    public class DiagnosticController : BaseController
    {
        
         string strDatabaseName= "GasStation";
        string strSchemaMD = "MD";
        string strSchemaCHXD = "CHXD";

        [HttpGet]
        public ActionResult EventLog()
        {
            return View();
        }

        /// <summary>
        /// Doubles each single quote so date text can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return System.Convert.ToString(value).Replace("'", "''");
        }

        [HttpPost]
        public ActionResult EventLog(DianogsticModel dianogsticModel)
        {
            // Reset first, so a missing date or a failed request yields an empty table.
            dianogsticModel.dataTable = null;
            if (dianogsticModel.EndDate != null && dianogsticModel.StartDate != null)
            {
                string strEventLogSql = "";
                // An EventCode above 0 filters by EventCodeID; 0 or less returns every event code
                // in the range.
                if (dianogsticModel.EventCode > 0)
                {
                    // The date bounds are inclusive under BETWEEN, and rows come back in
                    // descending order of column i, capped at 2000.
                    strEventLogSql = "Select top 2000 * from EventLog where EventCodeID = " + dianogsticModel.EventCode + " and aydate between '" + EscapeSqlLiteral(Function.getAydate(dianogsticModel.StartDate)) + "' and '" + EscapeSqlLiteral(Function.getAydate(dianogsticModel.EndDate)) + "' order by i desc";
                }
                else
                { 
                    strEventLogSql = "Select top 2000 * from EventLog where  aydate between '" + EscapeSqlLiteral(Function.getAydate(dianogsticModel.StartDate)) + "' and '" + EscapeSqlLiteral(Function.getAydate(dianogsticModel.EndDate)) + "' order by i desc";
                }

                // Fields are joined with '|', so the request reads database|SQL|schema.
                string strSchemaNameTableName = strDatabaseName + "|" + strEventLogSql + "|" + strSchemaCHXD;
                string galdevio_ip = ConfigurationManager.AppSettings["GaldevioIp"];
                string galdevio_port = ConfigurationManager.AppSettings["GaldevioPort"];
                string galdevio_key = ConfigurationManager.AppSettings["AuthKey"];
                string galdevio_waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
                string galdevio_readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];
                int port;
                // A missing or non-numeric setting leaves 0 after int.TryParse.
                int.TryParse(galdevio_port, out port);
                int wait;
                int.TryParse(galdevio_waitSeconds, out wait);
                int read;
                int.TryParse(galdevio_readSeconds, out read);
                string msgErr = "";
                string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "59^^" + strSchemaNameTableName, galdevio_key, wait, read, false, out msgErr);
                // The reply is parsed only when SendMessage reported no error text.
                if (msgErr == "") {
                    string isErr = "";
                    string getData = GaldevioSck.ProcessDataRcv(rs, out isErr);
                    if (isErr != "-999")
                    {
                        JArray JDataArray = JArray.Parse(getData);
                        // Json.NET takes the DataTable columns from the properties of the JSON
                        // rows.
                        dianogsticModel.dataTable = JsonConvert.DeserializeObject<DataTable>(JDataArray.ToString());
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
            return PartialView("EventLogPartialView", dianogsticModel);
        }
    }
}
