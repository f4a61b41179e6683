namespace Com.Talvenor.CdcCdcCommon
{
    partial class SplashScreen
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SplashScreen));
            this.uxBkgPicture = new System.Windows.Forms.PictureBox();
            this.uxClose = new System.Windows.Forms.Button();
            this.uxLicense = new System.Windows.Forms.Button();
            this.uxExpiryMsg = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.uxBkgPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // uxBkgPicture
            // 
            this.uxBkgPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxBkgPicture.ErrorImage = null;
            this.uxBkgPicture.Image = ((System.Drawing.Image)(resources.GetObject("uxBkgPicture.Image")));
            this.uxBkgPicture.Location = new System.Drawing.Point(0, 0);
            this.uxBkgPicture.Name = "uxBkgPicture";
            this.uxBkgPicture.Size = new System.Drawing.Size(450, 300);
            this.uxBkgPicture.TabIndex = 0;
            this.uxBkgPicture.TabStop = false;
            // 
            // uxClose
            // 
            this.uxClose.Location = new System.Drawing.Point(363, 265);
            this.uxClose.Name = "uxClose";
            this.uxClose.Size = new System.Drawing.Size(75, 23);
            this.uxClose.TabIndex = 1;
            this.uxClose.Text = "Close";
            this.uxClose.UseVisualStyleBackColor = true;
            this.uxClose.Click += new System.EventHandler(this.uxClose_Click);
            // 
            // uxLicense
            // 
            this.uxLicense.Location = new System.Drawing.Point(282, 265);
            this.uxLicense.Name = "uxLicense";
            this.uxLicense.Size = new System.Drawing.Size(75, 23);
            this.uxLicense.TabIndex = 2;
            this.uxLicense.Text = "License";
            this.uxLicense.UseVisualStyleBackColor = true;
            this.uxLicense.Click += new System.EventHandler(this.uxLicense_Click);
            // 
            // uxExpiryMsg
            // 
            this.uxExpiryMsg.AutoSize = true;
            this.uxExpiryMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxExpiryMsg.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.uxExpiryMsg.LinkColor = System.Drawing.Color.Red;
            this.uxExpiryMsg.Location = new System.Drawing.Point(29, 186);
            this.uxExpiryMsg.Name = "uxExpiryMsg";
            this.uxExpiryMsg.Size = new System.Drawing.Size(409, 15);
            this.uxExpiryMsg.TabIndex = 4;
            this.uxExpiryMsg.TabStop = true;
            this.uxExpiryMsg.Text = "This version has expired, go to www.product-updates.example and download upgrade.";
            this.uxExpiryMsg.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.uxExpiryMsg_LinkClicked);
            // 
            // SplashScreen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 300);
            this.ControlBox = false;
            this.Controls.Add(this.uxExpiryMsg);
            this.Controls.Add(this.uxLicense);
            this.Controls.Add(this.uxClose);
            this.Controls.Add(this.uxBkgPicture);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximumSize = new System.Drawing.Size(450, 300);
            this.MinimumSize = new System.Drawing.Size(450, 300);
            this.Name = "SplashScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SplashScreen";
            this.Shown += new System.EventHandler(this.SplashScreen_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.uxBkgPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.PictureBox uxBkgPicture;
        private System.Windows.Forms.Button uxClose;
        private System.Windows.Forms.Button uxLicense;
        private System.Windows.Forms.LinkLabel uxExpiryMsg;
    }
}
