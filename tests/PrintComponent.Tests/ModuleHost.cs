using PrintComponent.Update;

namespace PrintComponent.Tests;

/// <summary>The module registry, service registry and loader, joined as App.OnStartup joins them.</summary>
public sealed class ModuleHost
{
    public MachineIdentity Identity { get; }
    public LocalModuleRegistry Registry { get; }
    public ModuleServiceRegistry Services { get; } = new();
    public ModuleLoader Loader { get; }

    public ModuleHost(string appData)
    {
        var modulesDir = Path.Combine(appData, "modules");
        Identity = new MachineIdentity(appData);
        Registry = new LocalModuleRegistry(appData, modulesDir, "1.6.34", Identity.MachineId);
        Registry.EnsureBuiltin("host", "宿主壳", "1.6.34");
        Loader = new ModuleLoader(Registry, new ModuleAwareContext(appData, modulesDir, Identity.MachineId, Services, msg => { }));
    }

    /// <summary>A host on the data folder with the given built-in modules started.</summary>
    public static async Task<ModuleHost> StartAsync(string appData, params Type[] builtins)
    {
        var host = new ModuleHost(appData);
        await host.Loader.LoadAndStartAsync(builtins);
        return host;
    }
}
