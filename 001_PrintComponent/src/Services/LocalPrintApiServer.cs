/*
 * Runs a loopback HTTP JSON API that browser pages and the desktop host use to list printers,
 * manage channels, templates and printer profiles, and queue print jobs. Start builds an
 * HttpListener from the ApiConfigStore snapshot. LoopAsync then passes each accepted request to
 * Handle on a thread-pool task, with at most eight running at once. Handle normalises the path,
 * applies the CORS origin rules and the X-Print-Token check, and routes by path and method. Print,
 * dry-run and preview requests all go through TryResolve to pick a channel, site, printer and
 * template; JSON label templates are rasterised with the printer profile's DPI, offset and
 * rotation before being handed to the optimizer's queue.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;

namespace PrintComponent.Services;

/// <summary>浏览器 HTTP API（本机监听），配置由 ApiConfigStore 持久化。</summary>
public sealed class LocalPrintApiServer : IDisposable
{
    /// <summary>
    /// Upper bound for every body read through TryReadRequestBody. Both the declared Content-Length
    /// and the bytes actually read are checked against it, and routes answer 413 PAYLOAD_TOO_LARGE
    /// when it is exceeded.
    /// </summary>
    private const int MaxRequestBodyBytes = 1024 * 1024;
    private readonly ApiConfigStore _store;
    private readonly AppPrinterStore _profiles;
    /// <summary>
    /// The printer service, optimizer and renderer are held as factories and invoked at each use,
    /// so this class keeps no instance of them itself and each request calls the factory again.
    /// </summary>
    private readonly Func<IPrinterService> _printers;
    private readonly Func<IPrintOptimizer> _optimizer;
    private readonly Func<ITemplateRenderer> _renderer;
    /// <summary>
    /// _listener and _cts are created together in Start and cleared by StopUnlocked, both under
    /// _gate; LoopAsync reads _listener again on every iteration to decide whether to keep
    /// accepting.
    /// </summary>
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Lock object for Start and Stop, so that teardown of one listener and setup of the next do
    /// not interleave between threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Caps concurrent Handle calls at eight. LoopAsync waits for a slot before starting each
    /// handler, so a ninth request is already accepted but waits until a running handler releases
    /// its slot.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(8, 8);

    public string BaseUrl { get; private set; } = "";

    public LocalPrintApiServer(
        ApiConfigStore store,
        AppPrinterStore profiles,
        Func<IPrinterService> printers,
        Func<IPrintOptimizer> optimizer,
        Func<ITemplateRenderer> renderer)
    {
        _store = store;
        _profiles = profiles;
        _printers = printers;
        _optimizer = optimizer;
        _renderer = renderer;
        // The request log is created once per server object, so its entries survive Stop, Start
        // and Restart.
        Requests = new ApiRequestLog();
    }

    /// <summary>
    /// Receives entries from RecordRequest for HTTP print, dry-run and preview calls and from
    /// TryPrintData for prints started in-process; /api/requests reads and clears it.
    /// </summary>
    public ApiRequestLog Requests { get; }
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Status and error lines are sent through Report; when nothing is subscribed they are dropped.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>
    /// Stops any running listener first, so repeated calls leave at most one listener. When the
    /// stored configuration is disabled it returns with the server stopped and IsRunning false.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            StopUnlocked();
            var cfg = _store.Snapshot;
            if (!cfg.Enabled)
                return;

            // Both loopback host names are registered because a browser may address either, and
            // IsOriginAllowed accepts both forms for the designer page served here.
            var url = $"http://127.0.0.1:{cfg.Port}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(url);
            _listener.Prefixes.Add($"http://localhost:{cfg.Port}/");
            // HttpListener.Start throws when the prefix cannot be registered, for example when the
            // port is in use; the exception reaches the caller before IsRunning is set.
            _listener.Start();
            BaseUrl = url;
            IsRunning = true;
            _cts = new CancellationTokenSource();
            // The loop task is not awaited; it keeps running until the token is cancelled or the
            // listener stops listening.
            _ = LoopAsync(_cts.Token);
            Report($"API 已启动: {url}");
        }
    }

    /// <summary>
    /// Re-reads the configuration by stopping and then starting. The two steps take the lock
    /// separately, so another Start or Stop can run in between.
    /// </summary>
    public void Restart()
    {
        Stop();
        Start();
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopUnlocked();
        }
    }

    /// <summary>
    /// Caller must hold _gate. Each teardown step sits in its own try so a failure in cancelling or
    /// stopping does not prevent closing and resetting state. Cancelling the token makes the
    /// pending WaitAsync calls in LoopAsync throw, which ends the loop.
    /// </summary>
    private void StopUnlocked()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
        IsRunning = false;
        BaseUrl = "";
    }

    /// <summary>
    /// Accepts contexts one by one, takes a concurrency slot for each, and runs Handle on the
    /// thread pool. Any failure while waiting for a context, whether cancellation, a closed
    /// listener or another listener error, ends the loop instead of retrying it.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try
            {
                // GetContextAsync takes no token, so WaitAsync is what lets cancellation interrupt
                // a pending accept.
                ctx = await _listener.GetContextAsync().WaitAsync(ct);
            }
            catch
            {
                break;
            }

            try
            {
                // The slot is taken before the handler task starts and released in its finally, so
                // the count is restored even if Handle throws.
                await _requestGate.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The handler task is not awaited, so the loop can accept the next request while this
            // one is handled.
            _ = Task.Run(() =>
            {
                try { Handle(ctx); }
                finally { _requestGate.Release(); }
            });
        }
    }

    /// <summary>
    /// Handles one request. The order of checks matters: CORS headers are written first so that
    /// even error responses are readable by an allowed page; a disallowed Origin is refused before
    /// authentication; OPTIONS preflights get 204 without a token. The route blocks are then tried
    /// from top to bottom, and the first one matching path and method writes the response and
    /// returns. Any exception that escapes becomes a generic 500, and its message goes to Log.
    /// </summary>
    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            // Read once, so every check and lookup in this request works against the same
            // configuration object.
            var cfg = _store.Snapshot;
            var origin = req.Headers["Origin"] ?? "";
            var corsAllowed = IsOriginAllowed(cfg, origin);
            if (corsAllowed)
                WriteCors(res, req);
            // Clients that send no Origin header pass this step and depend on the token check
            // alone. A present but unlisted Origin is answered with 403 before anything else
            // happens.
            if (!string.IsNullOrWhiteSpace(origin) && !corsAllowed)
            {
                WriteJson(res, 403, new { code = "FORBIDDEN_ORIGIN", error = "origin not allowed" });
                return;
            }
            // Preflights are answered before routing and before the token check because browsers
            // do not send custom headers such as X-Print-Token on a preflight.
            if (string.Equals(req.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                res.StatusCode = 204;
                res.Close();
                return;
            }

            // Matching is case-insensitive and ignores trailing slashes: "/API/Printers/" becomes
            // "/api/printers". Because the whole path is lowercased, ids cut from it later (device
            // names, template ids, job ids, channel keys) arrive in lowercase.
            var path = (req.Url?.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
            if (path.Length == 0)
                path = "/";
            // /api/v1/... is rewritten to /api/... so both prefixes reach the same handlers; for
            // example /api/v1/print/shop becomes /api/print/shop and /api/v1 becomes /api.
            if (path.StartsWith("/api/v1/", StringComparison.Ordinal))
                path = "/api/" + path["/api/v1/".Length..];
            else if (path == "/api/v1")
                path = "/api";

            // Health needs no token, so a caller can check that the service is up; it returns only
            // status fields and the count of enabled, bound channels.
            if (path is "/health" or "/api/health")
            {
                WriteJson(res, 200, new
                {
                    status = "ok",
                    service = "print-api",
                    version = "v1",
                    server_time = DateTime.Now,
                    channel_count = cfg.Channels.Count(c => c.Enabled && c.Bound)
                });
                return;
            }

            // The designer page is served without a token. Its later API calls carry this
            // listener's own origin, which IsOriginAllowed accepts.
            if (path is "/designer" or "/designer.html")
            {
                if (!TryServeDesignerPage(res))
                    WriteJson(res, 404, new { error = "designer.html not found beside host (www/designer.html)" });
                return;
            }

            // A fixed feature list that lets clients detect what this host supports; only the
            // listener port comes from configuration.
            if (path == "/api/capabilities" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                WriteJson(res, 200, new
                {
                    code = 0,
                    version = "v1",
                    service_version = "1.6.34",
                    features = new
                    {
                        print = true,
                        dry_run = true,
                        preview = true,
                        diagnostics = true,
                        channel_bind = true,
                        site_binding = true,
                        cors = true,
                        per_printer_queue = true,
                        raster = true,
                        template_preview = true,
                        automatic_unmark_replacement_retry = true,
                        local_calibration = true,
                        paper_direction_profile = true,
                        profile_sdk = true,
                        offset_rotation_profile = true,
                        template_lifecycle = true,
                        request_log = true
                    },
                    element_types = new[] { "text", "barcode", "qr", "rect", "line", "image", "table", "repeat" },
                    rotations = new[] { 0, 90, 180, 270 },
                    listener = new
                    {
                        port = cfg.Port
                    }
                });
                return;
            }

            if (path == "/api/diagnostics" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // Installed printers, profiles and the configuration are cross-checked below;
                // printers are fetched once and reused by every check and count.
                var printers = _printers().GetInstalledPrinters();
                var profiles = _profiles.Items;
                // channel_issues: enabled, bound channels whose printer is not installed or whose
                // template id is not in the configuration. Only this list decides the healthy
                // flag.
                var issues = cfg.Channels
                    .Where(c => c.Enabled && c.Bound && (printers.All(p => !string.Equals(p.Name, c.PrinterName, StringComparison.OrdinalIgnoreCase))
                                                         || cfg.Templates.All(t => !string.Equals(t.Id, c.TemplateId, StringComparison.OrdinalIgnoreCase))))
                    .Select(c => c.ApiPath)
                    .ToList();
                // orphan_profile_refs: enabled, bound channels with a printer name that no saved
                // profile's DeviceName matches.
                var orphans = cfg.Channels
                    .Where(c => c.Enabled && c.Bound && !string.IsNullOrWhiteSpace(c.PrinterName)
                                && profiles.All(p => !string.Equals(p.DeviceName, c.PrinterName, StringComparison.OrdinalIgnoreCase)))
                    .Select(c => new { channel = c.ApiPath, printer = c.PrinterName })
                    .ToList();
                // profile_gaps: profiles whose device no enabled, bound channel uses.
                var profileGaps = profiles
                    .Where(p => cfg.Channels.All(c => !c.Enabled || !c.Bound || !string.Equals(c.PrinterName, p.DeviceName, StringComparison.OrdinalIgnoreCase)))
                    .Select(p => new { profile = p.Name, printer = p.DeviceName })
                    .ToList();
                var queues = _optimizer().GetQueueSnapshot();
                WriteJson(res, 200, new
                {
                    code = 0,
                    service_running = IsRunning,
                    service_url = BaseUrl,
                    installed_printers = printers.Count,
                    online_printers = printers.Count(p => p.IsOnline),
                    channels_enabled = cfg.Channels.Count(c => c.Enabled),
                    channels_bound = cfg.Channels.Count(c => c.Enabled && c.Bound),
                    templates = cfg.Templates.Count,
                    profiles = profiles.Count,
                    recent_jobs = _optimizer().GetRecentTasks(20).Count,
                    channel_issues = issues,
                    orphan_profile_refs = orphans,
                    profile_gaps = profileGaps,
                    queues,
                    healthy = issues.Count == 0
                });
                return;
            }

            if (path == "/api/printers" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // Projects each installed printer into a summary with camelCase keys, unlike the
                // snake_case keys used by several other routes.
                var printers = _printers().GetInstalledPrinters()
                    .Select(p => new
                    {
                        name = p.Name,
                        driver = p.DriverName,
                        port = p.PortName,
                        isUsb = p.IsUsb,
                        isOnline = p.IsOnline,
                        connectionStatus = p.ConnectionStatus,
                        matchedModel = p.MatchedModel,
                        paperSize = p.PaperSizeText,
                        paperWidthMm = p.PaperWidthMm,
                        paperHeightMm = p.PaperHeightMm,
                        queueCount = p.QueueCount
                    });
                WriteJson(res, 200, new { code = 0, printers });
                return;
            }

            // Matches POST /api/printers/{name}/probe. The name segment is URL-unescaped after the
            // path was lowercased, so /api/printers/Label%20Printer/probe probes "label printer".
            if (path.StartsWith("/api/printers/", StringComparison.Ordinal)
                && path.EndsWith("/probe", StringComparison.Ordinal)
                && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }

                var raw = path["/api/printers/".Length..^"/probe".Length].Trim('/');
                var printerName = Uri.UnescapeDataString(raw);
                var probe = _printers().Probe(printerName);
                // The code field is the number 0 when the printer was found and a string error
                // code otherwise, which is why the 0 is cast to object.
                WriteJson(res, probe.Found ? 200 : 404, new
                {
                    code = probe.Found ? (object)0 : "PRINTER_NOT_FOUND",
                    probe
                });
                return;
            }

            if (path == "/api/queues" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // strategy and note describe the optimizer's queueing to clients: jobs for one
                // printer run one after another, different printers in parallel. The queue entries
                // themselves come from the optimizer snapshot.
                WriteJson(res, 200, new
                {
                    code = 0,
                    strategy = "per-printer-serial",
                    note = "同一打印机串行，不同打印机并行",
                    queues = _optimizer().GetQueueSnapshot()
                });
                return;
            }

            if (path == "/api/profiles" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                WriteJson(res, 200, new
                {
                    code = 0,
                    profiles = _profiles.Items.Select(ToProfileResponse)
                });
                return;
            }

            // Covers GET and PUT /api/profiles/{device} and POST /api/profiles/{device}/calibrate,
            // with one token check for all three. Other methods drop out of this block and end at
            // the not-found response at the end of Handle.
            if (path.StartsWith("/api/profiles/", StringComparison.Ordinal))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                var profileRaw = path.Substring("/api/profiles/".Length).Trim('/');
                if (profileRaw.EndsWith("/calibrate", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    // The device name is the segment before /calibrate, unescaped; for
                    // /api/profiles/zebra/calibrate it is "zebra".
                    var deviceName = Uri.UnescapeDataString(profileRaw[..^"/calibrate".Length].Trim('/'));
                    if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var calibrateBody))
                    {
                        WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                        return;
                    }
                    ProfileCalibrateApiRequest? calibrateRequest;
                    try
                    {
                        // An empty body calibrates with defaults only. A non-empty body must be
                        // JSON, with property names matched case-insensitively.
                        calibrateRequest = string.IsNullOrWhiteSpace(calibrateBody)
                            ? new ProfileCalibrateApiRequest()
                            : JsonSerializer.Deserialize<ProfileCalibrateApiRequest>(calibrateBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch
                    {
                        WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                        return;
                    }

                    // A literal JSON null deserialises to null, so a default request is used in
                    // its place.
                    var calibrateResult = ExecuteCalibrate(deviceName, calibrateRequest ?? new ProfileCalibrateApiRequest());
                    WriteJson(res, calibrateResult.HttpStatus, calibrateResult.Payload);
                    return;
                }

                // The unescaped segment, already lowercased by path normalisation, is the device
                // key for both GET and PUT.
                var deviceRaw = Uri.UnescapeDataString(profileRaw);
                if (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    var profile = _profiles.GetByDevice(deviceRaw);
                    if (profile is null)
                    {
                        WriteJson(res, 404, new { code = "PROFILE_NOT_FOUND", error = "profile not found" });
                        return;
                    }
                    WriteJson(res, 200, new { code = 0, profile = ToProfileResponse(profile) });
                    return;
                }

                if (string.Equals(req.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var bodyText))
                    {
                        WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                        return;
                    }
                    ProfileSaveApiRequest? request;
                    try
                    {
                        // Unlike calibrate, an empty body or a JSON null is rejected with
                        // INVALID_BODY instead of using defaults.
                        request = string.IsNullOrWhiteSpace(bodyText)
                            ? null
                            : JsonSerializer.Deserialize<ProfileSaveApiRequest>(bodyText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch
                    {
                        WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                        return;
                    }
                    if (request is null)
                    {
                        WriteJson(res, 400, new { code = "INVALID_BODY", error = "body required" });
                        return;
                    }
                    // An ArgumentException thrown while saving is returned as 400 INVALID_PROFILE
                    // with its message; other exceptions reach the 500 handler.
                    try
                    {
                        var saved = UpsertProfile(deviceRaw, request);
                        WriteJson(res, 200, new { code = "PROFILE_SAVED", profile = ToProfileResponse(saved) });
                    }
                    catch (ArgumentException ex)
                    {
                        WriteJson(res, 400, new { code = "INVALID_PROFILE", error = ex.Message });
                    }
                    return;
                }
            }

            if (path == "/api/channels" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // Only enabled channels are listed, each summarised with its full URL for the
                // configured port.
                WriteJson(res, 200, new
                {
                    code = 0,
                    channels = cfg.Channels.Where(c => c.Enabled).Select(c => ToChannelSummary(cfg, c))
                });
                return;
            }

            // GET /api/channels/{id}: a single segment that FindChannel matches by normalised
            // ApiPath or by Id. Deeper paths get a plain 404 instead of a channel lookup.
            if (path.StartsWith("/api/channels/", StringComparison.Ordinal) && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                var channelRaw = path.Substring("/api/channels/".Length).Trim('/');
                if (channelRaw.Contains('/', StringComparison.Ordinal))
                {
                    WriteJson(res, 404, new { error = "not found", path = path });
                    return;
                }
                var channel = FindChannel(cfg, channelRaw);
                if (channel is null)
                {
                    WriteJson(res, 404, new { code = "CHANNEL_NOT_FOUND", error = "channel not found" });
                    return;
                }
                // Template and profile are optional extras: a channel whose template or printer
                // profile cannot be found still returns 200, with null in those fields.
                var tpl = cfg.Templates.FirstOrDefault(t => string.Equals(t.Id, channel.TemplateId, StringComparison.OrdinalIgnoreCase));
                var profile = string.IsNullOrWhiteSpace(channel.PrinterName) ? null : _profiles.GetByDevice(channel.PrinterName);
                WriteJson(res, 200, new
                {
                    code = 0,
                    channel = ToChannelSummary(cfg, channel),
                    profile = profile is null ? null : ToProfileResponse(profile),
                    template = tpl is null ? null : new
                    {
                        id = tpl.Id,
                        name = tpl.Name,
                        type = tpl.Type,
                        fields = ExtractTemplateFields(tpl.Content),
                        updated_at = tpl.UpdatedAt
                    }
                });
                return;
            }

            // Partial update of a channel. Only a non-blank templateId or printerName replaces the
            // stored value. bound is taken as sent, or becomes true when omitted and the channel
            // has a printer. For example, {"printerName":"P1"} on an unbound channel sets the
            // printer and marks it bound.
            if (path.StartsWith("/api/channels/", StringComparison.Ordinal)
                && (string.Equals(req.HttpMethod, "PATCH", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(req.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                var capIndex = "/api/channels/".Length;
                var channelPart = path[capIndex..].Trim('/');
                // A PATCH or PUT to .../test is answered with 405 pointing to the POST form,
                // instead of treating "id/test" as a channel id.
                if (channelPart.EndsWith("/test", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(res, 405, new { code = "METHOD_NOT_ALLOWED", error = "use POST /api/channels/{id}/test" });
                    return;
                }
                var capId = channelPart;
                if (capId.Contains('/', StringComparison.Ordinal))
                {
                    WriteJson(res, 404, new { error = "not found", path = path });
                    return;
                }
                if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var bindBody))
                {
                    WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                    return;
                }
                ChannelBindApiRequest? bindReq;
                try
                {
                    // An empty body cannot be parsed and is reported as INVALID_JSON. A literal
                    // null yields a null request, which changes nothing except possibly the
                    // automatic bound flag.
                    bindReq = JsonSerializer.Deserialize<ChannelBindApiRequest>(bindBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch
                {
                    WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                    return;
                }
                // The lookup runs after the body has parsed. FindChannel skips disabled channels,
                // so a disabled channel is reported as not found here.
                var ch = FindChannel(cfg, capId);
                if (ch is null)
                {
                    WriteJson(res, 404, new { code = "CHANNEL_NOT_FOUND", error = "channel not found" });
                    return;
                }
                if (!string.IsNullOrWhiteSpace(bindReq?.TemplateId))
                {
                    // The new template id must exist in the current configuration (compared
                    // ignoring case), but the value stored is the trimmed id as sent.
                    if (!cfg.Templates.Any(t => string.Equals(t.Id, bindReq.TemplateId, StringComparison.OrdinalIgnoreCase)))
                    {
                        WriteJson(res, 404, new { code = "TEMPLATE_NOT_FOUND", error = "template not found" });
                        return;
                    }
                    ch.TemplateId = bindReq.TemplateId.Trim();
                }
                if (!string.IsNullOrWhiteSpace(bindReq?.PrinterName))
                    ch.PrinterName = bindReq.PrinterName.Trim();
                if (bindReq?.Bound is not null)
                    ch.Bound = bindReq.Bound.Value;
                else if (!string.IsNullOrWhiteSpace(ch.PrinterName))
                    ch.Bound = true;

                var saved = _store.UpsertChannel(ch);
                // The summary is built from a fresh Snapshot taken after the upsert, so it
                // reflects the saved channel and the current port.
                WriteJson(res, 200, new { code = "CHANNEL_UPDATED", channel = ToChannelSummary(_store.Snapshot, saved) });
                return;
            }

            // POST /api/channels/{id}/test. The body is optional: a JSON object with a string
            // templateId overrides the channel's template for this test; an empty, oversized,
            // non-JSON or otherwise shaped body falls back to the bound template.
            if (path.StartsWith("/api/channels/", StringComparison.Ordinal) && path.EndsWith("/test", StringComparison.OrdinalIgnoreCase)
                && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // Removes the prefix and the /test suffix: "/api/channels/shop/test" is 23
                // characters, minus 5 for the suffix and 14 for the prefix leaves "shop".
                var testRaw = path.Substring("/api/channels/".Length, path.Length - "/test".Length - "/api/channels/".Length).Trim('/');
                var channel = FindChannel(cfg, testRaw);
                if (channel is null)
                {
                    WriteJson(res, 404, new { code = "CHANNEL_NOT_FOUND", error = "channel not found" });
                    return;
                }
                if (string.IsNullOrWhiteSpace(channel.PrinterName))
                {
                    WriteJson(res, 400, new { code = "PRINTER_REQUIRED", error = "channel has no printer" });
                    return;
                }
                string? forceTemplateId = null;
                if (TryReadRequestBody(req, MaxRequestBodyBytes, out var testBody)
                    && !string.IsNullOrWhiteSpace(testBody))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(testBody);
                        // GetString throws for a templateId that is not a string; the catch below
                        // then keeps the channel default.
                        if (doc.RootElement.TryGetProperty("templateId", out var tidEl))
                            forceTemplateId = tidEl.GetString();
                    }
                    catch
                    {
                        // 未传或不是 JSON 则走通道默认模板
                    }
                }

                var (testOk, testMessage) = TryTestChannel(channel, forceTemplateId);
                // 202 means the test job was queued, not that it has printed; 422 carries the
                // failure message from TryTestChannel.
                WriteJson(res, testOk ? 202 : 422, new
                {
                    code = testOk ? "TEST_QUEUED" : "TEST_FAILED",
                    ok = testOk,
                    message = testMessage,
                    channel = channel.ApiPath,
                    printer = channel.PrinterName,
                    template = forceTemplateId ?? channel.TemplateId
                });
                return;
            }

            if (path == "/api/templates" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // fields lists the {{name}} placeholders found in each stored content string, so a
                // JSON template only shows placeholders that appear literally in its JSON text.
                WriteJson(res, 200, new
                {
                    code = 0,
                    templates = cfg.Templates.Select(t => new
                    {
                        id = t.Id,
                        name = t.Name,
                        type = t.Type,
                        fields = ExtractTemplateFields(t.Content),
                        updated_at = t.UpdatedAt
                    })
                });
                return;
            }

            // Validates a posted template against the given data and collections without saving or
            // rendering; 422 when the renderer reports errors. Only JsonException is caught here,
            // and other failures reach the 500 handler.
            if (path == "/api/templates/validate" && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var validateBody))
                {
                    WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                    return;
                }
                try
                {
                    var validateRequest = JsonSerializer.Deserialize<TemplateValidationApiRequest>(validateBody,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (validateRequest?.Template is null)
                    {
                        WriteJson(res, 400, new { code = "TEMPLATE_REQUIRED", error = "template is required" });
                        return;
                    }
                    var validation = _renderer().Validate(
                        validateRequest.Template,
                        validateRequest.Data,
                        validateRequest.Collections);
                    WriteJson(res, validation.IsValid ? 200 : 422, new
                    {
                        code = validation.IsValid ? "VALID" : "INVALID_TEMPLATE",
                        valid = validation.IsValid,
                        errors = validation.Errors,
                        warnings = validation.Warnings
                    });
                }
                catch (JsonException)
                {
                    WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                }
                return;
            }

            // Renders a posted template to PNG without saving it. Data and collections default to
            // the template's own sample values when the request leaves them out.
            if (path == "/api/templates/preview" && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var previewBody))
                {
                    WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                    return;
                }
                try
                {
                    var previewRequest = JsonSerializer.Deserialize<TemplatePreviewApiRequest>(previewBody,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (previewRequest?.Template is null)
                    {
                        WriteJson(res, 400, new { code = "TEMPLATE_REQUIRED", error = "template is required" });
                        return;
                    }

                    var previewData = previewRequest.Data ?? previewRequest.Template.SampleData;
                    var previewCollections = previewRequest.Collections ?? previewRequest.Template.SampleCollections;
                    // A template that fails validation is returned with its errors and warnings
                    // and is never rendered.
                    var previewValidation = _renderer().Validate(previewRequest.Template, previewData, previewCollections);
                    if (!previewValidation.IsValid)
                    {
                        WriteJson(res, 422, new
                        {
                            code = "INVALID_TEMPLATE",
                            valid = false,
                            errors = previewValidation.Errors,
                            warnings = previewValidation.Warnings
                        });
                        return;
                    }

                    // DPI defaults to 203 when missing or non-positive and is clamped to 72–1200:
                    // 0 gives 203, 50 gives 72, 2400 gives 1200.
                    var previewDpi = Math.Clamp(previewRequest.Dpi <= 0 ? 203 : previewRequest.Dpi, 72, 1200);
                    var previewOffsetX = previewRequest.OffsetXmm;
                    var previewOffsetY = previewRequest.OffsetYmm;
                    var previewRotation = previewRequest.RotationDegrees;
                    string? previewProfileDevice = null;
                    // The printer is taken from printer, then deviceName, then the printer bound
                    // to the named channel. If that printer has a saved profile, the profile's
                    // offsets and rotation replace the request values, and its DPI does too when
                    // it lies in 72–1200.
                    var previewDeviceName = FirstNonEmpty(previewRequest.Printer, previewRequest.DeviceName);
                    if (string.IsNullOrWhiteSpace(previewDeviceName) && !string.IsNullOrWhiteSpace(previewRequest.Channel))
                        previewDeviceName = FindChannel(cfg, previewRequest.Channel)?.PrinterName;
                    if (!string.IsNullOrWhiteSpace(previewDeviceName))
                    {
                        var previewProfile = _profiles.GetByDevice(previewDeviceName);
                        if (previewProfile is not null)
                        {
                            previewProfileDevice = previewProfile.DeviceName;
                            previewDpi = previewProfile.Dpi is >= 72 and <= 1200 ? previewProfile.Dpi : previewDpi;
                            previewOffsetX = previewProfile.OffsetXmm;
                            previewOffsetY = previewProfile.OffsetYmm;
                            previewRotation = AppPrinterStore.ResolveRotation(previewProfile);
                        }
                    }

                    var previewRendered = _renderer().Render(new TemplateRenderRequest
                    {
                        Template = previewRequest.Template,
                        Data = previewData,
                        Collections = previewCollections,
                        Dpi = previewDpi,
                        OffsetXmm = previewOffsetX,
                        OffsetYmm = previewOffsetY,
                        RotationDegrees = previewRotation
                    });

                    WriteJson(res, 200, new
                    {
                        code = "PREVIEW_OK",
                        mime_type = "image/png",
                        png_base64 = Convert.ToBase64String(previewRendered.PngBytes),
                        pixel_width = previewRendered.PixelWidth,
                        pixel_height = previewRendered.PixelHeight,
                        dpi = previewDpi,
                        offset_x_mm = previewOffsetX,
                        offset_y_mm = previewOffsetY,
                        rotation = previewRotation,
                        profile_device_name = previewProfileDevice,
                        width_mm = previewRendered.WidthMm,
                        height_mm = previewRendered.HeightMm,
                        warnings = previewValidation.Warnings
                    });
                }
                catch (JsonException)
                {
                    WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                }
                catch (Exception ex)
                {
                    Report($"模板直接预览失败: {ex.Message}");
                    WriteJson(res, 422, new { code = "PREVIEW_FAILED", error = "template preview failed" });
                }
                return;
            }

            // Creates or replaces a template. The id must start with a letter or digit and contain
            // at most 64 characters from letters, digits, '.', '_' and '-'. Because the path was
            // lowercased, ids saved through this route are lowercase.
            if (path.StartsWith("/api/templates/", StringComparison.Ordinal) && string.Equals(req.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                var templateId = path.Substring("/api/templates/".Length).Trim('/');
                if (!Regex.IsMatch(templateId, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
                {
                    WriteJson(res, 400, new { code = "INVALID_TEMPLATE_ID", error = "invalid template id" });
                    return;
                }
                if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var saveBody))
                {
                    WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                    return;
                }
                try
                {
                    var saveRequest = JsonSerializer.Deserialize<TemplateSaveApiRequest>(saveBody,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    var existing = _store.GetTemplate(templateId);
                    // Type order: explicit type, then "json" when a template object is posted,
                    // then the existing type, then "json". A new id posted with only content is
                    // therefore saved as json and must parse as a TemplateDefinition.
                    var templateType = FirstNonEmpty(
                        saveRequest?.Type,
                        saveRequest?.Template is null ? null : "json",
                        existing?.Type,
                        "json")!.Trim().ToLowerInvariant();
                    if (!(templateType is "json" or "text"))
                    {
                        WriteJson(res, 400, new
                        {
                            code = "UNSUPPORTED_TEMPLATE_TYPE",
                            error = "only json or text is supported"
                        });
                        return;
                    }

                    string previewContent;
                    // A posted template object takes precedence over a content string. The
                    // revision is first set to the existing one, so a resubmitted template
                    // serialises to the same text as the stored content; only when the text
                    // differs is it raised to existing+1. A new template starts at 1; for example,
                    // existing revision 3 stays 3 when unchanged and becomes 4 when changed.
                    if (string.Equals(templateType, "json", StringComparison.OrdinalIgnoreCase))
                    {
                        var definition = saveRequest?.Template;
                        if (definition is null && !string.IsNullOrWhiteSpace(saveRequest?.Content))
                        {
                            definition = JsonSerializer.Deserialize<TemplateDefinition>(saveRequest.Content,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                        if (definition is null)
                        {
                            WriteJson(res, 400, new { code = "TEMPLATE_REQUIRED", error = "template is required" });
                            return;
                        }

                        definition.Revision = existing?.Revision ?? 1;
                        var previewJson = JsonSerializer.Serialize(definition, new JsonSerializerOptions { WriteIndented = true });
                        if (existing is not null && !string.Equals(existing.Content, previewJson, StringComparison.Ordinal))
                        {
                            definition.Revision = existing.Revision + 1;
                            previewJson = JsonSerializer.Serialize(definition, new JsonSerializerOptions { WriteIndented = true });
                        }
                        // Validation uses the posted data and collections or the definition's
                        // samples; an invalid template is rejected with 422 and is not saved.
                        var previewValidation = _renderer().Validate(
                            definition,
                            saveRequest?.Data ?? definition.SampleData,
                            saveRequest?.Collections ?? definition.SampleCollections);
                        if (!previewValidation.IsValid)
                        {
                            WriteJson(res, 422, new
                            {
                                code = "INVALID_TEMPLATE",
                                errors = previewValidation.Errors,
                                warnings = previewValidation.Warnings
                            });
                            return;
                        }
                        previewContent = previewJson;
                    }
                    else
                    {
                        // Text templates are stored verbatim and must not be blank.
                        previewContent = saveRequest?.Content ?? "";
                        if (string.IsNullOrWhiteSpace(previewContent))
                        {
                            WriteJson(res, 400, new { code = "TEMPLATE_CONTENT_REQUIRED", error = "content is required" });
                            return;
                        }
                    }

                    // Revision and UpdatedAt are not set here; the response reads them back from
                    // the store after the upsert.
                    _store.UpsertTemplate(new PrintTemplateInfo
                    {
                        Id = templateId,
                        Name = FirstNonEmpty(saveRequest?.Name, existing?.Name, templateId),
                        Type = templateType,
                        Content = previewContent
                    });

                    var saved = _store.GetTemplate(templateId);
                    // 201 when the id did not exist before, 200 when an existing template was
                    // replaced.
                    WriteJson(res, existing is null ? 201 : 200, new
                    {
                        code = existing is null ? "TEMPLATE_CREATED" : "TEMPLATE_SAVED",
                        id = saved.Id,
                        name = saved.Name,
                        type = saved.Type,
                        revision = saved.Revision,
                        updated_at = saved.UpdatedAt
                    });
                }
                catch (JsonException)
                {
                    WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                }
                return;
            }

            // Restores an earlier revision named in a body such as {"revision":2}. An empty body
            // or a missing property passes 0 to the store, and the store decides whether that
            // revision exists.
            if (path.StartsWith("/api/templates/", StringComparison.Ordinal)
                && path.EndsWith("/rollback", StringComparison.Ordinal)
                && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var rollbackBody))
                {
                    WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                    return;
                }
                var templateId = path["/api/templates/".Length..^"/rollback".Length].Trim('/');
                int revision;
                try
                {
                    using var rollback = JsonDocument.Parse(string.IsNullOrWhiteSpace(rollbackBody) ? "{}" : rollbackBody);
                    // GetInt32 throws for a revision that is not an integer; the catch reports
                    // that as INVALID_JSON.
                    revision = rollback.RootElement.TryGetProperty("revision", out var revisionEl) ? revisionEl.GetInt32() : 0;
                }
                catch
                {
                    WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                    return;
                }

                if (!_store.TryRollbackTemplate(templateId, revision))
                {
                    WriteJson(res, 404, new { code = "REVISION_NOT_FOUND", error = "revision not found" });
                    return;
                }
                var rolledBack = _store.GetTemplate(templateId);
                WriteJson(res, 200, new
                {
                    code = "ROLLED_BACK",
                    id = templateId,
                    revision = rolledBack?.Revision,
                    type = rolledBack?.Type
                });
                return;
            }

            // Returns a single template with its full content and the revision list without
            // content. Paths deeper than one segment get a plain 404; the id is matched ignoring
            // case.
            if (path.StartsWith("/api/templates/", StringComparison.Ordinal)
                && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                var templateId = path["/api/templates/".Length..].Trim('/');
                if (templateId.Contains('/', StringComparison.Ordinal))
                {
                    WriteJson(res, 404, new { error = "not found", path = path });
                    return;
                }
                var templateInfo = cfg.Templates.FirstOrDefault(t => string.Equals(t.Id, templateId, StringComparison.OrdinalIgnoreCase));
                if (templateInfo is null)
                {
                    WriteJson(res, 404, new { code = "TEMPLATE_NOT_FOUND", error = "template not found" });
                    return;
                }
                WriteJson(res, 200, new
                {
                    code = 0,
                    template = new
                    {
                        id = templateInfo.Id,
                        name = templateInfo.Name,
                        type = templateInfo.Type,
                        revision = templateInfo.Revision,
                        fields = ExtractTemplateFields(templateInfo.Content),
                        content = templateInfo.Content,
                        revisions = (templateInfo.Revisions ?? new List<PrintTemplateRevision>())
                            .Select(r => new { revision = r.Revision, type = r.Type, saved_at = r.SavedAt }),
                        updated_at = templateInfo.UpdatedAt
                    }
                });
                return;
            }

            if (path == "/api/sites" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // Only enabled site bindings are listed, with their default channel, printer and
                // template.
                WriteJson(res, 200, new
                {
                    code = 0,
                    sites = cfg.Sites.Where(s => s.Enabled).Select(s => new
                    {
                        site_key = s.SiteKey,
                        name = s.SiteName,
                        origin = s.Origin,
                        channel = s.DefaultChannelId,
                        printer = s.DefaultPrinter,
                        template_id = s.DefaultTemplateId
                    })
                });
                return;
            }

            if (path == "/api/jobs" && string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // The 50 most recent tasks from the optimizer, mapped to the shared job shape.
                var jobs = _optimizer().GetRecentTasks(50)
                    .Select(ToJobResponse);
                WriteJson(res, 200, new { code = 0, jobs });
                return;
            }

            // Covers POST .../cancel, POST .../reprint and GET /api/jobs/{id}; job ids come from
            // the lowercased path. Other methods drop out of the block and end at the final
            // not-found response.
            if (path.StartsWith("/api/jobs/", StringComparison.Ordinal))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                var jobRaw = path["/api/jobs/".Length..].Trim('/');
                if (jobRaw.EndsWith("/cancel", StringComparison.Ordinal)
                    && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var jobId = jobRaw[..^"/cancel".Length].Trim('/');
                    // A refused cancel gives 409 with the optimizer's message.
                    var cancelOk = _optimizer().TryCancel(jobId, out var cancelMessage);
                    WriteJson(res, cancelOk ? 200 : 409, new
                    {
                        code = cancelOk ? "CANCELLED" : "CANCEL_FAILED",
                        message = cancelMessage,
                        job_id = jobId
                    });
                    return;
                }
                if (jobRaw.EndsWith("/reprint", StringComparison.Ordinal)
                    && string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var jobId = jobRaw[..^"/reprint".Length].Trim('/');
                    // Reprint creates a new task; the response carries the new task id and the
                    // source id, and 409 when the optimizer returns none.
                    var reprint = _optimizer().Reprint(jobId, out var reprintMessage);
                    if (reprint is null)
                    {
                        WriteJson(res, 409, new { code = "REPRINT_FAILED", message = reprintMessage, job_id = jobId });
                        return;
                    }
                    WriteJson(res, 202, new
                    {
                        code = "ACCEPTED",
                        message = reprintMessage,
                        job_id = reprint.TaskId,
                        source_job_id = jobId,
                        status = reprint.StatusText
                    });
                    return;
                }
                if (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    var task = _optimizer().GetTask(jobRaw);
                    if (task is null)
                    {
                        WriteJson(res, 404, new { code = "JOB_NOT_FOUND", error = "job not found" });
                        return;
                    }
                    WriteJson(res, 200, new
                    {
                        code = 0,
                        job = ToJobResponse(task),
                        events = _optimizer().GetTaskEvents(jobRaw)
                    });
                    return;
                }
            }

            // Covers /api/print, /api/print/{channel} and its /dry-run and /preview forms. Only
            // POST is handled; other methods fall through to the final 404.
            if (IsPrintEndpoint(path) || IsPrintDiagnosticEndpoint(path))
            {
                if (string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                if (!TryReadRequestBody(req, MaxRequestBodyBytes, out var rawBody))
                {
                    WriteJson(res, 413, new { code = "PAYLOAD_TOO_LARGE", error = "request body exceeds 1 MB" });
                    return;
                }

                PrintApiRequest? job;
                try
                {
                    // An empty body becomes an empty request, so the channel and its bound
                    // template alone decide what prints.
                    job = string.IsNullOrWhiteSpace(rawBody)
                        ? new PrintApiRequest()
                        : JsonSerializer.Deserialize<PrintApiRequest>(rawBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException)
                {
                    WriteJson(res, 400, new { code = "INVALID_JSON", error = "invalid json" });
                    return;
                }
                if (job is null)
                {
                    WriteJson(res, 400, new { code = 1, error = "invalid json" });
                    return;
                }
                // The Idempotency-Key header takes precedence over the idempotencyKey body field;
                // the key travels with the queued job to the optimizer.
                job.IdempotencyKey = FirstNonEmpty(req.Headers["Idempotency-Key"], job.IdempotencyKey);

                var (mode, parsedChannel) = ParsePrintAction(path);
                // The channel from the URL wins, then channel, then apiPath from the body. For
                // bare /api/print, ParsePrintAction returns an empty string, which FirstNonEmpty
                // skips.
                var channelKey = FirstNonEmpty(parsedChannel, job.Channel, job.ApiPath);
                var result = mode switch
                {
                    PrintActionMode.DryRun => ExecuteDryRun(cfg, job, channelKey, origin),
                    PrintActionMode.Preview => ExecutePreview(cfg, job, channelKey, origin),
                    _ => ExecutePrint(cfg, job, channelKey, origin)
                };
                // Every print-family call is logged, failures included, before the response is
                // written.
                RecordRequest(mode, channelKey, origin, req, rawBody, job, result);
                WriteJson(res, result.HttpStatus, result.Payload);
                return;
                }
            }

            if (path == "/api/requests" || path.StartsWith("/api/requests/", StringComparison.Ordinal))
            {
                if (!Authorize(req, cfg))
                {
                    WriteJson(res, 401, new { error = "unauthorized" });
                    return;
                }
                // DELETE is accepted only on the collection path; DELETE on a single entry falls
                // into the 405 below.
                if (path == "/api/requests" && string.Equals(req.HttpMethod, "DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    Requests.Clear();
                    WriteJson(res, 200, new { code = 0, message = "cleared" });
                    return;
                }
                if (!string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(res, 405, new { error = "method not allowed" });
                    return;
                }
                if (path == "/api/requests")
                {
                    // limit defaults to 100 when absent or not an integer; Recent decides how
                    // other values are bounded.
                    var limit = int.TryParse(req.QueryString["limit"], out var l) ? l : 100;
                    var entries = Requests.Recent(limit).Select(e => new
                    {
                        id = e.Id,
                        time = e.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                        action = e.Action,
                        channel = e.Channel,
                        printer = e.Printer,
                        http = e.HttpStatus,
                        result = e.ResultCode,
                        job_id = e.JobId,
                        title = e.Title,
                        origin = e.Origin,
                        client_ip = e.ClientIp,
                        body_preview = Truncate(e.Body, 300)
                    });
                    WriteJson(res, 200, new { code = 0, requests = entries });
                }
                else
                {
                    var rid = path["/api/requests/".Length..].Trim('/');
                    var one = Requests.Find(rid);
                    if (one is null)
                        WriteJson(res, 404, new { error = "request not found", id = rid });
                    else
                        WriteJson(res, 200, new { code = 0, request = one });
                }
                return;
            }

            // The index lists the routes for discovery and needs no token.
            if (path == "/" || path == "/api")
            {
                WriteJson(res, 200, new
                {
                    name = "莆阳打印组件 API",
                    @base = BaseUrl,
                    endpoints = new[]
                    {
                        "/health",
                        "/designer",
                        "/api/capabilities",
                        "/api/diagnostics",
                        "/api/printers",
                        "POST /api/printers/{name}/probe",
                        "/api/profiles",
                        "/api/profiles/{device}",
                        "PUT /api/profiles/{device}",
                        "POST /api/profiles/{device}/calibrate",
                        "/api/queues",
                        "/api/channels",
                        "/api/channels/{id}",
                        "PATCH /api/channels/{id}",
                        "POST /api/channels/{id}/test",
                        "/api/templates",
                        "/api/templates/{id}",
                        "PUT /api/templates/{id}",
                        "POST /api/templates/validate",
                        "POST /api/templates/preview",
                        "/api/sites",
                        "/api/jobs",
                        "/api/requests",
                        "/api/requests/{id}",
                        "POST /api/jobs/{id}/cancel",
                        "POST /api/jobs/{id}/reprint",
                        "POST /api/print/{channel}",
                        "POST /api/print/{channel}/dry-run",
                        "POST /api/print/{channel}/preview",
                        "aliases: /api/v1/*"
                    }
                });
                return;
            }

            WriteJson(res, 404, new { error = "not found", path = path });
        }
        catch (Exception ex)
        {
            // The response may already be closed when the exception was thrown; a second write can
            // then fail, and that failure is swallowed.
            try { WriteJson(ctx.Response, 500, new { code = "INTERNAL_ERROR", error = "internal error" }); } catch { }
            Report($"API错误: {ex.Message}");
        }
    }

    /// <summary>
    /// Payloads are anonymous objects, so code, jobId and printer are read by serialising the
    /// payload and inspecting its top-level properties. A numeric code keeps its raw text (code 2
    /// is logged as "2"); when there is no code, the error text cut to 120 characters is used. Any
    /// failure while logging is swallowed so the HTTP response is not affected.
    /// </summary>
    private void RecordRequest(PrintActionMode mode, string? channelKey, string origin,
        HttpListenerRequest req, string body, PrintApiRequest job, PrintResult result)
    {
        try
        {
            var code = "";
            var jobId = "";
            var printer = "";
            try
            {
                var json = JsonSerializer.Serialize(result.Payload);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("code", out var codeEl))
                    code = codeEl.ValueKind == JsonValueKind.Number ? codeEl.GetRawText() : codeEl.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("jobId", out var jobEl))
                    jobId = jobEl.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("printer", out var printerEl))
                    printer = printerEl.GetString() ?? "";
                if (string.IsNullOrEmpty(code) && doc.RootElement.TryGetProperty("error", out var errEl))
                    code = Truncate(errEl.GetString() ?? "", 120);
            }
            catch { }

            Requests.Add(new ApiRequestEntry
            {
                Action = mode switch
                {
                    PrintActionMode.DryRun => "dry-run",
                    PrintActionMode.Preview => "preview",
                    _ => "print"
                },
                Channel = channelKey ?? "",
                Printer = printer,
                Origin = origin ?? "",
                ClientIp = req.RemoteEndPoint?.Address?.ToString() ?? "",
                HttpStatus = result.HttpStatus,
                ResultCode = code,
                JobId = jobId,
                Title = job.Title ?? "",
                Body = body
            });
        }
        catch { /* 记录失败不影响主流程 */ }
    }

    /// <summary>配置页「试打」——强制使用用户在界面选中的模版，不依赖已保存的通道绑定</summary>
    public (bool Success, string Message) TryTestChannel(ApiPrinterChannel channel, string? forceTemplateId = null)
    {
        // Prints sample data through TryPrintData. On success the message adds the template size
        // for JSON templates, the profile DPI (or 203), and the sample customer_name value; on
        // failure it is TryPrintData's message.
        var templateId = forceTemplateId ?? channel.TemplateId;
        var data = BuildPreviewAlignedTestData(templateId);
        var (ok, message, _) = TryPrintData(channel, data, "试打-" + templateId, "test", forceTemplateId);
        var summary = _store.GetTemplate(templateId);
        var profile = _profiles.GetByDevice(channel.PrinterName);
        // Same DPI rule as TryRenderRaster: the profile value only when it lies in 72–1200,
        // otherwise 203.
        var dpi = profile?.Dpi is >= 72 and <= 1200 ? profile.Dpi! : 203;
        string hint = "";
        if (summary is not null && IsJsonTemplate(summary)
            && TryParseTemplateDefinition(summary, out var previewDef, out _) && previewDef is not null)
        {
            hint = $" {previewDef.WidthMm:0.##}×{previewDef.HeightMm:0.##}mm";
        }

        var productLog = data.TryGetValue("customer_name", out var cn) ? cn : "";
        return (ok, ok
            ? $"试打已发送（与预览同数据）\n模版 {templateId}{hint}\nDPI {dpi} 打印机 {channel.PrinterName}\n样例：{productLog}"
            : message);
    }

    /// <summary>试打数据与网页预览 /api/templates/preview 使用同一套样例（优先 template.sampleData）</summary>
    internal Dictionary<string, string> BuildPreviewAlignedTestData(string? templateId)
    {
        // Starts from a fixed set of sample fields, keyed ignoring case. For JSON templates whose
        // definition parses and has SampleData, each non-blank sample value overwrites or adds a
        // key. Only that path runs PrintFieldAliases.Expand here; TryPrintData expands the data
        // again in every case.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "通道测试",
            ["orderNo"] = "TEST-" + DateTime.Now.ToString("HHmmss"),
            ["barcode"] = "0000000000",
            ["content"] = "试打",
            ["customer_name"] = "张三",
            ["customer_phone"] = "13800138000",
            ["customer_address"] = "某某路1号",
            ["product_name"] = "黄金戒指,足金项链",
            ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
        };

        var tpl = _store.GetTemplate(templateId);
        if (tpl is null || !IsJsonTemplate(tpl))
            return data;

        if (!TryParseTemplateDefinition(tpl, out var definition, out _) || definition?.SampleData is null)
            return data;

        foreach (var kv in definition.SampleData)
        {
            if (!string.IsNullOrWhiteSpace(kv.Value))
                data[kv.Key] = kv.Value;
        }
        return PrintFieldAliases.Expand(data);
    }

    public (bool Success, string Message, string? JobId) TryPrintData(ApiPrinterChannel channel,
        Dictionary<string, string> data, string? title = null, string action = "print",
        string? forceTemplateId = null)
    {
        try
        {
            // Field aliases are expanded before anything else, so every later step and the logged
            // body see the expanded set.
            data = PrintFieldAliases.Expand(data);
            var cfg = _store.Snapshot;
            var effective = channel;
            // A forced template id works on a copy of the channel, so the caller's channel object
            // and the stored configuration keep their template.
            if (!string.IsNullOrWhiteSpace(forceTemplateId))
            {
                effective = new ApiPrinterChannel
                {
                    Id = channel.Id,
                    ApiPath = channel.ApiPath,
                    PrinterName = channel.PrinterName,
                    TemplateId = forceTemplateId,
                    Enabled = channel.Enabled,
                    Bound = channel.Bound,
                    Note = channel.Note
                };
            }
            else
            {
                // 配置页新增行尚未保存时，Snapshot 里没有该 ApiPath，必须用传入的 channel 解析模版
                var stored = cfg.Channels.FirstOrDefault(c =>
                    string.Equals(c.Id, channel.Id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.ApiPath, channel.ApiPath, StringComparison.OrdinalIgnoreCase));
                if (stored is not null)
                    effective = stored;
            }
            var job = new PrintApiRequest
            {
                Title = title ?? "打印",
                Data = data
            };
            // Passing effective as the forced channel makes TryResolve use it whether or not it is
            // bound or enabled. With no origin and no siteKey, no site is matched.
            var result = ExecutePrint(cfg, job, effective.ApiPath, null, effective);
            // Any 2xx counts as success; ExecutePrint answers 202 when the job is queued.
            var ok = result.HttpStatus is >= 200 and < 300;
            string? jobId = null;
            try
            {
                var json = JsonSerializer.Serialize(result.Payload);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("jobId", out var jobEl))
                    jobId = jobEl.GetString();
            }
            catch { }

            Requests.Add(new ApiRequestEntry
            {
                Action = action,
                Channel = effective.ApiPath,
                Printer = effective.PrinterName,
                HttpStatus = result.HttpStatus,
                ResultCode = ok ? "ACCEPTED" : "FAILED",
                JobId = jobId ?? "",
                Title = job.Title ?? "",
                Body = JsonSerializer.Serialize(new { templateId = effective.TemplateId, data })
            });
            // On failure the message is the serialised error payload, so the caller sees its code
            // and error text.
            return (ok,
                ok ? (jobId is null ? "已入队（模版 " + effective.TemplateId + "）" : "已入队 job=" + jobId + " 模版=" + effective.TemplateId)
                : JsonSerializer.Serialize(result.Payload),
                jobId);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Returns null for a blank id, an unknown job, or when the optimizer throws.
    /// </summary>
    public string? GetJobStatusCode(string? jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
            return null;
        try
        {
            return _optimizer().GetTask(jobId)?.StatusCode;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolve, check the printer is online, rasterise JSON templates, then enqueue. Text templates
    /// send RenderedText and no raster; JSON templates send the PNG and its size while Content
    /// holds only the bracketed template name from TryResolve. Copies are clamped to 1–999, so 0
    /// becomes 1 and 5000 becomes 999.
    /// </summary>
    private PrintResult ExecutePrint(ApiConfigModel cfg, PrintApiRequest job, string? channelKey, string? origin, ApiPrinterChannel? forceChannel = null)
    {
        // The bound flag is required only for channels found by key; a channel passed in by
        // TryPrintData is used whether bound or not.
        var resolve = TryResolve(cfg, job, channelKey, origin, forceChannel, requireBound: forceChannel is null);
        if (resolve.Error is not null)
            return resolve.Error;

        var resolved = resolve.Value!;
        // A false result gives 409 before any rendering, so nothing is queued for a printer
        // reported offline.
        var printerState = _printers().EnsurePrinterOnline(resolved.Printer);
        if (!printerState)
        {
            return new PrintResult(409, new
            {
                code = "PRINTER_OFFLINE",
                error = $"打印机「{resolved.Printer}」离线或不可用。请检查 USB，并取消「脱机使用打印机」。恢复后 ERP 会自动重试出纸。"
            });
        }

        if (!TryRenderRaster(resolved, job.Data, job.Collections, out var rendered, out var renderError))
            return renderError!;

        // The job title names the task when given; otherwise the name is built from the channel
        // path, the site key, or "api", in that order.
        var taskName = !string.IsNullOrWhiteSpace(job.Title)
            ? job.Title!
            : "网页打印-" + (resolved.Channel?.ApiPath ?? resolved.Site?.SiteKey ?? "api");
        var queued = _optimizer().EnqueuePrint(new PrintTaskRequestDto
        {
            TaskType = "网页API",
            TaskName = taskName,
            PrinterName = resolved.Printer,
            DocumentName = job.Title ?? resolved.Template.Name,
            Content = resolved.RenderedText,
            RasterPng = rendered?.PngBytes,
            RasterWidthMm = rendered?.WidthMm ?? 0,
            RasterHeightMm = rendered?.HeightMm ?? 0,
            Copies = Math.Clamp(job.Copies, 1, 999),
            IdempotencyKey = job.IdempotencyKey ?? "",
            Channel = resolved.Channel?.ApiPath ?? "",
            TemplateId = resolved.Template.Id,
            SiteKey = resolved.Site?.SiteKey ?? ""
        });
        Report($"API打印已入队 job={queued.TaskId} channel={resolved.Channel?.ApiPath} printer={resolved.Printer} template={resolved.Template.Id}");

        return new PrintResult(202, new
        {
            code = "ACCEPTED",
            status = "queued",
            jobId = queued.TaskId,
            message = queued.StatusText,
            channel = resolved.Channel?.ApiPath,
            printer = resolved.Printer,
            template = resolved.Template.Id,
            site = resolved.Site?.SiteKey
        });
    }

    /// <summary>
    /// Resolves without printing. JSON templates are parsed and validated, giving 200 or 422 with
    /// errors and warnings. Text templates report their placeholders and which are absent from the
    /// request data; "time" is never listed as missing because RenderTemplate always supplies it.
    /// </summary>
    private PrintResult ExecuteDryRun(ApiConfigModel cfg, PrintApiRequest job, string? channelKey, string? origin)
    {
        var resolve = TryResolve(cfg, job, channelKey, origin, null, requireBound: true);
        if (resolve.Error is not null)
            return resolve.Error;

        var resolved = resolve.Value!;
        if (IsJsonTemplate(resolved.Template))
        {
            if (!TryParseTemplateDefinition(resolved.Template, out var definition, out var error))
                return error!;
            var validation = _renderer().Validate(definition!, job.Data ?? new(StringComparer.OrdinalIgnoreCase), job.Collections ?? definition!.SampleCollections);
            return new PrintResult(validation.IsValid ? 200 : 422, new
            {
                code = validation.IsValid ? "DRY_RUN_OK" : "INVALID_TEMPLATE",
                message = validation.IsValid ? "resolved without printing" : "template validation failed",
                channel = resolved.Channel?.ApiPath,
                printer = resolved.Printer,
                templateId = resolved.Template.Id,
                templateName = resolved.Template.Name,
                schemaVersion = definition!.SchemaVersion,
                revision = definition.Revision,
                widthMm = definition.WidthMm,
                heightMm = definition.HeightMm,
                errors = validation.Errors,
                warnings = validation.Warnings,
                copies = Math.Clamp(job.Copies, 1, 999),
                site = resolved.Site?.SiteKey
            });
        }
        // For content "{{orderNo}} {{time}} {{name}}" and data with only orderNo, missingFields is
        // ["name"].
        var unused = ExtractTemplateFields(resolved.Template.Content)
            .Where(f => !string.Equals(f, "time", StringComparison.OrdinalIgnoreCase)
                        && job.Data?.Keys.Any(k => string.Equals(k, f, StringComparison.OrdinalIgnoreCase)) != true)
            .ToList();

        return new PrintResult(200, new
        {
            code = "DRY_RUN_OK",
            message = "resolved without printing",
            channel = resolved.Channel?.ApiPath,
            printer = resolved.Printer,
            templateId = resolved.Template.Id,
            templateName = resolved.Template.Name,
            fields = ExtractTemplateFields(resolved.Template.Content),
            missingFields = unused,
            copies = Math.Clamp(job.Copies, 1, 999),
            renderedPreview = Truncate(resolved.RenderedText, 2000),
            site = resolved.Site?.SiteKey
        });
    }

    /// <summary>
    /// Writes the preview to a file under AppPaths.Preview and also returns it: JSON templates as a
    /// PNG file plus base64, text templates as rendered text, which is cut to 4000 characters in
    /// the response but kept whole in the file.
    /// </summary>
    private PrintResult ExecutePreview(ApiConfigModel cfg, PrintApiRequest job, string? channelKey, string? origin)
    {
        var resolve = TryResolve(cfg, job, channelKey, origin, null, requireBound: true);
        if (resolve.Error is not null)
            return resolve.Error;

        var resolved = resolve.Value!;
        // Creates the application folders so the preview directory exists before any file is
        // written.
        AppPaths.EnsureAll();

        if (IsJsonTemplate(resolved.Template))
        {
            if (!TryRenderRaster(resolved, job.Data, job.Collections, out var rendered, out var renderError))
                return renderError!;
            var raster = rendered!;
            // The name is cut to 28 characters: "preview-" (8) plus the timestamp and separators
            // (16) leave the first four hex digits of the GUID, which separate files made in the
            // same second.
            var pngName = $"preview-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}".Substring(0, 28) + ".png";
            var pngPath = Path.Combine(AppPaths.Preview, pngName);
            File.WriteAllBytes(pngPath, raster.PngBytes);
            Report($"API PNG预览已生成 file={pngPath} channel={resolved.Channel?.ApiPath}");

            return new PrintResult(200, new
            {
                code = "PREVIEW_OK",
                message = "png preview written",
                channel = resolved.Channel?.ApiPath,
                printer = resolved.Printer,
                templateId = resolved.Template.Id,
                file = pngPath,
                mimeType = "image/png",
                pngBase64 = Convert.ToBase64String(raster.PngBytes),
                pixelWidth = raster.PixelWidth,
                pixelHeight = raster.PixelHeight,
                dpi = raster.Dpi,
                widthMm = raster.WidthMm,
                heightMm = raster.HeightMm,
                site = resolved.Site?.SiteKey
            });
        }

        var fileName = $"preview-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}".Substring(0, 28) + ".txt";
        var filePath = Path.Combine(AppPaths.Preview, fileName);
        File.WriteAllText(filePath, resolved.RenderedText, Encoding.UTF8);
        Report($"API预览已生成 file={filePath} channel={resolved.Channel?.ApiPath}");

        return new PrintResult(200, new
        {
            code = "PREVIEW_OK",
            message = "preview written",
            channel = resolved.Channel?.ApiPath,
            printer = resolved.Printer,
            templateId = resolved.Template.Id,
            file = filePath,
            renderedText = Truncate(resolved.RenderedText, 4000),
            site = resolved.Site?.SiteKey
        });
    }

    /// <summary>
    /// Picks channel, site, printer and template for one request. Channel: forced, else by key,
    /// else the site's default channel. Site: by siteKey, else by matching Origin. Printer and
    /// template take the first non-blank value from channel then site, with request values first
    /// only when AllowRequestOverrides is on, and the template id finally falls back to "default".
    /// Failures come back as ready PrintResults.
    /// </summary>
    private ResolveOutcome TryResolve(ApiConfigModel cfg, PrintApiRequest job, string? channelKey, string? origin,
        ApiPrinterChannel? forceChannel, bool requireBound)
    {
        var channel = forceChannel ?? FindChannel(cfg, channelKey);
        var site = FindSite(cfg, job.SiteKey, origin);

        if (channel is null && !string.IsNullOrWhiteSpace(site?.DefaultChannelId))
            channel = FindChannel(cfg, site.DefaultChannelId);

        var printer = cfg.AllowRequestOverrides
            ? FirstNonEmpty(job.Printer, channel?.PrinterName, site?.DefaultPrinter)
            : FirstNonEmpty(channel?.PrinterName, site?.DefaultPrinter);
        // The printer is checked before the bound flag, so an unbound channel without a printer
        // reports code 2, not code 4.
        if (string.IsNullOrWhiteSpace(printer))
            return ResolveOutcome.Fail(new PrintResult(400, new { code = 2, error = "未找到打印机：请在「API配置 → 服务」中为该 API 地址绑定打印机" }));

        // When only a site matched and no channel, there is no bound flag to check and this step
        // passes.
        if (requireBound && channel is not null && !channel.Bound && forceChannel is null)
            return ResolveOutcome.Fail(new PrintResult(400, new { code = 4, error = "通道「" + channel.ApiPath + "」尚未点击绑定，请先在 API配置 中绑定" }));

        var templateId = cfg.AllowRequestOverrides
            ? FirstNonEmpty(job.TemplateId, channel?.TemplateId, site?.DefaultTemplateId, "default")
            : FirstNonEmpty(channel?.TemplateId, site?.DefaultTemplateId, "default");

        var template = cfg.Templates.FirstOrDefault(t => string.Equals(t.Id, templateId, StringComparison.OrdinalIgnoreCase));
        if (template is null)
            return ResolveOutcome.Fail(new PrintResult(404, new { code = 3, error = "模版不存在: " + templateId }));

        // HTML templates are refused with 422 before any rendering is attempted.
        if (string.Equals(template.Type, "html", StringComparison.OrdinalIgnoreCase))
            return ResolveOutcome.Fail(new PrintResult(422, new
            {
                code = "UNSUPPORTED_TEMPLATE_TYPE",
                error = "HTML 模板暂不支持打印，请转换为 JSON 标签模板或文本模板"
            }));

        // A template not typed json whose content looks like a JSON label is treated as json
        // through a copy, so the stored entry keeps its type.
        if (!string.Equals(template.Type, "json", StringComparison.OrdinalIgnoreCase)
            && LooksLikeJsonLabel(template.Content))
        {
            template = new PrintTemplateInfo
            {
                Id = template.Id,
                Name = template.Name,
                Type = "json",
                Content = template.Content,
                Revision = template.Revision,
                Revisions = template.Revisions,
                UpdatedAt = template.UpdatedAt
            };
        }

        // JSON templates carry only a bracketed name as text, because their real output is the
        // raster made later; text templates are filled from the request data now.
        var rendered = IsJsonTemplate(template)
            ? "[" + template.Name + "]"
            : RenderTemplate(template.Content, job.Data);
        Report($"解析打印 template={template.Id} rev={template.Revision} type={template.Type} " +
               $"printer={printer} channel={channel?.ApiPath} json={IsJsonTemplate(template)}");

        return ResolveOutcome.Ok(new ResolvedPrint(channel, site, printer, template, rendered));
    }

    /// <summary>
    /// Succeeds at once for text templates, leaving rendered null. For JSON templates it parses the
    /// definition and renders with the printer profile: DPI from the profile when in 72–1200 else
    /// 203, offsets defaulting to 0, rotation from AppPrinterStore.ResolveRotation. Missing data
    /// becomes an empty case-insensitive map, and missing collections the template's samples. An
    /// InvalidOperationException from the renderer becomes 422 INVALID_TEMPLATE; other exceptions
    /// propagate to the caller.
    /// </summary>
    private bool TryRenderRaster(ResolvedPrint resolved, Dictionary<string, string>? data,
        Dictionary<string, List<Dictionary<string, string>>>? collections, out RenderedTemplate? rendered, out PrintResult? error)
    {
        rendered = null;
        error = null;
        if (!IsJsonTemplate(resolved.Template))
            return true;

        if (!TryParseTemplateDefinition(resolved.Template, out var definition, out var parseError))
        {
            error = parseError;
            return false;
        }

        var profile = _profiles.GetByDevice(resolved.Printer);
        var dpi = profile?.Dpi is >= 72 and <= 1200 ? profile.Dpi! : 203;
        var offsetXmm = profile?.OffsetXmm ?? 0;
        var offsetYmm = profile?.OffsetYmm ?? 0;
        var rotationDegrees = AppPrinterStore.ResolveRotation(profile);
        try
        {
            rendered = _renderer().Render(new TemplateRenderRequest
            {
                Template = definition!,
                Data = data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                Collections = collections ?? definition!.SampleCollections,
                Dpi = dpi,
                OffsetXmm = offsetXmm,
                OffsetYmm = offsetYmm,
                RotationDegrees = rotationDegrees
            });
            Report($"光栅渲染 template={resolved.Template.Id} {definition!.WidthMm:0.##}×{definition.HeightMm:0.##}mm " +
                   $"DPI {dpi} OX {offsetXmm:0.##} OY {offsetYmm:0.##} R{rotationDegrees} → {rendered.PixelWidth}×{rendered.PixelHeight}px");
            return true;
        }
        catch (InvalidOperationException ex)
        {
            error = new PrintResult(422, new { code = "INVALID_TEMPLATE", error = ex.Message });
            return false;
        }
    }

    /// <summary>
    /// Deserialises the stored content with case-insensitive names. A JSON null and malformed JSON
    /// both produce a 422 INVALID_TEMPLATE_JSON result, told apart only by the message.
    /// </summary>
    private static bool TryParseTemplateDefinition(PrintTemplateInfo template, out TemplateDefinition? definition,
        out PrintResult? error)
    {
        definition = null;
        error = null;
        try
        {
            definition = JsonSerializer.Deserialize<TemplateDefinition>(
                template.Content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (definition is null)
                error = new PrintResult(422, new { code = "INVALID_TEMPLATE_JSON", error = "模板 JSON 为空" });
            return definition is not null;
        }
        catch (JsonException)
        {
            error = new PrintResult(422, new { code = "INVALID_TEMPLATE_JSON", error = "模板 JSON 格式错误" });
            return false;
        }
    }

    /// <summary>
    /// True for type "json" in any case, or when the content passes LooksLikeJsonLabel, so entries
    /// typed otherwise that hold label JSON are rasterised as well.
    /// </summary>
    internal static bool IsJsonTemplate(PrintTemplateInfo template)
    {
        if (string.Equals(template.Type, "json", StringComparison.OrdinalIgnoreCase))
            return true;
        return LooksLikeJsonLabel(template.Content);
    }

    /// <summary>
    /// Content test: after leading whitespace it needs at least 20 characters, a leading '{' and a
    /// quoted elements or widthMm key. '{"widthMm":50,"elements":[]}' (28 characters) qualifies;
    /// '{"a":1}' is too short.
    /// </summary>
    internal static bool LooksLikeJsonLabel(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return false;
        var t = content.TrimStart();
        if (t.Length < 20 || t[0] != '{')
            return false;
        return t.Contains("\"elements\"", StringComparison.OrdinalIgnoreCase)
               || t.Contains("\"Elements\"", StringComparison.OrdinalIgnoreCase)
               || t.Contains("\"widthMm\"", StringComparison.OrdinalIgnoreCase)
               || t.Contains("\"WidthMm\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the X-Print-Token header is read; routes that call this answer 401 when it fails.
    /// </summary>
    private static bool Authorize(HttpListenerRequest req, ApiConfigModel cfg) =>
        IsTokenValid(cfg.Token, req.Headers["X-Print-Token"]);

    /// <summary>
    /// True for /api/print and for any deeper path under /api/print/ that does not end in /dry-run
    /// or /preview. Together with IsPrintDiagnosticEndpoint, each /api/print/... path belongs to
    /// exactly one of the two.
    /// </summary>
    internal static bool IsPrintEndpoint(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        if (string.Equals(path, "/api/print", StringComparison.Ordinal))
            return true;
        if (!path.StartsWith("/api/print/", StringComparison.Ordinal))
            return false;
        // 子路径：任意非诊断后缀都视为通道打印
        return !IsPrintDiagnosticEndpoint(path);
    }

    internal static bool IsPrintDiagnosticEndpoint(string path) =>
        !string.IsNullOrEmpty(path)
        && path.StartsWith("/api/print/", StringComparison.Ordinal)
        && (path.EndsWith("/dry-run", StringComparison.Ordinal)
            || path.EndsWith("/preview", StringComparison.Ordinal));

    /// <summary>
    /// Expects a path the two endpoint checks accepted. /api/print gives (Print, ""),
    /// /api/print/shop gives (Print, "shop"), /api/print/shop/dry-run gives (DryRun, "shop"), and
    /// /api/print/a/b gives (Print, "a/b"), which is then looked up as a channel key.
    /// </summary>
    internal static (PrintActionMode Mode, string? Channel) ParsePrintAction(string path)
    {
        if (string.Equals(path, "/api/print", StringComparison.Ordinal))
            return (PrintActionMode.Print, "");

        var rest = path["/api/print/".Length..].Trim('/');
        if (rest.EndsWith("/dry-run", StringComparison.Ordinal))
            return (PrintActionMode.DryRun, rest[..^"/dry-run".Length].Trim('/'));
        if (rest.EndsWith("/preview", StringComparison.Ordinal))
            return (PrintActionMode.Preview, rest[..^"/preview".Length].Trim('/'));
        return (PrintActionMode.Print, rest);
    }

    /// <summary>
    /// Finds {{ name }} placeholders, with spaces allowed inside the braces but no braces or line
    /// breaks in the name, and returns the distinct names sorted ignoring case. "{{B}} {{ a }}
    /// {{b}}" gives ["a", "B"], because the first spelling seen is kept.
    /// </summary>
    internal static IReadOnlyList<string> ExtractTemplateFields(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return Array.Empty<string>();
        var matches = Regex.Matches(content, @"\{\{\s*([^\{\}\r\n]+?)\s*\}\}");
        return matches
            .Select(m => m.Groups[1].Value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A blank configured or supplied token always fails, so every route that calls Authorize
    /// answers 401 until a token is configured. The bytes are compared with FixedTimeEquals, which
    /// takes the same time wherever the first differing byte lies; unequal lengths fail at once.
    /// </summary>
    internal static bool IsTokenValid(string? configuredToken, string? suppliedToken)
    {
        if (string.IsNullOrWhiteSpace(configuredToken) || string.IsNullOrWhiteSpace(suppliedToken))
            return false;
        var supplied = Encoding.UTF8.GetBytes(suppliedToken);
        var configured = Encoding.UTF8.GetBytes(configuredToken);
        return supplied.Length == configured.Length
               && CryptographicOperations.FixedTimeEquals(supplied, configured);
    }

    private static bool IsOriginAllowed(ApiConfigModel cfg, string origin)
    {
        // A request without an Origin is allowed. Otherwise AllowCorsAll, this server's own origin
        // or an enabled site with a matching origin is required.
        if (string.IsNullOrWhiteSpace(origin))
            return true;
        if (cfg.AllowCorsAll)
            return true;
        // The /designer page is served from this listener, and browsers send its origin with its
        // POST and PUT requests.
        if (ApiConfigStore.IsSameOrigin(origin, $"http://127.0.0.1:{cfg.Port}") || ApiConfigStore.IsSameOrigin(origin, $"http://localhost:{cfg.Port}"))
            return true;
        // A site counts only when it is enabled and has a non-blank origin; IsSameOrigin decides
        // whether two origins match.
        return cfg.Sites.Any(s => s.Enabled
                                  && !string.IsNullOrWhiteSpace(s.Origin)
                                  && ApiConfigStore.IsSameOrigin(origin, s.Origin));
    }

    /// <summary>
    /// Echoes the request Origin rather than "*" and adds Vary: Origin so cached responses are kept
    /// apart per origin. The private-network allow header is sent only when the browser asks for it
    /// with the Access-Control-Request-Private-Network header.
    /// </summary>
    private static void WriteCors(HttpListenerResponse res, HttpListenerRequest req)
    {
        var origin = req.Headers["Origin"];
        if (!string.IsNullOrWhiteSpace(origin))
        {
            res.Headers["Access-Control-Allow-Origin"] = origin;
            res.Headers["Vary"] = "Origin";
        }
        res.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Print-Token, Idempotency-Key";
        res.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, PATCH, DELETE, OPTIONS";
        if (string.Equals(req.Headers["Access-Control-Request-Private-Network"], "true",
                StringComparison.OrdinalIgnoreCase))
        {
            res.Headers["Access-Control-Allow-Private-Network"] = "true";
        }
    }

    /// <summary>
    /// Refuses at once when the declared Content-Length is above the limit, then reads in 8 KB
    /// chunks and stops as soon as the total would exceed it, so bodies sent without a length are
    /// bounded too. With the 1 MB limit, 1,048,577 bytes fail on the chunk that crosses the limit.
    /// The text is decoded with the request charset, or UTF-8 when none is given.
    /// </summary>
    private static bool TryReadRequestBody(HttpListenerRequest req, int maxBytes, out string body)
    {
        body = "";
        if (req.ContentLength64 > maxBytes)
            return false;
        using var input = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = req.InputStream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                break;
            if (input.Length + read > maxBytes)
                return false;
            input.Write(buffer, 0, read);
        }
        body = (req.ContentEncoding ?? Encoding.UTF8).GetString(input.ToArray());
        return true;
    }

    /// <summary>
    /// Only enabled channels match, either by normalised ApiPath or by Id ignoring case; the first
    /// match in configuration order wins.
    /// </summary>
    private static ApiPrinterChannel? FindChannel(ApiConfigModel cfg, string? apiPathOrId)
    {
        if (string.IsNullOrWhiteSpace(apiPathOrId))
            return null;
        var key = ApiConfigStore.NormalizePath(apiPathOrId);
        return cfg.Channels.FirstOrDefault(c => c.Enabled && (
            string.Equals(ApiConfigStore.NormalizePath(c.ApiPath), key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.Id, apiPathOrId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A siteKey that matches an enabled site wins; an unknown or blank key falls back to matching
    /// the Origin instead of failing.
    /// </summary>
    private static ApiSiteBinding? FindSite(ApiConfigModel cfg, string? siteKey, string? origin)
    {
        if (!string.IsNullOrWhiteSpace(siteKey))
        {
            var bySite = cfg.Sites.FirstOrDefault(s => s.Enabled &&
                string.Equals(s.SiteKey, siteKey, StringComparison.OrdinalIgnoreCase));
            if (bySite is not null) return bySite;
        }
        if (string.IsNullOrWhiteSpace(origin))
            return null;
        return cfg.Sites.FirstOrDefault(s => s.Enabled &&
            !string.IsNullOrWhiteSpace(s.Origin) &&
            ApiConfigStore.IsSameOrigin(origin, s.Origin));
    }

    /// <summary>
    /// Serialises with default options, so each property name appears exactly as written in the
    /// anonymous object, whether snake_case or camelCase. Closing the response finishes the
    /// request, so this must be the last write for it.
    /// </summary>
    private static void WriteJson(HttpListenerResponse res, int code, object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        res.StatusCode = code;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }

    /// <summary>
    /// Looks for www/designer.html and then designer.html beside the executable and serves the
    /// first that exists. A read or write failure returns false, and the caller then writes the
    /// 404.
    /// </summary>
    private static bool TryServeDesignerPage(HttpListenerResponse res)
    {
        foreach (var file in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "www", "designer.html"),
                     Path.Combine(AppContext.BaseDirectory, "designer.html")
                 })
        {
            if (!File.Exists(file))
                continue;
            try
            {
                var bytes = File.ReadAllBytes(file);
                res.StatusCode = 200;
                res.ContentType = "text/html; charset=utf-8";
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Placeholder filling for text templates. It first adds time as the current local time, which
    /// request data may override, then replaces each {{key}} ignoring case; null values become
    /// empty and placeholders without data stay in the text. "No {{orderNo}} at {{Time}}" with
    /// orderNo "A1" fills both.
    /// </summary>
    public static string RenderTemplate(string? content, Dictionary<string, string>? data)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        if (data is not null)
            foreach (var kv in data)
                merged[kv.Key] = kv.Value ?? "";
        var text = content ?? "";
        foreach (var kv in merged)
            text = text.Replace("{{" + kv.Key + "}}", kv.Value, StringComparison.OrdinalIgnoreCase);
        return text;
    }

    /// <summary>
    /// Channel view shared by the channel routes; url is built from the configured port and the
    /// channel path.
    /// </summary>
    private static object ToChannelSummary(ApiConfigModel cfg, ApiPrinterChannel c) => new
    {
        id = c.Id,
        api_path = c.ApiPath,
        url = ApiConfigStore.BuildApiUrl(cfg.Port, c.ApiPath),
        printer = c.PrinterName,
        template_id = c.TemplateId,
        bound = c.Bound,
        note = c.Note
    };

    /// <summary>
    /// Keeps the first max characters and appends an ellipsis, so a cut result has max+1
    /// characters; null, empty or short text is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int max) =>
        string.IsNullOrEmpty(text) || text.Length <= max ? text : text[..max] + "…";

    /// <summary>
    /// The first value that is not null, empty or whitespace, returned untrimmed; null when there
    /// is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// The three behaviours of the print endpoints, chosen by the path suffix in ParsePrintAction.
    /// </summary>
    internal enum PrintActionMode
    {
        Print,
        DryRun,
        Preview
    }

    /// <summary>
    /// Result of TryResolve: Channel or Site may be null, Printer is never blank, and RenderedText
    /// is the filled text, or a bracketed name for JSON templates.
    /// </summary>
    private sealed record ResolvedPrint(
        ApiPrinterChannel? Channel,
        ApiSiteBinding? Site,
        string Printer,
        PrintTemplateInfo Template,
        string RenderedText);

    /// <summary>
    /// The two factory methods set exactly one of Value and Error, and callers test Error first.
    /// </summary>
    private sealed record ResolveOutcome(ResolvedPrint? Value, PrintResult? Error)
    {
        public static ResolveOutcome Ok(ResolvedPrint value) => new(value, null);
        public static ResolveOutcome Fail(PrintResult error) => new(null, error);
    }

    /// <summary>
    /// HTTP status plus an anonymous payload that WriteJson serialises as is.
    /// </summary>
    private sealed record PrintResult(int HttpStatus, object Payload);

    /// <summary>
    /// Shared job shape for the job routes. copies comes from DocumentCount, and a blank spooler
    /// status or error message is sent as JSON null.
    /// </summary>
    private static object ToJobResponse(PrintTaskDto task)
    {
        return new
        {
            jobId = task.TaskId,
            taskName = task.TaskName,
            type = task.TaskType,
            status = task.StatusText,
            statusCode = task.StatusCode,
            printer = task.PrinterName,
            copies = task.DocumentCount,
            channel = task.Channel,
            templateId = task.TemplateId,
            attempts = task.Attempts,
            spoolerJobId = task.SpoolerJobId,
            spoolerStatus = string.IsNullOrWhiteSpace(task.SpoolerStatus) ? null : task.SpoolerStatus,
            error = string.IsNullOrWhiteSpace(task.ErrorMessage) ? null : task.ErrorMessage,
            createdAt = task.CreatedAt,
            updatedAt = task.UpdatedAt
        };
    }

    /// <summary>
    /// Profile shape for the profile, channel and calibrate routes; the keys mix snake_case and
    /// camelCase as written.
    /// </summary>
    private static object ToProfileResponse(AppPrinterProfile profile) => new
    {
        profileId = profile.ProfileId,
        name = profile.Name,
        model = profile.Model,
        device_name = profile.DeviceName,
        dpi = profile.Dpi,
        paper_width_mm = profile.PaperWidthMm,
        paper_height_mm = profile.PaperHeightMm,
        offset_x_mm = profile.OffsetXmm,
        offset_y_mm = profile.OffsetYmm,
        paper_direction = profile.PaperDirection,
        rotation = profile.RotationDegrees,
        write_rfid = profile.WriteRfid,
        createdAt = profile.CreatedAt
    };

    /// <summary>
    /// Merges a save request over the existing profile: each null request value keeps the existing
    /// one, then defaults apply (DPI 203, sizes and offsets 0, direction BROAD_SIDE_FIRST, rotation
    /// 0). Name, Model and PaperDirection also skip blank strings. ProfileId and CreatedAt come
    /// from the existing profile or are new. The profile is read back after Upsert so the caller
    /// sees what the store kept.
    /// </summary>
    private AppPrinterProfile UpsertProfile(string deviceName, ProfileSaveApiRequest request)
    {
        var existing = _profiles.GetByDevice(deviceName);
        var profile = new AppPrinterProfile
        {
            ProfileId = existing?.ProfileId ?? Guid.NewGuid().ToString("N"),
            Name = FirstNonEmpty(request.Name, existing?.Name, deviceName)!,
            Model = FirstNonEmpty(request.Model, existing?.Model, "")!,
            DeviceName = deviceName.Trim(),
            Dpi = request.Dpi ?? existing?.Dpi ?? 203,
            PaperWidthMm = request.PaperWidthMm ?? existing?.PaperWidthMm ?? 0,
            PaperHeightMm = request.PaperHeightMm ?? existing?.PaperHeightMm ?? 0,
            OffsetXmm = request.OffsetXmm ?? existing?.OffsetXmm ?? 0,
            OffsetYmm = request.OffsetYmm ?? existing?.OffsetYmm ?? 0,
            PaperDirection = FirstNonEmpty(request.PaperDirection, existing?.PaperDirection, "BROAD_SIDE_FIRST")!,
            RotationDegrees = request.RotationDegrees ?? existing?.RotationDegrees ?? 0,
            WriteRfid = request.WriteRfid ?? existing?.WriteRfid ?? false,
            CreatedAt = existing?.CreatedAt ?? DateTime.Now
        };
        _profiles.Upsert(profile);
        return _profiles.GetByDevice(deviceName)!;
    }

    /// <summary>
    /// Renders a calibration pattern at the paper size with the chosen DPI, offsets and rotation,
    /// optionally saving those settings first and optionally queueing the raster. Each setting
    /// comes from the request, else the existing profile, else a default; sizes use positive values
    /// only and default to 50×30 mm.
    /// </summary>
    private PrintResult ExecuteCalibrate(string deviceName, ProfileCalibrateApiRequest request)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return new PrintResult(400, new { code = "INVALID_DEVICE", error = "device name required" });

        var existing = _profiles.GetByDevice(deviceName);
        var dpi = request.Dpi ?? existing?.Dpi ?? 203;
        var offsetXmm = request.OffsetXmm ?? existing?.OffsetXmm ?? 0;
        var offsetYmm = request.OffsetYmm ?? existing?.OffsetYmm ?? 0;
        var rotationDegrees = request.RotationDegrees ?? existing?.RotationDegrees ?? 0;
        var widthMm = request.WidthMm is > 0 ? request.WidthMm.Value
            : existing is { PaperWidthMm: > 0 } ? existing.PaperWidthMm : 50d;
        var heightMm = request.HeightMm is > 0 ? request.HeightMm.Value
            : existing is { PaperHeightMm: > 0 } ? existing.PaperHeightMm : 30d;

        try
        {
            // Normalize runs on a throwaway profile holding only DPI and rotation; an
            // ArgumentException from it becomes 400 before anything is saved or printed.
            AppPrinterStore.Normalize(new AppPrinterProfile
            {
                DeviceName = deviceName,
                Dpi = dpi,
                RotationDegrees = rotationDegrees
            });
        }
        catch (ArgumentException ex)
        {
            return new PrintResult(400, new { code = "INVALID_PROFILE", error = ex.Message });
        }

        // Saving happens before rendering, so a save stays in place even if the render that
        // follows fails.
        if (request.Save == true)
        {
            try
            {
                UpsertProfile(deviceName, new ProfileSaveApiRequest
                {
                    Name = request.Name ?? existing?.Name,
                    Model = existing?.Model,
                    Dpi = dpi,
                    PaperWidthMm = widthMm,
                    PaperHeightMm = heightMm,
                    OffsetXmm = offsetXmm,
                    OffsetYmm = offsetYmm,
                    PaperDirection = existing?.PaperDirection,
                    RotationDegrees = rotationDegrees,
                    WriteRfid = existing?.WriteRfid
                });
            }
            catch (ArgumentException ex)
            {
                return new PrintResult(400, new { code = "INVALID_PROFILE", error = ex.Message });
            }
        }

        TemplateDefinition template;
        RenderedTemplate rendered;
        try
        {
            // The pattern and its sample values are built from the resolved size and settings; any
            // exception from building or rendering becomes 400 CALIBRATE_RENDER_FAILED.
            template = CalibrationPattern.Build(widthMm, heightMm);
            rendered = _renderer().Render(new TemplateRenderRequest
            {
                Template = template,
                Data = CalibrationPattern.SampleData(deviceName, dpi, offsetXmm, offsetYmm, rotationDegrees),
                Dpi = dpi,
                OffsetXmm = offsetXmm,
                OffsetYmm = offsetYmm,
                RotationDegrees = rotationDegrees
            });
        }
        catch (Exception ex)
        {
            return new PrintResult(400, new { code = "CALIBRATE_RENDER_FAILED", error = ex.Message });
        }

        string? jobId = null;
        if (request.Print == true)
        {
            // The printer must be installed and reported online before the raster is queued;
            // otherwise 409 and no job.
            if (_printers().GetPrinter(deviceName) is null || !_printers().EnsurePrinterOnline(deviceName))
            {
                return new PrintResult(409, new
                {
                    code = "PRINTER_OFFLINE",
                    error = "打印机离线或未安装。请检查 USB 并取消「脱机使用打印机」。"
                });
            }

            var queued = _optimizer().EnqueuePrint(new PrintTaskRequestDto
            {
                TaskType = "校准试打",
                TaskName = "校准-" + deviceName,
                PrinterName = deviceName,
                DocumentName = $"校准试打 {DateTime.Now:HHmmss}",
                RasterPng = rendered.PngBytes,
                RasterWidthMm = rendered.WidthMm,
                RasterHeightMm = rendered.HeightMm,
                Copies = 1,
                Channel = "calibrate"
            });
            jobId = queued.TaskId;
        }

        var profileAfter = _profiles.GetByDevice(deviceName);
        // 202 when a job was queued, 200 for a preview only; the profile in the response is read
        // after any save.
        return new PrintResult(request.Print == true ? 202 : 200, new
        {
            code = request.Print == true ? "CALIBRATE_QUEUED" : "CALIBRATE_PREVIEW",
            printer = deviceName,
            jobId,
            saved = request.Save == true,
            profile = profileAfter is null ? null : ToProfileResponse(profileAfter),
            raster = new
            {
                widthMm = rendered.WidthMm,
                heightMm = rendered.HeightMm,
                dpi = rendered.Dpi,
                pixelWidth = rendered.PixelWidth,
                pixelHeight = rendered.PixelHeight,
                pngBase64 = Convert.ToBase64String(rendered.PngBytes)
            }
        });
    }

    /// <summary>
    /// Sends a line to Log subscribers, or drops it when none are attached.
    /// </summary>
    private void Report(string msg) => Log?.Invoke(msg);

    /// <summary>
    /// Disposing stops the listener and loop in the same way as Stop.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
