/*
 * Runs the launcher's update cycle. LauncherUpdates.Check fetches a release manifest, verifies it
 * with the release public key, then updates the minimap client, the bridge and the launcher
 * itself, in that order, and returns one status line per change. Client updates go through
 * ClientUpdate.Apply, where ClientRuntime stops and restarts the matching process. A launcher
 * update is only staged: ApplySelfOnExit starts the staged copy with --replace-launcher, and
 * HandleSelfUpdate in that copy re-verifies itself, waits for the old launcher to exit and
 * overwrites it. The static SelfUpdate field carries the staged path from Check to
 * ApplySelfOnExit.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaftNavigator.Launcher;

public static class LauncherPolicy
{
    /// <summary>
    /// Manual checks run even when automatic updates are off; with both false nothing is checked.
    /// </summary>
    public static bool ShouldCheck(bool automatic, bool manual) => automatic || manual;

    /// <summary>
    /// The candidate is passed first to IsNewer, so a release installs only when its version is
    /// newer than the current one.
    /// </summary>
    public static bool ShouldInstall(string current, string candidate) =>
        UpdateSecurity.IsNewer(candidate, current);
}

public static class ClientUpdate
{
    public static void Apply(
        string path,
        byte[] bytes,
        ReleaseAsset asset,
        IClientRuntime runtime)
    {
        // Verification happens before the client is stopped, so a rejected download throws without
        // interrupting a running client.
        if (!UpdateSecurity.Matches(bytes, asset))
        {
            throw new IOException("Client download verification failed.");
        }

        // The client is restarted only if Stop found a matching process, so an update never opens
        // a client the user did not have running.
        var wasRunning = runtime.Stop(path);
        try
        {
            UpdateFiles.Install(path, bytes, asset);
        }
        finally
        {
            // This sits in finally, so a failed install still brings the previous client back
            // before the exception propagates.
            if (wasRunning)
            {
                runtime.Start(path);
            }
        }
    }
}

public interface IClientRuntime
{
    bool Stop(string path);

    void Start(string path);
}

public sealed class ClientRuntime : IClientRuntime
{
    public static bool IsRunning(string path)
    {
        // Processes are matched by the full path of their main module, ignoring case, so a copy of
        // the executable elsewhere on disk does not count. Processes that exit mid-scan or deny
        // access throw and are skipped.
        foreach (var process in Process.GetProcessesByName("RaftNavigator"))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(
                        process.MainModule?.FileName,
                        path,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
        }

        return false;
    }

    public bool Stop(string path)
    {
        var stoppedClient = false;
        foreach (var process in Process.GetProcessesByName("RaftNavigator"))
        {
            using (process)
            {
                try
                {
                    if (!string.Equals(
                        process.MainModule?.FileName,
                        path,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // This is set before the close attempt, so the result is true once a matching
                    // process is found, even if closing or killing it then fails.
                    stoppedClient = true;
                    // The window is asked to close first, with 1.5 seconds to exit, before a kill
                    // that gets up to 10 more seconds.
                    process.CloseMainWindow();
                    if (!process.WaitForExit(1500))
                    {
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
        }

        return stoppedClient;
    }

    public void Start(string path)
    {
        if (IsRunning(path))
        {
            return;
        }

        // The child gets RAFT_NAVIGATOR_MANAGED=1 in its environment and starts without a window.
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Environment = { ["RAFT_NAVIGATOR_MANAGED"] = "1" }
        });
    }

    /// <summary>
    /// Returns 0.0.0 when the file is missing or has no file version, so any published release
    /// counts as newer and is installed.
    /// </summary>
    public static string Version(string path) =>
        !File.Exists(path) ? "0.0.0" :
            FileVersionInfo.GetVersionInfo(path).FileVersion ?? "0.0.0";
}

public static class LauncherUpdates
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "RaftNavigatorData");

    public static string ClientPath => Path.Combine(
        AppContext.BaseDirectory,
        "app",
        "RaftNavigator.exe");

    /// <summary>
    /// Path of a staged launcher executable, set by Check; null means no launcher update is
    /// pending.
    /// </summary>
    public static string? SelfUpdate;

    public static string Check()
    {
        Directory.CreateDirectory(Folder);
        // The raw manifest text is kept because it is saved as release.json for the replacement
        // process to verify again.
        var manifest = UpdateTransport.Manifest();
        using var key = ReleaseTrust.PublicKey();
        var release = UpdateSecurity.Verify(manifest, key);
        var updates = new List<string>();

        // Download or install exceptions here are not caught, so they end the whole check before
        // the bridge and launcher steps.
        if (LauncherPolicy.ShouldInstall(ClientRuntime.Version(ClientPath), release.Version))
        {
            var desktop = UpdateTransport.Download(
                release.Desktop.Url,
                release.Desktop.Bytes);
            ClientUpdate.Apply(
                ClientPath,
                desktop,
                release.Desktop,
                new ClientRuntime());
            updates.Add("Minimap updated to " + release.Version);
        }

        try
        {
            // Bridge failures become a status line instead, so the launcher step still runs; an
            // empty status means nothing changed.
            var bridgeStatus = RaftNavigator.Desktop.BridgeInstallation.Update(release);
            if (bridgeStatus.Length > 0)
            {
                updates.Add(bridgeStatus);
            }
        }
        catch (Exception bridgeFailure)
        {
            updates.Add("Bridge update deferred: " + bridgeFailure.Message);
        }

        if (release.Launcher != null &&
            UpdateSecurity.IsNewer(release.Version, BuildInfo.Version))
        {
            // Example: release 1.4.0 is staged as
            // RaftNavigatorData/launcher-updates/1.4.0/RaftNavigatorLauncher.exe with release.json
            // beside it, which is where HandleSelfUpdate reads it.
            var directory = Path.Combine(Folder, "launcher-updates", release.Version);
            Directory.CreateDirectory(directory);
            var target = Path.Combine(directory, "RaftNavigatorLauncher.exe");
            UpdateFiles.Install(
                target,
                UpdateTransport.Download(release.Launcher.Url, release.Launcher.Bytes),
                release.Launcher);
            File.WriteAllText(Path.Combine(directory, "release.json"), manifest);
            SelfUpdate = target;
            updates.Add("Background launcher update ready");
        }

        // TrayContext treats a message starting with Everything as no change, so this wording
        // decides whether automatic checks show a balloon.
        var message = updates.Count > 0
            ? string.Join("\n", updates)
            : "Everything is up to date (" + release.Version + ")";
        Log(message);
        return message;
    }

    public static void ApplySelfOnExit()
    {
        if (SelfUpdate == null)
        {
            return;
        }

        Process.Start(new ProcessStartInfo(SelfUpdate)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList =
            {
                "--replace-launcher",
                Environment.ProcessPath!,
                Environment.ProcessId.ToString()
            }
        });
    }

    /// <summary>
    /// Returns false only when the arguments are not the three-part replace command; in replace
    /// mode it returns true even on failure, so Main exits without starting the tray.
    /// </summary>
    public static bool HandleSelfUpdate(string[] args)
    {
        if (args.Length != 3 || args[0] != "--replace-launcher")
        {
            return false;
        }

        try
        {
            var current = Environment.ProcessPath!;
            using var key = ReleaseTrust.PublicKey();
            var release = UpdateSecurity.Verify(
                File.ReadAllText(Path.Combine(
                    Path.GetDirectoryName(current)!,
                    "release.json")),
                key);
            // The running copy's own bytes must match the re-verified launcher entry before
            // anything is overwritten.
            var bytes = File.ReadAllBytes(current);
            if (!UpdateSecurity.Matches(bytes, release.Launcher))
            {
                throw new IOException("Invalid launcher update");
            }

            var destination = Path.GetFullPath(args[1]);
            // The destination must be named RaftNavigatorLauncher.exe and differ from the running
            // copy, so the replacer cannot overwrite itself.
            if (Path.GetFileName(destination) != "RaftNavigatorLauncher.exe" ||
                string.Equals(current, destination, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid launcher destination");
            }

            if (!int.TryParse(args[2], out var parentProcessId))
            {
                throw new IOException("Invalid parent process");
            }

            // If the parent is already gone, GetProcessById throws ArgumentException, which is
            // ignored; a live parent must run from the destination and exit within 30 seconds.
            try
            {
                using var parent = Process.GetProcessById(parentProcessId);
                if (!string.Equals(
                    parent.MainModule?.FileName,
                    destination,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Unexpected parent executable");
                }

                if (!parent.WaitForExit(30000))
                {
                    throw new IOException("Launcher still running");
                }
            }
            catch (ArgumentException)
            {
            }

            UpdateFiles.Install(destination, bytes, release.Launcher!);
            Process.Start(new ProcessStartInfo(destination)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            Log("Launcher updated to " + release.Version);
        }
        catch (Exception failure)
        {
            // Failures are only logged, and the old launcher stays in place.
            Log("Launcher update deferred: " + failure.Message);
        }

        return true;
    }

    /// <summary>
    /// Each line gets a round-trip UTC timestamp; any I/O error is swallowed so logging never
    /// breaks a caller.
    /// </summary>
    public static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(
                Path.Combine(Folder, "launcher.log"),
                DateTime.UtcNow.ToString("O") + " " + text + Environment.NewLine);
        }
        catch
        {
        }
    }
}
