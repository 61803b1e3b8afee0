namespace AddONTools
{
    partial class AddONForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddONForm));
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.rTxtResult = new System.Windows.Forms.RichTextBox();
            this.txtSqlServerName = new System.Windows.Forms.TextBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.panelSqlLogin = new System.Windows.Forms.Panel();
            this.txtSqlUid = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtSqlPwd = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.panelBtn = new System.Windows.Forms.Panel();
            this.btnConvertTankLog = new System.Windows.Forms.Button();
            this.btnConvertUnitLog = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.rbWindowLogon = new System.Windows.Forms.RadioButton();
            this.rbSQLServerLogin = new System.Windows.Forms.RadioButton();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panelSqlLogin.SuspendLayout();
            this.panelBtn.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.rTxtResult);
            this.tabPage1.Controls.Add(this.txtSqlServerName);
            this.tabPage1.Controls.Add(this.panel2);
            this.tabPage1.Controls.Add(this.panelSqlLogin);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this.panelBtn);
            this.tabPage1.Controls.Add(this.rbWindowLogon);
            this.tabPage1.Controls.Add(this.rbSQLServerLogin);
            this.tabPage1.Location = new System.Drawing.Point(4, 29);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(580, 493);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "ConvertLog";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // rTxtResult
            // 
            this.rTxtResult.BackColor = System.Drawing.SystemColors.ControlLight;
            this.rTxtResult.Location = new System.Drawing.Point(0, 0);
            this.rTxtResult.Name = "rTxtResult";
            this.rTxtResult.Size = new System.Drawing.Size(576, 218);
            this.rTxtResult.TabIndex = 30;
            this.rTxtResult.Text = "";
            // 
            // txtSqlServerName
            // 
            this.txtSqlServerName.Location = new System.Drawing.Point(163, 224);
            this.txtSqlServerName.Name = "txtSqlServerName";
            this.txtSqlServerName.Size = new System.Drawing.Size(308, 26);
            this.txtSqlServerName.TabIndex = 21;
            // 
            // panel2
            // 
            this.panel2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panel2.BackColor = System.Drawing.SystemColors.ControlLight;
            this.panel2.Controls.Add(this.label2);
            this.panel2.Location = new System.Drawing.Point(-4, 450);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(580, 42);
            this.panel2.TabIndex = 27;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(24, 13);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(165, 20);
            this.label2.TabIndex = 17;
            this.label2.Text = "Copyright © Welbebex 2023";
            // 
            // panelSqlLogin
            // 
            this.panelSqlLogin.Controls.Add(this.txtSqlUid);
            this.panelSqlLogin.Controls.Add(this.label4);
            this.panelSqlLogin.Controls.Add(this.txtSqlPwd);
            this.panelSqlLogin.Controls.Add(this.label5);
            this.panelSqlLogin.Location = new System.Drawing.Point(35, 327);
            this.panelSqlLogin.Name = "panelSqlLogin";
            this.panelSqlLogin.Size = new System.Drawing.Size(332, 100);
            this.panelSqlLogin.TabIndex = 28;
            // 
            // txtSqlUid
            // 
            this.txtSqlUid.Location = new System.Drawing.Point(128, 13);
            this.txtSqlUid.Name = "txtSqlUid";
            this.txtSqlUid.Size = new System.Drawing.Size(201, 26);
            this.txtSqlUid.TabIndex = 12;
            this.txtSqlUid.Text = "sa";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(11, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(84, 20);
            this.label4.TabIndex = 11;
            this.label4.Text = "SQL Login";
            // 
            // txtSqlPwd
            // 
            this.txtSqlPwd.Location = new System.Drawing.Point(128, 53);
            this.txtSqlPwd.Name = "txtSqlPwd";
            this.txtSqlPwd.PasswordChar = '*';
            this.txtSqlPwd.Size = new System.Drawing.Size(201, 26);
            this.txtSqlPwd.TabIndex = 13;
            this.txtSqlPwd.Text = "YOUR_SQL_PASSWORD";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(11, 56);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(78, 20);
            this.label5.TabIndex = 14;
            this.label5.Text = "Password";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 229);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(137, 20);
            this.label1.TabIndex = 22;
            this.label1.Text = "SQL Server Name";
            // 
            // panelBtn
            // 
            this.panelBtn.Controls.Add(this.btnConvertTankLog);
            this.panelBtn.Controls.Add(this.btnConvertUnitLog);
            this.panelBtn.Controls.Add(this.btnExit);
            this.panelBtn.Location = new System.Drawing.Point(376, 286);
            this.panelBtn.Name = "panelBtn";
            this.panelBtn.Size = new System.Drawing.Size(200, 158);
            this.panelBtn.TabIndex = 29;
            // 
            // btnConvertTankLog
            // 
            this.btnConvertTankLog.Location = new System.Drawing.Point(19, 65);
            this.btnConvertTankLog.Name = "btnConvertTankLog";
            this.btnConvertTankLog.Size = new System.Drawing.Size(158, 42);
            this.btnConvertTankLog.TabIndex = 11;
            this.btnConvertTankLog.Text = "ConvertTankLog";
            this.btnConvertTankLog.UseVisualStyleBackColor = true;
            this.btnConvertTankLog.Click += new System.EventHandler(this.btnConvertTankLog_Click);
            // 
            // btnConvertUnitLog
            // 
            this.btnConvertUnitLog.Location = new System.Drawing.Point(19, 17);
            this.btnConvertUnitLog.Name = "btnConvertUnitLog";
            this.btnConvertUnitLog.Size = new System.Drawing.Size(158, 42);
            this.btnConvertUnitLog.TabIndex = 9;
            this.btnConvertUnitLog.Text = "ConvertUnitLog";
            this.btnConvertUnitLog.UseVisualStyleBackColor = true;
            this.btnConvertUnitLog.Click += new System.EventHandler(this.btnConvertUnitlog_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(19, 113);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(158, 42);
            this.btnExit.TabIndex = 10;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // rbWindowLogon
            // 
            this.rbWindowLogon.AutoSize = true;
            this.rbWindowLogon.Location = new System.Drawing.Point(166, 267);
            this.rbWindowLogon.Name = "rbWindowLogon";
            this.rbWindowLogon.Size = new System.Drawing.Size(180, 24);
            this.rbWindowLogon.TabIndex = 25;
            this.rbWindowLogon.TabStop = true;
            this.rbWindowLogon.Text = "Use Windows Logon";
            this.rbWindowLogon.UseVisualStyleBackColor = true;
            this.rbWindowLogon.CheckedChanged += new System.EventHandler(this.rbWindowLogon_CheckedChanged);
            // 
            // rbSQLServerLogin
            // 
            this.rbSQLServerLogin.AutoSize = true;
            this.rbSQLServerLogin.Location = new System.Drawing.Point(166, 297);
            this.rbSQLServerLogin.Name = "rbSQLServerLogin";
            this.rbSQLServerLogin.Size = new System.Drawing.Size(159, 24);
            this.rbSQLServerLogin.TabIndex = 26;
            this.rbSQLServerLogin.TabStop = true;
            this.rbSQLServerLogin.Text = "SQL Server Login";
            this.rbSQLServerLogin.UseVisualStyleBackColor = true;
            this.rbSQLServerLogin.CheckedChanged += new System.EventHandler(this.rbSQLServerLogin_CheckedChanged);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Location = new System.Drawing.Point(12, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(588, 526);
            this.tabControl1.TabIndex = 31;
            // 
            // AddONForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(606, 548);
            this.Controls.Add(this.tabControl1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AddONForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AddOnTools";
            this.Load += new System.EventHandler(this.AddONForm_Load);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panelSqlLogin.ResumeLayout(false);
            this.panelSqlLogin.PerformLayout();
            this.panelBtn.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.RichTextBox rTxtResult;
        private System.Windows.Forms.TextBox txtSqlServerName;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panelSqlLogin;
        private System.Windows.Forms.TextBox txtSqlUid;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtSqlPwd;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panelBtn;
        private System.Windows.Forms.Button btnConvertUnitLog;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.RadioButton rbWindowLogon;
        private System.Windows.Forms.RadioButton rbSQLServerLogin;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.Button btnConvertTankLog;
    }
}
