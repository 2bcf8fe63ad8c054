/*
 * Runs the per-user install or update from a small dialog and reports each step in a log list. One
 * button does two jobs: its first click calls Installer.Install, and once that returns without
 * throwing, the _done flag turns the same button into Finish, which can launch the installed copy.
 * Install runs on the UI thread, so the log callback repaints each line as it arrives. If Install
 * throws, the message is logged and the Cancel button, relabelled Close, becomes the only way out.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LanriLio.App;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// A MaximumSize height of 0 with width 520 makes the label wrap at 520 pixels and grow
    /// downwards as needed.
    /// </summary>
    readonly Label _body = new() { AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 0, 0, 12) };
    /// <summary>
    /// With IntegralHeight off, the list keeps exactly 110 pixels instead of snapping to whole
    /// rows. It stays hidden until the install starts.
    /// </summary>
    readonly ListBox _log = new() { Width = 520, Height = 110, Visible = false, IntegralHeight = false };
    readonly CheckBox _start = new() { Text = "Start the toolkit now", Checked = true, AutoSize = true, Visible = false };
    readonly Button _go = new() { AutoSize = true };
    readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
    /// <summary>
    /// Set only after Installer.Install succeeds, so the next click on _go finishes the dialog
    /// instead of installing again.
    /// </summary>
    bool _done;

    public InstallerForm()
    {
        Text = Installer.ProductName + " " + Installer.Version + " setup";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 10f);
        Padding = new Padding(18);

        // Read once, when the dialog is built, to pick the Update or Install wording.
        var installed = Installer.IsInstalled();

        var title = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14f),
            Text = Installer.ProductName,
            Margin = new Padding(0, 0, 0, 2),
        };
        var byline = new Label
        {
            AutoSize = true,
            Text = "Built by Alex Morgan",
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 10),
        };
        _body.Text =
            (installed
                ? "Updates the toolkit on this PC. Your machines, ShopData and settings stay as they are.\n\n"
                : "Checks your CNC programs for common mistakes before they run, with links to Machining Doctor's calculators.\n\n")
            + "Installs for you only (no administrator needed):\n"
            + "  - the toolkit, with an icon by the clock\n"
            + "  - Machining Doctor buttons in Mastercam, if Mastercam is on this PC\n"
            + "  - a Start menu entry; it starts with Windows\n\n"
            + "Nothing is sent anywhere. Uninstall any time from Windows Settings > Apps.";
        _go.Text = installed ? "Update" : "Install";
        _go.Click += (_, _) => Go();

        var content = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            Dock = DockStyle.Fill,
        };
        content.Controls.Add(title);
        content.Controls.Add(byline);
        content.Controls.Add(_body);
        content.Controls.Add(_log);
        content.Controls.Add(_start);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Dock = DockStyle.Bottom, Margin = new Padding(0, 12, 0, 0),
        };
        buttons.Controls.Add(_go);
        buttons.Controls.Add(_cancel);

        Controls.Add(content);
        Controls.Add(buttons);
        // Enter presses _go. Escape or the Cancel button closes the dialog with
        // DialogResult.Cancel, because _cancel carries that result.
        AcceptButton = _go;
        CancelButton = _cancel;
    }

    void Go()
    {
        if (_done)
        {
            // The installed exe starts through the shell with the install folder as its working
            // directory, so it does not depend on where setup was run from.
            if (_start.Checked)
                Process.Start(new ProcessStartInfo(Installer.InstalledExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Installer.InstallDir,
                });
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // Both buttons are disabled so the user can neither start a second install nor close the
        // dialog partway through.
        _go.Enabled = false;
        _cancel.Enabled = false;
        _log.Visible = true;
        UseWaitCursor = true;
        try
        {
            Installer.Install(line =>
            {
                _log.Items.Add(line);
                // Scrolls to the newest line. Refresh paints it at once, since the UI thread is
                // busy inside Install.
                _log.TopIndex = _log.Items.Count - 1;
                _log.Refresh();
            });
            _done = true;
            _body.Text = "Installed. Look for the MD icon by the clock.\n\n"
                + "The first time it starts, a short guide sets up your first machine and the Mastercam buttons.";
            _start.Visible = true;
            _go.Text = "Finish";
            _go.Enabled = true;
        }
        catch (Exception ex)
        {
            // _go stays disabled and _done stays false here, so setup cannot be retried from this
            // dialog.
            _log.Items.Add("Setup stopped: " + ex.Message);
            _cancel.Text = "Close";
            _cancel.Enabled = true;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
