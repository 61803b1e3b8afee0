/*
 * Feeds the live pump display. Index renders the view with five placeholder pump rows. GetData
 * asks the Galdevio socket for live values of a '|'-separated pump id list and returns the parsed
 * rows as JSON. The reply is broken into segments that line up with the requested ids by position,
 * and Function.ParseLiveDataPumpStr turns each segment plus its id into an MLiveDataPump.
 */
using Galdevio_Sck;
using DorveLia.Models;
using DorveLia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Services;

namespace DorveLia.Controllers
{
    public class LiveDataPumpController : BaseController
    {
        /// <summary>
        /// MVC builds a controller per request by default, so this model is not shared between
        /// requests; GetData replaces it anyway.
        /// </summary>
        public LiveDataPumpModel liveDataPumpModel = new LiveDataPumpModel();
        
        public ActionResult Index()
        {
            #region  Giả lập dữ liệu    
            liveDataPumpModel.LiveDataPumpList = new List<MLiveDataPump>();
            // Placeholder rows: row i gets Price and Amount of (i+1)*10000, so 10000 through
            // 50000, each with AlarmCode 1.
            for (int i = 0; i <5; i++)
            {
                liveDataPumpModel.LiveDataPumpList.Add(new MLiveDataPump()
                {
                    Price = (i+1)*10000,
                    AlarmCode = 1,
                    Amount = (i+1) * 10000.0,
                });
            }
            #endregion
            return View(liveDataPumpModel);
        }
        public JsonResult GetData(string strListPump)
        {
            // The incoming list is '|'-separated, e.g. 3|5|7, and its positions give the pump id
            // for each reply segment.
            string[] strArrListPump = strListPump.Split(new[] { '|' });
            liveDataPumpModel = new LiveDataPumpModel();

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
            string msgErr="";
            // The id list is sent unchanged after the "36^^" prefix.
            string rs = GaldevioSck.SendMessage(CMD.ReadLiveData, galdevio_ip, port, "36^^" + strListPump, galdevio_key, wait, read, true, out msgErr);
          
            string isErr = "";
            string getDataProcess = GaldevioSck.ProcessDataRcv(rs, out isErr);
            /*--------------------PARSER-------------*/
            string[] arrGetDataCmd = GaldevioSck.strSplit(getDataProcess, new[] { ",;"});
            List<MLiveDataPump> liveDataPumpList = new List<MLiveDataPump>();
           
            // A reply that yields one segment or none gives an empty list, so error text returns
            // [].
            if (arrGetDataCmd.Length > 1)
            {
                for (int count = 0; count < arrGetDataCmd.Length; count++)
                {
                    // Empty segments are skipped but still advance count, which keeps ids aligned;
                    // with ids 3|5 and segments A, B, "", the result is (3,A) and (5,B).
                    if (arrGetDataCmd[count] != "")
                    {
                        long lPumpId = 0;
                        // A non-numeric id leaves lPumpId at 0.
                        long.TryParse(strArrListPump[count], out lPumpId);
                        MLiveDataPump mpLiveDataPump = Function.ParseLiveDataPumpStr(lPumpId, arrGetDataCmd[count]);
                        liveDataPumpList.Add(mpLiveDataPump);
                    }
                }
            }
            //--------------------PARSER-------------
            liveDataPumpModel.LiveDataPumpList = liveDataPumpList;
            return Json(liveDataPumpModel.LiveDataPumpList);
        }

        



    }
}
