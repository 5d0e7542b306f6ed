/*
 * A WPF dialog, built entirely in code, that turns one installed printer plus the form's settings
 * into an AppPrinterProfile. The constructor lays out a two-column grid through AddTextRow and
 * AddComboRow. LoadDevices then fills and preselects the device list from IPrinterService. The
 * list holds display strings from FormatDeviceItem, and ResolveSelectedDevice maps a string back
 * to its device by rebuilding that same text. OK returns a single profile in Result; "一键匹配全部"
 * instead builds one profile per recognised business printer into AutoMatched, points Result at
 * the first one, and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;
using PrintComponent.Services;

namespace PrintComponent;

/// <summary>
/// 下拉选本机打印机（驱动）、填业务型号、偏移与旋转。
/// 注意：下拉是「已安装设备」，不是列表里预置了 Godex/汉印；型号可从常见列表选或手填。
/// </summary>
public class AddPrinterWindow : Window
{
    /// <summary>
    /// Seed items for the editable model combo; OnDeviceChanged may put a model that is not in this
    /// list at the front.
    /// </summary>
    private static readonly string[] KnownModels =
    {
        "HPRT N31", "汉印 N31", "HPRT N41", "HPRT G42",
        "Godex", "Godex G500", "Godex EZ-1100",
        "Epson LQ-630K", "Epson LQ-680K", "Epson LQ-1600K",
        "Zebra GK888", "TSC TTP-244",
        "USB打印机", "其他"
    };

    /// <summary>
    /// Paper-direction choices; the first entry is the initial selection and the fallback in OnOk
    /// and in auto-match.
    /// </summary>
    internal static readonly string[] Directions =
    {
        "BROAD_SIDE_FIRST", "NARROW_SIDE_FIRST", "LEFT_FIRST", "RIGHT_FIRST"
    };

    private readonly IPrinterService _printers;
    /// <summary>
    /// Starts empty so that ResolveSelectedDevice and OnAutoMatchAll find nothing, rather than
    /// null, until LoadDevices replaces it.
    /// </summary>
    private IReadOnlyList<PrinterInfoDto> _devices = System.Array.Empty<PrinterInfoDto>();
    private readonly TextBox _nameBox;
    private readonly ComboBox _modelBox;
    private readonly ComboBox _deviceBox;
    private readonly TextBox _dpiBox;
    private readonly TextBox _offsetXBox;
    private readonly TextBox _offsetYBox;
    private readonly ComboBox _rotationBox;
    private readonly ComboBox _dirBox;
    private readonly CheckBox _rfidBox;
    private readonly TextBlock _hint;

    /// <summary>
    /// Stays null unless OK or auto-match succeeds; cancelling leaves it null.
    /// </summary>
    public AppPrinterProfile? Result { get; private set; }
    /// <summary>
    /// Filled only by OnAutoMatchAll, which clears it first, so repeated clicks never accumulate
    /// duplicates.
    /// </summary>
    public List<AppPrinterProfile> AutoMatched { get; } = new();

    public AddPrinterWindow(IPrinterService printers)
    {
        _printers = printers;
        Title = "添加打印机";
        Width = 460;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = Brushes.White;

        var root = new DockPanel { Margin = new Thickness(20) };
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        var autoBtn = new Button { Content = "一键匹配全部", Width = 110, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
        autoBtn.Click += (_, _) => OnAutoMatchAll();

        var ok = new Button
        {
            Content = "确定",
            Width = 88,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
            Background = new SolidColorBrush(Color.FromRgb(22, 119, 255)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        ok.Click += (_, _) => OnOk();

        var cancel = new Button { Content = "取消", Width = 88, Height = 32, IsCancel = true };
        cancel.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };

        footer.Children.Add(autoBtn);
        footer.Children.Add(ok);
        footer.Children.Add(cancel);
        root.Children.Add(footer);

        var form = new Grid();
        // Ten rows: 0–7 hold the labelled fields, 8 the RFID checkbox and 9 the hint text.
        for (var i = 0; i < 10; i++)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _nameBox = AddTextRow(form, 0, "打印机名称", "");
        _modelBox = AddComboRow(form, 1, "打印机型号", KnownModels, true);
        _deviceBox = AddComboRow(form, 2, "打印机设备", System.Array.Empty<string>(), false);
        _dpiBox = AddTextRow(form, 3, "打印机DPI", "203");
        _dpiBox.Text = "203";
        _offsetXBox = AddTextRow(form, 4, "偏移 X(mm)", "0");
        _offsetXBox.Text = "0";
        _offsetYBox = AddTextRow(form, 5, "偏移 Y(mm)", "0");
        _offsetYBox.Text = "0";
        _rotationBox = AddComboRow(form, 6, "旋转角度", new[] { "0", "90", "180", "270" }, false);
        _rotationBox.SelectedIndex = 0;
        _dirBox = AddComboRow(form, 7, "出纸方向", Directions, false);
        _dirBox.SelectedIndex = 0;

        var rfidBox = new CheckBox { Content = "打印时写入 RFID", Margin = new Thickness(0, 10, 0, 4), VerticalAlignment = VerticalAlignment.Center };
        _rfidBox = rfidBox;
        Grid.SetRow(_rfidBox, 8);
        Grid.SetColumn(_rfidBox, 1);
        form.Children.Add(_rfidBox);

        _hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 144, 156)),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(_hint, 9);
        Grid.SetColumnSpan(_hint, 2);
        form.Children.Add(_hint);

        root.Children.Add(form);

        Content = root;
        // The handler is attached only after loading, so the preselection made in LoadDevices does
        // not run OnDeviceChanged; name, model and DPI keep their defaults until the user picks a
        // device.
        LoadDevices();
        _deviceBox.SelectionChanged += (_, _) => OnDeviceChanged();
    }

    private void LoadDevices()
    {
        _devices = _printers.GetInstalledPrinters();
        // Business printers come first, then USB devices, then names in alphabetical order; for
        // example, a business USB printer precedes a business network printer, which precedes a
        // plain USB device.
        var labelPrinters = _devices
            .OrderByDescending(d => PrinterMatchCatalog.IsBusinessPrinter(d.Name, d.DriverName, d.PortName))
            .ThenByDescending(d => d.IsUsb)
            .ThenBy(d => d.Name)
            .Select(d => FormatDeviceItem(d))
            .ToList();
        // Items are strings, not DTOs, which is why ResolveSelectedDevice has to rebuild each
        // device's text to find it again.
        _deviceBox.ItemsSource = labelPrinters;

        // Returning here also keeps the `_devices[0]` fallback below from indexing an empty list,
        // because both lists have the same count.
        if (labelPrinters.Count == 0)
        {
            _hint.Text = "未检测到本机打印机。请先安装汉印 / Godex / 爱普生驱动并插上 USB。";
            return;
        }

        // Preselection order: the first business printer (USB preferred), otherwise any USB
        // device, otherwise the first installed device.
        var usbTarget = _devices
            .Where(d => PrinterMatchCatalog.IsBusinessPrinter(d.Name, d.DriverName, d.PortName))
            .OrderByDescending(d => d.IsUsb)
            .FirstOrDefault()
            ?? _devices.FirstOrDefault(d => d.IsUsb)
            ?? _devices[0];
        _deviceBox.SelectedItem = FormatDeviceItem(usbTarget);
        // Match can return null when the fallback device is not a business printer; the hint then
        // shows only the device count.
        var target = PrinterMatchCatalog.Match(usbTarget.Name, usbTarget.DriverName, usbTarget.PortName);
        _hint.Text = target is null
            ? $"已加载 {_devices.Count} 台设备。可用「一键匹配全部」自动登记汉印/Godex/爱普生等。"
            : $"已自动匹配：{target.Brand} {target.Model}（{(usbTarget.IsUsb ? "USB" : usbTarget.PortName)}）";
    }

    private void OnDeviceChanged()
    {
        var device = ResolveSelectedDevice();
        if (device is null) return;
        // The name is filled only while it is blank, so a name the user typed survives later
        // device changes.
        if (string.IsNullOrWhiteSpace(_nameBox.Text))
        {
            _nameBox.Text = device.Name;
        }

        var target = PrinterMatchCatalog.Match(device.Name, device.DriverName, device.PortName);
        // Model fallback: the catalog model, else "USB打印机" for USB devices, else the raw device
        // name.
        var model = target?.Model ?? (device.IsUsb ? "USB打印机" : device.Name);
        // Items cannot be edited while ItemsSource is set, so the list is rebuilt with the model
        // prepended; the case-insensitive check stops duplicates such as "godex" next to "Godex".
        if (!_modelBox.Items.Cast<object>().Any(x => string.Equals(x?.ToString(), model, StringComparison.OrdinalIgnoreCase)))
        {
            _modelBox.ItemsSource = _modelBox.Items.Cast<string>().Prepend(model).ToList();
        }

        _modelBox.Text = model;
        // Every device change overwrites the DPI with the catalog default, or 203 when nothing
        // matches, discarding any DPI the user typed.
        _dpiBox.Text = (target?.DefaultDpi ?? 203).ToString();
        _hint.Text = target is not null
            ? $"匹配 {target.Brand}/{target.Model}  端口：{device.PortName}  {(device.IsUsb ? "USB已识别" : "")}"
            : $"设备：{device.Name}  端口：{device.PortName}  驱动：{device.DriverName}";
    }

    private void OnAutoMatchAll()
    {
        AutoMatched.Clear();
        var targets = _devices
            .Where(d => PrinterMatchCatalog.IsBusinessPrinter(d.Name, d.DriverName, d.PortName))
            .ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "未识别到汉印 / Godex / 爱普生 LQ / 标签机。\n请确认驱动已安装且 USB 已连接。", "一键匹配", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var d in targets)
        {
            // The null-forgiving operator relies on Match returning a target for every device that
            // IsBusinessPrinter accepted.
            var t = PrinterMatchCatalog.Match(d.Name, d.DriverName, d.PortName)!;
            // Profiles use catalog defaults only; offsets, rotation and the rest of the form are
            // not read, and those properties are left unset here.
            AutoMatched.Add(new AppPrinterProfile
            {
                Name = string.IsNullOrWhiteSpace(t.Model) || t.Model == "USB打印机" ? d.Name : t.Model,
                Model = t.Model,
                DeviceName = d.Name,
                Dpi = t.DefaultDpi,
                PaperDirection = "BROAD_SIDE_FIRST",
                WriteRfid = false,
                CreatedAt = DateTime.Now
            });
        }

        // Callers that want every profile must read AutoMatched; Result exposes only the first.
        Result = AutoMatched[0];
        DialogResult = true;
        Close();
    }

    private void OnOk()
    {
        var device = ResolveSelectedDevice();
        if (device is null)
        {
            MessageBox.Show(this, "请选择打印机设备（本机已安装的驱动）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A blank name falls back to the device name, matching the auto-fill behaviour in
        // OnDeviceChanged.
        var name = (_nameBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = device.Name;
        }

        // Text that fails to parse or is non-positive falls back to 203; for example, "abc", "0"
        // and "-5" all become 203.
        if (!int.TryParse(_dpiBox.Text?.Trim(), out var dpi) || dpi <= 0)
        {
            dpi = 203;
        }

        // Unparseable text silently becomes 0. double.TryParse without a culture argument uses the
        // current culture, so the accepted decimal separator depends on the machine.
        if (!double.TryParse(_offsetXBox.Text?.Trim(), out var ox))
        {
            ox = 0;
        }

        if (!double.TryParse(_offsetYBox.Text?.Trim(), out var oy))
        {
            oy = 0;
        }

        // Only the four right angles are accepted; a missing selection parses as "0".
        if (!int.TryParse(_rotationBox.SelectedItem as string ?? "0", out var rot) || rot is not (0 or 90 or 180 or 270))
        {
            rot = 0;
        }

        Result = new AppPrinterProfile
        {
            Name = name,
            Model = (_modelBox.Text ?? "").Trim(),
            DeviceName = device.Name,
            Dpi = dpi,
            OffsetXmm = ox,
            OffsetYmm = oy,
            RotationDegrees = rot,
            PaperDirection = _dirBox.SelectedItem as string ?? "BROAD_SIDE_FIRST",
            WriteRfid = _rfidBox.IsChecked == true,
            CreatedAt = DateTime.Now
        };
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Recovers the installed device from a display string by building FormatDeviceItem's text for
    /// each device, since a matched model or a " USB" suffix can follow the name even without a
    /// port. Returns null when nothing is selected or no installed printer gives that text.
    /// </summary>
    private PrinterInfoDto? ResolveSelectedDevice()
    {
        var text = _deviceBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Ordinal comparison of the full display text; if two devices ever format identically, the
        // first one in `_devices` wins.
        return _devices.FirstOrDefault(d => string.Equals(FormatDeviceItem(d), text, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds "Name · MatchedModel  [Port] USB", dropping empty parts; for example, Name "P1",
    /// MatchedModel "N41", PortName "USB001" and IsUsb true give "P1 · N41  [USB001] USB".
    /// ResolveSelectedDevice depends on this text staying the same for the same device.
    /// </summary>
    private static string FormatDeviceItem(PrinterInfoDto d)
    {
        var port = string.IsNullOrWhiteSpace(d.PortName) ? "" : "  [" + d.PortName + "]";
        var usb = d.IsUsb ? " USB" : "";
        var matched = string.IsNullOrWhiteSpace(d.MatchedModel) ? "" : " · " + d.MatchedModel;
        return d.Name + matched + port + usb;
    }

    /// <summary>
    /// Places a label in column 0 and a text box in column 1 of the given grid row, and returns the
    /// box so the caller can keep it.
    /// </summary>
    internal static TextBox AddTextRow(Grid form, int row, string label, string text)
    {
        var tb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
        var box = new TextBox { Text = text, Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, 0);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        form.Children.Add(tb);
        form.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Same layout as AddTextRow but with a combo. The items are copied into a list, and an
    /// editable combo also accepts free text through its Text property.
    /// </summary>
    internal static ComboBox AddComboRow(Grid form, int row, string label, IEnumerable<string> items, bool editable)
    {
        var tb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
        var combo = new ComboBox
        {
            Height = 30,
            Margin = new Thickness(0, 6, 0, 6),
            IsEditable = editable,
            ItemsSource = items.ToList()
        };
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, 0);
        Grid.SetRow(combo, row);
        Grid.SetColumn(combo, 1);
        form.Children.Add(tb);
        form.Children.Add(combo);
        return combo;
    }
}
