/*
 * Builds an editable draft from the caller's options and fills the fixed controls from it. It then
 * adds one label and one capture box per OverlayAction, so the form's height follows the number of
 * actions. Key presses write straight into the draft, while size, opacity and the check box are
 * read back only when Save runs. Save checks the shortcuts before calling the callback, so Cancel
 * or a refused set never reaches the caller.
 */
using System.Text.Json;

namespace RaftNavigator.Desktop;

/// <summary>
/// Edits map size, opacity, OnlyWithRaft and the shortcuts on a copy of the options. Save hands the
/// copy to the callback, which returns "" when it took it, or a message the dialog shows.
/// </summary>
public sealed class SettingsForm : Form
{
    readonly DesktopOptions draft;
    readonly Func<DesktopOptions, string> save;
    readonly ComboBox size = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(170, 16), Width = 100 };
    readonly NumericUpDown opacity = new() { Minimum = 40, Maximum = 100, Location = new Point(170, 48), Width = 100 };
    readonly CheckBox onlyWithRaft = new() { Text = "Show only while Raft is focused", AutoSize = true, Location = new Point(16, 80) };
    readonly Label message = new() { ForeColor = Color.Firebrick, Location = new Point(16, 0), Size = new Size(368, 48) };

    public SettingsForm(DesktopOptions options, Func<DesktopOptions, string> save)
    {
        // The serialize/deserialize round trip with Feed.Json gives a copy that shares no
        // Shortcuts dictionary with the caller, so edits followed by Cancel leave the original
        // options untouched.
        draft = JsonSerializer.Deserialize<DesktopOptions>(JsonSerializer.Serialize(options, Feed.Json), Feed.Json)!;
        this.save = save;
        Text = "Raft Navigator — Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        size.Items.AddRange([280, 320, 400, 480]);
        // A MapSize outside the four listed values selects nothing, and Save then keeps that value
        // because the pattern check on SelectedItem fails.
        size.SelectedItem = draft.MapSize;
        // NumericUpDown throws for a Value outside 40..100, hence the clamp: Opacity .25 gives 25
        // and shows as 40.
        opacity.Value = (decimal)Math.Clamp(Math.Round(draft.Opacity * 100), 40, 100);
        onlyWithRaft.Checked = draft.OnlyWithRaft;
        Controls.AddRange([new Label { Text = "Map size (px)", Location = new Point(16, 19), AutoSize = true }, size,
            new Label { Text = "Opacity (%)", Location = new Point(16, 51), AutoSize = true }, opacity, onlyWithRaft,
            new Label { Text = "Shortcuts · click a box, then press the keys", Location = new Point(16, 112), AutoSize = true }]);
        int y = 136;
        // Rows sit 28 px apart starting at 136, so y ends just below the last row: with 11 actions
        // it is 444, and the client area is 536 high.
        foreach (OverlayAction action in Enum.GetValues<OverlayAction>())
        {
            TextBox box = new() { ReadOnly = true, Location = new Point(170, y), Width = 214, Text = draft.Shortcuts.TryGetValue(action, out Shortcut current) ? current.ToString() : "" };
            box.KeyDown += (_, e) =>
            {
                e.Handled = e.SuppressKeyPress = true;
                // Holding Ctrl, Alt or Shift on its own stores nothing, so a modifier is never
                // saved as the main key.
                if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu) return;
                // Only the Alt, Control and Shift flags come from this box, never Win. For
                // example, Ctrl+Shift+F8 gives 2|4 = 6.
                draft.Shortcuts[action] = new Shortcut((e.Alt ? 1 : 0) | (e.Control ? 2 : 0) | (e.Shift ? 4 : 0), e.KeyCode);
                box.Text = draft.Shortcuts[action].ToString();
            };
            Controls.AddRange([new Label { Text = ShortcutCatalog.Name(action), Location = new Point(16, y + 3), AutoSize = true }, box]);
            y += 28;
        }
        message.Top = y + 4;
        // Save has no DialogResult, so the form closes only through Save(), and only after the
        // callback accepts.
        Button ok = new() { Text = "Save", Location = new Point(228, y + 56) }, cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(309, y + 56) };
        ok.Click += (_, _) => Save();
        Controls.AddRange([message, ok, cancel]);
        CancelButton = cancel;
        ClientSize = new Size(400, y + 92);
    }

    void Save()
    {
        if (size.SelectedItem is int map) draft.MapSize = map;
        draft.Opacity = (double)opacity.Value / 100;
        draft.OnlyWithRaft = onlyWithRaft.Checked;
        string[] problems = ShortcutCatalog.Validate(draft.Shortcuts);
        string result = problems.Length > 0 ? string.Join(Environment.NewLine, problems) : save(draft);
        // A non-empty result keeps the dialog open with the draft as edited, so the user can fix
        // it and save again.
        if (result.Length > 0) { message.Text = result; return; }
        DialogResult = DialogResult.OK;
        Close();
    }
}
