/*
 * Builds a printer service, a print optimizer and a template renderer on start, then registers
 * each with the context's service registry. The optimizer wraps the printer service, and the
 * renderer reads assets from a folder under the app data directory.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;

namespace PrintComponent.Modules.Printing;

public sealed class PrintingModule : IAppModule
{
    /// <summary>
    /// These stay null until StartAsync assigns them.
    /// </summary>
    private PrinterServiceImpl _printers = null!;
    private PrintOptimizerImpl _optimizer = null!;
    private GdiTemplateRenderer _renderer = null!;

    public string ModuleId => "printing";
    public string DisplayName => "打印引擎";
    public Version Version => new(1, 6, 34);

    public Task StartAsync(IModuleContext context, CancellationToken cancellationToken = default)
    {
        _printers = new PrinterServiceImpl();
        // The printer service must be created first because the optimizer takes it as a
        // dependency.
        _optimizer = new PrintOptimizerImpl(_printers, context.AppDataDirectory);
        var assetRoot = Path.Combine(context.AppDataDirectory, "templates", "assets");
        // Creating the directory does nothing if it already exists, so a restart is harmless.
        Directory.CreateDirectory(assetRoot);
        _renderer = new GdiTemplateRenderer(assetRoot);

        context.ServiceRegistry.Register<IPrinterService>(_printers);
        context.ServiceRegistry.Register<IPrintOptimizer>(_optimizer);
        context.ServiceRegistry.Register<ITemplateRenderer>(_renderer);
        context.Log($"{DisplayName} {Version} 已启动");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // This clears only the module's own references and leaves the registry entries alone.
        _optimizer = null!;
        _printers = null!;
        _renderer = null!;
        return Task.CompletedTask;
    }
}
