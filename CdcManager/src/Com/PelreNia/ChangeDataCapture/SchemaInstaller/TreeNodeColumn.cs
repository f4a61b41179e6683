using System.Windows.Forms;

namespace Com.PelreNia.ChangeDataCapture.SchemaInstaller
{
    /// <summary>
    /// A column of a tracked database table in the Manager's tree.
    /// </summary>
    public class TreeNodeColumn : TreeNode
    {
        private const string ICON_COLUMN_PRIMARY_KEY = "DbColPrimKey.ico";
        private const string ICON_COLUMN_DISABLED = "DbColDisabled.ico";
        private const string ICON_COLUMN_INCLUDED = "DbColInc.ico";
        private const string ICON_COLUMN_EXCLUDED = "DbColExc.ico";

        private readonly SourceColumn _column;

        public TreeNodeColumn(SourceColumn column)
            : base(column.ColumnName)
        {
            _column = column;
        }

        public SourceColumn Column
        {
            get { return _column; }
        }

        public void SetNodeIcon()
        {
            if (_column.IsPrimaryKey)
            {
                ImageKey = ICON_COLUMN_PRIMARY_KEY;
            }
            else if (_column.IsDisabled)
            {
                ImageKey = ICON_COLUMN_DISABLED;
            }
            else
            {
                ImageKey = _column.ActivateTracking ? ICON_COLUMN_INCLUDED : ICON_COLUMN_EXCLUDED;
            }
            SelectedImageKey = ImageKey;
        }
    }
}
