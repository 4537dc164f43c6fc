/*
 * Fetches a manifest, news, launcher info and translations from the configured server over one
 * shared HttpClient, and brings a local game directory in line with the manifest. FindOutdated
 * checks each manifest file by existence, size and SHA-256, and reuses a hash cache stored in the
 * game directory, keyed by path, size and last write time. Download then fetches the listed files
 * concurrently: it first tries to resume a verified prefix with an HTTP Range request, and
 * otherwise downloads the whole file while hashing it. Both methods load and save the same state
 * file, so a file that has been verified once is only rehashed after its size or timestamp
 * changes. Every manifest path passes through LocalPath, which throws for any path that resolves
 * outside the game directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVex;

public class Updater
{
    private readonly LauncherConfig cfg;
    private readonly HttpClient http;

    public Updater(LauncherConfig cfg)
    {
        this.cfg = cfg;
        // One client serves every request, so the key header, which is only added when the config
        // has a non-empty key, and the user agent go out on each call. The 30-minute timeout also
        // bounds streamed downloads of large files.
        http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        if (!string.IsNullOrEmpty(cfg.AccessKey)) http.DefaultRequestHeaders.Add("X-MelriVex-Key", cfg.AccessKey);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MelriVexLauncher/1.0");
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base and the path is appended unchanged, so a base of
    /// "x/" and a path of "/m.json" give "x/m.json" with a single slash.
    /// </summary>
    private string Url(string path) => cfg.BaseUrl.TrimEnd('/') + path;

    public async Task<bool> IsServerOnline()
    {
        try
        {
            using var tcp = new TcpClient();
            var t = tcp.ConnectAsync(cfg.AuthHost, cfg.AuthPort);
            // This probes the auth host's TCP port rather than HTTP. After 2.5 s the delay wins
            // and the method returns false. A connect that fails quickly also finishes first but
            // leaves tcp.Connected false.
            return await Task.WhenAny(t, Task.Delay(2500)) == t && tcp.Connected;
        }
        catch { return false; }
    }

    public async Task<Manifest> GetManifest()
    {
        var json = await http.GetStringAsync(Url(cfg.ManifestPath));
        // Unlike the other getters, network and parse errors propagate to the caller here. A JSON
        // body of null still returns null despite the non-nullable type.
        return JsonSerializer.Deserialize<Manifest>(json)!;
    }

    public async Task<List<NewsItem>> GetNews()
    {
        try
        {
            var json = await http.GetStringAsync(Url(cfg.NewsPath));
            // Any failure gives an empty list, so an unreachable server looks the same as having
            // no news.
            return JsonSerializer.Deserialize<List<NewsItem>>(json) ?? new();
        }
        catch { return new(); }
    }

    public class LauncherInfo
    {
        /// <summary>
        /// The lowercase property names match the JSON keys, because System.Text.Json matches names
        /// case-sensitively by default.
        /// </summary>
        public string? version { get; set; }
        public string? path { get; set; }
        public string? sha256 { get; set; }
        public long size { get; set; }
    }

    /// <summary>
    /// Liest die Launcher-Info vom Server; bei jedem Fehler (Netz, 404, Parse)
    /// liefert die Methode <c>null</c>.
    /// </summary>
    public async Task<LauncherInfo?> GetLauncherInfo()
    {
        try
        {
            var json = await http.GetStringAsync(Url(cfg.LauncherInfoPath));
            return JsonSerializer.Deserialize<LauncherInfo>(json);
        }
        catch { return null; }
    }

    public async Task DownloadFile(string path, string target, IProgress<(long, long)>? p, CancellationToken ct)
    {
        using var r = await http.GetAsync(Url(path), HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, total is 0 and progress is reported as (done,
        // 0).
        var total = r.Content.Headers.ContentLength ?? 0;
        await using var src = await r.Content.ReadAsStreamAsync(ct);
        // File.Create truncates an existing target. A failed or cancelled transfer therefore
        // leaves a partial file behind.
        await using var dst = File.Create(target);
        var buf = new byte[65536];
        long done = 0; int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            p?.Report((done, total));
        }
    }

    // ---------- Sprachen (Voll-Übersetzung) ----------

    /// <summary>Lädt Sprachindex + passende Übersetzungstexte vom Server.</summary>
    public async Task<(List<Strings.LangInfo>? index, Dictionary<string, Dictionary<string, string>> texts)> GetLanguages()
    {
        var texts = new Dictionary<string, Dictionary<string, string>>();
        try
        {
            // "index.json" and the language file names are appended to LangPath without a
            // separator, so LangPath must carry its own trailing slash.
            var json = await http.GetStringAsync(Url(cfg.LangPath + "index.json"));
            var index = JsonSerializer.Deserialize<List<Strings.LangInfo>>(json) ?? new();
            foreach (var li in index)
            {
                // code wird als Dateiname benutzt – nur Buchstaben zulassen
                if (string.IsNullOrWhiteSpace(li.code) || li.code.Length > 8
                    || !li.code.All(char.IsLetter)) continue;
                try
                {
                    var t = await http.GetStringAsync(Url(cfg.LangPath + li.code + ".json"));
                    texts[li.code] = JsonSerializer.Deserialize<Dictionary<string, string>>(t)!;
                }
                catch { }
            }
            return (index, texts);
        }
        catch { return (null, texts); } // Offline
    }

    // ---------- lokaler Zustand: Hash-Cache + bereits installierte Version ----------

    private static string StatePath(string gameDir) => Path.Combine(gameDir, ".melrivex_state.json");

    private static LocalState LoadState(string gameDir)
    {
        // A missing or unreadable state file gives an empty state, which means every file is
        // hashed again.
        try { return JsonSerializer.Deserialize<LocalState>(File.ReadAllText(StatePath(gameDir))) ?? new(); }
        catch { return new(); }
    }

    private static void SaveState(string gameDir, LocalState s)
    {
        try { Directory.CreateDirectory(gameDir); File.WriteAllText(StatePath(gameDir), JsonSerializer.Serialize(s)); }
        catch { }
    }

    /// <summary>Lokaler Pfad einer Manifest-Datei; muss innerhalb von <paramref name="gameDir"/> liegen.</summary>
    private static string LocalPath(string gameDir, string relPath)
    {
        // An empty gameDir resolves against the current working directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(gameDir) ? "." : gameDir);
        var full = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // For example, root "C:\G" with relPath "../x" resolves to "C:\x" and throws. Comparing
        // against "C:\G\" with its separator also stops "C:\G2\f" from matching. An empty relPath
        // resolves to the root itself, which lacks the separator, so it throws too.
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ungültiger Pfad: " + relPath);
        return full;
    }

    private static string Sha256(string file)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Findet alle laut Manifest veralteten Dateien. Der Fortschritt wird für
    /// jede einzelne Datei gemeldet.
    /// </summary>
    public List<ManifestFile> FindOutdated(Manifest m, string gameDir, bool fullCheck, IProgress<Progress>? p, CancellationToken ct)
    {
        var state = LoadState(gameDir);
        var outdated = new List<ManifestFile>();
        int done = 0;
        foreach (var f in m.files)
        {
            ct.ThrowIfCancellationRequested();
            // This is reported before the file is checked. The byte fields are 0 and the counters
            // give the file index and the file count.
            p?.Report(new Progress(0, 0, ++done, m.files.Count, f.path, 0));
            var local = LocalPath(gameDir, f.path);
            if (!File.Exists(local)) { outdated.Add(f); continue; }
            var fi = new FileInfo(local);
            // A size mismatch marks the file outdated without hashing it or changing its cache
            // entry.
            if (fi.Length != f.size) { outdated.Add(f); continue; } // Größe auch im Schnellmodus
            var ticks = fi.LastWriteTimeUtc.Ticks;

            // The cache is trusted only when both size and write ticks still match. fullCheck
            // bypasses it and rehashes every file that is present with the right size.
            if (!fullCheck && state.files.TryGetValue(f.path, out var c) && c.size == fi.Length && c.mtime == ticks)
            { // bereits verifiziert (Cache) und seitdem unverändert
                // The cached hash is compared with the manifest hash, so a changed manifest is
                // detected without reading the file.
                if (!string.Equals(c.sha256, f.sha256, StringComparison.OrdinalIgnoreCase)) outdated.Add(f);
                continue;
            }
            var h = Sha256(local);
            state.files[f.path] = new CachedFile { size = fi.Length, mtime = ticks, sha256 = h };
            if (!string.Equals(h, f.sha256, StringComparison.OrdinalIgnoreCase)) outdated.Add(f);
        }
        // If cancellation or a bad path throws inside the loop, this save is skipped and the
        // hashes computed so far are lost.
        SaveState(gameDir, state);
        return outdated;
    }

    /// <summary>SHA-256 der ersten <paramref name="count"/> Bytes.</summary>
    private static string Sha256Prefix(string file, long count)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(file);
        const int mb = 1 << 20;
        var buf = new byte[mb];
        long left = count;
        while (left > 0)
        {
            int n = fs.Read(buf, 0, (int)Math.Min(mb, left));
            // A file shorter than count throws. TryDownloadTail turns that into false, although it
            // already checks the length before calling.
            if (n <= 0) throw new EndOfStreamException();
            sha.TransformBlock(buf, 0, n, null, 0);
            left -= n;
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>
    /// Fortsetzung für Dateien mit bekanntem Anfang (<c>prefix_size</c>/<c>prefix_sha256</c>):
    /// prüft den bereits vorhandenen Anfang (Hash muss das Manifest treffen), lädt
    /// den fehlenden Rest per HTTP-Range und hängt ihn an. Ergebnis: exakt das Soll.
    /// Schlägt das fehl (Server ohne Ranges, Hash passt nicht, …), <c>false</c> →
    /// normaler Ganzdatei-Download.
    /// </summary>
    private async Task<bool> TryDownloadTail(ManifestFile f, string local, string url, Action<int> progress, CancellationToken ct)
    {
        try
        {
            // Resuming only applies when the manifest gives a prefix that is shorter than the full
            // file.
            if (f.prefix_size <= 0 || string.IsNullOrEmpty(f.prefix_sha256) || f.size <= f.prefix_size) return false;
            if (!File.Exists(local)) return false; // nichts da → normaler Ganzdatei-Download
            if (new FileInfo(local).Length < f.prefix_size) return false;
            if (!string.Equals(
                    await Task.Run(() => Sha256Prefix(local, f.prefix_size), ct),
                    f.prefix_sha256, StringComparison.OrdinalIgnoreCase))
                return false; // Anfang passt nicht → kein Fortsetzen, dann Ganzdatei

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // This sends "bytes=prefix_size-", which requests everything from that offset to the
            // end.
            req.Headers.Range = new RangeHeaderValue(f.prefix_size, null);
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // A plain 200 would carry the whole file, and appending it would corrupt the result.
            if (resp.StatusCode != HttpStatusCode.PartialContent) return false; // Server liefert keine Ranges

            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = new FileStream(local, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                // Bytes beyond the verified prefix are dropped so the tail starts at exactly
                // prefix_size.
                dst.SetLength(f.prefix_size); // Datei ggf. zu lang: Müll hinten abschneiden
                dst.Seek(0, SeekOrigin.End);
                var buf = new byte[65536];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    // Appended bytes are reported through the callback. Download subtracts them
                    // again if it falls back to a full download.
                    progress(n);
                }
            }
            // Ergebnis komplett frisch hashen
            return string.Equals(await Task.Run(() => Sha256(local), ct), f.sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    public async Task Download(List<ManifestFile> files, Manifest m, string gameDir, IProgress<Progress>? p, CancellationToken ct)
    {
        // Resumed prefix bytes are never added to done. For example, a 100-byte file with a
        // 60-byte prefix contributes 40 to done but 100 to total.
        long total = files.Sum(f => f.size);
        long done = 0;
        int doneFiles = 0;
        var sw = Stopwatch.StartNew();
        var state = LoadState(gameDir);
        // DownloadOne runs concurrently, so writes to state.files go through this lock.
        var stateLock = new object();

        // Pro Datei: Ende fortsetzen oder komplett laden, Hash prüfen und im Cache vermerken.
        async Task DownloadOne(ManifestFile f)
        {
            var local = LocalPath(gameDir, f.path);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // Files are fetched by content hash. The body is written unchanged and checked against
            // f.sha256, so the served bytes must be the final file.
            var url = Url(cfg.FilesPath + f.sha256 + ".lzma");
            long tailDone = 0;
            // tailDone collects this file's bytes from both the resume path and the full path, so
            // they can be taken back out of the shared done counter.
            void Count(int n)
            {
                tailDone += n;
                var d = Interlocked.Add(ref done, n);
                // The rate is in bytes per second. Elapsed time is floored at 0.5 s to avoid huge
                // readings right at the start.
                p?.Report(new Progress(d, total, doneFiles, files.Count, f.path, d / Math.Max(0.5, sw.Elapsed.TotalSeconds)));
            }
            try
            {
                // Fortsetzung fürs Paketende: fehlenden Rest nachladen statt alles neu
                if (!await TryDownloadTail(f, local, url, Count, ct))
                { // sonst komplett neu laden und dabei hashen
                    // This undoes bytes counted by a failed resume, so the full download does not
                    // count them twice.
                    if (tailDone > 0) { Interlocked.Add(ref done, -tailDone); tailDone = 0; }
                    using var sha = SHA256.Create();
                    using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        r.EnsureSuccessStatusCode();
                        await using var src = await r.Content.ReadAsStreamAsync(ct);
                        await using var dst = File.Create(local);
                        var buf = new byte[65536];
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, n), ct);
                            sha.TransformBlock(buf, 0, n, null, 0);
                            Count(n);
                        }
                    }
                    sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    if (new FileInfo(local).Length != f.size)
                        throw new InvalidDataException("Größe stimmt nicht: " + f.path);
                    if (!string.Equals(Convert.ToHexString(sha.Hash!), f.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Hash stimmt nicht: " + f.path);
                }
                var fi = new FileInfo(local);
                // The entry records the manifest hash with the current size and mtime, so the next
                // FindOutdated accepts the file without hashing it.
                lock (stateLock) state.files[f.path] = new CachedFile { size = fi.Length, mtime = fi.LastWriteTimeUtc.Ticks, sha256 = f.sha256 };
                Interlocked.Increment(ref doneFiles);
                p?.Report(new Progress(Interlocked.Read(ref done), total, doneFiles, files.Count, f.path,
                    Interlocked.Read(ref done) / Math.Max(0.5, sw.Elapsed.TotalSeconds)));
            }
            catch when (!ct.IsCancellationRequested)
            { // Fehlschlag: bereits gezählte Bytes dieser Datei zurücknehmen
                if (tailDone > 0) Interlocked.Add(ref done, -tailDone);
                throw;
            }
        }

        // A ParallelDownloads value of zero or less still allows one download at a time.
        using var sem = new SemaphoreSlim(Math.Max(1, cfg.ParallelDownloads));
        try
        {
            // All tasks are created at once and queue on the semaphore. Task.WhenAll waits for
            // every task to finish before it rethrows a failure.
            var tasks = files.Select(async f => { await sem.WaitAsync(ct); try { await DownloadOne(f); } finally { sem.Release(); } }).ToList();
            await Task.WhenAll(tasks);
        }
        finally
        {
            state.version = m.version; // Zustand immer sichern (auch bei Abbruch – bereits fertige Dateien bleiben gültig)
            SaveState(gameDir, state);
        }
    }
}
