namespace PrintComponent.Abstractions.Services;

/// <summary>The printers installed on this machine and the spooler operations on them.</summary>
public interface IPrinterService
{
    IReadOnlyList<PrinterInfoDto> GetInstalledPrinters();
    IReadOnlyList<PrinterInfoDto> GetInstalledPrinters(bool forceRefresh);
    void InvalidateCache();
    PrinterInfoDto? GetPrinter(string name);
    bool EnsurePrinterOnline(string printerName);
    int GetQueueCount(string printerName);
    void OpenPrinterProperties(string printerName);
    void OpenPrintQueue(string printerName);
    void PrintTestPage(string printerName);
    PrintTestResult TestPrint(string printerName);
    void PrintText(string printerName, string content, string documentName, int copies = 1);
    void PrintRaster(string printerName, byte[] pngBytes, double widthMm, double heightMm, string documentName, int copies = 1);
    PrinterProbeResult Probe(string printerName);
    bool TryCancelSpoolerJob(string printerName, int jobId);
    int? FindLatestSpoolerJobId(string printerName, string? documentName);
    string? GetSpoolerJobStatus(string printerName, int jobId);
    void OpenAddPrinterWizard();
    void RemovePrinter(string printerName);
}

public sealed class PrinterInfoDto
{
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public int QueueCount { get; set; }
    public bool IsOnline { get; set; }
    public string ConnectionStatus { get; set; } = "";
    public double PaperWidthMm { get; set; }
    public double PaperHeightMm { get; set; }
    public string PaperSizeText { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string PortName { get; set; } = "";
    /// <summary>Label, DotMatrix, Virtual or Other.</summary>
    public string Category { get; set; } = "";
    public string? MatchedModel { get; set; }
    public bool IsUsb { get; set; }
}

public sealed class PrintTestResult
{
    public string PrinterName { get; set; } = "";
    public string Message { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string PortName { get; set; } = "";
    public bool IsUsb { get; set; }
    public string PaperSizeText { get; set; } = "";
    public bool Connected { get; set; }
    public bool Success { get; set; }
}

public sealed class PrinterProbeResult
{
    public bool Found { get; set; }
    public bool Online { get; set; }
    public string PrinterName { get; set; } = "";
    public string ConnectionStatus { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string PortName { get; set; } = "";
    public int QueueCount { get; set; }
    public string PaperSizeText { get; set; } = "";
    public double PaperWidthMm { get; set; }
    public double PaperHeightMm { get; set; }
    public string Message { get; set; } = "";
}
