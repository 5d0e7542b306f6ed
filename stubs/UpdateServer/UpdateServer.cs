// Stands in for the update center that ModularUpdateClient talks to: it serves a folder of module
// zips named {moduleId}-{version}.zip, builds the manifest from them, takes heartbeats and lists the
// fleet.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PrintComponent.Abstractions;

namespace UpdateServer;

public sealed class UpdateCenter : IAsyncDisposable
{
    // Three missed heartbeats at the client's default 30 s interval mark a machine offline.
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(90);

    private readonly WebApplication _app;
    private readonly string _packagesDir;
    private readonly ConcurrentDictionary<string, (MachineHeartbeat Beat, DateTime SeenUtc)> _machines = new();

    private UpdateCenter(string packagesDir, int port, string? fleetToken)
    {
        _packagesDir = Directory.CreateDirectory(packagesDir).FullName;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        _app.MapGet("health", () => Results.Ok());
        _app.MapGet("api/updates/manifest", () => Results.Json(BuildManifest()));
        _app.MapGet("packages/{file}", (string file) =>
        {
            var path = Path.Combine(_packagesDir, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
        });
        _app.MapPost("api/machines/heartbeat", (MachineHeartbeat beat) =>
        {
            _machines[beat.MachineId] = (beat, DateTime.UtcNow);
            return Results.Ok();
        });
        _app.MapGet("api/machines", (HttpRequest request) =>
        {
            if (!string.IsNullOrEmpty(fleetToken) && request.Headers["X-Fleet-Token"] != fleetToken)
                return Results.Unauthorized();
            var latest = BuildManifest().Modules;
            return Results.Json(_machines.Values.Select(m => new MachineStatus
            {
                MachineId = m.Beat.MachineId,
                MachineName = m.Beat.MachineName,
                HostVersion = m.Beat.HostVersion,
                IpAddress = m.Beat.IpAddress,
                LastSeenUtc = m.SeenUtc,
                Online = DateTime.UtcNow - m.SeenUtc < OnlineWindow,
                // Compared as the client compares: a module the machine lacks counts as 0.0.0.
                OutdatedModules = latest.Where(p => Version.Parse(p.Version) > ReportedVersion(m.Beat, p.ModuleId))
                    .Select(p => p.ModuleId).ToList()
            }));
        });
    }

    public string Url => _app.Urls.First();

    public static async Task<UpdateCenter> StartAsync(string packagesDir, int port = 0, string? fleetToken = null)
    {
        var center = new UpdateCenter(packagesDir, port, fleetToken);
        await center._app.StartAsync();
        return center;
    }

    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        await using var center = await StartAsync(Arg("--packages", "packages"), int.Parse(Arg("--port", "5080")),
            Arg("--fleet-token", ""));
        Console.WriteLine($"更新中心已启动: {center.Url}  更新包目录: {center._packagesDir}");
        await center._app.WaitForShutdownAsync();
    }

    // Read from the folder on every request, so packages dropped in or replaced show up at once.
    // Only the highest version of each module is offered.
    private UpdateManifest BuildManifest() => new()
    {
        Modules = Directory.GetFiles(_packagesDir, "*.zip")
            .Select(path => (path, name: Regex.Match(Path.GetFileName(path), @"^(.+)-(\d+(?:\.\d+){1,3})\.zip$")))
            .Where(f => f.name.Success)
            .GroupBy(f => f.name.Groups[1].Value)
            .Select(g => g.MaxBy(f => Version.Parse(f.name.Groups[2].Value)))
            .Select(f =>
            {
                var bytes = File.ReadAllBytes(f.path);
                return new ModulePackageInfo
                {
                    ModuleId = f.name.Groups[1].Value,
                    DisplayName = f.name.Groups[1].Value,
                    Version = f.name.Groups[2].Value,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                    Size = bytes.Length,
                    Url = "packages/" + Uri.EscapeDataString(Path.GetFileName(f.path)),
                    FileName = Path.GetFileName(f.path)
                };
            }).ToList()
    };

    private static Version ReportedVersion(MachineHeartbeat beat, string moduleId) =>
        Version.TryParse(beat.Modules.FirstOrDefault(m => m.ModuleId == moduleId)?.Version, out var v) ? v : new Version(0, 0, 0);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
