using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using PrintComponent.Abstractions.Templates;
using ZXing;
using ZXing.Common;

namespace PrintComponent.Modules.Printing;

/// <summary>
/// Draws JSON label templates with GDI+ in millimetre coordinates; barcodes and QR codes are
/// encoded by ZXing and drawn module by module so they stay sharp at any DPI.
/// </summary>
internal sealed class GdiTemplateRenderer : ITemplateRenderer
{
    // The same placeholder syntax as the API's field extraction: "{{ key }}" with optional inner spaces.
    private static readonly Regex Placeholder = new(@"\{\{\s*([^\{\}\r\n]+?)\s*\}\}", RegexOptions.Compiled);

    private readonly string _assetRoot;

    public GdiTemplateRenderer(string assetRoot) => _assetRoot = Path.GetFullPath(assetRoot);

    public TemplateValidationResult Validate(TemplateDefinition template, Dictionary<string, string>? data,
        Dictionary<string, List<Dictionary<string, string>>>? collections)
    {
        var result = new TemplateValidationResult();
        if (template.WidthMm <= 0 || template.HeightMm <= 0)
            result.Errors.Add($"标签尺寸无效：{template.WidthMm}×{template.HeightMm}mm");
        foreach (var field in template.Fields ?? new())
        {
            if (field.Required && string.IsNullOrWhiteSpace(Find(data, field.Key)))
                result.Errors.Add($"缺少必填字段：{field.Key}");
        }
        Check(template.Elements, data, collections, result);
        return result;
    }

    private void Check(List<TemplateElementDefinition>? elements, Dictionary<string, string>? data,
        Dictionary<string, List<Dictionary<string, string>>>? collections, TemplateValidationResult result)
    {
        foreach (var e in elements ?? new())
        {
            if (Fault(e) is { } fault)
            {
                result.Errors.Add(fault);
                continue;
            }
            if (e.Type is "table" or "repeat")
            {
                if (Find(collections, e.Collection!) is null)
                    result.Warnings.Add($"未提供数据集：{e.Collection}");
                // Row placeholders are filled per row, so only the element list itself is checked.
                Check(e.Elements, null, null, new TemplateValidationResult { Errors = result.Errors });
                continue;
            }
            if (e.Type == "image")
                continue;
            foreach (Match m in Placeholder.Matches(e.Value ?? ""))
            {
                var key = m.Groups[1].Value.Trim();
                if (Find(data, key) is null && !result.Warnings.Contains($"未提供字段：{key}"))
                    result.Warnings.Add($"未提供字段：{key}");
            }
        }
    }

    /// <summary>The template fault of one element, or null; Validate reports it and Render throws it.</summary>
    private string? Fault(TemplateElementDefinition e) => e.Type switch
    {
        "text" or "barcode" or "qr" or "rect" or "line" => null,
        "image" => ResolveAsset(e.Value) is null ? $"图片不在素材目录内或不存在：{e.Value}" : null,
        "table" when string.IsNullOrWhiteSpace(e.Collection) || e.Columns is not { Count: > 0 } || e.RowHeightMm <= 0
            => "表格元素需要 collection、columns 和大于 0 的 rowHeightMm",
        "repeat" when string.IsNullOrWhiteSpace(e.Collection) || e.Elements is not { Count: > 0 } || e.RowHeightMm <= 0
            => "重复元素需要 collection、elements 和大于 0 的 rowHeightMm",
        "table" or "repeat" => null,
        _ => $"未知元素类型：{e.Type}"
    };

    private string? ResolveAsset(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
            return null;
        var full = Path.GetFullPath(Path.Combine(_assetRoot, relative));
        // A path that climbs out of the asset folder ("..\", absolute paths) is refused.
        return full.StartsWith(_assetRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full)
            ? full : null;
    }

    public RenderedTemplate Render(TemplateRenderRequest request)
    {
        var t = request.Template;
        if (t.WidthMm <= 0 || t.HeightMm <= 0)
            throw new InvalidOperationException($"标签尺寸无效：{t.WidthMm}×{t.HeightMm}mm");
        // Calibration and preview may pass a profile's raw values: DPI follows the API's rule
        // (0 or less is 203, else 72..1200) and rotation is reduced to a quarter turn in 0..270.
        var dpi = Math.Clamp(request.Dpi <= 0 ? 203 : request.Dpi, 72, 1200);
        var rotation = (request.RotationDegrees % 360 + 360) % 360;
        if (rotation % 90 != 0)
            throw new InvalidOperationException($"旋转角度只能是 0/90/180/270：{request.RotationDegrees}");

        var dotsPerMm = dpi / 25.4f;
        using var bitmap = new Bitmap(Dots(t.WidthMm, dotsPerMm), Dots(t.HeightMm, dotsPerMm));
        bitmap.SetResolution(dpi, dpi);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Pixel;
            g.ScaleTransform(dotsPerMm, dotsPerMm);
            g.TranslateTransform((float)request.OffsetXmm, (float)request.OffsetYmm);
            string? Lookup(string key) => Find(request.Data, key);
            foreach (var e in t.Elements)
                Draw(g, e, 0, 0, Lookup, request.Collections, dotsPerMm);
        }
        bitmap.RotateFlip(rotation switch
        {
            90 => RotateFlipType.Rotate90FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone
        });
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        var turned = rotation is 90 or 270;
        return new RenderedTemplate
        {
            PngBytes = png.ToArray(),
            PixelWidth = bitmap.Width,
            PixelHeight = bitmap.Height,
            Dpi = dpi,
            WidthMm = turned ? t.HeightMm : t.WidthMm,
            HeightMm = turned ? t.WidthMm : t.HeightMm
        };
    }

    private static int Dots(double mm, float dotsPerMm) => Math.Max(1, (int)Math.Round(mm * dotsPerMm));

    /// <summary>Draws one element at (dx, dy) mm from the label origin; repeat rows shift it.</summary>
    private void Draw(Graphics g, TemplateElementDefinition e, double dx, double dy, Func<string, string?> lookup,
        Dictionary<string, List<Dictionary<string, string>>>? collections, float dotsPerMm)
    {
        if (Fault(e) is { } fault)
            throw new InvalidOperationException(fault);
        var box = new RectangleF((float)(e.XMm + dx), (float)(e.YMm + dy), (float)e.WidthMm, (float)e.HeightMm);
        // A stroke of 0 draws GDI+'s one-dot line.
        using var pen = new Pen(Color.Black, (float)Math.Max(0, e.StrokeWidthMm));
        switch (e.Type)
        {
            case "text":
                DrawText(g, Fill(e.Value, lookup), box, e.FontSizePt, e.Bold);
                break;
            case "barcode":
            case "qr":
                DrawCode(g, Fill(e.Value, lookup), e.Type == "qr" ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128, box, dotsPerMm);
                break;
            case "rect":
                g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                break;
            case "line":
                // Along the longer side of the box, so a thin box is a horizontal or vertical rule.
                if (box.Width >= box.Height)
                    g.DrawLine(pen, box.Left, box.Top + box.Height / 2, box.Right, box.Top + box.Height / 2);
                else
                    g.DrawLine(pen, box.Left + box.Width / 2, box.Top, box.Left + box.Width / 2, box.Bottom);
                break;
            case "image":
                using (var image = Image.FromFile(ResolveAsset(e.Value)!))
                {
                    // Fitted into the box with its aspect ratio kept.
                    var scale = Math.Min(box.Width / image.Width, box.Height / image.Height);
                    g.DrawImage(image, box.X, box.Y, image.Width * scale, image.Height * scale);
                }
                break;
            case "table":
                var rows = Find(collections, e.Collection!) ?? new();
                var rowHeight = (float)e.RowHeightMm;
                // Row -1 is the header.
                for (var r = -1; r < rows.Count; r++)
                {
                    var x = box.X;
                    var row = r < 0 ? null : rows[r];
                    foreach (var column in e.Columns!)
                    {
                        var cell = new RectangleF(x, box.Y + (r + 1) * rowHeight, (float)column.WidthMm, rowHeight);
                        g.DrawRectangle(pen, cell.X, cell.Y, cell.Width, cell.Height);
                        var text = row is null ? column.Header : Fill(column.Value, k => Find(row, k) ?? lookup(k));
                        cell.Inflate(-0.5f, 0);
                        DrawText(g, text, cell, e.FontSizePt, r < 0 || e.Bold, StringAlignment.Center);
                        x += (float)column.WidthMm;
                    }
                }
                break;
            case "repeat":
                var items = Find(collections, e.Collection!) ?? new();
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    foreach (var child in e.Elements!)
                        Draw(g, child, box.X, box.Y + i * e.RowHeightMm, k => Find(item, k) ?? lookup(k), collections, dotsPerMm);
                }
                break;
        }
    }

    private static void DrawText(Graphics g, string text, RectangleF box, double sizePt, bool bold,
        StringAlignment vertical = StringAlignment.Near)
    {
        if (text.Length == 0)
            return;
        // Font sizes are points; the world unit here is the millimetre.
        using var font = new Font(FontFamily.GenericSansSerif, (float)((sizePt > 0 ? sizePt : 9) * 25.4 / 72),
            bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World);
        // DrawString wraps inside the box, keeps the value's own line breaks and clips the rest.
        using var format = new StringFormat { LineAlignment = vertical };
        g.DrawString(text.Replace("\r\n", "\n"), font, Brushes.Black, box, format);
    }

    private static void DrawCode(Graphics g, string value, BarcodeFormat format, RectangleF box, float dotsPerMm)
    {
        if (value.Length == 0)
            return;
        BitMatrix matrix;
        try
        {
            // Encoded at the box's size in dots: ZXing scales modules by whole dots and centres them.
            matrix = new BarcodeWriterGeneric
            {
                Format = format,
                Options = new EncodingOptions
                {
                    Width = Dots(box.Width, dotsPerMm),
                    Height = Dots(box.Height, dotsPerMm),
                    Hints = { [EncodeHintType.CHARACTER_SET] = "UTF-8" }
                }
            }.Encode(value);
        }
        catch (Exception ex) when (ex is ArgumentException or WriterException)
        {
            throw new InvalidOperationException($"无法生成{(format == BarcodeFormat.QR_CODE ? "二维码" : "条码")}：{value}（{ex.Message}）", ex);
        }
        // One dot of the matrix is one dot of the label; runs of dark modules are filled per row.
        var cell = box.Width / matrix.Width;
        var rowHeight = box.Height / matrix.Height;
        for (var y = 0; y < matrix.Height; y++)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                if (!matrix[x, y])
                    continue;
                var start = x;
                while (x < matrix.Width && matrix[x, y])
                    x++;
                g.FillRectangle(Brushes.Black, box.X + start * cell, box.Y + y * rowHeight, (x - start) * cell, rowHeight);
            }
        }
    }

    private static string Fill(string? value, Func<string, string?> lookup) =>
        Placeholder.Replace(value ?? "", m => lookup(m.Groups[1].Value.Trim()) ?? "");

    // Request data deserialized by System.Text.Json compares keys case-sensitively; keys here are not.
    private static T? Find<T>(Dictionary<string, T>? map, string? key) where T : class
    {
        if (map is null || key is null)
            return null;
        if (map.TryGetValue(key, out var hit))
            return hit;
        return map.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
