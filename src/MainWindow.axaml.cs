/*
 * Runs the launcher window. On open it starts server polling and a language refresh, then checks
 * for a newer launcher executable, and if none is applied it verifies the game files and downloads
 * any outdated ones. The current State is changed only through SetState. It decides the play
 * button caption and whether play and repair are enabled. ApplyTexts redraws every localized text
 * from state, statusKey/statusArgs, serverOnline and manifest, so a language switch re-renders
 * without rechecking anything. The close button cancels the one shared CancellationTokenSource,
 * which stops polling and any scan or download in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace MelriVex;

public partial class MainWindow : Window
{
    private readonly LauncherConfig cfg = LauncherConfig.Load();
    private readonly UserSettings settings = UserSettings.Load();
    /// <summary>
    /// Built in the constructor from cfg, after both field initializers have loaded the config and
    /// settings.
    /// </summary>
    private readonly Updater updater;

    /// <summary>
    /// Busy and Running disable play and repair; each other state picks the play button caption.
    /// </summary>
    private enum State { Busy, NeedInstall, NeedUpdate, Ready, Running, Error }
    private State state = State.Busy;
    private Manifest? manifest;
    private List<ManifestFile> outdated = new();
    private List<NewsItem> news = new();
    private CancellationTokenSource cts = new();
    /// <summary>
    /// The key and arguments are kept so ApplyTexts can retranslate the current status when the
    /// language changes.
    /// </summary>
    private string statusKey = "checking";
    private object[] statusArgs = Array.Empty<object>();
    /// <summary>
    /// True while FillLanguages repopulates the box, so the SelectionChanged handler does not save
    /// a language during the refill.
    /// </summary>
    private bool fillingLangs;
    /// <summary>
    /// Null until the first poll finishes, which shows the "checking" text.
    /// </summary>
    private bool? serverOnline;

    public MainWindow()
    {
        InitializeComponent();
        updater = new Updater(cfg);
        // Set before any Strings.Get call so the first texts appear in the saved language.
        Strings.Lang = settings.Language;

        BgImage.Source = LoadImage("background.png");
        PlaceHero(Hero1, "hero1.png", 610, 400);
        PlaceHero(Hero2, "hero2.png", 715, 470);
        PlaceHero(Hero3, "hero3.png", 835, 520);
        PlaceHero(Hero4, "hero4.png", 960, 500);
        PlaceHero(Hero5, "hero5.png", 1050, 460);
        LogoImage.Source = LoadImage("logo.png");
        StatusIcon.Source = LoadImage("status.png");

        TitleBar.PointerPressed += (_, e) =>
        {
            // Dragging is skipped over LangBox, so a click on the combo box inside the title bar
            // opens it instead of moving the window.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && !LangBox.IsPointerOver)
                BeginMoveDrag(e);
        };
        MinBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        // Cancelling first lets PollServer's delay end and stops a running scan or download before
        // the window closes.
        CloseBtn.Click += (_, _) => { cts.Cancel(); Close(); };

        WebsiteBtn.Click += (_, _) => Open(cfg.WebsiteUrl);
        FolderBtn.Click += (_, _) => { Directory.CreateDirectory(settings.GameDir); Open(settings.GameDir); };
        RepairBtn.Click += async (_, _) => await CheckFiles(fullCheck: true);
        PlayBtn.Click += async (_, _) => await OnPlay();

        // Cached translations load before FillLanguages, so languages fetched on an earlier run
        // appear in the list.
        Strings.LoadCache();
        FillLanguages();
        LangBox.SelectionChanged += (_, _) =>
        {
            // Ignores events raised during a refill and items without a string tag.
            if (fillingLangs || LangBox.SelectedItem is not ComboBoxItem item || item.Tag is not string lang)
                return;
            settings.Language = Strings.Lang = lang;
            settings.Save();
            ApplyTexts();
        };
        ApplyTexts();

        // Polling and the language refresh are not awaited. SelfUpdate is awaited because a true
        // result means the window is already closing. After that, an outdated install downloads
        // automatically, but NeedInstall waits for the button.
        Opened += async (_, _) =>
        {
            _ = PollServer();
            _ = RefreshLanguages();
            if (await SelfUpdate())
                return;
            await CheckFiles(fullCheck: false);
            if (state == State.NeedUpdate)
                await DownloadOutdated();
        };
    }

    private void FillLanguages()
    {
        fillingLangs = true;
        LangBox.Items.Clear();
        foreach (var (id, label) in Strings.Languages)
            LangBox.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        int idx = Strings.Languages.FindIndex(l => l.code == settings.Language);
        // If the saved language is not listed, "en" is chosen. If "en" is also missing, FindIndex
        // gives -1 and Math.Max turns it into 0, the first item.
        if (idx < 0) idx = Math.Max(0, Strings.Languages.FindIndex(l => l.code == "en"));
        LangBox.SelectedIndex = idx;
        fillingLangs = false;
    }

    private async Task RefreshLanguages()
    {
        var (list, data) = await updater.GetLanguages();
        // A null list or empty data leaves the cached or built-in strings untouched.
        if (list == null || data.Count == 0) return;
        Strings.Apply(list, data);
        Strings.SaveCache(list, data);
        FillLanguages();
        ApplyTexts();
    }

    private static void PlaceHero(Image img, string file, double centerX, double height)
    {
        var bmp = LoadImage(file);
        // Missing or very short images hide the control instead of being scaled.
        if (bmp == null || bmp.PixelSize.Height < 20) { img.IsVisible = false; return; }
        img.Source = bmp;
        img.Height = height;
        // Width keeps the bitmap's aspect ratio: a 300×600 image at height 400 gets width 200 and
        // left edge centerX − 100. The top is then set so the bottom edge sits at y 625.
        double w = height * bmp.PixelSize.Width / bmp.PixelSize.Height;
        img.Width = w;
        Canvas.SetLeft(img, centerX - w / 2);
        Canvas.SetTop(img, 625 - height);
    }

    /// <summary>
    /// Returns null on any failure, so callers must accept a missing image.
    /// </summary>
    private static Bitmap? LoadImage(string name)
    {
        try
        {
            // В папке рядом с exe — можно подменить без пересборки
            string local = Path.Combine(AppContext.BaseDirectory, "images", name);
            if (File.Exists(local))
                return new Bitmap(local);
            var uri = new Uri("avares://MelriVex/Assets/" + name);
            return new Bitmap(AssetLoader.Open(uri));
        }
        catch
        {
            return null;
        }
    }

    private static void Open(string target)
    {
        // Shell execute lets URLs and folders open in their default handler; any failure is
        // ignored.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

    private void SetStatus(string key, params object[] args)
    {
        statusKey = key;
        statusArgs = args;
        StatusText.Text = Strings.Get(key, args);
    }

    private void ApplyTexts()
    {
        WebsiteBtn.Content = "🌐  " + Strings.Get("website");
        FolderBtn.Content = "📁  " + Strings.Get("folder");
        RepairBtn.Content = "🛠  " + Strings.Get("repair");
        NewsHeader.Text = Strings.Get("news");
        StatusText.Text = Strings.Get(statusKey, statusArgs);
        ServerText.Text = serverOnline == null ? Strings.Get("checking")
                                               : Strings.Get(serverOnline.Value ? "online" : "offline");
        VersionText.Text = Strings.Get("version", manifest?.version ?? "–");
        PlayBtn.Content = state switch
        {
            State.NeedInstall => Strings.Get("install"),
            State.NeedUpdate => Strings.Get("update"),
            State.Ready => Strings.Get("play"),
            State.Running => Strings.Get("running"),
            State.Error => Strings.Get("retry"),
            _ => Strings.Get("wait"),
        };
        PlayBtn.IsEnabled = state != State.Busy && state != State.Running;
        RepairBtn.IsEnabled = state != State.Busy && state != State.Running;
        // News is rebuilt last so its titles follow a language change too.
        RenderNews();
    }

    private void SetState(State s)
    {
        state = s;
        ApplyTexts();
    }

    private void RenderNews()
    {
        // Не больше шести новостей
        string Pick(Dictionary<string, string>? d)
            => d == null ? "" : (d.GetValueOrDefault(Strings.Lang) ?? d.GetValueOrDefault("en") ?? d.Values.FirstOrDefault() ?? "");

        NewsList.Children.Clear();
        if (news.Count == 0)
        {
            NewsList.Children.Add(new TextBlock { Text = Strings.Get("noNews"), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
            return;
        }
        foreach (var n in news.Take(6))
        {
            var panel = new StackPanel { Spacing = 3 };
            panel.Children.Add(new TextBlock { Text = n.date, Foreground = new SolidColorBrush(Color.Parse("#7C8AB8")), FontSize = 11 });
            panel.Children.Add(new TextBlock { Text = Pick(n.title), Foreground = new SolidColorBrush(Color.Parse("#FFB21A")), FontWeight = FontWeight.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = Pick(n.text), Foreground = new SolidColorBrush(Color.Parse("#D5DDF7")), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            NewsList.Children.Add(panel);
        }
    }

    private async Task PollServer()
    {
        // Loops every 15 seconds. Cancelling makes the delay throw, which is caught, and the loop
        // condition then ends it.
        while (!cts.IsCancellationRequested)
        {
            bool on = await updater.IsServerOnline();
            // The result is applied on the UI thread because it touches controls.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                serverOnline = on;
                StatusDot.Fill = new SolidColorBrush(Color.Parse(on ? "#7CFF2F" : "#E5484D"));
                ApplyTexts();
            });
            try { await Task.Delay(15000, cts.Token); } catch { }
        }
    }

    private async Task CheckFiles(bool fullCheck)
    {
        SetState(State.Busy);
        Bar.Value = 0;
        SetStatus("checking");
        try
        {
            // A failure fetching the manifest or the news lands in the catch below.
            manifest = await updater.GetManifest();
            news = await updater.GetNews();

            var prog = new Progress<Progress>(p =>
            {
                Bar.Value = p.TotalFiles == 0 ? 0 : 100.0 * p.DoneFiles / p.TotalFiles;
                SetStatus("checkFiles", p.DoneFiles, p.TotalFiles);
            });
            // Scanning runs on the thread pool so the window stays responsive. The Progress
            // callbacks still reach the UI thread because Progress captured its context here.
            outdated = await Task.Run(() => updater.FindOutdated(manifest, settings.GameDir, fullCheck, prog, cts.Token));

            Bar.Value = outdated.Count == 0 ? 100 : 0;
            string size = Strings.Size(outdated.Sum(f => f.size));
            string exe = Path.Combine(settings.GameDir, "Bin", "Microvolts.exe");
            // With no outdated files the game is Ready. Otherwise a missing executable means
            // NeedInstall and an existing one means NeedUpdate.
            if (outdated.Count == 0)
            {
                SetStatus("ready");
                SetState(State.Ready);
            }
            else if (!File.Exists(exe))
            {
                SetStatus("needInstall", size);
                SetState(State.NeedInstall);
            }
            else
            {
                SetStatus("needUpdate", size);
                SetState(State.NeedUpdate);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Нет связи: если игра уже стоит — даём играть, иначе ошибка
            string exe = Path.Combine(settings.GameDir, "Bin", "Microvolts.exe");
            SetStatus("noConnection");
            SetState(File.Exists(exe) ? State.Ready : State.Error);
        }
    }

    /// <summary>Свежее ли есть.exe лаунчера на сервере; true — его поменяли и запущена новая копия.</summary>
    private async Task<bool> SelfUpdate()
    {
        try
        {
            var info = await updater.GetLauncherInfo();
            // Returns false and continues normally unless the server version parses, is strictly
            // newer than the running one, and has a download path.
            if (info == null || !Version.TryParse(info.version, out var ver)
                || ver <= Installer.CurrentVersion || string.IsNullOrEmpty(info.path))
                return false;

            SetState(State.Busy);
            SetStatus("selfUpdate", info.version);
            var dir = Path.GetDirectoryName(Installer.CurrentExe)!;
            // The new executable is downloaded next to the running one under a fixed name.
            var tmp = Path.Combine(dir, "MelriVex.new.exe");
            var prog = new Progress<(long done, long total)>(p =>
            {
                Bar.Value = p.total == 0 ? 0 : 100.0 * p.done / p.total;
                SetStatus("selfUpdate", info.version);
            });
            await updater.DownloadFile(info.path, tmp, prog, cts.Token);
            // A missing published hash or a mismatch deletes the download and keeps the current
            // launcher. The comparison ignores case, so upper- and lower-case hex both match.
            if (string.IsNullOrEmpty(info.sha256)
                || !string.Equals(Installer.Hash(tmp), info.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                SetStatus("ready");
                return false;
            }
            // Returning true makes the Opened handler skip the file check.
            Installer.ReplaceAndRestart(tmp);
            Close();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true only when the check after the download ends in Ready. NeedInstall and
    /// NeedUpdate are set only after a manifest was fetched, which keeps manifest non-null here.
    /// </summary>
    private async Task<bool> DownloadOutdated()
    {
        SetState(State.Busy);
        try
        {
            var prog = new Progress<Progress>(p =>
            {
                Bar.Value = p.TotalBytes == 0 ? 0 : 100.0 * p.DoneBytes / p.TotalBytes;
                SetStatus("download", Strings.Size(p.DoneBytes), Strings.Size(p.TotalBytes), Strings.Size(p.BytesPerSecond));
            });
            await updater.Download(outdated, manifest!, settings.GameDir, prog, cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus("error", ex.Message);
            SetState(State.Error);
            return false;
        }
        // The quick recheck confirms the download and sets the final state.
        await CheckFiles(fullCheck: false);
        return state == State.Ready;
    }

    private async Task OnPlay()
    {
        // From Error, Play only rechecks and never launches in the same click.
        if (state == State.Error) { await CheckFiles(false); return; }
        if (state == State.Ready) await CheckFiles(false); // быстрая сверка перед запуском
        // The recheck above may have found new outdated files; they are downloaded before
        // launching.
        if (state == State.NeedInstall || state == State.NeedUpdate)
        {
            if (!await DownloadOutdated()) return;
        }
        // Launches only if every preceding step left the state Ready.
        if (state == State.Ready)
            StartGame();
    }

    private void StartGame()
    {
        string exe = Path.Combine(settings.GameDir, "Bin", "Microvolts.exe");
        if (!File.Exists(exe))
        {
            SetStatus("notFound");
            SetState(State.Error);
            return;
        }
        try
        {
            // The working directory is the game root, not its Bin folder.
            var p = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = settings.GameDir, UseShellExecute = true });
            SetStatus("started");
            SetState(State.Running);
            WindowState = WindowState.Minimized;
            // по выходу из игры снова показать лаунчер
            _ = Task.Run(async () =>
            {
                // WaitForExit blocks, hence Task.Run. If Process.Start returned null, p?. skips
                // the wait and the window is restored at once.
                try { p?.WaitForExit(); } catch { }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WindowState = WindowState.Normal;
                    Activate();
                    SetStatus("ready");
                    SetState(State.Ready);
                });
            });
        }
        catch (Exception ex)
        {
            SetStatus("error", ex.Message);
            SetState(State.Error);
        }
    }
}
