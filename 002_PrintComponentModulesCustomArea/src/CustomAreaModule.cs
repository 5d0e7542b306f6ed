/*
 * Keeps a title, a remark and a list of custom fields in a JSON file under the app data directory.
 * StartAsync builds the service, whose constructor loads that file at once, and registers it so
 * other code can reach it through the service registry. Load falls back to the built-in fields
 * when the file is absent, empty of fields or malformed, while Save and ResetDefaults write the
 * current state back as indented JSON.
 */
using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Modules.CustomArea;

public sealed class CustomAreaModule : IAppModule
{
    private CustomAreaServiceImpl? _service;

    public string ModuleId => "customarea";
    public string DisplayName => "独立自定义区";
    public Version Version => new(1, 3, 0);

    public Task StartAsync(IModuleContext context, CancellationToken cancellationToken = default)
    {
        // The constructor reads the store synchronously, so the saved fields or the defaults are
        // in place before the service is registered.
        _service = new CustomAreaServiceImpl(context.AppDataDirectory);
        context.ServiceRegistry.Register<ICustomAreaModuleService>(_service);
        context.Log($"{DisplayName} {Version} 已启动");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        _service = null;
        return Task.CompletedTask;
    }
}

internal sealed class CustomAreaServiceImpl : ICustomAreaModuleService
{
    private readonly string _storePath;

    public string Title { get; set; } = "独立自定义区";
    public string Remark { get; set; } = "在此配置与 LABEL MATRIX / 打单业务解耦的本地字段。";
    /// <summary>
    /// The constructor's Load replaces this initial list; the private setter lets outside code
    /// change the list's items but not swap the list itself.
    /// </summary>
    public IList<CustomFieldDto> Fields { get; private set; } = CreateDefaults();

    public CustomAreaServiceImpl(string appDataDirectory)
    {
        Directory.CreateDirectory(appDataDirectory);
        _storePath = Path.Combine(appDataDirectory, "custom-area.json");
        Load();
    }

    public void Save()
    {
        var dto = new StoreDto
        {
            Title = Title,
            Remark = Remark,
            Fields = Fields.ToList()
        };
        File.WriteAllText(_storePath, System.Text.Json.JsonSerializer.Serialize(dto, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public void Load()
    {
        if (!File.Exists(_storePath))
        {
            Fields = CreateDefaults();
            return;
        }

        try
        {
            var json = File.ReadAllText(_storePath);
            var dto = System.Text.Json.JsonSerializer.Deserialize<StoreDto>(json);
            if (dto == null)
            {
                Fields = CreateDefaults();
                return;
            }

            // A blank or whitespace title keeps the current one, but for the remark only null
            // does, so a stored "" clears it.
            Title = string.IsNullOrWhiteSpace(dto.Title) ? Title : dto.Title!;
            Remark = dto.Remark ?? Remark;
            // A null or empty list, such as "Fields": [], yields the five default fields.
            Fields = dto.Fields is { Count: > 0 } ? dto.Fields : CreateDefaults();
        }
        catch (System.Text.Json.JsonException)
        {
            // Title and Remark are not reset here, so a partly applied file can leave them changed
            // while Fields return to defaults. The malformed file is kept beside the store, so the
            // next Save does not lose its fields; read errors propagate instead.
            Fields = CreateDefaults();
            // The overwrite flag means only the latest malformed file survives as .bad.
            File.Copy(_storePath, _storePath + ".bad", true);
        }
    }

    public void ResetDefaults()
    {
        Title = "独立自定义区";
        Remark = "在此配置与 LABEL MATRIX / 打单业务解耦的本地字段。";
        Fields = CreateDefaults();
        Save();
    }

    /// <summary>
    /// Each call builds new objects, so a reset shares no items with earlier lists.
    /// </summary>
    private static List<CustomFieldDto> CreateDefaults() =>
    [
        new CustomFieldDto { Key = "shop_name", Label = "店铺名称", Value = "", FieldType = "Text" },
        new CustomFieldDto { Key = "warehouse", Label = "仓库编码", Value = "", FieldType = "Text" },
        new CustomFieldDto { Key = "label_width", Label = "标签宽度(mm)", Value = "100", FieldType = "Number" },
        new CustomFieldDto { Key = "label_height", Label = "标签高度(mm)", Value = "150", FieldType = "Number" },
        new CustomFieldDto { Key = "auto_retry", Label = "失败自动重试", Value = "true", FieldType = "Bool" }
    ];

    private sealed class StoreDto
    {
        /// <summary>
        /// A file without Title deserializes to "", which Load's whitespace check then ignores.
        /// </summary>
        public string Title { get; set; } = "";
        public string? Remark { get; set; }
        public List<CustomFieldDto>? Fields { get; set; }
    }
}
