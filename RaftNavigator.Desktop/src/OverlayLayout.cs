/*
 * Computes overlay geometry from a map size, decides when the overlay shows or goes above the
 * game, and steps opacity and map size in DesktopOptions.
 */
namespace RaftNavigator.Desktop;

public class OverlayLayout
{
    public Size Size;
    public PointF MapCenter;
    public float MapRadius;
    public Rectangle CrewBounds;
    public int FooterY;

    public static OverlayLayout Create(int mapSize, bool inventory)
    {
        // Example: mapSize 320 with inventory gives a 616x456 overlay, map center (160, 208),
        // radius 128, a crew panel at x 328 with height 394, and the footer at y 348.
        int map = Math.Clamp(mapSize, 280, 480);
        int height = map + 136;
        return new()
        {
            Size = new(map + (inventory ? 296 : 0), height),
            MapCenter = new(map / 2f, map / 2f + 48),
            MapRadius = (map - 64) / 2f,
            CrewBounds = new(map + 8, 48, 280, height - 62),
            FooterY = map + 28,
        };
    }
}

public static class VisibilityPolicy
{
    public static bool RaiseAboveGame(bool visible, bool raftFocused) => visible && raftFocused;

    /// <summary>
    /// With onlyWithRaft set, a requested overlay stays shown only while the game, the overlay
    /// itself or the settings has focus.
    /// </summary>
    public static bool Show(bool requested, bool onlyWithRaft, bool raftFocused, bool overlayFocused, bool settingsOpen) =>
        requested && (!onlyWithRaft || raftFocused || overlayFocused || settingsOpen);
}

public static class Appearance
{
    public static void AdjustOpacity(DesktopOptions options, bool up) =>
        options.Opacity = Math.Clamp(Math.Round(options.Opacity + (up ? .05 : -.05), 2), .4, 1);

    public static void CycleSize(DesktopOptions options)
    {
        int[] sizes = [280, 320, 400, 480];
        // Picks the next larger listed size, so 350 goes to 400; from 480 or above FirstOrDefault
        // yields 0, which the next line wraps to 280.
        options.MapSize = sizes.FirstOrDefault(s => s > options.MapSize);
        if (options.MapSize == 0) options.MapSize = sizes[0];
    }
}
