/*
 * Checks each enabled, bound print channel against the installed printers, the saved printer
 * profiles and the configured templates, and returns a Report of faults, hints and a readable
 * binding matrix. Collect builds that Report, and Repair takes a Report from Collect to create
 * missing profiles and channels. Repair then calls SyncPaperFromTemplates, which copies JSON
 * template sizes into printer profiles. TryReadTemplateSize is shared by the mismatch check and
 * the sync, so both read the template's widthMm and heightMm the same way. A report may be older
 * than the stores it describes, so Repair checks profiles again before it creates one.
 */
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;
using System.Text.Json;

namespace PrintComponent.Services;

/// <summary>判断当前生效的绑定表是否失效，并给出面板/ERP/队列侧应打印的诊断文本。</summary>
public static class BindingDiagnostics
{
    /// <summary>
    /// Mutable result of Collect: the counts are set when it is created, and the lists are filled
    /// during the channel and profile passes.
    /// </summary>
    public sealed class Report
    {
        public int PrinterCount { get; set; }
        public int OnlinePrinterCount { get; set; }
        public int ProfileCount { get; set; }
        public int BoundChannelCount { get; set; }
        public int TemplateCount { get; set; }
        public List<string> BrokenChannels { get; } = new();
        public List<(string ApiPath, string PrinterName)> ChannelsMissingProfile { get; } = new();
        public List<(string ProfileName, string DeviceName)> ProfilesWithoutChannel { get; } = new();
        public List<string> Hints { get; } = new();
        public bool ApiRunning { get; set; }
        public string? ApiBaseUrl { get; set; }
        public bool TokenConfigured { get; set; }
        public ErpPullStatus? Erp { get; set; }
        /// <summary>
        /// ProfilesWithoutChannel is not part of this check. Three or more ERP failures make Ok
        /// false even when no ERP source is enabled, although the matching hint needs EnabledCount
        /// &gt; 0.
        /// </summary>
        public bool Ok => BrokenChannels.Count == 0
                       && ChannelsMissingProfile.Count == 0
                       && PaperMismatches.Count == 0
                       && Hints.Count == 0
                       && (Erp == null || Erp.ConsecutiveFailures < 3);
        public IReadOnlyList<PrinterQueueSnapshotDto> Queues { get; set; } = Array.Empty<PrinterQueueSnapshotDto>();
        public List<string> BindingMatrix { get; } = new();
        /// <summary>模版 JSON 纸尺寸与绑定打印机登记纸张不一致。</summary>
        public List<string> PaperMismatches { get; } = new();
    }

    public static Report Collect(ApiConfigModel cfg, AppPrinterStore profiles, IPrinterService printers,
        IPrintOptimizer optimizer, ErpPullStatus? erp = null, bool apiRunning = false, string? apiBaseUrl = null)
    {
        // The printer list and the queue snapshot are each read once and reused for every channel
        // below.
        var installed = printers.GetInstalledPrinters();
        var savedProfiles = profiles.Items;
        var r = new Report
        {
            PrinterCount = installed.Count,
            OnlinePrinterCount = installed.Count(p => p.IsOnline),
            ProfileCount = savedProfiles.Count,
            BoundChannelCount = cfg.Channels.Count(c => c.Enabled && c.Bound),
            TemplateCount = cfg.Templates.Count,
            Queues = optimizer.GetQueueSnapshot(),
            Erp = erp,
            ApiRunning = apiRunning,
            ApiBaseUrl = apiBaseUrl,
            TokenConfigured = !string.IsNullOrWhiteSpace(cfg.Token)
        };
        // These hints are independent, so several can be added for the same setup.
        if (!apiRunning)
            r.Hints.Add("本地打印 API 未运行，请到「API配置 → 服务」启用并保存重启。");
        if (r.BoundChannelCount == 0)
            r.Hints.Add("尚无已绑定通道：请选打印机、填本机路径与 ERP 地址后点「绑定」。");
        if (cfg.Templates.Count == 0)
            r.Hints.Add("无打印模版：请导入古法 .qdf 转为软件模版，或在「打印模版」新建。");
        if (!r.TokenConfigured)
            r.Hints.Add("Token 为空：网页对接时建议设置 Token。");

        foreach (var c in cfg.Channels.Where(x => x.Enabled && x.Bound))
        {
            // Printers and templates are matched by name or Id, ignoring case.
            bool printerOk = installed.Any(p => string.Equals(p.Name, c.PrinterName, StringComparison.OrdinalIgnoreCase));
            var tpl = cfg.Templates.FirstOrDefault(t => string.Equals(t.Id, c.TemplateId, StringComparison.OrdinalIgnoreCase));
            bool tplOk = tpl != null;
            if (!printerOk || !tplOk)
                r.BrokenChannels.Add($"{c.ApiPath}（{(printerOk ? "" : "打印机缺失")}{(!printerOk && !tplOk ? "，" : "")}{(tplOk ? "" : "模版缺失")}）");
            // Channels with no printer name skip the profile check entirely.
            if (!string.IsNullOrWhiteSpace(c.PrinterName)
                && savedProfiles.All(p => !string.Equals(p.DeviceName, c.PrinterName, StringComparison.OrdinalIgnoreCase)))
                r.ChannelsMissingProfile.Add((c.ApiPath, c.PrinterName!));
            var profile = string.IsNullOrWhiteSpace(c.PrinterName)
                ? null
                : profiles.GetByDevice(c.PrinterName);
            var tplName = tpl?.Name ?? c.TemplateId ?? "—";
            double tW = 0, tH = 0;
            // Only JSON templates are sized; other templates keep 0×0, which hides the template
            // size in the matrix and skips the mismatch check.
            if (tpl != null && LocalPrintApiServer.IsJsonTemplate(tpl))
                TryReadTemplateSize(tpl.Content, out tW, out tH);
            // A missing profile or a DPI outside 72..1200 is shown as 203; for example, a stored
            // DPI of 50 appears as 203.
            int dpi = profile?.Dpi is >= 72 and <= 1200 ? profile.Dpi : 203;
            double pW = profile?.PaperWidthMm ?? 0, pH = profile?.PaperHeightMm ?? 0;
            r.BindingMatrix.Add(
                $"{c.PrinterName ?? "?"}  →  /api/print/{c.ApiPath}  →  {tplName}  →  DPI {dpi}"
                + (tW > 0 ? $"  模版{tW:0.#}×{tH:0.#}mm" : "")
                + (pW > 0 ? $"  纸{pW:0.#}×{pH:0.#}mm" : "  纸未设"));
            // A mismatch needs a readable template size and an existing profile. Each side allows
            // 1 mm, so a 100×150 template against 100×150.8 paper passes, but against 100×151.5 it
            // fails. Unset paper (0) always counts as a mismatch.
            if (tW > 0 && tH > 0 && profile != null
                && (pW <= 0 || pH <= 0 || Math.Abs(pW - tW) > 1.0 || Math.Abs(pH - tH) > 1.0))
                r.PaperMismatches.Add($"{c.PrinterName}: 模版 {tW:0.##}×{tH:0.##}mm vs 纸张 {(pW <= 0 ? "?" : pW.ToString("0.##"))}×{(pH <= 0 ? "?" : pH.ToString("0.##"))}mm");
        }

        foreach (var p in savedProfiles)
        {
            // A profile counts as covered only if an enabled, bound channel names its device,
            // ignoring case.
            if (cfg.Channels.Where(c => c.Enabled && c.Bound).All(c => !string.Equals(c.PrinterName, p.DeviceName, StringComparison.OrdinalIgnoreCase)))
                r.ProfilesWithoutChannel.Add((p.Name, p.DeviceName));
        }

        // The ERP hint needs at least one enabled source and three or more failures in a row.
        if (erp != null && erp.EnabledCount > 0 && erp.ConsecutiveFailures >= 3)
            r.Hints.Add($"ERP 连续失败 {erp.ConsecutiveFailures} 次：{erp.LastError}");
        if (r.PaperMismatches.Count > 0)
            r.Hints.Add($"有 {r.PaperMismatches.Count} 处模版尺寸与纸张不一致，可用「同步纸张」修复。");
        return r;
    }

    /// <summary>
    /// Returns true only when both sizes are positive. The out values can still hold a size that
    /// was read even when the result is false. Invalid JSON and non-numeric values are caught and
    /// return false.
    /// </summary>
    private static bool TryReadTemplateSize(string? content, out double widthMm, out double heightMm)
    {
        widthMm = heightMm = 0;
        if (string.IsNullOrWhiteSpace(content)) return false;
        try
        {
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            if (root.TryGetProperty("widthMm", out var w)) widthMm = w.GetDouble();
            if (root.TryGetProperty("heightMm", out var h)) heightMm = h.GetDouble();
            return widthMm > 0 && heightMm > 0;
        }
        catch { return false; }
    }

    /// <summary>为缺 Profile 的通道补建 Profile，为无通道的 Profile 补建通道，并按模版同步纸张尺寸。</summary>
    public static string Repair(ApiConfigStore api, AppPrinterStore profiles, Report report)
    {
        var actions = new List<string>();
        // Grouping by printer name, ignoring case, creates one profile per printer even when
        // several channels point to it.
        foreach (var (_, printerName) in report.ChannelsMissingProfile.GroupBy(x => x.PrinterName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            // The store is checked again because the report may predate profiles added since.
            if (profiles.GetByDevice(printerName) != null) continue;
            profiles.Upsert(new AppPrinterProfile
            {
                Name = printerName,
                DeviceName = printerName,
                Model = "自动补建",
                Dpi = 203,
                PaperDirection = "BROAD_SIDE_FIRST",
                CreatedAt = DateTime.Now
            });
            actions.Add("补 Profile：" + printerName);
        }
        // Each profile listed in the report gets a channel from UpsertChannelForPrinter, and the
        // resulting ApiPath is logged.
        foreach (var (_, deviceName) in report.ProfilesWithoutChannel)
        {
            var ch = api.UpsertChannelForPrinter(deviceName);
            actions.Add("补通道：" + deviceName + " → /api/print/" + ch.ApiPath);
        }
        // Sync runs after the profile pass so the profiles just created can also receive template
        // sizes.
        var syncMsg = SyncPaperFromTemplates(api, profiles);
        if (!string.IsNullOrWhiteSpace(syncMsg)) actions.Add(syncMsg);
        return actions.Count == 0 ? "没有可自动修复的项（失效通道需手动改打印机/模板）。"
            : string.Join("\n", actions);
    }

    /// <summary>用绑定模版的 JSON 纸尺寸更新打印机 Profile。</summary>
    public static string SyncPaperFromTemplates(ApiConfigStore api, AppPrinterStore profiles)
    {
        var cfg = api.Snapshot;
        var synced = 0;
        // Unlike Collect, this pass does not require Enabled, so disabled bound channels also sync
        // their printers.
        foreach (var c in cfg.Channels.Where(c => c.Bound && !string.IsNullOrWhiteSpace(c.PrinterName)))
        {
            var tpl = cfg.Templates.FirstOrDefault(t => string.Equals(t.Id, c.TemplateId, StringComparison.OrdinalIgnoreCase));
            if (tpl == null || !LocalPrintApiServer.IsJsonTemplate(tpl)) continue;
            if (!TryReadTemplateSize(tpl.Content, out var tw, out var th)) continue;
            var profile = profiles.GetByDevice(c.PrinterName!);
            if (profile == null) continue;
            // Sizes within 0.05 mm are left unchanged. If two channels share a printer with
            // different templates, the later one wins, and synced counts each write, not each
            // distinct printer.
            if (Math.Abs(profile.PaperWidthMm - tw) < 0.05 && Math.Abs(profile.PaperHeightMm - th) < 0.05) continue;
            profile.PaperWidthMm = tw;
            profile.PaperHeightMm = th;
            profiles.Upsert(profile);
            synced++;
        }
        return synced == 0 ? "" : $"同步纸张：{synced} 台打印机 ← 模版尺寸";
    }
}
