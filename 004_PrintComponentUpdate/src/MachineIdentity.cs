/*
 * Gives the machine a persistent id. The constructor reads machine-id.txt from the app data
 * directory or, if it is absent or blank, writes a new GUID there; the name comes from the
 * environment.
 */
namespace PrintComponent.Update;

public sealed class MachineIdentity
{
    private readonly string _path;

    public MachineIdentity(string appDataDirectory)
    {
        Directory.CreateDirectory(appDataDirectory);
        _path = Path.Combine(appDataDirectory, "machine-id.txt");
        MachineId = LoadOrCreate();
        MachineName = Environment.MachineName;
    }

    public string MachineId { get; }
    public string MachineName { get; }

    private string LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            // Trimming drops surrounding whitespace such as a trailing newline.
            var id = File.ReadAllText(_path).Trim();
            if (!string.IsNullOrWhiteSpace(id))
                return id;
        }

        // Format "N" yields 32 hex digits with no hyphens.
        var created = Guid.NewGuid().ToString("N");
        File.WriteAllText(_path, created);
        return created;
    }
}
