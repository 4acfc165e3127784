/*
 * Exercises the desktop overlay without the game running: layout and colour helpers, the feed that
 * turns the bridge's state file into a status string, the crew and inventory selector,
 * click-through and placement policies, appearance steps, global shortcuts, the settings dialog,
 * saved preferences, and the update and bridge install checks. Most tests take folders, the clock
 * and demo snapshots from the World helper. The shortcut tests replace the Win32 registrar with an
 * in-memory fake. The hotkey test drives a real overlay form through its window procedure.
 */
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using RaftNavigator.Desktop;
using Appearance = RaftNavigator.Desktop.Appearance;
using Shortcut = RaftNavigator.Desktop.Shortcut;

namespace RaftNavigator.Tests;

public class MapViewTests
{
    [Fact] // D1: the demo map's frame, vitals and crew colours.
    public void LayoutVitalsAndCrewColoursFollowTheMap()
    {
        // At a 320 map size the window is 320 by 456, and the map circle is centred at (160, 208)
        // with radius 128. The panel variant adds 296 pixels of width (616 - 320). Its crew area
        // starts 8 pixels right of the map, at x 328, and is 280 wide.
        OverlayLayout map = OverlayLayout.Create(320, false), panel = OverlayLayout.Create(320, true);
        Assert.Equal((new Size(320, 456), new PointF(160, 208), 128f, 348), (map.Size, map.MapCenter, map.MapRadius, map.FooterY));
        Assert.Equal((616, new Rectangle(328, 48, 280, 394)), (panel.Size.Width, panel.CrewBounds));
        // A requested size of 900 is clamped to the largest step, 480.
        Assert.Equal(480, OverlayLayout.Create(900, false).Size.Width);
        Color normal = VitalColors.Normal("HP"), muted = Color.Gray;
        // A vital at 0.92 keeps its normal colour. A negative or NaN vital falls back to the muted
        // colour, and a low one (0.1) turns some third colour.
        Assert.Equal(normal, VitalColors.For(.92, normal, muted));
        Assert.Equal(muted, VitalColors.For(-1, normal, muted));
        Assert.Equal(muted, VitalColors.For(double.NaN, normal, muted));
        Assert.NotEqual(normal, VitalColors.For(.1, normal, muted));
        var colors = new CrewColors();
        colors.Sync("DEMO", ["friend", "other"]);
        var swapped = new CrewColors();
        // The same names synced in the opposite order must get the same colours, so colour depends
        // on the name rather than its position in the list.
        swapped.Sync("DEMO", ["other", "friend"]);
        Assert.Equal(colors.Get("friend"), swapped.Get("friend"));
        Assert.NotEqual(colors.Get("friend"), colors.Get("other"));
        // Syncing an empty crew under another key drops earlier assignments, and an unknown name
        // then reads as light gray.
        colors.Sync("next", []);
        Assert.Equal(Color.LightGray, colors.Get("friend"));
    }

    [Fact] // D2: the live map reads the bridge's file and names each way it can fail.
    public void FeedReadsLiveStateAndReportsEachFailure()
    {
        string folder = World.Folder(), path = Path.Combine(folder, "state.json");
        double now = World.Now;
        var feed = new Feed();
        // When a snapshot or raw text is given, it is written atomically before the read. When
        // both are null, the existing file is read again at a new time, which is how the stale
        // case is produced.
        string Read(Snapshot? snapshot, double at, string? raw = null)
        {
            if (snapshot != null || raw != null) AtomicFile.Write(path, raw ?? Wire.Encode(snapshot!));
            feed.Read(path, at);
            return feed.Status;
        }
        // No file has been written yet at this point.
        Assert.Equal("Waiting for game bridge", Read(null, now));
        Assert.Equal("Live", Read(World.Snapshot(now), now));
        Assert.Equal((2, "c1", "1.4.1"), (feed.Current!.Players.Length, feed.Current.Storages[0].Id, feed.BridgeVersion));
        // The file from the previous step is read again 4 seconds later with no new write. This
        // counts as stale and also clears Current.
        Assert.Equal("Bridge disconnected / data stale", Read(null, now + 4));
        Assert.Null(feed.Current);
        var wrongVersion = World.Snapshot(now); wrongVersion.Version = 2;
        Assert.Equal("Invalid bridge data", Read(wrongVersion, now));
        var invalid = World.Snapshot(now); invalid.LocalId = "ghost";
        Assert.Equal("Invalid bridge data", Read(invalid, now));
        // A snapshot with only a timestamp parses but carries no world.
        Assert.Equal("Waiting for world", Read(new Snapshot { Timestamp = now }, now));
        Assert.Equal("Invalid bridge data", Read(null, now, "{"));
        // 1,048,577 spaces are reported as invalid, not as waiting or stale.
        Assert.Equal("Invalid bridge data", Read(null, now, new string(' ', 1048577)));
    }
}

public class PanelTests
{
    [Fact] // D3: the crew & inventory panel's selector, filter and sort.
    public void SelectorCyclesCrewThenStoragesAndFilterSearchesSorts()
    {
        var snapshot = World.Snapshot(World.Now);
        // Putting storage "b" ahead of "c1" shows that storages are cycled in snapshot order, not
        // sorted by id.
        snapshot.Storages = [new StorageState { Id = "b", Name = "Box" }, .. snapshot.Storages];
        List<string> seen = ["@all"];
        // Calls Next repeatedly from "@all" until the selector wraps back to "@all". The trace
        // visits the crew in order, then each storage under an "@storage:" prefix.
        do seen.Add(InventoryView.Next(snapshot, seen.Last(), InventorySource.Both)); while (seen.Last() != "@all");
        Assert.Equal(["@all", "me", "mate", "@storage:b", "@storage:c1", "@all"], seen);
        // With Players as the source, the step after the last crew member wraps straight to "@all"
        // and skips storages.
        Assert.Equal("@all", InventoryView.Next(snapshot, "mate", InventorySource.Players));
        Assert.Equal("@storage:b", InventoryView.Next(snapshot, "@all", InventorySource.Storage));
        // "mate" is a crew member, so it is not a valid selection when the source is Storage and
        // resets to "@all".
        Assert.Equal("@all", InventoryView.NormalizeSelection(snapshot, "mate", InventorySource.Storage));
        ItemStack[] items = [World.Item("plank", 2, "Materials"), World.Item("planter", 9, "Building"), World.Item("hook", 5)];
        // The query is trimmed and matched case-insensitively, so " PLAN " finds both plank and
        // planter. The boolean changes the order of the two results.
        Assert.Equal(["planter", "plank"], InventoryView.Filter(items, " PLAN ", true).Select(i => i.Id));
        Assert.Equal(["plank", "planter"], InventoryView.Filter(items, "plan", false).Select(i => i.Id));
        // An empty query with the "Tools" category keeps only hook, the one item created without
        // an explicit category.
        Assert.Equal(["hook"], InventoryView.Filter(items, "", true, "Tools").Select(i => i.Id));
    }

    [Fact] // D4: click mode, its window styles, and where the window may go.
    public void ClickModeTogglesStylesAndPositionStaysOnScreen()
    {
        var state = new OverlayState();
        state.Toggle();
        state.Edit();
        Assert.True(state.Visible && state.Interactive);
        // Turning click mode on clears these extended style bits, and turning it off sets them
        // again.
        Assert.Equal(0, InteractionPolicy.Style(0x08000020, true));
        Assert.Equal(0x08000020, InteractionPolicy.Style(0, false));
        Assert.Equal(0x80, InteractionPolicy.WindowStyle(0x00040000));
        state.Toggle();
        Assert.False(state.Visible || state.Interactive);
        // Edit while hidden shows the overlay in click mode. StopInteracting then leaves it
        // visible but click-through.
        state.Edit(); state.StopInteracting();
        Assert.True(state.Visible && !state.Interactive);
        Assert.True(InteractionPolicy.ShouldLock(false, false, false, false));
        Assert.False(InteractionPolicy.ShouldLock(false, true, false, false));
        Assert.False(InteractionPolicy.ShouldLock(false, false, false, true));
        Assert.True(VisibilityPolicy.Show(true, true, false, true, false));
        Assert.False(VisibilityPolicy.Show(true, true, false, false, false));
        Assert.True(VisibilityPolicy.Show(true, false, false, false, false));
        Rectangle[] screens = [new(0, 0, 1000, 800), new(1000, 0, 800, 600)];
        // On the single 1000 by 800 screen the x is pulled back to 1000 - 320 = 680, and the
        // negative y is raised to 0.
        Assert.Equal(new Point(680, 0), OverlayPlacement.Clamp(new Point(900, -50), new Size(320, 456), [screens[0]]));
        // (1700, 700) falls on the second screen, which spans x 1000 to 1800. It clamps to 1800 -
        // 320 = 1480 and 600 - 456 = 144.
        Assert.Equal(new Point(1480, 144), OverlayPlacement.Clamp(new Point(1700, 700), new Size(320, 456), screens));
        // The requested point is replaced by a spot 18 pixels inside the monitor's top-right
        // corner: 1000 + 800 - 320 - 18 = 1462.
        Assert.Equal(new Point(1462, 18), OverlayPlacement.OnGameMonitor(new Point(5, 5), new Size(320, 456), screens[1]));
    }

    [Fact] // D5: map size, opacity and zoom steps.
    public void SizeOpacityAndZoomStepWithinTheirBounds()
    {
        var options = new DesktopOptions { MapSize = 280 };
        List<int> sizes = [];
        // The steps are 320, 400 and 480, and after 480 the size wraps back to 280.
        for (int i = 0; i < 4; i++) { Appearance.CycleSize(options); sizes.Add(options.MapSize); }
        Assert.Equal([320, 400, 480, 280], sizes);
        // 300 is not a step, so cycling moves it to the next step above, 320.
        options.MapSize = 300; Appearance.CycleSize(options);
        Assert.Equal(320, options.MapSize);
        // Two increases from 0.97 stop at 1 instead of overshooting.
        options.Opacity = .97; Appearance.AdjustOpacity(options, true); Appearance.AdjustOpacity(options, true);
        Assert.Equal(1, options.Opacity);
        options.Opacity = .42; Appearance.AdjustOpacity(options, false);
        Assert.Equal(.4, options.Opacity);
        var state = new OverlayState();
        // Five zoom-ins reach the 25 floor. Nine zoom-outs then reach the 2000 ceiling, and a NaN
        // restore falls back to 250.
        for (int i = 0; i < 5; i++) state.Zoom(true);
        Assert.Equal(25, state.Range);
        for (int i = 0; i < 9; i++) state.Zoom(false);
        Assert.Equal(2000, state.Range);
        state.RestoreZoom(double.NaN);
        Assert.Equal(250, state.Range);
    }
}

public class ShortcutTests
{
    /// <summary>
    /// Fake registrar that refuses any shortcut in the taken list, and any id already held. Held
    /// mirrors what is registered so the tests can inspect it.
    /// </summary>
    sealed class Registrar(params Shortcut[] taken) : IShortcutRegistrar
    {
        public readonly Dictionary<int, Shortcut> Held = [];
        public bool Register(int id, Shortcut shortcut)
        {
            if (taken.Contains(shortcut) || Held.ContainsKey(id)) return false;
            Held[id] = shortcut; return true;
        }
        public void Unregister(int id) => Held.Remove(id);
    }

    [Fact] // D6: every action registered under its own id; a refused set leaves the old one.
    public void ManagerRegistersActionIdsAndKeepsOldSetWhenOneIsTaken()
    {
        var taken = new Shortcut(2, Keys.F9);
        var registrar = new Registrar(taken);
        using var manager = new ShortcutManager(registrar);
        var defaults = ShortcutCatalog.Defaults();
        // Each action is registered under its enum value as the id, so the held count equals the
        // number of actions.
        Assert.True(manager.Apply(defaults).Success);
        Assert.Equal(defaults[OverlayAction.NextCrew], registrar.Held[(int)OverlayAction.NextCrew]);
        Assert.Equal(Enum.GetValues(typeof(OverlayAction)).Length, registrar.Held.Count);
        var changed = ShortcutCatalog.Defaults();
        changed[OverlayAction.Toggle] = taken;
        // Toggle is moved onto the refused Ctrl+F9. The whole apply fails, and the previously
        // registered defaults remain held.
        ShortcutResult refused = manager.Apply(changed);
        Assert.False(refused.Success);
        // The error names both the key text and the action's label.
        Assert.Contains("Ctrl+F9", refused.Error);
        Assert.Contains("Show / hide", refused.Error);
        Assert.Equal(defaults[OverlayAction.Toggle], registrar.Held[(int)OverlayAction.Toggle]);
        Assert.Equal(defaults.Count, registrar.Held.Count);
        manager.Release();
        Assert.Empty(registrar.Held);
    }

    [Fact] // D6 through the overlay itself: WM_HOTKEY carries the action's id and runs it.
    public void HotkeyMessageRunsTheActionRegisteredUnderItsId()
    {
        using var form = new OverlayForm(demoMode: true);
        int width = form.ClientSize.Width;
        // The message is WM_HOTKEY with wParam set to the Inventory action's id. WndProc is
        // protected, so it is called through reflection.
        object[] message = [Message.Create(form.Handle, 0x0312, new IntPtr((int)OverlayAction.Inventory), IntPtr.Zero)];
        typeof(OverlayForm).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(form, message);
        // The Inventory action opens the panel, which widens the client area by the same 296
        // pixels as the panel layout.
        Assert.Equal(width + 296, form.ClientSize.Width);
        // F8 without modifiers is the default Interact shortcut. While the form is alive and holds
        // it, another registration in this process is expected to fail.
        Assert.False(NativeDesktop.RegisterHotKey(IntPtr.Zero, 99, 0, (uint)Keys.F8));
    }

    [Fact]
    public void ValidateNamesMissingDuplicateAndModifierOnlyShortcuts()
    {
        var shortcuts = ShortcutCatalog.Defaults();
        Assert.Empty(ShortcutCatalog.Validate(shortcuts));
        Assert.Equal("F8", shortcuts[OverlayAction.Interact].ToString());
        Assert.Equal("Ctrl+Alt+PageUp", shortcuts[OverlayAction.ZoomIn].ToString());
        shortcuts.Remove(OverlayAction.Size);
        shortcuts[OverlayAction.Toggle] = shortcuts[OverlayAction.Interact];
        shortcuts[OverlayAction.Inventory] = new Shortcut(2, Keys.ControlKey);
        shortcuts[OverlayAction.Settings] = new Shortcut(16, Keys.A);
        string[] problems = ShortcutCatalog.Validate(shortcuts);
        // The four problems are the missing Map size, F8 shared by Toggle and Interact, Inventory
        // on a modifier key alone, and the Settings shortcut with modifier value 16.
        Assert.Equal(4, problems.Length);
        Assert.Contains(problems, p => p.Contains("Map size"));
        Assert.Contains(problems, p => p.Contains("F8") && p.Contains("Show / hide") && p.Contains("Interact"));
        // With requireAll false, a partial set is accepted, and a bare F1 with no modifiers
        // passes.
        Assert.Empty(ShortcutCatalog.Validate(new Dictionary<OverlayAction, Shortcut> { [OverlayAction.Toggle] = new(0, Keys.F1) }, requireAll: false));
    }
}

public class SettingsTests
{
    [Fact] // D7 (and L6, whose callback saves the same way): edits reach the callback on a copy.
    public void SaveHandsTheCallbackAnEditedCopyAndShowsARefusal()
    {
        string path = Path.Combine(World.Folder(), "desktop-settings.json");
        var options = new DesktopOptions { MapSize = 320, Opacity = .92, X = 5, Y = 6 };
        List<DesktopOptions> drafts = [];
        string answer = "Shortcut in use";
        // The callback records each draft and returns the answer text. A non-empty answer is a
        // refusal, and an empty one also saves the draft to disk.
        using var form = new SettingsForm(options, draft => { drafts.Add(draft); if (answer.Length == 0) Preferences.Save(path, draft); return answer; });
        form.Show();
        var controls = form.Controls.Cast<Control>().ToArray();
        controls.OfType<ComboBox>().Single().SelectedItem = 400;
        controls.OfType<NumericUpDown>().Single().Value = 70;
        controls.OfType<CheckBox>().Single().Checked = false;
        Button save = controls.OfType<Button>().Single(b => b.Text == "Save");
        // The first save is refused, so the dialog stays open and shows the callback's text in a
        // label.
        save.PerformClick();
        Assert.True(form.Visible);
        Assert.Contains(controls.OfType<Label>(), l => l.Text == "Shortcut in use");
        answer = "";
        save.PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // The second draft is a new object. It carries the edits (size 400, 70 percent as 0.7,
        // raft check off) and keeps the untouched X. The original options stay unchanged.
        Assert.NotSame(options, drafts[1]);
        Assert.Equal((400, .7, false, 5), (drafts[1].MapSize, drafts[1].Opacity, drafts[1].OnlyWithRaft, drafts[1].X));
        Assert.Equal((320, .92, true), (options.MapSize, options.Opacity, options.OnlyWithRaft));
        Assert.Equal(400, Preferences.Load(path).MapSize);
    }

    [Fact] // D8: preferences survive a restart, normalised.
    public void PreferencesRoundTripAndNormaliseBadValues()
    {
        string path = Path.Combine(World.Folder(), "desktop-settings.json");
        var saved = new DesktopOptions { MapSize = 400, Source = InventorySource.Storage, X = 10, Y = 20 };
        saved.Shortcuts[OverlayAction.Interact] = new Shortcut(4, Keys.F7);
        Preferences.Save(path, saved);
        DesktopOptions loaded = Preferences.Load(path);
        Assert.Equal((400, InventorySource.Storage, 10, 20), (loaded.MapSize, loaded.Source, loaded.X, loaded.Y));
        Assert.Equal(new Shortcut(4, Keys.F7), loaded.Shortcuts[OverlayAction.Interact]);
        // Each value is out of range. X is given without Y, and the shortcut map holds only
        // Toggle.
        File.WriteAllText(path, "{\"MapSize\":999,\"Opacity\":5,\"Zoom\":1,\"Source\":7,\"X\":3,\"Shortcuts\":{\"Toggle\":{\"Modifiers\":0,\"Key\":119}}}");
        loaded = Preferences.Load(path);
        // 999 clamps to 480, opacity 5 to 1.0 and zoom 1 to 25. The unknown source 7 becomes Both,
        // and a lone X drops both coordinates to null.
        Assert.Equal((480, 1.0, 25.0, InventorySource.Both, null, null), (loaded.MapSize, loaded.Opacity, loaded.Zoom, loaded.Source, loaded.X, loaded.Y));
        // The partial shortcut map is replaced by the full defaults.
        Assert.Equal(ShortcutCatalog.Defaults(), loaded.Shortcuts);
        // Unparseable text loads as defaults, so the size is 320.
        File.WriteAllText(path, "not json");
        Assert.Equal(320, Preferences.Load(path).MapSize);
    }
}

public class DesktopUpdateTests
{
    [Fact] // D9: the --apply-update helper never opens the overlay and installs nothing unverified.
    public void ApplyHelperTakesOnlyItsArgumentsAndNeedsAVerifiedRelease()
    {
        string target = Path.Combine(World.Folder(), "RaftNavigator.exe");
        File.WriteAllText(target, "installed");
        // A target and a version argument make the helper claim the arguments. The target file is
        // left unchanged, and the refusal is logged under the user's Documents folder.
        Assert.True(DesktopUpdates.HandleApply(["--apply-update", target, "1"]));
        Assert.Equal("installed", File.ReadAllText(target));
        Assert.Contains("Update not installed", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RaftNavigatorData", "updates", "updates.log")));
        Assert.False(DesktopUpdates.HandleApply(["--demo"]));
        // Without the version argument, the helper does not treat the call as an update.
        Assert.False(DesktopUpdates.HandleApply(["--apply-update", target]));
    }

    [Fact]
    public void BridgeInstallationNeedsTheGameBesideModsAndReadsModInfo()
    {
        string game = World.Folder(), mods = Path.Combine(game, "mods"), package = Path.Combine(mods, "RaftNavigatorBridge.rmod");
        Directory.CreateDirectory(mods);
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("modinfo.json").Open())) writer.Write("{\"version\":\"1.3.0\"}");
        // A package in a mods folder is rejected until Raft.exe exists in that folder's parent.
        Assert.False(BridgeInstallation.IsValidPath(package));
        File.WriteAllText(Path.Combine(game, "Raft.exe"), "");
        Assert.True(BridgeInstallation.IsValidPath(package));
        // The same package name beside the game executable, not inside mods, is rejected.
        Assert.False(BridgeInstallation.IsValidPath(Path.Combine(game, "RaftNavigatorBridge.rmod")));
        Assert.Equal("1.3.0", BridgeInstallation.Version(package));
        string empty = Path.Combine(mods, "empty.rmod");
        using (ZipFile.Open(empty, ZipArchiveMode.Create)) { }
        // An archive with no modinfo.json entry makes Version throw an IOException.
        Assert.Throws<IOException>(() => BridgeInstallation.Version(empty));
    }
}
