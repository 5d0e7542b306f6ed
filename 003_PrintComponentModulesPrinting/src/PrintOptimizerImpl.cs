using PrintComponent.Abstractions.Services;

namespace PrintComponent.Modules.Printing;

/// <summary>
/// The component's print queue: one serial lane per printer (names compared ignoring case), lanes
/// run in parallel. Tasks stay in memory after they finish, because ERP reads their status up to
/// 10 minutes later.
/// </summary>
internal sealed class PrintOptimizerImpl : IPrintOptimizer
{
    private const int MaxKept = 500;

    private static readonly Dictionary<string, string> StatusTexts = new()
    {
        ["queued"] = "排队中",
        ["printing"] = "打印中",
        ["retrying"] = "等待重试",
        ["spooled"] = "已送入打印队列",
        ["succeeded"] = "打印完成",
        ["failed"] = "打印失败",
        ["cancelled"] = "已取消",
    };

    private readonly IPrinterService _printers;
    private readonly object _lock = new();
    // Oldest first; snapshots are handed out newest first.
    private readonly List<Entry> _entries = new();
    private readonly Dictionary<string, Lane> _lanes = new(StringComparer.OrdinalIgnoreCase);

    // Tasks live in memory only; the data folder is not written.
    public PrintOptimizerImpl(IPrinterService printers, string appDataDirectory) => _printers = printers;

    public event Action? TasksChanged;
    public int MaxRetry { get; set; } = 2;
    public bool ValidatePaperSize { get; set; } = true;

    public IReadOnlyList<PrintTaskDto> Tasks => GetRecentTasks(int.MaxValue);

    public IReadOnlyList<PrintTaskDto> GetRecentTasks(int count)
    {
        lock (_lock)
            return _entries.AsEnumerable().Reverse().Take(Math.Max(0, count)).Select(e => e.Task).ToList();
    }

    public PrintTaskDto? GetTask(string jobId)
    {
        lock (_lock)
            return Find(jobId)?.Task;
    }

    public IReadOnlyList<PrintTaskEventDto> GetTaskEvents(string jobId)
    {
        lock (_lock)
            return Find(jobId)?.Events.ToList() ?? new List<PrintTaskEventDto>();
    }

    public IReadOnlyList<PrinterQueueSnapshotDto> GetQueueSnapshot()
    {
        lock (_lock)
            return _lanes.Select(l => new PrinterQueueSnapshotDto
            {
                PrinterName = l.Key,
                Active = l.Value.Active == null ? 0 : 1,
                Queued = l.Value.Waiting.Count
            }).ToList();
    }

    public PrintTaskDto EnqueuePrint(PrintTaskRequestDto request)
    {
        Entry entry;
        lock (_lock)
        {
            // A key seen before gets its first task back, whatever state that task is in.
            if (!string.IsNullOrWhiteSpace(request.IdempotencyKey)
                && _entries.FirstOrDefault(e => e.Request?.IdempotencyKey == request.IdempotencyKey) is { } existing)
                return existing.Task;
            entry = Add(request.TaskType, request.TaskName, request.PrinterName, request.Copies, request);
            entry.Task.Channel = request.Channel;
            entry.Task.TemplateId = request.TemplateId;
            if (!_lanes.TryGetValue(request.PrinterName, out var lane))
                _lanes[request.PrinterName] = lane = new Lane();
            lane.Waiting.Add(entry);
            if (!lane.Running)
            {
                lane.Running = true;
                Task.Run(() => Pump(lane));
            }
        }
        TasksChanged?.Invoke();
        return entry.Task;
    }

    public PrintTaskDto Enqueue(string taskType, int documentCount, string printerName, string taskName)
    {
        Entry entry;
        lock (_lock)
        {
            // A record only: whatever it stands for has already happened, so nothing is printed.
            entry = Add(taskType, taskName, printerName, documentCount, null);
            Apply(entry, "succeeded", "仅记录，不打印");
            entry.Task.StatusText = "已记录";
        }
        TasksChanged?.Invoke();
        return entry.Task;
    }

    public bool TryCancel(string jobId, out string message)
    {
        bool ok;
        lock (_lock)
        {
            var e = Find(jobId);
            if (e == null)
            {
                message = "未找到任务";
                return false;
            }
            var lane = _lanes.GetValueOrDefault(e.Task.PrinterName);
            ok = lane != null && lane.Waiting.Remove(e);
            if (!ok && e.Task.StatusCode is "spooled" or "succeeded" && e.Task.SpoolerJobId is int id)
                ok = _printers.TryCancelSpoolerJob(e.Task.PrinterName, id);
            message = ok ? "已取消" : $"任务{e.Task.StatusText}，无法取消";
            if (ok)
                Apply(e, "cancelled", message);
        }
        if (ok)
            TasksChanged?.Invoke();
        return ok;
    }

    public PrintTaskDto? Reprint(string jobId, out string message)
    {
        PrintTaskRequestDto? request;
        lock (_lock)
            request = Find(jobId)?.Request;
        if (request == null)
        {
            message = GetTask(jobId) == null ? "未找到任务" : "该任务没有可重打的内容";
            return null;
        }
        message = "已重新入队";
        // The copy drops the key, or the idempotency check would hand back the source task.
        return EnqueuePrint(new PrintTaskRequestDto
        {
            TaskType = request.TaskType,
            TaskName = request.TaskName,
            PrinterName = request.PrinterName,
            DocumentName = request.DocumentName,
            Content = request.Content,
            RasterPng = request.RasterPng,
            RasterWidthMm = request.RasterWidthMm,
            RasterHeightMm = request.RasterHeightMm,
            Copies = request.Copies,
            Channel = request.Channel,
            TemplateId = request.TemplateId,
            SiteKey = request.SiteKey
        });
    }

    public void ClearTasks()
    {
        // Waiting and running tasks stay, so their lanes and status lookups keep working.
        lock (_lock)
            _entries.RemoveAll(IsFinished);
        TasksChanged?.Invoke();
    }

    private void Pump(Lane lane)
    {
        while (true)
        {
            Entry next;
            lock (_lock)
            {
                if (lane.Waiting.Count == 0)
                {
                    lane.Active = null;
                    lane.Running = false;
                    return;
                }
                next = lane.Waiting[0];
                lane.Waiting.RemoveAt(0);
                lane.Active = next;
            }
            // A fault outside the print call must not leave the lane stuck with Running set.
            try
            {
                Run(next);
            }
            catch (Exception ex)
            {
                Update(next, "failed", ex.Message, t => t.ErrorMessage = ex.Message);
            }
        }
    }

    private void Run(Entry e)
    {
        var r = e.Request!;
        var raster = r.RasterPng is { Length: > 0 };
        if (raster && ValidatePaperSize)
        {
            // PrintRaster picks or makes a paper of the label's size, so a driver paper that
            // differs is reported, not refused.
            var p = _printers.GetPrinter(r.PrinterName);
            if (p != null && p.PaperWidthMm > 0 && !Fits(r.RasterWidthMm, r.RasterHeightMm, p.PaperWidthMm, p.PaperHeightMm)
                && !Fits(r.RasterWidthMm, r.RasterHeightMm, p.PaperHeightMm, p.PaperWidthMm))
                Update(e, null, $"纸张尺寸不符：标签 {r.RasterWidthMm:0.#}×{r.RasterHeightMm:0.#}mm，驱动纸张 {p.PaperSizeText}");
        }
        for (var attempt = 1; ; attempt++)
        {
            Update(e, "printing", attempt == 1 ? "开始打印" : $"第 {attempt} 次尝试", t => t.Attempts = attempt);
            try
            {
                if (raster)
                    _printers.PrintRaster(r.PrinterName, r.RasterPng!, r.RasterWidthMm, r.RasterHeightMm, r.DocumentName, r.Copies);
                else
                    _printers.PrintText(r.PrinterName, r.Content, r.DocumentName, r.Copies);
            }
            catch (Exception ex)
            {
                if (attempt > MaxRetry)
                {
                    Update(e, "failed", ex.Message, t => t.ErrorMessage = ex.Message);
                    return;
                }
                Update(e, "retrying", ex.Message, t => t.ErrorMessage = ex.Message);
                // A printer marked offline is the usual cause; it is brought back before the next try.
                _printers.EnsurePrinterOnline(r.PrinterName);
                Thread.Sleep(500 * attempt);
                continue;
            }
            var jobId = _printers.FindLatestSpoolerJobId(r.PrinterName, r.DocumentName);
            var spooler = jobId is int id ? _printers.GetSpoolerJobStatus(r.PrinterName, id) : null;
            Update(e, spooler == "completed" ? "succeeded" : "spooled", $"打印机队列任务 {jobId?.ToString() ?? "未知"}：{spooler ?? "未知"}", t =>
            {
                t.SpoolerJobId = jobId;
                t.SpoolerStatus = spooler;
                t.ErrorMessage = null;
            });
            return;
        }
    }

    private static bool Fits(double w, double h, double paperW, double paperH) =>
        Math.Abs(w - paperW) <= 3 && Math.Abs(h - paperH) <= 3;

    /// <summary>Applies a change under the lock and raises TasksChanged after it; a null code only logs.</summary>
    private void Update(Entry e, string? code, string message, Action<PrintTaskDto>? change = null)
    {
        lock (_lock)
        {
            change?.Invoke(e.Task);
            Apply(e, code ?? e.Task.StatusCode, message);
        }
        TasksChanged?.Invoke();
    }

    private static void Apply(Entry e, string code, string message)
    {
        e.Task.StatusCode = code;
        e.Task.StatusText = StatusTexts[code];
        e.Task.UpdatedAt = DateTime.Now;
        e.Events.Add(new PrintTaskEventDto { Time = e.Task.UpdatedAt, StatusCode = code, Message = message, Attempt = e.Task.Attempts });
    }

    private Entry Add(string type, string name, string printer, int copies, PrintTaskRequestDto? request)
    {
        // Oldest finished tasks go first once the list is full, well after ERP's 10 minutes.
        if (_entries.Count >= MaxKept && _entries.FirstOrDefault(IsFinished) is { } old)
            _entries.Remove(old);
        var now = DateTime.Now;
        var e = new Entry(new PrintTaskDto
        {
            // Lowercase, as ids come back lowercased from request paths.
            TaskId = Guid.NewGuid().ToString("n"),
            TaskType = type,
            TaskName = name,
            PrinterName = printer,
            DocumentCount = copies,
            CreatedAt = now
        }, request);
        Apply(e, "queued", "已入队");
        _entries.Add(e);
        return e;
    }

    private Entry? Find(string jobId) =>
        _entries.FirstOrDefault(e => string.Equals(e.Task.TaskId, jobId?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static bool IsFinished(Entry e) => e.Task.StatusCode is "spooled" or "succeeded" or "failed" or "cancelled";

    private sealed class Entry(PrintTaskDto task, PrintTaskRequestDto? request)
    {
        public PrintTaskDto Task { get; } = task;
        /// <summary>Kept for Reprint; null for a record made by Enqueue.</summary>
        public PrintTaskRequestDto? Request { get; } = request;
        public List<PrintTaskEventDto> Events { get; } = new();
    }

    private sealed class Lane
    {
        public List<Entry> Waiting { get; } = new();
        public Entry? Active { get; set; }
        public bool Running { get; set; }
    }
}
