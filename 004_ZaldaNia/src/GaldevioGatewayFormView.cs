/*
 * Shows live pump and tank readings that are read as JSON arrays from Pumplive.dat and
 * Tanklive.dat under the startup folder. At construction, Init builds a header row and one row
 * control per entry found in each file, which fixes how many rows exist for the life of the form.
 * Start then arms a one-second one-shot timer. Its handler runs on a thread-pool thread, rereads
 * both files, copies each entry into its row through thread-marshalling setters and writes a
 * combined freshness flag to the header text box. A file is flagged Old once its last-write stamp
 * has not changed for more than ten ticks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using System.Drawing;
using Newtonsoft.Json;

namespace ZaldaNia
{
    public partial class GaldevioGatewayFormView : Form
    {
        /// <summary>
        /// Folder that holds both live files. Init creates it if it is absent and swallows any
        /// failure, in which case the reads simply find no file.
        /// </summary>
        String strPathView = Application.StartupPath + @"\TankPumpInventory\View";

        /// <summary>
        /// Drives the scan loop: Start wires it, each tick rearms it, and Dispose releases it.
        /// </summary>
        private System.Timers.Timer DisplayViewScanTmr = new System.Timers.Timer();

        /// <summary>
        /// Rows are indexed from 1 because AddPumpUc and AddTankUc leave slot 0 null, so list entry
        /// i lands in row i + 1.
        /// </summary>
        private PumpUc[] pumpUcs;
        private TankUc[] tankUcs;
        /// <summary>
        /// Column captions placed in panelHeader, tagged 999, while data rows carry their own index
        /// in Tag.
        /// </summary>
        private PumpUc pumpUcHeader;
        private TankUc tankUcHeader;

        String strPathPumpLive, strPathTankLive;
        /// <summary>
        /// Last-write stamps as second-resolution strings, one from this tick and one from the
        /// previous tick; comparing them is how each view decides whether its file was rewritten.
        /// Both start null, so the first successful read always counts as a change.
        /// </summary>
        String strPumpLiveLastWriteTime, strTankLiveLastWriteTime, stPrevPumpLiveLastWriteTime, strPrevTankLiveLastWriteTime;
        /// <summary>
        /// Counts consecutive ticks in which a file's stamp did not change. Above 10 the file is
        /// marked Old, and the count is held at 50000.
        /// </summary>
        int indexCheckFilePumpLive = 0, indexCheckFileTankLive = 0;
        /// <summary>
        /// strStatus joins the two per-file flags with a bar, for example New|Old when only the
        /// tank file has gone stale.
        /// </summary>
        String strStatus, strTankLiveStatus, strPumpLiveStatus;

        /// <summary>
        /// Entry counts read once at startup; they size the row arrays and later ticks never change
        /// them.
        /// </summary>
        int totalPump, totalTank;

        /// <summary>
        /// Delegate matching SetTextBox so that it can invoke itself on the control's UI thread.
        /// </summary>
        private delegate void SetTextBoxCallback(Control ctrl, string text);

        //-------------------------------------------------------------------------------
        public GaldevioGatewayFormView()
        {
            // The designer controls must exist before Init adds rows to them, and Init must build
            // the row arrays before Start lets the first tick fill them.
            InitializeComponent();

            Init();
            Start();
        }
        //-------------------------------------------------------------------------------
        private void Init()
        {
            // Any exception from reading, parsing or building rows is shown in a message box and
            // leaves the rows built so far; the tick handlers check for null arrays, so scanning
            // still starts.
            try
            {
                try
                {
                    if (!Directory.Exists(strPathView))
                    {
                        Directory.CreateDirectory(strPathView);
                    }
                }
                catch (Exception ex)
                {
                }

                strPathPumpLive = strPathView + "\\Pumplive.dat";
                strPathTankLive = strPathView + "\\Tanklive.dat";

                AddUcHeader();

                // A missing or unreadable file gives an empty string here, and when nothing
                // deserializes no pump rows are made and pumpUcs stays null. A file holding three
                // entries gives totalPump 3 and rows 1 to 3.
                var strPumpData = ReadTextFile(strPathPumpLive);
                IList<PumpLive> deserializedPumpLive = JsonConvert.DeserializeObject<IList<PumpLive>>(strPumpData);
                if (deserializedPumpLive != null)
                {
                    totalPump = deserializedPumpLive.Count;
                    AddPumpUc(1, totalPump);
                }

                var strTankData = ReadTextFile(strPathTankLive);
                IList<TankLive> deserializedTankLive = JsonConvert.DeserializeObject<IList<TankLive>>(strTankData);
                if (deserializedTankLive != null)
                {
                    totalTank = deserializedTankLive.Count;
                    AddTankUc(1, totalTank);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        //-------------------------------------------------------------------------------
        private void Start()
        {
            // The interval is 1000 ms. AutoReset is off and each tick arms the next one when it
            // ends, so a slow tick or its error dialog never has a second tick running beside it.
            this.DisplayViewScanTmr.Elapsed += new System.Timers.ElapsedEventHandler(this.DisplayViewScanInterval);
            this.DisplayViewScanTmr.Interval = 1000;
            this.DisplayViewScanTmr.AutoReset = false;
            this.DisplayViewScanTmr.Enabled = true;
            this.DisplayViewScanTmr.Start();

        }
        //-------------------------------------------------------------------------------
        private void DisplayViewScanInterval(Object sender, ElapsedEventArgs e)
        {
            // The timer has no synchronizing object, so this handler runs on a thread-pool thread,
            // which is why every control update goes through the Invoke-based setters.
            try
            {
                // Each view sets its own flag before the two are joined below. A view that throws
                // keeps its flag from the previous tick.
                PumpLiveView();
                TankLiveView();
                
                strStatus = strPumpLiveStatus + "|" + strTankLiveStatus;
                SetTextBox(this.txtStatus, strStatus);
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // Once Dispose has released the timer, Start throws and the timer drops the exception,
            // so no tick follows the close.
            DisplayViewScanTmr.Start();
        }
        //-------------------------------------------------------------------------------
        private void AddUcHeader()
        {
            // The pump header sits at the left edge of the grey header panel and the tank header
            // 415 pixels to the right. Both get their captions through the same setters the data
            // rows use.
            int top = 00;
            int left = 415;

            pumpUcHeader = new PumpUc();
            pumpUcHeader.Tag = 999;
            pumpUcHeader.Top = top;
            panelHeader.Controls.Add(pumpUcHeader);

            tankUcHeader = new TankUc();
            tankUcHeader.Tag = 999;
            tankUcHeader.Left = left;
            panelHeader.Controls.Add(tankUcHeader);
            
            pumpUcHeader.SetTextUcNo("No");
            pumpUcHeader.SetTextUcPumpId("PumpId");
            pumpUcHeader.SetTextUcPumpName("PumpName");
            // The Status caption gets a white background, the same as a data row whose status is
            // not 3.
            pumpUcHeader.SetTextUcPumpStatus("Status", Color.White);
            pumpUcHeader.SetTextUcSalePrice("Price");
            pumpUcHeader.SetTextUcVolume("Volume");
            pumpUcHeader.SetTextUcAmount("Amount");
            pumpUcHeader.SetTextUcCommStatus("ComStt");

            tankUcHeader.SetTextUcNo("No");
            tankUcHeader.SetTextUcTankId("TankId");
            tankUcHeader.SetTextUcTankName("TankName");
            tankUcHeader.SetTextUcTankCodeStatus("Code");
            tankUcHeader.SetTextUcTotalVolume("TotalVol");
            tankUcHeader.SetTextUcWaterVolume("WaterVol");
            tankUcHeader.SetTextUcTempEvg("AvgTemp");
            tankUcHeader.SetTextUcWaterLevel("WaterLevel");
            tankUcHeader.SetTextUcTotalLevel("TotalLevel");
            tankUcHeader.SetTextUcTemp1("Temp1");
            tankUcHeader.SetTextUcTemp2("Temp2");
            tankUcHeader.SetTextUcTemp3("Temp3");
            tankUcHeader.SetTextUcTemp4("Temp4");
            tankUcHeader.SetTextUcTemp5("Temp5");
            tankUcHeader.SetTextUcTCv15("TCv15");
            tankUcHeader.SetTextUcComStatus("ComStt");
        }
        //-------------------------------------------------------------------------------
        private void AddPumpUc(int pumpStart, int cNumber)
        {
            // Rows stack from the top of panelPumpLive with one pixel between them. At the
            // designed height of 38 they sit at 0, 39, 78 and so on, and the panel's AutoScroll
            // handles overflow.
            int top = 00;

            // The length is pumpStart + cNumber so that indices pumpStart to pumpStart + cNumber -
            // 1 are valid. With pumpStart 1 and three pumps the length is 4 and slot 0 stays null.
            pumpUcs = new PumpUc[pumpStart + cNumber];

            // Every control is created before any is placed, so the placement loop can read each
            // one's Height.
            for (int i = pumpStart; i < pumpStart + cNumber; i++)
            {
                pumpUcs[i] = new PumpUc();
            }

            for (int i = pumpStart; i < pumpStart + cNumber; i++)
            {
                pumpUcs[i].Tag = i;
                pumpUcs[i].Top = top;
                panelPumpLive.Controls.Add(pumpUcs[i]);
                top = top + pumpUcs[i].Height + 1;
            }
        }
        //-------------------------------------------------------------------------------
        private void AddTankUc(int tankStart, int cNumber)
        {
            // Tank rows go straight onto the tab page at left 418, not into a panel. Top is
            // advanced before each row is placed, so the first row sits at 8 plus its height plus
            // 1 rather than at 8.
            int top = 8;
            int left = 418;

            tankUcs = new TankUc[tankStart + cNumber];

            for (int i = tankStart; i < tankStart + cNumber; i++)
            {
                tankUcs[i] = new TankUc();
            }

            for (int i = tankStart; i < tankStart + cNumber; i++)
            {
                tankUcs[i].Tag = i;
                top = top + tankUcs[i].Height + 1;
                tankUcs[i].Left = left;
                tankUcs[i].Top = top;
                tPagePumpTankLive.Controls.Add(tankUcs[i]);
            }
        }
        //-------------------------------------------------------------------------------
        private static string ReadTextFile(string fileName, ref string strFileLastWriteTime)
        {
            // Returns the file text, or an empty string if the file is missing or a read fails.
            // The stamp is overwritten only when the file exists, so a missing file keeps the old
            // stamp and counts as unchanged.
            string strRet = "";
            try
            {
                if (System.IO.File.Exists(fileName) == true)
                {
                    // The format drops fractions of a second, so two writes within the same second
                    // compare as equal.
                    strFileLastWriteTime = System.IO.File.GetLastWriteTime(fileName).ToString("yyyy/MM/dd HH:mm:ss");
                    strRet = System.IO.File.ReadAllText(fileName);
                }
            }
            catch (Exception ex)
            {
            }
            return strRet;
        }
        //-------------------------------------------------------------------------------
        private static string ReadTextFile(string fileName)
        {
            // Same as the stamped overload but touches no stamp; Init uses it once at startup to
            // count the entries.
            string strRet = "";
            try
            {
                if (System.IO.File.Exists(fileName) == true)
                {
                    strRet = System.IO.File.ReadAllText(fileName);
                }
            }
            catch (Exception ex)
            {
            }
            return strRet;
        }
        //-------------------------------------------------------------------------------
        private void PumpLiveView()
        {
            try
            {
                // Saving the stamp before the read is what gives the comparison below the previous
                // tick's value.
                stPrevPumpLiveLastWriteTime = strPumpLiveLastWriteTime;
                var json = ReadTextFile(strPathPumpLive, ref strPumpLiveLastWriteTime);

                // If the file was last rewritten at some tick, the counter is 0 there and reaches
                // 11 after eleven unchanged ticks, so the flag turns Old on that eleventh tick.
                if (strPumpLiveLastWriteTime == stPrevPumpLiveLastWriteTime)
                {
                    indexCheckFilePumpLive++;
                }
                else
                {
                    indexCheckFilePumpLive = 0;
                }

                // The file is parsed on every tick even when unchanged, so the rows always reflect
                // its current content.
                IList<PumpLive> deserializedPumpLive = JsonConvert.DeserializeObject<IList<PumpLive>>(json);

                if (deserializedPumpLive != null && pumpUcs != null)
                {
                    // Always set pump uc
                    if (pumpUcs != null)
                    {
                        // Stops when either the entries or the rows made at startup run out. Extra
                        // entries are not shown, and rows beyond a shorter list keep their last
                        // text.
                        for (int i = 0; i < deserializedPumpLive.Count && i + 1 < pumpUcs.Length; i++)
                        {
                            // The No cell shows the 1-based row position, not a field from the
                            // file.
                            int ucIdx = i + 1;

                            pumpUcs[ucIdx].SetTextUcNo((ucIdx).ToString());
                            pumpUcs[ucIdx].SetTextUcPumpId(deserializedPumpLive[i].PumpId);
                            pumpUcs[ucIdx].SetTextUcPumpName(deserializedPumpLive[i].PumpName);
                            var strPumpStatus = deserializedPumpLive[i].PumpStatus;
                            System.Drawing.Color color;
                            // A status of "3" is highlighted yellow; any other value, null
                            // included, gets white.
                            if (strPumpStatus == "3")
                            {
                                color = System.Drawing.Color.Yellow;
                            }
                            else
                            {
                                color = System.Drawing.Color.White;
                            }
                            pumpUcs[ucIdx].SetTextUcPumpStatus(deserializedPumpLive[i].PumpStatus, color);
                            pumpUcs[ucIdx].SetTextUcSalePrice(deserializedPumpLive[i].SalePrice);
                            pumpUcs[ucIdx].SetTextUcVolume(deserializedPumpLive[i].Volume);
                            pumpUcs[ucIdx].SetTextUcAmount(deserializedPumpLive[i].Amount);
                            pumpUcs[ucIdx].SetTextUcCommStatus(deserializedPumpLive[i].ComStatus);
                        }
                    }
                }

                if (indexCheckFilePumpLive > 10)
                {
                    strPumpLiveStatus = "Old";
                }
                else
                {
                    strPumpLiveStatus = "New";
                }
                // This keeps the counter bounded without dropping it back under the Old threshold.
                // 50000 ticks is roughly 14 hours.
                if (indexCheckFilePumpLive > 50000)
                {
                    indexCheckFilePumpLive = 50000;
                }

            }
            catch (Exception ex)
            {
                // The prefix names the view that failed, and because each view catches its own
                // errors, a pump failure does not stop the tank view on the same tick.
                MessageBox.Show("PumpLiveView: " + ex.Message);
            }
        }
        //-------------------------------------------------------------------------------
        private void TankLiveView()
        {
            try
            {
                // Same stamp-and-counter scheme as PumpLiveView, applied to the tank file.
                strPrevTankLiveLastWriteTime = strTankLiveLastWriteTime;
                var json = ReadTextFile(strPathTankLive, ref strTankLiveLastWriteTime);

                if (strTankLiveLastWriteTime == strPrevTankLiveLastWriteTime)
                {
                    indexCheckFileTankLive++;
                }
                else
                {
                    indexCheckFileTankLive = 0;
                }

                IList<TankLive> deserializedTankLive = JsonConvert.DeserializeObject<IList<TankLive>>(json);

                // Unlike the pump rows, the tank cells keep their default colours.
                if (deserializedTankLive != null && tankUcs != null)
                {
                    for (int i = 0; i < deserializedTankLive.Count && i + 1 < tankUcs.Length; i++)
                    {
                        int ucIdx = i + 1;

                        tankUcs[ucIdx].SetTextUcNo((ucIdx).ToString());
                        tankUcs[ucIdx].SetTextUcTankId(deserializedTankLive[i].TankId);
                        tankUcs[ucIdx].SetTextUcTankName(deserializedTankLive[i].TankName);
                        tankUcs[ucIdx].SetTextUcTempEvg(deserializedTankLive[i].TempEvg);
                        tankUcs[ucIdx].SetTextUcTotalLevel(deserializedTankLive[i].TotalLevel);
                        tankUcs[ucIdx].SetTextUcWaterLevel(deserializedTankLive[i].WaterLevel);
                        tankUcs[ucIdx].SetTextUcTemp1(deserializedTankLive[i].Temp1);
                        tankUcs[ucIdx].SetTextUcTemp2(deserializedTankLive[i].Temp2);
                        tankUcs[ucIdx].SetTextUcTemp3(deserializedTankLive[i].Temp3);
                        tankUcs[ucIdx].SetTextUcTemp4(deserializedTankLive[i].Temp4);
                        tankUcs[ucIdx].SetTextUcTemp5(deserializedTankLive[i].Temp5);
                        tankUcs[ucIdx].SetTextUcWaterVolume(deserializedTankLive[i].WaterVolume);
                        tankUcs[ucIdx].SetTextUcTotalVolume(deserializedTankLive[i].TotalVolume);
                        tankUcs[ucIdx].SetTextUcTankCodeStatus(deserializedTankLive[i].TankCodeStatus);
                        tankUcs[ucIdx].SetTextUcTCv15(deserializedTankLive[i].TankVolumev15);
                        tankUcs[ucIdx].SetTextUcComStatus(deserializedTankLive[i].ComStatus);
                    }
                }

                if (indexCheckFileTankLive > 10)
                {
                    strTankLiveStatus = "Old";
                }
                else
                {
                    strTankLiveStatus = "New";
                }
                // Held at 50000 as for pumps, which keeps the flag Old.
                if(indexCheckFileTankLive > 50000)
                {
                    indexCheckFileTankLive = 50000;
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("TankLiveView: "+ ex.Message);
            }
        }
        //================================================================================================
        public static void SetTextBox(Control ctrl, string text)
        {
            // Called off the UI thread, Invoke runs this same method on the control's thread and
            // waits for it, so the timer thread blocks until the text is set. On the UI thread the
            // text is set directly.
            if (ctrl.InvokeRequired)
            {
                SetTextBoxCallback d = new SetTextBoxCallback(SetTextBox);
                ctrl.Invoke(d, new object[] { ctrl, text });
            }
            else
            {
                ctrl.Text = text;
            }
        }
        //================================================================================================
        protected override void Dispose(bool disposing)
        {
            // The timer is released only on the disposing path, which ends the chain of ticks that
            // rearm it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                DisplayViewScanTmr.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
