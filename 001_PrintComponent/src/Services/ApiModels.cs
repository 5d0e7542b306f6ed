namespace PrintComponent.Services;

// api-config.json is read and written with default System.Text.Json options, so these property
// names are the JSON keys. Every copy in ApiConfigStore is a JSON round trip, so ids are plain
// settable properties: a clone must keep the id it was given.

/// <summary>本地打印 API 配置（api-config.json 的根）。</summary>
public sealed class ApiConfigModel
{
    // A file without the key reads as version 1 and passes every upgrade step in EnsureDefaults.
    public int SchemaVersion { get; set; } = 1;
    // EnsureDefaults never switches the API on, so a first run must find it on.
    public bool Enabled { get; set; } = true;
    public int Port { get; set; }
    public string Token { get; set; } = "";
    public bool AllowCorsAll { get; set; }
    public bool AllowRequestOverrides { get; set; }
    public List<ApiPrinterChannel> Channels { get; set; } = new();
    public List<ApiSiteBinding> Sites { get; set; } = new();
    public List<PrintTemplateInfo> Templates { get; set; } = new();
    public List<ErpPullSource> ErpPulls { get; set; } = new();
}

/// <summary>打印通道：本机 API 路径 → 打印机 + 模版。</summary>
public sealed class ApiPrinterChannel
{
    // New channels never set an id but are looked up by it; request paths are lower-cased, so
    // the generated id is lowercase hex.
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string ApiPath { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public string TemplateId { get; set; } = "default";
    public bool Enabled { get; set; } = true;
    public bool Bound { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>打印模版（text / json）。</summary>
public sealed class PrintTemplateInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "text";
    public string Content { get; set; } = "";
    // Seeded templates never pass through ApplyTemplateRevision, so they show this value.
    public int Revision { get; set; } = 1;
    /// <summary>历史版本，新的在前。</summary>
    public List<PrintTemplateRevision>? Revisions { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

/// <summary>模版历史版本。</summary>
public sealed class PrintTemplateRevision
{
    public int Revision { get; set; }
    public string Content { get; set; } = "";
    public string Type { get; set; } = "text";
    public DateTime SavedAt { get; set; }
}

/// <summary>ERP 站点绑定（siteKey / Origin → 默认通道、打印机、模版）。</summary>
public sealed class ApiSiteBinding
{
    public string SiteKey { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string Origin { get; set; } = "";
    public string? DefaultChannelId { get; set; }
    public string? DefaultPrinter { get; set; }
    public string? DefaultTemplateId { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>ERP 拉取源（GET PullUrl，须带 aid）。</summary>
public sealed class ErpPullSource
{
    // The id keys the persisted dedup history, so it is generated once and stored.
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string PullUrl { get; set; } = "";
    /// <summary>通道 ApiPath 或 Id。</summary>
    public string ChannelKey { get; set; } = "";
    public bool Enabled { get; set; }
    public int IntervalSeconds { get; set; } = 2;
    public string Note { get; set; } = "";
}

/// <summary>ERP 返回的一条待打标签（info）。</summary>
public sealed class ErpLabelInfo
{
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerAddress { get; set; }
    public string? ProductName { get; set; }
    public long? Ts { get; set; }
    /// <summary>约定之外的 info 键。</summary>
    public Dictionary<string, string?>? Extra { get; set; }
}

/// <summary>商品行：材质,规格,克重。</summary>
public sealed class ErpProductLine
{
    public string Caizhi { get; set; } = "";
    public string Guige { get; set; } = "";
    public string Weight { get; set; } = "";
}

/// <summary>POST /api/templates/validate 的请求体。</summary>
public sealed class TemplateValidationApiRequest
{
    public Abstractions.Templates.TemplateDefinition? Template { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public Dictionary<string, List<Dictionary<string, string>>>? Collections { get; set; }
}
