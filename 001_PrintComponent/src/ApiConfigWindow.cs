/*
 * Builds a tabbed settings window for the local print API: service switches, print channels,
 * templates with revisions, ERP pull sources, the request log and sites. Each editor tab pairs a
 * list with a form. Picking a row loads it into the form and into a current-row field (_channel,
 * _template, _source, _site). Save reads the form into a new object, writes it to ApiConfigStore,
 * then calls Reload. Reload refills every list from the store snapshot and reselects rows by id,
 * which loads the stored version back into the form. ERP and API events arrive through the
 * dispatcher and refresh the status and request lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;
using PrintComponent.Services;

namespace PrintComponent;

/// <summary>
/// API配置：服务与打印通道、打印模版、ERP 拉取、请求记录、站点。
/// 每一页都直接改 ApiConfigStore，保存即生效（监听地址需「保存并重启」）。
/// </summary>
public class ApiConfigWindow : Window
{
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(134, 144, 156));
    /// <summary>
    /// Shown when a pull address lacks the aid query, both when binding a channel with an ERP
    /// address and when saving an enabled pull source.
    /// </summary>
    private const string MissingAid = "拉取地址缺少 aid（须为 …/PrintLabel/index?aid=账户ID）";

    private readonly ApiConfigStore _store;
    private readonly LocalPrintApiServer _api;
    /// <summary>
    /// Read once when the window is built. When it is null the pull button stays disabled and the
    /// ERP tab only reports that the service has not started.
    /// </summary>
    private readonly ErpPullService? _erp = App.ErpPull;
    private readonly List<string> _printerNames;

    // 服务
    private readonly CheckBox _enabled, _cors, _overrides;
    private readonly TextBox _port, _token;
    private readonly TextBlock _apiState;
    // 通道
    private readonly ListBox _chList = new();
    private readonly TextBox _chPath, _chNote, _chErp;
    private readonly ComboBox _chPrinter, _chTemplate;
    private readonly CheckBox _chEnabled;
    private readonly TextBlock _chUrl;
    /// <summary>
    /// The channel whose values fill the form, or null before any selection. ReadChannel copies its
    /// Id and Bound onto the edited row, so a row made by NewChannel keeps whatever Id the new
    /// object was given.
    /// </summary>
    private ApiPrinterChannel? _channel;
    // 打印模版
    private readonly ListBox _tplList = new();
    /// <summary>
    /// Each row is tagged with a PrintTemplateRevision, which RollbackTemplate reads back through
    /// Sel.
    /// </summary>
    private readonly ListBox _revList = new() { Height = 110 };
    private readonly TextBox _tplId, _tplName, _tplContent;
    private readonly ComboBox _tplType;
    /// <summary>
    /// The loaded template. Its Revision and UpdatedAt pass through ReadTemplate unchanged, so the
    /// store's upsert decides the new revision.
    /// </summary>
    private PrintTemplateInfo? _template;
    // ERP 拉取
    private readonly ListBox _srcList = new();
    private readonly ListBox _eventList = new() { Height = 150 };
    private readonly TextBox _srcName, _srcUrl, _srcInterval, _srcNote;
    private readonly ComboBox _srcChannel;
    private readonly CheckBox _srcEnabled;
    private readonly TextBlock _erpState;
    private readonly Button _pullBtn;
    /// <summary>
    /// The pull source being edited. SaveSource reuses its Id, so the upsert replaces the row with
    /// that Id.
    /// </summary>
    private ErpPullSource? _source;
    // 请求记录
    private readonly ListBox _reqList = new();
    // 站点
    private readonly ListBox _siteList = new();
    private readonly TextBox _siteKey, _siteName, _siteOrigin;
    private readonly ComboBox _siteChannel, _sitePrinter, _siteTemplate;
    private readonly CheckBox _siteEnabled;
    /// <summary>
    /// Holds the site's original key so that SaveSite can find the entry again after the key text
    /// is edited. NewSite sets it back to null so that the next save adds a new site.
    /// </summary>
    private ApiSiteBinding? _site;

    public ApiConfigWindow(ApiConfigStore store, LocalPrintApiServer api, IPrinterService printers)
    {
        _store = store;
        _api = api;
        // Printer names are read once, when the window opens, and feed both printer combos. A
        // printer installed later shows up only after the window is reopened.
        _printerNames = printers.GetInstalledPrinters().Select(p => p.Name).ToList();
        // Page content goes into root and the close button into footer.
        var (root, footer) = DialogShell.Apply(this, "API配置", 960, 720);
        var close = DialogShell.CancelButton("关闭");
        close.Click += (_, _) => Close();
        footer.Children.Add(close);
        var tabs = new TabControl();
        root.Children.Add(tabs);

        // ── 服务：监听开关、端口、Token、安全开关，下方为打印通道 ──
        var svc = NewForm(3);
        _port = AddPrinterWindow.AddTextRow(svc, 0, "端口", "");
        _token = AddPrinterWindow.AddTextRow(svc, 1, "Token", "");
        // The three switches share one row to leave room for the channels below.
        _enabled = new CheckBox { Content = "启用本地打印 API" };
        _cors = new CheckBox { Content = "允许任意网页跨域（否则只允许已启用站点）", Margin = new Thickness(16, 0, 0, 0) };
        _overrides = new CheckBox { Content = "允许请求覆盖打印机/模版", Margin = new Thickness(16, 0, 0, 0) };
        var switches = Bar(_enabled, _cors, _overrides);
        Grid.SetRow(switches, 2);
        Grid.SetColumn(switches, 1);
        svc.Children.Add(switches);
        _apiState = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // The state text sits beside the save button and is rewritten after every restart attempt.
        var svcPanel = Stack(svc, Bar(Btn("保存并重启", SaveService, true), _apiState));

        var ch = NewForm(7);
        _chPath = AddPrinterWindow.AddTextRow(ch, 0, "本机路径", "");
        _chPrinter = AddPrinterWindow.AddComboRow(ch, 1, "打印机", _printerNames, true);
        // Starts empty. Reload fills it with the template ids through SetItems, and the combo
        // stays editable so an id can also be typed.
        _chTemplate = AddPrinterWindow.AddComboRow(ch, 2, "模版", Array.Empty<string>(), true);
        _chEnabled = AddCheckRow(ch, 3, "启用");
        _chNote = AddPrinterWindow.AddTextRow(ch, 4, "备注", "");
        _chErp = AddPrinterWindow.AddTextRow(ch, 5, "ERP 地址", "");
        _chUrl = new TextBlock { Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        Grid.SetRow(_chUrl, 6);
        Grid.SetColumnSpan(_chUrl, 2);
        ch.Children.Add(_chUrl);
        // Save keeps the row's current bound state, while Bind also sets Bound and may create or
        // retarget the channel's ERP pull source.
        var chBar = Bar(Btn("新增", NewChannel), Btn("保存", () => SaveChannel(false), true), Btn("绑定", () => SaveChannel(true)),
            Btn("试打", TestChannel), Btn("删除", DeleteChannel));
        var svcTab = new DockPanel();
        DockPanel.SetDock(svcPanel, Dock.Top);
        svcTab.Children.Add(svcPanel);
        // A DockPanel's last child fills the space left over, so the service panel is docked at
        // the top first and the channel split takes the rest.
        svcTab.Children.Add(Split("打印通道", _chList, ch, chBar));
        tabs.Items.Add(new TabItem { Header = "服务", Content = Pad(svcTab) });

        // ── 打印模版：列表、内容、历史版本与回滚 ──
        var tpl = NewForm(4);
        _tplId = AddPrinterWindow.AddTextRow(tpl, 0, "编号", "");
        // The id is set only by NewTemplate or by the loaded row. It is read-only so that a save
        // always targets the same stored template.
        _tplId.IsReadOnly = true;
        _tplName = AddPrinterWindow.AddTextRow(tpl, 1, "名称", "");
        _tplType = AddPrinterWindow.AddComboRow(tpl, 2, "类型", new[] { "json", "text" }, false);
        _tplContent = AddPrinterWindow.AddTextRow(tpl, 3, "内容", "");
        _tplContent.Height = 150;
        _tplContent.AcceptsReturn = true;
        _tplContent.TextWrapping = TextWrapping.Wrap;
        _tplContent.VerticalContentAlignment = VerticalAlignment.Top;
        _tplContent.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var tplBar = Bar(Btn("新建", NewTemplate), Btn("设计器编辑", DesignTemplate), Btn("保存", SaveTemplate, true),
            Btn("删除", DeleteTemplate), Btn("回滚到所选版本", RollbackTemplate));
        var tplEditor = Stack(tpl, tplBar, Caption("历史版本（新→旧）"), _revList);
        tabs.Items.Add(new TabItem { Header = "打印模版", Content = Pad(Split("模版", _tplList, tplEditor)) });

        // ── ERP 拉取：状态、拉取源、最近事件 ──
        var src = NewForm(6);
        _srcName = AddPrinterWindow.AddTextRow(src, 0, "名称", "");
        _srcUrl = AddPrinterWindow.AddTextRow(src, 1, "拉取地址", "");
        _srcChannel = AddPrinterWindow.AddComboRow(src, 2, "打印通道", Array.Empty<string>(), true);
        _srcInterval = AddPrinterWindow.AddTextRow(src, 3, "间隔(秒)", "2");
        _srcEnabled = AddCheckRow(src, 4, "启用");
        _srcNote = AddPrinterWindow.AddTextRow(src, 5, "备注", "");
        // Started without awaiting. PullOnceAsync catches its own exceptions and re-enables the
        // button itself.
        _pullBtn = Btn("拉一次", () => _ = PullOnceAsync());
        _pullBtn.IsEnabled = _erp != null;
        var srcBar = Bar(Btn("新增", NewSource), Btn("保存", SaveSource, true), Btn("删除", DeleteSource), _pullBtn);
        _erpState = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var events = Stack(Caption("最近事件（双击看原始返回）"), _eventList);
        _eventList.MouseDoubleClick += (_, _) => ShowErpEvent();
        var erpTab = new DockPanel();
        // The state line is docked at the top and the events list at the bottom before the split
        // is added, so the split, added last, fills the middle.
        DockPanel.SetDock(_erpState, Dock.Top);
        DockPanel.SetDock(events, Dock.Bottom);
        erpTab.Children.Add(_erpState);
        erpTab.Children.Add(events);
        erpTab.Children.Add(Split("拉取源", _srcList, Stack(src, srcBar)));
        tabs.Items.Add(new TabItem { Header = "ERP 拉取", Content = Pad(erpTab) });

        // ── 请求记录 ──
        var reqTab = new DockPanel();
        var reqBar = Bar(Btn("刷新", RefreshRequests), Btn("详情", ShowRequest), Btn("清空", ClearRequests));
        DockPanel.SetDock(reqBar, Dock.Top);
        reqTab.Children.Add(reqBar);
        reqTab.Children.Add(_reqList);
        _reqList.MouseDoubleClick += (_, _) => ShowRequest();
        tabs.Items.Add(new TabItem { Header = "请求记录", Content = Pad(reqTab) });

        // ── 站点：ERP 网页来源（CORS 白名单）与默认通道/打印机/模版 ──
        var site = NewForm(7);
        _siteKey = AddPrinterWindow.AddTextRow(site, 0, "站点标识", "");
        _siteName = AddPrinterWindow.AddTextRow(site, 1, "站点名称", "");
        _siteOrigin = AddPrinterWindow.AddTextRow(site, 2, "来源 Origin", "");
        _siteChannel = AddPrinterWindow.AddComboRow(site, 3, "默认通道", Array.Empty<string>(), true);
        _sitePrinter = AddPrinterWindow.AddComboRow(site, 4, "默认打印机", _printerNames, true);
        _siteTemplate = AddPrinterWindow.AddComboRow(site, 5, "默认模版", Array.Empty<string>(), true);
        _siteEnabled = AddCheckRow(site, 6, "启用");
        var siteBar = Bar(Btn("新增", NewSite), Btn("保存", SaveSite, true), Btn("删除", DeleteSite));
        tabs.Items.Add(new TabItem { Header = "站点", Content = Pad(Split("站点", _siteList, Stack(site, siteBar))) });

        // Fill sets SelectedItem while refilling, which fires these handlers, so every Reload
        // loads the stored row back into its form. Items.Clear fires them with no selection, which
        // the pattern ignores, so the current-row field keeps its old value.
        _chList.SelectionChanged += (_, _) => { if (Sel<ApiPrinterChannel>(_chList) is { } c) LoadChannel(c); };
        _tplList.SelectionChanged += (_, _) => { if (Sel<PrintTemplateInfo>(_tplList) is { } t) LoadTemplate(t); };
        _srcList.SelectionChanged += (_, _) => { if (Sel<ErpPullSource>(_srcList) is { } s) LoadSource(s); };
        _siteList.SelectionChanged += (_, _) => { if (Sel<ApiSiteBinding>(_siteList) is { } s) LoadSite(s); };

        // This runs only after every control exists, because Reload writes into all the list boxes
        // and combos built above.
        LoadService();
        Reload();
        RefreshErpState();
        RefreshRequests();

        // Both events come from background threads; the window unhooks them when it closes.
        if (_erp != null) _erp.Changed += OnErpChanged;
        _api.Log += OnApiLog;
        // Unhooks on Closed so that a closed window is no longer called by the long-lived
        // services.
        Closed += (_, _) =>
        {
            if (_erp != null) _erp.Changed -= OnErpChanged;
            _api.Log -= OnApiLog;
        };
    }

    /// <summary>
    /// InvokeAsync queues the refresh on the window's UI thread, because WPF controls can only be
    /// changed from the thread that owns them.
    /// </summary>
    private void OnErpChanged() => Dispatcher.InvokeAsync(RefreshErpState);

    private void OnApiLog(string _) => Dispatcher.InvokeAsync(RefreshRequests);

    // ── 服务 ──

    private void LoadService()
    {
        // Fills the service fields from the current store snapshot and shows whether the server is
        // running.
        var cfg = _store.Snapshot;
        _enabled.IsChecked = cfg.Enabled;
        _port.Text = cfg.Port.ToString();
        _token.Text = cfg.Token;
        _cors.IsChecked = cfg.AllowCorsAll;
        _overrides.IsChecked = cfg.AllowRequestOverrides;
        _apiState.Text = _api.IsRunning ? "运行中：" + _api.BaseUrl : "未运行";
    }

    private void SaveService()
    {
        // The port must parse as an integer from 1 to 65535. For example "0", "70000" and "80a"
        // are all rejected before anything is saved.
        if (!int.TryParse(_port.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            Info("端口须为 1–65535 的整数。");
            return;
        }

        var cfg = _store.Snapshot;
        cfg.Enabled = _enabled.IsChecked == true;
        cfg.Port = port;
        // A blank token is replaced by a new random one when the store saves.
        cfg.Token = _token.Text.Trim();
        cfg.AllowCorsAll = _cors.IsChecked == true;
        cfg.AllowRequestOverrides = _overrides.IsChecked == true;
        // LoadService runs after Save, so the form shows the stored values, including any token
        // the store generated. Reload reselects the channel, and LoadChannel then rebuilds its URL
        // with the new port.
        _store.Save(cfg);
        LoadService();
        Reload();
        try
        {
            // The server is restarted only after the new settings are stored. A failed start is
            // reported in the state line, and the saved settings stay as they are.
            _api.Restart();
            _apiState.Text = _api.IsRunning ? "运行中：" + _api.BaseUrl : "已停用";
        }
        catch (Exception ex)
        {
            _apiState.Text = "启动失败：" + ex.Message;
        }
    }

    // ── 打印通道 ──

    private void LoadChannel(ApiPrinterChannel c)
    {
        _channel = c;
        _chPath.Text = c.ApiPath;
        _chPrinter.Text = c.PrinterName;
        _chTemplate.Text = c.TemplateId;
        _chEnabled.IsChecked = c.Enabled;
        _chNote.Text = c.Note;
        // The ERP address shown is the PullUrl of the first pull source that SourceOf matches to
        // this channel, or blank when none matches.
        _chErp.Text = SourceOf(_store.Snapshot, c)?.PullUrl ?? "";
        // For example, a bound channel with path "label1" shows "已绑定" followed by the URL that
        // BuildApiUrl makes from the stored port and "label1".
        _chUrl.Text = (c.Bound ? "已绑定　" : "未绑定　") + ApiConfigStore.BuildApiUrl(_store.Snapshot.Port, c.ApiPath);
    }

    private void NewChannel()
    {
        // Clearing the selection first fires the handler with nothing selected, so only the blank
        // channel loaded next reaches the form.
        _chList.SelectedItem = null;
        LoadChannel(new ApiPrinterChannel { ApiPath = "", PrinterName = "", TemplateId = "default", Enabled = true, Note = "" });
        // Replaces the URL line that LoadChannel just wrote, because a new row has no saved path
        // yet.
        _chUrl.Text = "新通道（未保存）：选打印机、填本机路径后点「绑定」";
    }

    /// <summary>The row as edited, saved or not; Id and the bound state come from the row itself.</summary>
    private ApiPrinterChannel? ReadChannel()
    {
        // Every channel action starts here, so each one shows this prompt while no row is loaded.
        if (_channel is null)
        {
            Info("请先选择或新增一个通道。");
            return null;
        }

        var printer = _chPrinter.Text.Trim();
        var path = ApiConfigStore.NormalizePath(_chPath.Text);
        // An empty path with a printer chosen is filled with
        // ApiConfigStore.SuggestApiPath(printer). An empty template falls back to "default". The
        // path is normalized first, so a path that is only spaces counts as empty.
        return new ApiPrinterChannel
        {
            Id = _channel.Id,
            ApiPath = path.Length == 0 && printer.Length > 0 ? ApiConfigStore.SuggestApiPath(printer) : path,
            PrinterName = printer,
            TemplateId = string.IsNullOrWhiteSpace(_chTemplate.Text) ? "default" : _chTemplate.Text.Trim(),
            Enabled = _chEnabled.IsChecked == true,
            Bound = _channel.Bound,
            Note = _chNote.Text.Trim()
        };
    }

    private void SaveChannel(bool bind)
    {
        var c = ReadChannel();
        if (c is null) return;
        // The ERP address is used only when binding. A plain Save ignores whatever is typed in
        // this field.
        var erpUrl = _chErp.Text.Trim();
        if (bind)
        {
            if (c.PrinterName.Length == 0)
            {
                Info("绑定前请先选择打印机。");
                return;
            }

            if (erpUrl.Length > 0 && !ErpPullService.HasAidQuery(erpUrl))
            {
                Info(MissingAid);
                return;
            }

            // Only Bind sets Bound. Neither Save nor Bind clears it once it is set.
            c.Bound = true;
        }

        // Whatever path the store keeps for the row comes back in saved, which the pull source
        // below uses as its channel key.
        var saved = _store.UpsertChannel(c);
        // Binding with an ERP address points this channel's pull source at it and turns it on.
        if (bind && erpUrl.Length > 0)
        {
            // An existing source matched by path or id is reused. Otherwise a new one is made with
            // the name "ERP打印标签-" plus the path and a 2-second interval.
            var source = SourceOf(_store.Snapshot, saved) ?? new ErpPullSource { Name = "ERP打印标签-" + saved.ApiPath, IntervalSeconds = 2, Note = "" };
            source.PullUrl = erpUrl;
            source.ChannelKey = saved.ApiPath;
            source.Enabled = true;
            _store.UpsertErpPull(source);
        }

        // Reselects by the id the store returned, so the saved row, and a new one too, ends up
        // loaded in the form.
        Reload(channelId: saved.Id);
    }

    private void TestChannel()
    {
        var c = ReadChannel();
        if (c is null) return;
        if (c.PrinterName.Length == 0)
        {
            Info("试打前请先选择打印机。");
            return;
        }

        // The template picked here wins, and the row need not be saved first.
        var (ok, message) = _api.TryTestChannel(c, c.TemplateId);
        // The warning icon marks a failed test print, and the information icon a successful one.
        MessageBox.Show(this, message, "试打", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void DeleteChannel()
    {
        // The confirmation names the channel by its /api/print path. Declining it, or having no
        // row loaded, leaves everything unchanged.
        if (_channel is null || !Confirm($"删除通道 /api/print/{_channel.ApiPath}？")) return;
        var id = _channel.Id;
        var cfg = _store.Snapshot;
        // Removes by Id, so every stored entry with that Id goes. Pull sources keyed to this
        // channel are not touched here.
        cfg.Channels.RemoveAll(c => c.Id == id);
        _store.Save(cfg);
        _channel = null;
        Reload();
    }

    /// <summary>
    /// A source belongs to a channel when its ChannelKey equals the channel's ApiPath or its Id,
    /// ignoring case. For example, the key "Label1" matches the path "label1". When several match,
    /// the first in list order wins.
    /// </summary>
    private static ErpPullSource? SourceOf(ApiConfigModel cfg, ApiPrinterChannel c)
        => cfg.ErpPulls.FirstOrDefault(p => string.Equals(p.ChannelKey, c.ApiPath, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(p.ChannelKey, c.Id, StringComparison.OrdinalIgnoreCase));

    // ── 打印模版 ──

    private void LoadTemplate(PrintTemplateInfo t)
    {
        _template = t;
        _tplId.Text = t.Id;
        _tplName.Text = t.Name;
        // Any type other than "text", an empty one included, is shown as "json".
        _tplType.SelectedItem = t.Type == "text" ? "text" : "json";
        _tplContent.Text = t.Content;
        // A template without revisions shows an empty history instead of throwing on null.
        Fill(_revList, t.Revisions ?? [], r => $"rev{r.Revision}　{r.Type}　{r.SavedAt:yyyy-MM-dd HH:mm:ss}");
    }

    private void NewTemplate()
    {
        _tplList.SelectedItem = null;
        // The id is "tpl-" plus the first 8 of the 32 hex digits of a new GUID. The content starts
        // as an indented JSON definition sized 70 × 50 mm.
        LoadTemplate(new PrintTemplateInfo
        {
            Id = "tpl-" + Guid.NewGuid().ToString("N")[..8],
            Name = "新模版",
            Type = "json",
            Content = JsonSerializer.Serialize(new TemplateDefinition { WidthMm = 70, HeightMm = 50 }, new JsonSerializerOptions { WriteIndented = true }),
            Revision = 1,
            UpdatedAt = DateTime.Now
        });
    }

    private PrintTemplateInfo? ReadTemplate()
    {
        if (_template is null)
        {
            Info("请先选择或新建一个模版。");
            return null;
        }

        // A blank name falls back to the id, and a type combo with no selection falls back to
        // "json".
        return new PrintTemplateInfo
        {
            Id = _template.Id,
            Name = string.IsNullOrWhiteSpace(_tplName.Text) ? _template.Id : _tplName.Text.Trim(),
            Type = _tplType.SelectedItem as string ?? "json",
            Content = _tplContent.Text,
            Revision = _template.Revision,
            UpdatedAt = _template.UpdatedAt
        };
    }

    private void SaveTemplate()
    {
        // Saves the form's values, so a template made by NewTemplate first reaches the store here.
        if (ReadTemplate() is not { } t) return;
        _store.UpsertTemplate(t);
        Reload(templateId: t.Id);
    }

    private void DesignTemplate()
    {
        if (ReadTemplate() is not { } t) return;
        if (t.Type != "json")
        {
            Info("设计器只编辑 JSON 模版；文本模版请直接改内容后保存。");
            return;
        }

        // The designer starts from the form's current values, including unsaved edits, not from
        // the stored copy.
        var win = new TemplateDesignerWindow(t, null) { Owner = this };
        // Nothing is saved when the designer is cancelled or returns no result.
        if (win.ShowDialog() != true || win.Result == null) return;
        _store.UpsertTemplate(win.Result);
        Reload(templateId: win.Result.Id);
    }

    private void DeleteTemplate()
    {
        if (_template is null || !Confirm($"删除模版「{_template.Name}」（{_template.Id}）？")) return;
        _store.RemoveTemplate(_template.Id);
        _template = null;
        Reload();
    }

    private void RollbackTemplate()
    {
        // The revision comes from the selected history row. The check below needs both it and a
        // loaded template.
        var rev = Sel<PrintTemplateRevision>(_revList);
        if (_template is null || rev is null)
        {
            Info("请先在历史版本中选择要回滚到的版本。");
            return;
        }

        // Rollback works only on stored data, so a template that was never saved, or a revision
        // that no longer exists, fails. The list is reloaded in either case.
        if (!_store.TryRollbackTemplate(_template.Id, rev.Revision))
            Info("回滚失败：模版或版本已不存在（请先保存模版）。");
        Reload(templateId: _template.Id);
    }

    // ── ERP 拉取 ──

    private void RefreshErpState()
    {
        if (_erp is null)
        {
            _erpState.Text = "ERP 拉取服务未启动。";
            return;
        }

        // The status line shows a summary, running state, enabled count and failure count, then
        // the last success and last printed job times (or "—"), and an error line only when one
        // exists.
        var s = _erp.GetStatus();
        _erpState.Text = $"{s.Summary}　服务{(s.ServiceRunning ? "运行中" : "已停")}　启用 {s.EnabledCount} 个源　连续失败 {s.ConsecutiveFailures}\n" +
                         $"最近成功 {s.LastOkAt?.ToString("HH:mm:ss") ?? "—"}　最近出纸 {s.LastJobAt?.ToString("HH:mm:ss") ?? "—"} {s.LastCustomer}" +
                         (string.IsNullOrWhiteSpace(s.LastError) ? "" : "\n最近错误：" + s.LastError);
        // Only the 50 most recent events are listed. Each row keeps the full event for
        // ShowErpEvent.
        Fill(_eventList, _erp.RecentEvents(50), e =>
            $"{e.Time:HH:mm:ss}　{e.SourceName}　{(e.HasJob ? "有任务" : "无任务")}{(e.SkippedDuplicate ? "（重复跳过）" : "")}　{e.Message}");
    }

    private void ShowErpEvent()
    {
        // A double-click on empty space selects nothing and opens no window.
        if (Sel<ErpPullEvent>(_eventList) is not { } e) return;
        ShowText("ERP 拉取事件", $"{e.Time:yyyy-MM-dd HH:mm:ss}　{e.SourceName}\n{e.PullUrl}\n{e.Message}\n" +
                                  $"job={e.JobId}　客户={e.CustomerName}　品名={e.ProductName}　指纹={e.Fingerprint}\n\n{e.RawJson}");
    }

    private void LoadSource(ErpPullSource s)
    {
        _source = s;
        _srcName.Text = s.Name;
        _srcUrl.Text = s.PullUrl;
        _srcChannel.Text = s.ChannelKey;
        _srcInterval.Text = s.IntervalSeconds.ToString();
        _srcEnabled.IsChecked = s.Enabled;
        _srcNote.Text = s.Note;
    }

    private void NewSource()
    {
        _srcList.SelectedItem = null;
        // The channel key defaults to the path of the first bound channel, or to blank when no
        // channel is bound.
        LoadSource(new ErpPullSource { Name = "ERP打印标签", PullUrl = "", ChannelKey = _store.Snapshot.Channels.FirstOrDefault(c => c.Bound)?.ApiPath ?? "", IntervalSeconds = 2, Note = "" });
    }

    private void SaveSource()
    {
        if (_source is null)
        {
            Info("请先选择或新增一个拉取源。");
            return;
        }

        var enabled = _srcEnabled.IsChecked == true;
        // The aid check applies only to enabled sources, so a disabled source can be saved with
        // any address, even a blank one.
        if (enabled && !ErpPullService.HasAidQuery(_srcUrl.Text))
        {
            Info(MissingAid);
            return;
        }

        // An unreadable interval goes to the store as 0, which resets it to 2 seconds.
        int.TryParse(_srcInterval.Text.Trim(), out var seconds);
        // A new object is built from the form and written with the loaded source's Id, so the
        // upsert replaces that row.
        _store.UpsertErpPull(new ErpPullSource
        {
            Id = _source.Id,
            Name = _srcName.Text.Trim(),
            PullUrl = _srcUrl.Text.Trim(),
            ChannelKey = _srcChannel.Text.Trim(),
            Enabled = enabled,
            IntervalSeconds = seconds,
            Note = _srcNote.Text.Trim()
        });
        // The ERP state is refreshed as well, because the enabled count shown there can change
        // with this save.
        Reload(sourceId: _source.Id);
        RefreshErpState();
    }

    private void DeleteSource()
    {
        if (_source is null || !Confirm($"删除拉取源「{_source.Name}」？")) return;
        var id = _source.Id;
        var cfg = _store.Snapshot;
        cfg.ErpPulls.RemoveAll(p => p.Id == id);
        _store.Save(cfg);
        _source = null;
        Reload();
    }

    private async Task PullOnceAsync()
    {
        if (_erp is null) return;
        // Disabling the button keeps a second manual pull from starting while one is running. The
        // finally block turns it back on, even after an exception.
        _pullBtn.IsEnabled = false;
        try
        {
            // The selected source, or every enabled one when none is selected.
            var ev = await _erp.PullOnceAsync(Sel<ErpPullSource>(_srcList)?.Id, manual: true);
            Info(ev?.Message ?? "拉取完成。");
        }
        catch (Exception ex)
        {
            Info("拉取失败：" + ex.Message);
        }
        finally
        {
            // This continues on the UI thread after the await, so the controls can be changed
            // directly here.
            _pullBtn.IsEnabled = true;
            RefreshErpState();
        }
    }

    // ── 请求记录 ──

    private void RefreshRequests()
        => Fill(_reqList, _api.Requests.Recent(200), e =>
            $"{e.Time:MM-dd HH:mm:ss}　{e.Action}　{e.HttpStatus} {e.ResultCode}　/{e.Channel}　{e.Printer}　{e.Title}");

    private void ShowRequest()
    {
        // A list row holds only a summary. The full entry is looked up again by Id, and nothing
        // opens when it is no longer in the log, for example after it was cleared.
        if (Sel<ApiRequestEntry>(_reqList) is not { } row || _api.Requests.Find(row.Id) is not { } e) return;
        ShowText("请求详情", $"{e.Time:yyyy-MM-dd HH:mm:ss}　{e.Action}　HTTP {e.HttpStatus}　{e.ResultCode}\n" +
                            $"通道 {e.Channel}　打印机 {e.Printer}　任务 {e.JobId}\n来源 {e.Origin}　IP {e.ClientIp}\n标题 {e.Title}\n\n{e.Body}");
    }

    private void ClearRequests()
    {
        if (!Confirm("清空全部请求记录？")) return;
        // The log is cleared in the API server itself, not just in this list.
        _api.Requests.Clear();
        RefreshRequests();
    }

    // ── 站点 ──

    private void LoadSite(ApiSiteBinding s)
    {
        _site = s;
        _siteKey.Text = s.SiteKey;
        _siteName.Text = s.SiteName;
        _siteOrigin.Text = s.Origin;
        _siteChannel.Text = s.DefaultChannelId ?? "";
        _sitePrinter.Text = s.DefaultPrinter ?? "";
        _siteTemplate.Text = s.DefaultTemplateId ?? "";
        _siteEnabled.IsChecked = s.Enabled;
    }

    private void NewSite()
    {
        _siteList.SelectedItem = null;
        LoadSite(new ApiSiteBinding { SiteKey = "", SiteName = "", Origin = "", Enabled = true });
        // LoadSite has just set _site to the blank object. Clearing it makes SaveSite add a new
        // entry instead of replacing one.
        _site = null;
    }

    private void SaveSite()
    {
        var key = _siteKey.Text.Trim();
        if (key.Length == 0)
        {
            Info("请填写站点标识。");
            return;
        }

        var cfg = _store.Snapshot;
        var site = new ApiSiteBinding
        {
            SiteKey = key,
            SiteName = _siteName.Text.Trim(),
            Origin = _siteOrigin.Text.Trim(),
            DefaultChannelId = Blank(_siteChannel.Text),
            DefaultPrinter = Blank(_sitePrinter.Text),
            DefaultTemplateId = Blank(_siteTemplate.Text),
            Enabled = _siteEnabled.IsChecked == true
        };
        // The site being edited is replaced in place; a new one is added.
        var oldKey = _site?.SiteKey;
        // Matches the site's original key, so renaming a key replaces the entry in place. With no
        // loaded site, or when the old key is gone, the site is added to the end.
        var idx = oldKey is null ? -1 : cfg.Sites.FindIndex(s => s.SiteKey == oldKey);
        if (idx >= 0) cfg.Sites[idx] = site;
        else cfg.Sites.Add(site);
        _store.Save(cfg);
        Reload(siteKey: key);
    }

    private void DeleteSite()
    {
        if (_site is null || !Confirm($"删除站点「{_site.SiteName}」（{_site.SiteKey}）？")) return;
        var key = _site.SiteKey;
        var cfg = _store.Snapshot;
        cfg.Sites.RemoveAll(s => s.SiteKey == key);
        _store.Save(cfg);
        _site = null;
        Reload();
    }

    /// <summary>
    /// Turns blank text into null so that empty default fields are stored as null, and trims
    /// anything else.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // ── 公共 ──

    /// <summary>Refills every list from the store, keeping the selection of each.</summary>
    private void Reload(string? channelId = null, string? templateId = null, string? sourceId = null, string? siteKey = null)
    {
        // An explicit id wins. Otherwise the id of the row in each form is kept, so every list
        // reselects what it showed before. A field set to null, as after a delete, leaves its list
        // with nothing selected.
        var cfg = _store.Snapshot;
        channelId ??= _channel?.Id;
        templateId ??= _template?.Id;
        sourceId ??= _source?.Id;
        siteKey ??= _site?.SiteKey;
        // A channel row shows its path, its printer (or a note that none is chosen), its template
        // and its bound state, and marks disabled channels.
        Fill(_chList, cfg.Channels, c => $"/api/print/{c.ApiPath}　→ {(c.PrinterName.Length == 0 ? "（未选打印机）" : c.PrinterName)}　模版 {c.TemplateId}　" +
                                         $"{(c.Bound ? "已绑定" : "未绑定")}{(c.Enabled ? "" : "　停用")}", c => c.Id == channelId);
        Fill(_tplList, cfg.Templates, t => $"{t.Name}（{t.Id}）　{t.Type}　rev{t.Revision}　{t.UpdatedAt:yyyy-MM-dd HH:mm}", t => t.Id == templateId);
        Fill(_srcList, cfg.ErpPulls, s => $"{(s.Enabled ? "启用" : "停用")}　{s.Name}　→ {s.ChannelKey}　{s.PullUrl}", s => s.Id == sourceId);
        Fill(_siteList, cfg.Sites, s => $"{s.SiteName}（{s.SiteKey}）　{s.Origin}{(s.Enabled ? "" : "　停用")}", s => s.SiteKey == siteKey);
        // Channel combos list API paths, which pull sources and sites store as their channel keys.
        var templateIds = cfg.Templates.Select(t => t.Id).ToList();
        var channelPaths = cfg.Channels.Select(c => c.ApiPath).ToList();
        SetItems(_chTemplate, templateIds);
        SetItems(_siteTemplate, templateIds);
        SetItems(_srcChannel, channelPaths);
        SetItems(_siteChannel, channelPaths);
    }

    /// <summary>Editable combos keep the typed text when their list is replaced.</summary>
    private static void SetItems(ComboBox box, List<string> items)
    {
        // Replacing ItemsSource can change an editable combo's text, so the typed text is saved
        // first and written back afterwards.
        var text = box.Text;
        box.ItemsSource = items;
        box.Text = text;
    }

    private static void Fill<T>(ListBox box, IEnumerable<T> items, Func<T, string> text, Func<T, bool>? pick = null)
    {
        // Clearing fires SelectionChanged with nothing selected. Each row keeps its item in Tag,
        // where Sel finds it.
        box.Items.Clear();
        foreach (var item in items)
        {
            var row = new ListBoxItem { Content = text(item), Tag = item };
            box.Items.Add(row);
            // When several items match, the last one stays selected.
            if (pick?.Invoke(item) == true) box.SelectedItem = row;
        }
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selected row's Tag is not a T.
    /// </summary>
    private static T? Sel<T>(ListBox box) where T : class => (box.SelectedItem as ListBoxItem)?.Tag as T;

    private void Info(string message) => MessageBox.Show(this, message, "API配置", MessageBoxButton.OK, MessageBoxImage.Information);

    private bool Confirm(string message)
        => MessageBox.Show(this, message, "API配置", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void ShowText(string title, string text)
    {
        // Opens a modal, read-only text window centered on this one, used for raw ERP responses
        // and request details.
        new Window
        {
            Title = title,
            Owner = this,
            Width = 680,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                Margin = new Thickness(12)
            }
        }.ShowDialog();
    }

    private static Grid NewForm(int rows)
    {
        var form = new Grid();
        for (var i = 0; i < rows; i++)
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A fixed 110-pixel label column. AddCheckRow places its box in column 1 so it lines up
        // with the other fields.
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return form;
    }

    private static CheckBox AddCheckRow(Grid form, int row, string text)
    {
        var box = new CheckBox { Content = text, Margin = new Thickness(0, 8, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        form.Children.Add(box);
        return box;
    }

    private static Button Btn(string text, Action click, bool primary = false)
    {
        // The trailing margin spaces out buttons placed side by side in a Bar.
        var b = new Button { Content = text, MinWidth = 72, Height = 30, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 8, 0) };
        if (primary)
        {
            // A primary button uses the accent fill and white text with no border.
            b.Background = DialogShell.Accent;
            b.Foreground = Brushes.White;
            b.BorderThickness = new Thickness(0);
        }

        b.Click += (_, _) => click();
        return b;
    }

    private static StackPanel Bar(params UIElement[] items)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        foreach (var item in items) bar.Children.Add(item);
        return bar;
    }

    private static StackPanel Stack(params UIElement[] items)
    {
        var stack = new StackPanel();
        foreach (var item in items) stack.Children.Add(item);
        return stack;
    }

    private static TextBlock Caption(string text)
        => new() { Text = text, Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 4, 0, 4) };

    private static Border Pad(UIElement child) => new() { Padding = new Thickness(12), Child = child };

    /// <summary>A titled list on the left and its editor on the right.</summary>
    private static DockPanel Split(string title, ListBox list, params UIElement[] editor)
    {
        var panel = new DockPanel();
        var right = Stack(editor);
        // The editor has a fixed 420-pixel width and is docked on the right. The heading and list
        // are added after it, so the list, added last, takes the remaining space.
        right.Width = 420;
        right.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(right, Dock.Right);
        var heading = Caption(title);
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(right);
        panel.Children.Add(heading);
        panel.Children.Add(list);
        return panel;
    }
}
