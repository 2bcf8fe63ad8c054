/*
 * Provides unique temporary folders for the tests and checks the tool plan two ways. Some tests
 * call ToolPlan directly, and others run the app's entry point with --tool-plan and read the tab
 * separated output back as rows, with row 0 as the header.
 */
using System;
using System.IO;
using System.Linq;
using ShopToolkit.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopToolkit.Tests;

static class Temp
{
    public static string Dir()
    {
        // A GUID in N format gives 32 hex digits without hyphens, so each call gets a folder no
        // other test shares.
        var d = Path.Combine(Path.GetTempPath(), "md-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

public class ToolPlanTests
{
    /// <summary>Runs MachiningDoctor.exe's Main with --tool-plan, as the command line does; null when no file was written.</summary>
    static string[][]? RunToolPlan(string name, string text)
    {
        var dir = Temp.Dir();
        string input = Path.Combine(dir, name), output = Path.Combine(dir, "plan.tsv");
        File.WriteAllText(input, text);
        typeof(LanriLio.App.TrayApp).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "--tool-plan", input, output } });
        // TrimEnd drops the trailing newline, so splitting yields no empty last row.
        return File.Exists(output)
            ? File.ReadAllText(output).TrimEnd('\n').Split('\n').Select(l => l.Split('\t')).ToArray()
            : null;
    }

    static string Cell(string[][] rows, int row, string column) => rows[row][Array.IndexOf(rows[0], column)];

    [Fact]
    public void ProgramGivesOneRowPerTool()
    {
        var rows = RunToolPlan("part.nc",
            "%\nO1000 (SHAFT)\nG20 G99\n(OD ROUGH)\n(CNMG 432 LH)\nT0101\nG96 S500 M03\n" +
            "T0202 (DRILL 1/2)\nT0303 (GROOVE)\nT1212 (TAP 10MM)\nM30\n%\n")!;

        // The header plus four tools. O1000, G20 G99 and G96 carry no T word, and the comment-only
        // lines before T0101 become its operation.
        Assert.Equal(5, rows.Length);
        Assert.Equal(new[] { "1", "1", "1", "T0101" }, rows[1].Take(4));
        Assert.Equal("OD ROUGH CNMG 432 LH", Cell(rows, 1, "Operation"));
        Assert.Equal("point", Cell(rows, 1, "Kind"));
        Assert.Equal("True", Cell(rows, 1, "LeftHand"));
        Assert.Equal("CNMG 432", Cell(rows, 1, "Insert"));
        Assert.Equal(new[] { "0.5", "0.1875", "0.03125" },
            new[] { "IC", "Thickness", "Radius" }.Select(c => Cell(rows, 1, c)));
        Assert.Equal("Holder", Cell(rows, 1, "Missing"));
        Assert.Equal(new[] { "drill", "0.5", "0.5", "" },
            new[] { "Kind", "Diameter", "Shank", "Missing" }.Select(c => Cell(rows, 2, c)));
        Assert.Equal(new[] { "groove", "Holder,Width" }, new[] { "Kind", "Missing" }.Select(c => Cell(rows, 3, c)));
        // T1212 was split into tool 12 and offset 12, and TAP 10MM gives a metric diameter of 10,
        // leaving only Radius missing.
        Assert.Equal(new[] { "12", "12", "tap", "10", "True", "Radius" },
            new[] { "Number", "Offset", "Kind", "Diameter", "Metric", "Missing" }.Select(c => Cell(rows, 4, c)));
    }

    [Fact]
    public void SheetGivesOneRowPerLine()
    {
        var rows = RunToolPlan("tools.csv",
            "Number, offset ,Operation,Insert,Holder,Width,Colour\n" +
            "1,1,\"Finish, OD\",DCGT 150608,MDJNR,,red\n" +
            "\n" +
            "2,2,Drill 6MM,,,,\n" +
            "3,3,Cut-off,,\"MGEHR \"\"2\"\"\",0.125,\n")!;

        // The header plus three rows: the blank line is skipped, Colour matches no field, and '
        // offset ' matches Offset.
        Assert.Equal(4, rows.Length);
        // DCGT 150608 gives shape D, relief 7 from clearance C, and radius 0.8 from its last two
        // digits. The metric code sets no IC or thickness, so both are listed as missing.
        Assert.Equal(new[] { "T0101", "point", "Finish, OD", "MDJNR", "D", "7", "0.8", "True", "IC,Thickness" },
            new[] { "TCode", "Kind", "Operation", "Holder", "Shape", "Relief", "Radius", "Metric", "Missing" }
                .Select(c => Cell(rows, 1, c)));
        Assert.Equal(new[] { "T0202", "drill", "6", "True", "" },
            new[] { "TCode", "Kind", "Diameter", "Metric", "Missing" }.Select(c => Cell(rows, 2, c)));
        // Cut-off makes a groove tool. The quoted holder turns its doubled quotes into single
        // ones, and Width is given, so nothing is missing.
        Assert.Equal(new[] { "groove", "MGEHR \"2\"", "0.125", "" },
            new[] { "Kind", "Holder", "Width", "Missing" }.Select(c => Cell(rows, 3, c)));
    }

    [Fact]
    public void ProgramSkipsT0AndRepeatsAndListsWhatIsMissing()
    {
        var tools = ToolPlan.FromProgram("T0 (ROUGH)\nT5 (FACE)\nG0 X1.\nT0 (ROUGH)\nT5 (FACE)\nT7\n", treatAllAsTurning: false);

        // T0 is skipped and the second T5 is a repeat. T7 gets an empty operation because the
        // blocks with words before it cleared the collected comments.
        Assert.Equal(new[] { "T5", "T7" }, tools.Select(t => t.TCode));
        Assert.Equal(new[] { 5, 5 }, new[] { tools[0].Number, tools[0].Offset });
        // Without lathe conventions a tool of no recognised kind is a mill, and a mill needs its diameter.
        Assert.Equal("mill", tools[0].Kind);
        Assert.Equal(new[] { "Diameter" }, tools[0].Missing);
        Assert.Equal("point", ToolPlan.FromProgram("T0101 (FACE)", true)[0].Kind);
        Assert.Equal(new[] { "Holder", "Insert", "IC", "Thickness", "Radius" }, ToolPlan.FromProgram("T0101 (FACE)", true)[0].Missing);
        // A program without tool calls is expected to produce no output file.
        Assert.Null(RunToolPlan("none.nc", "G00 X1. Z1.\nM30\n"));
    }
}
