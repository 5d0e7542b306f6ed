/*
 * Checks how the module loader starts modules against the local registry. A built-in type is
 * started, registers its service and is written to modules-state.json. An installed folder
 * recorded in the registry replaces the built-in of the same id and is loaded from its own file.
 * An installed module resolves a dependency that only its folder holds. The machine id persists
 * across instances and is renewed when its file is blank. The loader tests build a ModuleHost on a
 * fresh TempDir and call StopAllAsync at the end.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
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
        // With nothing installed for customarea, the CustomAreaModule type passed here is the one
        // started.
        await host.Loader.LoadAndStartAsync(new[] { typeof(CustomAreaModule) });

        Assert.NotNull(host.Services.Get<ICustomAreaModuleService>());
        // Reading the state file back from the data folder root shows the record was written to
        // disk and not only kept in memory.
        var state = System.Text.Json.JsonSerializer.Deserialize<LocalModuleState>(
            File.ReadAllText(dir.Sub("modules-state.json")))!;
        var rec = Assert.Single(state.Modules, m => m.ModuleId == "customarea");
        // A built-in module is marked by the install path "builtin" and keeps its own version,
        // 1.3.0, not the host's 1.6.34.
        Assert.Equal("builtin", rec.InstallPath);
        Assert.Equal("1.3.0", rec.Version);
        // The host record comes from EnsureBuiltin in the ModuleHost constructor and is kept next
        // to the started module.
        Assert.Contains(state.Modules, m => m.ModuleId == "host");
        await host.Loader.StopAllAsync();
    }

    [Fact]
    public async Task InstalledModuleFolderWinsOverTheBuiltinOfTheSameId()
    {
        using var dir = new TempDir();
        var host = new ModuleHost(dir.Path);
        // Install layout is ModulesRoot/<id>/<version>, with current.txt in the id folder naming
        // the active version.
        var installDir = Path.Combine(host.Registry.ModulesRoot, "customarea", "2.0.0");
        Directory.CreateDirectory(installDir);
        // A copy of the very file the built-in type came from, so the installed module can differ
        // from the built-in only in the assembly instance that holds it.
        File.Copy(typeof(CustomAreaModule).Assembly.Location, Path.Combine(installDir, "PrintComponent.Modules.CustomArea.dll"));
        File.WriteAllText(Path.Combine(host.Registry.ModulesRoot, "customarea", "current.txt"), "2.0.0");
        host.Registry.MarkInstalled(new ModulePackageInfo { ModuleId = "customarea", DisplayName = "独立自定义区", Version = "2.0.0" }, installDir);

        await host.Loader.LoadAndStartAsync(new[] { typeof(CustomAreaModule) });

        // One module for the id: the installed copy replaces the built-in instead of running
        // beside it.
        var module = Assert.Single(host.Loader.Modules);
        // A different Assembly object shows the type was loaded from the install folder rather
        // than taken from the test's already loaded copy.
        Assert.NotSame(typeof(CustomAreaModule).Assembly, module.GetType().Assembly);
        Assert.NotNull(host.Services.Get<ICustomAreaModuleService>());
        // Starting keeps the installed version in the registry and does not reset it to the
        // built-in one.
        Assert.Equal("2.0.0", host.Registry.State.Modules.Single(m => m.ModuleId == "customarea").Version);
        await host.Loader.StopAllAsync();
    }

    [Fact]
    public async Task InstalledModuleLoadsThePrivateDependencyInItsFolder()
    {
        using var dir = new TempDir();
        var host = new ModuleHost(dir.Path);
        var installDir = Path.Combine(host.Registry.ModulesRoot, "withdep", "1.0.0");
        Directory.CreateDirectory(installDir);
        EmitModuleWithDependency(installDir);
        host.Registry.MarkInstalled(new ModulePackageInfo { ModuleId = "withdep", DisplayName = "withdep", Version = "1.0.0" }, installDir);

        // No built-in types, so the only candidate is the module found through the registry.
        await host.Loader.LoadAndStartAsync(Array.Empty<Type>());

        // The module reaches the list only after its StartAsync has called
        // ModuleDependency.Start.Done, which needs ModuleDependency.dll resolved from the install
        // folder.
        Assert.Equal("withdep", Assert.Single(host.Loader.Modules).ModuleId);
        await host.Loader.StopAllAsync();
    }

    // A module whose StartAsync calls into ModuleDependency.dll, which only its own folder holds.
    private static void EmitModuleWithDependency(string dir)
    {
        // Getter of Task.CompletedTask, which the emitted Task-returning bodies call and return.
        var completed = typeof(Task).GetProperty(nameof(Task.CompletedTask))!.GetMethod!;
        // Persisted builders write a real file to disk, which the loader then has to find and load
        // like any shipped dependency.
        var dependency = new PersistedAssemblyBuilder(new AssemblyName("ModuleDependency"), typeof(object).Assembly);
        var start = dependency.DefineDynamicModule("ModuleDependency").DefineType("ModuleDependency.Start", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var il = start.DefineMethod("Done", MethodAttributes.Public | MethodAttributes.Static, typeof(Task), Type.EmptyTypes).GetILGenerator();
        il.Emit(OpCodes.Call, completed);
        il.Emit(OpCodes.Ret);
        start.CreateType();
        var dependencyPath = Path.Combine(dir, "ModuleDependency.dll");
        dependency.Save(dependencyPath);
        // Read in a context of its own, so the test's contexts do not hold it.
        var done = new AssemblyLoadContext("dependency", isCollectible: true).LoadFromAssemblyPath(dependencyPath)
            .GetType("ModuleDependency.Start")!.GetMethod("Done")!;

        var module = new PersistedAssemblyBuilder(new AssemblyName("PrintComponent.Modules.WithDependency"), typeof(object).Assembly);
        var type = module.DefineDynamicModule("PrintComponent.Modules.WithDependency")
            .DefineType("WithDependency.Module", TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), new[] { typeof(IAppModule) });
        type.DefineDefaultConstructor(MethodAttributes.Public);
        // Implements every IAppModule method. Methods returning string give "withdep" and methods
        // returning Version give 1.0.0. The rest return a Task: StartAsync calls Done from the
        // dependency and the others return Task.CompletedTask.
        foreach (var m in typeof(IAppModule).GetMethods())
        {
            // Public, virtual, final and new-slot methods with the interface's name and signature
            // implement the interface methods implicitly. The bodies never load their parameters.
            var body = type.DefineMethod(m.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                m.ReturnType, m.GetParameters().Select(p => p.ParameterType).ToArray()).GetILGenerator();
            if (m.ReturnType == typeof(string))
                body.Emit(OpCodes.Ldstr, "withdep");
            else if (m.ReturnType == typeof(Version))
            {
                body.Emit(OpCodes.Ldstr, "1.0.0");
                // Builds new Version("1.0.0") from the string just pushed.
                body.Emit(OpCodes.Newobj, typeof(Version).GetConstructor(new[] { typeof(string) })!);
            }
            else
                body.Emit(OpCodes.Call, m.Name == nameof(IAppModule.StartAsync) ? done : completed);
            body.Emit(OpCodes.Ret);
        }
        type.CreateType();
        // Saved beside ModuleDependency.dll, so the dependency is found only in the install
        // folder.
        module.Save(Path.Combine(dir, "PrintComponent.Modules.WithDependency.dll"));
    }

    [Fact]
    public void MachineIdentityKeepsItsIdAndReplacesAnEmptyFile()
    {
        using var dir = new TempDir();
        var first = new MachineIdentity(dir.Path).MachineId;
        // A second instance reads the same id back from the file the first one wrote.
        Assert.Equal(first, new MachineIdentity(dir.Path).MachineId);

        // A whitespace-only file counts as empty.
        File.WriteAllText(dir.Sub("machine-id.txt"), "  ");
        var renewed = new MachineIdentity(dir.Path).MachineId;
        Assert.False(string.IsNullOrWhiteSpace(renewed));
        Assert.NotEqual(first, renewed);
        // The new id is written back to the file, so the next instance keeps it.
        Assert.Equal(renewed, File.ReadAllText(dir.Sub("machine-id.txt")).Trim());
    }
}
