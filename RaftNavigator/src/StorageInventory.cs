/*
 * Merges items from fresh player and storage inventories into one sorted list by item id,
 * recording coverage counts and whether every source was readable.
 */
using System.Collections.Generic;
using System.Linq;

namespace RaftNavigator {
    public static class StorageInventory {
        public static InventoryTotals Combine(Snapshot snapshot, InventorySource source, double now) {
            var totals=new InventoryTotals();
            // A missing or stale snapshot gives empty totals with Complete false.
            if(snapshot==null||!Telemetry.IsFresh(snapshot.Timestamp,now,3))return totals;
            bool includePlayers=source==InventorySource.Players||source==InventorySource.Both;
            bool includeStorages=source==InventorySource.Storage||source==InventorySource.Both;
            // An InventorySource value other than the three named ones also gives empty totals.
            if(!includePlayers&&!includeStorages)return totals;
            var all=new List<ItemStack>(); totals.Complete=true;
            if(includePlayers){
                var people=Telemetry.Combine(snapshot.Players,now); all.AddRange(people.Items);
                // Complete starts true, so storage-only totals depend only on storage coverage.
                totals.CoveredPlayers=people.CoveredPlayers; totals.TotalPlayers=people.TotalPlayers; totals.Complete=people.CoveredPlayers==people.TotalPlayers;
            }
            if(includeStorages){
                // Entries with null or empty Id are dropped; for a duplicate Id only the entry
                // with the newest InventoryAt is kept.
                var unique=(snapshot.Storages??new StorageState[0]).Where(s=>s!=null&&!string.IsNullOrEmpty(s.Id)).GroupBy(s=>s.Id).Select(g=>g.OrderByDescending(s=>s.InventoryAt).First()).ToArray();
                // The reported total can exceed what was received: StorageTotal 5 with 3 unique
                // entries gives a total of 5.
                totals.TotalStorages=System.Math.Max(snapshot.StorageTotal,unique.Length);
                var covered=unique.Where(s=>snapshot.StorageAvailable&&s.Available&&Telemetry.IsFresh(s.InventoryAt,now,3)).ToArray();
                // The &= keeps an incomplete player result incomplete, and no storage counts while
                // storage is unavailable.
                totals.CoveredStorages=covered.Length; totals.Complete&=snapshot.StorageAvailable&&covered.Length==totals.TotalStorages;
                all.AddRange(covered.SelectMany(s=>VisibleItems(s,now)));
            }
            // Amounts are summed as long and capped at int.MaxValue; the category comes from the
            // first non-empty one, and the name from the first stack.
            totals.Items=all.GroupBy(i=>i.Id).Select(g=>new ItemStack{Id=g.Key,Category=ItemCategories.Resolve(g.Key,g.Select(i=>i.Category).FirstOrDefault(c=>!string.IsNullOrEmpty(c))),Name=g.First().Name,Amount=(int)System.Math.Min(int.MaxValue,g.Sum(i=>(long)i.Amount))}).OrderBy(i=>i.Name).ToArray();
            return totals;
        }
        public static ItemStack[] VisibleItems(StorageState storage,double now) {
            return storage==null||!storage.Available||!Telemetry.IsFresh(storage.InventoryAt,now,3)?new ItemStack[0]:Telemetry.CleanItems(storage.Items);
        }
        /// <summary>
        /// Readable when the inventory exists and is either closed or was opened by this client.
        /// </summary>
        public static bool CanRead(bool hasInventory,bool isOpen,bool openedLocally){return hasInventory&&(!isOpen||openedLocally);}
    }
}
