using System.Text.Json.Nodes;
using ErpServer;
using PrintComponent.Abstractions.Services;
using PrintComponent.Services;

namespace PrintComponent.Tests;

[Collection("cups")]
public class ErpPullTests
{
    private static async Task<bool> WaitUntil(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (done()) return true;
        return done();
    }

    [Fact]
    public async Task PulledLabelIsPrintedThroughItsChannelOncePerTs()
    {
        await using var b = await BackEnd.StartAsync();
        using var erp = new ErpLabelServer(BackEnd.FreePort());
        var label = JsonNode.Parse("""
            {"customer_name":"张三","customer_phone":"13800138000","customer_address":"某某路1号",
             "product_name":"足金,戒指,9.140","ts":1717000000001}
            """)!.AsObject();
        // The ERP is never told a label was printed, so it may hand the same record out again.
        erp.Enqueue("7", label);
        erp.Enqueue("7", label.DeepClone().AsObject());
        var channel = b.ApiConfig.UpsertChannel(new ApiPrinterChannel
        {
            ApiPath = "erp", PrinterName = "Godex-G500", TemplateId = "erp-label-json", Bound = true
        });
        var source = b.ApiConfig.Snapshot.ErpPulls[0];
        source.PullUrl = erp.BaseUrl + "PrintLabel/index?aid=7";
        source.ChannelKey = channel.ApiPath;
        source.Enabled = true;
        source.IntervalSeconds = 1;
        b.ApiConfig.UpsertErpPull(source);

        var optimizer = b.Services.GetRequired<IPrintOptimizer>();
        Assert.True(await WaitUntil(() =>
            b.ErpPull.RecentEvents().Any(e => e.SkippedDuplicate) && b.ErpPull.GetStatus().LastJobAt != null),
            string.Join("\n", b.ErpPull.RecentEvents().Select(e => e.Message)));

        var printed = Assert.Single(b.ErpPull.RecentEvents(), e => e.JobId != null);
        Assert.Equal("ts:1717000000001", printed.Fingerprint);
        var task = optimizer.GetTask(printed.JobId!)!;
        Assert.Contains(task.StatusCode, new[] { "spooled", "succeeded" });
        Assert.Equal("Godex-G500", task.PrinterName);
        Assert.Equal("erp-label-json", task.TemplateId);
        Assert.Contains(b.PrintApi.Requests.Recent(), r => r.Action == "erp-pull" && r.JobId == printed.JobId);

        var status = b.ErpPull.GetStatus();
        Assert.Equal("张三", status.LastCustomer);
        Assert.Equal("ERP: 张三", status.Summary);
        Assert.Equal(0, status.ConsecutiveFailures);
        Assert.Contains("ts:1717000000001", File.ReadAllText(b.Dir.Sub("erp-dedup.json")));
    }

    [Fact]
    public async Task DiagnosticsReportBrokenBindingsAndRepairMendsProfilesChannelsAndPaper()
    {
        await using var b = await BackEnd.StartAsync();
        var printers = b.Services.GetRequired<IPrinterService>();
        var optimizer = b.Services.GetRequired<IPrintOptimizer>();
        // A channel whose printer is gone, and a printer profile that no channel uses.
        b.ApiConfig.UpsertChannel(new ApiPrinterChannel
        {
            ApiPath = "lost", PrinterName = "Zebra-Gone", TemplateId = "erp-label-json", Bound = true
        });
        b.PrinterProfiles.Upsert(new AppPrinterProfile { Name = "Godex", DeviceName = "Godex-G500" });

        BindingDiagnostics.Report Collect() => BindingDiagnostics.Collect(b.ApiConfig.Snapshot, b.PrinterProfiles,
            printers, optimizer, b.ErpPull.GetStatus(), b.PrintApi.IsRunning, b.PrintApi.BaseUrl);
        var report = Collect();
        Assert.False(report.Ok);
        Assert.Equal("lost（打印机缺失）", Assert.Single(report.BrokenChannels));
        Assert.Equal(("lost", "Zebra-Gone"), Assert.Single(report.ChannelsMissingProfile));
        Assert.Equal(("Godex", "Godex-G500"), Assert.Single(report.ProfilesWithoutChannel));

        var actions = BindingDiagnostics.Repair(b.ApiConfig, b.PrinterProfiles, report);
        Assert.Contains("补 Profile：Zebra-Gone", actions);
        Assert.Contains("补通道：Godex-G500", actions);
        var zebra = b.PrinterProfiles.GetByDevice("Zebra-Gone")!;
        Assert.Equal((60.0, 40.0), (zebra.PaperWidthMm, zebra.PaperHeightMm));
        report = Collect();
        Assert.Empty(report.ChannelsMissingProfile);
        Assert.Empty(report.ProfilesWithoutChannel);
        // A missing printer can only be mended by hand.
        Assert.Single(report.BrokenChannels);

        // The repaired Godex channel prints a text template; binding a 60×40 JSON template makes
        // its unset paper a mismatch, which the sync mends once.
        var godex = b.ApiConfig.Snapshot.Channels.Single(c => c.PrinterName == "Godex-G500");
        godex.TemplateId = "erp-label-json";
        b.ApiConfig.UpsertChannel(godex);
        Assert.Equal("Godex-G500: 模版 60×40mm vs 纸张 ?×?mm", Assert.Single(Collect().PaperMismatches));
        Assert.Equal("同步纸张：1 台打印机 ← 模版尺寸", BindingDiagnostics.SyncPaperFromTemplates(b.ApiConfig, b.PrinterProfiles));
        var profile = b.PrinterProfiles.GetByDevice("Godex-G500")!;
        Assert.Equal((60.0, 40.0), (profile.PaperWidthMm, profile.PaperHeightMm));
        Assert.Empty(Collect().PaperMismatches);
        Assert.Equal("", BindingDiagnostics.SyncPaperFromTemplates(b.ApiConfig, b.PrinterProfiles));
    }
}
