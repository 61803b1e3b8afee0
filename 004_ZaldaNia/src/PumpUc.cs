/*
 * One row of eight text boxes at fixed positions, left to right: number, id, name, status, sale
 * price, volume, amount and communication status. The same control serves as the header row and as
 * a data row; only the text differs. The properties read and write the text boxes directly, so
 * they must run on the UI thread. The SetTextUc methods go through SetTextBox or SetTextBoxColor
 * instead, which marshal to the UI thread, so they can be called from a timer thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZaldaNia
{
    public partial class PumpUc : UserControl
    {
        /// <summary>
        /// Delegates with the same signatures as the two static setters, so each setter can invoke
        /// itself on the owning thread.
        /// </summary>
        private delegate void SetTextBoxCallback(Control ctrl, string text);
        private delegate void SetTextBoxColorCallback(Control ctrl, string text, System.Drawing.Color color);

        /// <summary>
        /// These properties give direct access to the cell text without marshalling. The name cell
        /// has no property, only SetTextUcPumpName.
        /// </summary>
        public string No
        {
            get { return this.txtNo.Text; }
            set { this.txtNo.Text = value; }
        }
        public string PumpId
        {
            get { return this.txtPumpId.Text; }
            set { this.txtPumpId.Text = value; }
        }
        public string UcAmount
        {
            get { return this.txtAmount.Text; }
            set { this.txtAmount.Text = value; }
        }
        public string UcVolume
        {
            get { return this.txtVolume.Text; }
            set { this.txtVolume.Text = value; }
        }
        public string UcSalePrice
        {
            get { return this.txtSalePrice.Text; }
            set { this.txtSalePrice.Text = value; }
        }
        public string UcPumpStatus
        {
            get { return this.txtPumpStatus.Text; }
            set { this.txtPumpStatus.Text = value; }
        }
        public string UcCommStatus
        {
            get { return this.txtCommStatus.Text; }
            set { this.txtCommStatus.Text = value; }
        }
        //------------------------------------------------------
        public PumpUc()
        {
            InitializeComponent();
        }
        //------------------------------------------------------
        public void SetTextUcNo(string text) { SetTextBox(this.txtNo, text); }
        //------------------------------------------------------
        public void SetTextUcAmount(string text) { SetTextBox(this.txtAmount, text); }
        //------------------------------------------------------
        public void SetTextUcSalePrice(string text) { SetTextBox(this.txtSalePrice, text); }
        //------------------------------------------------------
        public void SetTextUcVolume(string text) { SetTextBox(this.txtVolume, text); }
        //------------------------------------------------------
        public void SetTextUcPumpId(string text) { SetTextBox(this.txtPumpId, text); }
        //------------------------------------------------------
        public void SetTextUcPumpStatus(string text, System.Drawing.Color color) { SetTextBoxColor(this.txtPumpStatus, text, color); }
        //------------------------------------------------------
        public void SetTextUcCommStatus(string text) { SetTextBox(this.txtCommStatus, text); }
        //------------------------------------------------------
        public void SetTextUcPumpName(string text) { SetTextBox(this.txtPumpName, text); }
        //------------------------------------------------------
        public static void SetTextBox(Control ctrl, string text)
        {
            // InvokeRequired is true on any thread other than the one that created the control.
            // Invoke then reruns this method on that thread and waits for it to finish.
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
        public static void SetTextBoxColor(Control ctrl, string text, System.Drawing.Color color)
        {
            // Text and background are changed together in one call on the UI thread.
            if (ctrl.InvokeRequired)
            {
                SetTextBoxColorCallback d = new SetTextBoxColorCallback(SetTextBoxColor);
                ctrl.Invoke(d, new object[] { ctrl, text, color });
            }
            else
            {
                ctrl.Text = text;
                ctrl.BackColor = color;
            }
        }
        //------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Frees the designer components; base.Dispose disposes the child text boxes along with
            // the control.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        //------------------------------------------------------
    }
}
