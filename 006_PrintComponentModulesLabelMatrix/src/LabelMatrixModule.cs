using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Modules.LabelMatrix;

public sealed class LabelMatrixModule : IAppModule
{
    private LabelMatrixServiceImpl? _service;

    public string ModuleId => "labelmatrix";
    public string DisplayName => "LABEL MATRIX 导入";
    public Version Version => new(1, 2, 0);

    public Task StartAsync(IModuleContext context, CancellationToken cancellationToken = default)
    {
        // The main window takes this service as soon as it opens, so the start must not fail:
        // an unreadable list file only leaves the list empty.
        _service = new LabelMatrixServiceImpl(context.AppDataDirectory);
        context.ServiceRegistry.Register<ILabelMatrixModuleService>(_service);
        context.Log($"{DisplayName} {Version} 已启动");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        _service = null;
        return Task.CompletedTask;
    }
}
