/*
 * Serves live tank values as JSON. GetData sends a '|'-separated tank id list to the Galdevio
 * socket after the "35^^" prefix and breaks the reply into ",;" segments. It pairs each non-empty
 * segment with the tank id at the same position and builds each MLiveDataTank with
 * Function.ParseLiveDataTankStr.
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

namespace DorveLia.Controllers
{
    public class LiveDataTankController : BaseController
    {
        public LiveDataTankModel liveDataTankModel = new LiveDataTankModel();
        
        public JsonResult GetData(string strListTank)
        {
            // Input is '|'-separated, e.g. 2|4, and index k here supplies the id for reply segment
            // k.
            string[] strArrListTank = strListTank.Split(new[] { '|' });
            liveDataTankModel = new LiveDataTankModel();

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
            // The tank id list is passed unchanged after the prefix.
            string rs = GaldevioSck.SendMessage(CMD.ReadLiveTank, galdevio_ip, port, "35^^" + strListTank, galdevio_key, wait, read, true, out msgErr);

            string isErr = "";
            string getDataProcess = GaldevioSck.ProcessDataRcv(rs, out isErr);
            /*--------------------PARSER-------------*/
            string[] arrGetDataCmd = GaldevioSck.strSplit(getDataProcess, new[] { ",;" });
            List<MLiveDataTank> liveDataTankList = new List<MLiveDataTank>();

            // Fewer than two segments, as with error text or a reply without the separator,
            // returns an empty list.
            if (arrGetDataCmd.Length > 1)
            {
                for (int count = 0; count < arrGetDataCmd.Length; count++)
                {
                    // Empty segments are skipped, but count still advances, so positions stay
                    // matched to the ids: with ids 2|4 and segments X, "", Y, only (2,X) is built,
                    // and Y is paired with whatever sits at position 2.
                    if (arrGetDataCmd[count] != "")
                    {
                        long lTankId = 0;
                        // A non-numeric id parses to 0.
                        long.TryParse(strArrListTank[count], out lTankId);
                        MLiveDataTank mpLiveDataTank = Function.ParseLiveDataTankStr(lTankId, arrGetDataCmd[count]);
                        liveDataTankList.Add(mpLiveDataTank);
                    }
                }
            }
            //--------------------PARSER-------------
            liveDataTankModel.LiveDataTankList = liveDataTankList;
            return Json(liveDataTankModel.LiveDataTankList);
        }



    }
}
