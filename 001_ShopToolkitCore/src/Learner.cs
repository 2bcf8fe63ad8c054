/*
 * Builds a profile of one shop from scans of its reference programs, using counts, ratios and
 * medians. Learn walks each scan once: it merges code usage and up to three examples, widens each
 * axis range, and appends one per-tool feed or speed median per program. It then turns its
 * counters into shares and passes the whole list to GuessDialect. ToolGroups, Median and
 * Percentile are the statistics it relies on, and Pairs lists each consecutive pair of codes in a
 * scan's sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShopToolkit.Core
{
    /// <summary>One place a word showed up, kept so the source can be named.</summary>
    public sealed class CodeExample
    {
        public string File { get; set; }
        public int Line { get; set; }
        public string Text { get; set; }
    }

    public sealed class LearnedCode
    {
        /// <summary>
        /// Number of programs the code appeared in; Learn adds one per scan because a scan's code
        /// keys are distinct.
        /// </summary>
        public int Programs { get; set; }
        /// <summary>
        /// Total occurrences, the sum of each program's line-list lengths.
        /// </summary>
        public int Uses { get; set; }
        public List<CodeExample> Examples { get; set; } = new List<CodeExample>();
    }

    /// <summary>A guess at the control's G-code system, with the words that produced it.</summary>
    public sealed class DialectGuess
    {
        /// <summary>A, B/C, or ? when the programs do not yet say.</summary>
        public string GCodeSystem { get; set; }
        public double Confidence { get; set; }
        public List<string> Evidence { get; set; } = new List<string>();
    }

    /// <summary>
    /// Everything the checker knows about one shop, learned from its own
    /// programs. No AI, no labels: counting, ratios, and statistics.
    /// </summary>
    public sealed class LearnedData
    {
        public int ReferencePrograms { get; set; }

        public Dictionary<string, LearnedCode> Codes { get; set; } = new Dictionary<string, LearnedCode>();

        /// <summary>
        /// Keyed like "T1|F|G95" or "T1|S|css"; each list holds one median per program that had
        /// that group, not the raw values.
        /// </summary>
        public Dictionary<string, List<double>> ToolMedians { get; set; } = new Dictionary<string, List<double>>();

        /// <summary>
        /// Fractions from 0 to 1 of the reference programs; both stay 0 when no programs were
        /// learned.
        /// </summary>
        public double FeedModeUnsetShare { get; set; }
        public double G43Share { get; set; }

        public DialectGuess Dialect { get; set; }

        /// <summary>The range each axis letter was seen over.</summary>
        public Dictionary<string, double[]> SeenRanges { get; set; } = new Dictionary<string, double[]>();

        public Dictionary<string, int> Transitions { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, int> FollowCounts { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, string> PostMeanings { get; set; } = new Dictionary<string, string>();

        public List<string> PostFingerprints { get; set; } = new List<string>();
    }

    public static class Learner
    {
        public static LearnedData Learn(IEnumerable<ProgramScan> scans)
        {
            // Materialized once because the same scans are read again by GuessDialect.
            var list = scans.ToList();
            var learned = new LearnedData { ReferencePrograms = list.Count };
            int unset = 0, g43 = 0;

            foreach (var scan in list)
            {
                if (!scan.FeedModeEverSet) unset++;
                if (scan.UsesG43) g43++;

                foreach (var kv in scan.Codes)
                {
                    if (!learned.Codes.TryGetValue(kv.Key, out var lc))
                        learned.Codes[kv.Key] = lc = new LearnedCode();
                    lc.Programs++;
                    lc.Uses += kv.Value.Count;
                    // Only the first three programs containing a code supply examples, each giving
                    // the code's first line in that program; a line with no stored text becomes
                    // "".
                    if (lc.Examples.Count < 3)
                    {
                        // Relies on each code's line list being non-empty.
                        int line = kv.Value[0];
                        lc.Examples.Add(new CodeExample
                        {
                            File = scan.File, Line = line,
                            Text = scan.LineText.TryGetValue(line, out var t) ? t : ""
                        });
                    }
                }

                foreach (var r in scan.Ranges)
                {
                    var key = r.Key.ToString();
                    // A new array is made for a new letter so later widening never writes into the
                    // scan's own range array.
                    if (!learned.SeenRanges.TryGetValue(key, out var box))
                        learned.SeenRanges[key] = new[] { r.Value[0], r.Value[1] };
                    else
                    {
                        box[0] = Math.Min(box[0], r.Value[0]);
                        box[1] = Math.Max(box[1], r.Value[1]);
                    }
                }

                foreach (var g in ToolGroups(scan))
                {
                    if (!learned.ToolMedians.TryGetValue(g.Key, out var medians))
                        learned.ToolMedians[g.Key] = medians = new List<double>();
                    medians.Add(g.Value);
                }
            }

            // Guarded so an empty list gives zero shares instead of dividing by zero.
            if (list.Count > 0)
            {
                learned.FeedModeUnsetShare = (double)unset / list.Count;
                learned.G43Share = (double)g43 / list.Count;
            }

            learned.Dialect = GuessDialect(list);
            return learned;
        }

        public static IEnumerable<(string a, string b)> Pairs(ProgramScan s)
        {
            // Yields Count-1 pairs and none for fewer than two entries; G00, G01, G00 gives
            // (G00,G01) then (G01,G00).
            for (int i = 1; i < s.Sequence.Count; i++)
                yield return (s.Sequence[i - 1].code, s.Sequence[i].code);
        }

        /// <summary>
        /// The feed and speed the shop actually runs, per tool and mode: the median
        /// of what it wrote.
        /// </summary>
        public static Dictionary<string, double> ToolGroups(ProgramScan s)
        {
            var r = new Dictionary<string, double>();

            // Cuts without a tool are left out, and a null feed mode groups under "default".
            foreach (var group in s.Cuts.Where(c => c.Tool != null).GroupBy(c => "T" + c.Tool + "|F|" + (c.FeedMode ?? "default")))
            {
                // A group holding a feed of -1 is skipped.
                if (group.Any(c => c.Feed == -1)) continue;
                // Only positive feeds count, so null or zero feeds drop out; a group left with no
                // feeds gets no entry.
                var feeds = group.Where(c => c.Feed > 0).Select(c => c.Feed.Value).ToList();
                if (feeds.Count > 0) r[group.Key] = Median(feeds);
            }
            // Speeds need a tool and S above zero, and CSS and rpm values get separate keys so
            // they are never mixed in one median.
            foreach (var group in s.Speeds.Where(x => x.Tool != null && x.S > 0).GroupBy(x => "T" + x.Tool + "|S|" + (x.Css ? "css" : "rpm")))
                r[group.Key] = Median(group.Select(x => x.S));
            return r;
        }

        public static double Median(IEnumerable<double> v)
        {
            var a = v.OrderBy(x => x).ToArray();
            if (a.Length == 0) return 0;
            // An even count averages the middle two, so 100, 200, 300, 400 gives 250; empty input
            // gives 0 rather than throwing.
            return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2.0;
        }

        public static double Percentile(List<double> v, double p)
        {
            var a = v.OrderBy(x => x).ToArray();
            if (a.Length == 0) return 0;
            // Interpolates linearly between ranks: p 0.9 over five values gives idx 3.6, so a[3]
            // plus 0.6 of the gap to a[4]. A p outside 0 to 1 puts idx outside the array.
            double idx = p * (a.Length - 1);
            int lo = (int)Math.Floor(idx), hi = (int)Math.Ceiling(idx);
            return a[lo] + (a[hi] - a[lo]) * (idx - lo);
        }

        /// <summary>
        /// Weighs the G98/G99 and U/W vocabulary against G94/G95 and G91.
        /// </summary>
        public static DialectGuess GuessDialect(List<ProgramScan> list)
        {
            double rev = 0, per = 0;
            var evidence = new List<string>();

            // Each clue counts once per program, however often it appears in that program.
            int countRevMode = list.Count(s => s.Codes.ContainsKey("G99") || s.Codes.ContainsKey("G98"));
            int countPerMode = list.Count(s => s.Codes.ContainsKey("G95") || s.Codes.ContainsKey("G94"));
            int countUW = list.Count(s => s.UsesUW);
            int countG91 = list.Count(s => s.Codes.ContainsKey("G91"));

            // Feed-mode codes weigh twice as much as U/W or G91 usage.
            if (countRevMode > 0) { rev += countRevMode * 2; evidence.Add($"G98/G99 feed mode in {countRevMode} programs (system A)"); }
            if (countPerMode > 0) { per += countPerMode * 2; evidence.Add($"G94/G95 feed mode in {countPerMode} programs (system B or C)"); }
            if (countUW > 0) { rev += countUW; evidence.Add($"U/W incremental words in {countUW} programs (system A)"); }
            if (countG91 > 0) { per += countG91; evidence.Add($"G91 incremental in {countG91} programs (system B or C)"); }

            double total = rev + per;
            if (total == 0) return new DialectGuess { GCodeSystem = "?", Confidence = 0, Evidence = { "no clues yet" } };
            // Ties go to A, but a tie means a confidence of only 0.5.
            string dialect = rev >= per ? "A" : "B/C";
            double conf = Math.Max(rev, per) / total;
            return new DialectGuess
            {
                GCodeSystem = conf >= 0.8 ? dialect : "?",
                Confidence = Math.Round(conf, 2),
                Evidence = evidence
            };
        }
    }
}
