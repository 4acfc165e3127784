/*
 * Holds used and total inventory slots, with -1 meaning unknown, and can count them from parallel
 * slot flag arrays.
 */
namespace RaftNavigator {
    public class InventoryCapacity {
        public int Used=-1, Total=-1;
        /// <summary>
        /// Gives -1 instead of a ratio when the counts are unknown or inconsistent, e.g. Used 3
        /// with Total 0, or Used 5 with Total 4.
        /// </summary>
        public double Fraction { get { return Total<=0||Used<0||Used>Total?-1:(double)Used/Total; } }
        public static InventoryCapacity From(int used,int total){ return new InventoryCapacity{Used=used,Total=total}; }
        public static InventoryCapacity Count(bool[] usable,bool[] occupied){
            if(usable==null||occupied==null||usable.Length!=occupied.Length)return new InventoryCapacity();
            int used=0,total=0;
            // Only usable slots count, so an occupied slot that is not usable adds to neither
            // number.
            for(int i=0;i<usable.Length;i++)if(usable[i]){total++;if(occupied[i])used++;}
            return From(used,total);
        }
    }
}
