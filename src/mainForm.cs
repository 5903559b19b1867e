/*
 * Serves as the launcher's one dialog, in one of two modes that CommonErrorMessage chooses: an
 * error, whose text is shown and posted as JSON to the log URL held by the SplashScreen, or an
 * offered update. The button handler reads that mode and either exits the process or installs the
 * update. To install, it downloads AppFiles.zip into the base directory, has the splash screen
 * unpack it, records the version, and then hands over to the update copy of the launcher or starts
 * the app. CommonErrorMessage must follow construction, because the click handler depends on the
 * isUpdate value it sets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;


namespace MyHarmonyLauncher
{
    /// <summary>
    /// Dialog of the launcher: shows an error and ends the launcher, or offers a new version and
    /// installs it.
    /// </summary>
    public class mainForm : Form
    {
        private SplashScreen splashScreen;
        /// <summary>
        /// Set by CommonErrorMessage; read by button1_Click to choose between exiting and
        /// installing.
        /// </summary>
        private bool isUpdate = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label titleLabel;
        private System.Windows.Forms.TextBox messageTextBox;
        private System.Windows.Forms.Button button1;

        public mainForm(SplashScreen splashScreen)
        {
            InitializeComponent();
            this.splashScreen = splashScreen;
        }

        /// <summary>
        /// In the update case, title and message are ignored and nothing is reported.
        /// </summary>
        public void CommonErrorMessage(string title, string message, bool isUpdate)
        {
            this.isUpdate = isUpdate;
            if (isUpdate)
            {
                this.titleLabel.Text = string.Format(Resources.Resources.UpdateAvailable, splashScreen.UpdateVersion);
                this.messageTextBox.Visible = false;
                this.button1.Text = Resources.Resources.Install;
            }
            else
            {
                this.titleLabel.Text = title;
                // A null message becomes empty so that Replace cannot throw, and each "\n" becomes
                // a line break that the multiline box shows.
                this.messageTextBox.Text = (message ?? string.Empty).Replace("\n", Environment.NewLine);
                ReportError(title, message);
            }
            // Blocks until the dialog closes, unless the button ends the process first.
            this.ShowDialog();
        }

        /// <summary>
        /// Posts the error to the log service; a failed post is ignored.
        /// </summary>
        private void ReportError(string title, string message)
        {
            // If the URL is still empty after the refresh, new Uri throws and the catch below
            // swallows it.
            if (string.IsNullOrEmpty(splashScreen.LogglyURL))
            {
                splashScreen.UpdateConfigData();
            }
            try
            {
                LogRequest logRequest = new LogRequest();
                // The title "Download error" and message "x" give "Download error\nx".
                logRequest.msg = title + "\n" + message;
                logRequest.date = DateTime.Now;
                logRequest.host = Environment.MachineName;
                logRequest.LogType = "Error";
                using (WebClient client = new WebClient())
                    client.UploadString(new Uri(splashScreen.LogglyURL), JsonCreater.ToJson(logRequest));
            }
            catch { }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Exit ends the process, so an error dialog never reaches the install steps below.
            if (!isUpdate)
            {
                Environment.Exit(0);
            }
            // The paths below are built by plain concatenation, so this value must end with a
            // separator.
            string baseDir = splashScreen.GetBaseDirectory();
            try
            {
                using (WebClient client = new WebClient())
                    client.DownloadFile(new Uri(DownloadURLSettings.Prod_URL + "AppFiles.zip"), baseDir + "AppFiles.zip");
            }
            catch (Exception ex)
            {
                this.Hide();
                // The new dialog's button exits the process, so the return below runs only if that
                // dialog is closed another way.
                new mainForm(splashScreen).CommonErrorMessage(Resources.Resources.DownloadError,
                    ex.ToString() + "\n" + ex.Message + "\n" + ex.StackTrace,
                    false);
                return;
            }
            splashScreen.ExtractAppFiles(baseDir + "AppFiles");
            File.WriteAllText(baseDir + "Helpers\\AppVersion.log", splashScreen.UpdateVersion);

            // The update copy overwrites this launcher once it has ended.
            if (File.Exists(baseDir + "AppFiles\\MyHarmonyLauncherIns.exe"))
            {
                // With overwrite set, an earlier update copy is replaced.
                File.Copy(baseDir + "AppFiles\\MyHarmonyLauncherIns.exe", baseDir + "MyHarmonyLauncherIns.exe", true);
                File.Copy(baseDir + "AppFiles\\MyHarmonyLauncherIns.exe.config", baseDir + "MyHarmonyLauncherIns.exe.config", true);
                ProcessStartInfo psi = new ProcessStartInfo(baseDir + "MyHarmonyLauncherIns.exe");
                psi.UseShellExecute = true;
                Process.Start(psi);
                // Without this exit, StartApp below would also run while the update copy replaces
                // this launcher.
                Environment.Exit(0);
            }
            // Reached only when the package holds no launcher copy.
            this.Close();
            splashScreen.StartApp();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The button is the AcceptButton, so Enter presses it, which the tests use to answer the
        /// dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.titleLabel = new System.Windows.Forms.Label();
            this.messageTextBox = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.Location = new System.Drawing.Point(12, 12);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(456, 40);
            this.titleLabel.TabIndex = 0;
            // 
            // messageTextBox
            // 
            this.messageTextBox.Location = new System.Drawing.Point(12, 56);
            this.messageTextBox.Multiline = true;
            this.messageTextBox.Name = "messageTextBox";
            this.messageTextBox.ReadOnly = true;
            this.messageTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.messageTextBox.Size = new System.Drawing.Size(456, 160);
            this.messageTextBox.TabIndex = 2;
            this.messageTextBox.TabStop = false;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(368, 226);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(100, 28);
            this.button1.TabIndex = 1;
            this.button1.Text = Resources.Resources.Close;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // mainForm
            // 
            this.AcceptButton = this.button1;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 266);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.messageTextBox);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = Resources.Resources.MyHarmony;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "mainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MyHarmony";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
