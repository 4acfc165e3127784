/*
 * Saves DesktopOptions as JSON and pulls every loaded or saved value back into its valid range.
 * OverlayPlacement keeps the overlay's position on a screen, preferring the game's monitor.
 */
using System.Text.Json;

namespace RaftNavigator.Desktop;

public class DesktopOptions
{
    public bool InventoryOpen;
    public int MapSize = 320;
    public InventorySource Source = InventorySource.Both;
    public bool OnlyWithRaft = true;
    public bool SortQuantity = true;
    public double Opacity = .92;
    public double Zoom = 250;
    public int? X, Y;
    public Dictionary<OverlayAction, Shortcut> Shortcuts = ShortcutCatalog.Defaults();
}

public static class Preferences
{
    public static DesktopOptions Load(string path)
    {
        try
        {
            using FileStream input = Feed.OpenStateFile(path);
            // Files over 64 KiB load as defaults without parsing; missing, locked, unreadable or
            // malformed files give defaults too.
            if (input.Length > 65536) return new();
            DesktopOptions options = JsonSerializer.Deserialize<DesktopOptions>(input, Feed.Json) ?? new();
            Normalize(options);
            return options;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public static void Save(string path, DesktopOptions value)
    {
        // The passed object is normalized in place, so the caller also sees the clamped values.
        Normalize(value);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A false result from AtomicFile.Write becomes an IOException telling the user the file is
        // busy.
        if (!AtomicFile.Write(path, JsonSerializer.Serialize(value, Feed.Json)))
            throw new IOException("Settings file is busy. Try again.");
    }

    public static void Normalize(DesktopOptions value)
    {
        if (!Enum.IsDefined(value.Source)) value.Source = InventorySource.Both;
        value.MapSize = Math.Clamp(value.MapSize, 280, 480);
        value.Opacity = double.IsFinite(value.Opacity) ? Math.Clamp(value.Opacity, .4, 1) : .92;
        value.Zoom = double.IsFinite(value.Zoom) ? Math.Clamp(value.Zoom, 25, 2000) : 250;
        // A position is kept only as a pair; if one coordinate is missing, both are dropped.
        if (value.X == null || value.Y == null) { value.X = null; value.Y = null; }
        // Any validation problem resets the whole shortcut map to defaults, not just the failing
        // entries.
        if (value.Shortcuts == null || ShortcutCatalog.Validate(value.Shortcuts).Length > 0) value.Shortcuts = ShortcutCatalog.Defaults();
    }
}

public static class OverlayPlacement
{
    public static Point OnGameMonitor(Point wanted, Size size, Rectangle gameArea)
    {
        // A wanted point outside the game's area is replaced by the top-right corner of that area
        // with an 18-pixel margin.
        if (!gameArea.Contains(wanted)) wanted = new Point(gameArea.Right - size.Width - 18, gameArea.Top + 18);
        return Clamp(wanted, size, [gameArea]);
    }

    public static Point Clamp(Point wanted, Size size, Rectangle[] screens)
    {
        if (screens.Length == 0) return wanted;
        Point center = new(wanted.X + size.Width / 2, wanted.Y + size.Height / 2);
        // The screen is chosen by the window's center; if no screen contains it, the screen
        // closest to the center by squared distance is used.
        Rectangle screen = screens.FirstOrDefault(s => s.Contains(center));
        if (screen == Rectangle.Empty)
            screen = screens.OrderBy(s =>
            {
                double x = Math.Max(s.Left, Math.Min(s.Right, center.X)) - center.X, y = Math.Max(s.Top, Math.Min(s.Bottom, center.Y)) - center.Y;
                return x * x + y * y;
            }).First();
        // The upper bound is never below the left or top edge, so a window larger than the screen
        // is pinned to the screen's top-left.
        return new(
            Math.Clamp(wanted.X, screen.Left, Math.Max(screen.Left, screen.Right - size.Width)),
            Math.Clamp(wanted.Y, screen.Top, Math.Max(screen.Top, screen.Bottom - size.Height)));
    }
}
