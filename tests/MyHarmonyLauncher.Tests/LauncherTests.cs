/*
 * Runs the launcher end to end through a start script, each test in a fresh temporary folder
 * passed as LAUNCHER_DIR, optionally with one NAME=value environment variable. Results are read
 * from files left in that folder: MyHarmony's arguments, one line per start, in
 * AppFiles/MyHarmony.log; the installed version; a log of window switches in User32.log; and posts
 * received in server/posts.log. The started MyHarmony never exits by itself, so End kills it
 * between runs that must start it afresh, and again in Dispose. Dialogs are answered by sending
 * Enter with xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace MyHarmonyLauncher.Tests
{
    /// <summary>
    /// Each test starts the launcher as a user does, with stubs/start.sh, in a layout of its own.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Climbs five levels from the test output folder to the stubs folder, so it depends on the
        /// build output depth.
        /// </summary>
        static readonly string StartScript = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/start.sh"));
        /// <summary>
        /// Expected right after the version in MyHarmony's arguments when NO_SERVER is not set.
        /// </summary>
        const string Served = "http://setup.stand-in.test/setupconfig;http://log.stand-in.test/inputs;http://setup.stand-in.test/rrt.html;";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "MyHarmonyLauncherTest" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            End();
            Directory.Delete(dir, true);
        }

        /// <summary>Ends the stand-in MyHarmony, which stays running, and any launcher left.</summary>
        static void End()
        {
            // The -f flag matches full command lines, so MyHarmony.exe, MyHarmonyLauncher.exe and
            // MyHarmonyLauncherIns.exe are all ended.
            Process.Start("pkill", "-f MyHarmony(Launcher|LauncherIns)?\\.exe").WaitForExit();
        }

        Process Start(string variable, params string[] args)
        {
            // Quoting keeps a URL with "?" as a single argument.
            ProcessStartInfo psi = new ProcessStartInfo(StartScript, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["LAUNCHER_DIR"] = dir;
            if (variable != null)
            {
                psi.EnvironmentVariables[variable.Split('=')[0]] = variable.Split('=')[1];
            }
            return Process.Start(psi);
        }

        /// <summary>Runs a start to its end and returns what MyHarmony was started with.</summary>
        string[] Run(string variable, params string[] args)
        {
            // A start left waiting on a dialog fails here after two minutes.
            Assert.True(Start(variable, args).WaitForExit(120000));
            string log = Path.Combine(dir, "AppFiles", "MyHarmony.log");
            // No log means MyHarmony was never started, and the empty array lets Assert.Empty
            // check that.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>Presses Enter, the dialog's button, until the start has ended.</summary>
        static void Confirm(Process start)
        {
            // Makes at most 120 waits of one second, sending Enter only while the start is still
            // running.
            for (int i = 0; i < 120 && !start.WaitForExit(1000); i++)
            {
                Process.Start("xdotool", "key Return").WaitForExit();
            }
            Assert.True(start.HasExited);
        }

        string Read(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name)).Trim();
        }

        [Fact]
        public void FirstRunUnpacksAppFilesAndStartsMyHarmonyWithDefaults()
        {
            string[] started = Run("NO_SERVER=1");

            Assert.True(File.Exists(Path.Combine(dir, "AppFiles", "MyHarmony.exe")));
            Assert.Single(started);
            // Fields are pid, version, setup config URL, log URL, RRT URL and a lowercase word;
            // the stub kills the pid in the first field.
            Assert.Matches("^[0-9]+;1\\.0\\.1\\.252;https://setup\\.remotesetup\\.example/account/setupconfig;"
                + "http://logs-01\\.loggly\\.com/.*;https://setup\\.remotesetup\\.example/remoterecoverytool/DefaultRRT\\.html;[a-z]+$",
                started[0]);
        }

        [Fact]
        public void LaterRunPassesServedUrlsAndInstalledVersion()
        {
            Run("NO_SERVER=1");
            // Without this, the second run would switch to the running MyHarmony instead of
            // starting it.
            End();
            File.WriteAllText(Path.Combine(dir, "Helpers", "AppVersion.log"), "1.2.3.4");

            string[] started = Run(null);

            // Index 1 holds the second run's line, because the log is appended across runs.
            Assert.Contains(";1.2.3.4;" + Served, started[1]);
        }

        [Fact]
        public void UpdateInstallsNewVersionThroughUpdateCopy()
        {
            Run("NO_SERVER=1");
            End();

            // Enter presses Install in the update dialog.
            Confirm(Start("UPDATE_VERSION=1.0.2.0"));

            Assert.Equal("1.0.2.0", Read("Helpers/AppVersion.log"));
            Assert.Contains(";1.0.2.0;" + Served, Read("AppFiles/MyHarmony.log"));
            Assert.False(File.Exists(Path.Combine(dir, "MyHarmonyLauncherIns.exe")));
            // Both copies of the update launcher are gone once the update has finished.
            Assert.False(File.Exists(Path.Combine(dir, "AppFiles", "MyHarmonyLauncherIns.exe")));
        }

        [Fact]
        public void WebLaunchEndsRunningMyHarmonyAndPassesOverride()
        {
            Run(null);
            Run(null, "harmony://setup/launch?x=1");
            string[] started = Run(null, "harmony://setup/launch?rrt=1");

            // The query after "launch?" is carried over onto the setup config URL, while rrt=1
            // selects the RRT URL with Pro=1.
            Assert.Contains(";override:http://setup.stand-in.test/setupconfig?x=1;", started[1]);
            Assert.Contains(";override:http://setup.stand-in.test/rrt.html?Pro=1;", started[2]);
            Process pgrep = Process.Start(new ProcessStartInfo("pgrep", "-fc MyHarmony\\.exe") { UseShellExecute = false, RedirectStandardOutput = true });
            // The -c flag prints a count, and one process left means each web launch ended the
            // earlier MyHarmony.
            Assert.Equal("1", pgrep.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void RegisterMyHarmonyRegistersProtocolAndEnds()
        {
            string[] started = Run("NO_SERVER=1", "RegisterMyHarmony");

            Assert.Empty(started);
            // Registering neither unpacks nor starts the app.
            Assert.False(Directory.Exists(Path.Combine(dir, "AppFiles")));
            using (RegistryKey command = Registry.ClassesRoot.OpenSubKey("harmony\\shell\\open\\command"))
            {
                Assert.Equal("\"" + dir + "/MyHarmonyLauncher.exe\" \"%1\"", command.GetValue(""));
            }
        }

        [Fact]
        public void SecondStartSwitchesToRunningMyHarmony()
        {
            Run("NO_SERVER=1");
            // The first MyHarmony is still running here.
            string[] started = Run("NO_SERVER=1");

            Assert.Single(started);
            Assert.StartsWith("SwitchToThisWindow", Read("User32.log"));
        }

        [Fact]
        public void SecondStartSwitchesToRunningLauncher()
        {
            Directory.CreateDirectory(dir);
            // The invalid zip stops the first start at its error dialog, so that launcher stays
            // running.
            File.WriteAllText(Path.Combine(dir, "AppFiles.zip"), "not a zip");
            Start("NO_SERVER=1");
            // Waits until a window titled exactly "MyHarmony", the dialog's caption, exists.
            Process.Start("xdotool", "search --sync --name ^MyHarmony$").WaitForExit(120000);

            Run("NO_SERVER=1");

            Assert.StartsWith("SwitchToThisWindow", Read("User32.log"));
        }

        /// <summary>Without admin rights the restart throws under Mono, so that copy shows its error.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnpackFailureShowsAndReportsErrorRemovesAppFilesAndClosingEnds(bool asAdmin)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "AppFiles.zip"), "not a zip");

            Confirm(asAdmin ? Start(null, "AsAdmin") : Start(null));

            string report = Read("server/posts.log");
            // The posted JSON begins with msg, and the title is followed by an escaped newline.
            Assert.Contains("{\"msg\":\"MyHarmony could not unpack its files.\\n", report);
            Assert.Contains("\"LogType\":\"Error\"}", report);
            // A failed unpack leaves no AppFiles folder behind.
            Assert.False(Directory.Exists(Path.Combine(dir, "AppFiles")));
        }
    }
}
