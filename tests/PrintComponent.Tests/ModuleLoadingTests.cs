using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;
using PrintComponent.Modules.CustomArea;
using PrintComponent.Update;

namespace PrintComponent.Tests;

public class ModuleLoadingTests
{
    [Fact]
    public async Task BuiltinModuleRegistersItsServiceAndIsRecordedInState()
    {
        using var dir = new TempDir();
        var host = new ModuleHost(dir.Path);
        await host.Loader.LoadAndStartAsync(new[] { typeof(CustomAreaModule) });

        Assert.NotNull(host.Services.Get<ICustomAreaModuleService>());
        var state = System.Text.Json.JsonSerializer.Deserialize<LocalModuleState>(
            File.ReadAllText(dir.Sub("modules-state.json")))!;
        var rec = Assert.Single(state.Modules, m => m.ModuleId == "customarea");
        Assert.Equal("builtin", rec.InstallPath);
        Assert.Equal("1.3.0", rec.Version);
        Assert.Contains(state.Modules, m => m.ModuleId == "host");
        await host.Loader.StopAllAsync();
    }

    [Fact]
    public async Task InstalledModuleFolderWinsOverTheBuiltinOfTheSameId()
    {
        using var dir = new TempDir();
        var host = new ModuleHost(dir.Path);
        var installDir = Path.Combine(host.Registry.ModulesRoot, "customarea", "2.0.0");
        Directory.CreateDirectory(installDir);
        File.Copy(typeof(CustomAreaModule).Assembly.Location, Path.Combine(installDir, "PrintComponent.Modules.CustomArea.dll"));
        File.WriteAllText(Path.Combine(host.Registry.ModulesRoot, "customarea", "current.txt"), "2.0.0");
        host.Registry.MarkInstalled(new ModulePackageInfo { ModuleId = "customarea", DisplayName = "独立自定义区", Version = "2.0.0" }, installDir);

        await host.Loader.LoadAndStartAsync(new[] { typeof(CustomAreaModule) });

        var module = Assert.Single(host.Loader.Modules);
        Assert.NotSame(typeof(CustomAreaModule).Assembly, module.GetType().Assembly);
        Assert.NotNull(host.Services.Get<ICustomAreaModuleService>());
        Assert.Equal("2.0.0", host.Registry.State.Modules.Single(m => m.ModuleId == "customarea").Version);
        await host.Loader.StopAllAsync();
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
