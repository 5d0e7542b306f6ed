namespace PrintComponent.Abstractions.Services;

/// <summary>Where modules publish their services and the host looks them up by type.</summary>
public interface IModuleServiceRegistry
{
    void Register<TService>(TService instance) where TService : class;
    TService? Get<TService>() where TService : class;
    TService GetRequired<TService>() where TService : class;
}
