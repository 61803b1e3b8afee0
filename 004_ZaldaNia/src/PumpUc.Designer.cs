namespace ZaldaNia
{
    partial class PumpUc
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.txtPumpId = new System.Windows.Forms.TextBox();
            this.txtPumpStatus = new System.Windows.Forms.TextBox();
            this.txtSalePrice = new System.Windows.Forms.TextBox();
            this.txtVolume = new System.Windows.Forms.TextBox();
            this.txtAmount = new System.Windows.Forms.TextBox();
            this.txtCommStatus = new System.Windows.Forms.TextBox();
            this.txtPumpName = new System.Windows.Forms.TextBox();
            this.txtNo = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtPumpId
            // 
            this.txtPumpId.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.txtPumpId.Location = new System.Drawing.Point(40, 3);
            this.txtPumpId.Name = "txtPumpId";
            this.txtPumpId.Size = new System.Drawing.Size(80, 26);
            this.txtPumpId.TabIndex = 0;
            // 
            // txtPumpStatus
            // 
            this.txtPumpStatus.Location = new System.Drawing.Point(220, 3);
            this.txtPumpStatus.Name = "txtPumpStatus";
            this.txtPumpStatus.Size = new System.Drawing.Size(60, 26);
            this.txtPumpStatus.TabIndex = 1;
            // 
            // txtSalePrice
            // 
            this.txtSalePrice.Location = new System.Drawing.Point(280, 3);
            this.txtSalePrice.Name = "txtSalePrice";
            this.txtSalePrice.Size = new System.Drawing.Size(80, 26);
            this.txtSalePrice.TabIndex = 2;
            // 
            // txtVolume
            // 
            this.txtVolume.Location = new System.Drawing.Point(360, 3);
            this.txtVolume.Name = "txtVolume";
            this.txtVolume.Size = new System.Drawing.Size(80, 26);
            this.txtVolume.TabIndex = 3;
            // 
            // txtAmount
            // 
            this.txtAmount.Location = new System.Drawing.Point(440, 3);
            this.txtAmount.Name = "txtAmount";
            this.txtAmount.Size = new System.Drawing.Size(80, 26);
            this.txtAmount.TabIndex = 4;
            // 
            // txtCommStatus
            // 
            this.txtCommStatus.Location = new System.Drawing.Point(520, 3);
            this.txtCommStatus.Name = "txtCommStatus";
            this.txtCommStatus.Size = new System.Drawing.Size(60, 26);
            this.txtCommStatus.TabIndex = 5;
            // 
            // txtPumpName
            // 
            this.txtPumpName.Location = new System.Drawing.Point(120, 3);
            this.txtPumpName.Name = "txtPumpName";
            this.txtPumpName.Size = new System.Drawing.Size(100, 26);
            this.txtPumpName.TabIndex = 6;
            // 
            // txtNo
            // 
            this.txtNo.Location = new System.Drawing.Point(10, 3);
            this.txtNo.Name = "txtNo";
            this.txtNo.Size = new System.Drawing.Size(30, 26);
            this.txtNo.TabIndex = 7;
            // 
            // PumpUc
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtNo);
            this.Controls.Add(this.txtPumpName);
            this.Controls.Add(this.txtCommStatus);
            this.Controls.Add(this.txtAmount);
            this.Controls.Add(this.txtVolume);
            this.Controls.Add(this.txtSalePrice);
            this.Controls.Add(this.txtPumpStatus);
            this.Controls.Add(this.txtPumpId);
            this.Name = "PumpUc";
            this.Size = new System.Drawing.Size(590, 38);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox txtPumpId;
        private System.Windows.Forms.TextBox txtPumpStatus;
        private System.Windows.Forms.TextBox txtSalePrice;
        private System.Windows.Forms.TextBox txtVolume;
        private System.Windows.Forms.TextBox txtAmount;
        private System.Windows.Forms.TextBox txtCommStatus;
        private System.Windows.Forms.TextBox txtPumpName;
        private System.Windows.Forms.TextBox txtNo;
    }
}
