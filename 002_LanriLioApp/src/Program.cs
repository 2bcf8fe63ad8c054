using ShopToolkit.Core;

namespace LanriLio.App;

/// <summary>Starts the toolkit; a second launch hands its request to the running one.</summary>
static class Program
{
    public const string PipeName = "MachiningDoctor.ShopToolkit.v1";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Headless mode: `--tool-plan <program> <output.tsv>` reads a posted program (or a
        // sidecar CSV) and writes the planned tools as tab separated lines. Nothing is written
        // when no tool was parsed.
        int tp = Array.IndexOf(args, "--tool-plan");
        // Both the input and output paths must follow the flag, or this falls through to normal
        // startup.
        if (tp >= 0 && tp + 2 < args.Length)
        {
            // Any read or parse failure is swallowed. A missing output file is the only sign of
            // it.
            try
            {
                string input = args[tp + 1];
                string raw = File.ReadAllText(input);
                var tools = Path.GetExtension(input).Equals(".csv", System.StringComparison.OrdinalIgnoreCase)
                    ? ToolPlan.FromCsv(raw, treatAllAsTurning: true)
                    : ToolPlan.FromProgram(raw, treatAllAsTurning: true);
                if (tools.Count > 0) File.WriteAllText(args[tp + 2], ToolPlan.ToTsv(tools));
            }
            catch { }
            return;
        }

        // This is handled before the install check, so uninstalling never opens the installer.
        if (args.Contains("--uninstall"))
        {
            if (MessageBox.Show(Installer.ProductName + " will be removed from this PC, with its Mastercam buttons.\n\n" +
                                "Your ShopData folder and settings are kept.", "Uninstall",
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                Installer.Uninstall();
                MessageBox.Show(Installer.ProductName + " is removed.", "Uninstall");
            }
            return;
        }
        // --no-install runs the toolkit in place without installing.
        if (!Installer.RunningInstalled() && !args.Contains("--no-install"))
        {
            Application.Run(new InstallerForm());
            return;
        }
        // Keep the installed copy in step with this build, every startup.
        try { Installer.WriteFiles(AppContext.BaseDirectory, false); } catch { }

        // The request is built before the mutex check so a second launch can forward it.
        var request = BuildRequest(args);

        bool first;
        // The using keeps the mutex held until Main returns, which covers the whole tray session.
        using var mutex = new Mutex(true, "MachiningDoctor.ShopToolkit.Single", out first);
        if (!first)
        {
            // A bare relaunch asks the running instance to show itself.
            if (request != null) Send(request);
            else Send("show");
            return;
        }
        var app = new TrayApp();
        // The first instance handles its own request directly, not through the pipe.
        if (request != null) app.Handle(request);
        Application.Run(app);
    }

    // --check "<program>" [--machine "<name>"] [--mastercam-machine "<name>"]
    //                                           -> "check\t<path>\t<machine>\t<mastercam machine>"
    // --setup                                   -> "setup"
    static string? BuildRequest(string[] a)
    {
        int ci = Array.IndexOf(a, "--check");
        if (ci >= 0 && ci + 1 < a.Length)
        {
            int mi = Array.IndexOf(a, "--machine");
            string machine = mi >= 0 && mi + 1 < a.Length ? a[mi + 1] : "";
            int mm = Array.IndexOf(a, "--mastercam-machine");
            string mmach = mm >= 0 && mm + 1 < a.Length ? a[mm + 1] : "";
            // Absent flags give empty fields. For example, --check a.nc --machine M gives
            // "check\ta.nc\tM\t".
            return "check\t" + a[ci + 1] + "\t" + machine + "\t" + mmach;
        }
        // --check wins over --setup.
        if (a.Contains("--setup")) return "setup";
        return null;
    }

    static void Send(string request)
    {
        if (!TrySend(request, 3000))
            MessageBox.Show("Machining Doctor is running but did not answer.", "Machining Doctor");
    }

    /// <summary>Sends one request to a running toolkit. False when none is running.</summary>
    public static bool TrySend(string request, int timeoutMs)
    {
        try
        {
            using var p = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out);
            // This throws when no instance answers within the timeout. The catch turns that into
            // false.
            p.Connect(timeoutMs);
            using var sw = new StreamWriter(p) { AutoFlush = true };
            // Each request is one line, and the newline ends it.
            sw.WriteLine(request);
            return true;
        }
        catch { return false; }
    }
}
