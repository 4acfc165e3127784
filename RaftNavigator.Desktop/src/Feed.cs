/*
 * Reads the bridge state file into a Snapshot and turns each outcome into a Status string for the
 * user. Current is set only when the data is version 1, fresh within 3 of `now`, and passes
 * Telemetry validation. Each call clears Current and BridgeVersion first, so a failed read never
 * leaves old data visible.
 */
using System.Text.Json;

namespace RaftNavigator.Desktop;

public class Feed
{
    /// <summary>
    /// Preferences uses these options too; fields are included in (de)serialization, and nesting
    /// deeper than 16 fails as a JsonException.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true, MaxDepth = 16 };
    public Snapshot? Current { get; private set; }
    public string BridgeVersion { get; private set; } = "";

    /// <summary>
    /// The share flags let the bridge keep rewriting, replacing or deleting the file while it is
    /// open here.
    /// </summary>
    public static FileStream OpenStateFile(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    public string Status { get; private set; } = "Waiting for game bridge";

    public void Read(string path, double now)
    {
        Current = null;
        BridgeVersion = "";
        if (!File.Exists(path))
        {
            Status = "Waiting for game bridge";
            return;
        }
        try
        {
            // Files over 1 MiB (1048576 bytes) are rejected before any parsing.
            if (new FileInfo(path).Length > 1048576) { Status = "Invalid bridge data"; return; }
            using FileStream file = OpenStateFile(path);
            Snapshot? snapshot = JsonSerializer.Deserialize<Snapshot>(file, Json);
            if (snapshot == null || snapshot.Version != 1)
            {
                Status = "Invalid bridge data";
                return;
            }
            if (!Telemetry.IsFresh(snapshot.Timestamp, now, 3))
            {
                Status = "Bridge disconnected / data stale";
                return;
            }
            BridgeVersion = Telemetry.CleanName(snapshot.BridgeVersion ?? "");
            // No local id plus an empty players array means the bridge is only reporting its
            // state, so its cleaned status text is shown and Current stays null; a null players
            // array doesn't match here and goes on to IsValid.
            if (string.IsNullOrEmpty(snapshot.LocalId) && snapshot.Players?.Length == 0)
            {
                Status = Telemetry.CleanName(snapshot.Status);
                return;
            }
            if (!Telemetry.IsValid(snapshot))
            {
                Status = "Invalid bridge data";
                return;
            }
            Current = snapshot;
            Status = "Live";
        }
        catch (IOException) { Status = "Waiting for bridge update"; }
        catch (UnauthorizedAccessException) { Status = "Bridge file is not readable"; }
        catch (JsonException) { Status = "Invalid bridge data"; }
    }
}
