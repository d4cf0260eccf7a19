/*
 * Holds the data shapes of a resource manifest and the step that turns launcher settings into
 * cache options, or null when nothing differs from default handling.
 */
using System.Collections.Generic;

namespace ZenvaRen {
public sealed class ResourceManifest
{
    public int schema { get; set; }
    public string revision { get; set; }
    public ResourceEntry[] resources { get; set; }
}
public sealed class ResourceEntry
{
    public string path { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
    public string contentType { get; set; }
    public string version { get; set; }
    public string[] queries { get; set; }
}
public sealed class ResourceCacheOptions
{
    public bool ManualDecode;
    public bool Delta;
    public List<string> ExtraExtensions = new List<string>();
    public List<string> ExtraApiPrefixes = new List<string>();
    /// <summary>
    /// Returns null for a missing or fallback config. Manual decoding is on when Brotli or Delta is
    /// set, and extra extensions and API prefixes are copied only when ResourcePaths is on. If that
    /// leaves no decoding and no extras, the result is null as well.
    /// </summary>
    public static ResourceCacheOptions From(LauncherConfig config) {
    if (config == null || config.IsFallback) return null;
    ResourceCacheOptions options = new ResourceCacheOptions();
    options.ManualDecode = config.Brotli || config.Delta;
    options.Delta = config.Delta;
    if (config.ResourcePaths) {
        options.ExtraExtensions.AddRange(config.ExtraExtensions);
        options.ExtraApiPrefixes.AddRange(config.ExtraApiPrefixes);
    }
    if (!options.ManualDecode && options.ExtraExtensions.Count == 0 &&
        options.ExtraApiPrefixes.Count == 0) return null;
    return options;
}
}
}
