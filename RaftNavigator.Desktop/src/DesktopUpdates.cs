/*
 * Checks for a signed desktop release in the background, keeps the newer executable in a
 * per-version folder under the documents data folder, and swaps it in after the overlay closes.
 * Check verifies the manifest, tries a bridge update, downloads the executable when needed and
 * records it in the shared `ready` field. InstallOnExit starts that staged executable with the
 * running path and process id. HandleApply runs inside that child: it verifies the copied
 * release.json again, waits for the parent to exit and writes its own bytes over the destination.
 * Every failure is logged to updates.log and none is thrown to callers.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaftNavigator.Desktop;

public static class DesktopUpdates
{
    static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RaftNavigatorData", "updates");
    static readonly string log = Path.Combine(folder, "updates.log");
    /// <summary>
    /// Path of the verified staged executable for the newer version; it stays null until a Check
    /// succeeds, and InstallOnExit does nothing while it is null.
    /// </summary>
    static string? ready;
    /// <summary>
    /// When this variable is exactly "1", InstallOnExit starts no updater.
    /// </summary>
    public static bool Managed => Environment.GetEnvironmentVariable("RAFT_NAVIGATOR_MANAGED") == "1";

    public static async Task<string> Check() => await Task.Run(() =>
    {
        try
        {
            Directory.CreateDirectory(folder);
            string text = UpdateTransport.Manifest();
            using RSA key = ReleaseTrust.PublicKey();
            ReleaseManifest manifest = UpdateSecurity.Verify(text, key);
            // A bridge failure is logged and doesn't stop the desktop check; the bridge status is
            // the return value whenever no desktop update gets staged.
            string bridgeStatus = "";
            try
            {
                bridgeStatus = BridgeInstallation.Update(manifest);
                if (bridgeStatus.Length > 0) Log(bridgeStatus);
            }
            catch (Exception ex) { Log("Bridge update deferred: " + ex.Message); }
            if (!UpdateSecurity.IsNewer(manifest.Version, BuildInfo.Version)) { Log("Up to date: " + BuildInfo.Version); return bridgeStatus; }
            string root = Path.Combine(folder, manifest.Version);
            string target = Path.Combine(root, "RaftNavigator.exe");
            // Once a version is staged, later checks return here without reading or downloading
            // the file again.
            if (ready == target) return bridgeStatus;
            // The file is downloaded only when it is missing or its bytes don't match the manifest
            // entry, so a valid staged copy from an earlier run is reused.
            if (!File.Exists(target) || !UpdateSecurity.Matches(File.ReadAllBytes(target), manifest.Desktop))
                UpdateFiles.Install(target, UpdateTransport.Download(manifest.Desktop.Url, manifest.Desktop.Bytes), manifest.Desktop);
            // The raw signed manifest text sits next to the staged executable, because HandleApply
            // reads and verifies it from its own folder.
            File.WriteAllText(Path.Combine(root, "release.json"), text);
            ready = target;
            Log("Verified desktop update " + manifest.Version + " ready on exit.");
            return "Update " + manifest.Version + " ready · applies on exit";
        }
        catch (Exception ex) { Log("Check deferred: " + ex.Message); return ""; }
    });

    public static void InstallOnExit()
    {
        if (Managed || ready == null) return;
        try
        {
            ProcessStartInfo start = new(ready)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // HandleApply expects this order: the flag, the destination path to overwrite, and the
            // id of this process to wait for.
            start.ArgumentList.Add("--apply-update");
            start.ArgumentList.Add(Environment.ProcessPath!);
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            Process.Start(start);
        }
        catch (Exception ex) { Log("Install deferred: " + ex.Message); }
    }

    public static bool HandleApply(string[] args)
    {
        // Normal launches return false so Main continues; a launch with the three update arguments
        // returns true even when installation fails, so Main exits.
        if (args.Length != 3 || args[0] != "--apply-update") return false;
        try
        {
            string current = Environment.ProcessPath!;
            string currentFolder = Path.GetDirectoryName(current)!;
            using RSA key = ReleaseTrust.PublicKey();
            ReleaseManifest manifest = UpdateSecurity.Verify(File.ReadAllText(Path.Combine(currentFolder, "release.json")), key);
            string destination = Path.GetFullPath(args[1]);
            // A destination not named RaftNavigator.exe is refused, and so is the running staged
            // file itself, which would otherwise be copied onto itself.
            if (Path.GetFileName(destination) != "RaftNavigator.exe" || destination == current) throw new IOException("Invalid update destination.");
            if (!int.TryParse(args[2], out int parentId)) throw new IOException("Invalid parent process.");
            try
            {
                using Process parent = Process.GetProcessById(parentId);
                if (!string.Equals(parent.MainModule?.FileName, destination, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected parent executable.");
                if (!parent.WaitForExit(30000)) throw new IOException("Overlay is still running.");
            }
            catch (ArgumentException) { }
            // The bytes written are the running staged file's own, checked against the desktop
            // entry of the manifest verified above.
            UpdateFiles.Install(destination, File.ReadAllBytes(current), manifest.Desktop);
            Log("Installed desktop " + manifest.Version);
        }
        catch (Exception ex) { Log("Update not installed: " + ex.Message); }
        return true;
    }

    /// <summary>
    /// Each line starts with a UTC round-trip timestamp; logging errors are swallowed so a log
    /// problem can't break a check or an install.
    /// </summary>
    static void Log(string text) { try { Directory.CreateDirectory(folder); File.AppendAllText(log, DateTime.UtcNow.ToString("O") + " " + text + Environment.NewLine); } catch { } }
}
