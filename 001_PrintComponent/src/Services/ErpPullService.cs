/*
 * Polls configured ERP sources over HTTP, turns each JSON reply that carries a label job into
 * print data, and submits it to the local print API on the channel linked to that source.
 * LoopAsync runs on a background task and calls PullSourceAsync for each enabled source whose
 * interval has elapsed. PullOnceAsync runs the same path on demand. Jobs that come back with a job
 * id wait in a pending map until ResolvePendingJobs sees them finish, fail or time out. Printed
 * fingerprints are kept per source and saved to erp-dedup.json, so repeat jobs are skipped across
 * restarts. Counters, events and maps are shared between the loop and callers and are guarded by
 * _lock.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PrintComponent.Services;

/// <summary>后台定时拉取 <c>pull_url</c> 并入打印队列。</summary>
public sealed class ErpPullService : IDisposable
{
    /// <summary>
    /// Supplies config snapshots, channel and template lookups, and channel updates.
    /// </summary>
    private readonly ApiConfigStore _store;
    /// <summary>
    /// Used both to submit print data and to poll job status for pending jobs.
    /// </summary>
    private readonly LocalPrintApiServer _api;
    /// <summary>
    /// One client is shared by all pulls, with an 8 s timeout, and is disposed in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _dedupPath;
    /// <summary>
    /// Created in Start and cancelled in Stop; its token ends LoopAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly object _lock = new();
    /// <summary>
    /// Newest first, trimmed to 100 entries in AddEvent.
    /// </summary>
    private readonly LinkedList<ErpPullEvent> _events = new();
    /// <summary>
    /// UTC start time of the last scheduled pull per source id. Only LoopAsync reads and writes it,
    /// so manual pulls don't shift the schedule.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastPull = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per source, fingerprints of printed jobs, newest first and capped at 80. This is the only
    /// state written to the dedup file.
    /// </summary>
    private readonly Dictionary<string, LinkedList<string>> _printed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Submitted jobs awaiting output confirmation, keyed by PendingKey. Held in memory only, so it
    /// is empty after a restart.
    /// </summary>
    private readonly Dictionary<string, PendingPrint> _pending = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local-time stamps used by GetStatus. _lastJobAt drives the "just printed" summary.
    /// </summary>
    private DateTime? _lastOkAt;
    private DateTime? _lastJobAt;
    /// <summary>
    /// Raised by AddEvent on failure and reset to 0 by MarkOk, MarkJob or a non-failure event
    /// without a job.
    /// </summary>
    private int _consecutiveFailures;
    private string? _lastError;
    private string? _lastCustomer;

    public event Action<string>? Log;
    public event Action? Changed;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// appDataDir defaults to AppPaths.Root. Dedup history is loaded here, before any pull can run.
    /// </summary>
    public ErpPullService(ApiConfigStore store, LocalPrintApiServer api, string? appDataDir = null)
    {
        _store = store;
        _api = api;
        _dedupPath = Path.Combine(appDataDir ?? AppPaths.Root, "erp-dedup.json");
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PrintComponent-ErpPull/1.0");
        LoadDedup();
    }

    /// <summary>
    /// The limit is clamped to 1..200, but the list holds at most 100 events. For example, a limit
    /// of 500 becomes 200 and returns at most 100. The copy is taken under the lock, so callers can
    /// enumerate it freely.
    /// </summary>
    public IReadOnlyList<ErpPullEvent> RecentEvents(int limit = 50)
    {
        lock (_lock) return _events.Take(Math.Clamp(limit, 1, 200)).ToList();
    }

    public ErpPullStatus GetStatus()
    {
        // The enabled list is built from the snapshot outside the lock. A source counts only if it
        // is enabled and has a non-blank URL.
        var cfg = _store.Snapshot;
        var enabled = cfg.ErpPulls.Where(s => s.Enabled && !string.IsNullOrWhiteSpace(s.PullUrl)).ToList();
        lock (_lock)
        {
            var status = new ErpPullStatus
            {
                ServiceRunning = IsRunning,
                AnyEnabled = enabled.Count > 0,
                EnabledCount = enabled.Count,
                LastOkAt = _lastOkAt,
                LastJobAt = _lastJobAt,
                ConsecutiveFailures = _consecutiveFailures,
                LastError = _lastError,
                LastCustomer = _lastCustomer,
                PrimaryUrl = enabled.FirstOrDefault()?.PullUrl ?? cfg.ErpPulls.FirstOrDefault()?.PullUrl,
            };
            // The summary is picked in priority order: stopped, none enabled, 3 or more
            // consecutive failures, pending jobs, a job within the last 5 minutes, else polling.
            // For example, with 2 failures and 1 pending job, the summary shows the pending count.
            if (!IsRunning)
                status.Summary = "ERP: 服务停";
            else if (enabled.Count == 0)
                status.Summary = "ERP: 未启用";
            else if (_consecutiveFailures >= 3)
                status.Summary = $"ERP: 连续失败{_consecutiveFailures}";
            else if (_pending.Count > 0)
                status.Summary = $"ERP: 出纸中{_pending.Count}";
            else if (_lastJobAt is DateTime job &&
                     (DateTime.Now - job).TotalMinutes < 5)
                status.Summary = string.IsNullOrWhiteSpace(_lastCustomer)
                    ? "ERP: 刚出纸"
                    : "ERP: " + _lastCustomer;
            else
                status.Summary = "ERP: 轮询中";
            return status;
        }
    }

    /// <summary>
    /// Idempotent while running. The check, token creation and task start all happen under the
    /// lock, so two concurrent calls can't start two loops.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            IsRunning = true;
            _loop = Task.Run(() => LoopAsync(_cts.Token));
            Report("ERP 拉取服务已启动");
        }
        // Raised after the lock is released, and handler exceptions are swallowed.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Cancels the loop, waits for it, then saves dedup history so confirmed prints are on disk.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            // IsRunning drops immediately, so GetStatus reports stopped even while the loop is
            // still winding down.
            try { _cts?.Cancel(); } catch { }
            IsRunning = false;
        }

        // If the loop hasn't ended within 2 s, Stop carries on without waiting further.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        PersistDedup();
        Report("ERP 拉取服务已停止");
        try { Changed?.Invoke(); } catch { }
    }

    public void Restart()
    {
        // Stop waits for the old loop before Start creates a new token and task.
        Stop();
        Start();
    }

    /// <summary>Manual "拉一次" from the settings page. Runs enabled sources,
    /// or the specified source. Manual pulls skip dedup.</summary>
    public async Task<ErpPullEvent?> PullOnceAsync(string? sourceId = null, bool manual = true,
        CancellationToken ct = default)
    {
        // Pending jobs are settled first, so a job confirmed or failed since the last pass no
        // longer blocks or suppresses this pull.
        ResolvePendingJobs();
        var cfg = _store.Snapshot;
        // With no id, enabled sources are taken without checking PullUrl; a blank URL becomes an
        // "invalid address" event in PullSourceAsync. With an id, that source is used even when
        // disabled.
        var sources = cfg.ErpPulls
            .Where(s => sourceId == null
                ? s.Enabled
                : string.Equals(s.Id, sourceId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A manual pull with nothing enabled falls back to the first configured source.
        if (sources.Count == 0 && sourceId == null && manual && cfg.ErpPulls.Count > 0)
            sources = cfg.ErpPulls.Take(1).ToList();

        if (sources.Count == 0)
        {
            var ev = new ErpPullEvent { Message = "无可用拉取源（请先配置并启用）" };
            AddEvent(ev, countAsFailure: false);
            return ev;
        }

        // Only the last source's event is returned; the others are still available through
        // RecentEvents. A manual pull skips dedup and records an event even when there is no job.
        ErpPullEvent? last = null;
        foreach (var src in sources)
            last = await PullSourceAsync(cfg, src, skipDedup: manual, recordEmpty: manual, ct)
                .ConfigureAwait(false);
        return last;
    }

    /// <summary>
    /// Each pass settles pending jobs and takes a fresh config snapshot, so edits apply on the next
    /// pass. It then pulls the due sources and sleeps.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                ResolvePendingJobs();
                var cfg = _store.Snapshot;
                var sources = cfg.ErpPulls
                    .Where(s => s.Enabled && !string.IsNullOrWhiteSpace(s.PullUrl))
                    .ToList();
                if (sources.Count == 0)
                {
                    // With nothing enabled, config is re-checked every second.
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                    continue;
                }

                // One instant is used for the whole pass, so every source is judged against the
                // same time.
                var now = DateTime.UtcNow;
                var nextWait = 1000;
                foreach (var src in sources)
                {
                    // The interval is clamped to 1..60 s. For example, 0 becomes 1 and 300 becomes
                    // 60.
                    var interval = Math.Clamp(src.IntervalSeconds, 1, 60);
                    lock (_lock)
                    {
                        if (_lastPull.TryGetValue(src.Id, out var prev) &&
                            (now - prev).TotalSeconds < interval)
                        {
                            // Milliseconds until the source is due. For example, with a 2 s
                            // interval and a pull 1.4 s ago, rem is 600 and the next sleep shrinks
                            // to 600 ms.
                            var rem = (int)((interval - (now - prev).TotalSeconds) * 1000);
                            if (rem > 0 && rem < nextWait)
                                nextWait = rem;
                            continue;
                        }

                        // Stamped before the request, so the interval runs start-to-start, and a
                        // failing or slow pull still waits a full interval.
                        _lastPull[src.Id] = now;
                    }

                    try
                    {
                        // No dedup skip, and no event for empty replies, so idle polling doesn't
                        // flood the event list.
                        await PullSourceAsync(cfg, src, false, false, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Rethrown so the outer catch can leave the loop.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error counts as a failure for this source, and the pass
                        // continues with the next source.
                        AddEvent(
                            new ErpPullEvent
                            {
                                SourceId = src.Id,
                                SourceName = src.Name,
                                PullUrl = src.PullUrl,
                                Message = "拉取异常: " + ex.Message,
                            },
                            countAsFailure: true);
                    }

                    if (interval * 1000 < nextWait)
                        nextWait = interval * 1000;
                }

                // nextWait starts at 1000 and only decreases, so the pass sleeps between 200 ms
                // and 1 s.
                await Task.Delay(Math.Clamp(nextWait, 200, 3000), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // For an unexpected error, report it and back off 2 s. If that delay is cancelled,
                // the loop ends.
                Report("ERP 拉取循环错误: " + ex.Message);
                try
                {
                    await Task.Delay(2000, ct).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Every outcome yields an event. Failures are recorded with countAsFailure true, and successes
    /// go through MarkOk, MarkJob or pending tracking.
    /// </summary>
    private async Task<ErpPullEvent> PullSourceAsync(
        ApiConfigModel cfg,
        ErpPullSource src,
        bool skipDedup,
        bool recordEmpty,
        CancellationToken ct)
    {
        var ev = new ErpPullEvent { SourceId = src.Id, SourceName = src.Name, PullUrl = src.PullUrl };
        // Only absolute http or https URLs are fetched.
        if (!Uri.TryCreate(src.PullUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ev.Message = "拉取地址无效（需完整 http/https URL）";
            AddEvent(ev, countAsFailure: true);
            return ev;
        }

        // The URL must carry a non-blank aid query value, checked by HasAidQuery.
        if (!HasAidQuery(src.PullUrl))
        {
            ev.Message = "拉取地址缺少 aid（须为 …/PrintLabel/index?aid=账户ID）";
            AddEvent(ev, countAsFailure: true);
            return ev;
        }

        string json;
        try
        {
            using var resp = await _http.GetAsync(uri, ct).ConfigureAwait(false);
            json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The body is kept before the status check, so non-2xx replies still show what the
            // server sent.
            ev.RawJson = json;
            if (!resp.IsSuccessStatusCode)
            {
                ev.Message = $"HTTP {(int)resp.StatusCode}";
                AddEvent(ev, countAsFailure: true);
                return ev;
            }
        }
        catch (Exception ex)
        {
            // This also catches the 8 s timeout and cancellation, so both are recorded as network
            // failures instead of being thrown.
            ev.Message = "网络错误: " + ex.Message;
            AddEvent(ev, countAsFailure: true);
            return ev;
        }

        // A false result means a server-reported error or unreadable JSON. A true result with null
        // info means no pending job.
        if (!TryParseJob(json, out var info, out var parseMessage))
        {
            ev.Message = parseMessage;
            AddEvent(ev, countAsFailure: true);
            return ev;
        }

        if (info == null)
        {
            ev.Message = "无待打任务";
            // A successful empty poll clears the failure streak.
            MarkOk();
            if (recordEmpty)
                AddEvent(ev, false);
            else
            {
                // Status still changes (last OK time), so listeners are notified without adding an
                // event.
                try { Changed?.Invoke(); } catch { }
            }
            return ev;
        }

        ev.HasJob = true;
        ev.CustomerName = info.CustomerName;
        ev.ProductName = info.ProductName;
        // A positive ts gives "ts:" plus the value, so ts 42 gives "ts:42". Otherwise the name,
        // phone, address and product are joined with "|" under "h:".
        var fp = Fingerprint(info);
        ev.Fingerprint = fp;

        if (!skipDedup)
        {
            // Pending is checked too, so a job still awaiting confirmation isn't submitted a
            // second time.
            if (WasPrinted(src.Id, fp) || IsPending(src.Id, fp))
            {
                ev.SkippedDuplicate = true;
                ev.Message = IsPending(src.Id, fp) ? "出纸中（同单暂不重复入队）" : "已打印过（按 ts/内容去重），跳过";
                MarkOk();
                AddEvent(ev, false);
                return ev;
            }
        }

        // resolve channel by ChannelKey (channel id or API path)
        var channel = cfg.Channels.FirstOrDefault(c =>
            c.Enabled &&
            (string.Equals(c.ApiPath, src.ChannelKey, StringComparison.OrdinalIgnoreCase)
             || string.Equals(c.Id, src.ChannelKey, StringComparison.OrdinalIgnoreCase)));
        // The channel must be enabled, matched by ApiPath or Id, bound, and have a printer name.
        // Otherwise the job is reported as a failure and not marked printed, so it is retried on
        // the next poll.
        if (channel == null || string.IsNullOrWhiteSpace(channel.PrinterName) || !channel.Bound)
        {
            ev.Message = "有任务但通道未绑定打印机（ChannelKey=" + src.ChannelKey + "）";
            AddEvent(ev, countAsFailure: true);
            return ev;
        }

        // Re-read from the store by ApiPath to get its current state, falling back to the snapshot
        // copy.
        channel = _store.FindChannel(channel.ApiPath) ?? channel;
        var templateId = ResolveErpTemplateId(cfg, channel.TemplateId);
        // If the template was corrected, the channel is saved back with it, so later pulls use the
        // resolved id directly. For example, missing "x" plus an existing "erp-label" stores
        // "erp-label".
        if (!string.Equals(channel.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))
        {
            channel = new ApiPrinterChannel
            {
                Id = channel.Id,
                ApiPath = channel.ApiPath,
                PrinterName = channel.PrinterName,
                TemplateId = templateId,
                Enabled = channel.Enabled,
                Bound = channel.Bound,
                Note = channel.Note,
            };
            _store.UpsertChannel(channel);
        }

        var tpl = _store.GetTemplate(templateId);
        // Used only in messages. If the template isn't found, the bare id is shown.
        var tplLabel = tpl != null ? $"{tpl.Name}({tpl.Id}) rev{tpl.Revision}" : templateId;
        var data = BuildPrintData(info);
        var reason = string.IsNullOrWhiteSpace(info.CustomerName)
            ? "ERP打印标签"
            : "ERP-" + info.CustomerName;
        // Returns success, an error message, and an optional job id used for confirmation
        // tracking.
        var (ok, message, jobId) = _api.TryPrintData(
            channel, data, reason,
            action: "erp-pull");
        ev.JobId = jobId;
        if (ok)
        {
            // With a job id, the job is tracked as pending and only marked printed after
            // ResolvePendingJobs sees it spooled or succeeded. Without one, it is marked printed
            // at once.
            if (!string.IsNullOrWhiteSpace(jobId))
            {
                TrackPending(src.Id, fp, jobId!, info.CustomerName);
                ev.Message = "已入队，待确认出纸 → " + channel.PrinterName + " · 模版 " + tplLabel;
            }
            else
            {
                RememberPrinted(src.Id, fp);
                MarkJob(info.CustomerName);
                ev.Message = "已入队打印 → " + channel.PrinterName + " · 模版 " + tplLabel;
            }

            // A pending submit doesn't reset the failure streak here; MarkJob does that once
            // output is confirmed.
            AddEvent(ev, false);
        }
        else
        {
            ev.Message = "打印失败(模版 " + tplLabel + "): " + message;
            AddEvent(ev, true);
        }

        Report($"ERP拉取 {(ok ? "OK" : "FAIL")} {src.Name} customer={info.CustomerName} job={jobId}");
        return ev;
    }
    // ---- Output confirmation ----------------------------------
    private bool IsPending(string sourceId, string fingerprint)
    {
        // Keys combine source and fingerprint, so the same order from two sources is tracked
        // separately.
        lock (_lock) return _pending.ContainsKey(PendingKey(sourceId, fingerprint));
    }

    private void TrackPending(string sourceId, string fingerprint, string jobId, string? customer)
    {
        // A resubmission of the same key replaces the entry and restarts its 10 minute clock.
        lock (_lock)
            _pending[PendingKey(sourceId, fingerprint)] = new PendingPrint
            {
                SourceId = sourceId,
                Fingerprint = fingerprint,
                JobId = jobId,
                CustomerName = customer,
                StartedAt = DateTime.UtcNow,
            };
    }

    /// <summary>
    /// For example, source "s1" with fingerprint "ts:42" gives "s1|ts:42".
    /// </summary>
    private static string PendingKey(string sourceId, string fingerprint) => sourceId + "|" + fingerprint;

    /// <summary>Resolve pending ERP jobs: only mark printed once the job is spooled or succeeded.</summary>
    private void ResolvePendingJobs()
    {
        // A copy is taken under the lock, and status queries run outside it, so slow lookups don't
        // block other callers.
        List<PendingPrint> snapshot;
        lock (_lock)
            snapshot = _pending.Values.ToList();
        if (snapshot.Count == 0) return;

        var changed = false;
        foreach (var p in snapshot)
        {
            // Status is trimmed and lowercased. A null status becomes "" and only the timeout
            // branch can release it.
            var st = _api.GetJobStatusCode(p.JobId)?.Trim().ToLowerInvariant() ?? "";
            if (st is "spooled" or "succeeded")
            {
                // Confirmed output: recorded as printed, so later polls skip it, and the status
                // fields record the job.
                RememberPrinted(p.SourceId, p.Fingerprint);
                MarkJob(p.CustomerName);
                lock (_lock) _pending.Remove(PendingKey(p.SourceId, p.Fingerprint));
                changed = true;
                Report($"ERP出纸确认 OK job={p.JobId} fp={p.Fingerprint}");
            }
            else if (st is "failed" or "cancelled")
            {
                // Dropped without being recorded as printed, so the next poll returning the same
                // job submits it again.
                lock (_lock) _pending.Remove(PendingKey(p.SourceId, p.Fingerprint));
                changed = true;
                Report($"ERP出纸失败可重打 job={p.JobId} status={st}");
            }
            else if ((DateTime.UtcNow - p.StartedAt).TotalMinutes > 10)
            {
                // After 10 minutes with no final status, the entry is released unrecorded, so the
                // job can be reprinted.
                lock (_lock) _pending.Remove(PendingKey(p.SourceId, p.Fingerprint));
                changed = true;
                Report($"ERP出纸超时释放 job={p.JobId}");
            }
        }

        if (changed)
        {
            // Saved once per pass with changes and Changed raised once.
            PersistDedup();
            try { Changed?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Keeps the current id if a template with it exists (case-insensitive). Otherwise it tries
    /// "erp-label-json", then "erp-label", and finally returns "default" without checking that it
    /// exists.
    /// </summary>
    internal static string ResolveErpTemplateId(ApiConfigModel cfg, string? current)
    {
        bool Has(string id) =>
            cfg.Templates.Any(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(current) && Has(current))
            return current;
        if (Has("erp-label-json")) return "erp-label-json";
        if (Has("erp-label")) return "erp-label";
        return "default";
    }

    // ---- Dedup ---------------------------------------------------------

    internal static string Fingerprint(ErpLabelInfo info) =>
        info.Ts is > 0
            ? "ts:" + info.Ts
            : // fallback content fingerprint
            "h:" + string.Join("|",
                info.CustomerName ?? "",
                info.CustomerPhone ?? "",
                info.CustomerAddress ?? "",
                info.ProductName ?? "");

    /// <summary>
    /// Linear scan of at most 80 fingerprints for the source.
    /// </summary>
    private bool WasPrinted(string sourceId, string fingerprint)
    {
        lock (_lock)
        {
            if (!_printed.TryGetValue(sourceId, out var list)) return false;
            return list.Contains(fingerprint);
        }
    }

    private void RememberPrinted(string sourceId, string fingerprint)
    {
        // The newest fingerprint goes first and duplicates are ignored. The list is then trimmed
        // from the end, so only the 80 most recent remain.
        lock (_lock)
        {
            if (!_printed.TryGetValue(sourceId, out var list))
            {
                list = new LinkedList<string>();
                _printed[sourceId] = list;
            }

            if (list.Contains(fingerprint)) return;
            list.AddFirst(fingerprint);
            while (list.Count > 80) list.RemoveLast();
        }

        // Saved on every new record, outside the lock.
        PersistDedup();
    }

    private void LoadDedup()
    {
        // A missing, unreadable or malformed file leaves history empty; errors are swallowed.
        try
        {
            if (!File.Exists(_dedupPath)) return;
            var disk = JsonSerializer.Deserialize<DedupDiskModel>(File.ReadAllText(_dedupPath));
            if (disk?.Printed == null) return;
            lock (_lock)
            {
                foreach (var kv in disk.Printed)
                {
                    var list = new LinkedList<string>();
                    // AddLast keeps the saved newest-first order, and only the first 80 per source
                    // are loaded.
                    foreach (var id in kv.Value.Take(80)) list.AddLast(id);
                    _printed[kv.Key] = list;
                }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private void PersistDedup()
    {
        try
        {
            DedupDiskModel disk;
            // The dictionary is copied under the lock, and file I/O happens after it is released.
            lock (_lock)
            {
                disk = new DedupDiskModel
                {
                    Printed = _printed.ToDictionary(
                        kv => kv.Key,
                        kv => kv.Value.Take(80).ToList(),
                        StringComparer.OrdinalIgnoreCase),
                };
            }

            var dir = Path.GetDirectoryName(_dedupPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // JSON is written fully to a side file, then copied over the real file and the side
            // file deleted. Any failure is swallowed and dedup carries on in memory.
            var tmp = _dedupPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(disk, JsonOpts));
            File.Copy(tmp, _dedupPath, overwrite: true);
            try { File.Delete(tmp); } catch { }
        }
        catch
        {
            /* ignore */
        }
    }

    // ---- Status / event helpers ----------------------------------------

    private void MarkOk()
    {
        // Used for successful replies that print nothing; pending and printed state are untouched.
        lock (_lock)
        {
            _lastOkAt = DateTime.Now;
            _consecutiveFailures = 0;
            _lastError = null;
        }
    }

    private void MarkJob(string? customer)
    {
        // Same reset as MarkOk, plus the job time and customer used by GetStatus.
        lock (_lock)
        {
            _lastOkAt = DateTime.Now;
            _lastJobAt = DateTime.Now;
            _consecutiveFailures = 0;
            _lastError = null;
            _lastCustomer = customer;
        }
    }

    internal static bool TryParseJob(string json, out ErpLabelInfo? info, out string message)
    {
        // Three outcomes: false with a message for an error, true with null info for no job, and
        // true with info for a job.
        info = null;
        message = "";
        try
        {
            // Blank input parses as "{}". With no state it fails as "state≠success (null)".
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;
            string? state = root.TryGetProperty("state", out var sEl) ? sEl.GetString() : null;
            // The comparison is case-insensitive. For example, {"state":"fail","info":"no auth"}
            // gives "state=fail：no auth".
            if (!string.Equals(state, "success", StringComparison.OrdinalIgnoreCase))
            {
                var reason = "";
                if (root.TryGetProperty("info", out var errEl))
                    reason = errEl.ValueKind == JsonValueKind.String
                        ? errEl.GetString() ?? ""
                        : errEl.ToString();
                message = string.IsNullOrWhiteSpace(reason)
                    ? "state≠success (" + (state ?? "null") + ")"
                    : "state=" + (state ?? "null") + "：" + reason;
                return false;
            }

            // A missing or null info on success means there is no pending job.
            if (!root.TryGetProperty("info", out var infoEl) || infoEl.ValueKind == JsonValueKind.Null)
            {
                message = "无待打任务";
                return true;
            }

            // An array, string or number in info is rejected rather than treated as a job.
            if (infoEl.ValueKind != JsonValueKind.Object)
            {
                message = "info 格式错误";
                return false;
            }

            {
                // Ts is set only for a JSON number that fits Int64. For example, 1.5 or a quoted
                // "42" gives null, so the content fingerprint is used.
                var parsed = new ErpLabelInfo
                {
                    CustomerName = ReadString(infoEl, "customer_name"),
                    CustomerPhone = ReadString(infoEl, "customer_phone"),
                    CustomerAddress = ReadString(infoEl, "customer_address"),
                    ProductName = ReadString(infoEl, "product_name"),
                    Ts = infoEl.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number
                         && tsEl.TryGetInt64(out var ts)
                        ? ts
                        : null,
                    Extra = ReadExtraStrings(infoEl),
                };
                info = parsed;
            }
            message = "有任务";
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // A non-string state makes GetString throw InvalidOperationException, which this
            // reports as a parse failure.
            message = "JSON 解析失败: " + ex.Message;
            return false;
        }
    }

    public static List<ErpProductLine> ParseProducts(string? productName)
    {
        var list = new List<ErpProductLine>();
        // Each non-blank line is one product. Fields split on ASCII comma: the first is Caizhi,
        // the second Guige, and the rest are rejoined as Weight. For example, "A, B, 3,5kg" gives
        // "A", "B" and "3,5kg".
        if (string.IsNullOrWhiteSpace(productName)) return list;
        // CRLF and lone CR are normalized to LF before splitting.
        var raw = productName.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var segment in raw.Split('\n'))
        {
            var line = segment.Trim();
            if (line.Length == 0) continue;
            var parts = line.Split(',');
            var caizhi = parts.Length > 0 ? parts[0].Trim() : "";
            var guige = parts.Length > 1 ? parts[1].Trim() : "";
            var weight = parts.Length > 2 ? string.Join(",", parts.Skip(2)).Trim() : "";
            list.Add(new ErpProductLine { Caizhi = caizhi, Guige = guige, Weight = weight });
        }

        return list;
    }

    public static string FormatProductsText(IReadOnlyList<ErpProductLine> products)
    {
        // Gives numbered lines joined by LF with two spaces between fields. For example, one
        // product gives "1. A  B  3,5kg". An empty list gives "".
        if (products.Count == 0) return "";
        var sb = new StringBuilder();
        for (var i = 0; i < products.Count; i++)
        {
            var p = products[i];
            if (i > 0) sb.Append('\n');
            sb.Append(i + 1).Append(". ")
                .Append(p.Caizhi).Append("  ")
                .Append(p.Guige).Append("  ")
                .Append(p.Weight);
        }

        return sb.ToString();
    }

    public static bool HasAidQuery(string? url)
    {
        // Keys are unescaped and compared case-insensitively, and the first aid key decides. For
        // example, "?aid=7" gives true, while "?x=1&AID=" gives false.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
            return false;
        var q = uri.Query;
        if (string.IsNullOrEmpty(q)) return false;
        foreach (var pair in q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq >= 0 ? pair[..eq] : pair);
            if (!string.Equals(key, "aid", StringComparison.OrdinalIgnoreCase)) continue;
            var val = eq >= 0 ? Uri.UnescapeDataString(pair[(eq + 1)..]) : "";
            return !string.IsNullOrWhiteSpace(val);
        }

        return false;
    }

    internal static Dictionary<string, string?> BuildPrintData(ErpLabelInfo info)
    {
        // The same formatted text is placed under several keys, so templates using any of these
        // names get the product list.
        var products = ParseProducts(info.ProductName);
        var productsText = FormatProductsText(products);
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["customer_name"] = info.CustomerName ?? "",
            ["customer_phone"] = info.CustomerPhone ?? "",
            ["customer_address"] = info.CustomerAddress ?? "",
            ["product_name"] = productsText,
            ["product_name_raw"] = info.ProductName ?? "",
            ["products_text"] = productsText,
            ["product_count"] = products.Count.ToString(),
            ["title"] = info.CustomerName ?? "ERP标签",
            ["content"] = productsText,
            ["orderNo"] = info.CustomerPhone ?? "",
            ["barcode"] = info.CustomerPhone ?? "",
            ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        if (info.Ts is { } ts) data["ts"] = ts.ToString();
        // Only the first product's fields are exposed as single-value keys, under several aliases.
        if (products.Count > 0)
        {
            var p = products[0];
            data["caizhi"] = p.Caizhi;
            data["guige"] = p.Guige;
            data["weight"] = p.Weight;
            data["材质"] = p.Caizhi;
            data["品类"] = p.Guige;
            data["规格"] = p.Guige;
            data["克重"] = p.Weight;
            data["material"] = p.Caizhi;
            data["spec"] = p.Guige;
            data["net_weight"] = p.Weight;
            data["净重"] = p.Weight;
        }

        if (info.Extra != null)
        {
            // Extra keys are written last, so they override any built-in key with the same name,
            // such as "title". Blank keys are skipped.
            foreach (var kv in info.Extra)
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    data[kv.Key] = kv.Value ?? "";
        }

        // The dictionary is case-insensitive, so keys differing only in case share one entry
        // before expansion.
        return PrintFieldAliases.Expand(data);
    }

    /// <summary>
    /// A string gives its value, any other present kind gives its JSON text (a number 12 gives
    /// "12"), and a missing key gives "".
    /// </summary>
    private static string? ReadString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : el.TryGetProperty(name, out var nv) ? nv.ToString() : "";

    /// <summary>约定之外的 info 键，写入打印数据供模版直填。</summary>
    private static readonly HashSet<string> KnownErpKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "customer_name", "customer_phone", "customer_address", "product_name", "ts",
    };

    private static Dictionary<string, string?> ReadExtraStrings(JsonElement infoEl)
    {
        var extra = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Every info key not listed in KnownErpKeys is kept. Objects and arrays are stored as
        // their raw JSON text.
        foreach (var p in infoEl.EnumerateObject())
        {
            if (KnownErpKeys.Contains(p.Name)) continue;
            extra[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? "",
                JsonValueKind.Number => p.Value.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => p.Value.ToString(),
            };
        }

        return extra;
    }

    private void AddEvent(ErpPullEvent ev, bool countAsFailure)
    {
        lock (_lock)
        {
            // Newest first, trimmed to 100.
            _events.AddFirst(ev);
            while (_events.Count > 100) _events.RemoveLast();
            // Failures extend the streak and keep the message. A submitted job with a fresh print
            // doesn't touch the counters here.
            if (countAsFailure)
            {
                _consecutiveFailures++;
                _lastError = ev.Message;
            }
            else if (!ev.HasJob || ev.SkippedDuplicate)
            {
                _lastOkAt = DateTime.Now;
                _consecutiveFailures = 0;
                _lastError = null;
            }
        }

        // Raised outside the lock, and handler exceptions are swallowed.
        try { Changed?.Invoke(); } catch { }
    }

    private void Report(string msg)
    {
        try
        {
            // Handler exceptions are swallowed, so logging can't break the loop or callers.
            Log?.Invoke(msg);
        }
        catch
        {
            /* ignore */
        }
    }

    public void Dispose()
    {
        // Stop saves dedup history before the HTTP client is released.
        Stop();
        _http.Dispose();
    }

    /// <summary>
    /// Indented output for the dedup file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private sealed class PendingPrint
    {
        public string SourceId { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public string JobId { get; set; } = "";
        public string? CustomerName { get; set; }
        /// <summary>
        /// UTC start used by the 10 minute release in ResolvePendingJobs.
        /// </summary>
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    }

    private sealed class DedupDiskModel
    {
        /// <summary>
        /// File shape: source id mapped to a fingerprint list, newest first.
        /// </summary>
        public Dictionary<string, List<string>> Printed { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
