/*
 * Models global hotkeys as an action id plus a Win32 modifier mask and virtual key, and checks
 * whole or partial sets in ShortcutCatalog. ShortcutManager validates a set, unregisters what it
 * holds, then registers each entry through the IShortcutRegistrar. If any registration fails, it
 * undoes the new ones and re-registers the previous set. Its held map is the record of which ids
 * the registrar has, and Release works from it.
 */
namespace RaftNavigator.Desktop;

/// <summary>
/// Everything a global shortcut can do. The value is the hotkey id, so WM_HOTKEY casts straight back.
/// </summary>
public enum OverlayAction { Toggle, Interact, Inventory, Size, Settings, ResetPosition, ZoomIn, ZoomOut, OpacityUp, OpacityDown, NextCrew }

/// <summary>
/// Modifiers are Win32 MOD_ flags (Alt 1, Control 2, Shift 4, Win 8); Key is a virtual-key code.
/// </summary>
public struct Shortcut(int modifiers, Keys key)
{
    public int Modifiers = modifiers;
    public Keys Key = key;

    /// <summary>
    /// Modifiers print in the order Ctrl, Alt, Shift, Win whatever their bit order: Modifiers 3
    /// with Keys.Home gives "Ctrl+Alt+Home". Keys.PageUp and Keys.PageDown share values with Prior
    /// and Next, so they are named here rather than left to Enum.ToString.
    /// </summary>
    public override string ToString() =>
        ((Modifiers & 2) != 0 ? "Ctrl+" : "") + ((Modifiers & 1) != 0 ? "Alt+" : "") + ((Modifiers & 4) != 0 ? "Shift+" : "") + ((Modifiers & 8) != 0 ? "Win+" : "")
        + (Key switch { Keys.PageUp => "PageUp", Keys.PageDown => "PageDown", _ => Key.ToString() });
}

public sealed record ShortcutResult(bool Success, string Error = "");

public interface IShortcutRegistrar
{
    /// <summary>
    /// False means the shortcut could not be taken; ShortcutManager reports that as in use by
    /// another program.
    /// </summary>
    bool Register(int id, Shortcut shortcut);
    void Unregister(int id);
}

public static class ShortcutCatalog
{
    /// <summary>
    /// Covers the generic, left and right modifier codes plus both Win keys, none of which may be a
    /// shortcut's main key.
    /// </summary>
    static readonly Keys[] ModifierKeys = [Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey, Keys.LMenu, Keys.RMenu, Keys.LWin, Keys.RWin];

    /// <summary>
    /// Each call returns a new dictionary, so callers may edit it. It has an entry for every
    /// action, so it passes Validate with requireAll. The modifier values used are 0 none, 2 Ctrl,
    /// 3 Ctrl+Alt, 4 Shift and 6 Ctrl+Shift.
    /// </summary>
    public static Dictionary<OverlayAction, Shortcut> Defaults() => new()
    {
        [OverlayAction.Toggle] = new(2, Keys.F8),
        [OverlayAction.Interact] = new(0, Keys.F8),
        [OverlayAction.Inventory] = new(4, Keys.F8),
        [OverlayAction.Size] = new(6, Keys.F8),
        [OverlayAction.Settings] = new(3, Keys.F8),
        [OverlayAction.ResetPosition] = new(3, Keys.Home),
        [OverlayAction.ZoomIn] = new(3, Keys.PageUp),
        [OverlayAction.ZoomOut] = new(3, Keys.PageDown),
        [OverlayAction.OpacityUp] = new(3, Keys.Up),
        [OverlayAction.OpacityDown] = new(3, Keys.Down),
        [OverlayAction.NextCrew] = new(3, Keys.Right),
    };

    public static string Name(OverlayAction action) => action switch
    {
        OverlayAction.Toggle => "Show / hide",
        OverlayAction.Interact => "Interact",
        OverlayAction.Inventory => "Inventory",
        OverlayAction.Size => "Map size",
        OverlayAction.Settings => "Settings",
        OverlayAction.ResetPosition => "Reset position",
        OverlayAction.ZoomIn => "Zoom in",
        OverlayAction.ZoomOut => "Zoom out",
        OverlayAction.OpacityUp => "Opacity up",
        OverlayAction.OpacityDown => "Opacity down",
        _ => "Next crew",
    };

    /// <summary>
    /// One message per problem, empty when the set is usable. A partial set (ShortcutManager applies
    /// one shortcut at a time) passes with requireAll false.
    /// </summary>
    public static string[] Validate(IDictionary<OverlayAction, Shortcut> shortcuts, bool requireAll = true)
    {
        List<string> problems = [];
        if (requireAll) problems.AddRange(Enum.GetValues<OverlayAction>().Where(a => !shortcuts.ContainsKey(a)).Select(a => $"{Name(a)} has no shortcut."));
        foreach (var item in shortcuts)
        {
            // The mask test catches modifier bits packed into Key, such as Keys.F8 | Keys.Control.
            // Any Modifiers bit above 8, such as 16, counts as unknown.
            if (item.Value.Key == Keys.None || (item.Value.Key & ~Keys.KeyCode) != 0 || ModifierKeys.Contains(item.Value.Key)) problems.Add($"{Name(item.Key)} needs a key besides Ctrl, Alt, Shift and Win.");
            if ((item.Value.Modifiers & ~15) != 0) problems.Add($"{Name(item.Key)} has unknown modifiers.");
        }
        // Gives one message per clash, naming every action in it: three actions on Ctrl+F8 give
        // "Ctrl+F8 is used by both X and Y and Z".
        problems.AddRange(shortcuts.GroupBy(s => (s.Value.Modifiers, s.Value.Key)).Where(g => g.Count() > 1)
            .Select(g => $"{g.First().Value} is used by both {string.Join(" and ", g.Select(s => Name(s.Key)))}."));
        return problems.ToArray();
    }
}

/// <summary>
/// Holds the registered set. A set that cannot be registered whole leaves the previous one in place.
/// </summary>
public sealed class ShortcutManager(IShortcutRegistrar registrar) : IDisposable
{
    Dictionary<OverlayAction, Shortcut> held = [];

    public ShortcutResult Apply(IDictionary<OverlayAction, Shortcut> set)
    {
        string[] problems = ShortcutCatalog.Validate(set, requireAll: false);
        // A rejected set returns before anything held is unregistered.
        if (problems.Length > 0) return new(false, string.Join(" ", problems));
        // Release gives held a new dictionary rather than clearing it, so previous still refers to
        // the old set for the rollback.
        var previous = held;
        Release();
        foreach (var item in set)
        {
            // Each success goes into held at once, so the Release after a failure also unregisters
            // the entries this call already took.
            if (registrar.Register((int)item.Key, item.Value)) { held[item.Key] = item.Value; continue; }
            Release();
            // Old entries that no longer register are left out of held, so after a rollback held
            // can be smaller than before.
            foreach (var old in previous) if (registrar.Register((int)old.Key, old.Value)) held[old.Key] = old.Value;
            return new(false, $"{item.Value} ({ShortcutCatalog.Name(item.Key)}) is in use by another program.");
        }
        return new(true);
    }

    public void Release()
    {
        foreach (OverlayAction action in held.Keys) registrar.Unregister((int)action);
        held = [];
    }

    public void Dispose() => Release();
}
