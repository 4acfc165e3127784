/*
 * Maps an item to one of the fixed category names in All. Game flags come first, then a category
 * that is already valid or has a known alias, and last a keyword match on the lowercased item id,
 * with "Other" as the fallback.
 */
using System;
using System.Linq;

namespace RaftNavigator {
    public static class ItemCategories {
        public static string FromGame(string id, string recipe, bool consumable, bool buildable) {
            // Consumable wins over any category or buildable flag.
            if (consumable) return "Food & water";
            var category=Resolve(id,recipe);
            // Buildable only upgrades "Other", so an item with a known category keeps it.
            return category=="Other"&&buildable?"Building":category;
        }
        public static string Resolve(string id, string category) {
            // A category that is already valid is returned as is and the id is never looked at.
            if (All.Contains(category)) return category;
            if (category=="Resources") return "Materials";
            if (category=="FoodWater") return "Food & water";
            // Raft has no stable public package/taxonomy. Keep this conservative and explicit
            // for old and bridge-less peers, while the bridge's game metadata wins for current item types.
            string k=(id??"").ToLowerInvariant();
            // Exact match only, also allowing an "ore" or "ingot" suffix, so "copperingot" is
            // Materials but "copperplate" falls through to the later checks.
            if (new[]{"plank","wood","plastic","scrap","stone","metal","copper","sand","clay","seavine","goo","thatch","palmleaf","nail","bolt","hinge","circuitboard","titanium","dirt","drybrick","wetbrick","wool","leather","feather","biofuel","rope","glass","explosivepowder","explosivegoo","giantclam","trashcube"}.Any(x=>k==x||k==x+"ore"||k==x+"ingot")) return "Materials";
            // From here on, substrings are checked group by group and the first match wins, so an
            // id with both "arrow" and "hook" in it is Weapons.
            if (new[]{"raw_","cooked_","recipe_","watermelon","pineapple","coconut","potato","beet","mango","mushroom","berry","berries","drink_","meal_","waterbottle","cup_","egg","milk"}.Any(x=>k.Contains(x))) return "Food & water";
            if (new[]{"spear","bow","arrow","machete","sword"}.Any(x=>k.Contains(x))) return "Weapons";
            if (new[]{"hook","axe","hammer","fishingrod","shovel","shear","netlauncher","sweepnet","binocular"}.Any(x=>k.Contains(x))) return "Tools";
            if (new[]{"helmet","armor","backpack","flipper","oxygenbottle","headlight"}.Any(x=>k.Contains(x))) return "Equipment";
            if (new[]{"foundation","wall_","roof_","floor_","stair","pillar","storage"}.Any(x=>k.Contains(x))) return "Building";
            if (new[]{"receiver","antenna","steeringwheel","engine","sail","paddle","anchor"}.Any(x=>k.Contains(x))) return "Navigation";
            if (new[]{"paint","flower","decoration","rug","flag"}.Any(x=>k.Contains(x))) return "Decorations";
            // This also covers a null id, which becomes an empty string above.
            return "Other";
        }
        /// <summary>
        /// Canonical list, used by the first check in Resolve.
        /// </summary>
        public static readonly string[] All=new[]{"Materials","Food & water","Tools","Weapons","Equipment","Building","Navigation","Decorations","Other"};
    }
}
