/*
 * Tests the Updater directly against a StubServer, with no window involved. The tests cover the
 * size-and-write-time quick check, refusal of a download of the wrong size, resuming an appended
 * file by byte range, and rejection of manifest paths that leave the game folder. Each test
 * publishes a manifest, calls Download or FindOutdated, and checks files on disk or the server's
 * request log.
 */
using System.Text;
using MelriVex.Stubs;
using static MelriVex.Tests.Setup;

namespace MelriVex.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task The_quick_check_trusts_the_hash_cache_while_size_and_write_time_match()
    {
        var root = Temp();
        var m = Publish(root, ("Data/a.txt", "data"));
        await using var s = await StubServer.Start(root);
        var u = new Updater(Config(s));
        var game = Temp();
        await u.Download(m.files, m, game, null, default);

        var a = Path.Combine(game, "Data", "a.txt");
        var written = File.GetLastWriteTimeUtc(a);
        // "DATA" has the same length as "data", and the write time is put back, so only the hash
        // differs.
        File.WriteAllText(a, "DATA");
        File.SetLastWriteTimeUtc(a, written);
        // With false, FindOutdated skips the hash when size and write time match the cache; moving
        // the time by one second makes it rehash and report the file.
        Assert.Empty(u.FindOutdated(m, game, false, null, default));
        File.SetLastWriteTimeUtc(a, written.AddSeconds(1));
        Assert.Single(u.FindOutdated(m, game, false, null, default));
    }

    [Fact]
    public async Task A_download_of_the_wrong_size_is_refused()
    {
        var root = Temp();
        var m = Publish(root, ("Data/a.txt", "data"));
        // The body served is longer than the manifest size, so the download fails its size check.
        Write(root, $"client/files/{m.files[0].sha256}.lzma", "data and more");
        await using var s = await StubServer.Start(root);
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => new Updater(Config(s)).Download(m.files, m, Temp(), null, default));
        Assert.Equal("Größe stimmt nicht: Data/a.txt", e.Message);
    }

    [Fact]
    public async Task An_appended_file_is_resumed_by_range_only_when_its_prefix_matches_and_the_server_gives_ranges()
    {
        const string full = "HEADER+appended tail";
        var root = Temp();
        var m = Publish(root, ("Data/pak", full));
        // The first 7 bytes, "HEADER+", are declared as a prefix with their own hash, so a local
        // file starting with them needs only the tail.
        m.files[0].prefix_size = 7;
        m.files[0].prefix_sha256 = Sha(Encoding.UTF8.GetBytes("HEADER+"));
        await using var s = await StubServer.Start(root);
        var u = new Updater(Config(s));

        async Task<string[]> Ranges(string local, bool serverRanges)
        {
            var game = Temp();
            Write(game, "Data/pak", local);
            s.Ranges = serverRanges;
            s.Requests.Clear();
            await u.Download(m.files, m, game, null, default);
            Assert.Equal(full, File.ReadAllText(Path.Combine(game, "Data", "pak")));
            // Each log line reads method, path, Range field, key, so token 2 is the Range field,
            // which is "Range=" when no range was sent.
            return s.Requests.Select(r => r.Split(' ')[2]).ToArray();
        }

        Assert.Equal(new[] { "Range=bytes=7-" }, await Ranges("HEADER+old", true));
        // "HEADLESS" has 7 bytes that don't match the prefix hash, so the whole file is fetched.
        Assert.Equal(new[] { "Range=" }, await Ranges("HEADLESS", true));
        // With ranges off, the stub logs the range request but serves the whole file. The log then
        // shows one more request without a range, and the result is still the full file.
        Assert.Equal(new[] { "Range=bytes=7-", "Range=" }, await Ranges("HEADER+", false));
    }

    [Fact]
    public async Task Manifest_paths_that_leave_the_game_folder_are_refused_before_anything_is_written()
    {
        var game = Path.Combine(Temp(), "game");
        var u = new Updater(new LauncherConfig { BaseUrl = "http://127.0.0.1:1" });
        Manifest M(string path) => new() { files = { new ManifestFile { path = path, size = 1, sha256 = "00" } } };
        // The true flag asks for the full check; "../x" climbs out of the game folder.
        Assert.Throws<InvalidDataException>(() => u.FindOutdated(M("../x"), game, true, null, default));
        var outside = Path.Combine(Temp(), "x");
        // Path.Combine returns an absolute second argument unchanged, so an absolute manifest path
        // would escape the game folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => u.Download(M(outside).files, M(outside), game, null, default));
        Assert.False(File.Exists(outside));
    }
}
