/*
 * Keeps a JSON record of installed modules, the release channel and host identity in
 * modules-state.json under the app data directory. The constructor creates both directories and
 * loads the file. Each mutating method changes the in-memory state under one lock and rewrites the
 * whole file before releasing it. Readers get deep copies through State, so no caller can change
 * the stored records directly.
 */
using System.Text.Json;
using PrintComponent.Abstractions;

namespace PrintComponent.Update;

public sealed class LocalModuleRegistry
{
    private readonly string _statePath;
    private readonly string _modulesRoot;
    /// <summary>
    /// Read and changed only under _lock after construction; callers see it only through copies
    /// made by Clone.
    /// </summary>
    private LocalModuleState _state;
    private readonly object _lock = new();

    public LocalModuleRegistry(string appDataDirectory, string modulesDirectory, string hostVersion, string machineId)
    {
        Directory.CreateDirectory(appDataDirectory);
        Directory.CreateDirectory(modulesDirectory);
        _modulesRoot = modulesDirectory;
        _statePath = Path.Combine(appDataDirectory, "modules-state.json");
        // Loading can fail on a corrupt file; it then starts from an empty state instead of
        // throwing. A file that cannot be read throws, so its records are not overwritten.
        _state = Load(hostVersion, machineId);
    }

    public string ModulesRoot => _modulesRoot;

    public LocalModuleState State
    {
        get
        {
            lock (_lock)
                return Clone(_state);
        }
    }

    /// <summary>
    /// Adds a record with install path "builtin" when none exists for the id.
    /// </summary>
    public void EnsureBuiltin(string moduleId, string displayName, string version)
    {
        lock (_lock)
        {
            var existing = _state.Modules.FirstOrDefault(m => m.ModuleId == moduleId);
            if (existing == null)
            {
                _state.Modules.Add(new LocalModuleRecord
                {
                    ModuleId = moduleId,
                    DisplayName = displayName,
                    Version = version,
                    InstallPath = "builtin",
                    UpdatedAt = DateTime.Now
                });
                SaveUnlocked();
                return;
            }

            // An existing record is refreshed only when it is builtin and its version string
            // differs ignoring case. A record with any other install path is left untouched, so an
            // installed module keeps its record.
            if (string.Equals(existing.InstallPath, "builtin", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(existing.Version, version, StringComparison.OrdinalIgnoreCase))
            {
                existing.DisplayName = displayName;
                existing.Version = version;
                existing.UpdatedAt = DateTime.Now;
                SaveUnlocked();
            }
        }
    }

    public Version GetVersion(string moduleId)
    {
        lock (_lock)
        {
            var record = _state.Modules.FirstOrDefault(m => m.ModuleId == moduleId);
            // Unknown modules and unparsable versions both yield 0.0.0. For example, "1.2" gives
            // 1.2, while "beta" falls back to 0.0.0.
            if (record != null && Version.TryParse(record.Version, out var ver))
                return ver;
        }

        return new Version(0, 0, 0);
    }

    public void MarkInstalled(ModulePackageInfo package, string installPath)
    {
        lock (_lock)
        {
            // Removing any earlier record first keeps one record per module id; the new record
            // goes to the end of the list.
            _state.Modules.RemoveAll(m => m.ModuleId == package.ModuleId);
            _state.Modules.Add(new LocalModuleRecord
            {
                ModuleId = package.ModuleId,
                DisplayName = package.DisplayName,
                Version = package.Version,
                InstallPath = installPath,
                UpdatedAt = DateTime.Now
            });
            SaveUnlocked();
        }
    }

    public void SetChannel(string channel)
    {
        lock (_lock)
        {
            _state.Channel = channel;
            SaveUnlocked();
        }
    }

    private LocalModuleState Load(string hostVersion, string machineId)
    {
        if (File.Exists(_statePath))
        {
            try
            {
                var json = File.ReadAllText(_statePath);
                var loaded = JsonSerializer.Deserialize<LocalModuleState>(json);
                if (loaded != null)
                {
                    // Identity fields from the file are overwritten with this run's values, so the
                    // saved channel and module records carry over while host version, machine id
                    // and name stay current.
                    loaded.HostVersion = hostVersion;
                    loaded.MachineId = machineId;
                    loaded.MachineName = Environment.MachineName;
                    return loaded;
                }
            }
            catch (JsonException)
            {
            }
        }

        return new LocalModuleState
        {
            HostVersion = hostVersion,
            MachineId = machineId,
            MachineName = Environment.MachineName
        };
    }

    /// <summary>
    /// Callers must hold _lock. It serializes the whole state, indented, and replaces the file's
    /// previous contents.
    /// </summary>
    private void SaveUnlocked()
    {
        var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_statePath, json);
    }

    /// <summary>
    /// Copies every record field by field into a new list, so edits to the returned state or its
    /// list never reach _state.
    /// </summary>
    private static LocalModuleState Clone(LocalModuleState s)
    {
        return new LocalModuleState
        {
            HostVersion = s.HostVersion,
            Channel = s.Channel,
            MachineId = s.MachineId,
            MachineName = s.MachineName,
            Modules = s.Modules.Select(m => new LocalModuleRecord
            {
                ModuleId = m.ModuleId,
                DisplayName = m.DisplayName,
                Version = m.Version,
                InstallPath = m.InstallPath,
                UpdatedAt = m.UpdatedAt
            }).ToList()
        };
    }
}
