/*
 * Declares an inventory source choice and a map point with distance and clamp flag.
 */
namespace RaftNavigator {
 public enum InventorySource { Players, Storage, Both }
 public struct MapPoint { public double X, Y, Distance; public bool Clamped; }
}
