using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;


namespace MyHarmonyLauncher
{
    static class Program
    {
        /// <summary>
        /// Key name created under HKEY_CLASSES_ROOT, which is the scheme part of LauncherPreFix.
        /// </summary>
        const string LauncherSchemaName = "harmony";
        /// <summary>
        /// Matched case-insensitively at the very start of args[0]; whatever follows it becomes
        /// SFLaunchURL.
        /// </summary>
        const string LauncherPreFix = "harmony://setup/launch";
        /// <summary>
        /// An args[0] starting with this makes Main return right after SaveRegistryKey, without
        /// showing any form.
        /// </summary>
        const string RegisterMyHarmony = "RegisterMyHarmony";
        /// <summary>
        /// Set when any argument equals "AsAdmin"; it lifts the duplicate-launcher check and is
        /// passed to every SplashScreen created here.
        /// </summary>
        private static bool AsAdmin = false;

        /// <summary>
        /// Win32 call that brings another instance's main window forward before this process exits.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (!string.IsNullOrEmpty(arg))
                    {
                        if (arg == "AsAdmin")
                        {
                            AsAdmin = true;
                            Thread.Sleep(500);
                        }
                    }
                }
            }

            // ProcessName omits the extension, so this branch runs only when the executable file
            // is MyHarmonyLauncherIns.exe.
            if (Process.GetCurrentProcess().ProcessName
                    .Equals("MyHarmonyLauncherIns", StringComparison.CurrentCultureIgnoreCase))
            {
                Thread.Sleep(500);
                // Both copies pass true to overwrite, so an existing launcher and config are
                // replaced.
                System.IO.File.Copy(GetBaseDirectory() + "MyHarmonyLauncherIns.exe", GetBaseDirectory() + "MyHarmonyLauncher.exe", true);
                System.IO.File.Copy(GetBaseDirectory() + "MyHarmonyLauncherIns.exe.config", GetBaseDirectory() + "MyHarmonyLauncher.exe.config", true);
                ProcessStartInfo psi = new ProcessStartInfo(GetBaseDirectory() + "MyHarmonyLauncher.exe");
                psi.UseShellExecute = true;
                Process.Start(psi);
                Application.Exit();
                return;
            }

            // Cleanup is triggered only by the Ins executable in the base directory; an exception
            // from any delete is swallowed and skips the deletes after it.
            try
            {
                if (System.IO.File.Exists(GetBaseDirectory() + "MyHarmonyLauncherIns.exe"))
                {
                    System.IO.File.Delete(GetBaseDirectory() + "MyHarmonyLauncherIns.exe");
                    System.IO.File.Delete(GetBaseDirectory() + "MyHarmonyLauncherIns.exe.config");
                    System.IO.File.Delete(GetBaseDirectory() + "AppFiles\\MyHarmonyLauncherIns.exe");
                    System.IO.File.Delete(GetBaseDirectory() + "AppFiles\\MyHarmonyLauncherIns.exe.config");
                }
            }
            catch
            {
            }

            Process[] launcherProcesses = Process.GetProcessesByName("MyHarmonyLauncher");
            // More than one entry means another launcher is running, e.g. two launchers started
            // with no arguments: this one focuses the other and exits.
            if (launcherProcesses != null && launcherProcesses.Length > 1
                && AsAdmin == false && args.Length == 0)
            {
                foreach (Process p in launcherProcesses)
                {
                    if (p.Id != Process.GetCurrentProcess().Id)
                    {
                        SwitchToThisWindow(p.MainWindowHandle, true);
                    }
                }
                Application.Exit();
                return;
            }

            Process[] myHarmonyProcesses = Process.GetProcessesByName("MyHarmony");
            // With no arguments, a running MyHarmony wins: its window comes forward and the
            // launcher exits without registering the scheme.
            if (myHarmonyProcesses != null && myHarmonyProcesses.Length > 0
                && args.Length == 0)
            {
                foreach (Process p in myHarmonyProcesses)
                {
                    if (p.Id != Process.GetCurrentProcess().Id)
                    {
                        SwitchToThisWindow(p.MainWindowHandle, true);
                    }
                }
                Application.Exit();
                return;
            }

            // On a protocol launch, running MyHarmony processes are killed. If Kill throws and
            // AsAdmin is not set, a separate SplashScreen gets the same arguments, RunThisAsAdmin
            // is called and this process exits. If AsAdmin is set, the failure is ignored and
            // startup continues.
            if (args.Length > 0 && !string.IsNullOrEmpty(args[0])
                    && args[0].IndexOf(LauncherPreFix, StringComparison.OrdinalIgnoreCase) == 0)
            {
                try
                {
                    foreach (Process p in myHarmonyProcesses)
                    {
                        if (p.Id != Process.GetCurrentProcess().Id)
                        {
                            try
                            {
                                if (p.HasExited == false)
                                {
                                    p.Kill();
                                }
                            }
                            catch
                            { 
                                if (!AsAdmin)
                                {
                                    SplashScreen splashScreen = new SplashScreen();
                                    splashScreen.AsAdmin = AsAdmin;
                                    splashScreen.args = args;
                                    splashScreen.RunThisAsAdmin();
                                    Application.Exit();
                                    return;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Resource strings follow the UI culture of the thread that runs the form.
            MyHarmonyLauncher.Resources.Resources.Culture = Thread.CurrentThread.CurrentUICulture;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            SplashScreen splashscreen = new SplashScreen();
            splashscreen.AsAdmin = AsAdmin;
            splashscreen.args = args;
            // Registration runs before the arguments are parsed, so a RegisterMyHarmony call still
            // writes the keys before returning.
            SaveRegistryKey();


            if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
            {
                if (args[0].IndexOf(LauncherPreFix, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    splashscreen.SFLaunchURL = args[0].Substring(LauncherPreFix.Length);
                    if (splashscreen.SFLaunchURL.Equals("?rrt=1", StringComparison.OrdinalIgnoreCase))
                    {
                        splashscreen.IsRRTLaunch = true;
                    }
                }
                else if(args[0].IndexOf(RegisterMyHarmony, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }
            }

            Application.Run(splashscreen);
        }

        /// <summary>
        /// Returns the application base directory, to which callers append file names directly,
        /// with each "%20" turned into a space. SaveRegistryKey reads
        /// AppDomain.CurrentDomain.BaseDirectory itself and does not get this replacement.
        /// </summary>
        public static string GetBaseDirectory()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDirectory) && baseDirectory.Contains("%20"))
            {
                baseDirectory = baseDirectory.Replace("%20", " ");
            }
            return baseDirectory;
        }

        #region Regedit

        /// <summary>
        /// 将本程序添加到注册表，以便进行SchemaHandle
        /// </summary>
        public static void SaveRegistryKey()
        {
            // Any exception, such as lacking write access to HKEY_CLASSES_ROOT, is swallowed, so a
            // start without registry rights still reaches the form.
            try {
                #region Add plugin to Chrome extension
                ChromeHelper.AddHarmonyEntryToChromeLocalStore();
                #endregion

                #region SaveRegistryKey
                Microsoft.Win32.RegistryKey HKCRreg = Microsoft.Win32.Registry.ClassesRoot;
                //创建SchemaHandler子项
                Microsoft.Win32.RegistryKey LauncherSchemaHandler = HKCRreg.CreateSubKey(LauncherSchemaName);
                LauncherSchemaHandler.SetValue("", "URL:AutoHotKey AppURL Protocol");
                // An empty value name sets the key's default value. The "URL Protocol" value marks
                // the key as a URL scheme handler for Windows.
                LauncherSchemaHandler.SetValue("URL Protocol", "");
                //设置默认图标(达到和游戏一样的图标)
                Microsoft.Win32.RegistryKey DefaultIcon = LauncherSchemaHandler.CreateSubKey("DefaultIcon");
                // The ",1" suffix selects icon index 1 inside the executable.
                DefaultIcon.SetValue("", AppDomain.CurrentDomain.BaseDirectory + "MyHarmonyLauncher.exe,1");
                DefaultIcon.Close();

                Microsoft.Win32.RegistryKey shell = LauncherSchemaHandler.CreateSubKey("shell");
                Microsoft.Win32.RegistryKey open = shell.CreateSubKey("open");
                Microsoft.Win32.RegistryKey command = open.CreateSubKey("command");
                command.SetValue("", string.Format("\"{0}MyHarmonyLauncher.exe\" \"%1\"", AppDomain.CurrentDomain.BaseDirectory));
                command.Close();
                open.Close();
                shell.Close();

                //关闭注册表
                LauncherSchemaHandler.Close();
                #endregion
            } catch
            {
            }
        }

        #endregion
    }
}
