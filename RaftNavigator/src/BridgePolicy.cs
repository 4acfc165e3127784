/*
 * Builds the packets sent to peers and updates the local player's inventory state, cleaning any
 * item array through Telemetry.CleanItems before it is stored or sent.
 */
namespace RaftNavigator {
    public static class BridgePolicy {
        public static SharePacket LoadedBridgePacket(string session, string id, long sequence, ItemStack[] items, double health, double hunger, double thirst) {
            // This path always shares, and it alone sets bridge version and vitals, so packets
            // from Packet alone keep the -1 defaults for health, hunger and thirst.
            var p = Packet(session, id, sequence, true, items);
            p.BridgeVersion = BuildInfo.Version; p.Health = health; p.Hunger = hunger; p.Thirst = thirst;
            return p;
        }
        public static SharePacket Packet(string session, string id, long sequence, bool share, ItemStack[] items) {
            // When not sharing, an empty array replaces the items, so no inventory goes out.
            return new SharePacket { Session = session, PlayerId = id, Sequence = sequence, Sharing = share,
                Items = share ? Telemetry.CleanItems(items) : new ItemStack[0] };
        }
        public static void SetLocalInventory(PlayerState p, ItemStack[] items, double now) {
            p.Sharing = true;
            p.InventoryAt = now;
            p.Items = Telemetry.CleanItems(items);
        }
    }
}
