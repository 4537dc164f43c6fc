/*
 * Reads launcher.json from the executable's folder into server paths, auth endpoint and download
 * settings. It falls back to built-in defaults when the file is missing, unreadable or malformed.
 */
using System;
using System.Text.Json;

namespace MelriVex;

/// <summary>Launcher config — launcher.json shipped alongside the exe.</summary>
public class LauncherConfig
{
    public string BaseUrl { get; set; } = "http://203.0.113.10:8081";   // server URL
    public string ManifestPath { get; set; } = "/client/manifest.json";
    public string FilesPath { get; set; } = "/client/files/";
    public string NewsPath { get; set; } = "/client/news.json";
    public string LangPath { get; set; } = "/client/lang/";
    public string LauncherInfoPath { get; set; } = "/client/launcher.json";
    public string AuthHost { get; set; } = "203.0.113.10";
    public int AuthPort { get; set; } = 13000;
    public string AccessKey { get; set; } = "";
    public string WebsiteUrl { get; set; } = "https://launcher-home.example/";
    public int ParallelDownloads { get; set; } = 4;

    public static LauncherConfig Load()
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "launcher.json");
        // A JSON literal null deserializes to null, so ?? new() yields defaults. Properties absent
        // from the file keep their initializer values.
        try { if (System.IO.File.Exists(path)) return JsonSerializer.Deserialize<LauncherConfig>(System.IO.File.ReadAllText(path)) ?? new(); }
        catch { }
        // Reached when the file is absent or reading or parsing throws.
        return new();
    }
}
