using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using LanriLio.App;
using ShopToolkit.Core;
using Xunit;

namespace ShopToolkit.Tests;

/// <summary>
/// One tray program with one lathe, run on its own message loop as Program.Main runs it, with its
/// per-user settings in a folder of its own.
/// </summary>
public sealed class TrayFixture : IDisposable
{
    public readonly string ShopDataDir, Program;
    public readonly TrayApp App;
    readonly SynchronizationContext _ui;

    public TrayFixture()
    {
        var root = Temp.Dir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        ShopDataDir = Path.Combine(root, "ShopData");
        ShopData.CreateMachine(ShopDataDir, new MachineSetup { Name = "Lathe 1" });
        new AppSettings { ShopData = ShopDataDir, DefaultMachine = "Lathe 1", FirstRunDone = true }.Save();
        Installer.WriteFiles(AppContext.BaseDirectory, false);
        Program = Path.Combine(root, "feedless.nc");
        File.WriteAllText(Program, "%\nO1\nG20 G99\nT0101\nG96 S400 M03\nG00 X1. Z0.1\nG01 Z-1.\nG28 U0. W0.\nM30\n%\n");

        TrayApp? app = null;
        SynchronizationContext? ui = null;
        using var ready = new ManualResetEventSlim();
        // The app is created and run on this thread, so every form belongs to its message loop.
        // ready is signalled before Application.Run blocks, and the wait below ensures App and _ui
        // are set before the constructor returns.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ui = SynchronizationContext.Current;
            app = new TrayApp();
            ready.Set();
            Application.Run(app);
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment for its UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        App = app!;
        _ui = ui!;
    }

    public T OnUi<T>(Func<T> f)
    {
        T result = default!;
        // Send blocks until the delegate has run on the UI thread, so result is set when it
        // returns.
        _ui.Send(_ => result = f(), null);
        return result;
    }

    /// <summary>The rules of the results panels now open, closing them.</summary>
    public string[] TakePanels() => OnUi(() =>
    {
        var panels = Application.OpenForms.OfType<ResultsPanel>().ToList();
        var texts = panels.SelectMany(p => Texts(p)).ToArray();
        // Closing the panels after reading them keeps one test's panels out of the next test's
        // results.
        panels.ForEach(p => p.Close());
        return texts;
    });

    static System.Collections.Generic.IEnumerable<string> Texts(Control c) =>
        new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts));

    public void Dispose() => OnUi(() => { App.Handle("exit"); return 0; });
}

public class TrayAppTests : IClassFixture<TrayFixture>
{
    readonly TrayFixture _tray;
    public TrayAppTests(TrayFixture tray) { _tray = tray; }

    [Fact]
    public void CheckRequestOpensResultsPanel()
    {
        // Request fields are tab separated: command, program path, machine name and a fourth
        // field, the last two empty here.
        _tray.OnUi(() => { _tray.App.Handle("check\t" + _tray.Program + "\t\t"); return 0; });

        var texts = _tray.TakePanels();
        Assert.Contains("2 stop, 0 to check", texts);
        Assert.Contains(texts, t => t.StartsWith("STOP · line 7"));
        Assert.Contains("Cutting move with zero or no feed rate (G01).", texts);
    }

    [Fact]
    public void PipeRequestReachesTheRunningCopy()
    {
        Assert.True(LanriLio.App.Program.TrySend("check\t" + _tray.Program + "\tLathe 1\tMill post", 3000));

        string[] texts = new string[0];
        // The pipe request is handled asynchronously, so the panels are polled for up to about ten
        // seconds.
        for (int i = 0; i < 100 && texts.Length == 0; i++) { Thread.Sleep(100); texts = _tray.TakePanels(); }
        Assert.Contains("2 stop, 0 to check", texts);
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppSettings.FilePath))!;
        // The fourth request field is saved in the settings as a name mapped to the machine given.
        Assert.Equal("Lathe 1", settings.MastercamMachines["Mill post"]);
    }

    [Fact]
    public void UnknownMachineOpensNoPanel()
    {
        _tray.OnUi(() => { _tray.App.Handle("check\t" + _tray.Program + "\tNo such machine\t"); return 0; });

        Assert.Empty(_tray.TakePanels());
    }

    [Fact]
    public void MalformedSettingsFileGivesDefaults()
    {
        // The real settings file is kept and written back in finally, because the other tests
        // share the fixture's settings.
        var saved = File.ReadAllText(AppSettings.FilePath);
        try
        {
            // A truncated JSON document must make Load fall back to defaults.
            File.WriteAllText(AppSettings.FilePath, "{ \"ShopData\": ");
            var s = AppSettings.Load();
            Assert.EndsWith("SolriRo ShopData", s.ShopData);
            Assert.Equal("", s.DefaultMachine);
            Assert.False(s.FirstRunDone);
        }
        finally { File.WriteAllText(AppSettings.FilePath, saved); }
    }
}
