using System;
using System.Windows.Forms;

namespace Com.PelreNia.ChangeDataCapture
{
    /// <summary>
    /// Asks for the server the agent service runs on.
    /// </summary>
    public class ServerConnection : Form
    {
        private readonly TextBox uxServerName = new TextBox();

        public ServerConnection()
        {
            Text = "Agent service server";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(300, 90);
            Label label = new Label();
            label.Text = "Server name:";
            label.SetBounds(10, 14, 80, 20);
            uxServerName.SetBounds(95, 10, 195, 20);
            Button uxOk = new Button();
            uxOk.Text = "OK";
            uxOk.SetBounds(134, 55, 75, 23);
            uxOk.Click += uxOk_Click;
            Button uxCancel = new Button();
            uxCancel.Text = "Cancel";
            uxCancel.SetBounds(215, 55, 75, 23);
            uxCancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { label, uxServerName, uxOk, uxCancel });
            AcceptButton = uxOk;
            CancelButton = uxCancel;
        }

        public string ServerName
        {
            get { return uxServerName.Text.Trim(); }
        }

        private void uxOk_Click(object sender, EventArgs e)
        {
            if (ServerName.Length == 0)
            {
                MessageBox.Show("No server name has been entered.", "Server name",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
