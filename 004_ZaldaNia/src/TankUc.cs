/*
 * Shows one tank's readings in sixteen text boxes laid side by side in a single row 38 pixels
 * high. Callers push preformatted strings through one setter per box, and every setter goes
 * through PumpUc.SetTextBox. The control keeps no state of its own beyond those boxes.
 */
using System.Windows.Forms;

namespace ZaldaNia
{
    /// <summary>
    /// One tank row of the live view, laid out like PumpUc. The SetTextUc methods marshal to the UI
    /// thread through PumpUc.SetTextBox, so timer code may call them.
    /// </summary>
    public partial class TankUc : UserControl
    {
        //------------------------------------------------------
        public TankUc()
        {
            // Creates the text boxes; every setter below dereferences them, so no setter may run
            // before the constructor finishes.
            InitializeComponent();
        }
        //------------------------------------------------------
        public void SetTextUcNo(string text) { PumpUc.SetTextBox(this.txtNo, text); }
        /// <summary>
        /// The setters only forward the text, with no parsing or number formatting, so the caller
        /// chooses units and decimals.
        /// </summary>
        public void SetTextUcTankId(string text) { PumpUc.SetTextBox(this.txtTankId, text); }
        public void SetTextUcTankName(string text) { PumpUc.SetTextBox(this.txtTankName, text); }
        public void SetTextUcTankCodeStatus(string text) { PumpUc.SetTextBox(this.txtTankCodeStatus, text); }
        public void SetTextUcTotalVolume(string text) { PumpUc.SetTextBox(this.txtTotalVolume, text); }
        public void SetTextUcWaterVolume(string text) { PumpUc.SetTextBox(this.txtWaterVolume, text); }
        public void SetTextUcTempEvg(string text) { PumpUc.SetTextBox(this.txtTempEvg, text); }
        public void SetTextUcWaterLevel(string text) { PumpUc.SetTextBox(this.txtWaterLevel, text); }
        public void SetTextUcTotalLevel(string text) { PumpUc.SetTextBox(this.txtTotalLevel, text); }
        public void SetTextUcTemp1(string text) { PumpUc.SetTextBox(this.txtTemp1, text); }
        public void SetTextUcTemp2(string text) { PumpUc.SetTextBox(this.txtTemp2, text); }
        public void SetTextUcTemp3(string text) { PumpUc.SetTextBox(this.txtTemp3, text); }
        public void SetTextUcTemp4(string text) { PumpUc.SetTextBox(this.txtTemp4, text); }
        public void SetTextUcTemp5(string text) { PumpUc.SetTextBox(this.txtTemp5, text); }
        public void SetTextUcTCv15(string text) { PumpUc.SetTextBox(this.txtTCv15, text); }
        public void SetTextUcComStatus(string text) { PumpUc.SetTextBox(this.txtComStatus, text); }
        //------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null here, and
            // base.Dispose releases the child text boxes.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
