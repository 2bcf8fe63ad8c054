/*
 * Holds per-user tray preferences and reads or writes them as JSON in settings.json under the
 * roaming application-data folder. Load and Save use the same path. Save creates the folder first,
 * so the write also works on a fresh profile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ShopToolkit.Core;

namespace LanriLio.App;

/// <summary>Per-user tray settings, separate from the shared ShopData files.</summary>
public sealed class AppSettings
{
    public string ShopData { get; set; }
        = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SolriRo ShopData");

    public string DefaultMachine { get; set; } = "";
    public Dictionary<string, string> WatchFolders { get; set; } = new();

    public Dictionary<string, string> MastercamMachines { get; set; } = new();

    public bool Paused { get; set; }
    public bool ShowCleanResult { get; set; } = true;
    public bool FirstRunDone { get; set; }

    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriRo");
    public static string FilePath => Path.Combine(Dir, "settings.json");

    public static string LibraryDir => Path.Combine(AppContext.BaseDirectory, "library");

    /// <summary>
    /// Falls back to defaults when the file is missing, unreadable or malformed, because the empty
    /// catch swallows every error. A file holding just null also yields defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json.Options));
    }
}
