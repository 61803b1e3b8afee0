/*
 * Builds the SCADA pages from one "37^^" socket request that returns '|'-separated fields: tank
 * count, pump count, then the pump fields and, in a full reply, the pump and tank lists. Index
 * derives the pump list, the tank list, the raw pump/tank field list and the distinct values
 * paired with pumps, and puts them in ViewData for the view. ScadaTank derives only the tank list.
 * A reply with fewer than two fields is treated as error text in ViewData["strError"], and the
 * lists stay empty.
 */
using Galdevio_Sck;
using DorveLia.Models;
using DorveLia.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace DorveLia.Controllers
{
    public class ScadaController : BaseController
    {
        
        // GET: Scada
        public ActionResult Index()
        {

         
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
            // No payload follows the prefix; the reply layout alone drives the parsing below.
            string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "37^^", galdevio_key, wait, read, false, out msgErr);
            string strListPump = "";
            string strListTank = "";
            string strListPumpTankId = "";
            string strListForPumpTankId = "";
            string isErr = "";
            string rcv = GaldevioSck.ProcessDataRcv(rs, out isErr);
            // Field 0 is the tank count, field 1 the pump count, then pump fields follow in pairs.
            string[] arrListPumpAndTank = GaldevioSck.strSplit(rcv, new[] { "|" });
            if (arrListPumpAndTank.Length > 1)
            {
                int getCount = arrListPumpAndTank.Length;
                string strTankCount = arrListPumpAndTank[0];
                string strPumpCount = arrListPumpAndTank[1];
                int iPumpCount = 0;
                int.TryParse(strPumpCount, out iPumpCount);
                int iTankCount = 0;
                int.TryParse(strTankCount, out iTankCount);
                // A full reply has 2 count fields, 2 fields per pump and 2 trailing lists: 3 pumps
                // give 2 + 6 + 2 = 10 fields.
                int iTotalGetParam = (iPumpCount * 2) + 4;
                if (getCount >= iTotalGetParam)
                {
                    // The last two fields are the ';'-separated pump and tank lists.
                    strListPump = arrListPumpAndTank[getCount - 2];
                    strListTank = arrListPumpAndTank[getCount - 1];
                    string strArrListPump = "";
                    string strArrListTank = "";
                    List<string> lstTank = new List<string>();
                    // Example reply 2|3|4|1|5|1|6|2|4;5;6|1;2 has 10 fields, so fields 0 to 7 are
                    // joined into 2|3|4|1|5|1|6|2 for strListPumpTankId.
                    for (int count = 0; count < iTotalGetParam - 2; count++)
                    {
                        string getItem = arrListPumpAndTank[count];
                        strArrListPump += getItem + "|";
                        // This keeps only odd positions from 3 on, the value after each pump id;
                        // duplicates are dropped, so 1, 1, 2 gives 1|2.
                        if ((count >= 2) && (count % 2 == 1))
                        {
                            if (!lstTank.Contains(getItem))
                            {
                                lstTank.Add(getItem);
                                strArrListTank += getItem + "|";
                            }
                        }
                    }
                    strListForPumpTankId = strArrListTank.TrimEnd('|');
                    strListPumpTankId = strArrListPump.TrimEnd('|');

                }
                else
                {
                    // A short reply has no trailing lists, so the whole raw reply becomes
                    // strListPumpTankId, strListForPumpTankId stays empty, and both lists are
                    // rebuilt.
                    strListPumpTankId = rcv;
                    string strStringPumpId = "";
                    // Even positions from 2 on are taken as pump ids: reply 2|2|4|1|5|1 gives 4;5.
                    for (int count = 2; count < getCount; count++)
                    {
                        if (count % 2 == 0)
                        {
                            string getItem = arrListPumpAndTank[count];
                            strStringPumpId += getItem + ";";
                        }
                    }
                    strListPump = strStringPumpId.TrimEnd(';');
                    string strStringTankId = "";
                    // With no tank list sent, tanks are numbered 1 to the tank count, e.g. a count
                    // of 2 gives 1;2; a count of 0 leaves it empty.
                    for (int count = 0; count < iTankCount; count++)
                    {
                        int i = count + 1;
                        strStringTankId += i.ToString() + ";";
                    }
                    strListTank = strStringTankId.TrimEnd(';');
                }
                ViewData["strError"] = "";
            }
            else
            {
                // Here the reply is shown as the error, and every list below stays empty.
                ViewData["strError"] = rcv;
            }

            ViewData["strListPumpTank"] = strListPumpTankId;
            ViewData["strListTankForPump"] = strListForPumpTankId;
            // The view receives '|'-separated lists, e.g. 4;5;6 becomes 4|5|6.
            ViewData["strListPump"] = strListPump.Replace(';', '|');
            ViewData["strListTank"] = strListTank.Replace(';', '|');


            return View();
        }




        /// <summary>
        /// Sends the same request as Index, but keeps only the tank list.
        /// </summary>
        public ActionResult ScadaTank()
        {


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
            string rs = GaldevioSck.SendMessage(CMD.ExecuteReader, galdevio_ip, port, "37^^", galdevio_key, wait, read, false, out msgErr);
            string strListTank = "";
            
            string isErr = "";
            string rcv = GaldevioSck.ProcessDataRcv(rs, out isErr);
            string[] arrListPumpAndTank = GaldevioSck.strSplit(rcv, new[] { "|" });
            if (arrListPumpAndTank.Length > 1)
            {
                int getCount = arrListPumpAndTank.Length;
                string strTankCount = arrListPumpAndTank[0];
                string strPumpCount = arrListPumpAndTank[1];
                int iPumpCount = 0;
                int.TryParse(strPumpCount, out iPumpCount);
                int iTankCount = 0;
                int.TryParse(strTankCount, out iTankCount);
                int iTotalGetParam = (iPumpCount * 2) + 4;
                // The full-reply test uses the same size rule as Index: pump count times 2, plus
                // 4.
                if (getCount >= iTotalGetParam)
                {
                    // In a full reply, the tank list is the last field.
                    strListTank = arrListPumpAndTank[getCount - 1];
                  
                }
                else
                {
                    
                    string strStringTankId = "";
                    // Otherwise tanks are numbered 1 to the tank count, e.g. 3 gives 1;2;3.
                    for (int count = 0; count < iTankCount; count++)
                    {
                        int i = count + 1;
                        strStringTankId += i.ToString() + ";";
                    }
                    strListTank = strStringTankId.TrimEnd(';');
                }
                ViewData["strError"] = "";
            }
            else
            {
                ViewData["strError"] = rcv;
            }
    
            ViewData["strListTank"] = strListTank.Replace(';', '|');
            
            return View();
        }

    }
}
