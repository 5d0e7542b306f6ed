/*
 * Supplies a module with the directories, machine id, service registry and service provider the
 * caller passes in. It forwards log messages to an optional callback.
 */
using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Update;

public sealed class DefaultModuleContext : IModuleContext
{
    private readonly Action<string>? _logger;

    public DefaultModuleContext(
        string appDataDirectory,
        string modulesDirectory,
        string machineId,
        IModuleServiceRegistry registry,
        IServiceProvider? services = null,
        Action<string>? logger = null)
    {
        AppDataDirectory = appDataDirectory;
        ModulesDirectory = modulesDirectory;
        MachineId = machineId;
        ServiceRegistry = registry;
        // With no provider given, a shared provider that returns null for every type is used, so
        // Services is never null.
        Services = services ?? EmptyServiceProvider.Instance;
        _logger = logger;
    }

    public string AppDataDirectory { get; }
    public string ModulesDirectory { get; }
    public string MachineId { get; }
    public IServiceProvider Services { get; }
    public IModuleServiceRegistry ServiceRegistry { get; }

    public void Log(string message)
    {
        // Without a logger, messages are dropped silently.
        _logger?.Invoke(message);
    }

    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public static readonly EmptyServiceProvider Instance = new();
        public object? GetService(Type serviceType) => null;
    }
}
