/*
 * Declares two module service contracts and their data shapes. One holds the editable custom-area
 * title, remark and field list, with load, save and reset to defaults. The other imports label
 * files and probes a file into a result with fields and a data-source hint, and a probe plus a
 * size in millimetres is turned into a JSON template stub.
 */
namespace PrintComponent.Abstractions.Services;

/// <summary>The local fields of the custom area, kept in custom-area.json.</summary>
public interface ICustomAreaModuleService
{
    string Title { get; set; }
    string Remark { get; set; }
    /// <summary>
    /// Only the getter is exposed, so callers change the list's contents rather than replace the
    /// list.
    /// </summary>
    IList<CustomFieldDto> Fields { get; }
    void Load();
    void Save();
    void ResetDefaults();
}

public sealed class CustomFieldDto
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>Text, Number or Bool.</summary>
    public string FieldType { get; set; } = "";
}

/// <summary>Imported LABEL MATRIX label files and their conversion to JSON templates.</summary>
public interface ILabelMatrixModuleService
{
    IReadOnlyList<LabelMatrixTemplateDto> Templates { get; }
    string? DetectInstallPath();
    string? DetectExecutable();
    LabelMatrixTemplateDto ImportFile(string filePath, string? name = null);
    int ImportMany(IEnumerable<string> filePaths);
    int ImportFromInstallDirectory();
    void OpenInLabelMatrix(string filePath);
    QdfProbeResult ProbeQdf(string filePath);
    /// <summary>
    /// The stub is built from an earlier probe together with the label width and height in
    /// millimetres.
    /// </summary>
    string BuildJsonTemplateStub(QdfProbeResult probe, double widthMm, double heightMm);
}

public sealed class LabelMatrixTemplateDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
}

public sealed class QdfProbeResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string? SuggestedName { get; set; }
    public List<string> Fields { get; set; } = new();
    public string? DataSourceHint { get; set; }
}
