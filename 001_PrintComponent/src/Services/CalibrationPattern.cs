/*
 * Builds a calibration label template and the placeholder values its text expects. The label has
 * an inset border, a crosshair through the centre, a header showing the device, and a footer
 * showing DPI, X/Y offsets and rotation. Build and SampleData share the keys device, dpi, ox, oy
 * and rot.
 */
using PrintComponent.Abstractions.Templates;

namespace PrintComponent.Services;

/// <summary>生成校准用标签模版。</summary>
public static class CalibrationPattern
{
    public static TemplateDefinition Build(double widthMm, double heightMm)
    {
        // Each side is raised to at least 10 mm, so a 5×40 request becomes 10×40 and derived sizes
        // such as widthMm - 3 stay positive.
        widthMm = Math.Max(10, widthMm);
        heightMm = Math.Max(10, heightMm);
        var midX = widthMm / 2;
        var midY = heightMm / 2;
        return new TemplateDefinition
        {
            SchemaVersion = 1,
            WidthMm = widthMm,
            HeightMm = heightMm,
            Elements =
            [
                new TemplateElementDefinition { Type = "rect", XMm = 0.5, YMm = 0.5, WidthMm = Math.Max(1, widthMm - 1), HeightMm = Math.Max(1, heightMm - 1), StrokeWidthMm = 0.4 },
                new TemplateElementDefinition { Type = "line", XMm = 1, YMm = midY, WidthMm = widthMm - 2, HeightMm = 0.2, StrokeWidthMm = 0.25 },
                new TemplateElementDefinition { Type = "line", XMm = midX, YMm = 1, WidthMm = 0.2, HeightMm = heightMm - 2, StrokeWidthMm = 0.25 },
                new TemplateElementDefinition { Type = "text", XMm = 1.5, YMm = 1.5, WidthMm = widthMm - 3, HeightMm = 5, Value = "校准 {{device}}", FontSizePt = 8, Bold = true },
                new TemplateElementDefinition { Type = "text", XMm = 1.5, YMm = heightMm - 6.5, WidthMm = widthMm - 3, HeightMm = 5, Value = "DPI={{dpi}} OX={{ox}} OY={{oy}} R={{rot}}", FontSizePt = 7 }
            ]
        };
    }

    /// <summary>
    /// Keys ignore case, and offsets keep at most two decimals, so 1.234 becomes "1.23".
    /// </summary>
    public static Dictionary<string, string> SampleData(string deviceName, int dpi, double offsetXmm, double offsetYmm, int rotation) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["device"] = deviceName,
            ["dpi"] = dpi.ToString(),
            ["ox"] = offsetXmm.ToString("0.##"),
            ["oy"] = offsetYmm.ToString("0.##"),
            ["rot"] = rotation.ToString()
        };
}
