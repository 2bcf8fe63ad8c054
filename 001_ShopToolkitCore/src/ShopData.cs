/*
 * Lays out a per-machine folder tree on disk and reads and writes the JSON kept there. ShopData
 * builds the root and machine folders and lists the machines that have a machine.json.
 * MachineStore wraps one machine folder. It loads the setup, relearns codes from the reference
 * programs when they are newer than the cached learned file, and keeps the list of shelved check
 * rules. Check ties these together: it loads the setup, picks a code pack from it, scans the
 * program, and hands the scan, learned data and settings to the checker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ShopToolkit.Core
{
    public static class ShopData
    {
        public static readonly string[] TopFolders = { "machines" };
        public static readonly string[] MachineFolders = { "programs_reference", "posted" };

        /// <summary>
        /// Can be run again on an existing tree, since CreateDirectory leaves existing folders
        /// alone, and the README is written only when absent, so an edited copy is kept.
        /// </summary>
        public static void Create(string root)
        {
            Directory.CreateDirectory(root);
            foreach (var d in TopFolders) Directory.CreateDirectory(Path.Combine(root, d));
            var readme = Path.Combine(root, "README.txt");
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "SolriRo Shop Toolkit (Free) - ShopData\n\n" +
                    "machines\\     One folder per machine:\n" +
                    "  machine.json          what the machine has (set up in the toolkit)\n" +
                    "  programs_reference\\   optional: proven programs for this machine (or point the setup at a folder; read in place)\n" +
                    "  posted\\               programs checked from Mastercam\n" +
                    "  checks.json           checks you turned off for this machine\n\n" +
                    "Nothing here is sent anywhere. Calculators: https://www.solriro.com/calculators/\n");
            }
        }

        /// <summary>
        /// Names pass through Safe, so different setup names can share a folder: "A/B" and "A_B"
        /// both map to "A_B".
        /// </summary>
        public static string MachineDir(string root, string machine) =>
            Path.Combine(root, "machines", Safe(machine));

        /// <summary>
        /// machine.json is written only if it is missing, so calling this for an existing machine
        /// keeps its stored setup and ignores the new one; the folder path is returned either way.
        /// </summary>
        public static string CreateMachine(string root, MachineSetup setup)
        {
            Create(root);
            var dir = MachineDir(root, setup.Name);
            foreach (var f in MachineFolders) Directory.CreateDirectory(Path.Combine(dir, f));
            var json = Path.Combine(dir, "machine.json");
            if (!File.Exists(json))
                File.WriteAllText(json, JsonSerializer.Serialize(setup, Json.Options));
            return dir;
        }

        /// <summary>
        /// Only subfolders holding a machine.json count, and the result is folder names (after
        /// Safe), sorted, not the names inside the setups.
        /// </summary>
        public static List<string> Machines(string root)
        {
            var m = Path.Combine(root, "machines");
            if (!Directory.Exists(m)) return new List<string>();
            return Directory.GetDirectories(m)
                .Where(d => File.Exists(Path.Combine(d, "machine.json")))
                .Select(Path.GetFileName).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Each invalid file-name character becomes '_' and the result is trimmed; an empty or
        /// whitespace-only result becomes "machine".
        /// </summary>
        public static string Safe(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "machine" : name.Trim();
        }
    }

    public static class Json
    {
        /// <summary>
        /// IncludeFields lets public fields, such as those of PlannedTool, be written and read, not
        /// only properties.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
            { WriteIndented = true, IncludeFields = true };
    }

    /// <summary>
    /// Shape of checks.json: a single list of rule names.
    /// </summary>
    public sealed class ShelvedChecks { public List<string> Shelved { get; set; } = new List<string>(); }

    /// <summary>Everything the toolkit keeps for one machine, on its own disk.</summary>
    public sealed class MachineStore
    {
        public readonly string Dir;
        public MachineStore(string dir) { Dir = dir; }

        /// <summary>
        /// Reads machine.json from disk on every call; nothing is cached.
        /// </summary>
        public MachineSetup Setup() => JsonSerializer.Deserialize<MachineSetup>(
            File.ReadAllText(Path.Combine(Dir, "machine.json")), Json.Options);

        /// <summary>
        /// A configured ReferenceFolder is read in place only while it exists; otherwise the
        /// machine's own programs_reference folder is used.
        /// </summary>
        public string ReferenceDir()
        {
            var m = Setup();
            var live = m.ReferenceFolder;
            return (!string.IsNullOrWhiteSpace(live) && Directory.Exists(live)) ? live
                : Path.Combine(Dir, "programs_reference");
        }

        /// <summary>
        /// The cache counts as stale when it is missing, when any file in the reference folder is
        /// newer than it, or when the folder's own write time is newer, as happens when entries are
        /// added or removed. With relearnIfStale false, a missing cache gives null.
        /// </summary>
        public LearnedData Learned(bool relearnIfStale = true)
        {
            var lp = Path.Combine(Dir, "learned_codes.json");
            var refD = ReferenceDir();
            bool stale = !File.Exists(lp) ||
                (Directory.Exists(refD) && Directory.EnumerateFiles(refD)
                    .Any(f => File.GetLastWriteTimeUtc(f) > File.GetLastWriteTimeUtc(lp)) ||
                 (Directory.Exists(refD) && Directory.GetLastWriteTimeUtc(refD) > File.GetLastWriteTimeUtc(lp)));
            if (relearnIfStale && stale) return Relearn();
            if (!File.Exists(lp)) return null;
            return JsonSerializer.Deserialize<LearnedData>(File.ReadAllText(lp), Json.Options);
        }

        public LearnedData Relearn()
        {
            var m = Setup();
            var refD = ReferenceDir();
            // Only files that pass IsNc are scanned, in sorted path order; a missing folder gives
            // an empty scan list, which is still learned from and saved.
            var scans = Directory.Exists(refD)
                ? Directory.EnumerateFiles(refD).Where(NcFiles.IsNc).OrderBy(f => f)
                    .Select(f => Scanner.Scan(Path.GetFileName(f), File.ReadAllText(f), m)).ToList()
                : new List<ProgramScan>();
            var l = Learner.Learn(scans);
            // Writing the cache moves its timestamp forward, so the next Learned call reads it
            // unless the reference files change again.
            File.WriteAllText(Path.Combine(Dir, "learned_codes.json"),
                JsonSerializer.Serialize(l, Json.Options));
            return l;
        }

        public CheckSettings Settings()
        {
            var s = new CheckSettings();
            var f = Path.Combine(Dir, "checks.json");
            if (File.Exists(f))
            {
                // Read without Json.Options; ShelvedChecks uses a property, so the defaults are
                // enough.
                var j = JsonSerializer.Deserialize<ShelvedChecks>(File.ReadAllText(f));
                foreach (var r in j.Shelved) s.Shelved.Add(r);
            }
            return s;
        }

        public void Shelve(string rule)
        {
            var f = Path.Combine(Dir, "checks.json");
            var j = File.Exists(f) ? JsonSerializer.Deserialize<ShelvedChecks>(File.ReadAllText(f))
                                   : new ShelvedChecks();
            // A rule already present is not added twice, and the whole file is rewritten each
            // time.
            if (!j.Shelved.Contains(rule)) j.Shelved.Add(rule);
            File.WriteAllText(f, JsonSerializer.Serialize(j, Json.Options));
        }

        /// <summary>Check one program: the code pack is picked from this machine's setup.</summary>
        public CheckResult Check(string ncFile, string libraryDir)
        {
            // The pack file name comes from CodePack.FileFor on this setup and is looked up under
            // libraryDir; Learned() may relearn before the check runs.
            var m = Setup();
            var pack = CodePack.Load(Path.Combine(libraryDir, CodePack.FileFor(m)));
            return Checker.Check(Scanner.Scan(Path.GetFileName(ncFile),
                File.ReadAllText(ncFile), m), m, pack, Learned(), Settings());
        }
    }

    public static class NcFiles
    {
        /// <summary>
        /// The empty entry admits files with no extension; IsNc also rejects any name starting with
        /// a dot.
        /// </summary>
        static readonly string[] Ext = { ".nc", ".txt", ".tap", ".min", ".mpf", ".eia", ".cnc", ".ptp", ".prg", "" };
        public static bool IsNc(string f) => Ext.Contains(Path.GetExtension(f).ToLowerInvariant()) && !Path.GetFileName(f).StartsWith(".");
    }

    /// <summary>Links to the SolriRo calculators, by topic.</summary>
    public static class Calculators
    {
        public const string Index = "https://www.solriro.com/calculators/";

        static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            ["feeds"]     = "https://www.solriro.com/calculators/speeds-and-feeds-calculator/",
            ["speeds"]    = "https://www.solriro.com/calculators/speeds-and-feeds-calculator/",
            ["threading"] = "https://www.solriro.com/calculators/threading/",
            ["mrr"]       = "https://www.solriro.com/calculators/metal-removal-rate/",
            ["weight"]    = "https://www.solriro.com/calculators/metal-weight-calculator/",
        };

        /// <summary>
        /// A null or unknown key falls back to Index; "feeds" and "speeds" give the same page.
        /// </summary>
        public static string Url(string key) => key != null && Map.TryGetValue(key, out var u) ? u : Index;
    }
}
