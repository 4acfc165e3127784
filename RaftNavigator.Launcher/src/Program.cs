/*
 * Hosts the background launcher that lives in the system tray. Main first lets a replace-launcher
 * invocation finish, then enforces a single instance and runs TrayContext. TrayContext polls every
 * three seconds: it opens the minimap while Raft runs and starts automatic update checks when
 * UpdateSchedule allows. The checking and settingsOpen flags keep update checks, the two settings
 * dialogs and game watching from overlapping. The paused flag records that the user stopped the
 * minimap, and it holds until Raft exits. When a check stages a launcher update, the context
 * starts the replacer and exits.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using Microsoft.Win32;

namespace RaftNavigator.Launcher;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // This is handled before the mutex because the replacer starts while the old launcher
        // still holds it and would otherwise exit as a duplicate.
        if (LauncherUpdates.HandleSelfUpdate(args))
        {
            return;
        }

        // Local\ scopes the mutex to the current session; a second launcher in that session
        // returns silently.
        using var mutex = new Mutex(true, @"Local\RaftNavigatorLauncher", out var first);
        if (!first)
        {
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
    }
}

public class LauncherOptions
{
    /// <summary>
    /// Both options default to true, which is also what a missing settings file or a null
    /// deserialization result yields.
    /// </summary>
    public bool AutomaticUpdates = true;
    public bool OpenWithRaft = true;
}

public sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem status;
    private readonly ToolStripMenuItem check;
    /// <summary>
    /// A three-second poll drives both game watching and scheduled update checks.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 3000 };
    private readonly UpdateSchedule schedule = new();
    private readonly string settingsPath;
    private LauncherOptions options = new();
    private bool checking;
    /// <summary>
    /// Set by Stop minimap so that WatchGame does not reopen the client at once; cleared when Raft
    /// stops running or the client is opened explicitly.
    /// </summary>
    private bool paused;
    private bool disposed;
    private bool settingsOpen;

    public TrayContext()
    {
        Directory.CreateDirectory(LauncherUpdates.Folder);
        settingsPath = Path.Combine(LauncherUpdates.Folder, "launcher-settings.json");
        // A corrupt settings file is logged and the defaults are kept, so startup does not fail.
        try
        {
            if (File.Exists(settingsPath))
            {
                options = JsonSerializer.Deserialize<LauncherOptions>(
                    File.ReadAllText(settingsPath),
                    RaftNavigator.Desktop.Feed.Json) ?? new LauncherOptions();
            }
        }
        catch (Exception failure)
        {
            LauncherUpdates.Log("Settings reset: " + failure.Message);
        }

        var menu = new ContextMenuStrip();
        status = new ToolStripMenuItem("Navigator " + BuildInfo.Version) { Enabled = false };
        menu.Items.Add(status);
        menu.Items.Add("Open minimap", null, (_, _) => OpenClient());
        menu.Items.Add("Stop minimap", null, (_, _) =>
        {
            paused = true;
            new ClientRuntime().Stop(LauncherUpdates.ClientPath);
        });
        check = new ToolStripMenuItem("Check for updates now", null, async (_, _) =>
            await Check(true));
        menu.Items.Add(check);
        menu.Items.Add("Settings…", null, (_, _) => Settings());
        menu.Items.Add(
            "Minimap appearance && shortcuts…",
            null,
            (_, _) => OverlaySettings());
        menu.Items.Add("Tutorial && downloads", null, (_, _) =>
            Process.Start(new ProcessStartInfo("https://raftnav.example/")
            {
                UseShellExecute = true
            }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit background launcher", null, (_, _) =>
        {
            // Exiting mid-check is refused so that a download or install is not cut off.
            if (checking)
            {
                Notify("Please wait for the current update to finish.");
                return;
            }

            ExitThread();
        });

        tray = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Text = $"Raft Navigator {BuildInfo.Version} · Background updates",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => OpenClient();
        timer.Tick += async (_, _) =>
        {
            WatchGame();
            // TickCount64 is milliseconds since boot, so the schedule sees seconds. Complete runs
            // in finally, so a failed check still releases the schedule.
            if (options.AutomaticUpdates && schedule.TryBegin(Environment.TickCount64 / 1000d))
            {
                try
                {
                    await Check(false);
                }
                finally
                {
                    schedule.Complete();
                }
            }
        };
        timer.Start();
        WatchGame();
        LauncherUpdates.Log($"Background launcher {BuildInfo.Version} started");
    }

    private void WatchGame()
    {
        // Skipped during checks and settings dialogs, so the client is not reopened while it is
        // being updated or restarted.
        if (checking || settingsOpen)
        {
            return;
        }

        // Only the count matters; each Process handle is disposed right away.
        var raftProcesses = Process.GetProcessesByName("Raft");
        var raftActive = raftProcesses.Length > 0;
        foreach (var process in raftProcesses)
        {
            process.Dispose();
        }

        // Clearing paused once Raft closes means the next game launch reopens the minimap.
        if (!raftActive)
        {
            paused = false;
        }

        if (raftActive && options.OpenWithRaft && !paused &&
            !ClientRuntime.IsRunning(LauncherUpdates.ClientPath))
        {
            OpenClient();
        }
    }

    private void OpenClient()
    {
        try
        {
            paused = false;
            new ClientRuntime().Start(LauncherUpdates.ClientPath);
        }
        catch (Exception failure)
        {
            Notify("Could not open minimap: " + failure.Message);
        }
    }

    private async Task Check(bool manual)
    {
        // With manual false, ShouldCheck also returns early once automatic updates have been
        // switched off.
        if (checking || settingsOpen ||
            !LauncherPolicy.ShouldCheck(options.AutomaticUpdates, manual))
        {
            return;
        }

        checking = true;
        check.Enabled = false;
        status.Text = "Checking for updates…";
        try
        {
            // The check runs on the thread pool; after the await, execution is back on the UI
            // thread, so the menu items can be updated directly.
            var result = await Task.Run(LauncherUpdates.Check);
            status.Text = result.Split('\n')[0];
            // Automatic checks stay silent when nothing changed; manual checks always report.
            if (manual || !result.StartsWith("Everything"))
            {
                Notify(result);
            }

            // A staged launcher update starts the replacer and ends this context, so the
            // replacer's wait for this process can complete.
            if (LauncherUpdates.SelfUpdate != null)
            {
                LauncherUpdates.ApplySelfOnExit();
                ExitThread();
            }
        }
        catch (Exception updateFailure)
        {
            status.Text = "Update check deferred";
            LauncherUpdates.Log(updateFailure.ToString());
            if (manual)
            {
                Notify("Update check failed: " + updateFailure.Message);
            }
        }
        finally
        {
            checking = false;
            // ExitThread may have run above and disposed the context, in which case the menu is
            // left alone.
            if (!disposed)
            {
                check.Enabled = true;
            }
        }
    }

    private void Notify(string message)
    {
        tray.BalloonTipTitle = "Raft Navigator";
        tray.BalloonTipText = message;
        tray.ShowBalloonTip(5000);
    }

    private void Settings()
    {
        if (settingsOpen || checking)
        {
            return;
        }

        settingsOpen = true;
        try
        {
            using var form = new Form
            {
                Text = "Raft Navigator — Background settings",
                ClientSize = new Size(460, 270),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                AutoScaleMode = AutoScaleMode.Dpi
            };
            var automatic = new CheckBox
            {
                Text = "Download and apply updates automatically",
                Checked = options.AutomaticUpdates,
                AutoSize = true,
                Location = new Point(20, 25)
            };
            var watchRaft = new CheckBox
            {
                Text = "Open the minimap when Raft starts",
                Checked = options.OpenWithRaft,
                AutoSize = true,
                Location = new Point(20, 60)
            };
            // The autostart box reflects whether a RaftNavigator value exists under the current
            // user's Run key.
            using var startup = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            var autostart = new CheckBox
            {
                Text = "Start the background launcher with Windows",
                Checked = startup?.GetValue("RaftNavigator") != null,
                AutoSize = true,
                Location = new Point(20, 95)
            };
            var note = new Label
            {
                Text =
                    "Checks every 15 minutes. Minimap updates restart only the overlay.\n" +
                    "A bridge update takes effect on the next F9 reload or game restart.",
                AutoSize = true,
                Location = new Point(20, 135)
            };
            var save = new Button
            {
                Text = "Save",
                Location = new Point(345, 220),
                DialogResult = DialogResult.OK
            };
            form.Controls.AddRange(new Control[] { automatic, watchRaft, autostart, note, save });
            form.AcceptButton = save;
            // Closing or cancelling the dialog discards all three choices.
            if (form.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // Options change in memory before the write, so they take effect even if the write or
            // the registry step then throws.
            options.AutomaticUpdates = automatic.Checked;
            options.OpenWithRaft = watchRaft.Checked;
            AtomicFile.Write(settingsPath, JsonSerializer.Serialize(
                options,
                RaftNavigator.Desktop.Feed.Json));
            using var run = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            if (autostart.Checked)
            {
                // The path is quoted so that a folder with spaces still launches; DeleteValue with
                // false tolerates a missing value.
                run.SetValue("RaftNavigator", "\"" + Environment.ProcessPath + "\"");
            }
            else
            {
                run.DeleteValue("RaftNavigator", false);
            }
        }
        finally
        {
            settingsOpen = false;
        }
    }

    private void OverlaySettings()
    {
        if (settingsOpen || checking)
        {
            return;
        }

        settingsOpen = true;
        var changed = false;
        try
        {
            var path = Path.Combine(
                LauncherUpdates.Folder,
                "desktop-settings.json");
            // The callback saves each draft and returns an empty string on success or the error
            // text on failure.
            using var form = new RaftNavigator.Desktop.SettingsForm(
                RaftNavigator.Desktop.Preferences.Load(path),
                draft =>
                {
                    try
                    {
                        RaftNavigator.Desktop.Preferences.Save(path, draft);
                        changed = true;
                        return "";
                    }
                    catch (Exception failure)
                    {
                        return failure.Message;
                    }
                });
            form.ShowDialog();
            // The client is restarted only if a save succeeded and a running client was stopped,
            // so a closed minimap stays closed.
            if (changed && new ClientRuntime().Stop(LauncherUpdates.ClientPath))
            {
                OpenClient();
            }
        }
        finally
        {
            settingsOpen = false;
        }
    }

    protected override void ExitThreadCore()
    {
        // Check can call ExitThread, so this guard makes sure the timer and tray icon are disposed
        // only once.
        if (disposed)
        {
            return;
        }

        disposed = true;
        timer.Stop();
        timer.Dispose();
        // Hiding the icon before disposing it keeps it from lingering in the notification area.
        tray.Visible = false;
        tray.Dispose();
        base.ExitThreadCore();
    }
}
