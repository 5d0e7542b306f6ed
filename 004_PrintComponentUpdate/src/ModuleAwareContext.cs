using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Update;

/// <summary>宿主向本地模块暴露的上下文。</summary>
public sealed class ModuleAwareContext : IModuleContext
{
    private readonly Action<string>? _logger;

    public ModuleAwareContext(string appDataDirectory, string modulesDirectory, string machineId,
        ModuleServiceRegistry registry, Action<string>? logger = null)
    {
        AppDataDirectory = appDataDirectory;
        ModulesDirectory = modulesDirectory;
        MachineId = machineId;
        ServiceRegistry = registry;
        Services = new RegistryServiceProvider(registry);
        _logger = logger;
    }

    public string AppDataDirectory { get; }
    public string ModulesDirectory { get; }
    public string MachineId { get; }
    public IServiceProvider Services { get; }
    public IModuleServiceRegistry ServiceRegistry { get; }

    public void Log(string message) => _logger?.Invoke(message);

    private sealed class RegistryServiceProvider : IServiceProvider
    {
        private readonly ModuleServiceRegistry _registry;

        public RegistryServiceProvider(ModuleServiceRegistry registry) => _registry = registry;

        /// <summary>
        /// Calls the generic ModuleServiceRegistry.Get&lt;T&gt; through reflection for a runtime
        /// Type. Exceptions thrown by Get come back wrapped in TargetInvocationException.
        /// </summary>
        public object? GetService(Type serviceType) =>
            typeof(ModuleServiceRegistry).GetMethod(nameof(ModuleServiceRegistry.Get))!
                .MakeGenericMethod(serviceType)
                .Invoke(_registry, null);
    }
}
