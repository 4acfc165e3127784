/*
 * Starts the overlay. It first handles an update-apply launch, then allows one instance per
 * session through a named mutex, logs startup to desktop.log, runs the form, and starts the staged
 * update on exit unless in demo mode.
 */
namespace RaftNavigator.Desktop;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // This check comes before the mutex because the exiting parent still holds it when it
        // starts the updater, and the child would otherwise quit as a second instance.
        if (DesktopUpdates.HandleApply(args)) return;
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaftNavigator", "desktop.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        using Mutex single = new(true, @"Local\RaftNavigatorDesktop", out bool first);
        if (!first) return;
        // WriteAllText starts a fresh log on each launch.
        File.WriteAllText(log, $"Starting Navigator {BuildInfo.Version} {DateTimeOffset.UtcNow}{Environment.NewLine}");
        File.AppendAllText(log, "Initializing UI" + Environment.NewLine);
        ApplicationConfiguration.Initialize();
        try
        {
            OverlayForm form = new(args.Contains("--demo"));
            File.AppendAllText(log, "Form created" + Environment.NewLine);
            Application.Run(form);
            if (!args.Contains("--demo")) DesktopUpdates.InstallOnExit();
        }
        catch (Exception ex) { File.AppendAllText(log, ex.ToString()); throw; }
    }
}
