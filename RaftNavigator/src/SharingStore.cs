/*
 * Keeps the latest share packet from each sender for one session and copies it onto a player state
 * when asked. Reset sets the session and clears all entries, and Accept only takes packets whose
 * session matches it, so Reset must run before packets for a session arrive.
 */
using System.Collections.Generic;

namespace RaftNavigator {
public class SharingStore { string session = ""; readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(); class Entry { public SharePacket Packet; public double At; }
 public void Remove(string id) { entries.Remove(id); }
public void Reset(string value) { session = value; entries.Clear(); }
public bool Accept(string sender, SharePacket packet, double now) {
    // Rejects packets from another session or version, or whose claimed player differs from the
    // sender, as well as packets with a non-positive sequence or a non-finite time.
    if (packet == null || packet.Version != 1 || packet.Session != session || packet.PlayerId != sender || string.IsNullOrEmpty(sender) || packet.Sequence <= 0 || !Telemetry.Finite(now)) return false;
    // Sequence numbers must strictly increase for each sender; after sequence 5 is stored, a
    // repeated 5 or an older 4 is dropped.
    if (entries.TryGetValue(sender, out Entry old) && packet.Sequence <= old.Packet.Sequence) return false;
    // The packet is changed in place before it is stored: its items are cleaned, or emptied when
    // it is not sharing.
    packet.Items = packet.Sharing ? Telemetry.CleanItems(packet.Items) : new ItemStack[0];
    packet.Health = ValidStat(packet.Health, packet.Sharing); packet.Hunger = ValidStat(packet.Hunger, packet.Sharing); packet.Thirst = ValidStat(packet.Thirst, packet.Sharing);
    entries[sender] = new Entry { Packet = packet, At = now }; return true;
}
public void Apply(PlayerState player) {
    // Every field is reset to the not-sharing defaults first, so a player with no entry keeps
    // nothing from an earlier call.
    player.Sharing = false; player.InventoryAt = 0; player.Items = new ItemStack[0]; player.Health = player.Hunger = player.Thirst = -1; player.UsedSlots = player.TotalSlots = -1; player.BridgeVersion = "";
    if (!entries.TryGetValue(player.Id, out Entry e)) return;
    player.Sharing = e.Packet.Sharing; player.InventoryAt = e.At; player.Items = e.Packet.Items; player.Health = e.Packet.Health; player.Hunger = e.Packet.Hunger; player.Thirst = e.Packet.Thirst; player.BridgeVersion=e.Packet.BridgeVersion;
    var capacity = InventoryCapacity.From(e.Packet.UsedSlots, e.Packet.TotalSlots);
    // The slot counts stay -1 unless the capacity helper reports a fraction of zero or more.
    if (capacity.Fraction >= 0) { player.UsedSlots = capacity.Used; player.TotalSlots = capacity.Total; }
}
/// <summary>
/// Stats are fractions from 0 to 1; anything outside that range, and any stat sent while not
/// sharing, becomes -1.
/// </summary>
static double ValidStat(double value, bool sharing) { return sharing && Telemetry.Finite(value) && value >= 0 && value <= 1 ? value : -1; }
}}
