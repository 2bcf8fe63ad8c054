/*
 * Checks one scanned program against a machine's setup, the control's standard code list and
 * optional learned reference data, and returns a CheckResult of graded findings. Each rule reads
 * lists the scan has already built (cuts, speeds, tool offsets, arc issues, tagged hits, codes by
 * line) and adds at most one finding with its first line and a count of lines. Some levels move
 * between Log, Check and Stop depending on learned shares from reference programs. After every
 * rule has run, one pass drops a Check that sits on a Stop's line, removes shelved rules, turns
 * Checks past the display limit into Logs, and sorts by level and then line. The local helpers Add
 * and HitLines share the findings list and the scan with the main body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShopToolkit.Core
{
    /// <summary>
    /// Keeps no state of its own: each call works only on its arguments and the local findings
    /// list.
    /// </summary>
    public static class Checker
    {
        /// <summary>
        /// Check one program. m = this machine's rules; learned may be null (no learning yet or
        /// learning switched off). Read only, no file I/O.
        /// </summary>
        public static CheckResult Check(ProgramScan s, MachineSetup m, CodePack pack, LearnedData learned, CheckSettings cfg = null)
        {
            // With no settings, the defaults apply: at most 3 Checks shown, 5 reference programs
            // needed before learned feed-mode habits count, and no shelved rules.
            cfg = cfg ?? new CheckSettings();

            // The header is filled before the not-cnc early return, so a skipped file still
            // reports its name, line count and tool count; ReferencePrograms is 0 when learned is
            // null.
            var result = new CheckResult
            {
                File = s.File, Lines = s.Lines, Tools = s.Tools.Count,
                ReferencePrograms = learned?.ReferencePrograms ?? 0,
            };

            // Every rule except not-cnc writes here, so its findings go through the filtering,
            // demotion and sorting at the end before they reach result.Findings.
            var findings = new List<Finding>();
            int referencePrograms = learned?.ReferencePrograms ?? 0;
            // Any Kind other than exactly "mill" takes the lathe rules, so an empty or unknown
            // kind is checked as a lathe.
            bool lathe = m.Kind != "mill";

            // Not a machine program at all: log it, ignore everything else.
            if (s.NotCnc != null)
            {
                // Goes straight into result.Findings and returns, so no other rule runs and the
                // shelving, demotion and sorting steps never see this finding.
                result.Findings.Add(new Finding
                {
                    Level = Level.Log, Rule = "not-cnc", FirstLine = 1,
                    Message = "Skipped: this looks like " + s.NotCnc + ", not a machine tool program.",
                    Why = "", Suggestion = "",
                });
                return result;
            }

            // STOP: feed word missing (F0 or no F) on a cutting move; rapids need no feed.
            var zeroFeed = s.Cuts.Where(c => !c.InSubprogram && c.Motion != "G00" && (c.Feed == null || c.Feed == 0)).ToList();
            // Counts only cutting moves in the main program whose feed is null or exactly 0, and
            // leaves out G00. FirstLine is the first such cut in scan order, and Count is the
            // total number.
            if (zeroFeed.Count > 0)
                findings.Add(new Finding
                {
                    Level = Level.Stop, Rule = "zero-feed", FirstLine = zeroFeed[0].Line,
                    Count = zeroFeed.Count,
                    Message = "Cutting move with zero or no feed rate (" + zeroFeed[0].Motion + ").",
                    Why = "A cutting move needs an F value; with none set the control alarms or does not move as intended.",
                    Suggestion = "Check the feed for this operation in the CAM and post again.",
                    Calculator = "feeds",
                });

            // STOP: cutting while the spindle is stopped.
            var noSpindle = s.Cuts
                .Where(c => !c.InSubprogram && c.Spindle == SpindleState.Off && c.Motion != "G00").ToList();
            // Only the Off state counts, and moves inside subprograms and G00 rapids are left out.
            // The finding points at the first such cut.
            if (noSpindle.Count > 0)
                findings.Add(new Finding
                {
                    Level = Level.Stop, Rule = "no-spindle", FirstLine = noSpindle[0].Line,
                    Count = noSpindle.Count,
                    Message = "Cutting move while the spindle is stopped.",
                    Why = "No M03 or M04 since the spindle was last stopped or since the tool change.",
                    Suggestion = "Add the spindle start before the first cut of this tool.",
                });

            // STOP: spindle speed over the machine maximum.
            if (m.MaxRpm != null)
            {
                // A G96 S word is a surface speed, not an rpm, so CSS words are left out here and
                // only their clamp is compared. The test is strict: with MaxRpm 6000, S6000 passes
                // and S6001 is flagged.
                var over = s.Speeds.Where(x => !x.Css && x.S > m.MaxRpm.Value).ToList();
                if (over.Count > 0)
                    findings.Add(new Finding
                    {
                        Level = Level.Stop, Rule = "rpm-over-max", FirstLine = over[0].Line,
                        Count = over.Count,
                        Message = $"Spindle speed S{over[0].S:0} is over this machine's maximum of {m.MaxRpm:0} rpm.",
                        Why = "Maximum from the machine setup or parameter backup.",
                        Suggestion = "Lower the speed for this tool.",
                        Calculator = "speeds",
                    });

                // Compares the clamp rpm carried on each CSS speed entry with the same machine
                // maximum. This finding sets no Count.
                var clampOver = s.Speeds.Where(x => x.Css && x.Clamp > m.MaxRpm.Value).ToList();
                if (clampOver.Count > 0)
                    findings.Add(new Finding
                    {
                        Level = Level.Stop, Rule = "clamp-over-max", FirstLine = clampOver[0].Line,
                        Message = $"Spindle clamp {clampOver[0].Clamp:0} rpm is over this machine's maximum of {m.MaxRpm:0}.",
                        Why = "Maximum from the machine setup or parameter backup.",
                        Suggestion = "Set the clamp at or below the machine maximum.",
                    });
            }

            // STOP (lathe): constant surface speed with no clamp set.
            if (lathe && s.CssWithoutClamp.Count > 0)
                findings.Add(new Finding
                {
                    Level = Level.Stop, Rule = "css-no-clamp", FirstLine = s.CssWithoutClamp[0],
                    Count = s.CssWithoutClamp.Count,
                    Message = "Constant surface speed (G96) with no spindle speed clamp ("
                              + (m.GCodeSystem == "B" || m.GCodeSystem == "C" ? "G92" : "G50") + " S) set before it.",
                    Why = "Without a clamp the spindle speeds up without limit as the tool nears the centerline.",
                    Suggestion = "Add the clamp before G96, at or below the safe speed for the chuck and part.",
                });

            // Mill: Z cutting move after a tool change with no tool length offset (G43).
            if (!lathe && s.ZWithoutTlo.Count > 0)
            {
                // Learning counts only when learned data exists and has at least one reference
                // program. Without it the rule is always treated as important (high).
                bool used = learned != null && referencePrograms > 0;
                bool high = !used || learned.G43Share >= 0.2;
                // Tells whether G43 appears anywhere in this program, which means other tools here
                // already use a tool length offset.
                bool present = s.Codes.ContainsKey("G43");
                // Worked cases: learned G43Share 0.1 gives Log whatever the program holds. Share
                // 0.5 gives Stop. No learning and no G43 in the program gives Check, because the
                // machine may be set at the tool tip. No learning but G43 used elsewhere in the
                // program gives Stop.
                var level = !high ? Level.Log : (used || present ? Level.Stop : Level.Check);
                findings.Add(new Finding
                {
                    Level = level, Rule = "no-tlo", FirstLine = s.ZWithoutTlo[0], Count = s.ZWithoutTlo.Count,
                    Message = present
                        ? "Z cutting move after a tool change with no tool length offset (G43), though other tools in this program use one."
                        : "Z cutting move after a tool change with no tool length offset (G43).",
                    Why = !high
                        ? "Your reference programs rarely use G43, so this is logged only."
                        : level == Level.Check
                            ? "This program never uses G43. Fine on a router or a machine set at the tool tip; on a machining center the tool can plunge too deep."
                            : "The tool length is not applied; the tool can plunge too deep.",
                    Suggestion = "Add G43 H with this tool's offset number before the first Z move.",
                });
            }

            // STOP: programmed move on an axis the machine setup lists as manual.
            var onManual = s.Cuts.Where(c => c.OnManualAxis).ToList();
            // Unlike the feed and spindle rules, this takes every cut the scan marks, including
            // rapids and subprogram moves. The message lists all of the setup's manual axes, not
            // only the one that moved.
            if (onManual.Count > 0)
                findings.Add(new Finding
                {
                    Level = Level.Stop, Rule = "manual-axis-move", FirstLine = onManual[0].Line,
                    Count = onManual.Count,
                    Message = "Programmed move on an axis set as manual (" + string.Join(", ", m.ManualAxes) + ").",
                    Why = "The machine setup says this axis is not on CNC.",
                    Suggestion = "Remove the move, or change the machine setup if the axis is on CNC.",
                });

            // Lathe: feed-per-rev or feed-per-minute not set in this program.
            if (lathe && !s.FeedModeEverSet && s.Cuts.Count > 0)
            {
                // Only positive feeds outside subprograms count toward the largest feed. With
                // none, maxF is 0 and the level below drops to Log.
                var feeds = s.Cuts.Where(c => !c.InSubprogram && c.Feed > 0)
                                  .Select(c => c.Feed.Value).ToList();
                double maxF = feeds.Count > 0 ? feeds.Max() : 0;
                // Counts as a learned habit only with at least MinProgramsUnusual reference
                // programs (default 5) of which at least half never set the feed mode.
                bool learnedNever = learned != null && referencePrograms >= cfg.MinProgramsUnusual
                                    && learned.FeedModeUnsetShare >= 0.5;
                // Worked cases: maxF 12 gives Stop, since the feeds read as per-minute values.
                // maxF 2 gives Check, or Log when the shop's reference programs usually leave the
                // mode unset. maxF 0.25 gives Log.
                var level = maxF >= 5 ? Level.Stop
                          : (maxF > 1 && !learnedNever) ? Level.Check
                          : Level.Log;
                // This search does not skip subprogram cuts. When no feed reaches 5, it falls back
                // to the first cut, which exists because the enclosing test needs at least one
                // cut.
                var firstBig = s.Cuts.FirstOrDefault(c => (c.Feed ?? 0) >= 5);
                findings.Add(new Finding
                {
                    Level = level,
                    Rule = "feed-mode-not-set",
                    FirstLine = (firstBig ?? s.Cuts[0]).Line,
                    Message = level == Level.Stop
                        ? $"Feed mode is never set, and feeds up to F{maxF:0.###} look like feed per minute."
                        : "Feed mode (per rev or per minute) is never set in this program.",
                    Why = level == Level.Check
                        ? "Some feeds are above 1, which fits neither mode clearly; the control's power-on default will be used."
                        : level == Level.Stop
                            ? "Lathes usually start in feed per rev; read as per rev, these feeds would be far too fast."
                            : "The feeds look like feed per rev, which matches the usual power-on default, so this is logged only.",
                    Suggestion = m.GCodeSystem == "B" || m.GCodeSystem == "C"
                        ? "Add G95 (per rev) or G94 (per minute) near the start."
                        : "Add G99 (per rev) or G98 (per minute) near the start.",
                });
            }

            // LOG: codes new on this machine, or not standard for this control.
            foreach (var kv in s.Codes.OrderBy(k => k.Value[0]))
            {
                // Codes are visited in order of the first line in each code's list, so these Log
                // findings come out in first-appearance order.
                string code = kv.Key;
                bool learnedCode = learned != null && learned.Codes.ContainsKey(code);
                bool packCode = pack != null && pack.Knows(code);
                // A code seen in this machine's reference programs gives no finding at all,
                // whether or not the standard pack knows it.
                if (learnedCode) continue;  // known from your machine's reference programs
                // The post's own text for a code, if learning has stored one. It is used only in
                // the unknown-code message.
                string post = learned != null && learned.PostMeanings != null
                              && learned.PostMeanings.TryGetValue(code, out var pm) ? pm : null;
                // Three outcomes: a G code the pack knows logs a first-use note with its meaning.
                // A non-G code the pack knows (an M code, for instance) adds nothing. A code the
                // pack does not know is logged as unknown.
                if (packCode && code.StartsWith("G"))
                {
                    // Standard for this control, new on this machine: one line, meaning included.
                    findings.Add(new Finding
                    {
                        Level = Level.Log, Rule = "first-use", FirstLine = kv.Value[0], Count = kv.Value.Count,
                        Message = $"First use on this machine of {code} ({pack.Codes[code].meaning}).",
                        Why = $"Standard for this control; not in the {referencePrograms} reference programs.",
                        Suggestion = "No action needed.",
                    });
                }
                else if (!packCode)
                {
                    // A code missing from the pack is logged even when the post explains it; the
                    // post's text replaces the generic builder-code message.
                    findings.Add(new Finding
                    {
                        Level = Level.Log, Rule = "unknown-code", FirstLine = kv.Value[0], Count = kv.Value.Count,
                        Message = post != null
                            ? $"{code}: your post says \"{post}\"."
                            : $"{code} is not a standard code for this control (builder code?).",
                        Why = "Not in the standard code list for this control.",
                        Suggestion = "Check it against the machine's M-code list.",
                    });
                }
            }

            // STOP: G28/G30 without U/W.
            Add("g28-absolute", Level.Stop, "G28/G30 home return in absolute mode (G90) with an axis value.",
                "In G90 the axis first moves to that point in the WORK offset (for example Z0, the part top) and only then home: the first leg can go through the part.",
                lathe ? "Use G28 U0 W0 (incremental words), or put G91 in the same block: G91 G28 X0 Z0." : "Use G91 G28 Z0 (then G90), or G53 G00 Z0 for a direct move.",
                HitLines("g28-absolute"));

            // Number with no decimal point (fires only if the program mostly uses decimals).
            if (s.CoordWords > 0 && s.CoordNoDecimal > 0 && s.CoordNoDecimal * 10 < s.CoordWords)
                Add("no-decimal", Level.Check, "Coordinate with no decimal point.",
                    "With standard settings Fanuc and Haas read a number without a decimal point in the smallest unit: X1 is 0.0001 in or 0.001 mm, not 1 (only calculator-type input reads it as 1). The rest of this program uses decimal points.",
                    "Add the decimal point (X1. not X1).",
                    s.NoDecimalLines);

            // STOP: cutter comp still on at M06/M30/M02.
            Add("comp-left-on", Level.Stop, "Cutter compensation (G41/G42) still on at a tool change, home return or program end.",
                "No G40 since comp was turned on: the next tool or the next run starts with the old offset applied.",
                "Cancel comp with G40 on a straight move before the tool change or the end.",
                HitLines("comp-left-on"));

            // CHECK: comp on/off on an arc.
            Add("comp-on-arc", Level.Check, "Cutter compensation turned on or off on an arc.",
                "Most controls alarm, or gouge, when G41/G42/G40 starts or ends on a G02/G03 move.",
                "Start and cancel comp on a straight lead-in or lead-out move.",
                HitLines("comp-on-arc"));

            // CHECK: G41/G42 without a D number.
            Add("comp-no-d", Level.Check, "Cutter compensation with no diameter offset (D0 or no D).",
                "G41/G42 with D0 cuts at the tool centre line; the wall comes out one tool radius off.",
                "Give the D number for this tool on the G41/G42 line.",
                HitLines("comp-no-d"));

            // CHECK: canned drill cycle still on at the end of the program.
            Add("cycle-not-cancelled", Level.Check, "Drilling cycle still active at a tool change, home return or program end (no G80).",
                "Until G80, any move with X/Y can drill another hole.",
                "Add G80 after the last hole.",
                HitLines("cycle-not-cancelled"));

            // CHECK: rapid into the part.
            Add("rapid-into-part", Level.Check, "Rapid (G00) that moves X/Y and goes below Z0 in one block.",
                "Rapid below the part top while moving sideways is the classic crash into the part or the clamps.",
                "Rapid X/Y at a clearance height first, then go down; feed the last bit.",
                HitLines("rapid-into-part"));

            // LOG: no work offset before the first X/Y move.
            Add("no-work-offset", Level.Log, "No work offset (G54-G59) before the first X/Y move.",
                "The control uses whatever offset was active from the last program.",
                "Call the work offset (for example G54) before the first move.",
                HitLines("no-work-offset"));

            // STOP: incremental mode still on at the first move of a new tool.
            Add("incremental-left-on", Level.Stop, "Incremental mode (G91) still on at the first move of a new tool or work offset.",
                "The move is taken as a distance from where the tool is, not a position on the part.",
                "Put G90 before the first move after the tool change.",
                HitLines("incremental-left-on"));

            // CHECK: tapping feed off.
            Add("tap-feed", Level.Check, "Tapping feed does not match a standard pitch.",
                "For rigid tapping the feed must be rpm x pitch (per minute) or the pitch (per rev); this one matches no standard inch or metric thread.",
                "Check F against S and the tap pitch.",
                HitLines("tap-feed"));

            // CHECK: peck drill Q word missing.
            Add("peck-no-q", Level.Check, "Peck drilling cycle (G83/G73) with no peck depth (Q).",
                "With no Q, Fanuc alarms or drills the full depth in one go.",
                "Give the peck depth Q, with a decimal point.",
                HitLines("peck-no-q"));

            // STOP: threading under G96 constant surface speed.
            Add("css-threading", Level.Stop, "Threading or tapping under constant surface speed (G96).",
                "Under G96 the rpm changes with X, so the thread lead does not stay in sync.",
                "Switch to G97 with a fixed rpm before threading or tapping.",
                HitLines("css-threading"));

            // CHECK: arc centre word that doesn't belong to the active plane.
            Add("arc-plane", Level.Check, "Arc centre word that does not belong to the active plane.",
                lathe ? "In G18 (the lathe plane) the centre is I and K; a J word means the wrong plane or a mill post." : "In G17 the centre is I and J; a K word means the wrong plane (G18/G19 not set).",
                "Check the plane (G17/G18/G19) in the post.",
                HitLines("arc-plane"));

            // Mill: tool length offset number that does not match the tool (one steady shift is allowed).
            if (!lathe && s.ToolOffsets.Count > 0)
            {
                // Finds a steady H-minus-T shift. Zero differences are dropped, and a difference
                // counts as a shift only if it occurs at least twice across at least two different
                // tools. Example: T1 H11, T2 H12, T3 H13 give shift 10, while a single T4 H2
                // (difference -2) does not qualify.
                var shifts = s.ToolOffsets.Select(t => t.H - t.T).Where(d => d != 0)
                              .GroupBy(d => d)
                              .Where(g => g.Count() >= 2  // one fluke pair is not a system
                                          && s.ToolOffsets.Where(t => t.H - t.T == g.Key).Select(t => t.T).Distinct().Count() >= 2)
                              .Select(g => g.Key).ToList();
                // When no shift qualifies, FirstOrDefault gives 0, and since zero differences were
                // already excluded, every mismatch is then flagged. With several qualifying
                // shifts, only the first group is allowed.
                int shift = shifts.FirstOrDefault();
                // Flags the lines whose H differs from T by anything other than 0 or the allowed
                // shift. In the example above, only the T4 H2 line is reported.
                Add("tool-offset-mismatch", Level.Check, "Tool length offset number does not match the tool (for example T3 with H2).",
                    "The wrong H gives the wrong tool length: the tool cuts too deep or too high.",
                    "Use the H number of the tool in the spindle.",
                    s.ToolOffsets.Where(t => t.H - t.T != 0 && t.H - t.T != shift).Select(t => t.Line));
            }

            // CHECK: inch and metric both used.
            if (s.Codes.ContainsKey("G20") && s.Codes.ContainsKey("G21"))
                Add("units-mixed", Level.Check, "Both inch (G20) and metric (G21) in one program.",
                    "Every value after the switch is read in the other unit.",
                    "Use one unit for the whole program.",
                    new[] { Math.Max(s.Codes["G20"][0], s.Codes["G21"][0]) });

            // LOG: program does not end with M30/M02.
            if (!s.Fragment && s.Cuts.Count > 0 && !s.Codes.ContainsKey("M30") && !s.Codes.ContainsKey("M02") && !s.Codes.ContainsKey("M99"))
                Add("no-program-end", Level.Log, "No program end (M30, M02 or M99).",
                    "Without an end code the control may not reset, or may run on into what follows.",
                    "End the program with M30.",
                    new[] { s.Lines });

            // CHECK / STOP: geometrically broken arcs the control still executes.
            var full = s.ArcIssues.Where(a => a.Kind == "full-circle").ToList();
            // Level, polar wording and line all come from the first full-circle arc only. Count
            // covers every full-circle arc the scan reported.
            if (full.Count > 0)
            {
                var a = full[0];
                string extra = a.Polar ? " in C-axis polar mode (G112), so the spindle turns a full revolution" : "";
                // A lathe or polar-mode arc is a Stop because the spindle or part turns a whole
                // revolution. On a mill outside polar mode it stays a Check.
                findings.Add(new Finding
                {
                    // Milling post: a known sub-tolerance arc artifact - check only.
                    Level = lathe || a.Polar ? Level.Stop : Level.Check,
                    Rule = "arc-full-circle", FirstLine = a.Line, Count = full.Count,
                    Message = "Arc ends exactly where it starts: the control cuts a full 360 degree circle" + extra + ".",
                    Why = "Usually a tiny arc whose end point the post rounded onto its start point; "
                        + "the machine loops around the other way instead of making the small move.",
                    Suggestion = "Remove or filter tiny arcs (arc filter or minimum arc length in the toolpath), "
                        + "or post more decimal places; then post again.",
                });
            }
            // Every arc issue that is not a full circle lands here as one Check, with the message
            // built from the first entry.
            var malformed = s.ArcIssues.Where(x => x.Kind != "full-circle").ToList();
            if (malformed.Count > 0)
            {
                var a = malformed[0];
                // For radius-mismatch, Start and End are the radii at each end and Gap is their
                // difference. For any other kind, End is read as the R value and Start as half the
                // distance between the end points.
                findings.Add(new Finding
                {
                    Level = Level.Check, Rule = "arc-geometry", FirstLine = a.Line, Count = malformed.Count,
                    Message = a.Kind == "radius-mismatch"
                        ? $"Arc end point is not on the arc's circle: radius {a.Start:0.####} at the start, "
                          + $"{a.End:0.####} at the end ({a.Gap:0.####} {a.Units} apart)."
                        : $"Arc radius R{a.End:0.####} is smaller than half the distance between its end points ({a.Start:0.####} {a.Units}).",
                    Why = "The control checks this; a gap usually means a post or CAM output problem, and many controls alarm on it.",
                    Suggestion = "Regenerate the toolpath and post again; if it repeats, check the post's arc output "
                                 + "(center or R format, plane).",
                });
            }

            // Lines where a STOP exists: a CHECK on that line would look double.
            var stopLines = new HashSet<int>(findings.Where(x => x.Level == Level.Stop).Select(x => x.FirstLine));
            findings = findings.Where(x => x.Level != Level.Check || !stopLines.Contains(x.FirstLine)).ToList();

            // Shelved rules are off: dropped from the findings.
            findings = findings.Where(x => !cfg.Shelved.Contains(x.Rule)).ToList();

            // Too many checks is worse than no check: show the first few worth looking at.
            var checks = findings.Where(x => x.Level == Level.Check).ToList();
            // Runs after shelving, so shelved rules use up no display slots. Checks are counted in
            // the order the rules added them, not by line. With the default of 3, a fourth and
            // fifth Check are turned into Logs in place.
            foreach (var extra in checks.Skip(cfg.MaxChecksShown))
                extra.Level = Level.Log;

            // Sorts by the Level enum's order and then by first line. OrderBy is stable, so
            // findings that tie keep the order the rules added them.
            result.Findings.AddRange(findings.OrderBy(x => x.Level).ThenBy(x => x.FirstLine));
            return result;

            // Appends to the captured findings variable, so it has to be called before the
            // filtering steps above replace that list. It is declared after the return, which C#
            // allows for local functions.
            void Add(string rule, Level level, string message, string why, string suggestion, IEnumerable<int> lines)
            {
                // Duplicate lines collapse and are sorted, so FirstLine is the smallest line and
                // Count is the number of distinct lines. With no lines, nothing is added.
                var ls = lines.Distinct().OrderBy(x => x).ToList();
                if (ls.Count == 0) return;
                findings.Add(new Finding
                {
                    Level = level, Rule = rule, FirstLine = ls[0], Count = ls.Count,
                    Message = message, Why = why, Suggestion = suggestion,
                });
            }

            // Picks the scan's tagged hits by exact rule name, so each rule string passed to Add
            // must match the tag the scanner records.
            IEnumerable<int> HitLines(string rule) =>
                s.Hits.Where(h => h.rule == rule).Select(h => h.Line);
        }
    }
}
