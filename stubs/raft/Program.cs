// Stand-in for the game Raft with the navigator's bridge mod loaded: it is not the game. Built as
// Raft.exe so that its process is named Raft, it reads a world file every second and writes the
// bridge's state file (Documents/RaftNavigatorData/state.json) through the shared library, the way
// the bridge does. It is the library's example.
using RaftNavigator;

class World { public string Session = "", LocalId = ""; public WorldPlayer[] Players = []; public WorldShark[] Sharks = []; public MapMarker[] Markers = []; public RaftTile[] RaftTiles = []; public WorldStorage[] Storages = []; public WorldClock Clock = new(); }
class WorldPlayer { public string Id = "", Name = "", Held = ""; public double X, Y, Z, Heading, Health, Hunger, Thirst; public bool Down, Shares, Bridge; public bool[] Usable = [], Occupied = []; public WorldItem[] Items = []; }
class WorldItem { public string Id = "", Name = "", Recipe = ""; public int Amount; public bool Consumable, Buildable; }
class WorldShark { public string Id = ""; public double X, Z; public bool Active, Dead; }
class WorldStorage { public string Id = "", Name = ""; public bool HasInventory, Open, OpenedLocally; public WorldItem[] Items = []; }
class WorldClock { public double Hour, CycleMinutes, Sunrise, Sunset; }

static class Program
{
    static readonly SharingStore sharing = new();
    static readonly Dictionary<string, long> sequences = [];
    static string session = "";

    static void Main(string[] args)
    {
        string world = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "world.json");
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RaftNavigatorData");
        Directory.CreateDirectory(folder);
        Console.WriteLine("Raft stand-in: " + world + " -> " + Path.Combine(folder, "state.json"));
        while (true)
        {
            try { AtomicFile.Write(Path.Combine(folder, "state.json"), Wire.Encode(Snapshot(Wire.Decode<World>(File.ReadAllText(world))))); }
            catch (Exception failure) { Console.WriteLine("Cannot read world " + world + ": " + failure.Message); }
            Thread.Sleep(1000);
        }
    }

    static Snapshot Snapshot(World world)
    {
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        Snapshot snapshot = new() { BridgeVersion = BuildInfo.Version, Timestamp = now };
        if (world.Session != session) { session = world.Session; sharing.Reset(session); sequences.Clear(); }
        if (string.IsNullOrEmpty(world.Session)) return snapshot;
        List<PlayerState> players = [];
        foreach (WorldPlayer w in world.Players)
        {
            PlayerState player = new() { Id = w.Id, Name = w.Name, X = w.X, Y = w.Y, Z = w.Z, Heading = w.Heading, IsDown = w.Down, HeldItem = w.Held };
            ItemStack[] items = Items(w.Items);
            InventoryCapacity slots = InventoryCapacity.Count(w.Usable, w.Occupied);
            if (w.Id == world.LocalId)
            {
                BridgePolicy.SetLocalInventory(player, items, now);
                player.Health = w.Health; player.Hunger = w.Hunger; player.Thirst = w.Thirst;
                player.UsedSlots = slots.Used; player.TotalSlots = slots.Total; player.BridgeVersion = BuildInfo.Version;
            }
            // A crewmate's bridge sends its packet to this player, a bridge peer in the same session.
            else if (w.Bridge && ShareProtocol.ShouldSend(true, false, true))
            {
                long sequence = sequences[w.Id] = sequences.TryGetValue(w.Id, out long last) ? last + 1 : 1;
                SharePacket packet = w.Shares ? BridgePolicy.LoadedBridgePacket(session, w.Id, sequence, items, w.Health, w.Hunger, w.Thirst) : BridgePolicy.Packet(session, w.Id, sequence, false, items);
                packet.UsedSlots = slots.Used; packet.TotalSlots = slots.Total;
                sharing.Accept(w.Id, ShareProtocol.Read(Wire.Encode(packet)), now);
            }
            players.Add(player);
        }
        foreach (string gone in sequences.Keys.Where(id => !players.Any(p => p.Id == id)).ToArray()) { sharing.Remove(gone); sequences.Remove(gone); }
        foreach (PlayerState player in players.Where(p => p.Id != world.LocalId)) sharing.Apply(player);
        snapshot.Session = session; snapshot.LocalId = world.LocalId;
        snapshot.Players = players.ToArray();
        snapshot.Markers = world.Markers.Concat(world.Sharks.Select(s => LiveMarkers.Shark(s.Id, s.X, s.Z, s.Active, s.Dead)).Where(m => m != null)).ToArray();
        snapshot.RaftTiles = world.RaftTiles;
        snapshot.DayCycle = DayCycle.FromClock(world.Clock.Hour, world.Clock.CycleMinutes, world.Clock.Sunrise, world.Clock.Sunset);
        snapshot.StorageAvailable = true; snapshot.StorageTotal = world.Storages.Length;
        snapshot.Storages = world.Storages.Select(s =>
        {
            bool readable = StorageInventory.CanRead(s.HasInventory, s.Open, s.OpenedLocally);
            return new StorageState { Id = s.Id, Name = s.Name, Available = readable, InUse = !readable, InventoryAt = readable ? now : 0, Items = readable ? Items(s.Items) : [] };
        }).ToArray();
        return snapshot;
    }

    static ItemStack[] Items(WorldItem[] items) =>
        items.Select(i => new ItemStack { Id = i.Id, Name = i.Name, Amount = i.Amount, Category = ItemCategories.FromGame(i.Id, i.Recipe, i.Consumable, i.Buildable) }).ToArray();
}
