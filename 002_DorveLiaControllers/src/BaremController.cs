/*
 * Serves the tank calibration screens. Its actions read a tank's calibrated table, store
 * calibration settings, and rebuild the table from measured pump totalizer readings plus the
 * tank's Barem volumes. Database work goes through the GaldevioSck client as text commands of the
 * form "GasStation|sql|MD". Commands prefixed "59^^" are queries whose decoded reply is a JSON row
 * array, and "60^^" commands are batched writes. A decoded flag of "-999" means the reply text is
 * an error message. The POST CalBarem action runs VerifyCalbarem, which loads factors into
 * controller fields, fills per-slot exports and writes cumulative volumes, and then reads the rows
 * back and saves a CSV copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IO;
using System.Data;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galdevio_Sck;
using DorveLia.Models;

namespace DorveLia.Controllers
{
    /// <summary>
    /// Inherits the Authorize attribute from BaseController, so every action here needs an
    /// authenticated user.
    /// </summary>
    public class BaremController : BaseController
    {
        // GET: Barem 
        public ActionResult Index()
        {
            return View();
        }
       
        public ActionResult ViewBarem(TankBaremModel tankBaremModel)
        {
            // Cleared first so that a tankId of zero or less, or a failed read, renders the
            // partial view with no rows.
            tankBaremModel.dataTable = null;
            if (tankBaremModel.tankId > 0)
            {
                String exMsgReadCalBarem = "";
                String strRespondCalBarem = FnCmd.FnReadCalBarem(tankBaremModel.tankId.ToString(), ref exMsgReadCalBarem);
                // "-999" in the ref argument marks failure, and the returned string is then the
                // message to show, not JSON.
                if (exMsgReadCalBarem == "-999")
                    ViewData["idError"] = strRespondCalBarem;
                else
                {
                    // The reply must be a JSON array: JArray.Parse throws on anything else, and
                    // this action does not catch it.
                    JArray jsonArrayCalBarem = JArray.Parse(strRespondCalBarem);
                    tankBaremModel.dataTable = JsonConvert.DeserializeObject<DataTable>(jsonArrayCalBarem.ToString());
                    ViewData["idError"] = "";
                }

            }
            return PartialView("CalBaremPartialView", tankBaremModel);
        }


        /// <summary>
        /// Joined with the SQL text as "database|sql|schema" in every gateway command built in this
        /// class.
        /// </summary>
        private const String strDatabaseName = "GasStation";
        private const String strSchemaMD = "MD";
        private const String strSchemaCHXD = "CHXD";
        /// <summary>
        /// Holds the last result of CalculatePumpExport. It is reset before each computation, so it
        /// carries nothing between calls.
        /// </summary>
        private double dbCalculatePumpExport;

        /// <summary>
        /// Slot indices, where a slot is a height divided by 10. i_point_min and i_point_max bound
        /// the measured readings, and i_point_min_min and i_point_max_max bound the Barem rows.
        /// VerifyCalbarem resets all four at the start of each run.
        /// </summary>
        int i_point_min = 0;
        int i_point_max = 0;
        int i_point_min_min = 0;
        int i_point_max_max = 0;

        String[] DataArray1;
        String[] DataArray2;
        String[] DataArray3;
        String[] DataArray4;
      
        String strCalbarem;
        String strTotalFirtForVeryfy;
        String strTotalSecondForVerify;

        /// <summary>
        /// Per-nozzle factors keyed by nozzle id, filled from the KPumpFactor setting in
        /// VerifyCalbarem and read by CalculatePumpExport. Loads overwrite entries but never clear
        /// the map, and a stored 0 is replaced by 1 on first use.
        /// </summary>
        Dictionary<long, double> dbKpumpFactor = new Dictionary<long, double>();
        /// <summary>
        /// The first three are reset by VerifyCalbarem before its middle loop: the sum of measured
        /// slot exports, the export measured end to end, and their ratio. dbKfactorAllPump is set
        /// from Sysparams and defaults to 1.
        /// </summary>
        private double dbSumTotalPumpExport;
        private double dbCalTotalPumpExport;
        private double dbKVerify;
        private double dbKfactorAllPump;

        [HttpGet]
        public ActionResult CalBarem()
        {
            String radioCalBarem = "";
            String txtKPump = "";
            String txtKfactorAllPump = "";
            String txtCalBarem = "";

            TankBaremModel tankBaremModel = new TankBaremModel();
            return View();
        }
        [HttpPost]
        public ActionResult CalBarem(TankBaremModel tankBaremModel)
        {
            string exMsg = "";
            long id = tankBaremModel.tankId;

            // The CSV for each tank is overwritten on every successful calibration. Its folder
            // must already exist, since StreamWriter throws otherwise and this action does not
            // catch it.
            string strPath = @"C:\CHXDTCTY\CalBarem\CalbaremBe" + id.ToString() + ".csv";

            // Only calibration index 1 is rebuilt, so only CalHigh, CalVolume and PumpExport1 in
            // the rows read back below come from this run.
            if (!VerifyCalbarem(id.ToString(), 1, ref exMsg))
            {
                ViewData["idError"] = "Calibration failed " + exMsg;
                return PartialView("CalBaremPartialView", tankBaremModel);
            }

            string SqlStr = "";
            string DsCalbarem = "";

            // Rows at CalHigh 0 are left out, and rows come back in height order, which is also
            // the order of the CSV lines.
            SqlStr = "select TankId, CalHigh, calVolume, Pumpexport1, calvolume2, PumpExport2, calvolume3, PumpExport3 From CalBarem Where tankId= '" + id.ToString() + "' And CalHigh >0 order by CalHigh";
            DsCalbarem = FnCmd.FnCmd59(SqlStr, strSchemaMD, ref exMsg);
            if (exMsg == "-999")
                ViewData["idError"] = DsCalbarem;
            else
            {
                JArray jsonArrayBarem = JArray.Parse(DsCalbarem);
                tankBaremModel.dataTable = JsonConvert.DeserializeObject<DataTable>(jsonArrayBarem.ToString());
                // The CSV is written only after the read-back succeeds, so a failed read leaves
                // the previous file in place.
                ToCSV(tankBaremModel.dataTable, strPath);
                ViewData["idError"] = "";
            }
            return PartialView("CalBaremPartialView", tankBaremModel);
        }
        [HttpPost]
        public ActionResult SetKPump(TankBaremModel tankBaremModel)
        {
            string exMsg = "";
            string txtKPump = tankBaremModel.txtKPump;
            // The posted txtKPump value is stored under the key KfactorAllPump, which
            // VerifyCalbarem uses as the multiplier for every nozzle. An unparsable or zero value
            // there falls back to 1. The result and exMsg are ignored.
            UpdatedSysparam(42, "KfactorAllPump", txtKPump, "2", ref exMsg);
            // No model is passed, so the partial view renders without table data.
            return PartialView("CalBaremPartialView");
        }

        [HttpPost]
        public ActionResult SetPumpMeasure(TankBaremModel tankBaremModel)
        {
            string exMsg = "";
            string txtCalBarem = tankBaremModel.txtCalBarem;
            // The posted txtCalBarem text is stored as KPumpFactor, which VerifyCalbarem splits
            // into "nozzleId|factor" pairs separated by ';'.
            UpdatedSysparam(41, "KPumpFactor", txtCalBarem, "2", ref exMsg);
            return PartialView("CalBaremPartialView");
        }

        [HttpPost]
        public ActionResult SetCalBarem(TankBaremModel tankBaremModel)
        {
            string exMsg = "";
            string txtCalBarem = tankBaremModel.txtCalBarem;
            // Stored under CalBarem with I 38, and returned by LoadBaremConfig together with the
            // two factor settings.
            UpdatedSysparam(38, "CalBarem", txtCalBarem, "2", ref exMsg);
            return PartialView("CalBaremPartialView");
        }
        [HttpGet]
        public String LoadBaremConfig()
        {
            string exMsg = "";
            // Returns the decoded JSON rows of the three settings as text, or an empty string when
            // the gateway flags an error.
            return LoadBaremConfig(ref exMsg);
        }
        /// <summary>
        /// Rebuilds the calibration table for one tank. Measured readings fill the slots between
        /// i_point_min and i_point_max, and Barem volumes extend the table below and above that
        /// range. The method returns false when a slot cannot be derived, a measured export came
        /// out as zero or a gateway read or the write fails.
        /// </summary>
        private bool VerifyCalbarem(string tankId, int CalIndex, ref string exMsg)
        {
            // Raw totalizer text and raw height text of each measured reading, indexed by slot. A
            // null entry means no reading falls in that slot.
            String[] strSlotTotal = new String[1000];
            String[] strSlotHigh = new String[1000];
            int[] inI = new int[1000];

            String High, Totalizer, FirstPoundTotalizer;
            int intHigh = 0;
            int intHighNext;
            double dbHigh;
            // dbTotalizer holds Barem volumes per slot, not totalizer readings. dbPumpExport holds
            // the volume that belongs to each 10-unit slot.
            double[] dbTotalizer = new double[4000];
            double[] dbPumpExport = new double[4000];

            double dbFirstPoundTotalizer;
            double[] dbPumpExport2 = new double[4000];

            bool flagFindStrTotal = false;
            bool flagFindStrTotal2 = false;

            i_point_min = 0;
            i_point_max = 0;
            i_point_min_min = 0;
            i_point_max_max = 0;

            int intTotalizerFirstH, intTotalizerFirst10;
            bool flagCalculateGood = true;
            exMsg = "";
            string strSql = "";
            string strSql2 = "";
            string strSql3 = "";
            // Multiplier on Barem volume differences. Nothing changes it from 1, so those
            // differences are used as they are.
            Double dblBaremVolume = 1;

            try
            {
                // Gateway settings come from AppSettings, and a port or timeout that fails to
                // parse becomes 0.
                string strGaldevioIp = ConfigurationManager.AppSettings["GaldevioIp"];
                string strGaldevioPort = ConfigurationManager.AppSettings["GaldevioPort"];
                string strAuthKey = ConfigurationManager.AppSettings["AuthKey"];
                string strWaitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
                string strReadSeconds = ConfigurationManager.AppSettings["ReadSeconds"];

                int.TryParse(strGaldevioPort, out int intGaldevioPort);
                int.TryParse(strWaitSeconds, out int intWaitSecond);
                int.TryParse(strReadSeconds, out int intReadSecond);

                strSql3 = "SELECT C,SysValue FROM Sysparams where c = 'KPumpFactor' or c='KfactorAllPump'";
                string Command3 = strDatabaseName + "|" + strSql3 + "|" + strSchemaMD;
                exMsg = "";
                DataTable dt59 = new DataTable();

                string strResults59 = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "59^^" + Command3,
                    strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);
                // A transport error left in exMsg returns false with that message, and a decoded
                // "-999" returns false with the reply text.
                if (exMsg == "")
                {
                    string exMsgDcRcv = "";
                    string strResultsDcRcv = GaldevioSck.ProcessDataRcv(strResults59, out exMsgDcRcv);
                    if (exMsgDcRcv != "-999")
                    {
                        JArray jsonArray2 = JArray.Parse(strResultsDcRcv);
                        dt59 = JsonConvert.DeserializeObject<DataTable>(jsonArray2.ToString());
                    }
                    else { exMsg = strResultsDcRcv; return false; }
                }
                else return false;
                string strKPumpFactors = "", strKfactorAllPumps = "";
                foreach (DataRow row59 in dt59.Rows)
                {
                    if (row59["C"].ToString() == "KPumpFactor")
                    {
                        strKPumpFactors = row59["SysValue"].ToString();
                    }
                    if (row59["C"].ToString() == "KfactorAllPump")
                    {
                        strKfactorAllPumps = row59["SysValue"].ToString();
                    }
                }

                if (strKPumpFactors != "")
                {
                    // Each entry must contain a '|'. An entry without one, such as the empty one
                    // after a trailing ';', makes index 1 throw, and the outer catch then returns
                    // false. "3|1.02;4|0.98" sets nozzle 3 to 1.02 and nozzle 4 to 0.98.
                    string[] arrKPumpFactor = strKPumpFactors.Split(';');
                    foreach (String DataString in arrKPumpFactor)
                    {
                        String[] arrDataString = DataString.Split('|');
                        {
                            if (arrDataString[0] != "" && arrDataString[1] != "")
                            {
                                int iNozzleId = Convert.ToInt32(arrDataString[0]);
                                dbKpumpFactor[iNozzleId] = Convert.ToDouble(arrDataString[1]);
                            }
                        }
                    }
                }
                // A missing or unparsable value leaves 0, which is replaced by 1 so that every
                // export is not zeroed.
                Double.TryParse(strKfactorAllPumps, out dbKfactorAllPump);
                if (dbKfactorAllPump == 0)
                {
                    dbKfactorAllPump = 1;
                }

                // Each index reads its own height and totalizer columns. Only rows whose totalizer
                // text is longer than 10 characters count as readings, and they arrive in
                // ascending height.
                switch (CalIndex)
                {
                    case 1:
                        strSql = "select TankID,High,strTotal,strTotal2 from CalBarem Where TankId = " + tankId + " And len(strTotal) > 10  order by High";
                        break;
                    case 2:
                        strSql = "select TankID,High2,strTotal2 from CalBarem Where TankId = " + tankId + " And len(strTotal2) > 10  order by High2";
                        break;
                    case 3:
                        strSql = "select TankID,High3,strTotal3 from CalBarem Where TankId = " + tankId + " And len(strTotal3) > 10  order by High3";
                        break;
                }

                DataTable dt = new DataTable();
                string Command = strDatabaseName + "|" + strSql + "|" + strSchemaMD;
                string strResults = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "59^^" + Command,
                    strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);
                if (exMsg == "")
                {
                    string exMsgDcRcv = "";
                    string strResultsDcRcv = GaldevioSck.ProcessDataRcv(strResults, out exMsgDcRcv);
                    if (exMsgDcRcv == "-999") { exMsg = strResultsDcRcv; return false; }
                    JArray jsonArray2 = JArray.Parse(strResultsDcRcv);
                    dt = JsonConvert.DeserializeObject<DataTable>(jsonArray2.ToString());
                }
                else return false;

                // The first numeric height sets i_point_min and every later one moves i_point_max,
                // so with ascending rows they end as the lowest and highest reading slots. With a
                // single reading, i_point_max stays 0. Convert.ToInt32 rounds half to even:
                // heights 1234, 1245 and 1255 give slots 123, 124 and 126.
                foreach (DataRow row in dt.Rows)
                {
                    High = row[1].ToString();

                    bool flagIsNumber = double.TryParse(High, out dbHigh);
                    if (flagIsNumber)
                    {
                        dbHigh = Convert.ToDouble(High);
                        if (intHigh == 0)
                        {
                            i_point_min = Convert.ToInt32(dbHigh / 10);
                            intHigh = i_point_min;
                        }
                        else
                        {
                            intHigh = Convert.ToInt32(dbHigh / 10);
                            i_point_max = intHigh;
                        }
                        // Readings at slot 350 or above still move i_point_max but are not stored.
                        // A later reading in the same slot replaces an earlier one.
                        if (intHigh > 0 && intHigh < 350)
                        {
                            strSlotTotal[intHigh] = row[2].ToString();
                            strSlotHigh[intHigh] = row[1].ToString();
                        }
                    }
                }
                intHigh = 0;
                // Barem rows are taken only at heights that are multiples of 10, so each maps to
                // exactly one slot. A failed read here does not return; it leaves dt2 empty.
                strSql2 = "select tankId,High,Volume from Barem Where tankId = " + tankId + " AND High % 10 = 0 order by High";

                string Command2 = strDatabaseName + "|" + strSql2 + "|" + strSchemaMD;
                exMsg = "";
                DataTable dt2 = new DataTable();

                string strResults2 = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "59^^" + Command2,
                    strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);
                if (exMsg == "")
                {
                    string exMsgDcRcv = "";
                    string strResultsDcRcv2 = GaldevioSck.ProcessDataRcv(strResults2, out exMsgDcRcv);
                    if (exMsgDcRcv != "-999")
                    {
                        JArray jsonArray2 = JArray.Parse(strResultsDcRcv2);
                        dt2 = JsonConvert.DeserializeObject<DataTable>(jsonArray2.ToString());
                    }
                }

                foreach (DataRow row in dt2.Rows)
                {
                    High = row[1].ToString();
                    bool flagIsNumber = double.TryParse(High, out dbHigh);
                    if (flagIsNumber)
                    {
                        dbHigh = Convert.ToDouble(High);
                        if (intHigh == 0)
                        {
                            i_point_min_min = ((int)dbHigh) / 10;
                        }
                        intHigh = ((int)dbHigh) / 10;
                        i_point_max_max = intHigh;
                        // Volumes are kept only outside the measured range, plus one slot of
                        // overlap on each side. With i_point_min 50 and i_point_max 200, slots up
                        // to 51 and from 199 up are filled, and the slots between stay 0 until
                        // readings fill them.
                        if (intHigh <= i_point_min + 1 || intHigh >= i_point_max - 1)
                        {
                            dbTotalizer[intHigh] = Convert.ToDouble(row[2].ToString());
                        }
                    }
                }
                // Below the readings, each slot's export is its Barem volume minus the volume of
                // the slot under it. At slot 1 the whole volume counts when slot 0 holds none, and
                // across a missing Barem row the previous export is repeated. Any other slot with
                // neither a lower volume nor an earlier export ends the run with false, so when
                // this loop runs it passes only if the lowest nonzero Barem height is 10.
                for (int i = i_point_min_min; i <= i_point_min; i++)
                {
                    if (i == i_point_min_min)
                    {
                        dbPumpExport[i] = dbTotalizer[i];
                    }
                    if (dbTotalizer[i] > 0 && dbTotalizer[i - 1] > 0)
                    {
                        dbPumpExport[i] = (dbTotalizer[i] - dbTotalizer[i - 1]) * dblBaremVolume;
                    }
                    else if (i == 1)
                    {
                        dbPumpExport[i] = (dbTotalizer[i]) * dblBaremVolume;
                    }
                    else if (dbPumpExport[i - 1] > 0)
                    {
                        dbPumpExport[i] = dbPumpExport[i - 1];
                    }
                    else
                    {
                        return false;
                    }
                }

                // Above the readings the same rules apply. Volumes 30000 at slot 200 and 30150 at
                // slot 201 give slot 201 an export of 150.
                for (int i = i_point_max + 1; i <= i_point_max_max; i++)
                {
                    if (dbTotalizer[i] > 0 && dbTotalizer[i - 1] > 0)
                    {
                        dbPumpExport[i] = (dbTotalizer[i] - dbTotalizer[i - 1]) * dblBaremVolume;
                    }
                    else if (i == 1)
                    {
                        dbPumpExport[i] = (dbTotalizer[i]) * dblBaremVolume;
                    }
                    else if (dbPumpExport[i - 1] > 0)
                    {
                        dbPumpExport[i] = dbPumpExport[i - 1];
                    }
                    else
                    {
                        return false;
                    }
                }

                // Reset for each run. The first reading found and the last upper reading bracket
                // the whole measured range for the check at i_point_max.
                strTotalFirtForVeryfy = "";
                strTotalSecondForVerify = "";
                dbSumTotalPumpExport = 0;
                dbCalTotalPumpExport = 0;
                dbKVerify = 1;

                for (int i = i_point_min; i <= i_point_max; i++)
                {
                    try
                    {
                        flagFindStrTotal = false;
                        flagFindStrTotal2 = false;

                        intTotalizerFirstH = 0;
                        intTotalizerFirst10 = 0;
                        Totalizer = "";
                        FirstPoundTotalizer = "";
                        intHighNext = 0;

                        // Searches down from slot i, over at most 10 slots, for the nearest stored
                        // reading. Setting j to 11 ends the search at the first hit.
                        for (int j = 0; j < 10; j++)
                        {
                            if (strSlotTotal[i - j] != null && flagFindStrTotal == false)
                            {
                                flagFindStrTotal = true;
                                intHighNext = i - j;
                                Totalizer = strSlotTotal[i - j];
                                dbHigh = double.Parse(strSlotHigh[i - j]);
                                intTotalizerFirstH = Convert.ToInt32(dbHigh);
                                j = 11;
                                if (strTotalFirtForVeryfy == "")
                                {
                                    strTotalFirtForVeryfy = Totalizer;
                                }
                            }
                        }
                        // Then searches up to 9 slots above the found reading for the next one.
                        // Every slot between two readings uses the same pair: readings at slots
                        // 123 and 125 serve both slot 123 and slot 124.
                        for (int j = 1; j < 10; j++)
                        {
                            if (strSlotTotal[intHighNext + j] != null && flagFindStrTotal2 == false)
                            {
                                flagFindStrTotal2 = true;
                                FirstPoundTotalizer = strSlotTotal[intHighNext + j];
                                dbFirstPoundTotalizer = double.Parse(strSlotHigh[intHighNext + j]);
                                intTotalizerFirst10 = Convert.ToInt32(dbFirstPoundTotalizer);
                                j = 11;
                                strTotalSecondForVerify = FirstPoundTotalizer;
                            }
                        }

                        // Without both readings, the slot keeps whatever export the lower or upper
                        // loop gave it, or 0.
                        if (flagFindStrTotal == true && flagFindStrTotal2 == true)
                        {
                            // The reading at the higher slot is passed as start and the lower one
                            // as finish, so the result is the lower reading minus the higher one.
                            dbPumpExport[i] = CalculatePumpExport(FirstPoundTotalizer, Totalizer);

                            if (dbPumpExport[i] == 0)    // neu gap diem export bang 0 => barem chua dung
                            {
                                // The run is marked failed but the loop goes on; the slot stays 0
                                // and is left out of the sum.
                                flagCalculateGood = false;
                            }
                            else
                            {
                                // Spreads the export over the pair's height gap in 10-unit slots.
                                // With readings at heights 1230 and 1250 and an export of 40, the
                                // result is 40 * 10 / 20 = 20 for each of slots 123 and 124, which
                                // together give back 40.
                                dbPumpExport[i] = dbPumpExport[i] * 10 / (intTotalizerFirst10 - intTotalizerFirstH);
                                dbSumTotalPumpExport += dbPumpExport[i];
                            }
                        }
                        // The top slot is replaced here by the difference of its Barem volumes,
                        // before the scaling below.
                        if (i == i_point_max)
                        {
                            dbPumpExport[i] = dbTotalizer[i] - dbTotalizer[i - 1];
                        }
                    }
                    catch (Exception)
                    {
                        // A failure in one slot marks the run failed but does not stop the loop,
                        // and the check below still runs at i_point_max.
                        flagCalculateGood = false;
                    }
                    if (i == i_point_max)
                    {
                        // This is the export measured across the whole range. Dividing it by the
                        // sum of slot exports gives dbKVerify, and every slot from i_point_min to
                        // i_point_max is scaled by that ratio. For example, a total of 1000 over
                        // slots summing to 980 scales each slot by about 1.0204.
                        dbCalTotalPumpExport = CalculatePumpExport(strTotalSecondForVerify, strTotalFirtForVeryfy);
                        if (dbCalTotalPumpExport > 0 && dbSumTotalPumpExport > 0)
                        {
                            dbKVerify = dbCalTotalPumpExport / dbSumTotalPumpExport;
                            for (int j = i_point_min; j <= i_point_max; j++)
                            {
                                dbPumpExport[j] = dbPumpExport[j] * dbKVerify;
                            }
                        }
                    }
                }

                // sum[i] is the running total from the lowest Barem slot through slot i, that is,
                // the tank volume at height i * 10. Exports of 120 and 130 at slots 1 and 2 give
                // sums of 120 and 250. Slot indices must stay below 1000 for this array.
                Double[] sum = new Double[1000];
                string strCalBarem = "";
                //Update Barem
                for (int i = i_point_min_min; i <= i_point_max_max; i++)
                {
                    if (i == i_point_min_min)
                    {
                        sum[i] = dbPumpExport[i];
                    }
                    else
                    {
                        sum[i] = sum[i - 1] + dbPumpExport[i];
                    }
                    // Each slot adds "i#;", its upsert statement and ",;" to one batch. The batch
                    // is written even when earlier steps have marked the run failed.
                    strSql = i.ToString() + "#;" + updateCalBarem(tankId, i, sum[i], dbPumpExport[i], CalIndex) + ",;";
                    strCalBarem = strCalBarem + strSql;
                }
                string commandCalf = strDatabaseName + "|" + strCalBarem + "|" + strSchemaMD;
                string strResultsCalf = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "60^^" + commandCalf,
                    strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);
                string strResultsDcRcvCalf = GaldevioSck.ProcessDataRcv(strResultsCalf, out string exMsgDcRcvCalf);
                // The write counts as failed only when the decoded reply carries "-999".
                if (exMsgDcRcvCalf == "-999")
                {
                    flagCalculateGood = false;
                    exMsg = strResultsDcRcvCalf;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including those from parsing the settings or from the two Barem
                // loops, returns false with the message, stack trace and source joined in exMsg.
                flagCalculateGood = false;
                exMsg = ex.Message + ex.StackTrace + ex.Source;
            }
            return flagCalculateGood;
        }




        /// <summary>
        /// For each nozzle present in both readings with positive values, adds the finish minus
        /// start totalizer times the nozzle's factor and the all-pump factor. Each reading is a
        /// list of ';'-separated entries whose first '|' field is the nozzle id and whose third is
        /// the totalizer. For example, nozzle 1 going from 1000 to 1040 and nozzle 2 from 500 to
        /// 520, with all factors at 1, gives 60. A parse error, an entry with only two fields or a
        /// repeated nozzle id returns 0, which callers treat as a failed point.
        /// </summary>
        private double CalculatePumpExport(string strStart, string strFinish)
        {
            Dictionary<long, double> Start = new Dictionary<long, double>();
            Dictionary<long, double> Finish = new Dictionary<long, double>();
            try
            {
                // An empty start or finish leaves both maps empty, so the result is 0.
                if (strStart != "" && strFinish != "")
                {
                    int inI;
                    String[] DataStringDem = new String[1000];
                    DataStringDem = strStart.Split(';');

                    String[] DataFinish = new String[1000];
                    DataFinish = strFinish.Split(';');

                    if (DataStringDem.Length > 0)
                    {
                        for (inI = 0; inI < DataStringDem.Length; inI++)
                        {
                            DataArray2 = DataStringDem[inI].Split('|');
                            if (DataArray2.Length > 1 && DataArray2[0] != "" && DataArray2[2] != "")
                            {
                                int iNozzleId = Convert.ToInt32(DataArray2[0]);
                                Start.Add(iNozzleId, Convert.ToDouble(DataArray2[2]));
                            }
                        }
                    }
                    if (DataFinish.Length > 0)
                    {
                        for (inI = 0; inI < DataFinish.Length; inI++)
                        {
                            DataArray4 = DataFinish[inI].Split('|');
                            if (DataArray4.Length > 1 && DataArray4[0] != "" && DataArray4[2] != "")
                            {
                                int iNozzleId = Convert.ToInt32(DataArray4[0]);
                                Finish.Add(iNozzleId, Convert.ToDouble(DataArray4[2]));
                            }
                        }
                    }
                }

                dbCalculatePumpExport = 0;
                for (int inI = 0; inI < Start.Count; inI++)
                {
                    long NozzleId = Start.ElementAt(inI).Key;
                    if (Finish.ContainsKey(NozzleId) && Finish[NozzleId] > 0 && Start[NozzleId] > 0)
                    {
                        // Nozzles found only in the finish reading are ignored. A nozzle whose
                        // factor is 0 gets 1 written back into the shared map.
                        if (dbKpumpFactor.ContainsKey(NozzleId))
                        {
                            if (dbKpumpFactor[NozzleId] == 0)
                                dbKpumpFactor[NozzleId] = 1;
                            dbCalculatePumpExport = dbCalculatePumpExport + (Finish[NozzleId] - Start[NozzleId])
                                * dbKpumpFactor[NozzleId] * dbKfactorAllPump;
                        }
                        else
                        {
                            dbCalculatePumpExport = dbCalculatePumpExport + (Finish[NozzleId] - Start[NozzleId]) * 1 * dbKfactorAllPump;
                        }
                    }
                }
            }
            catch (Exception)
            {
                dbCalculatePumpExport = 0;
            }
            return dbCalculatePumpExport;
        }

        /// <summary>
        /// Builds one upsert for a slot index of a tank. The height is index * 10, the cumulative
        /// volume goes to CalVolume and the slot export to PumpExport1. Both values are rounded
        /// half to even by Convert.ToInt64, so index 12 with 1530.6 and 129.4 gives CalHigh 120,
        /// CalVolume 1531 and PumpExport1 129.
        /// </summary>
        protected string updateCalBarem(string strTankId, int index, double dbvalue, double pumpExport, int calIndex)
        {
            string SQL1, SQL2, SQL_Where;
            Int32 intHigh = index * 10;
            string strValStrTotal = Convert.ToInt64(dbvalue).ToString();
            string strValPumpExport = Convert.ToInt64(pumpExport).ToString();

            SQL1 = "INSERT INTO CalBarem(TankId,CalHigh,CalVolume, PumpExport1)"
           + "VALUES('" + strTankId + "',' " + intHigh.ToString() + "', '" + strValStrTotal + "', '" + strValPumpExport + "')";


            SQL2 = "UPDATE CalBarem SET CalVolume = '" + strValStrTotal + "',  PumpExport1 = '" + strValPumpExport + "'"
           + "  Where TankId = " + strTankId + " And CalHigh  = " + intHigh.ToString();

            // The existence test on TankId and CalHigh chooses between insert and update, so a
            // rerun replaces rows for the same heights instead of adding more.
            SQL_Where = "IF (NOT EXISTS (SELECT * FROM CalBarem WHERE TankId = '" + strTankId + "' AND CalHigh = " + intHigh.ToString() + ")) BEGIN "
                + SQL1 + "  END Else Begin " + SQL2 + " End";

            return SQL_Where;
        }

        /// <summary>
        /// Writes a header of column names and then one line per row, overwriting the file. Values
        /// containing a comma are wrapped in double quotes, and DBNull cells become empty fields,
        /// so every line keeps the same number of separators.
        /// </summary>
        private void ToCSV(DataTable dtDataTable, string strFilePath)
        {
            StreamWriter sw = new StreamWriter(strFilePath, false);
            //headers    
            for (int i = 0; i < dtDataTable.Columns.Count; i++)
            {
                sw.Write(dtDataTable.Columns[i]);
                if (i < dtDataTable.Columns.Count - 1)
                {
                    sw.Write(",");
                }
            }
            sw.Write(sw.NewLine);
            foreach (DataRow dr in dtDataTable.Rows)
            {
                for (int i = 0; i < dtDataTable.Columns.Count; i++)
                {
                    if (!Convert.IsDBNull(dr[i]))
                    {
                        string value = dr[i].ToString();
                        if (value.Contains(','))
                        {
                            value = String.Format("\"{0}\"", value);
                            sw.Write(value);
                        }
                        else
                        {
                            sw.Write(dr[i].ToString());
                        }
                    }
                    if (i < dtDataTable.Columns.Count - 1)
                    {
                        sw.Write(",");
                    }
                }
                sw.Write(sw.NewLine);
            }
            sw.Close();
        }
        /// <summary>
        /// Doubles each single quote so the value stays inside its SQL string literal. Null becomes
        /// an empty string.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            if (value == null)
                return "";
            return value.Replace("'", "''");
        }
        /// <summary>
        /// Upserts one Sysparams row keyed by C: inserts I, C, SysValue and ParamClass when no row
        /// has that C, and otherwise updates only SysValue. The statement goes as a single "I#;"
        /// batch with command 60. The reply is not decoded and the method returns true whatever
        /// comes back, so failures show only in exMsg.
        /// </summary>
        private bool UpdatedSysparam(int inI, String strC, String strSysValue, String strParamClass, ref string exMsg)
        {
            bool flagFindStart = true;

            String strGaldevioIp = ConfigurationManager.AppSettings["GaldevioIp"];
            String strGaldevioPort = ConfigurationManager.AppSettings["GaldevioPort"];
            string strAuthKey = ConfigurationManager.AppSettings["AuthKey"];
            string strWaitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string strReadSeconds = ConfigurationManager.AppSettings["ReadSeconds"];

            int.TryParse(strGaldevioPort, out int intGaldevioPort);
            int.TryParse(strWaitSeconds, out int intWaitSecond);
            int.TryParse(strReadSeconds, out int intReadSecond);

            string strSafeC = EscapeSqlText(strC);
            string strSafeSysValue = EscapeSqlText(strSysValue);
            string strSafeParamClass = EscapeSqlText(strParamClass);

            String strSql = "INSERT INTO Sysparams(I,C,SysValue,ParamClass) VALUES('" + inI.ToString() + "','" + strSafeC + "','" + strSafeSysValue + "','" + strSafeParamClass + "')";
            string strSql1 = "UPDATE Sysparams SET SysValue='" + strSafeSysValue + "' WHERE (C = '" + strSafeC + "')";

            string strSql_Barem = inI.ToString() + "#;IF(NOT EXISTS(SELECT * FROM Sysparams WHERE C = '" + strSafeC + "')) Begin " + strSql + " End ELSE Begin " + strSql1 + " End";
            string Command = strDatabaseName + "|" + strSql_Barem + "|" + strSchemaMD;


            string strResults = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "60^^" +
                Command, strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);
            return flagFindStart;
        }
        /// <summary>
        /// Reads the three settings and copies each one found into its ref argument; a setting
        /// missing from the reply leaves the caller's value unchanged. A transport error or a
        /// "-999" reply leaves the table empty, and the method still returns true.
        /// </summary>
        private bool LoadBaremConfig(ref String strKPumpFactor, ref String strKfactorAllPump, ref String strCalbarem, ref string exMsg)
        {
            bool flagLoad = true;

            String strGaldevioIp = ConfigurationManager.AppSettings["GaldevioIp"];
            String strGaldevioPort = ConfigurationManager.AppSettings["GaldevioPort"];
            string strAuthKey = ConfigurationManager.AppSettings["AuthKey"];
            string strWaitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string strReadSeconds = ConfigurationManager.AppSettings["ReadSeconds"];

            int.TryParse(strGaldevioPort, out int intGaldevioPort);
            int.TryParse(strWaitSeconds, out int intWaitSecond);
            int.TryParse(strReadSeconds, out int intReadSecond);

            String strCommand = "SELECT C,SysValue FROM Sysparams where c = 'KPumpFactor' or c='KfactorAllPump' or c='CalBarem'";

            string Command = strDatabaseName + "|" + strCommand + "|" + strSchemaMD;
            exMsg = "";
            DataTable dt = new DataTable();

            string strResults = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "59^^" + Command,
                strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);
            if (exMsg == "")
            {
                string exMsgDcRcv = "";
                string strResultsDcRcv = GaldevioSck.ProcessDataRcv(strResults, out exMsgDcRcv);
                if (exMsgDcRcv != "-999")
                {
                    JArray jsonArray2 = JArray.Parse(strResultsDcRcv);
                    dt = JsonConvert.DeserializeObject<DataTable>(jsonArray2.ToString());
                }
            }
            foreach (DataRow row in dt.Rows)
            {
                if (row["C"].ToString() == "KPumpFactor")
                {
                    strKPumpFactor = row["SysValue"].ToString();
                }
                if (row["C"].ToString() == "KfactorAllPump")
                {
                    strKfactorAllPump = row["SysValue"].ToString();
                }
                if (row["C"].ToString() == "CalBarem")
                {
                    strCalbarem = row["SysValue"].ToString();
                }
            }
            return flagLoad;
        }
        /// <summary>
        /// Returns the decoded reply, the JSON rows of the three settings, as raw text. The reply
        /// is decoded even when SendMessage has reported an error. A "-999" result puts the error
        /// text in ViewData and returns an empty string.
        /// </summary>
        private String LoadBaremConfig(ref string exMsg)
        {
            String strCalBarem = "";

            String strGaldevioIp = ConfigurationManager.AppSettings["GaldevioIp"];
            String strGaldevioPort = ConfigurationManager.AppSettings["GaldevioPort"];
            string strAuthKey = ConfigurationManager.AppSettings["AuthKey"];
            string strWaitSeconds = ConfigurationManager.AppSettings["WaitSeconds"];
            string strReadSeconds = ConfigurationManager.AppSettings["ReadSeconds"];

            int.TryParse(strGaldevioPort, out int intGaldevioPort);
            int.TryParse(strWaitSeconds, out int intWaitSecond);
            int.TryParse(strReadSeconds, out int intReadSecond);

            String strCommand = "SELECT C,SysValue FROM Sysparams where c = 'KPumpFactor' or c='KfactorAllPump' or c='CalBarem'";

            string Command = strDatabaseName + "|" + strCommand + "|" + strSchemaMD;
            exMsg = "";
            DataTable dt = new DataTable();

            string strResults = GaldevioSck.SendMessage((int)EGroupCommand.Excute, strGaldevioIp, intGaldevioPort, "59^^" + Command,
                strAuthKey, intWaitSecond, intReadSecond, false, ref exMsg);

            string exMsgDcRcv = "";
            string strResultsDcRcv = GaldevioSck.ProcessDataRcv(strResults, out exMsgDcRcv);
            if (exMsgDcRcv == "-999") ViewData["idError"] = strResultsDcRcv;
            else
            {
                strCalBarem = strResultsDcRcv;
                ViewData["idError"] = "";
            }
            return strCalBarem;
        }
    }
}
