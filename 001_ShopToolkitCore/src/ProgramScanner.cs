/*
 * Scans a G-code program's text for one machine setup and fills a ProgramScan with safety hits,
 * arc issues, the lines where each G and M code appears, cut and spindle events, tools and axis
 * ranges. GCodeReader splits the text into blocks, and Scan walks them in order. As it goes, it
 * keeps modal state (motion, units, plane, incremental mode, feed mode, CSS, cutter compensation,
 * canned cycle and position) in locals that the local functions share. CheckBlock runs on each
 * main-program block after that block's modal updates but before its position update. NextPosition
 * supplies the endpoints that CheckArc and CheckPolarArc test, and StandardPitch judges tapping
 * feeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ShopToolkit.Core
{
    /// <summary>Safety checks and summary fields for a G-code program.</summary>
    public static class Scanner
    {
        static readonly HashSet<string> MotionCut = new HashSet<string> { "G01", "G02", "G03" };
        /// <summary>
        /// On a lathe these codes count as one-shot cycles, and the tracked position is cleared
        /// after them; G73, G74 and G76 also appear in MillDrillCycles, which is used only on
        /// mills.
        /// </summary>
        static readonly string[] LatheCyclesOneShot = { "G70", "G71", "G72", "G73", "G74", "G75", "G76" };
        static readonly HashSet<string> MillDrillCycles = new HashSet<string> {
            "G73", "G74", "G76", "G81", "G82", "G83", "G84", "G85", "G86", "G87", "G88", "G89" };
        /// <summary>
        /// While the spindle is known to be Off, any M code outside this set makes its state
        /// Unknown.
        /// </summary>
        static readonly HashSet<string> BasicM = new HashSet<string> {
            "M00", "M01", "M02", "M03", "M04", "M05", "M06", "M08", "M09", "M30", "M98", "M99" };
        /// <summary>
        /// Threads per inch; an inch pitch p matches when p*t is within 1.5% of 1.
        /// </summary>
        static readonly double[] Tpi = { 4, 4.5, 5, 6, 7, 8, 9, 10, 11, 11.5, 12, 13, 14, 16, 18, 19, 20, 24, 27, 28, 32, 36, 40, 44, 48, 56, 64, 72, 80 };
        static readonly double[] PitchMm = { .2, .25, .3, .35, .4, .45, .5, .6, .7, .75, .8, 1, 1.25, 1.5, 1.75, 2, 2.5, 3, 3.5, 4, 4.5, 5, 5.5, 6 };

        /// <summary>
        /// Returns true for an excerpt rather than a whole program: no block anywhere starts with %
        /// or has an O word, and either the first block with words starts with G01/G02/G03 or has N
        /// of 20 or more, or no T, S or F appears before the first cutting move. For example, "N40
        /// G01 X1" as the first block gives true, and a list with no words gives false.
        /// </summary>
        static bool IsFragment(List<Block> blocks)
        {
            var first = blocks.FirstOrDefault(b => b.Words.Count > 0);
            bool lateLineNumber(Block b) => b.Has('N')
                && b.First('N')!.Value is double n && n >= 20;
            if (first == null) return false;
            if (first.Text.TrimStart().StartsWith("%") || first.Has('O')) return false;
            if (blocks.Any(b => b.Text.TrimStart().StartsWith("%") || b.Has('O'))) return false;
            var codes = first.All('G').Select(w => w.CodeKey()).ToList();
            bool startsMidCut = codes.Contains("G01") || codes.Contains("G02") || codes.Contains("G03") || lateLineNumber(first);
            // Without a leading motion or N number, a fragment still shows
            // no T/S/F before its first cutting move.
            bool noToolSpeedFeed = true;
            // T, S and F are tested before the G codes, so a T/S/F on the first cutting block
            // still counts as set; without any cutting block the loop checks every block.
            foreach (var b in blocks)
            {
                if (b.Has('T') || b.Has('S') || b.Has('F')) { noToolSpeedFeed = false; break; }
                var cs = b.All('G').Select(w => w.CodeKey());
                if (cs.Contains("G01") || cs.Contains("G02")) break;
                if (cs.Contains("G03")) break;
            }
            return startsMidCut || noToolSpeedFeed;
        }

        public static ProgramScan Scan(string file, string text, MachineSetup m)
        {
            var blocks = GCodeReader.Read(text);
            // Counts '\n' separators plus one, so "G0\nG1\n" gives 3.
            var r = new ProgramScan { File = file, Lines = text.Split('\n').Length };
            // Every kind other than "mill" is treated as a lathe; System A is any lathe whose
            // GCodeSystem is neither B nor C, including null.
            bool lathe = m.Kind != "mill", sysA = lathe && m.GCodeSystem != "B" && m.GCodeSystem != "C";

            string motion = null, feedMode = null;
            string curTool = null, millCycle = null;
            double? feed = null, clamp = null, sValue = null;
            bool css = false, toolOff = false, toolChangedNoTlo = false;
            var spindle = SpindleState.Unknown;
            bool inSub = false, programEnded = false;

            // Marks the text as not CNC but keeps scanning, so the other results are still filled.
            if (text.IndexOf(";TYPE:", StringComparison.Ordinal) >= 0
                || Regex.IsMatch(text, @"\bM10[49]\b|\bM1[49]0\b|^\s*G1 .*\bE-?[0-9.]+",
                                 RegexOptions.Multiline))
                r.NotCnc = "3D printer G-code (extrusion or heater codes)";

            // A null axis means the position is unknown; arcs are only checked when both ends on
            // both plane axes are known.
            var pos = new Dictionary<char, double?> { ['X'] = null, ['Y'] = null, ['Z'] = null };
            bool incremental = false, metric = false, polar = false;
            var plane = lathe ? "G18" : "G17";
            double? px = null, pc = null;
            bool comp = false, compArcPending = false, dSet = false, workOffset = false,
                 xyMoveSeen = false, firstMovePending = false;
            // Mill only: a T word preselects into nextT, M06 makes it activeT, and a later G43 H
            // pairs with activeT.
            int? activeT = null, nextT = null;
            r.Fragment = IsFragment(blocks);
            // Feed -1 means indeterminate, as opposed to null for never set, so cuts in a fragment
            // are not reported as having no feed.
            if (r.Fragment) feed = -1;

            // Shared with CheckBlock and BlockMoves, and reassigned for each block before
            // CheckBlock runs.
            Block cur = null; List<string> curG = null, curM = null;

            Func<Word, bool> manual = w => m.ManualAxes.Contains(w.Letter.ToString());

            // Any axis word counts, macro values included.
            bool BlockMoves() => cur.Words.Any(w => "XYZUWABC".IndexOf(w.Letter) >= 0);

            // Called for the block after M30/M02 or for an O block once cuts exist; inSub is never
            // cleared, so CheckBlock is skipped for the rest of the text and later cuts are tagged
            // InSubprogram.
            void StartSubprogram()
            {
                inSub = true;
                spindle = SpindleState.Unknown;
                feed = -1;
                toolChangedNoTlo = false;
                foreach (var a in pos.Keys.ToList()) pos[a] = null;
            }

            // Sees this block's motion, millCycle, feed, units, plane and spindle already updated,
            // but pos still at the block's start.
            void CheckBlock()
            {
                var b = cur; var G = curG; var M = curM; int n = b.LineNumber;
                bool rapid = G.Contains("G28") || G.Contains("G30");
                // A tool change: on a lathe a literal non-zero T word, on a mill M06.
                bool spinPossible = lathe
                    ? (b.First('T') is Word t && !t.IsMacro && t.Value != 0)
                    : M.Contains("M06");
                bool endsProgram = M.Contains("M30") || M.Contains("M02");
                // G28/G30 in absolute mode with a literal X or Z (lathe) or Z (mill) at or below
                // zero; "G28 Z0" under G90 is flagged, "G91 G28 Z0" is not.
                if (rapid && !G.Contains("G91") && !incremental
                    && b.Words.Any(w => !w.IsMacro && w.Value <= 0 && (lathe ? w.Letter == 'X' || w.Letter == 'Z' : w.Letter == 'Z')))
                    r.Hits.Add(("g28-absolute", n));
                // Dwell, G10, G65 and M98 blocks carry words that are not coordinates, so they are
                // left out of the decimal-point count.
                if (!G.Contains("G04") && !G.Contains("G10") && !G.Contains("G65") && !M.Contains("M98"))
                    foreach (var w in b.Words)
                    {
                        if ("XYZIJKRUWABC".IndexOf(w.Letter) < 0 || w.IsMacro) continue;
                        if (lathe && w.Letter == 'R' && (G.Contains("G71") || G.Contains("G72") || G.Contains("G73")
                            || G.Contains("G74") || G.Contains("G75") || G.Contains("G76"))) continue;
                        r.CoordWords++;
                        // A whole-number word such as X1 is counted, while X0 and X1. are not; the
                        // line is added once even when several words lack a point.
                        if (w.Raw.IndexOf('.') < 0 && w.Value != 0)
                        {
                            r.CoordNoDecimal++;
                            if (r.NoDecimalLines.Count == 0 || r.NoDecimalLines[r.NoDecimalLines.Count - 1] != n)
                                r.NoDecimalLines.Add(n);
                        }
                    }
                bool arc = G.Contains("G02") || G.Contains("G03");
                // Comp switched on or off on an arc is flagged at once; comp switched on in a
                // block without motion flags the next moving block if the modal motion is then an
                // arc.
                if ((G.Contains("G41") || G.Contains("G42") || G.Contains("G40")) && arc)
                    r.Hits.Add(("comp-on-arc", n));
                else if (compArcPending && BlockMoves())
                {
                    if (motion == "G02" || motion == "G03") r.Hits.Add(("comp-on-arc", n));
                    compArcPending = false;
                }
                if (G.Contains("G40")) { comp = false; compArcPending = false; }
                // Runs before this block's G41/G42 sets comp, and after G40 clears it, so a block
                // with G40 and G28 is not flagged; the hit is reported once and comp is reset.
                if (comp && (spinPossible || endsProgram || rapid))
                {
                    r.Hits.Add(("comp-left-on", n));
                    comp = false;
                }
                // D is modal on a mill: dSet records whether the last literal D was non-zero.
                if (!lathe && b.First('D') is Word d2 && !d2.IsMacro)
                    dSet = d2.Value != 0;
                if (G.Contains("G41") || G.Contains("G42"))
                {
                    comp = true;
                    compArcPending = !arc && !BlockMoves();
                    if (!lathe && !b.Has('P'))
                    {
                        var d = b.First('D');
                        // Flagged when there is no D here and no non-zero D before, or an explicit
                        // D0; a macro D passes, and a P word on the block skips the check.
                        if (d is null ? !dSet : (!d.IsMacro && d.Value == 0))
                            r.Hits.Add(("comp-no-d", n));
                    }
                }
                // millCycle was already updated for this block, so G80 on the same block as M06 or
                // M30 avoids the hit.
                if (!lathe && millCycle != null && (spinPossible || endsProgram || rapid))
                {
                    r.Hits.Add(("cycle-not-cancelled", n));
                    millCycle = null;
                }
                // Mill rapid with X or Y and a literal negative Z in the same absolute block,
                // outside canned cycles, G28/G30 and G53.
                if (!lathe && motion == "G00" && millCycle == null
                    && !G.Any(g => MillDrillCycles.Contains(g))
                    && !incremental && !rapid && !G.Contains("G53")
                    && (b.Has('X') || b.Has('Y')) && b.First('Z') is Word zz
                    && !zz.IsMacro && zz.Value < 0)
                    r.Hits.Add(("rapid-into-part", n));
                // G54 as a prefix also covers extended forms such as G54.1; G52 and G92 count as
                // setting an offset too.
                if (G.Any(g => g.StartsWith("G54") || g == "G55" || g == "G56" || g == "G57" || g == "G58"
                                || g == "G59" || g == "G154" || g == "G52" || g == "G92"))
                    workOffset = true;
                // Only the first mill XY move outside G28/G30/G53 is checked, against offset codes
                // seen on this or any earlier block.
                if (!lathe && !xyMoveSeen && !rapid && !G.Contains("G53")
                    && (b.Has('X') || b.Has('Y')))
                {
                    xyMoveSeen = true;
                    if (!workOffset) r.Hits.Add(("no-work-offset", n));
                }
                if (!lathe && b.First('T') is Word t2 && !t2.IsMacro) nextT = (int)t2.Value;
                if (!lathe && M.Contains("M06")) activeT = nextT;
                // Records the line, the active tool and the H number for each G43 block once a
                // tool is active.
                if (!lathe && G.Contains("G43") && b.First('H') is Word h && !h.IsMacro && activeT != null)
                    r.ToolOffsets.Add((n, activeT.Value, (int)h.Value));

                // System A lathes never set incremental from G90/G91, so this check is skipped for
                // them.
                if (!(lathe && sysA))
                {
                    // The first move after a tool change or a work offset
                    // must not still run in incremental mode.
                    if (firstMovePending
                        && BlockMoves()
                        && !rapid && !G.Contains("G53") && !G.Contains("G91"))
                    {
                        // Armed by a tool change or G54-G59, and consumed by the next moving block
                        // that is not G28/G30/G53/G91. The test runs before re-arming, so the
                        // arming block's own move does not count.
                        if (incremental) r.Hits.Add(("incremental-left-on", n));
                        firstMovePending = false;
                    }
                    if (spinPossible || G.Any(g => g.StartsWith("G54") || g == "G55" || g == "G56"
                                                    || g == "G57" || g == "G58" || g == "G59"))
                        firstMovePending = true;
                }

                // Pitch is F when feeding per revolution, else F/S; F20 S320 gives 0.0625 in,
                // which is 16 TPI, so it passes. Units count as known once G20/G21 appears on this
                // or an earlier block, because RecordCodes has already run.
                if ((G.Contains("G84") || G.Contains("G84.2") || G.Contains("G84.3")
                    || (!lathe && G.Contains("G74"))) && feed is double f2 && f2 > 0
                    && sValue is double s2 && s2 > 0 && !css
                    && !StandardPitch(feedMode == "rev" ? f2 : f2 / s2, metric,
                        G.Contains("G20") || G.Contains("G21")
                        || r.Codes.ContainsKey("G20") || r.Codes.ContainsKey("G21")))
                    r.Hits.Add(("tap-feed", n));
                // G83 or G73 on a mill whose control is not "haas" needs a non-zero Q; a macro Q
                // passes.
                if (!lathe && m.Control != "haas" && (G.Contains("G83") || G.Contains("G73")))
                {
                    var q = b.First('Q');
                    if (q is null || (!q.IsMacro && q.Value == 0)) r.Hits.Add(("peck-no-q", n));
                }
                // Threading under CSS: G32, G76 or G84, plus G92 in System A or G78 in the other
                // systems.
                if (lathe && css && (G.Contains("G32") || G.Contains("G76")
                    || (sysA && G.Contains("G92")) || (!sysA && G.Contains("G78")) || G.Contains("G84")))
                    r.Hits.Add(("css-threading", n));
                if (!polar && (G.Contains("G02") || G.Contains("G03")
                    || ((motion == "G02" || motion == "G03") && BlockMoves())))
                {
                    char offPlane = plane == "G17" ? 'K' : plane == "G18" ? 'J' : 'I';
                    if (b.Has(offPlane)) r.Hits.Add(("arc-plane", n));
                }
            }

            // Appends the block's line under each non-macro G and M code, so a code repeated in
            // one block adds the line twice; it returns the G list.
            List<string> RecordCodes(Block b)
            {
                var G = b.All('G').Where(w => !w.IsMacro).Select(w => w.CodeKey()).ToList();
                var M = b.All('M').Where(w => !w.IsMacro).Select(w => w.CodeKey()).ToList();
                foreach (var code in G.Concat(M))
                {
                    if (!r.Codes.TryGetValue(code, out var l)) r.Codes[code] = l = new List<int>();
                    l.Add(b.LineNumber);
                }
                return G;
            }

            foreach (var b in blocks)
            {
                // Every block is kept, including ones without words.
                r.LineText[b.LineNumber] = b.Text.Trim();
                if (b.Words.Count == 0) continue;
                var G = b.All('G').Where(w => !w.IsMacro).Select(w => w.CodeKey()).ToList();
                var M = b.All('M').Where(w => !w.IsMacro).Select(w => w.CodeKey()).ToList();
                cur = b; curG = G; curM = M;
                G = RecordCodes(b);

                // Once G90.1 appears, CheckArc is skipped for the rest of the text, since it
                // assumes I/J/K are offsets from the start point.
                if (G.Contains("G90.1")) r.ArcCentersAbsolute = true;
                // Tested before programEnded is set, so the M30/M02 block itself still belongs to
                // the main program.
                if (programEnded || (b.Has('O') && r.Cuts.Count > 0)) { StartSubprogram(); programEnded = false; }
                if (M.Contains("M30") || M.Contains("M02")) programEnded = true;
                bool subCall = M.Contains("M98") || M.Contains("M97") || G.Contains("G65");

                foreach (var mc in M) r.Sequence.Add((mc, b.LineNumber));
                if (b.Has('T') && !b.First('T')!.IsMacro) r.Sequence.Add(("T", b.LineNumber));

                // Without G20 or G21 the units are taken as inches.
                if (G.Contains("G20")) metric = false;
                if (G.Contains("G21")) metric = true;
                if (G.Contains("G17")) plane = "G17";
                if (G.Contains("G18")) plane = "G18";
                if (G.Contains("G19")) plane = "G19";
                if (!(lathe && sysA))
                {
                    if (G.Contains("G90")) incremental = false;
                    if (G.Contains("G91")) incremental = true;
                }
                if (G.Contains("G112") || G.Contains("G12.1")) { polar = true; px = pc = null; }
                if (G.Contains("G113") || G.Contains("G13.1")) { polar = false; px = pc = null; }

                // System A lathes select the feed mode with G98/G99, and other systems with
                // G94/G95.
                if (lathe && sysA)
                {
                    if (G.Contains("G98")) { feedMode = "min"; r.FeedModeEverSet = true; }
                    if (G.Contains("G99")) { feedMode = "rev"; r.FeedModeEverSet = true; }
                }
                else
                {
                    if (G.Contains("G94")) { feedMode = "min"; r.FeedModeEverSet = true; }
                    if (G.Contains("G95")) { feedMode = "rev"; r.FeedModeEverSet = true; }
                }
                if (G.Contains("G96")) css = true;
                if (G.Contains("G97")) css = false;

                // On a lathe, S with G50 (System A) or G92 (B/C) is the spindle limit, and so is a
                // D above zero with G96; any other S is recorded as a speed with the current CSS
                // state and clamp.
                Word sWord = b.First('S');
                bool maxRevSet = lathe && (sysA ? G.Contains("G50") : G.Contains("G92"));
                if (maxRevSet && sWord != null && sWord.Value != null) clamp = sWord.Value.Value;
                if (lathe && G.Contains("G96") && b.First('D')?.Value is double dv && dv > 0)
                    clamp = dv;
                else if (!maxRevSet && sWord != null && sWord.Value != null)
                {
                    sValue = sWord.Value.Value;
                    r.Speeds.Add(new SpindleEvent { Line = b.LineNumber, Tool = curTool, Css = css,
                                                    S = sWord.Value.Value, Clamp = clamp });
                }

                // The raw text is kept, so T0101 stays "T0101".
                if (b.First('T') is Word tw && !tw.IsMacro)
                {
                    curTool = tw.Raw;
                    r.Tools.Add(curTool);
                }
                // After M06 a Z cut counts as lacking tool length compensation until G43 appears.
                if (!lathe && M.Contains("M06"))
                {
                    toolChangedNoTlo = true;
                    toolOff = false; spindle = SpindleState.Off;
                }
                if (!lathe && G.Contains("G43")) { toolOff = true; toolChangedNoTlo = false; r.UsesG43 = true; }
                if (!lathe && G.Contains("G49")) toolOff = false;

                // With M03 and M05 in one block, M05 wins because it is applied last.
                if (M.Contains("M03") || M.Contains("M04")) spindle = SpindleState.On;
                if (M.Contains("M05")) spindle = SpindleState.Off;
                if (spindle == SpindleState.Off)
                {
                    if (M.Any(c => !BasicM.Contains(c))) spindle = SpindleState.Unknown;
                }

                // After a call, position and feed are unknown; a spindle known to be Off becomes
                // Unknown, while On is kept.
                if (subCall)
                {
                    if (spindle == SpindleState.Off) spindle = SpindleState.Unknown;
                    foreach (var a in pos.Keys.ToList()) pos[a] = null;
                    feed = -1;   // indeterminate after the call
                }

                // A literal F takes its value, which may be null; a macro F makes the feed
                // indeterminate.
                if (b.First('F') is Word fw)
                    feed = fw.IsMacro ? -1 : fw.Value;

                // Only lathes set the flag, and once set it stays true.
                if (b.Has('U') || b.Has('W')) r.UsesUW |= lathe;    // relative axis words

                // Words are applied in block order. G00-G03 replace the motion and cancel a mill
                // cycle; on a lathe G32, and in System A G90/G92/G94, become the modal motion; G80
                // cancels a mill cycle.
                foreach (var mt in G)
                {
                    if (MotionCut.Contains(mt) || mt == "G00") { motion = mt; millCycle = null; }
                    if (lathe && (mt == "G32" || sysA && (mt == "G90" || mt == "G92" || mt == "G94"))) motion = mt;
                    if (!lathe && MillDrillCycles.Contains(mt)) millCycle = mt;
                    if (!lathe && mt == "G80") millCycle = null;
                }

                bool latheCycle = lathe && G.Any(g => LatheCyclesOneShot.Contains(g));
                // On these blocks the axis words are reference, machine or limit values rather
                // than programmed endpoints.
                bool offMotion = G.Contains("G28") || G.Contains("G30") || G.Contains("G53")
                                 || G.Contains("G04") || G.Contains("G10") || maxRevSet;
                bool hasMove = b.Words.Any(w => "XYZUWABC".IndexOf(w.Letter) >= 0);
                if (!inSub) CheckBlock();
                // Keeps raw literal X, Y, Z and C values, not halved or resolved from incremental
                // moves; X2 then X-1 gives [-1, 2].
                if (hasMove && !offMotion)
                    foreach (var w in b.Words.Where(w => "XYZC".IndexOf(w.Letter) >= 0 && w.Value is double))
                    {
                        if (!r.Ranges.TryGetValue(w.Letter, out var rr)) r.Ranges[w.Letter] = rr = new[] { w.Value!.Value, w.Value!.Value };
                        if (w.Value!.Value < rr[0]) rr[0] = w.Value!.Value;
                        if (w.Value!.Value > rr[1]) rr[1] = w.Value!.Value;
                    }
                bool latheMillCycle = latheCycle || millCycle != null;
                if (hasMove && !offMotion && !latheMillCycle)
                {
                    var start = new Dictionary<char, double?>(pos);
                    var end = NextPosition(b, pos, lathe, sysA, incremental);
                    // An arc needs G02/G03 as modal motion and either the code or a centre or
                    // radius word in this block.
                    bool arc = (motion == "G02" || motion == "G03")
                             && (G.Contains("G02") || G.Contains("G03") || b.Has('I') || b.Has('J') || b.Has('K') || b.Has('R'));
                    if (polar) CheckPolarArc(b, arc, ref px, ref pc, incremental, r);
                    else if (!r.ArcCentersAbsolute && arc) CheckArc(b, start, end, lathe, plane, metric, r);
                    foreach (var a in end.Keys.ToList()) pos[a] = end[a];
                }
                // The tracked position goes unknown for each axis named; on a lathe U and W stand
                // for X and Z.
                if (offMotion && hasMove)
                    foreach (var a in pos.Keys.ToList())
                        if (b.Has(a) || (lathe && ((a == 'X' && b.Has('U')) || (a == 'Z' && b.Has('W')))))
                            pos[a] = null;       // depends on where the machine homes

                // A canned cycle leaves the position unknown.
                if (latheMillCycle)
                    foreach (var a in pos.Keys.ToList()) pos[a] = null;

                // The cut is tagged with the mill cycle if one is active, else with the modal feed
                // motion; lathe cycles, G31/G38 probe moves and off-motion blocks give no cut.
                string cutMot = null;
                bool probe = G.Any(g => g == "G31" || g.StartsWith("G38"));   // probe/skip moves
                if (!latheCycle && hasMove && !offMotion && !probe)
                {
                    if (millCycle != null) cutMot = millCycle;
                    else if (motion != null && motion != "G00") cutMot = motion;
                }
                if (cutMot != null)
                {
                    var ev = new CutEvent { Line = b.LineNumber, Motion = cutMot, Feed = feed, FeedMode = feedMode,
                                            Spindle = spindle, Tool = curTool,
                                            HasZ = b.Has('Z') || b.Has('W'),
                                            OnManualAxis = b.Words.Any(manual),
                                            InSubprogram = inSub };
                    r.Cuts.Add(ev);
                    if (!inSub && lathe && css && clamp == null && !r.CssWithoutClamp.Contains(b.LineNumber))
                        r.CssWithoutClamp.Add(b.LineNumber);
                    if (!inSub && !lathe && toolChangedNoTlo && !toolOff && b.Has('Z'))
                        r.ZWithoutTlo.Add(b.LineNumber);
                }
                else if (hasMove && !offMotion && b.Words.Any(manual))
                    r.Cuts.Add(new CutEvent { Line = b.LineNumber, Motion = motion ?? "G00", Feed = feed, FeedMode = feedMode,
                                              Spindle = spindle, Tool = curTool, OnManualAxis = true });
            }
            return r;
        }

        // Standard inch (TPI) and metric pitches, matched within 1.5%.
        static bool StandardPitch(double pitch, bool metric, bool unitsKnown)
        {
            // Each series is matched within 1.5%, both in its own unit and converted; 1.5875 mm
            // equals 25.4/16, so it matches the TPI series through tpiMm. With known units, metric
            // accepts mm or converted TPI, and inch accepts TPI or converted mm.
            bool tpi = Tpi.Any(t => Math.Abs(pitch * t - 1) < 0.015);
            bool mm = PitchMm.Any(p => Math.Abs(pitch / p - 1) < 0.015);
            // A program that names neither G20 nor G21 runs in the machine's
            // default units, so any series is accepted.
            bool tpiMm = Tpi.Any(t => Math.Abs(pitch / (25.4 / t) - 1) < 0.015);
            bool mmTpi = PitchMm.Any(p => Math.Abs(pitch / (p / 25.4) - 1) < 0.015);
            if (!unitsKnown) return tpi || mm || tpiMm || mmTpi;
            return metric ? mm || tpiMm : tpi || mmTpi;
        }

        /// <summary>
        /// Returns a copy of p with X, Y and Z moved by this block. A lathe X is halved from
        /// diameter to radius. Incremental words add to the prior value, and an unknown prior or a
        /// macro gives null. On System A lathes U/V/W override this and add to the prior value, so
        /// X2.0 gives 1.0 and a following U0.5 gives 1.25.
        /// </summary>
        static Dictionary<char, double?> NextPosition(Block b, Dictionary<char, double?> p,
                                                      bool lathe, bool sysA, bool inc)
        {
            var d = new Dictionary<char, double?>(p);
            foreach (var a in new[] { 'X', 'Y', 'Z' })
            {
                var w = b.First(a);
                var f = (lathe && a == 'X') ? 0.5 : 1.0;
                if (w is { IsMacro: true }) { d[a] = null; continue; }
                if (w is Word ww)
                    d[a] = !inc ? (ww.Value.HasValue ? ww.Value.Value * f : (double?)null)
                                : (p[a].HasValue && ww.Value.HasValue ? p[a].Value + (ww.Value.Value * f) : (double?)null);
                var ua = a == 'Z' ? 'W' : a == 'X' ? 'U' : a == 'Y' ? 'V' : ' ';
                var uw = (lathe && sysA) ? b.First(ua) : null;
                if (uw is Word uu)
                    d[a] = !uu.IsMacro ? (p[a].HasValue && uu.Value.HasValue ? p[a].Value + (uu.Value.Value * f) : (double?)null) : null;
            }
            return d;
        }

        /// <summary>
        /// Tracks the last polar X and C. U or H words or incremental mode make them unknown. A
        /// full circle is reported only when an arc without R, but with I/J, ends where it started
        /// and I/J give a non-zero radius.
        /// </summary>
        static void CheckPolarArc(Block b, bool arc, ref double? px, ref double? pc, bool inc, ProgramScan r)
        {
            var ox = px; var oc = pc;
            var x = b.First('X'); var c = b.First('C');
            if ((b.Has('U') || b.Has('H')) || inc) { px = pc = null; return; }
            if (x != null) px = x.IsMacro ? null : x.Value;
            if (c != null) pc = c.IsMacro ? null : c.Value;
            if (!arc || b.Has('R') || ox == null || oc == null || px == null || pc == null) return;
            var i = b.First('I'); var j = b.First('J');
            if (i == null && j == null) return;
            if (Math.Abs(px.Value - ox.Value) < 1e-7 && Math.Abs(pc.Value - oc.Value) < 1e-7)
            {
                var radius = Math.Sqrt(Math.Pow(i?.Value ?? 0, 2) + Math.Pow(j?.Value ?? 0, 2));
                if (radius > 1e-7)
                    r.ArcIssues.Add(new ArcIssue { Line = b.LineNumber, Kind = "full-circle",
                                                   Polar = true, Start = radius, End = radius, Units = "" });
            }
        }

        /// <summary>
        /// Uses the plane's two axes and centre words. An R arc is flagged when half the chord
        /// exceeds |R| by more than the tolerance (0.05 mm or 0.002 in): a 10 mm chord with R4.9
        /// leaves a 0.1 gap. Otherwise the centre is the start plus I/J/K. Start (0,0), end (10,1)
        /// and I5 give radii 5 and about 5.099, a mismatch in metric.
        /// </summary>
        static void CheckArc(Block b, Dictionary<char, double?> start, Dictionary<char, double?> end,
                             bool lathe, string plane, bool metric, ProgramScan r)
        {
            char a, c, off1, off2;
            if (plane == "G17") { a = 'X'; c = 'Y'; off1 = 'I'; off2 = 'J'; }
            else if (plane == "G19") { a = 'Y'; c = 'Z'; off1 = 'J'; off2 = 'K'; }
            else { a = 'X'; c = 'Z'; off1 = 'I'; off2 = 'K'; }
            if (start[a] == null || start[c] == null || end[a] == null || end[c] == null) return;
            double x0 = start[a]!.Value, y0 = start[c]!.Value, x1 = end[a]!.Value, y1 = end[c]!.Value;
            double tol = metric ? 0.05 : 0.002;
            string units = metric ? "mm" : "in";
            var rw = b.First('R');
            if (rw != null)
            {
                if (rw.IsMacro) return;
                double half = Math.Sqrt(Math.Pow(x1 - x0, 2) + Math.Pow(y1 - y0, 2)) / 2, rr = Math.Abs(rw.Value!.Value);
                if (half - rr > tol)
                    r.ArcIssues.Add(new ArcIssue { Line = b.LineNumber, Kind = "radius-too-small",
                                                   Start = half, End = rr, Gap = half - rr, Units = units });
                return;
            }
            var offW = b.First(off1); var off2W = b.First(off2);
            if ((offW != null && offW.IsMacro) || (off2W != null && off2W.IsMacro) || (offW == null && off2W == null)) return;
            double cx = x0 + (offW?.Value ?? 0), cy = y0 + (off2W?.Value ?? 0);
            double e0 = Math.Sqrt(Math.Pow(x0 - cx, 2) + Math.Pow(y0 - cy, 2));
            double e1 = Math.Sqrt(Math.Pow(x1 - cx, 2) + Math.Pow(y1 - cy, 2));
            // When an arc ends where it starts, a lathe flags it if the block has no word on the
            // depth axis; a mill flags it only when there is no depth word and the radius is under
            // 0.25 mm or 0.01 in.
            if (Math.Abs(x1 - x0) < 1e-7 && Math.Abs(y1 - y0) < 1e-7 && e0 > 1e-7)
            {
                char axis = plane == "G17" ? 'Z' : plane == "G19" ? 'X' : 'Y';
                bool depth = b.Has(axis) || (axis == 'Z' && b.Has('W'));
                double limit = metric ? 0.25 : 0.01;
                if (lathe ? !depth : (!depth && e0 < limit))
                    r.ArcIssues.Add(new ArcIssue { Line = b.LineNumber, Kind = "full-circle",
                                                   Start = e0, End = e0, Units = units });
                return;
            }
            if (Math.Abs(e0 - e1) > tol)
                r.ArcIssues.Add(new ArcIssue { Line = b.LineNumber, Kind = "radius-mismatch",
                                               Start = e0, End = e1, Gap = Math.Abs(e0 - e1), Units = units });
        }
    }
}
