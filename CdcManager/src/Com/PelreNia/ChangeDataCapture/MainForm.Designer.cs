namespace Com.PelreNia.ChangeDataCapture
{
    partial class MainForm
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.installAgentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.processToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.uxMainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.uxTablesTreeGroup = new System.Windows.Forms.GroupBox();
            this.uxRefreshStop = new System.Windows.Forms.Button();
            this.uxImageList16 = new System.Windows.Forms.ImageList(this.components);
            this.uxRefresh = new System.Windows.Forms.Button();
            this.uxTrackedTablesTree = new System.Windows.Forms.TreeView();
            this.uxStatusGroup = new System.Windows.Forms.GroupBox();
            this.uxMainStatusDetails = new System.Windows.Forms.LinkLabel();
            this.uxMainStatusExt = new System.Windows.Forms.Label();
            this.uxMainStatus = new System.Windows.Forms.Label();
            this.uxProgressCircle = new MRG.Controls.UI.LoadingCircle();
            this.uxMainStatusPicture = new System.Windows.Forms.PictureBox();
            this.uxDbConnectionGroup = new System.Windows.Forms.GroupBox();
            this.uxAgentServiceStatusIcon = new System.Windows.Forms.PictureBox();
            this.uxConnectServiceServer = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.uxConnectStorageDb = new System.Windows.Forms.Button();
            this.uxConnectStagingDb = new System.Windows.Forms.Button();
            this.uxConnectTrackedDb = new System.Windows.Forms.Button();
            this.uxAgentServiceInfo = new System.Windows.Forms.Label();
            this.uxStorageConnInfo = new System.Windows.Forms.Label();
            this.uxStagingConnInfo = new System.Windows.Forms.Label();
            this.uxTrackedConnInfo = new System.Windows.Forms.Label();
            this.uxInstallationProgressGroup = new System.Windows.Forms.GroupBox();
            this.uxInstallStop = new System.Windows.Forms.Button();
            this.uxInstall = new System.Windows.Forms.Button();
            this.uxInstallationProgressInfoGroup = new System.Windows.Forms.GroupBox();
            this.uxInstProgInfoSubStep = new System.Windows.Forms.Label();
            this.uxInstProgInfoMainStep = new System.Windows.Forms.Label();
            this.uxInstallationProgressBar = new System.Windows.Forms.ProgressBar();
            this.uxInstallationList = new System.Windows.Forms.ListView();
            this.uxInstallStepHeader = new System.Windows.Forms.ColumnHeader();
            this.uxInstallStatusHeader = new System.Windows.Forms.ColumnHeader();
            this.uxImageList32 = new System.Windows.Forms.ImageList(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.menuStrip1.SuspendLayout();
            this.uxMainSplitContainer.Panel1.SuspendLayout();
            this.uxMainSplitContainer.Panel2.SuspendLayout();
            this.uxMainSplitContainer.SuspendLayout();
            this.uxTablesTreeGroup.SuspendLayout();
            this.uxStatusGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxMainStatusPicture)).BeginInit();
            this.uxDbConnectionGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxAgentServiceStatusIcon)).BeginInit();
            this.uxInstallationProgressGroup.SuspendLayout();
            this.uxInstallationProgressInfoGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Location = new System.Drawing.Point(0, 551);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(692, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.processToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(692, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(92, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.installAgentToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // installAgentToolStripMenuItem
            // 
            this.installAgentToolStripMenuItem.Name = "installAgentToolStripMenuItem";
            this.installAgentToolStripMenuItem.Size = new System.Drawing.Size(242, 22);
            this.installAgentToolStripMenuItem.Text = "Configure Local Agent Service...";
            this.installAgentToolStripMenuItem.Click += new System.EventHandler(this.installAgentToolStripMenuItem_Click);
            // 
            // processToolStripMenuItem
            // 
            this.processToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.processToolStripMenuItem.Name = "processToolStripMenuItem";
            this.processToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.processToolStripMenuItem.Text = "Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // uxMainSplitContainer
            // 
            this.uxMainSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxMainSplitContainer.Location = new System.Drawing.Point(0, 27);
            this.uxMainSplitContainer.Name = "uxMainSplitContainer";
            // 
            // uxMainSplitContainer.Panel1
            // 
            this.uxMainSplitContainer.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.uxMainSplitContainer.Panel1.Controls.Add(this.uxTablesTreeGroup);
            this.uxMainSplitContainer.Panel1.Controls.Add(this.uxStatusGroup);
            this.uxMainSplitContainer.Panel1MinSize = 250;
            // 
            // uxMainSplitContainer.Panel2
            // 
            this.uxMainSplitContainer.Panel2.Controls.Add(this.uxDbConnectionGroup);
            this.uxMainSplitContainer.Panel2.Controls.Add(this.uxInstallationProgressGroup);
            this.uxMainSplitContainer.Size = new System.Drawing.Size(692, 521);
            this.uxMainSplitContainer.SplitterDistance = 252;
            this.uxMainSplitContainer.SplitterWidth = 5;
            this.uxMainSplitContainer.TabIndex = 4;
            // 
            // uxTablesTreeGroup
            // 
            this.uxTablesTreeGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxTablesTreeGroup.Controls.Add(this.uxRefreshStop);
            this.uxTablesTreeGroup.Controls.Add(this.uxRefresh);
            this.uxTablesTreeGroup.Controls.Add(this.uxTrackedTablesTree);
            this.uxTablesTreeGroup.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxTablesTreeGroup.Location = new System.Drawing.Point(3, 3);
            this.uxTablesTreeGroup.Name = "uxTablesTreeGroup";
            this.uxTablesTreeGroup.Size = new System.Drawing.Size(246, 414);
            this.uxTablesTreeGroup.TabIndex = 4;
            this.uxTablesTreeGroup.TabStop = false;
            this.uxTablesTreeGroup.Text = "Tracked Database Tables";
            // 
            // uxRefreshStop
            // 
            this.uxRefreshStop.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxRefreshStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxRefreshStop.ImageKey = "RefreshStop.ico";
            this.uxRefreshStop.ImageList = this.uxImageList16;
            this.uxRefreshStop.Location = new System.Drawing.Point(35, 25);
            this.uxRefreshStop.Margin = new System.Windows.Forms.Padding(1);
            this.uxRefreshStop.Name = "uxRefreshStop";
            this.uxRefreshStop.Size = new System.Drawing.Size(25, 23);
            this.uxRefreshStop.TabIndex = 5;
            this.uxRefreshStop.UseVisualStyleBackColor = true;
            this.uxRefreshStop.Click += new System.EventHandler(this.uxRefreshStop_Click);
            // 
            // uxImageList16
            // 
            this.uxImageList16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("uxImageList16.ImageStream")));
            this.uxImageList16.TransparentColor = System.Drawing.Color.Transparent;
            this.uxImageList16.Images.SetKeyName(0, "Refresh.ico");
            this.uxImageList16.Images.SetKeyName(1, "RefreshStop.ico");
            this.uxImageList16.Images.SetKeyName(2, "InstallStart.ico");
            this.uxImageList16.Images.SetKeyName(3, "DatabaseConnect.ico");
            this.uxImageList16.Images.SetKeyName(4, "DbColDisabled.ico");
            this.uxImageList16.Images.SetKeyName(5, "DbColExc.ico");
            this.uxImageList16.Images.SetKeyName(6, "DbColInc.ico");
            this.uxImageList16.Images.SetKeyName(7, "DbTblDisabled.ico");
            this.uxImageList16.Images.SetKeyName(8, "InstallStepRunning.ico");
            this.uxImageList16.Images.SetKeyName(9, "InstallStepFailure.ico");
            this.uxImageList16.Images.SetKeyName(10, "InstallStepSuccess.ico");
            this.uxImageList16.Images.SetKeyName(11, "ServerConnect.ico");
            this.uxImageList16.Images.SetKeyName(12, "DbTblStd.ico");
            this.uxImageList16.Images.SetKeyName(13, "DbColStd.ico");
            this.uxImageList16.Images.SetKeyName(14, "DbTblHasOrphan.ico");
            this.uxImageList16.Images.SetKeyName(15, "DbTblChanged.ico");
            this.uxImageList16.Images.SetKeyName(16, "DbColPrimKey.ico");
            this.uxImageList16.Images.SetKeyName(17, "EmptyIcon.ico");
            this.uxImageList16.Images.SetKeyName(18, "AgentServiceStatusPause.ico");
            this.uxImageList16.Images.SetKeyName(19, "AgentServiceStatusRun.ico");
            this.uxImageList16.Images.SetKeyName(20, "AgentServiceStatusStop.ico");
            this.uxImageList16.Images.SetKeyName(21, "AgentServiceStatusError.ico");
            this.uxImageList16.Images.SetKeyName(22, "AgentServiceStatusWait.ico");
            // 
            // uxRefresh
            // 
            this.uxRefresh.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxRefresh.ImageKey = "Refresh.ico";
            this.uxRefresh.ImageList = this.uxImageList16;
            this.uxRefresh.Location = new System.Drawing.Point(9, 25);
            this.uxRefresh.Margin = new System.Windows.Forms.Padding(1);
            this.uxRefresh.Name = "uxRefresh";
            this.uxRefresh.Size = new System.Drawing.Size(25, 23);
            this.uxRefresh.TabIndex = 4;
            this.toolTip1.SetToolTip(this.uxRefresh, "Refresh tables list");
            this.uxRefresh.UseVisualStyleBackColor = true;
            this.uxRefresh.Click += new System.EventHandler(this.uxRefresh_Click);
            // 
            // uxTrackedTablesTree
            // 
            this.uxTrackedTablesTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxTrackedTablesTree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.uxTrackedTablesTree.CheckBoxes = true;
            this.uxTrackedTablesTree.ImageKey = "DbColumnStd.ico";
            this.uxTrackedTablesTree.ImageList = this.uxImageList16;
            this.uxTrackedTablesTree.Location = new System.Drawing.Point(6, 52);
            this.uxTrackedTablesTree.Name = "uxTrackedTablesTree";
            this.uxTrackedTablesTree.SelectedImageIndex = 0;
            this.uxTrackedTablesTree.Size = new System.Drawing.Size(234, 356);
            this.uxTrackedTablesTree.TabIndex = 3;
            this.uxTrackedTablesTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.uxTrackedTablesTree_AfterCheck);
            this.uxTrackedTablesTree.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler(this.uxTrackedTablesTree_BeforeCheck);
            // 
            // uxStatusGroup
            // 
            this.uxStatusGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxStatusGroup.Controls.Add(this.uxMainStatusDetails);
            this.uxStatusGroup.Controls.Add(this.uxMainStatusExt);
            this.uxStatusGroup.Controls.Add(this.uxMainStatus);
            this.uxStatusGroup.Controls.Add(this.uxProgressCircle);
            this.uxStatusGroup.Controls.Add(this.uxMainStatusPicture);
            this.uxStatusGroup.Location = new System.Drawing.Point(3, 423);
            this.uxStatusGroup.Name = "uxStatusGroup";
            this.uxStatusGroup.Size = new System.Drawing.Size(246, 95);
            this.uxStatusGroup.TabIndex = 3;
            this.uxStatusGroup.TabStop = false;
            this.uxStatusGroup.Text = "Status";
            // 
            // uxMainStatusDetails
            // 
            this.uxMainStatusDetails.AutoSize = true;
            this.uxMainStatusDetails.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxMainStatusDetails.LinkArea = new System.Windows.Forms.LinkArea(0, 21);
            this.uxMainStatusDetails.Location = new System.Drawing.Point(45, 36);
            this.uxMainStatusDetails.Name = "uxMainStatusDetails";
            this.uxMainStatusDetails.Size = new System.Drawing.Size(91, 12);
            this.uxMainStatusDetails.TabIndex = 15;
            this.uxMainStatusDetails.TabStop = true;
            this.uxMainStatusDetails.Text = "show more details ...";
            this.uxMainStatusDetails.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.uxMainStatusDetails_LinkClicked);
            // 
            // uxMainStatusExt
            // 
            this.uxMainStatusExt.AutoSize = true;
            this.uxMainStatusExt.ForeColor = System.Drawing.SystemColors.ControlText;
            this.uxMainStatusExt.Location = new System.Drawing.Point(7, 61);
            this.uxMainStatusExt.MaximumSize = new System.Drawing.Size(230, 26);
            this.uxMainStatusExt.MinimumSize = new System.Drawing.Size(230, 26);
            this.uxMainStatusExt.Name = "uxMainStatusExt";
            this.uxMainStatusExt.Size = new System.Drawing.Size(230, 26);
            this.uxMainStatusExt.TabIndex = 14;
            this.uxMainStatusExt.Text = "uxMainStatusExt";
            // 
            // uxMainStatus
            // 
            this.uxMainStatus.AutoSize = true;
            this.uxMainStatus.Location = new System.Drawing.Point(44, 23);
            this.uxMainStatus.Name = "uxMainStatus";
            this.uxMainStatus.Size = new System.Drawing.Size(71, 13);
            this.uxMainStatus.TabIndex = 2;
            this.uxMainStatus.Text = "uxMainStatus";
            // 
            // uxProgressCircle
            // 
            this.uxProgressCircle.Active = false;
            this.uxProgressCircle.Color = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(165)))), ((int)(((byte)(0)))));
            this.uxProgressCircle.Enabled = false;
            this.uxProgressCircle.ForeColor = System.Drawing.Color.Honeydew;
            this.uxProgressCircle.InnerCircleRadius = 5;
            this.uxProgressCircle.Location = new System.Drawing.Point(8, 17);
            this.uxProgressCircle.Name = "uxProgressCircle";
            this.uxProgressCircle.NumberSpoke = 12;
            this.uxProgressCircle.OuterCircleRadius = 11;
            this.uxProgressCircle.RotationSpeed = 120;
            this.uxProgressCircle.Size = new System.Drawing.Size(30, 30);
            this.uxProgressCircle.SpokeThickness = 2;
            this.uxProgressCircle.StylePreset = MRG.Controls.UI.LoadingCircle.StylePresets.MacOSX;
            this.uxProgressCircle.TabIndex = 1;
            // 
            // uxMainStatusPicture
            // 
            this.uxMainStatusPicture.Location = new System.Drawing.Point(8, 16);
            this.uxMainStatusPicture.Margin = new System.Windows.Forms.Padding(0);
            this.uxMainStatusPicture.Name = "uxMainStatusPicture";
            this.uxMainStatusPicture.Size = new System.Drawing.Size(32, 32);
            this.uxMainStatusPicture.TabIndex = 13;
            this.uxMainStatusPicture.TabStop = false;
            // 
            // uxDbConnectionGroup
            // 
            this.uxDbConnectionGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxDbConnectionGroup.Controls.Add(this.uxAgentServiceStatusIcon);
            this.uxDbConnectionGroup.Controls.Add(this.uxConnectServiceServer);
            this.uxDbConnectionGroup.Controls.Add(this.label4);
            this.uxDbConnectionGroup.Controls.Add(this.label3);
            this.uxDbConnectionGroup.Controls.Add(this.label2);
            this.uxDbConnectionGroup.Controls.Add(this.label1);
            this.uxDbConnectionGroup.Controls.Add(this.uxConnectStorageDb);
            this.uxDbConnectionGroup.Controls.Add(this.uxConnectStagingDb);
            this.uxDbConnectionGroup.Controls.Add(this.uxConnectTrackedDb);
            this.uxDbConnectionGroup.Controls.Add(this.uxAgentServiceInfo);
            this.uxDbConnectionGroup.Controls.Add(this.uxStorageConnInfo);
            this.uxDbConnectionGroup.Controls.Add(this.uxStagingConnInfo);
            this.uxDbConnectionGroup.Controls.Add(this.uxTrackedConnInfo);
            this.uxDbConnectionGroup.Location = new System.Drawing.Point(3, 3);
            this.uxDbConnectionGroup.Name = "uxDbConnectionGroup";
            this.uxDbConnectionGroup.Size = new System.Drawing.Size(429, 146);
            this.uxDbConnectionGroup.TabIndex = 3;
            this.uxDbConnectionGroup.TabStop = false;
            this.uxDbConnectionGroup.Text = "Server Connections";
            // 
            // uxAgentServiceStatusIcon
            // 
            this.uxAgentServiceStatusIcon.Location = new System.Drawing.Point(19, 115);
            this.uxAgentServiceStatusIcon.Margin = new System.Windows.Forms.Padding(0);
            this.uxAgentServiceStatusIcon.Name = "uxAgentServiceStatusIcon";
            this.uxAgentServiceStatusIcon.Size = new System.Drawing.Size(16, 16);
            this.uxAgentServiceStatusIcon.TabIndex = 12;
            this.uxAgentServiceStatusIcon.TabStop = false;
            // 
            // uxConnectServiceServer
            // 
            this.uxConnectServiceServer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.uxConnectServiceServer.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxConnectServiceServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxConnectServiceServer.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.uxConnectServiceServer.ImageKey = "serverConnect.ico";
            this.uxConnectServiceServer.ImageList = this.uxImageList16;
            this.uxConnectServiceServer.Location = new System.Drawing.Point(318, 111);
            this.uxConnectServiceServer.Name = "uxConnectServiceServer";
            this.uxConnectServiceServer.Size = new System.Drawing.Size(102, 23);
            this.uxConnectServiceServer.TabIndex = 10;
            this.uxConnectServiceServer.Text = "Connect ...";
            this.uxConnectServiceServer.UseVisualStyleBackColor = true;
            this.uxConnectServiceServer.Click += new System.EventHandler(this.uxConnectServiceServer_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(35, 116);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(77, 13);
            this.label4.TabIndex = 9;
            this.label4.Text = "Agent Service:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(15, 87);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(96, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Storage Database:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 58);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(95, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Staging Database:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(99, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Tracked Database:";
            // 
            // uxConnectStorageDb
            // 
            this.uxConnectStorageDb.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.uxConnectStorageDb.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxConnectStorageDb.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxConnectStorageDb.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.uxConnectStorageDb.ImageKey = "databaseConnect.ico";
            this.uxConnectStorageDb.ImageList = this.uxImageList16;
            this.uxConnectStorageDb.Location = new System.Drawing.Point(318, 82);
            this.uxConnectStorageDb.Name = "uxConnectStorageDb";
            this.uxConnectStorageDb.Size = new System.Drawing.Size(102, 23);
            this.uxConnectStorageDb.TabIndex = 2;
            this.uxConnectStorageDb.Text = "Connect ...";
            this.uxConnectStorageDb.UseVisualStyleBackColor = true;
            this.uxConnectStorageDb.Click += new System.EventHandler(this.uxConnectStorageDb_Click);
            // 
            // uxConnectStagingDb
            // 
            this.uxConnectStagingDb.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.uxConnectStagingDb.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxConnectStagingDb.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxConnectStagingDb.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.uxConnectStagingDb.ImageKey = "databaseConnect.ico";
            this.uxConnectStagingDb.ImageList = this.uxImageList16;
            this.uxConnectStagingDb.Location = new System.Drawing.Point(318, 53);
            this.uxConnectStagingDb.Name = "uxConnectStagingDb";
            this.uxConnectStagingDb.Size = new System.Drawing.Size(102, 23);
            this.uxConnectStagingDb.TabIndex = 1;
            this.uxConnectStagingDb.Text = "Connect ...";
            this.uxConnectStagingDb.UseVisualStyleBackColor = true;
            this.uxConnectStagingDb.Click += new System.EventHandler(this.uxConnectStagingDb_Click);
            // 
            // uxConnectTrackedDb
            // 
            this.uxConnectTrackedDb.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.uxConnectTrackedDb.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxConnectTrackedDb.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxConnectTrackedDb.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.uxConnectTrackedDb.ImageKey = "databaseConnect.ico";
            this.uxConnectTrackedDb.ImageList = this.uxImageList16;
            this.uxConnectTrackedDb.Location = new System.Drawing.Point(318, 24);
            this.uxConnectTrackedDb.Name = "uxConnectTrackedDb";
            this.uxConnectTrackedDb.Size = new System.Drawing.Size(102, 23);
            this.uxConnectTrackedDb.TabIndex = 0;
            this.uxConnectTrackedDb.Text = "Connect ...";
            this.uxConnectTrackedDb.UseVisualStyleBackColor = true;
            this.uxConnectTrackedDb.Click += new System.EventHandler(this.uxConnectTrackedDb_Click);
            // 
            // uxAgentServiceInfo
            // 
            this.uxAgentServiceInfo.AutoSize = true;
            this.uxAgentServiceInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxAgentServiceInfo.Location = new System.Drawing.Point(111, 116);
            this.uxAgentServiceInfo.Name = "uxAgentServiceInfo";
            this.uxAgentServiceInfo.Size = new System.Drawing.Size(118, 13);
            this.uxAgentServiceInfo.TabIndex = 11;
            this.uxAgentServiceInfo.Text = "uxAgentServiceInfo";
            // 
            // uxStorageConnInfo
            // 
            this.uxStorageConnInfo.AutoSize = true;
            this.uxStorageConnInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxStorageConnInfo.Location = new System.Drawing.Point(111, 87);
            this.uxStorageConnInfo.Name = "uxStorageConnInfo";
            this.uxStorageConnInfo.Size = new System.Drawing.Size(115, 13);
            this.uxStorageConnInfo.TabIndex = 8;
            this.uxStorageConnInfo.Text = "uxStorageConnInfo";
            // 
            // uxStagingConnInfo
            // 
            this.uxStagingConnInfo.AutoSize = true;
            this.uxStagingConnInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxStagingConnInfo.Location = new System.Drawing.Point(111, 58);
            this.uxStagingConnInfo.Name = "uxStagingConnInfo";
            this.uxStagingConnInfo.Size = new System.Drawing.Size(114, 13);
            this.uxStagingConnInfo.TabIndex = 7;
            this.uxStagingConnInfo.Text = "uxStagingConnInfo";
            // 
            // uxTrackedConnInfo
            // 
            this.uxTrackedConnInfo.AutoSize = true;
            this.uxTrackedConnInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxTrackedConnInfo.Location = new System.Drawing.Point(111, 29);
            this.uxTrackedConnInfo.Name = "uxTrackedConnInfo";
            this.uxTrackedConnInfo.Size = new System.Drawing.Size(118, 13);
            this.uxTrackedConnInfo.TabIndex = 6;
            this.uxTrackedConnInfo.Text = "uxTrackedConnInfo";
            // 
            // uxInstallationProgressGroup
            // 
            this.uxInstallationProgressGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxInstallationProgressGroup.Controls.Add(this.uxInstallStop);
            this.uxInstallationProgressGroup.Controls.Add(this.uxInstall);
            this.uxInstallationProgressGroup.Controls.Add(this.uxInstallationProgressInfoGroup);
            this.uxInstallationProgressGroup.Controls.Add(this.uxInstallationList);
            this.uxInstallationProgressGroup.Location = new System.Drawing.Point(3, 155);
            this.uxInstallationProgressGroup.Name = "uxInstallationProgressGroup";
            this.uxInstallationProgressGroup.Size = new System.Drawing.Size(429, 363);
            this.uxInstallationProgressGroup.TabIndex = 2;
            this.uxInstallationProgressGroup.TabStop = false;
            this.uxInstallationProgressGroup.Text = "Installation Progress";
            // 
            // uxInstallStop
            // 
            this.uxInstallStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.uxInstallStop.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxInstallStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxInstallStop.ImageKey = "RefreshStop.ico";
            this.uxInstallStop.ImageList = this.uxImageList16;
            this.uxInstallStop.Location = new System.Drawing.Point(396, 332);
            this.uxInstallStop.Margin = new System.Windows.Forms.Padding(1);
            this.uxInstallStop.Name = "uxInstallStop";
            this.uxInstallStop.Size = new System.Drawing.Size(25, 23);
            this.uxInstallStop.TabIndex = 3;
            this.uxInstallStop.UseVisualStyleBackColor = true;
            this.uxInstallStop.Click += new System.EventHandler(this.uxInstallStop_Click);
            // 
            // uxInstall
            // 
            this.uxInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.uxInstall.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.uxInstall.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uxInstall.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.uxInstall.ImageKey = "InstallStart.ico";
            this.uxInstall.ImageList = this.uxImageList16;
            this.uxInstall.Location = new System.Drawing.Point(301, 332);
            this.uxInstall.Name = "uxInstall";
            this.uxInstall.Size = new System.Drawing.Size(92, 23);
            this.uxInstall.TabIndex = 2;
            this.uxInstall.Text = "Install";
            this.uxInstall.UseVisualStyleBackColor = true;
            this.uxInstall.Click += new System.EventHandler(this.uxInstall_Click);
            // 
            // uxInstallationProgressInfoGroup
            // 
            this.uxInstallationProgressInfoGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxInstallationProgressInfoGroup.Controls.Add(this.uxInstProgInfoSubStep);
            this.uxInstallationProgressInfoGroup.Controls.Add(this.uxInstProgInfoMainStep);
            this.uxInstallationProgressInfoGroup.Controls.Add(this.uxInstallationProgressBar);
            this.uxInstallationProgressInfoGroup.Location = new System.Drawing.Point(6, 242);
            this.uxInstallationProgressInfoGroup.Name = "uxInstallationProgressInfoGroup";
            this.uxInstallationProgressInfoGroup.Size = new System.Drawing.Size(417, 83);
            this.uxInstallationProgressInfoGroup.TabIndex = 1;
            this.uxInstallationProgressInfoGroup.TabStop = false;
            this.uxInstallationProgressInfoGroup.Text = "Installation Progress Info";
            // 
            // uxInstProgInfoSubStep
            // 
            this.uxInstProgInfoSubStep.AutoSize = true;
            this.uxInstProgInfoSubStep.Location = new System.Drawing.Point(6, 43);
            this.uxInstProgInfoSubStep.Name = "uxInstProgInfoSubStep";
            this.uxInstProgInfoSubStep.Size = new System.Drawing.Size(116, 13);
            this.uxInstProgInfoSubStep.TabIndex = 2;
            this.uxInstProgInfoSubStep.Text = "uxInstProgInfoSubStep";
            // 
            // uxInstProgInfoMainStep
            // 
            this.uxInstProgInfoMainStep.AutoSize = true;
            this.uxInstProgInfoMainStep.Location = new System.Drawing.Point(6, 22);
            this.uxInstProgInfoMainStep.Name = "uxInstProgInfoMainStep";
            this.uxInstProgInfoMainStep.Size = new System.Drawing.Size(120, 13);
            this.uxInstProgInfoMainStep.TabIndex = 1;
            this.uxInstProgInfoMainStep.Text = "uxInstProgInfoMainStep";
            // 
            // uxInstallationProgressBar
            // 
            this.uxInstallationProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxInstallationProgressBar.ForeColor = System.Drawing.Color.ForestGreen;
            this.uxInstallationProgressBar.Location = new System.Drawing.Point(6, 67);
            this.uxInstallationProgressBar.Name = "uxInstallationProgressBar";
            this.uxInstallationProgressBar.Size = new System.Drawing.Size(405, 10);
            this.uxInstallationProgressBar.TabIndex = 0;
            // 
            // uxInstallationList
            // 
            this.uxInstallationList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxInstallationList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.uxInstallationList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.uxInstallStepHeader,
            this.uxInstallStatusHeader});
            this.uxInstallationList.Cursor = System.Windows.Forms.Cursors.Hand;
            this.uxInstallationList.FullRowSelect = true;
            this.uxInstallationList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.uxInstallationList.Location = new System.Drawing.Point(6, 20);
            this.uxInstallationList.Name = "uxInstallationList";
            this.uxInstallationList.Size = new System.Drawing.Size(417, 216);
            this.uxInstallationList.SmallImageList = this.uxImageList16;
            this.uxInstallationList.TabIndex = 0;
            this.uxInstallationList.UseCompatibleStateImageBehavior = false;
            this.uxInstallationList.View = System.Windows.Forms.View.Details;
            this.uxInstallationList.MouseClick += new System.Windows.Forms.MouseEventHandler(this.uxInstallationList_MouseClick);
            this.uxInstallationList.SelectedIndexChanged += new System.EventHandler(this.uxInstallationList_SelectedIndexChanged);
            // 
            // uxInstallStepHeader
            // 
            this.uxInstallStepHeader.Text = "Install Step";
            this.uxInstallStepHeader.Width = 317;
            // 
            // uxInstallStatusHeader
            // 
            this.uxInstallStatusHeader.Text = "Status";
            this.uxInstallStatusHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.uxInstallStatusHeader.Width = 100;
            // 
            // uxImageList32
            // 
            this.uxImageList32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("uxImageList32.ImageStream")));
            this.uxImageList32.TransparentColor = System.Drawing.Color.Transparent;
            this.uxImageList32.Images.SetKeyName(0, "StatusReady.ico");
            this.uxImageList32.Images.SetKeyName(1, "StatusFailure.ico");
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 5000;
            this.toolTip1.InitialDelay = 300;
            this.toolTip1.ReshowDelay = 100;
            this.toolTip1.ShowAlways = true;
            this.toolTip1.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTip1.ToolTipTitle = "Refresh tables list";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(692, 573);
            this.Controls.Add(this.uxMainSplitContainer);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(700, 600);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PelreNia Manager";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.uxMainSplitContainer.Panel1.ResumeLayout(false);
            this.uxMainSplitContainer.Panel2.ResumeLayout(false);
            this.uxMainSplitContainer.ResumeLayout(false);
            this.uxTablesTreeGroup.ResumeLayout(false);
            this.uxStatusGroup.ResumeLayout(false);
            this.uxStatusGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxMainStatusPicture)).EndInit();
            this.uxDbConnectionGroup.ResumeLayout(false);
            this.uxDbConnectionGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxAgentServiceStatusIcon)).EndInit();
            this.uxInstallationProgressGroup.ResumeLayout(false);
            this.uxInstallationProgressInfoGroup.ResumeLayout(false);
            this.uxInstallationProgressInfoGroup.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem processToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.SplitContainer uxMainSplitContainer;
        private System.Windows.Forms.GroupBox uxStatusGroup;
        private System.Windows.Forms.GroupBox uxDbConnectionGroup;
        private System.Windows.Forms.Label uxTrackedConnInfo;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button uxConnectStorageDb;
        private System.Windows.Forms.Button uxConnectStagingDb;
        private System.Windows.Forms.Button uxConnectTrackedDb;
        private System.Windows.Forms.GroupBox uxInstallationProgressGroup;
        private System.Windows.Forms.GroupBox uxInstallationProgressInfoGroup;
        private System.Windows.Forms.ProgressBar uxInstallationProgressBar;
        private System.Windows.Forms.ListView uxInstallationList;
        private System.Windows.Forms.GroupBox uxTablesTreeGroup;
        private System.Windows.Forms.Button uxRefreshStop;
        private System.Windows.Forms.Button uxRefresh;
        private System.Windows.Forms.TreeView uxTrackedTablesTree;
        private MRG.Controls.UI.LoadingCircle uxProgressCircle;
        private System.Windows.Forms.Label uxStorageConnInfo;
        private System.Windows.Forms.Label uxStagingConnInfo;
        private System.Windows.Forms.Button uxInstall;
        private System.Windows.Forms.Button uxInstallStop;
        private System.Windows.Forms.Button uxConnectServiceServer;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label uxAgentServiceInfo;
        private System.Windows.Forms.Label uxMainStatus;
        private System.Windows.Forms.ImageList uxImageList16;
        private System.Windows.Forms.Label uxInstProgInfoSubStep;
        private System.Windows.Forms.Label uxInstProgInfoMainStep;
        private System.Windows.Forms.PictureBox uxMainStatusPicture;
        private System.Windows.Forms.PictureBox uxAgentServiceStatusIcon;
        private System.Windows.Forms.ImageList uxImageList32;
        private System.Windows.Forms.Label uxMainStatusExt;
        private System.Windows.Forms.LinkLabel uxMainStatusDetails;
        private System.Windows.Forms.ColumnHeader uxInstallStepHeader;
        private System.Windows.Forms.ColumnHeader uxInstallStatusHeader;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem installAgentToolStripMenuItem;
    }
}
