using System;
using System.Windows.Forms;

namespace Com.PelreNia.ChangeDataCapture.SchemaInstaller
{
    public enum InstallStepStatus
    {
        NotStarted,
        Running,
        Success,
        Failure,
        Cancelling,
        Cancelled
    }

    /// <summary>
    /// One install step of the Manager's install list: the tracking of one table.
    /// </summary>
    public class ListViewInstallItem : ListViewItem
    {
        private const string STEP_STATUS = "StepStatus";

        private readonly SourceTable _trackedTable;

        public ListViewInstallItem(SourceTable trackedTable)
            : base(trackedTable.TableIdentifier)
        {
            _trackedTable = trackedTable;
            ListViewSubItem status = new ListViewSubItem(this, "");
            status.Name = STEP_STATUS;
            SubItems.Add(status);
            InstallStatus = InstallStepStatus.NotStarted;
            SetStepUiStatus();
        }

        public SourceTable TrackedTable
        {
            get { return _trackedTable; }
        }

        public string TableIdentifier
        {
            get { return _trackedTable.TableIdentifier; }
        }

        public InstallStepStatus InstallStatus { get; set; }

        public Exception InstallationException { get; set; }

        public void SetStepUiStatus()
        {
            SubItems[STEP_STATUS].Text = InstallStatus == InstallStepStatus.NotStarted ? "" : InstallStatus.ToString();
            switch (InstallStatus)
            {
                case InstallStepStatus.Running:
                    ImageKey = "InstallStepRunning.ico";
                    break;
                case InstallStepStatus.Success:
                    ImageKey = "InstallStepSuccess.ico";
                    break;
                case InstallStepStatus.Failure:
                    ImageKey = "InstallStepFailure.ico";
                    break;
                default:
                    ImageKey = "EmptyIcon.ico";
                    break;
            }
        }
    }
}
