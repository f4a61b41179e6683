/*
 * Runs the main window where a user connects three SQL Server databases (tracked, staging and
 * storage) and an agent service host, then chooses which tracked tables to install or uninstall
 * tracking for. Each database connection is accepted only after CommonHelper identifies its type,
 * with an optional setup script when no type is found. Refreshing loads the tracked database's
 * tables on a background worker into a checkable tree; checking nodes raises table events that add
 * or remove rows in the install list. Installing runs the pending rows on a second worker, which
 * stops the agent service, processes each row and then restores the service's earlier state,
 * reporting progress to the UI thread. EnableDisableUIControls and SetMainStatusInfo set the
 * buttons and the status panel for every state change, and the agent service's config file can be
 * rewritten with the three connection strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using System.ServiceProcess;
using Com.PelreNia.ChangeDataCapture.SchemaInstaller;
using Com.Talvenor.CdcCdcCommon;

namespace Com.PelreNia.ChangeDataCapture
{
    public partial class MainForm : Form
    {
        #region Class variables
        
        /// <summary>
        /// Logger shared by all instances; used to record schema installation errors before they
        /// are shown in the UI.
        /// </summary>
        private static readonly ILog log = 
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
     
        /// <summary>
        /// Keys into uxImageList32, so they must match the names set on that list in
        /// InitializeComponent; an unknown key makes the indexer return null and the status picture
        /// goes blank.
        /// </summary>
        private const string ICON_MAIN_STATUS_READY = "StatusReady.ico";
        private const string ICON_MAIN_STATUS_FAILURE = "StatusFailure.ico";

        /// <summary>
        /// Keys into uxImageList16 for the small agent service icon; GetAgentServiceIcon and
        /// ConnectToAgentService look images up by these names.
        /// </summary>
        private const string ICON_AGENT_SERVICE_WAIT = "AgentServiceStatusWait.ico";
        private const string ICON_AGENT_SERVICE_RUN = "AgentServiceStatusRun.ico";
        private const string ICON_AGENT_SERVICE_PAUSE = "AgentServiceStatusPause.ico";
        private const string ICON_AGENT_SERVICE_STOP = "AgentServiceStatusStop.ico";
        private const string ICON_AGENT_SERVICE_ERROR = "AgentServiceStatusError.ico";

        /// <summary>
        /// Outcome shown in the status group; SetMainStatusInfo maps each value to a label text and
        /// either the spinning circle (Processing) or a 32-pixel picture.
        /// </summary>
        private enum MainStatus
        {
            Ready,
            Error,
            Cancelled,
            Processing
        }

        /// <summary>
        /// Screen states passed to EnableDisableUIControls; each value fixes which connect, refresh
        /// and install buttons and the table tree are enabled.
        /// </summary>
        private enum UiContextState
        {
            ConnectionNotDefined,
            ConnectionDefined,
            TablesLoading,
            TablesLoaded,
            SchemaToInstall,
            SchemaInstalling,
            SchemaInstalled
        }

        /// <summary>
        /// Upper bound for each WaitForStatus call while stopping, starting or pausing the agent
        /// service during schema installation.
        /// </summary>
        private readonly TimeSpan AGENT_SERVICE_WAIT_TIME = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Each builder stays null until the user picks a database whose identified type matches
        /// the role; IsReadyForSchemaInstallation and the service configuration menu both refuse to
        /// continue while any of them is null.
        /// </summary>
        private SqlConnectionStringBuilder _trackDbConnStr;
        private SqlConnectionStringBuilder _stageDbConnStr;
        private SqlConnectionStringBuilder _storeDbConnStr;

        /// <summary>
        /// Filled by RefreshTables_DoWork on the worker thread and only read by
        /// RefreshTables_RunWorkerCompleted on the UI thread, which adds the nodes to the tree.
        /// </summary>
        private List<TreeNodeTable> _sourceDbTables;

        /// <summary>
        /// Each worker is created anew for every run and kept in a field so that DoWork can check
        /// CancellationPending and the stop buttons can call CancelAsync on it.
        /// </summary>
        private BackgroundWorker _installSchemaBkgWorker;
        private BackgroundWorker _refreshTableListBkgWorker;
        private BackgroundWorker _checkAgentServiceStatusBkgWorker;

        /// <summary>
        /// Assigned by CheckAgentService_DoWork for the chosen host and reused by
        /// InstallSchema_DoWork to stop and restore the service.
        /// </summary>
        private ServiceController _agentServiceController;

        #endregion

        #region Class constructors

        /// <summary>
        /// Sets the start state: empty connection labels, controls for ConnectionNotDefined and a
        /// Ready status with no details.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // Keeps the right panel at least as wide as what remains beside the left panel's
            // minimum; with the designer sizes this is 692 - 250 - 5 = 437 pixels.
            uxMainSplitContainer.Panel2MinSize = uxMainSplitContainer.Width - uxMainSplitContainer.Panel1MinSize - 
                uxMainSplitContainer.SplitterWidth;
            uxTrackedConnInfo.Text = "";
            uxStagingConnInfo.Text = "";
            uxStorageConnInfo.Text = "";
            uxAgentServiceInfo.Text = "";
            uxInstProgInfoMainStep.Text = "";
            uxInstProgInfoSubStep.Text = "";
            // Switches the loading circle to the Custom preset so the colour, radii and spoke
            // settings from the designer apply.
            uxProgressCircle.StylePreset = MRG.Controls.UI.LoadingCircle.StylePresets.Custom;
            EnableDisableUIControls(UiContextState.ConnectionNotDefined);
            SetMainStatusInfo(MainStatus.Ready, "", "");
        }

        #endregion

        #region Class events

        private void uxConnectTrackedDb_Click(object sender, EventArgs e)
        {
            // Asks before replacing the tracked database only when the install list still holds
            // rows that did not succeed, because a successful connection clears that list and the
            // tree.
            if (IsSchemaToInstall() &&
                DialogResult.No == MessageBox.Show(
                    "By changing connection to tracked database, you will discard all not installed changes. Continue?",
                    "", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                return;
            }

            DatabaseConnection dbConn = new DatabaseConnection();

            if (dbConn.ShowDialog() != DialogResult.OK)
            {                
                return;
            }
            
            // tracked becomes true only when the database is already identified as tracked or the
            // setup script succeeds; a No answer to the setup prompt or any other identified type
            // leaves it false and ends in the error branch below.
            bool tracked = false;
            CdcDatabaseType dbType = 
                CommonHelper.IdentifyDatabaseType(dbConn.TestedConnection.ConnectionString);
            
            if (dbType == CdcDatabaseType.TrackedDatabase)
            {
                tracked = true;
            }
            else if (dbType == CdcDatabaseType.None)
            {
                DialogResult dr =
                    MessageBox.Show(
                        "Selected database has not been recognized as tracked database." + Environment.NewLine
                        + Environment.NewLine + "Would you like to execute setup script?", "",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                if (dr == DialogResult.Yes)
                {
                    // Runs the setup for the tracked role on the chosen database; on failure the
                    // previous tracked connection is also dropped and the exception text goes to
                    // the details link.
                    CdcDatabaseSetup dbSetup = new CdcDatabaseSetup(dbConn.TestedConnection.ConnectionString);
                    try
                    {
                        dbSetup.Setup(CdcDatabaseType.TrackedDatabase);
                        MessageBox.Show("Setup script executed successfully.", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        tracked = true;
                    }
                    catch (Exception ex)
                    {
                        uxTrackedConnInfo.Text = "";
                        _trackDbConnStr = null;
                        SetMainStatusInfo(MainStatus.Error, "Installation failed.", ex.Message);
                        return;
                    }
                }
            }
            else
            {
                // A database identified as another role (for example staging) is rejected here
                // with a warning and then also reported as an error status by the else branch
                // below.
                MessageBox.Show(
                    string.Format("Selected database has been identified as {0}, " +
                                  "it can't be used as tracked.", dbType), "Not tracked database",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            if (tracked)
            {
                // A new tracked database invalidates the loaded tables and pending steps, so both
                // views are emptied before ConnectionDefined enables Refresh.
                uxTrackedTablesTree.Nodes.Clear();
                uxInstallationList.Items.Clear();
                uxTrackedConnInfo.Text = dbConn.TestedConnection.DataSource + "." + dbConn.TestedConnection.InitialCatalog;
                _trackDbConnStr = dbConn.TestedConnection;
                EnableDisableUIControls(UiContextState.ConnectionDefined);
                SetMainStatusInfo(MainStatus.Ready, "", "");
            }
            else
            {
                uxTrackedConnInfo.Text = "";
                _trackDbConnStr = null;
                SetMainStatusInfo(MainStatus.Error, "Not tracked database.", 
                    "Selected database has not been recognized as tracked database.");
            }
        }

        /// <summary>
        /// Same identification and optional setup flow as the tracked button, but for the staging
        /// role; it does not clear the tree or the install list and leaves the UI state untouched.
        /// </summary>
        private void uxConnectStagingDb_Click(object sender, EventArgs e)
        {
            DatabaseConnection dbConn = new DatabaseConnection();

            if (dbConn.ShowDialog() == DialogResult.OK)
            {                
                bool staging = false;
                CdcDatabaseType dbType =
                    CommonHelper.IdentifyDatabaseType(dbConn.TestedConnection.ConnectionString);

                if (dbType == CdcDatabaseType.StagingDatabase)
                {
                    staging = true;
                }
                else if (dbType == CdcDatabaseType.None)
                {
                    DialogResult dr =
                        MessageBox.Show(
                            "Selected database has not been recognized as staging database." + Environment.NewLine
                            + Environment.NewLine + "Would you like to execute setup script?", "",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                    if (dr == DialogResult.Yes)
                    {
                        CdcDatabaseSetup dbSetup = new CdcDatabaseSetup(dbConn.TestedConnection.ConnectionString);
                        try
                        {
                            dbSetup.Setup(CdcDatabaseType.StagingDatabase);
                            MessageBox.Show("Setup script executed successfully.", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            staging = true;
                        }
                        catch (Exception ex)
                        {
                            uxStagingConnInfo.Text = "";
                            _stageDbConnStr = null;
                            SetMainStatusInfo(MainStatus.Error, "Installation failed.", ex.Message);
                            return;
                        }
                    }
                }
                else
                {
                    MessageBox.Show(
                        string.Format("Selected database has been identified as {0}, " +
                                      "it can't be used as staging.", dbType), "Not staging database",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (staging)
                {
                    uxStagingConnInfo.Text = dbConn.TestedConnection.DataSource + "." + dbConn.TestedConnection.InitialCatalog;
                    _stageDbConnStr = dbConn.TestedConnection;
                    SetMainStatusInfo(MainStatus.Ready, "", "");
                }
                else
                {
                    uxStagingConnInfo.Text = "";
                    _stageDbConnStr = null;
                    SetMainStatusInfo(MainStatus.Error, "Not staging database.",
                        "Selected database has not been recognized as staging database.");
                }
            }
        }

        /// <summary>
        /// Same flow again for the storage role; a failed check sets _storeDbConnStr to null even
        /// if a storage database was connected before.
        /// </summary>
        private void uxConnectStorageDb_Click(object sender, EventArgs e)
        {
            DatabaseConnection dbConn = new DatabaseConnection();

            if (dbConn.ShowDialog() == DialogResult.OK)
            {
                bool storage = false;
                CdcDatabaseType dbType =
                    CommonHelper.IdentifyDatabaseType(dbConn.TestedConnection.ConnectionString);

                if (dbType == CdcDatabaseType.StorageDatabase)
                {
                    storage = true;
                }
                else if (dbType == CdcDatabaseType.None)
                {
                    DialogResult dr =
                        MessageBox.Show(
                            "Selected database has not been recognized as storage database." + Environment.NewLine
                            + Environment.NewLine + "Would you like to execute setup script?", "",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                    if (dr == DialogResult.Yes)
                    {
                        CdcDatabaseSetup dbSetup = new CdcDatabaseSetup(dbConn.TestedConnection.ConnectionString);
                        try
                        {
                            dbSetup.Setup(CdcDatabaseType.StorageDatabase);
                            MessageBox.Show("Setup script executed successfully.", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            storage = true;
                        }
                        catch (Exception ex)
                        {
                            uxStorageConnInfo.Text = "";
                            _storeDbConnStr = null;
                            SetMainStatusInfo(MainStatus.Error, "Installation failed.", ex.Message);
                            return;
                        }
                    }
                }
                else
                {
                    MessageBox.Show(
                        string.Format("Selected database has been identified as {0}, " +
                                      "it can't be used as storage.", dbType), "Not storage database",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (storage)
                {
                    uxStorageConnInfo.Text = dbConn.TestedConnection.DataSource + "." + dbConn.TestedConnection.InitialCatalog;
                    _storeDbConnStr = dbConn.TestedConnection;
                    SetMainStatusInfo(MainStatus.Ready, "", "");
                }
                else
                {
                    uxStorageConnInfo.Text = "";
                    _storeDbConnStr = null;
                    SetMainStatusInfo(MainStatus.Error, "Not storage database.",
                        "Selected database has not been recognized as storage database.");
                }
            }
        }

        /// <summary>
        /// Refresh requires a tracked connection and asks before discarding rows that have not been
        /// installed successfully, since RefreshTablesList empties the install list.
        /// </summary>
        private void uxRefresh_Click(object sender, EventArgs e)
        {            
            if (_trackDbConnStr != null)
            {
                if (IsSchemaToInstall() &&
                    DialogResult.No == MessageBox.Show(
                        "By refreshing tables list, you will discard all not installed changes. Continue?",
                        "", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    return;
                }
                RefreshTablesList();
            }
            else
            {
                MessageBox.Show("Connect to tracked database first.", "Refresh error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }   
        }

        /// <summary>
        /// Starts the asynchronous table load: disables the tree and connect-tracked button, shows
        /// a placeholder node with checkboxes hidden, and hands the work to RefreshTables_DoWork.
        /// </summary>
        private void RefreshTablesList()
        {
            EnableDisableUIControls(UiContextState.TablesLoading);
            SetMainStatusInfo(MainStatus.Processing, "Loading tables list.", "");
            _refreshTableListBkgWorker = new BackgroundWorker();
            _refreshTableListBkgWorker.DoWork += this.RefreshTables_DoWork;
            _refreshTableListBkgWorker.ProgressChanged += this.RefreshTables_ProgressChanged;
            _refreshTableListBkgWorker.RunWorkerCompleted += this.RefreshTables_RunWorkerCompleted;
            _refreshTableListBkgWorker.WorkerReportsProgress = true;
            _refreshTableListBkgWorker.WorkerSupportsCancellation = true;
            uxInstallationList.Items.Clear();
            uxTrackedTablesTree.Nodes.Clear();
            uxTrackedTablesTree.CheckBoxes = false;
            uxTrackedTablesTree.ShowLines = false;
            uxTrackedTablesTree.Nodes.Add(new TreeNode("Loading tables ..."));
            // The worker argument is not read by RefreshTables_DoWork, which takes the connection
            // string from _trackDbConnStr instead.
            _refreshTableListBkgWorker.RunWorkerAsync(_storeDbConnStr);
        }

        /// <summary>
        /// Runs on the UI thread after the load; on error or cancel the tree is emptied and the
        /// state returns to ConnectionDefined, otherwise the prepared nodes are shown.
        /// </summary>
        private void RefreshTables_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                uxTrackedTablesTree.Nodes.Clear();
                EnableDisableUIControls(UiContextState.ConnectionDefined);
                // The details text combines the exception message with its inner exception message
                // when one exists, separated by a line break.
                SetMainStatusInfo(MainStatus.Error, "", e.Error.Message + Environment.NewLine + (e.Error.InnerException != null ? e.Error.InnerException.Message : ""));
            }
            else if (e.Cancelled)
            {
                uxTrackedTablesTree.Nodes.Clear();
                EnableDisableUIControls(UiContextState.ConnectionDefined);
                SetMainStatusInfo(MainStatus.Cancelled, "", "");
            }
            else
            {
                uxTrackedTablesTree.Nodes.Clear();
                uxTrackedTablesTree.CheckBoxes = true;
                uxTrackedTablesTree.ShowLines = true;
                // state turns true as soon as any table node reports that installation is
                // required, which enables the Install button through SchemaToInstall.
                bool state = false;

                foreach (TreeNodeTable tn in _sourceDbTables)
                {
                    tn.SetInstallRequiredFlag();
                    if (tn.IsInstallRequired) state = true;
                    uxTrackedTablesTree.Nodes.Add(tn);
                }

                if (state)
                {
                    EnableDisableUIControls(UiContextState.SchemaToInstall);
                }
                else
                {
                    EnableDisableUIControls(UiContextState.TablesLoaded);
                }
                SetMainStatusInfo(MainStatus.Ready, "", "");
            }
        }

        /// <summary>
        /// Only the message in UserState is shown; the percentages 0, 60 and 100 sent by
        /// RefreshTables_DoWork are not displayed anywhere.
        /// </summary>
        private void RefreshTables_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SetMainStatusInfo(MainStatus.Processing, (string)e.UserState, "");
        }

        /// <summary>
        /// Runs on the worker thread; it checks CancellationPending between every stage and before
        /// each table, so Stop takes effect at those points and leaves _sourceDbTables possibly
        /// half built, which the completed handler then ignores.
        /// </summary>
        private void RefreshTables_DoWork(object sender, DoWorkEventArgs e)
        {
            this._refreshTableListBkgWorker.ReportProgress(0, "Retrieving tables list."); 
            
            SourceSchemaFactory schemaFactory = 
                new SourceSchemaFactory(_trackDbConnStr.ConnectionString);
  
            if (this._refreshTableListBkgWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            schemaFactory.InitializeFactory();

            if (this._refreshTableListBkgWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // The tables read from the tracked schema become TreeNodeTable nodes, each with one
            // TreeNodeColumn child per column.
            SourceTable[] tables = schemaFactory.CreateAllSourceTables(false);
            this._refreshTableListBkgWorker.ReportProgress(60, "Building tables list.");
            
            if (this._refreshTableListBkgWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            _sourceDbTables = new List<TreeNodeTable>(tables.Length);

            foreach (SourceTable table in tables)
            {
                if (this._refreshTableListBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                TreeNodeTable tnTab = new TreeNodeTable(table);

                foreach (SourceColumn column in table.Columns.Values)
                {
                    TreeNodeColumn tnCol = new TreeNodeColumn(column);
                    tnTab.Nodes.Add(tnCol);
                }

                // Table nodes report check changes through these events, which add or remove
                // install list rows on the UI thread handlers below.
                tnTab.TableAddedStateChanged += AddTableToInstallList;
                tnTab.TableRemovedStateChanged += RemoveTableFromInstallList;
                tnTab.SetNodeCheckedState();
                tnTab.SetNodeIcon();
                _sourceDbTables.Add(tnTab);
            }

            this._refreshTableListBkgWorker.ReportProgress(100, "Ready.");
        }

        /// <summary>
        /// The if blocks are independent and exactly one matches a given state; each sets the same
        /// nine controls, so adding a control means setting it in every block.
        /// </summary>
        private void EnableDisableUIControls(UiContextState newUiState)
        {
            if (newUiState == UiContextState.ConnectionDefined)
            {
                uxRefresh.Enabled = true;
                uxRefreshStop.Enabled = false;
                uxConnectTrackedDb.Enabled = true;
                uxConnectStagingDb.Enabled = true;
                uxConnectStorageDb.Enabled = true;
                uxConnectServiceServer.Enabled = true;
                uxInstall.Enabled = false;
                uxInstallStop.Enabled = false;
                uxTrackedTablesTree.Enabled = true;
            }

            if (newUiState == UiContextState.TablesLoading)
            {
                uxRefresh.Enabled = false;
                uxRefreshStop.Enabled = true;
                uxConnectTrackedDb.Enabled = false;
                uxConnectStagingDb.Enabled = true;
                uxConnectStorageDb.Enabled = true;
                uxConnectServiceServer.Enabled = true;
                uxInstall.Enabled = false;
                uxInstallStop.Enabled = false;
                uxTrackedTablesTree.Enabled = false;
            }

            if (newUiState == UiContextState.TablesLoaded)
            {
                uxRefresh.Enabled = true;
                uxRefreshStop.Enabled = false;
                uxConnectTrackedDb.Enabled = true;
                uxConnectStagingDb.Enabled = true;
                uxConnectStorageDb.Enabled = true;
                uxConnectServiceServer.Enabled = true;
                uxInstall.Enabled = false;
                uxInstallStop.Enabled = false;
                uxTrackedTablesTree.Enabled = true;
                // Entering TablesLoaded also resets the installation progress bar to zero.
                uxInstallationProgressBar.Value = 0;
            }

            if (newUiState == UiContextState.ConnectionNotDefined)
            {
                uxRefresh.Enabled = false;
                uxRefreshStop.Enabled = false;
                uxConnectTrackedDb.Enabled = true;
                uxConnectStagingDb.Enabled = true;
                uxConnectStorageDb.Enabled = true;
                uxConnectServiceServer.Enabled = true;
                uxInstall.Enabled = false;
                uxInstallStop.Enabled = false;
                uxTrackedTablesTree.Enabled = false;
            }

            if (newUiState == UiContextState.SchemaToInstall)
            {
                uxRefresh.Enabled = true;
                uxRefreshStop.Enabled = false;
                uxConnectTrackedDb.Enabled = true;
                uxConnectStagingDb.Enabled = true;
                uxConnectStorageDb.Enabled = true;
                uxConnectServiceServer.Enabled = true;
                uxInstall.Enabled = true;
                uxInstallStop.Enabled = false;
                uxTrackedTablesTree.Enabled = true;
            }

            if (newUiState == UiContextState.SchemaInstalling)
            {
                uxRefresh.Enabled = false;
                uxRefreshStop.Enabled = false;
                uxConnectTrackedDb.Enabled = false;
                uxConnectStagingDb.Enabled = false;
                uxConnectStorageDb.Enabled = false;
                uxConnectServiceServer.Enabled = false;
                uxInstall.Enabled = false;
                uxInstallStop.Enabled = true;
                uxTrackedTablesTree.Enabled = false;
            }

            // After an install the tree stays disabled while Install is enabled again;
            // InstallSchema only takes rows not marked Success, so pressing Install reruns failed
            // or cancelled steps.
            if (newUiState == UiContextState.SchemaInstalled)
            {
                uxRefresh.Enabled = true;
                uxRefreshStop.Enabled = false;
                uxConnectTrackedDb.Enabled = true;
                uxConnectStagingDb.Enabled = true;
                uxConnectStorageDb.Enabled = true;
                uxConnectServiceServer.Enabled = true;
                uxInstall.Enabled = true;
                uxInstallStop.Enabled = false;
                uxTrackedTablesTree.Enabled = false;
            }
        }

        /// <summary>
        /// Installation starts only when every precondition checked by IsReadyForSchemaInstallation
        /// holds; otherwise all failed checks are listed in one warning.
        /// </summary>
        private void uxInstall_Click(object sender, EventArgs e)
        {
            string errMsg;

            if (IsReadyForSchemaInstallation(out errMsg))
            {
                InstallSchema();
            }
            else
            {
                MessageBox.Show(errMsg, "Installation warning.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Collects the rows whose status is not Success on the UI thread and passes them as an
        /// array, so the worker never enumerates the ListView itself.
        /// </summary>
        private void InstallSchema()
        {
            EnableDisableUIControls(UiContextState.SchemaInstalling);
            SetMainStatusInfo(MainStatus.Processing, "", "");
            
            _installSchemaBkgWorker = new BackgroundWorker();
            _installSchemaBkgWorker.WorkerReportsProgress = true;
            _installSchemaBkgWorker.WorkerSupportsCancellation = true;
            _installSchemaBkgWorker.DoWork += new DoWorkEventHandler(InstallSchema_DoWork);
            _installSchemaBkgWorker.ProgressChanged += 
                new ProgressChangedEventHandler(InstallSchema_ProgressChanged);
            _installSchemaBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(InstallSchema_RunWorkerCompleted);

            List<ListViewInstallItem> steps = new List<ListViewInstallItem>();

            foreach (ListViewInstallItem item in uxInstallationList.Items)
            {
                if (item.InstallStatus != InstallStepStatus.Success)
                {
                    steps.Add(item);
                }
            }

            _installSchemaBkgWorker.RunWorkerAsync(steps.ToArray());
        }

        /// <summary>
        /// Runs on the UI thread after the install worker ends, whether by success, cancel or
        /// exception, and always leaves the form in SchemaInstalled with the step labels cleared.
        /// </summary>
        private void InstallSchema_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                log.Error("Schema installation error.", e.Error);
                // Errors thrown out of DoWork, such as NotOperableAgentServiceException, arrive
                // here; per-step failures are caught inside DoWork and do not reach this branch.
                SetMainStatusInfo(MainStatus.Error, "", e.Error.Message);
            }
            else if (e.Cancelled)
            {
                SetMainStatusInfo(MainStatus.Cancelled, "", "");
            }
            else
            {
                SetMainStatusInfo(MainStatus.Ready, "", "");
            }
            uxInstProgInfoMainStep.Text = "";
            uxInstProgInfoSubStep.Text = "";
            EnableDisableUIControls(UiContextState.SchemaInstalled);
        }

        /// <summary>
        /// Applies each report from InstallSchema_DoWork on the UI thread; the bar shows the
        /// current step only, going to 0 when a step starts or fails and to 100 when it succeeds.
        /// </summary>
        private void InstallSchema_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            uxInstallationProgressBar.Value = e.ProgressPercentage;

            AsyncWorkProgressState stateValue = e.UserState as AsyncWorkProgressState;

            // Reports without a state object or with an empty StateValue array only move the
            // progress bar.
            if (stateValue == null || stateValue.StateValue.Length <= 0)
            {
                return;
            }

            switch (stateValue.Type)
            {
                case AsyncWorkProgressType.ListViewItemUpdate:
                    // The worker changes the item's InstallStatus, and SetStepUiStatus redraws it
                    // here on the UI thread; the row is also scrolled into view and its table name
                    // shown.
                    ListViewInstallItem item = stateValue.StateValue[0] as ListViewInstallItem;
                    if (item != null)
                    {
                        item.SetStepUiStatus();
                        uxInstallationList.EnsureVisible(item.Index);
                        uxInstProgInfoMainStep.Text = item.TableIdentifier;
                        SetMainStatusInfo(MainStatus.Processing, "Processing: " + item.TableIdentifier, "");
                    }
                    break;
                case AsyncWorkProgressType.AgentServiceStatusIconUpdate:
                    // Carries an icon chosen by GetAgentServiceIcon on the worker so the agent
                    // status picture follows the stop and restore steps.
                    uxAgentServiceStatusIcon.Image = stateValue.StateValue[0] as Image; 
                    break;
                case AsyncWorkProgressType.UserFeedback:
                    if (stateValue.StateValue[0] is string)
                    {
                        uxInstProgInfoSubStep.Text = (string)stateValue.StateValue[0];
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on the worker thread: first forces the agent service to Stopped, then installs or
        /// uninstalls tracking for each step in order, and finally puts the service back into its
        /// earlier state.
        /// </summary>
        private void InstallSchema_DoWork(object sender, DoWorkEventArgs e)
        {
            ListViewInstallItem[] steps = e.Argument as ListViewInstallItem[];

            if (steps == null)
            {
                throw new ArgumentException(
                    "The DoWorkEventArgs.Argument object is null or has a wrong type.");
            }

            if (_installSchemaBkgWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // Stays null if reading the status fails; the restore step in the finally block uses
            // it to decide whether to start or pause the service again.
            ServiceControllerStatus? originalServiceStatus = null;

            try
            {
                _agentServiceController.Refresh();
                originalServiceStatus = _agentServiceController.Status;

                // A Running or Paused service is stopped and waited for up to
                // AGENT_SERVICE_WAIT_TIME; a Stopped service is left as it is; any other status,
                // such as a pending transition, aborts the install.
                if (originalServiceStatus == ServiceControllerStatus.Running ||
                    originalServiceStatus == ServiceControllerStatus.Paused)
                {
                    _agentServiceController.Stop();
                    _agentServiceController.WaitForStatus(ServiceControllerStatus.Stopped, AGENT_SERVICE_WAIT_TIME);
                }
                else if (originalServiceStatus != ServiceControllerStatus.Stopped)
                {
                    // if service is not in running, paused nor stopped state, can't perform installation.
                    throw new InvalidOperationException("The agent service is in not operable state.");
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or stopping the service, including a timeout from
                // WaitForStatus, is wrapped and propagated, so no step runs and the finally block
                // below is not reached.
                throw new NotOperableAgentServiceException(
                    "The agent service cannot be turned into the state which guarantees safe schema installation. "+
                    "Cannot connect or transitional state.", 
                    ex);
            }

            // report agent status
            _installSchemaBkgWorker.ReportProgress(0, 
                    new AsyncWorkProgressState(AsyncWorkProgressType.AgentServiceStatusIconUpdate,
                        GetAgentServiceIcon(ServiceControllerStatus.Stopped)));

            try
            {
                if (_installSchemaBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // The installer receives the worker, which lets it end a step early by throwing
                // CdcSchemaInstallerCancelException.
                CdcSchemaInstaller installer = new CdcSchemaInstaller(_trackDbConnStr.ConnectionString,
                    _stageDbConnStr.ConnectionString, _storeDbConnStr.ConnectionString, _installSchemaBkgWorker);

                if (_installSchemaBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Each step is marked Running, then Success or Failure; a failed step is logged
                // and its exception kept for the status column click, and the loop moves on to the
                // next step.
                foreach (ListViewInstallItem step in steps)
                {
                    try
                    {
                        step.InstallStatus = InstallStepStatus.Running;
                        this._installSchemaBkgWorker.ReportProgress(0, new AsyncWorkProgressState(
                            AsyncWorkProgressType.ListViewItemUpdate, step));

                        // Rows whose table requests dropping tracking are uninstalled by schema
                        // and identifier; all others are installed from the table definition.
                        if (step.TrackedTable.IsDropTrackingRequested())
                        {
                            installer.UninstallTableTracking(step.TrackedTable.TableSchema, step.TrackedTable.TableIdentifier);
                        }
                        else
                        {
                            installer.InstallTableTracking(step.TrackedTable);
                        }

                        step.InstallStatus = InstallStepStatus.Success;
                        this._installSchemaBkgWorker.ReportProgress(100, new AsyncWorkProgressState(
                            AsyncWorkProgressType.ListViewItemUpdate, step));
                    }
                    catch (CdcSchemaInstallerCancelException)
                    {
                        step.InstallStatus = InstallStepStatus.Cancelled;
                        this._installSchemaBkgWorker.ReportProgress(0, new AsyncWorkProgressState(
                            AsyncWorkProgressType.ListViewItemUpdate, step));
                        // A cancel from inside the installer marks the current step Cancelled and
                        // ends the loop; remaining steps keep their earlier status.
                        e.Cancel = true;
                        return;
                    }
                    catch (Exception ex)
                    {
                        log.Error("Schema installation error.", ex);
                        step.InstallationException = ex;
                        step.InstallStatus = InstallStepStatus.Failure;
                        this._installSchemaBkgWorker.ReportProgress(0, new AsyncWorkProgressState(
                            AsyncWorkProgressType.ListViewItemUpdate, step));
                    }

                    if (_installSchemaBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            finally
            {
                // Runs after success, failure and cancellation alike; a Running service is started
                // again, a Paused one is started, waited for and paused, and a service that was
                // Stopped is left stopped.
                try
                {
                    if (originalServiceStatus != null)
                    {
                        switch (originalServiceStatus.Value)
                        {
                            case ServiceControllerStatus.Running:
                                _agentServiceController.Start();
                                break;

                            case ServiceControllerStatus.Paused:
                                _agentServiceController.Start();
                                _agentServiceController.WaitForStatus(ServiceControllerStatus.Running, AGENT_SERVICE_WAIT_TIME);
                                _agentServiceController.Pause();
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Restore failures replace whatever outcome the steps had, so the completed
                    // handler reports an error even when every step succeeded.
                    throw new NotOperableAgentServiceException(
                        "The agent service cannot be turned into the initial state, which was before installation.", ex);
                }

                // Reports the icon for the status the service had before installation, which
                // matches the restored state when the restore succeeded.
                this._installSchemaBkgWorker.ReportProgress(0,
                    new AsyncWorkProgressState(AsyncWorkProgressType.AgentServiceStatusIconUpdate,
                        GetAgentServiceIcon(originalServiceStatus)));
            }
        }

        /// <summary>
        /// Checks every precondition rather than stopping at the first, joining messages with line
        /// breaks; for example missing staging and agent connections give "No connection to stage
        /// database." and "No connection to agent service." on two lines.
        /// </summary>
        private bool IsReadyForSchemaInstallation(out string errorMessage)
        {
            bool isReady = true;
            errorMessage = "";

            if (_trackDbConnStr == null)
            {
                errorMessage += (errorMessage.Length > 0 ? Environment.NewLine : "")
                    + "No connection to tracked database.";
                isReady = false;
            }

            if (_stageDbConnStr == null)
            {
                errorMessage += (errorMessage.Length > 0 ? Environment.NewLine : "")
                    + "No connection to stage database.";
                isReady = false;
            }

            if (_storeDbConnStr == null)
            {
                errorMessage += (errorMessage.Length > 0 ? Environment.NewLine : "")
                    + "No connection to store database.";
                isReady = false;
            }

            if (_agentServiceController == null)
            {
                errorMessage += (errorMessage.Length > 0 ? Environment.NewLine : "")
                    + "No connection to agent service.";
                isReady = false;
            }

            if (!IsSchemaToInstall())
            {
                errorMessage += (errorMessage.Length > 0 ? Environment.NewLine : "")
                    + "No changes to install.";
                isReady = false;
            }

            return isReady;
        }

        /// <summary>
        /// True when at least one install list row has any status other than Success; an empty list
        /// returns false.
        /// </summary>
        private bool IsSchemaToInstall()
        {
            foreach (ListViewInstallItem item in uxInstallationList.Items)
            {
                if (item.InstallStatus != InstallStepStatus.Success)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only when every install list row requests dropping tracking; an empty list returns
        /// true.
        /// </summary>
        private bool IsSchemaUninstallOnly()
        {
            foreach (ListViewInstallItem item in uxInstallationList.Items)
            {
                if (!item.TrackedTable.IsDropTrackingRequested())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Forwards a user check change to the owning table node: a column change goes to its
        /// parent table, a table change to the table itself.
        /// </summary>
        private void uxTrackedTablesTree_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // event fired also when you set e.Cancel in TreeView.BeforeCheck -- Microsoft bug                
            if (e.Action == TreeViewAction.Unknown) return;

            TreeNodeColumn tnCol = e.Node as TreeNodeColumn;

            if (tnCol != null)
            {
                ((TreeNodeTable) e.Node.Parent).ColumnStateChanged(tnCol);
                return;
            }

            ((TreeNodeTable)e.Node).StateChanged();
        }

        /// <summary>
        /// Lets the table node veto a user check change; for a table, the value passed is the
        /// checked state the node would have after the change.
        /// </summary>
        private void uxTrackedTablesTree_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            // Changes made in code use TreeViewAction.Unknown and skip the veto, so node logic can
            // set check marks freely.
            if (e.Action == TreeViewAction.Unknown) return;

            TreeNodeColumn tbCol = e.Node as TreeNodeColumn;

            if (tbCol != null)
            {
                TreeNodeTable tb = (TreeNodeTable)e.Node.Parent;
                e.Cancel = !tb.IsColumnStateChangeAllowed(tbCol);
            }

            TreeNodeTable tn = e.Node as TreeNodeTable;

            if (tn != null)
            {
                e.Cancel = !tn.IsTableStateChangeAllowed(!e.Node.Checked);
            }
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending; the loading stops at the next check inside
        /// RefreshTables_DoWork.
        /// </summary>
        private void uxRefreshStop_Click(object sender, EventArgs e)
        {
            if (_refreshTableListBkgWorker != null && _refreshTableListBkgWorker.IsBusy)
            {
                _refreshTableListBkgWorker.CancelAsync();
            }
        }

        private void uxConnectServiceServer_Click(object sender, EventArgs e)
        {
            ServerConnection svrConn = new ServerConnection();

            // Refuses to start a second check while the previous service check worker is still
            // running, so _agentServiceController is not replaced mid-check.
            if (_checkAgentServiceStatusBkgWorker != null && _checkAgentServiceStatusBkgWorker.IsBusy)
            {
                MessageBox.Show("Pending service checking.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (svrConn.ShowDialog() == DialogResult.OK)
            {
                uxAgentServiceInfo.Text = svrConn.ServerName;
                ConnectToAgentService(svrConn.ServerName);                
            }
        }

        /// <summary>
        /// Shows the wait icon and reads the service status on a background worker; the result icon
        /// is set when the worker completes.
        /// </summary>
        private void ConnectToAgentService(string serverName)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                // Thrown for a null or empty host name before any worker is created.
                throw new ArithmeticException("The serverName argument cannot be null or empty.");
            }

            uxAgentServiceStatusIcon.Image = uxImageList16.Images[ICON_AGENT_SERVICE_WAIT];

            _checkAgentServiceStatusBkgWorker = new BackgroundWorker();
            _checkAgentServiceStatusBkgWorker.DoWork += CheckAgentService_DoWork;
            _checkAgentServiceStatusBkgWorker.RunWorkerCompleted += CheckAgentService_RunWorkerCompleted;
            _checkAgentServiceStatusBkgWorker.RunWorkerAsync(serverName);
        }

        /// <summary>
        /// On success shows the icon for the status read by the worker; any exception in the
        /// worker, such as an unknown host or service, shows the error icon.
        /// </summary>
        void CheckAgentService_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                uxAgentServiceStatusIcon.Image = GetAgentServiceIcon(null);
            }
            else
            {
                uxAgentServiceStatusIcon.Image = GetAgentServiceIcon(_agentServiceController.Status);
            }
        }

        /// <summary>
        /// Maps Running, Stopped and Paused to their icons; null and every other status, such as
        /// the pending states, map to the error icon.
        /// </summary>
        private Image GetAgentServiceIcon(ServiceControllerStatus? serviceStatus)
        {
            if (serviceStatus != null)
            {
                switch (serviceStatus.Value)
                {
                    case ServiceControllerStatus.Running:
                        return uxImageList16.Images[ICON_AGENT_SERVICE_RUN];
                        
                    case ServiceControllerStatus.Stopped:
                        return uxImageList16.Images[ICON_AGENT_SERVICE_STOP];

                    case ServiceControllerStatus.Paused:
                        return uxImageList16.Images[ICON_AGENT_SERVICE_PAUSE];
                }
            }

            return uxImageList16.Images[ICON_AGENT_SERVICE_ERROR];
        }

        /// <summary>
        /// Binds the controller to the service named CdcProcessorAgent on the given host; reading
        /// Status after Refresh makes a missing service or unreachable host fail here, inside the
        /// worker.
        /// </summary>
        void CheckAgentService_DoWork(object sender, DoWorkEventArgs e)
        {            
            _agentServiceController = new ServiceController(
                "CdcProcessorAgent", (string)e.Argument);
            _agentServiceController.Refresh();
            ServiceControllerStatus status = _agentServiceController.Status;
        }

        #endregion 

        #region Handling status

        /// <summary>
        /// A null statusInfoExt or statusDetails leaves that part of the panel unchanged; an empty
        /// statusDetails hides the details link, and a non-empty one is stored in the link's Tag
        /// for the click handler.
        /// </summary>
        private void SetMainStatusInfo(MainStatus status, string statusInfoExt, string statusDetails)
        {
            switch (status)
            {
                case MainStatus.Ready:
                    uxMainStatus.Text = "Ready";
                    uxProgressCircle.Active = false;
                    uxProgressCircle.Visible = false;
                    uxMainStatusPicture.Visible = true;
                    uxMainStatusPicture.Image = uxImageList32.Images[ICON_MAIN_STATUS_READY];
                    break;
                
                case MainStatus.Processing:
                    uxMainStatus.Text = "Processing";
                    uxProgressCircle.Active = true;
                    uxProgressCircle.Visible = true;
                    uxMainStatusPicture.Visible = false;
                    break;

                case MainStatus.Cancelled:
                    uxMainStatus.Text = "Cancelled";
                    uxProgressCircle.Active = false;
                    uxProgressCircle.Visible = false;
                    uxMainStatusPicture.Visible = true;
                    uxMainStatusPicture.Image = uxImageList32.Images[ICON_MAIN_STATUS_FAILURE];
                    break;

                case MainStatus.Error:
                    uxMainStatus.Text = "Error";
                    uxProgressCircle.Active = false;
                    uxProgressCircle.Visible = false;
                    uxMainStatusPicture.Visible = true;
                    uxMainStatusPicture.Image = uxImageList32.Images[ICON_MAIN_STATUS_FAILURE];
                    break;
            }

            if (statusInfoExt != null)
            {
                uxMainStatusExt.Text = statusInfoExt;
            }
            
            if (statusDetails != null)
            {
                if (string.IsNullOrEmpty(statusDetails))
                {
                    uxMainStatusDetails.Visible = false;
                }
                else
                {
                    uxMainStatusDetails.Visible = true;
                    uxMainStatusDetails.Tag = statusDetails;
                }
            }
        }

        private void uxMainStatusDetails_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Shows the details stored in Tag by SetMainStatusInfo, always with the error icon.
            MessageBox.Show((string)uxMainStatusDetails.Tag, "Status info details", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);            
        }


        #endregion

        #region Install list events

        /// <summary>
        /// Handler for a table node's added event; appends a new install row for the table and
        /// enables the Install button.
        /// </summary>
        private void AddTableToInstallList(SourceTable toAddTable)
        {
            if (toAddTable == null)
            {
                throw new ArgumentNullException("toAddTable");
            }

            ListViewInstallItem item = new ListViewInstallItem(toAddTable);
            uxInstallationList.Items.Add(item);
            EnableDisableUIControls(UiContextState.SchemaToInstall);
        }

        /// <summary>
        /// Handler for a table node's removed event; removes only the first row whose table
        /// identifier matches, then sets the Install button from whether any unfinished rows
        /// remain.
        /// </summary>
        private void RemoveTableFromInstallList(SourceTable toRemoveTable)
        {
            if (toRemoveTable == null)
            {
                throw new ArgumentNullException("toRemoveTable");
            }

            for (int i = 0; i < uxInstallationList.Items.Count; i++)
            {
                ListViewInstallItem item = (ListViewInstallItem)uxInstallationList.Items[i];

                if (item.TrackedTable.TableIdentifier == toRemoveTable.TableIdentifier)
                {                    
                    uxInstallationList.Items.RemoveAt(i);
                    break;
                }
            }

            if (IsSchemaToInstall())
            {
                EnableDisableUIControls(UiContextState.SchemaToInstall);
            }
            else
            {
                EnableDisableUIControls(UiContextState.TablesLoaded);
            }
        }

        /// <summary>
        /// Selecting an install row collapses the tree and expands each table node with the same
        /// identifier, so the matching table's columns become visible.
        /// </summary>
        private void uxInstallationList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (uxInstallationList.SelectedItems.Count == 0)
            {
                return;
            }

            uxTrackedTablesTree.CollapseAll();

            foreach (TreeNodeTable node in uxTrackedTablesTree.Nodes)
            {
                
                if (node.TableIdentifier == 
                    ((ListViewInstallItem)uxInstallationList.SelectedItems[0]).TableIdentifier)
                {
                    node.Expand();
                }
            }
        }

        #endregion

        /// <summary>
        /// Requests cancellation and marks the step currently Running as Cancelling at once; the
        /// worker stops after that step or when the installer throws its cancel exception.
        /// </summary>
        private void uxInstallStop_Click(object sender, EventArgs e)
        {
            _installSchemaBkgWorker.CancelAsync();

            foreach (ListViewInstallItem item in uxInstallationList.Items)
            {
                if (item.InstallStatus == InstallStepStatus.Running)
                {
                    item.InstallStatus = InstallStepStatus.Cancelling;
                    item.SetStepUiStatus();
                }
            }
        }

        /// <summary>
        /// Clicking the status cell of a failed row shows the exception stored for that step;
        /// clicks on other cells or rows do nothing.
        /// </summary>
        private void uxInstallationList_MouseClick(object sender, MouseEventArgs e)
        {
            ListViewItem.ListViewSubItem subItem = uxInstallationList.HitTest(e.Location).SubItem;
            ListViewInstallItem item = (ListViewInstallItem)uxInstallationList.HitTest(e.Location).Item;

            if (subItem != null && item != null &&
                subItem.Name == "StepStatus" && item.InstallStatus == InstallStepStatus.Failure)
            {
                MessageBox.Show(item.InstallationException.Message, "Step install error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing the window asks for confirmation only when rows without Success remain, and
        /// answering No keeps the form open.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (IsSchemaToInstall() &&
                DialogResult.No == MessageBox.Show(
                    "All not installed changes will be lost. Continue?", "",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                e.Cancel = true;
                return;
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SplashScreen ss = new SplashScreen(SplashType.Manager, int.MaxValue);
            ss.ShowDialog();
        }

        /// <summary>
        /// Needs all three database connections, since their connection strings are written into
        /// the agent service's config file.
        /// </summary>
        private void installAgentToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_trackDbConnStr == null || _stageDbConnStr == null || _storeDbConnStr == null)
            {
                MessageBox.Show("Connect to databases first.", "Db Connection required",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult dr =
                MessageBox.Show(
                    "Agent Service will be configured. Continue?", "Service Configuration", 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (dr == DialogResult.Yes)
            {
                ConfigureAgentService();
            }
        }

        /// <summary>
        /// Writes the tracked, storage and staging connection strings into the service's executable
        /// config, restarts the service where possible and tells the user which logon settings
        /// still need attention.
        /// </summary>
        private void ConfigureAgentService()
        {
            // find config file
            string fileName = Path.Combine(Application.StartupPath, @"CdcProcessorService.exe");
            string configFile = Path.Combine(Application.StartupPath, @"CdcProcessorService.exe.config");
            
            if (!File.Exists(configFile))
            {
                MessageBox.Show("Agent Service config file not found. Run setup program and " +
                    "install Agent Service component.", "Config not found", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // OpenExeConfiguration takes the executable path and opens the config file beside it,
            // the one checked for just above.
            Configuration config = ConfigurationManager.OpenExeConfiguration(fileName);

            // modify config
            string provName = "System.Data.SqlClient";

            // Copies are made so the ApplicationName and AsynchronousProcessing changes below go
            // only into the saved strings, not into the form's own connections.
            SqlConnectionStringBuilder trackDbConnString =
                new SqlConnectionStringBuilder(this._trackDbConnStr.ConnectionString);
            SqlConnectionStringBuilder stageDbConnString =
                new SqlConnectionStringBuilder(this._stageDbConnStr.ConnectionString);
            SqlConnectionStringBuilder storeDbConnString =
                new SqlConnectionStringBuilder(this._storeDbConnStr.ConnectionString);

            trackDbConnString.ApplicationName = 
                storeDbConnString.ApplicationName = 
                stageDbConnString.ApplicationName = "CdcAgentService";

            trackDbConnString.AsynchronousProcessing =
                storeDbConnString.AsynchronousProcessing =
                stageDbConnString.AsynchronousProcessing = true;
            
            // Clearing first leaves exactly the three named entries in the section, replacing any
            // strings written by an earlier run.
            config.ConnectionStrings.ConnectionStrings.Clear();
            config.ConnectionStrings.ConnectionStrings.Add(
                new ConnectionStringSettings("CdcTrackConnString",
                    trackDbConnString.ConnectionString, provName));
            config.ConnectionStrings.ConnectionStrings.Add(
                new ConnectionStringSettings("CdcStoreConnString",
                    storeDbConnString.ConnectionString, provName));
            config.ConnectionStrings.ConnectionStrings.Add(
                new ConnectionStringSettings("CdcStageConnString",
                    stageDbConnString.ConnectionString, provName));            

            // save config
            try
            {
                config.Save();
            }
            catch
            {
                // Saving can fail when the process cannot write next to the executable, hence the
                // advice to run as administrator.
                MessageBox.Show("Problem occured while saving connection string to " +
                    "Agent Service config file." + Environment.NewLine + 
                    "Run PelreNia Manager as administrator and try again.", "", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // restart service
            bool isIntegratedSecurity = 
                trackDbConnString.IntegratedSecurity ||
                stageDbConnString.IntegratedSecurity ||
                storeDbConnString.IntegratedSecurity;
            // isIntegratedSecurity is true when any connection uses Windows logon, isSqlSpecified
            // when any uses SQL logon; for example a tracked connection with Integrated Security
            // and two SQL logons make both true and show both messages.
            bool isSqlSpecified =
                !(trackDbConnString.IntegratedSecurity &&
                stageDbConnString.IntegratedSecurity &&
                storeDbConnString.IntegratedSecurity);

            // No machine name is given, so this controls the service on the local computer, unlike
            // the controller bound to the host chosen by the user.
            ServiceController sc = new ServiceController("CdcProcessorAgent");

            try
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    // This wait has no timeout and blocks the UI thread until the service reports
                    // Stopped.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                
                // The service is started again only when no connection uses Integrated Security;
                // otherwise it stays stopped until its logon account is configured.
                if (!isIntegratedSecurity)
                {
                    sc.Start();
                }
            }
            catch
            {
                MessageBox.Show("Problem occured while restarting Agent Service." +
                    Environment.NewLine + "Please restart Change Data Capture Service manually.", "",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (isIntegratedSecurity)
            {
                MessageBox.Show("One of database connections uses Integrated Security, configure Agent Service" +
                    " log on account and start service. Configured log on account needs access to" +
                    " database for which Integrated Security has been used.", "", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            if (isSqlSpecified)
            {
                MessageBox.Show("One of databse connections uses Sql Server Authentication, user name and" +
                    " password has been saved to Agent Service config file in a plain text." +
                    "  If that's against your security policy, modfiy config file to use Integrated" +
                    " Security and configure Agent Service log on account. Configured log on" +
                    " account needs access to database for which Integrated Security has been used.", "",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
