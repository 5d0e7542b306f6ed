using PrintComponent.Abstractions.Services;
using PrintComponent.Modules.CustomArea;

namespace PrintComponent.Tests;

public class CustomAreaTests
{
    private static async Task<ICustomAreaModuleService> StartAsync(string appData) =>
        (await ModuleHost.StartAsync(appData, typeof(CustomAreaModule))).Services.GetRequired<ICustomAreaModuleService>();

    [Fact]
    public async Task EditedFieldsSurviveSaveAndRestart_ResetRestoresDefaults()
    {
        using var dir = new TempDir();
        var area = await StartAsync(dir.Path);
        area.Title = "仓库区";
        area.Fields.Clear();
        area.Fields.Add(new CustomFieldDto { Key = "shop_name", Label = "店铺名称", Value = "一号店", FieldType = "Text" });
        area.Save();

        var again = await StartAsync(dir.Path);
        Assert.Equal("仓库区", again.Title);
        Assert.Equal("一号店", Assert.Single(again.Fields).Value);

        again.ResetDefaults();
        var reset = await StartAsync(dir.Path);
        Assert.Equal("独立自定义区", reset.Title);
        Assert.Equal(new[] { "shop_name", "warehouse", "label_width", "label_height", "auto_retry" }, reset.Fields.Select(f => f.Key));
    }

    [Fact]
    public async Task CorruptFileFallsBackToDefaults()
    {
        using var dir = new TempDir();
        File.WriteAllText(Path.Combine(dir.Path, "custom-area.json"), "{ not json");
        var area = await StartAsync(dir.Path);
        Assert.Equal(5, area.Fields.Count);
    }
}
