/*
 * Builds a tool list from a G-code program or a comma separated sheet and writes it as tab
 * separated text. FromProgram makes one PlannedTool for the first call of each nonzero, non-macro
 * T value. FromCsv maps header names onto PlannedTool fields by reflection and records which
 * fields each row set. Both pass every tool to Complete, which derives kind, hand, insert geometry
 * and diameter from the description without overwriting given fields, then lists the required
 * fields that are still empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ShopToolkit.Core
{
    /// <summary>
    /// The headless tool plan: turns a posted lathe program or a tooling sheet into
    /// <see cref="PlannedTool"/> rows, written out as tab separated lines.
    /// </summary>
    public static class ToolPlan
    {
        /// <summary>
        /// Output column order for ToTsv. Every name other than Missing must be a public instance
        /// field of PlannedTool, because ToTsv fetches each one by name through reflection.
        /// </summary>
        static readonly string[] Columns =
        {
            "Number", "Offset", "Station", "TCode", "Turret", "Spindle", "Kind", "LeftHand", "Operation",
            "Holder", "Insert", "Grade", "Shank", "IC", "Thickness", "Radius", "HolderLength", "HolderShape",
            "Shape", "Relief", "Width", "CutLength", "TipAngle", "Diameter", "Flutes", "Metric", "MillType",
            "FluteLength", "OverallLength", "ShankDiameter", "Missing",
        };

        /// <summary>ISO clearance letter to relief angle in degrees.</summary>
        static readonly Dictionary<char, double> ReliefAngle = new Dictionary<char, double>
            { ['N'] = 0, ['A'] = 3, ['B'] = 5, ['C'] = 7, ['P'] = 11, ['D'] = 15, ['E'] = 20, ['F'] = 25, ['G'] = 30 };

        // Shape, clearance, tolerance and type letters, then the size digits: "CNMG 432" or "CNMG120408".
        static readonly Regex IsoInsert = new Regex(@"\b([ABCDEHKLMOPRSTVW])([NABCPDEFG])[A-Z][A-Z][ -]?(\d{6}|\d{3})(?!\d)",
                                                    RegexOptions.IgnoreCase);

        /// <summary>
        /// With treatAllAsTurning, a T word whose raw text has three or more digits, leading zeros
        /// included, is split into tool and offset: T0101 gives 1 and 1, and T1212 gives 12 and 12.
        /// Otherwise T5 keeps 5 for both. The flag also makes tools with no recognised kind into
        /// point tools in Complete.
        /// </summary>
        public static List<PlannedTool> FromProgram(string text, bool treatAllAsTurning)
        {
            var tools = new List<PlannedTool>();
            var seen = new HashSet<double>();
            // Collects comments from comment-only blocks since the last block with words. A tool
            // call with no comment of its own takes them joined with spaces, so (OD ROUGH) and
            // (CNMG 432 LH) give OD ROUGH CNMG 432 LH.
            var comments = new List<string>();
            foreach (var b in GCodeReader.Read(text))
            {
                if (b.Words.Count == 0)
                {
                    if (b.Comment != null) comments.Add(b.Comment);
                    continue;
                }
                var t = b.First('T');
                // T0 and macro T words are skipped. HashSet.Add returns false for a value already
                // seen, so only the first call of each tool makes a row.
                if (t != null && !t.IsMacro && t.Value != 0 && seen.Add(t.Value.Value))
                {
                    int v = (int)t.Value.Value;
                    bool toolAndOffset = treatAllAsTurning && t.Raw.Count(char.IsDigit) >= 3;
                    var tool = new PlannedTool
                    {
                        Number = toolAndOffset ? v / 100 : v, Offset = toolAndOffset ? v % 100 : v,
                        TCode = "T" + t.Raw,
                        Operation = b.Comment ?? string.Join(" ", comments),
                    };
                    tool.Station = tool.Number;
                    Complete(tool, treatAllAsTurning, new HashSet<string>());
                    tools.Add(tool);
                }
                // Any block with words ends the run of collected comments, so only comment lines
                // directly above a tool call describe it.
                comments.Clear();
            }
            return tools;
        }

        public static List<PlannedTool> FromCsv(string text, bool treatAllAsTurning)
        {
            var tools = new List<PlannedTool>();
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Spaces are removed from header names and matching ignores case, so ' offset ' binds
            // to Offset. A header with no matching public field maps to null and its column is
            // ignored.
            var fields = Cells(lines[0])
                .Select(h => typeof(PlannedTool).GetField(h.Replace(" ", ""),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                .ToList();
            foreach (var line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                var tool = new PlannedTool();
                var given = new HashSet<string>();
                var cells = Cells(line);
                for (int i = 0; i < cells.Count && i < fields.Count; i++)
                {
                    var f = fields[i];
                    var cell = cells[i].Trim();
                    // Unknown headers, the computed Missing list and empty cells leave the field as it is.
                    if (f == null || f.IsInitOnly || cell.Length == 0) continue;
                    // Parse throws FormatException when a numeric column holds text that is not a
                    // number, which ends the whole sheet.
                    f.SetValue(tool, Parse(cell, f.FieldType));
                    given.Add(f.Name);
                }
                if (!given.Contains("TCode"))
                    tool.TCode = treatAllAsTurning ? $"T{tool.Number:00}{tool.Offset:00}" : "T" + tool.Number;
                Complete(tool, treatAllAsTurning, given);
                tools.Add(tool);
            }
            return tools;
        }

        /// <summary>
        /// Writes a header from Columns, then one newline-ended line per tool. Missing is joined
        /// with commas and other values are formatted invariantly, so booleans print as True or
        /// False and 0.1875 keeps its point.
        /// </summary>
        public static string ToTsv(List<PlannedTool> tools)
        {
            var sb = new StringBuilder();
            sb.Append(string.Join("\t", Columns)).Append('\n');
            foreach (var t in tools)
            {
                var cells = Columns.Select(c => c == "Missing" ? string.Join(",", t.Missing)
                    : Convert.ToString(typeof(PlannedTool).GetField(c).GetValue(t), CultureInfo.InvariantCulture));
                // Tabs and line breaks inside a value become spaces, so each tool stays on one
                // line with the same number of cells. A null value prints as empty.
                sb.Append(string.Join("\t", cells.Select(c => Regex.Replace(c ?? "", "[\t\r\n]", " ")))).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Fills what the description tells and the row does not hold, then lists what is still missing.</summary>
        static void Complete(PlannedTool t, bool turning, HashSet<string> given)
        {
            var d = t.Operation.ToUpperInvariant();
            // Kind is set by the first keyword found, tested in this order, so TAP DRILL is a tap
            // and THREAD GROOVE is a thread. With no keyword, lathe mode gives point and mill mode
            // gives mill.
            if (!given.Contains("Kind"))
                t.Kind = d.Contains("TAP") ? "tap" : d.Contains("DRILL") ? "drill" : d.Contains("THREAD") ? "thread"
                    : d.Contains("GROOV") || d.Contains("CUTOFF") || d.Contains("CUT-OFF") || d.Contains("PART") ? "groove"
                    : d.Contains("MILL") ? "mill" : turning ? "point" : "mill";
            if (!given.Contains("LeftHand") && Regex.IsMatch(d, @"\bLH\b|LEFT")) t.LeftHand = true;

            var iso = IsoInsert.Match(t.Insert.Length > 0 ? t.Insert : t.Operation);
            if (iso.Success)
            {
                if (!given.Contains("Insert")) t.Insert = iso.Value;
                var s = iso.Value.ToUpperInvariant();
                var digits = iso.Groups[3].Value;
                if (!given.Contains("Shape")) t.Shape = s[0];
                // The pattern admits only clearance letters that are keys of ReliefAngle, and the
                // match is upper-cased first, so this lookup finds its letter; for example, C
                // gives 7.
                if (!given.Contains("Relief")) t.Relief = ReliefAngle[s[1]];
                // Three digits are the inch code in eighths, sixteenths and sixty-fourths: 432
                // gives IC 0.5, Thickness 0.1875 and Radius 0.03125.
                if (digits.Length == 3)
                {
                    if (!given.Contains("IC")) t.IC = (digits[0] - '0') / 8.0;
                    if (!given.Contains("Thickness")) t.Thickness = (digits[1] - '0') / 16.0;
                    if (!given.Contains("Radius")) t.Radius = (digits[2] - '0') / 64.0;
                }
                else
                {
                    // Six digits are the metric code. Only the last two are read, as tenths, so
                    // 150608 gives Radius 0.8 and leaves IC and Thickness unset.
                    if (!given.Contains("Metric")) t.Metric = true;
                    if (!given.Contains("Radius")) t.Radius = int.Parse(digits.Substring(4)) / 10.0;
                }
            }

            if ((t.Kind == "drill" || t.Kind == "tap" || t.Kind == "mill") && !given.Contains("Diameter"))
            {
                Match m;
                // A fraction is tried first, so DRILL 1/2 gives 0.5. The lookbehind stops a match
                // from starting inside a longer number or decimal, and the denominator cannot be
                // zero.
                if ((m = Regex.Match(d, @"(?<![\d.])(\d+)/([1-9]\d*)")).Success)
                    t.Diameter = Number(m.Groups[1].Value) / Number(m.Groups[2].Value);
                else if ((m = Regex.Match(d, @"(\d*\.?\d+)\s*MM\b")).Success)
                {
                    t.Diameter = Number(m.Groups[1].Value);
                    t.Metric = true;
                }
                else if ((m = Regex.Match(d, @"(?:\bDIA\.?|Ø)\s*(\d*\.?\d+)")).Success)
                    t.Diameter = Number(m.Groups[1].Value);
                if (!given.Contains("Shank")) t.Shank = t.Diameter;
            }

            var needs = t.Kind == "point" ? new[] { "Holder", "Insert", "IC", "Thickness", "Radius" }
                : t.Kind == "groove" ? new[] { "Holder", "Width" }
                : t.Kind == "thread" ? new[] { "Holder", "Radius" }
                : t.Kind == "tap" ? new[] { "Diameter", "Radius" }
                : t.Kind == "drill" || t.Kind == "mill" ? new[] { "Diameter" }
                : new string[0];
            foreach (var n in needs)
            {
                var v = typeof(PlannedTool).GetField(n).GetValue(t);
                // A needed field counts as missing when it is an empty string or a zero double;
                // each name listed above is one of those two types.
                if (v is string str ? str.Length == 0 : (double)v == 0) t.Missing.Add(n);
            }
        }

        static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a sheet cell to a field type. A char takes the first character, and a bool is
        /// true only for true, yes or 1. An int truncates the parsed double toward zero, and any
        /// other type is parsed as a double.
        /// </summary>
        static object Parse(string cell, Type type)
        {
            if (type == typeof(string)) return cell;
            if (type == typeof(char)) return cell[0];
            if (type == typeof(bool))
                return cell.Equals("true", StringComparison.OrdinalIgnoreCase) || cell.Equals("yes", StringComparison.OrdinalIgnoreCase) || cell == "1";
            if (type == typeof(int)) return (int)Number(cell);
            return Number(cell);
        }

        /// <summary>One CSV line split into cells; a double-quoted cell may hold commas and doubled quotes.</summary>
        static List<string> Cells(string line)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            // Quote characters are never kept. Inside quotes a doubled quote yields one, so a
            // quoted MGEHR ""2"" reads MGEHR "2". The last cell is always added, so an empty line
            // gives one empty cell.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(c);
            }
            cells.Add(cell.ToString());
            return cells;
        }
    }
}
