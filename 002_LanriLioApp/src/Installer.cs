using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace LanriLio.App;

/// <summary>
/// Per-user install, opened when MachiningDoctor.exe starts outside its install folder. No admin rights:
/// the program lands under %LOCALAPPDATA%, and the Mastercam buttons are copied
/// into the Add-Ins folder of every "Shared Mastercam" folder in Public Documents.
/// </summary>
internal static class Installer
{
    /// <summary>
    /// Per-user key under HKCU, so writing and deleting it needs no admin rights; Install and
    /// Uninstall must use the same path.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MachiningDoctorShopToolkit";
    const string ShortcutName = "Machining Doctor Shop Toolkit.lnk";

    /// <summary>
    /// Resolved on every call, so it follows the current user's LocalApplicationData.
    /// </summary>
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MachiningDoctor");

    public static string InstalledExe => Path.Combine(InstallDir, "MachiningDoctor.exe");

    public static string ProductName => "Machining Doctor Shop Toolkit (Free)";

    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";

    /// <summary>
    /// Compares the running exe's folder with InstallDir, ignoring case and trailing backslashes,
    /// so "...\MachiningDoctor\" and "...\machiningdoctor" match. An empty ExecutablePath resolves
    /// against the current directory rather than throwing.
    /// </summary>
    public static bool RunningInstalled() =>
        string.Equals(Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath ?? "") ?? "").TrimEnd('\\'),
                      Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public static bool IsInstalled() => File.Exists(InstalledExe);

    /// <summary>
    /// Same file name in Start menu Programs and in Startup; Install creates both and Uninstall
    /// deletes both.
    /// </summary>
    static IEnumerable<string> Shortcuts()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutName);
    }

    /// <summary>Copy the embedded data (library, Mastercam templates, samples) into <paramref name="dir"/>.</summary>
    public static void WriteFiles(string dir, bool overwrite)
    {
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Only resources under these three prefixes are data files; any other embedded
            // resource is skipped.
            if (!name.StartsWith("library/") && !name.StartsWith("mastercam/") && !name.StartsWith("samples/"))
                continue;
            // Resource names use '/' as the separator, for example "samples/a.nc" becomes
            // dir\samples\a.nc.
            var dest = Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar));
            // With overwrite false, existing files are kept, so copies the user has edited
            // survive.
            if (!overwrite && File.Exists(dest))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var src = asm.GetManifestResourceStream(name)!;
            using var fs = File.Create(dest);
            src.CopyTo(fs);
        }
    }

    /// <summary>
    /// Names relative to the mastercam folder, used on uninstall to delete exactly the files that
    /// install copied.
    /// </summary>
    static IEnumerable<string> MastercamFiles() =>
        Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith("mastercam/")).Select(n => n.Substring("mastercam/".Length));

    /// <summary>Every "Shared Mastercam *" folder in Public Documents, with its Add-Ins path.</summary>
    public static List<string> MastercamAddInFolders()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        if (string.IsNullOrEmpty(docs) || !Directory.Exists(docs))
            return new();
        // Sorted so done lists the versions in a stable order.
        return Directory.GetDirectories(docs, "Shared Mastercam*")
            .OrderBy(d => d)
            .Select(d => Path.Combine(d, "Add-Ins"))
            .ToList();
    }

    /// <summary>Versions that already carry the Machining Doctor buttons.</summary>
    public static List<string> MastercamWithButtons() =>
        MastercamAddInFolders()
            .Where(a => File.Exists(Path.Combine(a, "SolriRo_PostAndCheck.csx")))
            .Select(a => Path.GetFileName(Path.GetDirectoryName(a)!))
            .ToList();

    public static bool MastercamRunning()
    {
        // Process enumeration can fail; treated as not running.
        try { return Process.GetProcessesByName("Mastercam").Length > 0; }
        catch { return false; }
    }

    static string PendingFile => Path.Combine(InstallDir, "pending_mastercam.txt");

    /// <summary>
    /// Copy the toolkit's Mastercam buttons into every version's Add-Ins, reporting which were refreshed. A file Mastercam still has open is left for <see cref="FinishPending"/>.
    /// </summary>
    public static List<string> InstallMastercamButtons() => InstallMastercamButtons(out _);

    /// <summary>
    /// waiting is the number of copies left in the pending file because the target was locked.
    /// </summary>
    public static List<string> InstallMastercamButtons(out int waiting)
    {
        var done = new List<string>();
        var deferred = new List<string>();                    // "source|dest"
        var src = Path.Combine(InstallDir, "mastercam");
        waiting = 0;
        // No mastercam folder in InstallDir means nothing to copy; done stays empty and Install
        // reports Mastercam as not found.
        if (!Directory.Exists(src))
            return done;
        foreach (var addins in MastercamAddInFolders())
        {
            try
            {
                Directory.CreateDirectory(addins);
                foreach (var f in Directory.GetFiles(src))
                {
                    var dest = Path.Combine(addins, Path.GetFileName(f));
                    try
                    {
                        // A later install overwrites the buttons, so an update refreshes them.
                        File.Copy(f, dest, true);             // overwrite wins: an update refreshes the buttons
                    }
                    catch (IOException)
                    {
                        // A locked file throws IOException; the pair is kept for FinishPending.
                        // Other errors skip the whole version.
                        deferred.Add(f + "|" + dest);
                    }
                }
                // The version still counts as done when some files are deferred, since they finish
                // later.
                done.Add(Path.GetFileName(Path.GetDirectoryName(addins)!));
            }
            catch { /* one version failing must not stop the others */ }
        }
        waiting = deferred.Count;
        // An install with nothing deferred clears any old pending list, so stale entries are never
        // replayed.
        if (deferred.Count > 0)
            File.WriteAllLines(PendingFile, deferred);
        else if (File.Exists(PendingFile))
            File.Delete(PendingFile);
        return done;
    }

    /// <summary>Finish copies that were left behind while Mastercam had a file open. Runs only once Mastercam is closed.</summary>
    public static bool FinishPending()
    {
        // Copying while Mastercam runs would only hit the same locks again.
        if (!File.Exists(PendingFile) || MastercamRunning())
            return false;
        var left = new List<string>();
        foreach (var line in File.ReadAllLines(PendingFile))
        {
            var parts = line.Split('|');
            // Bad lines and missing sources are dropped and not kept in the list.
            if (parts.Length != 2 || !File.Exists(parts[0]))
                continue;
            try { File.Copy(parts[0], parts[1], true); }
            catch { left.Add(line); }
        }
        // Only lines that failed again are rewritten, so each retry shrinks the list.
        if (left.Count > 0)
        {
            File.WriteAllLines(PendingFile, left);
            return false;
        }
        File.Delete(PendingFile);
        return true;
    }

    static void StopRunning()
    {
        // Asks the running copy to exit politely first; other MachiningDoctor processes get 3 s
        // each, then are killed. This process is excluded.
        Program.TrySend("exit", 1500);
        var me = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcessesByName("MachiningDoctor").Where(p => p.Id != me))
            try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
    }

    public static void Install(Action<string> log)
    {
        log("Closing a running copy...");
        StopRunning();

        Directory.CreateDirectory(InstallDir);
        log("Copying the toolkit to " + InstallDir);
        // The exe may still be dying behind the pipe exit; retry until its handle is gone.
        for (var i = 0; ; i++)
        {
            try { File.Copy(Application.ExecutablePath, InstalledExe, true); break; }
            catch when (i < 10) { Thread.Sleep(400); }
        }
        WriteFiles(InstallDir, overwrite: true);

        // Read before copying, because buttons added while Mastercam is open only show after a
        // restart.
        var mcRunning = MastercamRunning();
        var done = InstallMastercamButtons(out var waiting);
        log(done.Count == 0
            ? "Mastercam was not found on this PC. The toolkit still checks programs from any CAM."
            : "Mastercam buttons added for " + string.Join(", ", done) + ".");
        if (done.Count > 0 && waiting > 0)
            log("Mastercam is open and using the old version. The update finishes by itself when you close Mastercam; your work is not touched.");
        else if (done.Count > 0 && mcRunning)
            log("Mastercam is open: the Machining Doctor buttons appear the next time you start Mastercam. Your work is not touched.");

        foreach (var lnk in Shortcuts())
            Shortcut(lnk);
        log("Start menu entry added; the toolkit starts with Windows.");

        using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
        {
            k.SetValue("DisplayName", ProductName);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "Alex Morgan");
            k.SetValue("DisplayIcon", InstalledExe + ",0");
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            k.SetValue("URLInfoAbout", "https://toolkit-maker.example");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size in KB as a DWord, for example 2,500,000 bytes gives 2441.
            var size = Directory.EnumerateFiles(InstallDir, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length) / 1024;
            k.SetValue("EstimatedSize", (int)size, RegistryValueKind.DWord);
        }
        log("Done.");
    }

    public static void Uninstall()
    {
        // The running exe cannot delete its own folder, so a detached cmd
        // removes it once this process has exited.
        StopRunning();

        foreach (var l in Shortcuts())
            try { File.Delete(l); } catch { }

        foreach (var addins in MastercamAddInFolders())
            foreach (var f in MastercamFiles())
                try { File.Delete(Path.Combine(addins, f)); } catch { }

        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

        // The 2 s delay lets this process exit before the folder is removed.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"")
        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
    }

    static void Shortcut(string lnk)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = InstalledExe;
            sc.WorkingDirectory = InstallDir;
            sc.IconLocation = InstalledExe + ",0";
            sc.Description = ProductName;
            sc.Save();
        }
        catch { }
    }
}
