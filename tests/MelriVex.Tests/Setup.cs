/*
 * Points the process-wide state that the launcher reads at throwaway places before any test runs.
 * Config and data go to temp XDG folders, PATH is prefixed with the repository's stubs folder, and
 * the opener logs to a file. It also offers helpers that the test classes share. Temp makes unique
 * folders under one per-process root, which is deleted when the process exits. Publish lays out a
 * game manifest with file bodies the way the update server serves them. Fresh resets settings and
 * caches and writes launcher.json for a given config. Until polls a condition. Tests run one at a
 * time, because they share these variables, the launcher.json beside the assembly and static
 * state.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using MelriVex;
using MelriVex.Stubs;

[assembly: AvaloniaTestApplication(typeof(MelriVex.Tests.Setup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVex.Tests;

/// <summary>
/// Settings, caches and the game folder go to temp folders; the opener is stubs/xdg-open; HTTP goes
/// to the stand-in server of stubs/ on 127.0.0.1.
/// </summary>
public static class Setup
{
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// One root per process id keeps concurrent test runs from sharing temp folders.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"mvx-{Environment.ProcessId}");
    public static string OpenerLog => Path.Combine(Root, "opener.log");

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A module initializer runs before any test code, so the launcher never sees the real user's
    /// folders or opener.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
        Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", OpenerLog);
        // Putting stubs first on PATH makes the stub xdg-open shadow any system one.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Cleanup runs at process exit; an IOException while deleting is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    private static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "MelriVex.csproj"))) d = d.Parent!;
        return d.FullName;
    }

    public static string Temp()
    {
        var d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form used for manifest hashes and file names.
    /// </summary>
    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    public static void Write(string root, string rel, string text)
    {
        var f = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, text);
    }

    /// <summary>Puts the game files on the server as client/files/&lt;sha256&gt;.lzma with their manifest.</summary>
    public static Manifest Publish(string root, params (string path, string text)[] files)
    {
        var m = new Manifest { version = "1.0.0" };
        foreach (var (path, text) in files)
        {
            var b = Encoding.UTF8.GetBytes(text);
            m.files.Add(new ManifestFile { path = path, size = b.Length, sha256 = Sha(b) });
            // The body stored under the .lzma name is the UTF-8 text as given. The manifest size
            // and hash describe those same bytes: "data" gives size 4.
            Write(root, "client/files/" + Sha(b) + ".lzma", text);
        }
        Write(root, "client/manifest.json", JsonSerializer.Serialize(m));
        return m;
    }

    public static LauncherConfig Config(StubServer s) =>
        new() { BaseUrl = s.BaseUrl, AuthHost = "127.0.0.1", AuthPort = s.LoginPort, AccessKey = "test-key" };

    /// <summary>A fresh start: no settings, caches or game; launcher.json beside the test assembly.</summary>
    public static void Fresh(LauncherConfig cfg)
    {
        foreach (var v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
        {
            // Deleting and recreating empties the folders Init created. They must already exist,
            // or the delete throws.
            Directory.Delete(Environment.GetEnvironmentVariable(v)!, true);
            Directory.CreateDirectory(Environment.GetEnvironmentVariable(v)!);
        }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"), JsonSerializer.Serialize(cfg));
        File.Delete(OpenerLog);
    }

    public static string GameDir => UserSettings.DefaultGameDir;

    public static async Task Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            // Checks every 25 ms and throws TimeoutException once the deadline passes.
            await Task.Delay(25);
        }
    }

    public static T Get<T>(this Window w, string name) where T : Control => w.FindControl<T>(name)!;
    /// <summary>
    /// A null text reads as an empty string, so comparisons in Until never see null.
    /// </summary>
    public static string Status(this Window w) => w.Get<TextBlock>("StatusText").Text ?? "";
}
