/*
 * Drives the main window headlessly against a StubServer or an unreachable address, and reads its
 * status, server and version texts and its button captions. Each test starts from Fresh settings,
 * opens a window, clicks buttons by raising their Click event, and waits with Until for a status
 * text. It then checks files in the game folder, the server's request log or the opener log. Every
 * test closes the window through CloseBtn. Some tests pre-fill the game folder through Serve or
 * write settings after it, because Serve's call to Fresh wipes what came before.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using MelriVex.Stubs;
using static MelriVex.Tests.Setup;

namespace MelriVex.Tests;

public class WindowTests
{
    private static MainWindow Open()
    {
        var w = new MainWindow();
        w.Show();
        return w;
    }

    /// <summary>Serves <paramref name="root"/>; a fresh start whose game folder holds <paramref name="game"/>.</summary>
    private static async Task<StubServer> Serve(string root, params (string path, string text)[] game)
    {
        var s = await StubServer.Start(root);
        Fresh(Config(s));
        foreach (var (path, text) in game) Write(GameDir, path, text);
        return s;
    }

    /// <summary>
    /// Raises the routed Click event directly, without pointer input.
    /// </summary>
    private static void Click(MainWindow w, string button) => w.Get<Button>(button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// The Play button's caption shows the state: INSTALL, UPDATE, PLAY or RETRY.
    /// </summary>
    private static object? Play(MainWindow w) => w.Get<Button>("PlayBtn").Content;

    [AvaloniaFact]
    public async Task Start_shows_the_server_online_and_the_game_to_install()
    {
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", "exit 0"), ("Data/a.txt", "data"));
        await using var s = await Serve(root);
        var w = Open();
        // 10 B is the two files' sizes added: 6 bytes of "exit 0" plus 4 of "data".
        await Until(() => w.Status() == "Game not installed yet (10 B)" && w.Get<TextBlock>("ServerText").Text == "Server online");
        Assert.Equal("INSTALL", Play(w));
        Assert.Equal("Version 1.0.0", w.Get<TextBlock>("VersionText").Text);
        // The manifest request carries no Range and the access key from Config.
        Assert.Contains(s.Requests, r => r == "GET /client/manifest.json Range= X-MelriVex-Key=test-key");
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task Without_a_server_it_is_offline_and_plays_only_an_installed_game()
    {
        // Nothing is expected on port 1, so both the update server and the login port are
        // unreachable.
        Fresh(new LauncherConfig { BaseUrl = "http://127.0.0.1:1", AuthHost = "127.0.0.1", AuthPort = 1 });
        var w = Open();
        await Until(() => w.Status() == "Can't reach the update server" && w.Get<TextBlock>("ServerText").Text == "Server offline");
        Assert.Equal("RETRY", Play(w));
        Click(w, "CloseBtn");

        // No Fresh here, so the second window keeps the same settings and now finds the game exe.
        Write(GameDir, "Bin/Microvolts.exe", "exit 0");
        w = Open();
        // Offline, an installed game still offers PLAY, while a missing one offers RETRY.
        await Until(() => w.Status() == "Can't reach the update server" && Play(w) as string == "PLAY");
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task Install_downloads_every_file_and_Repair_finds_a_changed_one()
    {
        var root = Temp();
        var m = Publish(root, ("Bin/Microvolts.exe", "exit 0"), ("Data/a.txt", "data"), ("Data/b.txt", "more"));
        await using var s = await Serve(root);
        var w = Open();
        await Until(() => Play(w) as string == "INSTALL");
        Click(w, "PlayBtn");
        await Until(() => w.Status() == "Ready to play");
        foreach (var f in m.files)
            Assert.Equal(f.sha256, Sha(File.ReadAllBytes(Path.Combine(GameDir, f.path))));

        var a = Path.Combine(GameDir, "Data", "a.txt");
        var written = File.GetLastWriteTimeUtc(a);
        // Same size and restored write time, so only a full hash check, as run by Repair, can find
        // the change.
        File.WriteAllText(a, "DATA");
        File.SetLastWriteTimeUtc(a, written);
        Click(w, "RepairBtn");
        // 4 B is the size of a.txt, the one file to fetch again.
        await Until(() => w.Status() == "Update available (4 B)");
        Assert.Equal("UPDATE", Play(w));
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task An_update_found_at_start_runs_by_itself()
    {
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", "exit 0"), ("Data/a.txt", "new data"));
        // "old" is 3 bytes against 8 on the server, so the check at start sees the mismatch and
        // updates without a click.
        await using var s = await Serve(root, ("Bin/Microvolts.exe", "exit 0"), ("Data/a.txt", "old"));
        var w = Open();
        await Until(() => w.Status() == "Ready to play");
        Assert.Equal("new data", File.ReadAllText(Path.Combine(GameDir, "Data", "a.txt")));
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task A_download_that_does_not_match_its_hash_ends_in_Error()
    {
        var root = Temp();
        var m = Publish(root, ("Bin/Microvolts.exe", "exit 0"));
        // "exit 1" has the same length as "exit 0", so the size check passes and the hash check
        // fails.
        Write(root, $"client/files/{m.files[0].sha256}.lzma", "exit 1");
        await using var s = await Serve(root);
        var w = Open();
        await Until(() => Play(w) as string == "INSTALL");
        Click(w, "PlayBtn");
        await Until(() => w.Status() == "Error: Hash stimmt nicht: Bin/Microvolts.exe");
        Assert.Equal("RETRY", Play(w));
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task Play_hands_the_game_to_the_opener_and_comes_back_when_it_exits()
    {
        // The game is a script that records its working directory and stays alive for a second.
        // That gives time to see the running status and the minimized window.
        const string game = "pwd > played.txt; sleep 1";
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", game));
        await using var s = await Serve(root, ("Bin/Microvolts.exe", game));
        var w = Open();
        await Until(() => w.Status() == "Ready to play");
        Click(w, "PlayBtn");
        await Until(() => w.Status() == "Game is running – have fun, legend!");
        Assert.Equal(WindowState.Minimized, w.WindowState);
        await Until(() => w.Status() == "Ready to play");
        Assert.Equal(WindowState.Normal, w.WindowState);
        // played.txt shows that the game ran with the game folder as its working directory.
        Assert.Equal(GameDir, File.ReadAllText(Path.Combine(GameDir, "played.txt")).Trim());
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task Play_without_the_game_exe_says_it_is_not_found()
    {
        var root = Temp();
        // The manifest holds no exe, so the game counts as up to date, yet Play finds nothing to
        // start.
        Publish(root, ("Data/a.txt", "a"));
        await using var s = await Serve(root, ("Data/a.txt", "a"));
        var w = Open();
        await Until(() => w.Status() == "Ready to play");
        Click(w, "PlayBtn");
        await Until(() => w.Status() == "Microvolts.exe not found – please click “Repair”.");
        Assert.Equal("RETRY", Play(w));
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task Website_and_Game_folder_go_to_the_opener()
    {
        Fresh(new LauncherConfig { BaseUrl = "http://127.0.0.1:1", AuthHost = "127.0.0.1", AuthPort = 1, WebsiteUrl = "https://site.example/" });
        var w = Open();
        Click(w, "WebsiteBtn");
        Click(w, "FolderBtn");
        await Until(() => File.Exists(OpenerLog) && File.ReadAllLines(OpenerLog).Length == 2);
        // The two lines are compared sorted, since the order in which they are written isn't
        // fixed. Opening the folder creates it.
        Assert.Equal(new[] { "https://site.example/", GameDir }.Order(), File.ReadAllLines(OpenerLog).Order());
        Assert.True(Directory.Exists(GameDir));
        Click(w, "CloseBtn");
    }

    [AvaloniaFact]
    public async Task Server_translations_are_applied_saved_cached_and_restored_offline()
    {
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", "exit 0"));
        // The index lists fr and f1. f1 has a file on the server, but the test checks that it is
        // never fetched.
        Write(root, "client/lang/index.json", """[{"code":"en","name":"English"},{"code":"fr","name":"Français"},{"code":"f1","name":"Bad"}]""");
        Write(root, "client/lang/fr.json", """{"install":"INSTALLER","retry":"RÉESSAYER"}""");
        Write(root, "client/lang/f1.json", """{"install":"BAD"}""");
        var languages = Strings.Languages;
        ComboBoxItem? Item(MainWindow w, string code) => w.Get<ComboBox>("LangBox").Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == code);

        await using (var s = await Serve(root))
        {
            var w = Open();
            await Until(() => Item(w, "fr") != null && Play(w) as string == "INSTALL");
            Assert.DoesNotContain(s.Requests, r => r.Contains("/lang/f1"));
            w.Get<ComboBox>("LangBox").SelectedItem = Item(w, "fr");
            // Choosing fr changes the button caption at once and saves the language in
            // settings.json.
            Assert.Equal("INSTALLER", Play(w));
            var saved = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "MelriVex", "settings.json");
            Assert.Equal("fr", JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(saved))!.Language);
            Click(w, "CloseBtn");
        }

        // Resetting Languages drops the server's list, so the offline window has to restore French
        // from the cache and the saved setting.
        Strings.Languages = languages;
        var offline = Open();
        await Until(() => offline.Status() == "Can't reach the update server");
        Assert.Same(Item(offline, "fr"), offline.Get<ComboBox>("LangBox").SelectedItem);
        Assert.Equal("RÉESSAYER", Play(offline));
        Click(offline, "CloseBtn");
        // Restored again so later tests see the original language list.
        Strings.Languages = languages;
    }

    [AvaloniaFact]
    public async Task News_show_in_the_chosen_language_else_English_six_at_most()
    {
        var root = Temp();
        Publish(root, ("Bin/Microvolts.exe", "exit 0"));
        // Eight items, each with an English and a German title but English text only.
        var news = Enumerable.Range(1, 8).Select(i => new NewsItem
        {
            date = "2026-12-0" + i,
            title = new() { ["en"] = "Title " + i, ["de"] = "Titel " + i },
            text = new() { ["en"] = "English only" },
        });
        Write(root, "client/news.json", JsonSerializer.Serialize(news));
        await using var s = await Serve(root);
        // Written after Serve, because Serve's Fresh would delete it.
        Write(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "MelriVex/settings.json", """{"Language":"de"}""");
        var w = Open();
        var list = w.Get<StackPanel>("NewsList");
        // Only six of the eight items are shown.
        await Until(() => list.Children.Count == 6);
        var first = (StackPanel)list.Children[0];
        // The first item shown is item 1, with its German title and its English text as the
        // fallback.
        Assert.Equal(new[] { "2026-12-01", "Titel 1", "English only" }, first.Children.Cast<TextBlock>().Select(t => t.Text));
        Click(w, "CloseBtn");
    }
}
