/*
 * Runs a SQL script read from ConvertLog.txt beside the executable against the SQL Server named on
 * the form, either as the unit-log step or as the tank-log step. A convert button builds the
 * connection string from the chosen logon, sets its step flag, locks the inputs and starts the
 * BackgroundWorker. DoWork reads the script, splits it on semicolons and passes statement 0 (unit
 * log) or statement 1 (tank log) to dbSqlCls.ExecuteNonQueryTrans. Progress text reaches the
 * result box through SetText, which marshals calls made on the worker thread. RunWorkerCompleted
 * reports the shared bResult, clears both flags and unlocks the controls for the next run.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
namespace AddONTools
{
    public partial class AddONForm : Form
    {
        #region Variable
        /// <summary>
        /// Folder of the running executable; ConvertLog.txt is looked up here.
        /// </summary>
        string strAppDir = Application.StartupPath;
        string strRequired;
        string strMachineName;
        string strUserName;
        string strConvertLog;
        /// <summary>
        /// Written by the convert button handlers on the UI thread before RunWorkerAsync and read
        /// only inside DoWork, so it must be set before the worker starts.
        /// </summary>
        string strConn;
        string strUid = "";
        string strPwd = "";
        string strSvrname;
        int osVersionMajor;
        /// <summary>
        /// Outcome of the last run: DoWork sets it and RunWorkerCompleted reads it. The bConvert
        /// methods declare a local bResult that shadows this field, so their results reach it only
        /// through DoWork.
        /// </summary>
        bool bResult;
        /// <summary>
        /// Choose which step DoWork runs; each is set by its own button, and both are cleared at
        /// load and after every run.
        /// </summary>
        bool bFlagConvertUnitlog = false;
        bool bFlagConvertTankLog = false;

        BackgroundWorker backgroundWorkerConvert = new BackgroundWorker();
        AddOnCommon.DbSqlCls dbSqlCls = new AddOnCommon.DbSqlCls();
        #endregion
        #region Main 
        public AddONForm()
        {
            InitializeComponent();
            // WorkerSupportsCancellation must be true because btnExit_Click calls CancelAsync,
            // which otherwise throws InvalidOperationException.
            backgroundWorkerConvert.WorkerReportsProgress = true;
            backgroundWorkerConvert.WorkerSupportsCancellation = true;
            backgroundWorkerConvert.DoWork += new System.ComponentModel.DoWorkEventHandler(BackgroundWorkerConvert_DoWork);
            backgroundWorkerConvert.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(BackgroundWorkerConvert_ProgressChanged);
            backgroundWorkerConvert.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWorkerConvert_RunWorkerCompleted);

        }
        #endregion
        #region Event Control
        private void AddONForm_Load(object sender, EventArgs e)
        {
            try
            {
                strRequired = "Copy Unitlog,Tanklog to new Database \r\n \r\n";
                rTxtResult.AppendText(strRequired);


                // Default server is the SQLEXPRESS named instance on this machine; a machine
                // called PC1 gives PC1\Sqlexpress. The user can overwrite it in the text box.
                strMachineName = Environment.MachineName + "\\Sqlexpress";
                strUserName = Environment.UserName;
                osVersionMajor = Environment.Version.Major;

                // Windows logon is the default, so the SQL login fields start hidden.
                rbWindowLogon.Checked = true;
                panelSqlLogin.Visible = false;


                txtSqlServerName.Text = strMachineName;
                rbWindowLogon.Text = rbWindowLogon.Text + " (" + strUserName + ")";
                // The result box stays disabled until a convert button is pressed.
                rTxtResult.Enabled = false;
                bFlagConvertTankLog = false;
                bFlagConvertUnitlog = false;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }


        }

        /// <summary>
        /// Runs on the worker thread, so every message goes through SetText. The script must be
        /// read first; if that fails, neither step runs and bResult is false. A failed step returns
        /// at once, so bResult stays false and no later step runs.
        /// </summary>
        private void BackgroundWorkerConvert_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                if (bReadFileConvertLog() == true)
                {
                    SetText(" Read FileConvertLog Successful --------\r\n");
                }
                else
                {
                    bResult = false;
                    return;
                }

                SetText(" Waiting Convert Log --------\r\n");

                // Normally only one flag is set per run, because both convert buttons stay
                // disabled until RunWorkerCompleted.
                if (bFlagConvertUnitlog == true)
                {
                    if (bConvertUnitLog(strConvertLog, strConn) == true)
                    {
                        SetText(" Convert Unitlog Successful --------\r\n");
                        bResult = true;
                    }
                    else
                    {
                        SetText(" Convert Unitlog Failed --------\r\n");
                        bResult = false;
                        return;
                    }
                }

                if (bFlagConvertTankLog == true)
                {
                    if (bConvertTankLog(strConvertLog, strConn) == true)
                    {
                        SetText(" Convert Tanklog Successful --------\r\n");
                        bResult = true;
                    }
                    else
                    {
                        SetText(" Convert Tanklog Failed --------\r\n");
                        bResult = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        private void BackgroundWorkerConvert_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Raised on the UI thread after DoWork returns, so SetText appends directly here.
        /// </summary>
        private void BackgroundWorkerConvert_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                SetText(" End. \r\n");
                if (bResult == true)
                {
                    SetText(" Done. \r\n");
                }
                else
                {
                    DialogResult result1 = MessageBox.Show("Convert Log Failed.Contact Support", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (result1 == DialogResult.OK)
                    {
                    }
                }

                // Clearing the flags stops the previous step from running again when the other
                // button is pressed next.
                bFlagConvertTankLog = false;
                bFlagConvertUnitlog = false;
                btnConvertTankLog.Enabled = true;
                btnConvertUnitLog.Enabled = true;
                panelSqlLogin.Enabled = true;
                btnExit.Enabled = true;
                rbWindowLogon.Enabled = true;
                rbSQLServerLogin.Enabled = true;
                panelSqlLogin.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            panelBtn.Enabled = false;
            try
            {
                // CancelAsync only sets CancellationPending; Application.Exit then closes the
                // forms whether or not the worker has stopped.
                if (backgroundWorkerConvert.IsBusy)
                {
                    backgroundWorkerConvert.CancelAsync();
                }
                Application.Exit();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            panelBtn.Enabled = true;
        }

        /// <summary>
        /// Inputs are locked before the worker starts so the connection settings and flags cannot
        /// change during a run; RunWorkerCompleted unlocks them.
        /// </summary>
        private void btnConvertTankLog_Click(object sender, EventArgs e)
        {
            try
            {
                btnConvertUnitLog.Enabled = false;
                btnConvertTankLog.Enabled = false;
                btnExit.Enabled = false;
                rTxtResult.Enabled = true;
                rbWindowLogon.Enabled = false;
                rbSQLServerLogin.Enabled = false;
                panelSqlLogin.Enabled = false;
                if (rbSQLServerLogin.Checked == true)
                {
                    //SQL Server Login
                    strSvrname = txtSqlServerName.Text;
                    strUid = txtSqlUid.Text;
                    strPwd = txtSqlPwd.Text;
                    // Example: server PC1\Sqlexpress, user u1 and password p1 give "Data Source =
                    // PC1\Sqlexpress; user id = u1;password = p1;".
                    strConn = "Data Source = " + strSvrname + "; user id = " + strUid + ";password = " + strPwd + ";";
                }

                if (rbWindowLogon.Checked == true)
                {
                    //Windows Login
                    strSvrname = txtSqlServerName.Text;
                    // Authenticates as the current Windows account through Trusted_Connection; the
                    // user and password boxes are ignored.
                    strConn = "Data Source = " + strSvrname + ";Trusted_Connection=yes;";
                }
                bFlagConvertTankLog = true;

                // RunWorkerAsync throws InvalidOperationException while a run is active, hence the
                // IsBusy check.
                if (!backgroundWorkerConvert.IsBusy)
                {
                    backgroundWorkerConvert.RunWorkerAsync();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the tank-log button, but it sets the unit-log flag, so DoWork runs
        /// statement 0 of the script.
        /// </summary>
        private void btnConvertUnitlog_Click(object sender, EventArgs e)
        {
            try
            {
                btnConvertUnitLog.Enabled = false;
                btnConvertTankLog.Enabled = false;
                btnExit.Enabled = false;
                rTxtResult.Enabled = true;
                rbWindowLogon.Enabled = false;
                rbSQLServerLogin.Enabled = false;
                panelSqlLogin.Enabled = false;
                if (rbSQLServerLogin.Checked == true)
                {
                    //SQL Server Login
                    strSvrname = txtSqlServerName.Text;
                    strUid = txtSqlUid.Text;
                    strPwd = txtSqlPwd.Text;
                    strConn = "Data Source = " + strSvrname + "; user id = " + strUid + ";password = " + strPwd + ";";
                }

                if (rbWindowLogon.Checked == true)
                {
                    //Windows Login
                    strSvrname = txtSqlServerName.Text;
                    strConn = "Data Source = " + strSvrname + ";Trusted_Connection=yes;";
                }
                bFlagConvertUnitlog = true;


                if (!backgroundWorkerConvert.IsBusy)
                {
                    backgroundWorkerConvert.RunWorkerAsync();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }



        /// <summary>
        /// The two radio buttons share a container, so checking one unchecks the other; each
        /// handler acts only when its own button becomes checked, which keeps the panel in step
        /// with the choice.
        /// </summary>
        private void rbSQLServerLogin_CheckedChanged(object sender, EventArgs e)
        {
            try
            {

                if (rbSQLServerLogin.Checked == true)
                {
                    panelSqlLogin.Visible = true;

                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void rbWindowLogon_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (rbWindowLogon.Checked == true)
                {
                    panelSqlLogin.Visible = false;

                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        #endregion
        #region Public Function

        /// <summary>
        /// Every character of strSeparator counts as a separator. RemoveEmptyEntries drops
        /// zero-length pieces but keeps whitespace-only ones, so " A; B;" gives [" A", " B"].
        /// </summary>
        private string[] ProcessText(string strInput, string strSeparator)
        {
            string[] retVal;

            retVal = strInput.Split((strSeparator).ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

            return retVal;
        }

        /// <summary>
        /// Sends all statements as one array in a single ExecuteNonQueryTrans call. Success is
        /// judged by strMsgErr staying empty, not by the returned count, which is only printed.
        /// </summary>
        private bool bConvertLog(string strConvertQuery, string strCon)
        {
            bool bResult = false;
            string strMsgErr = "";
            try
            {
                int intEffect;

                string[] arrSqlInsert = ProcessText(strConvertQuery, ";");

                intEffect = dbSqlCls.ExecuteNonQueryTrans(arrSqlInsert, strCon, ref strMsgErr);

                if (strMsgErr == "")
                {
                    bResult = true;
                    SetText(string.Format(" Log Effect: {0} \r\n", intEffect));
                }


            }
            catch (Exception ex)
            {
                strMsgErr = ex.Message;
                bResult = false;
            }
            if (strMsgErr != "")
            {
                SetText(" Convert Log: " + strMsgErr + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs only the first semicolon-separated statement. The null check reads the field
        /// strConvertLog rather than the parameter; DoWork passes that same field, so both hold the
        /// same text.
        /// </summary>
        private bool bConvertUnitLog(string strConvertQuery, string strCon)
        {
            bool bResult = false;
            string strMsgErr = "";
            string strConvertQueryUnitLog = "";

            try
            {
                int intEffect;

                string[] arrSqlInsert = ProcessText(strConvertQuery, ";");

                if (strConvertLog != null)
                {
                    strConvertQueryUnitLog = arrSqlInsert[0];

                    // Success again depends only on strMsgErr staying empty; intEffect is just
                    // reported.
                    intEffect = dbSqlCls.ExecuteNonQueryTrans(strConvertQueryUnitLog, strCon, ref strMsgErr);

                    if (strMsgErr == "")
                    {
                        bResult = true;
                        SetText(string.Format(" Log Effect: {0} \r\n", intEffect));
                    }
                }
                else
                {
                    SetText(" Convert UnitLog Error: " + strConvertQueryUnitLog + " \r\n");

                }
            }
            catch (Exception ex)
            {
                strMsgErr = ex.Message;
                bResult = false;
            }
            if (strMsgErr != "")
            {
                SetText(" Convert UnitLog Error: " + strMsgErr + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs only the second semicolon-separated statement. A script with fewer than two
        /// segments prints an error line with an empty query and returns false without touching the
        /// database.
        /// </summary>
        private bool bConvertTankLog(string strConvertQuery, string strCon)
        {
            bool bResult = false;
            string strMsgErr = "";
            string strConvertQueryTankLog = "";

            try
            {
                int intEffect;

                string[] arrSqlInsert = ProcessText(strConvertQuery, ";");
                if (arrSqlInsert != null)
                {
                    if (arrSqlInsert.Length >= 2)
                    {
                        strConvertQueryTankLog = arrSqlInsert[1];

                        intEffect = dbSqlCls.ExecuteNonQueryTrans(strConvertQueryTankLog, strCon, ref strMsgErr);

                        if (strMsgErr == "")
                        {
                            bResult = true;
                            SetText(string.Format(" Log Effect: {0} \r\n", intEffect));
                        }
                    }
                    else
                    {
                        SetText(" Convert TankLog Error: " + strConvertQueryTankLog + " \r\n");
                    }
                }
                else
                {
                    SetText(" Convert TankLog Error: " + strConvertQueryTankLog + " \r\n");
                }
            }
            catch (Exception ex)
            {
                strMsgErr = ex.Message;
                bResult = false;
            }
            if (strMsgErr != "")
            {
                SetText(" Convert TankLog Error: " + strMsgErr + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Reads from a fixed path under the application folder. It returns false for a missing
        /// file, an empty file or a read error, and stores the text in strConvertLog for the
        /// convert steps.
        /// </summary>
        private bool bReadFileConvertLog()
        {
            bool bResult = true;
            try
            {
                string strFillPath = strAppDir + "\\ConvertLog.txt";
                // ReadTxt handles its own errors and returns "" for a missing or unreadable file,
                // so an empty script counts as a failed read.
                strConvertLog = ReadTxt(strFillPath);
                bResult = strConvertLog != "";



            }
            catch (Exception)
            {

            }
            return bResult;
        }

        private delegate void SetTextCallback(string text);
        /// <summary>
        /// Invoke is synchronous, so the worker waits until the text is appended, which keeps
        /// messages in the order they were sent.
        /// </summary>
        private void SetText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.rTxtResult.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.rTxtResult.AppendText(text);
            }
        }

        /// <summary>
        /// Joins the lines with a space before each one, so line breaks are lost: lines "INSERT A"
        /// and "SELECT B;" become " INSERT A SELECT B;". Statements therefore must be separated by
        /// semicolons. A missing file yields "" without any message.
        /// </summary>
        private string ReadTxt(string paths)
        {
            string strText = "";
            string strMsgErr = "";
            try
            {
                if (File.Exists(paths))
                {

                    strText = "";

                    string[] rows = System.IO.File.ReadAllLines(paths);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        strText = strText + " " + rows[i];
                    }
                }
            }
            catch (System.Exception ex)
            {
                strText = "";
                strMsgErr = ex.Message;
                // This message has no trailing line break, so the next message continues on the
                // same line.
                SetText(" ReadTxt Error: " + strMsgErr);
            }
            return strText;
        }

        #endregion
    }
}
