/*
 * Holds the update settings with their defaults: server address, release channel, host version,
 * admin token, heartbeat interval and whether to check at startup.
 */
namespace PrintComponent.Update;

public sealed class UpdateOptions
{
    public string UpdateServerUrl { get; set; } = "https://update-server.example/print-update";
    public string Channel { get; set; } = "stable";
    public string HostVersion { get; set; } = "1.0.0";
    public string FleetAdminToken { get; set; } = "";
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);
    public bool AutoCheckOnStartup { get; set; } = true;
}
