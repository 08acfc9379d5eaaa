using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace MyMediaEchoService
{
    /// <summary>
    /// Shown by "/ui": polls once a second for the ready file that Program.Run writes last, then opens
    /// the web console and closes. After MaxAttemptsToStart polls it says the server did not start.
    /// </summary>
    public class WaitToStartForm : Form
    {
        private Timer _tmrWait = new Timer();
        private int _attempts = 0;

        public WaitToStartForm()
        {
            Text = ConfigurationStatic.MessageBoxTitle;
            Width = 400;
            Height = 120;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "My Media for Alexa is starting, please wait...", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });

            _tmrWait.Interval = 1000;
            _tmrWait.Tick += _tmrWait_Tick;
            _tmrWait.Start();
        }

        private void _tmrWait_Tick(object sender, EventArgs e)
        {
            _attempts++;
            if (File.Exists(Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServerReadyFile)))
            {
                _tmrWait.Stop();
                string url = "http://localhost:" + ConfigurationStatic.WebPort + "/";
                Logger.Log("Server is ready, opening " + url);
                try
                {
                    // Mono 6 on Linux finds xdg-open for a URL but never runs it (mono/mono#19836), so
                    // there the opener is started by name.
                    if (ConfigurationStatic.OS == "linux")
                        Process.Start("xdg-open", url);
                    else
                        Process.Start(url);
                }
                catch (Exception ex)
                {
                    Logger.Log("Error opening the console - " + ex.ToString());
                }
                Close();
            }
            else if (_attempts >= ConfigurationStatic.MaxAttemptsToStart)
            {
                _tmrWait.Stop();
                Logger.Log("Server did not become ready after " + _attempts + " attempts");
                MessageBox.Show("My Media for Alexa did not start. Please check the log in " + ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.MessageBoxTitle);
                Close();
            }
        }
    }
}
