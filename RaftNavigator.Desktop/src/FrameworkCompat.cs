// Members that .NET Framework 4.8 lacks and this code calls, each doing the nearest thing net48
// offers. Internal, since the launcher compiles this file as well.
using System.Diagnostics;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

internal static class FrameworkCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => RaftNavigator.Telemetry.Finite(value);
    }

    extension(Environment)
    {
        /// <summary>
        /// Milliseconds from the monotonic clock; like TickCount64 it never wraps.
        /// </summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    extension(Application)
    {
        /// <summary>
        /// net48 takes its DPI awareness from the application manifest or app.config, not from code,
        /// so this reports that nothing was changed.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>
        /// net48 TextBox draws no placeholder; the hint is kept as its accessible description.
        /// </summary>
        public string PlaceholderText { get => box.AccessibleDescription; set => box.AccessibleDescription = value; }
    }
}
