using System.Text;
using System.Text.Json;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Tests;

/// <summary>The local print API over HTTP, with the back end joined as App.OnStartup joins it.</summary>
[Collection("cups")]
public sealed class LocalApiTests : IClassFixture<LocalApiTests.Server>
{
    private const string Printer = "Godex-G500";
    private const string SiteOrigin = "https://erp.printvendor.example";
    private readonly Server _s;

    public LocalApiTests(Server s) => _s = s;

    /// <summary>One back end and client shared by the tests of this class.</summary>
    public sealed class Server : IAsyncLifetime
    {
        public BackEnd B { get; private set; } = null!;
        public HttpClient Http { get; } = new();
        public string Token => B.ApiConfig.Snapshot.Token;

        public async Task InitializeAsync()
        {
            B = await BackEnd.StartAsync();
            Http.BaseAddress = new Uri(B.PrintApi.BaseUrl);
        }

        public async Task DisposeAsync()
        {
            Http.Dispose();
            await B.DisposeAsync();
        }
    }

    private async Task<(int Code, JsonElement Json, HttpResponseMessage Res)> Call(string method, string path,
        object? body = null, bool token = true, string? origin = null, string? idempotencyKey = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path);
        if (token) req.Headers.Add("X-Print-Token", _s.Token);
        if (origin is not null) req.Headers.Add("Origin", origin);
        if (idempotencyKey is not null) req.Headers.Add("Idempotency-Key", idempotencyKey);
        if (body is not null)
            req.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var res = await _s.Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        return ((int)res.StatusCode, text.StartsWith('{') ? JsonDocument.Parse(text).RootElement.Clone() : default, res);
    }

    private static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    private Task Bind(string channel, string templateId) =>
        Call("PATCH", "/api/channels/" + channel, new { printerName = Printer, templateId });

    private async Task<string> Print(string channel, string title, string? key = null)
    {
        var (code, json, _) = await Call("POST", "/api/print/" + channel, new { title, data = new { title, name = title, orderNo = "SO-1", barcode = "123456", qr = "q" } }, idempotencyKey: key);
        Assert.Equal(202, code);
        return Str(json, "jobId");
    }

    private async Task<JsonElement> WaitJob(string id)
    {
        for (var i = 0; ; i++)
        {
            var (_, json, _) = await Call("GET", "/api/jobs/" + id);
            if (Str(json.GetProperty("job"), "statusCode") is "spooled" or "succeeded" or "failed" or "cancelled" || i == 120)
                return json;
            await Task.Delay(250);
        }
    }

    private static bool Printed(JsonElement job) => Str(job.GetProperty("job"), "statusCode") is "spooled" or "succeeded";

    private static object Label(double widthMm) => new
    {
        widthMm,
        heightMm = 20,
        fields = new[] { new { key = "name", label = "名称", type = "text", required = true } },
        sampleData = new { name = "样品" },
        elements = new[] { new { type = "text", xMm = 1, yMm = 1, widthMm = 30, heightMm = 6, value = "{{name}}", fontSizePt = 10 } }
    };

    private static void AssertPng(string base64) =>
        Assert.Equal("PNG", Encoding.ASCII.GetString(Convert.FromBase64String(base64), 1, 3));

    [Fact]
    public async Task HealthIsOpen_OtherRoutesNeedTheToken()
    {
        var (health, json, _) = await Call("GET", "/health", token: false);
        Assert.Equal((200, "ok"), (health, Str(json, "status")));
        Assert.Equal(401, (await Call("GET", "/api/capabilities", token: false)).Code);
        var (caps, capsJson, _) = await Call("GET", "/api/v1/capabilities");
        Assert.Equal(200, caps);
        Assert.Equal(_s.B.ApiConfig.Snapshot.Port, capsJson.GetProperty("listener").GetProperty("port").GetInt32());
    }

    [Fact]
    public async Task ForeignOriginsAreRefused_SiteOriginsGetCorsAndPreflight()
    {
        Assert.Equal(403, (await Call("GET", "/api/capabilities", origin: "https://elsewhere.example")).Code);
        var (pre, _, preRes) = await Call("OPTIONS", "/api/print/default", token: false, origin: SiteOrigin);
        Assert.Equal(204, pre);
        Assert.Equal(SiteOrigin, preRes.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var (code, _, res) = await Call("GET", "/api/capabilities", origin: SiteOrigin);
        Assert.Equal(200, code);
        Assert.Contains("X-Print-Token", res.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }

    [Fact]
    public async Task PrintersProbeQueuesAndDiagnostics()
    {
        var (_, printers, _) = await Call("GET", "/api/printers");
        Assert.Contains(printers.GetProperty("printers").EnumerateArray(), p => Str(p, "name") == Printer);
        var (found, probe, _) = await Call("POST", $"/api/printers/{Printer}/probe");
        Assert.Equal((200, Printer), (found, Str(probe.GetProperty("probe"), "PrinterName")));
        Assert.Equal(404, (await Call("POST", "/api/printers/no-such-printer/probe")).Code);
        var (_, queues, _) = await Call("GET", "/api/queues");
        Assert.Equal("per-printer-serial", Str(queues, "strategy"));
        var (diag, diagJson, _) = await Call("GET", "/api/diagnostics");
        Assert.Equal(200, diag);
        Assert.True(diagJson.GetProperty("installed_printers").GetInt32() >= 1);
    }

    [Fact]
    public async Task ProfilesAreSavedListedAndCalibrated()
    {
        Assert.Equal(400, (await Call("PUT", "/api/profiles/shelf-1", new { dpi = 300, rotationDegrees = 45 })).Code);
        var (saved, _, _) = await Call("PUT", "/api/profiles/shelf-1", new { dpi = 300, offsetXmm = 1.5, rotationDegrees = 90 });
        Assert.Equal(200, saved);
        var (_, one, _) = await Call("GET", "/api/profiles/shelf-1");
        Assert.Equal(300, one.GetProperty("profile").GetProperty("dpi").GetInt32());
        var (_, all, _) = await Call("GET", "/api/profiles");
        Assert.Contains(all.GetProperty("profiles").EnumerateArray(), p => Str(p, "device_name") == "shelf-1");
        var (cal, calJson, _) = await Call("POST", "/api/profiles/shelf-1/calibrate", "");
        Assert.Equal((200, "CALIBRATE_PREVIEW"), (cal, Str(calJson, "code")));
        var raster = calJson.GetProperty("raster");
        Assert.Equal(300, raster.GetProperty("dpi").GetInt32());
        AssertPng(Str(raster, "pngBase64"));
    }

    [Fact]
    public async Task ChannelsAreListedBoundAndTested()
    {
        var (_, list, _) = await Call("GET", "/api/channels");
        Assert.Contains(list.GetProperty("channels").EnumerateArray(), c => Str(c, "api_path") == "printer2");
        Assert.Equal(404, (await Call("PATCH", "/api/channels/printer2", new { templateId = "no-such-template" })).Code);
        var (patched, bound, _) = await Call("PATCH", "/api/channels/printer2", new { printerName = Printer, templateId = "label-json-demo" });
        Assert.Equal(200, patched);
        Assert.True(bound.GetProperty("channel").GetProperty("bound").GetBoolean());
        var (_, one, _) = await Call("GET", "/api/channels/printer2");
        Assert.Equal(("Godex-G500", "label-json-demo"), (Str(one.GetProperty("channel"), "printer"), Str(one.GetProperty("template"), "id")));
        var (test, testJson, _) = await Call("POST", "/api/channels/printer2/test", "");
        Assert.Equal((202, "TEST_QUEUED"), (test, Str(testJson, "code")));
    }

    [Fact]
    public async Task TemplatesAreRevisedRolledBackValidatedAndPreviewed()
    {
        var (created, c, _) = await Call("PUT", "/api/templates/Shelf-Label", new { name = "货架标签", template = Label(40) });
        Assert.Equal((201, 1), (created, c.GetProperty("revision").GetInt32()));
        var (revised, r, _) = await Call("PUT", "/api/templates/shelf-label", new { template = Label(50) });
        Assert.Equal((200, 2), (revised, r.GetProperty("revision").GetInt32()));
        var (_, got, _) = await Call("GET", "/api/templates/shelf-label");
        Assert.Equal(1, got.GetProperty("template").GetProperty("revisions")[0].GetProperty("revision").GetInt32());
        var (rolled, rb, _) = await Call("POST", "/api/templates/shelf-label/rollback", new { revision = 1 });
        Assert.Equal((200, 3), (rolled, rb.GetProperty("revision").GetInt32()));
        Assert.Contains("\"widthMm\": 40", _s.B.ApiConfig.GetTemplate("shelf-label")!.Content);

        Assert.Equal(422, (await Call("POST", "/api/templates/validate", new { template = new { widthMm = 0, heightMm = 0, elements = new[] { new { type = "circle" } } } })).Code);
        var (pv, preview, _) = await Call("POST", "/api/templates/preview", new { template = Label(40) });
        Assert.Equal(200, pv);
        AssertPng(Str(preview, "png_base64"));
    }

    [Fact]
    public async Task SitesAreListed()
    {
        var (_, json, _) = await Call("GET", "/api/sites");
        Assert.Contains(json.GetProperty("sites").EnumerateArray(), s => Str(s, "origin") == SiteOrigin);
    }

    [Fact]
    public async Task JsonLabelPrintReachesThePrinter()
    {
        // A 57 x 20 mm label gives a page size that no other test prints.
        await Call("PUT", "/api/templates/label-57", new { template = Label(57) });
        await Bind("printer3", "label-57");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var before = Directory.GetFiles(dir);
        Assert.True(Printed(await WaitJob(await Print("printer3", "api-json"))));
        var sizes = "";
        for (var i = 0; i < 100 && !sizes.Contains("161 x 56 pts"); i++)
        {
            await Task.Delay(100);
            sizes = string.Join("\n", Directory.GetFiles(dir, "*.pdf").Except(before).Select(PdfInfo));
        }
        Assert.Contains("161 x 56 pts", sizes);
    }

    private static string PdfInfo(string pdf)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdfinfo", new[] { pdf }) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        return p.StandardOutput.ReadToEnd();
    }

    [Fact]
    public async Task TextPrint_DryRunListsMissingFields_PreviewWritesAFile()
    {
        await Bind("default", "default");
        await Print("default", "api-text");
        var (_, dry, _) = await Call("POST", "/api/print/default/dry-run", new { data = new { title = "t" } });
        Assert.Equal(new[] { "barcode", "content", "orderNo" }, dry.GetProperty("missingFields").EnumerateArray().Select(e => e.GetString()));
        var (pv, preview, _) = await Call("POST", "/api/print/default/preview", new { data = new { title = "预览标题" } });
        Assert.Equal(200, pv);
        Assert.Contains("预览标题", File.ReadAllText(Str(preview, "file")));
    }

    [Fact]
    public async Task PrintErrorsAnswerTheirCodes()
    {
        await Call("PATCH", "/api/channels/printer4", new { printerName = Printer, bound = false });
        var (unbound, u, _) = await Call("POST", "/api/print/printer4", "{}");
        Assert.Equal((400, "4"), (unbound, Str(u, "code")));
        // The bind route refuses unknown templates, so a template gone since binding is set up in the store.
        var ch = _s.B.ApiConfig.FindChannel("printer5")!;
        (ch.PrinterName, ch.Bound, ch.TemplateId) = (Printer, true, "removed-template");
        _s.B.ApiConfig.UpsertChannel(ch);
        var (missing, m, _) = await Call("POST", "/api/print/printer5", "{}");
        Assert.Equal((404, "3"), (missing, Str(m, "code")));
        Assert.Equal(400, (await Call("POST", "/api/print/printer5", "{not json")).Code);
        Assert.Equal(413, (await Call("POST", "/api/print/printer5", new string(' ', 1024 * 1024 + 1))).Code);
    }

    [Fact]
    public async Task SameIdempotencyKeyGivesTheSameJob()
    {
        await Bind("printer3", "label-json-demo");
        var key = Guid.NewGuid().ToString("N");
        Assert.Equal(await Print("printer3", "api-idem", key), await Print("printer3", "api-idem", key));
    }

    [Fact]
    public async Task JobsAreListedCancelledAndReprinted()
    {
        await Bind("printer3", "label-json-demo");
        // Tasks whose raster cannot be read fail only after their retries, holding the printer's
        // serial lane meanwhile, so the job printed next still waits when it is cancelled.
        var optimizer = _s.B.Services.GetRequired<IPrintOptimizer>();
        for (var i = 0; i < 2; i++)
            optimizer.EnqueuePrint(new PrintTaskRequestDto { PrinterName = Printer, RasterPng = new byte[] { 0 }, RasterWidthMm = 1, RasterHeightMm = 1 });
        var waiting = await Print("printer3", "api-jobs");
        Assert.Equal(200, (await Call("POST", $"/api/jobs/{waiting}/cancel", "")).Code);
        Assert.Equal(409, (await Call("POST", $"/api/jobs/{waiting}/cancel", "")).Code);
        var (_, jobs, _) = await Call("GET", "/api/jobs");
        Assert.Contains(jobs.GetProperty("jobs").EnumerateArray(), j => Str(j, "jobId") == waiting && Str(j, "statusCode") == "cancelled");

        var first = await Print("printer3", "api-jobs");
        var done = await WaitJob(first);
        Assert.Contains(done.GetProperty("events").EnumerateArray(), e => Str(e, "StatusCode") == "printing");
        var (re, reprint, _) = await Call("POST", $"/api/jobs/{first}/reprint", "");
        Assert.Equal(202, re);
        Assert.NotEqual(first, Str(reprint, "job_id"));
        Assert.True(Printed(await WaitJob(Str(reprint, "job_id"))));
    }

    [Fact]
    public async Task RequestLogListsShowsAndClears()
    {
        await Bind("default", "default");
        await Call("POST", "/api/print/default/dry-run", new { title = "logged" });
        var (_, list, _) = await Call("GET", "/api/requests?limit=5");
        var first = list.GetProperty("requests")[0];
        Assert.Equal(("dry-run", "logged"), (Str(first, "action"), Str(first, "title")));
        var (one, _, _) = await Call("GET", "/api/requests/" + Str(first, "id"));
        Assert.Equal(200, one);
        Assert.Equal(200, (await Call("DELETE", "/api/requests")).Code);
        var (_, empty, _) = await Call("GET", "/api/requests");
        Assert.Equal(0, empty.GetProperty("requests").GetArrayLength());
    }

    [Fact]
    public void MalformedConfigIsKeptBesideTheRecreatedDefaults()
    {
        using var dir = new TempDir();
        var broken = "{\"Token\":\"kept-token\",\"Channels\":[";
        File.WriteAllText(dir.Sub("api-config.json"), broken);
        var store = new PrintComponent.Services.ApiConfigStore(dir.Sub("api-config.json"));
        Assert.NotEqual("kept-token", store.Snapshot.Token);
        Assert.Equal(broken, File.ReadAllText(dir.Sub("api-config.json.bad")));
    }
}
