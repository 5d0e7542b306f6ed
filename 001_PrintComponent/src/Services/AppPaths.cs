/*
 * Derives the writable locations from one settable root and builds three services on it. An
 * options store reads options.json and lets update-config.json override its update settings. A
 * cache cleaner empties the cache, preview and update folders and reports what it removed. A probe
 * times a GET to a health endpoint. Paths are recomputed on every access, so later changes to the
 * root redirect all of them. Options loading and cache clearing create the standard folders first.
 */
namespace PrintComponent.Services;

/// <summary>可写目录（log / preview / cache / 模板资源）。</summary>
public static class AppPaths
{
    /// <summary>
    /// Empty by default. Path.Combine then yields relative paths such as logs, which resolve
    /// against the current directory.
    /// </summary>
    public static string Root { get; set; } = "";
    public static string Logs => Path.Combine(Root, "logs");
    public static string Preview => Path.Combine(Root, "preview");
    public static string Cache => Path.Combine(Root, "cache");
    public static string TemplateAssets => Path.Combine(Root, "templates", "assets");
    public static string OptionsFile => Path.Combine(Root, "options.json");
    public static string UpdateConfig => Path.Combine(Root, "update-config.json");

    public static void EnsureAll()
    {
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Preview);
        Directory.CreateDirectory(Cache);
        Directory.CreateDirectory(TemplateAssets);
    }
}

/// <summary>用户可见配置（options.json）。</summary>
public sealed class AppOptions
{
    public bool StartWithWindows { get; set; }
    public bool ValidatePaperSize { get; set; } = true;
    public int MaxRetry { get; set; } = 2;
    public string UpdateServerUrl { get; set; } = "https://updates.example/print-update";
    public string Channel { get; set; } = "stable";
    public bool AutoCheckOnStartup { get; set; } = true;
}

public sealed class OptionsStore
{
    public AppOptions Load()
    {
        AppPaths.EnsureAll();
        // With no options file, defaults are still overlaid with any update-config values. A parse
        // failure instead returns plain defaults without that overlay.
        if (!File.Exists(AppPaths.OptionsFile)) return MergeFromUpdateConfig(new AppOptions());
        try
        {
            var opts = System.Text.Json.JsonSerializer.Deserialize<AppOptions>(File.ReadAllText(AppPaths.OptionsFile))
                       ?? new AppOptions();
            return MergeFromUpdateConfig(opts);
        }
        catch
        {
            return new AppOptions();
        }
    }

    public void Save(AppOptions options)
    {
        AppPaths.EnsureAll();
        var json = System.Text.Json.JsonSerializer.Serialize(options,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // options.json is written first, and its errors reach the caller. The update-config copy
        // below carries a fixed version string, and its failures are ignored.
        File.WriteAllText(AppPaths.OptionsFile, json);
        try
        {
            var u = new
            {
                UpdateServerUrl = options.UpdateServerUrl,
                Channel = options.Channel,
                Version = "1.6.34",
                AutoCheckOnStartup = options.AutoCheckOnStartup
            };
            File.WriteAllText(AppPaths.UpdateConfig,
                System.Text.Json.JsonSerializer.Serialize(u,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    private static AppOptions MergeFromUpdateConfig(AppOptions opts)
    {
        // Values in update-config.json win over options.json. A JSON null keeps the current
        // string. A non-boolean AutoCheckOnStartup throws and is caught, keeping the fields
        // already merged.
        if (!File.Exists(AppPaths.UpdateConfig)) return opts;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(AppPaths.UpdateConfig));
            var root = doc.RootElement;
            if (root.TryGetProperty("UpdateServerUrl", out var url))
                opts.UpdateServerUrl = url.GetString() ?? opts.UpdateServerUrl;
            if (root.TryGetProperty("Channel", out var ch))
                opts.Channel = ch.GetString() ?? opts.Channel;
            if (root.TryGetProperty("AutoCheckOnStartup", out var au))
                opts.AutoCheckOnStartup = au.GetBoolean();
        }
        catch
        {
        }

        return opts;
    }
}

public sealed class CacheService
{
    public (int files, long bytes) ClearAll()
    {
        AppPaths.EnsureAll();
        // Running totals shared by the local Add function across all four folders.
        var total = (files: 0, bytes: 0L);
        void Add(string? dir, bool keepRoot)
        {
            if (dir == null || !Directory.Exists(dir)) return;
            // Walks every file under dir recursively. A file whose removal throws is skipped.
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var info = new FileInfo(f);
                    total.bytes += info.Length;
                    info.Delete();
                    total.files++;
                }
                catch
                {
                }
            }

            // Only when keepRoot is set are the subdirectories removed too, which leaves the
            // folder itself in place.
            if (!keepRoot) return;
            foreach (var d in Directory.EnumerateDirectories(dir))
            {
                try
                {
                    Directory.Delete(d, true);
                }
                catch
                {
                }
            }
        }

        Add(AppPaths.Cache, keepRoot: true);
        Add(AppPaths.Preview, keepRoot: true);
        Add(Path.Combine(AppPaths.Root, "update-packages"), keepRoot: true);
        Add(Path.Combine(AppPaths.Root, "update-staging"), keepRoot: true);
        return total;
    }
}

/// <summary>延迟探测（HTTP /health RTT）。</summary>
public static class LatencyProbe
{
    public static async Task<(bool ok, int ms)> ProbeAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            // Creates a new client for each probe with a 3-second timeout. A timeout, cancellation
            // or connection error lands in the catch and returns -1.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Trailing slashes are trimmed first, so a base ending in a slash still yields a
            // single slash before health.
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/health", ct).ConfigureAwait(false);
            sw.Stop();
            // A non-success status still reports the measured time, so only an exception yields
            // -1.
            return resp.IsSuccessStatusCode ? (true, (int)sw.ElapsedMilliseconds) : (false, (int)sw.ElapsedMilliseconds);
        }
        catch
        {
            return (false, -1);
        }
    }
}
