/*
 * Closes a game launcher once its cloud save sync has finished, can remove the launcher's stored
 * sign-in block, and reports the result as the process exit code. Main first closes an anti-cheat
 * error dialog if one is showing. If the launcher is running, it reads the launcher's log to find
 * the last sync exit and the last app launch, watches the log for a new sync start and its
 * matching exit, and then kills the process. It checks for the dialog again, and when the first
 * argument asks for it, strips the [RememberMe] section from the launcher's settings file. Every
 * step writes a timestamped line through Log into a directory that GetLogPath picks once, when the
 * class initializes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace EpicGracefulExit
{
    class Program
    {
        /// <summary>
        /// Window message code that IsErrorPopup sends to ask the dialog to close.
        /// </summary>
        private static uint WM_CLOSE = 0x0010;
        /// <summary>
        /// Set once when the class initializes, so GetLogPath runs and creates the directory before
        /// Main's first Log call.
        /// </summary>
        private static string LogPath = GetLogPath();
        /// <summary>
        /// Returns a zero handle when no top-level window matches both the class name and the
        /// title.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        static int Main(string[] args)
        {
            Log("Epic Graceful Termination (v1.083, 7 sec to)");
            Log("LOG_PATH: " + LogPath);
            // The code starts at 8 and becomes 0 only when a sync exit is seen while it is still
            // 8. A later dialog close sets 7 and a failed config edit sets 6, each overwriting the
            // earlier value. A failed kill returns 1 directly.
            int retValue = 8; // 0 sucessfully finished, 6 - failed to delete RememberMe block, 7 - EAC error popup closed, 8 - no cloud sync found

            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            Log("USERPROFILE: " + userProfile);
            bool keepEpicUser = true;

            // Removal happens only when the first argument is exactly "forget_user", compared
            // case-sensitively; any other argument keeps the user.
            if (args.Length > 0 && args[0] == "forget_user")
            {
                Log("FORGET EPIC USER: YES");
                keepEpicUser = false;
            }
            else
            {
                Log("FORGET EPIC USER: NO");
            }

            string launcherProcess = "EpicGamesLauncher";

            // The dialog is checked here, before the launcher is touched, and again after the kill
            // step.
            if (IsErrorPopup())
            {
                Log("Closed EAC error popup");
                retValue = 7;
            }

            if (IsProcessRunning(launcherProcess))
            {
                Log(launcherProcess + " is running.");

                string epicLog = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\EpicGamesLauncher\\Saved\\Logs\\EpicGamesLauncher.log";
                Log("Making sure Epic Cloud Sync is complete...");

                // Killing happens only inside this branch, so when the log file is missing the
                // launcher is left running and the else branch below logs its message.
                if (File.Exists(epicLog))
                {
                    try
                    {
                        // RightToLeft makes Matches list results from the end of the text, so
                        // element 0 is the last exit entry in the log. Group 1 is the bracketed
                        // prefix, group 3 the status word and group 4 the last colon-separated
                        // part of the app name.
                        Regex exitTimeStampRegex = new Regex(@"(\[[0-9:.-]+\]\[[0-9 ]+\])(LogCloudSync: Cloud Sync: Exiting Cloud Sync - (\w+) - AppName: \w+:\w+:(\w+))", RegexOptions.Singleline | RegexOptions.RightToLeft);
                        // Group 4 holds the text after -epicapp= up to the next space, and the
                        // character class built from the newline keeps the match on one line.
                        // Because of RightToLeft, element 0 is the most recent launch.
                        Regex preStartregex = new Regex(@"(\[[0-9:.-]+\]\[[0-9 ]+\])(FCommunityPortalLaunchAppTask: Launching app '(.+)' with commandline '.+-epicapp=([^\s]+) [^" + Environment.NewLine + @"]+')", RegexOptions.Singleline | RegexOptions.RightToLeft);
                        string logText;
                        MatchCollection exitTimeStampMatches, preStartMatches;
                        int match_count, pre_start_match_count;

                        // FileShare.ReadWrite lets the read succeed while the launcher still holds
                        // the log open for writing.
                        using (StreamReader streamReader = new StreamReader(new FileStream(epicLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        {
                            logText = streamReader.ReadToEnd();
                        }

                        exitTimeStampMatches = exitTimeStampRegex.Matches(logText);
                        preStartMatches = preStartregex.Matches(logText);
                        match_count = exitTimeStampMatches.Count;
                        pre_start_match_count = preStartMatches.Count;

                        // Without both entries nothing can be tracked, so it waits one second and
                        // goes on to the kill step with the code unchanged.
                        if (match_count == 0 || pre_start_match_count == 0)
                        {
                            Log("Epic Cloud Sync is disabled or no games were launched");
                            System.Threading.Thread.Sleep(1000);
                        }
                        else if (match_count > 0 && pre_start_match_count > 0)
                        {
                            bool isSyncingNow = false;
                            int syncTimeout = 7;
                            GroupCollection timeStampGroups = exitTimeStampMatches[0].Groups;
                            string startedGameId = preStartMatches[0].Groups[4].Value;
                            string lastSyncStatusGameId = timeStampGroups[4].Value;
                            string lastSyncStatusStatus = timeStampGroups[3].Value;
                            string lastSyncTimestamp = timeStampGroups[1].Value;
                            // Absolute character offset of the last exit entry. Later reads cut
                            // the log at this offset, so only entries written after it are
                            // searched.
                            int startSearchIndex = timeStampGroups[0].Index;

                            // The comparison only affects what is logged, not the flow.
                            if (lastSyncStatusGameId == startedGameId)
                            {
                                Log("Game IDs are equal: " + lastSyncStatusGameId);
                            }
                            else
                            {
                                Log("Game IDs are different!");
                                Log("Pre-start gameID: " + lastSyncStatusGameId);
                                Log("Start gameID: " + startedGameId);
                            }

                            bool syncFinished = false;
                            // Each pass waits for a sync start after the offset and then for an
                            // exit after that start. The loop ends when an exit is found or when
                            // no start appears in time.
                            while (!syncFinished)
                            {
                                Log("Last cloud sync exit timestamp: " + lastSyncTimestamp + " (index: " + startSearchIndex + ")");

                                // Requiring the line break after the entry means a line not yet
                                // terminated in the log does not match.
                                Regex cloudSyncRegex = new Regex(@"(\[[0-9:.-]+\]\[[0-9 ]+\])(LogCloudSync: Cloud Sync: Sync Started for \w+:(\w+):(\w+))" + Environment.NewLine, RegexOptions.Singleline | RegexOptions.RightToLeft);
                                Log("Last cloud sync status: AppId(pre-start): " + lastSyncStatusGameId + ", Status: " + lastSyncStatusStatus);

                                Log("Checking if cloud sync started...");
                                var time = DateTime.UtcNow;

                                isSyncingNow = false;

                                // Polls about once a second for up to syncTimeout seconds and
                                // stops early if the launcher process disappears.
                                while (DateTime.UtcNow - time < TimeSpan.FromSeconds(syncTimeout))
                                {
                                    if (!IsProcessRunning(launcherProcess))
                                    {
                                        Log("EpicLauncher unexpectedly terminated");
                                        // This leaves only the polling loop; isSyncingNow stays
                                        // false, so the check below ends the outer loop.
                                        break;
                                    }

                                    using (StreamReader streamReader = new StreamReader(new FileStream(epicLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                    {
                                        logText = streamReader.ReadToEnd();
                                        // Substring throws ArgumentOutOfRangeException if the log
                                        // is now shorter than the offset, and the catch below
                                        // handles it.
                                        logText = logText.Substring(startSearchIndex);
                                    }

                                    var matches = cloudSyncRegex.Matches(logText);
                                    var matches_count = matches.Count;
                                    if (matches_count > 0)
                                    {
                                        // With RightToLeft the last element of the collection is
                                        // the earliest start after the offset.
                                        timeStampGroups = matches[matches_count - 1].Groups;
                                        lastSyncStatusGameId = timeStampGroups[4].Value;
                                        lastSyncTimestamp = timeStampGroups[1].Value;
                                        // Index is relative to the substring, so it is added to
                                        // the offset to keep an absolute position. For example, an
                                        // offset of 5000 plus a start found at 120 gives 5120.
                                        startSearchIndex += timeStampGroups[0].Index;

                                        Log("Epic Cloud Sync for game " + lastSyncStatusGameId + " found at: " + lastSyncTimestamp + ". Tracking status...");
                                        isSyncingNow = true;
                                        break;
                                    }
                                    else
                                    {
                                        Log("Next Cloud Sync not started yet");
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }

                                // The first pass waits 7 seconds. Every later pass gets
                                // Math.Max(5, 2), which is 5 seconds.
                                syncTimeout = Math.Max(5, syncTimeout - 5);

                                // When no new sync started in time, waiting ends; the code stays 8
                                // unless something already changed it.
                                if (!isSyncingNow)
                                {
                                    break;
                                }

                                // Waits with no time limit and leaves only when an exit entry is
                                // found or the launcher process is gone.
                                while (true)
                                {
                                    // Without RightToLeft the matches come in text order, so the
                                    // last element is the latest exit after the start offset.
                                    Regex statusRegex = new Regex(@"(\[[0-9:.-]+\]\[[0-9 ]+\])(LogCloudSync: Cloud Sync: Exiting Cloud Sync - (\w+) - AppName: \w+:\w+:(\w+))" + Environment.NewLine, RegexOptions.Singleline);
                                    if (!IsProcessRunning(launcherProcess))
                                    {
                                        Log("EpicLauncher unexpectedly terminated");
                                        // This leaves only this loop with syncFinished still
                                        // false. The outer loop runs again, and its polling loop
                                        // then sees the launcher gone and ends it.
                                        break;
                                    }

                                    using (StreamReader streamReader = new StreamReader(new FileStream(epicLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                    {
                                        logText = streamReader.ReadToEnd();
                                        logText = logText.Substring(startSearchIndex);
                                    }

                                    var matches = statusRegex.Matches(logText);
                                    var matches_count = matches.Count;
                                    if (matches_count > 0)
                                    {
                                        timeStampGroups = matches[matches_count - 1].Groups;
                                        lastSyncStatusGameId = timeStampGroups[4].Value;
                                        lastSyncStatusStatus = timeStampGroups[3].Value;
                                        lastSyncTimestamp = timeStampGroups[1].Value;
                                        startSearchIndex += timeStampGroups[0].Index;

                                        Log("Epic Cloud Sync finished at " + lastSyncTimestamp + " AppName: " + lastSyncStatusGameId + ", Status: " + lastSyncStatusStatus);
                                        syncFinished = true;

                                        // A 7 from an earlier dialog close is kept rather than
                                        // replaced with 0.
                                        if (retValue == 8)
                                        {
                                            retValue = 0;
                                        }

                                        break;
                                    }
                                    else
                                    {
                                        Log("Epic Cloud Sync in progress...");
                                        System.Threading.Thread.Sleep(1000);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log("Cauth excteption: " + e);
                        // Any failure while reading or tracking the log replaces the code with the
                        // exception's hash code; the kill step still runs.
                        retValue = e.GetHashCode();
                    }

                    // One attempt, then up to four retries about one second apart, for five
                    // attempts in all.
                    Log("Terminating " + launcherProcess + " process... (attempt 1/5)");
                    var killSuccess = KillProcessByName(launcherProcess);

                    int attempt = 2;
                    while (!killSuccess && attempt <= 5)
                    {
                        Log("Attempting to kill " + launcherProcess + " process again, because previous attempt failed... (attempt " + attempt + "/5)");
                        killSuccess = KillProcessByName(launcherProcess);
                        attempt++;
                        Thread.Sleep(1000);
                    }

                    if (killSuccess)
                    {
                        Log("Successfully terminated " + launcherProcess + " process!");
                    }
                    else
                    {
                        Log("Failed to terminate " + launcherProcess + " process!");
                        // Returning here skips the second dialog check and the config edit.
                        return 1;
                    }
                }
                else
                {
                    Log(launcherProcess + " process is not running.");
                }
            }

            
            // Catches a dialog that appeared while the launcher was tracked or killed; this also
            // overwrites a 0 with 7.
            if (IsErrorPopup())
            {
                Log("Closed EAC error popup");
                retValue = 7;
            }

            Log("Finding and erasing [RememberMe] block in the platform config file if necessary...");
            string platformConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\EpicGamesLauncher\\Saved\\Config\\Windows\\GameUserSettings.ini";
            Log("Epic Games Launcher config path: " + platformConfigFile);

            if (File.Exists(platformConfigFile))
            {
                string configText = File.ReadAllText(platformConfigFile);

                // Plain substring test; when the user is kept, a present block is left alone
                // without a log line.
                if (configText.Contains("[RememberMe]"))
                {
                    if (!keepEpicUser)
                    {
                        Log("[RememberMe] block exists in the config");

                        // Matches the header, an Enable line and a Data line of letters and
                        // digits, joined by the platform newline. Other line endings or other
                        // characters in Data leave the block in place and lead to code 6.
                        Regex regex = new Regex(@"\[RememberMe\]" + Environment.NewLine + @"Enable=(True|False)" + Environment.NewLine + @"Data=[A-Za-z0-9]+", RegexOptions.Singleline);
                        // Replace removes every matching block, not just the first.
                        configText = regex.Replace(configText, string.Empty);

                        // The file is rewritten only if no header remains after the replacement,
                        // including any header the pattern did not match.
                        if (!configText.Contains("[RememberMe]"))
                        {
                            File.WriteAllText(platformConfigFile, configText);
                            Log("[RememberMe] block was erased from the config file");
                        }
                        else
                        {
                            Log("Failed to erase the [RememberMe] block from the config file");
                            retValue = 6;
                        }
                    }
                }
                else
                {
                    Log("[RememberMe] block is missing in the config file"); 
                }
            }
            else
            {
                Log("Config file doesn't exist!");
            }


            Log("Complete!");
            return retValue;
        }

        /// <summary>
        /// Looks for a top-level window of the standard dialog class with this exact title.
        /// SendMessage blocks until the window handles the message, and the method returns true
        /// without checking whether the window actually closed.
        /// </summary>
        public static bool IsErrorPopup()
        {
            var hwnd = FindWindow("#32770", "Easy Anti-Cheat");
            if (hwnd.ToInt64() != 0)
            {
                Log("Detected EAC error popup. Sending WM_CLOSE...");
                SendMessage(hwnd, WM_CLOSE, 0, 0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Process names are given without the .exe extension; any one matching process counts as
        /// running.
        /// </summary>
        public static bool IsProcessRunning(string pname)
        {
            Process[] pname_processes = System.Diagnostics.Process.GetProcessesByName(pname);
            if (pname_processes.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Kills each matching process and waits up to one second for it to exit. It returns false
        /// at the first process that is still running after that wait, leaving any later ones
        /// untouched. With no matching process it returns true. A Win32Exception, such as a denied
        /// kill, is logged and gives false.
        /// </summary>
        public static bool KillProcessByName(string processName)
        {
            try
            {
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    process.Kill();
                    if (!process.WaitForExit(1000))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Win32Exception e)
            {
                Log("Caught Win32Exception: " + e.Message);
                Log("NativeErrorCode: " + e.NativeErrorCode);
                Log("Stack trace: " + e.StackTrace);
                Log("Source: " + e.Source);
                return false;
            }
        }

        /// <summary>
        /// Reads the log directory from a machine-wide registry value, using the registry view that
        /// matches the OS bitness. A missing or empty value gives the default directory, and any
        /// exception gives a different fallback directory. The chosen directory is created before
        /// it is returned.
        /// </summary>
        public static string GetLogPath()
        {
            Object log_path = null;
            String path = null;

            try
            {
                RegistryKey key;
                if (Environment.Is64BitOperatingSystem)
                {
                    key = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    key = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\NVIDIA Corporation\Global\Nimbus", false);
                if (subKey != null)
                {
                    log_path = subKey.GetValue("OnboardingLogPath");
                }
                if (log_path != null)
                {
                    path = log_path.ToString();
                }
                if (String.IsNullOrEmpty(path))
                {
                    path = @"C:\ProgramData\NVIDIA Corporation\Onboarding";
                }
            }
            catch
            {
                path = @"C:\Asgard\logs\AutoOnboarder";
            }

            Directory.CreateDirectory(path); // this will create the directory if it doesn't exist
            return path;
        }

        /// <summary>
        /// Appends one line in the form "date (long time) - message" in local time, opening and
        /// closing the file on every call.
        /// </summary>
        public static void Log(String log_string)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(new FileStream(
                    LogPath + "\\automated_exit.log",
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite)))
                {
                    writer.WriteLine(string.Format("{0} ({1}) - {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), log_string));
                }
            }
            catch (IOException)
            {
                // On an IOException the message is dropped, and the file is created only if it
                // does not exist yet.
                if (!File.Exists(LogPath + "\\automated_exit.log"))
                {
                    File.Create(LogPath + "\\automated_exit.log");
                }
            }
        }
    }
}
