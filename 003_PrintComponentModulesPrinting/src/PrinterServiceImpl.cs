/*
 * Wraps the local Windows print system for the rest of the component: it lists installed printers,
 * reports status and queue data, and prints test pages, plain text and PNG label images.
 * GetInstalledPrinters merges three sources into one DTO per printer: the PrinterSettings name
 * list, a per-name PrintDocument validity and paper check, and a single WMI Win32_Printer query.
 * The result is cached for five seconds behind a lock. Lookups such as GetPrinter,
 * EnsurePrinterOnline, TestPrint and Probe all read through this cache. Spooler job queries use
 * LocalPrintServer, and dialogs are opened by launching rundll32 with printui.dll arguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Printing;
using PrintComponent.Abstractions;
using PrintComponent.Abstractions.Services;

namespace PrintComponent.Modules.Printing;

internal sealed class PrinterServiceImpl : IPrinterService
{
    /// <summary>
    /// Lifetime of a cached printer list. Callers within five seconds of a rebuild get the same
    /// list instance back.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Guards only the read and write of _cache and _cacheAtUtc. The rebuild itself runs outside
    /// the lock, so two callers may both rebuild, and the last one to finish wins.
    /// </summary>
    private readonly object _cacheLock = new();
    private List<PrinterInfoDto>? _cache;
    private DateTime _cacheAtUtc;

    public IReadOnlyList<PrinterInfoDto> GetInstalledPrinters() => GetInstalledPrinters(false);

    /// <summary>
    /// Returns the cached list while it is younger than CacheTtl, unless forceRefresh is set.
    /// Otherwise it queries every installed printer again and re-caches the result.
    /// </summary>
    public IReadOnlyList<PrinterInfoDto> GetInstalledPrinters(bool forceRefresh)
    {
        lock (_cacheLock)
        {
            if (!forceRefresh && _cache != null && DateTime.UtcNow - _cacheAtUtc < CacheTtl)
                return _cache;
        }

        var list = new List<PrinterInfoDto>();
        var defaultName = GetDefaultPrinterName();
        var wmiMap = BuildWmiMap();
        // The DTO list is built from the PrinterSettings name list. WMI data only enriches entries
        // whose names also appear here.
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            list.Add(BuildPrinterInfo(name, string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase), wmiMap));
        }
        // The default printer sorts first, then the rest by name ignoring case. With "b", default
        // "C" and "a", the order is C, a, b.
        var result = list
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        lock (_cacheLock)
        {
            _cache = result;
            _cacheAtUtc = DateTime.UtcNow;
        }
        return result;
    }

    /// <summary>
    /// Setting the cache to null forces the next GetInstalledPrinters call to rebuild, whatever the
    /// timestamp.
    /// </summary>
    public void InvalidateCache()
    {
        lock (_cacheLock)
            _cache = null;
    }

    /// <summary>
    /// Matches the name case-insensitively against the possibly cached list. A printer added within
    /// the last five seconds may therefore be missed unless the cache was invalidated first.
    /// </summary>
    public PrinterInfoDto? GetPrinter(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return GetInstalledPrinters()
            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries three steps in order. It returns true if the cached status is already online. Next it
    /// clears the WMI WorkOffline flag and re-reads fresh status. As a last resort, it returns true
    /// when PrintDocument accepts the name, even if WMI still reports offline.
    /// </summary>
    public bool EnsurePrinterOnline(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return false;
        var printer = GetPrinter(printerName);
        if (printer == null)
            return false;
        if (printer.IsOnline)
            return true;
        if (TryClearWorkOffline(printerName))
        {
            // The cache is dropped so the re-read reflects the WorkOffline change instead of the
            // stale offline entry.
            InvalidateCache();
            printer = GetPrinter(printerName);
            if (printer?.IsOnline == true)
                return true;
        }
        try
        {
            using var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            if (doc.PrinterSettings.IsValid)
            {
                InvalidateCache();
                return true;
            }
        }
        catch
        {
            // ignored
        }
        return false;
    }

    /// <summary>
    /// Returns true only when at least one WMI printer with this exact name had WorkOffline set and
    /// was written back with Put. Any WMI failure yields false.
    /// </summary>
    private static bool TryClearWorkOffline(string printerName)
    {
        try
        {
            // Escapes backslashes and single quotes so that network names such as \\server\queue,
            // or names with apostrophes, stay inside the WQL string literal.
            var safe = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_Printer WHERE Name='{safe}'");
            var cleared = false;
            foreach (ManagementObject mo in searcher.Get())
            {
                if (mo["WorkOffline"] is bool b && b)
                {
                    mo["WorkOffline"] = false;
                    mo.Put();
                    cleared = true;
                }
            }
            return cleared;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the spooler job count. Any failure, including an unknown printer name, also yields
    /// 0, so 0 does not prove the queue exists.
    /// </summary>
    public int GetQueueCount(string printerName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            queue.Refresh();
            return queue.NumberOfJobs;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Opens the printer's properties dialog through printui /e. The name is quoted, with embedded
    /// double quotes removed.
    /// </summary>
    public void OpenPrinterProperties(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return;
        Process.Start(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = $"printui.dll,PrintUIEntry /e /n \"{StripQuotes(printerName)}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Opens the printer's queue window through printui /o, quoting the name the same way as the
    /// properties dialog.
    /// </summary>
    public void OpenPrintQueue(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return;
        Process.Start(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = $"printui.dll,PrintUIEntry /o /n \"{StripQuotes(printerName)}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Converts a failed TestPrint result into an exception that carries the same message.
    /// </summary>
    public void PrintTestPage(string printerName)
    {
        var result = TestPrint(printerName);
        if (!result.Success)
            throw new InvalidOperationException(result.Message);
    }

    /// <summary>
    /// Fills the result step by step, so each early return reports how far the check got. It
    /// returns with no name, then with no match in the printer list, then with an invalid
    /// PrintDocument. Only after those checks does it set Connected and attempt a print.
    /// </summary>
    public PrintTestResult TestPrint(string printerName)
    {
        var result = new PrintTestResult { PrinterName = printerName ?? "" };
        if (string.IsNullOrWhiteSpace(printerName))
        {
            result.Message = "未选择打印机。";
            return result;
        }

        var info = GetPrinter(printerName);
        if (info == null)
        {
            result.Message = $"未找到打印机：{printerName}";
            return result;
        }

        result.DriverName = info.DriverName;
        result.PortName = info.PortName;
        result.IsUsb = info.IsUsb;
        result.PaperSizeText = info.PaperSizeText;

        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
        {
            result.Message = $"打印机不可用或未连接：{printerName}";
            return result;
        }
        result.Connected = true;

        try
        {
            // Uses the compact label layout when the category is Label. It also uses it for a
            // catalog business printer that is not classed as DotMatrix.
            var isLabel = string.Equals(info.Category, "Label", StringComparison.OrdinalIgnoreCase)
                          || (PrinterMatchCatalog.IsBusinessPrinter(info.Name, info.DriverName, info.PortName)
                              && !string.Equals(info.Category, "DotMatrix", StringComparison.OrdinalIgnoreCase));

            doc.DocumentName = "莆阳打印组件-测试打印";
            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics!;
                // The left margin doubles as the starting y. The label layout uses smaller fonts
                // and line steps so the text fits narrow stock. For example, the first line sits
                // at 8,8 on a label and at 40,40 otherwise.
                var x = isLabel ? 8f : 40f;
                using var title = new Font("Microsoft YaHei UI", isLabel ? 12f : 16f, FontStyle.Bold);
                using var body = new Font("Microsoft YaHei UI", isLabel ? 9f : 11f);
                using var ok = new Font("Microsoft YaHei UI", isLabel ? 14f : 18f, FontStyle.Bold);
                using var bk = new SolidBrush(Color.Black);
                using var green = new SolidBrush(Color.FromArgb(0, 128, 0));
                var y = x;
                g.DrawString("链接成功 · 测试打印", ok, green, x, y);
                y += isLabel ? 22 : 36;
                g.DrawString("莆阳打印组件", title, bk, x, y);
                y += isLabel ? 18 : 32;
                g.DrawString($"打印机: {printerName}", body, bk, x, y);
                y += isLabel ? 14 : 24;
                // The driver and port lines are drawn only when WMI supplied them. In that case,
                // the lines below shift down by one step each.
                if (!string.IsNullOrWhiteSpace(info.DriverName))
                {
                    g.DrawString($"驱动: {info.DriverName}", body, bk, x, y);
                    y += isLabel ? 14 : 24;
                }
                if (!string.IsNullOrWhiteSpace(info.PortName))
                {
                    g.DrawString($"端口: {info.PortName}{(info.IsUsb ? " (USB)" : "")}", body, bk, x, y);
                    y += isLabel ? 14 : 24;
                }
                g.DrawString($"纸张: {info.PaperSizeText}", body, bk, x, y);
                y += isLabel ? 14 : 24;
                g.DrawString($"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", body, bk, x, y);
                y += isLabel ? 16 : 28;
                g.DrawString("若能看到本页，说明该打印机调用正常。", body, bk, x, y);
                e.HasMorePages = false;
            };

            var ended = false;
            doc.EndPrint += (_, _) => ended = true;
            // Print sends the job to the spooler synchronously. Success here means the job was
            // handed off, not that paper came out.
            doc.Print();
            result.Success = true;
            result.Message = ended || result.Connected
                ? $"链接成功，已向「{printerName}」发送测试打印。"
                : $"已发送测试打印到「{printerName}」。";
        }
        catch (Exception ex)
        {
            result.Connected = true;
            result.Success = false;
            result.Message = $"打印机已识别，但测试打印失败：{ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Throws on a missing or invalid printer. Copies is clamped to 1..999 before the cast to
    /// short.
    /// </summary>
    public void PrintText(string printerName, string content, string documentName, int copies = 1)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("未指定打印机。");
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"打印机不可用：{printerName}");
        doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 999);
        doc.DocumentName = string.IsNullOrWhiteSpace(documentName) ? "网页打印" : documentName;
        // Captured by the PrintPage handler and trimmed after each page, so the handler carries
        // its position across pages.
        var remaining = content ?? "";
        doc.PrintPage += (_, e) =>
        {
            var bounds = e.MarginBounds;
            // Falls back to the page bounds inset by 8 units on each side when the driver reports
            // an empty margin area.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                bounds = new Rectangle(8, 8, e.PageBounds.Width - 16, e.PageBounds.Height - 16);
            using var font = new Font("Microsoft YaHei UI", 10f);
            using var brush = new SolidBrush(Color.Black);
            // Only whole lines that fit are drawn; the rest of the text goes on the next page.
            using var format = new StringFormat { FormatFlags = StringFormatFlags.LineLimit };
            // Gets how many characters fit within the bounds. Only that prefix is drawn, and the
            // rest is kept for the next page.
            e.Graphics!.MeasureString(remaining, font, bounds.Size, format, out var fitted, out int _);
            e.Graphics!.DrawString(remaining[..fitted], font, brush, bounds, format);
            remaining = remaining[fitted..];
            // Requesting another page only while progress was made stops an endless loop. That
            // loop would occur when not even one line fits.
            e.HasMorePages = fitted > 0 && remaining.Length > 0;
        };
        doc.Print();
    }

    /// <summary>
    /// Validates the arguments, decodes the PNG once, and picks a paper size close to the requested
    /// millimetres. It then stretches the image over the whole page. Width and height are given in
    /// millimetres of the physical label.
    /// </summary>
    public void PrintRaster(string printerName, byte[] pngBytes, double widthMm, double heightMm, string documentName, int copies = 1)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("未指定打印机。");
        if (pngBytes == null || pngBytes.Length == 0)
            throw new InvalidOperationException("打印位图为空。");
        if (widthMm <= 0 || heightMm <= 0)
            throw new InvalidOperationException("打印物理尺寸无效。");

        // The stream and image are disposed only after Print returns. Print runs PrintPage
        // synchronously, which is why the image is still usable inside the handler.
        using var ms = new MemoryStream(pngBytes, writable: false);
        using var image = Image.FromStream(ms);
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"打印机不可用：{printerName}");
        doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 999);
        doc.DocumentName = string.IsNullOrWhiteSpace(documentName) ? "标签打印" : documentName;
        // Together with zero margins, this makes the page bounds start at the physical page
        // origin, so the image fills the whole sheet.
        doc.OriginAtMargins = false;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Converts millimetres to hundredths of an inch, the unit PaperSize uses, with a minimum
        // of 1. For example, 50 mm gives 50 / 25.4 * 100 = 196.85, which rounds to 197.
        var targetW100 = Math.Max(1, (int)Math.Round(widthMm / 25.4 * 100));
        var targetH100 = Math.Max(1, (int)Math.Round(heightMm / 25.4 * 100));
        PaperSize? match = null;
        // Takes the first driver paper size within 12 hundredths of an inch (about 3 mm) on both
        // sides. It accepts either the same orientation or rotated by 90 degrees.
        foreach (PaperSize ps in doc.PrinterSettings.PaperSizes)
        {
            if (Math.Abs(ps.Width - targetW100) <= 12 && Math.Abs(ps.Height - targetH100) <= 12)
            {
                match = ps;
                break;
            }
            if (Math.Abs(ps.Width - targetH100) <= 12 && Math.Abs(ps.Height - targetW100) <= 12)
            {
                match = ps;
                break;
            }
        }
        // When no driver size is close enough, a custom size with the exact target dimensions is
        // used.
        doc.DefaultPageSettings.PaperSize = match ?? new PaperSize("TemplateLabel", targetW100, targetH100);
        // Converts the chosen paper back to millimetres so its orientation can be compared with
        // the requested one.
        var effectiveW = doc.DefaultPageSettings.PaperSize.Width * 0.254;
        var effectiveH = doc.DefaultPageSettings.PaperSize.Height * 0.254;
        // Turns on landscape when the requested shape and the paper's shape point in opposite
        // orientations by more than 0.5 mm. For example, a 60x40 request that matched a 40x60
        // paper gives effectiveW 40 < effectiveH 60, so the page is printed landscape.
        if (widthMm >= heightMm + 0.5 && effectiveW + 0.5 < effectiveH)
            doc.DefaultPageSettings.Landscape = true;
        else if (heightMm >= widthMm + 0.5 && effectiveH + 0.5 < effectiveW)
            doc.DefaultPageSettings.Landscape = true;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            // Nearest-neighbour sampling with half-pixel offset scales the bitmap without blending
            // neighbouring pixels. This keeps hard black and white edges when stretching.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // The image is stretched to the full page bounds and does not keep its own aspect
            // ratio.
            g.DrawImage(image, e.PageBounds);
            e.HasMorePages = false;
        };
        doc.Print();
    }

    /// <summary>
    /// Drops the cache first, so the probe always reports freshly gathered status for the printer.
    /// </summary>
    public PrinterProbeResult Probe(string printerName)
    {
        InvalidateCache();
        var printer = GetPrinter(printerName);
        if (printer == null)
            return new PrinterProbeResult { Found = false, PrinterName = printerName ?? "", Message = "未找到打印机" };

        return new PrinterProbeResult
        {
            Found = true,
            Online = printer.IsOnline,
            PrinterName = printer.Name,
            ConnectionStatus = printer.ConnectionStatus,
            DriverName = printer.DriverName,
            PortName = printer.PortName,
            QueueCount = printer.QueueCount,
            PaperSizeText = printer.PaperSizeText,
            PaperWidthMm = printer.PaperWidthMm,
            PaperHeightMm = printer.PaperHeightMm,
            Message = printer.IsOnline ? "打印机可用" : "打印机离线或不可用"
        };
    }

    /// <summary>
    /// Cancels the first job whose identifier matches. It returns false for bad input, for no
    /// match, and for any spooler failure.
    /// </summary>
    public bool TryCancelSpoolerJob(string printerName, int jobId)
    {
        if (string.IsNullOrWhiteSpace(printerName) || jobId <= 0) return false;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            queue.Refresh();
            foreach (PrintSystemJobInfo job in queue.GetPrintJobInfoCollection())
            {
                if (job.JobIdentifier == jobId)
                {
                    job.Cancel();
                    return true;
                }
            }
        }
        catch
        {
            // ignore
        }
        return false;
    }

    /// <summary>
    /// Considers only jobs whose name equals or contains documentName, ignoring case. Any job
    /// counts when documentName is blank. Among these it returns the highest identifier, or null
    /// when there is no match or an error occurs.
    /// </summary>
    public int? FindLatestSpoolerJobId(string printerName, string? documentName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return null;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            queue.Refresh();
            PrintSystemJobInfo? best = null;
            foreach (PrintSystemJobInfo job in queue.GetPrintJobInfoCollection())
            {
                if (!string.IsNullOrWhiteSpace(documentName)
                    && !string.Equals(job.Name, documentName, StringComparison.OrdinalIgnoreCase)
                    && job.Name?.Contains(documentName, StringComparison.OrdinalIgnoreCase) != true)
                    continue;
                if (best == null || job.JobIdentifier > best.JobIdentifier)
                    best = job;
            }
            return best?.JobIdentifier;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The flags are tested in a fixed order, so a job that is both printing and in error reports
    /// "printing". Spooler failures return null, which is kept distinct from a job that is simply
    /// absent.
    /// </summary>
    public string? GetSpoolerJobStatus(string printerName, int jobId)
    {
        if (string.IsNullOrWhiteSpace(printerName) || jobId <= 0) return null;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            queue.Refresh();
            foreach (PrintSystemJobInfo job in queue.GetPrintJobInfoCollection())
            {
                if (job.JobIdentifier != jobId) continue;
                if (job.IsCompleted) return "completed";
                if (job.IsPrinting) return "printing";
                if (job.IsPaused) return "paused";
                if (job.IsInError) return "error";
                if (job.IsDeleted) return "deleted";
                return "spooled";
            }
        }
        catch
        {
            return null;
        }
        // 队列中找不到 = 已处理完毕或已出队
        return "completed_or_gone";
    }

    public void OpenAddPrinterWizard()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = "printui.dll,PrintUIEntry /il",
            UseShellExecute = true
        });
    }

    public void RemovePrinter(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("未指定打印机。");
        Process.Start(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = $"printui.dll,PrintUIEntry /dl /n \"{StripQuotes(printerName)}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Removes double quotes so a printer name cannot close the quoted /n argument early.
    /// </summary>
    private static string StripQuotes(string value) => value.Replace("\"", "");

    /// <summary>
    /// A new PrinterSettings starts out pointing at the system default printer, so its name is the
    /// default. Null is returned if no default can be read.
    /// </summary>
    private static string? GetDefaultPrinterName()
    {
        try
        {
            return new PrinterSettings().PrinterName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one DTO in layers. PrintDocument gives validity and default paper size, then WMI
    /// overrides the driver, port and status. Last, the match catalog sets the category and USB
    /// flag.
    /// </summary>
    private PrinterInfoDto BuildPrinterInfo(
        string name,
        bool isDefault,
        IReadOnlyDictionary<string, WmiPrinterInfo> wmiMap)
    {
        // QueueCount comes from GetQueueCount, so every printer in a listing costs a separate
        // spooler query.
        var dto = new PrinterInfoDto
        {
            Name = name,
            IsDefault = isDefault,
            QueueCount = GetQueueCount(name)
        };

        try
        {
            using var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = name;
            dto.IsOnline = doc.PrinterSettings.IsValid;
            dto.ConnectionStatus = dto.IsOnline ? "在线" : "不可用";

            var ps = doc.DefaultPageSettings?.PaperSize;
            if (ps != null)
            {
                // Converts hundredths of an inch to millimetres. For example, a width of 315 gives
                // 315 * 0.254 = 80.01, rounded to 80.0.
                dto.PaperWidthMm = Math.Round(ps.Width * 0.254, 1);
                dto.PaperHeightMm = Math.Round(ps.Height * 0.254, 1);
                dto.PaperSizeText = $"{dto.PaperWidthMm} * {dto.PaperHeightMm}mm";
            }
        }
        catch
        {
            dto.IsOnline = false;
            dto.ConnectionStatus = "不可用";
            dto.PaperSizeText = "未知";
        }

        if (wmiMap.TryGetValue(name, out var wmi))
        {
            dto.DriverName = wmi.Driver;
            dto.PortName = wmi.Port;
            // WMI wins over PrintDocument. WorkOffline or status 7 marks the printer offline, and
            // status 6 marks it stopped. Statuses 4 and 5 only refine the label of a printer that
            // is already valid, as printing or warming up.
            if (wmi.WorkOffline || wmi.PrinterStatus == 7)
            {
                dto.IsOnline = false;
                dto.ConnectionStatus = "离线";
            }
            else if (wmi.PrinterStatus == 6)
            {
                dto.IsOnline = false;
                dto.ConnectionStatus = "已停止";
            }
            else if (dto.IsOnline)
            {
                dto.ConnectionStatus = wmi.PrinterStatus switch
                {
                    4 => "正在打印",
                    5 => "预热中",
                    _ => "在线"
                };
            }
        }

        // The catalog is asked with the WMI driver and port. Printers missing from WMI are matched
        // on name alone, with empty driver and port.
        var matched = PrinterMatchCatalog.Match(dto.Name, dto.DriverName, dto.PortName);
        if (matched != null)
        {
            dto.Category = matched.Category;
            dto.MatchedModel = matched.Model;
        }
        else if (PrinterMatchCatalog.IsVirtualPrinter(dto.Name))
            dto.Category = "Virtual";
        else
            dto.Category = "Other";

        dto.IsUsb = PrinterMatchCatalog.IsUsbPort(dto.PortName);
        return dto;
    }

    /// <summary>
    /// Runs one WMI query for all printers, keyed case-insensitively by name. Entries with an empty
    /// name are skipped, and a WMI failure yields an empty map, so printers fall back to
    /// PrintDocument data.
    /// </summary>
    private static IReadOnlyDictionary<string, WmiPrinterInfo> BuildWmiMap()
    {
        var map = new Dictionary<string, WmiPrinterInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name,DriverName,PortName,WorkOffline,PrinterStatus FROM Win32_Printer");
            foreach (ManagementObject mo in searcher.Get())
            {
                var name = mo["Name"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(name))
                    continue;
                map[name] = new WmiPrinterInfo(
                    mo["DriverName"]?.ToString() ?? "",
                    mo["PortName"]?.ToString() ?? "",
                    mo["WorkOffline"] is bool wo && wo,
                    mo["PrinterStatus"] == null ? 0 : Convert.ToInt32(mo["PrinterStatus"]));
            }
        }
        catch
        {
            // ignore
        }

        return map;
    }

    /// <summary>
    /// Holds the WMI fields needed by BuildPrinterInfo. Missing strings are stored as empty, not
    /// null.
    /// </summary>
    private sealed record WmiPrinterInfo(
        string Driver,
        string Port,
        bool WorkOffline,
        int PrinterStatus);
}
