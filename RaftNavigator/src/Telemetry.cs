/*
 * Validates incoming snapshots and shared inventory data, and merges the inventories of players.
 * Combine and InventoryStatus both go through VisibleItems and IsFresh with a ten-second window,
 * so a player's items count only while that player is sharing and was updated recently. CleanItems
 * bounds and merges raw stacks before anything is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace RaftNavigator { public static class Telemetry {
    public static CombinedInventory Combine(PlayerState[] players, double now) {
        // A null array and null players are dropped, and TotalPlayers counts the remaining players
        // whether they share or not.
        var sharing = (players ?? new PlayerState[0]).Where(p => p != null).ToArray();
        var fresh = sharing.Where(p=>p.Sharing && IsFresh(p.InventoryAt, now, 10)).ToArray();
        // Stacks with the same Id from different players are summed as long and capped at
        // int.MaxValue. The category comes from the first non-empty one, passed through
        // ItemCategories.Resolve.
        var items = fresh.SelectMany(p=>VisibleItems(p, now))
            .GroupBy(i=>i.Id).Select(g=>new ItemStack{ Id=g.Key, Category=ItemCategories.Resolve(g.Key, g.Select(i=>i.Category).FirstOrDefault(c=>!string.IsNullOrEmpty(c))), Name=g.First().Name, Amount=(int)Math.Min(int.MaxValue, g.Sum(i=>(long)i.Amount))}).OrderBy(i=>i.Name).ToArray();
        return new CombinedInventory { Items=items, CoveredPlayers=fresh.Length, TotalPlayers=sharing.Length };
    }
    public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    public static bool IsValid(Snapshot s) {
        // Size limits are at most 64 players, 512 markers, 128 storages and, further down, 1024
        // raft tiles.
        if (s == null || s.Version != 1 || string.IsNullOrEmpty(s.Session) || !Finite(s.Timestamp) || s.Players == null || s.Players.Length>64 || s.Markers == null || s.Markers.Length>512) return false;
        var identities = new HashSet<string>();
        // Player ids must be non-empty and unique, and every coordinate and heading must be
        // finite.
        foreach (var p in s.Players) { if (p == null || string.IsNullOrEmpty(p.Id) || !identities.Add(p.Id) || !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z) || !Finite(p.Heading)) return false; }
        if (s.Storages == null || s.Storages.Length>128 || s.StorageTotal<0) return false;
        var storageIdentities = new HashSet<string>();
        foreach (var container in s.Storages) { if (container==null||string.IsNullOrEmpty(container.Id)||!storageIdentities.Add(container.Id)||!Finite(container.InventoryAt)||container.Items==null||container.Items.Length>256) return false; }
        // The local id must belong to one of the players, and each raft tile needs 3 to 8 points,
        // all with finite coordinates.
        if (identities.Contains(s.LocalId) && s.Markers.All(m=>m!=null&&Finite(m.X)&&Finite(m.Z)) && s.RaftTiles!=null && s.RaftTiles.Length<=1024 && s.RaftTiles.All(t=>t!=null&&t.Points!=null&&t.Points.Length>=3&&t.Points.Length<=8&&t.Points.All(p=>p!=null&&Finite(p.X)&&Finite(p.Z)))) return true;
        return false;
    }
    /// <summary>
    /// A timestamp may be up to one second ahead of now. With now 100 and seconds 10, timestamps
    /// from 90 through 101 pass.
    /// </summary>
    public static bool IsFresh(double timestamp, double now, double seconds) { return Finite(timestamp) && Finite(now) && timestamp>0 && now >= timestamp - 1 && now-timestamp<=seconds; }
    public static ItemStack[] CleanItems(ItemStack[] items) {
        // Only the first 256 stacks are taken, and this happens before filtering. A valid stack
        // has an Id of at most 128 characters and an amount from 1 to 100000. Merged totals are
        // capped at 1000000, so stacks of 60000 and 70000 with one Id become a single stack of
        // 130000.
        return (items ?? new ItemStack[0]).Take(256).Where(i=>i!=null&&!string.IsNullOrEmpty(i.Id)&&i.Id.Length<=128&&i.Amount>0&&i.Amount<=100000).GroupBy(i=>i.Id).Select(g=>new ItemStack{ Id=g.Key, Category=ItemCategories.Resolve(g.Key, g.Select(i=>i.Category).FirstOrDefault(c=>!string.IsNullOrEmpty(c))), Name=CleanName(g.First().Name), Amount=(int)Math.Min(1000000L,g.Sum(i=>(long)i.Amount))}).OrderBy(i=>i.Name).ToArray();
    }
    /// <summary>
    /// A null name becomes "Unknown"; control characters are removed first, and the rest is cut to
    /// 80 characters.
    /// </summary>
    public static string CleanName(string value) { return new string((value??"Unknown").Where(c=>!char.IsControl(c)).Take(80).ToArray()); }
    public static ItemStack[] VisibleItems(PlayerState p, double now) { return p != null && p.Sharing && IsFresh(p.InventoryAt, now, 10) ? CleanItems(p.Items) : new ItemStack[0]; }
    public static string InventoryStatus(PlayerState p, double now) {
        // The checks run in order, so not sharing is reported before overdue, and overdue before
        // empty.
        if (p==null || !p.Sharing) return "Not sharing";
        if (!IsFresh(p.InventoryAt, now, 10)) return "Update overdue";
        return VisibleItems(p,now).Length==0?"Empty inventory":"Shared live";
    }
}}
