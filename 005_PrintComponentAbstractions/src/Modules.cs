using PrintComponent.Abstractions.Services;

namespace PrintComponent.Abstractions;

/// <summary>A module the host starts at launch, built in or installed by the update client.</summary>
public interface IAppModule
{
    string ModuleId { get; }
    string DisplayName { get; }
    Version Version { get; }
    Task StartAsync(IModuleContext context, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

/// <summary>What the host hands a module when it starts it.</summary>
public interface IModuleContext
{
    string AppDataDirectory { get; }
    string ModulesDirectory { get; }
    string MachineId { get; }
    IServiceProvider Services { get; }
    IModuleServiceRegistry ServiceRegistry { get; }
    void Log(string message);
}
