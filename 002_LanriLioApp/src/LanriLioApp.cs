/*
 * Runs a Windows Forms tray app that checks NC program files against machines kept in a shop data
 * folder. Each configured watch folder gets a watcher, and the watchers record created, changed or
 * renamed files in a shared pending map under a lock. A 500 ms UI timer drains that map once a
 * file's size has held steady for two seconds and hands the file to Check, which runs the machine
 * store's check and shows a results panel. A background thread also accepts one-line requests over
 * a named pipe and posts them to the UI context for Handle. The settings object is loaded once,
 * changed by menu actions and setup, and saved after each change.
 */
using ShopToolkit.Core;
using System.Diagnostics;
using System.IO.Pipes;
namespace LanriLio.App;

/// <summary>Tray app: watches one triggers folder per machine, checks whatever lands using what was learned on that machine, and shows a native panel.</summary>
public sealed class TrayApp : ApplicationContext
{
    readonly NotifyIcon _icon;
    readonly SynchronizationContext _ui;
    readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Keyed by full path. Size -1 means not yet measured, so the next Drain records the real size
    /// and restarts the wait. Watcher threads write it and Drain reads it, so every access locks on
    /// it.
    /// </summary>
    readonly Dictionary<string, (long Size, DateTime Since, string Machine)> _pending = [];
    /// <summary>
    /// Last write time already checked for each path, so repeated events for an unchanged file do
    /// not check it again; only used on the UI thread.
    /// </summary>
    readonly Dictionary<string, DateTime> _done = [];
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 500 };
    AppSettings _s = AppSettings.Load();
    /// <summary>
    /// MinValue makes the first Drain run the pending-update check at once.
    /// </summary>
    DateTime _lastPendingCheck = DateTime.MinValue;

    public TrayApp()
    {
        // Captured on the constructing thread so the pipe thread can post Handle back to the UI
        // thread; a new WinForms context is used if none is installed yet.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        ShopData.Create(_s.ShopData);
        _s.Save();

        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath!) ?? SystemIcons.Application,
            Text = "SolriRo Shop Toolkit (Free)",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _icon.DoubleClick += (_, _) => OpenFolder(_s.ShopData);
        _tick.Tick += (_, _) => Drain();
        _tick.Start();
        StartWatchers();

        // Background, so this thread does not keep the process alive after ExitThread.
        new Thread(PipeLoop) { IsBackground = true }.Start();

        // No machine yet: jump straight into the first machine wizard so an
        // operator who never sees the tray is never stuck.
        if (!_s.FirstRunDone && ShopData.Machines(_s.ShopData).Count == 0)
        {
            // A one-shot timer fires only once the message loop runs, so the wizard opens after
            // the constructor returns; the timer stops and disposes itself on its first tick.
            var once = new System.Windows.Forms.Timer { Interval = 400 };
            once.Tick += (_, _) => { once.Stop(); once.Dispose(); GettingStarted(); };
            once.Start();
        }
    }

    ContextMenuStrip BuildMenu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Getting started...", null, (_, _) => GettingStarted());
        m.Items.Add("Add machine...", null, (_, _) => Setup());

        var machinesMenu = new ToolStripMenuItem("Default machine for Mastercam");
        foreach (var name in ShopData.Machines(_s.ShopData))
        {
            var item = new ToolStripMenuItem(name) { Checked = name == _s.DefaultMachine };
            // Each lambda captures its own name; the menu is rebuilt so the check mark moves to
            // the new default.
            item.Click += (_, _) =>
            {
                _s.DefaultMachine = name;
                _s.Save();
                _icon.ContextMenuStrip = BuildMenu();
            };
            machinesMenu.DropDownItems.Add(item);
        }
        // With no machines the submenu is shown disabled rather than empty.
        if (machinesMenu.DropDownItems.Count == 0) machinesMenu.Enabled = false;
        m.Items.Add(machinesMenu);

        m.Items.Add("Relearn all machines", null, (_, _) => Relearn());
        m.Items.Add("Check a program...", null, (_, _) => PickAndCheck());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Open ShopData folder", null, (_, _) => OpenFolder(_s.ShopData));
        m.Items.Add("SolriRo calculators", null, (_, _) => Open(Calculators.Index));
        m.Items.Add("About", null, (_, _) => System.Windows.Forms.MessageBox.Show(
            $"SolriRo Shop Toolkit {Installer.Version} (Free)\n\nBuilt by Pat Lane\nshoptools.example", "About"));
        m.Items.Add("About the full toolkit", null, (_, _) => System.Windows.Forms.MessageBox.Show(
            TrayApp.FullPitch, "SolriRo Shop Toolkit (Free)"));
        var pause = new ToolStripMenuItem("Pause checking") { Checked = _s.Paused };
        // While paused, Drain still consumes ready files and records them as done, it only skips
        // Check, so files that land during a pause are not checked when checking resumes.
        pause.Click += (_, _) => { _s.Paused = !_s.Paused; _s.Save(); pause.Checked = _s.Paused; };
        m.Items.Add(pause);
        m.Items.Add(new ToolStripSeparator());
        // The icon is hidden before ExitThread so it does not linger in the tray.
        m.Items.Add("Exit", null, (_, _) => { _icon.Visible = false; ExitThread(); });
        return m;
    }

    void StartWatchers()
    {
        // Old watchers are disposed first so calling this again after adding a machine does not
        // double the events.
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        foreach (var kv in _s.WatchFolders)
        {
            string machine = kv.Key, folder = kv.Value;
            // Missing folders are skipped and only picked up on a later call.
            if (!Directory.Exists(folder)) continue;
            var w = new FileSystemWatcher(folder) { EnableRaisingEvents = true, IncludeSubdirectories = false };
            // Every event resets the entry to size -1 and now, so any further write restarts the
            // stability wait.
            FileSystemEventHandler h = (_, e) => { lock (_pending) _pending[e.FullPath] = (-1, DateTime.UtcNow, machine); };
            w.Created += h;
            w.Changed += h;
            // Renames are recorded under the new path.
            w.Renamed += (_, e) => { lock (_pending) _pending[e.FullPath] = (-1, DateTime.UtcNow, machine); };
            _watchers.Add(w);
        }
    }

    void Drain()
    {
        // Pick up a pending Mastercam button update every ten seconds,
        // quietly, while the tray stands by. It is ready the next time
        // Mastercam starts, never during a session.
        if ((DateTime.UtcNow - _lastPendingCheck).TotalSeconds >= 10)
        {
            // Set before the call, so a failing update is retried no sooner than ten seconds
            // later.
            _lastPendingCheck = DateTime.UtcNow;
            try
            {
                if (Installer.FinishPending())
                    _icon.ShowBalloonTip(5000, "SolriRo",
                        "The Mastercam buttons are updated. They are ready the next time you start Mastercam.", ToolTipIcon.Info);
            }
            catch { /* try again later, quietly */ }
        }
        var ready = new List<(string File, string Machine)>();
        lock (_pending)
        {
            // Snapshot, because the loop removes and overwrites entries.
            foreach (var kv in _pending.ToList())
            {
                // Deleted files and files NcFiles.IsNc rejects are dropped.
                if (!File.Exists(kv.Key) || !NcFiles.IsNc(kv.Key)) { _pending.Remove(kv.Key); continue; }
                var size = new FileInfo(kv.Key).Length;
                var (oldSize, since, machine) = _pending[kv.Key];
                // Example: an entry starts at -1; the next tick measures 4096 and stamps now; once
                // later ticks still see 4096 and two seconds have passed, it is ready. Any size
                // change restarts the clock.
                if (size != oldSize) _pending[kv.Key] = (size, DateTime.UtcNow, machine);
                else if ((DateTime.UtcNow - since).TotalSeconds >= 2)
                {
                    ready.Add((kv.Key, machine));
                    _pending.Remove(kv.Key);
                }
            }
        }
        // Checks run outside the lock so watcher threads are not blocked while a check or dialog
        // runs.
        foreach (var r in ready)
        {
            var wt = File.GetLastWriteTimeUtc(r.File);
            // The same path with the same write time as its last check is skipped.
            if (_done.TryGetValue(r.File, out var prev) && prev == wt) continue;
            _done[r.File] = wt;
            if (!_s.Paused) Check(r.File, r.Machine);
        }
    }

    public void Handle(string request)
    {
        // check \t <file> \t <machine, optional> \t <post name, optional>
        var a = request.Split('\t');
        // Split always yields at least one element; a check with no path, an empty line or an
        // unknown word falls through to the balloon.
        if (a[0] == "check" && a.Length >= 2)
        {
            // An empty machine falls back to the shop default; the post name
            // is remembered for that machine the first time it arrives.
            var machine = a.Length > 2 && a[2] != "" ? a[2] : _s.DefaultMachine;
            var postName = a.Length > 3 ? a[3] : "";
            // Only the first machine seen for a post name is stored; later requests do not
            // overwrite it.
            if (postName != "" && machine != ""
                && !_s.MastercamMachines.ContainsKey(postName))
            {
                _s.MastercamMachines[postName] = machine;
                _s.Save();
            }
            Check(a[1], machine);
        }
        else if (a[0] == "setup") Setup();
        else if (a[0] == "exit") { _icon.Visible = false; ExitThread(); }
        else _icon.ShowBalloonTip(3000, "SolriRo Shop Toolkit", "Running. Right-click the icon for options.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Each server instance takes one connection and reads only its first line, then a new one is
    /// created; any error waits 500 ms before retrying.
    /// </summary>
    void PipeLoop()
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(Program.PipeName, PipeDirection.In);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                string? line = reader.ReadLine();
                // Post queues Handle on the UI thread and returns without waiting for it.
                if (line is not null) _ui.Post(_ => Handle(line), null);
            }
            catch { Thread.Sleep(500); }
        }
    }

    void Check(string file, string machine)
    {
        try
        {
            // With no machine given, a shop with exactly one machine uses it; otherwise the
            // operator is told to pick a default and nothing is checked.
            if (string.IsNullOrWhiteSpace(machine))
            {
                var all = ShopData.Machines(_s.ShopData);
                if (all.Count == 1) machine = all[0];
                else
                {
                    System.Windows.Forms.MessageBox.Show("Pick a default machine first: right-click the SolriRo icon, Default machine for Mastercam.", "SolriRo");
                    return;
                }
            }
            var store = new MachineStore(ShopData.MachineDir(_s.ShopData, machine));
            var result = store.Check(file, AppSettings.LibraryDir);
            // All is true for an empty list, so a result with no findings counts as clean and
            // shows no panel unless ShowCleanResult is set.
            if (result.Findings.All(f => f.Level == Level.Log) && !_s.ShowCleanResult) return;
            var panel = new ResultsPanel(result, machine, store, file);
            panel.Show();   // modeless, so the operator can keep working while it is up
        }
        catch (Exception ex)
        {
            // Any failure during the check is reported as a balloon with the file name instead of
            // propagating.
            _icon.ShowBalloonTip(6000, "SolriRo could not check " + Path.GetFileName(file), ex.Message, ToolTipIcon.Error);
        }
    }

    void PickAndCheck()
    {
        using var dlg = new OpenFileDialog { Title = "Check a program", Filter = "NC programs|*.nc;*.txt;*.tap;*.min;*.mpf;*.eia;*.cnc;*.prg;*.*" };
        if (dlg.ShowDialog() == DialogResult.OK) Check(dlg.FileName, _s.DefaultMachine);
    }

    // The free toolkit adds one machine; more machines need the full toolkit.
    void Setup()
    {
        if (ShopData.Machines(_s.ShopData).Count >= 1)
        {
            System.Windows.Forms.MessageBox.Show(
                "The free toolkit checks one machine.\n\n" + TrayApp.FullPitch, "SolriRo");
            return;
        }
        using var wizard = new MachineSetupForm(_s.ShopData);
        if (wizard.ShowDialog() != DialogResult.OK) return;
        var learned = AddMachine(wizard.Result, wizard.WatchFolder);
        // Mill machines skip this sentence; others report the learned dialect, with a confidence
        // of 0.87 shown as 87%.
        var gsys = wizard.Result.Kind == "mill" ? "" :
            $" G code system from programs: {learned.Dialect.GCodeSystem} ({learned.Dialect.Confidence:P0}).";
        System.Windows.Forms.MessageBox.Show(
            $"{wizard.Result.Name} is set up.\n\nLearned from {learned.ReferencePrograms} reference programs: " +
            $"{learned.Codes.Count} G and M codes, {learned.ToolMedians.Count} tool groups.{gsys}\n\nThe crash checks are on.\n\n" + TrayApp.FullPitch, "SolriRo");
    }

    /// <summary>What the full toolkit adds beyond what the free toolkit checks.
    /// Shown wherever the free toolkit reaches a limit.</summary>
    internal const string FullPitch =
        "The full toolkit also learns each machine's normal from your reference programs: " +
        "codes never used on that machine, unusual feeds and speeds, unusual code order, " +
        "and post changes. It covers every machine in the shop.";

    /// <summary>Free-edition limit: one machine. Adds the machine and learns from its reference programs.</summary>
    ShopToolkit.Core.LearnedData AddMachine(ShopToolkit.Core.MachineSetup setup, string watchFolder)
    {
        // Re-adding the machine already present is allowed; a second, different machine is
        // refused.
        if (ShopData.Machines(_s.ShopData).Count >= 1 && !ShopData.Machines(_s.ShopData).Contains(ShopData.Safe(setup.Name)))
            throw new InvalidOperationException("The free toolkit checks one machine.\n\n" + TrayApp.FullPitch);
        ShopData.CreateMachine(_s.ShopData, setup);
        var safe = ShopData.Safe(setup.Name);
        // Keyed by the safe name, which StartWatchers passes to Check as the machine.
        if (!string.IsNullOrWhiteSpace(watchFolder)) _s.WatchFolders[safe] = watchFolder;
        // The first machine added becomes the default.
        if (string.IsNullOrWhiteSpace(_s.DefaultMachine)) _s.DefaultMachine = safe;
        _s.Save();
        var learned = new MachineStore(ShopData.MachineDir(_s.ShopData, setup.Name)).Relearn();
        // Restarted so the new watch folder is watched, and the menu is rebuilt so the new machine
        // is listed.
        StartWatchers();
        _icon.ContextMenuStrip = BuildMenu();
        return learned;
    }

    void GettingStarted()
    {
        var existing = ShopData.Machines(_s.ShopData).Count > 0;
        // The wizard adds machines through AddMachine, so the one-machine limit and the watcher
        // and menu refresh apply; it gets back the safe name.
        using var wizard = new FirstRunWizard(_s.ShopData, existing, (setup, watch) =>
        {
            AddMachine(setup, watch);
            return ShopData.Safe(setup.Name);
        });
        wizard.ShowDialog();
        // Done for good: the wizard does not open by itself on the next tray start.
        _s.FirstRunDone = true;
        _s.Save();
    }

    void Relearn()
    {
        // Counts the machines relearned for the balloon.
        int n = 0;
        foreach (var safe in ShopData.Machines(_s.ShopData))
        {
            new MachineStore(ShopData.MachineDir(_s.ShopData, safe)).Relearn();
            n++;
        }
        _icon.ShowBalloonTip(3000, "SolriRo", $"Relearned {n} machine(s).", ToolTipIcon.Info);
    }

    /// <summary>
    /// The folder is created first so opening it has something to open.
    /// </summary>
    static void OpenFolder(string p) { Directory.CreateDirectory(p); Open(p); }

    static void Open(string target)
    {
        // Shell execute opens folders and links with their default handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

}

/// <summary>
/// Sets the process-wide WinForms defaults.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // False makes controls render text with GDI by default; this must run before the first
        // window is created.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
