using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelriVex;

/// <summary>
/// "Richtiges" Installieren: startet der Launcher als lose ausgeführtes .exe
/// (z. B. aus dem Download-Ordner), wird er nach
/// %LOCALAPPDATA%\Programs\MelriVex kopiert, ein Desktop-
/// und ein Startmenü-Eintrag angelegt und der uninstall-Eintrag in der
/// Windows-App-Verwaltung registriert. Danach startet die installierte Kopie.
/// </summary>
public static class Installer
{
    /// <summary>
    /// Per-user location, so installing needs no elevation.
    /// </summary>
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelriVex");

    public static string InstalledExe => Path.Combine(InstallDir, "MelriVex.exe");

    /// <summary>Pfad der laufenden Exe.</summary>
    public static string CurrentExe => Environment.ProcessPath ?? "";

    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MelriVex.lnk");

    private static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MelriVex.lnk");

    /// <summary>
    /// Case-insensitive full-path comparison. If a path cannot be resolved, the result is "not
    /// installed".
    /// </summary>
    public static bool IsInstalled => Same(CurrentExe, InstalledExe);

    private static bool Same(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Falls der Launcher nicht aus dem Installationsordner läuft: kopieren,
    /// Verknüpfungen + Registrierung anlegen, installierte Kopie starten.
    /// Der ursprüngliche Download wird danach von <c>CleanupDownloaded</c> aufgeräumt.
    /// </summary>
    public static bool EnsureInstalled()
    {
        // Returns true only after the installed copy was started. Non-Windows, an
        // already-installed copy or an unknown exe path all return false.
        if (!OperatingSystem.IsWindows() || IsInstalled || string.IsNullOrEmpty(CurrentExe)) return false;
        try
        {
            Directory.CreateDirectory(InstallDir);
            try { File.Copy(CurrentExe, InstalledExe, overwrite: true); }
            catch (IOException) when (File.Exists(InstalledExe)) { /* Kopie läuft vermutlich schon → starten */ }
            CreateShortcuts(desktop: true);
            Register();
            // The installed copy is started with the install folder as its working directory.
            Process.Start(new ProcessStartInfo(InstalledExe)
            {
                UseShellExecute = false, WorkingDirectory = InstallDir,
                // Download-Pfad durchreichen, damit die Kopie diesen räumen kann
                ArgumentList = { "--installed", CurrentExe },
            });
            return true;
        }
        catch { return false; }
    }

    /// <summary>Räumt den ursprünglichen Launcher-Download nach der Installation auf.</summary>
    public static void CleanupDownloaded(string? original)
    {
        try
        {
            // Only an .exe other than the installed copy is ever a candidate for deletion.
            if (string.IsNullOrEmpty(original) || Same(original, InstalledExe)
                || !original.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
            // Up to 10 tries, 500 ms apart (about 5 s), because the original may stay locked while
            // its process exits. It is deleted only if its content equals the installed copy.
            for (int i = 0; i < 10 && File.Exists(original); i++)
            {
                System.Threading.Thread.Sleep(500);
                try { if (Hash(original) == Hash(InstalledExe)) File.Delete(original); }
                catch { }
            }
        }
        catch { }
    }

    public static void DeleteOldVersions()
    {
        try
        {
            // Removes backups that ReplaceAndRestart leaves next to the running exe.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.old.exe"))
                File.Delete(f);
        }
        catch { }
    }

    public static string Hash(string file)
    {
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Ersetzt die laufende Exe durch <paramref name="newExe"/> und startet sie
    /// neu. Das alte Binary wird beiseitegelegt (Rename); bei installierter Kopie
    /// wird die Registrierung aktualisiert.
    /// </summary>
    public static void ReplaceAndRestart(string newExe)
    {
        string current = CurrentExe;
        // For example, "MelriVex.exe" becomes "MelriVex.old.exe". DeleteOldVersions matches this
        // pattern.
        string backup = Path.ChangeExtension(current, ".old.exe");
        try { if (File.Exists(backup)) File.Delete(backup); } catch { }
        // Windows lets a running exe be renamed but not overwritten, so it is moved aside first.
        File.Move(current, backup);
        try { File.Move(newExe, current); }
        catch { File.Move(backup, current); throw; }
        // Off Windows a download has no run bit: the new file takes the mode of the one it replaces.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(current, File.GetUnixFileMode(backup));
        if (IsInstalled) Register();
        Process.Start(new ProcessStartInfo(current)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(current),
            ArgumentList = { "--updated" }
        });
    }

    /// <summary>PowerShell erzeugt die .lnk-Verknüpfungen (COM WScript.Shell).</summary>
    private static void CreateShortcuts(bool desktop)
    {
        // Single quotes are doubled because every value is embedded in a PowerShell single-quoted
        // string.
        string target = InstalledExe.Replace("'", "''");
        string[] links = desktop ? new[] { StartMenuLink, DesktopLink } : new[] { StartMenuLink };
        string script = string.Join("; ", System.Linq.Enumerable.Select(links,
            l => $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut('{l.Replace("'", "''")}'); $s.TargetPath='{target}'; " +
                 $"$s.WorkingDirectory='{InstallDir.Replace("'", "''")}'; $s.IconLocation='{target},0'; $s.Description='MelriVex'; $s.Save()"));
        try
        {
            var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("-NoProfile"); psi.ArgumentList.Add("-NonInteractive"); psi.ArgumentList.Add("-Command"); psi.ArgumentList.Add(script);
            // Waits at most 15 s. Failures are ignored, so a missing shortcut never blocks
            // installation.
            Process.Start(psi)?.WaitForExit(15000);
        }
        catch { }
    }

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelriVex";

    private static void Register()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Under HKCU, so the entry appears only for the current user and needs no admin
            // rights.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "MelriVex");
            key.SetValue("DisplayVersion", CurrentVersion.ToString(3));
            key.SetValue("Publisher", "MelriVex");
            key.SetValue("DisplayIcon", InstalledExe + ",0");
            key.SetValue("InstallLocation", InstallDir);
            // The quotes keep an install path containing spaces intact when Windows runs the
            // uninstall command.
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            key.SetValue("URLInfoAbout", "https://launcher.example/");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Deinstallation nach Rückfrage: entfernt Verknüpfungen, Registrierung,
    /// den Datenordner unter %APPDATA% und zuletzt den Installationsordner.
    /// </summary>
    public static void Uninstall()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Anything other than Yes, including closing the box, cancels without changes.
        if (MessageBoxW(nint.Zero,
                "MelriVex und das installierte Spiel wirklich entfernen?\nRemove MelriVex and the installed game?",
                "MelriVex", 0x24 /* MB_YESNO | MB_ICONQUESTION */) != 6 /* IDYES */)
            return;

        TryDelete(DesktopLink);
        TryDelete(StartMenuLink);
        // throwOnMissing is false, so a missing key is not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        try
        {
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MelriVex"), recursive: true);
        }
        catch { }

        // Eigenes Verzeichnis löschen, während die Exe noch läuft → ein kurzes
        // Skript nach dem Ableben des Prozesses nachziehen.
        try
        {
            // The 2 s wait lets this process exit and release the folder before rmdir runs. The
            // path is quoted because it can contain spaces.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{InstallDir}\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
            });
        }
        catch { }
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}
