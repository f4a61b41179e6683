namespace Com.PelreNia.ChangeDataCapture
{
  partial class DatabaseConnection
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
          this.uxServerName = new System.Windows.Forms.ComboBox();
          this.uxAuthentication = new System.Windows.Forms.ComboBox();
          this.uxDatabaseName = new System.Windows.Forms.ComboBox();
          this.uxPassword = new System.Windows.Forms.TextBox();
          this.uxLogin = new System.Windows.Forms.ComboBox();
          this.label1 = new System.Windows.Forms.Label();
          this.label2 = new System.Windows.Forms.Label();
          this.label3 = new System.Windows.Forms.Label();
          this.label4 = new System.Windows.Forms.Label();
          this.label5 = new System.Windows.Forms.Label();
          this.uxConnect = new System.Windows.Forms.Button();
          this.uxCancel = new System.Windows.Forms.Button();
          this.pictureBox1 = new System.Windows.Forms.PictureBox();
          this.uxTestConnection = new System.Windows.Forms.Button();
          this.label6 = new System.Windows.Forms.Label();
          ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
          this.SuspendLayout();
          // 
          // uxServerName
          // 
          this.uxServerName.FormattingEnabled = true;
          this.uxServerName.Location = new System.Drawing.Point(149, 74);
          this.uxServerName.Name = "uxServerName";
          this.uxServerName.Size = new System.Drawing.Size(231, 21);
          this.uxServerName.TabIndex = 0;
          this.uxServerName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.uxServerName_KeyDown);
          this.uxServerName.TextChanged += new System.EventHandler(this.uxServerName_TextChanged);
          // 
          // uxAuthentication
          // 
          this.uxAuthentication.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
          this.uxAuthentication.FormattingEnabled = true;
          this.uxAuthentication.Items.AddRange(new object[] {
          "Windows Authentication",
          "SQL Server Authentication"});
          this.uxAuthentication.Location = new System.Drawing.Point(149, 101);
          this.uxAuthentication.Name = "uxAuthentication";
          this.uxAuthentication.Size = new System.Drawing.Size(231, 21);
          this.uxAuthentication.TabIndex = 1;
          this.uxAuthentication.SelectedIndexChanged += new System.EventHandler(this.uxAuthentication_SelectedIndexChanged);
          // 
          // uxDatabaseName
          // 
          this.uxDatabaseName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
          this.uxDatabaseName.FormattingEnabled = true;
          this.uxDatabaseName.Location = new System.Drawing.Point(149, 180);
          this.uxDatabaseName.Name = "uxDatabaseName";
          this.uxDatabaseName.Size = new System.Drawing.Size(231, 21);
          this.uxDatabaseName.TabIndex = 4;
          this.uxDatabaseName.SelectedIndexChanged += new System.EventHandler(this.uxDatabaseName_SelectedIndexChanged);
          // 
          // uxPassword
          // 
          this.uxPassword.Enabled = false;
          this.uxPassword.Location = new System.Drawing.Point(167, 155);
          this.uxPassword.Name = "uxPassword";
          this.uxPassword.PasswordChar = '*';
          this.uxPassword.Size = new System.Drawing.Size(213, 20);
          this.uxPassword.TabIndex = 3;
          this.uxPassword.TextChanged += new System.EventHandler(this.uxPassword_TextChanged);
          // 
          // uxLogin
          // 
          this.uxLogin.Enabled = false;
          this.uxLogin.FormattingEnabled = true;
          this.uxLogin.Location = new System.Drawing.Point(167, 128);
          this.uxLogin.Name = "uxLogin";
          this.uxLogin.Size = new System.Drawing.Size(213, 21);
          this.uxLogin.TabIndex = 2;
          this.uxLogin.SelectedIndexChanged += new System.EventHandler(this.uxLogin_SelectedIndexChanged);
          this.uxLogin.TextChanged += new System.EventHandler(this.uxLogin_TextChanged);
          // 
          // label1
          // 
          this.label1.AutoSize = true;
          this.label1.Location = new System.Drawing.Point(11, 77);
          this.label1.Name = "label1";
          this.label1.Size = new System.Drawing.Size(70, 13);
          this.label1.TabIndex = 6;
          this.label1.Text = "Server name:";
          // 
          // label2
          // 
          this.label2.AutoSize = true;
          this.label2.Location = new System.Drawing.Point(11, 104);
          this.label2.Name = "label2";
          this.label2.Size = new System.Drawing.Size(78, 13);
          this.label2.TabIndex = 7;
          this.label2.Text = "Authentication:";
          // 
          // label3
          // 
          this.label3.AutoSize = true;
          this.label3.Location = new System.Drawing.Point(27, 131);
          this.label3.Name = "label3";
          this.label3.Size = new System.Drawing.Size(36, 13);
          this.label3.TabIndex = 8;
          this.label3.Text = "Login:";
          // 
          // label4
          // 
          this.label4.AutoSize = true;
          this.label4.Location = new System.Drawing.Point(27, 158);
          this.label4.Name = "label4";
          this.label4.Size = new System.Drawing.Size(56, 13);
          this.label4.TabIndex = 9;
          this.label4.Text = "Password:";
          // 
          // label5
          // 
          this.label5.AutoSize = true;
          this.label5.Location = new System.Drawing.Point(11, 183);
          this.label5.Name = "label5";
          this.label5.Size = new System.Drawing.Size(85, 13);
          this.label5.TabIndex = 10;
          this.label5.Text = "Database name:";
          // 
          // uxConnect
          // 
          this.uxConnect.Location = new System.Drawing.Point(224, 229);
          this.uxConnect.Name = "uxConnect";
          this.uxConnect.Size = new System.Drawing.Size(75, 22);
          this.uxConnect.TabIndex = 6;
          this.uxConnect.Text = "&Connect";
          this.uxConnect.UseVisualStyleBackColor = true;
          this.uxConnect.Click += new System.EventHandler(this.uxConnect_Click);
          // 
          // uxCancel
          // 
          this.uxCancel.Location = new System.Drawing.Point(305, 229);
          this.uxCancel.Name = "uxCancel";
          this.uxCancel.Size = new System.Drawing.Size(75, 22);
          this.uxCancel.TabIndex = 7;
          this.uxCancel.Text = "Cancel";
          this.uxCancel.UseVisualStyleBackColor = true;
          this.uxCancel.Click += new System.EventHandler(this.uxCancel_Click);
          // 
          // pictureBox1
          // 
          this.pictureBox1.Location = new System.Drawing.Point(1, 3);
          this.pictureBox1.Name = "pictureBox1";
          this.pictureBox1.Size = new System.Drawing.Size(379, 65);
          this.pictureBox1.TabIndex = 14;
          this.pictureBox1.TabStop = false;
          // 
          // uxTestConnection
          // 
          this.uxTestConnection.Location = new System.Drawing.Point(149, 229);
          this.uxTestConnection.Name = "uxTestConnection";
          this.uxTestConnection.Size = new System.Drawing.Size(69, 22);
          this.uxTestConnection.TabIndex = 5;
          this.uxTestConnection.Text = "&Test";
          this.uxTestConnection.UseVisualStyleBackColor = true;
          this.uxTestConnection.Click += new System.EventHandler(this.uxTestConnection_Click);
          // 
          // label6
          // 
          this.label6.AutoSize = true;
          this.label6.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
          this.label6.Location = new System.Drawing.Point(7, 221);
          this.label6.MaximumSize = new System.Drawing.Size(0, 2);
          this.label6.MinimumSize = new System.Drawing.Size(375, 1);
          this.label6.Name = "label6";
          this.label6.Size = new System.Drawing.Size(375, 2);
          this.label6.TabIndex = 15;
          // 
          // DatabaseConnection
          // 
          this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
          this.ClientSize = new System.Drawing.Size(386, 257);
          this.Controls.Add(this.label6);
          this.Controls.Add(this.uxTestConnection);
          this.Controls.Add(this.pictureBox1);
          this.Controls.Add(this.uxCancel);
          this.Controls.Add(this.uxConnect);
          this.Controls.Add(this.label5);
          this.Controls.Add(this.label4);
          this.Controls.Add(this.label3);
          this.Controls.Add(this.label2);
          this.Controls.Add(this.label1);
          this.Controls.Add(this.uxLogin);
          this.Controls.Add(this.uxPassword);
          this.Controls.Add(this.uxDatabaseName);
          this.Controls.Add(this.uxAuthentication);
          this.Controls.Add(this.uxServerName);
          this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
          this.MaximizeBox = false;
          this.MaximumSize = new System.Drawing.Size(392, 282);
          this.MinimizeBox = false;
          this.MinimumSize = new System.Drawing.Size(392, 282);
          this.Name = "DatabaseConnection";
          this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
          this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
          this.Text = "Connect to Database Server";
          this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DatabaseConnection_FormClosed);
          ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
          this.ResumeLayout(false);
          this.PerformLayout();

      }

      #endregion

      private System.Windows.Forms.ComboBox uxServerName;
      private System.Windows.Forms.ComboBox uxAuthentication;
      private System.Windows.Forms.ComboBox uxDatabaseName;
      private System.Windows.Forms.TextBox uxPassword;
      private System.Windows.Forms.ComboBox uxLogin;
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Label label2;
      private System.Windows.Forms.Label label3;
      private System.Windows.Forms.Label label4;
      private System.Windows.Forms.Label label5;
      private System.Windows.Forms.Button uxConnect;
      private System.Windows.Forms.Button uxCancel;
      private System.Windows.Forms.PictureBox pictureBox1;
      private System.Windows.Forms.Button uxTestConnection;
      private System.Windows.Forms.Label label6;
  }
}
