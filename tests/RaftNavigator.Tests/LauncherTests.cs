/*
 * Exercises the launcher side: tray start-up and settings recovery, finding and stopping the
 * overlay process by full path, and the client update order. The update tests use a recording fake
 * runtime. The policy tests cover update checks and installs, and the self-replace argument
 * handling. Results are read from launcher.log in LauncherUpdates.Folder and from files in fresh
 * temporary folders, and the process test needs /bin/sleep on the machine.
 */
using System.Diagnostics;
using RaftNavigator.Desktop;
using RaftNavigator.Launcher;

namespace RaftNavigator.Tests;

public class TrayTests
{
    /// <summary>
    /// Reads the whole log on each access, and the checks only look for a line anywhere in it.
    /// </summary>
    static string Log => File.ReadAllText(Path.Combine(LauncherUpdates.Folder, "launcher.log"));

    [Fact] // L1: the tray starts and says so in launcher.log.
    public void TrayStartsAndLogsItsVersion()
    {
        // Creating the tray and ending its thread at once is enough to produce the start line.
        using (var tray = new TrayContext()) tray.ExitThread();
        Assert.Contains("Background launcher 1.4.1 started", Log);
    }

    [Fact] // L5: a corrupt launcher-settings.json falls back to the defaults and is logged.
    public void CorruptLauncherSettingsAreResetAndLogged()
    {
        string path = Path.Combine(LauncherUpdates.Folder, "launcher-settings.json");
        Directory.CreateDirectory(LauncherUpdates.Folder);
        // Invalid JSON goes in before the tray starts, and the finally block removes it even when
        // the tray throws.
        File.WriteAllText(path, "{ broken");
        try { using (var tray = new TrayContext()) tray.ExitThread(); }
        finally { File.Delete(path); }
        Assert.Contains("Settings reset: ", Log);
    }
}

public class ClientTests
{
    [Fact] // L2 and L3: the overlay is found, started once and stopped by its full path.
    public void RuntimeMatchesTheClientByItsFullPath()
    {
        // Each World.Folder() call makes a new folder, so both paths end in RaftNavigator.exe but
        // differ in full path.
        string path = Path.Combine(World.Folder(), "RaftNavigator.exe"), elsewhere = Path.Combine(World.Folder(), "RaftNavigator.exe");
        // The copied program carries the client's name, so its process is named RaftNavigator and
        // sleeps for the 30 seconds given as its argument.
        File.Copy("/bin/sleep", path);
        using Process client = Process.Start(new ProcessStartInfo(path, "30") { UseShellExecute = false })!;
        var runtime = new ClientRuntime();
        Assert.True(ClientRuntime.IsRunning(path));
        Assert.False(ClientRuntime.IsRunning(elsewhere));
        runtime.Start(path);
        // Start on a path that is already running must leave a single process for that path.
        Assert.Single(Process.GetProcessesByName("RaftNavigator"), p => p.MainModule?.FileName == path);
        Assert.False(runtime.Stop(elsewhere));
        Assert.True(runtime.Stop(path));
        Assert.True(client.HasExited);
    }

    /// <summary>
    /// Records each call in order, and Stop reports the constructor flag as whether a client was
    /// running.
    /// </summary>
    sealed class Runtime(bool running) : IClientRuntime
    {
        public readonly List<string> Calls = [];
        public bool Stop(string path) { Calls.Add("stop"); return running; }
        public void Start(string path) => Calls.Add("start");
    }

    static ReleaseAsset Asset(byte[] data) => UpdateSecurityTests.Asset(data);

    [Fact] // L4: a verified client update stops, installs and restarts only a running client.
    public void ClientUpdateRestartsOnlyARunningClient()
    {
        string folder = World.Folder(), path = Path.Combine(folder, "RaftNavigator.exe");
        var bad = new Runtime(true);
        // Bytes [1] against an asset hashed from [2] fail before any stop or start.
        Assert.Throws<IOException>(() => ClientUpdate.Apply(path, [1], Asset([2]), bad));
        Assert.Empty(bad.Calls);
        var running = new Runtime(true);
        ClientUpdate.Apply(path, [1, 2], Asset([1, 2]), running);
        Assert.Equal(["stop", "start"], running.Calls);
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(path));
        var failing = new Runtime(true);
        // The target lies under a file, so the install fails after the stop. The client is still
        // started again before the exception surfaces.
        Assert.ThrowsAny<IOException>(() => ClientUpdate.Apply(Path.Combine(path, "RaftNavigator.exe"), [1], Asset([1]), failing));
        Assert.Equal(["stop", "start"], failing.Calls);
        var stopped = new Runtime(false);
        ClientUpdate.Apply(path, [3], Asset([3]), stopped);
        Assert.Equal(["stop"], stopped.Calls);
    }

    [Fact]
    public void PolicyChecksOnRequestAndInstallsOnlyNewerReleases()
    {
        Assert.False(LauncherPolicy.ShouldCheck(false, false));
        Assert.True(LauncherPolicy.ShouldCheck(false, true));
        string installed = ClientRuntime.Version(typeof(DesktopOptions).Assembly.Location);
        // The assembly reports a four-part version, and "1.4.1" against it counts as not newer.
        Assert.Equal("1.4.1.0", installed);
        Assert.False(LauncherPolicy.ShouldInstall(installed, "1.4.1"));
        Assert.True(LauncherPolicy.ShouldInstall(installed, "1.4.2"));
        // An executable missing from a fresh folder yields a version that "1.0" still beats, while
        // a non-numeric release name such as "latest" never installs.
        Assert.True(LauncherPolicy.ShouldInstall(ClientRuntime.Version(Path.Combine(World.Folder(), "RaftNavigator.exe")), "1.0"));
        Assert.False(LauncherPolicy.ShouldInstall("1.4.1", "latest"));
    }

    [Fact]
    public void ReplaceHelperTakesOnlyItsArgumentsAndNeedsAVerifiedRelease()
    {
        string target = Path.Combine(World.Folder(), "RaftNavigatorLauncher.exe");
        File.WriteAllText(target, "installed");
        // True shows the helper took its own arguments, yet with no verified release the target is
        // unchanged and only a deferral is logged.
        Assert.True(LauncherUpdates.HandleSelfUpdate(["--replace-launcher", target, "1"]));
        Assert.Equal("installed", File.ReadAllText(target));
        Assert.Contains("Launcher update deferred", File.ReadAllText(Path.Combine(LauncherUpdates.Folder, "launcher.log")));
        // Empty arguments or another switch give false, which leaves the process to start
        // normally.
        Assert.False(LauncherUpdates.HandleSelfUpdate([]));
        Assert.False(LauncherUpdates.HandleSelfUpdate(["--apply-update", target, "1"]));
    }
}
