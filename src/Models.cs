/*
 * JSON data shapes: the server manifest of client files with sizes and hashes, localized news, the
 * persisted record of downloaded files, and an immutable progress snapshot.
 */
using System;
using System.Collections.Generic;

namespace MelriVex;

public class ManifestFile
{
    public string path { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
    public long prefix_size { get; set; }
    public string prefix_sha256 { get; set; }
}

public class Manifest
{
    public string version { get; set; }
    /// <summary>
    /// An absent files key yields an empty list rather than null.
    /// </summary>
    public List<ManifestFile> files { get; set; } = new();
}

public class NewsItem
{
    public string? date { get; set; }
    public Dictionary<string, string>? title { get; set; }
    public Dictionary<string, string>? text { get; set; }
}

/// <summary>Local state: already downloaded files — so as not to re-download the whole client.</summary>
public class LocalState
{
    public string version { get; set; } = "";
    /// <summary>
    /// With the ordinal comparer, paths differing only in letter case are separate keys.
    /// </summary>
    public Dictionary<string, CachedFile> files { get; set; } = new(StringComparer.Ordinal);
}

public class CachedFile
{
    public long size { get; set; }
    public long mtime { get; set; }   // LastWriteTimeUtc ticks
    public string sha256 { get; set; }
}

/// <summary>Progress snapshot.</summary>
public record Progress(long DoneBytes, long TotalBytes, int DoneFiles, int TotalFiles, string Current, double BytesPerSecond);
