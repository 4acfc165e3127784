/*
 * Covers the shared library: snapshot writing and validation, item categories, slot counts, item
 * cleaning and inventory totals. It also covers crew packet handling, map projection, label
 * placement, the day cycle, and the update chain of signed manifests, version and hash checks,
 * installs, scheduling and size-limited downloads. World supplies the common snapshot and fresh
 * temporary folders. The key pair is made in memory for each run.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaftNavigator.Tests;

/// <summary>
/// Shared data for the tests: the bridge's snapshot built the way the game stand-in builds it.
/// </summary>
static class World
{
    /// <summary>
    /// Unix time in seconds with a millisecond fraction, the same form the snapshot timestamps use.
    /// </summary>
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    public static ItemStack Item(string id, int amount, string category = "") => new() { Id = id, Name = id, Amount = amount, Category = category };

    public static Snapshot Snapshot(double now)
    {
        var me = new PlayerState { Id = "me", Name = "Me", X = 10, Z = 20, Heading = 90, Health = .8, Hunger = .5, Thirst = .2 };
        // Only usable slots count: slots 0 and 2 are usable and occupied, slot 1 is usable and
        // empty, and slot 3 is not usable, giving used 2 of total 3.
        var slots = InventoryCapacity.Count([true, true, true, false], [true, false, true, true]);
        // A plank with recipe "Resources" resolves to "Materials", which the first test checks
        // after reading back.
        BridgePolicy.SetLocalInventory(me, [Item("plank", 5, ItemCategories.FromGame("plank", "Resources", false, false))], now);
        me.UsedSlots = slots.Used; me.TotalSlots = slots.Total;
        return new Snapshot
        {
            Session = "s1", LocalId = "me", Timestamp = now, BridgeVersion = "1.4.1", StorageAvailable = true, StorageTotal = 1,
            DayCycle = DayCycle.FromClock(12, 24, 6, 18),
            Players = [me, new PlayerState { Id = "mate", Name = "Mate", X = 40, Z = 20, Sharing = true, InventoryAt = now, Items = [Item("plank", 3), Item("hook", 1)] }],
            Markers = new[] { LiveMarkers.Shark("1", 0, 0, true, false), LiveMarkers.Shark("2", 0, 0, true, true) }.Where(m => m != null).ToArray(),
            RaftTiles = [new RaftTile { Points = [new MapPosition { X = 0, Z = 0 }, new MapPosition { X = 1, Z = 0 }, new MapPosition { X = 1, Z = 1 }] }],
            Storages = [new StorageState { Id = "c1", Name = "Chest", Available = StorageInventory.CanRead(true, false, false), InventoryAt = now, Items = [Item("nail", 7)] }],
        };
    }

    public static string Folder()
    {
        // A new GUID-named folder under the temp path on each call; these tests never delete it.
        string folder = Path.Combine(Path.GetTempPath(), "raftnav-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public class BridgeStateTests
{
    [Fact] // C1: the bridge builds its snapshot through the library and writes it atomically.
    public void BridgeSnapshotIsWrittenAtomicallyAndReadsBackValid()
    {
        string path = Path.Combine(World.Folder(), "state.json");
        // Writing once first makes the second write replace an existing file, after which no .tmp
        // file may remain.
        Assert.True(AtomicFile.Write(path, "old"));
        Assert.True(AtomicFile.Write(path, Wire.Encode(World.Snapshot(World.Now))));
        Snapshot read = Wire.Decode<Snapshot>(File.ReadAllText(path));
        Assert.True(Telemetry.IsValid(read));
        Assert.Equal(["shark:1"], read.Markers.Select(m => m.Id));
        Assert.Equal((2, 3), (read.Players[0].UsedSlots, read.Players[0].TotalSlots));
        Assert.Equal("Materials", read.Players[0].Items[0].Category);
        Assert.True(read.Storages[0].Available);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void IsValidRejectsEachBadField()
    {
        Snapshot Broken(Action<Snapshot> change) { var s = World.Snapshot(World.Now); change(s); return s; }
        Assert.True(Telemetry.IsValid(World.Snapshot(World.Now)));
        Assert.False(Telemetry.IsValid(Broken(s => s.Players[1].Id = "me")));
        Assert.False(Telemetry.IsValid(Broken(s => s.Players[1].Id = "")));
        Assert.False(Telemetry.IsValid(Broken(s => s.LocalId = "ghost")));
        Assert.False(Telemetry.IsValid(Broken(s => s.RaftTiles[0].Points = s.RaftTiles[0].Points.Take(2).ToArray())));
        // The two existing players plus 63 more make 65 players, which fails validation.
        Assert.False(Telemetry.IsValid(Broken(s => s.Players = s.Players.Concat(Enumerable.Range(0, 63).Select(i => new PlayerState { Id = "p" + i })).ToArray())));
        // Repeating the same storage id makes the snapshot invalid.
        Assert.False(Telemetry.IsValid(Broken(s => s.Storages = [s.Storages[0], s.Storages[0]])));
    }

    [Fact]
    public void CategoriesResolveByExactMaterialNamesOldNamesAndFirstList()
    {
        Assert.Equal("Materials", ItemCategories.Resolve("MetalOre", ""));
        // Exact id matches ignore case, and a null recipe is accepted.
        Assert.Equal("Materials", ItemCategories.Resolve("metalingot", null!));
        Assert.Equal("Tools", ItemCategories.Resolve("metalaxe", ""));
        Assert.Equal("Materials", ItemCategories.Resolve("x", "Resources"));
        Assert.Equal("Food & water", ItemCategories.Resolve("x", "FoodWater"));
        Assert.Equal("Weapons", ItemCategories.Resolve("x", "Weapons"));
        Assert.Equal("Food & water", ItemCategories.Resolve("raw_spear", ""));
        Assert.Equal("Other", ItemCategories.Resolve("mystery", ""));
        // A consumable flag outranks the Tools recipe. A buildable item keeps a category its id
        // gives, and falls back to "Building" only when the id is unknown.
        Assert.Equal("Food & water", ItemCategories.FromGame("hammer", "Tools", true, false));
        Assert.Equal("Building", ItemCategories.FromGame("mystery", "", false, true));
        Assert.Equal("Tools", ItemCategories.FromGame("hammer", "", false, true));
    }

    [Fact]
    public void CapacityCountsUsableSlotsAndRejectsMismatchedArrays()
    {
        // Usable [t,f,t] and occupied [t,t,f] count slot 0 as used and slots 0 and 2 as total, so
        // the fraction is 1/2 = .5.
        var capacity = InventoryCapacity.Count([true, false, true], [true, true, false]);
        Assert.Equal((1, 2, .5), (capacity.Used, capacity.Total, capacity.Fraction));
        // Arrays of different length, or a null array, give -1 for unknown.
        Assert.Equal(-1, InventoryCapacity.Count([true], [true, false]).Fraction);
        Assert.Equal(-1, InventoryCapacity.Count(null!, [true]).Total);
    }

    [Fact]
    public void CleanItemsDropsBadAmountsMergesAndCaps()
    {
        var items = Telemetry.CleanItems([World.Item("a", 0), World.Item("b", 100001), World.Item("c", 100000), .. Enumerable.Repeat(World.Item("c", 100000), 10), new ItemStack { Id = "d", Name = "x\u0007y", Amount = 1 }]);
        Assert.Equal(["c", "d"], items.Select(i => i.Id).OrderBy(i => i));
        Assert.Equal(1000000, items.Single(i => i.Id == "c").Amount);
        Assert.Equal("xy", items.Single(i => i.Id == "d").Name);
    }
}

public class InventoryRuleTests
{
    [Fact]
    public void CombineCountsOnlyFreshSharers()
    {
        double now = World.Now;
        PlayerState Sharer(string id, double at, int amount) => new() { Id = id, Sharing = true, InventoryAt = at, Items = [World.Item("wood", amount)] };
        // a and d are fresh sharers, b is 11 s old and c does not share, so coverage is 2 of 4 and
        // wood is 100000 + 5. The null entry is not counted as a player.
        var result = Telemetry.Combine([Sharer("a", now, 100000), Sharer("b", now - 11, 5), Sharer("d", now, 5), new PlayerState { Id = "c", InventoryAt = now, Items = [World.Item("wood", 9)] }, null!], now);
        Assert.Equal((2, 4, 100005), (result.CoveredPlayers, result.TotalPlayers, result.Items.Single().Amount));
        Assert.Equal("Update overdue", Telemetry.InventoryStatus(Sharer("b", now - 11, 5), now));
        Assert.Equal("Not sharing", Telemetry.InventoryStatus(new PlayerState(), now));
    }

    [Fact]
    public void StorageCombineNeedsFreshSnapshotNewestDuplicateAndFullCoverage()
    {
        double now = World.Now;
        var snapshot = World.Snapshot(now);
        Assert.True(StorageInventory.Combine(snapshot, InventorySource.Both, now).Complete);
        // The same snapshot, judged four seconds later, is no longer complete.
        Assert.False(StorageInventory.Combine(snapshot, InventorySource.Both, now + 4).Complete);
        // Two entries for c1: the newer one (7 nails) wins and counts as a single storage.
        snapshot.Storages = [new StorageState { Id = "c1", Available = true, InventoryAt = now - 2, Items = [World.Item("nail", 1)] }, new StorageState { Id = "c1", Available = true, InventoryAt = now, Items = [World.Item("nail", 7)] }];
        var storage = StorageInventory.Combine(snapshot, InventorySource.Storage, now);
        Assert.Equal((1, 1, 7), (storage.CoveredStorages, storage.TotalStorages, storage.Items.Single().Amount));
        // Declaring two storages when only one distinct id exists leaves the total incomplete.
        snapshot.StorageTotal = 2;
        Assert.False(StorageInventory.Combine(snapshot, InventorySource.Storage, now).Complete);
        // A 20 s old crew inventory is no longer fresh, so only the local player counts.
        snapshot.Players[1].InventoryAt = now - 20;
        var players = StorageInventory.Combine(snapshot, InventorySource.Players, now);
        Assert.Equal((1, 2, false), (players.CoveredPlayers, players.TotalPlayers, players.Complete));
    }
}

public class SharingTests
{
    [Fact] // C2: a crewmate's bridge packet travels encoded and lands on that player.
    public void PacketFromCrewmateIsAcceptedAndApplied()
    {
        double now = World.Now;
        var store = new SharingStore();
        store.Reset("s1");
        var packet = BridgePolicy.LoadedBridgePacket("s1", "mate", 1, [World.Item("rope", 4)], .5, .6, .7);
        packet.UsedSlots = 3; packet.TotalSlots = 10;
        Assert.True(ShareProtocol.ShouldSend(true, false, true));
        // The packet goes through Wire.Encode and ShareProtocol.Read, as it does between machines.
        Assert.True(store.Accept("mate", ShareProtocol.Read(Wire.Encode(packet)), now));
        var mate = new PlayerState { Id = "mate" };
        store.Apply(mate);
        Assert.Equal((true, now, 4, .5, 3, "1.4.1"), (mate.Sharing, mate.InventoryAt, mate.Items.Single().Amount, mate.Health, mate.UsedSlots, mate.BridgeVersion));
        // After Remove, Apply clears the player back to not sharing, health -1 and no items.
        store.Remove("mate");
        store.Apply(mate);
        Assert.Equal((false, -1.0, 0), (mate.Sharing, mate.Health, mate.Items.Length));
    }

    [Fact]
    public void AcceptRefusesForeignStaleAndMismatchedPackets()
    {
        double now = World.Now;
        var store = new SharingStore();
        store.Reset("s1");
        // Refused cases: a foreign session, a sender that differs from the packet's player, and a
        // sequence not above the last accepted one (5 again, then 4).
        Assert.False(store.Accept("a", BridgePolicy.Packet("other", "a", 1, true, []), now));
        Assert.False(store.Accept("b", BridgePolicy.Packet("s1", "a", 1, true, []), now));
        Assert.True(store.Accept("a", BridgePolicy.Packet("s1", "a", 5, true, []), now));
        Assert.False(store.Accept("a", BridgePolicy.Packet("s1", "a", 5, true, []), now));
        Assert.False(store.Accept("a", BridgePolicy.Packet("s1", "a", 4, true, []), now));
        // A packet with sharing off is accepted, but its items and vitals are not applied.
        var quiet = BridgePolicy.Packet("s1", "a", 6, false, []);
        quiet.Items = [World.Item("rope", 1)]; quiet.Health = .5;
        Assert.True(store.Accept("a", quiet, now));
        // Vitals outside 0..1, or NaN, are stored as -1 for unknown.
        var odd = BridgePolicy.LoadedBridgePacket("s1", "b", 1, [], 1.5, -0.1, double.NaN);
        Assert.True(store.Accept("b", odd, now));
        var a = new PlayerState { Id = "a" }; var b = new PlayerState { Id = "b" };
        store.Apply(a); store.Apply(b);
        Assert.Equal((0, -1.0), (a.Items.Length, a.Health));
        Assert.Equal((-1.0, -1.0, -1.0), (b.Health, b.Hunger, b.Thirst));
        // Resetting to another session drops every stored packet.
        store.Reset("s2");
        store.Apply(b);
        Assert.False(b.Sharing);
    }

    [Fact]
    public void ReadRefusesEmptyOversizedAndOtherVersions()
    {
        Assert.Throws<InvalidOperationException>(() => ShareProtocol.Read(""));
        // Text of 65537 characters is refused before parsing.
        Assert.Throws<InvalidOperationException>(() => ShareProtocol.Read(new string(' ', 65537)));
        Assert.Throws<InvalidOperationException>(() => ShareProtocol.Read("{\"Version\":2}"));
    }
}

public class MapRuleTests
{
    [Fact]
    public void ProjectPullsFarPointsOntoTheRimAndRefusesBadRange()
    {
        // With range 100 mapped onto radius 50, offsets scale by a half: (10, 20) gives X 5 and Y
        // -10, with Y growing downward.
        MapPoint near = Navigation.Project(10, 20, 0, 0, 100, 50);
        Assert.Equal((5.0, -10.0, false), (near.X, near.Y, near.Clamped));
        // A point at 200 is pulled onto the rim at X 50 but keeps its true distance and is flagged
        // as clamped.
        MapPoint far = Navigation.Project(200, 0, 0, 0, 100, 50);
        Assert.Equal((50.0, 200.0, true), (far.X, far.Distance, far.Clamped));
        Assert.Throws<ArgumentOutOfRangeException>(() => Navigation.Project(0, 0, 0, 0, 0, 50));
        // Negative headings wrap: -30 is 330 (NW) and -370 is 350 (N).
        Assert.Equal("NW", Navigation.Compass(-30));
        Assert.Equal("N", Navigation.Compass(-370));
    }

    [Fact]
    public void LabelsMoveOffEachOtherAndOversizedOnesHide()
    {
        var labels = new MapLabels(0, 0, 200, 200);
        MapLabel first = labels.Place(10, 50, 100, 17), second = labels.Place(10, 50, 100, 17);
        Assert.True(first.Visible && second.Visible);
        Assert.False(first.Overlaps(second));
        // The duplicate label moves below the first, from 50 to 71, clear of its 17 px height.
        Assert.Equal(71, second.Y);
        // A label wider than the 200 px area cannot fit and is hidden.
        Assert.False(labels.Place(0, 0, 300, 17).Visible);
    }

    [Fact]
    public void DayCycleCountsAcrossMidnightAndRefusesBadClocks()
    {
        DayCycle night = DayCycle.FromClock(22, 24, 6, 18);
        // A 24-minute cycle makes a game hour one real minute; from 22:00 to the 6:00 sunrise is 8
        // hours, or 480 s.
        Assert.Equal((true, false, 480.0), (night.Available, night.IsDay, night.SecondsToChange));
        // An hour of 24 and a sunrise after sunset are both refused, and a zero-length cycle gives
        // -1 seconds.
        Assert.False(DayCycle.FromClock(24, 24, 6, 18).Available);
        Assert.False(DayCycle.FromClock(12, 24, 18, 6).Available);
        Assert.Equal(-1, DayCycle.FromClock(12, 0, 6, 18).SecondsToChange);
        Assert.Equal(180, DayCycle.SunAngle(6));
    }
}

public class UpdateSecurityTests
{
    static readonly RSA Key = RSA.Create();

    internal static ReleaseAsset Asset(byte[] data, string url = "https://raft.example/releases/a.exe")
    {
        using var sha = SHA256.Create();
        // Hex digits without dashes from BitConverter, with Bytes set to the data length.
        return new ReleaseAsset { Url = url, Bytes = data.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "") };
    }

    static string Envelope(ReleaseManifest manifest, Func<byte[], byte[]>? tamper = null)
    {
        byte[] payload = Encoding.UTF8.GetBytes(Wire.Encode(manifest));
        byte[] signature = Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The signature always covers the untouched payload, so a tamper step alters only what is
        // sent.
        return Wire.Encode(new SignedRelease { Payload = Convert.ToBase64String(tamper?.Invoke(payload) ?? payload), Signature = Convert.ToBase64String(signature) });
    }

    static ReleaseManifest Manifest(ReleaseAsset? desktop = null) => new() { Version = "1.5.0", Desktop = desktop ?? Asset([1, 2, 3]), Bridge = Asset([4]) };

    [Fact] // C4: only a manifest signed by the key, with assets on the release host, is used.
    public void SignedManifestIsAcceptedAndTamperingRefused()
    {
        Assert.Equal("1.5.0", UpdateSecurity.Verify(Envelope(Manifest()), Key).Version);
        // Appending one byte to the signed payload must break verification.
        Assert.Throws<InvalidOperationException>(() => UpdateSecurity.Verify(Envelope(Manifest(), p => [.. p, 32]), Key));
        using var other = RSA.Create();
        Assert.Throws<InvalidOperationException>(() => UpdateSecurity.Verify(Envelope(Manifest()), other));
        // An asset on another host is refused even though the signature is valid.
        Assert.Throws<InvalidOperationException>(() => UpdateSecurity.Verify(Envelope(Manifest(Asset([1], "https://evil.example/releases/a.exe"))), Key));
        // A hash that is not hex is refused, and so is a non-numeric version.
        Assert.Throws<InvalidOperationException>(() => UpdateSecurity.Verify(Envelope(Manifest(new ReleaseAsset { Url = "https://raft.example/releases/a.exe", Bytes = 1, Sha256 = "zz" })), Key));
        Assert.Throws<InvalidOperationException>(() => UpdateSecurity.Verify(Envelope(new ReleaseManifest { Version = "next", Desktop = Asset([1]), Bridge = Asset([1]) }), Key));
    }

    [Fact]
    public void VersionsAndHashesCompareStrictly()
    {
        Assert.True(UpdateSecurity.IsNewer("1.4.2", "1.4.1"));
        Assert.False(UpdateSecurity.IsNewer("1.4.1", "1.4.1"));
        // A non-numeric or empty version never counts as newer.
        Assert.False(UpdateSecurity.IsNewer("1.x", "1.0"));
        Assert.False(UpdateSecurity.IsNewer("2.0", ""));
        var asset = Asset([1, 2, 3]);
        // Lowercase hex still matches, so the hash comparison ignores case.
        asset.Sha256 = asset.Sha256.ToLowerInvariant();
        Assert.True(UpdateSecurity.Matches([1, 2, 3], asset));
        Assert.False(UpdateSecurity.Matches([1, 2, 4], asset));
        Assert.False(UpdateSecurity.Matches([1, 2], asset));
    }

    [Fact]
    public void InstallRefusesMismatchAndKeepsThePreviousFile()
    {
        string target = Path.Combine(World.Folder(), "RaftNavigator.exe");
        File.WriteAllText(target, "old");
        Assert.Throws<InvalidOperationException>(() => UpdateFiles.Install(target, [9], Asset([1])));
        Assert.Equal("old", File.ReadAllText(target));
        UpdateFiles.Install(target, [1, 2], Asset([1, 2]));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(target));
        // The replaced file is kept as .previous, and only these two files remain in the folder.
        Assert.Equal("old", File.ReadAllText(target + ".previous"));
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(target)!).Length);
    }

    [Fact]
    public void ScheduleAllowsOneCheckAtATimeEveryFifteenMinutes()
    {
        var schedule = new UpdateSchedule();
        Assert.True(schedule.TryBegin(10));
        // While one check is running, a second is refused at any time.
        Assert.False(schedule.TryBegin(2000));
        schedule.Complete();
        // After Complete, the next start needs 900 s from the last start at 10, so 909 is refused
        // and 910 allowed.
        Assert.False(schedule.TryBegin(909));
        Assert.True(schedule.TryBegin(910));
    }

    [Fact]
    public void DownloadRefusesOversizedAndNonOkResponses()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 obtains a free port, which is released again for HttpListener to use.
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(() =>
        {
            // The server answers exactly four requests, one per download below, so following the
            // redirect would need a fifth.
            for (int i = 0; i < 4; i++)
            {
                var context = server.GetContext();
                string path = context.Request.Url.AbsolutePath;
                if (path == "/moved") { context.Response.StatusCode = 302; context.Response.RedirectLocation = "/ok"; }
                // /ok and /moved send 10 bytes, and the others send 100, above the 50-byte limit.
                byte[] body = new byte[path is "/ok" or "/moved" ? 10 : 100];
                // A chunked reply has no Content-Length, so the limit must be enforced while
                // reading.
                if (path == "/stream") context.Response.SendChunked = true;
                else context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        string url = $"http://127.0.0.1:{port}";
        Assert.Equal(10, UpdateTransport.Download(url + "/ok", 50).Length);
        Assert.Throws<IOException>(() => UpdateTransport.Download(url + "/big", 50));
        Assert.Throws<IOException>(() => UpdateTransport.Download(url + "/stream", 50));
        // A 302 counts as not OK and is refused rather than followed.
        Assert.Throws<IOException>(() => UpdateTransport.Download(url + "/moved", 50));
    }
}
