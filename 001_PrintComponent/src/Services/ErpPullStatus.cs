/*
 * Plain data holders for ERP pull activity: ErpPullEvent records one pull attempt, and
 * ErpPullStatus summarises the pull service as a whole. BindingDiagnostics reads EnabledCount,
 * ConsecutiveFailures and LastError from the status.
 */
namespace PrintComponent.Services;

public sealed class ErpPullEvent
{
    /// <summary>
    /// Defaults to the local time at which the event object is created.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string SourceId { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string PullUrl { get; set; } = "";
    public bool HasJob { get; set; }
    public bool SkippedDuplicate { get; set; }
    public string Message { get; set; } = "";
    public string? JobId { get; set; }
    public string? CustomerName { get; set; }
    public string? ProductName { get; set; }
    public string? Fingerprint { get; set; }
    public string RawJson { get; set; } = "";
}

public sealed class ErpPullStatus
{
    public bool ServiceRunning { get; set; }
    public bool AnyEnabled { get; set; }
    public int EnabledCount { get; set; }
    public DateTime? LastOkAt { get; set; }
    public DateTime? LastJobAt { get; set; }
    /// <summary>
    /// BindingDiagnostics treats three or more as a failure for Report.Ok and for its ERP hint.
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    public string? LastError { get; set; }
    public string? LastCustomer { get; set; }
    public string? PrimaryUrl { get; set; }
    public string Summary { get; set; } = "ERP: 未启用";
}
