namespace ZaldaNia
{
    partial class TankUc
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.txtNo = new System.Windows.Forms.TextBox();
            this.txtTankId = new System.Windows.Forms.TextBox();
            this.txtTankName = new System.Windows.Forms.TextBox();
            this.txtTankCodeStatus = new System.Windows.Forms.TextBox();
            this.txtTotalVolume = new System.Windows.Forms.TextBox();
            this.txtWaterVolume = new System.Windows.Forms.TextBox();
            this.txtTempEvg = new System.Windows.Forms.TextBox();
            this.txtWaterLevel = new System.Windows.Forms.TextBox();
            this.txtTotalLevel = new System.Windows.Forms.TextBox();
            this.txtTemp1 = new System.Windows.Forms.TextBox();
            this.txtTemp2 = new System.Windows.Forms.TextBox();
            this.txtTemp3 = new System.Windows.Forms.TextBox();
            this.txtTemp4 = new System.Windows.Forms.TextBox();
            this.txtTemp5 = new System.Windows.Forms.TextBox();
            this.txtTCv15 = new System.Windows.Forms.TextBox();
            this.txtComStatus = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtNo
            // 
            this.txtNo.Location = new System.Drawing.Point(10, 3);
            this.txtNo.Name = "txtNo";
            this.txtNo.Size = new System.Drawing.Size(30, 26);
            this.txtNo.TabIndex = 0;
            // 
            // txtTankId
            // 
            this.txtTankId.Location = new System.Drawing.Point(40, 3);
            this.txtTankId.Name = "txtTankId";
            this.txtTankId.Size = new System.Drawing.Size(60, 26);
            this.txtTankId.TabIndex = 1;
            // 
            // txtTankName
            // 
            this.txtTankName.Location = new System.Drawing.Point(100, 3);
            this.txtTankName.Name = "txtTankName";
            this.txtTankName.Size = new System.Drawing.Size(100, 26);
            this.txtTankName.TabIndex = 2;
            // 
            // txtTankCodeStatus
            // 
            this.txtTankCodeStatus.Location = new System.Drawing.Point(200, 3);
            this.txtTankCodeStatus.Name = "txtTankCodeStatus";
            this.txtTankCodeStatus.Size = new System.Drawing.Size(50, 26);
            this.txtTankCodeStatus.TabIndex = 3;
            // 
            // txtTotalVolume
            // 
            this.txtTotalVolume.Location = new System.Drawing.Point(250, 3);
            this.txtTotalVolume.Name = "txtTotalVolume";
            this.txtTotalVolume.Size = new System.Drawing.Size(80, 26);
            this.txtTotalVolume.TabIndex = 4;
            // 
            // txtWaterVolume
            // 
            this.txtWaterVolume.Location = new System.Drawing.Point(330, 3);
            this.txtWaterVolume.Name = "txtWaterVolume";
            this.txtWaterVolume.Size = new System.Drawing.Size(80, 26);
            this.txtWaterVolume.TabIndex = 5;
            // 
            // txtTempEvg
            // 
            this.txtTempEvg.Location = new System.Drawing.Point(410, 3);
            this.txtTempEvg.Name = "txtTempEvg";
            this.txtTempEvg.Size = new System.Drawing.Size(70, 26);
            this.txtTempEvg.TabIndex = 6;
            // 
            // txtWaterLevel
            // 
            this.txtWaterLevel.Location = new System.Drawing.Point(480, 3);
            this.txtWaterLevel.Name = "txtWaterLevel";
            this.txtWaterLevel.Size = new System.Drawing.Size(80, 26);
            this.txtWaterLevel.TabIndex = 7;
            // 
            // txtTotalLevel
            // 
            this.txtTotalLevel.Location = new System.Drawing.Point(560, 3);
            this.txtTotalLevel.Name = "txtTotalLevel";
            this.txtTotalLevel.Size = new System.Drawing.Size(80, 26);
            this.txtTotalLevel.TabIndex = 8;
            // 
            // txtTemp1
            // 
            this.txtTemp1.Location = new System.Drawing.Point(640, 3);
            this.txtTemp1.Name = "txtTemp1";
            this.txtTemp1.Size = new System.Drawing.Size(60, 26);
            this.txtTemp1.TabIndex = 9;
            // 
            // txtTemp2
            // 
            this.txtTemp2.Location = new System.Drawing.Point(700, 3);
            this.txtTemp2.Name = "txtTemp2";
            this.txtTemp2.Size = new System.Drawing.Size(60, 26);
            this.txtTemp2.TabIndex = 10;
            // 
            // txtTemp3
            // 
            this.txtTemp3.Location = new System.Drawing.Point(760, 3);
            this.txtTemp3.Name = "txtTemp3";
            this.txtTemp3.Size = new System.Drawing.Size(60, 26);
            this.txtTemp3.TabIndex = 11;
            // 
            // txtTemp4
            // 
            this.txtTemp4.Location = new System.Drawing.Point(820, 3);
            this.txtTemp4.Name = "txtTemp4";
            this.txtTemp4.Size = new System.Drawing.Size(60, 26);
            this.txtTemp4.TabIndex = 12;
            // 
            // txtTemp5
            // 
            this.txtTemp5.Location = new System.Drawing.Point(880, 3);
            this.txtTemp5.Name = "txtTemp5";
            this.txtTemp5.Size = new System.Drawing.Size(60, 26);
            this.txtTemp5.TabIndex = 13;
            // 
            // txtTCv15
            // 
            this.txtTCv15.Location = new System.Drawing.Point(940, 3);
            this.txtTCv15.Name = "txtTCv15";
            this.txtTCv15.Size = new System.Drawing.Size(80, 26);
            this.txtTCv15.TabIndex = 14;
            // 
            // txtComStatus
            // 
            this.txtComStatus.Location = new System.Drawing.Point(1020, 3);
            this.txtComStatus.Name = "txtComStatus";
            this.txtComStatus.Size = new System.Drawing.Size(60, 26);
            this.txtComStatus.TabIndex = 15;
            // 
            // TankUc
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtNo);
            this.Controls.Add(this.txtTankId);
            this.Controls.Add(this.txtTankName);
            this.Controls.Add(this.txtTankCodeStatus);
            this.Controls.Add(this.txtTotalVolume);
            this.Controls.Add(this.txtWaterVolume);
            this.Controls.Add(this.txtTempEvg);
            this.Controls.Add(this.txtWaterLevel);
            this.Controls.Add(this.txtTotalLevel);
            this.Controls.Add(this.txtTemp1);
            this.Controls.Add(this.txtTemp2);
            this.Controls.Add(this.txtTemp3);
            this.Controls.Add(this.txtTemp4);
            this.Controls.Add(this.txtTemp5);
            this.Controls.Add(this.txtTCv15);
            this.Controls.Add(this.txtComStatus);
            this.Name = "TankUc";
            this.Size = new System.Drawing.Size(1090, 38);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox txtNo;
        private System.Windows.Forms.TextBox txtTankId;
        private System.Windows.Forms.TextBox txtTankName;
        private System.Windows.Forms.TextBox txtTankCodeStatus;
        private System.Windows.Forms.TextBox txtTotalVolume;
        private System.Windows.Forms.TextBox txtWaterVolume;
        private System.Windows.Forms.TextBox txtTempEvg;
        private System.Windows.Forms.TextBox txtWaterLevel;
        private System.Windows.Forms.TextBox txtTotalLevel;
        private System.Windows.Forms.TextBox txtTemp1;
        private System.Windows.Forms.TextBox txtTemp2;
        private System.Windows.Forms.TextBox txtTemp3;
        private System.Windows.Forms.TextBox txtTemp4;
        private System.Windows.Forms.TextBox txtTemp5;
        private System.Windows.Forms.TextBox txtTCv15;
        private System.Windows.Forms.TextBox txtComStatus;
    }
}
