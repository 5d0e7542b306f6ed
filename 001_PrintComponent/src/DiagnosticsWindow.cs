/*
 * Shows a read-only text diagnosis of the print setup and offers actions that change it. Collect
 * gathers the API config snapshot, printer profiles, installed printers, the optimizer, the ERP
 * status and the API state into one report, then Format turns that report into text. Repair, paper
 * sync and opening the API settings each finish by calling Collect, so the text reflects their
 * changes. The constructor's call to Collect fills the stored report before any footer button can
 * use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrintComponent.Abstractions.Services;
using PrintComponent.Services;

namespace PrintComponent;

/// <summary>故障排查：绑定表、打印机 Profile、纸张、队列、ERP 与本地 API 的诊断文本，以及一键修复。</summary>
public sealed class DiagnosticsWindow : Window
{
    private readonly TextBox _text;
    /// <summary>
    /// Set by every Collect. Repair passes it back to BindingDiagnostics so the fix acts on the
    /// report last shown.
    /// </summary>
    private BindingDiagnostics.Report? _report;

    public DiagnosticsWindow()
    {
        var (root, footer) = DialogShell.Apply(this, "故障排查", 720, 560);
        footer.Children.Add(DialogShell.FooterButton("打开 API配置", OpenApiConfig));
        footer.Children.Add(DialogShell.FooterButton("同步纸张", SyncPaper));
        footer.Children.Add(DialogShell.FooterButton("刷新", Collect));
        footer.Children.Add(DialogShell.FooterButton("一键修复", Repair, primary: true));
        footer.Children.Add(DialogShell.CancelButton("关闭"));

        _text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Foreground = new SolidColorBrush(Color.FromRgb(29, 33, 41)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 230, 235)),
            Padding = new Thickness(8)
        };
        root.Children.Add(_text);
        Collect();
    }

    private void Collect()
    {
        var printers = App.Services.GetRequired<IPrinterService>();
        // Refresh must see printers added or removed since the list was cached.
        printers.InvalidateCache();
        // An absent ERP service passes a null status, and an absent API server counts as not
        // running with no base URL.
        _report = BindingDiagnostics.Collect(App.ApiConfig!.Snapshot, App.PrinterProfiles!, printers,
            App.Services.GetRequired<IPrintOptimizer>(), App.ErpPull?.GetStatus(),
            App.PrintApi?.IsRunning == true, App.PrintApi?.BaseUrl);
        _text.Text = Format(_report);
    }

    private static string Format(BindingDiagnostics.Report r)
    {
        var sb = new StringBuilder();
        // The first line gives the overall verdict, followed by counts and the API, token and ERP
        // state.
        sb.AppendLine(r.Ok ? "结论：绑定正常，可以出纸。" : "结论：发现问题，见下方明细与建议。");
        sb.AppendLine($"打印机 {r.PrinterCount} 台（在线 {r.OnlinePrinterCount}）  Profile {r.ProfileCount}  已绑定通道 {r.BoundChannelCount}  模版 {r.TemplateCount}");
        sb.AppendLine($"本地 API：{(r.ApiRunning ? "运行中 " + r.ApiBaseUrl : "未运行")}  Token：{(r.TokenConfigured ? "已设置" : "未设置")}");
        sb.AppendLine(r.Erp?.Summary ?? "ERP: 未启用");
        // A section with no lines is skipped completely, heading included, so only the problems
        // found are listed.
        void Section(string title, IEnumerable<string> lines)
        {
            var list = lines.ToList();
            if (list.Count == 0) return;
            sb.AppendLine().AppendLine($"【{title}】");
            foreach (var l in list) sb.AppendLine("  " + l);
        }
        Section("绑定表", r.BindingMatrix);
        Section("失效通道", r.BrokenChannels);
        Section("通道缺 Profile", r.ChannelsMissingProfile.Select(x => $"/api/print/{x.ApiPath} → {x.PrinterName}"));
        Section("Profile 无通道", r.ProfilesWithoutChannel.Select(x => $"{x.ProfileName}（{x.DeviceName}）"));
        Section("纸张不一致", r.PaperMismatches);
        Section("打印队列", r.Queues.Select(q => $"{q.PrinterName}：执行中 {q.Active} / 等待 {q.Queued}"));
        Section("建议", r.Hints);
        return sb.ToString();
    }

    private void Repair()
    {
        // The repair acts on the report currently shown. The text is then collected again to show
        // its effect.
        var msg = BindingDiagnostics.Repair(App.ApiConfig!, App.PrinterProfiles!, _report!);
        MessageBox.Show(this, msg, "一键修复", MessageBoxButton.OK, MessageBoxImage.Information);
        Collect();
    }

    private void SyncPaper()
    {
        var msg = BindingDiagnostics.SyncPaperFromTemplates(App.ApiConfig!, App.PrinterProfiles!);
        // An empty result means the paper sizes already match the templates, so the fixed message
        // is shown instead.
        MessageBox.Show(this, string.IsNullOrEmpty(msg) ? "纸张尺寸已与模版一致，无需同步。" : msg, "同步纸张", MessageBoxButton.OK, MessageBoxImage.Information);
        Collect();
    }

    /// <summary>
    /// The owner is used when it is a MainWindow, otherwise the application's main window. When
    /// neither is a MainWindow, nothing opens.
    /// </summary>
    private void OpenApiConfig()
    {
        (Owner as MainWindow ?? Application.Current.MainWindow as MainWindow)?.OpenApiConfigFromHealth();
        // The configuration may have changed while it was open.
        Collect();
    }
}
