/*
 * Maps each service type to one instance; Get returns null for an unregistered type, and
 * GetRequired throws InvalidOperationException instead.
 */
using System;
using System.Collections.Generic;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Update;

public sealed class ModuleServiceRegistry : IModuleServiceRegistry {
    private readonly Dictionary<Type, object> _map = new();

    public void Register<TService>(TService instance) where TService : class {
        // Keyed by the generic argument, not the instance's runtime type, so lookups must use that
        // same type; registering again overwrites.
        _map[typeof(TService)] = instance;
    }

    public TService? Get<TService>() where TService : class {
        if (!_map.TryGetValue(typeof(TService), out var inst))
            return null;
        return (TService)inst;
    }

    public TService GetRequired<TService>() where TService : class {
        var s = Get<TService>();
        if (s is null) throw new InvalidOperationException($"未注册服务: {typeof(TService).Name}");
        return s;
    }
}
