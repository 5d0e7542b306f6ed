using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrintComponent.Services;

namespace PrintComponent;

/// <summary>工具 → 选项：开机启动、纸张校验、失败重试、更新中心。保存到 options.json（更新项同步写 update-config.json）。</summary>
public sealed class OptionsWindow : Window
{
    private readonly OptionsStore _store = new();
    private readonly TextBox _urlBox;
    private readonly ComboBox _channelBox;
    private readonly TextBox _retryBox;
    private readonly CheckBox _startBox;
    private readonly CheckBox _paperBox;
    private readonly CheckBox _autoCheckBox;
    private readonly TextBlock _hint;

    public AppOptions Options { get; private set; }

    public OptionsWindow()
    {
        Options = _store.Load();
        var (root, footer) = DialogShell.Apply(this, "选项", 520, 400);
        ResizeMode = ResizeMode.NoResize;
        var testBtn = new Button { Content = "测试连接", Width = 88, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
        var ok = DialogShell.FooterButton("确定", OnOk, primary: true);
        ok.IsDefault = true;
        footer.Children.Add(testBtn);
        footer.Children.Add(ok);
        footer.Children.Add(DialogShell.CancelButton("取消"));

        var form = new Grid();
        for (var i = 0; i < 7; i++)
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _urlBox = AddPrinterWindow.AddTextRow(form, 0, "更新中心地址", Options.UpdateServerUrl);
        _channelBox = AddPrinterWindow.AddComboRow(form, 1, "更新通道", new[] { "stable", "beta" }, true);
        _channelBox.Text = Options.Channel;
        _retryBox = AddPrinterWindow.AddTextRow(form, 2, "失败重试次数", Options.MaxRetry.ToString());
        _startBox = AddCheck(form, 3, "开机自动启动", Options.StartWithWindows);
        _paperBox = AddCheck(form, 4, "打印前校验纸张尺寸", Options.ValidatePaperSize);
        _autoCheckBox = AddCheck(form, 5, "启动时检查更新", Options.AutoCheckOnStartup);
        _hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 144, 156)),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            Text = "更新中心地址与通道同时写入 update-config.json，下次心跳/检查更新时生效。"
        };
        Grid.SetRow(_hint, 6);
        Grid.SetColumnSpan(_hint, 2);
        form.Children.Add(_hint);
        root.Children.Add(form);
        testBtn.Click += async (_, _) =>
        {
            _hint.Text = "正在连接更新中心…";
            var (reachable, ms) = await LatencyProbe.ProbeAsync(_urlBox.Text.Trim());
            _hint.Text = reachable ? $"更新中心连接正常，延迟 {ms}ms。" : "无法连接更新中心，请检查地址与网络。";
        };
    }

    private static CheckBox AddCheck(Grid form, int row, string text, bool value)
    {
        var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 8, 0, 4) };
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        form.Children.Add(box);
        return box;
    }

    private void OnOk()
    {
        // Blank text, or an unparsable or negative retry count, keeps the value already saved.
        if (!int.TryParse(_retryBox.Text.Trim(), out var retry) || retry < 0)
            retry = Options.MaxRetry;
        var options = new AppOptions
        {
            StartWithWindows = _startBox.IsChecked == true,
            ValidatePaperSize = _paperBox.IsChecked == true,
            MaxRetry = retry,
            UpdateServerUrl = string.IsNullOrWhiteSpace(_urlBox.Text) ? Options.UpdateServerUrl : _urlBox.Text.Trim(),
            Channel = string.IsNullOrWhiteSpace(_channelBox.Text) ? Options.Channel : _channelBox.Text.Trim(),
            AutoCheckOnStartup = _autoCheckBox.IsChecked == true
        };
        try
        {
            _store.Save(options);
            // Nothing else reads StartWithWindows, so the per-user Run entry is written here.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (options.StartWithWindows)
                run.SetValue("PrintComponent", $"\"{Environment.ProcessPath}\"");
            else
                run.DeleteValue("PrintComponent", false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        Options = options;
        DialogResult = true;
        Close();
    }
}
