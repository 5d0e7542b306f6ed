using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrintComponent;

/// <summary>
/// AddPrinterWindow's look for the code-only dialogs: white window, YaHei font, 20 px margin and a
/// row of buttons docked at the bottom right.
/// </summary>
internal static class DialogShell
{
    public static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(22, 119, 255));

    /// <summary>Sets the window's look and content; the body goes into Root after the footer.</summary>
    public static (DockPanel Root, StackPanel Footer) Apply(Window window, string title, double width, double height)
    {
        window.Title = title;
        window.Width = width;
        window.Height = height;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.FontFamily = new FontFamily("Microsoft YaHei UI");
        window.Background = Brushes.White;

        var root = new DockPanel { Margin = new Thickness(20) };
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        window.Content = root;
        return (root, footer);
    }

    /// <summary>A footer button; the primary one is filled with the accent colour.</summary>
    public static Button FooterButton(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = text, MinWidth = 88, Height = 32, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 8, 0) };
        if (primary)
        {
            b.Background = Accent;
            b.Foreground = Brushes.White;
            b.BorderThickness = new Thickness(0);
        }

        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>The last footer button, answering Esc.</summary>
    public static Button CancelButton(string text) => new() { Content = text, Width = 88, Height = 32, IsCancel = true };
}
