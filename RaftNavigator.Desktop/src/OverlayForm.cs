/*
 * Draws a borderless, topmost overlay window with a north-up radar map centred on the local
 * player, plus an optional crew and inventory panel, all built from the latest Snapshot. A 200 ms
 * timer drives RefreshFeed, which reads state.json (or builds a demo snapshot), syncs crew colours
 * and the selection, then re-evaluates visibility and repaints. Global hotkeys (arriving as
 * WM_HOTKEY), tray menu items and painted buttons all funnel into Execute, which changes
 * OverlayState or options and then calls ApplyMode to switch click-through. OnPaint rebuilds the
 * list of clickable rectangles on every paint, so HandleMouseDown hit-tests only what was last
 * drawn. Position, zoom and display options are written to a JSON preferences file after most
 * changes.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace RaftNavigator.Desktop;

public sealed class OverlayForm : Form
{
    /// <summary>
    /// Holds the requested visibility, the interactive (clickable) flag and the zoom range. Every
    /// mode change goes through its Toggle, Edit, Zoom and StopInteracting methods.
    /// </summary>
    private readonly OverlayState state = new();
    private readonly Feed feed;
    private readonly UpdateSchedule updateSchedule;
    private readonly CrewColors crewColors;
    private readonly System.Windows.Forms.Timer timer;
    private readonly string folder;
    private readonly NotifyIcon tray;
    private readonly bool demo;
    private readonly Font titleFont, bodyFont, smallFont;
    private readonly Color ink, muted, teal, gold;
    /// <summary>
    /// Hit targets that painted buttons, player dots and crew rows register during the current
    /// paint. HandleMouseDown runs the first entry whose rectangle contains the click.
    /// </summary>
    private readonly List<(Rectangle Bounds, Action Click)> actions;
    /// <summary>
    /// The only child control. Its text filters the item list. It is shown only while interactive
    /// with the inventory open; otherwise a painted button stands in its place.
    /// </summary>
    private readonly TextBox search;
    private DesktopOptions options;
    private OverlayLayout layout;
    private ShortcutManager shortcuts;
    private string selected, notice, category, lastVisibility;
    /// <summary>
    /// interactionTransitionUntil marks a one-second grace period after entering interactive mode,
    /// passed to the visibility and lock policies. noticeUntil is when the footer notice expires.
    /// </summary>
    private DateTime interactionTransitionUntil, noticeUntil;
    /// <summary>
    /// Index of the first item row shown. It is reset to 0 whenever the selection, source, filter
    /// or sort changes, and clamped in DrawInventory.
    /// </summary>
    private int itemScroll;
    private bool dragging, settingsOpen, disposed;
    private Point dragStart;
    /// <summary>
    /// Latest snapshot from the feed or the demo. It is null until live data exists, and most
    /// drawing branches on that.
    /// </summary>
    private Snapshot display;

    public OverlayForm(bool demoMode = false)
    {
        feed = new Feed();
        updateSchedule = new UpdateSchedule();
        crewColors = new CrewColors();
        timer = new System.Windows.Forms.Timer { Interval = 200 };
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RaftNavigatorData");
        titleFont = new Font("Segoe UI", 10, FontStyle.Bold); bodyFont = new Font("Segoe UI", 9); smallFont = new Font("Segoe UI", 8);
        ink = Color.FromArgb(226, 240, 240); muted = Color.FromArgb(137, 164, 174); teal = Color.FromArgb(88, 222, 196); gold = Color.FromArgb(242, 193, 111);
        actions = new List<(Rectangle, Action)>();
        search = new TextBox { BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "Search items…", BackColor = Color.FromArgb(24,44,57), ForeColor = Color.White, Font = new Font("Segoe UI", 9), Visible = false, TabStop = false };
        selected = "@all"; notice = ""; category = "All categories"; lastVisibility = "";
        demo = demoMode;
        // The data folder must exist before preferences are loaded and before any log or
        // diagnostic file is written to it.
        Directory.CreateDirectory(folder);
        options = Preferences.Load(PreferencesPath);
        // Zoom is restored before the first SavePreferences, which copies state.Range back into
        // options.Zoom.
        state.RestoreZoom(options.Zoom);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath);
        Text = "Raft Navigator " + BuildInfo.Version;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; DoubleBuffered = true; KeyPreview = true;
        BackColor = Color.FromArgb(10, 23, 34); StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None;
        ContextMenuStrip menu = new ContextMenuStrip();
        // Tray menu entries route through Execute, so like hotkeys they do nothing while the
        // settings dialog is open.
        foreach (OverlayAction action in new[] { OverlayAction.Toggle, OverlayAction.Interact, OverlayAction.Inventory, OverlayAction.Size, OverlayAction.Settings, OverlayAction.ResetPosition })
            menu.Items.Add(ShortcutCatalog.Name(action), null, (_, _) => Execute(action));
        menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Exit Navigator", null, (_, _) => Close());
        // The tray icon is hidden when DesktopUpdates.Managed is true. Balloon notices still set
        // its text.
        tray = new NotifyIcon { Icon = Icon, Text = $"Raft Navigator {BuildInfo.Version} · F8", Visible = !DesktopUpdates.Managed, ContextMenuStrip = menu };
        tray.DoubleClick += (_, _) => Execute(OverlayAction.Interact);
        // Any change to the search text restarts the item list at its top.
        search.TextChanged += (_, _) => { itemScroll = 0; Invalidate(); };
        Controls.Add(search);
        // Places the window at the saved position or the default corner, persists the clamped
        // result, then calls the same Toggle used by the Toggle action.
        ApplyGeometry(restore: true); SavePreferences(); state.Toggle();
        // Every tick reloads the feed, may start an update check, and re-evaluates visibility.
        timer.Tick += (_, _) => RefreshFeed(); timer.Start();
        MouseDown += HandleMouseDown;
        // dragStart and e are both client coordinates. Since the window moves with the cursor,
        // their difference is the distance moved since the last event.
        MouseMove += (_, e) => { if (dragging) Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y); };
        // Releasing a drag pulls the window back on-screen and only then saves the position.
        MouseUp += (_, _) => { if (dragging) { dragging = false; Capture = false; ClampPosition(); SavePreferences(); } };
        // Over the inventory panel (x past the map width) the wheel scrolls three rows per notch.
        // A positive Delta of 120 gives itemScroll minus 3, which moves up. Anywhere else, a
        // positive Delta zooms closer.
        MouseWheel += (_, e) => { if (options.InventoryOpen && e.X > options.MapSize) { itemScroll = Math.Max(0, itemScroll - Math.Sign(e.Delta) * 3); Invalidate(); } else Zoom(e.Delta > 0); };
        // Escape leaves interactive mode, restores click-through via ApplyMode, and calls
        // NativeDesktop.ReturnToRaft.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { state.StopInteracting(); ApplyMode(); NativeDesktop.ReturnToRaft(); e.Handled = true; } };
        // The first Shown handler loads data and applies the mode right away instead of waiting
        // 200 ms for the first tick.
        Shown += (_, _) => { RefreshFeed(); ApplyMode(); };
        Shown += (_, _) => CheckUpdates();
    }

    /// <summary>
    /// While not interactive, showing the window does not activate it, so it does not take focus.
    /// </summary>
    protected override bool ShowWithoutActivation => !state.Interactive;
    /// <summary>
    /// The extended window style comes from InteractionPolicy using the current Interactive flag.
    /// It only affects handle creation; later switches go through NativeDesktop.ClickThrough.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle = InteractionPolicy.Style(InteractionPolicy.WindowStyle(p.ExStyle), state.Interactive); return p; } }

    /// <summary>
    /// Registers global shortcuts against the new handle. If the full set fails, it tries again one
    /// shortcut at a time. Each candidate set adds one shortcut to the ones that already succeeded
    /// and is kept only if Apply reports success. The first error is still shown to the user.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        shortcuts = new ShortcutManager(new WindowsShortcutRegistrar(Handle));
        ShortcutResult registered = shortcuts.Apply(options.Shortcuts);
        if (!registered.Success)
        {
            var working = new Dictionary<OverlayAction, Shortcut>();
            foreach (var item in options.Shortcuts)
            {
                var test = new Dictionary<OverlayAction, Shortcut>(working) { [item.Key] = item.Value };
                if (shortcuts.Apply(test).Success) working = test;
            }
            Notify(registered.Error + " Change it in Settings.", true);
        }
    }

    /// <summary>
    /// Shortcuts belong to the handle, so they are released with it and recreated in
    /// OnHandleCreated.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) { shortcuts?.Dispose(); shortcuts = null; base.OnHandleDestroyed(e); }
    /// <summary>
    /// 0x0312 is WM_HOTKEY, and its wParam is cast straight to OverlayAction, so hotkey ids must
    /// equal OverlayAction values. 0x21 is WM_MOUSEACTIVATE; returning 3 (MA_NOACTIVATE) keeps
    /// clicks from activating the window while it is not interactive.
    /// </summary>
    protected override void WndProc(ref Message m) { if (m.Msg == 0x0312) Execute((OverlayAction)m.WParam.ToInt32()); else if (m.Msg == 0x21 && !state.Interactive) m.Result = new IntPtr(3); else base.WndProc(ref m); }
    /// <summary>
    /// Central dispatcher for hotkeys, tray items and header buttons. Every action except Settings
    /// ends with ApplyMode and one line appended to desktop-actions.log.
    /// </summary>
    private void Execute(OverlayAction action)
    {
        // Ignored while the settings dialog is open. The dialog releases the shortcuts, and its
        // own finally block reapplies the mode.
        if (settingsOpen) return;
        switch (action)
        {
            case OverlayAction.Toggle: state.Toggle(); break;
            case OverlayAction.Interact:
                // Edit flips the interactive flag, and click-through is set to match straight
                // away.
                state.Edit(); NativeDesktop.ClickThrough(Handle, !state.Interactive);
                // Entering interactive mode opens a one-second grace window, then shows, unblocks
                // and activates the overlay. ActiveControl is cleared so the search box does not
                // take keyboard focus.
                if (state.Interactive) { interactionTransitionUntil = DateTime.UtcNow.AddSeconds(1); Show(); NativeDesktop.ClickThrough(Handle, false); NativeDesktop.ActivateOverlay(Handle); Activate(); ActiveControl = null; }
                else NativeDesktop.ReturnToRaft(); break;
            case OverlayAction.Inventory: options.InventoryOpen = !options.InventoryOpen; ApplyGeometry(); SavePreferences(); break;
            case OverlayAction.Size: Appearance.CycleSize(options); ApplyGeometry(); SavePreferences(); Notify($"Map width {options.MapSize}px"); break;
            case OverlayAction.ZoomIn: Zoom(true); break;
            case OverlayAction.ZoomOut: Zoom(false); break;
            case OverlayAction.OpacityUp: case OverlayAction.OpacityDown: Appearance.AdjustOpacity(options, action == OverlayAction.OpacityUp); Opacity = options.Opacity; SavePreferences(); Notify($"Opacity {options.Opacity*100:0}%"); break;
            // Moves to the next crew or storage entry, opening the inventory so the change is
            // visible.
            case OverlayAction.NextCrew: selected = InventoryView.Next(display, selected, options.Source); options.InventoryOpen = true; itemScroll = 0; ApplyGeometry(); SavePreferences(); break;
            // Clearing X and Y makes ApplyGeometry fall back to the default top-right placement.
            case OverlayAction.ResetPosition: options.X = options.Y = null; ApplyGeometry(restore: true); SavePreferences(); break;
            case OverlayAction.Settings: OpenSettings(); return;
        }
        ApplyMode();
        // Diagnostic trail of each action and the resulting state. IO failures are ignored so
        // logging never blocks an action.
        try { File.AppendAllText(Path.Combine(folder, "desktop-actions.log"), DateTime.UtcNow.ToString("O") + " " + action + " requested=" + state.Visible + " interactive=" + state.Interactive + Environment.NewLine); } catch (IOException) { }
    }

    /// <summary>
    /// Resizes the window from the layout for the current map size and inventory flag. Right is
    /// captured before resizing so the right edge stays put: Right 1900 with a new width of 640
    /// gives Left 1260. With restore set, it uses the saved X/Y (Y must exist when X does) or an 18
    /// px inset from the game's working area, or else from the working area of the screen under the
    /// cursor.
    /// </summary>
    private void ApplyGeometry(bool restore = false)
    {
        int right = Right;
        layout = OverlayLayout.Create(options.MapSize, options.InventoryOpen);
        ClientSize = layout.Size; Opacity = options.Opacity;
        if (restore)
        {
            Rectangle area = NativeDesktop.RaftWorkingArea() ?? Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = options.X is { } x ? new Point(x, options.Y!.Value) : new Point(area.Right - Width - 18, area.Top + 18);
        }
        else Location = new Point(right - Width, Top);
        ClampPosition(); Invalidate();
    }

    /// <summary>
    /// When the game's working area is known, the window is placed on that monitor. Otherwise it is
    /// clamped against the working areas of every screen.
    /// </summary>
    private void ClampPosition()
    {
        Rectangle? bridgeArea = NativeDesktop.RaftWorkingArea();
        Location = bridgeArea is { } area
            ? OverlayPlacement.OnGameMonitor(Location, Size, area)
            : OverlayPlacement.Clamp(Location, Size, Screen.AllScreens.Select(s => s.WorkingArea).ToArray());
    }
    /// <summary>
    /// Copies the live position and zoom into options before writing. Save failures become a
    /// balloon notice instead of an exception.
    /// </summary>
    private void SavePreferences()
    {
        options.X = Left; options.Y = Top; options.Zoom = state.Range;
        try { Preferences.Save(PreferencesPath, options); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Notify("Could not save preferences: " + ex.Message, true); }
    }

    private void Zoom(bool closer)
    {
        state.Zoom(closer); options.Zoom = state.Range; SavePreferences(); Notify($"Range {state.Range:0} m"); Invalidate();
    }

    /// <summary>
    /// Does nothing without a live handle or after disposal, because ClickThrough needs Handle.
    /// Leaving interactive mode also hides the search box.
    /// </summary>
    private void ApplyMode()
    {
        if (!IsHandleCreated || disposed) return;
        NativeDesktop.ClickThrough(Handle, !state.Interactive); UpdateVisibility();
        if (!state.Interactive) search.Visible = false;
        Invalidate();
    }

    /// <summary>
    /// Runs on every tick and after each mode change. Clamping is skipped during a drag so it does
    /// not fight the mouse, and a clamp that moved the window is saved.
    /// </summary>
    private void UpdateVisibility()
    {
        if (!dragging) {
            Point before = Location;
            ClampPosition();
            if (Location != before) SavePreferences();
        }
        var focus = NativeDesktop.Focus();
        // The raft-only filter never applies in demo mode. The settings dialog and the grace
        // period count as reasons to stay shown.
        bool show = VisibilityPolicy.Show(state.Visible, options.OnlyWithRaft && !demo, focus.RaftFocused, focus.OverlayFocused, settingsOpen || DateTime.UtcNow < interactionTransitionUntil);
        // A minimised or maximised overlay is set back to Normal when it should show over the
        // focused game.
        if (show && focus.RaftFocused && WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        if (show && !Visible) Show();
        else if (!show && Visible) Hide();
        if (VisibilityPolicy.RaiseAboveGame(show, focus.RaftFocused)) { NativeDesktop.AttachToGame(Handle); NativeDesktop.KeepAboveGame(Handle); }
        string diagnostic = "requested=" + state.Visible + " visible=" + Visible + " raft=" + focus.RaftFocused + " ours=" + focus.OverlayFocused + " state=" + WindowState;
        // The diagnostic file changes only when the state line changes, not every 200 ms. IO
        // errors are ignored.
        if (diagnostic != lastVisibility) { lastVisibility = diagnostic; try { File.WriteAllText(Path.Combine(folder, "desktop-visibility.txt"), diagnostic); } catch (IOException) { } }
        // When InteractionPolicy says to lock, interactive mode is dropped and click-through is
        // restored without going through Execute.
        if (InteractionPolicy.ShouldLock(focus.RaftFocused, focus.OverlayFocused, settingsOpen, DateTime.UtcNow < interactionTransitionUntil) && state.Interactive) { state.StopInteracting(); NativeDesktop.ClickThrough(Handle, true); search.Visible = false; }
    }
    /// <summary>
    /// Called on every tick, but updateSchedule.TryBegin, given the seconds since system start,
    /// decides when a check may begin. Complete runs in finally so a failed check still frees the
    /// schedule. Results are reported only if the form still exists and the message is non-empty.
    /// </summary>
    private async void CheckUpdates()
    {
        if (demo || DesktopUpdates.Managed || !updateSchedule.TryBegin(Environment.TickCount64 / 1000.0)) return;
        try { string message = await DesktopUpdates.Check(); if (!disposed && message.Length > 0) Notify(message, true); } finally { updateSchedule.Complete(); }
    }
    private void RefreshFeed()
    {
        CheckUpdates();
        if (demo) display = DemoSnapshot(Now);
        else { feed.Read(Path.Combine(folder, "state.json"), Now); display = feed.Current; }
        // Without data there is nothing to select, so the view returns to all crew.
        if (display == null) selected = "@all";
        else {
            // Colours are synced per session for remote players only; the local player always uses
            // teal.
            crewColors.Sync(display.Session, display.Players.Where(p => p.Id != display.LocalId).Select(p => p.Id));
            // If the selected player or storage is gone, the normalized selection differs and the
            // item list starts again at its top.
            string normalized = InventoryView.NormalizeSelection(display, selected, options.Source);
            if (normalized != selected) { selected = normalized; itemScroll = 0; }
        }
        UpdateVisibility();
        if (Visible) Invalidate();
    }
    /// <summary>
    /// Clicks count only in interactive mode with the left button. Painted targets take priority
    /// over dragging.
    /// </summary>
    private void HandleMouseDown(object? sender, MouseEventArgs e)
    {
        if (!state.Interactive || e.Button != MouseButtons.Left) return;
        // Iterates a copy, because a click can run a modal dialog or a repaint that clears and
        // refills actions.
        foreach (var action in actions.ToArray()) if (action.Bounds.Contains(e.Location)) { action.Click(); Invalidate(); return; }
        // A press in the header strip above the divider at y 43 starts a drag and captures the
        // mouse so moves keep arriving.
        if (e.Y < 43) { dragging = true; dragStart = e.Location; Capture = true; }
    }

    private void Notify(string message, bool balloon = false)
    {
        // Balloon notices stay in the footer for 15 seconds and also raise a tray balloon; others
        // last 3 seconds.
        notice = message; noticeUntil = DateTime.UtcNow.AddSeconds(balloon ? 15 : 3);
        if (balloon && tray != null) { tray.BalloonTipTitle = "Raft Navigator"; tray.BalloonTipText = message; tray.ShowBalloonTip(5000); }
    }

    /// <summary>
    /// Paints from scratch each time: frame and header, map, optional inventory, then the footer.
    /// actions is cleared first so only what is drawn now stays clickable.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (layout == null) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        actions.Clear();
        using Pen border = new Pen(Color.FromArgb(46, 67, 79)); g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextAt(g, "RAFT NAVIGATOR", 12, 7, titleFont, teal);
        // The status line shows DEMO, the live crew count, or the feed's status text in gold when
        // there is no snapshot.
        TextAt(g, demo ? "DEMO" : display != null ? $"LIVE · {display.Players.Length} crew" : feed.Status, 12, 26, smallFont, display != null ? muted : gold, Width - 108);
        Button(g, new Rectangle(Width - 94, 8, 26, 26), options.InventoryOpen ? "‹" : "Σ", () => Execute(OverlayAction.Inventory));
        Button(g, new Rectangle(Width - 64, 8, 26, 26), "⚙", () => Execute(OverlayAction.Settings));
        Button(g, new Rectangle(Width - 34, 8, 26, 26), "—", () => Execute(OverlayAction.Toggle));
        g.DrawLine(border, 12, 43, Width - 12, 43);
        DrawMap(g);
        if (options.InventoryOpen) DrawInventory(g);
        else search.Visible = false;
        // An active notice replaces the footer hint. Otherwise the footer says how to return to
        // Raft, or names the Interact shortcut.
        string footerText = DateTime.UtcNow < noticeUntil ? notice : state.Interactive ? "CLICK ENABLED · Esc returns to Raft" : $"{options.Shortcuts[OverlayAction.Interact]} to click UI";
        TextAt(g, footerText, 12, Height - 19, smallFont, DateTime.UtcNow < noticeUntil ? gold : muted, Width - 130);
        // Demo mode shows a fixed bridge version. An empty version is shown as unknown.
        string bridge = demo ? "1.4.1" : feed.BridgeVersion;
        string bridgeText = string.IsNullOrEmpty(bridge) ? "Bridge version ?" : "Bridge " + bridge;
        TextAt(g, bridgeText, Width - 115, Height - 19, smallFont, muted, 105);
    }

    /// <summary>
    /// Layers the background disc, range rings at one, two and three thirds of the radius, the
    /// day-cycle orbit, pack capacity, crosshair and compass letters, then the live markers and the
    /// heading arrow on top.
    /// </summary>
    private void DrawMap(Graphics g)
    {
        PointF center = layout.MapCenter; float radius = layout.MapRadius; float cx = center.X, cy = center.Y;
        using (SolidBrush mapBg = new SolidBrush(Color.FromArgb(14, 37, 49))) g.FillEllipse(mapBg, cx - radius, cy - radius, radius * 2, radius * 2);
        using (Pen grid = new Pen(Color.FromArgb(37, 68, 79)))
        {
            for (int ring = 1; ring <= 3; ring++) { float r = radius * ring / 3f; g.DrawEllipse(grid, cx - r, cy - r, r * 2, r * 2); }
            DrawDayCycle(g, cx, cy, radius);
            DrawCapacity(g);
            g.DrawLine(grid, cx - radius, cy, cx + radius, cy); g.DrawLine(grid, cx, cy - radius, cx, cy + radius);
            TextAt(g, "N", cx - 5, cy - radius + 5, smallFont, teal); TextAt(g, "S", cx - 5, cy + radius - 20, smallFont, muted);
            TextAt(g, "W", cx - radius + 6, cy - 7, smallFont, muted); TextAt(g, "E", cx + radius - 15, cy - 7, smallFont, muted);
            TextAt(g, "NORTH UP", 12, 49, smallFont, muted); TextAt(g, $"{state.Range:0} m", options.MapSize - 65, 49, smallFont, muted);
            if (display != null)
            {
                // Assumes the snapshot lists the local player under LocalId. All projections are
                // relative to that player's X and Z.
                PlayerState me = display.Players.First(p => p.Id == display.LocalId);
                DrawRaftFootprint(g, me, cx, cy, radius);
                // One MapLabels spans the map's width minus 24 px margins and its vertical extent.
                // It is shared by every label placed in this paint.
                var labels = new MapLabels(24, cy - radius, options.MapSize - 24, cy + radius);
                MapMarker? raft = display.Markers.FirstOrDefault(m => m.Kind == "raft");
                if (raft != null)
                {
                    // Positions are projected with radius minus 9, so markers sit inside the rim.
                    // Distance comes back in metres for the labels.
                    MapPoint p = Navigation.Project(raft.X, raft.Z, me.X, me.Z, state.Range, radius - 9);
                    float rx = cx + (float)p.X, ry = cy + (float)p.Y;
                    using Pen pen = new Pen(gold, 2); g.DrawRectangle(pen, rx - 6, ry - 6, 12, 12); MapText(g, labels, "RAFT", rx, ry, gold);
                    // Raft distance goes in the footer row as well as on the map.
                    TextAt(g, $"Raft {p.Distance:0}m", 12, layout.FooterY, bodyFont, gold, 130);
                }
                foreach (var s in display.Markers.Where(m => m.Kind == "shark"))
                {
                    MapPoint p = Navigation.Project(s.X, s.Z, me.X, me.Z, state.Range, radius - 9); float x = cx + (float)p.X, y = cy + (float)p.Y;
                    Color c = Color.FromArgb(255, 97, 97);
                    using (SolidBrush shark = new SolidBrush(c)) g.FillPolygon(shark, new[] { new PointF(x-6,y+5), new PointF(x-2,y-7), new PointF(x+2,y+1), new PointF(x+7,y+5) });
                    MapText(g, labels, $"SHARK · {p.Distance:0}m", x, y, c);
                }
                foreach (PlayerState player in display.Players.Where(p => p.Id != display.LocalId))
                {
                    MapPoint p = Navigation.Project(player.X, player.Z, me.X, me.Z, state.Range, radius - 9);
                    float x = cx + (float)p.X, y = cy + (float)p.Y; Color color = PlayerColor(player);
                    using SolidBrush b = new SolidBrush(color); g.FillEllipse(b, x - 4, y - 4, 8, 8);
                    if (player.Id == selected) using (Pen pen = new Pen(color)) g.DrawEllipse(pen, x-7, y-7, 14, 14);
                    MapText(g, labels, $"{Telemetry.CleanName(player.Name)} · {p.Distance:0}m", x, y, color);
                    // Each remote player dot registers a 14 px square that selects that player.
                    string id = player.Id; actions.Add((new Rectangle((int)x-7,(int)y-7,14,14), () => SelectPlayer(id)));
                }
                foreach (MapMarker marker in display.Markers.Where(m => m.Kind != "raft" && m.Kind != "shark"))
                {
                    MapPoint p = Navigation.Project(marker.X, marker.Z, me.X, me.Z, state.Range, radius - 9);
                    float x = cx + (float)p.X, y = cy + (float)p.Y; Color color = Color.FromArgb(128, 191, 144);
                    using SolidBrush b = new SolidBrush(color); g.FillPolygon(b, new[] { new PointF(x,y-5), new PointF(x+5,y+4), new PointF(x-5,y+4) });
                    // Generic markers pinned to the rim get no label.
                    if (!p.Clamped) MapText(g, labels, $"{MarkerName(marker.Name)} · {p.Distance:0}m", x, y, color);
                }
                // Rotates the arrow about the map centre by the heading in degrees. The saved
                // state is restored so later text is not rotated.
                var saved = g.Save(); g.TranslateTransform(cx, cy); g.RotateTransform((float)me.Heading);
                using (SolidBrush b = new SolidBrush(teal)) g.FillPolygon(b, new[] { new PointF(0,-9), new PointF(6,7), new PointF(0,3), new PointF(-6,7) });
                // Heading is wrapped into 0 to 359: -30 gives ((-30 % 360) + 360) % 360 = 330,
                // shown as 330°.
                g.Restore(saved); TextAt(g, $"{Navigation.Compass(me.Heading)} {((me.Heading % 360)+360)%360:000}°", options.MapSize - 99, layout.FooterY, bodyFont, ink);
                // HP, Food and Water each get a third of the width: MapSize 360 gives w = 112.
                int w = (options.MapSize - 24) / 3; VitalText(g, "HP", me.Health, 12, layout.FooterY+21, w); VitalText(g, "Food", me.Hunger, 12+w, layout.FooterY+21, w); VitalText(g, "Water", me.Thirst, 12+2*w, layout.FooterY+21, w);
            }
            else { TextAt(g, "WAITING FOR RAFT", cx - 73, cy - 18, bodyFont, ink); TextAt(g, "Load bridge and join a world", cx - 90, cy + 5, smallFont, muted); TextAt(g, "No live position yet", 12, layout.FooterY, bodyFont, muted); }
            Button(g, new Rectangle(options.MapSize - 65, layout.FooterY-32, 24, 23), "−", () => Zoom(false));
            Button(g, new Rectangle(options.MapSize - 37, layout.FooterY-32, 24, 23), "+", () => Zoom(true));
        }
    }

    /// <summary>
    /// Fills the raft tiles clipped to the map circle. Vertices are scaled by radius over Range:
    /// with radius 100 and Range 50, a point 5 m east is 10 px right. Z is negated because screen y
    /// grows downward with north up. Tiles with fewer than three points are skipped.
    /// </summary>
    private void DrawRaftFootprint(Graphics g, PlayerState me, float cx, float cy, float radius)
    {
        if (display.RaftTiles == null) return;
        var clip = g.Save();
        using GraphicsPath circle = new();
        circle.AddEllipse(cx - radius, cy - radius, radius * 2, radius * 2);
        g.SetClip(circle);
        using SolidBrush fill = new(Color.FromArgb(105, gold));
        using Pen edge = new(Color.FromArgb(210, gold), 1);
        foreach (RaftTile tile in display.RaftTiles)
        {
            PointF[] points = tile.Points.Select(p => new PointF(cx + (float)((p.X - me.X) * radius / state.Range), cy - (float)((p.Z - me.Z) * radius / state.Range))).ToArray();
            if (points.Length < 3) continue;
            g.FillPolygon(fill, points);
            g.DrawPolygon(edge, points);
        }
        g.Restore(clip);
    }

    /// <summary>
    /// Always draws the track. A negative value (unknown) leaves it empty; other values fill a
    /// fraction clamped to 0 to 1.
    /// </summary>
    private void Bar(Graphics g, Rectangle rect, double value, Color color)
    {
        using SolidBrush track = new SolidBrush(Color.FromArgb(43, 60, 71)); g.FillRectangle(track, rect);
        if (value >= 0) using (var fill = new SolidBrush(color)) g.FillRectangle(fill, rect.X, rect.Y, (float)(rect.Width * Math.Clamp(value, 0, 1)), rect.Height);
    }
    private void VitalText(Graphics g, string label, double value, float x, float y, float width) => TextAt(g, label + " " + Percent(value), x, y, smallFont, VitalColors.For(value, VitalColors.Normal(label), muted), width);
    /// <summary>
    /// Matches case-insensitively in order "small", "big", "raft", and the first hit wins. Other
    /// names are cleaned by Telemetry.
    /// </summary>
    private static string MarkerName(string name) => name.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0 ? "Small island" : name.IndexOf("big", StringComparison.OrdinalIgnoreCase) >= 0 ? "Large island" : name.IndexOf("raft", StringComparison.OrdinalIgnoreCase) >= 0 ? "Abandoned raft" : Telemetry.CleanName(name);
    /// <summary>
    /// Negative or non-finite values show a dash. Others are clamped and rounded: 0.666 gives
    /// "67%".
    /// </summary>
    private static string Percent(double value) => value < 0 || !double.IsFinite(value) ? "—" : $"{Math.Clamp(value, 0, 1) * 100:0}%";
    /// <summary>
    /// Asks MapLabels for a slot 9 px right of the marker and 8 px above it. Labels it hides are
    /// skipped. When the slot is more than 3 px from that natural height, a faint leader line joins
    /// marker and label.
    /// </summary>
    private void MapText(Graphics g, MapLabels labels, string text, float x, float y, Color color) {
        float width = options.MapSize < 360 ? 112 : 140;
        MapLabel label = labels.Place(x + 9, y - 8, width, 17);
        if (!label.Visible) return;
        if (Math.Abs(label.Y - y + 8) > 3) using (Pen line = new Pen(Color.FromArgb(100, color))) g.DrawLine(line, x, y, (float)label.X, (float)label.Y + 8);
        using (SolidBrush shade = new SolidBrush(Color.FromArgb(215, 14, 37, 49))) g.FillRectangle(shade, (float)label.X, (float)label.Y, width, 17);
        TextAt(g, text, (float)label.X, (float)label.Y, smallFont, color, width);
    }
    /// <summary>
    /// Draws one unwrapped line clipped to width with an ellipsis. The default width of 1000
    /// effectively means no limit.
    /// </summary>
    private void TextAt(Graphics g, string text, float x, float y, Font font, Color color, float width = 1000)
    { using SolidBrush brush = new SolidBrush(color); using StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }; g.DrawString(text, font, brush, new RectangleF(x, y, width, font.Height + 5), format); }
    /// <summary>
    /// Painted buttons are clickable only because they add their bounds to actions during this
    /// paint.
    /// </summary>
    private void Button(Graphics g, Rectangle bounds, string label, Action click, Color? color = null)
    { using SolidBrush back = new SolidBrush(Color.FromArgb(30, 49, 62)); g.FillRectangle(back, bounds); TextAt(g, label, bounds.X + 6, bounds.Y + 3, smallFont, color ?? ink, bounds.Width - 10); actions.Add((bounds, click)); }
    /// <summary>
    /// Fixed demo data. Inventory timestamps use now so the items count as fresh.
    /// </summary>
    private static Snapshot DemoSnapshot(double now) => new Snapshot {
        BridgeVersion = "1.4.1",
        DayCycle = DayCycle.FromClock(17.5, 20, 6, 18), Session = "DEMO", LocalId = "you", Timestamp = now,
        Players = new[]{ new PlayerState { Id="you", Name="You", UsedSlots=14, TotalSlots=20, X=10, Z=20, Heading=35, Health=.92, Hunger=.66, Thirst=.81, Sharing=true, InventoryAt=now, Items=new[]{new ItemStack{Id="wood",Name="Plank",Amount=24},new ItemStack{Id="plastic",Name="Plastic",Amount=17},new ItemStack{Id="hook",Name="Scrap Hook",Amount=1}}},
                         new PlayerState { Id="friend", Name="Crewmate", X=40, Z=50, Health=.38, Hunger=.5, Thirst=.6, Sharing=true, InventoryAt=now, Items=new[]{new ItemStack{Id="wood",Name="Plank",Amount=8}}},
                         new PlayerState { Id="other", Name="Sailor", X=-30, Z=50, Health=.88, Hunger=.3, Thirst=.8, Sharing=true, InventoryAt=now, Items=new[]{new ItemStack{Id="metal",Name="Metal Ingot",Amount=5}}} },
        Markers = new[]{ new MapMarker { Kind="raft", Name="Raft", X=0, Z=0 }, new MapMarker { Name="Small island", X=-100, Z=130 } },
        RaftTiles = new[]{ new RaftTile { Points = new[]{ new MapPosition { X=-5,Z=-5 }, new MapPosition { X=5,Z=-5 }, new MapPosition { X=5,Z=5 }, new MapPosition { X=-5,Z=5 } } } }
    };

    /// <summary>
    /// Global shortcuts are released for the dialog's lifetime. The callback tests the draft
    /// shortcuts by registering and releasing them, and adopts the draft only after that and the
    /// save both succeed. It returns "" on success or an error message otherwise.
    /// </summary>
    private void OpenSettings()
    {
        if (settingsOpen) return;
        settingsOpen = true;
        shortcuts.Release();
        try
        {
            using SettingsForm settings = new SettingsForm(options, draft =>
            {
                ShortcutResult applied = shortcuts.Apply(draft.Shortcuts);
                shortcuts.Release();
                if (!applied.Success) return applied.Error;
                // The draft takes the live position and zoom so saving it does not overwrite them.
                draft.X = Left; draft.Y = Top; draft.Zoom = state.Range;
                try { Preferences.Save(PreferencesPath, draft); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "Could not save: " + ex.Message; }
                options = draft; return "";
            });
            settings.ShowDialog(this);
        }
        finally
        {
            // Runs even if the dialog throws. It re-registers whichever options are current,
            // clears the guard, and reapplies geometry and mode.
            ShortcutResult restored = shortcuts.Apply(options.Shortcuts);
            if (!restored.Success) Notify(restored.Error, true);
            settingsOpen = false; ApplyGeometry(); SavePreferences(); ApplyMode();
        }
    }

    private Color PlayerColor(PlayerState p) => p.Id == display?.LocalId ? teal : crewColors.Get(p.Id);

    /// <summary>
    /// A new source makes any old selection meaningless, so the view returns to all.
    /// </summary>
    private void SelectSource(InventorySource source) { options.Source = source; selected = "@all"; itemScroll = 0; SavePreferences(); Invalidate(); }

    /// <summary>
    /// Picking a player switches away from Storage, so the chosen player is part of the active
    /// source.
    /// </summary>
    private void SelectPlayer(string id) { if (options.Source == InventorySource.Storage) options.Source = InventorySource.Players; selected = id; options.InventoryOpen = true; itemScroll = 0; ApplyGeometry(); SavePreferences(); }

    /// <summary>
    /// Draws the sun and moon on an orbit 11 px outside the map, then a status line with clock and
    /// next transition.
    /// </summary>
    private void DrawDayCycle(Graphics g, float cx, float cy, float radius)
    {
        var cycle = display?.DayCycle;
        float orbitRadius = radius + 11;
        var orbit = new RectangleF(cx - orbitRadius, cy - orbitRadius, orbitRadius * 2, orbitRadius * 2);
        using Pen night = new(Color.FromArgb(145, 115, 139, 221), 4);
        using Pen day = new(Color.FromArgb(160, 229, 180, 90), 4);
        g.DrawArc(day, orbit, 180, 180);  // upper half of map: daytime
        g.DrawArc(night, orbit, 0, 180);  // lower half: nighttime

        // Requires a cycle that reports Available with Hour in [0, 24); anything else shows the
        // waiting text.
        if (cycle is not { Available: true, Hour: >= 0 and < 24 })
        {
            TextAt(g, "DAY CYCLE · waiting for bridge", 12, layout.FooterY + 42, smallFont, muted, options.MapSize - 24);
            return;
        }

        // SunAngle is in degrees and is converted to radians. The moon is placed at the opposite
        // point of the orbit.
        double angle = DayCycle.SunAngle(cycle.Hour) * Math.PI / 180;
        float sunX = cx + (float)Math.Cos(angle) * orbitRadius, sunY = cy + (float)Math.Sin(angle) * orbitRadius;
        float moonX = cx - (float)Math.Cos(angle) * orbitRadius, moonY = cy - (float)Math.Sin(angle) * orbitRadius;
        DrawCelestial(g, sunX, sunY, true, cycle.IsDay);
        DrawCelestial(g, moonX, moonY, false, !cycle.IsDay);
        // Hour 17.5 gives 1050 minutes, shown as "17:30".
        int minutes = (int)(cycle.Hour * 60);
        string clock = $"{minutes / 60:00}:{minutes % 60:00}";
        // Seconds to the change are capped at one day and shown as mm:ss, so 125 seconds reads
        // "~02:05".
        string change = cycle.SecondsToChange is >= 0 and var seconds && double.IsFinite(seconds)
            ? $"{(cycle.IsDay ? "Sunset" : "Sunrise")} ~{TimeSpan.FromSeconds(Math.Min(seconds, 86400)):mm\\:ss}"
            : "Transition time unavailable";
        TextAt(g, $"{(cycle.IsDay ? "DAY" : "NIGHT")} · {clock}   {change}", 12, layout.FooterY + 42, smallFont, cycle.IsDay ? gold : Color.FromArgb(171, 186, 255), options.MapSize - 24);
    }

    /// <summary>
    /// The body not currently active is drawn dimmer: alpha 105 instead of 255, with the glow 15
    /// instead of 45.
    /// </summary>
    private void DrawCelestial(Graphics g, float x, float y, bool sun, bool active)
    {
        Color color = sun ? Color.FromArgb(255, 205, 105) : Color.FromArgb(193, 208, 255);
        using (SolidBrush glow = new(Color.FromArgb(active ? 45 : 15, color))) g.FillEllipse(glow, x - 14, y - 14, 28, 28);
        using SolidBrush body = new(Color.FromArgb(active ? 255 : 105, color));
        if (sun)
        {
            using Pen rays = new(Color.FromArgb(active ? 230 : 90, color), 1.5F);
            // Eight rays at 45° steps, each running from 9 to 12 px out from the centre.
            for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(rays, x + (float)Math.Cos(a) * 9, y + (float)Math.Sin(a) * 9, x + (float)Math.Cos(a) * 12, y + (float)Math.Sin(a) * 12); }
            g.FillEllipse(body, x - 6, y - 6, 12, 12);
        }
        else
        {
            using GraphicsPath disc = new();
            disc.AddEllipse(x - 8, y - 8, 16, 16);
            using Region moon = new(disc);
            using GraphicsPath bite = new();
            bite.AddEllipse(x - 3, y - 10, 15, 15);
            // The crescent is the disc minus an offset circle.
            moon.Exclude(bite);
            g.FillRegion(body, moon);
        }
    }

    /// <summary>
    /// A missing local player passes -1 for both counts, which comes back as a negative Fraction
    /// and shows "unavailable" with an empty bar.
    /// </summary>
    private void DrawCapacity(Graphics g)
    {
        PlayerState? me = display?.Players.FirstOrDefault(p => p.Id == display.LocalId);
        var capacity = InventoryCapacity.From(me?.UsedSlots ?? -1, me?.TotalSlots ?? -1);
        int y = layout.FooterY + 64;
        int width = options.MapSize - 24;
        // A full pack (1 or more) is red, 0.8 or more is gold, anything lower is teal. 14 of 20
        // slots at 0.7 would be teal.
        Color color = capacity.Fraction >= 1 ? Color.FromArgb(255, 97, 97) : capacity.Fraction >= .8 ? gold : teal;
        TextAt(g, capacity.Fraction < 0 ? "PACK · capacity unavailable" : $"PACK  {capacity.Used}/{capacity.Total} slots · {capacity.Fraction*100:0}%", 12, y, smallFont, capacity.Fraction < 0 ? muted : color, width);
        Bar(g, new Rectangle(12, y + 19, width, 6), capacity.Fraction, color);
    }

    /// <summary>
    /// Builds a new menu on each call. Ampersands are doubled so WinForms does not read them as
    /// mnemonics. Disposal is posted with BeginInvoke rather than done inside the menu's own Closed
    /// event.
    /// </summary>
    private void OpenCategories(Point point)
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        foreach (string choice in new[] { "All categories" }.Concat(ItemCategories.All))
        {
            ToolStripMenuItem item = (ToolStripMenuItem)menu.Items.Add(choice.Replace("&", "&&"));
            item.Checked = category == choice;
            item.Click += (_, _) => { category = choice; itemScroll = 0; Invalidate(); };
        }
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(this, point);
    }

    /// <summary>
    /// Draws source tabs, the selection header, a status line, crew rows, the search and sort row,
    /// the category picker, then a page of filtered items sized to the space left.
    /// </summary>
    private void DrawInventory(Graphics g)
    {
        Rectangle rect = layout.CrewBounds;
        using (SolidBrush back = new SolidBrush(Color.FromArgb(17, 33, 45))) g.FillRectangle(back, rect);
        int x = rect.X + 12, width = rect.Width - 24, y = rect.Y + 9;
        TextAt(g, "CREW & INVENTORY", x, y, titleFont, ink, width); y += 25;
        foreach (InventorySource choice in Enum.GetValues<InventorySource>())
        {
            // Each tab's position comes from the enum's integer value, one third of the width
            // each.
            int index = (int)choice;
            Button(g, new Rectangle(x + index * (width / 3), y, width / 3 - 3, 24), choice.ToString(), () => SelectSource(choice), options.Source == choice ? teal : muted);
            if (options.Source == choice) using (Pen accent = new(teal, 2)) g.DrawLine(accent, x + index * (width / 3) + 2, y + 24, x + (index + 1) * (width / 3) - 6, y + 24);
        }
        y += 31;
        if (display == null) { search.Visible = false; TextAt(g, "Waiting for live data…", x, y, bodyFont, muted, width); return; }
        bool allCrew = selected == "@all";
        PlayerState? player = allCrew ? null : display.Players.FirstOrDefault(p => p.Id == selected);
        StorageState? storage = allCrew ? null : display.Storages.FirstOrDefault(s => "@storage:" + s.Id == selected);
        // A selection that no longer matches any player or storage falls back to the all view.
        if (!allCrew && player == null && storage == null) { selected = "@all"; allCrew = true; }
        string who = allCrew ? options.Source switch {
            InventorySource.Players => "Σ All players",
            InventorySource.Storage => "Σ All raft storage",
            _ => "Σ Players + raft storage"
        } : player != null ? player.Id == display.LocalId ? "You" : Telemetry.CleanName(player.Name) : Telemetry.CleanName(storage.Name);
        Button(g, new Rectangle(x, y, width, 25), who + "  ›", () => { selected = InventoryView.Next(display, selected, options.Source); itemScroll = 0; }, player != null ? PlayerColor(player) : teal); y += 30;
        // Combined totals are computed on every paint. They feed the all view's item list and its
        // coverage line.
        InventoryTotals aggregate = StorageInventory.Combine(display, options.Source, Now);
        if (allCrew)
        {
            string scope = options.Source switch {
                InventorySource.Players => $"Players {aggregate.CoveredPlayers}/{aggregate.TotalPlayers}",
                InventorySource.Storage => $"Chests {aggregate.CoveredStorages}/{aggregate.TotalStorages}",
                _ => $"Players {aggregate.CoveredPlayers}/{aggregate.TotalPlayers} · Chests {aggregate.CoveredStorages}/{aggregate.TotalStorages}"
            };
            TextAt(g, scope + " · " + (aggregate.Complete ? "complete" : "partial"), x, y, smallFont, aggregate.Complete ? muted : gold, width);
            y += 20;
            if (options.Source != InventorySource.Players && !display.StorageAvailable) { TextAt(g, "Storage needs bridge 1.2.0+", x, y, smallFont, gold, width); y += 19; }
            else if (options.Source != InventorySource.Players && aggregate.CoveredStorages < aggregate.TotalStorages) { TextAt(g, "Some chests in use / unavailable", x, y, smallFont, gold, width); y += 19; }
        }
        else if (player != null) { TextAt(g, player.Id == display.LocalId ? "Your inventory · local view" : Telemetry.InventoryStatus(player, Now), x, y, smallFont, muted, width); y += 20; }
        else { TextAt(g, storage.InUse ? "In use by teammate · excluded" : storage.Available ? "Raft storage · synchronized" : "Unavailable · excluded", x, y, smallFont, storage.Available ? muted : gold, width); y += 20; }
        // A single selected player shows just that player. The all-crew view lists up to three
        // players, with your own entry first and the rest by name. Storage lists none.
        foreach (PlayerState p in player != null ? new[] { player } : allCrew && options.Source != InventorySource.Storage ? display.Players.OrderByDescending(p => p.Id == display.LocalId).ThenBy(p => p.Name).Take(3).ToArray() : Array.Empty<PlayerState>())
        {
            // Vitals count only when the player shares and the inventory timestamp is within 10
            // seconds of Now.
            bool fresh = p.Sharing && Telemetry.IsFresh(p.InventoryAt, Now, 10); Color color = PlayerColor(p);
            using (SolidBrush marker = new(color)) g.FillEllipse(marker, x, y+5, 6, 6);
            TextAt(g, p.Id == display.LocalId ? "You" : Telemetry.CleanName(p.Name), x + 12, y, smallFont, color, 112);
            // A downed player shows 0. Stale data uses -1, which shows a dash and an empty bar.
            double health = p.IsDown ? 0 : fresh ? p.Health : -1;
            Bar(g, new Rectangle(x + 128, y + 5, 61, 5), health, VitalColors.For(health, VitalColors.Normal("HP"), muted));
            TextAt(g, p.IsDown ? "DOWN" : "HP " + Percent(health), x + 195, y, smallFont, VitalColors.For(health, VitalColors.Normal("HP"), muted), 61);
            string id = p.Id; actions.Add((new Rectangle(x, y, width, 18), () => SelectPlayer(id))); y += 20;
        }
        if (player != null)
        {
            if (player.Sharing && Telemetry.IsFresh(player.InventoryAt, Now, 10)) { VitalText(g, "Food", player.Hunger, x, y, width/2); VitalText(g, "Water", player.Thirst, x + width/2, y, width/2); }
            else TextAt(g, "Vitals unavailable · needs bridge", x, y, smallFont, muted, width);
            y += 20; TextAt(g, "Holding: " + (string.IsNullOrEmpty(player.HeldItem) ? "none visible" : Telemetry.CleanName(player.HeldItem)), x, y, smallFont, muted, width); y += 20;
        }
        // Keep the typed filter pinned to its row. Only the item rows scroll with the mouse wheel.
        search.Bounds = new Rectangle(x, y, width - 45, 24);
        // Outside interactive mode the real text box is hidden and a painted button shows the
        // filter text. Clicking it enters interactive mode.
        search.Visible = state.Interactive;
        if (!state.Interactive) Button(g, new Rectangle(x, y, width - 45, 24), search.Text.Length > 0 ? search.Text : "Search · enable interaction", () => Execute(OverlayAction.Interact));
        Button(g, new Rectangle(x + width - 40, y, 40, 24), options.SortQuantity ? "Qty ↓" : "A–Z", () => { options.SortQuantity = !options.SortQuantity; itemScroll = 0; SavePreferences(); });
        y += 31;
        // The item source is the combined totals, one player's visible items, or one storage's
        // visible items.
        ItemStack[] source = allCrew ? aggregate.Items : player != null ? Telemetry.VisibleItems(player, Now) : StorageInventory.VisibleItems(storage, Now);
        Button(g, new Rectangle(x, y, width, 23), category + "  ▾", () => OpenCategories(new Point(x, y + 23)), teal);
        y += 28;
        var items = InventoryView.Filter(source, search.Text, options.SortQuantity, category);
        // Rows fit between y and 55 px above the panel bottom at 23 px each: y 200 with a limit of
        // 500 gives 13 rows.
        int bottom = rect.Bottom - 55; int rows = Math.Max(0, (bottom - y) / 23);
        // Keeps the last page full: 40 items with 13 rows allows at most 27. This also pulls back
        // any overshoot from the down button.
        itemScroll = Math.Clamp(itemScroll, 0, Math.Max(0, items.Length - Math.Max(1, rows)));
        if (items.Length == 0 && rows > 0) TextAt(g, search.Text.Length > 0 ? "No matching items" : "No available items", x, y, bodyFont, muted, width);
        foreach (ItemStack item in items.Skip(itemScroll).Take(rows))
        {
            TextAt(g, item.Name, x, y, bodyFont, ink, width - 114);
            TextAt(g, ItemCategories.Resolve(item.Id, item.Category), x + width - 112, y + 2, smallFont, muted, 72);
            TextAt(g, item.Amount.ToString(), x + width - 43, y, bodyFont, teal, 43);
            y += 23;
        }
        if (rows == 0) TextAt(g, "Increase size to see item rows", x, rect.Bottom - 70, smallFont, gold, width);
        TextAt(g, $"{items.Length} types · {items.Sum(item => (long)item.Amount)} items", x, rect.Bottom - 49, smallFont, muted, width - 62);
        // Paging moves by a whole page. The down button may overshoot, and the clamp above
        // corrects it on the next paint.
        if (items.Length > rows) { Button(g, new Rectangle(x + width-54, rect.Bottom-52, 24, 22), "↑", () => itemScroll = Math.Max(0, itemScroll - Math.Max(1, rows))); Button(g, new Rectangle(x + width-26, rect.Bottom-52, 24, 22), "↓", () => itemScroll = itemScroll + Math.Max(1, rows)); }
        TextAt(g, "Bridge 1.2+ shares automatically", x, rect.Bottom - 23, smallFont, teal, width);
    }

    protected override void Dispose(bool disposing)
    {
        // The disposed flag makes cleanup run once. It also stops ApplyMode and update notices
        // afterwards. The tray icon is hidden before it is disposed.
        if (disposing && !disposed) { disposed = true; timer.Dispose(); shortcuts?.Dispose(); tray.Visible = false; tray.Dispose(); titleFont.Dispose(); bodyFont.Dispose(); smallFont.Dispose(); }
        base.Dispose(disposing);
    }

    private string PreferencesPath => Path.Combine(folder, "desktop-settings.json");
    /// <summary>
    /// Unix time in seconds with a millisecond fraction, the same unit passed as now to the feed
    /// and freshness checks.
    /// </summary>
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}
