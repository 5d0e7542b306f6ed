/*
 * Loads each installed module from its own folder into a separate collectible AssemblyLoadContext
 * and starts every module type found there, then starts the built-in module types whose ids no
 * loaded folder already supplied. Started modules and load contexts are kept in two lists, so that
 * StopAllAsync can stop the modules in reverse start order and then unload the contexts.
 * ResolveModuleDir picks the version folder to load from.
 */
using PrintComponent.Abstractions;
using System.Reflection;
using System.Runtime.Loader;

namespace PrintComponent.Update;

/// <summary>加载已安装的模块程序集并启动。</summary>
public sealed class ModuleLoader : IDisposable
{
    private readonly LocalModuleRegistry _registry;
    private readonly IModuleContext _context;
    private readonly List<IAppModule> _modules = new();
    /// <summary>
    /// A context is kept here as soon as it is created, even if loading from it then fails, so
    /// StopAllAsync unloads it as well.
    /// </summary>
    private readonly List<AssemblyLoadContext> _contexts = new();

    public ModuleLoader(LocalModuleRegistry registry, IModuleContext context)
    {
        _registry = registry;
        _context = context;
    }

    public IReadOnlyList<IAppModule> Modules => _modules;

    public async Task LoadAndStartAsync(IEnumerable<Type> builtinModuleTypes, CancellationToken ct = default)
    {
        var loadedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LocalModuleRecord rec in _registry.State.Modules)
        {
            // These records have no folder to load from; their modules come from
            // builtinModuleTypes below.
            if (rec.InstallPath == "" || rec.InstallPath == "builtin")
                continue;
            string? dir = ResolveModuleDir(rec.ModuleId);
            if (dir is null) continue;
            // A DLL matching the PrintComponent.Modules.* pattern is preferred; otherwise the
            // first DLL in the folder is used.
            string? dll = Directory.GetFiles(dir, "PrintComponent.Modules.*.dll").FirstOrDefault()
                ?? Directory.GetFiles(dir, "*.dll").FirstOrDefault();
            if (dll is null) continue;
            // A failure while loading or starting one record is logged and the loop moves on;
            // modules from that assembly that already started stay in _modules.
            try
            {
                var alc = new AssemblyLoadContext($"module-{rec.ModuleId}-{rec.Version}", isCollectible: true);
                // Private dependencies that the host does not have are loaded from the module folder.
                alc.Resolving += (ctx, name) => File.Exists(Path.Combine(dir, name.Name + ".dll"))
                    ? ctx.LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll"))
                    : null;
                _contexts.Add(alc);
                Assembly asm = alc.LoadFromAssemblyPath(dll);
                // Only concrete IAppModule types with a parameterless constructor can be created
                // by Activator.CreateInstance.
                foreach (Type t in asm.GetTypes()
                             .Where(t => typeof(IAppModule).IsAssignableFrom(t) && !t.IsAbstract
                                         && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    if (Activator.CreateInstance(t) is not IAppModule mod) continue;
                    // A module is recorded only after StartAsync completes, so one that throws
                    // here is never stopped later.
                    await mod.StartAsync(_context, ct).ConfigureAwait(false);
                    _modules.Add(mod);
                    loadedIds.Add(mod.ModuleId);
                    _context.Log($"已加载热更新模块: {mod.ModuleId} {mod.Version} <- {dll}");
                }
            }
            catch (Exception ex)
            {
                _context.Log($"加载热更新模块失败 {rec.ModuleId}: {ex.Message}");
            }
        }

        foreach (Type t in builtinModuleTypes)
        {
            if (!typeof(IAppModule).IsAssignableFrom(t) || t.IsAbstract) continue;
            if (Activator.CreateInstance(t) is not IAppModule mod) continue;
            // Folder modules take precedence over built-ins. The ids are compared
            // case-insensitively, so a loaded "Print" hides a built-in "print".
            if (loadedIds.Contains(mod.ModuleId)) continue;
            await mod.StartAsync(_context, ct).ConfigureAwait(false);
            _modules.Add(mod);
            _registry.EnsureBuiltin(mod.ModuleId, mod.DisplayName, mod.Version.ToString());
            _context.Log($"已加载内置模块: {mod.ModuleId} {mod.Version}");
        }
    }

    public async Task StopAllAsync(CancellationToken ct = default)
    {
        // Stops the modules in reverse start order, so the last module started is stopped first;
        // an exception from one module is swallowed so the remaining modules are still stopped.
        foreach (IAppModule m in ((IEnumerable<IAppModule>)_modules).Reverse())
        {
            try { await m.StopAsync(ct).ConfigureAwait(false); } catch { /* ignore */ }
        }
        _modules.Clear();
        // Contexts are unloaded only after every module has been stopped and released from
        // _modules.
        foreach (AssemblyLoadContext ctx in _contexts)
            ctx.Unload();
        _contexts.Clear();
    }

    private string? ResolveModuleDir(string moduleId)
    {
        string cur = Path.Combine(_registry.ModulesRoot, moduleId, "current.txt");
        if (File.Exists(cur))
        {
            // For example, if the file holds "1.2.0", the loader uses ModulesRoot/moduleId/1.2.0
            // when that folder exists.
            string ver = File.ReadAllText(cur).Trim();
            string dir = Path.Combine(_registry.ModulesRoot, moduleId, ver);
            if (Directory.Exists(dir)) return dir;
        }

        string baseDir = Path.Combine(_registry.ModulesRoot, moduleId);
        if (!Directory.Exists(baseDir)) return null;
        // Without a valid current.txt, this takes the subfolder with the highest version name;
        // names that are no version sort below, by full path as a string.
        return Directory.GetDirectories(baseDir)
            .OrderByDescending(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : null)
            .ThenByDescending(d => d)
            .FirstOrDefault();
    }

    public void Dispose()
    {
        // Blocks the calling thread until every module has stopped.
        StopAllAsync().GetAwaiter().GetResult();
    }
}
