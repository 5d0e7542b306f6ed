// Stands in for an ERP system's label endpoint, GET …/PrintLabel/index?aid=<账户ID>, which the
// ERP pull loop polls. Each GET hands out the next label queued for that aid as
// {"state":"success","info":{customer_name, customer_phone, customer_address, product_name, ts, …}},
// or info null when none is left; a request without an aid gets {"state":"error","info":"…"}.
// Labels are queued by POST to the same address (body: one info object), or read at start from a
// JSON file of the form {"<aid>": [info, …]}.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ErpServer;

public sealed class ErpLabelServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Queue<JsonObject>> _queues = new();
    private readonly object _lock = new();

    public string BaseUrl { get; }

    public ErpLabelServer(int port, string? labelsFile = null)
    {
        if (labelsFile != null)
            foreach (var (aid, list) in JsonNode.Parse(File.ReadAllText(labelsFile))!.AsObject())
                foreach (var info in list!.AsArray())
                    Enqueue(aid, info!.AsObject().DeepClone().AsObject());
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = LoopAsync();
    }

    public void Enqueue(string aid, JsonObject info)
    {
        lock (_lock)
        {
            if (!_queues.TryGetValue(aid, out var q))
                _queues[aid] = q = new Queue<JsonObject>();
            q.Enqueue(info);
        }
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            try { Handle(ctx); }
            catch { ctx.Response.StatusCode = 400; ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var aid = ctx.Request.QueryString["aid"];
        object reply;
        if (string.IsNullOrWhiteSpace(aid))
        {
            reply = new { state = "error", info = "aid 无效" };
        }
        else if (ctx.Request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            Enqueue(aid, JsonNode.Parse(reader.ReadToEnd())!.AsObject());
            reply = new { state = "success", info = (object?)null };
        }
        else
        {
            JsonObject? next = null;
            lock (_lock)
                if (_queues.TryGetValue(aid, out var q) && q.Count > 0)
                    next = q.Dequeue();
            reply = new { state = "success", info = next };
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        var port = 5090;
        string? file = null;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--file") file = args[i + 1];
        }
        using var server = new ErpLabelServer(port, file);
        Console.WriteLine($"ERP 标签接口: {server.BaseUrl}PrintLabel/index?aid=…");
        Thread.Sleep(Timeout.Infinite);
    }
}
