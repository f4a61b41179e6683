/*
 * Shows a borderless splash form whose background image depends on the splash type. A
 * displaySeconds of Int32.MaxValue keeps the form open until the user closes it, with the Close
 * and License buttons visible. For any other value, the Shown handler checks the shared expiry
 * date. Before that date, a timer closes the form after the given seconds. After it, the expiry
 * link appears and Close stays disabled during a 30 second countdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Talvenor.CdcCdcCommon
{
    public partial class SplashScreen: Form
    {
        Timer timer;
        int dispPeriod;



        /// <summary>
        /// Throws NotSupportedException for any type other than Manager or Viewer. dispPeriod is
        /// stored here because the Shown handler reads it later.
        /// </summary>
        public SplashScreen(SplashType type, int displaySeconds)
        {
            dispPeriod = displaySeconds;
            InitializeComponent();
            switch (type)
            {
                case SplashType.Manager:
                    uxBkgPicture.Image = global::CdcCommon.Properties.Resources.Manager;
                    break;
                case SplashType.Viewer:
                    uxBkgPicture.Image = global::CdcCommon.Properties.Resources.Viewer;
                    break;
                default:
                    throw new NotSupportedException("Provided SplashType is not supported.");
            }
            // Int32.MaxValue marks a form that stays open until the user closes it.
            if (displaySeconds == Int32.MaxValue)
            {
                uxClose.Visible = true;
                uxLicense.Visible = true;
            }
            else
            {
                uxClose.Visible = false;
                uxLicense.Visible = false;
            }
            // Hidden at first; only the expiry branch of the Shown handler reveals it.
            uxExpiryMsg.Visible = false;
        }

        /// <summary>
        /// Does nothing when the period is the Int32.MaxValue marker.
        /// </summary>
        private void SplashScreen_Shown(object sender, EventArgs e)
        {
            if (dispPeriod != Int32.MaxValue)
            {
                if (DateTime.Now > Com.PelreNia.ChangeDataCapture.CommonHelper.ExpiryDate)
                {
                    uxExpiryMsg.Visible = true;
                    uxClose.Visible = true;
                    uxClose.Enabled = false;
                    // Each pass updates the caption, pumps pending messages so the new text
                    // repaints, then sleeps one second. Close is re-enabled after about 30
                    // seconds, and the form never closes on its own.
                    for (int i = 30; i > 0; i--)
                    {
                        uxClose.Text = "Close (" + i.ToString() + "s)";
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(1000);
                    }
                    uxClose.Text = "Close";
                    uxClose.Enabled = true;
                    return;
                }
                else
                {
                    timer = new Timer();
                    timer.Tick += new EventHandler(DisplayElapsed);
                    // Timer intervals are in milliseconds, so 3 seconds becomes 3000.
                    timer.Interval = dispPeriod * 1000; // Period and display time of splash screen
                    timer.Enabled = true;
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Stops the timer first so Tick cannot fire again while the form closes.
        /// </summary>
        private void DisplayElapsed(System.Object obj, System.EventArgs args)
        {
            timer.Stop();
            this.Close();
        }

        private void uxClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void uxLicense_Click(object sender, EventArgs e)
        {
            // Opens license.txt from the application's startup folder in Notepad.
            System.Diagnostics.Process.Start("notepad.exe", System.IO.Path.Combine(Application.StartupPath, "license.txt"));   
        }

        private void uxExpiryMsg_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.product-updates.example");   
        }

    }
}
