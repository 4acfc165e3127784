/*
 * Wraps user32 calls that tie the overlay to the game window: finding the game's monitor,
 * reporting whether the game or the overlay has focus, switching click-through, making the game
 * window the overlay's owner, keeping the overlay on top and giving focus back to the game. Game
 * windows are found by the process name "Raft", and every Process object fetched here is disposed.
 * WindowsShortcutRegistrar passes shortcut registration to RegisterHotKey for one window handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RaftNavigator.Desktop;

public static class NativeDesktop
{
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    static extern bool SetWindowPos(nint handle, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    static extern nint GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    static extern uint GetWindowThreadProcessId(nint hWnd, out uint id);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    static extern int SetWindowLong(nint hWnd, int index, int value);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Returns the working area of the monitor showing a Raft main window, or null when no Raft
    /// process has a window.
    /// </summary>
    public static Rectangle? RaftWorkingArea()
    {
        Process[] processes = Process.GetProcessesByName("Raft");
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint foreground);
            // Ordering by the boolean tries the process that owns the foreground window first, so
            // with several Raft instances the active one picks the monitor.
            foreach (Process process in processes.OrderByDescending(p => p.Id == (int)foreground))
            {
                try { if (process.MainWindowHandle != IntPtr.Zero) return Screen.FromHandle(process.MainWindowHandle).WorkingArea; }
                catch (InvalidOperationException) { }
            }
            return null;
        }
        finally { foreach (Process process in processes) process.Dispose(); }
    }

    public static (bool RaftFocused, bool OverlayFocused) Focus()
    {
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint id);
            // A foreground window of this process counts as overlay focus, not game focus.
            if ((int)id == Environment.ProcessId) return (false, true);
            using Process process = Process.GetProcessById((int)id);
            return (process.ProcessName.Equals("Raft", StringComparison.OrdinalIgnoreCase), false);
        }
        catch { return (false, false); }
    }

    /// <summary>
    /// Passing enabled=true gives Style interactive=false, which sets the click-through bits; the
    /// value is read, changed and written back, so other bits stay as they were.
    /// </summary>
    public static void ClickThrough(nint handle, bool enabled)
    {
        int style = GetWindowLong(handle, -20);
        SetWindowLong(handle, -20, InteractionPolicy.Style(style, !enabled));
    }

    public static void AttachToGame(nint overlay)
    {
        // Every listed process is disposed; only the first with a window becomes the owner.
        bool attached = false;
        foreach (Process process in Process.GetProcessesByName("Raft"))
        using (process)
        {
            try
            {
                if (attached) continue;
                nint target = process.MainWindowHandle;
                if (target == IntPtr.Zero) continue;
                // The owner is written only when the window query doesn't already return the game
                // window, which avoids writing it again on every call.
                if (GetWindow(overlay, 4) != target) SetWindowLongPtr(overlay, -8, target);
                attached = true;
            }
            catch (InvalidOperationException) { continue; }
        }
    }

    public static void KeepAboveGame(nint handle) => SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, 0x0053);
    public static void ActivateOverlay(nint handle) => SetForegroundWindow(handle);
    public static void ReturnToRaft()
    {
        // Exited processes throw from MainWindowHandle and are skipped; every listed process is disposed.
        bool returned = false;
        foreach (Process process in Process.GetProcessesByName("Raft"))
        using (process)
        {
            try { if (!returned && process.MainWindowHandle != IntPtr.Zero) { SetForegroundWindow(process.MainWindowHandle); returned = true; } }
            catch (InvalidOperationException) { }
        }
    }
}

public class WindowsShortcutRegistrar(nint handle) : IShortcutRegistrar
{
    /// <summary>
    /// A fixed flag is ORed into the shortcut's modifiers, and the hotkey is registered against
    /// this handle under the given id.
    /// </summary>
    public bool Register(int id, Shortcut shortcut) => NativeDesktop.RegisterHotKey(handle, id, (uint)(shortcut.Modifiers | 0x4000), (uint)shortcut.Key);
    public void Unregister(int id) => NativeDesktop.UnregisterHotKey(handle, id);
}
