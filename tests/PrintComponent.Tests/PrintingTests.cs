/*
 * Runs the printing module against a real CUPS queue and checks the pages it writes as PDFs into
 * ~/PDF with pdfinfo or pdftotext. InitializeAsync starts a host with PrintingModule, takes the
 * printer service, print optimizer and template renderer from the service registry, and renders a
 * 50 x 30 mm barcode label. That label is the raster payload for the raster tasks. Helpers enqueue
 * a task and poll its status, then poll ~/PDF for a new file whose tool output contains the
 * expected text. DisposeAsync stops the modules and then deletes the data folder.
 */
using System.Diagnostics;
using PrintComponent.Abstractions.Services;
using PrintComponent.Abstractions.Templates;
using PrintComponent.Modules.Printing;
using PrintComponent.Update;

namespace PrintComponent.Tests;

/// <summary>
/// Tests in this collection run one at a time because they share one queue and one output folder.
/// </summary>
[CollectionDefinition("cups", DisableParallelization = true)]
public sealed class CupsCollection { }

/// <summary>
/// Prints through the module on the CUPS queue Godex-G500 (a cups-pdf printer): pages land as PDF
/// files in ~/PDF of the user that submits them.
/// </summary>
[Collection("cups")]
public sealed class PrintingTests : IAsyncLifetime
{
    private const string Printer = "Godex-G500";
    /// <summary>
    /// Substring looked for in pdfinfo output to recognise a page of the label's size.
    /// </summary>
    private const string LabelPage = "141 x 84 pts";
    private static readonly string PdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own data folder and host.
    /// </summary>
    private readonly TempDir _dir = new();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before every test.
    /// </summary>
    private ModuleLoader _loader = null!;
    private IPrinterService _printers = null!;
    private IPrintOptimizer _optimizer = null!;
    private RenderedTemplate _label = null!;

    // Joined as App.OnStartup joins them.
    public async Task InitializeAsync()
    {
        var host = await ModuleHost.StartAsync(_dir.Path, typeof(PrintingModule));
        _loader = host.Loader;
        var services = host.Services;
        _printers = services.GetRequired<IPrinterService>();
        _optimizer = services.GetRequired<IPrintOptimizer>();
        // A 50 x 30 mm label with a barcode, rendered as the print API renders its templates.
        _label = services.GetRequired<ITemplateRenderer>().Render(new TemplateRenderRequest
        {
            Template = new TemplateDefinition
            {
                WidthMm = 50, HeightMm = 30,
                Elements = { new TemplateElementDefinition { Type = "barcode", XMm = 2, YMm = 2, WidthMm = 44, HeightMm = 20, Value = "1234567890" } }
            }
        });
    }

    public async Task DisposeAsync()
    {
        // Modules are stopped before the folder holding their state is deleted.
        await _loader.StopAllAsync();
        _dir.Dispose();
    }

    [Fact]
    public void CupsQueueIsListedAsAnOnlineLabelPrinterAndProbed()
    {
        // The queue must appear exactly once, classed as a label printer with a matched model and
        // a paper width.
        var info = Assert.Single(_printers.GetInstalledPrinters(), p => p.Name == Printer);
        Assert.Equal("Label", info.Category);
        Assert.Equal("Godex G500", info.MatchedModel);
        Assert.True(info.IsOnline);
        Assert.True(info.PaperWidthMm > 0);

        var probe = _printers.Probe(Printer);
        Assert.True(probe.Found && probe.Online);
        // An unknown name gives Found false rather than an exception.
        Assert.False(_printers.Probe("No-Such-Printer").Found);
    }

    [Fact]
    public async Task RasterAndTextTasksComeOutAsPdfPages()
    {
        // Digits only: the PDF font sets letter pairs such as "ff" as ligatures, which pdftotext
        // does not read back as two letters.
        var tag = Random.Shared.Next(10_000_000, 100_000_000).ToString();
        // The 50 x 30 mm label comes out on a page of its own size (141.7 x 85 pt).
        var raster = await PrintedPdfAsync(() => Enqueue($"raster-{tag}", key: ""), "pdfinfo", LabelPage);
        // An A4/Letter driver paper is reported, not refused.
        Assert.Contains(_optimizer.GetTaskEvents(raster.TaskId.ToUpperInvariant()), e => e.Message.Contains("纸张尺寸不符"));

        // A task with Content and no raster is printed as text and read back with pdftotext.
        await PrintedPdfAsync(() => _optimizer.EnqueuePrint(new PrintTaskRequestDto
        {
            TaskType = "网页API", TaskName = "text", PrinterName = Printer, DocumentName = $"text-{tag}", Content = $"HELLO {tag}"
        }), "pdftotext", $"HELLO {tag}");
    }

    [Fact]
    public async Task TextLongerThanAPageRunsOnToFurtherPages()
    {
        var tag = Random.Shared.Next(10_000_000, 100_000_000).ToString();
        var lines = string.Join("\n", Enumerable.Range(1, 200));
        await PrintedPdfAsync(() => _optimizer.EnqueuePrint(new PrintTaskRequestDto
        {
            TaskType = "网页API", TaskName = "text", PrinterName = Printer, DocumentName = $"long-{tag}", Content = $"{lines}\nEND {tag}"
        }), "pdftotext", $"END {tag}");
    }

    [Fact]
    public async Task QueuedTaskCancelsReprintMakesANewTaskAndAKeyIsPrintedOnce()
    {
        var tag = Guid.NewGuid().ToString("n")[..8];
        // The first task carries a key and the second carries none. A third enqueue with the first
        // key returns the very same DTO instead of a new task.
        var first = Enqueue($"first-{tag}", key: $"k-{tag}");
        var behind = Enqueue($"behind-{tag}", key: "");
        Assert.Same(first, Enqueue($"again-{tag}", key: $"k-{tag}"));

        // Cancelling works while the task is still queued behind the first. A second cancel is
        // refused because the task is already cancelled.
        Assert.True(_optimizer.TryCancel(behind.TaskId, out _));
        Assert.Equal("cancelled", _optimizer.GetTask(behind.TaskId)!.StatusCode);
        Assert.False(_optimizer.TryCancel(behind.TaskId, out _));
        await WaitAsync(first.TaskId, s => s is "spooled" or "succeeded");
        // The cancelled task was never attempted.
        Assert.Equal(0, behind.Attempts);

        // The reprint carries the stored raster to the printer again.
        var again = await PrintedPdfAsync(() => _optimizer.Reprint(first.TaskId, out _)!, "pdfinfo", LabelPage);
        // The reprint is a new task with its own id, not the original task run again.
        Assert.NotEqual(first.TaskId, again.TaskId);
        // Reprinting an unknown id returns null.
        Assert.Null(_optimizer.Reprint("no-such-task", out _));
    }

    [Fact]
    public async Task FailedPrintIsRetriedThenReportedFailed()
    {
        // With MaxRetry 1 the task gets one retry, so a failing task ends after 2 attempts.
        _optimizer.MaxRetry = 1;
        // The queue does not exist, so every attempt fails and the error names the printer.
        var task = _optimizer.EnqueuePrint(new PrintTaskRequestDto { PrinterName = "No-Such-Printer", Content = "x" });
        var done = await WaitAsync(task.TaskId, s => s == "failed");
        Assert.Equal(2, done.Attempts);
        Assert.Contains("No-Such-Printer", done.ErrorMessage);
        // The retry leaves a "retrying" event in the task's history.
        Assert.Contains(_optimizer.GetTaskEvents(task.TaskId), e => e.StatusCode == "retrying");
    }

    /// <summary>
    /// Enqueues the rendered label as a raster task. An empty key turns off de-duplication.
    /// </summary>
    private PrintTaskDto Enqueue(string document, string key) => _optimizer.EnqueuePrint(new PrintTaskRequestDto
    {
        TaskType = "网页API", TaskName = document, PrinterName = Printer, DocumentName = document,
        RasterPng = _label.PngBytes, RasterWidthMm = _label.WidthMm, RasterHeightMm = _label.HeightMm, IdempotencyKey = key
    });

    /// <summary>Waits for the task to be spooled and for a new PDF whose tool output shows the expected text.</summary>
    private async Task<PrintTaskDto> PrintedPdfAsync(Func<PrintTaskDto> enqueue, string tool, string expected)
    {
        // Files present before the enqueue are excluded, so only PDFs from this print are checked.
        var before = Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir) : Array.Empty<string>();
        var task = enqueue();
        // Waits for spooled, succeeded or failed so that a failure ends the wait early and is
        // reported with its error message.
        var done = await WaitAsync(task.TaskId, s => s is "spooled" or "succeeded" or "failed");
        Assert.True(done.StatusCode is "spooled" or "succeeded", done.ErrorMessage);
        // One attempt means the page printed without a retry.
        Assert.Equal(1, done.Attempts);
        // Any new page counts: the printer may also take other jobs meanwhile.
        var found = false;
        // 300 rounds of 100 ms give the queue about 30 seconds to write the PDF.
        for (var i = 0; i < 300 && !found; i++)
        {
            await Task.Delay(100);
            // Except compares full paths, and each new PDF is run through the tool until one shows
            // the expected text.
            found = Directory.Exists(PdfDir) && Directory.GetFiles(PdfDir, "*.pdf").Except(before).Any(pdf => Run(tool, pdf).Contains(expected));
        }
        Assert.True(found, $"no page with '{expected}' in {PdfDir}");
        return task;
    }

    private async Task<PrintTaskDto> WaitAsync(string id, Func<string, bool> done)
    {
        // Same 30-second budget. The status is read again after the loop so the assertion shows
        // the last status and error.
        for (var i = 0; i < 300 && !done(_optimizer.GetTask(id)!.StatusCode); i++)
            await Task.Delay(100);
        var task = _optimizer.GetTask(id)!;
        Assert.True(done(task.StatusCode), $"{task.StatusCode}: {task.ErrorMessage}");
        return task;
    }

    private static string Run(string tool, string pdf)
    {
        // ArgumentList passes the path as one argument even with spaces. pdftotext also gets "-"
        // so the text goes to standard output.
        var psi = new ProcessStartInfo(tool) { ArgumentList = { pdf }, RedirectStandardOutput = true, RedirectStandardError = true };
        if (tool == "pdftotext")
            psi.ArgumentList.Add("-");
        using var p = Process.Start(psi)!;
        // Standard output is read to the end before waiting, so the tool does not block on a full
        // pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
