using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;
using PrintComponent.Services;

namespace PrintComponent;

/// <summary>
/// 打印机校准：改 DPI、偏移、旋转、纸张与出纸方向，预览并打印校准页，保存到该打印机的方案。
/// </summary>
public sealed class ProfileCalibrationWindow : Window
{
    private readonly string _device;
    private readonly AppPrinterStore _profiles;
    private readonly ITemplateRenderer _renderer;
    private readonly IPrintOptimizer _optimizer;
    private readonly IPrinterService _printers;
    // A copy from the store (or a new one), so unsaved edits never reach the store.
    private readonly AppPrinterProfile _profile;
    private readonly TextBox _dpiBox;
    private readonly TextBox _offsetXBox;
    private readonly TextBox _offsetYBox;
    private readonly ComboBox _rotationBox;
    private readonly TextBox _widthBox;
    private readonly TextBox _heightBox;
    private readonly ComboBox _dirBox;
    private readonly Image _preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _hint;

    public ProfileCalibrationWindow(string device, AppPrinterStore profiles, ITemplateRenderer renderer,
        IPrintOptimizer optimizer, IPrinterService printers)
    {
        _device = device;
        _profiles = profiles;
        _renderer = renderer;
        _optimizer = optimizer;
        _printers = printers;
        var info = printers.GetPrinter(device);
        _profile = profiles.GetByDevice(device) ?? new AppPrinterProfile { Name = device, DeviceName = device, Model = info?.MatchedModel ?? "" };
        // An unset paper size falls back to the driver's paper, then to 50×30 mm as the API's
        // calibrate endpoint does.
        if (_profile.PaperWidthMm <= 0 || _profile.PaperHeightMm <= 0)
        {
            _profile.PaperWidthMm = info is { PaperWidthMm: > 0, PaperHeightMm: > 0 } ? info.PaperWidthMm : 50;
            _profile.PaperHeightMm = info is { PaperWidthMm: > 0, PaperHeightMm: > 0 } ? info.PaperHeightMm : 30;
        }

        var (root, footer) = DialogShell.Apply(this, "打印机校准 - " + device, 800, 500);
        ResizeMode = ResizeMode.NoResize;
        var save = DialogShell.FooterButton("保存", OnSave, primary: true);
        save.IsDefault = true;
        footer.Children.Add(DialogShell.FooterButton("刷新预览", ShowPreview));
        footer.Children.Add(DialogShell.FooterButton("打印校准页", PrintPattern));
        footer.Children.Add(save);
        footer.Children.Add(DialogShell.CancelButton("关闭"));

        var form = new Grid { Width = 330 };
        for (var i = 0; i < 8; i++)
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _dpiBox = AddPrinterWindow.AddTextRow(form, 0, "打印机DPI", _profile.Dpi.ToString());
        _offsetXBox = AddPrinterWindow.AddTextRow(form, 1, "偏移 X(mm)", _profile.OffsetXmm.ToString("0.##"));
        _offsetYBox = AddPrinterWindow.AddTextRow(form, 2, "偏移 Y(mm)", _profile.OffsetYmm.ToString("0.##"));
        _rotationBox = AddPrinterWindow.AddComboRow(form, 3, "旋转角度", new[] { "0", "90", "180", "270" }, false);
        _rotationBox.SelectedItem = _profile.RotationDegrees.ToString();
        _widthBox = AddPrinterWindow.AddTextRow(form, 4, "纸张宽(mm)", _profile.PaperWidthMm.ToString("0.##"));
        _heightBox = AddPrinterWindow.AddTextRow(form, 5, "纸张高(mm)", _profile.PaperHeightMm.ToString("0.##"));
        _dirBox = AddPrinterWindow.AddComboRow(form, 6, "出纸方向", AddPrinterWindow.Directions, false);
        _dirBox.SelectedItem = Array.Find(AddPrinterWindow.Directions, d => string.Equals(d, _profile.PaperDirection, StringComparison.OrdinalIgnoreCase)) ?? "BROAD_SIDE_FIRST";
        _hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 144, 156)),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            Text = "打印校准页后量取边框与十字线的偏差，调整偏移（正值向右/向下）后再试，满意后保存。"
        };
        Grid.SetRow(_hint, 7);
        Grid.SetColumnSpan(_hint, 2);
        form.Children.Add(_hint);
        DockPanel.SetDock(form, Dock.Left);
        root.Children.Add(form);

        root.Children.Add(new Border
        {
            Margin = new Thickness(16, 6, 0, 6),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 230, 235)),
            Background = new SolidColorBrush(Color.FromRgb(247, 248, 250)),
            Padding = new Thickness(8),
            Child = _preview
        });
        ShowPreview();
    }

    /// <summary>Shared with the template designer: the renderer's PNG as a frozen WPF image.</summary>
    internal static BitmapImage ToImage(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>Copies the form into the profile; false (after a message) when a value is not valid.</summary>
    private bool ReadForm()
    {
        if (!int.TryParse(_dpiBox.Text.Trim(), out var dpi) || dpi is < 72 or > 1200
            || !double.TryParse(_offsetXBox.Text.Trim(), out var ox) || !double.TryParse(_offsetYBox.Text.Trim(), out var oy)
            || !double.TryParse(_widthBox.Text.Trim(), out var w) || w <= 0
            || !double.TryParse(_heightBox.Text.Trim(), out var h) || h <= 0)
        {
            MessageBox.Show(this, "请填写有效数值：DPI 72–1200，偏移为数字，纸张宽高大于 0。", "校准", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        _profile.Dpi = dpi;
        _profile.OffsetXmm = ox;
        _profile.OffsetYmm = oy;
        _profile.PaperWidthMm = w;
        _profile.PaperHeightMm = h;
        _profile.RotationDegrees = int.Parse(_rotationBox.SelectedItem as string ?? "0");
        _profile.PaperDirection = _dirBox.SelectedItem as string ?? "BROAD_SIDE_FIRST";
        return true;
    }

    private RenderedTemplate RenderPattern()
    {
        // Rotation is resolved as for real print jobs, so an explicit angle wins and otherwise
        // the paper direction decides.
        var rotation = AppPrinterStore.ResolveRotation(_profile);
        return _renderer.Render(new TemplateRenderRequest
        {
            Template = CalibrationPattern.Build(_profile.PaperWidthMm, _profile.PaperHeightMm),
            Data = CalibrationPattern.SampleData(_device, _profile.Dpi, _profile.OffsetXmm, _profile.OffsetYmm, rotation),
            Dpi = _profile.Dpi,
            OffsetXmm = _profile.OffsetXmm,
            OffsetYmm = _profile.OffsetYmm,
            RotationDegrees = rotation
        });
    }

    private void ShowPreview()
    {
        if (!ReadForm()) return;
        try
        {
            var rendered = RenderPattern();
            _preview.Source = ToImage(rendered.PngBytes);
            _hint.Text = $"预览 {rendered.WidthMm:0.##}×{rendered.HeightMm:0.##}mm  {rendered.PixelWidth}×{rendered.PixelHeight}px @ {rendered.Dpi}DPI";
        }
        catch (Exception ex)
        {
            _hint.Text = "预览失败：" + ex.Message;
        }
    }

    private void PrintPattern()
    {
        if (!ReadForm()) return;
        if (_printers.GetPrinter(_device) is null || !_printers.EnsurePrinterOnline(_device))
        {
            MessageBox.Show(this, "打印机离线或未安装。请检查 USB 并取消「脱机使用打印机」。", "打印校准页", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var rendered = RenderPattern();
            var task = _optimizer.EnqueuePrint(new PrintTaskRequestDto
            {
                TaskType = "校准试打",
                TaskName = "校准-" + _device,
                PrinterName = _device,
                DocumentName = $"校准试打 {DateTime.Now:HHmmss}",
                RasterPng = rendered.PngBytes,
                RasterWidthMm = rendered.WidthMm,
                RasterHeightMm = rendered.HeightMm,
                Copies = 1,
                Channel = "calibrate"
            });
            _preview.Source = ToImage(rendered.PngBytes);
            _hint.Text = $"校准页已提交：{task.TaskId}  {task.StatusText}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "打印校准页", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnSave()
    {
        if (!ReadForm()) return;
        try
        {
            _profiles.Upsert(_profile);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        DialogResult = true;
        Close();
    }
}
