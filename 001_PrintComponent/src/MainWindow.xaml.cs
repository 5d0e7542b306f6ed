/*
 * Main window of a WPF print tool that ties together installed printers, the print optimizer's
 * task list, custom-area fields, imported label templates and update/fleet status. The constructor
 * loads options, resolves services from App.Services and pushes the options into the optimizer and
 * update client. It then starts two dispatcher timers: one refreshes the bottom status bar every 2
 * s and one probes update-server latency every 5 s. _selectedPrinter is the shared state: tab
 * clicks, menus and discovery set it, and RefreshTasks and RefreshBottomStatus read it. Closing
 * the window only hides it to a tray icon unless _forceExit was set first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;
using PrintComponent.Services;
using PrintComponent.Update;
using DrawingIcon = System.Drawing.Icon;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using WinFormTrayLauncher = System.Windows.Forms.NotifyIcon;
using WpfMessageBox = System.Windows.MessageBox;

namespace PrintComponent;

public partial class MainWindow : Window
{
    private readonly IPrinterService _printerService;
    private readonly IPrintOptimizer _optimizer;
    private readonly ICustomAreaModuleService _customArea;
    private readonly ILabelMatrixModuleService _labelMatrix;
    /// <summary>
    /// Editable copy of the custom-area fields bound to CustomFieldGrid; edits stay here until
    /// CustomSave_Click writes them back into _customArea.
    /// </summary>
    private readonly ObservableCollection<CustomFieldDto> _customFields = new();
    /// <summary>
    /// Fires every 2 s to call RefreshBottomStatus; stopped only in OnClosed, so it keeps running
    /// while the window sits hidden in the tray.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
    /// <summary>
    /// Fires every 5 s to re-probe the update server; also stopped only in OnClosed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _latencyTimer;
    private readonly PrintComponent.Services.OptionsStore _optionsStore = new();
    private readonly CacheService _cache = new();
    /// <summary>
    /// Current option values; replaced wholesale after the options dialog and mutated in place by
    /// the retry sync in CustomSave_Click.
    /// </summary>
    private PrintComponent.Services.AppOptions _options;
    /// <summary>
    /// Shared printer-profile registry; profiles are matched to installed printers by DeviceName,
    /// ignoring case, throughout this window.
    /// </summary>
    private readonly AppPrinterStore _appPrinters = App.PrinterProfiles;
    /// <summary>
    /// Device name of the printer whose tab is selected, or null when none; every comparison
    /// against it ignores case.
    /// </summary>
    private string? _selectedPrinter;
    /// <summary>
    /// Result of the latest update check, kept so ApplyUpdate_Click can reuse it instead of
    /// checking again.
    /// </summary>
    private UpdateCheckResult? _lastCheck;
    /// <summary>
    /// Null when tray creation failed; closing then still hides the window but shows no balloon
    /// tip.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    /// <summary>
    /// When false, MainWindow_Closing cancels the close and hides the window; it must be set true
    /// before Close or Shutdown for a real exit.
    /// </summary>
    private bool _forceExit;
    /// <summary>
    /// Ensures the "still running" balloon tip is shown only on the first hide of each run.
    /// </summary>
    private bool _trayTipShown;
    /// <summary>
    /// Parallel list of the tab buttons in PrinterTabsPanel so their selected style can be
    /// reapplied; both are cleared and rebuilt together in RefreshPrinters.
    /// </summary>
    private readonly List<System.Windows.Controls.Button> _printerTabButtons = new();
    /// <summary>
    /// Set from the "only business printers" menu check; when true RefreshPrinters hides printers
    /// that are neither registered nor catalog matches.
    /// </summary>
    private bool _onlyBusinessPrinters;

    public MainWindow()
    {
        // Must run before any named control (CustomTitleBox, TaskGrid and the rest) is touched
        // below.
        InitializeComponent();
        Title = "打印组件(1.6.34)";
        // Runs before the options are loaded and before any log, preview or cache folder is used.
        PrintComponent.Services.AppPaths.EnsureAll();
        _options = _optionsStore.Load();
        _printerService = App.Services.GetRequired<IPrinterService>();
        _optimizer = App.Services.GetRequired<IPrintOptimizer>();
        _customArea = App.Services.GetRequired<ICustomAreaModuleService>();
        _labelMatrix = App.Services.GetRequired<ILabelMatrixModuleService>();
        // Placed after service resolution because it writes to _optimizer; it also replaces the
        // update client's options before the machine-info text reads the server URL.
        ApplyRuntimeOptions();
        InitTrayIcon();
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;

        // TasksChanged may be raised off the UI thread, which is why RefreshTasks marshals through
        // Dispatcher.Invoke; the direct call afterwards fills the grid with tasks that already
        // exist.
        _optimizer.TasksChanged += RefreshTasks;
        RefreshTasks();

        CustomTitleBox.Text = _customArea.Title;
        CustomRemarkBox.Text = _customArea.Remark;
        // Items are added one at a time because _customFields is a readonly field and the grid
        // binds to this same collection instance.
        foreach (var f in _customArea.Fields)
            _customFields.Add(f);
        CustomFieldGrid.ItemsSource = _customFields;

        RefreshLabTemplates();
        RefreshLabelMatrixStatus();
        RefreshLocalModules();

        // Printer enumeration is deferred until the window has loaded so it appears first; the
        // task is not awaited and PrewarmPrintersAsync handles its own enumeration errors.
        Loaded += (_, _) =>
        {
            _ = PrewarmPrintersAsync();
        };

        MachineInfoText.Text = $"机器: {App.MachineIdentity.MachineName}  |  ID: {App.MachineIdentity.MachineId}  |  更新源: {App.UpdateClient.Options.UpdateServerUrl}";
        // Progress may be raised from a background thread, so the text update is marshalled onto
        // the dispatcher.
        App.UpdateClient.Progress += msg => Dispatcher.Invoke(() => UpdateProgressText.Text = msg);

        _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _statusTimer.Tick += (_, _) => RefreshBottomStatus();
        _statusTimer.Start();
        _latencyTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _latencyTimer.Tick += async (_, _) => await ProbeLatencyAsync();
        _latencyTimer.Start();
        // Immediate probe so the latency text is filled without waiting for the first 5 s tick.
        _ = ProbeLatencyAsync();
    }

    /// <summary>
    /// Copies retry count and paper-size validation into the optimizer and rebuilds the update
    /// client's options from _options. The admin token is taken from the client's current options,
    /// so re-applying after the options dialog leaves it unchanged.
    /// </summary>
    private void ApplyRuntimeOptions()
    {
        _optimizer.MaxRetry = _options.MaxRetry;
        _optimizer.ValidatePaperSize = _options.ValidatePaperSize;
        App.UpdateClient.ApplyOptions(new PrintComponent.Update.UpdateOptions
        {
            UpdateServerUrl = _options.UpdateServerUrl,
            Channel = _options.Channel,
            AutoCheckOnStartup = _options.AutoCheckOnStartup,
            HostVersion = "1.6.34",
            FleetAdminToken = App.UpdateClient.Options.FleetAdminToken
        });
    }

    /// <summary>
    /// Public check that reports nothing on failure: any exception is swallowed. UI work goes
    /// through Dispatcher.Invoke because it may be called from outside the UI thread. The progress
    /// line lists "moduleId→version" pairs only when updates exist and is otherwise left as it was.
    /// </summary>
    public async Task CheckUpdateSilentAsync()
    {
        try
        {
            var result = await App.UpdateClient.CheckAsync();
            _lastCheck = result;
            Dispatcher.Invoke(() =>
            {
                UpdateStatusText.Text = result.Message;
                RefreshLocalModules();
                if (result.HasUpdates)
                    UpdateProgressText.Text = string.Join(", ", result.PendingModules.Select(m => $"{m.ModuleId}→{m.Version}"));
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows either the round-trip time or an offline label, each with its own brush. The probe
    /// must report success and a non-negative time: (true, 37) shows "37ms", while (true, -1) or
    /// (false, …) shows the offline text.
    /// </summary>
    private async Task ProbeLatencyAsync()
    {
        var (ok, ms) = await LatencyProbe.ProbeAsync(App.UpdateClient.Options.UpdateServerUrl);
        Dispatcher.Invoke(() =>
        {
            if (ok && ms >= 0)
            {
                LatencyText.Text = $"{ms}ms";
                LatencyText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0xB4, 0x2A));
            }
            else
            {
                LatencyText.Text = "离线";
                LatencyText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x86, 0x90, 0x9C));
            }
        });
    }

    private void RefreshTasks()
    {
        // Invoke rather than BeginInvoke, so callers on the UI thread see the grid updated when
        // this returns.
        Dispatcher.Invoke(() =>
        {
            var tasks = _optimizer.Tasks;
            IEnumerable<PrintTaskDto> filtered = tasks;
            // Filtering applies only when the checkbox is checked and a printer is selected; a
            // null checkbox counts as unchecked.
            if (FilterTasksByPrinterCheck?.IsChecked == true &&
                !string.IsNullOrWhiteSpace(_selectedPrinter))
            {
                filtered = tasks.Where(t =>
                    string.Equals(t.PrinterName, _selectedPrinter, StringComparison.OrdinalIgnoreCase));
            }

            var list = filtered.ToList();
            // Clearing ItemsSource first forces the grid to rebind completely to the new list.
            TaskGrid.ItemsSource = null;
            TaskGrid.ItemsSource = list;
            // The empty hint reflects the filtered list, so a printer with no tasks shows it even
            // when other printers have tasks.
            EmptyHint.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    private void FilterTasksByPrinter_Click(object sender, RoutedEventArgs e)
    {
        RefreshTasks();
    }

    /// <summary>
    /// Tab buttons carry the device name in Tag; anything else is ignored. Every tab is restyled,
    /// and only the clicked button gets the selected style, before the status bar and task list are
    /// refreshed for the new printer.
    /// </summary>
    private void PrinterTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string printerName)
            return;
        _selectedPrinter = printerName;
        foreach (var b in _printerTabButtons)
        {
            ApplyPrinterTabStyle(b, ReferenceEquals(b, btn));
        }
        RefreshBottomStatus();
        RefreshTasks();
    }

    /// <summary>
    /// Rebinds the module grid to the registry's current module list after checks or updates have
    /// changed it.
    /// </summary>
    private void RefreshLocalModules()
    {
        LocalModuleGrid.ItemsSource = null;
        LocalModuleGrid.ItemsSource = App.ModuleRegistry.State.Modules;
    }

    /// <summary>
    /// Registers a profile for each installed printer that PrinterMatchCatalog recognises and that
    /// has no profile yet for its device name. Existing profiles are skipped, so repeated runs add
    /// no duplicates. With silent false and at least one new profile, the user is offered API
    /// channels for only the newly added printers.
    /// </summary>
    private void AutoDiscoverBusinessPrinters(bool silent)
    {
        var installed = _printerService.GetInstalledPrinters();
        var added = new List<string>();
        foreach (var p in installed)
        {
            var match = PrinterMatchCatalog.Match(p.Name, p.DriverName, p.PortName);
            if (match == null) continue;
            if (_appPrinters.Items.Any(x => string.Equals(x.DeviceName, p.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The profile name is the catalog model unless it is blank or one of four listed
            // generic model strings, in which case the device name is used. A blank model on
            // device "P1" gives Name "P1"; a model "M200" gives Name "M200". DPI comes from the
            // match, and paper direction is fixed.
            _appPrinters.Upsert(new AppPrinterProfile
            {
                Name = string.IsNullOrWhiteSpace(match.Model) || match.Model is "USB打印机" or "汉印" or "Godex" or "Epson"
                    ? p.Name
                    : match.Model,
                Model = match.Model,
                DeviceName = p.Name,
                Dpi = match.DefaultDpi,
                PaperDirection = "BROAD_SIDE_FIRST",
                CreatedAt = DateTime.Now
            });
            added.Add(p.Name);
        }

        if (!silent && added.Count > 0)
        {
            OfferApiChannelsForPrinters(
                added,
                $"已自动登记 {added.Count} 台业务打印机（汉印/Godex/爱普生等）。\n可在顶部 Tab 分开切换调用。");
        }
    }

    /// <summary>
    /// Does nothing for an empty list; otherwise asks once and creates one channel per distinct
    /// printer name, ignoring case. Each failure is recorded as a line in the summary instead of
    /// aborting the rest. Each success line shows the channel URL built from the configured port
    /// and the channel's ApiPath.
    /// </summary>
    private void OfferApiChannelsForPrinters(IReadOnlyList<string> printerNames, string preface)
    {
        if (printerNames.Count == 0)
            return;

        var r = WpfMessageBox.Show(this,
            $"{preface}\n\n" +
            "是否一键生成 API 通道？\n（网页可通过 /api/print/{通道} 调用对应打印机）",
            "对齐 API 通道",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes)
            return;

        var created = new List<string>();
        foreach (var printerName in printerNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The second argument is passed as null for every printer here.
                var ch = App.ApiConfig.UpsertChannelForPrinter(printerName, null);
                created.Add($"· {printerName} → {PrintComponent.Services.ApiConfigStore.BuildApiUrl(App.ApiConfig.Snapshot.Port, ch.ApiPath)}");
            }
            catch (Exception ex)
            {
                created.Add($"· {printerName} 失败：{ex.Message}");
            }
        }

        WpfMessageBox.Show(this,
            $"已写入 API 通道：\n{string.Join("\n", created)}\n\n可在「API配置 → 服务」中查看或调整。",
            "API 通道",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// The first enumeration runs on the thread pool, and its errors are dropped so discovery and
    /// tab building still happen. Code after the await runs back on the UI thread started by the
    /// Loaded handler, which the control-building calls below need.
    /// </summary>
    private async Task PrewarmPrintersAsync()
    {
        try
        {
            await Task.Run(() => _printerService.GetInstalledPrinters());
        }
        catch
        {
        }

        AutoDiscoverBusinessPrinters(silent: true);
        RefreshPrinters();
    }

    /// <summary>
    /// Rebuilds the printer tab strip from scratch and picks a selection when the current one is
    /// missing. With an empty list the status texts are set and the method returns, leaving
    /// _selectedPrinter and the task list as they were.
    /// </summary>
    private void RefreshPrinters()
    {
        PrinterTabsPanel.Children.Clear();
        _printerTabButtons.Clear();
        var printers = _printerService.GetInstalledPrinters();

        // Keeps registered devices and catalog business printers; compared case-insensitively
        // through the HashSet comparer.
        if (_onlyBusinessPrinters)
        {
            var registered = _appPrinters.Items.Select(p => p.DeviceName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            printers = printers.Where(p =>
                registered.Contains(p.Name) ||
                PrinterMatchCatalog.IsBusinessPrinter(p.Name, p.DriverName, p.PortName)).ToList();
        }
        if (printers.Count == 0)
        {
            PaperSizeText.Text = "驱动纸张大小: 无可用打印机";
            QueueCountText.Text = "打印队列数量: 0";
            return;
        }

        // Fallback order when nothing valid is selected: the first registered profile whose device
        // is installed, then the first business printer, then the system default, then the first
        // printer. This runs before sorting, so "first" means enumeration order.
        if (_selectedPrinter == null || printers.All(p => !string.Equals(p.Name, _selectedPrinter, StringComparison.OrdinalIgnoreCase)))
        {
            var def = _appPrinters.Items.Select(p => p.DeviceName)
                .FirstOrDefault(d => printers.Any(p => string.Equals(p.Name, d, StringComparison.OrdinalIgnoreCase)))
                ?? printers.FirstOrDefault(p => PrinterMatchCatalog.IsBusinessPrinter(p.Name, p.DriverName, p.PortName))?.Name
                ?? printers.FirstOrDefault(p => p.IsDefault)?.Name
                ?? printers[0].Name;
            _selectedPrinter = def;
        }

        // USB 业务打印机优先放在 Tab 前列
        printers = printers
            .OrderByDescending(p => PrinterMatchCatalog.IsBusinessPrinter(p.Name, p.DriverName, p.PortName))
            .ThenByDescending(p => p.IsUsb)
            .ThenBy(p => p.Name)
            .ToList();

        foreach (var p in printers)
        {
            var profile = _appPrinters.Items.FirstOrDefault(x =>
                string.Equals(x.DeviceName, p.Name, StringComparison.OrdinalIgnoreCase));
            // A registered printer shows its profile name (empty when that is null), otherwise the
            // device name; suffixes then add USB and either the online marker or the raw
            // connection status.
            var label = profile != null ? profile.Name ?? "" : p.Name;
            if (p.IsUsb) label += " ·USB";
            label += p.IsOnline ? " ·在线" : " ·" + p.ConnectionStatus;

            var btn = new System.Windows.Controls.Button
            {
                Content = label,
                Tag = p.Name,
                ToolTip = $"设备: {p.Name}\n状态: {p.ConnectionStatus}\n驱动: {p.DriverName}\n端口: {p.PortName}\n型号匹配: {p.MatchedModel}",
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(12, 0, 12, 0),
                Height = 36,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                FontSize = 13
            };
            // Tag keeps the real device name, which PrinterTab_Click reads, even when Content
            // shows a profile name.
            btn.Click += PrinterTab_Click;
            ApplyPrinterTabStyle(btn, string.Equals(p.Name, _selectedPrinter, StringComparison.OrdinalIgnoreCase));
            PrinterTabsPanel.Children.Add(btn);
            _printerTabButtons.Add(btn);
        }

        // Both refreshes run after the tabs exist so the status bar and task list match the
        // selection chosen above.
        RefreshBottomStatus();
        RefreshTasks();
    }

    /// <summary>
    /// The selected tab gets an accent foreground, a 2-pixel bottom border in the same colour and
    /// semibold text; the others get the normal colour, no border and normal weight. New brushes
    /// are created on each call.
    /// </summary>
    private static void ApplyPrinterTabStyle(System.Windows.Controls.Button btn, bool selected)
    {
        btn.Foreground = selected
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x77, 0xFF))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x21, 0x29));
        btn.BorderBrush = selected
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x77, 0xFF))
            : System.Windows.Media.Brushes.Transparent;
        btn.BorderThickness = selected ? new Thickness(0, 0, 0, 2) : new Thickness(0);
        btn.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Runs on every 2 s tick and after dialogs close. ERP status is read first on the UI thread,
    /// with any error shown as a placeholder. Printer-dependent text is skipped when no printer is
    /// selected, so it keeps the previous values.
    /// </summary>
    private void RefreshBottomStatus()
    {
        try
        {
            var h = App.ErpPull.GetStatus();
            ErpStatusText.Text = h.Summary;
        }
        catch
        {
            ErpStatusText.Text = "ERP: --";
        }
        if (string.IsNullOrWhiteSpace(_selectedPrinter))
            return;

        // The printer name, profile and optimizer queue snapshot are captured on the UI thread
        // before the background task starts.
        var printer = _selectedPrinter;
        var profile = _appPrinters.GetByDevice(printer);
        var snapshot = _optimizer.GetQueueSnapshot()
            .FirstOrDefault(q => string.Equals(q.PrinterName, printer, StringComparison.OrdinalIgnoreCase));

        // Driver lookups run on the thread pool so a slow spooler does not block the UI; any
        // exception inside is dropped, and a null printer info skips the update.
        _ = Task.Run(() =>
        {
            try
            {
                var info = _printerService.GetPrinter(printer);
                if (info == null) return;
                var queue = _printerService.GetQueueCount(printer);
                Dispatcher.BeginInvoke(() =>
                {
                    // Drops results that arrive after the user switched tabs, so a slow lookup
                    // cannot overwrite the newer printer's status.
                    if (!string.Equals(_selectedPrinter, printer, StringComparison.OrdinalIgnoreCase))
                        return;
                    PaperSizeText.Text = $"驱动纸张大小: {info.PaperSizeText}";
                    QueueCountText.Text = $"打印队列数量: {queue}";
                    ProfileStatusText.Text = profile == null
                        ? "校准: 未登记"
                        : $"校准: DPI {profile.Dpi}  OX {profile.OffsetXmm:0.##}  OY {profile.OffsetYmm:0.##}  R{profile.RotationDegrees}";
                    var active = snapshot?.Active ?? 0;
                    var queued = snapshot?.Queued ?? 0;
                    // A missing snapshot counts as 0 active and 0 queued and shows idle; active 1
                    // and queued 3 shows both counts.
                    ComponentQueueText.Text = active > 0 || queued > 0
                        ? $"组件队列: 执行中 {active} / 等待 {queued}"
                        : "组件队列: 空闲";
                });
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Opens the API configuration dialog modally, then refreshes the status bar so ERP changes
    /// show at once.
    /// </summary>
    private void ErpPullStatus_Click(object sender, RoutedEventArgs e)
    {
        var win = new ApiConfigWindow(App.ApiConfig, App.PrintApi, _printerService) { Owner = this };
        win.ShowDialog();
        RefreshBottomStatus();
    }

    /// <summary>
    /// Needs a selected printer. The calibration dialog edits profiles in _appPrinters, and the
    /// refresh afterwards shows the new DPI, offsets and rotation.
    /// </summary>
    private void CalibratePrinter_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedPrinter))
        {
            WpfMessageBox.Show(this, "请先选择一台打印机。", "校准", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new ProfileCalibrationWindow(
            _selectedPrinter,
            _appPrinters,
            App.Services.GetRequired<PrintComponent.Abstractions.Templates.ITemplateRenderer>(),
            _optimizer,
            _printerService)
        {
            Owner = this
        };
        win.ShowDialog();
        RefreshBottomStatus();
    }

    private void RefreshLabTemplates()
    {
        LabTemplateGrid.ItemsSource = null;
        LabTemplateGrid.ItemsSource = _labelMatrix.Templates;
    }

    private void RefreshLabelMatrixStatus()
    {
        // Three messages: no install path, a path without an executable, or an executable found.
        // Each ends with the desktop-file hint when ResolveDesktopGufaQdf finds one.
        var path = _labelMatrix.DetectInstallPath();
        var exe = _labelMatrix.DetectExecutable();
        var gufaHint = ResolveDesktopGufaQdf() != null
            ? " 桌面已发现「1古法标签.qdf」，可点「导入古法标签并编辑」。"
            : "";
        LabelMatrixStatusText.Text = path == null
            ? $"主路径：导入 .qdf →「转为软件模版并编辑」→ 自研设计器改版式/内容/试打。{gufaHint}"
            : exe == null
                ? $"已检测到安装目录: {path}。请用「转为软件模版并编辑」内置编辑。{gufaHint}"
                : $"外装对照: {exe}。日常请用「转为软件模版并编辑」内置编辑。{gufaHint}";
    }

    /// <summary>
    /// Checks two fixed file names in the user's desktop folder in order and returns the first that
    /// exists, or null.
    /// </summary>
    private static string? ResolveDesktopGufaQdf()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return new[] { Path.Combine(desktop, "1古法标签.qdf"), Path.Combine(desktop, "古法标签.qdf") }
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Both submenus are rebuilt on every open so they reflect the current installed printers,
    /// unaffected by the business-only filter. When there are none, a disabled placeholder item is
    /// added to each.
    /// </summary>
    private void PrinterMenu_Opened(object sender, RoutedEventArgs e)
    {
        DeletePrinterMenu.Items.Clear();
        ConfigPrinterMenu.Items.Clear();
        var printers = _printerService.GetInstalledPrinters();
        if (printers.Count == 0)
        {
            DeletePrinterMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = "(无打印机)", IsEnabled = false });
            ConfigPrinterMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = "(无打印机)", IsEnabled = false });
            return;
        }

        foreach (var p in printers)
        {
            var delItem = new System.Windows.Controls.MenuItem { Header = p.Name, Tag = p.Name };
            delItem.Click += DeletePrinterItem_Click;
            DeletePrinterMenu.Items.Add(delItem);

            var cfgItem = new System.Windows.Controls.MenuItem { Header = p.Name, Tag = p.Name };
            cfgItem.Click += ConfigPrinterItem_Click;
            ConfigPrinterMenu.Items.Add(cfgItem);
        }
    }

    private void ApiConfig_Click(object sender, RoutedEventArgs e)
    {
        var win = new ApiConfigWindow(App.ApiConfig, App.PrintApi, _printerService) { Owner = this };
        win.ShowDialog();
    }

    /// <summary>
    /// Entry point for other windows; reuses the click handler with this window as sender.
    /// </summary>
    internal void OpenApiConfigFromHealth() => ApiConfig_Click(this, new RoutedEventArgs());

    private void Troubleshoot_Click(object sender, RoutedEventArgs e)
    {
        var win = new DiagnosticsWindow { Owner = this };
        win.ShowDialog();
        // Diagnostics may change installed printers, so the tabs are rebuilt before the status
        // refresh.
        RefreshPrinters();
        RefreshBottomStatus();
    }

    /// <summary>
    /// Only a confirmed dialog changes anything. The dialog's options replace _options and are
    /// re-applied; the machine-info line and latency are refreshed because the update server URL
    /// may have changed.
    /// </summary>
    private void Options_Click(object sender, RoutedEventArgs e)
    {
        var win = new OptionsWindow { Owner = this };
        if (win.ShowDialog() != true) return;
        _options = win.Options;
        ApplyRuntimeOptions();
        MachineInfoText.Text = $"机器: {App.MachineIdentity.MachineName}  |  ID: {App.MachineIdentity.MachineId}  |  更新源: {App.UpdateClient.Options.UpdateServerUrl}";
        _ = ProbeLatencyAsync();
        WpfMessageBox.Show(this, "选项已保存。部分更新源变更将在下次心跳/检查更新时生效。",
            "选项", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        if (WpfMessageBox.Show(this, "将清除预览目录、本地缓存与已下载的更新包。是否继续？",
                "清除缓存", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // ClearAll returns a file count and a byte total; 2,048,000 bytes is shown as 2000.0 KB.
        var (files, bytes) = _cache.ClearAll();
        WpfMessageBox.Show(this, $"已清理 {files} 个文件，约 {bytes / 1024.0:F1} KB。",
            "清除缓存", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => ForceExit();

    /// <summary>
    /// The tray icon uses the executable's associated icon, or the system application icon when
    /// that is unavailable. Menu and double-click handlers go through Dispatcher.Invoke before
    /// touching the window. Any failure leaves _trayIcon null, and the window still runs without a
    /// tray.
    /// </summary>
    private void InitTrayIcon()
    {
        try
        {
            var icon = DrawingIcon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? DrawingSystemIcons.Application;
            _trayIcon = new WinFormTrayLauncher
            {
                Icon = icon,
                Text = "莆阳打印组件（后台运行中）",
                Visible = true
            };
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("打开主窗口", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
            menu.Items.Add("API配置", null, (_, _) => Dispatcher.Invoke(() =>
            {
                ShowFromTray();
                // Shows the window first so the modal API dialog has a visible owner.
                ApiConfig_Click(this, new RoutedEventArgs());
            }));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(ForceExit));
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
        }
        catch
        {
            _trayIcon = null;
        }
    }

    /// <summary>
    /// A forced exit hides and disposes the tray icon and lets the close proceed. Any other close
    /// is cancelled, and the window is hidden and removed from the taskbar. The balloon tip is
    /// shown for 4000 ms, only once per run and only when a tray icon exists.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_forceExit)
        {
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            return;
        }

        e.Cancel = true;
        Hide();
        ShowInTaskbar = false;

        if (_trayIcon != null && !_trayTipShown)
        {
            _trayTipShown = true;
            try
            {
                _trayIcon.BalloonTipTitle = "打印组件仍在运行";
                _trayIcon.BalloonTipText = "已最小化到右下角托盘。彻底退出请右键图标 →【退出】。";
                _trayIcon.ShowBalloonTip(4000);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Minimising follows the same hide-to-tray behaviour as closing, so the window leaves the
    /// taskbar.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            ShowInTaskbar = false;
        }
    }

    /// <summary>
    /// Reverses the hide: shows the window, puts it back on the taskbar, restores it from minimised
    /// and brings it to the front.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The flag must be set before Close, otherwise MainWindow_Closing cancels the close and only
    /// hides the window.
    /// </summary>
    private void ForceExit()
    {
        _forceExit = true;
        Close();
    }
    /// <summary>
    /// Sets _forceExit before RestartApp so the shutdown is not turned into a hide.
    /// </summary>
    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (WpfMessageBox.Show(this, "确定重启打印组件？", "重启", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _forceExit = true;
        RestartApp();
    }

    /// <summary>
    /// A non-empty AutoMatched list from the dialog takes precedence over its single Result. Each
    /// profile is upserted, and the first one becomes the selected tab. The user is then offered
    /// API channels for all of them and a test print on the first.
    /// </summary>
    private void AddPrinter_Click(object sender, RoutedEventArgs e)
    {
        var win = new AddPrinterWindow(_printerService) { Owner = this };
        if (win.ShowDialog() != true) return;

        var toRegister = new List<AppPrinterProfile>();
        if (win.AutoMatched.Count > 0)
            toRegister.AddRange(win.AutoMatched);
        else if (win.Result != null)
            toRegister.Add(win.Result);

        foreach (var p in toRegister)
            _appPrinters.Upsert(p);

        // The return comes after the upsert loop so an empty selection touches nothing and shows
        // no dialogs.
        if (toRegister.Count == 0)
            return;

        _selectedPrinter = toRegister[0].DeviceName;
        RefreshPrinters();

        var lines = string.Join("\n", toRegister.Select(p => $"· {p.Name} → {p.DeviceName}（{p.Model} / {p.Dpi}DPI）"));
        OfferApiChannelsForPrinters(toRegister.Select(p => p.DeviceName).ToList(),
            $"已登记 {toRegister.Count} 台打印机，可在顶部 Tab 分开调用：\n{lines}");

        if (WpfMessageBox.Show(this, $"是否立即对「{toRegister[0].DeviceName}」做测试打印？", "添加打印机", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            RunTestPrint(toRegister[0].DeviceName);
    }

    /// <summary>
    /// The printer cache is invalidated first so printers attached since the last enumeration are
    /// seen; discovery here is not silent.
    /// </summary>
    private void AutoMatchPrinters_Click(object sender, RoutedEventArgs e)
    {
        _printerService.InvalidateCache();
        AutoDiscoverBusinessPrinters(silent: false);
        RefreshPrinters();
    }

    private void OnlyBusinessPrinters_Click(object sender, RoutedEventArgs e)
    {
        _onlyBusinessPrinters = OnlyBusinessPrintersMenu.IsChecked;
        RefreshPrinters();
    }

    /// <summary>
    /// Deletion may fail, for example without administrator rights, and the error is shown.
    /// Clearing a matching selection lets RefreshPrinters pick a fallback, and the cache is
    /// invalidated so the removed printer disappears from the tabs.
    /// </summary>
    private void DeletePrinterItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem mi || mi.Tag is not string name) return;
        if (WpfMessageBox.Show(this, $"确定删除打印机「{name}」？\n（可能需要管理员权限）",
                "删除打印机", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            _printerService.RemovePrinter(name);
            if (string.Equals(_selectedPrinter, name, StringComparison.OrdinalIgnoreCase))
                _selectedPrinter = null;
            _printerService.InvalidateCache();
            RefreshPrinters();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Selects the menu's printer and rebuilds the tabs, then opens calibration for that name. The
    /// business-only filter can make RefreshPrinters pick another tab, but the dialog still
    /// receives the menu's name.
    /// </summary>
    private void ConfigPrinterItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem mi || mi.Tag is not string name) return;
        _selectedPrinter = name;
        RefreshPrinters();
        RefreshTasks();
        // 与顶部「打印机校准」完全相同的窗口入口
        var win = new ProfileCalibrationWindow(
            name,
            _appPrinters,
            App.Services.GetRequired<PrintComponent.Abstractions.Templates.ITemplateRenderer>(),
            _optimizer,
            _printerService)
        {
            Owner = this
        };
        win.ShowDialog();
        RefreshBottomStatus();
    }

    /// <summary>
    /// Imports every chosen file, refreshes the template grid and switches to the third tab. A
    /// count of zero gets a warning naming the accepted extensions.
    /// </summary>
    private void ImportLabelMatrix_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入 LABEL MATRIX 标签",
            Filter = "LABEL MATRIX 标签|*.qdf;*.qdw;*.lab;*.lmt;*.labx|所有文件|*.*",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true) return;
        var n = _labelMatrix.ImportMany(dlg.FileNames);
        RefreshLabTemplates();
        MainTabs.SelectedIndex = 2;
        if (n == 0)
        {
            WpfMessageBox.Show(this,
                "未能导入任何模板。\n请确认文件为 LABEL MATRIX 格式：.qdf（PowerPro）、.qdw（Quickdraw）、.lab / .lmt / .labx。",
                "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            WpfMessageBox.Show(this, $"成功导入 {n} 个模板。", "导入完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Needs a detected install directory before importing; the path is echoed in the result
    /// message.
    /// </summary>
    private void ScanImportLabelMatrix_Click(object sender, RoutedEventArgs e)
    {
        var path = _labelMatrix.DetectInstallPath();
        if (path == null)
        {
            WpfMessageBox.Show(this, "未找到 LABEL MATRIX 安装目录。", "扫描失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var n = _labelMatrix.ImportFromInstallDirectory();
        RefreshLabTemplates();
        RefreshLabelMatrixStatus();
        MainTabs.SelectedIndex = 2;
        WpfMessageBox.Show(this, $"从安装目录导入 {n} 个模板。\n{path}", "扫描完成", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenLabelMatrix_Click(object sender, RoutedEventArgs e)
    {
        var exe = _labelMatrix.DetectExecutable();
        if (exe == null)
        {
            WpfMessageBox.Show(this, "未检测到 LABEL MATRIX 可执行文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Shell execute lets the operating system launch the detected executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
    }

    /// <summary>
    /// Needs a selected template; errors from OpenInLabelMatrix, such as a missing file, are shown
    /// in a message box.
    /// </summary>
    private void OpenSelectedLab_Click(object sender, RoutedEventArgs e)
    {
        var item = LabTemplateGrid.SelectedItem as LabelMatrixTemplateDto;
        if (item == null)
        {
            WpfMessageBox.Show(this, "请先选择模板。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            _labelMatrix.OpenInLabelMatrix(item.FilePath);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the desktop file when ResolveDesktopGufaQdf finds one, otherwise asks with a dialog
    /// that starts in the desktop folder. The file is imported with a fixed display name, the new
    /// entry is selected in the grid by Id (case-insensitive), and conversion follows at once.
    /// </summary>
    private void ImportGufaAndEdit_Click(object sender, RoutedEventArgs e)
    {
        var path = ResolveDesktopGufaQdf();
        if (path == null)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择古法标签 .qdf",
                Filter = "LABEL MATRIX 标签|*.qdf|所有文件|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }

        try
        {
            var item = _labelMatrix.ImportFile(path, "古法标签");
            RefreshLabTemplates();
            LabTemplateGrid.SelectedItem = _labelMatrix.Templates.FirstOrDefault(t =>
                string.Equals(t.Id, item.Id, StringComparison.OrdinalIgnoreCase));
            ConvertQdfToBuiltinTemplate(item);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "导入古法标签", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ConvertLabToTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (LabTemplateGrid.SelectedItem is not LabelMatrixTemplateDto item)
        {
            WpfMessageBox.Show(this, "请先选择要转换的 .qdf 标签。", "转为软件模版", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ConvertQdfToBuiltinTemplate(item);
    }

    /// <summary>
    /// Conversion pipeline, each stage returning after a message on failure: file exists, probe,
    /// probe Ok, build JSON stub, designer dialog. Nothing is saved unless the designer returns
    /// true with a Result. The saved template can then be attached to a channel.
    /// </summary>
    private void ConvertQdfToBuiltinTemplate(LabelMatrixTemplateDto item)
    {
        if (!File.Exists(item.FilePath))
        {
            WpfMessageBox.Show(this, $"文件不存在：\n{item.FilePath}", "转为软件模版", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        PrintComponent.Abstractions.Services.QdfProbeResult probe;
        try
        {
            probe = _labelMatrix.ProbeQdf(item.FilePath);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, $"探测失败：\n{ex.Message}", "转为软件模版", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (!probe.Ok)
        {
            WpfMessageBox.Show(this,
                $"{probe.Message}\n\n仅 StrandWare .qdf 可转为 JSON 模版；其它格式请在「API配置 → 打印模版」手工新建。",
                "转为软件模版",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        string json;
        try
        {
            // The stub is built with the fixed arguments 70 and 50.
            json = _labelMatrix.BuildJsonTemplateStub(probe, 70, 50);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, $"生成模版失败：\n{ex.Message}", "转为软件模版", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The Id is "lm-" plus the first 12 of the 32 hex digits from the "N" Guid format, for
        // example "lm-3f2a9c0d1b4e". The probe's suggested name gets a suffix; when it is blank,
        // the imported item's name is used.
        var template = new PrintTemplateInfo
        {
            Id = "lm-" + Guid.NewGuid().ToString("N")[..12],
            Name = string.IsNullOrWhiteSpace(probe.SuggestedName) ? item.Name : probe.SuggestedName + "（软件模版）",
            Type = "json",
            Content = json,
            Revision = 1,
            UpdatedAt = DateTime.Now
        };

        WpfMessageBox.Show(this,
            $"已从 QDF 探测 {probe.Fields.Count} 个字段，即将打开内置设计器。\n" +
            (string.IsNullOrWhiteSpace(probe.DataSourceHint) ? "" : $"原数据源：{probe.DataSourceHint}\n") +
            "可在设计器中改版式、改文案、试打；保存后挂到「API配置 → 服务」通道。",
            "转为软件模版",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        var win = new TemplateDesignerWindow(template, null) { Owner = this };
        if (win.ShowDialog() != true || win.Result == null)
            return;

        App.ApiConfig.UpsertTemplate(win.Result);
        var attach = WpfMessageBox.Show(this,
            $"已保存模版「{win.Result.Name}」（{win.Result.Id}）。\n\n" +
            "是否挂到当前已绑定通道并用于出纸？\n（推荐：选「是」即可打通导入→出纸）",
            "转为软件模版",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (attach == MessageBoxResult.Yes)
        {
            var cfg = App.ApiConfig.Snapshot;
            // Target channel order: the first bound and enabled channel, then the first bound one,
            // then any channel at all.
            var ch = cfg.Channels.FirstOrDefault(c => c.Bound && c.Enabled)
                     ?? cfg.Channels.FirstOrDefault(c => c.Bound)
                     ?? cfg.Channels.FirstOrDefault();
            if (ch == null)
            {
                WpfMessageBox.Show(this,
                    "尚无通道。请到「API配置 → 服务」新增并绑定打印机后再挂模版。",
                    "挂到通道", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only TemplateId changes; the channel is written back whole through UpsertChannel.
            ch.TemplateId = win.Result.Id;
            App.ApiConfig.UpsertChannel(ch);
            WpfMessageBox.Show(this,
                $"已挂到通道 /api/print/{ch.ApiPath}\n打印机：{ch.PrinterName}\n模版：{win.Result.Name}",
                "已挂模版", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Enqueues one simulated job for the selected printer and switches to the first tab where
    /// tasks are listed.
    /// </summary>
    private void SimulatePrint_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedPrinter))
        {
            WpfMessageBox.Show(this, "请先选择打印机。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _optimizer.Enqueue("面单", 1, _selectedPrinter, "模拟面单任务");
        MainTabs.SelectedIndex = 0;
    }

    private void ClearTasks_Click(object sender, RoutedEventArgs e)
    {
        _optimizer.ClearTasks();
    }

    /// <summary>
    /// The menu item is disabled while the refresh runs so it cannot be started twice, and
    /// re-enabled in finally. Invalidation and enumeration run on the thread pool, and the tabs are
    /// rebuilt after the await on the UI thread. The summary counts online printers: 3 printers
    /// with 1 online shows 1 online and 2 offline, with a warning icon because offline is above 0.
    /// </summary>
    private async void RefreshPrinters_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi)
            mi.IsEnabled = false;
        try
        {
            var printers = await Task.Run(() =>
            {
                _printerService.InvalidateCache();
                return _printerService.GetInstalledPrinters().ToList();
            });
            RefreshPrinters();

            var online = printers.Count(p => p.IsOnline);
            var offline = printers.Count - online;

            var body = new System.Text.StringBuilder();
            body.AppendLine($"当前电脑共识别 {printers.Count} 台打印机");
            body.AppendLine($"在线：{online} 台    离线/不可用：{offline} 台");
            if (printers.Count == 0)
            {
                body.AppendLine();
                body.AppendLine("未检测到已安装的打印机，请检查打印机电源、数据线及 Windows 打印机设置。");
            }
            else
            {
                body.AppendLine();
                foreach (var p in printers)
                {
                    var port = string.IsNullOrWhiteSpace(p.PortName) ? "未知端口" : p.PortName;
                    var def = p.IsDefault ? "，默认" : "";
                    body.AppendLine($"● {p.Name}");
                    body.AppendLine($"   状态：{p.ConnectionStatus}{def}　端口：{port}");
                }
            }

            WpfMessageBox.Show(this, body.ToString(), "打印机连接状态",
                MessageBoxButton.OK, offline > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, $"刷新打印机列表失败：\n{ex.Message}", "刷新失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is MenuItem mi2)
                mi2.IsEnabled = true;
        }
    }

    /// <summary>
    /// Does nothing when no printer is selected.
    /// </summary>
    private void DriverSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_selectedPrinter))
            _printerService.OpenPrinterProperties(_selectedPrinter);
    }

    /// <summary>
    /// Does nothing when no printer is selected.
    /// </summary>
    private void PrintQueue_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_selectedPrinter))
            _printerService.OpenPrintQueue(_selectedPrinter);
    }

    private void PrintTestPage_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedPrinter))
        {
            WpfMessageBox.Show(this, "请先在顶部选择一台打印机。", "测试打印", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RunTestPrint(_selectedPrinter);
    }

    /// <summary>
    /// TestPrint runs synchronously on the UI thread. Its outcome is also enqueued as a task
    /// record, with the description chosen by Success, and the first tab is shown. Blank driver or
    /// port values appear as "-". Exceptions are reported in an error box.
    /// </summary>
    private void RunTestPrint(string printerName)
    {
        try
        {
            var result = _printerService.TestPrint(printerName);
            _optimizer.Enqueue("测试打印", 1, printerName,
                result.Success ? "链接成功-测试打印" : "测试打印失败");
            MainTabs.SelectedIndex = 0;
            RefreshBottomStatus();

            var msg =
                $"打印机：{result.PrinterName}\n" +
                $"驱动：{(string.IsNullOrWhiteSpace(result.DriverName) ? "-" : result.DriverName)}\n" +
                $"端口：{(string.IsNullOrWhiteSpace(result.PortName) ? "-" : result.PortName)}" +
                $"{(result.IsUsb ? " (USB)" : "")}\n" +
                $"纸张：{result.PaperSizeText}\n" +
                $"连通：{(result.Connected ? "成功" : "失败")}\n\n" +
                result.Message;
            WpfMessageBox.Show(this, msg,
                result.Success ? "测试打印 · 链接成功" : "测试打印失败",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "测试打印失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the title (trimmed, or a default when the text is null), remark and field list back
    /// to _customArea and saves it. An "auto_retry" field, when present, then decides the
    /// optimizer's retry count.
    /// </summary>
    private void CustomSave_Click(object sender, RoutedEventArgs e)
    {
        _customArea.Title = CustomTitleBox.Text?.Trim() ?? "独立自定义区";
        _customArea.Remark = CustomRemarkBox.Text ?? "";
        _customArea.Fields.Clear();
        foreach (var f in _customFields)
            _customArea.Fields.Add(f);
        _customArea.Save();

        // 把「自动重试开关 / 重试次数」统一并入 MainWindow 打印设置，避免自定义保存后重试值被覆盖
        var retryField = _customFields.FirstOrDefault(f => f.Key == "auto_retry");
        if (retryField != null)
        {
            // "true" (case-insensitive) keeps the current count but raises it to at least 2: 0 or
            // 1 become 2 and 5 stays 5. Any other value sets 0. The result is saved to the options
            // file and pushed into the optimizer.
            _options.MaxRetry = string.Equals(retryField.Value, "true", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(2, _options.MaxRetry <= 0 ? 2 : _options.MaxRetry)
                : 0;
            new PrintComponent.Services.OptionsStore().Save(_options);
            _optimizer.MaxRetry = _options.MaxRetry;
        }

        WpfMessageBox.Show(this,
            retryField == null
                ? "自定义区配置已保存。"
                : $"自定义区已保存。失败重试次数已同步为 {_options.MaxRetry}（与「工具→选项」一致）。",
            "保存成功",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Resets the area to its defaults and reloads the text boxes and field collection from it,
    /// dropping unsaved edits.
    /// </summary>
    private void CustomReset_Click(object sender, RoutedEventArgs e)
    {
        _customArea.ResetDefaults();
        CustomTitleBox.Text = _customArea.Title;
        CustomRemarkBox.Text = _customArea.Remark;
        _customFields.Clear();
        foreach (var f in _customArea.Fields)
            _customFields.Add(f);
    }

    /// <summary>
    /// Switches to the fourth tab and stores the result in _lastCheck. When updates exist,
    /// confirming calls ApplyUpdate_Click, which reuses that result instead of checking again.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedIndex = 3;
        UpdateStatusText.Text = "正在检查更新...";
        var result = await App.UpdateClient.CheckAsync();
        _lastCheck = result;
        UpdateStatusText.Text = result.Message;
        RefreshLocalModules();
        if (result.HasUpdates)
        {
            UpdateProgressText.Text = string.Join(", ", result.PendingModules.Select(m => $"{m.DisplayName} {m.Version}"));
            var r = WpfMessageBox.Show(this, $"{result.Message}\n\n是否立即更新？",
                "检查更新", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r == MessageBoxResult.Yes)
                ApplyUpdate_Click(sender, e);
        }
        else
        {
            UpdateProgressText.Text = "";
            WpfMessageBox.Show(this, result.Message, "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Checks again only when there is no cached result with updates, then confirms the module list
    /// and applies. A restart prompt appears only when a restart is required and at least one
    /// module was updated; otherwise the result is shown with an icon set by Success.
    /// </summary>
    private async void ApplyUpdate_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedIndex = 3;
        if (_lastCheck == null || !_lastCheck.HasUpdates)
        {
            _lastCheck = await App.UpdateClient.CheckAsync();
        }

        if (_lastCheck == null || !_lastCheck.HasUpdates)
        {
            WpfMessageBox.Show(this, _lastCheck?.Message ?? "没有可用更新。", "更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var apply = WpfMessageBox.Show(this,
            $"将更新以下模块:\n{string.Join("\n", _lastCheck.PendingModules.Select(m => $"· {m.DisplayName} {m.Version}"))}\n\n是否继续？",
            "确认更新", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (apply != MessageBoxResult.Yes) return;

        var result = await App.UpdateClient.ApplyAsync(_lastCheck.PendingModules);
        UpdateStatusText.Text = result.Message;
        RefreshLocalModules();
        if (result.RestartRequired && result.UpdatedModules.Count > 0)
        {
            var body = result.HostUpdateStaged
                ? $"{result.Message}\n\n主程序退出后将自动替换并重新启动，是否立即更新？"
                : $"{result.Message}\n\n是否立即重启应用？";
            var r = WpfMessageBox.Show(this, body, "需要重启",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r == MessageBoxResult.Yes)
            {
                // A staged host update starts the external updater, sets _forceExit and shuts down
                // the application; failure to start the updater leaves the app running and shows
                // the error. Module-only updates use RestartApp.
                if (result.HostUpdateStaged)
                {
                    try
                    {
                        App.UpdateClient.LaunchStagedHostUpdater();
                        _forceExit = true;
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        WpfMessageBox.Show(this, $"无法启动主程序更新器：\n{ex.Message}", "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    RestartApp();
                }
            }
        }
        else
        {
            WpfMessageBox.Show(this, result.Message, "更新",
                MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Wraps each machine status in a FleetRow for the grid; any failure is shown as a warning
    /// rather than clearing the grid.
    /// </summary>
    private async void RefreshFleet_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedIndex = 3;
        try
        {
            var fleet = await App.UpdateClient.GetFleetAsync();
            FleetGrid.ItemsSource = fleet.Select(m => new FleetRow(m)).ToList();
            UpdateProgressText.Text = $"已同步 {fleet.Count} 台机器状态";
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, "无法获取多机状态，请确认更新中心已启动。\n" + ex.Message, "多机状态",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the logs folder in the shell. If today's app-yyyyMMdd.log is missing, it is first
    /// created with a one-line timestamped entry.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        PrintComponent.Services.AppPaths.EnsureAll();
        var logFile = Path.Combine(PrintComponent.Services.AppPaths.Logs, $"app-{DateTime.Now:yyyyMMdd}.log");
        if (!File.Exists(logFile))
            File.WriteAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 日志目录已创建\r\n");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PrintComponent.Services.AppPaths.Logs) { UseShellExecute = true });
    }

    /// <summary>
    /// Folders are ensured first so the shell always has an existing directory to open.
    /// </summary>
    private void OpenPreview_Click(object sender, RoutedEventArgs e)
    {
        PrintComponent.Services.AppPaths.EnsureAll();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PrintComponent.Services.AppPaths.Preview) { UseShellExecute = true });
    }

    /// <summary>
    /// Shows a fixed informational message only.
    /// </summary>
    private void Feedback_Click(object sender, RoutedEventArgs e)
    {
        WpfMessageBox.Show(this, "建议与反馈可发送至贵司运维/研发邮箱。\n（后续可接入工单链接）", "建议", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Explains the tray behaviour implemented by MainWindow_Closing and the two ways to exit
    /// fully.
    /// </summary>
    private void CloseHint_Click(object sender, RoutedEventArgs e)
    {
        WpfMessageBox.Show(this,
            "点击右上角「×」关闭后，软件不会彻底退出，会在屏幕右下角（任务栏托盘）保留图标并在后台继续运行（ERP 拉取/打印仍可用）。\n\n" +
            "要彻底退出：在右下角找到打印组件图标 → 鼠标右键 → 选择【退出】。\n\n" +
            "也可使用菜单「工具 → 退出」。",
            "关闭说明",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Opens the online help page in the default browser through shell execute; failure is shown as
    /// a warning.
    /// </summary>
    private void HelpDoc_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://print-docs.example/print-component/dev/")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, $"无法打开浏览器：\n{ex.Message}", "在线文档", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// One probe feeds the message, and ProbeLatencyAsync runs a second one to refresh the
    /// status-bar latency text.
    /// </summary>
    private async void NetworkCheck_Click(object sender, RoutedEventArgs e)
    {
        var url = App.UpdateClient.Options.UpdateServerUrl;
        var (ok, ms) = await LatencyProbe.ProbeAsync(url);
        await ProbeLatencyAsync();
        var msg = ok
            ? $"更新中心可达\n地址: {url}\n延迟: {ms}ms\n健康检查: /health OK"
            : $"更新中心不可达\n地址: {url}\n请确认 UpdateServer 已启动，或在「工具→选项」修改更新中心地址。";
        WpfMessageBox.Show(this, msg, "网络检查", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Shows a fixed description plus this machine's ID.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e)
    {
        WpfMessageBox.Show(this,
            "打印组件 1.6.34\n\n" +
            "· 宿主壳 + 独立模块（printing / labelmatrix / customarea）\n" +
            "· 多机在线更新中心（心跳 + 按模块差分更新）\n" +
            "· 兼容 LABEL MATRIX 导入\n\n" +
            "本机 ID: " + App.MachineIdentity.MachineId,
            "关于", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Starts a new instance of the current executable when its path is known, then shuts the
    /// application down in either case.
    /// </summary>
    private static void RestartApp()
    {
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exe))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Stops both timers; reached only on a real close, because normal closes are cancelled and the
    /// window hidden.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _statusTimer.Stop();
        _latencyTimer.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// Read-only projection of a machine status for FleetGrid: online as a yes/no string, and
    /// outdated modules joined by commas, or "-" when there are none.
    /// </summary>
    private sealed class FleetRow
    {
        public FleetRow(PrintComponent.Abstractions.MachineStatus m)
        {
            MachineName = m.MachineName;
            Online = m.Online ? "是" : "否";
            HostVersion = m.HostVersion;
            IpAddress = m.IpAddress;
            OutdatedModulesText = m.OutdatedModules.Count == 0 ? "-" : string.Join(",", m.OutdatedModules);
            LastSeenUtc = m.LastSeenUtc;
        }

        public string MachineName { get; }
        public string Online { get; }
        public string HostVersion { get; }
        public string IpAddress { get; }
        public string OutdatedModulesText { get; }
        public DateTime LastSeenUtc { get; }
    }
}
