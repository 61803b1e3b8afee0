/*
 * Runs a one-form Windows Forms installer that executes SQL script files against SQL Server,
 * copies application files, then registers and starts three Windows services. Load fills in
 * default values and wires a BackgroundWorker; Install builds the connection string into a shared
 * field and starts the worker. DoWork calls the twelve step methods in a fixed order and stops at
 * the first one that returns false. Each step writes progress through SetText, which marshals onto
 * the UI thread, and RunWorkerCompleted reads the shared result flag to show success or failure.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Data.SqlClient;
using AddOnCommon;
using System.ComponentModel;

namespace SetUp_Agas2
{
    public partial class SetUp_Agas2 : Form
    {
        /// <summary>
        /// Set in Load to the startup folder plus "\FileSystems"; the five script files are read
        /// from here, so Load must run before any Exec method.
        /// </summary>
        string strFileSystemsDir;
        /// <summary>
        /// Folder holding the running executable; both the FileSystems and Applications source
        /// folders are resolved under it.
        /// </summary>
        string strSetUpDir = Application.StartupPath;
        /// <summary>
        /// Install target: the Applications tree is copied here and the service executables are
        /// then looked for under it. Only this field is used; txtAgasDir merely displays it.
        /// </summary>
        string strAgasDir;

        string strRequired;
        string strMachineName;
        string strUserName;

        /// <summary>
        /// Each of these holds the text last read by its Exec method and is overwritten on every
        /// call.
        /// </summary>
        string strSQLSystemtxt;
        string strMDDbAgastxt;
        string strCHXDDbAgasTxt;
        string strSQLUserTxt;
        string strDataInit;
        /// <summary>
        /// Executes a whole array of statements for bRunScript, reporting any error through its ref
        /// message argument.
        /// </summary>
        DbSqlCls dbSqlCls = new DbSqlCls();
        /// <summary>
        /// Written on the worker thread by DoWork and read on the UI thread by RunWorkerCompleted,
        /// which the worker raises only after DoWork returns.
        /// </summary>
        bool bInstallResult = false;
        /// <summary>
        /// Built in btnInstall_Click before the worker starts and passed to every script step.
        /// </summary>
        string strConn;
        string strUid;
        string strPwd;
        string strSvrname;
        int osVersionMajor;
        /// <summary>
        /// Decides whether cmd.exe is launched with the "runas" verb; Load clears it on old Windows
        /// versions.
        /// </summary>
        bool bRunAsAdmin = true;

        public SetUp_Agas2()
        {
            InitializeComponent();
        }

        private void SetUp_Agas2_Load(object sender, EventArgs e)
        {
            try
            {
                // Shown first in the results box so the user sees the prerequisites before
                // installing.
                strRequired = "- Required: SQL Server 2005+, .Net Framework 2.0+ \r\n" +
                              "- Data Directory: Agas Database \r\n";
                strAgasDir = @"C:\CHXDTCTY";
                rTxtResult.AppendText(strRequired);

                //directory
                strMachineName = Environment.MachineName + @"\Sqlexpress";
                strUserName = Environment.UserName;

                // Windows before Vista reports a major version of 5 or lower and has no UAC
                // prompt, so elevation is not requested there.
                osVersionMajor = System.Environment.OSVersion.Version.Major;
                if (osVersionMajor <= 5)
                {
                    bRunAsAdmin = false;
                }

                txtAgasDir.Text = strAgasDir;
                txtSetUpDir.Text = strSetUpDir;

                // Setting Checked raises rbWindowLogon_CheckedChanged, which also hides the login
                // panel; the explicit hide below covers the form's first display.
                rbWindowLogon.Checked = true;
                panelSqlLogin.Visible = false;
                // Pre-fills the server box with this machine's named instance, e.g. machine PC1
                // gives "PC1\Sqlexpress"; the user may edit it before installing.
                txtSqlServerName.Text = strMachineName;
                // Appends the current account to the label so the user sees which identity Windows
                // logon will use.
                rbWindowLogon.Text += " (" + strUserName + ")";

                // config tien trinh
                backgroundWorkerSetUp.WorkerReportsProgress = true;
                backgroundWorkerSetUp.WorkerSupportsCancellation = true;

                // Handlers are attached here rather than in the designer; Load runs once per form,
                // so each handler is attached only once.
                backgroundWorkerSetUp.DoWork += new DoWorkEventHandler(BackgroundWorkerSetUp_DoWork);
                backgroundWorkerSetUp.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorkerSetUp_ProgressChanged);
                backgroundWorkerSetUp.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorkerSetUp_RunWorkerCompleted);

                strFileSystemsDir = strSetUpDir + "\\FileSystems";
            }
            catch (Exception ex)
            {
                // Any failure during start-up is only shown; the form stays open with whatever
                // defaults were set before it.
                MessageBox.Show(ex.Message);
            }
        }

        private void rbSQLServerLogin_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Acts only when this button becomes checked; the unchecked event of the other
                // radio button does nothing, so the panel toggles once per switch.
                if (rbSQLServerLogin.Checked)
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
                // Mirror of the SQL login handler: hides the user id and password fields when
                // Windows logon is chosen.
                if (rbWindowLogon.Checked)
                {
                    panelSqlLogin.Visible = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            try
            {
                // If a setup run is in progress, a cancellation request is flagged on the worker
                // before the application exits.
                if (backgroundWorkerSetUp.IsBusy)
                {
                    backgroundWorkerSetUp.CancelAsync();
                }
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            try
            {
                // Controls are locked so the logon mode and buttons cannot change while the worker
                // reads strConn.
                btnInstall.Enabled = false;
                btnExit.Enabled = false;
                rTxtResult.Enabled = true;
                rbWindowLogon.Enabled = false;
                rbSQLServerLogin.Enabled = false;

                // SQL login example: server "PC1\Sqlexpress", user "sa" gives "Data Source =
                // PC1\Sqlexpress; user id = sa;password = ...;". No database is named, so scripts
                // start in the login's default database.
                if (rbSQLServerLogin.Checked)
                {
                    strSvrname = txtSqlServerName.Text;
                    strUid = txtSqlUid.Text;
                    strPwd = txtSqlPwd.Text;
                    strConn = "Data Source = " + strSvrname + "; user id = " + strUid + ";password = " + strPwd + ";";
                }
                // Windows logon uses integrated security with the current account instead of a
                // user id and password.
                if (rbWindowLogon.Checked)
                {
                    strSvrname = txtSqlServerName.Text;
                    strConn = "Data Source = " + strSvrname + ";" + "Trusted_Connection=yes;";
                }
                // Guards against starting a second run while one is still busy, which
                // BackgroundWorker would reject with an exception.
                if (!backgroundWorkerSetUp.IsBusy)
                {
                    backgroundWorkerSetUp.RunWorkerAsync();
                    rTxtResult.AppendText(" Start setup Agas  \r\n");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so UI output goes only through SetText. Order matters:
        /// database scripts first, then file copy, since service creation needs the copied
        /// executables, then creation, then start.
        /// </summary>
        private void BackgroundWorkerSetUp_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Any step returning false sets the result to failure and returns at once, so
                // later steps never run; the step itself has already logged the reason.
                if (bExecSQLSystemTxt())
                {
                    SetText(" SQLSystem Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bExecMDDbAgasTxt())
                {
                    SetText(" MDDbAgas Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bExecCHXDDbAgasTxt())
                {
                    SetText(" CHXDDbAgas Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bExecSQLUserTxt())
                {
                    SetText(" SQLUser Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bExecDataInitTxt())
                {
                    SetText(" DataInit Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                // Copies the Applications folder into strAgasDir so the service executables exist
                // before sc create checks for them.
                if (bCopyFolderApplications())
                {
                    SetText(" Copy File Applications Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                // Each service is registered before any is started; a service that already exists
                // makes sc return a nonzero code and stops the run here.
                if (bCreatePumpService())
                {
                    SetText(" CreatService PumpService Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bCreateTankService())
                {
                    SetText(" CreatService TankService Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bCreateAgasGatewaySvc())
                {
                    SetText(" CreatService AgasGatewaySvc Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                // Starts each service with the same elevation choice used to create it.
                if (bRunService("PumpService", bRunAsAdmin))
                {
                    SetText(" Start PumpService Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bRunService("TankService", bRunAsAdmin))
                {
                    SetText(" Start TankService Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                if (bRunService("AgasGatewaySvc", bRunAsAdmin))
                {
                    SetText(" Start AgasGatewaySvc Successful--------  \r\n");
                }
                else
                {
                    bInstallResult = false;
                    return;
                }
                // Reached only when all twelve steps succeed.
                bInstallResult = true;
            }
            catch (Exception ex)
            {
                // An unexpected exception leaves bInstallResult at its prior value and is shown
                // from the worker thread.
                MessageBox.Show(ex.Message);
            }
        }

        private void BackgroundWorkerSetUp_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns, so controls can be touched directly here.
        /// </summary>
        private void BackgroundWorkerSetUp_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                SetText(" End. \r\n");

                // Chooses the final message from the flag DoWork set; a run that stopped early
                // reports failure.
                if (bInstallResult)
                {
                    SetText(" Done. \r\n");
                    DialogResult dr = MessageBox.Show("Install Successfully", "Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (dr == DialogResult.OK)
                    {

                    }
                }
                else
                {
                    DialogResult dr = MessageBox.Show("Install Failed.Contact Support", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (dr == DialogResult.OK)
                    {

                    }
                }

                // Exit becomes usable again, while Install stays disabled, so one form session
                // runs setup at most once.
                btnExit.Enabled = true;
                panelSqlLogin.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Opens a connection to the GasStation database, runs the query as one command with a
        /// 200-second timeout and returns the rows affected; any failure returns -999.
        /// </summary>
        public int RunScript(bool bFlagWinLogon, string strQuery, string strUid, string strPwd, string strSrvname)
        {
            int result;
            try
            {
                string strCon = "";
                if (!bFlagWinLogon)
                {
                    strCon = "user id = " + strUid + ";password = " + strPwd + ";server=" + strSrvname + ";database=GasStation";
                }
                else
                {
                    strCon = "user id = " + strUid + ";password = " + strPwd + ";server=" + strSrvname + ";database=GasStation";
                }
                // The using block disposes the connection even when ExecuteNonQuery throws.
                using (SqlConnection sqlConnection = new SqlConnection(strCon))
                {
                    sqlConnection.Open();
                    SqlCommand sqlCommand = new SqlCommand(strQuery, sqlConnection);
                    sqlCommand.CommandTimeout = 200;
                    result = sqlCommand.ExecuteNonQuery();
                }
            }
            catch
            {
                // -999 stands for any error, since the exception itself is discarded.
                result = -999;
            }
            return result;
        }

        /// <summary>
        /// Reads SQLSystem.txt and runs it through bRunScript with the shared connection string; a
        /// missing, unreadable or empty file logs "Empty" and returns false. The four Exec methods
        /// below follow the same steps with their own file.
        /// </summary>
        public bool bExecSQLSystemTxt()
        {
            bool bResult = false;
            try
            {
                // doc script SQLSystem.Txt truoc
                string SQLSystemPath = strFileSystemsDir + @"\SQLSystem.txt";
                strSQLSystemtxt = ReadTxt(SQLSystemPath);
                // ReadTxt returns "" both for a missing file and for a read error, so both end
                // here as failure.
                if (strSQLSystemtxt != "")
                {
                    if (bRunScript(strSQLSystemtxt, strConn))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    SetText(" Exec SQLSystemTxt: Empty \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Exec SQLSystemTxt: " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs CHXD_DbAgas.txt; DoWork calls it after MD_DbAgas.txt, so it may rely on what that
        /// script created.
        /// </summary>
        public bool bExecCHXDDbAgasTxt()
        {
            bool bResult = false;
            try
            {
                string CHXDDbAgasPath = strFileSystemsDir + @"\CHXD_DbAgas.txt";
                strCHXDDbAgasTxt = ReadTxt(CHXDDbAgasPath);
                if (strCHXDDbAgasTxt != "")
                {
                    if (bRunScript(strCHXDDbAgasTxt, strConn))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    SetText(" Exec CHXD_DbAgasTxt: Empty \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Exec CHXD_DbAgasTxt: " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs MD_DbAgas.txt, the second script in DoWork's order, after SQLSystem.txt.
        /// </summary>
        public bool bExecMDDbAgasTxt()
        {
            bool bResult = false;
            try
            {
                string MDDbAgasPath = strFileSystemsDir + @"\MD_DbAgas.txt";
                strMDDbAgastxt = ReadTxt(MDDbAgasPath);
                if (strMDDbAgastxt != "")
                {
                    if (bRunScript(strMDDbAgastxt, strConn))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    SetText(" Exec MD_DbAgasTxt: Empty \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Exec MD_DbAgasTxt: " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs SQLUser.txt after both database scripts have run.
        /// </summary>
        public bool bExecSQLUserTxt()
        {
            bool bResult = false;
            try
            {
                string SQLUserPath = strFileSystemsDir + @"\SQLUser.txt";
                strSQLUserTxt = ReadTxt(SQLUserPath);
                if (strSQLUserTxt != "")
                {
                    if (bRunScript(strSQLUserTxt, strConn))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    SetText(" Exec SQLUserTxt: Empty \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Exec SQLUserTxt: " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs DataInit.txt last of the five scripts, after schema and users exist.
        /// </summary>
        public bool bExecDataInitTxt()
        {
            bool bResult = false;
            try
            {
                string DataInitPath = strFileSystemsDir + @"\DataInit.txt";
                strDataInit = ReadTxt(DataInitPath);
                if (strDataInit != "")
                {
                    if (bRunScript(strDataInit, strConn))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    SetText(" Exec DataInitTxt: Empty \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Exec DataInitTxt: " + ex.Message + " \r\n");
            }
            return bResult;
        }


        /// <summary>
        /// Splits the script on semicolons and hands all pieces to dbSqlCls in one call; success
        /// means the error message came back empty.
        /// </summary>
        private bool bRunScript(string strQuery, string strCon)
        {
            bool result = false;
            string strExMsg = "";
            try
            {
                int rs;
                // Every semicolon ends a piece, e.g. " CREATE TABLE t(a int); INSERT t VALUES(1);"
                // gives two statements.
                string[] SQLs = ProcessText(strQuery, ";");
                if (SQLs != null)
                {
                    rs = dbSqlCls.ExecuteNonQuery(SQLs, strCon, ref strExMsg);
                    if (strExMsg == "")
                    {
                        result = true;
                    }
                }
                else
                {
                    // A script made only of semicolons yields null from ProcessText and is logged
                    // as a null query, returning false.
                    SetText(" Runscript: Query Null \r\n");
                }
            }
            catch (Exception e)
            {
                strExMsg = e.Message;
                result = false;
            }
            // Both a reported SQL error and a thrown exception end here, so each failure is logged
            // once.
            if (strExMsg != "")
            {
                SetText(" Runscript: " + strExMsg + " \r\n");
            }
            return result;
        }

        /// <summary>
        /// Runs each semicolon-separated piece in its own call and logs the rows affected by each.
        /// The result is reassigned for every piece, so the value returned follows the last piece's
        /// check.
        /// </summary>
        private bool bRunScript3(string strQuery, string strCon)
        {
            bool result = false;
            string strExMsg = "";
            try
            {
                int rs;
                string[] SQLs = ProcessText(strQuery, ";");
                if (SQLs != null)
                {
                    for (int i = 0; i < SQLs.Length; i++)
                    {
                        rs = dbSqlCls.ExecuteNonQuery(SQLs[i], strCon, ref strExMsg);
                        if (strExMsg == "")
                        {
                            result = true;
                            // The logged row count is whatever dbSqlCls returned for that single
                            // statement.
                            SetText(string.Format(" Log Effect: {0}. {1} \r\n", rs, SQLs[i]));
                        }
                        else
                        {
                            SetText(" Runscript: " + strExMsg + ". " + SQLs[i] + " \r\n");
                            result = false;
                        }
                    }
                }
                else
                {
                    SetText(" Runscript: Query Null \r\n");
                }
            }
            catch (Exception e)
            {
                strExMsg = e.Message;
                result = false;
            }
            if (strExMsg != "")
            {
                SetText(" Runscript: " + strExMsg + " \r\n");
            }
            return result;
        }

        /// <summary>
        /// Registers AgasGatewaySvc with automatic start if its executable exists under strAgasDir;
        /// a missing file is logged and returns false without running sc.
        /// </summary>
        bool bCreateAgasGatewaySvc()
        {
            bool bResult = false;
            try
            {
                string ServicePath = @strAgasDir + "\\AgasGateway\\AgasGatewaySvc.exe";
                if (File.Exists(ServicePath))
                {
                    // sc syntax needs the space after "binPath=" and "start="; cmd /c runs the
                    // command and exits with its code.
                    string strArguments = @"/c sc create" + " AgasGatewaySvc" + " binPath= " + ServicePath + " start=" + " auto";
                    string strExMsg = RunCommand(strArguments, bRunAsAdmin);
                    // RunCommand returns the exit code as text, or an exception message, so only
                    // the exact string "0" counts as success.
                    if (strExMsg == "0")
                    {
                        bResult = true;
                    }
                    else
                    {
                        SetText(" Create AgasGatewaySvc Failed: " + strExMsg + " \r\n");
                    }
                }
                else
                {
                    SetText(" Not Exists : " + ServicePath + " \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Create AgasGatewaySvc: " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Same steps as bCreateAgasGatewaySvc for PumpService, the first service created.
        /// </summary>
        bool bCreatePumpService()
        {
            bool result = false;
            try
            {
                string ServicePath = @strAgasDir + "\\PumpService\\PumpService.exe";
                if (File.Exists(ServicePath))
                {
                    string strArguments = @"/c sc create" + " PumpService" + " binPath= " + ServicePath + " start=" + " auto";
                    string strExMsg = RunCommand(strArguments, bRunAsAdmin);
                    if (strExMsg == "0")
                    {
                        result = true;
                    }
                    else
                    {
                        SetText(" Create PumpService: " + strExMsg + " \r\n");
                    }
                }
                else
                {
                    SetText(" Not Exists : " + ServicePath + " \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Create PumpService: " + ex.Message + " \r\n");
            }
            return result;
        }

        /// <summary>
        /// Same steps for TankService, created between PumpService and AgasGatewaySvc.
        /// </summary>
        bool bCreateTankService()
        {
            bool result = false;
            try
            {
                string ServicePath = @strAgasDir + "\\TankService\\Tankservice.exe";
                if (File.Exists(ServicePath))
                {
                    string strArguments = @"/c sc create" + " TankService" + " binPath= " + ServicePath + " start=" + " auto";
                    string strExMsg = RunCommand(strArguments, bRunAsAdmin);
                    if (strExMsg == "0")
                    {
                        result = true;
                    }
                    else
                    {
                        SetText(" Create TankService: " + strExMsg + " \r\n");
                    }
                }
                else
                {
                    SetText(" Not Exists : " + ServicePath + " \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" Create TankService: " + ex.Message + " \r\n");
            }
            return result;
        }

        /// <summary>
        /// Starts an already registered service through "sc start"; success is again an exit code
        /// of "0".
        /// </summary>
        bool bRunService(string strName, bool bRunAsAdmin)
        {
            bool bResult = false;
            try
            {
                string strArguments = @"/c sc start " + strName;
                string strExMsg = RunCommand(strArguments, bRunAsAdmin);
                if (strExMsg == "0")//start Service Successful
                {
                    bResult = true;
                }
                else
                {
                    SetText(" RunService " + strName + ": " + strExMsg + " \r\n");
                }
            }
            catch (Exception ex)
            {
                SetText(" RunService " + strName + ": " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Returns true only when CopyAllFileinFolder reports no error.
        /// </summary>
        bool bCopyFolderApplications()
        {
            bool bResult = false;
            try
            {
                string sourcePath = strSetUpDir + "\\Applications";
                string destinationPath = strAgasDir;
                if (CopyAllFileinFolder(sourcePath, destinationPath))
                {
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                SetText(" Copy Folder Applications: " + ex.Message + " \r\n");
            }
            return bResult;
        }

        /// <summary>
        /// Runs every statement on one connection inside a single transaction and returns the rows
        /// affected by the last one. An empty array runs nothing, commits and returns -99; any
        /// failure rolls back all statements and returns -999 with the message.
        /// </summary>
        public int ExecuteNonQuery(string[] SQLs, string strCon, out string strExMsg)
        {
            int rs = -99;
            SqlTransaction transaction = null;
            SqlCommand cmd = new SqlCommand();
            try
            {
                strExMsg = "";
                using (SqlConnection connection = new SqlConnection(strCon))
                {
                    connection.Open();
                    cmd.Connection = connection;
                    // The transaction must be attached to the command before executing, because
                    // SqlClient rejects commands on a connection with a pending transaction
                    // otherwise.
                    transaction = connection.BeginTransaction();
                    cmd.Transaction = transaction;
                    for (int i = 0; i < SQLs.Length; i++)
                    {
                        cmd.CommandText = SQLs[i];
                        rs = cmd.ExecuteNonQuery();
                    }
                    // Commit happens only after every statement has run, so either all take effect
                    // or none do.
                    transaction.Commit();
                }
                return rs;
            }
            catch (Exception e)
            {
                // transaction is still null if opening the connection failed, so rollback is
                // skipped in that case.
                if (transaction != null) transaction.Rollback();
                strExMsg = e.Message;
                return rs = -999;
            }
        }

        /// <summary>
        /// Runs cmd.exe hidden with the given arguments, waits for it and returns its exit code as
        /// text; an exception returns its message instead.
        /// </summary>
        public string RunCommand(string strArguments, bool bRunAsAdmin)
        {
            string strResult = "";
            try
            {
                Process myProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.FileName = "cmd.exe";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                SetText(string.Format(" OsVersionMajor:  {0} \r\n", osVersionMajor));
                // The "runas" verb asks Windows to start cmd elevated, which can show a UAC prompt
                // before sc runs.
                if (bRunAsAdmin)
                {
                    startInfo.Verb = "runas";
                }
                startInfo.Arguments = strArguments;

                myProcess.StartInfo = startInfo;

                myProcess.Start();
                // Blocks the worker thread until sc finishes, so steps stay strictly sequential.
                myProcess.WaitForExit();

                // Success is judged by callers on this text, so "0" must stay the exact format for
                // a zero exit code.
                strResult = myProcess.ExitCode.ToString();
                myProcess.Dispose();
            }
            catch (Exception ex)
            {
                strResult = ex.Message;
            }
            return strResult;
        }

        /// <summary>
        /// Appends text to the results box from any thread.
        /// </summary>
        delegate void SetTextCallback(string text);
        private void SetText(string text)
        {
            if (this.rTxtResult.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                // On a worker thread the call re-enters SetText on the UI thread; Invoke waits, so
                // log lines keep their order.
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.rTxtResult.AppendText(text);
            }
        }

        /// <summary>
        /// Joins all lines of a file into one string, each prefixed by a space, so line breaks
        /// become spaces: lines "SELECT 1" and "FROM t" give " SELECT 1 FROM t". A missing file or
        /// read error returns "".
        /// </summary>
        private string ReadTxt(string paths)
        {
            string strTxt = "";
            string strExMsg = "";
            try
            {
                if (File.Exists(paths))
                {
                    strTxt = "";
                    string[] lines = File.ReadAllLines(paths);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        strTxt += " " + lines[i];
                    }
                }
            }
            catch (Exception ex)
            {
                strTxt = "";
                strExMsg = ex.Message;
                SetText(" ReadTxt Error: " + strExMsg);
            }
            return strTxt;
        }

        /// <summary>
        /// Splits on any character of the separator and drops empty pieces; if nothing remains it
        /// returns null instead of an empty array.
        /// </summary>
        private string[] ProcessText(string strInput, string strSeparator)
        {
            string[] sArray = strInput.Split(strSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // Example: ";;" gives no pieces and null, while "a;;b" gives "a" and "b".
            if (sArray != null && sArray.Length == 0)
            {
                sArray = null;
            }
            return sArray;
        }

        /// <summary>
        /// Recreates the source folder tree under the destination, then copies every file,
        /// overwriting existing ones.
        /// </summary>
        private bool CopyAllFileinFolder(string Source, string Destination)
        {
            bool result = true;
            try
            {
                // A missing source folder is not an error: nothing is copied and the result stays
                // true.
                if (Directory.Exists(Source))
                {
                    if (!Directory.Exists(Destination))
                        Directory.CreateDirectory(Destination);
                    // Folders are created first so every file copy below has its target directory.
                    foreach (string dirPath in Directory.GetDirectories(Source, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(dirPath.Replace(Source, Destination));

                    // Each target path is the source path with the source prefix replaced, e.g.
                    // "...\Applications\PumpService\PumpService.exe" becomes
                    // "<destination>\PumpService\PumpService.exe".
                    foreach (string newPath in Directory.GetFiles(Source, "*.*", SearchOption.AllDirectories))
                        File.Copy(newPath, newPath.Replace(Source, Destination), true);
                }
            }
            catch (Exception ex)
            {
                result = false;
                SetText(" CopyFile Error: " + ex.Message);
            }
            return result;
        }
    }
}
