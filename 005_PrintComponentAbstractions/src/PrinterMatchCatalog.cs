/*
 * Classifies a printer by testing its name and driver name, ignoring case, against an ordered
 * keyword table and returning the first matching entry's brand, model, category and default DPI.
 * Names that contain a virtual-printer keyword are turned away before the table is checked. A
 * printer that matches no keyword is still accepted as a generic USB device when its port name
 * starts with "USB". IsBusinessPrinter is true exactly when Match returns an entry.
 */
namespace PrintComponent.Abstractions;

/// <summary>A catalogue entry that a printer matched.</summary>
public sealed class PrinterMatchResult
{
    public string Brand { get; init; } = "";
    public string Model { get; init; } = "";
    /// <summary>Label or DotMatrix.</summary>
    public string Category { get; init; } = "Label";
    /// <summary>
    /// Dot-matrix entries override this to 180, while label entries keep 203.
    /// </summary>
    public int DefaultDpi { get; init; } = 203;
}

/// <summary>
/// Recognises the business printers this component serves (汉印 / Godex / 爱普生 LQ / 标签机) from
/// a printer's name, driver and port.
/// </summary>
public static class PrinterMatchCatalog
{
    // Specific models come before the brand entries so that they win.
    private static readonly (string[] Keys, PrinterMatchResult Result)[] Entries =
    {
        (new[] { "N31" }, new PrinterMatchResult { Brand = "汉印", Model = "HPRT N31" }),
        (new[] { "N41" }, new PrinterMatchResult { Brand = "汉印", Model = "HPRT N41" }),
        (new[] { "G42" }, new PrinterMatchResult { Brand = "汉印", Model = "HPRT G42" }),
        (new[] { "HPRT", "汉印" }, new PrinterMatchResult { Brand = "汉印", Model = "汉印" }),
        (new[] { "G500" }, new PrinterMatchResult { Brand = "Godex", Model = "Godex G500" }),
        (new[] { "EZ-1100", "EZ1100" }, new PrinterMatchResult { Brand = "Godex", Model = "Godex EZ-1100" }),
        (new[] { "Godex" }, new PrinterMatchResult { Brand = "Godex", Model = "Godex" }),
        (new[] { "LQ-630K", "LQ630K" }, new PrinterMatchResult { Brand = "Epson", Model = "Epson LQ-630K", Category = "DotMatrix", DefaultDpi = 180 }),
        (new[] { "LQ-680K", "LQ680K" }, new PrinterMatchResult { Brand = "Epson", Model = "Epson LQ-680K", Category = "DotMatrix", DefaultDpi = 180 }),
        (new[] { "LQ-1600K", "LQ1600K" }, new PrinterMatchResult { Brand = "Epson", Model = "Epson LQ-1600K", Category = "DotMatrix", DefaultDpi = 180 }),
        (new[] { "Epson LQ", "爱普生", "LQ-" }, new PrinterMatchResult { Brand = "Epson", Model = "Epson", Category = "DotMatrix", DefaultDpi = 180 }),
        (new[] { "GK888" }, new PrinterMatchResult { Brand = "Zebra", Model = "Zebra GK888" }),
        (new[] { "TTP-244", "TTP244" }, new PrinterMatchResult { Brand = "TSC", Model = "TSC TTP-244" }),
        (new[] { "标签机", "Label Printer" }, new PrinterMatchResult { Brand = "标签机", Model = "USB打印机" }),
    };

    /// <summary>
    /// Tested against the printer name only, never the driver or port.
    /// </summary>
    private static readonly string[] VirtualKeys =
        { "PDF", "XPS", "OneNote", "Fax", "传真", "Send To", "Document Writer" };

    public static PrinterMatchResult? Match(string name, string? driverName, string? portName)
    {
        // Checked first, so a name holding both a virtual key and a brand key, such as "HPRT to
        // PDF", still yields null.
        if (IsVirtualPrinter(name)) return null;
        foreach (var (keys, result) in Entries)
        {
            // The port plays no part here, and array order decides ties: a driver named "Godex
            // G500" hits the G500 entry before the plain Godex one.
            if (keys.Any(k => Contains(name, k) || Contains(driverName, k)))
                return result;
        }
        // An unknown device on a USB port is taken as a generic label printer.
        return IsUsbPort(portName) ? new PrinterMatchResult { Brand = "USB", Model = "USB打印机" } : null;
    }

    public static bool IsBusinessPrinter(string name, string? driverName, string? portName) =>
        Match(name, driverName, portName) != null;

    public static bool IsVirtualPrinter(string name) => VirtualKeys.Any(k => Contains(name, k));

    /// <summary>
    /// The port is trimmed first, so " USB001" passes, while a null or blank port is never USB.
    /// </summary>
    public static bool IsUsbPort(string? portName) =>
        !string.IsNullOrWhiteSpace(portName) && portName.Trim().StartsWith("USB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null name or driver never matches any key.
    /// </summary>
    private static bool Contains(string? text, string key) =>
        text != null && text.Contains(key, StringComparison.OrdinalIgnoreCase);
}
