/*
 * Keeps the local print API configuration (port, token, printer channels, ERP site bindings, print
 * templates and ERP pull sources) in one in-memory ApiConfigModel and mirrors it to a JSON file
 * after every change. The constructor loads or creates the file, runs EnsureDefaults to migrate
 * older schema versions and seed missing data, then writes the result back. Public readers and
 * writers take the same lock on the shared model, and writers call PersistUnlocked while still
 * holding it. Snapshot, GetTemplate and the channel upserts hand out JSON round-trip copies, while
 * FindChannel and FindSite return the stored instances. NormalizePath, EnsureUniqueApiPath and
 * SuggestApiPath keep channel ApiPath values comparable and distinct.
 */
using System.IO;
using System.Text.Json;

namespace PrintComponent.Services;

/// <summary>本地打印 API 配置（持久化于 api-config.json）。</summary>
public sealed class ApiConfigStore
{
    /// <summary>
    /// Absolute path of the JSON file; PersistUnlocked also writes a ".tmp" sibling beside it, and
    /// LoadOrCreate may write a ".bad" sibling.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// The single live configuration. Save replaces it wholesale, and the other writers mutate its
    /// lists in place, so it must only be read or changed inside _lock.
    /// </summary>
    private ApiConfigModel _model;
    /// <summary>
    /// Guards both _model and the file writes, so a persisted file always reflects one consistent
    /// model state.
    /// </summary>
    private readonly object _lock = new();

    public ApiConfigStore(string? configPath = null)
    {
        // With no explicit path, the file lives in the application root from AppPaths, after
        // EnsureAll has been called. A given path is made absolute and its directory created, so
        // the later writes cannot fail on a missing folder.
        if (string.IsNullOrWhiteSpace(configPath))
        {
            AppPaths.EnsureAll();
            _path = Path.Combine(AppPaths.Root, "api-config.json");
        }
        else
        {
            _path = Path.GetFullPath(configPath);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        }

        // Loading runs EnsureDefaults, and the immediate persist writes any migration or seeded
        // defaults back to disk, even when the file already existed.
        _model = LoadOrCreate();
        PersistUnlocked();
    }

    public ApiConfigModel Snapshot
    {
        get
        {
            // A JSON round-trip deep copy, so the caller can edit the result freely without
            // touching the stored model.
            lock (_lock)
                return Clone(_model);
        }
    }

    public void Save(ApiConfigModel model)
    {
        lock (_lock)
        {
            // The incoming model is copied and completed with defaults before use, so the caller
            // keeps ownership of its own instance and missing lists or built-in templates are
            // restored.
            var next = Clone(model);
            EnsureDefaults(next);
            // Each template's revision is computed against the template of the same id in the
            // current model, case-insensitively. A template whose content or type changed gets its
            // revision bumped and the old content pushed into history; a brand new id starts at
            // revision 1.
            foreach (var template in next.Templates)
                ApplyTemplateRevision(_model.Templates.FirstOrDefault(t => string.Equals(t.Id, template.Id, StringComparison.OrdinalIgnoreCase)), template);
            _model = next;
            PersistUnlocked();
        }
    }

    public ApiPrinterChannel? FindChannel(string apiPathOrId)
    {
        lock (_lock)
        {
            // A null or blank key never matches any channel.
            if (string.IsNullOrWhiteSpace(apiPathOrId))
                return null;
            var key = NormalizePath(apiPathOrId);
            // A channel matches when enabled and either its normalized ApiPath equals the
            // normalized key, or its Id equals the raw key. "/api/print/zebra" and "zebra"
            // therefore find the same channel. The returned object is the instance held in the
            // model, not a copy.
            return _model.Channels.FirstOrDefault(c =>
                c.Enabled && (string.Equals(NormalizePath(c.ApiPath), key, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(c.Id, apiPathOrId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>按 siteKey 或 Origin 解析 ERP 绑定（用于通道默认模版）。</summary>
    public ApiSiteBinding? FindSite(string? siteKey, string? origin)
    {
        lock (_lock)
        {
            // siteKey is tried first. When it is given but matches no enabled site, the lookup
            // still falls through to the origin check below.
            if (!string.IsNullOrWhiteSpace(siteKey))
            {
                var s = _model.Sites.FirstOrDefault(x => x.Enabled &&
                    string.Equals(x.SiteKey, siteKey, StringComparison.OrdinalIgnoreCase));
                if (s != null)
                    return s;
            }

            if (!string.IsNullOrWhiteSpace(origin))
            {
                // Origins match on scheme, host and port only, via IsSameOrigin, so a path or
                // trailing slash in the configured Origin does not prevent a match.
                return _model.Sites.FirstOrDefault(x => x.Enabled &&
                    !string.IsNullOrWhiteSpace(x.Origin) &&
                    IsSameOrigin(origin, x.Origin));
            }

            return null;
        }
    }

    public PrintTemplateInfo? GetTemplate(string id)
    {
        lock (_lock)
        {
            var t = _model.Templates.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // A copy is returned, so the caller cannot change the stored template; an unknown id
            // yields null.
            return t == null ? null : CloneTemplate(t);
        }
    }

    public ApiPrinterChannel UpsertChannel(ApiPrinterChannel channel)
    {
        // A null channel is rejected before the lock is taken.
        ArgumentNullException.ThrowIfNull(channel);
        lock (_lock)
        {
            var saved = CloneChannel(channel);
            // The path is normalized first so that full URLs or "/api/print/..." forms are stored
            // as a bare segment. A path that ends up empty falls back to "ch" plus the channel Id.
            saved.ApiPath = NormalizePath(saved.ApiPath);
            if (string.IsNullOrWhiteSpace(saved.ApiPath))
                saved.ApiPath = "ch" + saved.Id;
            // The channel's own Id is excluded from the uniqueness check, so re-saving a channel
            // keeps its current path instead of turning "zebra" into "zebra2".
            saved.ApiPath = EnsureUniqueApiPath(saved.ApiPath, saved.Id);
            if (string.IsNullOrWhiteSpace(saved.TemplateId))
                saved.TemplateId = "default";

            // Channels are keyed by Id, case-insensitively: an existing entry is replaced in place
            // and keeps its list position, otherwise the channel is appended.
            var idx = _model.Channels.FindIndex(c =>
                string.Equals(c.Id, saved.Id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _model.Channels[idx] = saved;
            else
                _model.Channels.Add(saved);

            PersistUnlocked();
            // A fresh copy is returned rather than the stored instance, so later edits by the
            // caller do not leak into the model.
            return CloneChannel(saved);
        }
    }

    /// <summary>新增或更新 ERP 拉取源（不影响本地打印通道）。</summary>
    public void UpsertErpPull(ErpPullSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_lock)
        {
            // A JSON round-trip copy, so the stored source is independent of the caller's
            // instance.
            var saved = JsonSerializer.Deserialize<ErpPullSource>(JsonSerializer.Serialize(source))!;
            saved.PullUrl = (saved.PullUrl ?? "").Trim();
            // An interval outside 1..60 seconds is reset to 2. For example, 0 and 90 both become
            // 2, and 30 is kept.
            if (saved.IntervalSeconds is < 1 or > 60)
                saved.IntervalSeconds = 2;

            // Pull sources are matched by Id, case-insensitively; a match is replaced in place,
            // otherwise the source is appended. Channels are not touched.
            var idx = _model.ErpPulls.FindIndex(p =>
                string.Equals(p.Id, saved.Id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _model.ErpPulls[idx] = saved;
            else
                _model.ErpPulls.Add(saved);

            PersistUnlocked();
        }
    }

    /// <summary>按打印机名确保存在一个通道，并绑定该打印机。</summary>
    public ApiPrinterChannel UpsertChannelForPrinter(string printerName, string? preferredApiPath = null)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new ArgumentException("打印机名称不能为空", nameof(printerName));

        lock (_lock)
        {
            // The first tier reuses an enabled channel already bound to this printer name. In that
            // branch preferredApiPath is ignored, so the existing path stays stable.
            var existing = _model.Channels.FirstOrDefault(c =>
                c.Enabled && string.Equals(c.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Bound = true;
                if (string.IsNullOrWhiteSpace(existing.TemplateId))
                    existing.TemplateId = "default";

                PersistUnlocked();
                return CloneChannel(existing);
            }

            // idle 通道：未绑定打印机、通道默认模版
            var idle = _model.Channels.FirstOrDefault(c =>
                c.Enabled && string.IsNullOrWhiteSpace(c.PrinterName));
            // The second tier claims the first enabled channel with no printer name. It keeps its
            // existing ApiPath unless a preferred path is given, which is normalized and made
            // unique while excluding this channel.
            if (idle != null)
            {
                idle.PrinterName = printerName;
                idle.Bound = true;
                if (string.IsNullOrWhiteSpace(idle.TemplateId))
                    idle.TemplateId = "default";
                if (string.IsNullOrWhiteSpace(idle.Note))
                    idle.Note = printerName;

                if (!string.IsNullOrWhiteSpace(preferredApiPath))
                    idle.ApiPath = EnsureUniqueApiPath(NormalizePath(preferredApiPath), idle.Id);

                PersistUnlocked();
                return CloneChannel(idle);
            }

            // 无匹配且无空闲通道 → 新建路径并绑定打印机
            var desired = NormalizePath(preferredApiPath);
            // The third tier creates a channel. A blank preferred path falls back to a slug of the
            // printer name. Passing null as excludeId makes every existing channel count against
            // uniqueness.
            if (string.IsNullOrWhiteSpace(desired))
                desired = SuggestApiPath(printerName);
            var apiPath = EnsureUniqueApiPath(desired, null);

            var created = new ApiPrinterChannel
            {
                ApiPath = apiPath,
                PrinterName = printerName,
                TemplateId = "default",
                Enabled = true,
                Bound = true,
                Note = printerName
            };
            // The new channel's Id is not set here, so it is whatever ApiPrinterChannel supplies
            // by default.
            _model.Channels.Add(created);
            PersistUnlocked();
            return CloneChannel(created);
        }
    }

    /// <summary>由打印机名生成建议ApiPath（小写ASCII连字符，过滤非法字符）。</summary>
    public static string SuggestApiPath(string? printerName)
    {
        var raw = printerName ?? "";
        var sb = new System.Text.StringBuilder();
        // Only lowercase ASCII letters and digits are kept. Space, '-', '/' and '_' become '-',
        // and every other character is dropped. For example, "HP LaserJet_Pro 400" becomes
        // "hp-laserjet-pro-400".
        foreach (var ch in raw.ToLowerInvariant())
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                sb.Append(ch);
            else if (ch is ' ' or '-' or '/' or '_')
                sb.Append('-');
        }

        var slug = sb.ToString().Trim('-');
        // Runs of dashes collapse to one. For example, "Zebra // Label" first yields
        // "zebra----label", and the loop reduces it to "zebra-label".
        while (slug.Contains("--", StringComparison.Ordinal))
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        // A name made only of characters that are dropped, such as an all-CJK name, leaves an
        // empty slug, which falls back to "printer".
        if (string.IsNullOrWhiteSpace(slug))
            slug = "printer";
        // The slug is capped at 24 characters and re-trimmed, so a cut landing right after a dash
        // does not leave a trailing '-'.
        if (slug.Length > 24)
            slug = slug.Substring(0, 24).Trim('-');
        return slug;
    }

    /// <summary>若 desired 已被占用则自动追加 2、3...</summary>
    private string EnsureUniqueApiPath(string desired, string? excludeId)
    {
        // A blank desired path is treated as "printer".
        var baseName = string.IsNullOrWhiteSpace(desired) ? "printer" : desired;
        var candidate = baseName;
        var n = 2;
        // Stored paths are normalized before comparing, case-insensitively, and the channel with
        // excludeId is skipped. If "zebra" and "zebra2" are both taken by other channels, the loop
        // tries "zebra2", then "zebra3", and returns "zebra3". Suffixes are appended straight onto
        // the base with no separator.
        while (_model.Channels.Any(c =>
                   !string.Equals(c.Id, excludeId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(NormalizePath(c.ApiPath), candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{baseName}{n}";
            n++;
        }

        return candidate;
    }

    /// <summary>
    /// A deep copy through a JSON round trip, so it only carries properties the serializer writes.
    /// </summary>
    private static ApiPrinterChannel CloneChannel(ApiPrinterChannel channel)
        => JsonSerializer.Deserialize<ApiPrinterChannel>(JsonSerializer.Serialize(channel))!;

    public void UpsertTemplate(PrintTemplateInfo template)
    {
        lock (_lock)
        {
            var saved = CloneTemplate(template);
            // When the content is detected as a JSON label, the Type is forced to "json" whatever
            // the caller sent.
            if (LocalPrintApiServer.LooksLikeJsonLabel(saved.Content))
                saved.Type = "json";
            // The revision is computed before the old entry is removed, because
            // ApplyTemplateRevision needs the stored version to compare against.
            ApplyTemplateRevision(_model.Templates.FirstOrDefault(t => string.Equals(t.Id, saved.Id, StringComparison.OrdinalIgnoreCase)), saved);
            _model.Templates.RemoveAll(t => string.Equals(t.Id, saved.Id, StringComparison.OrdinalIgnoreCase));
            // The saved template is moved to the front of the list, so the most recently saved
            // template comes first.
            _model.Templates.Insert(0, saved);
            PersistUnlocked();
        }
    }

    private static void ApplyTemplateRevision(PrintTemplateInfo? existing, PrintTemplateInfo template)
    {
        // A template with no stored predecessor starts at revision 1 or higher, gets an empty
        // history if it had none, and gets the current local time.
        if (existing == null)
        {
            template.Revision = Math.Max(1, template.Revision);
            template.Revisions ??= [];
            template.UpdatedAt = DateTime.Now;
            return;
        }

        // The history is copied from the stored template, so any history sent by the caller is
        // discarded.
        var history = (existing.Revisions ?? [])
            .Select(CloneRevision)
            .ToList();
        // Only a change of Content (exact, case-sensitive) or of Type (case-insensitive) counts as
        // a new revision. Changing only the name or other fields keeps the revision number and
        // timestamp.
        if (!string.Equals(existing.Content, template.Content, StringComparison.Ordinal) ||
            !string.Equals(existing.Type, template.Type, StringComparison.OrdinalIgnoreCase))
        {
            // The outgoing version is pushed to the front of the history, replacing any older
            // entry with the same number. For example, stored revision 3 with new content results
            // in revision 3 at the head of the history and the template becoming revision 4.
            history.RemoveAll(r => r.Revision == existing.Revision);
            history.Insert(0, new PrintTemplateRevision
            {
                Revision = existing.Revision,
                Content = existing.Content,
                Type = existing.Type,
                SavedAt = existing.UpdatedAt
            });
            template.Revision = existing.Revision + 1;
            template.UpdatedAt = DateTime.Now;
        }
        else
        {
            template.Revision = existing.Revision;
            template.UpdatedAt = existing.UpdatedAt;
        }

        // History is capped at the 10 most recent entries, with the newest first.
        template.Revisions = history.Take(10).ToList();
    }

    private static PrintTemplateInfo CloneTemplate(PrintTemplateInfo template)
        => JsonSerializer.Deserialize<PrintTemplateInfo>(JsonSerializer.Serialize(template))!;

    private static PrintTemplateRevision CloneRevision(PrintTemplateRevision revision)
        => JsonSerializer.Deserialize<PrintTemplateRevision>(JsonSerializer.Serialize(revision))!;

    public bool TryRollbackTemplate(string id, int revision)
    {
        lock (_lock)
        {
            var t = _model.Templates.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // Only a revision still present in the template's history can be restored. An unknown
            // template id or revision number returns false and changes nothing.
            var target = t?.Revisions?.FirstOrDefault(r => r.Revision == revision);
            if (t == null || target == null) return false;
            t.Revisions ??= [];
            // The current version is archived before being overwritten, so a rollback can itself
            // be rolled back. The target was fetched beforehand, so trimming the list to 10 below
            // cannot lose its content.
            t.Revisions.Insert(0, new PrintTemplateRevision
            {
                Revision = t.Revision,
                Content = t.Content,
                Type = t.Type,
                SavedAt = t.UpdatedAt
            });
            while (t.Revisions.Count > 10) t.Revisions.RemoveAt(t.Revisions.Count - 1);
            t.Content = target.Content;
            t.Type = target.Type;
            // A rollback moves forward, not back. For example, going from revision 5 to revision
            // 2's content makes the template revision 6, and the revision 2 entry stays in
            // history.
            t.Revision++;
            t.UpdatedAt = DateTime.Now;
            PersistUnlocked();
            return true;
        }
    }

    public void RemoveTemplate(string id)
    {
        lock (_lock)
        {
            // Ids are compared with ordinal, case-sensitive equality here. Built-in template ids
            // removed this way are re-added by EnsureDefaults on the next Save or load.
            _model.Templates.RemoveAll(t => t.Id == id);
            PersistUnlocked();
        }
    }

    public static string NormalizePath(string? raw)
    {
        // Null, empty or whitespace input normalizes to an empty string, which callers treat as
        // "no path".
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        var p = raw.Trim().Trim('/');
        if (p.Contains("://", StringComparison.Ordinal))
        {
            try
            {
                var u = new Uri(p);
                p = u.AbsolutePath.Trim('/');
            }
            catch
            {
                /* ignore */
            }
        }

        // The "api/print/" prefix is stripped, case-insensitively, so "/api/print/zebra/", a full
        // URL and "zebra" all normalize to "zebra".
        if (p.StartsWith("api/print/", StringComparison.OrdinalIgnoreCase))
            p = p["api/print/".Length..];
        return p.Trim('/');
    }

    public static string BuildApiUrl(int port, string apiPath)
        => $"http://127.0.0.1:{port}/api/print/{NormalizePath(apiPath)}";

    public static bool IsSameOrigin(string requestOrigin, string configuredOrigin)
    {
        // Both values must parse as absolute URIs; anything else, including a bare host name, is
        // not the same origin.
        if (!Uri.TryCreate(requestOrigin, UriKind.Absolute, out var a) ||
            !Uri.TryCreate(configuredOrigin, UriKind.Absolute, out var b))
            return false;
        return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
               && a.Port == b.Port;
    }

    private void PersistUnlocked()
    {
        var json = JsonSerializer.Serialize(_model, new JsonSerializerOptions { WriteIndented = true });
        // The JSON is first written in full to a temp file beside the target, then copied over the
        // target and deleted. A failure during serialization or the first write therefore leaves
        // the existing file untouched.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Copy(tmp, _path, true);
        File.Delete(tmp);
    }

    private ApiConfigModel LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            try
            {
                var json = File.ReadAllText(_path);
                // A file holding the JSON literal null deserializes to null. It falls through to
                // the defaults below and is overwritten without a ".bad" copy.
                var m = JsonSerializer.Deserialize<ApiConfigModel>(json);
                if (m != null)
                {
                    EnsureDefaults(m);
                    return m;
                }
            }
            catch (JsonException)
            {
                // Recreated with defaults, but the malformed file is kept beside it first, so its
                // channels, templates, sites and token are not lost. Read errors propagate instead.
                File.Copy(_path, _path + ".bad", true);
            }
        }

        // The defaults are written straight to disk here; the constructor then persists again
        // after the model is assigned.
        var created = new ApiConfigModel();
        EnsureDefaults(created);
        File.WriteAllText(_path, JsonSerializer.Serialize(created, new JsonSerializerOptions { WriteIndented = true }));
        return created;
    }

    private static void EnsureDefaults(ApiConfigModel m)
    {
        // Migrations run in order, each bumping SchemaVersion. Going from version 1 turns off
        // allow-all CORS and request overrides even if the file had them on, so re-enabling them
        // needs an explicit later save.
        if (m.SchemaVersion < 2)
        {
            // 升级默认安全：不开全域 CORS、不允许请求覆盖
            m.AllowCorsAll = false;
            m.AllowRequestOverrides = false;
            m.SchemaVersion = 2;
        }

        // Step 3 only records the new version number; it changes no data.
        if (m.SchemaVersion < 3)
        {
            m.SchemaVersion = 3;
        }

        if (m.SchemaVersion < 4)
        {
            m.SchemaVersion = 4;
            m.ErpPulls ??= [];
        }

        // A zero or negative port is replaced by the built-in default.
        if (m.Port <= 0)
            m.Port = 17891;
        // A missing token is generated as the first 16 hex digits of a new GUID in "N" format, so
        // it changes on every start until it has been persisted.
        if (string.IsNullOrWhiteSpace(m.Token))
            m.Token = Guid.NewGuid().ToString("N")[..16];
        // Null lists are replaced so that all later code can enumerate without null checks.
        m.Channels ??= [];
        m.Sites ??= [];
        m.Templates ??= [];
        m.ErpPulls ??= [];

        // The "default" template is seeded only when the list is empty. The other built-in
        // templates are checked by id, case-insensitively, below, so deleting any of them brings
        // it back on the next load or Save.
        if (m.Templates.Count == 0)
        {
            m.Templates.Add(new PrintTemplateInfo
            {
                Id = "default",
                Name = "默认文本模版",
                Type = "text",
                Content = "【星河打印】\n标题: {{title}}\n单号: {{orderNo}}\n条码: {{barcode}}\n内容: {{content}}\n时间: {{time}}"
            });
        }

        if (!m.Templates.Any(t => string.Equals(t.Id, "label-json-demo", StringComparison.OrdinalIgnoreCase)))
        {
            m.Templates.Add(new PrintTemplateInfo
            {
                Id = "label-json-demo",
                Name = "50×30mm JSON 标签示例",
                Type = "json",
                Content = """
{
  "schemaVersion": 1,
  "revision": 1,
  "widthMm": 50,
  "heightMm": 30,
  "fields": [
    { "key": "title", "label": "标题", "type": "text", "required": true },
    { "key": "orderNo", "label": "单号", "type": "text", "required": true },
    { "key": "barcode", "label": "条码", "type": "text", "required": true },
    { "key": "qr", "label": "二维码", "type": "text", "required": true }
  ],
  "sampleData": {
    "title": "星河打印",
    "orderNo": "SO-1001",
    "barcode": "1234567890",
    "qr": "https://printvendor.example"
  },
  "elements": [
    { "type": "rect", "xMm": 0.5, "yMm": 0.5, "widthMm": 49, "heightMm": 29, "strokeWidthMm": 0.3 },
    { "type": "line", "xMm": 2, "yMm": 8, "widthMm": 46, "heightMm": 0, "strokeWidthMm": 0.2 },
    { "type": "text", "xMm": 2, "yMm": 2, "widthMm": 32, "heightMm": 5, "value": "{{title}}", "fontSizePt": 11, "bold": true },
    { "type": "qr", "xMm": 36, "yMm": 2, "widthMm": 11, "heightMm": 11, "value": "{{qr}}" },
    { "type": "text", "xMm": 2, "yMm": 9, "widthMm": 32, "heightMm": 4, "value": "单号：{{orderNo}}", "fontSizePt": 8 },
    { "type": "barcode", "xMm": 2, "yMm": 16, "widthMm": 45, "heightMm": 10, "value": "{{barcode}}" }
  ]
}
"""
            });
        }

        // Migration path: when there are no channels but sites exist, each enabled site becomes a
        // channel. Its path comes from SiteKey or from "ch" plus the running channel count, and it
        // is bound only if the site names a default printer.
        if (m.Channels.Count == 0 && m.Sites.Count > 0)
        {
            foreach (var site in m.Sites.Where(x => x.Enabled))
            {
                var path = !string.IsNullOrWhiteSpace(site.SiteKey) ? site.SiteKey : $"ch{m.Channels.Count + 1}";
                m.Channels.Add(new ApiPrinterChannel
                {
                    ApiPath = NormalizePath(path),
                    PrinterName = site.DefaultPrinter ?? "",
                    TemplateId = string.IsNullOrWhiteSpace(site.DefaultTemplateId) ? "default" : site.DefaultTemplateId,
                    Enabled = true,
                    Bound = !string.IsNullOrWhiteSpace(site.DefaultPrinter),
                    Note = site.SiteName
                });
            }
        }

        // If there are still no channels, five unbound channels are created: "default", then
        // "printer2" through "printer5". This runs before default sites are seeded, so on a fresh
        // file the seeded sites never turn into channels.
        if (m.Channels.Count == 0)
        {
            for (var i = 1; i <= 5; i++)
            {
                m.Channels.Add(new ApiPrinterChannel
                {
                    ApiPath = i == 1 ? "default" : $"printer{i}",
                    TemplateId = "default",
                    Enabled = true,
                    Bound = false
                });
            }
        }

        // Every stored path is normalized in place on each load and Save. Any path left empty
        // falls back to "ch" plus the channel Id.
        foreach (var c in m.Channels)
        {
            c.ApiPath = NormalizePath(c.ApiPath);
            if (string.IsNullOrWhiteSpace(c.ApiPath))
                c.ApiPath = "ch" + c.Id;
            if (string.IsNullOrWhiteSpace(c.TemplateId))
                c.TemplateId = "default";
        }

        // The two default site bindings are added only when there are no sites at all.
        if (m.Sites.Count == 0)
        {
            m.Sites.Add(new ApiSiteBinding
            {
                SiteKey = "torrolio",
                SiteName = "星河ERP",
                Origin = "https://erp.printvendor.example",
                DefaultTemplateId = "default",
                Enabled = true
            });
            m.Sites.Add(new ApiSiteBinding
            {
                SiteKey = "official",
                SiteName = "官网",
                Origin = "https://printvendor.example",
                DefaultTemplateId = "default",
                Enabled = true
            });
        }

        if (!m.Templates.Any(t => string.Equals(t.Id, "erp-label", StringComparison.OrdinalIgnoreCase)))
        {
            m.Templates.Add(new PrintTemplateInfo
            {
                Id = "erp-label",
                Name = "ERP打印标签(文本)",
                Type = "text",
                Content = "客户: {{customer_name}}\n电话: {{customer_phone}}\n地址: {{customer_address}}\n商品: {{product_name}}\n时间: {{time}}"
            });
        }

        if (!m.Templates.Any(t => string.Equals(t.Id, "erp-label-json", StringComparison.OrdinalIgnoreCase)))
        {
            m.Templates.Add(new PrintTemplateInfo
            {
                Id = "erp-label-json",
                Name = "ERP打印标签 60×40mm",
                Type = "json",
                Content = """
{
  "schemaVersion": 1,
  "revision": 1,
  "widthMm": 60,
  "heightMm": 40,
  "fields": [
    { "key": "customer_name", "label": "客户", "type": "text", "required": true },
    { "key": "customer_phone", "label": "电话", "type": "text", "required": false },
    { "key": "customer_address", "label": "地址", "type": "text", "required": false },
    { "key": "product_name", "label": "商品", "type": "text", "required": true }
  ],
  "sampleData": {
    "customer_name": "张三",
    "customer_phone": "13800138000",
    "customer_address": "某某路1号",
    "product_name": "足金,戒指,9.140\n足金,戒指,9.140"
  },
  "elements": [
    { "type": "rect", "xMm": 0.8, "yMm": 0.8, "widthMm": 58.4, "heightMm": 38.4, "strokeWidthMm": 0.25 },
    { "type": "text", "xMm": 2.5, "yMm": 2.2, "widthMm": 55, "heightMm": 6, "value": "{{customer_name}}", "fontSizePt": 14, "bold": true },
    { "type": "text", "xMm": 2.5, "yMm": 9, "widthMm": 55, "heightMm": 4.5, "value": "电话 {{customer_phone}}", "fontSizePt": 9 },
    { "type": "text", "xMm": 2.5, "yMm": 14, "widthMm": 55, "heightMm": 7, "value": "{{customer_address}}", "fontSizePt": 8 },
    { "type": "line", "xMm": 2.5, "yMm": 22, "widthMm": 55, "heightMm": 0, "strokeWidthMm": 0.2 },
    { "type": "text", "xMm": 2.5, "yMm": 23.5, "widthMm": 55, "heightMm": 14, "value": "{{product_name}}", "fontSizePt": 10, "bold": true }
  ]
}
"""
            });
        }

        if (!m.Templates.Any(t => string.Equals(t.Id, "gufa-cert-70x50", StringComparison.OrdinalIgnoreCase)))
        {
            m.Templates.Add(new PrintTemplateInfo
            {
                Id = "gufa-cert-70x50",
                Name = "古法合格证 70×50mm",
                Type = "json",
                Content = """
{
  "schemaVersion": 1,
  "revision": 1,
  "widthMm": 70,
  "heightMm": 50,
  "fields": [
    { "key": "标题行", "label": "标题行", "type": "text", "required": false },
    { "key": "工厂简写", "label": "工厂简写", "type": "text", "required": false },
    { "key": "商铺简写", "label": "商铺简写", "type": "text", "required": false },
    { "key": "商品编码", "label": "商品编码", "type": "text", "required": true },
    { "key": "规格行", "label": "规格行", "type": "text", "required": false },
    { "key": "金重行", "label": "金重行", "type": "text", "required": false },
    { "key": "附加费", "label": "附加费", "type": "text", "required": false },
    { "key": "石重行", "label": "石重行", "type": "text", "required": false },
    { "key": "商品名称", "label": "商品名称", "type": "text", "required": false },
    { "key": "证书号", "label": "证书号", "type": "text", "required": false },
    { "key": "材质", "label": "材质", "type": "text", "required": false },
    { "key": "规格", "label": "规格", "type": "text", "required": false },
    { "key": "圈号", "label": "圈号", "type": "text", "required": false },
    { "key": "净重", "label": "净重", "type": "text", "required": false },
    { "key": "总重", "label": "总重", "type": "text", "required": false }
  ],
  "sampleData": {
    "标题行": "合格证 执行标准:GB/T31912QB/T2062",
    "工厂简写": "XYZGC",
    "商铺简写": "XYZ",
    "商品编码": "250708410",
    "规格行": "足金.戒指 13#",
    "金重行": "金重:8.97g  总重:8.97g",
    "附加费": "1080.00",
    "石重行": "",
    "商品名称": "足金戒指",
    "证书号": "",
    "材质": "足金",
    "规格": "戒指",
    "圈号": "13",
    "净重": "8.970",
    "总重": "8.970",
    "barcode": "250708410",
    "product_name": "足金戒指"
  },
  "elements": [
    { "type": "rect", "xMm": 0.8, "yMm": 0.8, "widthMm": 68.4, "heightMm": 48.4, "strokeWidthMm": 0.25 },
    { "type": "text", "xMm": 2, "yMm": 1.5, "widthMm": 66, "heightMm": 5, "value": "{{标题行}}", "fontSizePt": 8, "bold": true },
    { "type": "text", "xMm": 2, "yMm": 7, "widthMm": 22, "heightMm": 4, "value": "{{工厂简写}}", "fontSizePt": 9, "bold": true },
    { "type": "text", "xMm": 24, "yMm": 7, "widthMm": 22, "heightMm": 4, "value": "{{商铺简写}}", "fontSizePt": 9 },
    { "type": "barcode", "xMm": 2, "yMm": 12, "widthMm": 66, "heightMm": 9, "value": "{{商品编码}}" },
    { "type": "text", "xMm": 2, "yMm": 22, "widthMm": 66, "heightMm": 4.5, "value": "{{规格行}}", "fontSizePt": 9, "bold": true },
    { "type": "text", "xMm": 2, "yMm": 27, "widthMm": 66, "heightMm": 4, "value": "{{金重行}}", "fontSizePt": 8 },
    { "type": "text", "xMm": 2, "yMm": 31.5, "widthMm": 66, "heightMm": 4, "value": "附加费:{{附加费}}", "fontSizePt": 8 },
    { "type": "text", "xMm": 2, "yMm": 36, "widthMm": 66, "heightMm": 4, "value": "{{石重行}}", "fontSizePt": 8 },
    { "type": "text", "xMm": 2, "yMm": 40.5, "widthMm": 66, "heightMm": 4, "value": "{{商品名称}}", "fontSizePt": 9, "bold": true },
    { "type": "text", "xMm": 2, "yMm": 45, "widthMm": 66, "heightMm": 3.5, "value": "证书号:{{证书号}}", "fontSizePt": 7 }
  ]
}
"""
            });
        }

        // The seeded pull source is disabled. Its channel key is the ApiPath of the first bound
        // channel, or else the first channel, or else "default".
        if (m.ErpPulls.Count == 0)
        {
            var firstBound = m.Channels.FirstOrDefault(c => c.Bound) ?? m.Channels.FirstOrDefault();
            m.ErpPulls.Add(new ErpPullSource
            {
                Name = "客户ERP 打印标签",
                PullUrl = "https://labels.printvendor.example/PrintLabel/index",
                ChannelKey = firstBound?.ApiPath ?? "default",
                Enabled = false,
                IntervalSeconds = 2,
                Note = "按《打印标签对接说明》拉取；启用前请先在「服务」绑定打印机"
            });
        }

        // Every pull source is normalized on each load and Save with the same interval rule as
        // UpsertErpPull: a value outside 1..60 becomes 2. A blank Name or ChannelKey is filled in,
        // the key from the first channel's ApiPath.
        foreach (var pull in m.ErpPulls)
        {
            pull.PullUrl = (pull.PullUrl ?? "").Trim();
            if (pull.IntervalSeconds is < 1 or > 60)
                pull.IntervalSeconds = 2;
            if (string.IsNullOrWhiteSpace(pull.Name))
                pull.Name = "ERP打印标签";
            if (string.IsNullOrWhiteSpace(pull.ChannelKey))
                pull.ChannelKey = m.Channels.FirstOrDefault()?.ApiPath ?? "default";
        }
    }

    private static ApiConfigModel Clone(ApiConfigModel m)
    {
        // A deep copy through a JSON round trip, used so that neither the caller nor the stored
        // model shares any list or object with the other.
        var json = JsonSerializer.Serialize(m);
        return JsonSerializer.Deserialize<ApiConfigModel>(json)!;
    }
}
