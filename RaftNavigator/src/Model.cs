/*
 * Serializable data shapes shared by snapshot, protocol and inventory code. Values of -1 mark
 * numbers that are not known. Arrays start empty rather than null.
 */
using System;

namespace RaftNavigator {
    /// <summary>
    /// Version, session, status, players, markers, raft tiles and storages for one moment;
    /// Timestamp is checked for freshness before inventory is combined.
    /// </summary>
    [Serializable] public class Snapshot { public int Version=1; public string Session="", LocalId=""; public string Status="Waiting for world"; public string BridgeVersion=""; public double Timestamp; public DayCycle DayCycle=new DayCycle(); public string NetworkStatus=""; public bool RaftTilesTruncated; public bool StorageAvailable; public int StorageTotal; public PlayerState[] Players=new PlayerState[0]; public MapMarker[] Markers=new MapMarker[0]; public RaftTile[] RaftTiles=new RaftTile[0]; public StorageState[] Storages=new StorageState[0]; }
    [Serializable] public class PlayerState {
        public string Id="", Name="", HeldItem="", BridgeVersion="";
        /// <summary>
        /// Health, hunger and thirst stay -1 until a bridge packet supplies them.
        /// </summary>
        public double X,Y,Z,Heading,Health=-1,Hunger=-1,Thirst=-1; public bool IsDown;
        /// <summary>
        /// InventoryAt is the time used for freshness checks; slot counts are -1 when not known.
        /// </summary>
        public bool Sharing; public double InventoryAt; public int UsedSlots=-1,TotalSlots=-1; public ItemStack[] Items=new ItemStack[0];
    }
    [Serializable] public class MapMarker { public string Id="", Name="", Kind="island"; public double X,Z; }
    [Serializable] public class ItemStack { public string Id="",Name="",Category=""; public int Amount; }
    /// <summary>
    /// Read rejects any Version other than 1; Items is empty when Sharing is false.
    /// </summary>
    [Serializable] public class SharePacket { public int Version=1; public string Session="", PlayerId="", BridgeVersion=""; public long Sequence; public bool Sharing; public int UsedSlots=-1,TotalSlots=-1; public double Health=-1,Hunger=-1,Thirst=-1; public ItemStack[] Items=new ItemStack[0]; }
    [Serializable] public class BridgeSettings { public bool ShareInventory; }
    /// <summary>
    /// Covered versus total counts show how many players actually gave inventory data.
    /// </summary>
    public class CombinedInventory { public ItemStack[] Items=new ItemStack[0]; public int CoveredPlayers,TotalPlayers; }
    [Serializable] public class MapPosition { public double X, Z; }
    /// <summary>
    /// Storage items are only counted when Available and InventoryAt is fresh.
    /// </summary>
    [Serializable] public class StorageState { public string Id="", Name=""; public bool Available, InUse; public double InventoryAt; public ItemStack[] Items=new ItemStack[0]; }
    /// <summary>
    /// Complete is true only when every included player and storage is covered.
    /// </summary>
    public class InventoryTotals : CombinedInventory { public int CoveredStorages, TotalStorages; public bool Complete; }
    [Serializable] public class RaftTile { public MapPosition[] Points=new MapPosition[0]; }
}
