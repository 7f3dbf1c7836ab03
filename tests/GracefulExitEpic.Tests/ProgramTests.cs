/*
 * Runs the built program under mono as a child process against a fresh temporary folder per test
 * and checks its exit code, its log text and the files it changes. Start points the program's
 * environment into that folder, and StartLauncher launches a long-lived process named
 * EpicGamesLauncher there. StartDuringSync chains both and polls the log until a cloud sync is
 * being tracked. Dispose kills any launcher still running and deletes the folder.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

// The program sees every EpicGamesLauncher process on the machine: these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GracefulExitEpic.Tests;

// Each test runs the built GracefulExitEpic.exe with mono in a folder of its own, with the stand-ins of the README.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// The exe path comes from assembly metadata under the key ProgramExe, and Single throws unless
    /// exactly one such entry exists.
    /// </summary>
    static readonly string Exe = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ProgramExe").Value!;
    const string LaunchLine = "[2026.12.10-20.01.00:001][ 10]FCommunityPortalLaunchAppTask: Launching app 'C:/Games/Fortnite/FortniteLauncher.exe' with commandline ' -AUTH_TYPE=exchangecode -epicapp=Fortnite -epicenv=Prod'\n";
    const string SyncEnded = "[2026.12.10-20.01.05:002][ 11]LogCloudSync: Cloud Sync: Exiting Cloud Sync - Success - AppName: ns:item:Fortnite\n";
    const string SyncStarted = "[2026.12.10-20.30.00:003][ 12]LogCloudSync: Cloud Sync: Sync Started for ns:item:Fortnite\n";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("GracefulExitEpic").FullName;
    Process? launcher;

    /// <summary>
    /// On Unix this backslash path is not rooted, so Path.Combine keeps it under dir as one entry
    /// name, and the tests read the program's default log there.
    /// </summary>
    string DefaultLog => Path.Combine(dir, @"C:\ProgramData\NVIDIA Corporation\Onboarding\automated_exit.log");
    /// <summary>
    /// The backslashes are not separators on Unix, so the whole rest becomes one file name directly
    /// in dir, and no folders need creating first.
    /// </summary>
    string EpicFile(string rest) => Path.Combine(dir, @"Local\EpicGamesLauncher\Saved\" + rest);

    Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = dir };
        info.ArgumentList.Add(Exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // XDG_DATA_HOME points at dir/Local, the same prefix EpicFile uses, so the program and the
        // tests meet at the same file names.
        info.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "Local");
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
        info.Environment["USER32_WINDOWS"] = Path.Combine(dir, "windows");
        return Process.Start(info)!;
    }

    static int Exit(Process program)
    {
        // WaitForExit returns false after 60 seconds, so a hung program fails the test instead of
        // blocking it.
        Assert.True(program.WaitForExit(60_000));
        return program.ExitCode;
    }

    int Run(params string[] args) => Exit(Start(args));

    void StartLauncher(string epicLog)
    {
        File.WriteAllText(EpicFile(@"Logs\EpicGamesLauncher.log"), epicLog);
        var exe = Path.Combine(dir, "EpicGamesLauncher");
        // A copy of sleep under this name yields a process called EpicGamesLauncher that lives 600
        // seconds unless killed.
        File.Copy("/bin/sleep", exe);
        launcher = Process.Start(exe, "600");
    }

    Process StartDuringSync()
    {
        // The log ends with a sync started after an earlier one finished, so the program should
        // find a sync still running.
        StartLauncher(LaunchLine + SyncEnded + SyncStarted);
        var program = Start();
        while (!File.Exists(DefaultLog) || !File.ReadAllText(DefaultLog).Contains("Epic Cloud Sync in progress..."))
        {
            // Polling stops with a failure if the program exits before logging the tracked sync.
            Assert.False(program.HasExited, "the program ended before the sync was tracked");
            Thread.Sleep(100);
        }
        return program;
    }

    public void Dispose()
    {
        if (launcher is { HasExited: false }) launcher.Kill();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ClosesTheEasyAntiCheatErrorPopup()
    {
        // The error popup is a file under windows/#32770, and the program is expected to delete it
        // and exit with 7.
        var popup = Path.Combine(dir, "windows", "#32770", "Easy Anti-Cheat");
        Directory.CreateDirectory(Path.GetDirectoryName(popup)!);
        File.WriteAllText(popup, "");

        Assert.Equal(7, Run());
        Assert.False(File.Exists(popup));
        Assert.Contains("Closed EAC error popup", File.ReadAllText(DefaultLog));
    }

    [Fact]
    public void WaitsForTheCloudSyncThenTerminatesTheLauncher()
    {
        var program = StartDuringSync();
        // Appending a finished line ends the tracked sync, after which the program should exit 0
        // and terminate the launcher within 5 seconds.
        File.AppendAllText(EpicFile(@"Logs\EpicGamesLauncher.log"), "[2026.12.10-20.30.09:004][ 13]LogCloudSync: Cloud Sync: Exiting Cloud Sync - Success - AppName: ns:item:Fortnite\n");

        Assert.Equal(0, Exit(program));
        Assert.Contains("Epic Cloud Sync finished at [2026.12.10-20.30.09:004][ 13] AppName: Fortnite, Status: Success", File.ReadAllText(DefaultLog));
        Assert.True(launcher!.WaitForExit(5000));
    }

    [Fact]
    public void StopsTrackingWhenTheLauncherDiesDuringTheSync()
    {
        var program = StartDuringSync();
        launcher!.Kill();

        Assert.Equal(8, Exit(program));
        var log = File.ReadAllText(DefaultLog);
        // Only text after the last tracking message is checked, so the reported death belongs to
        // this sync.
        var afterDeath = log.Substring(log.LastIndexOf("Epic Cloud Sync in progress..."));
        Assert.Contains("EpicLauncher unexpectedly terminated", afterDeath);
        Assert.Contains("Last cloud sync status: AppId(pre-start): Fortnite, Status: Success", afterDeath);
    }

    [Fact]
    public void TerminatesTheLauncherWhenNoCloudSyncWasLogged()
    {
        // Without any cloud sync lines the program should terminate the launcher itself and exit
        // with 8.
        StartLauncher(LaunchLine);

        Assert.Equal(8, Run());
        var log = File.ReadAllText(DefaultLog);
        Assert.Contains("Epic Cloud Sync is disabled or no games were launched", log);
        Assert.Contains("Successfully terminated EpicGamesLauncher process!", log);
        Assert.True(launcher!.HasExited);
    }

    [Theory]
    [InlineData("forget_user", "True", 8, true)]
    [InlineData(null, "True", 8, false)]
    [InlineData("forget_user", "Yes", 6, false)]
    public void ErasesTheRememberMeBlockOnlyWhenAskedTo(string? arg, string enable, int exitCode, bool erased)
    {
        var config = EpicFile(@"Config\Windows\GameUserSettings.ini");
        var text = "[Launcher]\nLastLogin=1\n[RememberMe]\nEnable=" + enable + "\nData=Ab12Cd34\n[Other]\nKey=Value\n";
        File.WriteAllText(config, text);

        Assert.Equal(exitCode, arg == null ? Run() : Run(arg));
        // When erased, the RememberMe section leaves an empty line behind. Without forget_user, or
        // when Enable is Yes rather than True, the file stays byte for byte the same.
        Assert.Equal(erased ? "[Launcher]\nLastLogin=1\n\n[Other]\nKey=Value\n" : text, File.ReadAllText(config));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LogsToTheFolderNamedInTheRegistry(bool set)
    {
        var logDir = Path.Combine(dir, "logs");
        var key = Path.Combine(dir, "registry", "LocalMachine", "software", "nvidia corporation", "global", "nimbus");
        Directory.CreateDirectory(key);
        // Mono stores registry values as values.xml in a folder per key, so this sets
        // OnboardingLogPath to logDir.
        if (set) File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"OnboardingLogPath\" type=\"string\">{logDir}</value></values>");

        Run();
        // logDir is never created, so the log is one file in dir named logs\automated_exit.log.
        var log = set ? logDir + @"\automated_exit.log" : DefaultLog;
        Assert.Contains("LOG_PATH: " + (set ? logDir : @"C:\ProgramData\NVIDIA Corporation\Onboarding"), File.ReadAllText(log));
    }
}
