namespace PrintComponent.Abstractions.Services;

/// <summary>
/// The print queue: one serial queue per printer, retries, cancel and reprint. Status codes are
/// lowercase: queued, printing, retrying, spooled, succeeded, failed, cancelled.
/// </summary>
public interface IPrintOptimizer
{
    /// <summary>Raised after any change of the task list, from the thread that changed it.</summary>
    event Action? TasksChanged;
    IReadOnlyList<PrintTaskDto> Tasks { get; }
    /// <summary>Retries after the first failed attempt; 0 means none.</summary>
    int MaxRetry { get; set; }
    bool ValidatePaperSize { get; set; }
    IReadOnlyList<PrinterQueueSnapshotDto> GetQueueSnapshot();
    IReadOnlyList<PrintTaskDto> GetRecentTasks(int count);
    PrintTaskDto? GetTask(string jobId);
    IReadOnlyList<PrintTaskEventDto> GetTaskEvents(string jobId);
    bool TryCancel(string jobId, out string message);
    PrintTaskDto? Reprint(string jobId, out string message);
    PrintTaskDto EnqueuePrint(PrintTaskRequestDto request);
    /// <summary>Records a task without printing anything.</summary>
    PrintTaskDto Enqueue(string taskType, int documentCount, string printerName, string taskName);
    void ClearTasks();
}

public sealed class PrintTaskDto
{
    public string TaskId { get; set; } = "";
    public string TaskName { get; set; } = "";
    public string TaskType { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string StatusCode { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public int DocumentCount { get; set; }
    public string Channel { get; set; } = "";
    public string TemplateId { get; set; } = "";
    public int Attempts { get; set; }
    public int? SpoolerJobId { get; set; }
    public string? SpoolerStatus { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PrintTaskRequestDto
{
    public string TaskType { get; set; } = "";
    public string TaskName { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public string DocumentName { get; set; } = "";
    /// <summary>Printed as text when there is no raster.</summary>
    public string Content { get; set; } = "";
    public byte[]? RasterPng { get; set; }
    public double RasterWidthMm { get; set; }
    public double RasterHeightMm { get; set; }
    public int Copies { get; set; } = 1;
    /// <summary>防重复打印的键: a second request with the same key gets the first task back.</summary>
    public string IdempotencyKey { get; set; } = "";
    public string Channel { get; set; } = "";
    public string TemplateId { get; set; } = "";
    public string SiteKey { get; set; } = "";
}

public sealed class PrinterQueueSnapshotDto
{
    public string PrinterName { get; set; } = "";
    public int Active { get; set; }
    public int Queued { get; set; }
}

public sealed class PrintTaskEventDto
{
    public DateTime Time { get; set; }
    public string StatusCode { get; set; } = "";
    public string Message { get; set; } = "";
    public int Attempt { get; set; }
}
