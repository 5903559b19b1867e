/*
 * Shows a borderless splash window and, once it is on screen, prepares and launches the main
 * application from an AppFiles folder beside the launcher. Showing the form raises LoadCompleted.
 * The handler either unpacks AppFiles.zip on first run or checks for an update, then StartApp runs
 * AppFiles\MyHarmony.exe elevated with one semicolon-joined argument string. The version and URL
 * fields are shared state: they are read from Helpers\AppVersion.log and a downloaded
 * serviceConfig.xml, with built-in fallbacks. If extraction fails in a non-elevated process, the
 * launcher restarts itself elevated with an extra AsAdmin argument and exits.
 */
using MyHarmonyLauncher.Resources;
using Newtonsoft.Json;
using System;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.IO;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Security.Principal;
using System.Reflection;
using System.ComponentModel;
using System.Linq;
using System.Timers;


namespace MyHarmonyLauncher
{
    public class SplashScreen : Form
    {
        public delegate void LoadCompletedEventHandler();
        /// <summary>
        /// Raised from the Shown handler; the constructor subscribes SplashScreen_LoadCompleted, so
        /// all startup work runs after the window first appears.
        /// </summary>
        public event LoadCompletedEventHandler LoadCompleted;
        /// <summary>
        /// Read only by ExtractAppFiles to choose between restarting elevated and showing the
        /// error; nothing here sets it, so the caller must set it before the form is shown.
        /// </summary>
        public bool AsAdmin = false;
        /// <summary>
        /// Forwarded, each wrapped in quotes, when RunThisAsAdmin restarts the process.
        /// </summary>
        public string[] args;
        /// <summary>
        /// When non-empty, StartApp appends this to WebURL and marks the result with an "override:"
        /// prefix.
        /// </summary>
        public string SFLaunchURL { get; set; }
        /// <summary>
        /// When true, StartApp replaces WebURL with RRTURL plus "?Pro=1"; this takes precedence
        /// over SFLaunchURL.
        /// </summary>
        public bool IsRRTLaunch = false;
        /// <summary>
        /// Empty values here make UpdateConfigData download the config; whatever is still empty
        /// afterwards receives a hard-coded fallback.
        /// </summary>
        public string LogglyURL = string.Empty;
        public string WebURL = string.Empty;
        public string RRTURL = string.Empty;
        public string UpdateVersion = string.Empty;
        /// <summary>
        /// Dotted four-part version; compared part by part against UpdateVersion in CheckUpdates.
        /// </summary>
        public string CurrentVersion = string.Empty;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pictureBox1;

        /// <summary>
        /// Cache for GetBaseDirectory; empty means not computed yet.
        /// </summary>
        private string _baseDir = string.Empty;
        public SplashScreen()
        {
            InitializeComponent();
            // The Shown handler raises LoadCompleted, so the load work starts only after the
            // window has been displayed.
            this.Shown += new EventHandler(this.SplashScreen_Shown);
            this.LoadCompleted += new SplashScreen.LoadCompletedEventHandler(this.SplashScreen_LoadCompleted);
        }

        // Windows XP (version 5.1, or 5.2 for its 64-bit edition)
        public static bool IsWinXP()
        {
            // Example: 5.1 and 5.2 give true; 5.0 and 6.0 give false.
            OperatingSystem os = Environment.OSVersion;
            return (os.Platform == PlatformID.Win32NT) &&
                        (os.Version.Major == 5 && os.Version.Minor >= 1);
        }

        // Check OS version for Windows 8+

        public static bool IsWin8OrHigher()
        {
            OperatingSystem os = Environment.OSVersion;
            // Example: 6.2 and 10.0 give true; 6.1 gives false.
            return (os.Platform == PlatformID.Win32NT) &&
                        (os.Version.Major > 6 || (os.Version.Major == 6 && os.Version.Minor >= 2));
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams param = base.CreateParams;
                // Bitwise OR adds the drop-shadow class style while keeping every style the base
                // class set.
                param.ClassStyle = param.ClassStyle | 0x00020000; // CS_DROPSHADOW
                return param;
            }
        }


        private void SplashScreen_Shown(object sender, EventArgs e)
        {
            // Pumps pending messages so the window and background paint before the synchronous
            // startup work blocks the UI thread.
            System.Windows.Forms.Application.DoEvents();
            if (this.LoadCompleted != null)
            {
                this.LoadCompleted();
            }
        }

        public string GetBaseDirectory()
        {
            // Computed once; only the "%20" sequence is decoded, e.g. "C:\My%20Apps\" becomes
            // "C:\My Apps\".
            if (string.IsNullOrEmpty(this._baseDir))
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDirectory) && baseDirectory.Contains("%20"))
                {
                    baseDirectory = baseDirectory.Replace("%20", " ");
                }
                this._baseDir = baseDirectory;
            }
            return this._baseDir;
        }

        private void SplashScreen_LoadCompleted()
        {
            // Show the spinner (progress bar)
            this.pictureBox1.Visible = true;

            // Check to see if the AppFiles folder exists
            string baseDir = this.GetBaseDirectory();
            // Plain concatenation, so it relies on the base directory ending with a separator.
            string appFilesPath = baseDir + "AppFiles";
            try
            {
                // A missing or unreadable file leaves CurrentVersion empty; UpdateConfigData later
                // fills it with its fallback.
                CurrentVersion = File.ReadAllText(GetBaseDirectory() + "Helpers\\AppVersion.log");
                CurrentVersion = CurrentVersion.Trim();
            }
            catch { }
            // The folder's existence marks a finished extraction; ExtractAppFiles deletes a
            // partial folder on failure so that a failed run does not leave this marker behind.
            bool appFilesExtracted = Directory.Exists(appFilesPath);
            
            
            // A fresh extraction skips the update check and launches directly.
            if (!appFilesExtracted)
            {
                this.ExtractAppFiles(appFilesPath);
                if (SplashScreen.IsWinXP())
                {
                    // Relative path, resolved against the current directory, which a successful
                    // extraction has left at the AppFiles folder.
                    try{ File.Delete("OPENGL32.dll"); }catch{}
                }
                StartApp();
            }
            else
            {
                // CheckUpdates() will start the app when there are no new updates available
                CheckUpdates();
            }
        }

        public void ExtractAppFiles(string appFilesPath)
        {
            try
            {
                Directory.CreateDirectory(appFilesPath);
                // Setting the current directory to the target lets each entry's relative name be
                // created directly inside appFilesPath.
                using (var inputStream = new ZipInputStream(System.IO.File.OpenRead(GetBaseDirectory() + "AppFiles.zip")))
                {
                    System.IO.Directory.SetCurrentDirectory(appFilesPath);
                    ZipEntry entry;
                    while ((entry = inputStream.GetNextEntry()) != null)
                    {
                        // For an entry such as "bin/x.dll" this gives "bin" and "x.dll"; a pure
                        // folder entry like "bin/" gives an empty file name, so only the directory
                        // is created.
                        string directoryName = Path.GetDirectoryName(entry.Name);
                        string fileName = Path.GetFileName(entry.Name);

                        // create directory
                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        if (fileName != String.Empty)
                        {
                            using (FileStream streamWriter = System.IO.File.Create(entry.Name))
                            {
                                // Copies the current entry in 2048-byte chunks; Read returns 0 at
                                // the end of that entry, which ends the loop.
                                int size = 2048;
                                byte[] data = new byte[size];
                                while (true)
                                {
                                    size = inputStream.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // The zip is removed only after every entry is written; a failed delete is ignored
                // because the existing folder already prevents re-extraction.
                try{ File.Delete(GetBaseDirectory() + "AppFiles.zip"); }catch{}
            }
            catch (Exception e)
            {
                // Steps out of the half-extracted folder and removes it, so the next start (the
                // elevated copy too) extracts again.
                try
                {
                    System.IO.Directory.SetCurrentDirectory(GetBaseDirectory());
                    System.IO.Directory.Delete(appFilesPath, true);
                }
                catch { }
                // A non-elevated process retries through an elevated copy of itself; an already
                // elevated one can only report the full exception.
                if (!AsAdmin)
                {
                    RunThisAsAdmin();
                    // The elevated copy goes on; this one ends here.
                    Environment.Exit(0);
                }
                else
                {
                    mainForm mf = new mainForm(this);

                    mf.CommonErrorMessage(Resources.Resources.ExtractError,
                        e.ToString() + "\n" + e.Message + "\n" + e.StackTrace,
                        false);
                }
            }
        }

        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Under UAC this reflects the current token, so a non-elevated process run by an
            // administrator reports false.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public void RunThisAsAdmin()
        {
            // Re-lanch the app as admin
            ProcessStartInfo startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().CodeBase);
            startInfo.Arguments = string.Empty;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (!string.IsNullOrEmpty(args[i]))
                    {
                        // Each non-empty argument is quoted with a trailing space; for example, {
                        // "a b", "" } produces "\"a b\" AsAdmin".
                        startInfo.Arguments = startInfo.Arguments + "\"" + args[i] + "\" ";
                    }
                }
            }
            startInfo.Arguments = startInfo.Arguments + "AsAdmin";
            startInfo.UseShellExecute = true;
            // The "runas" verb requests elevation and needs UseShellExecute; declining the prompt
            // makes Process.Start throw, which the catch below reports.
            startInfo.Verb = "runas";

            try
            {
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                mainForm mf = new mainForm(this);
                mf.CommonErrorMessage(Resources.Resources.ExtractError,
                    "Sorry, this application must be run as Administrator.\n" + e.ToString() + "\n" + (e.Message ?? string.Empty) + "\n" + (e.StackTrace ?? string.Empty),
                    false);
            }
        }

        public void CheckUpdates()
        {
            // Fills UpdateVersion first. If the download fails, it equals CurrentVersion, the
            // comparison finds no difference, and the app starts.
            UpdateConfigData();

            if (IsCurrentVersionLower(CurrentVersion, UpdateVersion))
            {
                mainForm mf = new mainForm(this);
                mf.CommonErrorMessage(null, null, true);
            }
            else
            {
                // No update available, Continue start the application
                StartApp();
            }
        }

        private bool IsCurrentVersionLower(string currentVersion, string updateVersion)
        {
            try
            {
                string[] currentVersionPart = currentVersion.Split('.');
                string[] updateVersionPart = updateVersion.Split('.');

                if (currentVersionPart.Length < 4 || updateVersionPart.Length < 4)
                    return false;

                for (int i = 0; i < 4; i++)
                {
                    bool? isLower = IsVersionPartLower(currentVersionPart[i], updateVersionPart[i]);
                    // Null means the two parts are equal, so the comparison moves on; four equal
                    // parts fall through to false.
                    if (isLower != null)
                        return (bool)isLower;
                }
            }
            catch { }
            return false;
        }

        private bool? IsVersionPartLower(string currentVersion, string updateVersion)
        {
            try
            {
                // Returns true or false on the first difference and null on equality; a
                // non-numeric part makes Convert throw, and the catch returns false, ending the
                // comparison as "not lower".
                if (Convert.ToInt32(currentVersion) > Convert.ToInt32(updateVersion))
                    return false;
                else if (Convert.ToInt32(currentVersion) < Convert.ToInt32(updateVersion))
                    return true;
                else
                    return null;
            }
            catch { }
            return false;

        }

        public void StartApp()
        {
            // On the update path the fields are already filled, so no second download happens
            // unless one of them is still empty.
            UpdateConfigData();

            var baseDir = this.GetBaseDirectory();
            string appFilesPath = baseDir + "AppFiles";
            // A missing folder, for example after a failed extraction removed it, ends the
            // launcher instead of starting the app.
            if (Directory.Exists(appFilesPath))
            {
                try
                {
                    CurrentVersion = File.ReadAllText(GetBaseDirectory() + "Helpers\\AppVersion.log");
                    CurrentVersion = CurrentVersion.Trim();
                }
                catch { }

                // Start my Harmony
                string appPath = GetBaseDirectory() + "AppFiles\\MyHarmony.exe";

                ProcessStartInfo s = new ProcessStartInfo();
                s.FileName = appPath;
                s.WorkingDirectory = GetBaseDirectory() + "AppFiles";
                s.UseShellExecute = true;
                // The launched app is started elevated as well, so a UAC prompt can appear here.
                s.Verb = "runas";

                // The launcher's own process id is the first field of the argument string.
                string sendData = Convert.ToString(Process.GetCurrentProcess().Id);

                // Example: with IsRRTLaunch, WebURL becomes RRTURL + "?Pro=1" and then gets the
                // "override:" prefix. With neither flag, WebURL is passed unchanged without a
                // prefix.
                if (IsRRTLaunch)
                    WebURL = RRTURL + "?Pro=1";
                else if (!string.IsNullOrEmpty(SFLaunchURL))
                    WebURL += SFLaunchURL;

                if (IsRRTLaunch || !string.IsNullOrEmpty(SFLaunchURL))
                    WebURL = "override:" + WebURL;

                // Field order: process id; version; web URL; LogglyURL; RRTURL; two-letter UI
                // language.
                sendData = sendData + ";"
                    + CurrentVersion + ";"
                    + WebURL + ";"
                    + LogglyURL + ";"
                    + RRTURL + ";"
                    + Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

                s.Arguments = sendData;
                try
                {
                    Process.Start(s);
                }
                catch (Exception e)
                {
                    mainForm mf = new mainForm(this);
                    mf.CommonErrorMessage(Resources.Resources.ErrorOnStartUp + " (A1005)",
                        "FileName : " + s.FileName + "\n WorkingDirectory : " + s.WorkingDirectory + "\n" + e.Message + "\n" + e.StackTrace,
                        false);
                }
            }
            else
            {
                // Application.Exit closes the launcher's forms and ends its message loop.
                Application.Exit();
            }
        }

        public void UpdateConfigData()
        {
            // Get Config Data from serviceConfig.xml if value in 
            //  LogglyURL, WebURL, RRTURL or UpdateVersion are not set
            if (string.IsNullOrEmpty(LogglyURL) ||
                string.IsNullOrEmpty(WebURL) ||
                string.IsNullOrEmpty(RRTURL) ||
                string.IsNullOrEmpty(UpdateVersion))
            {
                // A single download refreshes all four values together, even when only one was
                // missing.
                try
                {
                    String xmlStr = String.Empty;
                    using (WebClient client = new WebClient())
                        xmlStr = client.DownloadString(new Uri(ConfigBaseURL() + "serviceConfig.xml"));

                    if (!String.IsNullOrEmpty(xmlStr))
                    {
                        System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                        xmlDoc.LoadXml(xmlStr);
                        // Selects the root "configs" element; any other root name yields an empty
                        // list and leaves the fields unchanged.
                        XmlNodeList nodeList = xmlDoc.SelectNodes("/configs");
                        foreach (XmlNode node in nodeList)
                        {
                            // LogglyURL and WebURL are required: a missing element throws, the
                            // outer catch swallows it, and values assigned before that point are
                            // kept. RRTURL and WinUpdateVersion are optional.
                            LogglyURL = node["LogglyURL"].InnerText;
                            WebURL = node["WebURL"].InnerText;
                            if (node["RRTURL"] != null)
                            {
                                RRTURL = node["RRTURL"].InnerText;
                            }
                            if (node["WinUpdateVersion"] != null)
                            {
                                UpdateVersion = node["WinUpdateVersion"].InnerText;
                            }
                        }
                    }
                }
                catch { }
            }

            // Fallbacks apply whether or not the download succeeded. CurrentVersion is defaulted
            // before UpdateVersion copies it, so an unknown update version never triggers the
            // update prompt.
            if (string.IsNullOrEmpty(LogglyURL))
                LogglyURL = "http://logs-01.loggly.com/inputs/YOUR_LOGGLY_TOKEN/tag/myharmony-app";
            if (string.IsNullOrEmpty(WebURL))
                WebURL = "https://setup.remotesetup.example/account/setupconfig";
            if (string.IsNullOrEmpty(RRTURL))
                RRTURL = "https://setup.remotesetup.example/remoterecoverytool/DefaultRRT.html";
            if (string.IsNullOrEmpty(CurrentVersion))
                CurrentVersion = "1.0.1.252";
            if (string.IsNullOrEmpty(UpdateVersion))
                UpdateVersion = CurrentVersion;
        }

        public string ConfigBaseURL()
        {
            try
            {
                return "https://app.remotesetup.example/prod/";
            }
            catch
            {
                return "https://app.remotesetup.example/prod/";   // Default server URL
            }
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
        /// Designer layout: a 672x401 borderless, centered window with a 48x48 spinner at (315,
        /// 250), hidden until SplashScreen_LoadCompleted shows it.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Image = Resources.Resources.spinner;
            this.pictureBox1.Location = new System.Drawing.Point(315, 250);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(48, 48);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.UseWaitCursor = true;
            this.pictureBox1.Visible = false;
            // 
            // SplashScreen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = Resources.Resources.background;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(672, 401);
            this.Controls.Add(this.pictureBox1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = Resources.Resources.MyHarmony;
            this.Name = "SplashScreen";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MyHarmony";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }

    }
}
