namespace PrintComponent.Abstractions;

/// <summary>One module package offered by the update server's manifest.</summary>
public sealed class ModulePackageInfo
{
    public string ModuleId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>Package size in bytes; 0 or less means unknown.</summary>
    public long Size { get; set; }
    /// <summary>Absolute, or relative to the update server when it starts with '/'.</summary>
    public string Url { get; set; } = "";
    public string? FileName { get; set; }
}

public sealed class UpdateManifest
{
    public List<ModulePackageInfo> Modules { get; set; } = new();
}

/// <summary>The content of modules-state.json.</summary>
public sealed class LocalModuleState
{
    public string HostVersion { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string MachineId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public List<LocalModuleRecord> Modules { get; set; } = new();
}

public sealed class LocalModuleRecord
{
    public string ModuleId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>"builtin" (or empty) for modules compiled into the host, else the install folder.</summary>
    public string InstallPath { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

public sealed class UpdateCheckResult
{
    public bool HasUpdates { get; set; }
    public string Message { get; set; } = "";
    public UpdateManifest? Manifest { get; set; }
    public List<ModulePackageInfo> PendingModules { get; set; } = new();
}

public sealed class UpdateApplyResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool RestartRequired { get; set; }
    public bool HostUpdateStaged { get; set; }
    public List<string> UpdatedModules { get; set; } = new();
    public List<string> FailedModules { get; set; } = new();
}

public sealed class MachineHeartbeat
{
    public string MachineId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string HostVersion { get; set; } = "";
    public string Channel { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public List<ModuleVersionReport> Modules { get; set; } = new();
}

public sealed class ModuleVersionReport
{
    public string ModuleId { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>One machine of the fleet as the update server reports it.</summary>
public sealed class MachineStatus
{
    public string MachineId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public bool Online { get; set; }
    public string HostVersion { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public List<string> OutdatedModules { get; set; } = new();
    public DateTime LastSeenUtc { get; set; }
}
