/*
 * Sets up the WPF application on startup. It creates a per-user data folder with a modules
 * subfolder and loads or writes the update settings. It then builds the machine identity and local
 * module registry, and awaits module loading before creating the update client, local print API
 * and ERP pull service. Static properties expose these services to other code. On exit they are
 * torn down in roughly reverse order, and base.OnExit always runs last.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using PrintComponent.Modules.CustomArea;
using PrintComponent.Modules.LabelMatrix;
using PrintComponent.Modules.Printing;
using PrintComponent.Services;
using PrintComponent.Update;

namespace PrintComponent;

/// <summary>
/// 应用入口 —— PrintComponent v1.6.34
/// 架构：统一宿主壳（单窗口）+ 按需加载模块
/// </summary>
public partial class App : Application
{
    public const string HostVersion = "1.6.34";

    // ── 数据目录 ──
    public static string AppDataDir { get; private set; } = "";
    public static string ModulesDir { get; private set; } = "";

    // ── 核心服务（宿主提供，业务模块引用） ──
    public static ModuleServiceRegistry Services { get; private set; } = new();
    public static LocalModuleRegistry? ModuleRegistry { get; private set; } = null;
    public static ModularUpdateClient? UpdateClient { get; private set; } = null;
    public static ModuleLoader? ModuleLoader { get; private set; } = null;
    public static MachineIdentity? MachineIdentity { get; private set; } = null;

    // ── 业务服务（本地 API、ERP 拉取等宿主级基础设施） ──
    public static ApiConfigStore? ApiConfig { get; private set; } = null;
    public static AppPrinterStore? PrinterProfiles { get; private set; } = null;
    public static LocalPrintApiServer? PrintApi { get; private set; } = null;
    public static ErpPullService? ErpPull { get; private set; } = null;

    /// <summary>
    /// Because this is async void, WPF regains control at the first await, and the main window is
    /// only created once module loading has finished.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 初始化数据目录
        AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrintComponent");
        // Set before any service is constructed, so code reading AppPaths.Root afterwards sees
        // this folder.
        AppPaths.Root = AppDataDir;
        ModulesDir = Path.Combine(AppDataDir, "modules");
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(ModulesDir);

        // 1. 加载更新配置
        var updateOpts = LoadUpdateOptions();

        // 2. 初始化宿主层服务
        MachineIdentity = new MachineIdentity(AppDataDir);
        // Needs the machine ID, so MachineIdentity must be created first.
        ModuleRegistry = new LocalModuleRegistry(AppDataDir, ModulesDir, HostVersion, MachineIdentity.MachineId);
        ModuleRegistry.EnsureBuiltin("host", "宿主壳", HostVersion);

        // 3. 创建并初始化服务注册表（模块通过此接口访问打印能力）
        Services = new ModuleServiceRegistry();

        // 4. 启动按需加载流程
        var ctxFactory = new ModuleAwareContext(
            AppDataDir, ModulesDir, MachineIdentity.MachineId, Services, msg => { });
        // The context carries the same Services instance that the print API later queries, so
        // services the modules register there are visible to it.
        ModuleLoader = new ModuleLoader(ModuleRegistry, ctxFactory);

        await ModuleLoader.LoadAndStartAsync(new[]
        {
            typeof(PrintingModule),
            typeof(LabelMatrixModule),
            typeof(CustomAreaModule),
        });

        // 5. 初始化更新客户端
        UpdateClient = new ModularUpdateClient(updateOpts, MachineIdentity, ModuleRegistry, AppDataDir);

        // ── v1.0 业务服务：本地打印 API + ERP 拉取 ──
        ApiConfig = new ApiConfigStore(null);
        PrinterProfiles = new AppPrinterStore();
        // These lambdas resolve services at call time rather than here, so whatever the loaded
        // modules registered is looked up per request.
        PrintApi = new LocalPrintApiServer(ApiConfig, PrinterProfiles,
            () => Services.GetRequired<PrintComponent.Abstractions.Services.IPrinterService>(),
            () => Services.GetRequired<PrintComponent.Abstractions.Services.IPrintOptimizer>(),
            () => Services.GetRequired<PrintComponent.Abstractions.Templates.ITemplateRenderer>());
        PrintApi.Log += msg => { };
        // If Start throws, for example because the port is taken, startup continues and ErpPull is
        // still built on this server object.
        try { PrintApi.Start(); } catch { /* 端口被占等 — 静默 */ }

        ErpPull = new ErpPullService(ApiConfig, PrintApi, AppDataDir);
        ErpPull.Log += msg => { };
        try { ErpPull.Start(); } catch { /* ERP 拉取启动失败不阻塞启动 */ }

        // 6. 显示主窗口
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();

        UpdateClient.StartHeartbeat();

        // Fire-and-forget; startup does not wait for the update check.
        if (updateOpts.AutoCheckOnStartup)
            _ = mainWindow.CheckUpdateSilentAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ErpPull and PrintApi each get their own try, so a failure there still lets the later
        // steps run. A throw in any later step skips the rest, but base.OnExit still runs.
        try
        {
            // v1.0：关停 API 服务 + ERP 拉取
            try { ErpPull?.Dispose(); } catch { }
            try { PrintApi?.Dispose(); } catch { }
            UpdateClient.StopHeartbeat();
            UpdateClient.Dispose();
            // Waited for here, since the process ends once OnExit returns.
            ModuleLoader.StopAllAsync().GetAwaiter().GetResult();
        }
        catch { }
        finally
        {
            base.OnExit(e);
        }
    }

    /// <summary>加载更新服务器配置</summary>
    private static UpdateOptions LoadUpdateOptions()
    {
        // Reads AppDataDir, so it must only be called after OnStartup has assigned it.
        var configPath = Path.Combine(AppDataDir, "update-config.json");
        var defaults = new UpdateOptions
        {
            UpdateServerUrl = "https://updates.example/print-update",
            Channel = "stable",
            HostVersion = HostVersion,
            AutoCheckOnStartup = true
        };

        // On first run the defaults are written to disk, so an editable file exists from then on.
        if (!File.Exists(configPath))
        {
            var json = JsonSerializer.Serialize(defaults, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configPath, json);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(configPath);
            var opts = JsonSerializer.Deserialize<UpdateOptions>(json);
            if (opts == null) return defaults;
            // The host version always comes from the constant, whatever the file says.
            opts.HostVersion = HostVersion;
            return opts;
        }
        catch
        {
            // Unreadable or malformed JSON falls back to the defaults without rewriting the file.
            return defaults;
        }
    }
}
