/*
 * Filters and sorts item stacks for the inventory panel and steps the selected inventory through
 * players and storages. A selection is a player id, "@storage:" plus a storage id, or "@all",
 * which both Next and NormalizeSelection fall back to.
 */
namespace RaftNavigator.Desktop;

public static class InventoryView
{
    public static ItemStack[] Filter(ItemStack[] items, string query, bool byQuantity, string category = "All categories")
    {
        query = (query ?? "").Trim();
        // An empty query matches every item because Contains("") is true; null names and ids count
        // as empty strings.
        IEnumerable<ItemStack> matches = (items ?? Array.Empty<ItemStack>()).Where(i =>
            (i.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) || (i.Id ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));
        matches = matches.Where(i => category == "All categories" || ItemCategories.Resolve(i.Id, i.Category) == category);
        // Sorting by quantity puts the largest amount first and breaks ties by name.
        return (byQuantity ? matches.OrderByDescending(i => i.Amount).ThenBy(i => i.Name) : matches.OrderBy(i => i.Name)).ToArray();
    }

    public static string Next(Snapshot? snapshot, string current) => Next(snapshot, current, InventorySource.Players);

    static string[] Choices(Snapshot? snapshot, InventorySource source)
    {
        if (snapshot == null) return [];
        List<string> choices = [];
        if (source != InventorySource.Storage)
            choices.AddRange(snapshot.Players.OrderByDescending(p => p.Id == snapshot.LocalId).ThenBy(p => p.Name).Select(p => p.Id));
        if (source != InventorySource.Players)
            choices.AddRange(snapshot.Storages.OrderBy(s => s.Name).ThenBy(s => s.Id).Select(s => "@storage:" + s.Id));
        return choices.ToArray();
    }

    public static string NormalizeSelection(Snapshot? snapshot, string current, InventorySource source) =>
        Choices(snapshot, source).Contains(current) ? current : "@all";

    public static string Next(Snapshot? snapshot, string current, InventorySource source)
    {
        string[] choices = Choices(snapshot, source);
        // An unknown current gives IndexOf -1 and so the first choice, and moving past the last
        // choice wraps to "@all"; with choices [a, b], "@all" goes to a, a goes to b, and b goes
        // to "@all".
        int index = Array.IndexOf(choices, current) + 1;
        return index < choices.Length ? choices[index] : "@all";
    }
}
