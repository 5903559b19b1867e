using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;


namespace MyHarmonyLauncher
{
    /// <summary>
    /// Helper class to perform Chrome related tasks
    /// </summary>
    class ChromeHelper
    {
        private const string CHROMEPROCESSNAME = "chrome";
        /// <summary>
        /// Only ever read by StartChrome and never assigned here, so a relaunch opens Chrome with
        /// no URL.
        /// </summary>
        private static string lastActiveTabURLInChrome = "";
        /// <summary>
        /// Kills the Chrome instance and adds the Harmony Entry flag in Chrome local store
        /// </summary>
        public static void AddHarmonyEntryToChromeLocalStore()
        {
            // Any failure, such as a missing Local State file or an unexpected JSON shape, is
            // logged and swallowed so the launcher keeps running.
            try
            {
                // Do not set the flag when the machine os is older than windows 8
                if (!IsMachineRunningOnWindows8OrLater())
                {
                    return;
                }
                AddHarmonyEntryToChromeLocalStore(GetLocalStoreFilePath());
            }
            catch (Exception ex)
            {
                LogToEventLog(ex);
            }
        }


        /// <summary>
        /// Builds the per-user path of Chrome's Local State file under the local application data
        /// folder.
        /// </summary>
        private static string GetLocalStoreFilePath()
        {
            string LocalStorePath = "\\Google\\Chrome\\User Data\\Local State";
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return folderPath + LocalStorePath;
        }

        /// <summary>
        /// Checks if the machine is running windows 8 or later
        /// </summary>
        /// <returns>true if windows 8 or later. false otherwise</returns>
        private static bool IsMachineRunningOnWindows8OrLater()
        {
            // Minimum windows version to check for existence of harmony entry
            Version minOsVersion = new Version(6, 2, 9200, 0);

            // Version 6.2 is Windows 8; later releases compare greater, so this is true for
            // Windows 8 and anything newer.
            if ((Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                (Environment.OSVersion.Version >= minOsVersion)
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Kills the chrome instance if already running
        /// </summary>
        /// <param name="chromeInstanceKilled">True if the chrome instance was already running and killed.False otherwise</param>
        private static void KillChrome(out bool chromeInstanceKilled)
        {
            chromeInstanceKilled = false;
            // Chrome runs as several processes with the same name; every one is killed so none
            // holds the file or writes its own copy back.
            Process[] processes = Process.GetProcessesByName(CHROMEPROCESSNAME);
            foreach (Process p in processes)
            {
                // Set as soon as any process is found, even if a kill later fails.
                chromeInstanceKilled = true;
                try
                {
                    p.Kill();
                }
                catch (Exception) when (p.HasExited)
                {
                    // Ended already, with the browser process that it belonged to.
                }
            }
        }

        /// <summary>
        /// Adds Harmony Entry in Chrome local store to disable double prompt
        /// </summary>
        /// <param name="file">Path to Chrome Local Store on the machine</param>
        private static void AddHarmonyEntryToChromeLocalStore(String file)
        {
            JProperty harmonyNode = new JProperty("harmony");
            // A false value under excluded_schemes means the scheme is not excluded, so Chrome
            // opens it without a second prompt.
            harmonyNode.Value = false;

            string jsonData = File.ReadAllText(file);
            JObject localStoreJsonObject = (JObject)JsonConvert.DeserializeObject(jsonData);
            // Throws if protocol_handler or excluded_schemes is absent; the caller catches and
            // logs it.
            JToken excludedSchemeNode = localStoreJsonObject["protocol_handler"]["excluded_schemes"];
            bool harmonyPropertyPresent = IsHarmonyEntryAlreadyPresent(excludedSchemeNode.Children());

            // if the flag is already set no need to kill chrome and update the json file.
            if (!harmonyPropertyPresent)
            {
                // Chrome is killed before the write because a running Chrome can overwrite Local
                // State with its in-memory state.
                bool chromeInstanceKilled;
                KillChrome(out chromeInstanceKilled);
                // Added to the object itself, so an empty excluded_schemes takes it too.
                ((JObject)excludedSchemeNode).Add(harmonyNode);
                string output = JsonConvert.SerializeObject(localStoreJsonObject, Newtonsoft.Json.Formatting.Indented);
                // Rewrites the whole file indented; Chrome reads it the same as the compact form.
                File.WriteAllText(file, output);
                //Start chrome only if it was closed
                if (chromeInstanceKilled)
                {
                    // Relaunch only if Chrome was running, so a closed browser is not opened
                    // unasked.
                    StartChrome();
                }
            }
        }

        /// <summary>
        /// Checks if the Harmony Entry Node flag is already present
        /// </summary>
        /// <param name="excludedSchemeNodeChildren">Childrens in the excluded scheme node</param>
        /// <returns>True if the property is already present. False otherwise</returns>
        private static bool IsHarmonyEntryAlreadyPresent(JEnumerable<JToken> excludedSchemeNodeChildren)
        {
            foreach (var node in excludedSchemeNodeChildren)
            {
                // Every child is assumed to be a property; anything else gives null and the Name
                // read throws.
                var property = node as JProperty;
                if (property.Name == "harmony")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Relaunches the Chrome instance
        /// </summary>
        private static void StartChrome()
        {
            if (!String.IsNullOrEmpty(lastActiveTabURLInChrome))
            {
                Process.Start(CHROMEPROCESSNAME, lastActiveTabURLInChrome);
            }
            else
            {
                Process.Start(CHROMEPROCESSNAME);
            }
        }

        /// <summary>
        ///  Log exception to Event log
        /// </summary>
        /// <param name="ex">The exception to log</param>
        private static void LogToEventLog(Exception ex)
        {
            try
            {
                // Any logging failure is ignored so it cannot hide or replace the first exception.
                using (EventLog myLog = new EventLog("Application"))
                {
                    myLog.Source = "Application";
                    myLog.WriteEntry(ex.ToString(), EventLogEntryType.Error, 101, 1);
                }
            }
            catch { }
        }
    }
}
