/*
 * Tests the launcher's self-update, its config and settings loading, and its install-folder
 * cleanup. The self-update tests copy the built launcher into a temp folder and run it as a
 * separate process against a StubServer. That server offers a shell script as a new launcher, and
 * the tests judge the result from files left in the copy's folder and from the server's request
 * log. The other tests call LauncherConfig, UserSettings and Installer directly, using the
 * launcher.json beside the test assembly and the XDG folders that Setup redirects.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MelriVex.Stubs;
using static MelriVex.Tests.Setup;

namespace MelriVex.Tests;

public class InstallTests
{
    private static readonly string LauncherJson = Path.Combine(AppContext.BaseDirectory, "launcher.json");

    /// <summary>A copy of the built launcher in a temp folder, started as its own process on the display.</summary>
    private static Process StartCopy(StubServer s, out string dir)
    {
        // The test assembly runs from bin/<configuration>/net10.0, so its parent folder's name
        // picks the launcher build made under the same configuration.
        var built = Path.Combine(Repo, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");
        dir = Temp();
        foreach (var f in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dir, Path.GetRelativePath(built, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // The whole build output is copied, subfolders included, so the copy can replace its
            // own executable without touching the repository's build.
            File.Copy(f, to);
        }
        // The copy reads launcher.json from its own folder, which points it at this test's stub
        // server and login port.
        File.WriteAllText(Path.Combine(dir, "launcher.json"), JsonSerializer.Serialize(Config(s)));
        return Process.Start(new ProcessStartInfo(Path.Combine(dir, "MelriVex")) { WorkingDirectory = dir })!;
    }

    /// <summary>
    /// Publishes a new-launcher offer: a script that writes its arguments to updated.txt, plus
    /// client/launcher.json naming its version, path and hash. Without sha256 the script's real
    /// hash is used, so only the version decides whether it is taken.
    /// </summary>
    private static string Offer(string root, string version, string? sha256 = null)
    {
        const string script = "#!/bin/sh\necho \"$@\" > updated.txt\n";
        Write(root, "client/new-launcher", script);
        Write(root, "client/launcher.json", JsonSerializer.Serialize(new
        {
            version, path = "/client/new-launcher", sha256 = sha256 ?? Sha(Encoding.UTF8.GetBytes(script)),
        }));
        return script;
    }

    [Fact]
    public async Task A_newer_launcher_replaces_this_one_and_is_started_with_updated()
    {
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", "exit 0"));
        var script = Offer(root, "9.9.9");
        await using var s = await StubServer.Start(root);
        using var p = StartCopy(s, out var dir);
        // A launcher that takes the update is expected to exit on its own within 30 seconds; Kill
        // in finally stops it if it doesn't.
        try { Assert.True(p.WaitForExit(30000)); }
        finally { p.Kill(); }
        // The replacement script runs after the launcher has exited, so its output file is polled
        // for rather than read at once.
        await Until(() => File.Exists(Path.Combine(dir, "updated.txt")));
        // The new launcher is started with the single argument --updated.
        Assert.Equal("--updated", File.ReadAllText(Path.Combine(dir, "updated.txt")).Trim());
        Assert.Equal(script, File.ReadAllText(Path.Combine(dir, "MelriVex")));
        // The replaced executable is kept beside the new one as MelriVex.old.exe.
        Assert.True(File.Exists(Path.Combine(dir, "MelriVex.old.exe")));
    }

    /// <summary>
    /// The three cases are a hash that isn't the script's, an empty hash, and an older version
    /// carrying the correct hash.
    /// </summary>
    [Theory]
    [InlineData("9.9.9", "0000")]
    [InlineData("9.9.9", "")]
    [InlineData("0.0.1", null)]
    public async Task A_wrong_or_missing_hash_or_an_older_version_leaves_the_launcher_and_the_check_goes_on(string version, string? sha256)
    {
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", "exit 0"));
        Offer(root, version, sha256);
        await using var s = await StubServer.Start(root);
        using var p = StartCopy(s, out var dir);
        var before = Sha(File.ReadAllBytes(Path.Combine(dir, "MelriVex")));
        // A GET of the game manifest shows that the launcher moved on past the self-update check.
        // The wait is 30 seconds, against Until's default of 15.
        try { await Until(() => s.Requests.Any(r => r.StartsWith("GET /client/manifest.json")), 30); }
        finally { p.Kill(); p.WaitForExit(); }
        Assert.Equal(before, Sha(File.ReadAllBytes(Path.Combine(dir, "MelriVex"))));
        Assert.False(File.Exists(Path.Combine(dir, "MelriVex.old.exe")));
        // Neither the .old nor the .new exe may be left behind when the offer is refused.
        Assert.False(File.Exists(Path.Combine(dir, "MelriVex.new.exe")));
    }

    [Fact]
    public void Launcher_json_beside_the_executable_overrides_the_defaults_unless_missing_or_broken()
    {
        var defaults = new LauncherConfig();
        // Only BaseUrl and AuthPort are given, so ManifestPath must keep its default.
        File.WriteAllText(LauncherJson, """{"BaseUrl":"http://127.0.0.1:9","AuthPort":9}""");
        var c = LauncherConfig.Load();
        Assert.Equal(("http://127.0.0.1:9", 9, defaults.ManifestPath), (c.BaseUrl, c.AuthPort, c.ManifestPath));
        // A truncated JSON file falls back to the defaults rather than throwing.
        File.WriteAllText(LauncherJson, "{");
        Assert.Equal(defaults.BaseUrl, LauncherConfig.Load().BaseUrl);
        File.Delete(LauncherJson);
        Assert.Equal(defaults.BaseUrl, LauncherConfig.Load().BaseUrl);
    }

    [Fact]
    public void The_old_Game_folder_beside_the_executable_moves_to_the_permanent_one()
    {
        Fresh(new LauncherConfig());
        var old = Path.Combine(AppContext.BaseDirectory, "Game");
        // A game folder named Game beside the executable gets moved to the default game folder
        // when settings load.
        Write(old, "Bin/Microvolts.exe", "exit 0");
        var s = UserSettings.Load();
        Assert.Equal(UserSettings.DefaultGameDir, s.GameDir);
        Assert.True(File.Exists(Path.Combine(UserSettings.DefaultGameDir, "Bin", "Microvolts.exe")));
        Assert.False(Directory.Exists(old));
    }

    /// <summary>
    /// The folder only goes when its name is MelriVex-Launcher and it holds nothing besides
    /// launcher files. An extra notes.md, or a different folder name, keeps it. The game inside it
    /// moves in every case.
    /// </summary>
    [Theory]
    [InlineData("MelriVex-Launcher", "launcher.json", false)]
    [InlineData("MelriVex-Launcher", "notes.md", true)]
    [InlineData("Launcher", "launcher.json", true)]
    public void An_old_launcher_folder_goes_only_when_it_holds_nothing_but_launcher_files(string folder, string file, bool stays)
    {
        Fresh(new LauncherConfig());
        var dir = Path.Combine(Temp(), folder);
        Write(dir, "Game/Bin/Microvolts.exe", "exit 0");
        Write(dir, "MelriVex.exe", "");
        Write(dir, file, "");
        // The settings point the game folder inside the old launcher folder, so Load has to move
        // it before it can judge that folder.
        Write(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "MelriVex/settings.json",
            JsonSerializer.Serialize(new UserSettings { GameDir = Path.Combine(dir, "Game") }));
        UserSettings.Load();
        Assert.True(File.Exists(Path.Combine(UserSettings.DefaultGameDir, "Bin", "Microvolts.exe")));
        // stays checks the extra file, so it is false only when the whole folder was removed.
        Assert.Equal(stays, File.Exists(Path.Combine(dir, file)));
    }

    [Fact]
    public void CleanupDownloaded_deletes_only_an_exe_identical_to_the_installed_copy()
    {
        Fresh(new LauncherConfig());
        Write(Installer.InstallDir, "MelriVex.exe", "launcher");
        var dir = Temp();
        // same.exe matches the installed copy and is deleted. other.exe differs in content and
        // same.bin lacks the .exe extension, so both are kept.
        foreach (var (name, text) in new[] { ("same.exe", "launcher"), ("other.exe", "older"), ("same.bin", "launcher") })
        {
            Write(dir, name, text);
            Installer.CleanupDownloaded(Path.Combine(dir, name));
        }
        Assert.Equal(new[] { "other.exe", "same.bin" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        // Pointing it at the installed exe itself must not delete that exe.
        Installer.CleanupDownloaded(Installer.InstalledExe);
        Assert.True(File.Exists(Installer.InstalledExe));
    }

    [Fact]
    public void DeleteOldVersions_removes_the_old_exe_files_beside_the_launcher()
    {
        var old = Path.Combine(AppContext.BaseDirectory, "MelriVex.old.exe");
        File.WriteAllText(old, "");
        Installer.DeleteOldVersions();
        Assert.False(File.Exists(old));
        // The test assembly's folder also holds the launcher's dll, which must survive the
        // cleanup.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "MelriVex.dll")));
    }
}
