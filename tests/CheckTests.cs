/*
 * Tests a machine's program check and its learning from reference programs through MachineStore,
 * each on a new machine in its own temporary ShopData. The check tests use a mill program whose
 * G01 cuts without a feed and whose G83 pecks without a Q word. The learning tests write small
 * lathe programs into a reference folder and read back counts and medians.
 */
using System;
using System.IO;
using System.Linq;
using LanriLio.App;
using ShopToolkit.Core;
using Xunit;

namespace ShopToolkit.Tests;

public class CheckTests
{
    const string MillWithMistakes =
        "%\nO100\nG20 G17 G40 G49 G80 G90\nT1 M06\nG54 G00 X0. Y0.\nG43 H1 Z1. S2000 M03\n" +
        "G01 Z-0.1\nG83 G98 Z-0.5 R0.1 F6.\nG80\nG91 G28 Z0. M05\nM30\n%\n";

    /// <summary>A new machine in a fresh ShopData, with the packs written beside the program as Main writes them.</summary>
    static MachineStore NewMachine(string kind, string? referenceFolder = null, params string[] manualAxes)
    {
        Installer.WriteFiles(AppContext.BaseDirectory, false);
        // Mills get an empty G-code system and lathes get system A; a learning test below expects
        // A back from the references.
        var setup = new MachineSetup { Name = kind + " 1", Kind = kind, GCodeSystem = kind == "mill" ? "" : "A",
                                       ReferenceFolder = referenceFolder, ManualAxes = manualAxes.ToList() };
        return new MachineStore(ShopData.CreateMachine(Temp.Dir(), setup));
    }

    static string WriteProgram(string dir, string name, string text)
    {
        var f = Path.Combine(dir, name);
        File.WriteAllText(f, text);
        return f;
    }

    [Fact]
    public void CheckListsStopBeforeCheckBeforeLog()
    {
        var result = NewMachine("mill").Check(WriteProgram(Temp.Dir(), "p.nc", MillWithMistakes), AppSettings.LibraryDir);

        // Distinct keeps first-seen order, so this asserts that every Stop finding comes before
        // any Check finding, and those before Log findings.
        Assert.Equal(new[] { Level.Stop, Level.Check, Level.Log }, result.Findings.Select(f => f.Level).Distinct().ToArray());
        Assert.Equal(("zero-feed", 7), (result.Findings[0].Rule, result.Findings[0].FirstLine));
        Assert.Equal(("peck-no-q", 8), (result.Findings[1].Rule, result.Findings[1].FirstLine));
        Assert.Contains(result.Findings, f => f.Rule == "first-use" && f.Message.Contains("G83 (Peck drilling cycle)"));
    }

    [Fact]
    public void RapidOnManualAxisIsNoZeroFeed()
    {
        var program = WriteProgram(Temp.Dir(), "knee.nc", "%\nO1\nG20 G90\nT1 M06\nG00 X0. Y0. Z0.1 S2000 M03\nG01 X1. F10.\nM30\n%\n");
        // Z is declared a manual axis, so the G00 line that moves Z must be reported as
        // manual-axis-move, and that must be the only Stop.
        var result = NewMachine("mill", null, "Z").Check(program, AppSettings.LibraryDir);

        Assert.Equal(new[] { "manual-axis-move" }, result.Findings.Where(f => f.Level == Level.Stop).Select(f => f.Rule));
    }

    [Theory]
    [InlineData("lathe", "sample_lathe.nc", "css-no-clamp")]
    [InlineData("mill", "sample_mill.nc", "peck-no-q")]
    public void SampleShowsOnlyItsPlantedMistake(string kind, string sample, string planted)
    {
        var result = NewMachine(kind).Check(Path.Combine(AppContext.BaseDirectory, "samples", sample), AppSettings.LibraryDir);

        // Only Log findings may accompany the one mistake each shipped sample carries.
        Assert.Equal(new[] { planted }, result.Findings.Where(f => f.Level != Level.Log).Select(f => f.Rule));
        Assert.DoesNotContain(result.Findings, f => f.Rule == "unknown-code");
    }

    [Fact]
    public void ReferenceProgramsTeachCodesToolGroupsAndDialect()
    {
        var refs = Temp.Dir();
        // The three programs differ only in feed, so each code is seen in three programs and the
        // per-program values under T0101 list as 0.010, 0.012 and 0.014.
        foreach (var (name, feed) in new[] { ("a.nc", "0.010"), ("b.nc", "0.012"), ("c.nc", "0.014") })
            WriteProgram(refs, name, $"%\nO1\nG99\nT0101\nG97 S1000 M03\nG00 X1. Z0.1\nG01 Z-1. F{feed}\nG28 U0. W0.\nM30\n%\n");

        var learned = NewMachine("lathe", refs).Relearn();

        Assert.Equal(3, learned.ReferencePrograms);
        Assert.Equal(3, learned.Codes["G99"].Programs);
        Assert.Equal(new[] { 0.010, 0.012, 0.014 }, learned.ToolMedians["T0101|F|rev"]);
        Assert.Equal(new[] { 1000.0, 1000.0, 1000.0 }, learned.ToolMedians["T0101|S|rpm"]);
        Assert.Equal("A", learned.Dialect.GCodeSystem);
    }

    [Fact]
    public void ShelvedRuleIsNoLongerShown()
    {
        var store = NewMachine("mill");
        var program = WriteProgram(Temp.Dir(), "p.nc", MillWithMistakes);
        Assert.Contains(store.Check(program, AppSettings.LibraryDir).Findings, f => f.Rule == "peck-no-q");

        store.Shelve("peck-no-q");

        // Shelving is written to checks.json in the machine folder, and the next check leaves the
        // rule out.
        Assert.Contains("peck-no-q", File.ReadAllText(Path.Combine(store.Dir, "checks.json")));
        Assert.DoesNotContain(store.Check(program, AppSettings.LibraryDir).Findings, f => f.Rule == "peck-no-q");
    }

    [Fact]
    public void StaleLearnedCodesAreRelearned()
    {
        var refs = Temp.Dir();
        WriteProgram(refs, "a.nc", "%\nO1\nG99\nT0101\nG01 X1. F0.01\nM30\n%\n");
        var store = NewMachine("lathe", refs);
        Assert.Equal(1, store.Learned()!.ReferencePrograms);

        var added = WriteProgram(refs, "b.nc", "%\nO2\nG98\nT0202\nG01 X1. F5.\nM30\n%\n");
        // Moving the write time ahead makes the new file later than the learned data, even if both
        // fall in the same clock tick.
        File.SetLastWriteTimeUtc(added, DateTime.UtcNow.AddMinutes(5));

        // With relearnIfStale false, the stored result comes back unchanged; the default call
        // reads both files and picks up G98.
        Assert.Equal(1, store.Learned(relearnIfStale: false)!.ReferencePrograms);
        var relearned = store.Learned()!;
        Assert.Equal(2, relearned.ReferencePrograms);
        Assert.True(relearned.Codes.ContainsKey("G98"));
    }
}
