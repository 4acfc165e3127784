/*
 * OverlayState holds the overlay's visibility, interactive mode and map range, and
 * InteractionPolicy turns a mode into window style bits. The state keeps one rule: interactive
 * implies visible.
 */
namespace RaftNavigator.Desktop;

public class OverlayState
{
    public double Range { get; private set; } = 250;
    public bool Visible { get; private set; }
    public bool Interactive { get; private set; }

    public void Toggle()
    {
        Visible = !Visible;
        // Hiding always ends interaction, so Interactive is false whenever Visible is false.
        if (!Visible) Interactive = false;
    }

    public void Edit()
    {
        Visible = true;
        Interactive = !Interactive;
    }

    /// <summary>
    /// Halves or doubles the range within 25–2000; for example 250 closer gives 125, and 1500
    /// farther gives 3000, clamped to 2000.
    /// </summary>
    public void Zoom(bool closer) => Range = Math.Clamp(Range * (closer ? .5 : 2), 25, 2000);
    /// <summary>
    /// NaN or infinity falls back to the default 250.
    /// </summary>
    public void RestoreZoom(double range) => Range = double.IsFinite(range) ? Math.Clamp(range, 25, 2000) : 250;

    public void StopInteracting() => Interactive = false;
}

public static class InteractionPolicy
{
    public static int WindowStyle(int style) => (style | 0x80) & ~0x00040000;

    /// <summary>
    /// Interactive mode clears exactly the bits that the other mode sets, so switching back and
    /// forth leaves all other style bits as they were.
    /// </summary>
    public static int Style(int style, bool interactive) =>
        interactive ? style & ~0x08000020 : style | 0x08000020;

    public static bool ShouldLock(bool raft, bool ours, bool settings, bool transitioning) =>
        !ours && !settings && !transitioning;
}
