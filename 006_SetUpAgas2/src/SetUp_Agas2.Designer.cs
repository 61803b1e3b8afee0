namespace SetUp_Agas2
{
    partial class SetUp_Agas2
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SetUp_Agas2));
            this.txtSqlServerName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.txtAgasDir = new System.Windows.Forms.TextBox();
            this.rbWindowLogon = new System.Windows.Forms.RadioButton();
            this.rbSQLServerLogin = new System.Windows.Forms.RadioButton();
            this.btnInstall = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.txtSqlPwd = new System.Windows.Forms.TextBox();
            this.txtSqlUid = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.panelSqlLogin = new System.Windows.Forms.Panel();
            this.panelBtn = new System.Windows.Forms.Panel();
            this.rTxtResult = new System.Windows.Forms.RichTextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtSetUpDir = new System.Windows.Forms.TextBox();
            this.panel2.SuspendLayout();
            this.panelSqlLogin.SuspendLayout();
            this.panelBtn.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtSqlServerName
            // 
            this.txtSqlServerName.Location = new System.Drawing.Point(148, 127);
            this.txtSqlServerName.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtSqlServerName.Name = "txtSqlServerName";
            this.txtSqlServerName.Size = new System.Drawing.Size(207, 20);
            this.txtSqlServerName.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(47, 130);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "SQL Server Name";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(47, 182);
            this.label3.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(76, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Agas Directory";
            // 
            // txtAgasDir
            // 
            this.txtAgasDir.Enabled = false;
            this.txtAgasDir.Location = new System.Drawing.Point(148, 178);
            this.txtAgasDir.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtAgasDir.Name = "txtAgasDir";
            this.txtAgasDir.Size = new System.Drawing.Size(207, 20);
            this.txtAgasDir.TabIndex = 5;
            this.txtAgasDir.Text = "C:\\CHXDTCY";
            // 
            // rbWindowLogon
            // 
            this.rbWindowLogon.AutoSize = true;
            this.rbWindowLogon.Location = new System.Drawing.Point(148, 211);
            this.rbWindowLogon.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.rbWindowLogon.Name = "rbWindowLogon";
            this.rbWindowLogon.Size = new System.Drawing.Size(124, 17);
            this.rbWindowLogon.TabIndex = 7;
            this.rbWindowLogon.TabStop = true;
            this.rbWindowLogon.Text = "Use Windows Logon";
            this.rbWindowLogon.UseVisualStyleBackColor = true;
            this.rbWindowLogon.CheckedChanged += new System.EventHandler(this.rbWindowLogon_CheckedChanged);
            // 
            // rbSQLServerLogin
            // 
            this.rbSQLServerLogin.AutoSize = true;
            this.rbSQLServerLogin.Location = new System.Drawing.Point(148, 230);
            this.rbSQLServerLogin.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.rbSQLServerLogin.Name = "rbSQLServerLogin";
            this.rbSQLServerLogin.Size = new System.Drawing.Size(109, 17);
            this.rbSQLServerLogin.TabIndex = 8;
            this.rbSQLServerLogin.TabStop = true;
            this.rbSQLServerLogin.Text = "SQL Server Login";
            this.rbSQLServerLogin.UseVisualStyleBackColor = true;
            this.rbSQLServerLogin.CheckedChanged += new System.EventHandler(this.rbSQLServerLogin_CheckedChanged);
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new System.Drawing.Point(13, 8);
            this.btnInstall.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(105, 27);
            this.btnInstall.TabIndex = 9;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(13, 42);
            this.btnExit.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(105, 27);
            this.btnExit.TabIndex = 10;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // txtSqlPwd
            // 
            this.txtSqlPwd.Location = new System.Drawing.Point(85, 34);
            this.txtSqlPwd.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtSqlPwd.Name = "txtSqlPwd";
            this.txtSqlPwd.PasswordChar = '*';
            this.txtSqlPwd.Size = new System.Drawing.Size(135, 20);
            this.txtSqlPwd.TabIndex = 13;
            this.txtSqlPwd.Text = "<sql-password>";
            // 
            // txtSqlUid
            // 
            this.txtSqlUid.Location = new System.Drawing.Point(85, 8);
            this.txtSqlUid.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtSqlUid.Name = "txtSqlUid";
            this.txtSqlUid.Size = new System.Drawing.Size(135, 20);
            this.txtSqlUid.TabIndex = 12;
            this.txtSqlUid.Text = "sa";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(7, 10);
            this.label4.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(57, 13);
            this.label4.TabIndex = 11;
            this.label4.Text = "SQL Login";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(7, 36);
            this.label5.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 13);
            this.label5.TabIndex = 14;
            this.label5.Text = "Password";
            // 
            // panel2
            // 
            this.panel2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panel2.BackColor = System.Drawing.SystemColors.ControlLight;
            this.panel2.Controls.Add(this.label2);
            this.panel2.Location = new System.Drawing.Point(-1, 340);
            this.panel2.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(451, 31);
            this.panel2.TabIndex = 17;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 8);
            this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(114, 13);
            this.label2.TabIndex = 17;
            this.label2.Text = "Copyright © Welbebex 2023";
            // 
            // panelSqlLogin
            // 
            this.panelSqlLogin.Controls.Add(this.txtSqlUid);
            this.panelSqlLogin.Controls.Add(this.label4);
            this.panelSqlLogin.Controls.Add(this.txtSqlPwd);
            this.panelSqlLogin.Controls.Add(this.label5);
            this.panelSqlLogin.Location = new System.Drawing.Point(61, 250);
            this.panelSqlLogin.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.panelSqlLogin.Name = "panelSqlLogin";
            this.panelSqlLogin.Size = new System.Drawing.Size(221, 65);
            this.panelSqlLogin.TabIndex = 18;
            // 
            // panelBtn
            // 
            this.panelBtn.Controls.Add(this.btnInstall);
            this.panelBtn.Controls.Add(this.btnExit);
            this.panelBtn.Location = new System.Drawing.Point(309, 250);
            this.panelBtn.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.panelBtn.Name = "panelBtn";
            this.panelBtn.Size = new System.Drawing.Size(133, 76);
            this.panelBtn.TabIndex = 19;
            // 
            // rTxtResult
            // 
            this.rTxtResult.BackColor = System.Drawing.SystemColors.ControlLight;
            this.rTxtResult.Location = new System.Drawing.Point(-1, -1);
            this.rTxtResult.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.rTxtResult.Name = "rTxtResult";
            this.rTxtResult.Size = new System.Drawing.Size(453, 124);
            this.rTxtResult.TabIndex = 20;
            this.rTxtResult.Text = "";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(47, 157);
            this.label6.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(75, 13);
            this.label6.TabIndex = 22;
            this.label6.Text = "Data Directory";
            // 
            // txtSetUpDir
            // 
            this.txtSetUpDir.Location = new System.Drawing.Point(148, 154);
            this.txtSetUpDir.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtSetUpDir.Name = "txtSetUpDir";
            this.txtSetUpDir.Size = new System.Drawing.Size(207, 20);
            this.txtSetUpDir.TabIndex = 21;
            // 
            // SetUp_Agas2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(451, 371);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.txtSetUpDir);
            this.Controls.Add(this.rTxtResult);
            this.Controls.Add(this.panelBtn);
            this.Controls.Add(this.panelSqlLogin);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.rbSQLServerLogin);
            this.Controls.Add(this.rbWindowLogon);
            this.Controls.Add(this.txtAgasDir);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtSqlServerName);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.Name = "SetUp_Agas2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Set Up for Agas";
            this.Load += new System.EventHandler(this.SetUp_Agas2_Load);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panelSqlLogin.ResumeLayout(false);
            this.panelSqlLogin.PerformLayout();
            this.panelBtn.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox txtSqlServerName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtAgasDir;
        private System.Windows.Forms.RadioButton rbWindowLogon;
        private System.Windows.Forms.RadioButton rbSQLServerLogin;
        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.TextBox txtSqlPwd;
        private System.Windows.Forms.TextBox txtSqlUid;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panelSqlLogin;
        private System.Windows.Forms.Panel panelBtn;
        private System.Windows.Forms.RichTextBox rTxtResult;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox txtSetUpDir;
        private System.ComponentModel.BackgroundWorker backgroundWorkerSetUp = new System.ComponentModel.BackgroundWorker();
    }
}
