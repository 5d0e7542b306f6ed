/*
 * Renders a 50 x 30 mm template through the renderer that the printing module registers, and
 * checks pixel size, rotation, readable codes and validation. The Label template has a border,
 * two-line text with placeholders, a rule, a QR code and a Code 128 barcode bound to orderNo, and
 * a table over the items collection. Decode crops part of the rendered bitmap and reads it with
 * ZXing to prove the codes carry the bound value.
 */
using System.Drawing;
using PrintComponent.Abstractions.Templates;
using PrintComponent.Modules.Printing;
using ZXing;

namespace PrintComponent.Tests;

public class TemplateRendererTests
{
    // The printing module is started by the loader as App.OnStartup starts it, and the renderer is
    // taken from the registry.
    private static async Task<ITemplateRenderer> StartRenderer(string appData) =>
        (await ModuleHost.StartAsync(appData, typeof(PrintingModule))).Services.GetRequired<ITemplateRenderer>();

    /// <summary>
    /// Every element built here gets an 8 pt font and a 0.3 mm stroke.
    /// </summary>
    private static TemplateElementDefinition El(string type, double x, double y, double w, double h, string? value = null) =>
        new() { Type = type, XMm = x, YMm = y, WidthMm = w, HeightMm = h, Value = value, FontSizePt = 8, StrokeWidthMm = 0.3 };

    /// <summary>
    /// The text uses {{ ORDERNO }}, which differs in case and spacing from the field key orderNo,
    /// and {{missing}}, which names no field and draws a validation warning.
    /// </summary>
    private static readonly TemplateDefinition Label = new()
    {
        WidthMm = 50,
        HeightMm = 30,
        Fields = [new TemplateFieldDefinition { Key = "orderNo", Required = true }],
        Elements =
        [
            El("rect", 0.5, 0.5, 49, 29),
            El("text", 2, 1.5, 24, 7, "单号 {{ ORDERNO }}\n第二行 {{missing}}"),
            El("line", 2, 9, 32, 0),
            El("qr", 36, 1.5, 12, 12, "{{orderNo}}"),
            El("barcode", 2, 10, 32, 8, "{{orderNo}}"),
            new() { Type = "table", XMm = 2, YMm = 19, Collection = "items", RowHeightMm = 3.2, FontSizePt = 6,
                Columns = [new() { Header = "品名", Value = "{{name}}", WidthMm = 30 }, new() { Header = "数量", Value = "{{qty}}", WidthMm = 16 }] }
        ]
    };

    /// <summary>
    /// Two rows for the table's name and qty columns.
    /// </summary>
    private static readonly Dictionary<string, List<Dictionary<string, string>>> Items = new()
    {
        ["items"] = [new() { ["name"] = "足金戒指", ["qty"] = "1" }, new() { ["name"] = "足金手镯", ["qty"] = "2" }]
    };

    private static string? Decode(Bitmap label, Rectangle area, BarcodeFormat format)
    {
        using var part = label.Clone(area, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // RGB24 buffer, 3 bytes per pixel. Each pixel's red value goes into all three bytes,
        // giving ZXing a grey image from one channel.
        var rgb = new byte[part.Width * part.Height * 3];
        for (var y = 0; y < part.Height; y++)
            for (var x = 0; x < part.Width; x++)
                rgb[(y * part.Width + x) * 3] = rgb[(y * part.Width + x) * 3 + 1] = rgb[(y * part.Width + x) * 3 + 2] = part.GetPixel(x, y).R;
        // Limiting the reader to one format and setting TryHarder lets a small crop decode
        // reliably.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [format], TryHarder = true } };
        // Returns null when nothing decodes, so the equality assertion fails.
        return reader.Decode(new RGBLuminanceSource(rgb, part.Width, part.Height, RGBLuminanceSource.BitmapFormat.RGB24))?.Text;
    }

    [Fact]
    public async Task RendersTheLabelAtItsDpiWithReadableCodesAndTurnsIt()
    {
        using var dir = new TempDir();
        var renderer = await StartRenderer(dir.Path);
        var data = new Dictionary<string, string> { ["orderNo"] = "SO1001" };

        var flat = renderer.Render(new TemplateRenderRequest { Template = Label, Data = data, Collections = Items, Dpi = 203 });
        using var png = new Bitmap(new MemoryStream(flat.PngBytes));
        // 50×30 mm at 203 dpi is 400×240 dots.
        Assert.Equal((400, 240), (flat.PixelWidth, flat.PixelHeight));
        Assert.Equal((400, 240), (png.Width, png.Height));
        // The areas are in dots at 203 dpi. The barcode at 2, 10 mm with size 32 x 8 mm is about
        // 16, 80 with size 256 x 64, so 14, 78, 260, 68 covers it. The QR code at 36, 1.5 mm, 12
        // mm wide, is about 288, 12, 96 wide, inside 280, 8, 112, 104.
        Assert.Equal("SO1001", Decode(png, new Rectangle(14, 78, 260, 68), BarcodeFormat.CODE_128));
        Assert.Equal("SO1001", Decode(png, new Rectangle(280, 8, 112, 104), BarcodeFormat.QR_CODE));

        // Profiles may carry raw values: -270° is a quarter turn and DPI 0 means 203.
        var turned = renderer.Render(new TemplateRenderRequest { Template = Label, Data = data, Collections = Items, Dpi = 0, RotationDegrees = -270 });
        // A quarter turn swaps the pixel sides to 240 x 400, and DPI 0 is reported back as 203.
        Assert.Equal((240, 400, 203), (turned.PixelWidth, turned.PixelHeight, turned.Dpi));
        // The size in millimetres is swapped with the pixels.
        Assert.Equal((30d, 50d), (turned.WidthMm, turned.HeightMm));
    }

    [Fact]
    public async Task ValidationReportsFaultsAndRenderRefusesAFaultyTemplate()
    {
        using var dir = new TempDir();
        var renderer = await StartRenderer(dir.Path);

        // The required orderNo is absent, so the result is invalid and the error names the field.
        var missing = renderer.Validate(Label, new Dictionary<string, string> { ["other"] = "x" }, Items);
        Assert.False(missing.IsValid);
        Assert.Contains(missing.Errors, e => e.Contains("orderNo"));
        // The key ORDERNO satisfies orderNo, so field keys match without regard to case. The
        // unknown placeholder is only a warning.
        var ok = renderer.Validate(Label, new Dictionary<string, string> { ["ORDERNO"] = "SO1001" }, Items);
        Assert.True(ok.IsValid);
        Assert.Contains(ok.Warnings, w => w.Contains("missing"));

        // Two faults give two errors: an unknown element type and an image path that climbs out
        // with ../.
        var faulty = new TemplateDefinition { WidthMm = 50, HeightMm = 30, Elements = [El("star", 1, 1, 5, 5), El("image", 1, 1, 5, 5, "../../secret.png")] };
        // A file named secret.png exists in the data folder, so the image is refused for its path
        // and not for being absent.
        File.WriteAllText(dir.Sub("secret.png"), "");
        var result = renderer.Validate(faulty, null, null);
        Assert.Equal(2, result.Errors.Count);
        // Render refuses an invalid template with InvalidOperationException, as it does a zero
        // width.
        Assert.Throws<InvalidOperationException>(() => renderer.Render(new TemplateRenderRequest { Template = faulty }));
        Assert.Throws<InvalidOperationException>(() => renderer.Render(new TemplateRenderRequest { Template = new() { WidthMm = 0, HeightMm = 30 } }));
    }
}
