using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;
using PrintComponent.Modules.CustomArea;
using PrintComponent.Update;

namespace PrintComponent.Tests;

public class ModuleLoadingTests
{
    // Joined as App.OnStartup joins them.
    private static (ModuleLoader Loader, ModuleServiceRegistry Services, LocalModuleRegistry Registry) Start(string appData)
    {
        var modulesDir = Path.Combine(appData, "modules");
        var identity = new MachineIdentity(appData);
        var registry = new LocalModuleRegistry(appData, modulesDir, "1.6.34", identity.MachineId);
        registry.EnsureBuiltin("host", "宿主壳", "1.6.34");
        var services = new ModuleServiceRegistry();
        var ctx = new ModuleAwareContext(appData, modulesDir, identity.MachineId, services, msg => { });
        return (new ModuleLoader(registry, ctx), services, registry);
    }

    [Fact]
    public async Task BuiltinModuleRegistersItsServiceAndIsRecordedInState()
    {
        using var dir = new TempDir();
        var (loader, services, _) = Start(dir.Path);
        await loader.LoadAndStartAsync(new[] { typeof(CustomAreaModule) });

        Assert.NotNull(services.Get<ICustomAreaModuleService>());
        var state = System.Text.Json.JsonSerializer.Deserialize<LocalModuleState>(
            File.ReadAllText(dir.Sub("modules-state.json")))!;
        var rec = Assert.Single(state.Modules, m => m.ModuleId == "customarea");
        Assert.Equal("builtin", rec.InstallPath);
        Assert.Equal("1.3.0", rec.Version);
        Assert.Contains(state.Modules, m => m.ModuleId == "host");
        await loader.StopAllAsync();
    }

    [Fact]
    public async Task InstalledModuleFolderWinsOverTheBuiltinOfTheSameId()
    {
        using var dir = new TempDir();
        var (loader, services, registry) = Start(dir.Path);
        var installDir = Path.Combine(registry.ModulesRoot, "customarea", "2.0.0");
        Directory.CreateDirectory(installDir);
        File.Copy(typeof(CustomAreaModule).Assembly.Location, Path.Combine(installDir, "PrintComponent.Modules.CustomArea.dll"));
        File.WriteAllText(Path.Combine(registry.ModulesRoot, "customarea", "current.txt"), "2.0.0");
        registry.MarkInstalled(new ModulePackageInfo { ModuleId = "customarea", DisplayName = "独立自定义区", Version = "2.0.0" }, installDir);

        await loader.LoadAndStartAsync(new[] { typeof(CustomAreaModule) });

        var module = Assert.Single(loader.Modules);
        Assert.NotSame(typeof(CustomAreaModule).Assembly, module.GetType().Assembly);
        Assert.NotNull(services.Get<ICustomAreaModuleService>());
        Assert.Equal("2.0.0", registry.State.Modules.Single(m => m.ModuleId == "customarea").Version);
        await loader.StopAllAsync();
    }

    [Fact]
    public void MachineIdentityKeepsItsIdAndReplacesAnEmptyFile()
    {
        using var dir = new TempDir();
        var first = new MachineIdentity(dir.Path).MachineId;
        Assert.Equal(first, new MachineIdentity(dir.Path).MachineId);

        File.WriteAllText(dir.Sub("machine-id.txt"), "  ");
        var renewed = new MachineIdentity(dir.Path).MachineId;
        Assert.False(string.IsNullOrWhiteSpace(renewed));
        Assert.NotEqual(first, renewed);
        Assert.Equal(renewed, File.ReadAllText(dir.Sub("machine-id.txt")).Trim());
    }
}
