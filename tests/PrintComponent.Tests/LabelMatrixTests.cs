using System.Text;
using System.Text.Json;
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;
using PrintComponent.Modules.LabelMatrix;
using PrintComponent.Modules.Printing;
using PrintComponent.Update;

namespace PrintComponent.Tests;

public class LabelMatrixTests
{
    // Joined as App.OnStartup joins it.
    private static async Task<ModuleServiceRegistry> StartModulesAsync(string appData) =>
        (await ModuleHost.StartAsync(appData, typeof(PrintingModule), typeof(LabelMatrixModule))).Services;

    private static async Task<ILabelMatrixModuleService> StartAsync(string appData) =>
        (await StartModulesAsync(appData)).GetRequired<ILabelMatrixModuleService>();

    // A header naming the maker, then fields as UTF-16 and ASCII strings between binary bytes.
    private static byte[] Qdf(string header)
    {
        var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(header + "\0\0\0\0"));
        ms.Write([0x04, 0x00]);
        ms.Write(Encoding.Unicode.GetBytes("商品编码\0"));
        ms.Write(Encoding.Unicode.GetBytes("ItemCode\0"));
        ms.Write([0x02]);
        ms.Write(Encoding.Unicode.GetBytes("净重\0"));
        ms.Write([0x06]);
        ms.Write(Encoding.ASCII.GetBytes("weight"));
        ms.Write([0x01, 0x02]);
        ms.Write(Encoding.ASCII.GetBytes("lot\0DSN=Gold;DBQ=C:\\data\\gufa.mdb\0"));
        ms.Write([0x10, 0xFF, 0x80, 0x01, 0x00]);
        return ms.ToArray();
    }

    [Fact]
    public async Task ImportedLabelsSurviveARestart_OtherKindsAndMissingFilesAreNotImported()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.Sub("a.qdf"), Qdf("StrandWare"));
        File.WriteAllText(dir.Sub("b.lab"), "x");
        File.WriteAllText(dir.Sub("c.txt"), "x");
        var lm = await StartAsync(dir.Path);

        Assert.Equal(2, lm.ImportMany([dir.Sub("a.qdf"), dir.Sub("b.lab"), dir.Sub("c.txt"), dir.Sub("gone.qdw")]));
        Assert.Same(lm.Templates[0], lm.Templates[0]);
        Assert.ThrowsAny<Exception>(() => lm.ImportFile(dir.Sub("c.txt")));
        Assert.ThrowsAny<Exception>(() => lm.ImportFile(dir.Sub("gone.qdw")));

        var again = await StartAsync(dir.Path);
        Assert.Equal(["a", "b"], again.Templates.Select(t => t.Name));
        Assert.Equal(dir.Sub("b.lab"), again.Templates[1].FilePath);
        Assert.Equal(lm.Templates[0].Id, again.Templates[0].Id);
    }

    [Fact]
    public async Task StrandWareQdfProbesItsFieldsAndBecomesABoundJsonTemplate()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.Sub("古法标签.qdf"), Qdf("StrandWare QDF 7"));
        File.WriteAllBytes(dir.Sub("other.qdf"), Qdf("Another Maker"));
        var services = await StartModulesAsync(dir.Path);
        var lm = services.GetRequired<ILabelMatrixModuleService>();

        Assert.False(lm.ProbeQdf(dir.Sub("other.qdf")).Ok);
        var probe = lm.ProbeQdf(dir.Sub("古法标签.qdf"));
        Assert.True(probe.Ok, probe.Message);
        Assert.Equal("古法标签", probe.SuggestedName);
        Assert.Equal(["商品编码", "ItemCode", "净重", "weight", "lot"], probe.Fields);
        Assert.Equal("DSN=Gold;DBQ=C:\\data\\gufa.mdb", probe.DataSourceHint);

        var json = lm.BuildJsonTemplateStub(probe, 70, 50);
        Assert.StartsWith("{", json);
        Assert.Contains("\"elements\"", json);
        var template = JsonSerializer.Deserialize<TemplateDefinition>(json)!;
        Assert.Equal((70.0, 50.0), (template.WidthMm, template.HeightMm));
        Assert.Equal(probe.Fields.Select(f => "{{" + f + "}}"), template.Elements.Select(e => e.Value));
        Assert.Equal(probe.Fields, template.Fields!.Select(f => f.Key));
        Assert.Equal(probe.Fields, template.SampleData!.Keys);
        Assert.All(template.Elements, e => Assert.True(e.Type == "text" && e.XMm + e.WidthMm <= 70 && e.YMm + e.HeightMm <= 50));

        var renderer = services.GetRequired<ITemplateRenderer>();
        Assert.True(renderer.Validate(template, template.SampleData, null).IsValid);
        var png = renderer.Render(new TemplateRenderRequest { Template = template, Data = template.SampleData, Dpi = 203 });
        Assert.Equal((559, 400), (png.PixelWidth, png.PixelHeight));
    }

    [Fact]
    public async Task WithoutAnInstallationNothingIsFoundAndOpeningFails()
    {
        using var dir = new TempDir();
        var lm = await StartAsync(dir.Path);
        File.WriteAllText(dir.Sub("a.lab"), "x");

        Assert.Null(lm.DetectInstallPath());
        Assert.Null(lm.DetectExecutable());
        Assert.Equal(0, lm.ImportFromInstallDirectory());
        Assert.Throws<InvalidOperationException>(() => lm.OpenInLabelMatrix(dir.Sub("a.lab")));
    }
}
