using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ShopToolkit.Core
{
    /// <summary>One code in a standards file, with the readable name and plain-language note.</summary>
    public sealed class CodeEntry
    {
        public string code { get; set; }       // "G81", "M30"
        public string meaning { get; set; }    // "Drilling cycle (rapid, feed, retract)"
        public string group { get; set; }      // "miscellaneous", "common"
        public string note { get; set; }       // one plain line, why it matters
    }

    public sealed class CodePackFile
    {
        public string id { get; set; }
        public string control { get; set; }
        public string kind { get; set; }       // "mill" | "lathe"
        public string system { get; set; }     // "A" | "B" | "C"
        public string version { get; set; }
        public List<CodeEntry> codes { get; set; } = new List<CodeEntry>();
    }

    public sealed class CodePack
    {
        public string Id;
        public readonly Dictionary<string, CodeEntry> Codes = new Dictionary<string, CodeEntry>();

        public static CodePack Load(string path)
        {
            // This reads the whole file and deserializes it directly into the lowercase property
            // names above.
            var file = JsonSerializer.Deserialize<CodePackFile>(File.ReadAllText(path));
            var p = new CodePack { Id = file.id };
            // A later entry with the same code overwrites an earlier one.
            foreach (var c in file.codes) p.Codes[c.code] = c;
            return p;
        }

        /// <summary>Standard code list for this machine, by kind and G-code system.</summary>
        public static string FileFor(MachineSetup m)
        {
            // Mills use one list whatever the G-code system; lathes split into system A versus
            // B/C.
            if (m.Kind == "mill") return "fanuc_mill.json";
            bool bc = m.GCodeSystem == "B" || m.GCodeSystem == "C";
            return bc ? "fanuc_lathe_BC.json" : "fanuc_lathe_A.json";
        }

        public bool Knows(string code) => Codes.ContainsKey(code);
    }
}
