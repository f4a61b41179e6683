using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Com.PelreNia.ChangeDataCapture
{
    /// <summary>
    /// The Viewer's main window: connects to the store database, and shows the history of one row
    /// of a tracked table.
    /// </summary>
    internal class ViewerForm : Form
    {
        private readonly ToolStripComboBox uxTable = new ToolStripComboBox();
        private readonly TextBox uxRowId = new TextBox();
        private readonly ToolStripPictureBox uxBusy = new ToolStripPictureBox();
        private readonly DataGridView uxHistory = new DataGridView();
        private readonly Bitmap _busyImage = new Bitmap(16, 16);
        private SourceRecordHistoryProvider _provider;

        public ViewerForm()
        {
            Text = "Change Data Capture Viewer";
            ClientSize = new Size(800, 450);
            uxTable.DropDownStyle = ComboBoxStyle.DropDownList;
            uxTable.Width = 200;
            uxBusy.PictureBoxControlSize = new Size(16, 16);
            using (Graphics g = Graphics.FromImage(_busyImage)) g.FillEllipse(Brushes.Green, 2, 2, 12, 12);
            ToolStrip tools = new ToolStrip();
            tools.Items.Add(new ToolStripButton("Connect ...", null, delegate { Connect(); }));
            tools.Items.Add(new ToolStripLabel("Table:"));
            tools.Items.Add(uxTable);
            tools.Items.Add(new ToolStripLabel("Row id:"));
            uxRowId.MinimumSize = new Size(80, 0);
            tools.Items.Add(new ToolStripControlHost(uxRowId));
            tools.Items.Add(new ToolStripButton("Show history", null, delegate { ShowHistory(); }));
            tools.Items.Add(uxBusy);
            uxHistory.Dock = DockStyle.Fill;
            uxHistory.ReadOnly = true;
            uxHistory.AllowUserToAddRows = false;
            uxHistory.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            Controls.Add(uxHistory);
            Controls.Add(tools);
        }

        private void Connect()
        {
            DatabaseConnection dbConn = new DatabaseConnection();
            if (dbConn.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            Busy(() =>
            {
                SourceRecordHistoryProvider provider = new SourceRecordHistoryProvider(dbConn.TestedConnection.ConnectionString);
                uxTable.Items.Clear();
                foreach (string table in provider.GetTables().Keys)
                {
                    uxTable.Items.Add(table);
                }
                _provider = provider;
                if (uxTable.Items.Count > 0) uxTable.SelectedIndex = 0;
            });
        }

        private void ShowHistory()
        {
            long rowId;
            if (!long.TryParse(uxRowId.Text.Trim(), out rowId))
            {
                MessageBox.Show("The row id must be a whole number.", "Row id", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            if (_provider == null)
            {
                MessageBox.Show("Connect to the store database first.", "No connection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            Busy(() =>
            {
                string table = (string)uxTable.SelectedItem;
                DataTable history = _provider.GetSrcRecordHistory(new SourceRecord(table, rowId));
                // Each value is labelled with the name of its column.
                DataTable columns = _provider.GetTableColumns(table);
                history.Columns.Add("ColumnName", typeof(string)).SetOrdinal(0);
                foreach (DataRow row in history.Rows)
                {
                    foreach (DataRow column in columns.Rows)
                    {
                        if (Convert.ToInt32(column["ID"]) == Convert.ToInt32(row["SourceColumnId"])) row["ColumnName"] = column["Name"];
                    }
                }
                uxHistory.DataSource = history;
            });
        }

        /// <summary>Shows the busy picture while the work runs; an error reaches the user as a message.</summary>
        private void Busy(Action work)
        {
            uxBusy.PictureBoxControlImage = _busyImage;
            Cursor = Cursors.WaitCursor;
            Refresh();
            try
            {
                work();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                uxBusy.PictureBoxControlImage = null;
            }
        }
    }
}
