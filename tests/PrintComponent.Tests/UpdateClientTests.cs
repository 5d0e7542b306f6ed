/*
 * Runs the update client against an in-process UpdateCenter that serves module zips from a
 * packages folder, with the custom area module as the built-in. One test has a newer package
 * reported, downloaded, unpacked into ModulesRoot/customarea/<version> and made current, then
 * started by the loader on the next start. Another has a package altered after the check refused
 * on its SHA256, with nothing installed. The third has a heartbeat put this machine into a fleet
 * listing that needs the fleet token.
 */
using System.IO.Compression;
using PrintComponent.Abstractions.Services;
using PrintComponent.Modules.CustomArea;
using PrintComponent.Update;
using UpdateServer;

namespace PrintComponent.Tests;

public class UpdateClientTests
{
    // Registry, loader and update client joined as App.OnStartup joins them, with the custom area
    // as the built-in module and the update center as the server.
    private static async Task<(ModularUpdateClient Client, ModuleLoader Loader, ModuleServiceRegistry Services, LocalModuleRegistry Registry)>
        StartAsync(string appData, string serverUrl, string fleetToken = "")
    {
        // Starting the built-in records customarea at 1.3.0, the version the client compares with
        // the server's packages.
        var host = await ModuleHost.StartAsync(appData, typeof(CustomAreaModule));
        var options = new UpdateOptions { UpdateServerUrl = serverUrl, HostVersion = "1.6.34", FleetAdminToken = fleetToken };
        // The client shares the host's identity and registry, so what it installs reaches the
        // state that the loader reads on the next start.
        return (new ModularUpdateClient(options, host.Identity, host.Registry, appData), host.Loader, host.Services, host.Registry);
    }

    // A module package as the update center serves it: the module assembly at the zip root.
    private static string PublishModule(string packagesDir, string version)
    {
        // Only the file name carries the version. The zipped assembly is the same file on every
        // call.
        var zip = Path.Combine(packagesDir, $"customarea-{version}.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        archive.CreateEntryFromFile(typeof(CustomAreaModule).Assembly.Location, "PrintComponent.Modules.CustomArea.dll");
        return zip;
    }

    [Fact]
    public async Task NewerModuleIsPending_ApplyInstallsIt_AndTheLoaderStartsTheInstalledCopy()
    {
        using var dir = new TempDir();
        var packages = Directory.CreateDirectory(dir.Sub("packages")).FullName;
        // 1.3.0 equals the built-in version, so the first check finds nothing to do.
        PublishModule(packages, "1.3.0");
        await using var server = await UpdateCenter.StartAsync(packages);
        var (client, loader, _, registry) = await StartAsync(dir.Sub("app"), server.Url);

        var same = await client.CheckAsync();
        Assert.False(same.HasUpdates, same.Message);
        Assert.Empty(same.PendingModules);

        // Adding 1.4.0 while the server is running makes the next check report it.
        PublishModule(packages, "1.4.0");
        var check = await client.CheckAsync();
        Assert.True(check.HasUpdates, check.Message);
        Assert.Equal("1.4.0", Assert.Single(check.PendingModules).Version);

        var applied = await client.ApplyAsync(check.PendingModules);
        Assert.True(applied.Success, string.Join("; ", applied.FailedModules));
        // Updated modules are listed as id@version.
        Assert.Equal(new[] { "customarea@1.4.0" }, applied.UpdatedModules);
        var dest = Path.Combine(registry.ModulesRoot, "customarea", "1.4.0");
        Assert.True(File.Exists(Path.Combine(dest, "PrintComponent.Modules.CustomArea.dll")));
        // current.txt holds only the version text, compared exactly.
        Assert.Equal("1.4.0", File.ReadAllText(Path.Combine(registry.ModulesRoot, "customarea", "current.txt")));
        var rec = registry.State.Modules.Single(m => m.ModuleId == "customarea");
        Assert.Equal(("1.4.0", dest), (rec.Version, rec.InstallPath));
        // With 1.4.0 installed the server's newest package is no longer pending.
        Assert.False((await client.CheckAsync()).HasUpdates);

        // The next start loads the installed copy instead of the built-in one.
        await loader.StopAllAsync();
        // Same app folder with a new host: the registry now points customarea at the installed
        // 1.4.0 folder.
        var (_, restarted, services, _) = await StartAsync(dir.Sub("app"), server.Url);
        var module = Assert.Single(restarted.Modules);
        // A different Assembly object shows the loader took the installed file and not the
        // built-in type passed in.
        Assert.NotSame(typeof(CustomAreaModule).Assembly, module.GetType().Assembly);
        Assert.NotNull(services.Get<ICustomAreaModuleService>());
        await restarted.StopAllAsync();
    }

    [Fact]
    public async Task PackageChangedAfterTheManifestFailsSha256AndInstallsNothing()
    {
        using var dir = new TempDir();
        var packages = Directory.CreateDirectory(dir.Sub("packages")).FullName;
        var zip = PublishModule(packages, "1.4.0");
        await using var server = await UpdateCenter.StartAsync(packages);
        var (client, loader, _, registry) = await StartAsync(dir.Sub("app"), server.Url);
        // The check runs before the change, so the pending entry carries the original hash.
        var check = await client.CheckAsync();

        // Same length, one byte changed: only the hash can tell.
        var bytes = File.ReadAllBytes(zip);
        // XOR with 0xFF flips every bit of the middle byte and keeps the length.
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(zip, bytes);
        var applied = await client.ApplyAsync(check.PendingModules);

        Assert.False(applied.Success);
        Assert.Contains("SHA256", Assert.Single(applied.FailedModules));
        Assert.Empty(applied.UpdatedModules);
        // Not even the customarea folder is left: neither a version folder nor current.txt.
        Assert.False(Directory.Exists(Path.Combine(registry.ModulesRoot, "customarea")));
        // The registry record stays on the built-in.
        Assert.Equal("builtin", registry.State.Modules.Single(m => m.ModuleId == "customarea").InstallPath);
        await loader.StopAllAsync();
    }

    [Fact]
    public async Task HeartbeatReachesTheServer_FleetListsThisMachineWithItsOutdatedModules()
    {
        using var dir = new TempDir();
        var packages = Directory.CreateDirectory(dir.Sub("packages")).FullName;
        PublishModule(packages, "1.4.0");
        // The server requires the token "fleet-1" for the fleet listing, and the client is given
        // the same token.
        await using var server = await UpdateCenter.StartAsync(packages, fleetToken: "fleet-1");
        var (client, loader, _, _) = await StartAsync(dir.Sub("app"), server.Url, "fleet-1");

        await client.SendHeartbeatAsync();
        var machine = Assert.Single(await client.GetFleetAsync());
        // The listing shows this machine by its environment name and host version, and marks it
        // online after the heartbeat.
        Assert.Equal((Environment.MachineName, "1.6.34", true), (machine.MachineName, machine.HostVersion, machine.Online));
        // customarea is outdated because the server offers 1.4.0 while the built-in 1.3.0 runs.
        Assert.Equal(new[] { "customarea" }, machine.OutdatedModules);

        // Without the token the listing is refused and the error reaches the caller.
        client.Options.FleetAdminToken = "";
        // The token is read from Options at call time. A refused listing surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetFleetAsync());
        await loader.StopAllAsync();
    }
}
