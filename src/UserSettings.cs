using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelriVex;

public class UserSettings
{
    public string Language { get; set; } = "";   // empty → on first run detected from OS locale
    public string GameDir { get; set; } = "";    // empty → DefaultGameDir

    // keep the game out of the launcher folder so that deleting/replacing exe doesn't damage it
    public static string DefaultGameDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelriVex", "Game");

    /// <summary>
    /// Compares full paths case-insensitively and ignores trailing separators. A path that cannot
    /// be resolved counts as different.
    /// </summary>
    static bool PathEquals(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelriVex");
    static string FilePath => Path.Combine(Dir, "settings.json");

    public static UserSettings Load()
    {
        UserSettings? s = null;
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)); } catch { }
        s ??= new UserSettings();
        // default game folder → move from launcher folder to a permanent location
        string oldDefault = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Game"));
        // An empty GameDir stands for the earlier default, the Game folder beside the executable,
        // so that folder becomes the source to move.
        string cur = string.IsNullOrWhiteSpace(s.GameDir) ? oldDefault : s.GameDir;
        // Runs only while the stored folder differs from the permanent one. Once DefaultGameDir is
        // saved, later loads skip the move.
        if (!PathEquals(cur, DefaultGameDir))
        {
            s.GameDir = DefaultGameDir;
            // if a game was lingering in a launcher folder — move it with everything else to the permanent location; drop remnants
            try
            {
                // Moves only when the target does not exist yet, because Directory.Move fails on
                // an existing destination.
                if (Directory.Exists(cur) && !Directory.Exists(DefaultGameDir))
                {
                    // client is always moved to the permanent location
                    Directory.CreateDirectory(Path.GetDirectoryName(DefaultGameDir)!);
                    Directory.Move(cur, DefaultGameDir);
                }
                else if (Directory.Exists(cur) && File.Exists(Path.Combine(cur, "Bin", "Microvolts.exe"))
                    && File.Exists(Path.Combine(DefaultGameDir, "Bin", "Microvolts.exe")))
                {
                    // Both locations hold the game executable under Bin, so the old copy is
                    // redundant and is deleted recursively.
                    Directory.Delete(cur, true);
                }
                // Tidies the parent of the old game folder, for example the launcher folder when
                // cur was its Game subfolder.
                RemoveOldLauncherFolder(Path.GetDirectoryName(Path.GetFullPath(cur).TrimEnd('\\', '/')));
            }
            catch { if (Directory.Exists(cur) && !Directory.Exists(DefaultGameDir)) s.GameDir = cur; } // if in use — keep in place
            // Saved in every case: DefaultGameDir after a move, or the old folder if moving it
            // failed.
            s.Save();
        }
        // folders left in the user's downloads/desktop from the first launcher version (MelriVex-Launcher)
        CleanupOldZipFolders();
        // Filled in after saving, so a detected language is not written to disk here.
        if (string.IsNullOrWhiteSpace(s.Language)) { s.Language = Strings.DetectLanguage(); }
        return s;
    }

    // delete the old launcher folder with everything in it — if there is no game or loose junk inside.
    // never touches a folder that contains subfolders (e.g., the client).
    static void RemoveOldLauncherFolder(string? dir)
    {
        try
        {
            // Never removes the folder that equals Installer.InstallDir.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || PathEquals(dir, Installer.InstallDir)) return;
            if (!Path.GetFileName(dir).StartsWith("MelriVex", StringComparison.OrdinalIgnoreCase)) return;
            if (Directory.GetDirectories(dir).Length > 0) return;                  // client/data → don't touch
            string[] junk = { ".exe", ".dll", ".json", ".pdb", ".config", ".ini", ".txt" };
            var files = Directory.GetFiles(dir);
            // A file with any other extension, including one with no extension, keeps the whole
            // folder.
            if (files.Any(f => !junk.Contains(Path.GetExtension(f).ToLowerInvariant()))) return;   // stray files remain → no
            // Failed deletes are ignored, and the folder is then removed only if it ended up
            // empty.
            foreach (var f in files) { try { File.Delete(f); } catch { } }                          // remove all loose files
            // nothing left → delete the folder entirely
            if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
        }
        catch { }
    }

    // from versions before 1.3: launcher exe was being copied to Desktop/Downloads along with all game files — clean up
    static void CleanupOldZipFolders()
    {
        if (!File.Exists(Path.Combine(DefaultGameDir, "Bin", "Microvolts.exe"))) return;   // no game → don't touch anything
        var bases = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        };
        foreach (var bd in bases)
        {
            try
            {
                var d = Path.Combine(bd, "MelriVex-Launcher");
                if (!Directory.Exists(d)) continue;
                // Subfolders go first, so the parent can be removed once they are gone. A
                // remaining subfolder keeps the parent.
                foreach (var sub in Directory.GetDirectories(d)) RemoveOldLauncherFolder(sub);   // old client copies
                RemoveOldLauncherFolder(d);                                                      // mixed folder — same
            }
            catch { }
        }
    }

    public void Save()
    {
        // Write failures are swallowed, so the settings revert on the next run.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
        catch { }
    }
}
