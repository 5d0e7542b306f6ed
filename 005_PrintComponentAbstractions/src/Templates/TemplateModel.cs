using System.Text.Json.Serialization;

namespace PrintComponent.Abstractions.Templates;

/// <summary>Renders JSON label templates to bitmaps.</summary>
public interface ITemplateRenderer
{
    /// <summary>Checks a template against its data; reports faults instead of throwing.</summary>
    TemplateValidationResult Validate(TemplateDefinition template, Dictionary<string, string>? data,
        Dictionary<string, List<Dictionary<string, string>>>? collections);

    /// <summary>Throws InvalidOperationException when the template itself is faulty.</summary>
    RenderedTemplate Render(TemplateRenderRequest request);
}

public sealed class TemplateValidationResult
{
    public bool IsValid => Errors.Count == 0;
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>A label layout in millimetres; stored and served as camelCase JSON.</summary>
public sealed class TemplateDefinition
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
    [JsonPropertyName("widthMm")] public double WidthMm { get; set; }
    [JsonPropertyName("heightMm")] public double HeightMm { get; set; }
    [JsonPropertyName("fields")] public List<TemplateFieldDefinition>? Fields { get; set; }
    [JsonPropertyName("sampleData")] public Dictionary<string, string>? SampleData { get; set; }
    [JsonPropertyName("sampleCollections")] public Dictionary<string, List<Dictionary<string, string>>>? SampleCollections { get; set; }
    [JsonPropertyName("elements")] public List<TemplateElementDefinition> Elements { get; set; } = new();
}

public sealed class TemplateFieldDefinition
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "text";
    [JsonPropertyName("required")] public bool Required { get; set; }
}

/// <summary>
/// One element: text, barcode, qr, rect, line, image (Value names a file under the asset root),
/// table (Columns over the rows of Collection) or repeat (Elements once per row of Collection,
/// RowHeightMm apart).
/// </summary>
public sealed class TemplateElementDefinition
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("xMm")] public double XMm { get; set; }
    [JsonPropertyName("yMm")] public double YMm { get; set; }
    [JsonPropertyName("widthMm")] public double WidthMm { get; set; }
    [JsonPropertyName("heightMm")] public double HeightMm { get; set; }
    [JsonPropertyName("strokeWidthMm")] public double StrokeWidthMm { get; set; }
    [JsonPropertyName("value")] public string? Value { get; set; }
    [JsonPropertyName("fontSizePt")] public double FontSizePt { get; set; }
    [JsonPropertyName("bold")] public bool Bold { get; set; }

    [JsonPropertyName("collection"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Collection { get; set; }
    [JsonPropertyName("rowHeightMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double RowHeightMm { get; set; }
    [JsonPropertyName("columns"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TemplateTableColumn>? Columns { get; set; }
    [JsonPropertyName("elements"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TemplateElementDefinition>? Elements { get; set; }
}

public sealed class TemplateTableColumn
{
    [JsonPropertyName("header")] public string Header { get; set; } = "";
    /// <summary>Cell text with {{key}} placeholders taken from the row.</summary>
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("widthMm")] public double WidthMm { get; set; }
}

public sealed class TemplateRenderRequest
{
    public TemplateDefinition Template { get; set; } = new();
    public Dictionary<string, string>? Data { get; set; }
    public Dictionary<string, List<Dictionary<string, string>>>? Collections { get; set; }
    public int Dpi { get; set; } = 203;
    public double OffsetXmm { get; set; }
    public double OffsetYmm { get; set; }
    public int RotationDegrees { get; set; }
}

/// <summary>A rendered PNG; sizes describe the bitmap after rotation.</summary>
public sealed class RenderedTemplate
{
    public byte[] PngBytes { get; set; } = Array.Empty<byte>();
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public int Dpi { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
}
