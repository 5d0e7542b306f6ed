/*
 * Keeps per-device printer profiles in a JSON file under the application root, one profile per
 * device name. The constructor creates the folders and loads the file. Upsert normalises a
 * profile, replaces any entry with the same device or display name, and puts a copy first.
 * RemoveByDevice deletes by device. Both rewrite the file while holding the lock. GetByDevice
 * returns a copy. ResolveRotation turns a profile into a print angle, preferring an explicit
 * rotation over the paper direction.
 */
using System.Text.Json;

namespace PrintComponent.Services;

/// <summary>应用内打印机方案。</summary>
public sealed class AppPrinterProfile
{
    public string ProfileId { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public int Dpi { get; set; } = 203;
    public double PaperWidthMm { get; set; }
    public double PaperHeightMm { get; set; }
    public double OffsetXmm { get; set; }
    public double OffsetYmm { get; set; }
    /// <summary>
    /// Normalize also restores this value when the direction is blank.
    /// </summary>
    public string PaperDirection { get; set; } = "BROAD_SIDE_FIRST";
    /// <summary>方案存储/打印旋转角（0/90/180/270）。设置后优先于 PaperDirection。</summary>
    public int RotationDegrees { get; set; }
    public bool WriteRfid { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public sealed class AppPrinterStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private List<AppPrinterProfile> _items = new();

    public AppPrinterStore()
    {
        AppPaths.EnsureAll();
        _path = Path.Combine(AppPaths.Root, "app-printers.json");
        Load();
    }

    public IReadOnlyList<AppPrinterProfile> Items
    {
        get
        {
            lock (_lock)
            {
                // A new list, but its elements are the stored profile objects themselves.
                return _items.ToList();
            }
        }
    }

    public AppPrinterProfile? GetByDevice(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return null;
        lock (_lock)
        {
            // Returns a clone, so edits by the caller do not reach the store. A blank name
            // short-circuits to null.
            return Clone(_items.FirstOrDefault(p =>
                string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public void Upsert(AppPrinterProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.DeviceName))
            throw new ArgumentException("DeviceName 不能为空", nameof(profile));
        Normalize(profile);
        lock (_lock)
        {
            // For an existing device, a blank id or unset creation time is carried over from the
            // stored profile.
            var exists = _items.FirstOrDefault(p =>
                string.Equals(p.DeviceName, profile.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (exists != null)
            {
                if (string.IsNullOrWhiteSpace(profile.ProfileId))
                    profile.ProfileId = exists.ProfileId;
                if (profile.CreatedAt == default)
                    profile.CreatedAt = exists.CreatedAt;
            }
            else if (string.IsNullOrWhiteSpace(profile.ProfileId))
            {
                profile.ProfileId = Guid.NewGuid().ToString("N");
            }

            if (profile.CreatedAt == default)
                profile.CreatedAt = DateTime.Now;
            // Removes the entry for this device and any other entry with the same non-blank name,
            // ignoring case, so both keys stay unique after the insert.
            _items.RemoveAll(p =>
                string.Equals(p.DeviceName, profile.DeviceName, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(profile.Name)
                    && string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase)));
            // Stores a clone at the front, so the caller's object stays detached from the list.
            _items.Insert(0, Clone(profile)!);
            SaveUnlocked();
        }
    }

    public static void Normalize(AppPrinterProfile profile)
    {
        profile.Name = (profile.Name ?? "").Trim();
        profile.Model = (profile.Model ?? "").Trim();
        profile.DeviceName = (profile.DeviceName ?? "").Trim();
        profile.PaperDirection = string.IsNullOrWhiteSpace(profile.PaperDirection)
            ? "BROAD_SIDE_FIRST"
            : profile.PaperDirection.Trim();
        // An out-of-range DPI, such as 50 or 2400, falls back to 203.
        if (profile.Dpi is < 72 or > 1200) profile.Dpi = 203;
        // The double modulo maps values into range: -90 becomes 270 and 450 becomes 90. A value
        // like 45 survives this step and is rejected below.
        profile.RotationDegrees = ((profile.RotationDegrees % 360) + 360) % 360;
        if (profile.RotationDegrees is not (0 or 90 or 180 or 270))
            throw new ArgumentException("RotationDegrees 仅支持 0/90/180/270");
    }

    /// <summary>优先显式旋转角；未指定时按纸向映射。</summary>
    public static int ResolveRotation(AppPrinterProfile? profile)
    {
        if (profile == null) return 0;
        // Zero counts as unspecified, so it falls through to the paper direction. For example, 0
        // with NARROW_SIDE_FIRST resolves to 90.
        if (profile.RotationDegrees is 90 or 180 or 270)
            return profile.RotationDegrees;
        var fromDir = RotationFromPaperDirection(profile.PaperDirection);
        return fromDir != 0 ? fromDir : 0;
    }

    public static int RotationFromPaperDirection(string? paperDirection)
    {
        // Matching ignores case and surrounding spaces. Unknown or null directions, including
        // BROAD_SIDE_FIRST, map to 0.
        return (paperDirection ?? "").Trim().ToUpperInvariant() switch
        {
            "NARROW_SIDE_FIRST" => 90,
            "RIGHT_FIRST" => 90,
            "LEFT_FIRST" => 270,
            _ => 0
        };
    }

    private static AppPrinterProfile? Clone(AppPrinterProfile? source)
    {
        if (source == null) return null;
        return new AppPrinterProfile
        {
            ProfileId = source.ProfileId,
            Name = source.Name,
            Model = source.Model,
            DeviceName = source.DeviceName,
            Dpi = source.Dpi,
            PaperWidthMm = source.PaperWidthMm,
            PaperHeightMm = source.PaperHeightMm,
            OffsetXmm = source.OffsetXmm,
            OffsetYmm = source.OffsetYmm,
            PaperDirection = source.PaperDirection,
            RotationDegrees = source.RotationDegrees,
            WriteRfid = source.WriteRfid,
            CreatedAt = source.CreatedAt
        };
    }

    public void RemoveByDevice(string deviceName)
    {
        lock (_lock)
        {
            _items.RemoveAll(p => string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            SaveUnlocked();
        }
    }

    private void Load()
    {
        lock (_lock)
        {
            // The list is reset before reading, so a missing or unreadable file leaves an empty
            // store.
            _items = new List<AppPrinterProfile>();
            if (!File.Exists(_path)) return;
            try
            {
                var json = File.ReadAllText(_path);
                var list = JsonSerializer.Deserialize<List<AppPrinterProfile>>(json);
                if (list != null) _items = list;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The caller must hold _lock. Write errors are not caught and reach the caller after the
    /// in-memory list has already changed.
    /// </summary>
    private void SaveUnlocked()
    {
        var json = JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_path, json);
    }
}
