/*
 * Shows the outcome of a check run as a small always-on-top window pinned to the bottom-right
 * corner of the primary screen. The constructor drops log-level findings from the list, sizes the
 * window by severity, then builds a header, a scrolling list with one row per finding from Item,
 * and a button bar. A clean result closes itself after five seconds. Each row's links read the
 * program file for a line preview, open calculators or files through the shell, or shelve the
 * finding's rule on the machine store.
 */
using ShopToolkit.Core;

namespace LanriLio.App;

/// Bottom-right completion panel: a clean "no issues" state or the full findings list.
public sealed class ResultsPanel : Form
{
    /// <summary>
    /// StopRed and CheckBlue mark stop and check findings in both the header and the rows; Plate is
    /// the header colour when nothing is at stop level.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(56, 66, 72);
    static readonly Color Muted = Color.FromArgb(93, 104, 99);
    static readonly Color Plate = Color.FromArgb(18, 40, 61);
    static readonly Color Amber = Color.FromArgb(255, 222, 23);
    static readonly Color StopRed = Color.FromArgb(178, 34, 34);
    static readonly Color CheckBlue = Color.FromArgb(39, 76, 119);
    static readonly Color Paper = Color.FromArgb(231, 236, 239);
    readonly MachineStore _machine;
    readonly string _ncFile;
    /// <summary>
    /// Started only for a clean result, which closes the panel after 5000 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer _autoClose = new() { Interval = 5000 };

    public ResultsPanel(CheckResult r, string machineName, MachineStore machine, string ncFile)
    {
        _machine = machine;
        _ncFile = ncFile;
        // Log-level findings get no row of their own; they are only counted into the "more in
        // the log" note below, so clean means no stop or check findings even when log ones
        // exist.
        var findings = r.Findings.Where(f => f.Level != Level.Log).ToList();
        bool hasStop = findings.Any(f => f.Level == Level.Stop);
        bool clean = findings.Count == 0;

        Text = "SolriRo check";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Paper;
        Font = new Font("Segoe UI", 10f);

        var work = Screen.PrimaryScreen!.WorkingArea;
        // Stop findings get a wider and taller window. For example, on a 1920×1040 working area a
        // stop result is 960×520, a check-only result is 480×346 (1040/3, above the 300 floor),
        // and a clean one is 480×130.
        int w = Math.Max(420, work.Width / (hasStop ? 2 : 4));
        int h = clean ? 130 : Math.Max(300, work.Height / (hasStop ? 2 : 3));
        // Offsets the window 12 pixels in from the right and bottom edges of the working area, so
        // it sits clear of the taskbar.
        Bounds = new Rectangle(work.Right - w - 12, work.Bottom - h - 12, w, h);

        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = hasStop ? StopRed : Plate };
        var title = new Label
        {
            Dock = DockStyle.Fill, ForeColor = Color.White, Padding = new Padding(14, 6, 10, 0),
            Font = new Font("Segoe UI Semibold", 11.5f),
            Text = clean ? "Analysis complete: no issues"
                : $"{findings.Count(f => f.Level == Level.Stop)} stop, {findings.Count(f => f.Level == Level.Check)} to check"
        };
        var sub = new Label
        {
            Dock = DockStyle.Bottom, Height = 20, ForeColor = Color.Gainsboro,
            Padding = new Padding(14, 0, 0, 0), Font = new Font("Segoe UI", 8.5f),
            Text = $"{r.File} · {machineName} · {r.Lines:N0} lines, {r.Tools} tool{(r.Tools == 1 ? "" : "s")} · {r.ReferencePrograms} reference programs"
        };
        header.Controls.Add(title);
        header.Controls.Add(sub);

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(10, 8, 10, 8)
        };
        // Rows are narrower than the window by 48 pixels, which leaves room for the body padding
        // and a vertical scrollbar.
        foreach (var f in findings)
            body.Controls.Add(Item(f, w - 48));
        // Counted from the unfiltered list, because the log findings were removed from findings.
        int info = r.Findings.Count(f => f.Level == Level.Log);
        if (info > 0)
            body.Controls.Add(new Label
            {
                AutoSize = true, Text = $"{info} more in the log.", ForeColor = Muted, Margin = new Padding(4, 6, 0, 0)
            });

        // Right-to-left flow puts the first button added, close, at the far right.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6), BackColor = Paper
        };
        var close = Btn(clean ? "Close" : "Got it", (_, _) => Close(), primary: true);
        buttons.Controls.Add(close);
        buttons.Controls.Add(Btn("Calculators", (_, _) => Open(Calculators.Index)));
        buttons.Controls.Add(Btn("Open program", (_, _) => Open(_ncFile)));

        // The Fill body is added first and the header last so that header and buttons claim their
        // docked space before the body fills what remains.
        Controls.Add(body);
        Controls.Add(buttons);
        Controls.Add(header);

        if (clean)
        {
            _autoClose.Tick += (_, _) => Close();
            _autoClose.Start();
            FormClosed += (_, _) => _autoClose.Dispose();
        }
        // Enter activates the close button.
        AcceptButton = close;
    }

    /// One row: colour rule on its own column, text column beside it.
    Control Item(Finding f, int width)
    {
        // Only Stop and Check reach here, so anything not Stop is drawn as Check.
        var accent = f.Level == Level.Stop ? StopRed : CheckBlue;
        var row = new TableLayoutPanel
        {
            Width = width, AutoSize = true, ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 10), BackColor = Color.White,
            Padding = new Padding(0, 6, 8, 8)
        };
        // A fixed 6-pixel first column holds the coloured bar; the text column takes the rest of
        // the width.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 6));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var bar = new Panel { BackColor = accent, Dock = DockStyle.Fill, Margin = new Padding(0) };

        var col = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            Width = width - 20, Margin = new Padding(8, 0, 0, 0)
        };
        var loc = new Label
        {
            AutoSize = true, MaximumSize = new Size(width - 24, 0), ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 9f),
            Text = $"{f.Level.ToString().ToUpper()} · line {f.FirstLine}" + (f.Count > 1 ? $" and {f.Count - 1} more" : "")
        };
        col.Controls.Add(loc);
        col.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(width - 24, 0), ForeColor = Ink,
            Font = new Font("Segoe UI Semibold", 10f), Text = f.Message
        });
        col.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(width - 24, 0), ForeColor = Muted, Text = f.Why });
        col.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(width - 24, 0), ForeColor = Ink, Text = "Try: " + f.Suggestion });

        var links = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        links.Controls.Add(Link("Show line", () => ShowLine(f.FirstLine)));
        if (f.Calculator != null)
            links.Controls.Add(Link("Open calculator", () => Open(Calculators.Url(f.Calculator))));
        // Only check-level findings can be shelved; stop findings offer no way to turn them off
        // from here.
        if (f.Level == Level.Check)
            links.Controls.Add(Link("Not useful", () =>
            {
                _machine?.Shelve(f.Rule);
                MessageBox.Show(this, $"This check is turned off for this machine. Turn it back on by removing \"{f.Rule}\" from checks.json in the machine folder.", "SolriRo");
            }));
        col.Controls.Add(links);

        row.Controls.Add(bar, 0, 0);
        row.Controls.Add(col, 1, 0);
        return row;
    }

    void ShowLine(int line)
    {
        try
        {
            var lines = File.ReadAllLines(_ncFile);
            // end is clamped to the file length, so a line near the end shows fewer trailing
            // lines.
            int start = Math.Max(0, line - 4), end = Math.Min(lines.Length, line + 3);
            var snippet = string.Join(Environment.NewLine,
                Enumerable.Range(start, end - start).Select(i => $"{(i + 1 == line ? ">" : " ")} {i + 1,5}  {lines[i]}"));
            MessageBox.Show(this, snippet, $"{Path.GetFileName(_ncFile)}, line {line}");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SolriRo"); }
    }

    /// <summary>
    /// Shell execution lets a file path or a URL open in its default handler. Failures are ignored,
    /// so a click without a handler does nothing.
    /// </summary>
    static void Open(string target)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch { /* no default handler: not fatal */ }
    }

    /// <summary>
    /// The primary button gets an amber fill and border; all others are white with a silver border.
    /// </summary>
    static Button Btn(string text, EventHandler click, bool primary = false)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            Margin = new Padding(6, 0, 0, 0), Padding = new Padding(8, 2, 8, 2),
            BackColor = primary ? Amber : Color.White, ForeColor = Ink
        };
        b.FlatAppearance.BorderColor = primary ? Amber : Color.Silver;
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Wraps a parameterless action as the LinkClicked handler, which ignores the event arguments.
    /// </summary>
    static LinkLabel Link(string text, Action click)
    {
        var l = new LinkLabel
        {
            Text = text, AutoSize = true, LinkColor = CheckBlue, Margin = new Padding(0, 0, 14, 0)
        };
        l.LinkClicked += (_, _) => click();
        return l;
    }
}
