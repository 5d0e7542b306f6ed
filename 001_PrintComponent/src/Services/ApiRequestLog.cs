/*
 * Keeps a bounded, newest-first history of API requests and mirrors it to a JSON file. The
 * constructor loads saved history. Add, Recent, Find and Clear share one lock, and each change
 * rewrites the whole file. File errors are swallowed, so the in-memory history keeps working
 * without disk.
 */
using System.Text.Json;

namespace PrintComponent.Services;

/// <summary>API 请求记录条目（UI 列表+ 详情弹窗）。</summary>
public sealed class ApiRequestEntry
{
    /// <summary>
    /// Ten hex characters from a fresh GUID, matched case-insensitively by Find.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public DateTime Time { get; set; } = DateTime.Now;
    public string Action { get; set; } = "print"; // print / preview
    public string Channel { get; set; } = ""; // http / pipe
    public string Printer { get; set; } = "";
    public string Origin { get; set; } = "";
    public string ClientIp { get; set; } = "";
    public string ResultCode { get; set; } = "";
    public string JobId { get; set; } = "";
    public int HttpStatus { get; set; }
    public string Title { get; set; } = "";
    /// <summary>详情里展示的请求体（已截断）。</summary>
    public string Body { get; set; } = "";
}

/// <summary>本地 API 请求记录（200 条上限，持久化到 api-requests.json）。</summary>
public sealed class ApiRequestLog
{
    private const int MaxEntries = 200;
    private const int MaxBodyChars = 8000;
    private readonly object _lock = new();
    private readonly string _path;
    private readonly LinkedList<ApiRequestEntry> _entries = new();

    public ApiRequestLog(string? filePath = null)
    {
        _path = string.IsNullOrWhiteSpace(filePath)
            ? Path.Combine(AppPaths.Root, "api-requests.json")
            : Path.GetFullPath(filePath);
        Load();
    }

    public void Add(ApiRequestEntry entry)
    {
        // Truncation runs before locking, and the stored body can exceed MaxBodyChars by the
        // length of the appended marker.
        if (entry.Body.Length > MaxBodyChars)
            entry.Body = entry.Body[..MaxBodyChars] + "…(截断)";
        lock (_lock)
        {
            // Newest entries sit at the head, so trimming from the tail drops the oldest once the
            // count passes 200.
            _entries.AddFirst(entry);
            while (_entries.Count > MaxEntries) _entries.RemoveLast();
            Persist();
        }
    }

    public IReadOnlyList<ApiRequestEntry> Recent(int limit = 100)
    {
        lock (_lock)
        {
            // The limit is clamped to 1..200, so 0 returns one entry and 500 returns at most 200.
            // The result is a new list holding the same entry objects.
            return _entries.Take(Math.Clamp(limit, 1, MaxEntries)).ToList();
        }
    }

    public ApiRequestEntry? Find(string id)
    {
        lock (_lock)
        {
            return _entries.FirstOrDefault(e =>
                string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Persist();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var json = File.ReadAllText(_path);
            var list = JsonSerializer.Deserialize<List<ApiRequestEntry>>(json);
            if (list == null) return;
            // The file is written head first, so taking the first 200 keeps the newest. Any read
            // or parse error leaves the list empty.
            foreach (var e in list.Take(MaxEntries))
                _entries.AddLast(e);
        }
        catch
        {
        }
    }

    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_entries.ToList(),
                new JsonSerializerOptions { WriteIndented = true });
            // The JSON goes to a .tmp file, which is then copied over the target and deleted. Any
            // failure here is ignored, leaving memory ahead of disk.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Copy(tmp, _path, overwrite: true);
            File.Delete(tmp);
        }
        catch
        {
        }
    }
}
