using System.Windows.Forms;

namespace Com.PelreNia.ChangeDataCapture.SchemaInstaller
{
    public delegate void TableStateChangedEventHandler(SourceTable table);

    /// <summary>
    /// A tracked database table in the Manager's tree. Its children are TreeNodeColumn nodes. It
    /// keeps the columns' wanted tracking in step with the checks and tells the install list when
    /// the table needs installing or no longer does.
    /// </summary>
    public class TreeNodeTable : TreeNode
    {
        private const string ICON_TABLE_DISABLED = "DbTblDisabled.ico";
        private const string ICON_TABLE_HAS_ORPHAN = "DbTblHasOrphan.ico";
        private const string ICON_TABLE_CHANGED = "DbTblChanged.ico";
        private const string ICON_TABLE_STD = "DbTblStd.ico";

        private readonly SourceTable _table;
        private bool _isOnInstallList;
        private bool _isInstallRequired;

        public event TableStateChangedEventHandler TableAddedStateChanged;
        public event TableStateChangedEventHandler TableRemovedStateChanged;

        public TreeNodeTable(SourceTable table)
            : base(table.TableIdentifier)
        {
            _table = table;
        }

        public string TableIdentifier
        {
            get { return _table.TableIdentifier; }
        }

        public bool IsInstallRequired
        {
            get { return _isInstallRequired; }
        }

        public void SetNodeCheckedState()
        {
            Checked = _table.IsTracked;
            foreach (TreeNodeColumn node in Nodes)
            {
                node.Checked = node.Column.IsTracked;
            }
        }

        public void SetNodeIcon()
        {
            if (_table.PrimaryKey == null)
            {
                ImageKey = ICON_TABLE_DISABLED;
            }
            else if (_table.IsTracked && _table.HasOrphanTriggerColumn)
            {
                ImageKey = ICON_TABLE_HAS_ORPHAN;
            }
            else if (IsTrackingChanged())
            {
                ImageKey = ICON_TABLE_CHANGED;
            }
            else
            {
                ImageKey = ICON_TABLE_STD;
            }
            SelectedImageKey = ImageKey;

            foreach (TreeNodeColumn node in Nodes)
            {
                node.SetNodeIcon();
            }
        }

        /// <summary>
        /// A tracked table whose trigger names columns gone from the table needs its trigger
        /// generated again, so it goes on the install list.
        /// </summary>
        public void SetInstallRequiredFlag()
        {
            _isInstallRequired = _table.IsTracked && _table.HasOrphanTriggerColumn;
            if (_isInstallRequired)
            {
                UpdateInstallList();
            }
        }

        public bool IsTableStateChangeAllowed(bool newChecked)
        {
            return !newChecked || _table.PrimaryKey != null;
        }

        public void StateChanged()
        {
            _table.SetAllActivate(Checked);
            foreach (TreeNodeColumn node in Nodes)
            {
                node.Checked = node.Column.ActivateTracking;
            }
            UpdateInstallList();
            SetNodeIcon();
        }

        public bool IsColumnStateChangeAllowed(TreeNodeColumn column)
        {
            if (column.Column.IsDisabled || _table.PrimaryKey == null)
            {
                return false;
            }
            if (column.Column.IsPrimaryKey)
            {
                foreach (SourceColumn other in _table.Columns.Values)
                {
                    if (!other.IsPrimaryKey && other.ActivateTracking)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public void ColumnStateChanged(TreeNodeColumn column)
        {
            column.Column.ActivateTracking = column.Checked;
            // The installer requires the primary key among the tracked columns.
            if (column.Checked && !_table.PrimaryKey.ActivateTracking)
            {
                _table.PrimaryKey.ActivateTracking = true;
                foreach (TreeNodeColumn node in Nodes)
                {
                    if (node.Column.IsPrimaryKey)
                    {
                        node.Checked = true;
                    }
                }
            }
            Checked = _table.IsAnyToActivate();
            UpdateInstallList();
            SetNodeIcon();
        }

        private bool IsTrackingChanged()
        {
            foreach (SourceColumn col in _table.Columns.Values)
            {
                if (col.ActivateTracking != col.IsTracked)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsToInstall()
        {
            if (!_table.IsTracked)
            {
                return _table.IsAnyToActivate();
            }
            return _table.IsDropTrackingRequested() || IsTrackingChanged() || _table.HasOrphanTriggerColumn;
        }

        private void UpdateInstallList()
        {
            bool toInstall = IsToInstall();
            if (toInstall && !_isOnInstallList)
            {
                _isOnInstallList = true;
                if (TableAddedStateChanged != null) TableAddedStateChanged(_table);
            }
            else if (!toInstall && _isOnInstallList)
            {
                _isOnInstallList = false;
                if (TableRemovedStateChanged != null) TableRemovedStateChanged(_table);
            }
        }
    }
}
