/*
 * Data types a scan fills for one program: cut and spindle events carrying the modal state at
 * their line, code occurrences, axis ranges, and flags that the learner turns into shop
 * statistics. They hold no logic; ProgramScan owns the collections, and CutEvent, SpindleEvent and
 * ArcIssue are their elements.
 */
using System.Collections.Generic;

namespace ShopToolkit.Core
{
    public enum SpindleState { Unknown, On, Off }

    /// <summary>A motion word in effect together with the modal state that applies to it.</summary>
    public sealed class CutEvent
    {
        public int Line;
        /// <summary>G00 or G01</summary>
        public string Motion;
        /// <summary>
        /// A feed of -1 makes Learner.ToolGroups skip this tool's whole feed group, while null or
        /// non-positive feeds are only left out of the median.
        /// </summary>
        public double? Feed;
        /// <summary>
        /// Null falls into the "default" group when medians are taken.
        /// </summary>
        public string FeedMode;
        public SpindleState Spindle;
        public string Tool;
        public bool HasZ;
        public bool OnManualAxis;
        public bool InSubprogram;
    }

    public sealed class SpindleEvent
    {
        public int Line;
        public string Tool;
        /// <summary>
        /// Selects the "css" or "rpm" group in ToolGroups, so the two kinds of speed never share a
        /// median.
        /// </summary>
        public bool Css;
        public double S;
        public double? Clamp;
    }

    /// <summary>
    /// One program reduced to what the checks look at: the codes it used and
    /// where, the motion events with their modal context, and tool tracking.
    /// </summary>
    public sealed class ProgramScan
    {
        public string File;
        public int Lines;
        /// <summary>
        /// Maps each code to the lines it appeared on; Learner reads the list length as uses and
        /// the first entry as the example line, so lists must not be empty.
        /// </summary>
        public readonly Dictionary<string, List<int>> Codes = new Dictionary<string, List<int>>();
        public readonly Dictionary<int, string> LineText = new Dictionary<int, string>();
        public readonly List<CutEvent> Cuts = new List<CutEvent>();
        public readonly List<SpindleEvent> Speeds = new List<SpindleEvent>();
        public readonly HashSet<string> Tools = new HashSet<string>();
        public readonly List<int> CssWithoutClamp = new List<int>();
        public readonly List<int> ZWithoutTlo = new List<int>();
        /// <summary>
        /// Per axis letter, index 0 is the lowest value seen and index 1 the highest, which is how
        /// Learner merges them.
        /// </summary>
        public readonly Dictionary<char, double[]> Ranges = new Dictionary<char, double[]>();
        /// <summary>
        /// Codes in the order they were met; Learner.Pairs reads consecutive entries.
        /// </summary>
        public readonly List<(string code, int line)> Sequence = new List<(string, int)>();
        public bool FeedModeEverSet;
        public bool UsesG43;
        public bool UsesUW;
        public bool ArcCentersAbsolute;
        public readonly List<ArcIssue> ArcIssues = new List<ArcIssue>();
        public readonly List<(string rule, int Line)> Hits = new List<(string, int)>();
        public readonly List<(int Line, int T, int H)> ToolOffsets = new List<(int, int, int)>();

        public string NotCnc;
        public bool Fragment;
        public int CoordWords;
        public int CoordNoDecimal;
        public readonly List<int> NoDecimalLines = new List<int>();
    }

    public sealed class ArcIssue
    {
        public int Line;
        public string Kind;
        public bool Polar;
        public double Start, End, Gap;
        public string Units;
    }
}
