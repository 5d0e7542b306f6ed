/*
 * Mutable request shapes for the print service's endpoints, each a sealed class of settable
 * properties with no behaviour of its own. Reference-type fields are nullable and start as null,
 * so an omitted field stays null. The profile save and calibrate requests use nullable value
 * types, so an unset number or flag stays distinguishable from 0 or false. A few non-nullable
 * fields carry defaults instead: one copy and 203 dpi.
 */
namespace PrintComponent.Services;

public sealed class PrintApiRequest
{
    /// <summary>授权令牌。</summary>
    public string? Token { get; set; }
    /// <summary>打印通道，如 LabelMatrix，或 PDF / Image 自定义区域打印。</summary>
    public string? Channel { get; set; }
    public string? ApiPath { get; set; }
    public string? SiteKey { get; set; }
    public string? Origin { get; set; }
    /// <summary>本机打印机名。</summary>
    public string? Printer { get; set; }
    public string? TemplateId { get; set; }
    public string? Title { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    /// <summary>表格型模板数据集，如商品明细 items。</summary>
    public Dictionary<string, List<Dictionary<string, string>>>? Collections { get; set; }
    /// <summary>
    /// Defaults to 1 when unset; nothing in this class rejects zero or negative counts.
    /// </summary>
    public int Copies { get; set; } = 1;
    /// <summary>防重复打印的键。</summary>
    public string? IdempotencyKey { get; set; }
}

public sealed class TemplatePreviewApiRequest
{
    public Abstractions.Templates.TemplateDefinition? Template { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    /// <summary>
    /// Each key names a table-style dataset, whose value is a list of rows, and each row maps a
    /// field name to its text value.
    /// </summary>
    public Dictionary<string, List<Dictionary<string, string>>>? Collections { get; set; }
    /// <summary>
    /// Defaults to 203 when unset, while the millimetre offsets and rotation start at 0.
    /// </summary>
    public int Dpi { get; set; } = 203;
    public double OffsetXmm { get; set; }
    public double OffsetYmm { get; set; }
    public int RotationDegrees { get; set; }
    public string? Printer { get; set; }
    /// <summary>本机打印机名。</summary>
    public string? DeviceName { get; set; }
    /// <summary>打印通道（如 LabelMatrix）。</summary>
    public string? Channel { get; set; }
}

public sealed class ChannelBindApiRequest
{
    public string? TemplateId { get; set; }
    public string? PrinterName { get; set; }
    /// <summary>
    /// Nullable, so there are three states: bind (true), unbind (false), or not supplied (null).
    /// </summary>
    public bool? Bound { get; set; }
}

public sealed class TemplateSaveApiRequest
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Content { get; set; }
    public Abstractions.Templates.TemplateDefinition? Template { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public Dictionary<string, List<Dictionary<string, string>>>? Collections { get; set; }
}

public sealed class ProfileSaveApiRequest
{
    public string? Name { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// Every field here is nullable, so null means not supplied, which differs from an explicit 0.
    /// </summary>
    public int? Dpi { get; set; }
    public double? PaperWidthMm { get; set; }
    public double? PaperHeightMm { get; set; }
    public double? OffsetXmm { get; set; }
    public double? OffsetYmm { get; set; }
    public string? PaperDirection { get; set; }
    public int? RotationDegrees { get; set; }
    public bool? WriteRfid { get; set; }
}

public sealed class ProfileCalibrateApiRequest
{
    public string? Name { get; set; }
    public int? Dpi { get; set; }
    public double? OffsetXmm { get; set; }
    public double? OffsetYmm { get; set; }
    public int? RotationDegrees { get; set; }
    /// <summary>方案纸张宽（mm）。</summary>
    public double? WidthMm { get; set; }
    /// <summary>方案纸张高（mm）。</summary>
    public double? HeightMm { get; set; }
    public bool? Print { get; set; }
    public bool? Save { get; set; }
}
