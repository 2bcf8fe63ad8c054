/*
 * Collects a machine's name, kind, control, lathe G code system, optional max rpm, manual Z flag
 * and two optional folders, then validates them into a MachineSetup plus a separate watch folder.
 * The Type box decides which fields are enabled and, until the user types a name, what the default
 * name is. MachineSetupForm hosts the panel, calls TryRead when Add machine is clicked, and closes
 * with OK only when that read succeeds.
 */
using ShopToolkit.Core;

namespace LanriLio.App;

/// <summary>
/// The machine setup fields. Read them with TryRead.
/// </summary>
public sealed class MachineSetupPanel : UserControl
{
    private readonly TextBox _name = new() { Width = 260, Text = "Lathe 1" };
    private readonly ComboBox _kind = new() { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _control = new() { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _gsys = new() { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _maxRpm = new() { Width = 120 };
    private readonly CheckBox _manualZ = new() { Text = "Z is manual (knee mill quill)", AutoSize = true };
    private readonly TextBox _refs = new() { Width = 300 };
    private readonly TextBox _watch = new() { Width = 300 };
    /// <summary>
    /// Set only when the name changes while its box has focus, so the programmatic renames on a
    /// Type change don't count; once the user edits the name, switching Type stops overwriting it.
    /// </summary>
    private bool _nameTouched;

    public MachineSetupPanel()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _kind.Items.AddRange(new object[] { "Lathe (any: 2 axis, live tool, twin spindle, Swiss)",
                                            "Mill (VMC, HMC, knee mill, 5 axis, router)" });
        // The index is set before the handler is attached, so the handler does not run here; that
        // is why _manualZ is disabled by hand further down.
        _kind.SelectedIndex = 0;
        _control.Items.AddRange(new object[] { "Fanuc, or Fanuc-style (Okuma OSP not yet)", "Haas" });
        _control.SelectedIndex = 0;
        _gsys.Items.AddRange(new object[] { "A", "B", "C", "Not sure" });
        _gsys.SelectedIndex = 0;

        _name.TextChanged += (_, _) => { if (_name.Focused) _nameTouched = true; };
        _kind.SelectedIndexChanged += (_, _) =>
        {
            // Index 0 is the lathe entry: the G code system applies only to lathes and manual Z
            // only to mills.
            bool lathe = _kind.SelectedIndex == 0;
            _gsys.Enabled = lathe; _manualZ.Enabled = !lathe;
            if (!_nameTouched) _name.Text = lathe ? "Lathe 1" : "Mill 1";
        };
        // Matches the starting lathe selection, since the Type handler has not run yet.
        _manualZ.Enabled = false;

        // Fixed columns: label, control, browse button.
        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill };
        Row(grid, "Machine name", _name, null);
        Row(grid, "Type", _kind, null);
        Row(grid, "Control", _control, null);
        Row(grid, "Fanuc G code system", _gsys, new Label
        {
            Text = "lathes; we also learn it from programs", AutoSize = true,
            ForeColor = Color.DimGray, Margin = new Padding(0, 8, 0, 0)
        });
        Row(grid, "Max spindle rpm", _maxRpm, null);
        // The empty label keeps the checkbox in the control column.
        Row(grid, "", _manualZ, null);
        Row(grid, "Reference programs", _refs, Browse(_refs));
        Row(grid, "CAM output folder", _watch, Browse(_watch));

        var note = new Label
        {
            AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = Color.DimGray,
            Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10),
            Text = "Only the name and type are required. Reference programs are optional: they " +
                   "help the toolkit learn how this machine is set up (G code system, tool length " +
                   "offsets). The CAM output folder is watched, so every program posted there is " +
                   "checked. Programs are read where they are and never changed."
        };

        // Docking is laid out from the back of the z-order, so the note, added last, takes the top
        // edge and the grid fills the rest.
        Controls.Add(grid);
        Controls.Add(note);
    }

    /// <summary>
    /// Cancelling the folder dialog leaves the target text as it was.
    /// </summary>
    private static Button Browse(TextBox target)
    {
        var b = new Button { Text = "Browse...", AutoSize = true };
        b.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog();
            if (d.ShowDialog() == DialogResult.OK) target.Text = d.SelectedPath;
        };
        return b;
    }

    /// <summary>
    /// The grid has three columns and wraps to a new row after every third control, so a blank
    /// label fills a missing extra to keep later rows aligned.
    /// </summary>
    private static void Row(TableLayoutPanel grid, string label, Control c, Control? extra = null)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 10, 0) });
        grid.Controls.Add(c);
        grid.Controls.Add(extra ?? new Label { AutoSize = true });
    }

    /// <summary>Reads the form. False, after a message box, when the input is bad.</summary>
    public bool TryRead(IWin32Window owner, out MachineSetup? setup, out string? watchFolder)
    {
        // Both outputs are null on every false return.
        setup = null; watchFolder = null;
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            MessageBox.Show(owner, "Give the machine a name.", "Machining Doctor");
            return false;
        }
        double? maxRpm = null;
        if (!string.IsNullOrWhiteSpace(_maxRpm.Text))
        {
            // Uses the current culture; "0", "-5" or "abc" are rejected, while empty text means no
            // limit.
            if (!double.TryParse(_maxRpm.Text, out double v) || v <= 0)
            {
                MessageBox.Show(owner, "Max rpm must be a number, or leave it empty.", "Machining Doctor");
                return false;
            }
            maxRpm = v;
        }
        foreach (var box in new[] { _refs, _watch })
        {
            // Whitespace-only text counts as empty; the existence check uses the trimmed path, but
            // the message shows the raw text.
            if (!string.IsNullOrWhiteSpace(box.Text) && !Directory.Exists(box.Text.Trim()))
            {
                MessageBox.Show(owner, "Folder not found:\n" + box.Text, "Machining Doctor");
                return false;
            }
        }
        bool lathe = _kind.SelectedIndex == 0;
        // Control index 1 maps to "haas" and anything else to "fanuc". A lathe gets "A", "B" or
        // "C", or "?" for Not sure, and a mill gets "". ManualAxes holds "Z" only for a mill with
        // the box checked.
        setup = new MachineSetup
        {
            Name = _name.Text.Trim(),
            Kind = lathe ? "lathe" : "mill",
            Control = _control.SelectedIndex == 1 ? "haas" : "fanuc",
            GCodeSystem = lathe ? (_gsys.SelectedIndex == 3 ? "?" : (string)_gsys.SelectedItem!) : "",
            MaxRpm = maxRpm,
            ManualAxes = lathe || !_manualZ.Checked ? new() : new() { "Z" },
            ReferenceFolder = string.IsNullOrWhiteSpace(_refs.Text) ? null : _refs.Text.Trim()
        };
        // The watch folder is returned separately and is not stored in the MachineSetup.
        watchFolder = string.IsNullOrWhiteSpace(_watch.Text) ? null : _watch.Text.Trim();
        return true;
    }
}

/// <summary>
/// The window that adds a machine.
/// </summary>
public sealed class MachineSetupForm : Form
{
    /// <summary>
    /// Both properties are set only after a successful TryRead, so a cancelled dialog leaves them
    /// null.
    /// </summary>
    public MachineSetup? Result { get; private set; }
    public string? WatchFolder { get; private set; }
    private readonly MachineSetupPanel _panel = new() { Dock = DockStyle.Fill };

    public MachineSetupForm(string shopData)
    {
        Text = "Machining Doctor: add a machine";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 10f);
        Padding = new Padding(14);

        // With DialogResult None a click does not close the form, so bad input keeps it open. As
        // AcceptButton, Enter runs the same validation.
        var ok = new Button { Text = "Add machine", AutoSize = true, DialogResult = DialogResult.None };
        ok.Click += (_, _) =>
        {
            if (!_panel.TryRead(this, out var setup, out var watch)) return;
            Result = setup; WatchFolder = watch;
            DialogResult = DialogResult.OK;
        };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        // The buttons are added after the panel, so they dock to the bottom first and the panel
        // fills what remains.
        Controls.Add(_panel);
        Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
    }
}
