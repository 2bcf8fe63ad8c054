/*
 * Runs a three-step dialog: Mastercam ribbon instructions, a machine setup form, and a try-it page
 * that checks a bundled sample program. Every page change goes through GoTo, which clamps the
 * index and sets the buttons and step label. On the machine step, Next only advances once the
 * caller's addMachine delegate succeeds. The name it returns and the chosen kind are kept for the
 * last page and the sample check. Finish closes with OK, while Skip or Escape closes with Cancel.
 */
using ShopToolkit.Core;

namespace LanriLio.App;

/// <summary>First-run guide: finds the Mastercam buttons, sets up a machine, and
/// checks a sample program.</summary>
public sealed class FirstRunWizard : Form
{
    /// <summary>
    /// Supplied by the caller. It gets the setup and custom path read from the form and returns the
    /// machine name, which is later used to find that machine's folder under the shop data.
    /// </summary>
    private readonly Func<MachineSetup, string, string> _addMachine;
    private readonly string _shopData;
    private readonly Panel[] _pages;
    /// <summary>
    /// Both stay null until a machine is added. The last page and CheckSample treat null as nothing
    /// to check.
    /// </summary>
    private string? _addedMachine, _addedKind;
    private int _page;
    private readonly Button _back = new() { Text = "< Back", AutoSize = true };
    private readonly Button _next = new() { Text = "Next >", AutoSize = true };
    /// <summary>
    /// A DialogResult on the button makes a click close the dialog with Cancel without any handler.
    /// As the CancelButton, it also answers Escape.
    /// </summary>
    private readonly Button _skip = new() { Text = "Skip for now", AutoSize = true, DialogResult = DialogResult.Cancel };
    private readonly Label _step = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly MachineSetupPanel _machine = new();
    private readonly Label _tryNote = new() { AutoSize = true, MaximumSize = new(600, 0) };

    public FirstRunWizard(string shopData, bool machineExists, Func<MachineSetup, string, string> addMachine)
    {
        _shopData = shopData;
        _addMachine = addMachine;
        Text = "SolriRo: getting started";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new(700, 500);
        Padding = new(18);

        // Order matters: GoTo and Next treat index 1 as the machine step and index 2 as the try
        // step.
        _pages = new[] { MastercamPage(), MachinePage(machineExists), TryPage() };
        var host = new Panel { Dock = DockStyle.Fill };
        foreach (var p in _pages) { p.Dock = DockStyle.Fill; p.Visible = false; host.Controls.Add(p); }

        // Right-to-left flow places the first control added at the far right, so Next sits
        // rightmost, then Back, then Skip.
        var nav = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
        nav.Controls.Add(_next);
        nav.Controls.Add(_back);
        nav.Controls.Add(_skip);
        var left = new Panel { Dock = DockStyle.Bottom, Height = 28 };
        left.Controls.Add(_step);

        // Host is added before the bottom-docked panels so its Fill takes only the space they
        // leave.
        Controls.Add(host);
        Controls.Add(left);
        Controls.Add(nav);

        _back.Click += (_, _) => GoTo(_page - 1);
        _next.Click += (_, _) => Next();
        CancelButton = _skip;
        GoTo(0);
    }

    private static Label Title(string t) => new()
    {
        Text = t, AutoSize = true, Font = new Font("Segoe UI Semibold", 14F), Dock = DockStyle.Top,
        Padding = new(0, 0, 0, 10),
    };

    private static Label Body(string t) => new()
    {
        Text = t, AutoSize = true, MaximumSize = new(640, 0), Dock = DockStyle.Top,
        Padding = new(0, 0, 0, 10),
    };

    private Panel MastercamPage()
    {
        var page = new Panel();
        // Whether this list is empty decides between the ribbon instructions and the no-Mastercam
        // text. It also hides or shows the folder button and changes the title.
        var versions = Installer.MastercamWithButtons();
        var body = Body(versions.Count > 0
            ? $"The SolriRo buttons are installed in {string.Join(", ", versions)}. Put them on the ribbon once:"
              + "\n\n1. In Mastercam: File > Options > Customize Ribbon."
              + "\n2. In \"Choose commands from\", pick Scripts (Add-Ins in some versions)."
              + "\n3. Make a new group on a tab you use (for example SolriRo), add"
              + "\n    SolriRo_PostAndCheck, SolriRo_ToolLibrary, SolriRo_Setup"
              + " and SolriRo_Calculators, and click OK."
              + "\n\nPostAndCheck posts the open part and checks it. ToolLibrary builds a lathe tool library from your tooling"
              + " sheet or an NC program. Setup adds a machine. Calculators opens SolriRo's calculators."
              + "\nThe button pictures are md_button_16.png and md_button_32.png,"
              + " in the same Add-Ins folder."
            : "Mastercam was not found on this PC. That is fine: the toolkit checks every program your CAM posts"
              + " to a folder you pick in the next step, and any file you open with \"Check a program...\" from"
              + " the MD icon by the clock."
              + "\n\nIf you install Mastercam later, run the toolkit setup again to add the buttons.");
        var reveal = new Button
        {
            Text = "Open the Add-Ins folder", AutoSize = true, Dock = DockStyle.Top, Visible = versions.Count > 0,
        };
        reveal.Click += (_, _) =>
        {
            // Picks the last Add-Ins folder that holds the PostAndCheck script; if none does, the
            // click does nothing.
            var dir = Installer.MastercamAddInFolders()
                .LastOrDefault(d => File.Exists(Path.Combine(d, "SolriRo_PostAndCheck.csx")));
            if (dir != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        };
        // Top-docked controls stack in reverse of the order they are added, so the title added
        // last shows at the top, then the body, then the button.
        page.Controls.Add(reveal);
        page.Controls.Add(body);
        page.Controls.Add(Title(versions.Count > 0 ? "1. Mastercam buttons" : "1. Your CAM"));
        return page;
    }

    /// <summary>
    /// Uses the _machine field rather than a local so TryAddMachine can read this same panel when
    /// Next is pressed.
    /// </summary>
    private Panel MachinePage(bool machineExists)
    {
        var page = new Panel();
        _machine.Dock = DockStyle.Top;
        page.Controls.Add(_machine);
        page.Controls.Add(Body(machineExists
            ? "You already have a machine set up. Add another here, or click Skip for now."
            : "The free toolkit checks one machine. Name it and pick the type; the rest is optional."));
        page.Controls.Add(Title("2. Your first machine"));
        return page;
    }

    private Panel TryPage()
    {
        var page = new Panel();
        var sample = new Button { Text = "Check the sample program", AutoSize = true, Dock = DockStyle.Top };
        sample.Click += (_, _) => CheckSample();
        var outro = Body("\nFrom now on the MD icon by the clock does the work: it checks what your CAM posts,"
                         + " and the Check button in Mastercam checks the open part. Right-click the icon to"
                         + " add machines, check a file, or open the calculators."
                         + "\n\nNothing leaves this PC.");
        page.Controls.Add(outro);
        page.Controls.Add(sample);
        page.Controls.Add(_tryNote);
        _tryNote.Dock = DockStyle.Top;
        page.Controls.Add(Title("3. Try it"));
        return page;
    }

    private void GoTo(int page)
    {
        // Clamps to 0 through Length-1, so Back on the first page cannot leave the range; with
        // three pages, GoTo(3) lands on 2.
        _page = Math.Max(0, Math.Min(page, _pages.Length - 1));
        for (int i = 0; i < _pages.Length; i++) _pages[i].Visible = i == _page;
        // Back is also off on step 3, so the user cannot return to the machine step, where Next
        // would run TryAddMachine again.
        _back.Enabled = _page > 0 && _page != 2;
        _next.Text = _page == _pages.Length - 1 ? "Finish" : _page == 1 ? "Add machine >" : "Next >";
        _step.Text = $"Step {_page + 1} of {_pages.Length}";
        if (_page == 2)
        {
            // Recomputed on each visit; the null branch covers reaching this step without a
            // recorded machine name.
            _tryNote.Text = _addedMachine == null
                ? "No machine was added, so there is nothing to check yet. Add one later from the MD icon by the clock."
                : $"{_addedMachine} is set up. Here is a short {_addedKind} program with one planted mistake,"
                  + " checked the way your own programs will be.";
        }
    }

    private void Next()
    {
        // On the machine step, a failed read or add keeps the user on that step.
        if (_page == 1 && !TryAddMachine()) return;
        // On the last page, setting DialogResult closes the modal dialog and returns OK to the
        // caller.
        if (_page == _pages.Length - 1) { DialogResult = DialogResult.OK; return; }
        GoTo(_page + 1);
    }

    private bool TryAddMachine()
    {
        if (!_machine.TryRead(this, out var setup, out var customPath)) return false;
        try
        {
            _addedMachine = _addMachine(setup, customPath);
            _addedKind = setup.Kind;
            return true;
        }
        catch (Exception ex)
        {
            // Errors from the delegate are shown, and Next stays on step 2 so the entry can be
            // corrected.
            MessageBox.Show(this, "Could not add the machine:\n" + ex.Message, "SolriRo");
            return false;
        }
    }

    private void CheckSample()
    {
        // With no machine there is no folder to check against, so the button does nothing.
        if (_addedMachine == null) return;
        try
        {
            // The mill kind gets the mill sample; every other kind gets the lathe sample.
            string sample = Path.Combine(AppContext.BaseDirectory, "samples",
                _addedKind == "mill" ? "sample_mill.nc" : "sample_lathe.nc");
            // When the sample is missing, the installer's writer runs on the app directory before
            // the check.
            if (!File.Exists(sample)) Installer.WriteFiles(AppContext.BaseDirectory, false);
            // The check uses the added machine's folder under the shop data and the library beside
            // the executable.
            var store = new MachineStore(ShopData.MachineDir(_shopData, _addedMachine));
            var result = store.Check(sample, AppSettings.LibraryDir);
            // Shown modeless with the wizard as owner, so the wizard stays usable while the
            // results are open.
            new ResultsPanel(result, _addedMachine, store, sample).Show(this);
        }
        catch (Exception ex)
        {
            // Any failure in finding, writing or checking the sample is reported without closing
            // the wizard.
            MessageBox.Show(this, "Could not check the sample:\n" + ex.Message, "SolriRo");
        }
    }
}
