/*
 * Serves two MVC tool pages. Each has a GET action that shows a form and a POST action that builds
 * a SQL query from the posted dates and id. The POST action sends that query through GaldevioSck
 * to a remote query service, whose address, key and timeouts come from app settings, and puts
 * values from the returned JSON rows on ViewBag. The sale-log check sets the summed unit-log
 * volume for one pump beside the change between its first and last totaliser readings. The
 * temperature tool averages a tank's positive temperature readings. Both POST actions render a
 * partial view and put any error text in ViewData["idError"].
 */
using DorveLia.Models;
using DorveLia.Services;
using Galdevio_Sck;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.Configuration;

namespace DorveLia.Controllers
{
    public class ToolsController : BaseController
    {
        /// <summary>
        /// strDatabaseName and strSchemaCHXD fill the first and third pipe-separated fields of each
        /// request built below.
        /// </summary>
        const string strDatabaseName = "GasStation";
        const string strSchemaMD = "MD";
        const string strSchemaCHXD = "CHXD";

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult CheckSaleLog()
        {
            return View();
        }

        [HttpPost]
        public ActionResult CheckSaleLog(ReportModel reportModel)
        {
            // The result table is cleared before the lookup, because results reach the view
            // through ViewBag rather than the model.
            reportModel.dataTable = null;
            CheckSaleLogModel checkSaleLogModel = new CheckSaleLogModel();
            // With either date missing, nothing is sent and the partial view renders with no
            // idError set.
            if (reportModel.EndDate != null && reportModel.StartDate != null)
            {
                string qry = "";
                // If PumpId is not positive, qry stays empty and the request below still goes out
                // with an empty query field.
                if (reportModel != null && reportModel.PumpId > 0)
                {
                    long pumpId = reportModel.PumpId;
                    // Both bounds go through Function.getAydate so they can be compared with the
                    // integer AYDate columns.
                    long dateStart = Function.getAydate(reportModel.StartDate);
                    long dateStop = Function.getAydate(reportModel.EndDate);

                    // The batch finds the earliest and latest AYDate in range for the pump. It
                    // then returns three one-column rows: the Unitlog volume summed between those
                    // two stamps, followed by the Totallog TotalVolume at each stamp.
                    qry = String.Format("DECLARE @maxAyDate bigint SELECT @maxAyDate=MAX(AYDate) FROM Totallog where pumpid ='{0}' and AYDate between '{1}' and '{2}' ", pumpId, dateStart, dateStop)
                    + String.Format("DECLARE @minAyDate bigint SELECT @minAyDate=MIN(AYDate) FROM Totallog where pumpid ='{0}' and AYDate between '{1}' and '{2}' ", pumpId, dateStart, dateStop)

                    + $"select SUM(Volume) as valuedata from Unitlog where pumpid = '{pumpId}' and AYDate between @minAyDate and @maxAyDate union all "
                    + $"select top 1 TotalVolume as valuedata  from Totallog where pumpid = '{pumpId}' and aydate = @minAyDate union all "
                    + $"select top 1 TotalVolume as valuedata  from Totallog where pumpid ='{pumpId}' and aydate =@maxAyDate";
                }

                // The payload is database|query|schema, and it is prefixed with the GetQuery code
                // and ^^ when sent.
                string strm = $"{strDatabaseName}|{qry}|{strSchemaCHXD}";

                string ip = ConfigurationManager.AppSettings["GaldevioIp"];
                string port = ConfigurationManager.AppSettings["GaldevioPort"];
                string authKey = ConfigurationManager.AppSettings["AuthKey"];
                string waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
                string readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];

                // A missing or non-numeric setting leaves the matching number at 0, since the
                // TryParse results are not checked.
                int portNum, waitSecs, readSecs;
                int.TryParse(port, out portNum);
                int.TryParse(waitSeconds, out waitSecs);
                int.TryParse(readSeconds, out readSecs);

                string msgSend = "";
                string msgRcv = GaldevioSck.SendMessage((int)EGroupCommand.Excute, ip, portNum, $"{(int)Galdevio_Plugin.Enum.EnumExcute.GetQuery}^^{strm}", authKey, waitSecs, readSecs, false, ref msgSend);
                string msgError = "";
                string msg = GaldevioSck.ProcessDataRcv(msgRcv, out msgError);
                // When ProcessDataRcv reports -999 as the error code, msg is shown directly as the
                // error text instead of being parsed as JSON.
                if (msgError == "-999")
                {
                    ViewData["idError"] = msg;
                }
                else
                {

                    // Otherwise msg is parsed as a JSON array of row objects, and JsonConvert
                    // turns it into a DataTable whose columns follow the property names.
                    JArray jArray = JArray.Parse(msg);
                    DataTable dt = JsonConvert.DeserializeObject<DataTable>(jArray.ToString());

                    if (dt.Rows.Count >= 3)
                    {
                        // The three selects come back as one column; UNION ALL keeps equal totals
                        // and yields the selects in turn: unit-log sum, start total, stop total.
                        string sum = dt.Rows[0]["valuedata"].ToString();
                        string start = dt.Rows[1]["valuedata"].ToString();
                        string stop = dt.Rows[2]["valuedata"].ToString();
                        double dSum;
                        // Any value that fails to parse becomes 0 through TryParse.
                        double.TryParse(sum, out dSum);
                        double dStop;
                        double.TryParse(stop, out dStop);
                        double dStart;
                        double.TryParse(start, out dStart);
                        // Example: a start of 1000.5 and a stop of 1250.75 give a SubTotal of
                        // 250.25, which the view shows beside SumUnitLog for comparison.
                        double dSub = Math.Round(dStop - dStart, 2);
                        checkSaleLogModel.SumUnitLog = dSum.ToString();
                        // TotalStart keeps the returned text as it came, while SumUnitLog and
                        // TotalStop are parsed doubles formatted again.
                        checkSaleLogModel.TotalStart = start.ToString();
                        checkSaleLogModel.TotalStop = dStop.ToString();
                        checkSaleLogModel.SubTotal = dSub.ToString();

                        ViewBag.SumUnitLog = checkSaleLogModel.SumUnitLog;
                        ViewBag.TotalStart = checkSaleLogModel.TotalStart;
                        ViewBag.TotalStop = checkSaleLogModel.TotalStop;
                        ViewBag.SubTotal = checkSaleLogModel.SubTotal;

                        ViewData["idError"] = "";
                    }
                    else
                    {
                        // Fewer than three rows means the batch did not return all three values.
                        ViewData["idError"] = "Value Null";
                        
                    }

                }

            }
            // The same partial view is returned on every path, including when the dates are
            // missing.
            return PartialView("CheckSaleLogPartialView");
        }

        public ActionResult CalAvgTemp()
        {
            return View();
        }
        [HttpPost]
        public ActionResult CalAvgTemp(TankLogModel tankLogModel)
        {
            tankLogModel.dataTable = null;
            if (tankLogModel.EndDate != null && tankLogModel.StartDate != null)
            {
                string qry = "";
                if (tankLogModel != null && tankLogModel.TankId > 0)
                {
                    long tankid = tankLogModel.TankId;
                    long dateStart = Function.getAydate(tankLogModel.StartDate);
                    long dateStop = Function.getAydate(tankLogModel.EndDate);

                    // Readings of zero or below are left out of the average. AVG over no matching
                    // rows gives NULL, so the result is a single row with a null AvgTemp.
                    qry = $"select AVG(Temperature) as AvgTemp from TankLog Where TankId = '{tankid}'  and Temperature > 0  and Aydate between '{dateStart}' and '{dateStop}'  ";

                }

                // The request format and settings handling are the same as in CheckSaleLog.
                string strm = $"{strDatabaseName}|{qry}|{strSchemaCHXD}";

                string ip = ConfigurationManager.AppSettings["GaldevioIp"];
                string port = ConfigurationManager.AppSettings["GaldevioPort"];
                string authKey = ConfigurationManager.AppSettings["AuthKey"];
                string waitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
                string readSeconds = ConfigurationManager.AppSettings["ReadSeconds"];

                int portNum, waitSecs, readSecs;
                int.TryParse(port, out portNum);
                int.TryParse(waitSeconds, out waitSecs);
                int.TryParse(readSeconds, out readSecs);

                string msgSend = "";
                string msgRcv = GaldevioSck.SendMessage((int)EGroupCommand.Excute, ip, portNum, $"{(int)Galdevio_Plugin.Enum.EnumExcute.GetQuery}^^{strm}", authKey, waitSecs, readSecs, false, ref msgSend);
                string msgError = "";
                string msg = GaldevioSck.ProcessDataRcv(msgRcv, out msgError);
                if (msgError == "-999")
                {
                    ViewData["idError"] = msg;
                }
                else
                {

                    JArray jArray = JArray.Parse(msg);
                    DataTable dt = JsonConvert.DeserializeObject<DataTable>(jArray.ToString());

                    // A row is expected even when nothing matches, since AVG without GROUP BY
                    // always yields one.
                    if (dt.Rows.Count >= 1)
                    {
                        string avgTemp = dt.Rows[0]["AvgTemp"].ToString();
                        // Only the literal text Null is handled here; any other non-numeric text
                        // reaches the catch below.
                        if (avgTemp != "Null")
                        {
                            try
                            {
                                // The average is rounded to three decimals, so 27.45678 becomes
                                // 27.457.
                                Decimal TempVal = Math.Round(Convert.ToDecimal(avgTemp), 3);

                                ViewBag.AvgTemp = TempVal;
                                ViewData["idError"] = "";
                            }
                            catch(Exception ex)
                            {
                                // The raw value and the exception message are shown together so
                                // the unreadable value can be seen.
                                ViewData["idError"] = "Value: " + avgTemp +" : "+ ex.Message;
                            }
                           
                        }
                        else
                        {
                            ViewData["idError"] = "Value-Null";
                        }

                    }
                    else
                    {
                        // The result came back with no rows at all.
                        ViewData["idError"] = "Value Null";
                    }

                }
            }
            return PartialView("CalAvgTempPartialView");
        }
    }
}
