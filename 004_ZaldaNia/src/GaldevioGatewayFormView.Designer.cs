namespace ZaldaNia
{
    partial class GaldevioGatewayFormView
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GaldevioGatewayFormView));
            this.tPagePumpTankLive = new System.Windows.Forms.TabPage();
            this.panelPumpLive = new System.Windows.Forms.Panel();
            this.panelHeader = new System.Windows.Forms.Panel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.panelTankPump = new System.Windows.Forms.Panel();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.tPagePumpTankLive.SuspendLayout();
            this.panelHeader.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tPagePumpTankLive
            // 
            this.tPagePumpTankLive.AutoScroll = true;
            this.tPagePumpTankLive.Controls.Add(this.panelPumpLive);
            this.tPagePumpTankLive.Controls.Add(this.panelHeader);
            this.tPagePumpTankLive.Location = new System.Drawing.Point(4, 29);
            this.tPagePumpTankLive.Name = "tPagePumpTankLive";
            this.tPagePumpTankLive.Padding = new System.Windows.Forms.Padding(3);
            this.tPagePumpTankLive.Size = new System.Drawing.Size(1770, 587);
            this.tPagePumpTankLive.TabIndex = 0;
            this.tPagePumpTankLive.Text = "PumpTankLive";
            this.tPagePumpTankLive.UseVisualStyleBackColor = true;
            // 
            // panelPumpLive
            // 
            this.panelPumpLive.AutoScroll = true;
            this.panelPumpLive.Dock = System.Windows.Forms.DockStyle.Left;
            this.panelPumpLive.Location = new System.Drawing.Point(3, 51);
            this.panelPumpLive.Name = "panelPumpLive";
            this.panelPumpLive.Size = new System.Drawing.Size(615, 533);
            this.panelPumpLive.TabIndex = 0;
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.Gainsboro;
            this.panelHeader.Controls.Add(this.txtStatus);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(3, 3);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1764, 48);
            this.panelHeader.TabIndex = 4;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tPagePumpTankLive);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(1778, 620);
            this.tabControl1.TabIndex = 0;
            // 
            // panelTankPump
            // 
            this.panelTankPump.Location = new System.Drawing.Point(0, 0);
            this.panelTankPump.Name = "panelTankPump";
            this.panelTankPump.Size = new System.Drawing.Size(200, 100);
            this.panelTankPump.TabIndex = 0;
            // 
            // txtStatus
            // 
            this.txtStatus.Dock = System.Windows.Forms.DockStyle.Right;
            this.txtStatus.Location = new System.Drawing.Point(1664, 0);
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new System.Drawing.Size(100, 26);
            this.txtStatus.TabIndex = 0;
            // 
            // GaldevioGatewayFormView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(1778, 620);
            this.Controls.Add(this.tabControl1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "GaldevioGatewayFormView";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GaldevioView";
            this.tPagePumpTankLive.ResumeLayout(false);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabPage tPagePumpTankLive;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.Panel panelTankPump;
        private System.Windows.Forms.Panel panelPumpLive;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox txtStatus;
    }
}
